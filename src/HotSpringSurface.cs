/*
 * Prepares a hot-spring water mesh and its material for the river water shader. Attach bakes
 * per-vertex shore distance, contact depth, tangent data and vertex colours into the mesh, then
 * adds a component that reapplies the material settings on every LateUpdate. When
 * RiverSurface.Apply returns false, Attach stops before writing any data or adding the component.
 */
using DradaFen.Pools;
using UnityEngine;
using UnityEngine.Rendering;

namespace DradaFen;

internal sealed class HotSpringSurface : MonoBehaviour
{
    private Material material;

    internal static void Attach(GardenPiece pond, MeshRenderer renderer)
    {
        if (!RiverSurface.Apply(renderer.sharedMaterial)) return;

        Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
        int count = mesh.vertexCount;
        Vector2[] shoreTangent = new Vector2[count];
        Vector2[] shoreDistance = new Vector2[count];
        Vector2[] contact = new Vector2[count];
        Color[] vertexColour = new Color[count];

        Vector3[] vertices = mesh.vertices;
        for (int i = 0; i < count; i++)
        {
            Vector3 world = renderer.transform.TransformPoint(vertices[i]);
            float distance = GardenIntegration.Distance(pond, world);
            // Scales the normalised pond distance by half the pond width. For example, distance
            // 0.6 on a width-10 pond gives 0.4 × 5 = 2, plus 1.5 more when the pond is Live.
            float shore = (1f - distance) * pond.Settings.Width * 0.5f + (pond.Live ? 1.5f : 0f);

            // Gradually slope from the handmade rock edge under the terrain skirt.
            shoreTangent[i] = new Vector2(0.12f, 0.07f);
            shoreDistance[i] = new Vector2(shore, 0f);
            contact[i] = new Vector2(pond.Settings.Depth, 4f);
            vertexColour[i] = new Color(0f, 0f, 0f, 1f);
        }

        // Each array has vertexCount entries, so its length matches the mesh it is assigned to.
        mesh.uv2 = shoreTangent;
        mesh.uv3 = shoreDistance;
        mesh.uv4 = contact;
        mesh.colors = vertexColour;

        HotSpringSurface attached = renderer.gameObject.AddComponent<HotSpringSurface>();
        // The component edits the shared material, so its settings reach every renderer that uses
        // that material.
        attached.material = renderer.sharedMaterial;
        attached.Refresh();
    }

    private void Refresh()
    {
        if (!material) return;

        RiverSurface.Refresh(material);
        // These are set after RiverSurface.Refresh, so these values are the ones left on the
        // material each frame.
        material.SetFloat("_SeaLevel", -10000f);
        material.SetFloat("_NormalPower", 0.22f);

        // The depth flag is OR-ed in, which keeps any other depth texture modes the camera already
        // has.
        if (GameCamera.instance) GameCamera.instance.GetComponent<Camera>().depthTextureMode |= DepthTextureMode.Depth;
    }

    private void LateUpdate() => Refresh();
}
