/*
 * Works out pond outlines and basin heights, and gives pond water the look of the world's outdoor
 * water. PondMath turns a point's offset from the pond centre into a distance that is 1 on the
 * outline. Bed turns that distance into a ground height. OutdoorWater copies the first nearby
 * water volume's material onto a pond material, or falls back to GardenPrefabs.Water; while only
 * the fallback exists, OutdoorWaterBinding retries later and then removes itself.
 */
using System;
using UnityEngine;

namespace DradaFen.Pools
{
    internal static class PondMath
    {
        /// <summary>
        /// Shape 1 squashes the outline along z to 65% of its width; other shapes start round.
        /// </summary>
        public static double Aspect(int shape)
        {
            if (shape == 1) return 0.65;
            return 1.0;
        }

        public static double Radius(int shape, double angle)
        {
            if (shape == 2)
            {
                // Wrapping the angle into -π..π keeps the dent centred on +x, where the outline
                // radius drops to 0.6.
                angle = Math.Atan2(Math.Sin(angle), Math.Cos(angle));
                return 1.0 - 0.4 * Math.Exp(-angle * angle / (2.0 * 0.4 * 0.4));
            }
            if (shape == 3) return 0.9 + 0.07 * Math.Sin(3.0 * angle) + 0.03 * Math.Cos(5.0 * angle);
            return 1.0;
        }

        public static double Distance(int shape, double x, double z, double width)
        {
            x /= width * 0.5;
            z /= width * 0.5 * Aspect(shape);
            // Returns below 1 inside and above 1 outside; for example, a round pond of width 6
            // gives 0.5 at x=1.5, z=0.
            return Math.Sqrt(x * x + z * z) / Radius(shape, Math.Atan2(z, x));
        }

        /// <summary>
        /// With width 6, the wet rim ends at 1.67 and the ground is back to its original height at
        /// 2. Inside, the floor stays at water minus depth out to 0.45, then rises by smoothstep to
        /// just under the water line.
        /// </summary>
        public static double Bed(double original, double water, double depth, double distance, double width = 6.0)
        {
            double wetEdge = 1.0 + 4.0 / width;
            double outer = 1.0 + 6.0 / width;
            if (distance >= outer) return original;
            if (distance <= 1.0)
            {
                double y = Math.Max(0.0, (distance - 0.45) / 0.55);
                y = y * y * (3.0 - 2.0 * y);
                return water - depth + (depth - 0.025) * y;
            }
            if (distance <= wetEdge) return water - 0.025;
            double t = (distance - wetEdge) / (outer - wetEdge);
            t = t * t * (3.0 - 2.0 * t);
            return (water - 0.025) * (1.0 - t) + original * t;
        }
    }

    internal static class OutdoorWater
    {
        internal static Material Source()
        {
            foreach (WaterVolume volume in WaterVolume.Instances)
                if (volume && volume.m_heightmap && !volume.m_heightmap.IsDistantLod && volume.m_waterSurface && volume.m_waterSurface.sharedMaterial)
                    return volume.m_waterSurface.sharedMaterial;
            return GardenPrefabs.Water;
        }

        internal static bool Apply(Material target)
        {
            Material source = Source();
            if (!source || !target) return false;
            target.shader = source.shader;
            target.CopyPropertiesFromMaterial(source);
            target.SetFloat("_UseGlobalWind", 1.0f);
            target.SetFloatArray("_depth", new float[4]);
            target.SetFloat("_NormalScale", 1.0f);
            target.SetFloat("_NormalPower", 1.0f);
            if (target.HasProperty("_Tess")) target.SetFloat("_Tess", 1.0f);
            return true;
        }

        internal static void Bind(MeshRenderer renderer)
        {
            // Only a pond still using the fallback is watched, so it can switch once outdoor water
            // loads.
            if (Source() == GardenPrefabs.Water)
                renderer.gameObject.AddComponent<OutdoorWaterBinding>();
        }
    }

    internal sealed class OutdoorWaterBinding : MonoBehaviour
    {
        private float next;

        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            if (OutdoorWater.Source() == GardenPrefabs.Water) return;
            MeshRenderer renderer = GetComponent<MeshRenderer>();
            if (!renderer)
            {
                Destroy(this);
                return;
            }
            Material material = renderer.sharedMaterial;
            // Apply zeroes _depth, so the pond's own values are saved first and put back
            // afterwards.
            float[] depths = material.GetFloatArray("_depth");
            OutdoorWater.Apply(material);
            if (depths.Length != 0) material.SetFloatArray("_depth", depths);
            Destroy(this);
        }
    }
}
