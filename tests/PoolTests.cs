/*
 * Checks the round hot spring placed on flat ground: it digs its bed, fills with water, adds
 * seats, heat, steam and sound, and its editor writes encoded settings lines to the pool's ZDO
 * only when a save is allowed. Helpers place the pool, open its editor through the control stone
 * and save with a second's settling. Two tests at the end need no world and cover outline geometry
 * and the settings line format.
 */
using System.Linq;
using DradaFen.Pools;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradaFen.Tests;

public class PoolTests
{
    /// <summary>
    /// x -50 lies in the flat part of the Slope terrain, at height 41.
    /// </summary>
    static readonly Vector3 At = new(-50, 41, -40);

    static HotSpring PlacePool()
    {
        GameObject placed = Host.Place("Hammer", "piece_arcanewaters_hotspring_round", At);
        EngineHost.Run(1f);
        return placed.GetComponent<HotSpring>();
    }

    static Transform Stone(HotSpring pool) => pool.transform.Find("garden_visual/control_stone");
    static void OpenEditor(HotSpring pool) => Host.Use(Stone(pool).position);
    static void Toggle(string label, bool on) => Host.Find<Toggle>(label).isOn = on;
    static void StandAt(Vector3 p) => Host.Player.transform.position = new Vector3(p.x, Host.Ground(p.x, p.z), p.z);
    static void Save() { Host.Click("Save all hot spring settings"); EngineHost.Run(1f); }

    [Fact]
    public void HotSpringDigsFillsSeatsAndWarmsItsPool()
    {
        Host.Start();
        HotSpring pool = PlacePool();
        Vector3 c = pool.transform.position;
        // The bed at the centre matches PondMath.Bed for this pool; 3.2 m out, past the 3 m
        // radius, the ground rises above 41.1 into a rim.
        Assert.Equal((float)PondMath.Bed(41, 41, 1.4, 0, 6), Host.Ground(c.x, c.z), 3);
        Assert.True(Host.Ground(c.x + 3.2f, c.z) > 41.1f);
        Mesh surface = pool.transform.Find("pond_surface").GetComponent<MeshFilter>().sharedMesh;
        // The water surface mesh reaches past 4 m, beyond the pool's own outline.
        Assert.True(surface.vertices.Max(v => v.x) > 4f);
        Assert.Equal(41f, GardenIntegration.WaterLevel(c));
        // Water reads 41 at the centre both through the garden layer and the game's liquid lookup;
        // 5 m out neither finds water.
        Assert.Equal(41f, Floating.GetLiquidLevel(c + Vector3.down * .3f), 2);
        Assert.Equal(float.NegativeInfinity, GardenIntegration.WaterLevel(c + Vector3.right * 5));
        Assert.True(Floating.GetLiquidLevel(c + Vector3.right * 5) < 0);
        Assert.Equal(6, pool.Seats.Length);
        Assert.NotNull(EffectArea.IsPointInsideArea(c, EffectArea.Type.Heat));
        StandAt(c);
        EngineHost.Run(.6f);
        // Standing in the pool keeps the near-fire timer under the 0.6 s waited and sets the fire
        // point to the pool centre.
        Assert.True(Host.Player.m_nearFireTimer < .6f && Host.Player.m_nearFirePoint == c);
        Assert.All(new[] { "vfx_bath_mist(Clone)", "bubbles(Clone)" }, n =>
            Assert.Contains(pool.GetComponentsInChildren<ParticleSystem>(), p => p.name == n && p.isPlaying && p.particleCount > 0));
        // The control stone sits just outside the pool, 1.05 to 1.6 by the garden distance.
        Assert.InRange(GardenIntegration.Distance(pool.Pond, Stone(pool).position), 1.05f, 1.6f);
        Host.Aim(Stone(pool).position);
        EngineHost.Step();
        Assert.StartsWith("Arcane Hot Spring — round", Hud.instance.m_hoverText);
        Host.Player.SetPieceTable("Hammer");
        // Removing the pool with the Hammer puts the ground back to 41 at centre and rim.
        EngineHost.Press(KeyCode.Mouse1);
        EngineHost.Run(1f);
        Assert.False(pool);
        Assert.Equal(41f, Host.Ground(c.x, c.z), 3);
        Assert.Equal(41f, Host.Ground(c.x + 3.2f, c.z), 3);
    }

