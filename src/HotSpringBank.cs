/*
 * Raises terrain into a low bank around each live hot spring and keeps creatures from spawning
 * inside warded pools. The Heightmap postfix maps each pool's margin box onto the chunk's vertex
 * grid. For each vertex it measures the ellipse distance, turns that into metres outside the rim,
 * and raises the height using HotSpringBankProfile. Vertices that lie in other water, or whose
 * nearby rim point does, are left alone.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradaFen {
[HarmonyPatch(typeof(Heightmap),"ApplyModifiers")]
internal static class HotSpringBank {
    [HarmonyPostfix][HarmonyPriority(Priority.Low)]
    private static void Postfix(Heightmap __instance,List<float> ___m_heights){
        if(__instance.IsDistantLod || HotSpring.All.Count==0)return;
        // Heights are stored row by row with width+1 vertices per row, centred on the transform,
        // so radius is half the chunk's extent.
        int width=__instance.m_width;float scale=__instance.m_scale;
        float radius=width*scale*.5f;Vector3 origin=__instance.transform.position;
        foreach(HotSpring pool in HotSpring.All) {
            if(!pool || !pool.Live || pool.Garden==null)continue;
            Vector3 center=pool.transform.position;
            float side=pool.Garden.Width*.5f, margin=side+3;
            if(Mathf.Abs(origin.x-center.x)>radius+margin || Mathf.Abs(origin.z-center.z)>radius+margin)continue;
            // For example, width 64, scale 1, origin x 0, pool x 10 and margin 8 give columns 34
            // to 50.
            int minX=Mathf.Clamp(Mathf.FloorToInt((center.x-margin-origin.x+radius)/scale),0,width);
            int maxX=Mathf.Clamp(Mathf.CeilToInt((center.x+margin-origin.x+radius)/scale),0,width);
            int minZ=Mathf.Clamp(Mathf.FloorToInt((center.z-margin-origin.z+radius)/scale),0,width);
            int maxZ=Mathf.Clamp(Mathf.CeilToInt((center.z+margin-origin.z+radius)/scale),0,width);
            for(int z=minZ;z<=maxZ;z++)for(int x=minX;x<=maxX;x++){
                Vector3 point=new Vector3(origin.x+x*scale-radius,pool.Water,origin.z+z*scale-radius);
                // The ellipse value is 1 at the pool edge. With side 5, an ellipse of 1.2 gives
                // local 1, which is 1 m outside the rim.
                float ellipse=Pools.GardenIntegration.Distance(pool.Pond,point),local=(ellipse-1)*side;
                double height=HotSpringBankProfile.Height(local);
                // Inside the pool local is negative, so the height is 0. The ellipse check also
                // keeps the division below away from zero.
                if(height<=0 || ellipse<.001f)continue;
                if(ellipse>1.0001f && (!float.IsNegativeInfinity(Pools.GardenIntegration.WaterLevel(point)) || !float.IsNegativeInfinity(GardenBridge.Water(point))))continue;
                // Scales the horizontal offset by 1/ellipse toward the rim and slightly past it,
                // so a bank is not built where it would run into adjacent water.
                Vector3 bankOffset=point-center;bankOffset.y=0;Vector3 bankPoint=center+
                    bankOffset*((1+.12f/side)/ellipse);
                bankPoint.y=pool.Water;
                if(!float.IsNegativeInfinity(Pools.GardenIntegration.WaterLevel(bankPoint)) ||
                   !float.IsNegativeInfinity(GardenBridge.Water(bankPoint)))continue;
                int offset=z*(width+1)+x;
                // Stored heights are relative to origin.y, so convert to world height and back.
                float original=___m_heights[offset]+origin.y;
                ___m_heights[offset]=(float)HotSpringBankProfile.Apply(original,pool.Water,local)-origin.y;
            }
        }
    }
}

internal static class HotSpringBankProfile {
    /// <summary>
    /// Non-zero only from 0 to 3 m outside the edge: flat for the first 0.25 m, then smoothstepped
    /// down to 0 at 3 m, peaking at 0.24. At 1 m, rim ≈ 0.727, smooth ≈ 0.818, height ≈ 0.196.
    /// </summary>
    internal static double Height(double edge){
        if(edge<0 || edge>=3)return 0;
        double rim=edge<.25?1:(3-edge)/2.75;rim=Math.Clamp(rim,0,1);
        double smooth=3*rim*rim-2*rim*rim*rim;
        return .24*smooth;
    }

    // Never lowers the existing terrain.
    internal static double Apply(double original,double water,double edge){
        double height=Height(edge);
        if(height<=0)return original;
        // The bank top sits 0.025 below the water plus the profile height; water 30 at 1 m gives
        // about 30.171.
        double target = water - 0.025 + height;
        return Math.Max(original, target);
    }
}

[HarmonyPatch(typeof(SpawnSystem),"IsSpawnPointGood")]
internal static class HotSpringSpawnWard {
    /// <summary>
    /// Can only turn an accepted spawn point into a rejected one.
    /// </summary>
    private static void Postfix(Vector3 spawnPoint,ref bool __result){
        if(!__result)return;
        foreach(HotSpring pool in HotSpring.All)if(pool && pool.Protects(spawnPoint)){__result=false;return;}
    }
}
}
