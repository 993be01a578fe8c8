// Stand-in for the game: networked objects (ZNet day clock, ZNetScene prefabs, ZNetView and ZDO data).
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// This is an FNV-1a hash, and the game computes its stable hash differently, so values from
    /// this stub do not match the game's hashes.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        uint h = 2166136261;
        foreach (char c in str) h = (h ^ c) * 16777619;
        return (int)h;
    }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    internal static uint s_next;
    public ZDOID m_uid;
    long m_owner;
    readonly Dictionary<int, object> m_values = new();
    internal ZDO() { m_uid = new ZDOID { UserID = ZNet.s_uid, ID = ++s_next }; m_owner = ZNet.s_uid; }
    public bool IsOwner() => m_owner == ZNet.s_uid;
    public void SetOwner(long uid) => m_owner = uid;
    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
}

public class ZNet : MonoBehaviour
{
    internal const long s_uid = 1;
    const float DayLength = 1200f;
    public static ZNet instance { get; private set; }
    float m_offset;
    void Awake() { instance = this; SetTimeOfDay(.4f); }
    public void SetTimeOfDay(float fraction) => m_offset = Mathf.Repeat(fraction, 1f) * DayLength - Time.time;
    public float GetWrappedDayTimeSeconds() => Mathf.Repeat(m_offset + Time.time, DayLength);
    internal float DayFraction => GetWrappedDayTimeSeconds() / DayLength;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public Dictionary<string, GameObject> m_namedPrefabs = new();
    void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject go) && go ? go : null;
    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view) view.m_zdo = null;
        Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_distant;
    internal ZDO m_zdo;
    void Awake() { if (!m_forceDisableInit) m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.s_uid); }
}