    [Fact]
    public void HotSpringEditorSavesAndRebuildsThePool()
    {
        Host.Start();
        HotSpring pool = PlacePool();
        Vector3 c = pool.transform.position;
        Chair seat = pool.Seats[4];
        // Seat 4 is used from the pool centre so the player sits in it.
        Host.Use(seat.GetComponent<Collider>().bounds.center + Vector3.up * .1f, c);
        Assert.True(seat.IsInUse());
        OpenEditor(pool);
        Assert.Equal(pool, HotSpringEditor.Target);
        Host.Click("Bubbling sounds and music");
        Assert.NotNull(Host.Find<Slider>("Bubbling loop"));
        Host.Click("Back to pool settings");
        Host.Click("Pool ambience");
        Assert.NotNull(Host.Find<Slider>("Fireflies"));
        Host.Click("Back to pool settings");
        Host.Slide("Pool width", 8);
        // Saving while seated writes nothing and leaves the editor on the pool; Cancel closes it
        // and Space stands the player up.
        Save();
        ZDO zdo = pool.View.GetZDO();
        Assert.Equal("", zdo.GetString("arcane_pool_settings", ""));
        Assert.Equal(pool, HotSpringEditor.Target);
        Host.Click("Cancel");
        Assert.Null(HotSpringEditor.Target);
        EngineHost.Press(KeyCode.Space);
        EngineHost.Step();
        Assert.False(seat.IsInUse());
        GameHost.PlaceWard(c + new Vector3(10, 0, 0), 3, false);
        OpenEditor(pool);
        Host.Slide("Pool width", 8);
        Host.Slide("Rising steam", .8f);
        Toggle("Warded pool", true);
        // With Warded pool on, and a ward placed 10 m east, the save is refused again; with it off
        // the same save writes both lines and closes the editor.
        Save();
        Assert.Equal("", zdo.GetString("arcane_pool_settings", ""));
        Toggle("Warded pool", false);
        Save();
        Assert.Null(HotSpringEditor.Target);
        Assert.True(GardenSettings.TryDecode(zdo.GetString("arcane_pool_settings", ""), out GardenSettings garden) && garden.Width == 8);
        Assert.True(HotSpringSettings.TryDecode(zdo.GetString("arcane_pool_controller", ""), out HotSpringSettings hot) && hot.Steam == .8f && !hot.Warded);
        // The 8 m pool is rebuilt with eight seats, and the ground 3 m out matches PondMath.Bed
        // for the new width.
        Assert.Equal(8, pool.Seats.Length);
        Assert.Equal((float)PondMath.Bed(41, 41, 1.4, .75, 8), Host.Ground(c.x + 3, c.z), 3);
        OpenEditor(pool);
        EngineHost.Press(KeyCode.Escape);
        EngineHost.Step();
        Assert.Null(HotSpringEditor.Target);
    }

    [Fact]
    public void HotSpringPlaysItsLoopMusicAndPreview()
    {
        Host.Start();
        HotSpring pool = PlacePool();
        OpenEditor(pool);
        Host.Click("Bubbling sounds and music");
        Host.Slide("Bubbling loop", 2);
        Host.Slide("Playback speed", 1.25f);
        Host.Slide("Pool music", 3);
        // Loop 2 previews as spring_002.ogg and stops by itself within 8 s.
        Host.Click("Preview bubbling loop");
        EngineHost.Run(.5f);
        AudioSource preview = Host.Find<AudioSource>("Hot spring sound preview");
        Assert.True(preview.isPlaying && preview.clip.name == "spring_002.ogg");
        EngineHost.Run(8f);
        Assert.False(preview.isPlaying);
        Save();
        AudioSource loop = Host.Find<AudioSource>("Bubbling hot spring");
        Assert.True(loop.isPlaying && loop.clip.name == "spring_002.ogg");
        // Saved loop volume is 0.4 times the plugin volume; pitch is the 1.25 playback speed; 25 m
        // away the volume falls to 0.
        Assert.Equal(.4f * Plugin.Volume.Value, loop.volume, 3);
        Assert.Equal(1.25f, loop.pitch, 3);
        Vector3 c = pool.transform.position;
        StandAt(c + new Vector3(0, 0, -25));
        EngineHost.Run(1f);
        Assert.Equal(0f, loop.volume);
        // The game's own music source is read by reflection to check it mutes while the pool music
        // plays and unmutes 25 m away.
        AudioSource game = Traverse.Create(MusicMan.instance).Field<AudioSource>("m_musicSource").Value;
        AudioSource music = Host.Find<AudioSource>("Hot spring music");
        StandAt(c);
        EngineHost.Run(2f);
        Assert.True(music.isPlaying && music.clip.name == "AW_HSMusic_003.mp3" && game.mute);
        StandAt(c + new Vector3(0, 0, -25));
        EngineHost.Run(2f);
        Assert.False(game.mute);
    }

