/*
 * Checks what starting and destroying the plugin does, and a headless start. The first test checks
 * default key and volume settings, Harmony patches owned by Plugin.Guid, the costed hammer pieces
 * in their category, ten hoe pieces left disabled, icons and the startup log line. It then
 * destroys the plugin object and expects an open river editor to close and every patch it owns to
 * be gone. The second test starts headless and expects rivers to keep their water volume while
 * rendering, audio and particles are left out.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DradaFen.Tests;

public class StartTests
{
    [Fact]
    public void LoaderStartsThePlugin()
    {
        Plugin plugin = Host.Start();
        Assert.Equal(KeyCode.F8, Plugin.AddPoint.Value.MainKey);
        Assert.Equal(KeyCode.F9, Plugin.Finish.Value.MainKey);
        Assert.Equal(.25f, Plugin.Volume.Value);
        Assert.Equal(1f, Plugin.AmbienceVolume.Value);
        Assert.Equal(1.5f, Plugin.TallWaterfallHeight.Value);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
        var hammer = ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_pieces.Select(p => p.GetComponent<Piece>()).ToList();
        string[] built = ["piece_dradafen_spring", "piece_arcanewaters_river_ambience", "piece_arcanewaters_hotspring_round",
            "piece_arcanewaters_hotspring_oval", "piece_arcanewaters_hotspring_kidney", "piece_arcanewaters_hotspring_wild"];
        foreach (string name in built)
            Assert.Contains(hammer, p => p.name == name && p.m_category == "Arcane Natural Waters" && p.m_resources.Length > 0);
        var hoe = ZNetScene.instance.GetPrefab("_HoePieceTable").GetComponent<PieceTable>().m_pieces.Select(p => p.GetComponent<Piece>()).Where(p => p.name.StartsWith("piece_arcanewaters_")).ToList();
        Assert.Equal(10, hoe.Count);
        // Hoe pieces begin disabled; placing a spring unlocks them, as the river tests check.
        Assert.All(hoe, p => Assert.False(p.m_enabled));
        Assert.Equal("river-source", hammer.Single(p => p.name == "piece_dradafen_spring").m_icon.name);
        Assert.Equal("hot-spring-wild", hammer.Single(p => p.name == "piece_arcanewaters_hotspring_wild").m_icon.name);
        Assert.Equal("hoe-trench", hoe.Single(p => p.name == "piece_arcanewaters_trench").m_icon.name);
        Assert.Contains(BepInEx.Logging.Logger.Lines, l => l.Contains("rivers and four hot springs registered"));
        MenuTests.OpenPanel(MenuTests.PlaceSpring());
        Assert.True(RiverEditor.Open);
        // Destroy takes effect at the end of the frame, so one Step runs before the editor and
        // patches are checked.
        Object.Destroy(plugin.gameObject);
        EngineHost.Step();
        Assert.False(RiverEditor.Open);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
    }

    [Fact]
    public void DedicatedServerBuildsWithoutGraphicsOrSound()
    {
        Plugin plugin = Host.Start(headless: true);
        Piece trench = ZNetScene.instance.GetPrefab("piece_arcanewaters_trench").GetComponent<Piece>();
        // The trench uses the same icon object as the mud_road piece.
        Assert.Equal(ZNetScene.instance.GetPrefab("mud_road").GetComponent<Piece>().m_icon, trench.m_icon);
        Spring spring = MenuTests.PlaceSpring();
        GameObject pool = Host.Place("Hammer", "piece_arcanewaters_hotspring_round", new Vector3(-50, 41, -40));
        // Two seconds lets both the river and the pool finish building before their children are
        // inspected.
        EngineHost.Run(2f);
        Transform river = spring.transform.Find("waterworks_river");
        Assert.NotNull(river.GetComponentInChildren<WaterVolume>());
        Assert.False(river.GetComponentInChildren<MeshRenderer>().enabled);
        Assert.Empty(river.GetComponentsInChildren<AudioSource>());
        Assert.Empty(pool.GetComponentsInChildren<ParticleSystem>());
        Assert.Empty(plugin.GetComponentsInChildren<AudioSource>());
    }
}
