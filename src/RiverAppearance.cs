/*
 * Derives per-position river shading data from nearby Spring routes. Sample weights each route's
 * depth, whitewater and flow by how close the point lies across the channel and to the water
 * level, then packs the averaged depth into red and the averaged whitewater into green. Depth
 * averages route depth over a river's surface members.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DradaFen;

internal static class RiverAppearance
{
    internal static float Depth(Spring river)
    {
        // Falls back to the river's own route depth when it has no member list or no member has a
        // route.
        if (river.SurfaceMembers == null) return river.Route.Depth;
        float total = 0f;
        int count = 0;
        foreach (Spring member in river.SurfaceMembers)
        {
            if (!member || member.Route == null) continue;
            total += member.Route.Depth;
            count++;
        }
        return count > 0 ? total / count : river.Route.Depth;
    }

    internal static Color Sample(Vector3 world, IReadOnlyList<Spring> rivers)
    {
        return Sample(world, rivers, out _);
    }

    internal static Color Sample(Vector3 world, IReadOnlyList<Spring> rivers, out Vector2 flow)
    {
        flow = Vector2.zero;
        float weight = 0f, depth = 0f, whitewater = 0f;
        foreach (Spring candidate in rivers)
        {
            if (!candidate || candidate.Route == null) continue;
            Vector3 local = world - candidate.transform.position;
            candidate.Surface(local.x, local.z, out float distance, out float level, out _);
            Route route = candidate.Route;
            // The across term is 1 within half the route width and fades to 0 over the next 4
            // units, and the vertical term fades the same way over 4 units from the level. A point
            // 2 units past the bank and at the level gets 0.5.
            float across = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.Max(0f, distance - route.Width * .5f) / 4f);
            float vertical = 1f - Mathf.SmoothStep(0f, 1f,
                Mathf.Abs(local.y - level) / 4f);
            float influence = across * vertical;
            if (influence <= 0f) continue;

            weight += influence;
            depth += route.Depth * influence;
            whitewater += route.Whitewater * influence;
            // Flow comes from the joined route if there is one, else the bank route, else the
            // river's own. A joined route is sampled relative to its own origin.
            Route tributary = candidate.JoinedRoute ?? candidate.BankRoute ?? route;
            Vector3 d = candidate.JoinedRoute != null
                ? world - candidate.JoinedOrigin : local;
            tributary.Flow(d.x, d.z, out float pathX, out float pathZ);
            flow += new Vector2(pathX, pathZ) * influence;
        }
        // Turns the weighted flow sum into an average and scales it by 1.7.
        if (weight > 0f) flow *= 1.7f / weight;
        // With no influencing river, the colour falls back to depth 1 and no whitewater.
        return weight > 0f
            ? new Color(depth / weight, whitewater / weight, 0f, 1f)
            : new Color(1f, 0f, 0f, 1f);
    }

    /// <summary>
    /// Light probes stay off; reflection probes are blended around the local player.
    /// </summary>
    internal static void ConfigureLighting(MeshRenderer renderer)
    {
        renderer.lightProbeUsage = LightProbeUsage.Off;
        renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        if (Player.m_localPlayer) renderer.probeAnchor = Player.m_localPlayer.transform;
    }
}