    [Fact]
    public void WardedPoolKeepsCreaturesOutButNotPlayers()
    {
        Host.Start();
        HotSpring pool = PlacePool();
        OpenEditor(pool);
        Toggle("Warded pool", true);
        Save();
        Vector3 c = pool.transform.position;
        StandAt(c);
        Vector3 player = Host.Player.transform.position;
        // A creature spawned about 1.4 m from the centre ends up outside WardRadius, while the
        // player at the centre is not moved.
        Character creature = GameHost.SpawnCreature(c + new Vector3(1, 0, 1));
        EngineHost.Run(1f);
        Vector3 d = creature.transform.position - c;
        Assert.True(new Vector2(d.x, d.z).magnitude > pool.WardRadius);
        Assert.Equal(player, Host.Player.transform.position);
        // Spawns are blocked about 4.2 m out and allowed at 12 m, and the centre lies in a
        // no-monsters area.
        Assert.Null(SpawnSystem.instance.TrySpawn(c + new Vector3(3, 0, 3)));
        Assert.NotNull(SpawnSystem.instance.TrySpawn(c + new Vector3(12, 0, 0)));
        Assert.NotNull(EffectArea.IsPointInsideArea(c, EffectArea.Type.NoMonsters));
    }

    [Fact]
    public void RemovedGardenPieceIsDestroyedByItsOwner()
    {
        Host.Start();
        HotSpring pool = PlacePool();
        ZDO zdo = pool.View.GetZDO();
        // Health 1 keeps the pool; health 0 in its ZDO makes the owner destroy it within 0.6 s.
        zdo.Set(ZDOVars.s_health, 1f);
        EngineHost.Run(.6f);
        Assert.True(pool);
        zdo.Set(ZDOVars.s_health, 0f);
        EngineHost.Run(.6f);
        Assert.False(pool);
    }

    [Fact]
    public void NeighbouringPoolsKeepTheirShorelinesOffEachOther()
    {
        // On flat ground at 42, two 6 m pools 5 m apart overlap their 3 m radii by 1 m.
        Host.Start((x, z) => 42f);
        HotSpring a = Host.Place("Hammer", "piece_arcanewaters_hotspring_round", new Vector3(-2.5f, 0, 0)).GetComponent<HotSpring>();
        EngineHost.Run(1f);
        HotSpring b = Host.Place("Hammer", "piece_arcanewaters_hotspring_round", new Vector3(2.5f, 0, 0)).GetComponent<HotSpring>();
        EngineHost.Run(1f);
        PondOutline outlineB = PondNetwork.Footprint(b.Pond);
        // Shoreline ring vertices (outside the pool's own outline) lying well inside the other pool.
        int Over(HotSpring pool, PondOutline other)
        {
            Transform surface = pool.transform.Find("pond_surface");
            // Vertices more than 1.1 out by the garden distance are shoreline; those over 0.3 m
            // inside the other outline are counted.
            return surface.GetComponent<MeshFilter>().sharedMesh.vertices.Select(surface.TransformPoint)
                .Count(w => GardenIntegration.Distance(pool.Pond, w) > 1.1f && PondMergeMath.Edge(other, w.x, w.z) < -.3);
        }
        // Neither shoreline runs into the other pool; once b is removed, a's shoreline spreads
        // into b's old footprint.
        Assert.Equal(0, Over(a, outlineB));
        Assert.Equal(0, Over(b, PondNetwork.Footprint(a.Pond)));
        Host.Aim(Stone(b).position);
        Host.Player.SetPieceTable("Hammer");
        EngineHost.Press(KeyCode.Mouse1);
        EngineHost.Run(1f);
        Assert.False(b);
        Assert.True(Over(a, outlineB) > 0);
    }

