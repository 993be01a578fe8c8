// Stand-in for the Unity engine: objects, components, transforms, the frame loop, time and logging.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

public class Object
{
    static int ids;
    readonly int id = ++ids;
    internal bool dead;
    string nm = "";
    public virtual string name { get => nm; set => nm = value; }
    static bool Alive(Object o) => o is not null && !o.dead;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object b ? this == b : o is null && !Alive(this);
    public override int GetHashCode() => id;
    public override string ToString() => name + " (" + GetType().FullName + ")";

    public static void Destroy(Object o) { if (Alive(o) && !Loop.doomed.Contains(o)) Loop.doomed.Add(o); }
    public static void DestroyImmediate(Object o) => Loop.Kill(o);
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        var r = new List<T>();
        foreach (var g in Loop.all)
            if (!g.dead && g.activeInHierarchy) { if (g is T t) r.Add(t); else foreach (var c in g.comps) if (!c.dead && c is T x) r.Add(x); }
        return r.ToArray();
    }
    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null, null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);

    static Object Clone(Object o, Transform parent, bool stays, Vector3? pos, Quaternion? rot)
    {
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        GameObject src = o as GameObject ?? (o as Component)?.gameObject, g = src is null ? null : Shell(src, map);
        if (g is null) map[o] = o.GetType().GetConstructor(new[] { o.GetType() })?.Invoke(new object[] { o }) ?? New(o.GetType());
        foreach (var (a, b) in map.ToArray()) if (a is not GameObject) { Copy.Fields(a, b, map); if (a is Behaviour h) ((Behaviour)b).en = h.en; }
        var r = (Object)map[o]; r.name = o.name + "(Clone)";
        if (g is null) return r;
        Transform t = g.transform;
        if (parent) { t.p = parent; parent.kids.Add(t); }
        if (pos.HasValue || stays || !parent) { t.position = pos ?? src.transform.position; t.rotation = rot ?? src.transform.rotation; }
        Loop.Sync(g);
        return r;
    }

    static GameObject Shell(GameObject s, Dictionary<object, object> map)
    {
        var g = new GameObject(s.name, s.transform is RectTransform) { layer = s.layer };
        g.self = s.self; map[s] = g;
        Transform st = s.transform, t = g.transform;
        t.lp = st.lp; t.lr = st.lr; t.ls = st.ls; map[st] = t;
        foreach (var c in s.comps.Skip(1)) if (!c.dead) map[c] = g.Attach((Component)New(c.GetType()));
        foreach (var k in st.kids) { var ct = Shell(k.gameObject, map).transform; ct.p = t; t.kids.Add(ct); }
        return g;
    }

    internal static object New(Type t) => t.GetConstructor(Copy.Any, Type.EmptyTypes) != null
        ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
}

static class Copy
{
    internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Dictionary<Type, bool> plain = new();
    static bool Engine(Type t) => t.Assembly == typeof(Object).Assembly && (t.Namespace ?? "").StartsWith("UnityEngine") | (t.Namespace ?? "").StartsWith("TMPro");

    static bool Plain(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
        if (!t.IsValueType) return false;
        if (!plain.TryGetValue(t, out bool p))
            plain[t] = p = t.GetFields(Any).All(f => Plain(f.FieldType));
        return p;
    }

    static bool Serializable(Type t)
    {
        if (Plain(t) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
        if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsGenericType) return false;
        return Engine(t) || t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
    }

