/*
 * Renders and measures the river water surface. Apply loads the river shader once from an embedded
 * asset bundle and configures a material. Refresh copies the textures and colours of the outdoor
 * water material onto it, together with the shared clock and sea level. Level builds the height
 * used by physics: the spring's mean surface, blended toward the ocean near coasts, plus a wave
 * offset. Amplitude controls the size of that wave offset.
 */
using System;
using System.Collections.Generic;
using DradaFen.Pools;
using UnityEngine;
using UnityEngine.Rendering;

namespace DradaFen
{
    internal static class RiverSurface
    {
        private static AssetBundle bundle;
        private static Shader shader;
        private static bool failed;

        /// <summary>
        /// The world's wrapped day time is used when a network instance exists, so the wave phase
        /// matches across machines; otherwise local time is used.
        /// </summary>
        internal static float Clock => ZNet.instance ? ZNet.instance.GetWrappedDayTimeSeconds() : Time.time;

        internal static bool Apply(Material material)
        {
            // A null graphics device means nothing renders, so the material is left unchanged.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return false;
            // After one failed load, the failed flag stops any retry, so the error is logged once.
            if (!shader && !failed)
            {
                try
                {
                    using var resource = typeof(Plugin).Assembly.GetManifestResourceStream("DradaFen.RiverFlow");
                    using var memory = new System.IO.MemoryStream();
                    if (resource == null) throw new System.IO.InvalidDataException("River flow shader resource missing");
                    resource.CopyTo(memory);
                    bundle = AssetBundle.LoadFromMemory(memory.ToArray());
                    shader = bundle ? bundle.LoadAsset<Shader>("Assets/RiverFlow.shader") : null;
                    if (!shader || !shader.isSupported) throw new System.IO.InvalidDataException("River flow shader unsupported");
                }
                catch (Exception e)
                {
                    failed = true;
                    Plugin.Log.LogError("River surface shader: " + e);
                }
            }
            if (!shader) return false;
            material.shader = shader;
            // A value of 3050 places the river among transparent objects, just after the default
            // transparent queue.
            material.renderQueue = 3050;
            material.SetFloat("_NormalPower", .32f);
            Refresh(material);
            return true;
        }

        internal static void Refresh(Material material)
        {
            var source = OutdoorWater.Source();
            // Without the outdoor water material, the river keeps whatever textures and colours it
            // already had.
            if (!source) return;
            foreach (var n in new[] { "_Normal", "_NormalFine", "_FoamTex" })
                if (source.HasProperty(n)) material.SetTexture(n, source.GetTexture(n));
            foreach (var n in new[] { "_ColorTop", "_ColorBottom" })
                if (source.HasProperty(n)) material.SetColor(n, source.GetColor(n));
            material.SetFloat("_RiverTime", Clock);
            material.SetFloat("_SeaLevel", OceanJoin.Sea);
        }

        /// <summary>
        /// Four fades, each reaching 1 at its threshold, scale a base that grows with flow speed.
        /// For example, a flow of 1.6 gives .03 + .09 × 0.5 = .075 once shore ≥ .5, depth ≥ .65,
        /// height above sea ≥ 2 and pond distance ≥ 4.
        /// </summary>
        internal static float Amplitude(float depth, float shore, float seaHeight, float pondEdge, Vector2 flow)
        {
            var bank = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(shore / .5f));
            var shallow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(depth / .65f));
            var sea = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(seaHeight / 2f));
            var still = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pondEdge / 4f));
            return (.03f + .09f * Mathf.Clamp01((flow.magnitude - .7f) / 1.8f)) * bank * shallow * sea * still;
        }

        internal static float Level(Spring spring, Vector3 world, float mean)
        {
            var local = world - spring.transform.position;
            spring.Surface(local.x, local.z, out var shore, out _, out _);
            var pooled = spring.SurfaceMembers ?? new List<Spring> { spring };
            RiverAppearance.Sample(new Vector3(world.x, mean, world.z), pooled, out var flow);
            var depth = spring.Route.Depth;
            // Where the planned bed can be sampled, depth is measured to it instead of the route's
            // nominal depth.
            if (RiverTerrain.SamplePlanned(spring, world, out var bedHeight)) depth = mean - bedHeight;
            // Measures distance into the bank beyond half width plus 1.5, capped by depth, so
            // shallow water also counts as near the coast.
            var coastShore = Mathf.Min(spring.Route.Width * .5f + 1.5f - shore, depth - .015f);
            var skirt = OceanJoin.BankWeight(coastShore, depth);
            var pondEdge = RiverGardens.PondEdge(world);
            var amplitude = Amplitude(depth, coastShore, mean - OceanJoin.Sea, pondEdge, flow);
            // The skirt weight blends the mean toward the ocean level before waves are added.
            return mean + (OceanJoin.Level(world, mean) - mean) * skirt +
                RiverWaveMath.Offset(world.x, world.z, flow.x, flow.y, amplitude, Clock);
        }
    }
}