    [Fact]
    public void EdgeAndTouchFollowTheTurnedOutlines()
    {
        // For round shape 0 of size 6, Edge is distance from centre minus 3: −3 at the centre,
        // −1.5 at 1.5 m, 0 at 3 m, 2 at 5 m.
        var round = new PondOutline(0, 6, new Vector3(10, 0, 5), Quaternion.identity);
        Assert.Equal(-3, PondMergeMath.Edge(round, 10, 5), 4);
        Assert.Equal(-1.5, PondMergeMath.Edge(round, 11.5, 5), 4);
        Assert.Equal(0, PondMergeMath.Edge(round, 10, 8), 4);
        Assert.Equal(2, PondMergeMath.Edge(round, 15, 5), 4);
        // Shape 1 turned 90° about y: its edge lies 3 m along z, 2.5 m along z is 0.5 inside, and
        // 2.5 m along x is already outside.
        var oval = new PondOutline(1, 6, Vector3.zero, Quaternion.Euler(0, 90, 0));
        Assert.Equal(0, PondMergeMath.Edge(oval, 0, -3), 4);
        Assert.Equal(-.5, PondMergeMath.Edge(oval, 0, 2.5), 4);
        Assert.True(PondMergeMath.Edge(oval, 2.5, 0) > 0);
        // A 0.25 m overlap between the centres' samples, and one off the line between the centres.
        var wide = new PondOutline(0, 24, new Vector3(-12, 0, 0), Quaternion.identity);
        // The 24 m circle at x −12 reaches x 0; the 23 m one at 11.25 reaches back to −0.25, a
        // 0.25 m overlap, while at 11.8 it stops at 0.3 and does not touch.
        Assert.True(PondMergeMath.Touch(wide, new PondOutline(0, 23, new Vector3(11.25f, 0, 0), Quaternion.identity), out _));
        Assert.False(PondMergeMath.Touch(wide, new PondOutline(0, 23, new Vector3(11.8f, 0, 0), Quaternion.identity), out _));
        var longOval = new PondOutline(1, 16, Vector3.zero, Quaternion.identity);
        var kidney = new PondOutline(2, 12, new Vector3(-5.1f, 0, 9), Quaternion.Euler(0, 45, 0));
        // Touch returns a join point within 0.1 of both the oval's and the turned kidney's
        // outlines.
        Assert.True(PondMergeMath.Touch(longOval, kidney, out Vector3 join));
        Assert.True(PondMergeMath.Edge(longOval, join.x, join.z) <= .1 && PondMergeMath.Edge(kidney, join.x, join.z) <= .1);
    }

    [Fact]
    public void SettingsLinesRoundTripAndRefuseBrokenValues()
    {
        var garden = new GardenSettings { Width = 7.5f, Depth = 2.2f, Speed = 1.2f, Range = 31, Track = 3, Volume = .7f, Fireflies = 40, NightOnly = false,
            WaterfallVolume = .3f, WaterfallRange = 50, FlowerScale = 2, FloatLanterns = true, FloatStatues = true, GroupRevision = 4 };
        string code = garden.Encode();
        Assert.True(GardenSettings.TryDecode(code, out GardenSettings back));
        Assert.Equal(code, back.Encode());
        string[] parts = code.Split('|');
        // With replaces one '|' field; it reads the variable parts, so after parts is reassigned
        // below it edits the hot spring line.
        string With(int i, string v) { string[] p = (string[])parts.Clone(); p[i] = v; return string.Join("|", p); }
        // Refused: null, empty, an extra field, and single fields out of range or unparsable,
        // including the width 7.5 padded with 250 zeros.
        foreach (string bad in new[] { null, "", code + "|0", With(0, "2"), With(1, "x"), With(1, new string('0', 250) + "7.5"), With(1, "3.5"), With(2, "3.2"),
            With(3, "1.6"), With(4, "41"), With(5, "8"), With(6, "1.1"), With(7, "101"), With(7, "-1"), With(8, "2"), With(9, "-0.1"), With(10, "4"),
            With(11, "0.2"), With(15, "-1") })
            Assert.False(GardenSettings.TryDecode(bad, out _), bad);
        var hot = new HotSpringSettings { Sound = 5, Music = 6, Volume = .3f, Steam = 1, Warded = true };
        Assert.True(HotSpringSettings.TryDecode(hot.Encode(), out HotSpringSettings hotBack) && hotBack.Encode() == hot.Encode());
        parts = hot.Encode().Split('|');
        // The hot spring line refuses an extra field, out-of-range values, NaN, text and a
        // 130-digit decimal.
        foreach (string bad in new[] { hot.Encode() + "|1", With(0, "2"), With(1, "6"), With(2, "7"), With(3, "1.5"), With(6, "NaN"), With(7, "2"), With(4, "x"), With(3, "0." + new string('1', 130)) })
            Assert.False(HotSpringSettings.TryDecode(bad, out _), bad);
    }

    [Fact]
    public void PoolSaveRefusesBadSettingsAndPlayersWhoMayNotEdit()
    {
        Host.Start();
        GardenPiece pond = PlacePool().Pond;
        GardenSettings s = pond.Settings.Copy();
        // A width of 25 is refused outright.
        s.Width = 25;
        Assert.False(pond.Save(s));
        s.Width = 8;
        // A valid width 8 is still refused 20 m away, and 6 m away under a ward; no line is
        // written.
        StandAt(pond.transform.position + new Vector3(0, 0, -20));
        Assert.False(pond.Save(s));
        StandAt(pond.transform.position + new Vector3(0, 0, -6));
        GameHost.PlaceWard(pond.transform.position, 2, false);
        Assert.False(pond.Save(s));
        EngineHost.Run(1f);
        Assert.Equal("", pond.GetComponent<ZNetView>().GetZDO().GetString("arcane_pool_settings", ""));
    }
}
