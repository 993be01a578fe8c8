// Stand-in for the Unity engine: colliders, ray casts, overlap tests, rigidbodies and layers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
}

public abstract class Collider : Component
{
    [SerializeField] bool on = true, trigger;
    public bool enabled { get => on; set => on = value; }
    public bool isTrigger { get => trigger; set => trigger = value; }
    public abstract Bounds bounds { get; }
    internal abstract bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n);
    internal abstract bool Overlaps(Vector3 p, float r);
    internal float Scale { get { Vector3 s = transform.lossyScale; return Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
}

public class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
    public override Bounds bounds
    {
        get
        {
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * .5f, new((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
    }
    internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
    {
        Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformPoint(o + d) - lo, h = size * .5f;
        float tin = float.NegativeInfinity, tout = float.PositiveInfinity; n = default; t = 0;
        for (int i = 0; i < 3; i++)
        {
            float lo0 = center[i] - Mathf.Abs(h[i]), hi0 = center[i] + Mathf.Abs(h[i]);
            if (Mathf.Abs(ld[i]) < 1e-12f) { if (lo[i] < lo0 || lo[i] > hi0) return false; continue; }
            float a = (lo0 - lo[i]) / ld[i], b = (hi0 - lo[i]) / ld[i], side = -1;
            if (a > b) { (a, b) = (b, a); side = 1; }
            if (a > tin) { tin = a; n = default; n[i] = side; }
            tout = Mathf.Min(tout, b);
        }
        if (tin > tout || tin < 0 || tin > max) return false;
        t = tin; n = transform.TransformDirection(n);
        return true;
    }
    internal override bool Overlaps(Vector3 p, float r)
    {
        Vector3 l = transform.InverseTransformPoint(p), h = Vector3.Max(size, -size) * .5f;
        return (transform.TransformPoint(Vector3.Min(Vector3.Max(l, center - h), center + h)) - transform.TransformPoint(l)).sqrMagnitude <= r * r;
    }
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = .5f;
    Vector3 C => transform.TransformPoint(center);
    float R => radius * Scale;
    public override Bounds bounds => new(C, Vector3.one * (2 * R));
    internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
    {
        Vector3 oc = o - C; float b = Vector3.Dot(oc, d), c = oc.sqrMagnitude - R * R, disc = b * b - c;
        t = disc < 0 ? -1 : -b - Mathf.Sqrt(disc); n = (o + d * t - C).normalized;
        return c > 0 && t >= 0 && t <= max;
    }
    internal override bool Overlaps(Vector3 p, float r) => (p - C).sqrMagnitude <= (R + r) * (R + r);
}

public class TerrainCollider : Collider
{
    public Func<float, float, float> HeightAt;
    /// <summary>
    /// The bounds are an empty box at the transform's position, unlike Unity, whose terrain
    /// collider bounds cover the whole terrain.
    /// </summary>
    public override Bounds bounds => new(transform.position, Vector3.zero);
    float Gap(Vector3 p) => p.y - HeightAt(p.x, p.z);
    internal override bool Overlaps(Vector3 p, float r) => HeightAt != null && Gap(p) <= r;
    internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
    {
        t = 0; n = Vector3.up;
        if (HeightAt == null) return false;
        // Casts stop after 4000 units, even when maxDistance is larger, unlike Unity, whose
        // terrain raycasts have no such cap.
        float g = Gap(o), lim = Mathf.Min(max, 4000f);
        if (g < 0) return false;
        while (t < lim)
        {
            float next = Mathf.Min(lim, t + (float.IsNaN(g) ? 2f : Mathf.Clamp(g * .5f, .05f, 32f))), ng = Gap(o + d * next);
            if (ng <= 0)
            {
                for (int i = 0; i < 20; i++) { float mid = (t + next) * .5f; if (Gap(o + d * mid) <= 0) next = mid; else t = mid; }
                t = next; Vector3 p = o + d * t; const float e = .1f;
                n = new Vector3(HeightAt(p.x - e, p.z) - HeightAt(p.x + e, p.z), 2 * e, HeightAt(p.x, p.z - e) - HeightAt(p.x, p.z + e)).normalized;
                return true;
            }
            t = next; g = ng;
        }
        return false;
    }
}

public class Rigidbody : Component
{
    /// <summary>
    /// Nothing integrates this velocity, and setting position moves the transform at once, unlike
    /// Unity, where the physics step moves the body.
    /// </summary>
    public Vector3 linearVelocity;
    public Vector3 position { get => transform.position; set => transform.position = value; }
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);
    public static bool queriesHitTriggers { get; set; } = true;
    internal static readonly List<Collider> colliders = new();

    static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        return colliders.Where(c => !c.dead && c.enabled && (triggers || !c.isTrigger) && (mask & 1 << c.gameObject.layer) != 0 && c.gameObject.activeInHierarchy).ToList();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default; direction = direction.normalized;
        if (direction == Vector3.zero) return false;
        bool found = false;
        foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            if (c.Cast(origin, direction, maxDistance, out float t, out Vector3 n) && (!found || t < hitInfo.distance))
            { found = true; hitInfo = new RaycastHit { point = origin + direction * t, normal = n, distance = t, collider = c }; }
        return found;
    }
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        => Candidates(layerMask, queryTriggerInteraction).Any(c => c.Overlaps(position, radius));
    /// <summary>
    /// This does nothing here, because every query reads transforms directly, unlike Unity, which
    /// pushes pending transform changes into the physics scene.
    /// </summary>
    public static void SyncTransforms() { }
}

public struct LayerMask
{
    static readonly string[] names = new string[32];
    /// <summary>
    /// The layer names are fixed in this table, unlike Unity, which reads them from the project's
    /// tag and layer settings.
    /// </summary>
    static LayerMask()
    {
        foreach (var (n, i) in new[] { ("Default", 0), ("Water", 4), ("UI", 5), ("character", 9), ("piece", 10), ("terrain", 11), ("item", 12), ("ghost", 13),
            ("character_trigger", 14), ("static_solid", 15), ("piece_nonsolid", 16), ("WaterVolume", 22), ("vehicle", 28) }) names[i] = n;
    }
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}
