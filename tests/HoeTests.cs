/*
 * Exercises the hoe tools that edit a river once a spring is selected for them. Each tool is a hoe
 * piece named piece_arcanewaters_ plus the tool, and placing it at a point runs that edit on the
 * selected river. Helpers place and select a spring, place a tool and let the engine settle, and
 * change the trench reach by Alt-scrolling. World and Level offset route points and surface levels
 * by the spring's position so asserts compare world values.
 */
using System.Linq;
using DradaFen.Pools;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace DradaFen.Tests;

public class HoeTests
{
    /// <summary>
    /// Waits two seconds so the spring is built before its stones are used.
    /// </summary>
    static Spring SelectedSpring(Vector3 at)
    {
        Spring spring = Host.Place("Hammer", "piece_dradafen_spring", at).GetComponent<Spring>();
        EngineHost.Run(2f);
        Select(spring);
        return spring;
    }

    static void Select(Spring spring)
    {
        Vector3 from = spring.transform.position + new Vector3(0, 0, -4);
        // Picks the spring stone nearest a spot 4 m on the spring's -z side, uses it from there
        // and selects the section in the panel that opens.
        Host.Use(spring.transform.Find("spring_stones").Cast<Transform>().OrderBy(t => (t.position - from).sqrMagnitude).First().position, from);
        Host.Click("Select section for hoe tools");
    }

    static void Hoe(string tool, float x, float z)
    {
        Host.Place("Hoe", "piece_arcanewaters_" + tool, new Vector3(x, 0, z));
        EngineHost.Run(1f);
    }

    static void Reach(int notches)
    {
        Host.Player.SetPieceTable("Hoe");
        Host.Player.SetSelectedPiece("piece_arcanewaters_trench");
        EngineHost.Hold(KeyCode.LeftAlt, true);
        // One scroll step per notch with Alt held; the asserted messages fit 4 m per notch kept
        // between 4 and 64 m: 32 − 15×4 stops at 4, 4 + 7×4 is 32, 32 + 15×4 stops at 64.
        for (int i = 0; i < System.Math.Abs(notches); i++) { EngineHost.Scroll(System.Math.Sign(notches)); EngineHost.Step(); }
        EngineHost.Hold(KeyCode.LeftAlt, false);
    }

    static Vector3 World(Spring s, int i) => s.transform.position + GardenBridge.V(s.Route.Points[i]);

    static float Level(Spring s, float x, float z)
    {
        s.Surface(x - s.transform.position.x, z - s.transform.position.z, out _, out float level, out _);
        return level + s.transform.position.y;
    }

    [Fact]
    public void TrenchFollowsTheAimWithinTheReach()
    {
        Host.Start();
        Spring spring = MenuTests.PlaceSpring();
        Hoe("trench", 0, 12);
        // Trenching before any spring is selected only shows a message.
        Assert.Equal("Use E on a River Source and select it for hoe tools first.", Host.Message);
        Select(spring);
        Hoe("trench", 0, 12);
        // The first trench toward z 12 ends exactly there, with 7 route points.
        Assert.Equal(7, spring.Route.Points.Count);
        Assert.Equal(12f, World(spring, 6).z, 2);
        Reach(-15);
        Assert.Equal("River trench reach: 4 m", Host.Message);
        // Alt-scrolling changes the reach without turning the piece.
        Assert.Equal(0, Host.Player.m_placeRotation);
        // The reach ring is drawn around the route's end: its first point lies 4 m out
        // horizontally from point 6.
        Vector3 ring = Host.Find<LineRenderer>("river_trench_reach").GetPosition(0) - World(spring, 6);
        Assert.Equal(4f, new Vector2(ring.x, ring.z).magnitude, 2);
        Hoe("trench", 0, 20);
        // The message is kept before Reach overwrites it; with a 4 m reach, aiming at z 20 moves
        // the end only from z 12 to z 16.
        string said = Host.Message;
        Reach(7);
        Assert.Equal("River trench reach: 32 m", Host.Message);
        Assert.Equal("Trench advanced 4 metres. Repeat to keep extending.", said);
        Assert.Equal(16f, World(spring, spring.Route.Points.Count - 1).z, 2);
    }

