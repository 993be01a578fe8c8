using UnityEngine;

namespace DradaFen;

/// <summary>Small surface waves that travel downstream with the local flow.</summary>
internal static class RiverWaveMath
{
    internal static float Offset(float x, float z, float flowX, float flowZ, float amplitude, float time)
    {
        if (amplitude <= 0f) return 0f;
        float speed = Mathf.Sqrt(flowX * flowX + flowZ * flowZ);
        float dx = speed > 1e-4f ? flowX / speed : 1f, dz = speed > 1e-4f ? flowZ / speed : 0f;
        float along = x * dx + z * dz - speed * time, across = x * dz - z * dx;
        // The two weights add up to one, so the offset never leaves the amplitude.
        return amplitude * (.6f * Mathf.Sin(along * 1.7f) + .4f * Mathf.Sin(along * .9f + across * 1.3f));
    }
}
