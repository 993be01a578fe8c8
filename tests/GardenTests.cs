/*
 * Drives the garden layer end to end through the simulated host. It builds a river from a spring's
 * downhill section, places a River Ambience Stone that retunes the stretch beside it, and places
 * round hot-spring pools whose ambience, waterfalls and shared group settings are read back
 * through RiverGardens and GardenIntegration. Each test with a world calls Host.Start first, acts
 * as a player would, and runs the engine for a second after each change so pieces can rebuild.
 * Static hooks, events and the plugin ambience volume are put back in finally blocks because they
 * outlive the test.
 */
using System;
using System.Linq;
using DradaFen.Pools;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradaFen.Tests;

public class GardenTests
{
    static Vector3 On(float x, float z) => new(x, Host.Ground(x, z), z);
    static Transform ControlStone(GardenPiece pool) => pool.transform.Find("garden_visual/control_stone");
    /// <summary>
    /// Null until the piece has made its ambience source, which is why the daytime assert reads it
    /// with ?. and ?? false.
    /// </summary>
    static AudioSource Loop(GardenPiece piece) => piece.GetComponentsInChildren<AudioSource>().FirstOrDefault(s => s.name == "Garden ambience");

    // A River Source with a 48 m downhill section along x 0, and a River Ambience Stone 4 m beside it at z 24.
    static (Spring, GardenPiece) RiverWithStone()
    {
        Spring spring = River();
        // Aiming from (7, 0, 24) stands the player 3 m on the +x side, away from the river at x 0.
        GameObject stone = Host.Place("Hammer", "piece_arcanewaters_river_ambience", new Vector3(4, 0, 24), 0, new Vector3(7, 0, 24));
        EngineHost.Run(1f);
        return (spring, stone.GetComponent<GardenPiece>());
    }

    static Spring River()
    {
        Spring spring = MenuTests.PlaceSpring();
        MenuTests.OpenPanel(spring);
        Host.Slide("Automatic downhill section", 48);
        Host.Click("Create downhill section");
        EngineHost.Run(1f);
        Host.Click("Close");
        return spring;
    }

    /// <summary>
    /// Pressing E on the first spring stone opens the river editor for that spring.
    /// </summary>
    static void UseSpring(Spring spring) => Host.Use(spring.transform.Find("spring_stones").GetChild(0).position);

    // Round hot springs; turned by 180° the control stone stands on the +z side.
    static GardenPiece Pool(float x, float z, int rotation = 0)
        => Host.Place("Hammer", "piece_arcanewaters_hotspring_round", new Vector3(x, 0, z), rotation, new Vector3(x, 0, z + (rotation == 0 ? -3 : 3))).GetComponent<GardenPiece>();

