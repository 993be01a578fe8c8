/*
 * Ties river water volumes into the game's water queries. Each enabled RiverLiquid maps its
 * WaterVolume in a static registry, and the patches check that registry. For a registered volume,
 * surface height and floater updates come from pond or spring data instead of the stock code. The
 * Floating patches switch to the full liquid query whenever a point falls inside any registered
 * river's bounds.
 */
using System.Collections.Generic;
using DradaFen.Pools;
using HarmonyLib;
using UnityEngine;

namespace DradaFen
{
    internal sealed class RiverLiquid : MonoBehaviour
    {
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable or OnDestroy, so only enabled river volumes
        /// can be found here.
        /// </summary>
        internal static readonly Dictionary<WaterVolume, RiverLiquid> Registry = new();
        internal Spring Spring;
        internal GardenPiece Pond;
        internal Bounds WorldBounds;
        private WaterVolume water;

        /// <summary>
        /// Returns true when the point lies inside the world bounds of any registered river, so the
        /// caller skips its cached shortcut.
        /// </summary>
        internal static bool NeedsFullQuery(Vector3 point, ref WaterVolume previous)
        {
            // A cached volume that is a river is dropped, so the caller cannot reuse it as if it
            // were ordinary water.
            if (previous && Registry.ContainsKey(previous)) previous = null;
            foreach (var liquid in Registry.Values)
                if (liquid && liquid.WorldBounds.Contains(point)) return true;
            return false;
        }

        private void OnEnable()
        {
            water = GetComponent<WaterVolume>();
            if (water) Registry[water] = this;
        }

        private void OnDisable()
        {
            // The reference is compared as an object, so the entry is still removed after Unity
            // has destroyed the component.
            if ((object)water != null) Registry.Remove(water);
        }

        private void OnDestroy()
        {
            if ((object)water != null) Registry.Remove(water);
        }
    }

    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
    internal static class RiverLiquidHeight
    {
        /// <summary>
        /// Stock volumes fall through to the original method. River volumes always skip it and
        /// report -10000 unless a pond or spring gives a level.
        /// </summary>
        private static bool Prefix(WaterVolume __instance, Vector3 point, ref float __result)
        {
            if (!RiverLiquid.Registry.TryGetValue(__instance, out var liquid)) return true;
            __result = -10000f;
            // A pond takes priority: its garden level is used unless it is negative infinity,
            // which leaves the -10000 result.
            if (liquid && liquid.Pond)
            {
                var level = DradaFen.Pools.GardenIntegration.WaterLevel(point);
                if (!float.IsNegativeInfinity(level)) __result = level;
                return false;
            }
            if (liquid && liquid.Spring && liquid.Spring.Route != null)
            {
                var local = point - liquid.Spring.transform.position;
                // The spring gives its mean height relative to its own origin, so the origin's y
                // is added before the wave level is computed.
                if (liquid.Spring.Surface(local.x, local.z, out _, out var mean, out _))
                    __result = RiverSurface.Level(liquid.Spring, point,
                        liquid.Spring.transform.position.y + mean);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.UpdateFloaters))]
    internal static class RiverFloaters
    {
        private static bool Prefix(WaterVolume __instance, List<IWaterInteractable> ___m_inWater)
        {
            if (!RiverLiquid.Registry.ContainsKey(__instance)) return true;
            // The loop runs backwards, so RemoveAt does not skip the entry that slides into the
            // freed slot.
            for (var i = ___m_inWater.Count - 1; i >= 0; i--)
            {
                var entry = ___m_inWater[i];
                if (entry == null || !entry.GetTransform()) { ___m_inWater.RemoveAt(i); continue; }
                entry.SetLiquidLevel(Floating.GetLiquidLevel(entry.GetTransform().position, 1f, LiquidType.Water), LiquidType.Water, __instance);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Floating), nameof(Floating.GetWaterLevel))]
    internal static class RiverCachedWaterLevel
    {
        private static bool Prefix(Vector3 p, ref WaterVolume previousAndOut, ref float __result)
        {
            if (!RiverLiquid.NeedsFullQuery(p, ref previousAndOut)) return true;
            __result = Floating.GetLiquidLevel(p, 1f, LiquidType.Water);
            return false;
        }
    }

    [HarmonyPatch(typeof(Floating), nameof(Floating.IsUnderWater))]
    internal static class RiverCachedUnderwater
    {
        private static bool Prefix(Vector3 p, ref WaterVolume previousAndOut, ref bool __result)
        {
            if (!RiverLiquid.NeedsFullQuery(p, ref previousAndOut)) return true;
            __result = Floating.GetLiquidLevel(p, 1f, LiquidType.Water) > p.y;
            return false;
        }
    }
}
