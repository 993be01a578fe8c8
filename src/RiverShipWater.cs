/*
 * Replaces the water height that ships sample with one that includes rivers. The transpiler
 * redirects every Floating.GetWaterLevel call in Ship.CustomFixedUpdate to Level. Level takes the
 * stock reading and raises it for each live spring within 16 units of its channel. Inside a
 * channel, or in a garden pond, only the stock level and the channel surfaces count; outside, the
 * shoreline levels count instead.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using DradaFen.Pools;
using HarmonyLib;
using UnityEngine;

namespace DradaFen
{
    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    internal static class RiverShipWater
    {
        /// <summary>
        /// Returns the higher of the stock level and the nearby river surfaces. Bank shorelines are
        /// ignored once the point is inside a channel or pond.
        /// </summary>
        internal static float Level(Vector3 point, ref WaterVolume previous)
        {
            var level = Floating.GetWaterLevel(point, ref previous);
            var inside = level;
            var bank = false;
            foreach (var spring in Spring.Active)
            {
                if (!spring || !spring.Live || spring.Route == null) continue;
                // BankRoute, when set, defines the channel shape that ships feel, in place of the
                // visual route.
                var route = spring.BankRoute ?? spring.Route;
                var local = point - spring.transform.position;
                var half = route.Width * .5f;
                var influence = half + 16f;
                var distance = influence * influence;
                var segment = new Vector2();
                // Each point joins to its parent point, and the loop keeps the closest point on
                // any segment within the influence radius.
                for (var i = 1; i < route.Points.Count; i++)
                {
                    var a = route.Points[route.Parent(i)];
                    var b = route.Points[i];
                    if (local.x < Mathf.Min(a.X, b.X) - influence || local.x > Mathf.Max(a.X, b.X) + influence ||
                        local.z < Mathf.Min(a.Z, b.Z) - influence || local.z > Mathf.Max(a.Z, b.Z) + influence) continue;
                    var start = new Vector2(a.X, a.Z);
                    var axis = new Vector2(b.X - a.X, b.Z - a.Z);
                    // This projects the point onto the segment, clamped to its ends. For example,
                    // with start (0,0), axis (10,0) and point (14,3), t = 1.4 clamps to 1, so the
                    // closest point is (10,0).
                    var closest = start + axis * Mathf.Clamp01(Vector2.Dot(new Vector2(local.x, local.z) - start, axis) / axis.sqrMagnitude);
                    var score = (new Vector2(local.x, local.z) - closest).sqrMagnitude;
                    if (score < distance) { distance = score; segment = closest; }
                }
                if (distance >= influence * influence) continue;
                var exact = Mathf.Sqrt(distance);
                if (exact <= half)
                {
                    spring.Surface(local.x, local.z, out _, out var dip, out _);
                    inside = Mathf.Max(inside, RiverSurface.Level(spring, point, dip + spring.transform.position.y));
                    bank = true;
                    continue;
                }
                var coast = new Vector2(local.x, local.z);
                // The direction from the segment is scaled to the half width, which gives the bank
                // edge nearest the ship.
                coast = segment + (coast - segment) * (half / exact);
                spring.Surface(coast.x, coast.y, out _, out var mean, out _);
                var coastPoint = spring.transform.position + new Vector3(coast.x, mean, coast.y);
                var shoreLine = RiverSurface.Level(spring, coastPoint, coastPoint.y);
                var outside = Mathf.Max(0f, exact - half);
                // Past 4 units outside the bank, the shoreline eases toward the sea level, and it
                // is fully capped by 16. For example, 8 units out gives a SmoothStep of 1/3, about
                // 0.26.
                shoreLine = Mathf.Lerp(shoreLine, Mathf.Min(shoreLine, OceanJoin.Sea), Mathf.SmoothStep(0f, 1f, (outside - 4f) / 12f));
                level = Mathf.Max(level, shoreLine);
            }
            return bank || !float.IsNegativeInfinity(GardenIntegration.WaterLevel(point)) ? inside : level;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(Floating), nameof(Floating.GetWaterLevel));
            var replacement = AccessTools.Method(typeof(RiverShipWater), nameof(Level));
            var count = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(original))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    count++;
                }
                yield return instruction;
            }
            // The patch throws when the call count is not exactly five, so a changed method fails
            // loudly instead of being half patched.
            if (count != 5) throw new System.InvalidOperationException("Expected five Ship water probes, found " + count);
        }
    }
}
