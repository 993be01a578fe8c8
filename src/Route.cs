/*
 * Models a river as a tree of nodes rooted at the origin. Each later node flows from a
 * lower-indexed parent, and each segment is identified by its downstream node. Trace and
 * AppendFrom grow the tree over a ground-height callback, and FitBanks returns a copy whose
 * heights are lowered under the banks and then smoothed. Encode and TryDecode convert a route to
 * and from pipe-separated text. Sample, Surface, Flow, FlowSegment and Bed all query a lazily
 * built 8-metre grid of segments, and Invalidate discards that grid. Bed turns the Surface level
 * into carved terrain height using a parabolic trench, levees, bank softness and outlet blending.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq;
namespace DradaFen;
internal sealed class Route
{
    /// <summary>
    /// Caps the summed length of all segments and the absolute X and Z of every node.
    /// </summary>
    internal const float MaxLength = 192f;
    internal const int MaxNodes = 128;
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
    /// <summary>
    /// Valid accepts Width 2 to 12, Depth 0.4 to 8, and Volume and Whitewater 0 to 1, so values
    /// outside these ranges cause Trace and TryDecode to reject the route.
    /// </summary>
    internal float Width = 4f, Depth = 0.8f, Volume = 0.5f, Whitewater = 1f;
    /// <summary>
    /// A value of -1 lets ResolvedSound choose from Width, while 0 to 2 pick a sound directly.
    /// </summary>
    internal int Sound = -1;
    internal bool Mud = true;
    internal bool Mouth;
    internal readonly List<Node> BankStrokes = new();
    /// <summary>
    /// Holds indices of tips marked as ended. AppendFrom refuses to grow from them, and Valid fails
    /// if any index is not a tip.
    /// </summary>
    internal readonly HashSet<int> ClosedEnds = new();
    /// <summary>
    /// For example, with Sound -1 a Width of 3 gives 0, a Width of 6 gives 1, and a Width of 8 or
    /// more gives 2.
    /// </summary>
    internal int ResolvedSound => Sound < 0 ? Width < 4f ? 0 : Width < 8f ? 1 : 2 : Sound;
    /// <summary>
    /// Index 0 is the source at the origin, and segment i runs from Parent(i) to i.
    /// </summary>
    internal readonly List<Node> Points = new();
    /// <summary>
    /// Only FitBanks fills these, on the route it returns: the pre-smoothing heights become a cap
    /// on Surface levels, and the per-node slopes become tangents for its cubic curve. Copy does
    /// not carry them over.
    /// </summary>
    private float[] profileCeiling, profileSlope;
    /// <summary>
    /// Maps each cell (floor(x/8), floor(z/8)) to the segments whose padded bounding box touches
    /// it. A null value forces a rebuild.
    /// </summary>
    private Dictionary<(int, int), List<int>> buckets;
    /// <summary>
    /// Index reuses the grid while count, width and padding still match these values. Moving nodes
    /// without changing the count is not detected, so such edits must call Invalidate.
    /// </summary>
    private int indexedCount;
    private float indexedWidth, indexedPadding;
    /// <summary>
    /// For each segment, holds its length and the path distance from the root to its upstream node.
    /// Slot 0 stays zero.
    /// </summary>
    private float[] lengths, starts;
    /// <summary>
    /// Adds two metres of bank reach once any stroke exists. This widens the grid scan and Bed's
    /// outlet pad, and changes the grid's cache key.
    /// </summary>
    internal float BankPadding => BankStrokes.Count == 0 ? 4f : 6f;
    /// <summary>
    /// Takes the strongest smoothstep of closeness to any stroke: 1 on a stroke and 0 at 8 m or
    /// more. For example, a point 4 m away gives d = 0.5 and softness 0.5.
    /// </summary>
    internal float BankSoftness(float x, float z) { float softness = 0f; foreach (Node p in BankStrokes) { float d = Math.Max(0f, 1f - Node.Distance(p, new Node(x, 0f, z, -1,false)) / 8f); softness = Math.Max(softness, d * d * (3f - 2f * d)); } return softness; }
    internal bool SmoothBank(float x, float z)
    {
        // Clamps the projection onto each segment to find the nearest one. With fewer than two
        // nodes the distance stays infinite, so no stroke is added.
        float nearest = float.PositiveInfinity;
        for (int i = 1; i < Points.Count; i++)
        {
            Node a = Points[Parent(i)], b = Points[i];
            float dx = b.X - a.X, dz = b.Z - a.Z, t = Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / (dx * dx + dz * dz)));
            nearest = Math.Min(nearest, Node.Distance(Node.Lerp(a, b, t), new Node(x, 0f, z, -1,false)));
        }
        // A stroke is accepted only within 6 m beyond the channel edge, while fewer than 64 exist,
        // and if no existing stroke lies within 1 m. Invalidate matters because the first stroke
        // raises BankPadding.
        if (nearest > Width * 0.5f + 6f || BankStrokes.Count >= 64 || BankStrokes.Any(p => Node.Distance(p, new Node(x, 0f, z, -1,false)) < 1f)) return false;
        BankStrokes.Add(new Node(x, 0f, z, -1,false)); Invalidate(); return true;
    }
    /// <summary>
    /// A tip is a node that no other node names as its parent. In a valid route, index 0 is a tip
    /// only while it is the sole node.
    /// </summary>
    internal bool IsTip(int index) => index >= 0 && index < Points.Count && !Enumerable.Range(1, Points.Count - 1).Any(i => Parent(i) == index);
    /// <summary>
    /// Scans downward from the highest index for a tip that is neither an outlet nor closed.
    /// FirstOrDefault returns 0 when none qualifies, and 0 is never itself a candidate.
    /// </summary>
    internal int EditableTip => Enumerable.Range(1, Math.Max(0, Points.Count - 1)).Reverse().FirstOrDefault(i => IsTip(i) && !IsOutlet(i) && !ClosedEnds.Contains(i));
    internal bool SetEnd(int index, bool closed)
    {
        // Only tips can be closed or reopened, and any other index returns false without changing
        // anything.
        if (!IsTip(index)) return false;
        if (closed) ClosedEnds.Add(index); else ClosedEnds.Remove(index);
        return true;
    }
    /// <summary>
    /// While Mouth is set, the last node counts as an outlet even if its stored flag is false.
    /// Encode writes this combined value.
    /// </summary>
    internal bool IsOutlet(int i) => Points[i].Outlet || (Mouth && i == Points.Count - 1);
    /// <summary>
    /// Returns a smoothstep of closeness to the nearest outlet, falling to 0 at 8 m. For example, a
    /// point 2 m away gives strength 0.75 and a result of 0.84375.
    /// </summary>
    internal float OutletBlend(float x, float z)
    {
        float strength = 0f;
        for (int i = 1; i < Points.Count; i++)
            if (IsOutlet(i)) { float d = Node.Distance(Points[i], new Node(x, 0f, z, -1, false)); strength = Math.Max(strength, Math.Max(0f, 1f - d / 8f)); }
        return strength * strength * (3f - 2f * strength);
    }
    /// <summary>
    /// A stored parent of -1 means the previous index, so a plain chain needs no explicit parents.
    /// An explicit parent starts a branch.
    /// </summary>
    internal int Parent(int i) => Points[i].Parent >= 0 ? Points[i].Parent : i - 1;
    /// <summary>
    /// Adds up every branch, so the whole tree shares MaxLength rather than just the longest path.
    /// </summary>
    internal float Length => Enumerable.Range(1, Math.Max(0, Points.Count - 1)).Sum(i => Node.Distance(Points[Parent(i)], Points[i]));
    private static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    /// <summary>
    /// Requires the root at the origin, parents before children, and every segment 0.05 to 8.01 m
    /// long, rising at most 0.005 downstream. The node-count test precedes any Points[0] access, so
    /// an empty route yields false rather than throwing.
    /// </summary>
    internal bool Valid => !ClosedEnds.Any(i => !IsTip(i)) && Finite(Volume) && Volume >= 0f && Volume <= 1f && Sound >= -1 && Sound <= 2 && Finite(Whitewater) && Whitewater >= 0f && Whitewater <= 1f && BankStrokes.Count <= 64
        && BankStrokes.All(p => Finite(p.X) && Finite(p.Z) && Math.Abs(p.X) <= 204f && Math.Abs(p.Z) <= 204f)
        && Finite(Width) && Finite(Depth) && Width >= 2f && Width <= 12f && Depth >= 0.4f && Depth <= 8f && Points.Count >= 2 && Points.Count <= MaxNodes
        && Math.Abs(Points[0].X) <= 0.01f && Math.Abs(Points[0].Z) <= 0.01f && Points[0].Y >= -0.5f && Points[0].Y <= 0.13f
        && Points.All(p => Finite(p.X) && Finite(p.Y) && Finite(p.Z) && Math.Abs(p.X) <= MaxLength && Math.Abs(p.Z) <= MaxLength && p.Y >= -256f && p.Y <= 1f)
        && Enumerable.Range(1, Points.Count-1).All(i=>Parent(i)>=0 && Parent(i)<i && Node.Distance(Points[Parent(i)],Points[i])>=0.05f && Node.Distance(Points[Parent(i)],Points[i])<=8.01f && Points[i].Y<=Points[Parent(i)].Y+0.005f)
        && Length <= MaxLength + 0.01f;
    /// <summary>
    /// Writes eleven fields in version 5. Nodes become x,y,z,parent,outlet and strokes become x,z.
    /// Closed ends are sorted so equal routes encode identically, and "R" with the invariant
    /// culture makes floats round-trip.
    /// </summary>
    internal string Encode() => "5|" + Width.ToString("R", Culture) + "|" + Depth.ToString("R", Culture) + "|" + (Mouth ? "1" : "0") + "|" +
        string.Join(";", Points.Select((p, i) => p.X.ToString("R", Culture) + "," + p.Y.ToString("R", Culture) + "," + p.Z.ToString("R", Culture) + "," + p.Parent.ToString(Culture) + "," + (IsOutlet(i) ? "1" : "0"))) +
        "|" + Volume.ToString("R", Culture) + "|" + Sound.ToString(Culture) + "|" + Whitewater.ToString("R", Culture) + "|" + (Mud ? "1" : "0") + "|" +
        string.Join(";", BankStrokes.Select(p => p.X.ToString("R", Culture) + "," + p.Z.ToString("R", Culture))) + "|" +
        string.Join(",", ClosedEnds.OrderBy(i => i));
    /// <summary>
    /// Returns false with route set to null on bad numbers, wrong field counts, or a decoded route
    /// that fails Valid.
    /// </summary>
    internal static bool TryDecode(string raw, out Route route)
    {
        route = null;
        if (string.IsNullOrEmpty(raw) || raw.Length > 16000) return false;
        try
        {
            // Versions 1 to 3 have 5 fields, version 4 has 10 (adding appearance and strokes), and
            // version 5 has 11 (adding closed ends).
            string[] parts = raw.Split('|'); if (parts.Length < 5 || ((parts[0] != "1" && parts[0] != "2" && parts[0] != "3" && parts[0] != "4" && parts[0] != "5") || parts.Length != (parts[0] == "5" ? 11 : parts[0] == "4" ? 10 : 5) || (parts[3] != "0" && parts[3] != "1"))) return false;
            Route r = new() {
                Width = float.Parse(parts[1], Culture), Depth = float.Parse(parts[2], Culture), Mouth = parts[3] == "1" };
            string[] knots = parts[4].Split(';'); if (knots.Length > MaxNodes) return false;
            foreach (string part in knots)
            {
                string[] p = part.Split(',');
                // Each node has three values in version 1, four in version 2 (adding the parent)
                // and five from version 3 on (adding the outlet flag).
                if (p.Length != (parts[0] == "1" ? 3 : parts[0] == "2" ? 4 : 5)) return false;
                if (p.Length == 5 && p[4] != "0" && p[4] != "1") return false;
                // Version 1 nodes get parent -1 and so form a simple chain.
                r.Points.Add(new Node(float.Parse(p[0], Culture), float.Parse(p[1], Culture), float.Parse(p[2], Culture), parts[0] == "1" ? -1 : int.Parse(p[3], Culture), p.Length == 5 && p[4] == "1"));
            }
            // Older versions keep the constructor defaults for volume, sound, whitewater and mud,
            // and have no strokes.
            if (parts[0] == "4" || parts[0] == "5")
            {
                r.Volume = float.Parse(parts[5], Culture); r.Sound = int.Parse(parts[6], Culture); r.Whitewater = float.Parse(parts[7], Culture);
                if (parts[8] != "0" && parts[8] != "1") return false;
                r.Mud = parts[8] == "1";

                // An empty field means no strokes; splitting it would give one empty entry that
                // fails the two-value check.
                if (parts[9] != "")
                {
                    string[] bank = parts[9].Split(';'); if (bank.Length > 64) return false;
                    foreach (string stroke in bank) { string[] p = stroke.Split(','); if (p.Length != 2) return false; r.BankStrokes.Add(new Node(float.Parse(p[0], Culture), 0f, float.Parse(p[1], Culture), -1, false)); }
                }
            }
            // Indices are taken as written, and Valid then rejects any that is not a tip.
            if (parts[0] == "5" && parts[10] != "") foreach (string i in parts[10].Split(',')) r.ClosedEnds.Add(int.Parse(i, Culture));
            if (!r.Valid) return false;
            route = r; return true;
        }
        catch (FormatException) { return false; } catch (OverflowException) { return false; }
    }
    /// <summary>
    /// Writes the Mouth-derived outlet into the last node's stored flag, so that node stays an
    /// outlet after further nodes follow it and Mouth is reassigned.
    /// </summary>
    private void PreserveOutlet() { if (Mouth && Points.Count > 1) { Node o = Points[^1]; Points[^1] = new Node(o.X, o.Y, o.Z, o.Parent, true); } }
    internal void CopyAppearance(Route from) { Volume=from.Volume; Sound=from.Sound; Whitewater=from.Whitewater; Mud=from.Mud; }
    /// <summary>
    /// The fitted profile and the grid are not copied, so the copy starts unfitted and rebuilds its
    /// index on the first query.
    /// </summary>
    internal Route Copy() { Route r = new() { Width = Width, Depth = Depth, Mouth = Mouth }; r.CopyAppearance(this); r.Points.AddRange(Points); r.BankStrokes.AddRange(BankStrokes); r.ClosedEnds.UnionWith(ClosedEnds); return r; }
    /// <summary>
    /// Returns a fitted copy and leaves this route untouched. It computes floors, caps heights by
    /// the bank ground, enforces downhill flow, relaxes the heights, and then derives slopes for
    /// Surface. Null ground samples are ignored.
    /// </summary>
    internal Route FitBanks(Func<float, float, float?> ground, float sea)
    {
        Route r = Copy(); float[] ceiling = Points.Select(p => p.Y).ToArray(); float[] floor = Points.Select(_ => sea).ToArray();
        // Walking from high to low index finishes every child before its parent. Outlets raise
        // their floor to their own height, and each parent's floor becomes at least its highest
        // child's, so an outlet at -0.2 keeps every upstream node at or above -0.2.
        for (int i = Points.Count - 1; i > 0; i--) { if (IsOutlet(i)) floor[i] = Math.Max(floor[i], Points[i].Y); floor[Parent(i)] = Math.Max(floor[Parent(i)], floor[i]); }
        // Check the ground on both sides of the trench, not just its centre line.
        float overlap = Width * 0.5f + 1.5f;
        for (int i = 1; i < Points.Count; i++)
        {
            // (dx, dz) is the unit perpendicular to the segment. Clearance starts at 0, so it can
            // only lower heights.
            int p = Parent(i); Node a = Points[p], b = Points[i]; float len = Node.Distance(a, b), dx = (b.Z - a.Z) / len, dz = -(b.X - a.X) / len, clearance = 0f;
            // Samples are at most 0.5 m apart and include both ends; for example, a 2 m segment
            // gives s = 4 and five samples per side.
            for (int s = Math.Max(1, (int)Math.Ceiling(len / 0.5f)), k = 0; k <= s; k++)
            {
                Node q = Node.Lerp(a, b, k / (float)s);
                foreach (int side in new[] { -1, 1 })
                {
                    float? g = ground(q.X + dx * overlap * side, q.Z + dz * overlap * side);
                    // Keeps the water 0.12 m under the lowest bank. For example, bank ground at
                    // -0.5 beside a centre at -0.3 gives a clearance of -0.32.
                    if (g.HasValue) clearance = Math.Min(clearance, g.Value - 0.12f - q.Y);
                }
            }
            // A node shared by several segments ends up with the deepest clearance among them.
            ceiling[p] = Math.Min(ceiling[p], a.Y + clearance);
            ceiling[i] = Math.Min(ceiling[i], b.Y + clearance);
        }
        for (int i = 0; i < Points.Count; i++)
        {
            Node old = Points[i];
            // Parents are updated first, so each node is capped by its parent's new height and its
            // ceiling, and held at or above its floor.
            float y = Math.Max(floor[i], Math.Min(ceiling[i], i == 0 ? old.Y : r.Points[Parent(i)].Y));
            r.Points[i] = new Node(old.X, y, old.Z, old.Parent, IsOutlet(i));
        }
        r.profileCeiling = r.Points.Select(p => p.Y).ToArray();
        // Runs up to 64 relaxation passes and stops once no node drops by 0.0001 or more.
        for (int pass = 0; pass < 64; pass++)
        {
            float correction = 0f;
            for (int i = r.Points.Count - 1; i > 0; i--)
            {
                // The root and outlet nodes are never moved.
                int p = r.Parent(i); if (p == 0 || r.IsOutlet(p)) continue;
                int g = r.Parent(p); Node A = r.Points[g], B = r.Points[p], C = r.Points[i];
                // ideal is the height on the straight line from A to C at B's position. For
                // example, A at 0 and C at -1 with equal spacing give -0.5. B can only drop toward
                // ideal, never below its floor, and a node with several children may drop once per
                // child.
                float left = Node.Distance(A, B), right = Node.Distance(B, C), ideal = (A.Y * right + C.Y * left) / (left + right), y = Math.Max(floor[p], Math.Min(B.Y, ideal));
                correction = Math.Max(correction, B.Y - y); r.Points[p] = new Node(B.X, y, B.Z, B.Parent, B.Outlet);
            }
            // Restores the rule that no node is higher than its parent after the lowering sweep.
            for (int i = 1; i < r.Points.Count; i++) { Node p = r.Points[i]; float y = Math.Max(floor[i], Math.Min(p.Y, r.Points[r.Parent(i)].Y)); r.Points[i] = new Node(p.X, y, p.Z, p.Parent, p.Outlet); }
            if (correction < 0.0001f) break;
        }
        r.profileSlope = new float[Points.Count]; int[] degree = new int[Points.Count]; float[] sum = new float[Points.Count], slope = new float[Points.Count];
        for (int i = 1; i < Points.Count; i++)
        {
            int p = r.Parent(i); float value = (r.Points[i].Y - r.Points[p].Y) / Node.Distance(r.Points[i], r.Points[p]);
            slope[i] = value; sum[p] += value; degree[p]++;
        }
        r.profileSlope[0] = degree[0] > 0 ? sum[0] / degree[0] : 0f;
        for (int i = 1; i < Points.Count; i++)
        {
            float local = slope[i];
            if (degree[i] == 0) { r.profileSlope[i] = local; continue; }
            // Uses the harmonic mean of the incoming slope and the average outgoing slope when
            // they share a sign, otherwise 0. For example, -0.1 and -0.3 give -0.15.
            float continuous = sum[i] / degree[i]; r.profileSlope[i] = local * continuous > 0f ? 2f * local * continuous / (local + continuous) : 0f;
        }
        r.Invalidate(); return r;
    }
    internal void Invalidate() => buckets = null;
    private void Index()
    {
        if (buckets != null && indexedCount == Points.Count && indexedWidth == Width && indexedPadding == BankPadding) return;
        indexedCount = Points.Count; indexedWidth = Width; indexedPadding = BankPadding; buckets = new Dictionary<(int, int), List<int>>();
        lengths = new float[Points.Count]; starts = new float[Points.Count];
        // Registers each segment out to half the width plus padding, so a query only needs to read
        // its own cell.
        float scan = Width * 0.5f + BankPadding;
        for (int i = 1; i < Points.Count; i++)
        {
            // Parents precede children, so starts[p] is already set, and starts[p] plus lengths[p]
            // is the path distance to node p.
            int p = Parent(i); Node a = Points[p], b = Points[i]; lengths[i] = Node.Distance(a,b); starts[i] = p == 0 ? 0 : starts[p] + lengths[p];
            // For example, a segment spanning x from 0 to 2 with a scan of 6 covers cells -1 to 1.
            for (int cellZ = (int)Math.Floor((Math.Min(a.Z, b.Z) - scan) / 8f); cellZ <= (int)Math.Floor((Math.Max(a.Z, b.Z) + scan) / 8f); cellZ++)
                for (int cellX = (int)Math.Floor((Math.Min(a.X, b.X) - scan) / 8f); cellX <= (int)Math.Floor((Math.Max(a.X, b.X) + scan) / 8f); cellX++)
                { if (!buckets.TryGetValue((cellX, cellZ), out List<int> list)) buckets[(cellX, cellZ)] = list = new List<int>(); list.Add(i); }
        }
    }
    /// <summary>
    /// Counts the segments Sample examined on its last call, or 0 if the cell was empty.
    /// </summary>
    internal int LastSampleCandidates { get; private set; }
    /// <summary>
    /// Returns the nearest segment among those listed in the query's cell, or -1 if the cell has
    /// none.
    /// </summary>
    internal int FlowSegment(float x, float z)
    {
        Index(); int index = -1; float best = float.PositiveInfinity;
        if (!buckets.TryGetValue(((int)Math.Floor(x / 8f), (int)Math.Floor(z / 8f)), out List<int> segments)) return index;
        foreach (int i in segments) {
            Node a = Points[Parent(i)], b = Points[i];
            float dx = b.X - a.X, dz = b.Z - a.Z, length = lengths[i],
             t = Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / (length * length))),
             cx = x - a.X - dx * t,
             cz = z - a.Z - dz * t,
             d = cx * cx + cz * cz;
            if (d < best) { best = d; index = i; }
        } return index;
    }
    /// <summary>
    /// Averages the segment directions within half the width plus 2 m, weighted by (1 - r/wake)^4
    /// and scaled by steepness. The result stays zero outside every wake.
    /// </summary>
    internal void Flow(float x, float z, out float vx, out float vz)
    {
        Index(); vx = vz = 0; float supported = 0f;
        if (!buckets.TryGetValue(((int)Math.Floor(x / 8f), (int)Math.Floor(z / 8f)), out List<int> segments)) return;
        float wake = Width * 0.5f + 2f;
        // Smoothly hand off around confluences, preventing discrete flow direction changes.
        foreach (int i in segments) { Node a = Points[Parent(i)], b = Points[i]; float length = lengths[i], dx = b.X - a.X, dz = b.Z - a.Z;
            float t = Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / (length * length))), cx = x - a.X - dx * t, cz = z - a.Z - dz * t, radial = (float)Math.Sqrt(cx * cx + cz * cz), target = Math.Max(0f, 1f - radial / wake);
            // For example, a drop of 0.5 over 2 m gives a strength of 0.45 + 0.4 = 0.85.
            target *= target; target *= target; if (target <= 0) continue; float strength = 0.45f + Math.Min(1.1f, Math.Max(0f, a.Y - b.Y) / length * 1.6f);
            vx += dx / length * strength * target; vz += dz / length * strength * target; supported += target; }
        // Dividing by the total weight blends overlapping segments at confluences instead of
        // adding them.
        if (supported > 0) { vx /= supported; vz /= supported; }
    }
    /// <summary>
    /// across is the signed perpendicular offset from the segment. downstream is the root path
    /// distance plus the unclamped projection, so it can run past either end.
    /// </summary>
    internal void FlowCoordinates(int segment, float x, float z, out float across, out float downstream)
    {
        Index(); across = downstream = 0; if (segment < 1 || segment >= Points.Count) return;
        Node a = Points[Parent(segment)], b = Points[segment]; float ux = (b.X - a.X) / lengths[segment], uz = (b.Z - a.Z) / lengths[segment];
        across = (x - a.X) * uz - (z - a.Z) * ux; downstream = starts[segment] + (x - a.X) * ux + (z - a.Z) * uz;
    }
    /// <summary>
    /// Finds the nearest point on any candidate segment and reports its interpolated height and
    /// path distance. Returns true only within half the width, and distance stays infinite when the
    /// cell is empty.
    /// </summary>
    internal bool Sample(float x, float z, out float distance, out float level, out float progress)
    {
        Index(); distance = float.PositiveInfinity; level = progress = 0; LastSampleCandidates = 0;
        if (!buckets.TryGetValue(((int)Math.Floor(x / 8f), (int)Math.Floor(z / 8f)), out List<int> segments)) return false;
        float best = float.PositiveInfinity;
        foreach (int i in segments) {
            LastSampleCandidates++;
            Node a = Points[Parent(i)];
            Node c = Points[i];
            float bx = c.X - a.X, bz = c.Z - a.Z, length = lengths[i];
            float t = Math.Max(0f, Math.Min(1f, ((x - a.X) * bx + (z - a.Z) * bz) / (length * length)));
            Node p = Node.Lerp(a, c, t);
            float d = (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z);
            if (d < best) { best = d; level = p.Y; progress = starts[i] + lengths[i] * t; }
        }
        distance = (float)Math.Sqrt(best);
        return distance <= Width * 0.5f;
    }
    internal bool Surface(float x, float z, out float distance, out float level, out float progress)
    {
        // Averages the heights of segments lying within 1 m of the nearest one, weighting each by
        // (1 - excess)^2 so that junctions blend.
        bool wet = Sample(x, z, out distance, out level, out progress); if (float.IsInfinity(distance)) return false; float total=0,weighted=0;
        if (!buckets.TryGetValue(((int)Math.Floor(x / 8f), (int)Math.Floor(z / 8f)), out List<int> segments)) return wet;
        foreach (int i in segments) {
            Node a = Points[Parent(i)], c = Points[i]; float length = lengths[i], dx = c.X - a.X, dz = c.Z - a.Z, projection = ((x-a.X)*dx+(z-a.Z)*dz)/(length*length), t=Math.Max(0f,Math.Min(1f,projection));
            float cx = x - a.X - dx * t, cz = z - a.Z - dz * t, d = (float)Math.Sqrt(cx * cx + cz * cz); float weight = Math.Max(0f, 1f - (d - distance)); weight *= weight;
            // Non-outlet segments extrapolate up to half a width past either end, while outlet
            // segments stay clamped to their span.
            if (weight == 0) continue; float u = IsOutlet(i) ? t : Math.Max(-Width * 0.5f / length, Math.Min(1f+Width * 0.5f / length, projection));
            float cross=a.Y + (c.Y-a.Y)*u;
            // Applies only on a fitted route and inside the segment. The cubic Hermite tangents
            // are kept between 0 and three times the chord slope, which keeps the curve monotone,
            // and the result is then clamped to the end heights.
            if (profileSlope != null && projection>=0 && projection<=1)
            { float m=(c.Y-a.Y)/length, t2=t*t, t3=t2*t, m0=Math.Max(3*m,Math.Min(0,profileSlope[Parent(i)])), m1=Math.Max(3*m,Math.Min(0,profileSlope[i]));
                cross=(2*t3-3*t2+1)*a.Y+(t3-2*t2+t)*length*m0+(-2*t3+3*t2)*c.Y+(t3-t2)*length*m1; cross=Math.Max(c.Y,Math.Min(a.Y,cross)); }
            if (profileCeiling != null) cross=Math.Min(cross,profileCeiling[Parent(i)]+(profileCeiling[i]-profileCeiling[Parent(i)])*u);
            weighted+=cross*weight; total+=weight;
        }
        // The level never rises above the source node.
        if (total > 0) level=Math.Min(Points[0].Y, weighted / total);
        return wet;
    }
    /// <summary>
    /// The bed never rises more than 0.35 above the original ground. Where the original ground is
    /// not above an outlet's level plus 0.1, Bed walks upstream from that outlet along segments
    /// within 0.1 of its level and pulls the bed to at least 0.3 below it.
    /// </summary>
    internal float Bed(float x, float z, float original, float? surfaceLevel = null)
    {
        float bed = Math.Min(original + 0.35f, UnboundedBed(x, z, original, surfaceLevel));
        float pad = Width * 0.5f + BankPadding;
        for (int i = 1; i < Points.Count; i++) {
            if (!IsOutlet(i)) continue;
            float level = Points[i].Y;
            if (original > level + 0.1f) continue;
            // A segment whose upstream end is too high collapses to its downstream point, and the
            // walk stops after it.
            for (int seg = i; seg > 0; seg = Parent(seg)) {
                Node a = Points[seg];
                Node b = Points[Parent(seg)];
                if (a.Y > level + 0.1f) break;
                if (b.Y > level + 0.1f) b = a;
                float dx = a.X - b.X, dz = a.Z - b.Z, l2 = dx * dx + dz * dz;
                float t = l2 > 0 ? Math.Max(0f, Math.Min(1f, ((x - b.X) * dx + (z - b.Z) * dz) / l2)) : 0f;
                float d = Node.Distance(new Node(x, 0f, z, -1,false), new Node(b.X + dx * t, 0f, b.Z + dz * t, -1,false));
                // The pull reaches full strength 1.5 m inside the pad. For example, pad 6 and d 5
                // give s = 0.667, which smooths to 0.741.
                float s = Math.Max(0f, Math.Min(1f, (pad - d) / 1.5f));
                s = s * s * (3f - 2f * s); float target = Math.Min(bed, Math.Min(original, level - 0.3f)); bed += (target - bed) * s;
                if (Points[Parent(seg)].Y > level + 0.1f) break;
            }
        }
        return bed;
    }
    private float UnboundedBed(float x, float z, float original, float? surfaceLevel)
    {
        Surface(x, z, out float d, out float level, out _); if (surfaceLevel.HasValue) level=surfaceLevel.Value;
        float soft = BankSoftness(x, z), width = Width * 0.5f, corridor = 4f + 2f * soft;
        // Terrain beyond the corridor is untouched, and full bank softness widens the corridor
        // from 4 to 6 m.
        if (d >= width + corridor) return original;
        // The centre sits Depth below the level and the edge 0.18 above it. For example, Width 4,
        // Depth 0.8, level 0 and d 1 give cross 0.5 and a bed of -0.555.
        float cross = Math.Min(1f, d / width); float waterBed = level - Depth * (1f - cross * cross) + 0.18f * cross * cross;
        // Near an outlet where the ground is already underwater, carving happens only inside the
        // channel.
        if (OutletBlend(x, z) > 0 && original < level - 0.1f)
        {
            return d <= width ? Math.Min(original, waterBed) : original;
        }
        // Over the outer 35% of the half width the trench rises to a levee at level + 0.18,
        // lowered by up to 0.14 with softness. Closeness to an outlet blends this back to the
        // plain trench.
        if (d <= width) { float edge = Math.Max(0f, (cross - 0.65f) / 0.35f); edge*=edge; float trench = Math.Min(original, waterBed), levee = level + 0.18f - 0.14f * soft, levelled = trench + (levee - trench) * edge; return levelled + (Math.Min(original, waterBed) - levelled) * OutletBlend(x, z); }
        cross = (d - width) / corridor; cross = cross * cross * (3f - 2f * cross);
        float corridorBed = level + 0.24f, blended = corridorBed + (original - corridorBed) * cross;
        // Within 2.5 m of the edge the bed is raised to at least level + 0.24, and this fades out
        // by 4 m.
        float above=Math.Max(0f,Math.Min(1f,(4f-(d-width))/1.5f)); above*=above*(3f-2f*above);
        blended=Math.Max(blended,original+(level+0.24f-original)*above);
        return blended + (Math.Min(original, blended) - blended) * OutletBlend(x, z);
    }
    /// <summary>
    /// Walks greedily in 2 m steps from a source at -0.35 for at most min(90, length/2) steps.
    /// Returns null if the result fails Valid, and status says why the walk ended.
    /// </summary>
    internal static Route Trace(Func<float, float, float?> ground, float sea, float heading, float length, float width, float depth, out string status, Func<float, float, float?> water = null)
    {
        Route r = new() { Width = width, Depth = depth }; r.Points.Add(new Node(0f, -0.35f, 0f, -1, false)); status = "Reached the requested length.";
        for (int step = 0; step < Math.Min(90, (int)(length / 2f)); step++)
        {
            Node c = r.Points[^1], best = default; float bestScore = float.PositiveInfinity, bestHeading = heading; bool found = false;
            for (int o = -3; o <= 3; o++)
            {
                // Tries seven headings 0.22 rad apart, reaching up to 0.66 rad either side of the
                // current heading.
                float h = heading + o * 0.22f, x = c.X + (float)Math.Sin(h) * 2f, z = c.Z + (float)Math.Cos(h) * 2f;
                float? g = ground(x, z);
                // Skips missing terrain, ground more than 0.85 above the current height, and
                // points within 1.5 m of any node except the last three.
                if (g == null || g.Value > c.Y + 0.85f || r.Points.Take(Math.Max(0, r.Points.Count - 3)).Any(p => Node.Distance(p, new Node(x, 0f, z, -1, false)) < 1.5f)) continue;
                // Low ground wins, and each 0.22 rad of turning adds 0.12 to the score.
                float score = g.Value + Math.Abs(o) * 0.12f, w = water?.Invoke(x, z) ?? sea;
                // The new height is 0.35 under the ground, but not below the water and never above
                // the current height.
                if (score < bestScore && w <= c.Y + 0.05f) { bestScore = score; bestHeading = h; best = new Node(x, Math.Min(c.Y, Math.Max(w, g.Value - 0.35f)), z, -1, false); found = true; }
            }
            if (!found) { status = "Stopped at a rise or unloaded terrain. Guide the route to continue."; break; } r.Points.Add(best); heading = bestHeading;
            float? beyond = ground(best.X, best.Z), waterLevel = water?.Invoke(best.X, best.Z) ?? sea;
            // A mouth is found when the height is at the water and the ground lies more than 0.15
            // below it.
            if (best.Y <= waterLevel + 0.03f && beyond.HasValue && beyond.Value < waterLevel - 0.15f) {
                r.Mouth = true;
                r.ExtendOutlet(ground, sea, water);
                status = "Connected to receiving water with a submerged outlet.";
                break;
            }
        }
        // If the very first step failed, a 1.5 m node along the heading still gives two nodes,
        // provided terrain exists there.
        if (r.Points.Count == 1) { float x = (float)Math.Sin(heading) * 1.5f, z = (float)Math.Cos(heading) * 1.5f; if (ground(x, z) == null) return null; r.Points.Add(new Node(x, -0.35f, z, -1, false)); }
        return r.Valid ? r : null;
    }
    /// <summary>
    /// Continues straight along the last segment for up to four more 2 m nodes at the same height,
    /// while the ground stays 0.15 under it and the water matches within 0.05. Only the final node
    /// keeps the outlet flag.
    /// </summary>
    private void ExtendOutlet(Func<float, float, float?> ground, float sea, Func<float, float, float?> water)
    {
        if (Points.Count < 2) return;
        int last = Points.Count - 1;
        Node previous = Points[last], p = Points[Parent(last)];
        float length = Node.Distance(p, previous), dx = (previous.X - p.X) / length, dz = (previous.Z - p.Z) / length;
        Points[last] = new Node(previous.X, previous.Y, previous.Z, previous.Parent, false);
        for (int i = 1; i <= 4 && Points.Count < MaxNodes && Length + 2f <= MaxLength; i++)
        {
            float x = previous.X + dx * i * 2f, z = previous.Z + dz * i * 2f;
            float? g = ground(x, z); float w = water?.Invoke(x, z) ?? sea;
            if (!g.HasValue || g.Value >= previous.Y - 0.15f || Math.Abs(w - previous.Y) > 0.05f) break;
            Points.Add(new Node(x, previous.Y, z, -1, false));
        }
        Node tip = Points[^1]; Points[^1] = new Node(tip.X, tip.Y, tip.Z, tip.Parent, true);
    }
    internal bool Append(Node target, Func<float, float, float?> ground, float sea, out string error, Func<float, float, float?> water = null) => AppendFrom(Points.Count - 1, target, ground, sea, out error, water);
    internal bool NeedsContinuation(Node target, int start)
    {
        float move = Node.Distance(Points[start], target);
        // For example, a length of 90 with a 10 m move returns true because 100 exceeds 96.
        return Length + move > 96f || Points.Count + (int)Math.Ceiling(move / 2f) > MaxNodes;
    }
    /// <summary>
    /// Steps toward target with each height capped by the previous step, then commits only if the
    /// result is valid; on any failure error is set and the route is unchanged.
    /// </summary>
    internal bool AppendFrom(int start, Node target, Func<float, float, float?> ground, float sea, out string error, Func<float, float, float?> water = null)
    {
        error = ""; if (start < 0 || start >= Points.Count) { error = "Select a river point first."; return false; }
        if (ClosedEnds.Contains(start)) { error = "This branch is ended. Use Reopen River End here, or select another branch with River Start."; return false; }
        if (IsOutlet(start)) { error = "This branch ends at natural water. Select another branch or an upstream junction with River Start."; return false; }
        Node last = Points[start]; float move = Node.Distance(last, target);
        if (!Finite(move) || move < 1f || move > 64.001f) { error = "Aim at least 1 metre beyond the selected river point; each trench step advances up to 64 metres."; return false; }
        if (Length + move > MaxLength) { error = "This section is full. Continue from its endpoint into a new section."; return false; }
        // For example, a 5 m move gives 3 steps of about 1.67 m.
        int steps = (int)Math.Ceiling(move / 2f);
        if (Points.Count + steps > MaxNodes) { error = "Route point limit reached."; return false; }
        // First build and validate a contiguous section so placement never leaves a partially extended river.
        List<Node> extension = new List<Node>();
        float elevation = last.Y;
        bool mouth = false;
        for (int i = 1; i <= steps; i++)
        {
            Node t = Node.Lerp(last, target, i / (float)steps);
            float? g = ground(t.X, t.Z);
            if (!g.HasValue || g.Value > elevation + 8f) { error = "The route meets rising or unloaded terrain. Choose a point within eight metres of the water level."; return false; }
            float w = water?.Invoke(t.X, t.Z) ?? sea;
            if (w > elevation + 0.05f) { error = "The receiving water is higher than this river. Start upstream at its level."; return false; }
            float nextElevation = Math.Min(elevation, Math.Max(w, g.Value - 0.35f));
            // Marks an outlet where the height is at the water and the ground is more than 0.15
            // below it, and ends the extension there.
            bool outlet = nextElevation <= w + 0.03f && g.Value < w - 0.15f;
            // The first node points at start, which branches when start is not the last node;
            // later nodes use -1.
            extension.Add(new Node(t.X, nextElevation, t.Z, i == 1 ? start : -1, outlet));
            elevation = nextElevation;
            if (outlet) { mouth = true; break; }
        }
        Route candidate = Copy();
        // This must run before Mouth is reassigned, or an earlier mouth tip would lose its outlet
        // status.
        candidate.PreserveOutlet();
        candidate.Points.AddRange(extension);
        candidate.Mouth = mouth;
        if (mouth) candidate.ExtendOutlet(ground, sea, water);
        if (!candidate.Valid) { error = "That route exceeds the supported bounds."; return false; }
        Points.Clear(); Points.AddRange(candidate.Points); Mouth = candidate.Mouth; Invalidate();
        return true;
    }
}
