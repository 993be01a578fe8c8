/*
 * Pond queries by location: a pool's footprint, the pools joined with it, their shared settings
 * and the water level at a point. PondBasin digs every live pool into the terrain. PondNetwork,
 * the plug-in's component, loads the garden and waterfall loops and plays the waterfall where
 * two joined pools stand at different heights, nearest the local player.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DradaFen.Pools;

/// <summary>A pool's outline in the world: its shape and width around its centre, turned with it.</summary>
internal readonly record struct PondOutline(int Shape, float Width, Vector3 Centre, Quaternion Rotation);

internal static class PondMergeMath
{
    /// <summary>PondMath.Distance in the pool's own frame: below 1 inside, 1 on the outline.</summary>
    internal static double Distance(PondOutline o, double x, double z)
    {
        Vector3 p = Quaternion.Inverse(o.Rotation) * new Vector3((float)(x - o.Centre.x), 0, (float)(z - o.Centre.z));
        return PondMath.Distance(o.Shape, p.x, p.z, o.Width);
    }

    /// <summary>Metres from the outline, negative inside: a round pool of width 6 gives -1.5 at 1.5 m from its centre.</summary>
    internal static double Edge(PondOutline o, double x, double z) => (Distance(o, x, z) - 1) * o.Width * .5;

    /// <summary>
    /// Two outlines touch where a point lies within 0.1 m of both. The points tried are those on the
    /// line between their centres and those on either outline, about every 0.25 m, so an overlap
    /// off that line is found too; the join is the point tried deepest inside both.
    /// </summary>
    internal static bool Touch(PondOutline a, PondOutline b, out Vector3 join)
    {
        double best = double.PositiveInfinity;
        join = a.Centre;
        // An outline lies within half its width of its centre.
        if (new Vector2(a.Centre.x - b.Centre.x, a.Centre.z - b.Centre.z).magnitude > (a.Width + b.Width) * .5f + .2f) return false;
        var points = new List<Vector3>();
        for (int i = 0; i <= 32; i++) points.Add(Vector3.Lerp(a.Centre, b.Centre, i / 32f));
        foreach (PondOutline o in new[] { a, b })
            for (int i = 0, n = Mathf.CeilToInt(o.Width * 4 * Mathf.PI); i < n; i++)
                points.Add(o.Centre + o.Rotation * GardenIntegration.Boundary(o.Shape, o.Width, i * 2 * Mathf.PI / n, 1));
        foreach (Vector3 p in points)
        {
            double e = System.Math.Max(Edge(a, p.x, p.z), Edge(b, p.x, p.z));
            if (e < best) { best = e; join = p; }
        }
        return best <= .1;
    }
}

public sealed class PondNetwork : MonoBehaviour
{
    private static PondNetwork instance;
    private static readonly Dictionary<int, AudioClip> clips = new();
    private AudioSource waterfall;
    private float next;
    internal static bool Headless => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    internal static PondOutline Footprint(GardenPiece pond) => new(pond.Shape, pond.Settings.Width, pond.transform.position, pond.transform.rotation);

    /// <summary>The live pools whose footprints touch this one's, directly or through each other; the pool itself first.</summary>
    internal static List<GardenPiece> Group(GardenPiece pond)
    {
        var group = new List<GardenPiece> { pond };
        for (int i = 0; i < group.Count; i++)
            foreach (GardenPiece p in GardenPiece.Ponds)
                if (p && p.Live && !group.Contains(p) && PondMergeMath.Touch(Footprint(group[i]), Footprint(p), out _)) group.Add(p);
        return group;
    }

    /// <summary>The settings of the group member saved last; the pool's own on a tie.</summary>
    internal static GardenSettings GroupSettings(GardenPiece pond)
    {
        GardenSettings best = pond.Settings;
        foreach (GardenPiece p in Group(pond)) if (p.Settings.GroupRevision > best.GroupRevision) best = p.Settings;
        return best;
    }

    internal static float RawWaterLevel(Vector3 p)
    {
        float level = float.NegativeInfinity;
        foreach (GardenPiece pond in GardenPiece.Ponds)
            if (pond && pond.Live && PondMergeMath.Edge(Footprint(pond), p.x, p.z) <= 0) level = Mathf.Max(level, pond.WaterHeight);
        return level;
    }

    internal static float WaterLevel(Vector3 p)
    {
        float raw = RawWaterLevel(p);
        return RiverGardens.JoinPondWater?.Invoke(p, raw) ?? raw;
    }

    /// <summary>Track n's loop (ambience_00n.ogg), or null until it has loaded; the first ask starts the load.</summary>
    internal static AudioClip Clip(int track)
    {
        if (!clips.TryGetValue(track, out AudioClip clip) && instance)
        {
            clips[track] = null;
            instance.StartCoroutine(HotSpringAudio.Load("ambience_" + track.ToString("000") + ".ogg", AudioType.OGGVORBIS, false, c => clips[track] = c));
        }
        return clip;
    }

    private void Awake()
    {
        instance = this;
        if (!Headless) waterfall = HotSpringAudio.Source("Pool waterfall", 1, transform);
    }

    private void Update()
    {
        if (!waterfall || Time.time < next) return;
        next = Time.time + .25f;
        Player player = Player.m_localPlayer;
        GardenPiece upper = null;
        Vector3 at = default;
        float best = float.PositiveInfinity, drop = 0;
        if (player)
            foreach (GardenPiece a in GardenPiece.Ponds)
                foreach (GardenPiece b in GardenPiece.Ponds)
                {
                    if (!a || !b || !a.Live || !b.Live || a.WaterHeight < b.WaterHeight + .05f || !PondMergeMath.Touch(Footprint(a), Footprint(b), out Vector3 join)) continue;
                    join.y = a.WaterHeight;
                    float d = (join - player.transform.position).sqrMagnitude;
                    if (d >= best || d > a.Settings.WaterfallRange * a.Settings.WaterfallRange) continue;
                    best = d; upper = a; at = join; drop = a.WaterHeight - b.WaterHeight;
                }
        AudioClip clip = upper ? Clip(WaterfallSoundRules.Track(drop, Plugin.TallWaterfallHeight.Value)) : null;
        if (upper)
        {
            waterfall.transform.position = at;
            waterfall.maxDistance = upper.Settings.WaterfallRange;
            waterfall.volume = upper.Settings.WaterfallVolume * Plugin.AmbienceVolume.Value;
        }
        if (waterfall.clip == clip) return;
        waterfall.clip = clip;
        if (clip) waterfall.Play(); else waterfall.Stop();
    }

    private void OnDestroy()
    {
        foreach (AudioClip clip in clips.Values) if (clip) Destroy(clip);
        clips.Clear();
        if (instance == this) instance = null;
    }
}

/// <summary>
/// Lowers the terrain inside each live pool to PondMath.Bed. At the default priority it runs before
/// HotSpringBank (Low) raises the rim and RiverTerrain (Last) cuts channels into the result.
/// </summary>
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ApplyModifiers))]
internal static class PondBasin
{
    private static void Postfix(Heightmap __instance, List<float> ___m_heights)
    {
        if (__instance.IsDistantLod || GardenPiece.Ponds.Count == 0) return;
        int width = __instance.m_width;
        float scale = __instance.m_scale, half = width * scale * .5f;
        Vector3 origin = __instance.transform.position;
        float[] before = ___m_heights.ToArray();
        bool[] claimed = new bool[before.Length];
        foreach (GardenPiece pond in GardenPiece.Ponds)
        {
            if (!pond || !pond.Live) continue;
            PondOutline o = PondNetwork.Footprint(pond);
            float reach = o.Width * .5f + 3.5f;
            int minX = Mathf.Clamp(Mathf.FloorToInt((o.Centre.x - reach - origin.x + half) / scale), 0, width);
            int maxX = Mathf.Clamp(Mathf.CeilToInt((o.Centre.x + reach - origin.x + half) / scale), 0, width);
            int minZ = Mathf.Clamp(Mathf.FloorToInt((o.Centre.z - reach - origin.z + half) / scale), 0, width);
            int maxZ = Mathf.Clamp(Mathf.CeilToInt((o.Centre.z + reach - origin.z + half) / scale), 0, width);
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                {
                    double distance = PondMergeMath.Distance(o, origin.x + x * scale - half, origin.z + z * scale - half);
                    if (distance >= 1 + 6 / o.Width) continue;
                    int i = z * (width + 1) + x;
                    // Where pools overlap, the deeper bed wins.
                    float bed = (float)PondMath.Bed(before[i] + origin.y, pond.WaterHeight, pond.Settings.Depth, distance, o.Width) - origin.y;
                    ___m_heights[i] = claimed[i] ? Mathf.Min(___m_heights[i], bed) : bed;
                    claimed[i] = true;
                }
        }
    }
}
