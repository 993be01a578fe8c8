/*
 * Builds and maintains the water visuals for one Spring's route: a holder object with a surface
 * mesh, a trigger water volume and a looping sound. RebuildRoutine creates an inactive holder and
 * steps its Build coroutine. Only if every step succeeds does it swap the holder in for the
 * previous "waterworks_river" child; otherwise it destroys the holder and everything listed in
 * owned. Build rasterizes the route into half-unit cells and samples cell corners through a
 * caching local Sample function. It then clips triangles to the wet, above-sea and pond-side
 * regions and fills UV channels, colors, normals and tangents. Update drives the shader clock,
 * places the sound at the nearest route point and toggles renderers by distance.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using DradaFen.Pools;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace DradaFen
{
    /// <summary>
    /// Component on the holder object; it keeps references to what Build created so Update can
    /// animate the material and sound, and OnDestroy can free assets.
    /// </summary>
    internal sealed class RiverVisuals : MonoBehaviour
    {
        /// <summary>
        /// owned collects meshes and materials created by Build or adopted in Update, which are not
        /// destroyed with GameObjects; next and nextSurfaceRefresh are Time.time thresholds for the
        /// 0.25 s audio pass and the 2 s material refresh; visible caches the last renderer state
        /// so renderers are toggled only on change.
        /// </summary>
        private Spring spring; private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>(); private Material waterMaterial; private MeshRenderer waterRenderer; private Renderer[] renderers; private AudioSource audio; private float next, nextSurfaceRefresh; private bool visible = true;
        /// <summary>
        /// Starts at -1 so the first Update with any other ResolvedSound loads a clip.
        /// </summary>
        private int audioProfile = -1;
        /// <summary>
        /// Runs the whole rebuild synchronously by draining the routine's MoveNext; yielded values
        /// are ignored, so all per-frame pauses collapse into this one call.
        /// </summary>
        internal static void Rebuild(Spring owner)
        {
            var work = RebuildRoutine(owner);
            while (work.MoveNext()) { }
        }
        internal static IEnumerator RebuildRoutine(Spring owner)
        {
            // The holder stays inactive during the build so partial children are never rendered
            // and the added component's Awake waits for activation.
            var go = new GameObject("waterworks_river_pending");
            go.SetActive(false);
            go.transform.SetParent(owner.transform, false);
            // World rotation is identity so route offsets added to the spring position line up
            // with world axes even if the spring is rotated.
            go.transform.rotation = Quaternion.identity;
            var rv = go.AddComponent<RiverVisuals>();
            rv.spring = owner;
            var work = rv.Build();
            bool success = false;
            try
            {
                // Unity's bool conversion ends the loop when the owner is destroyed, leaving
                // success false so the finally block discards the half-built holder.
                while (owner)
                {
                    bool more;
                    // A failing build step is logged and ends the routine; the finally block still
                    // runs and cleans up.
                    try { more = work.MoveNext(); }
                    catch (Exception e) { Plugin.Log.LogError("River build: " + e); yield break; }
                    if (!more) { success = true; break; }
                    yield return work.Current;
                }
                if (success && owner)
                {
                    // Swap only the finished visual object. The complete route,
                    // neighbour set, ground heights, and wet banks are already in memory.
                    var old = owner.transform.Find("waterworks_river");
                    // Destroy is deferred to the end of the frame, so the old object is
                    // deactivated first to keep both versions from rendering together.
                    if (old) { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
                    go.name = "waterworks_river"; go.SetActive(true);
                }
            }
            finally
            {
                (work as IDisposable)?.Dispose();
                // On failure the mesh and material in owned are destroyed explicitly, because
                // destroying the holder GameObject does not free assets it merely references.
                if (!success && go) { foreach (var o in rv.owned) if (o) UnityEngine.Object.Destroy(o); UnityEngine.Object.Destroy(go); }
            }
        }
        /// <summary>
        /// Only queues the request with RiverRebuildQueue; no visuals are rebuilt in this call.
        /// </summary>
        internal static void RebuildNearby(Spring owner, Route oldRoute = null)
        {
            RiverRebuildQueue.Request(owner, oldRoute);
        }
        /// <summary>
        /// Total order on springs: world x, then world z, then the ordinal ZDO uid string. A spring
        /// at x=3 sorts before one at x=5 whatever their z. Build uses it to pick which overlapping
        /// river yields its channel and to break ties between joined surfaces.
        /// </summary>
        private static int Order(Spring a, Spring b)
        {
            int c;
            c = a.transform.position.x.CompareTo(b.transform.position.x); if (c != 0) return c;
            c = a.transform.position.z.CompareTo(b.transform.position.z); if (c != 0) return c;
            return string.CompareOrdinal(a.View.GetZDO().m_uid.ToString(), b.View.GetZDO().m_uid.ToString());
        }
        /// <summary>
        /// Registers a created asset for destruction in OnDestroy or after a failed build, then
        /// returns it unchanged.
        /// </summary>
        private T Own<T>(T value) where T : UnityEngine.Object { owned.Add(value); return value; }
        private static Vector3 V(Node n) { return new Vector3(n.X, n.Y, n.Z); }
        private IEnumerator Build()
        {
            // broad is true when there is no graphics device; then no cells are rasterized, the
            // renderer is disabled and Build stops after adding the water volume.
            var route = spring.Route; var nodes = route.Points; var broad = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            // Cells are half a unit in world coordinates. radius is the half width plus a 1.5 unit
            // bank margin, used as the reach of the surface around the route.
            var occupied = new HashSet<(int, int)>(); const float cell = .5f; float radius = route.Width * .5f + 1.5f;
            // Node 0 is the root and each later node links to its Parent, so every segment is
            // visited once. Each segment's axis-aligned box, widened by radius, is marked cell by
            // cell; the set drops duplicates where boxes overlap. Example: spring at the origin,
            // width 2 (radius 2.5), segment from x=0 to x=2 at z=0 marks x cells -5..9 and z cells
            // -5..5.
            if (!broad) for (int i = 1; i < nodes.Count; i++)
                {
                    var from = nodes[route.Parent(i)]; var to = nodes[i];
                    for (int z = Mathf.FloorToInt((spring.transform.position.z + Mathf.Min(from.Z, to.Z) - radius) / cell); z <= Mathf.CeilToInt((spring.transform.position.z + Mathf.Max(from.Z, to.Z) + radius) / cell); z++)
                        for (int x = Mathf.FloorToInt((spring.transform.position.x + Mathf.Min(from.X, to.X) - radius) / cell); x <= Mathf.CeilToInt((spring.transform.position.x + Mathf.Max(from.X, to.X) + radius) / cell); x++) occupied.Add((x, z));
                }
            var verts = new List<Vector3>(); var triangles = new List<int>();
            var neighbors = new List<Spring>(); var bounds = RiverTerrain.Bounds(spring, route);
            // appearanceRivers holds this spring plus every live river whose bounds meet this
            // river's bounds grown by 8 units; they feed bank wetness and colors, not the channel
            // shape.
            var appearanceRivers = new List<Spring> { spring }; var appearanceBounds = bounds; appearanceBounds.Expand(8f);
            foreach (var other in Spring.Active)
            {
                if (other && other != spring && other.Live && other.Route != null && appearanceBounds.Intersects(RiverTerrain.Bounds(other, other.Route))) appearanceRivers.Add(other);
            }
            var joinedMembers = new List<Spring>();
            // Only live members of the shared surface group take part in the joined-surface
            // channel and the triangle ownership vote below.
            if (spring.SurfaceMembers != null) foreach (var other in spring.SurfaceMembers) if (other && other.Live) joinedMembers.Add(other);
            // Only overlapping rivers that sort earlier by Order are neighbors, so of two rivers
            // meeting at the same height the later one carves itself away and the earlier keeps
            // its surface.
            foreach (var other in Spring.Active)
                if (other && other != spring && other.Live && other.Route != null && Order(other, spring) < 0 && bounds.Intersects(RiverTerrain.Bounds(other, other.Route))) neighbors.Add(other);
            // grid caches full corner samples by local (x, z); bankWet and groundDepth are filled
            // as side effects of Sample and read again when vertex attributes are built.
            var grid = new Dictionary<(float, float), (Vector3 Position, float Wet, float Depth)>(); var bankWet = new Dictionary<(float, float), float>(); var groundDepth = new Dictionary<(float, float), float>(); var solidMask = LayerMask.GetMask("static_solid");
            // Pull-in rivers below the threshold join the surface already
            // drawn by the river they join. Each rendered positive lobe comes
            // from the one owner with the longest overlap below.
            (Vector3 Position, float Wet, float Depth) Sample(float x, float z)
            {
                if (grid.TryGetValue((x, z), out var cached)) return cached;
                // Surface returns distance to the route, water level and progress along it, all in
                // this spring's local frame.
                spring.Surface(x, z, out float distance, out float level, out float progress);
                // channel is positive inside the band: radius 2.5 and distance 1 give 1.5. depth
                // stays 1000 when no planned ground is found.
                var off = new Vector3(x, level, z); float channel = radius - distance, wet = radius - distance, depth = 1000f;
                if (joinedMembers.Count > 0)
                {
                    // With a joined group the band becomes the largest margin of any member, each
                    // sampled after shifting the point into that member's local frame, so the
                    // surface covers the union of the joined routes.
                    channel = float.NegativeInfinity;
                    foreach (var other in joinedMembers)
                    {
                        if (!other || !other.Live || other.Route == null) continue;
                        var local = spring.transform.position - other.transform.position;
                        other.Route.Sample(x + local.x, z + local.z, out float joined,
                            out _, out _);
                        channel = Mathf.Max(channel,
                            other.Route.Width * .5f + 1.5f - joined);
                    }
                }
                // SamplePlanned captures the exact ascending list, including
                // the origin river, that the shared terrain planner used.
                if (RiverTerrain.SamplePlanned(spring, spring.transform.position + off, out float land))
                { depth = spring.transform.position.y + off.y - land; channel = Mathf.Min(channel, depth - .015f); }
                // Sample point in world space for the physics queries.
                var sample = spring.transform.position + off;
                // Collider checks run only where the water sits above the ground and the
                // static_solid layer exists.
                if (depth > 0f && solidMask != 0)
                {
                    // A collider already containing this surface point is a
                    // submerged prop, not a closed shoreline.
                    if (Physics.CheckSphere(sample, 0.025f, solidMask,
                        QueryTriggerInteraction.Ignore)) depth = -0.025f;
                    else if (Physics.Raycast(sample, Vector3.down,
                        out RaycastHit hit, Mathf.Min(32f, depth), solidMask,
                        QueryTriggerInteraction.Ignore)) depth = Mathf.Min(depth, hit.distance);
                    // The 1.5 cm allowance keeps the surface from touching rising ground or a
                    // solid: depth 0.01 caps channel at -0.005, which counts as dry.
                    channel = Mathf.Min(channel, depth - .015f);
                }
                // Ground depth is stored before other rivers adjust channel, so uv4 later gets the
                // pure water-to-ground distance.
                groundDepth[(x, z)] = depth;
                wet = radius - distance;
                // A nearby river whose surface is within 5 cm of this one extends the bank wetness
                // out to its own band, so banks stay continuous where rivers meet.
                foreach (var other in appearanceRivers)
                {
                    if (!other || !other.Live || other.Route == null || other == spring) continue;
                    var local = spring.transform.position + off - other.transform.position;
                    other.Surface(local.x, local.z, out var nearest, out var height,
                        out _);
                    if (Mathf.Abs(height - local.y) < .05f)
                        wet = Mathf.Max(wet, other.Route.Width * .5f + 1.5f - nearest);
                }
                // Bank carpet may reach back from the joined side farther
                // than the surface may overlap, but never under the solid.
                bankWet[(x, z)] = Mathf.Min(wet, depth - .015f);
                // Where an earlier neighbor's surface is at the same height within 5 cm, channel
                // is capped at its distance outside that neighbor's band. For example, a neighbor
                // of width 4 (band 3.5) at distance 2 caps channel at -1.5.
                foreach (var other in neighbors)
                {
                    if (!other || !other.Live || other.Route == null) continue;
                    var local = spring.transform.position + off - other.transform.position;
                    other.Surface(local.x, local.z, out var nearest, out var height, out _);
                    // Members of the same surface group are settled by the ownership vote in Add
                    // instead of carving each other.
                    if (spring.SurfaceMembers != null && spring.SurfaceMembers == other.SurfaceMembers) continue;
                    if (Mathf.Abs(height + other.transform.position.y - (off.y + spring.transform.position.y)) < .05f)
                        channel = Mathf.Min(channel, nearest - (other.Route.Width * .5f + 1.5f));
                }
                // The tuple's Wet slot carries the channel margin and its Depth slot carries the
                // route progress.
                var result = (off, channel, progress);
                grid[(x, z)] = result;
                return result;
            }
            // Carve only a small positive miter lobe into a moving surface.
            // Higher mesh diagonals on slopes must not inherit unrelated depth,
            // and distant rivers cannot grow a boundary carpet.
            void Add(
                (Vector3 Position, float Wet, float Depth) a,
                (Vector3 Position, float Wet, float Depth) b,
                (Vector3 Position, float Wet, float Depth) c)
            {
                // Clips the triangle in three passes: keep where the channel margin is positive,
                // keep above sea level, keep where PondEdge is not negative; the remaining polygon
                // is fanned into triangles.
                var triangle = new[] { a, b, c };
                var wet = new List<(Vector3 Position, float Wet, float Depth)>(4);
                var previous = triangle[2];
                foreach (var point in triangle)
                {
                    // An edge whose endpoints lie on opposite sides gets a new vertex where the
                    // interpolated value is zero: previous 0.3 and point -0.1 give t = 0.75.
                    if (previous.Wet > 0f != point.Wet > 0f)
                    {
                        var t = previous.Wet / (previous.Wet - point.Wet);
                        wet.Add((Vector3.Lerp(previous.Position,
                            point.Position, t), 0f,
                            Mathf.Lerp(previous.Depth, point.Depth, t)));
                    }
                    // Vertices inside the region are kept in order, so the output stays a convex
                    // polygon of up to four corners.
                    if (point.Wet > 0f) wet.Add(point);
                    previous = point;
                }
                if (wet.Count > 0)
                {
                    var clipped = new List<(Vector3 Position, float Wet, float Depth)>();
                    var inside = wet[wet.Count - 1];
                    // Height above OceanJoin.Sea in world units; only parts strictly above sea
                    // level survive this pass.
                    float insideDistance = inside.Position.y + spring.transform.position.y - OceanJoin.Sea;
                    foreach (var point in wet)
                    {
                        float distance = point.Position.y + spring.transform.position.y - OceanJoin.Sea;
                        if (insideDistance > 0f != distance > 0f)
                        {
                            float t = insideDistance / (insideDistance - distance);
                            clipped.Add((Vector3.Lerp(inside.Position, point.Position, t),
                                Mathf.Lerp(inside.Wet, point.Wet, t),
                                Mathf.Lerp(inside.Depth, point.Depth, t)));
                        }
                        if (distance > 0f) clipped.Add(point);
                        inside = point; insideDistance = distance;
                    }
                    wet = clipped;
                }
                if (wet.Count > 0)
                {
                    var clipped = new List<(Vector3 Position, float Wet, float Depth)>();
                    var inside = wet[wet.Count - 1];
                    // PondEdge is sampled at world positions; parts where it is zero or more are
                    // kept.
                    float insideDistance = Pools.RiverGardens.PondEdge(
                        spring.transform.position + inside.Position);
                    foreach (var point in wet)
                    {
                        float distance = Pools.RiverGardens.PondEdge(
                            spring.transform.position + point.Position);
                        if (insideDistance >= 0f != distance >= 0f)
                        {
                            float t = insideDistance / (insideDistance - distance);
                            clipped.Add((Vector3.Lerp(inside.Position, point.Position, t),
                                Mathf.Lerp(inside.Wet, point.Wet, t),
                                Mathf.Lerp(inside.Depth, point.Depth, t)));
                        }
                        if (distance >= 0f) clipped.Add(point);
                        inside = point; insideDistance = distance;
                    }
                    wet = clipped;
                }
                // Fan from the first vertex; a polygon of n corners yields n - 2 triangles.
                for (int i = 1; i + 1 < wet.Count; i++)
                {
                    var center = (wet[0].Position + wet[i].Position +
                        wet[i + 1].Position) / 3f + spring.transform.position;
                    // Triangles whose normal does not point upward, including zero-area slivers,
                    // are dropped.
                    if (Vector3.Cross(wet[i].Position - wet[0].Position,
                        wet[i + 1].Position - wet[0].Position).y <= .000001f) continue;
                    // Two hydraulics can tile the same complete local cell over
                    // a gap. Only the exact higher signature may emit it; equal
                    // surfaces break by their stable save identities.
                    if (joinedMembers.Count > 0)
                    {
                        // Each member scores its band margin at the triangle's world center; the
                        // highest score wins, and scores within 0.0001 go to the earlier spring by
                        // Order. Only the winner emits the triangle, so overlapping joined rivers
                        // never draw it twice.
                        Spring winner = null; float winning = float.NegativeInfinity;
                        foreach (var other in joinedMembers)
                        {
                            if (!other || !other.Live || other.Route == null) continue;
                            var local = center - other.transform.position;
                            other.Route.Sample(local.x, local.z, out var channel, out _, out _);
                            float model = other.Route.Width * .5f + 1.5f - channel;
                            if (model > winning + .0001f || (Mathf.Abs(model - winning) < .0001f &&
                                (winner == null || Order(other, winner) < 0))) { winner = other; winning = model; }
                        }
                        if (winner != spring) continue;
                    }
                    var accepted = new[] { wet[0], wet[i], wet[i + 1] };
                    // Every triangle gets three fresh vertices; SmoothNormals later merges normals
                    // of vertices at the same position.
                    foreach (var v in accepted) { triangles.Add(verts.Count); verts.Add(v.Position); }
                }
            }
            int processed = 0;
            foreach (var cellPosition in occupied)
            {
                // When run as a coroutine this yields once every 8 cells to spread the work over
                // frames.
                if (++processed % 8 == 0) yield return null;
                // Turns the world cell index back into a corner position local to the spring.
                float x = cellPosition.Item1 * cell - spring.transform.position.x;
                float z = cellPosition.Item2 * cell - spring.transform.position.z;
                var p00 = Sample(x, z); var p10 = Sample(x + cell, z);
                var p01 = Sample(x, z + cell); var p11 = Sample(x + cell, z + cell);
                // Each cell is split into two triangles sharing the (x, z+cell)–(x+cell, z)
                // diagonal.
                Add(p00, p01, p10);
                Add(p10, p01, p11);
            }
            var uv = new Vector2[verts.Count]; var uv3 = new Vector2[verts.Count];
            var uv4 = new Vector2[verts.Count]; var uv2 = new Vector2[verts.Count];
            var color = new Color[verts.Count]; var wetCache = new Dictionary<(float, float), Vector2>();
            var appearanceCache = new Dictionary<(float, float), (Color Color, Vector2 Edges)>();
            // Fills per-vertex attributes, yielding every 48 vertices.
            for (int i = 0; i < verts.Count; i++)
            {
                if (i % 48 == 0) yield return null;
                var v = verts[i];
                // World-aligned texture coordinates repeat every 5 units, so adjacent rivers tile
                // seamlessly.
                uv[i] = new Vector2(v.x + spring.transform.position.x, v.z + spring.transform.position.z) * .2f;
                // Clipped vertices can lie off the cell corners, so Sample is called first to
                // ensure bankWet has an entry; uv3 holds the non-negative bank wetness and the
                // outlet blend.
                if (!wetCache.TryGetValue((v.x, v.z), out var edges))
                { Sample(v.x, v.z); edges = new Vector2(Mathf.Max(0f,
                    bankWet[(v.x, v.z)]), route.OutletBlend(v.x, v.z)); wetCache[(v.x, v.z)] = edges; }
                uv3[i] = edges;
                float edge = RiverGardens.PondEdge(v + spring.transform.position);
                // uv4 holds ground depth and the pond-edge value capped at 1024.
                uv4[i] = new Vector2(groundDepth[(v.x, v.z)],
                    Mathf.Min(1024f, edge));
                if (!appearanceCache.TryGetValue((v.x, v.z), out var appearance))
                {
                    var sampled = RiverAppearance.Sample(v + spring.transform.position,
                        appearanceRivers, out var strength);
                    appearance = (sampled, strength);
                    appearanceCache[(v.x, v.z)] = appearance;
                }
                color[i] = appearance.Color; uv2[i] = appearance.Edges;
                // pond rises from 0 at edge strength 0.75 to 1 at 2.25; strength 1.5 gives 0.5.
                float pond = Mathf.Clamp01((appearance.Edges.magnitude - .75f) / 1.5f);
                // pull is 1 on ground contact and 0 from 0.5 units of depth; depth 0.25 gives 0.5,
                // which counts half in the green scale below.
                float pull = Mathf.Clamp01(1f - uv4[i].x / .5f);
                color[i].g *= Mathf.Max(pond, pull * .5f);
                // Blue carries the wave amplitude from RiverSurface, computed from ground depth,
                // bank wetness, height above sea and pond edge.
                color[i].b = RiverSurface.Amplitude(uv4[i].x, edges.x,
                    v.y + spring.transform.position.y - OceanJoin.Sea,
                    uv4[i].y, appearance.Edges);
            }
            var mesh = Own(new Mesh { name = "ArcaneNaturalWaters river" });
            // Three unshared vertices per triangle can exceed the 65535 limit of 16-bit indices.
            mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = verts.ToArray(); mesh.uv = uv;
            mesh.uv2 = uv2; mesh.uv3 = uv3; mesh.uv4 = uv4;
            mesh.colors = color; mesh.triangles = triangles.ToArray();
            SmoothNormals(mesh); mesh.RecalculateBounds();
            // Sliding UVs move the waterfall overlay beyond the posed mesh.
            var padded = mesh.bounds; padded.Expand(0.3f); mesh.bounds = padded;
            var normals = mesh.normals;
            // Keep steep walls liquid, but give vertical ground normals above
            // the bank edge back to the depicted aggregate terrain.
            var terrainNormals = new Dictionary<(float, float), Vector3>();
            // Vertices at or above the route's water level minus 2 cm take the terrain normal;
            // lower ones keep the smoothed water normal.
            for (int i = 0; i < verts.Count; i++)
            {
                if (i % 48 == 0) yield return null;
                var vertex = verts[i]; spring.Surface(vertex.x, vertex.z,
                    out _, out var channel, out _);
                if (vertex.y < channel - .02f) continue;
                if (!terrainNormals.TryGetValue((vertex.x, vertex.z), out var exact))
                { exact = GardenBridge.SurfaceNormal(vertex + spring.transform.position);
                    terrainNormals[(vertex.x, vertex.z)] = exact; }
                normals[i] = exact;
            }
            mesh.normals = normals;
            // (n.y, -n.x, 0) is perpendicular to the normal since their dot product n.y·n.x -
            // n.x·n.y is zero; w = -1 sets the bitangent sign.
            var tangents = new Vector4[verts.Count];
            for (int i = 0; i < tangents.Length; i++)
            {
                var normal = normals[i];
                var tangent = new Vector3(normal.y, -normal.x, 0).normalized;
                tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, -1);
            }
            mesh.tangents = tangents;
            // The material is owned by this component and configured by RiverSurface before it is
            // assigned.
            var material = Own(new Material(Plugin.Water)); waterMaterial = material; RiverSurface.Apply(material);
            var obj = new GameObject("river_surface");
            obj.layer = LayerMask.NameToLayer("Water");
            obj.transform.SetParent(transform, false);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = obj.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.enabled = !broad;
            RiverAppearance.ConfigureLighting(renderer); waterRenderer = renderer;
            if (!broad)
            {
                // Sliding custom UVs otherwise let the vanilla ocean effect
                // bleed across the drawn bank.
                obj.AddComponent<OceanJoin>().Initialize(mesh);
            }
            // The water volume is added even without a graphics device, before the early exit, so
            // swimming and depth still work there.
            AddVolume(renderer);
            if (broad) yield break;
            var source = new GameObject("river_sound");
            source.transform.SetParent(transform, false);
            // 3D looping source with linear falloff from 2 to 24 units; Update overrides
            // maxDistance per garden.
            audio = source.AddComponent<AudioSource>(); audio.playOnAwake = false; audio.loop = true; audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear; audio.minDistance = 2f; audio.maxDistance = 24f;
            audio.dopplerLevel = 0f;
            // Collected after all children exist; only Update reads it, and only after its audio
            // check, so it is never read while null.
            renderers = GetComponentsInChildren<Renderer>(true);
        }
        private void AddVolume(MeshRenderer renderer)
        {
            // Box over the bank route (or the route), plus the joined route shifted from its
            // origin into this spring's local frame.
            var bounds = new Bounds(V(spring.Route.Points[0]), Vector3.zero);
            foreach (var n in (spring.BankRoute ?? spring.Route).Points) bounds.Encapsulate(V(n));
            if (spring.JoinedRoute != null) foreach (var n in spring.JoinedRoute.Points)
                    bounds.Encapsulate(V(n) + spring.JoinedOrigin - spring.transform.position);
            // Expand adds to the size, so each horizontal side moves out by half the route width.
            bounds.Expand(new Vector3(spring.Route.Width, 0f, spring.Route.Width));
            var min = bounds.min; var max = bounds.max;
            // Do not extend to water level: the renderer draws into headroom and
            // the ordinary volume would make the whole shaft look submerged.
            min.y -= 32f; max.y += 2f; bounds.SetMinMax(min, max);
            // Components are added while inactive so their Awake runs at activation, after their
            // fields are set.
            var go = new GameObject("river_water_volume"); go.SetActive(false);
            go.transform.SetParent(transform, false);
            // Vanilla reads ONLY the WaterVolume layer; else it stays waterdepth=0.
            go.layer = LayerMask.NameToLayer("WaterVolume");
            var box = go.AddComponent<BoxCollider>(); box.center = bounds.center;
            box.size = bounds.size; box.isTrigger = true;
            var volume = go.AddComponent<WaterVolume>();
            volume.m_waterSurface  = renderer;
            // Terrain carries this shoreline; vanilla's second pass is broad
            // and duplicates it on generic ground instead.
            volume.m_forceDepth = 0f; volume.m_useGlobalWind = true;
            volume.m_surfaceOffset = 0f;
            var liquid = go.AddComponent<RiverLiquid>(); liquid.Spring = spring;
            // World bounds are the local box moved by the spring position, which holds because the
            // holder has identity rotation.
            liquid.WorldBounds = new Bounds(spring.transform.position + bounds.center, bounds.size);
            go.SetActive(true);
        }
        /// <summary>
        /// Sums the unnormalized face normals, weighted by triangle area, of every triangle
        /// touching a position, then gives each vertex the normalized sum. Positions are keyed
        /// after rounding to 0.0001 units, so 1.00004 and 1.00001 share a key.
        /// </summary>
        internal static void SmoothNormals(Mesh mesh)
        {
            (int,int,int) Key(Vector3 v) { return (Mathf.RoundToInt(v.x*10000), Mathf.RoundToInt(v.y*10000), Mathf.RoundToInt(v.z*10000)); }
            var vertices=mesh.vertices; var triangles=mesh.triangles; var table=new Dictionary<(int,int,int),Vector3>();
            for(int i=0;i<triangles.Length;i+=3){var a=vertices[triangles[i]];var b=vertices[triangles[i+1]];var c=vertices[triangles[i+2]];var n=Vector3.Cross(b-a,c-a);foreach(var v in new[]{a,b,c}){var k=Key(v);table.TryGetValue(k,out var sum);table[k]=sum+n;}}
            var result=new Vector3[vertices.Length]; for(int i=0;i<vertices.Length;i++)result[i]=table[Key(vertices[i])].normalized; mesh.normals=result;
        }
        private void Update()
        {
            // If something replaced the renderer's material, the new one is adopted and owned so
            // OnDestroy frees it.
            if (waterRenderer && waterRenderer.sharedMaterial != waterMaterial)
                Own(waterMaterial = waterRenderer.sharedMaterial);
            // Only the RiverFlow shader needs the camera depth texture, a per-frame clock and the
            // two-second refresh.
            if (waterMaterial && waterMaterial.shader.name == "ArcaneWaters/RiverFlow")
            {
                if (GameCamera.instance)
                    GameCamera.instance.GetComponent<Camera>().depthTextureMode
                        |= DepthTextureMode.Depth;
                waterMaterial.SetFloat("_RiverTime", RiverSurface.Clock);
                if (Time.time >= nextSurfaceRefresh)
                {
                    nextSurfaceRefresh = Time.time + 2f;
                    RiverSurface.Refresh(waterMaterial);
                }
            }
            // Sound and visibility run every 0.25 s; without a graphics device audio is null, so
            // nothing below runs.
            if (!audio || !spring || spring.Route == null || Time.time < next) return;
            next = Time.time + .25f; var player = Player.m_localPlayer;
            if (!player) { audio.Stop(); return; }
            // Nearest point on any route segment, in local space, compared by squared distance.
            // Example: segment (0,0,0)–(4,0,0) with the player at (6,1,0) clamps t to 1, giving
            // the end point at squared distance 5.
            var local = player.transform.position - spring.transform.position; var best = float.PositiveInfinity; var pos = Vector3.zero;
            var nodes = spring.Route.Points;
            for (int i = 1; i < nodes.Count; i++)
            {
                var a = V(nodes[spring.Route.Parent(i)]); var b = V(nodes[i]);
                var t = Mathf.Clamp01(Vector3.Dot(local - a, b - a) / (b - a).sqrMagnitude);
                var p = Vector3.Lerp(a, b, t); var d = (local - p).sqrMagnitude;
                if (d < best) { best = d; pos = p; }
            }
            audio.transform.localPosition = pos;
            var garden = RiverGardens.SettingsAt(spring.transform.position + pos);
            audio.maxDistance = garden?.WaterfallRange ?? 24f;
            // Counts rivers with positive volume whose bounds lie within hearing range of the
            // player, this one included if it qualifies.
            int audible = 0;
            foreach (var other in Spring.Active)
            {
                if (other && other.Live && other.Route != null && other.Route.Volume > 0f
                    && RiverTerrain.Bounds(other, other.Route).SqrDistance(player.transform.position)
                        < audio.maxDistance * audio.maxDistance) audible++;
            }
            // One loud fall can stand alone, while twenty loud sources meeting
            // the player need more than independent per-river distance falloff.
            audio.volume = Plugin.Volume.Value * spring.Route.Volume
                * (garden?.WaterfallVolume ?? 1f) / Mathf.Sqrt(Mathf.Max(1, audible));
            // A changed sound profile stops playback and swaps the clip; the play check below
            // restarts it.
            if (audioProfile != spring.Route.ResolvedSound)
            {
                audio.Stop();
                audioProfile = spring.Route.ResolvedSound;
                audio.clip = RiverAudio.Get(audioProfile);
            }
            // Plays within the range plus 2 units: range 24 allows 26 units, 676 squared.
            if (best < (audio.maxDistance + 2f) * (audio.maxDistance + 2f)
                && audio.volume > 0f)
            {
                if (audio.clip != null && !audio.isPlaying) audio.Play();
            }
            else if (audio.isPlaying) audio.Stop();
            // Renderers are shown only while the player is within 160 units of the route.
            bool visible = best < 160f * 160f;
            if (this.visible != visible) { this.visible = visible; foreach (var renderer in renderers) if (renderer) renderer.enabled = visible; }
        }
        /// <summary>
        /// Child GameObjects go with the holder; owned assets need explicit destruction.
        /// </summary>
        private void OnDestroy() { foreach (var o in owned) if (o) Destroy(o); }
    }
}
