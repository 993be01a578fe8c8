/*
 * Builds a pool's water surface, the garden piece prefabs and their stones. The surface is a disc
 * of rings over the pool's outline at its water height; its outer ring stays open so a controller
 * can extend the shoreline. GardenModels reads the small embedded OBJ meshes (placeholder art).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DradaFen.Pools;

internal static class PondBuilder
{
    private const int Rings = 4, Segments = 48;

    internal static GameObject Build(GardenPiece pond, IGardenController controller)
    {
        var vertices = new List<Vector3> { Vector3.zero };
        var triangles = new List<int>();
        for (int r = 1; r <= Rings; r++)
            for (int i = 0; i < Segments; i++)
                vertices.Add(GardenIntegration.Boundary(pond.Shape, pond.Settings.Width, i * 2 * Mathf.PI / Segments, r / (float)Rings));
        for (int i = 0; i < Segments; i++)
        {
            // Wound so that every triangle faces up.
            int j = (i + 1) % Segments;
            triangles.AddRange(new[] { 0, 1 + j, 1 + i });
            for (int inner = 1; inner < vertices.Count - Segments; inner += Segments)
                triangles.AddRange(new[] { inner + i, inner + j, inner + Segments + j, inner + i, inner + Segments + j, inner + Segments + i });
        }
        var uv = new List<Vector2>();
        foreach (Vector3 v in vertices)
        {
            Vector3 world = pond.transform.TransformPoint(v);
            uv.Add(new Vector2(world.x, world.z) * .2f);
        }
        Mesh mesh = new Mesh { name = "Pond surface" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        GameObject surface = new GameObject("pond_surface") { layer = LayerMask.NameToLayer("Water") };
        surface.transform.SetParent(pond.transform, false);
        surface.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
        Material material = new Material(GardenPrefabs.Water);
        ConfigureClearWater(material);
        renderer.sharedMaterial = material;
        OutdoorWater.Bind(renderer);
        RiverGardens.ConfigurePondSurface?.Invoke(pond, mesh, material);
        controller?.BuildLiquid(surface.transform, renderer);
        return surface;
    }

    /// <summary>The outdoor-water look, with depth fading over a pond's few metres rather than the sea's.</summary>
    internal static void ConfigureClearWater(Material material)
    {
        OutdoorWater.Apply(material);
        material.SetFloatArray("_depth", new[] { .5f, 1.5f, 3f, 6f });
    }
}

internal static class GardenPrefabs
{
    internal static Material Water;
    internal static GameObject Rock, Fireflies;
    internal static Sprite Icon;

    /// <summary>
    /// A piece prefab cloned from wood_floor and emptied, with an empty garden_visual child. reach
    /// adds to the player's placement distance.
    /// </summary>
    internal static GameObject Root(string name, string displayName, string description = "", float reach = 0)
    {
        GameObject root = PrefabManager.Instance.CreateClonedPrefab(name, "wood_floor");
        for (int i = root.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(root.transform.GetChild(i).gameObject);
        foreach (Collider collider in root.GetComponents<Collider>()) Object.DestroyImmediate(collider);
        GameObject visual = new GameObject("garden_visual");
        visual.transform.SetParent(root.transform, false);
        Piece piece = root.GetComponent<Piece>();
        piece.m_name = displayName;
        piece.m_description = description;
        piece.m_craftingStation = null;
        piece.m_groundPiece = piece.m_waterPiece = false;
        piece.m_clipEverything = true;
        piece.m_extraPlacementDistance = reach;
        GardenLifecycle.Configure(root, visual);
        return root;
    }

    /// <summary>
    /// A copy of the source's first mesh, its largest side scaled to size and standing on the
    /// parent's origin (sunk by 15% of size when sink is set, for stones on a sloping bank), with a
    /// collider so the piece can be aimed at, hovered and removed.
    /// </summary>
    internal static GameObject AddVisual(GameObject source, Transform parent, float size, bool sink = false)
    {
        MeshFilter template = null;
        foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            if (filter.sharedMesh && filter.GetComponent<MeshRenderer>()) { template = filter; break; }
        if (!template) throw new InvalidOperationException("Garden stone mesh unavailable: " + source.name);
        Bounds bounds = template.sharedMesh.bounds;
        float scale = size / Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        GameObject visual = new GameObject(source.name) { layer = LayerMask.NameToLayer("piece") };
        visual.transform.SetParent(parent, false);
        visual.transform.localScale = Vector3.one * scale;
        visual.transform.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z) * scale - (sink ? Vector3.up * size * .15f : Vector3.zero);
        visual.AddComponent<MeshFilter>().sharedMesh = template.sharedMesh;
        visual.AddComponent<MeshRenderer>().sharedMaterials = template.GetComponent<MeshRenderer>().sharedMaterials;
        BoxCollider box = visual.AddComponent<BoxCollider>();
        box.center = bounds.center;
        box.size = bounds.size;
        return visual;
    }

    /// <summary>Puts the prefab on the Hammer table, costing stone Stone; throws when Jotunn refuses it.</summary>
    internal static void Register(GameObject prefab, string name, string description, int stone, bool groundOnly)
    {
        prefab.GetComponent<Piece>().m_groundOnly = groundOnly;
        var config = new PieceConfig { Enabled = true, Name = name, Description = description, PieceTable = "Hammer", Category = "Arcane Natural Waters" };
        config.AddRequirement("Stone", stone, true);
        if (!PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config)))
            throw new InvalidOperationException("Garden piece registration failed: " + prefab.name);
    }
}

internal static class GardenModels
{
    private static readonly Dictionary<string, Mesh> meshes = new();
    private static Material white;

    /// <summary>The embedded mesh DradaFen.Models.&lt;name&gt;.obj, white, scaled, with a box collider when asked.</summary>
    internal static GameObject Model(string name, Transform parent, float scale, bool collider)
    {
        if (!meshes.TryGetValue(name, out Mesh mesh) || !mesh) meshes[name] = mesh = Load(name);
        if (!white) white = new Material(Shader.Find("Standard")) { name = "Garden white", color = Color.white };
        GameObject model = new GameObject(name);
        model.transform.SetParent(parent, false);
        model.transform.localScale = Vector3.one * scale;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = white;
        if (collider)
        {
            BoxCollider box = model.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center;
            box.size = mesh.bounds.size;
        }
        return model;
    }

    /// <summary>Reads the OBJ's vertices and faces; faces of more than three corners are fanned.</summary>
    private static Mesh Load(string name)
    {
        using Stream stream = typeof(Plugin).Assembly.GetManifestResourceStream("DradaFen.Models." + name + ".obj") ?? throw new FileNotFoundException(name);
        using var reader = new StreamReader(stream);
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        int V(string s) => int.Parse(s.Split('/')[0], CultureInfo.InvariantCulture) - 1;
        for (string line; (line = reader.ReadLine()) != null;)
        {
            string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 4) continue;
            if (p[0] == "v") vertices.Add(new Vector3(F(p[1]), F(p[2]), F(p[3])));
            else if (p[0] == "f") for (int i = 2; i + 1 < p.Length; i++) triangles.AddRange(new[] { V(p[1]), V(p[i]), V(p[i + 1]) });
        }
        Mesh mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
