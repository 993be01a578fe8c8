/*
 * Carves river beds into terrain and samples the result. A postfix on ApplyModifiers runs after
 * other modifiers. It keeps an uncarved copy of each touched heightmap's heights, then lowers the
 * vertices under each live route to the planned bed. Where routes overlap, the deeper bed wins,
 * and mud routes are painted as dirt. Sample reads these heights or the planned bed with triangle
 * interpolation. Refresh pokes affected heightmaps and resets grass after a route change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DradaFen.Pools;
using HarmonyLib;
using UnityEngine;

namespace DradaFen
{
    [HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ApplyModifiers))]
    internal static class RiverTerrain
    {
        /// <summary>
        /// The weak table keys heightmaps without keeping them alive; each value holds the
        /// pre-carve heights.
        /// </summary>
        private static readonly ConditionalWeakTable<Heightmap, Base> Bases = new();
        private sealed class Base { internal float[] Heights; }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Heightmap __instance, List<float> ___m_heights, Texture2D ___m_paintMask)
        {
            // Distant LOD maps are never carved, and Sample refuses them too, so both paths agree.
            if (__instance.IsDistantLod) return;
            var offset = __instance.transform.position;
            var touched = false;
            foreach (var spring in Spring.Active)
                if (spring && spring.Live && spring.Route != null && Touches(__instance, spring, spring.Route)) { touched = true; break; }
            // An untouched map loses its stored base, so SampleBase falls back to the live
            // heights.
            if (!touched) { Bases.Remove(__instance); return; }
            Bases.GetOrCreateValue(__instance).Heights = ___m_heights.ToArray();
            var width = __instance.m_width;
            var scale = __instance.m_scale;
            // Heightmap positions are centres, so grid index 0 sits half the map's span from the
            // origin.
            var edge = width * scale * .5f;
            var painted = false;
            var before = ___m_heights.ToArray();
            // The claimed flags make overlapping routes take the lower bed instead of the last one
            // written.
            var claimed = new bool[before.Length];
            foreach (var spring in Spring.Active)
            {
                if (!spring || spring.Route == null || !spring.Live) continue;
                var at = spring.transform.position;
                var bounds = Bounds(spring, spring.Route);
                if (!Touches(__instance, spring, spring.Route)) continue;
                // Grid bounds are clamped to 0..width because a map has width+1 vertices per side,
                // laid out row by row as in the index below.
                var minX = Mathf.Clamp(Mathf.FloorToInt((bounds.min.x - offset.x + edge) / scale), 0, width);
                var maxX = Mathf.Clamp(Mathf.CeilToInt((bounds.max.x - offset.x + edge) / scale), 0, width);
                var minZ = Mathf.Clamp(Mathf.FloorToInt((bounds.min.z - offset.z + edge) / scale), 0, width);
                var maxZ = Mathf.Clamp(Mathf.CeilToInt((bounds.max.z - offset.z + edge) / scale), 0, width);
                for (var z = minZ; z <= maxZ; z++)
                    for (var x = minX; x <= maxX; x++)
                    {
                        var worldX = offset.x + x * scale - edge;
                        var worldZ = offset.z + z * scale - edge;
                        var index = z * (width + 1) + x;
                        spring.Route.Surface(worldX - at.x, worldZ - at.z, out var distance, out _, out _);
                        if (distance >= spring.Route.Width * .5f + spring.Route.BankPadding) continue;
                        // The bed is planned from the height before any route carved it, so the
                        // order of springs cannot compound the cuts.
                        var planned = PlannedBed(spring, new Vector3(worldX, before[index] + offset.y, worldZ)) - offset.y;
                        ___m_heights[index] = claimed[index] ? Mathf.Min(___m_heights[index], planned) : planned;
                        claimed[index] = true;
                    }
                if (!spring.Route.Mud || !___m_paintMask) continue;
                // The mask loops are also bounded by the texture size, which may differ from the
                // vertex grid.
                for (var z = minZ; z <= maxZ && z < ___m_paintMask.height; z++)
                    for (var x = minX; x <= maxX && x < ___m_paintMask.width; x++)
                    {
                        // The +.5 samples pixel centres, unlike the vertex corners above.
                        var worldX = offset.x + (x + .5f) * scale - edge;
                        var worldZ = offset.z + (z + .5f) * scale - edge;
                        spring.Route.Surface(worldX - at.x, worldZ - at.z, out var distance, out _, out _);
                        // Dirt fades in over 1.5 units, reaching full at 1 unit inside the edge,
                        // then is smoothed with a smoothstep curve; the mask's alpha is kept.
                        var blend = Mathf.Clamp01((spring.Route.Width * .5f + .5f - distance) / 1.5f);
                        blend = blend * blend * (3f - 2f * blend);
                        if (blend <= 0f) continue;
                        var old = ___m_paintMask.GetPixel(x, z);
                        var paint = Color.Lerp(old, Heightmap.m_paintMaskDirt, blend);
                        paint.a = old.a;
                        ___m_paintMask.SetPixel(x, z, paint);
                        painted = true;
                    }
            }
            // Apply uploads the mask to the GPU, and it runs once and only when a pixel changed.
            if (painted) ___m_paintMask.Apply();
        }

        internal static bool SampleBase(Vector3 p, out float height) => Sample(p, true, out height);
        internal static bool SampleCurrent(Vector3 p, out float height) => Sample(p, false, out height);
        /// <summary>
        /// With a spring, vertices inside any active route are replaced by the deepest planned bed,
        /// not only those of the given spring.
        /// </summary>
        internal static bool SamplePlanned(Spring spring, Vector3 p, out float height) => Sample(p, true, out height, spring);

        private static bool Sample(Vector3 p, bool underlying, out float height, Spring spring = null)
        {
            height = 0f;
            var h = Heightmap.FindHeightmap(p);
            if (!h || h.IsDistantLod) return false;
            Bases.TryGetValue(h, out var data);
            float At(int xx, int zz)
            {
                // Underlying reads use the stored pre-carve heights when the map has them, and the
                // live heights otherwise.
                var value = underlying && data?.Heights != null ? data.Heights[zz * (h.m_width + 1) + xx] : h.GetHeight(xx, zz);
                if (spring && spring.Route != null)
                {
                    var map = h.transform.position;
                    var worldX = map.x + (xx - h.m_width * .5f) * h.m_scale;
                    var worldZ = map.z + (zz - h.m_width * .5f) * h.m_scale;
                    var y = value + map.y;
                    var claimed = false;
                    var deepest = y;
                    foreach (var member in Spring.Active)
                    {
                        if (!member || !member.Live || member.Route == null) continue;
                        var memberAt = member.transform.position;
                        member.Route.Surface(worldX - memberAt.x, worldZ - memberAt.z, out var distance, out _, out _);
                        if (distance >= member.Route.Width * .5f + member.Route.BankPadding) continue;
                        var planned = PlannedBed(member, new Vector3(worldX, y, worldZ));
                        deepest = claimed ? Mathf.Min(deepest, planned) : planned;
                        claimed = true;
                    }
                    value = deepest - map.y;
                }
                return value;
            }
            var grid = p - h.transform.position;
            var fx = grid.x / h.m_scale + h.m_width * .5f;
            var fz = grid.z / h.m_scale + h.m_width * .5f;
            // The clamp stops at width-1, so the +1 neighbours stay inside the grid.
            var x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, h.m_width - 1);
            var z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, h.m_width - 1);
            var tx = Mathf.Clamp01(fx - x0);
            var tz = Mathf.Clamp01(fz - z0);
            var a = At(x0, z0);
            var b = At(x0 + 1, z0);
            var c = At(x0, z0 + 1);
            var d = At(x0 + 1, z0 + 1);
            // Each cell is split into two triangles along its diagonal, matching flat-triangle
            // terrain rather than a bilinear blend.
            height = (tx + tz <= 1f
                ? a + (b - a) * tx + (c - a) * tz
                : d + (c - d) * (1f - tx) + (b - d) * (1f - tz)) + h.transform.position.y;
            return true;
        }

        internal static Bounds Bounds(Spring spring, Route route)
        {
            var bounds = new Bounds(spring.transform.position, Vector3.zero);
            foreach (var node in route.Points)
                bounds.Encapsulate(spring.transform.position + new Vector3(node.X, node.Y, node.Z));
            // Expand grows the size, so each side gains the width plus one padding and 4 units
            // vertically.
            bounds.Expand(new Vector3(route.Width + 2f * route.BankPadding, 8f,
                route.Width + 2f * route.BankPadding));
            return bounds;
        }

        private static float PlannedBed(Spring spring, Vector3 world)
        {
            var local = world - spring.transform.position;
            var route = spring.Route;
            spring.Surface(local.x, local.z, out _, out var target, out _);
            // Bed works in local space with the target mean surface, and the spring's height
            // restores world space.
            var bed = route.Bed(local.x, local.z, local.y, target) + spring.transform.position.y;
            var garden = GardenIntegration.WaterLevel(world);
            // Inside a garden pond, the bed is kept at least 0.3 below the pond level and never
            // raised above the current ground.
            if (!float.IsNegativeInfinity(garden)) bed = Mathf.Min(bed, Mathf.Min(world.y, garden - .3f));
            return bed;
        }

        private static bool Touches(Heightmap h, Spring spring, Route route)
        {
            // The whole-route box is a cheap first test; segment boxes then avoid false hits on
            // bent routes.
            if (route == null || !Overlaps(h, Bounds(spring, route))) return false;
            var at = spring.transform.position;
            var pad = route.Width + 2f * route.BankPadding;
            for (var i = 1; i < route.Points.Count; i++)
            {
                var a = route.Points[route.Parent(i)];
                var b = route.Points[i];
                var bounds = new Bounds(at + new Vector3(a.X, a.Y, a.Z), Vector3.zero);
                bounds.Encapsulate(at + new Vector3(b.X, b.Y, b.Z));
                bounds.Expand(new Vector3(pad, 8f, pad));
                if (Overlaps(h, bounds)) return true;
            }
            return false;
        }

        private static bool Overlaps(Heightmap h, Bounds b)
        {
            var edge = h.m_width * h.m_scale * .5f;
            // The test uses the square extent of the map against the box extents on x and z;
            // height is ignored.
            return !h.IsDistantLod
                && Math.Abs(h.transform.position.x - b.center.x) <= edge + b.extents.x
                && Math.Abs(h.transform.position.z - b.center.z) <= edge + b.extents.z;
        }

        internal static void Refresh(Spring spring, Route route, Route old = null)
        {
            // Either route may be null, but not both; the bounds cover old and new so grass is
            // reset where a route left as well.
            if (route == null && old == null) return;
            var bounds = Bounds(spring, route ?? old);
            if (old != null) bounds.Encapsulate(Bounds(spring, old));
            foreach (var heightmap in Heightmap.GetAllHeightmaps())
                if (Touches(heightmap, spring, route) || Touches(heightmap, spring, old))
                    heightmap.Poke(true, false);
            if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(bounds.center,
                Mathf.Max(bounds.extents.x, bounds.extents.z));
        }
    }
}