    [Fact]
    public void HoeToolsEditTheSelectedRiver()
    {
        Host.Start();
        Spring spring = SelectedSpring(Vector3.zero);
        Hoe("trench", 0, 12);
        Hoe("shallow", 0, 8);
        Hoe("shallow", 0, 8);
        // Two shallow steps leave the bed at 0.4 m; one deepen from there gives 0.8.
        Assert.Equal("Riverbed depth: 0.4 m. Water level unchanged.", Host.Message);
        Hoe("deepen", 0, 8);
        Assert.Equal(.8f, spring.Route.Depth, 3);
        Hoe("smooth", 3, 8);
        // Smooth adds one bank stroke and unsmooth at the same point removes it.
        Assert.Single(spring.Route.BankStrokes);
        Hoe("unsmooth", 3, 8);
        Assert.Empty(spring.Route.BankStrokes);
        Hoe("undo", 0, 8);
        Assert.Equal(6, spring.Route.Points.Count);
        Hoe("end", 0, 10);
        // End closes point 5; the trench is then refused and the count stays 6 until reopen lets
        // it grow to 8.
        Assert.Contains(5, spring.Route.ClosedEnds);
        Hoe("trench", 0, 14);
        Assert.StartsWith("This branch is ended.", Host.Message);
        Assert.Equal(6, spring.Route.Points.Count);
        Hoe("reopen", 0, 10);
        Hoe("trench", 0, 14);
        Assert.Equal(8, spring.Route.Points.Count);
        // Start at (0, 4) and a trench off to the side make a new spring flagged aww_continuation,
        // selected, whose point 0 lies within 5 cm of the parent's point 2.
        Hoe("start", 0, 4);
        Hoe("trench", 4, 8);
        Spring branch = RiverHoe.Selected;
        Assert.NotEqual(spring, branch);
        Assert.True(branch.View.GetZDO().GetBool("aww_continuation"));
        Assert.True(Vector3.Distance(World(spring, 2), World(branch, 0)) < .05f);
        // Configure at (0, 8) opens the river editor on the original spring, not the selected
        // branch.
        Hoe("configure", 0, 8);
        Assert.True(RiverEditor.Open);
        Assert.Equal(spring, RiverEditor.Target);
    }

    [Fact]
    public void LongTrenchContinuesInAJoinedSection()
    {
        Host.Start();
        Spring spring = SelectedSpring(Vector3.zero);
        Reach(15);
        Assert.Equal("River trench reach: 64 m", Host.Message);
        Hoe("trench", 0, 80);
        // The 64 m reach caps the stroke: aiming at z 80 leaves the end at z 68.
        Assert.Equal(68f, World(spring, spring.Route.Points.Count - 1).z, 2);
        // The next stroke continues in a new section, selected, joined at the old end and reaching
        // z 100.
        Hoe("trench", 0, 100);
        Reach(-8);
        Spring next = RiverHoe.Selected;
        Assert.NotEqual(spring, next);
        Assert.True(next.View.GetZDO().GetBool("aww_continuation"));
        Assert.True(Vector3.Distance(World(spring, spring.Route.Points.Count - 1), World(next, 0)) < .05f);
        Assert.Equal(100f, World(next, next.Route.Points.Count - 1).z, 1);
        EngineHost.Run(1f);
        // Across the join both sections report the same water level to 3 decimals.
        foreach (float z in new[] { 66f, 68f, 70f })
            Assert.Equal(Level(spring, 0, z), Level(next, 0, z), 3);
    }