    [Fact]
    public void AmbienceStoneEditorRetunesItsStretchOfRiver()
    {
        Host.Start();
        (Spring spring, GardenPiece stone) = RiverWithStone();
        // The stone claims the section at z 15, and its settings reach z 33 but not z 9 or z 36,
        // so it governs a bounded stretch around itself rather than the whole river.
        Assert.Same(stone, RiverGardens.AtSection(On(0, 15)));
        Assert.NotNull(RiverGardens.SettingsAt(On(0, 33)));
        Assert.Null(RiverGardens.SettingsAt(On(0, 9)));
        Assert.Null(RiverGardens.SettingsAt(On(0, 36)));
        AudioSource sound = spring.transform.Find("waterworks_river/river_sound").GetComponent<AudioSource>();
        UseSpring(spring);
        // Standing half a metre from the channel at z 22, inside that stretch, gives the river
        // sound a baseline volume to compare against.
        Host.Player.transform.position = On(.5f, 22);
        EngineHost.Run(.5f);
        float loud = sound.volume;
        Assert.True(loud > 0 && sound.isPlaying);
        // The river editor hands over to the stone's menu: the editor closes and the garden menu
        // cursor opens.
        Host.Click("Configure nearby River Ambience Stone");
        Assert.False(RiverEditor.Open);
        Assert.True(GardenMenuCursor.IsOpen);
        Host.Slide("River volume", .5f);
        Host.Slide("River distance", 40);
        Host.Slide("Garden ambience", 3);
        Host.Slide("Fireflies", 40);
        Host.Find<Toggle>("Fireflies / garden ambience at night only").isOn = true;
        Host.Click("Save");
        EngineHost.Run(1f);
        Assert.False(GardenMenuCursor.IsOpen);
        GardenSettings s = RiverGardens.SettingsAt(On(0, 20));
        Assert.Equal((.5f, 40f, 3, 40, true), (s.WaterfallVolume, s.WaterfallRange, s.Track, s.Fireflies, s.NightOnly));
        // The distance setting becomes the source's maxDistance, and a river volume of 0.5 halves
        // the volume heard at the baseline spot.
        Assert.Equal(40f, sound.maxDistance);
        Assert.Equal(loud * .5f, sound.volume, 4);
        ParticleSystem flies = stone.GetComponentInChildren<ParticleSystem>();
        Assert.Equal(40, flies.main.maxParticles);
        Assert.Equal(ParticleSystemShapeType.Mesh, flies.shape.shapeType);
        // Fireflies spawn from a mesh built along the water, so every vertex stays within 1.3 m of
        // the channel at x 0, not around the stone at x 4.
        Assert.All(flies.shape.mesh.vertices, v => Assert.InRange(flies.transform.TransformPoint(v).x, -1.3f, 1.3f));
        // Night-only was ticked, so emission stays off until the time of day is set to 0.9.
        Assert.False(flies.emission.enabled);
        ZNet.instance.SetTimeOfDay(.9f);
        EngineHost.Run(1f);
        Assert.True(flies.emission.enabled);
        // Widening the channel rebuilds the fireflies mesh; the old mesh then tests false because
        // Unity reports destroyed objects as false.
        Mesh positions = flies.shape.mesh;
        UseSpring(spring);
        Host.Slide("Channel width", 6);
        Host.Click("Apply width and depth");
        EngineHost.Run(1f);
        Assert.True(flies.shape.mesh && flies.shape.mesh != positions);
        Assert.False(positions);
    }

    [Fact]
    public void AmbienceStoneRefusesWhatItCannotSaveAndGoesDarkUntilARiverReturns()
    {
        Host.Start();
        (Spring spring, GardenPiece stone) = RiverWithStone();
        Vector3 rock = stone.transform.position + Vector3.up * .3f;
        // Using the rock itself opens the stone's menu without the river editor; with night-only
        // off, emission starts as soon as the save lands.
        Host.Use(rock);
        Host.Slide("Fireflies", 40);
        Host.Find<Toggle>("Fireflies / garden ambience at night only").isOn = false;
        Host.Click("Save");
        EngineHost.Run(1f);
        ParticleSystem flies = stone.GetComponentInChildren<ParticleSystem>();
        Assert.True(flies.emission.enabled);
        Host.Use(rock);
        Host.Slide("Fireflies", 60);
        // A ward over the river at z 30 makes the next save fail: the menu closes with a message
        // and the stone keeps its earlier 40 fireflies.
        GameHost.PlaceWard(On(0, 30), 3f, false);
        Host.Click("Save");
        Assert.Equal("Unable to save: check access to this river.", Host.Message);
        Assert.False(GardenMenuCursor.IsOpen);
        EngineHost.Run(1f);
        Assert.Equal(40, stone.Settings.Fireflies);
        Host.Aim(spring.transform.Find("spring_stones").GetChild(0).position);
        EngineHost.Step();
        // With the Hammer still selected, the secondary button at the spring stone removes the
        // spring, and with no river the fireflies go dark.
        EngineHost.Press(KeyCode.Mouse1);
        EngineHost.Run(1f);
        Assert.False(spring);
        Assert.False(flies.emission.enabled);
        // With the ward gone, a fresh river along the same 48 m path relights the same stone
        // without the stone being touched.
        UnityEngine.Object.Destroy(Host.Find<PrivateArea>("guard_stone").gameObject);
        River();
        Assert.True(flies.emission.enabled);
    }

