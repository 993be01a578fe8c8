using System;
using System.Collections.Generic;
using DradaFen.Pools;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DradaFen;

/// <summary>
/// Moves the captured boundary slightly onto walkable earth. The original collider remains the
/// authoritative edge so swimming, sinking, and bathing do not appear on the land.
/// </summary>
static class HotSpringShoreline
{
    internal static void Extend(GardenPiece pond, Mesh mesh, Transform surface)
    {
        var vertices = new List<Vector3>(mesh.vertices);
        var uv = new List<Vector2>(mesh.uv);
        var triangles = new List<int>(mesh.triangles);

        // Generated rock edges can duplicate their boundary positions. Treat those duplicates
        // as one shoreline vertex, otherwise apparently closed wall loops look open here.
        var cluster = new Dictionary<(int, int, int), int>();
        var canonical = new int[vertices.Count];
        for (int i = 0; i < vertices.Count; i++)
        {
            Vector3 v = vertices[i];
            var key = (Mathf.RoundToInt(v.x * 10000f),
                       Mathf.RoundToInt(v.y * 10000f),
                       Mathf.RoundToInt(v.z * 10000f));
            if (!cluster.TryGetValue(key, out int id))
            {
                id = i;
                cluster[key] = id;
            }
            canonical[i] = id;
        }

        var edges = new Dictionary<(int, int), (int a, int b, int uses)>();
        void Edge(int a, int b)
        {
            a = canonical[a]; b = canonical[b];
            var key = a < b ? (a, b) : (b, a);
            if (edges.TryGetValue(key, out var found))
                edges[key] = (found.a, found.b, found.uses + 1);
            else
                edges[key] = (a, b, 1);
        }

        Vector3 Outward(Vector3 local)
        {
            Vector3 across = new Vector3(
                GardenIntegration.Distance(pond, local + Vector3.right * 0.025f) -
                GardenIntegration.Distance(pond, local - Vector3.right * 0.025f),
                0f,
                GardenIntegration.Distance(pond, local + Vector3.forward * 0.025f) -
                GardenIntegration.Distance(pond, local - Vector3.forward * 0.025f));
            return across.normalized;
        }

        Dictionary<int, int> extended;
        int ExtendVertex(int source)
        {
            if (extended.TryGetValue(source, out int existing)) return existing;

            Vector3 world = surface.TransformPoint(vertices[source]);
            world += Outward(world) * 1.5f;
            Vector3 local = surface.InverseTransformPoint(world);
            int index = vertices.Count;
            vertices.Add(local);
            uv.Add(new Vector2(world.x, world.z) * 0.2f);
            extended[source] = index;
            return index;
        }
        void Triangle(int a, int b, int c)
        {
            // Preserve the original upward normal on both ring triangles.
            if (Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).y < 0f)
            {
                int swap = b; b = c; c = swap;
            }
            triangles.Add(a); triangles.Add(b); triangles.Add(c);
        }

        for (int i = 0; i < triangles.Count; i += 3)
        {
            Edge(triangles[i], triangles[i + 1]);
            Edge(triangles[i + 1], triangles[i + 2]);
            Edge(triangles[i + 2], triangles[i]);
        }

        extended = new Dictionary<int, int>();
        foreach (var edge in edges.Values)
        {
            if (edge.uses != 1) continue;
            Vector3 midpoint = surface.TransformPoint((vertices[edge.a] + vertices[edge.b]) * 0.5f);
            if (GardenIntegration.Distance(pond, midpoint) < 0.98f) continue;

            Vector3 probe = midpoint + Outward(midpoint) * 0.12f;
            // Secondary hot-spring rims stand on the captured pond. Let the shared ring bridge
            // carry that small drop; every other unsupported cave edge remains deliberately open.
            if (!float.IsNegativeInfinity(GardenIntegration.WaterLevel(probe)) ||
                !float.IsNegativeInfinity(GardenBridge.Water(probe)))
                continue;

            int a = ExtendVertex(edge.a), b = ExtendVertex(edge.b);
            Triangle(edge.a, a, b);
            Triangle(edge.a, b, edge.b);
        }

        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
    }
}