    [Fact]
    public void TrenchIntoTheSeaMakesAnOceanJoinedOutlet()
    {
        Host.Start();
        // At z 70 a trench can reach the sea that the default slope places from z 125 on.
        Spring spring = SelectedSpring(new Vector3(0, 0, 70));
        OceanJoin Ocean() => spring.transform.Find("waterworks_river/river_surface").GetComponent<OceanJoin>();
        Assert.False(Ocean().enabled);
        Hoe("trench", 0, 106);
        Hoe("trench", 0, 130);
        Assert.Equal("This branch connected to natural water. Other branches remain editable.", Host.Message);
        // The trench to z 130 ends in the sea: the route gets a mouth, its last point is an
        // outlet, the status says so, and a second later the ocean join is enabled.
        Assert.True(spring.Route.Mouth && spring.Route.IsOutlet(spring.Route.Points.Count - 1));
        Assert.Equal("River ready - natural-water outlet.", spring.Status);
        EngineHost.Run(1f);
        Assert.True(Ocean().enabled);
    }

    [Fact]
    public void RiverEndingAtAPoolTakesThePoolLevel()
    {
        Host.Start();
        GardenPiece pool = Host.Place("Hammer", "piece_arcanewaters_hotspring_round", new Vector3(0, 0, 20)).GetComponent<GardenPiece>();
        EngineHost.Run(1f);
        Spring spring = SelectedSpring(Vector3.zero);
        Hoe("trench", 0, 16);
        Vector3 mouth = World(spring, spring.Route.Points.Count - 1);
        // The trench ends inside the pool centred at z 20 with its bed over 0.1 m under the pool's
        // water, yet the river's level there equals the pool's water height.
        Assert.True(mouth.z > 15);
        Assert.True(mouth.y < pool.WaterHeight - .1f);
        Assert.Equal(pool.WaterHeight, Level(spring, mouth.x, mouth.z), 2);
    }

    [Fact]
    public void RiverCarriesFloatersShipsAndWaterPieces()
    {
        // The spring is turned to face +x (downhill), so the river's water volumes are turned under it.
        Host.Start((x, z) => 40f - .08f * x);
        Spring spring = Host.Place("Hammer", "piece_dradafen_spring", Vector3.zero, 4).GetComponent<Spring>();
        EngineHost.Run(2f);
        Select(spring);
        Hoe("trench", 12, 0);
        Floating floater = new GameObject("floater", typeof(Floating)).GetComponent<Floating>();
        // The floater starts 0.3 m above the river level and must end with a water level within
        // 0.15 m of it.
        floater.transform.position = new Vector3(2, Level(spring, 2, 0) + .3f, 0);
        GameObject ship = new("ship", typeof(Rigidbody), typeof(Ship));
        // Turned 90° about y, the ship must settle within 5 cm of the level sampled at (6, -2).
        ship.transform.position = new Vector3(6, Level(spring, 6, 0) + .5f, -4.5f);
        ship.transform.rotation = Quaternion.Euler(0, 90, 0);
        EngineHost.Run(3f);
        Assert.Equal(Level(spring, 2, 0), floater.m_waterLevel, 0.15f);
        Assert.Equal(Level(spring, 6, -2), ship.transform.position.y, 0.05f);
        // A cloned wood floor marked as a water piece and added to the Hammer snaps to the river
        // level when placed on it.
        GameObject raft = PrefabManager.Instance.CreateClonedPrefab("raft_floor", "wood_floor");
        raft.GetComponent<Piece>().m_waterPiece = true;
        Assert.True(PieceManager.Instance.AddPiece(new CustomPiece(raft, false, new PieceConfig { PieceTable = "Hammer" })));
        GameObject placed = Host.Place("Hammer", "raft_floor", new Vector3(8, Level(spring, 8, 0), 0), 0, new Vector3(8, 0, -4));
        Assert.Equal(Level(spring, 8, 0), placed.transform.position.y, 0.05f);
    }
}