    /// <summary>
    /// South of z 0 a terrace at 40.5 west of x 10 and at 42 east of it; north of z 0 flat ground
    /// at 40, so each pool pair straddles a 0.5 m or a 2 m drop.
    /// </summary>
    static float Terrace(float x, float z) => z < 0 ? (x < 10 ? 40.5f : 42f) : 40f;

    [Fact]
    public void PoolsPlayTheirAmbienceAndWaterfalls()
    {
        Host.Start(Terrace);
        Plugin.AmbienceVolume.Value = .5f;
        try
        {
            GardenPiece a = Pool(0, -3);
            EngineHost.Run(1f);
            // A single shared waterfall source exists; it has no clip while no pool lies below
            // another.
            AudioSource fall = Host.Find<AudioSource>("Pool waterfall");
            Assert.Null(fall.clip);
            Host.Use(ControlStone(a).position);
            Host.Click("Pool ambience");
            Host.Slide("Garden ambience", 3);
            Host.Slide("Garden ambience volume", .6f);
            Host.Click("Save all hot spring settings");
            EngineHost.Run(1f);
            Assert.False(Loop(a)?.isPlaying ?? false);
            ZNet.instance.SetTimeOfDay(.9f);
            EngineHost.Run(1f);
            Assert.Equal("ambience_003.ogg", Loop(a).clip.name);
            Assert.True(Loop(a).isPlaying);
            // 0.3 is the pool's garden volume 0.6 times the plugin ambience volume 0.5.
            Assert.Equal(.3f, Loop(a).volume, 4);
            ZNet.instance.SetTimeOfDay(.4f);
            EngineHost.Run(1f);
            Assert.False(Loop(a).isPlaying);

            // Rotation 8 gives the half-turn the Pool helper aims for; this pool on the 40 m
            // ground below the edge at z 0 takes the fall from pool a.
            Pool(0, 3, 8);
            EngineHost.Run(1f);
            Assert.Equal("ambience_009.ogg", fall.clip.name);
            Assert.True(fall.isPlaying);
            // The fall sits on the terrace edge at (0, 0), at the upper pool's height 40.5.
            Assert.Equal(0f, Vector3.Distance(new Vector3(0, 40.5f, 0), fall.transform.position), 3);
            Assert.Equal(.5f, fall.volume, 4);
            // A second pair on the 42 m terrace makes a 2 m drop; with the player near it the one
            // source switches to another clip.
            Pool(20, -3);
            Pool(20, 3, 8);
            Host.Player.transform.position = On(20, -8);
            EngineHost.Run(1f);
            Assert.Equal("ambience_010.ogg", fall.clip.name);
        }
        finally { Plugin.AmbienceVolume.Value = 1f; }
    }

