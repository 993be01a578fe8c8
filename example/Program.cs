/*
 * Runs one scripted session: it starts a world over the Height terrain, loads the plugin, raises
 * the vanilla-prefabs event, spawns a player and prints the Hammer and Hoe piece names. Place then
 * builds a River Source and a round hot spring through the player's own placement, and five
 * seconds of frames follow. Last, it reads back the spring's route, the channel's depth and the
 * pool's water level, each object found with FindObjectOfType.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using DradaFen;
using DradaFen.Pools;
using Jotunn.Managers;
using UnityEngine;

// The host's part: a world, the loader, the local player, a River Source and a round hot spring placed
// through the player's placement, some seconds of frames, then what the mod made.
static class Program
{
    // A slope falling toward the sea at z 125; flat land west of x -20.
    static float Height(float x, float z) => x < -20f ? 41f : 40f - .08f * z;

    /// <summary>
    /// Stands the player on the terrain 3 m short of the target along z, aims the camera from eye
    /// height at the target's ground point, and clicks between two frame steps.
    /// </summary>
    static void Place(Player player, string table, string prefab, Vector3 at)
    {
        player.SetPieceTable(table);
        player.SetSelectedPiece(prefab);
        player.transform.position = new Vector3(at.x, Height(at.x, at.z - 3), at.z - 3);
        Vector3 eye = player.transform.position + Vector3.up * 1.6f;
        GameCamera.instance.transform.position = eye;
        GameCamera.instance.transform.rotation = Quaternion.LookRotation(new Vector3(at.x, Height(at.x, at.z), at.z) - eye);
        EngineHost.Step();
        EngineHost.Press(KeyCode.Mouse0);
        EngineHost.Step();
    }

    static void Main()
    {
        // At z 125 the slope reaches 40 - .08 × 125 = 30, the level passed here.
        GameHost.StartWorld(Height, 30f);
        BepInEx.Paths.SetRoot(Path.Combine(Path.GetTempPath(), "anw-example"));
        Chainloader.LoadPlugin(typeof(Plugin));
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Player player = GameHost.SpawnPlayer(new Vector3(0, Height(0, -4), -4));
        System.Console.WriteLine("Hammer: " + string.Join(", ", ZNetScene.instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>().m_pieces.Select(p => p.name)));
        System.Console.WriteLine("Hoe: " + string.Join(", ", ZNetScene.instance.GetPrefab("_HoePieceTable").GetComponent<PieceTable>().m_pieces.Select(p => p.name)));

        Place(player, "Hammer", "piece_dradafen_spring", new Vector3(0, 0, 0));
        // x -50 lies west of -20, so the pool sits on the flat land at height 41.
        Place(player, "Hammer", "piece_arcanewaters_hotspring_round", new Vector3(-50, 0, -40));
        player.transform.position = new Vector3(0, Height(0, 2), 2);
        EngineHost.Run(5f);

        Spring spring = UnityEngine.Object.FindObjectOfType<Spring>();
        Route route = spring.Route;
        System.Console.WriteLine($"River: {spring.Status} Route: {route?.Points.Count ?? 0} points, {route?.Length ?? 0:0.0} m");
        if (route != null)
        {
            Vector3 mid = spring.transform.position + GardenBridge.V(route.Points[route.Points.Count / 2]);
            ZoneSystem.instance.GetGroundHeight(mid, out float ground);
            // Height gives the untouched terrain, so the difference is how deep the channel was
            // dug; for example, 40 against a ground of 39.2 prints 0.80.
            System.Console.WriteLine($"Channel: terrain {Height(mid.x, mid.z) - ground:0.00} m below its original height; river water level {Floating.GetLiquidLevel(mid + Vector3.up * .1f):0.00}");
        }
        HotSpring pool = UnityEngine.Object.FindObjectOfType<HotSpring>();
        System.Console.WriteLine($"Hot spring: {pool.PoolName}, {pool.Seats.Length} seats, water level {GardenIntegration.WaterLevel(pool.transform.position):0.00}");
    }
}
