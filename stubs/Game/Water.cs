// Stand-in for the game: water volumes, liquid levels, floating objects and ships.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LiquidType { Water, Tar, All }

public interface IWaterInteractable
{
    Transform GetTransform();
    void SetLiquidLevel(float level, LiquidType type, Component liquidObj);
}

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new();
    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public bool m_useGlobalWind = true;
    public float m_surfaceOffset;
    List<IWaterInteractable> m_inWater = new();

    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);

    internal bool Holds(Vector3 p)
    {
        Collider c = GetComponent<Collider>();
        return isActiveAndEnabled && c && c.enabled && c.Overlaps(p, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        float t = Time.time, wave = .12f * Mathf.Sin(t * 1.3f + point.x * .21f) + .08f * Mathf.Sin(t * .9f + point.z * .17f + 1f);
        return transform.position.y + m_surfaceOffset + wave * waveFactor * (m_forceDepth >= 0f ? m_forceDepth : 1f);
    }

    void FixedUpdate()
    {
        var left = new List<IWaterInteractable>(m_inWater);
        m_inWater.Clear();
        foreach (Floating f in Floating.s_all) if (f && Holds(f.transform.position)) m_inWater.Add(f);
        foreach (IWaterInteractable w in left) if (!m_inWater.Contains(w)) w.SetLiquidLevel(-10000f, LiquidType.Water, this);
        UpdateFloaters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFloaters()
    {
        foreach (IWaterInteractable w in m_inWater) w.SetLiquidLevel(GetWaterSurface(w.GetTransform().position), LiquidType.Water, this);
    }
}

public class Floating : MonoBehaviour, IWaterInteractable
{
    internal static readonly List<Floating> s_all = new();
    public float m_waterLevel = -10000f;
    Component m_liquid;

    void OnEnable() => s_all.Add(this);
    void OnDisable() => s_all.Remove(this);
    public Transform GetTransform() => transform;

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Tar || level <= -10000f && liquidObj != m_liquid) return;
        m_waterLevel = level;
        m_liquid = liquidObj;
    }

    /// <summary>
    /// Moves the position straight toward the liquid level at 2 units per second, and only once
    /// that level is above the object's height minus 1; the game's floating objects are pushed by
    /// forces on their Rigidbody instead.
    /// </summary>
    void FixedUpdate()
    {
        Vector3 p = transform.position;
        if (m_waterLevel < p.y - 1f) return;
        p.y = Mathf.MoveTowards(p.y, m_waterLevel, 2f * Time.fixedDeltaTime);
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) body.position = p; else transform.position = p;
    }

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        float level = -10000f;
        if (type != LiquidType.Tar)
            foreach (WaterVolume v in WaterVolume.Instances) if (v && v.Holds(p)) level = Mathf.Max(level, v.GetWaterSurface(p, waveFactor));
        return level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (!previousAndOut || !previousAndOut.Holds(p))
        {
            previousAndOut = null;
            foreach (WaterVolume v in WaterVolume.Instances) if (v && v.Holds(p)) { previousAndOut = v; break; }
        }
        return previousAndOut ? previousAndOut.GetWaterSurface(p) : -10000f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsUnderWater(Vector3 p, ref WaterVolume previousAndOut) => GetWaterLevel(p, ref previousAndOut) > p.y;
}

public class Ship : MonoBehaviour
{
    WaterVolume m_previousCenter, m_previousLeft, m_previousRight, m_previousForward, m_previousBack;

    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        Vector3 p = transform.position, side = transform.right * 1.5f, ahead = transform.forward * 4f;
        float[] levels =
        {
            Floating.GetWaterLevel(p, ref m_previousCenter),
            Floating.GetWaterLevel(p - side, ref m_previousLeft),
            Floating.GetWaterLevel(p + side, ref m_previousRight),
            Floating.GetWaterLevel(p + ahead, ref m_previousForward),
            Floating.GetWaterLevel(p - ahead, ref m_previousBack),
        };
        float sum = 0f;
        int wet = 0;
        foreach (float level in levels) if (level > -10000f) { sum += level; wet++; }
        if (wet == 0) return;
        p.y = Mathf.Lerp(p.y, sum / wet, Mathf.Min(1f, 4f * fixedDeltaTime));
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) body.position = p; else transform.position = p;
    }
}