    internal static void Fields(object src, object dst, Dictionary<object, object> map)
    {
        for (Type t = src.GetType(); t != null; t = t.BaseType)
        {
            bool all = Engine(t) && !typeof(Object).IsAssignableFrom(t);
            foreach (var f in t.GetFields(Any))
                if (all || (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && Serializable(f.FieldType))
                    f.SetValue(dst, Value(f.GetValue(src), map));
        }
    }

    static object Value(object v, Dictionary<object, object> map)
    {
        if (v is null || v is string || Plain(v.GetType())) return v;
        if (map.TryGetValue(v, out var m)) return m;
        if (v is Object) return v;
        Type t = v.GetType();
        if (v is Array a)
        {
            var r = (Array)a.Clone();
            if (!Plain(t.GetElementType())) for (int i = 0; i < r.Length; i++) r.SetValue(Value(a.GetValue(i), map), i);
            return r;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var l = (IList)Activator.CreateInstance(t);
            foreach (var e in (IList)v) l.Add(Value(e, map));
            return l;
        }
        if (!t.IsValueType && !Serializable(t)) return v;
        object c = t.IsValueType ? RuntimeHelpers.GetUninitializedObject(t) : Object.New(t);
        if (!t.IsValueType) map[v] = c;
        Fields(v, c, map);
        return c;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new();
    internal bool self = true;
    public int layer;
    public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
    {
        foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }
    internal GameObject(string name, bool rect)
    {
        this.name = name;
        Attach(rect ? new RectTransform() : new Transform());
        Loop.all.Add(this);
    }
    internal Component Attach(Component c) { c.gameObject = this; comps.Add(c); if (c is Collider k) Physics.colliders.Add(k); return c; }
    public Transform transform => (Transform)comps[0];
    public bool activeInHierarchy => self && (transform.p is null || transform.p.gameObject.activeInHierarchy);
    public void SetActive(bool value) { if (self == value) return; self = value; Loop.Sync(this); }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(Transform)) return transform;
        if (type == typeof(RectTransform))
        {
            if (transform is RectTransform r) return r;
            Transform old = transform; var rt = new RectTransform { gameObject = this, p = old.p, lp = old.lp, lr = old.lr, ls = old.ls };
            rt.kids.AddRange(old.kids); foreach (var k in rt.kids) k.p = rt;
            if (old.p is not null) old.p.kids[old.p.kids.IndexOf(old)] = rt;
            comps[0] = rt; old.dead = true;
            return rt;
        }
        var c = Attach((Component)New(type));
        Loop.Wake(c);
        return c;
    }

    public T GetComponent<T>() { foreach (var c in comps) if (c is T t && !c.dead) return t; return default; }
    public T[] GetComponents<T>() => comps.Where(c => !c.dead).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        void Walk(GameObject g) { if (!includeInactive && !g.activeInHierarchy) return; list.AddRange(g.GetComponents<T>()); foreach (var k in g.transform.kids) Walk(k.gameObject); }
        Walk(this);
        return list.ToArray();
    }
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = transform; t is not null; t = t.p) if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
        return default;
    }
}

public class Component : Object
{
    internal bool awoken;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
}

public class Transform : Component, IEnumerable
{
    internal Transform p;
    internal readonly List<Transform> kids = new();
    internal Vector3 lp, ls = Vector3.one;
    internal Quaternion lr = Quaternion.identity;
    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];
    public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
    public bool IsChildOf(Transform t) => t is not null && (this == t || p is not null && p.IsChildOf(t));
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (parent is not null && parent.IsChildOf(this)) return;
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        p?.kids.Remove(this);
        p = parent ? parent : null;
        p?.kids.Add(this);
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            Vector3 s = p is null ? Vector3.one : p.lossyScale;
            ls = new(s.x == 0 ? ws.x : ws.x / s.x, s.y == 0 ? ws.y : ws.y / s.y, s.z == 0 ? ws.z : ws.z / s.z);
        }
        Loop.Sync(gameObject);
    }
    public Transform Find(string path)
    {
        Transform t = this;
        foreach (var part in path.Split('/')) if ((t = t.kids.FirstOrDefault(k => k.name == part)) is null) return null;
        return t;
    }
    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 position { get => p is null ? lp : p.TransformPoint(lp); set => lp = p is null ? value : p.InverseTransformPoint(value); }
    public Quaternion rotation { get => p is null ? lr : p.rotation * lr; set => lr = p is null ? value : Quaternion.Inverse(p.rotation) * value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => p is null ? ls : Vector3.Scale(p.lossyScale, ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 TransformPoint(Vector3 v) { v = lp + lr * Vector3.Scale(ls, v); return p is null ? v : p.TransformPoint(v); }
    public Vector3 InverseTransformPoint(Vector3 v)
    {
        v = Quaternion.Inverse(lr) * ((p is null ? v : p.InverseTransformPoint(v)) - lp);
        return new(ls.x == 0 ? 0 : v.x / ls.x, ls.y == 0 ? 0 : v.y / ls.y, ls.z == 0 ? 0 : v.z / ls.z);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), sizeDelta = new(100, 100), anchoredPosition;
}

public class Behaviour : Component
{
    internal bool en = true, on;
    public bool enabled { get => en; set { if (en == value) return; en = value; Loop.Wake(this); } }
    public bool isActiveAndEnabled => en && gameObject && gameObject.activeInHierarchy;
}

public class YieldInstruction { }
public class AsyncOperation : YieldInstruction { public virtual bool isDone => true; }

public sealed class Coroutine : YieldInstruction
{
    internal readonly Stack<IEnumerator> stack = new();
    internal MonoBehaviour owner; internal object wait; internal int frame; internal bool done;
}

public class MonoBehaviour : Behaviour
{
    internal bool started;
    static readonly Dictionary<(Type, string), Func<MonoBehaviour, object>> methods = new();

    internal object Send(string message)
    {
        var key = (GetType(), message);
        if (!methods.TryGetValue(key, out var f))
        {
            MethodInfo m = null;
            for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType) m = t.GetMethod(message, Copy.Any, Type.EmptyTypes);
            var p = Expression.Parameter(typeof(MonoBehaviour));
            Expression call = m == null ? null : Expression.Call(Expression.Convert(p, m.DeclaringType), m);
            methods[key] = f = m == null ? null : Expression.Lambda<Func<MonoBehaviour, object>>(m.ReturnType == typeof(void)
                ? Expression.Block(call, Expression.Constant(null)) : Expression.Convert(call, typeof(object)), p).Compile();
        }
        if (f == null) return null;
        try
        {
            object r = f(this);
            if (r is IEnumerator e && gameObject.activeInHierarchy) StartCoroutine(e);
            return r;
        }
        catch (Exception e) { Debug.LogException(e); return null; }
    }

    public void Invoke(string methodName, float time) => Loop.invokes.Add(new() { m = this, name = methodName, due = Loop.now + time, rate = -1 });
    public void InvokeRepeating(string methodName, float time, float repeatRate) => Loop.invokes.Add(new() { m = this, name = methodName, due = Loop.now + time, rate = repeatRate });
    public void CancelInvoke() => Loop.invokes.RemoveAll(c => ReferenceEquals(c.m, this));
    public void CancelInvoke(string methodName) => Loop.invokes.RemoveAll(c => ReferenceEquals(c.m, this) && c.name == methodName);

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
        var c = new Coroutine { owner = this };
        c.stack.Push(routine);
        Loop.Advance(c);
        if (!c.done) Loop.routines.Add(c);
        return c;
    }
    public void StopAllCoroutines() { foreach (var c in Loop.routines) if (ReferenceEquals(c.owner, this)) c.done = true; }
}

