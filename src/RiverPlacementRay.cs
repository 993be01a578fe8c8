/*
 * Postfix on Player.PieceRayTest for water pieces: it casts the camera's view ray at each
 * registered RiverLiquid, both pond surfaces and river route segments, and keeps the nearest hit
 * in front of any solid collider. When a hit is found, it rewrites the ray test outputs so the
 * ghost sits on the water with an up normal and the liquid's collider as water surface. For
 * non-water pieces, without a camera, or when nothing is hit, the original result stands.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using DradaFen.Pools;

namespace DradaFen;

[HarmonyPatch(typeof(Player), "PieceRayTest")]
internal static class RiverPlacementRay
{
  private static void Postfix(GameObject ___m_placementGhost, Transform ___m_eye,
    float ___m_maxPlaceDistance, int ___m_placeRayMask, ref bool __result, ref Vector3 point,
    ref Vector3 normal, ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface)
  {
    if (!___m_placementGhost || !GameCamera.instance)
    {
      return;
    }
    Piece selected = ___m_placementGhost.GetComponent<Piece>();
    if (!selected || !selected.m_waterPiece)
    {
      return;
    }
    Transform cameraTransform = GameCamera.instance.transform;
    Ray view = new(cameraTransform.position, cameraTransform.forward);
    // limit starts at the original hit distance (or 50) and is shortened by solid geometry and by
    // each accepted water hit, so later candidates must be nearer.
    float limit = __result ? Vector3.Distance(view.origin, point) : 50;
    Vector3 hit = default;
    Collider owner = null;

    if (Physics.Raycast(view, out RaycastHit solid, limit,
      ___m_placeRayMask, QueryTriggerInteraction.Ignore))
    {
      limit = solid.distance;
    }

    foreach (var entry in RiverLiquid.Registry)
    {
      RiverLiquid liquid = entry.Value;
      if (!liquid)
      {
        continue;
      }
      if (liquid.Pond)
      {
        if (Mathf.Abs(view.direction.y) < 1e-5f)
        {
          continue;
        }

        // Intersects the ray with the pond's flat water height, then up to 4 times re-intersects
        // with the level sampled at the candidate, stopping when no level exists there.
        float along = (GardenIntegration.WaterHeight(liquid.Pond) - view.origin.y) / view.direction.y;
        if (along < 0 || along >= limit)
        {
          continue;
        }
        Vector3 candidate = view.GetPoint(along);
        for (int iteration = 0; iteration < 4; iteration++)
        {
          float level = GardenIntegration.WaterLevel(candidate);
          if (float.IsNegativeInfinity(level))
          {
            break;
          }
          along = (level - view.origin.y) / view.direction.y;
          candidate = view.GetPoint(along);
        }
        // Rejects hits beyond limit, more than 1 unit from the pond, or out of the eye's placement
        // reach.
        if (along < 0 || along >= limit ||
          GardenIntegration.Distance(liquid.Pond, candidate) > 1 ||
          Vector3.Distance(___m_eye.position, candidate) >= ___m_maxPlaceDistance +
            ___m_placementGhost.GetComponent<Piece>().m_extraPlacementDistance)
        {
          continue;
        }
        // Accepts only where no bed is sampled or the bed lies more than 0.015 below the water.
        if ((!RiverTerrain.SampleCurrent(candidate, out float bed) ||
          bed < candidate.y - 0.015f))
        {
          limit = along;
          hit = candidate;
          owner = entry.Key.GetComponent<Collider>();
        }
        continue;
      }
      if (!liquid.Spring || liquid.Spring.Route == null)
      {
        continue;
      }
      Spring spring = liquid.Spring;
      Route route = spring.Route;
      for (int segment = 1; segment < route.Points.Count; segment++)
      {
        Vector3 start = spring.transform.position + GardenBridge.V(route.Points[route.Parent(segment)]);
        Vector3 delta = spring.transform.position + GardenBridge.V(route.Points[segment]) - start;
        float denominatorBase = delta.x * delta.x + delta.z * delta.z;
        if (denominatorBase < .001f)
        {
          continue;
        }
        // Models the segment as a plane rising along its horizontal direction; for example delta
        // (4, 1, 0) gives slopeX 0.25 and slopeZ 0. The next lines intersect the ray with that
        // plane.
        float slopeX = delta.y * delta.x / denominatorBase;
        float slopeZ = delta.y * delta.z / denominatorBase;
        float denominator = view.direction.y - slopeX * view.direction.x - slopeZ * view.direction.z;
        if (Mathf.Abs(denominator) < 1e-5f)
        {
          continue;
        }
        float along = (start.y - view.origin.y + slopeX * (view.origin.x - start.x) +
          slopeZ * (view.origin.z - start.z)) / denominator;
        if (along < 0 || along >= limit)
        {
          continue;
        }

        // Newton refinement: error is the ray height minus the ocean-blended surface height, and
        // rate is its derivative along the ray from a 0.02 step. Steps are clamped to 2 units, and
        // iteration stops within 0.005 or on a near-flat rate.
        for (int iterations = 0; iterations < 8; iterations++)
        {
          Vector3 candidate = view.GetPoint(along);
          Vector3 local = candidate - spring.transform.position;
          spring.Surface(local.x, local.z, out _, out float level, out _);
          level = OceanJoin.Level(local + spring.transform.position,
            level + spring.transform.position.y) - spring.transform.position.y;
          float error = local.y - level;
          if (Mathf.Abs(error) < .005f)
          {
            break;
          }
          Vector3 ahead = local + view.direction * .02f;
          spring.Surface(ahead.x, ahead.z, out _, out float aheadLevel, out _);
          aheadLevel = OceanJoin.Level(ahead + spring.transform.position,
            aheadLevel + spring.transform.position.y) - spring.transform.position.y;
          float rate = view.direction.y - (aheadLevel - level) / .02f;
          if (float.IsNaN(rate) || Mathf.Abs(rate) < 1e-4f)
          {
            break;
          }
          along -= Mathf.Clamp(error / rate, -2, 2);
          if (along < 0 || along >= limit)
          {
            break;
          }
        }
        if (float.IsNaN(along) || along < 0 || along >= limit)
        {
          continue;
        }
        Vector3 surfacePoint = view.GetPoint(along);
        // The horizontal projection onto the segment must fall within it; other fractions are left
        // to neighbouring segments.
        float fraction = ((surfacePoint.x - start.x) * delta.x + (surfacePoint.z - start.z) * delta.z) /
          denominatorBase;
        if (fraction < 0 || fraction > 1)
        {
          continue;
        }
        Vector3 surfaceLocal = surfacePoint - spring.transform.position;
        // Final check that Surface covers the point and that it lies within 0.1 of the blended
        // level.
        if (!spring.Surface(surfaceLocal.x, surfaceLocal.z, out _, out float surfaceLevel, out _) ||
          Mathf.Abs(surfacePoint.y - OceanJoin.Level(surfacePoint,
            spring.transform.position.y + surfaceLevel)) > .1f)
        {
          continue;
        }
        if ((!RiverTerrain.SampleCurrent(surfacePoint, out float bed) ||
          bed < surfacePoint.y - 0.015f) &&
          Vector3.Distance(___m_eye.position, surfacePoint) < ___m_maxPlaceDistance +
            ___m_placementGhost.GetComponent<Piece>().m_extraPlacementDistance)
        {
          limit = along;
          hit = surfacePoint;
          owner = entry.Key.GetComponent<Collider>();
        }
      }
    }

    if (!owner)
    {
      return;
    }
    point = hit;
    normal = Vector3.up;
    // No piece was hit; the heightmap is looked up at the water point.
    piece = null;
    heightmap = Heightmap.FindHeightmap(point);
    waterSurface = owner;
    __result = true;
  }
}
