// Stand-in for the game: characters and creatures, the spawn system, effect areas and wards.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    public static List<Character> GetAllCharacters() => new(FindObjectsOfType<Character>());
    public virtual bool IsPlayer() => false;
    public bool IsOwner() { ZNetView view = m_nview ? m_nview : GetComponent<ZNetView>(); return view && view.IsOwner(); }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { }
    public static SpawnSystem instance { get; private set; }
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        ZoneSystem zone = ZoneSystem.instance;
        if (!zone || !zone.GetGroundHeight(spawnPoint, out float ground) || ground <= zone.m_waterLevel) return false;
        spawnPoint.y = ground;
        return true;
    }

    public Character TrySpawn(Vector3 point) => IsSpawnPointGood(new SpawnData(), ref point) ? GameHost.SpawnCreature(point) : null;
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    static readonly List<EffectArea> s_all = new();
    public Type m_type;
    public bool m_playerOnly;

    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_all)
        {
            Collider c = a ? a.GetComponent<Collider>() : null;
            if (c && (a.m_type & type) != 0 && a.isActiveAndEnabled && c.enabled && c.Overlaps(p, radius)) return a;
        }
        return null;
    }
}

public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_all = new();
    public float m_radius = 10f;
    internal bool m_permitted;

    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);

    /// <summary>
    /// The flash and wardCheck arguments are ignored here, while the game's version can flash the
    /// ward that denies access.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea a in s_all)
        {
            if (!a || !a.isActiveAndEnabled || a.m_permitted) continue;
            Vector3 d = a.transform.position - point;
            if (new Vector2(d.x, d.z).magnitude <= a.m_radius + radius) return false;
        }
        return true;
    }
}
