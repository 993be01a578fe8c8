/*
 * Integration tests for the river feature. The scene tests start a fresh host, place a spring
 * through the MenuTests helpers and then check the result. They cover the route saved on the
 * spring's ZDO, the ground carved and painted along it, the built mesh, water volume and sound,
 * and the hoe pieces it unlocks. Others drive the river panel by its slider and button labels, the
 * F8/F9 on-foot guide and the sound page. The last two tests call Route, Node and RiverWaveMath
 * directly without starting the host.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DradaFen.Tests;

public class RiverTests
{
    /// <summary>
    /// Route nodes are stored relative to the spring, so the world position is the spring position
    /// plus the node offset; no rotation is applied.
    /// </summary>
    static Vector3 World(Spring s, Node n) => s.transform.position + new Vector3(n.X, n.Y, n.Z);
    /// <summary>
    /// Integer division picks the middle knot; for the three-knot route a placed spring gets, Count
    /// / 2 is 1, the centre knot.
    /// </summary>
    static Vector3 Mid(Spring s) => World(s, s.Route.Points[s.Route.Points.Count / 2]);
    /// <summary>
    /// Positive when Host.Slope lies above Host.Ground at the point; the tests read this as carved
    /// depth and expect it back at zero once the spring is removed.
    /// </summary>
    static float Drop(Vector3 p) => Host.Slope(p.x, p.z) - Host.Ground(p.x, p.z);
    static Color Paint(Vector3 p)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        Vector3 d = p - h.transform.position;
        // Reads the heightmap's private paint mask through Traverse; adding 32 turns the offset
        // from the heightmap's centre into non-negative pixel indices.
        return Traverse.Create(h).Field<Texture2D>("m_paintMask").Value.GetPixel((int)(d.x + 32), (int)(d.z + 32));
    }

    [Fact]
    public void RiverSourceTracesCarvesAndBuildsItsRiver()
    {
        Host.Start();
        Spring spring = MenuTests.PlaceSpring();
        Assert.Equal("River ready.", spring.Status);
        // The route is persisted as an encoded string under aww_route_v1, so decoding it proves
        // the saved copy is valid, not just the in-memory Route.
        Assert.True(Route.TryDecode(spring.View.GetZDO().GetString("aww_route_v1", ""), out Route stored));
        Assert.Equal(3, stored.Points.Count);
        Vector3 mid = Mid(spring);
        Assert.True(Drop(mid) > .3f);
        Assert.Equal(Heightmap.m_paintMaskDirt, Paint(mid));
        Transform river = spring.transform.Find("waterworks_river");
        Assert.NotEmpty(river.GetComponentInChildren<MeshFilter>().sharedMesh.triangles);
        Assert.NotNull(river.GetComponentInChildren<WaterVolume>());
        // Surface takes coordinates local to the spring and returns the water level relative to
        // the spring; probing 0.1 above the middle knot checks the built water volume reports that
        // level within 0.1.
        spring.Surface(mid.x - spring.transform.position.x, mid.z - spring.transform.position.z, out _, out float level, out _);
        Assert.Equal(spring.transform.position.y + level, Floating.GetLiquidLevel(mid + Vector3.up * .1f), .1f);
        AudioSource sound = river.GetComponentInChildren<AudioSource>();
        Assert.True(sound.isPlaying && sound.clip != null);
        Assert.True(Host.Player.HaveUniqueKey("arcanewaters_hoe"));
        Assert.All(ZNetScene.instance.GetPrefab("_HoePieceTable").GetComponent<PieceTable>().m_pieces
            .Where(p => p.name.StartsWith("piece_arcanewaters_")), p => Assert.True(p.GetComponent<Piece>().m_enabled));
        Vector3 stone = spring.transform.Find("spring_stones").GetChild(0).position;
        // Aiming at a stone from 4 m south makes the hover text resolve to the spring; Mouse1 then
        // removes it, after which the destroyed object compares false and the carve is undone.
        Host.Aim(stone, spring.transform.position + new Vector3(0, 0, -4));
        EngineHost.Step();
        Assert.StartsWith("River Source", Hud.instance.m_hoverText);
        EngineHost.Press(KeyCode.Mouse1);
        EngineHost.Run(.2f);
        Assert.False(spring);
        Assert.Equal(0f, Drop(mid), 3);
    }

    [Fact]
    public void RiverSourceRefusesARouteOverWardedLand()
    {
        Host.Start();
        // A ward at z = 7 with radius 3 sits on the path the route would take; the spring must
        // store no route, leave the ZDO string empty and report protected land.
        GameHost.PlaceWard(new Vector3(0, Host.Ground(0, 7), 7), 3f, false);
        Spring spring = MenuTests.PlaceSpring();
        Assert.Null(spring.Route);
        Assert.Equal("", spring.View.GetZDO().GetString("aww_route_v1", ""));
        Assert.Contains("protected land", spring.Status);
    }

    [Fact]
    public void RiverPanelReshapesTheSection()
    {
        Host.Start();
        Spring spring = MenuTests.PlaceSpring();
        MenuTests.OpenPanel(spring);
        // Samples a point 2.6 m to the side of the middle knot, which must sink by more than 0.2
        // once the width is applied.
        Vector3 side = Mid(spring) + Vector3.right * 2.6f;
        float before = Drop(side);
        Host.Slide("Channel width", 6);
        Host.Click("Apply width and depth");
        // While the width change is still saving, a second Save is refused and sets the waiting
        // status; Run(1f) lets the first save finish.
        Assert.False(spring.Save(spring.Route.Copy()));
        Assert.Equal("Waiting for the previous change to save.", spring.Status);
        EngineHost.Run(1f);
        Assert.Equal(6f, spring.Route.Width);
        Assert.True(Drop(side) > before + .2f);
        // An automatic 24 m downhill section adds knots and pushes the length past 20; undo must
        // remove exactly one knot.
        Host.Slide("Automatic downhill section", 24);
        Host.Click("Create downhill section");
        EngineHost.Run(1f);
        int knots = spring.Route.Points.Count;
        Assert.True(knots > 3 && spring.Route.Length > 20f);
        Host.Click("Undo last segment in this section");
        EngineHost.Run(1f);
        Assert.Equal(knots - 1, spring.Route.Points.Count);
        Host.Click("Close");
        Assert.False(RiverEditor.Open);
    }

    static void StandAt(float x, float z) => Host.Player.transform.position = new Vector3(x, Host.Ground(x, z), z);

    [Fact]
    public void GuideOnFootExtendsTheRiverToThePlayer()
    {
        Host.Start();
        Spring spring = MenuTests.PlaceSpring();
        MenuTests.OpenPanel(spring);
        Host.Click("Guide on foot (F8)");
        // Standing 0.5 m past the last knot is refused with the one-metre message and leaves three
        // knots; standing 10 m north appends a knot ending at that z.
        Vector3 tip = World(spring, spring.Route.Points[^1]);
        StandAt(tip.x + .5f, tip.z);
        EngineHost.Press(KeyCode.F8);
        EngineHost.Run(1f);
        Assert.StartsWith("Aim at least 1 metre beyond", Host.Message);
        Assert.Equal(3, spring.Route.Points.Count);
        StandAt(tip.x, tip.z + 10);
        EngineHost.Press(KeyCode.F8);
        EngineHost.Run(1f);
        Vector3 end = World(spring, spring.Route.Points[^1]);
        Assert.Equal(tip.z + 10, end.z, 2);
        // F9 ends guiding and saves; afterwards F8 adds no knot even 20 m away.
        EngineHost.Press(KeyCode.F9);
        EngineHost.Step();
        Assert.Equal("River saved.", Host.Message);
        int knots = spring.Route.Points.Count;
        StandAt(tip.x, tip.z + 20);
        EngineHost.Press(KeyCode.F8);
        EngineHost.Run(1f);
        Assert.Equal(knots, spring.Route.Points.Count);
    }

    [Fact]
    public void SoundAndAppearancePageRetunesTheRiver()
    {
        Host.Start();
        Spring spring = MenuTests.PlaceSpring();
        Vector3 mid = Mid(spring);
        MenuTests.OpenPanel(spring);
        Host.Click("River sound, whitewater and muddy bed");
        AudioSource sound = null;
        Host.Slide("River volume", .8f);
        Host.Slide("River whitewater", .3f);
        Host.Slide("Native dirt riverbed", 0);
        // Each sound index must rebuild the river with its named clip; the volume, whitewater and
        // dirt-bed sliders are set once and saved with every click.
        foreach ((int number, string clip) in new[] { (0, "Brook"), (1, "MidSize"), (2, "Large") })
        {
            Host.Slide("River sound", number);
            Host.Click("Save sound and appearance");
            EngineHost.Run(1f);
            sound = spring.transform.Find("waterworks_river").GetComponentInChildren<AudioSource>();
            Assert.Equal(clip, sound.clip.name);
        }
        Route r = spring.Route;
        Assert.True(r.Volume == .8f && r.Whitewater == .3f && !r.Mud);
        // The source volume is the global Plugin.Volume scaled by the route's own 0.8.
        Assert.Equal(Plugin.Volume.Value * .8f, sound.volume, 4);
        Assert.True(sound.isPlaying);
        Assert.NotEqual(Heightmap.m_paintMaskDirt, Paint(mid));
    }

    [Fact]
    public void RouteCodeRoundTripsAndRefusesBrokenRoutes()
    {
        // Traces over ground that falls by 0.08 per metre of z, then sets bank strokes, sound, mud
        // and volume so every encoded field is exercised.
        Route route = Route.Trace((x, z) => -.08f * z, -10f, 0f, 12f, 4f, .8f, out _);
        route.BankStrokes.Add(new Node(1, 0, 2, -1, false));
        route.Sound = 2; route.Mud = false; route.Volume = .3f;
        string code = route.Encode();
        Assert.True(Route.TryDecode(code, out Route back));
        Assert.Equal(code, back.Encode());
        string[] parts = code.Split('|');
        // Builds a variant of the code with one '|'-separated field replaced, for the accepted and
        // refused cases below.
        string With(int i, string v) { string[] p = (string[])parts.Clone(); p[i] = v; return string.Join("|", p); }
        Assert.True(Route.TryDecode(With(10, (route.Points.Count - 1).ToString()), out Route ended) && ended.ClosedEnds.Count == 1);
        Assert.True(Route.TryDecode(With(4, "0,-0.35,0,-1,0;0,-0.5,2,-1,0"), out _));
        // Encoding under sv-SE, whose decimal separator is a comma, must still decode, and a Sound
        // of -1 must survive; the culture is reset so later tests are unaffected.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("sv-SE");
        route.Sound = -1;
        Assert.True(Route.TryDecode(route.Encode(), out back) && back.Sound == -1);
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        // Refused: null, empty, an extra trailing field, and single-field edits; against the
        // accepted stroke list, a second y of 0.5, a third value of 9 or first values of 1 each
        // fail.
        foreach (string bad in new[] { null, "", With(0, "6"), code + "|", With(1, "13"), With(1, "x"), With(6, "3"), With(8, "2"), With(10, "0"),
            With(4, "0,-0.35,0,-1,0;0,0.5,2,-1,0"), With(4, "0,-0.35,0,-1,0;0,-0.5,9,-1,0"), With(4, "1,-0.35,0,-1,0;1,-0.5,2,-1,0") })
            Assert.False(Route.TryDecode(bad, out _), bad);
    }

    [Fact]
    public void KnotDistanceIsHorizontalAndWavesStayWithinAmplitude()
    {
        // Distance ignores Y, so (3, 4) away gives 5 despite Y of 7, while Lerp still interpolates
        // Y to half of 7.
        Assert.Equal(5f, Node.Distance(new Node(0, 0, 0, -1, false), new Node(3, 7, 4, -1, false)), 5);
        Assert.Equal(3.5f, Node.Lerp(new Node(0, 0, 0, -1, false), new Node(2, 7, 4, -1, false), .5f).Y, 5);
        for (float t = 0; t < 10; t += .37f)
        {
            // The offset must stay within the 0.3 amplitude, equal the value moved by (1.2, -0.5)
            // times 0.5 s later, so the wave travels at that velocity, and be exactly zero at zero
            // amplitude.
            float x = t * 3.1f - 9, z = 5 - t * 1.7f, wave = RiverWaveMath.Offset(x, z, 1.2f, -.5f, .3f, t);
            Assert.InRange(wave, -.3f, .3f);
            Assert.Equal(wave, RiverWaveMath.Offset(x + 1.2f * .5f, z - .5f * .5f, 1.2f, -.5f, .3f, t + .5f), 3);
            Assert.Equal(0f, RiverWaveMath.Offset(x, z, 1.2f, -.5f, 0f, t));
        }
    }
}
