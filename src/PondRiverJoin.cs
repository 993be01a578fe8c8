using DradaFen.Pools;
using UnityEngine;
using UnityEngine.Rendering;

namespace DradaFen;

/// <summary>
/// Keeps a downstream pool and a terminal river on the same finite surface. The terminal disc's
/// extra skirt provides the broad mouth; this transition removes only its opposing channel step.
/// </summary>
internal static class PondRiverJoin
{
    internal static float Height(float river, float pond, float pondEdge)
    {
        float contact = Mathf.Clamp01((pondEdge - 1.5f) / 2.5f);
        // Hermite smoothstep; endpoint tangents are zero.
        contact *= contact * (3f - 2f * contact);
        return pond + (river - pond) * contact;
    }
}
