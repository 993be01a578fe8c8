using System;
namespace DradaFen;
/// <summary>A route knot in the spring's local frame. Parent -1 means the previous knot.</summary>
internal readonly struct Node
{
    internal readonly float X, Y, Z;
    internal readonly int Parent;
    internal readonly bool Outlet;
    internal Node(float x, float y, float z, int parent, bool outlet) { X = x; Y = y; Z = z; Parent = parent; Outlet = outlet; }
    // Horizontal only: heights are compared separately where they matter.
    internal static float Distance(Node a, Node b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
    internal static Node Lerp(Node a, Node b, float t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, -1, false);
}
