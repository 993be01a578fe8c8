/*
 * The settings of a pool or River Ambience Stone, and the controller a pool piece may carry. The
 * ZDO form is a versioned, '|'-separated line; a line that is malformed or outside the editors'
 * ranges is refused as a whole.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace DradaFen.Pools;

public sealed class GardenSettings
{
    public float Width = 6f, Depth = 1.4f, Speed = 1f, Range = 20f, Volume = .5f, WaterfallVolume = 1f, WaterfallRange = 24f, FlowerScale = 1f;
    public int Track, Fireflies, GroupRevision;
    public bool NightOnly = true, FloatLanterns, FloatFountains, FloatStatues;

    public GardenSettings Copy() => (GardenSettings)MemberwiseClone();

    internal bool Valid => In(Width, 4, 24) && In(Depth, .8f, 3) && In(Speed, .5f, 1.5f) && In(Range, 5, 40) && In(Track, 0, 7)
        && In(Volume, 0, 1) && In(Fireflies, 0, 100) && In(WaterfallVolume, 0, 1) && In(WaterfallRange, 5, 100)
        && In(FlowerScale, .25f, 4) && GroupRevision >= 0;

    private static bool In(float n, float min, float max) => n >= min && n <= max;
    private static string F(float n) => n.ToString("R", CultureInfo.InvariantCulture);
    private static string B(bool b) => b ? "1" : "0";

    internal string Encode() => string.Join("|", "1", F(Width), F(Depth), F(Speed), F(Range), Track, F(Volume), Fireflies, B(NightOnly),
        F(WaterfallVolume), F(WaterfallRange), F(FlowerScale), B(FloatLanterns), B(FloatFountains), B(FloatStatues), GroupRevision);

    /// <summary>An empty line decodes to nothing: the piece keeps its defaults.</summary>
    internal static bool TryDecode(string raw, out GardenSettings s)
    {
        s = null;
        string[] p = raw?.Split('|');
        if (p == null || raw.Length > 256 || p.Length != 16 || p[0] != "1") return false;
        float F(int i) => float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : float.NaN;
        int I(int i) => int.TryParse(p[i], NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : -1;
        if (!Array.TrueForAll(new[] { p[8], p[12], p[13], p[14] }, b => b == "0" || b == "1")) return false;
        var d = new GardenSettings
        {
            Width = F(1), Depth = F(2), Speed = F(3), Range = F(4), Track = I(5), Volume = F(6), Fireflies = I(7), NightOnly = p[8] == "1",
            WaterfallVolume = F(9), WaterfallRange = F(10), FlowerScale = F(11), FloatLanterns = p[12] == "1", FloatFountains = p[13] == "1",
            FloatStatues = p[14] == "1", GroupRevision = I(15),
        };
        if (!d.Valid) return false;
        s = d;
        return true;
    }
}

/// <summary>The hot spring (or another pool kind) on a GardenPiece's object.</summary>
public interface IGardenController
{
    string PoolName { get; }
    void ConfigureDefaults(GardenSettings settings);
    bool OpenMenu();
    void BuildLiquid(Transform surface, MeshRenderer renderer);
}
