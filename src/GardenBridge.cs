/*
 * Connects river springs to the RiverGardens hooks. Register installs Water and Section as
 * RiverGardens' sampling delegates and subscribes PondsChanged; Unregister undoes all three, and
 * both then call NotifyChanged. Each query walks Spring.Active, skips destroyed, non-live or
 * route-less springs, and moves world positions into the spring's frame (minus its transform
 * position) before calling Surface. SurfaceHeight prefers a pond level and otherwise uses the
 * nearest spring's river level, and SurfaceNormal differentiates that height. Section builds a
 * welded graph of nearby route segments and returns the parts within 10 units of path distance
 * from the segment nearest the stone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using DradaFen.Pools;

namespace DradaFen;

internal static class GardenBridge
{
  internal static void Register()
  {
    RiverGardens.SampleWater = Water;
    RiverGardens.Section = Section;
    RiverGardens.PondRegionChanged += PondsChanged;
    RiverGardens.NotifyChanged();
  }

  internal static void Unregister()
  {
    RiverGardens.PondRegionChanged -= PondsChanged;
    RiverGardens.SampleWater = null;
    RiverGardens.Section = null;
    RiverGardens.NotifyChanged();
  }

  /// <summary>
  /// Keeps the spring with the largest positive gap. Because margin starts at 0, a spring whose
  /// lateral offset is at least half its width plus 1.5 can never win, and null comes back when no
  /// spring qualifies.
  /// </summary>
  private static Spring Nearest(Vector3 world, out float level, out float margin)
  {
    Spring best = null;
    level = 0;
    margin = 0;
    foreach (var spring in Spring.Active)
    {
      if (!spring || !spring.Live || spring.Route == null)
      {
        continue;
      }
      Vector3 local = world - spring.transform.position;
      spring.Surface(local.x, local.z, out float lateral, out float localLevel, out _);
      // Example: Width 4 and lateral 1 give 2 + 1.5 - 1 = 2.5 units inside the widened channel
      // edge.
      float gap = spring.Route.Width * 0.5f + 1.5f - lateral;
      if (gap <= margin)
      {
        continue;
      }
      best = spring;
      level = localLevel + spring.transform.position.y;
      margin = gap;
    }
    return best;
  }

  /// <summary>
  /// Without a pond connection the river height passes through unchanged; otherwise the pond level
  /// and rim reported by PondConnection are blended in.
  /// </summary>
  internal static float JoinRiver(Vector3 world, float river)
  {
    if (!RiverGardens.PondConnection(world, out float rim, out float pool))
    {
      return river;
    }
    return PondRiverJoin.Height(river, pool, rim);
  }

  internal static float SurfaceHeight(Vector3 world, float fallback)
  {
    // Negative infinity means no pond covers the point, so the nearest spring's level is used, or
    // fallback when no spring is close enough.
    float open = RiverGardens.RawPondLevel(world);
    if (!float.IsNegativeInfinity(open))
    {
      return open;
    }
    Spring nearest = Nearest(world, out float level, out _);
    return !nearest ? fallback : level;
  }

  /// <summary>
  /// Central differences over 0.1 units: (left - right) * 10 is the negated x slope, so the vector
  /// is (-dh/dx, 1, -dh/dz) before normalizing. Samples off any water fall back to world.y.
  /// </summary>
  internal static Vector3 SurfaceNormal(Vector3 world)
  {
    float left = SurfaceHeight(world + Vector3.left * 0.05f, world.y);
    float right = SurfaceHeight(world + Vector3.right * 0.05f, world.y);
    float back = SurfaceHeight(world + Vector3.back * 0.05f, world.y);
    float front = SurfaceHeight(world + Vector3.forward * 0.05f, world.y);
    return new Vector3((left - right) * 10, 1, (back - front) * 10).normalized;
  }

  /// <summary>
  /// Queues the changed region for rebuild, then refreshes river terrain only for springs whose
  /// terrain bounds overlap it.
  /// </summary>
  private static void PondsChanged(Bounds region)
  {
    RiverRebuildQueue.Region(region);
    foreach (var spring in Spring.Active)
    {
      if (spring && spring.Live && spring.Route != null &&
          region.Intersects(RiverTerrain.Bounds(spring, spring.Route)))
      {
        RiverTerrain.Refresh(spring, spring.Route, null);
      }
    }
  }

  /// <summary>
  /// Returns the highest level over all springs whose Surface call succeeds, or negative infinity
  /// when none covers the point.
  /// </summary>
  internal static float Water(Vector3 world)
  {
    float level = float.NegativeInfinity;
    foreach (Spring spring in Spring.Active)
    {
      if (!spring || !spring.Live || spring.Route == null)
      {
        continue;
      }
      Vector3 local = world - spring.transform.position;
      if (!spring.Surface(local.x, local.z, out _, out float water, out _))
      {
        continue;
      }
      level = Mathf.Max(level, RiverSurface.Level(spring, world,
        water + spring.transform.position.y));
    }
    return level;
  }

  internal static List<RiverGardens.Span> Section(Vector3 stone)
  {
    List<Vector3> points = [];
    List<(int a, int b, float width)> edges = [];
    Dictionary<(int, int, int), int> lookup = [];
    // Welds endpoints on a 0.05-unit grid so segments sharing a position share one vertex index;
    // for example x = 1.02 rounds to 20, the same key as x = 1.0.
    int Vertex(Vector3 p)
    {
      var key = (Mathf.RoundToInt(p.x * 20), Mathf.RoundToInt(p.y * 20),
        Mathf.RoundToInt(p.z * 20));
      if (lookup.TryGetValue(key, out int index))
      {
        return index;
      }
      lookup[key] = points.Count;
      points.Add(p);
      return points.Count - 1;
    }

    foreach (var spring in Spring.Active)
    {
      if (!spring || !spring.Live || spring.Route == null)
      {
        continue;
      }
      Route route = spring.Route;
      for (int i = 1; i < route.Points.Count; i++)
      {
        // Each segment runs from the parent of point i to point i, offset into world space by the
        // spring position.
        Vector3 a = spring.transform.position + V(route.Points[route.Parent(i)]);
        Vector3 b = spring.transform.position + V(route.Points[i]);
        RiverGardens.Span segment = new(a, b, route.Width);
        Vector3 side = segment.Closest(stone) - stone;
        side.y = 0;
        // Segments more than 32 units away horizontally (compared squared) stay out of the graph.
        if (side.sqrMagnitude > 32 * 32)
        {
          continue;
        }
        edges.Add((Vertex(a), Vertex(b), route.Width));
      }
    }
    List<RiverGardens.Span> simple = [];
    int nearest = -1;
    float best = float.PositiveInfinity;
    float nearestAlong = 0;
    for (int i = 0; i < edges.Count; i++)
    {
      (int a, int b, float width) = edges[i];
      Vector3 start = points[a];
      Vector3 end = points[b];
      RiverGardens.Span span = new(start, end, width);
      Vector3 closest = span.Closest(stone);
      Vector3 difference = stone - closest;
      difference.y = 0;
      // The negated comparisons also reject NaN. A segment wins only if it is strictly closer
      // horizontally and lies within half its width plus 4; the 0.001 floor keeps a vertical
      // segment from dividing by zero.
      if (!(difference.sqrMagnitude < best) || !(difference.magnitude <= width * 0.5f + 4))
      {
        continue;
      }
      best = difference.sqrMagnitude;
      nearest = i;
      nearestAlong = Horizontal(start, closest) / Mathf.Max(.001f, Horizontal(start, end));
    }
    if (nearest < 0)
    {
      return simple;
    }
    float[] distance = new float[points.Count];
    bool[] done = new bool[points.Count];
    for (int i = 0; i < distance.Length; i++)
    {
      distance[i] = float.PositiveInfinity;
    }
    (int start, int end, float width) edge = edges[nearest];
    float length = Horizontal(points[edge.start], points[edge.end]);
    // Seeds the search from the stone's projection; for example a length of 8 with nearestAlong
    // 0.25 gives 2 to the start vertex and 6 to the end.
    distance[edge.start] = length * nearestAlong;
    distance[edge.end] = length * (1 - nearestAlong);
    for (int step = 0; step < points.Count; step++)
    {
      int current = -1;
      // Starting the minimum at 10.001 means only vertices closer than that are expanded, so the
      // search ends once the 10-unit reach is used up.
      float shortest = 10.001f;
      for (int i = 0; i < distance.Length; i++)
      {
        if (!done[i] && distance[i] < shortest)
        {
          shortest = distance[i];
          current = i;
        }
      }
      if (current < 0)
      {
        break;
      }
      done[current] = true;
      foreach (var item in edges)
      {
        // Edges are treated as undirected: whichever end matches current relaxes the other end.
        int other = item.a == current ? item.b : item.b == current ? item.a : -1;
        if (other >= 0)
        {
          distance[other] = Mathf.Min(distance[other], shortest +
            Horizontal(points[current], points[other]));
        }
      }
    }
    for (int i = 0; i < edges.Count; i++)
    {
      (int a, int b, float width) = edges[i];
      Vector3 start = points[a];
      Vector3 end = points[b];
      float total = Horizontal(start, end);
      float first = 0, last = 1;
      if (i == nearest)
      {
        // The nearest edge keeps 10 units either side of the projection; for example total 40 with
        // along 0.5 gives 0.25 to 0.75.
        first = Mathf.Clamp01(nearestAlong - 10 / total);
        last = Mathf.Clamp01(nearestAlong + 10 / total);
      }
      else
      {
        bool reaches = distance[a] < 10;
        bool upstream = distance[b] < 10;
        if (!reaches && !upstream)
        {
          continue;
        }
        if (!reaches)
        {
          // Only the end vertex is in reach, so the span covers the last (10 - distance[b]) units;
          // total 20 with distance[b] 4 gives first = 1 - 6/20 = 0.7.
          first = Mathf.Clamp01(1 - (10 - distance[b]) / total);
        }
        if (!upstream)
        {
          last = Mathf.Clamp01((10 - distance[a]) / total);
        }
      }
      // Spans collapsed to zero length by clamping are dropped.
      if (last > first)
      {
        simple.Add(new RiverGardens.Span(Vector3.Lerp(start, end, first),
          Vector3.Lerp(start, end, last), width));
      }
    }
    return simple;
  }

  /// <summary>
  /// The Vector3 arguments are value copies, so zeroing y does not affect the caller.
  /// </summary>
  private static float Horizontal(Vector3 a, Vector3 b)
  {
    a.y = b.y = 0;
    return Vector3.Distance(a, b);
  }

  internal static Vector3 V(Node p) => new(p.X, p.Y, p.Z);
}