static class Loop
{
    internal static readonly List<GameObject> all = new();
    internal static readonly List<Object> doomed = new();
    internal static readonly List<Call> invokes = new();
    internal static readonly List<Coroutine> routines = new();
    internal static double now, real;
    internal sealed class Call { internal MonoBehaviour m; internal string name; internal double due; internal float rate; }
    static readonly HashSet<Object> dying = new();

    internal static void Wake(Component c)
    {
        var g = c.gameObject;
        if (c.dead || g is null) return;
        if (g.activeInHierarchy && !c.awoken) { c.awoken = true; (c as MonoBehaviour)?.Send("Awake"); }
        if (c is not Behaviour b) return;
        bool want = !b.dead && b.en && g.activeInHierarchy && b.awoken;
        if (want == b.on) return;
        b.on = want;
        if (b is MonoBehaviour m) { m.Send(want ? "OnEnable" : "OnDisable"); if (!g.activeInHierarchy) m.StopAllCoroutines(); }
    }

    internal static void Sync(GameObject g)
    {
        if (g.dead) return;
        foreach (var c in g.comps.ToArray()) Wake(c);
        foreach (var k in g.transform.kids.ToArray()) Sync(k.gameObject);
    }

    static void Tree(GameObject g, List<GameObject> list) { list.Add(g); foreach (var k in g.transform.kids) Tree(k.gameObject, list); }

    static void Off(Component c) { if (c is Behaviour b && b.on) { b.on = false; (b as MonoBehaviour)?.Send("OnDisable"); } }
    static void End(Component c) { if (c.awoken) (c as MonoBehaviour)?.Send("OnDestroy"); }

    internal static void Kill(Object o)
    {
        // Destroying a Transform is silently ignored in this stub. Unity also refuses to do it,
        // but it logs an error.
        if (o is null || o.dead || o is Transform || !dying.Add(o)) return;
        if (o is Component c) { Off(c); End(c); c.gameObject.comps.Remove(c); Bury(c); }
        else if (o is GameObject g)
        {
            var tree = new List<GameObject>(); Tree(g, tree);
            foreach (var x in tree) foreach (var k in x.comps.ToArray()) Off(k);
            foreach (var x in tree) foreach (var k in x.comps.ToArray()) End(k);
            g.transform.p?.kids.Remove(g.transform);
            foreach (var x in tree) { foreach (var k in x.comps) Bury(k); x.dead = true; }
        }
        o.dead = true; dying.Remove(o);
    }

    static void Bury(Component c)
    {
        if (c is Collider k) Physics.colliders.Remove(k);
        if (c is MonoBehaviour m) { m.CancelInvoke(); m.StopAllCoroutines(); }
        c.dead = true;
    }