    [Fact]
    public void BridgeAnswersForPools()
    {
        Host.Start((x, z) => 40f);
        int ponds = 0, regions = 0;
        GardenPiece surfaced = null;
        Action counted = () => ponds++;
        Action<Bounds> region = b => regions++;
        RiverGardens.PondsChanged += counted;
        RiverGardens.PondRegionChanged += region;
        RiverGardens.ConfigurePondSurface = (p, mesh, material) => surfaced = p;
        try
        {
            GardenPiece a = Pool(0, 0);
            EngineHost.Run(1f);
            Assert.Same(a, surfaced);
            // Each PondsChanged firing is matched by one PondRegionChanged.
            Assert.True(ponds > 0 && regions == ponds);
            Vector3 c = a.transform.position;
            Assert.Equal(40f, GardenIntegration.WaterHeight(a));
            // On flat ground at 40 the 6 m round pool reads 40 at 1 m from its centre and negative
            // infinity, meaning no water, at 10 m.
            Assert.Equal(40f, GardenIntegration.WaterLevel(c + Vector3.right));
            Assert.Equal(float.NegativeInfinity, GardenIntegration.WaterLevel(c + Vector3.right * 10));
            // PondEdge is negative inside: 1.5 m from the centre of the 3 m radius lies 1.5 m
            // inside.
            Assert.Equal(-1.5f, RiverGardens.PondEdge(c + Vector3.right * 1.5f), 3);
            Assert.Equal(1f, GardenIntegration.Distance(a, c + Vector3.right * 3), 3);
            // Boundary for shape 0, size 6, at angle π/2 gives (0, 0, 3), the outline point 3 m
            // along +z.
            Assert.Equal(0f, Vector3.Distance(new Vector3(0, 0, 3), GardenIntegration.Boundary(0, 6, Mathf.PI / 2, 1)), 3);
            // A point 5 m out, 2 m beyond the rim, still connects at height 40; at 8 m it no
            // longer does.
            Assert.True(RiverGardens.PondConnection(c + Vector3.right * 5, out float edge, out float height));
            Assert.Equal((2f, 40f), ((float)Math.Round(edge, 3), height));
            Assert.False(RiverGardens.PondConnection(c + Vector3.right * 8, out _, out _));
            // PondLevel reports what JoinPondWater returns for the raw level: 40 + 1 = 41.
            RiverGardens.JoinPondWater = (p, raw) => raw + 1;
            Assert.Equal(41f, RiverGardens.PondLevel(c));
            RiverGardens.JoinPondWater = null;
            Assert.NotEmpty(GardenIntegration.WhiteSittingStone(a.transform).GetComponent<MeshFilter>().sharedMesh.vertices);

            // Settings hands back a copy, so the pool stays at track 0 until Save succeeds.
            GardenSettings s = GardenIntegration.Settings(a);
            s.Track = 5;
            Assert.Equal(0, a.Settings.Track);
            // A 257-character controller string is refused; a short one is stored under
            // arcane_pool_controller in the pool's ZDO.
            Assert.False(GardenIntegration.Save(a, s, new string('x', 257)));
            Assert.True(GardenIntegration.Save(a, s, "lanterns"));
            EngineHost.Run(1f);
            Assert.Equal(5, a.Settings.Track);
            Assert.Equal("lanterns", a.GetComponent<ZNetView>().GetZDO().GetString("arcane_pool_controller", ""));

            // Pool b at x 6 meets a's rim at x 3, joins a's group and reads track 5 with no save
            // of its own.
            GardenPiece b = Pool(6, 0);
            EngineHost.Run(1f);
            Assert.Equal(5, GardenIntegration.GroupSettings(b).Track);
            s.Track = 2;
            // Saving through b updates the group, so a then reads track 2; the group object
            // returned is a copy and editing it leaves b alone.
            Assert.True(GardenIntegration.Save(b, s));
            EngineHost.Run(1f);
            GardenSettings group = GardenIntegration.GroupSettings(a);
            Assert.Equal(2, group.Track);
            group.Track = 7;
            Assert.Equal(2, b.Settings.Track);
        }
        finally
        {
            RiverGardens.PondsChanged -= counted;
            RiverGardens.PondRegionChanged -= region;
            RiverGardens.ConfigurePondSurface = null;
            RiverGardens.JoinPondWater = null;
        }
    }

    [Fact]
    public void BridgeAnswersForRivers()
    {
        Host.Start();
        int changed = 0;
        Action counted = () => changed++;
        RiverGardens.Changed += counted;
        try
        {
            (Spring spring, GardenPiece stone) = RiverWithStone();
            Assert.True(changed > 0);
            Vector3 p = On(0, 20);
            // Surface takes coordinates relative to the spring and returns a level relative to its
            // height, so adding the spring's y gives the world level within 5 cm.
            spring.Surface(p.x - spring.transform.position.x, p.z - spring.transform.position.z, out _, out float level, out _);
            Assert.Equal(spring.transform.position.y + level, RiverGardens.WaterLevel(p), .05f);
            Assert.Equal(float.NegativeInfinity, RiverGardens.WaterLevel(On(20, 20)));
            Assert.Contains(RiverGardens.Section(stone.transform.position), span => span.Contains(p));
            Host.Player.transform.position = p;
            // OpenSection with the player on a river point opens the garden menu; CloseEditors
            // needs one step to close it.
            Assert.True(RiverGardens.OpenSection(p));
            Assert.True(GardenMenuCursor.IsOpen);
            GardenIntegration.CloseEditors();
            EngineHost.Step();
            Assert.False(GardenMenuCursor.IsOpen);
        }
        finally { RiverGardens.Changed -= counted; }
    }
}
