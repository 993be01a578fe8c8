/*
 * Shared helpers every test goes through: Start builds a fresh world and loads the plugin, and the
 * rest act as the local player by aiming the camera, pressing keys and using UI found by
 * GameObject name. Parallel test runs are turned off for the assembly, as these helpers work on
 * static engine state.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaFen.Tests;

// The host's part in every test: the world, the loader, the local player and what a player does.
internal static class Host
{
    // A slope falling 0.08 m per metre toward +z (the sea lies at z 125 and beyond); flat west of x -20.
    internal static float Slope(float x, float z) => x < -20f ? 41f : 40f - .08f * z;

    internal static Player Player => Player.m_localPlayer;

    internal static Plugin Start(Func<float, float, float> height = null, Vector3? at = null, bool headless = false)
    {
        height ??= Slope;
        GameHost.StartWorld(height, 30f);
        if (headless) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
        // Each test starts with a 32 m trench reach.
        RiverHoe.StrokeLength = 32f;
        string root = Path.Combine(Path.GetTempPath(), "anw-tests");
        // Removing the config folder before loading makes every run start from default config
        // values.
        if (Directory.Exists(Path.Combine(root, "config"))) Directory.Delete(Path.Combine(root, "config"), true);
        BepInEx.Paths.SetRoot(root);
        var plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
        PrefabManager.RaiseVanillaPrefabsAvailable();
        // The player spawns on the ground at (0, -4) unless another spot is given.
        Vector3 p = at ?? new Vector3(0, 0, -4);
        GameHost.SpawnPlayer(new Vector3(p.x, height(p.x, p.z), p.z));
        EngineHost.Step();
        return plugin;
    }

    internal static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0, z), out float y) ? y : float.NaN;

    // Stands the player 3 m before the target (toward -z unless given) and looks at it.
    internal static void Aim(Vector3 target, Vector3? from = null)
    {
        // A target y of exactly 0 means on the ground and is replaced by the ground height when
        // one is found; any other y is kept.
        target.y = Ground(target.x, target.z) is float g && !float.IsNaN(g) && target.y == 0 ? g : target.y;
        Vector3 stand = from ?? target + new Vector3(0, 0, -3);
        stand.y = Ground(stand.x, stand.z);
        Player.transform.position = stand;
        // The camera sits 1.6 m above the stand point, looking at the target.
        Vector3 eye = stand + Vector3.up * 1.6f;
        GameCamera.instance.transform.position = eye;
        GameCamera.instance.transform.rotation = Quaternion.LookRotation(target - eye);
    }

    internal static GameObject Place(string table, string prefab, Vector3 target, int rotation = 0, Vector3? from = null)
    {
        Player.SetPieceTable(table);
        Assert.True(Player.SetSelectedPiece(prefab), prefab + " not available");
        Player.m_placeRotation = rotation;
        Aim(target, from);
        EngineHost.Step();
        EngineHost.Press(KeyCode.Mouse0);
        EngineHost.Step();
        // The last matching clone found, or null when nothing was placed.
        return UnityEngine.Object.FindObjectsOfType<Piece>().Select(p => p.gameObject).LastOrDefault(g => g.name == prefab + "(Clone)");
    }

    internal static void Use(Vector3 target, Vector3? from = null)
    {
        Aim(target, from);
        EngineHost.Press(KeyCode.E);
        EngineHost.Step();
    }

    internal static T Find<T>(string name) where T : Component
        => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => c.gameObject.name == name);

    /// <summary>
    /// Invokes the button's handler directly, then steps once so the UI reacts.
    /// </summary>
    internal static void Click(string label) { Find<UnityEngine.UI.Button>(label).onClick.Invoke(); EngineHost.Step(); }
    /// <summary>
    /// Setting value fires the slider's change event as a drag would.
    /// </summary>
    internal static void Slide(string label, float value) => Find<UnityEngine.UI.Slider>(label).value = value;

    internal static string Message => MessageHud.instance.m_lastCenterMessage;
}
