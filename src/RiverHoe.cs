/*
 * Adds hoe tools that edit the selected spring's river, merges touching springs into shared routes
 * and draws the trench reach ring. RiverHoe registers cloned mud_road pieces that stay disabled
 * until the local player holds a unique key, granted on building or selecting an editable spring.
 * A TryPlacePiece prefix runs Use instead of building, and Use edits a Route copy and saves it.
 * RiverNetwork.Refresh fits each spring's banks, groups connected springs and gives each group a
 * route from RiverJoin.Combine anchored at its highest source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using HarmonyLib;

namespace DradaFen;

// Hoe tools that edit the river of the selected spring.  Each tool is a cloned
// landscaping piece that is unlocked once the local player has built or selected a spring.
  internal static class RiverHoe {
    /// <summary>
    /// Holding this unique key is what enables every hoe tool for the player.
    /// </summary>
    private const string Key = "arcanewaters_hoe";
    internal static Spring Selected;
    /// <summary>
    /// Ten tools. Each mode string becomes the prefab name piece_arcanewaters_&lt;mode&gt;, and Use
    /// later branches on that mode.
    /// </summary>
    internal static void Register() { Add("start", "River Start", "Choose the point on a selected river where the next trench starts. Use this to create a branch."); Add("trench", "River Trench", "Extend the selected river toward this point. Hold Alt and scroll to shrink or enlarge the trench reach (4-64 metres)."); Add("deepen", "Deepen River", "Deepen the selected riverbed by 0.4 metres without lowering its water. Maximum 8 metres."); Add("shallow", "Shallower River", "Reduce the selected river's excavation depth by 0.4 metres."); Add("smooth", "Smooth River Banks", "Soften the selected river bank in an 8 metre brush around the aimed point. Use at merges and along steep banks; water level stays unchanged."); Add("unsmooth", "Undo Bank Smoothing", "Undo the latest smoothing stroke in the selected river section."); Add("undo", "Undo River", "Remove the most recently added segment from the selected river."); Add("configure", "Configure River", "Aim at a river branch to configure its width, depth, sound and whitewater."); Add("end", "End River Branch", "Aim at a branch endpoint to stop expansion of that branch only."); Add("reopen", "Reopen River End", "Aim at a manually ended branch to allow expansion again. Natural-water outlets remain connected."); }
    /// <summary>
    /// Each clone is free, with no station and no resources. It is disabled after registration, and
    /// Modes maps its prefab name back to the mode for the placement, wheel and preview patches. A
    /// failed registration throws.
    /// </summary>
    private static void Add(string mode, string name, string description) { string prefab = "piece_arcanewaters_" + mode; GameObject clone = PrefabManager.Instance.CreateClonedPrefab(prefab, "mud_road"); Piece piece = clone.GetComponent<Piece>(); piece.m_craftingStation = null; piece.m_resources = Array.Empty<Piece.Requirement>(); piece.m_icon = HoeIcons.Create(mode, piece.m_icon); if (!PieceManager.Instance.AddPiece(new CustomPiece(clone, false, new PieceConfig { Enabled = true, Name = name, Description = description, PieceTable = "Hoe", Category = "Landscaping" }))) throw new InvalidOperationException("Hoe tool registration failed: " + name); piece.m_enabled = false; Modes[prefab] = mode; Pieces.Add(piece); }
    /// <summary>
    /// Only for the local player: grants the key, then enables and teaches each tool through the
    /// private AddKnownPiece before refreshing the available list.
    /// </summary>
    internal static void Unlock(Player player) { if (!player || player != Player.m_localPlayer) return; if (!player.HaveUniqueKey(Key)) player.AddUniqueKey(Key); foreach (Piece piece in Pieces) { piece.m_enabled = true; AccessTools.Method(typeof(Player), "AddKnownPiece").Invoke(player, new object[] { piece }); } AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(player, null); }
    /// <summary>
    /// Before each refresh of the local player's list, every tool is enabled exactly when the key
    /// is held.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateAvailablePiecesList")] static class Availability { static void Prefix(Player __instance) { if (__instance != Player.m_localPlayer) return; foreach (Piece piece in Pieces) piece.m_enabled = __instance.HaveUniqueKey(Key); } }
    /// <summary>
    /// The stroke start goes back to the route's editable tip, or -1 without a route. Tools unlock
    /// only when the spring can be edited.
    /// </summary>
    internal static void Select(Spring spring) { Selected = spring; start = spring.Route?.EditableTip ?? -1; if (spring.CanEdit()) Unlock(Player.m_localPlayer); }
    /// <summary>
    /// Checks run in order: a selected live spring with a route, no save pending, then edit
    /// permission. The first failure is shown.
    /// </summary>
    private static bool Ready() { if (!Selected || !Selected.Live || Selected.Route == null) { Say("Use E on a River Source and select it for hoe tools first."); return false; } if (Selected.Busy) { Say("Wait for the previous river change to save."); return false; } if (!Selected.CanEdit()) { Say("This river is too far away or crosses protected land."); return false; } return true; }
    private static void Say(string text) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }
    /// <summary>
    /// The aimed world point is turned into the spring's local frame, the frame its route nodes
    /// use.
    /// </summary>
    internal static bool Extend(Vector3 world) {
      if (!Ready()) return false; Vector3 point = world - Selected.transform.position;
      Route edited = Selected.Route.Copy();
      // A stored start that no longer indexes a point falls back to the last point.
      int start = RiverHoe.start >= 0 && RiverHoe.start < edited.Points.Count ? RiverHoe.start : edited.Points.Count - 1;
      Node raw = new(point.x, point.y, point.z, -1, false);
      float rawDistance = Node.Distance(edited.Points[start], raw);
      // A non-finite distance means the aim gave no usable point, so the stroke is refused.
      if (float.IsNaN(rawDistance) || float.IsInfinity(rawDistance)) { Say("Aim at valid terrain."); return false; }
      bool clipped = rawDistance > StrokeLength;
      // A long stroke is cut to StrokeLength along the line from the start. With reach 32 and an
      // aim 80 m away, t is 0.4, so the point lands 32 m out, and world is recomputed for
      // Continue.
      if (clipped) { raw = Node.Lerp(edited.Points[start], raw, StrokeLength / rawDistance); point = new Vector3(raw.X, raw.Y, raw.Z); world = Selected.transform.position + point; }
      // A start that is neither an outlet nor a closed end goes to a new section when it is an
      // inner point, or a tip that NeedsContinuation reports for this point. Otherwise the stroke
      // is appended here.
      if (!edited.IsOutlet(start) && !edited.ClosedEnds.Contains(start) && (!edited.IsTip(start) || edited.NeedsContinuation(raw, start))) return Continue(world, start);
      // AppendFrom extends from the start point using the spring's ground and sea samplers and its
      // Receiving data. Its error text is shown on refusal.
      if (!edited.AppendFrom(start, new Node(point.x, point.y, point.z, -1, false), Selected.Ground, Selected.Sea, out string error, Selected.Receiving)) { Say(error); return false; }
      if (!Selected.Save(edited)) { Say(Selected.Status); return false; }
      // The next stroke continues from the point just added.
      RiverHoe.start = edited.Points.Count - 1;
      Say(edited.Mouth ? "This branch connected to natural water. Other branches remain editable." : clipped ? "Trench advanced " + StrokeLength + " metres. Repeat to keep extending." : "Trench saved. Aim further along to continue."); return true;
    }
    // Starts a new spring section at the given tip and digs its first segment toward the aimed point.
    private static bool Continue(Vector3 world, int tip) {
      Spring source = Selected;
      Node tipNode = source.Route.Points[tip];
      // The new section's origin sits 0.35 m above the tip, and its first node sits at -0.35, so
      // the section starts exactly at the tip's height.
      Vector3 origin = source.transform.position + GardenBridge.V(tipNode) + Vector3.up * 0.35f;
      Vector3 offset = world - origin;
      Route next = new() { Width = source.Route.Width, Depth = source.Route.Depth };
      next.CopyAppearance(source.Route);
      next.Points.Add(new Node(0, -0.35f, 0, -1, false));
      // Every height in the new route is relative to origin, including the sea level and the
      // samplers below.
      float sea = OceanJoin.Sea - origin.y;
      // The ground sampler gives null where terrain cannot be sampled, and the pond sampler falls
      // back to sea level where no pond covers the point.
      if (!next.Append(new Node(offset.x, offset.y, offset.z, -1, false),
          (x, z) => RiverTerrain.SampleBase(origin + new Vector3(x, 0, z), out float y) ? y - origin.y : (float?)null, sea, out string error,
          (x, z) => { float level = Pools.RiverGardens.PondLevel(origin + new Vector3(x, 0, z)); return float.IsNegativeInfinity(level) ? sea : level - origin.y; })) { Say(error); return false; }
      // Each new segment is checked at five points, ends included, with radius half the width plus
      // the bank padding. One denied point refuses the whole section.
      for (int n = 1; n < next.Points.Count; n++) {
        Node from = next.Points[next.Parent(n)], to = next.Points[n];
        for (int s = 0; s <= 4; s++) if (!PrivateArea.CheckAccess(origin + GardenBridge.V(Node.Lerp(from, to, s / 4f)), next.Width * 0.5f + next.BankPadding, false, false)) { Say("The next section crosses protected land."); return false; }
      }
      GameObject prefab = PrefabManager.Instance.GetPrefab("piece_dradafen_spring");
      // Without the spring prefab the stroke fails without a message.
      if (!prefab) return false;
      GameObject created = UnityEngine.Object.Instantiate(prefab, origin, Quaternion.identity);
      Spring spring = created.GetComponent<Spring>();
      ZNetView view = created.GetComponent<ZNetView>();
      // A section with no valid network view is destroyed, so no half-built spring stays in the
      // world.
      if (!view || !view.IsValid()) { UnityEngine.Object.Destroy(created); Say("Could not create the next section."); return false; }
      // The continuation flag and the encoded route are stored on the ZDO. Selected then switches
      // to the new spring, so later strokes extend it.
      view.GetZDO().Set("aww_continuation", true);
      view.GetZDO().Set("aww_route_v1", next.Encode());
      spring.View = view;
      Selected = spring;
      start = next.Points.Count - 1;
      Say("River extended into its next section. Keep trenching; there is no total length cap.");
      return true;
    }
    /// <summary>
    /// Removes the last point in the list, together with any closed-end mark on it, and clears
    /// Mouth.
    /// </summary>
    internal static bool Undo() {
      if (!Ready()) return false;
      Route edited = Selected.Route.Copy();
      // Two points form the single segment a spring must keep, so undo stops there.
      if (edited.Points.Count <= 2) { Say("The spring needs at least one segment."); return false; }
      edited.ClosedEnds.Remove(edited.Points.Count - 1); edited.Points.RemoveAt(edited.Points.Count - 1); edited.Mouth = false;
      if (!Selected.Save(edited)) return false;
      start = edited.Points.Count - 1; return true;
    }

    // Bed depth moves in 0.4 m steps between 0.4 and eight metres.
    internal static void Resize(float wheel) { if (wheel == 0) return; StrokeLength = Mathf.Clamp(StrokeLength + (wheel > 0 ? 4 : -4), 4, 64); }
    /// <summary>
    /// Index of the route point the next trench stroke starts from. -1 means the editable tip.
    /// </summary>
    private static int start = -1;
    private static bool Use(string mode, Vector3 position) {
      // The selection modes first switch to the active spring whose route passes nearest the aim
      // sideways, within half its width plus 2 m. With none in range the stroke is refused.
      if (mode == "start" || mode == "configure" || mode == "end" || mode == "reopen") { Spring nearest = null; float best = float.PositiveInfinity; foreach (Spring source in Spring.Active) { if (!source || !source.Live || source.Route == null) continue; Vector3 local = position - source.transform.position; source.Route.Sample(local.x, local.z, out float lateral, out float _, out float _); if (lateral <= source.Route.Width * 0.5f + 2 && lateral < best) { best = lateral; nearest = source; } } if (nearest) Select(nearest); else { Say("Aim at a river branch."); return false; } }
      if (!Ready()) return false;
      if (mode == "configure") { RiverEditor.Show(Selected); return true; }
      if (mode == "trench") return Extend(position);
      if (mode == "undo") return Undo();
      Route edited = Selected.Route.Copy();
      if (mode == "start" || mode == "end" || mode == "reopen") {
        Vector3 local = position - Selected.transform.position;
        float distance = float.PositiveInfinity; int nearest = -1;
        // Finds the route point nearest the aim, compared against a node at height 0.
        for (int n = 0; n < edited.Points.Count; n++) { float d = Node.Distance(edited.Points[n], new Node(local.x, 0, local.z, -1, false)); if (d < distance) { distance = d; nearest = n; } }
        // An aim more than half the width plus 2 m from every point is refused, so a 4 m river
        // accepts up to 4 m.
        if (distance > edited.Width * 0.5f + 2) { Say("Aim at the selected river to choose a branch point."); return false; }
        start = nearest;
        if (mode != "start") {
          // SetEnd refuses points that are not branch endpoints, and the message reports those as
          // junctions.
          if (!edited.SetEnd(nearest, mode == "end")) { Say("Aim at the endpoint of a branch, not its junction."); return false; }
          if (!Selected.Save(edited)) return false; Say(mode == "end" ? "This branch is ended. Other branches remain editable." : edited.IsOutlet(nearest) ? "This branch connects to natural water. Select an upstream point to branch." : "This branch is open for expansion."); return true;
        }
        Say("Branch start selected. Use River Trench to dig away from this point."); return true;
      }
      if (mode == "smooth" || mode == "unsmooth") {
        Vector3 local = position - Selected.transform.position;
        // SmoothBank adds a stroke at the aim and returns false when it declines. The message
        // lists its limits.
        if (mode == "smooth" && !edited.SmoothBank(local.x, local.z)) { Say("Aim near this section's bank, move the brush at least 1 metre, or undo an older stroke (64 per section)."); return false; }
        // Removes the newest stroke straight from BankStrokes and calls Invalidate.
        if (mode == "unsmooth") { if (edited.BankStrokes.Count == 0) { Say("No bank smoothing to undo."); return false; } edited.BankStrokes.RemoveAt(edited.BankStrokes.Count - 1); edited.Invalidate(); }
        if (!Selected.Save(edited)) return false;
        Say(mode == "smooth" ? "Bank softened. Work along the join; select adjoining sections to soften both banks." : "Last bank smoothing stroke removed."); return true;
      }
      // What remains is deepen and shallow: 0.4 m steps within 0.4 to 8 m, so 7.8 deepened gives 8
      // and 0.6 made shallower gives 0.4.
      edited.Depth = Mathf.Clamp(edited.Depth + (mode == "deepen" ? 0.4f : -0.4f), 0.4f, 8f);
      if (!Selected.Save(edited)) return false;
      Say("Riverbed depth: " + edited.Depth.ToString("0.0") + " m. Water level unchanged."); return true;
    }
    /// <summary>
    /// Trench reach in metres, changed by Alt and the wheel through Resize.
    /// </summary>
    internal static float StrokeLength = 32;
    /// <summary>
    /// Frame of the last resize, so a wheel read several times in one frame resizes only once.
    /// </summary>
    private static int wheelFrame = -1;
    private static readonly Dictionary<string, string> Modes = new();
    private static readonly List<Piece> Pieces = new();
    // Claim only Alt+wheel while the local player is in River Trench mode; ordinary Alt+wheel elsewhere is untouched.
    private static readonly System.Reflection.MethodInfo TakeInput = AccessTools.Method(typeof(Player), "TakeInput");
    /// <summary>
    /// While sizing, the wheel result is zeroed so callers see no scroll. Only the first non-zero
    /// read in a frame changes the reach and reports it.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))] static class SizeWheel { static void Postfix(ref float __result) { if (!(UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt)) || !SizingActive()) return; float value = __result; __result = 0; if (value == 0 || wheelFrame == Time.frameCount) return; wheelFrame = Time.frameCount; Resize(value); Say("River trench reach: " + StrokeLength + " m"); } }
    /// <summary>
    /// Sizing needs the local player in place mode with input taken, no editor panel, no piece
    /// selection menu, and River Trench as the selected piece.
    /// </summary>
    private static bool SizingActive() { Player player = Player.m_localPlayer; if (!player || !player.InPlaceMode() || RiverEditor.Open || Hud.IsPieceSelectionVisible() || !(bool)TakeInput.Invoke(player, null)) return false; Piece piece = player.GetSelectedPiece(); return piece && Modes.TryGetValue(piece.gameObject.name, out string mode) && mode == "trench"; }
    // Show the trench reach around the point the next trench stroke starts from.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")] static class SizePreview { static void Postfix(Player __instance, GameObject ___m_placementGhost) { if (__instance != Player.m_localPlayer || !___m_placementGhost || !Selected || Selected.Route == null || !Modes.TryGetValue(___m_placementGhost.name, out string mode) || mode != "trench") return; int tip = start >= 0 && start < Selected.Route.Points.Count ? start : Selected.Route.EditableTip; if (tip < 0) return; RiverReachPreview preview = ___m_placementGhost.GetComponent<RiverReachPreview>(); if (!preview) preview = ___m_placementGhost.AddComponent<RiverReachPreview>(); preview.Show(Selected.transform.position + GardenBridge.V(Selected.Route.Points[tip]), StrokeLength); } }
    /// <summary>
    /// Placing any piece that carries a Spring unlocks the hoe tools for that player.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")] static class BuiltSpring { static void Postfix(Player __instance, Piece piece) { if (piece && piece.GetComponent<Spring>()) Unlock(__instance); } }
    /// <summary>
    /// Returning false skips the game's placement, so a tool never builds anything and __result
    /// stays false unless Use succeeds. The ghost is refreshed and must be active and Valid, and
    /// its position becomes the aimed point.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")] static class HoeStroke { static bool Prefix(Player __instance, Piece piece, ref bool __result) { if (!piece || !Modes.TryGetValue(piece.gameObject.name, out string mode)) return true; __result = false; if (__instance != Player.m_localPlayer || !__instance.HaveUniqueKey(Key)) return false; AccessTools.Method(typeof(Player), "UpdatePlacementGhost").Invoke(__instance, new object[] { true }); GameObject ghost = AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(__instance) as GameObject; Player.PlacementStatus status = (Player.PlacementStatus)AccessTools.Field(typeof(Player), "m_placementStatus").GetValue(__instance); if (!ghost || !ghost.activeInHierarchy || status != Player.PlacementStatus.Valid) { Say("Aim at valid, unprotected terrain within hoe reach."); return false; } __result = Use(mode, ghost.transform.position); return false; } }
  }

// Joins the routes of connected spring sections into one route whose shared knots are merged.
  internal static class RiverJoin {
    /// <summary>
    /// Uses the first section's depth and the widest section's width. Point 0 of each route is its
    /// start.
    /// </summary>
    internal static Route Combine(IReadOnlyList<(Route Route, Node Offset)> sections) {
      Route r = new() { Width = sections[0].Route.Width, Depth = sections[0].Route.Depth };
      foreach ((Route route, Node _) in sections) r.Width = System.Math.Max(r.Width, route.Width);
      // Two knots match when Node.Distance is under 0.02 and their heights differ by under 0.02.
      int Find(Node n) { for (int i = 0; i < r.Points.Count; i++) { Node q = r.Points[i]; if (Node.Distance(n, q) < 0.02f && System.Math.Abs(n.Y - q.Y) < 0.02f) return i; } return -1; }
      // Reversed, then walked from the end, so each pass tries sections in their given order. A
      // section whose start is not yet on the combined route waits for a later pass.
      var unclaimed = new List<(Route Route, Node Offset)>(sections); unclaimed.Reverse();
      bool merged = true;
      // Stops once a full pass merges nothing. Any section still unclaimed then makes Combine
      // return null.
      while (unclaimed.Count > 0 && merged) {
        merged = false;
        for (int u = unclaimed.Count - 1; u >= 0; u--) {
          (Route Route, Node Offset) section = unclaimed[u];
          Route route = section.Route; Node offset = section.Offset;
          Node World(Node n) => new(n.X + offset.X, n.Y + offset.Y, n.Z + offset.Z, -1, false);
          int root = Find(World(route.Points[0]));
          if (r.Points.Count > 0 && root < 0) continue; // Sections join only once their start lies on the combined route.
          // The first section to be merged seeds the combined route with its start.
          if (root < 0) { root = 0; r.Points.Add(World(route.Points[0])); }
          int[] id = new int[route.Points.Count]; id[0] = root;
          // Each point reuses a matching knot or is appended with its parent mapped through id.
          // This needs a point's parent to come before it in its route.
          for (int i = 1; i < route.Points.Count; i++) { Node n = World(route.Points[i]); int existing = Find(n); if (existing >= 0) { id[i] = existing; } else { id[i] = r.Points.Count; r.Points.Add(new Node(n.X, n.Y, n.Z, id[route.Parent(i)], route.IsOutlet(i))); } }
          unclaimed.RemoveAt(u); merged = true;
        }
      }
      return unclaimed.Count == 0 ? r : null;
    }
  }

// Groups springs whose rivers touch and gives each group one combined, bank-fitted route.
  internal static class RiverNetwork {
    /// <summary>
    /// Connected when one route starts on a knot of the other, or when sampled points pass close to
    /// the other route.
    /// </summary>
    private static bool Connected(Spring a, Spring b) {
      bool StartsOn(Spring start, Spring other) {
        Vector3 first = start.transform.position + GardenBridge.V(start.Route.Points[0]);
        // The start must lie within 0.02 m of a knot, in world space.
        foreach (Node n in other.Route.Points) if ((first - other.transform.position - GardenBridge.V(n)).sqrMagnitude < 0.02f * 0.02f) return true;
        return false;
      }
      bool Crosses(Spring source, Spring target) {
        Route r = source.Route;
        for (int i = 1; i < r.Points.Count; i++) {
          Node a = r.Points[r.Parent(i)], b = r.Points[i];
          // Samples each segment about once a metre: a 2.3 m segment gets 3 sections, so 4 points.
          int sections = Mathf.Max(1, Mathf.CeilToInt(Node.Distance(a, b)));
          for (int s = 0; s <= sections; s++) {
            Vector3 p = GardenBridge.V(Node.Lerp(a, b, s / (float)sections));
            Vector3 relative = source.transform.position + p - target.transform.position;
            target.Route.Surface(relative.x, relative.z, out float lateral, out float y, out float _);
            // Close means a sideways distance under both half widths plus 1.5 m, and a height
            // within 6 m of the other route's surface there.
            if (lateral < source.Route.Width * 0.5f + target.Route.Width * 0.5f + 1.5f &&
              Mathf.Abs(relative.y - y) < 6) return true;
          }
        }
        return false;
      }
      if (StartsOn(a, b) || StartsOn(b, a)) return true;
      // A cheap bounds test runs first, with one box grown 16 m vertically. Routes whose boxes
      // miss are never sampled.
      Bounds left = RiverTerrain.Bounds(a, a.Route); left.Expand(new Vector3(0, 16, 0));
      if (!left.Intersects(RiverTerrain.Bounds(b, b.Route))) return false;
      return Crosses(a, b) || Crosses(b, a);
    }

    /// <summary>
    /// Every live spring with a route gets fresh fitted banks and loses its joined data, so springs
    /// that are no longer connected fall back to their own route.
    /// </summary>
    internal static void Refresh() {
      List<Spring> all = Spring.Active.Where(s => s && s.Live && s.Route != null).ToList();
      foreach (Spring s in all) {
        s.BankRoute = s.Route.FitBanks(s.Ground, s.Sea);
        s.JoinedRoute = null; s.SurfaceMembers = null; s.SurfaceHeights = null; s.JoinedOrigin = s.transform.position;
      }
      HashSet<Spring> pending = new(all);
      // Each connected group is anchored at its highest source.
      while (pending.Count > 0) {
        List<Spring> connected = new() { pending.First() }; pending.Remove(connected[0]);
        // Grows the group breadth-first: each member checks every spring still pending, and a
        // spring joins only once.
        for (int n = 0; n < connected.Count; n++) foreach (Spring other in pending.ToArray()) if (Connected(connected[n], other)) { connected.Add(other); pending.Remove(other); }
        // A lone spring keeps its own BankRoute and a null JoinedRoute.
        if (connected.Count < 2) continue;
        // Highest start height first, with ties broken by x then z, so the same group always picks
        // the same origin spring.
        List<Spring> group = connected.OrderByDescending(s => s.transform.position.y + s.Route.Points[0].Y).ThenBy(s => s.transform.position.x).ThenBy(s => s.transform.position.z).ToList();
        Vector3 origin = group[0].transform.position;
        // Each route is offset by its spring's position relative to origin, so Combine works in
        // the origin spring's frame.
        Route combined = RiverJoin.Combine(group.Select(s => (s.Route, new Node(s.transform.position.x - origin.x, s.transform.position.y - origin.y, s.transform.position.z - origin.z, -1, false))).ToList());
        // When Combine fails, JoinedRoute stays null, but the members and shared table are still
        // assigned.
        if (combined != null) combined = combined.FitBanks(
            (x, z) => RiverTerrain.SampleBase(origin + new Vector3(x, 0, z), out float y) ? y - origin.y : (float?)null, OceanJoin.Sea - origin.y);
                // One table shared by every member of the group.
                Dictionary<(float, float), float> shared = new();
        foreach (Spring s in group) { s.JoinedRoute = combined; s.SurfaceMembers = group; s.SurfaceHeights = shared; s.JoinedOrigin = origin; }
      }
    }
  }
// Draws the trench reach as a ring on the terrain around the point the next trench starts from.
  internal sealed class RiverReachPreview : MonoBehaviour {
    /// <summary>
    /// A radius of -1 forces the first Show to draw. next is the time after which an unchanged ring
    /// is redrawn.
    /// </summary>
    private LineRenderer ring; private Material material; private Vector3 center; private float radius = -1, next;
    internal void Show(Vector3 origin, float reach) {
      if (!ring) {
        GameObject line = new("river_trench_reach"); line.transform.SetParent(transform, false);
        // The material is created here and destroyed in OnDestroy.
        ring = line.AddComponent<LineRenderer>(); material = new Material(Shader.Find("Sprites/Default"));
        ring.sharedMaterial = material; ring.useWorldSpace = true; ring.loop = true; ring.positionCount = 128;
        ring.startWidth = ring.endWidth = 0.07f; ring.startColor = ring.endColor = new Color(1, 0.8f, 0.25f, 0.75f);
        ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ring.receiveShadows = false;
      }
      // An unchanged ring is redrawn at most once a second, which resamples the terrain under it.
      if (center == origin && radius == reach && Time.time < next) return;
      center = origin; radius = reach; next = Time.time + 1;
      for (int i = 0; i < ring.positionCount; i++) {
        float angle = i * Mathf.PI * 2 / ring.positionCount;
        Vector3 point = origin + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * reach;
        // Points follow the current terrain height plus 0.08 m. Where sampling fails they keep the
        // origin's height, still raised 0.08 m.
        if (RiverTerrain.SampleCurrent(point, out float y)) point.y = y; point.y += 0.08f;
        ring.SetPosition(i, point);
      }
    }
    private void OnDestroy() { if (material) Destroy(material); }
  }