    static List<MonoBehaviour> Live()
    {
        var l = new List<MonoBehaviour>();
        foreach (var g in all) if (!g.dead && g.activeInHierarchy) foreach (var c in g.comps) if (c is MonoBehaviour m && m.on) l.Add(m);
        return l;
    }

    static void Each(string message) { foreach (var m in Live()) if (m.on && m.started) m.Send(message); }
    static void Starts() { foreach (var m in Live()) if (m.on && !m.started) { m.started = true; m.Send("Start"); } }

    internal static void Advance(Coroutine c)
    {
        while (!c.done)
        {
            if (c.stack.Count == 0) { c.done = true; return; }
            IEnumerator top = c.stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); c.done = true; return; }
            if (!more) { c.stack.Pop(); continue; }
            object y = top.Current;
            if (y is IEnumerator inner) { c.stack.Push(inner); continue; }
            c.wait = y; c.frame = Time.frameCount;
            return;
        }
    }

    static bool Ready(Coroutine c) => Time.frameCount > c.frame && c.wait switch
    {
        AsyncOperation a => a.isDone,
        Coroutine o => o.done,
        _ => true,
    };

    internal static void Step(float dt)
    {
        now += dt; real += dt;
        // FixedUpdate runs exactly once per step, and fixedDeltaTime is overwritten with the step
        // length. Unity keeps fixedDeltaTime as set and may run FixedUpdate zero or several times
        // in a frame.
        Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = dt;
        Time.frameCount++;
        Starts(); Each("FixedUpdate"); Starts(); Each("Update");
        foreach (var call in invokes.ToArray())
        {
            if (now < call.due - 1e-6 || !invokes.Contains(call) || !call.m || !call.m.gameObject.activeInHierarchy) continue;
            if (call.rate > 0) call.due += call.rate; else invokes.Remove(call);
            call.m.Send(call.name);
        }
        foreach (var c in routines.ToArray()) if (!c.done && Ready(c)) Advance(c);
        routines.RemoveAll(c => c.done);
        Each("LateUpdate");
        while (doomed.Count > 0) { var o = doomed[0]; doomed.RemoveAt(0); Kill(o); }
        (canvases?.GetValue(null) as Delegate)?.DynamicInvoke();
        Input.EndFrame();
        all.RemoveAll(g => g.dead);
    }

    static readonly FieldInfo canvases = Type.GetType("UnityEngine.Canvas")?.GetField("willRenderCanvases", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

    internal static void Reset()
    {
        foreach (var g in all.ToArray()) if (!g.dead && g.transform.p is null) Kill(g);
        foreach (var g in all.ToArray()) Kill(g);
        all.Clear(); doomed.Clear(); invokes.Clear(); routines.Clear(); Physics.colliders.Clear();
        now = real = 0; Time.deltaTime = Time.unscaledDeltaTime = 0; Time.fixedDeltaTime = .02f; Time.frameCount = 0;
        canvases?.SetValue(null, null);
        Input.Clear(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
        Physics.queriesHitTriggers = true;
        Random.InitState(0);
    }
}

public static class EngineHost
{
    public static void Reset() => Loop.Reset();
    public static void Step(float dt = .02f) => Loop.Step(dt);
    public static void Run(float seconds, float dt = .02f) { for (int i = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1e-4)); i > 0; i--) Step(dt); }
    public static void Press(KeyCode key) => Input.down.Add(key);
    public static void Hold(KeyCode key, bool held) { if (!held) Input.held.Remove(key); else if (Input.held.Add(key)) Input.down.Add(key); }
    public static void Scroll(float wheel) => Input.wheel = wheel;
}

public static class Time
{
    /// <summary>
    /// This stub has no time scale, so scaled and unscaled time always advance together.
    /// </summary>
    public static float time => (float)Loop.now;
    public static float unscaledTime => (float)Loop.real;
    public static float deltaTime { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
    public static float fixedDeltaTime { get; set; } = .02f;
    public static int frameCount { get; internal set; }
}

/// <summary>
/// This enum has only three members, so Exception has the value 2. Unity's LogType also has Warning
/// and Log, and there Exception has the value 4.
/// </summary>
public enum LogType { Error, Assert, Exception }

public static class Application
{
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static event LogCallback logMessageReceived;
    internal static void Write(LogType type, string text, string trace = "")
    {
        System.Console.WriteLine("[" + type + "] " + text);
        logMessageReceived?.Invoke(text, trace, type);
    }
}

public static class Debug
{
    public static void LogError(object message) => Application.Write(LogType.Error, message?.ToString());
    public static void LogException(Exception e) => Application.Write(LogType.Exception, e.ToString(), e.StackTrace);
}
