/*
 * Spring is a networked river source whose route lives as an encoded string in its ZDO. Every 0.4
 * s, Update writes any pending edit once ownership arrives, traces a default route if none is
 * stored, and decodes the stored string when it changes. A changed route triggers visual rebuilds,
 * a terrain refresh, garden notification and stone resettling. Save only queues an edit and claims
 * ownership; Update either writes it or drops it after 5 s. Surface gives the local water level at
 * an x/z point, blended with nearby member springs and adjusted by GardenBridge.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DradaFen;

public sealed class Spring : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// A spring joins this list on its first live Update and leaves it in OnDestroy.
    /// </summary>
    internal static readonly List<Spring> Active = new();

    internal Route Route;
    internal Route JoinedRoute;
    internal Route BankRoute;
    internal List<Spring> SurfaceMembers;
    /// <summary>
    /// Holds blended world heights keyed by world x/z, up to 65536 entries.
    /// </summary>
    internal Dictionary<(float, float), float> SurfaceHeights;
    internal Vector3 JoinedOrigin;
    internal ZNetView View;
    internal string Status = "Waiting for terrain.";
    /// <summary>
    /// Holds an encoded route waiting for ownership, and a non-null value means Busy. The last
    /// field starts empty, so an empty stored route is skipped without being decoded.
    /// </summary>
    private string pending;
    private string last = "";
    private float next;
    private float deadline;
    private bool registered;

    internal bool Live => View && View.IsValid();
    /// <summary>
    /// Gives the world water level relative to the spring, falling back to 30 when ZoneSystem is
    /// absent. A spring at y 35 gets -5.
    /// </summary>
    internal float Sea => OceanJoin.Sea - transform.position.y;
    internal bool Busy => pending != null;

    internal bool RawSurface(float x, float z, out float distance, out float level, out float progress)
    {
        // When BankRoute is set, it replaces Route for the inside, distance and progress results.
        bool inside = (BankRoute ?? Route).Surface(x, z, out distance, out level, out progress);
        if (JoinedRoute != null)
        {
            // The query is shifted into JoinedOrigin's frame, and the joined level is brought back
            // to local. For a spring at (10,32,0) with origin (0,30,0), x=1 samples x=11, and a
            // joined level of 0.5 gives -1.5.
            Vector3 offset = transform.position - JoinedOrigin;
            JoinedRoute.Surface(x + offset.x, z + offset.z, out _, out float joined, out _);
            level = joined - offset.y;
        }
        return inside;
    }

    internal bool Surface(float x, float z, out float distance, out float level, out float progress)
    {
        bool inside = RawSurface(x, z, out distance, out level, out progress);
        if (SurfaceMembers != null)
        {
            Vector3 world = transform.position + new Vector3(x, 0, z);
            (float, float) key = (world.x, world.z);
            // Cached values are absolute world heights, so they are converted back to this
            // spring's local level.
            if (SurfaceHeights.TryGetValue(key, out float cached))
            {
                level = cached - transform.position.y;
            }
            else
            {
                float totalWeight = 0, weighted = 0;
                foreach (Spring member in SurfaceMembers)
                {
                    if (!member || !member.Live || member.Route == null) continue;
                    Vector3 local = world - member.transform.position;
                    member.RawSurface(local.x, local.z, out float memberDistance, out float memberLevel, out _);
                    // The weight is (1 - d/(halfWidth+1.5))^4. With width 4 the falloff reaches
                    // 3.5 m, so d=1.75 gives 0.0625 and d≥3.5 is skipped.
                    float weight = Mathf.Max(0, 1 - memberDistance / (member.Route.Width * 0.5f + 1.5f));
                    weight = weight * weight * weight * weight;
                    if (weight <= 0) continue;
                    totalWeight += weight;
                    weighted += (memberLevel + member.transform.position.y) * weight;
                }
                if (totalWeight > 0)
                {
                    float height = weighted / totalWeight;
                    level = height - transform.position.y;
                    // A height is only stored when some member contributed; otherwise the raw
                    // level stands.
                    if (SurfaceHeights.Count < 65536) SurfaceHeights[key] = height;
                }
            }
        }
        Vector3 surface = transform.position + new Vector3(x, level, z);
        // Both the cached and the computed level pass through JoinRiver in world space before
        // being returned as local.
        level = GardenBridge.JoinRiver(surface, surface.y) - transform.position.y;
        return inside;
    }

    private void Start()
    {
        View = GetComponent<ZNetView>();
        // A continuation spring hides every stone after the first and has no build requirements.
        if (!Live || !View.GetZDO().GetBool("aww_continuation", false)) return;
        Transform stones = transform.Find("spring_stones");
        if (stones)
            for (int i = 1; i < stones.childCount; i++)
                stones.GetChild(i).gameObject.SetActive(false);
        GetComponent<Piece>().m_resources = Array.Empty<Piece.Requirement>();
    }

    private void Update()
    {
        if (!Live) return;
        if (!registered)
        {
            registered = true;
            Active.Add(this);
        }
        // Route work runs at most every 0.4 s.
        if (Time.time < next) return;
        next = Time.time + 0.4f;

        if (pending != null)
        {
            if (Time.time > deadline)
            {
                pending = null;
                Status = "Could not obtain ownership. Try saving again.";
            }
            else if (View.IsOwner())
            {
                // Permissions are checked again when the edit is written, so access lost while
                // waiting still denies it.
                if (Route.TryDecode(pending, out Route decoded) && CanEdit(decoded))
                    View.GetZDO().Set("aww_route_v1", pending);
                else
                    Status = "Route edit denied by building permissions.";
                pending = null;
            }
        }

        string encoded = View.GetZDO().GetString("aww_route_v1", "");
        // A route is traced automatically only when none is stored, this client owns the spring
        // and the local player is within 20 m.
        if (encoded == "" && View.IsOwner() && Player.m_localPlayer
            && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 20f)
        {
            Route traced = Trace(4f, 4f, 0.8f, out string traceStatus);
            Status = traceStatus;
            if (traced != null && CanEdit(traced))
            {
                encoded = traced.Encode();
                View.GetZDO().Set("aww_route_v1", encoded);
            }
            else if (traced != null)
            {
                Status = "Default river crosses protected land. Configure a shorter route.";
            }
        }

        // When the string is unchanged since the last pass, nothing is decoded or rebuilt.
        if (encoded == last) return;
        if (!Route.TryDecode(encoded, out Route route))
        {
            Status = "Saved route is invalid; retained without applying.";
            // Storing the bad string stops it being retried every tick, and the current Route is
            // kept.
            last = encoded;
            return;
        }
        // For strings starting with "1|", each point is lowered 0.45 but never below Sea. With Sea
        // -5, Y 0.2 becomes -0.25 and Y -4.8 becomes -5.
        if (encoded.StartsWith("1|"))
        {
            for (int i = 0; i < route.Points.Count; i++)
            {
                Node point = route.Points[i];
                route.Points[i] = new Node(point.X, Mathf.Max(Sea, point.Y - 0.45f), point.Z, point.Parent, false);
            }
            route.Invalidate();
        }
        last = encoded;

        Route previous = Route;
        Route = route;
        Status = route.Mouth ? "River ready - natural-water outlet." : "River ready.";
        bool changed = previous == null;
        if (previous != null)
        {
            // Previous appearance is copied onto a copy, so differences in appearance alone do not
            // count as a change. The first route is always a change.
            Route compared = route.Copy();
            compared.CopyAppearance(previous);
            changed = compared.Encode() != previous.Encode();
        }
        try
        {
            // Previous is only null when changed is true, so the short-circuit skips dereferencing
            // it.
            if (changed || previous.Whitewater != route.Whitewater)
                RiverVisuals.RebuildNearby(this, previous);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("River visual rebuild: " + e);
            Status = "Visual build failed; see BepInEx log.";
        }
        if (changed)
        {
            RiverTerrain.Refresh(this, Route, previous);
            Pools.RiverGardens.NotifyChanged();
            // Cancelling first turns quick successive changes into a single settle 1.2 s after the
            // last one.
            CancelInvoke(nameof(SettleStones));
            Invoke(nameof(SettleStones), 1.2f);
            return;
        }
        if (previous.Mud != route.Mud)
            RiverTerrain.Refresh(this, Route, null);
    }

    internal float? Receiving(float x, float z)
    {
        float pond = Pools.RiverGardens.PondLevel(transform.position + new Vector3(x, 0, z));
        // A negative-infinity pond level means no pond, so Sea is used instead.
        return float.IsNegativeInfinity(pond) ? Sea : pond - transform.position.y;
    }

    internal float? Ground(float x, float z)
    {
        // Returns null where base terrain cannot be sampled.
        if (!RiverTerrain.SampleBase(transform.position + new Vector3(x, 0, z), out float height)) return null;
        return height - transform.position.y;
    }

    private void SettleStones()
    {
        if (Route == null) return;
        Transform stones = transform.Find("spring_stones");
        if (!stones) return;
        foreach (Transform stone in stones)
        {
            Vector3 local = stone.localPosition;
            Vector3 direction = new Vector3(local.x, 0, local.z).normalized;
            // Stones are pushed radially to half width plus 1.2 m, which is 3.2 m for width 4,
            // while keeping their height. A stone at the centre has a zero direction and stays
            // there.
            local.x = direction.x * (Route.Width * 0.5f + 1.2f);
            local.z = direction.z * (Route.Width * 0.5f + 1.2f);
            stone.localPosition = local;
            Vector3 world = stone.position;
            if (RiverTerrain.SampleCurrent(world, out float ground))
            {
                MeshFilter filter = stone.GetComponent<MeshFilter>();
                // The mesh's lowest point is placed on the ground and then sunk 0.06 m.
                float bottom = filter ? filter.sharedMesh.bounds.min.y * stone.lossyScale.y : 0f;
                world.y = ground - bottom - 0.06f;
                stone.position = world;
            }
        }
    }

    internal Route Trace(float length, float width, float depth, out string status)
        => Route.Trace(Ground, Sea, transform.eulerAngles.y * Mathf.Deg2Rad, length, width, depth, out status, Receiving);

    internal bool CanEdit(Route candidate = null)
    {
        bool Allowed(Route route)
        {
            if (route == null) return true;
            for (int i = 1; i < route.Points.Count; i++)
            {
                Node from = route.Points[route.Parent(i)];
                Node to = route.Points[i];
                // Each segment to its parent is sampled about once per metre, using half width
                // plus bank padding as the radius. A distance of 2.3 gives steps 3, so t is 0,
                // 1/3, 2/3 and 1; a zero distance gives one sample.
                int steps = Mathf.CeilToInt(Node.Distance(from, to));
                for (int s = 0; s <= steps; s++)
                {
                    Node sample = Node.Lerp(from, to, (float)s / Math.Max(1, steps));
                    if (!PrivateArea.CheckAccess(transform.position + new Vector3(sample.X, sample.Y, sample.Z),
                            route.Width * 0.5f + route.BankPadding, false, false))
                        return false;
                }
            }
            return true;
        }

        Player player = Player.m_localPlayer;
        // Editing needs a live spring, a local player within 220 m and access within 2 m of the
        // spring.
        if (!Live || !player
            || Vector3.Distance(player.transform.position, transform.position) > 220f
            || !PrivateArea.CheckAccess(transform.position, 2f, false, false))
            return false;
        // Both the current route and the candidate must pass, and a null route passes.
        return Allowed(Route) && Allowed(candidate);
    }

    internal bool Save(Route route)
    {
        if (Busy)
        {
            Status = "Waiting for the previous change to save.";
            return false;
        }
        if (route == null || !route.Valid || !CanEdit(route))
        {
            Status = "Invalid route or protected land. Nothing changed.";
            return false;
        }
        // The edit is queued before ownership is claimed, and Update writes it once this client
        // owns the spring.
        pending = route.Encode();
        deadline = Time.time + 5f;
        View.ClaimOwnership();
        Status = "Saving river…";
        return true;
    }

    public string GetHoverName() => "River Source";
    public string GetHoverText() => "River Source\n[<color=yellow><b>E</b></color>] Shape river";
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses and anyone but the local player are refused.
        if (hold || user != Player.m_localPlayer || !CanEdit()) return false;
        RiverEditor.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop item) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void OnDestroy()
    {
        Active.Remove(this);
        Pools.RiverGardens.NotifyChanged();
        // Any editor still pointing at this spring is closed, and the spring's terrain and visuals
        // are rebuilt without it.
        if (RiverEditor.Target == this) RiverEditor.Close();
        RiverTerrain.Refresh(this, Route, null);
        if (Route != null) RiverVisuals.RebuildNearby(this, Route);
    }
}
