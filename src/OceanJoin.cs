/*
 * Lets river vertices near sea level follow the live ocean surface. Initialize must run before the
 * first Update, because Update writes to the mesh that Initialize stores. Initialize records each
 * vertex lying below sea level + 2, together with the ocean volume whose heightmap covers it, and
 * disables the component when no vertex qualifies. Update then, at most every 0.05 s, blends each
 * recorded vertex toward the ocean height, weighted by the shore distance in uv3.x and the contact
 * depth in uv4.x.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradaFen;

/// <summary>
/// River meshes stop at their terrain mouth. This fixed-count adapter copies nearby ocean wave
/// heights into a river terminus mesh each frame.
/// </summary>
internal sealed class OceanJoin : MonoBehaviour
{
    private Mesh mesh;
    private Vector3[] vertices;
    private Vector2[] shore;
    private Vector2[] contact;
    private readonly List<(int i, Vector3 world, WaterVolume nearest)> edge = new();
    private readonly Dictionary<(float, float), float> cache = new();
    private float next;

    /// <summary>
    /// Falls back to 30 when there is no ZoneSystem instance.
    /// </summary>
    internal static float Sea => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;

    /// <summary>
    /// Both factors ease from 0 to 1. Shore 0.3 with depth 0.65 gives 0.5 × 1 = 0.5, while a zero
    /// shore or depth keeps the vertex at its captured height.
    /// </summary>
    internal static float BankWeight(float shore, float depth)
        => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(shore / 0.6f)) *
           Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(depth / 0.65f));

    private static WaterVolume Find(Vector3 point)
    {
        foreach (WaterVolume candidate in WaterVolume.Instances)
        {
            if (!candidate || !candidate.m_heightmap || candidate.m_heightmap.IsDistantLod) continue;
            Heightmap heightmap = candidate.m_heightmap;
            // The area is an axis-aligned square of half-width width × scale / 2 around the
            // heightmap, with y ignored, and the first volume that contains the point wins.
            float radius = heightmap.m_width * heightmap.m_scale * 0.5f;
            Vector3 d = point - heightmap.transform.position;
            if (Mathf.Abs(d.x) <= radius && Mathf.Abs(d.z) <= radius) return candidate;
        }
        return null;
    }

    private static float Level(Vector3 point, float mean, WaterVolume ocean)
    {
        if (!ocean) return mean;

        // The detailed disc can be sampled beyond its island; keep the terminal mouth attached
        // to the planet-wide surface nearby, but leave land fjords and terrestrial lakes local.
        float openWater = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Max(0f, mean - Sea) / 2f);
        return mean + (ocean.GetWaterSurface(point, 1f) - Sea) * openWater;
    }

    /// <summary>
    /// Points 2 or more above sea level skip the volume search altogether.
    /// </summary>
    internal static float Level(Vector3 point, float mean) =>
        mean < Sea + 2f ? Level(point, mean, Find(point)) : mean;

    internal void Initialize(Mesh source)
    {
        mesh = source;
        vertices = mesh.vertices;
        shore = mesh.uv3;
        contact = mesh.uv4;
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 point = transform.TransformPoint(vertices[i]);
            // World positions are captured once here and reused by every Update.
            if (point.y < Sea + 2f) edge.Add((i, point, Find(point)));
        }
        enabled = edge.Count > 0;
    }

    private void Update()
    {
        if (Time.time < next) return;
        next = Time.time + 0.05f;
        // The cache lasts one tick, so vertices sharing x and z sample the ocean only once.
        // Clearing it lets the new wave heights through.
        cache.Clear();
        foreach (var d in edge)
        {
            var key = (d.world.x, d.world.z);
            if (!cache.TryGetValue(key, out float target))
            {
                target = Level(d.world, d.world.y, d.nearest);
                cache[key] = target;
            }
            float close   = BankWeight(shore[d.i].x, contact[d.i].x);
            Vector3 vertex = vertices[d.i];
            // Lerps from the captured height toward the target by close, then returns to local
            // space by subtracting only the object's height.
            vertex.y = d.world.y + (target - d.world.y) * close - transform.position.y;
            vertices[d.i] = vertex;
        }
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        Bounds bounds = mesh.bounds;
        // Adds 0.3 of margin around the recalculated extent.
        bounds.Expand(0.3f);
        mesh.bounds = bounds;
    }
}
