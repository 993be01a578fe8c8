/*
 * BepInEx entry point. Awake binds the audio and control settings, adds the editor, network,
 * rebuild-queue and audio components to its own GameObject, applies the Harmony patches, and waits
 * for the vanilla prefabs. Register then runs once: it builds the River Source piece from a cloned
 * floor piece, strips that clone's children and colliders, adds five rock-mesh stones, and
 * publishes the shared material, prefabs and icon to the garden and hot-spring registries. Any
 * exception during registration is logged rather than thrown. OnDestroy closes the editors, resets
 * modal input, and removes the prefab callback and the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using DradaFen.Input;
using DradaFen.Pools;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using BepInEx.Logging;
using System;
using System.IO;

namespace DradaFen;

[BepInPlugin(Guid, "ArcaneNaturalWaters", "0.9.18")]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInIncompatibility("lannenex.DradaFen")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the plugin id and the Harmony id, so UnpatchAll in OnDestroy removes only the
    /// patches under this id.
    /// </summary>
    public const string Guid = "lannenex.ArcaneNaturalWaters";
    internal static ManualLogSource Log;
    internal static Material Water;
    internal static ConfigEntry<KeyboardShortcut> AddPoint, Finish;
    internal static ConfigEntry<float> Volume, AmbienceVolume, TallWaterfallHeight;

    /// <summary>
    /// Returns a new settings object on each call, so a caller's changes stay with that caller.
    /// </summary>
    internal static GardenSettings DefaultSettings() => new();

    internal static Sprite BuildIcon(Piece piece, Sprite fallback)
    {
        // Do not key off PrefabManager's internal name. It may normalise Jötunn-owned bundle
        // prepaths into a leading slash ("/assets/builds/...") while the bundle supplies a stable
        // object name ("...prefab"). Equally, the editable duplicate is named "...clone".
        string key = "river-source";
        // A name ending in none of these suffixes keeps the river-source key.
        foreach (string shape in new[] { "round", "oval", "kidney", "wild" })
        {
            if (piece.name.EndsWith("hotspring_" + shape, StringComparison.Ordinal))
                key = "hot-spring-" + shape;
        }
        return BuildIcon(key, fallback);
    }

    internal static Sprite BuildIcon(string key, Sprite fallback)
    {
        using Stream input = typeof(Plugin).Assembly
            .GetManifestResourceStream("DradaFen.BuildIcons." + key + ".png");
        if (input == null) return fallback;

        using var data = new MemoryStream();
        input.CopyTo(data);
        // LoadImage replaces the 2×2 size with the dimensions of the decoded image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = key };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        // When decoding fails, the new texture is destroyed and the caller's fallback sprite is
        // returned.
        if (!ImageConversion.LoadImage(texture, data.ToArray(), false)) { Destroy(texture); return fallback; }

        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            new Vector2(.5f, .5f));
        sprite.name = key;
        return sprite;
    }

    private void Awake()
    {
        Log = Logger;
        GardenBridge.Register();
        AmbienceVolume = Config.Bind("Audio", "AmbienceVolume", 1f, new ConfigDescription("Local pool and river ambience volume.", new AcceptableValueRange<float>(0f, 1f)));
        TallWaterfallHeight = Config.Bind("Audio", "TallWaterfallHeight", 1.5f, new ConfigDescription("Pool waterfall sound switch height.", new AcceptableValueRange<float>(.25f, 10f)));
        gameObject.AddComponent<GardenEditor>();
        gameObject.AddComponent<PondNetwork>();
        AddPoint = Config.Bind("Controls", "AddRoutePoint",
            new KeyboardShortcut(KeyCode.F8), "While guiding a river, append a point at your feet.");
        Finish = Config.Bind("Controls", "FinishRoute",
            new KeyboardShortcut(KeyCode.F9), "Finish guiding the river.");
        Volume = Config.Bind("Audio", "Volume", .25f,
            new ConfigDescription("Local running-water volume.", new AcceptableValueRange<float>(0f, 1f)));
        // The delegate reports open while either the river editor or the garden menu cursor is
        // open.
        ModalGameplayInput.IsOpen = () => RiverEditor.Open || GardenMenuCursor.IsOpen;
        gameObject.AddComponent<RiverEditor>();
        gameObject.AddComponent<RiverRebuildQueue>();
        gameObject.AddComponent<HotSpringEditor>();
        gameObject.AddComponent<HotSpringAudio>();
        harmony = new Harmony(Guid);
        harmony.PatchAll();
        // Registration waits for the vanilla prefabs because Register looks up WaterCube_cave,
        // wood_floor, Rock_4 and FireFlies by name.
        PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    private Harmony harmony;

    private void OnDestroy()
    {
        GardenEditor.Close();
        GardenBridge.Unregister();
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        RiverEditor.Close();
        HotSpringEditor.Close();
        ModalGameplayInput.Reset();
        // harmony is null if Awake stopped before creating it.
        harmony?.UnpatchAll(harmony.Id);
    }
    private void Register()
    {
        // Unsubscribes first, so the body runs at most once even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try
        {
            // Borrows the cave water's surface material; later it is also handed to
            // GardenPrefabs.Water.
            Water = PrefabManager.Instance.GetPrefab("WaterCube_cave")
                .GetComponentInChildren<WaterVolume>(true).m_waterSurface.sharedMaterial;
            GameObject spring = PrefabManager.Instance.CreateClonedPrefab(
                "piece_dradafen_spring", "wood_floor");
            // Children are destroyed from last to first, so each immediate removal leaves the
            // indices still to visit unchanged.
            for (int i = spring.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(spring.transform.GetChild(i).gameObject);
            // The root's colliders go as well; each stone below gets its own box collider.
            foreach (var collider in spring.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);

            var stones = new GameObject("spring_stones");
            stones.transform.SetParent(spring.transform, false);
            var rock = PrefabManager.Instance.GetPrefab("Rock_4");
            MeshFilter template = null;
            foreach (MeshFilter filter in rock.GetComponentsInChildren<MeshFilter>(true))
                if (filter.sharedMesh && filter.GetComponent<MeshRenderer>()) { template = filter; break; }
            if (!template) throw new InvalidOperationException("Native spring stone mesh unavailable.");

            for (int i = 0; i < 5; i++)
            {
                var stone = new GameObject("spring_stone");
                stone.layer = LayerMask.NameToLayer("piece");
                stone.transform.SetParent(stones.transform, false);
                // The angles run 80°, 130°, 180°, 230° and 280°, an arc of 200° at radius 0.85 and
                // height 0.1, which leaves the side between 280° and 80° open.
                float angle = (80 + i * 50) * Mathf.Deg2Rad;
                stone.transform.localPosition = new Vector3(Mathf.Sin(angle) * .85f, .1f,
                    Mathf.Cos(angle) * .85f);
                var bounds = template.sharedMesh.bounds;
                // The uniform scale brings the largest mesh dimension to 0.65, so a rock 2.6 units
                // across at its widest gets a scale of 0.25.
                float scale = .65f / Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
                stone.transform.localScale = Vector3.one * scale;
                stone.transform.localRotation = Quaternion.Euler(0, i * 71f, 0);
                stone.AddComponent<MeshFilter>().sharedMesh = template.sharedMesh;
                stone.AddComponent<MeshRenderer>().sharedMaterials = template.GetComponent<MeshRenderer>().sharedMaterials;
                // The collider copies the mesh bounds in the stone's local space, so the
                // transform's scale applies to it too.
                var collider = stone.AddComponent<BoxCollider>();
                collider.center = bounds.center;
                collider.size = bounds.size;
            }

            var piece = spring.GetComponent<Piece>();
            piece.m_craftingStation = null;
            piece.m_groundOnly = true;
            piece.m_groundPiece = false;
            piece.m_waterPiece = false;
            piece.m_noInWater = true;
            piece.m_clipEverything = true;
            piece.m_canBeRemoved = true;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = "ArcaneNaturalWaters medallion";
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("DradaFen.Icon"))
            {
                if (stream == null) throw new InvalidOperationException("ArcaneNaturalWaters medallion resource missing.");
                using var data = new MemoryStream();
                stream.CopyTo(data);
                if (!ImageConversion.LoadImage(texture, data.ToArray(), false))
                    throw new InvalidOperationException("ArcaneNaturalWaters medallion could not be decoded.");
            }
            piece.m_icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
            piece.m_icon.name = "ArcaneNaturalWaters medallion";
            // Prefer a dedicated build icon; the medallion stays as the fallback.
            piece.m_icon = BuildIcon(piece, piece.m_icon);
            var wear = spring.GetComponent<WearNTear>();
            // All three wear states use the same stones object, so the spring looks the same at
            // every health level.
            wear.m_new = wear.m_worn = wear.m_broken = stones;
            wear.m_wet = null; wear.m_snow = wear.m_snowWorn = null; wear.m_snowBroken = null;
            wear.m_autoCreateFragments = false; wear.m_fragmentRoots = Array.Empty<GameObject>();
            wear.m_nonSolidRenderers.Clear(); wear.m_supports = false; wear.m_health = 300f;
            wear.m_burnable = false; wear.m_noSupportWear = wear.m_noRoofWear = false;
            spring.AddComponent<Spring>();
            spring.GetComponent<ZNetView>().m_distant = false;
            var config = new PieceConfig
            {
                Enabled = true,
                Name = "River Source",
                Description = "An endless spring. Face downhill when placing. Use its stones to shape a river; removing the spring restores the riverbed.",
                PieceTable = "Hammer",
                Category = "Arcane Natural Waters",
            };
            // The third argument marks each requirement as recoverable when the piece is removed.
            config.AddRequirement("Stone", 20, true);
            config.AddRequirement("ElderBark", 5, true);
            config.AddRequirement("SurtlingCore", 1, true);
            // A rejected piece is turned into an exception, so it reaches the catch and gets
            // logged.
            if (!PieceManager.Instance.AddPiece(new CustomPiece(spring, false, config)))
                throw new InvalidOperationException("Spring registration rejected.");

            // These registrations run only after the spring piece succeeds, and they receive the
            // same rock prefab and icon used above.
            RiverHoe.Register();
            GardenPrefabs.Water = Water;
            GardenPrefabs.Rock = rock;
            GardenPrefabs.Fireflies = PrefabManager.Instance.GetPrefab("FireFlies");
            GardenPrefabs.Icon = piece.m_icon;
            RiverGardens.RegisterStone();
            HotSpringPrefabs.Register(piece.m_icon);
            Log.LogInfo("ArcaneNaturalWaters 0.9.18: rivers and four hot springs registered.");
        }
        catch (Exception e) { Log.LogError("ArcaneNaturalWaters registration failed: " + e); }
    }
}
