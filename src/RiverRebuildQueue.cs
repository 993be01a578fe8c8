/*
 * Spreads river mesh rebuilds across frames. Static Request and Region calls queue changed areas.
 * On the next LateUpdate with no build running, those areas become a set of springs, including
 * springs linked through SurfaceMembers. Terrain is refreshed for all of them at once. Their
 * visual rebuild coroutines then run one at a time, within roughly three milliseconds per frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace DradaFen;

internal sealed class RiverRebuildQueue : MonoBehaviour
{
    /// <summary>
    /// Counts finished rebuild coroutines, together with the longest slice in milliseconds.
    /// </summary>
    internal static int Completed;
    internal static double MaxSliceMilliseconds;
    private static readonly HashSet<Spring> pending = [];
    private static readonly List<Bounds> regions = [];
    private IEnumerator build;
    /// <summary>
    /// The last instance to wake; IsBusy reads its running coroutine.
    /// </summary>
    private static RiverRebuildQueue instance;

    private void Awake() => instance = this;

    internal static bool IsBusy => PendingCount > 0 || (instance && instance.build != null);
    internal static int PendingCount => pending.Count + regions.Count;

    /// <summary>
    /// Queues the area covered by the new route and the previous one, padded by 8 units. Surface
    /// members are queued directly, but springs in the area are only found in LateUpdate.
    /// </summary>
    internal static void Request(Spring source, Route previous = null)
    {
        var live = source.Route ?? previous;
        if (live == null) return;
        var bounds = RiverTerrain.Bounds(source, live);
        if (previous != null) bounds.Encapsulate(RiverTerrain.Bounds(source, previous));
        bounds.Expand(8f);
        regions.Add(bounds);
        if (source.SurfaceMembers != null)
            foreach (var member in source.SurfaceMembers)
                if (member && member.Live) pending.Add(member);
    }

    internal static void Region(Bounds bounds)
    {
        bounds.Expand(8f);
        regions.Add(bounds);
    }

    private void LateUpdate()
    {
        var timer = Stopwatch.StartNew();
        // Regions are turned into springs only between builds, so a running coroutine never sees
        // its spring's terrain change mid-rebuild.
        if (build == null && regions.Count > 0)
        {
            RiverNetwork.Refresh();
            foreach (var member in Spring.Active)
                if (member && member.Live && member.Route != null)
                    foreach (var bounds in regions)
                        if (bounds.Intersects(RiverTerrain.Bounds(member, member.Route)))
                        { pending.Add(member); break; }
            // The loop iterates a copy, because adding to a HashSet while enumerating it would
            // throw.
            foreach (var member in new List<Spring>(pending))
                if (member && member.SurfaceMembers != null)
                    foreach (var related in member.SurfaceMembers)
                        if (related && related.Live) pending.Add(related);
            foreach (var member in pending)
                if (member && member.Live) RiverTerrain.Refresh(member, member.Route);
            regions.Clear();
        }
        // The budget is checked only before each step, so one long coroutine step can push the
        // slice past 3 ms.
        while (timer.Elapsed.TotalMilliseconds < 3.0)
        {
            if (build == null)
            {
                Spring next = null;
                // The first element is arbitrary, because HashSet order is not defined.
                foreach (var member in pending) { next = member; break; }
                if (next == null) break;
                pending.Remove(next);
                // Springs that died or lost their route while queued are dropped without a
                // rebuild.
                if (!next || !next.Live || next.Route == null) continue;
                build = RiverVisuals.RebuildRoutine(next);
            }
            if (!build.MoveNext())
            {
                (build as System.IDisposable)?.Dispose();
                build = null;
                Completed++;
            }
        }
        MaxSliceMilliseconds = System.Math.Max(MaxSliceMilliseconds, timer.Elapsed.TotalMilliseconds);
    }

    private void OnDestroy()
    {
        (build as System.IDisposable)?.Dispose();
        build = null;
        pending.Clear();
        regions.Clear();
    }
}
