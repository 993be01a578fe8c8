// Stand-in for the game: the world (terrain heightmaps, zones, clutter, day and night, music) and the host's world start.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_heightmaps = new();
    public static Color m_paintMaskDirt = new(1f, 0f, 0f, 1f);
    public int m_width = 64;
    public float m_scale = 1f;
    List<float> m_heights = new();
    Texture2D m_paintMask;
    bool m_dirty;
    /// <summary>
    /// Always false here, since this stub builds only full-detail tiles; the game reports whether
    /// the heightmap is a distant low-detail one.
    /// </summary>
    public bool IsDistantLod => false;

    void Awake()
    {
        gameObject.layer = LayerMask.NameToLayer("terrain");
        s_heightmaps.Add(this);
        ApplyModifiers();
        gameObject.AddComponent<TerrainCollider>().HeightAt = Sample;
    }
    void OnDestroy() => s_heightmaps.Remove(this);
    void Update() { if (m_dirty) Poke(false); }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            Vector3 d = point - h.transform.position;
            if (Mathf.Abs(d.x) <= h.m_width * h.m_scale * .5f && Mathf.Abs(d.z) <= h.m_width * h.m_scale * .5f) return h;
        }
        return null;
    }
    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public float GetHeight(int x, int z) => m_heights[z * (m_width + 1) + x];
    public void Poke(bool delayed, bool unused = false) { m_dirty = delayed; if (!delayed) ApplyModifiers(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifiers()
    {
        Vector3 c = transform.position;
        float edge = m_width * m_scale * .5f;
        m_heights.Clear();
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
                m_heights.Add(GameHost.Height(c.x + x * m_scale - edge, c.z + z * m_scale - edge) - c.y);
        if (!m_paintMask) m_paintMask = new Texture2D(m_width, m_width) { name = "paintmask", wrapMode = TextureWrapMode.Clamp };
        var ground = new Color[m_width * m_width];
        Array.Fill(ground, new Color(0f, 0f, 0f, 1f));
        m_paintMask.SetPixels(ground);
        m_paintMask.Apply();
    }

    internal float Sample(float x, float z)
    {
        Vector3 c = transform.position;
        float fx = (x - c.x) / m_scale + m_width * .5f, fz = (z - c.z) / m_scale + m_width * .5f;
        if (fx < -.2f || fz < -.2f || fx > m_width + .2f || fz > m_width + .2f) return float.NegativeInfinity;
        int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, m_width - 1), z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        float a = GetHeight(x0, z0), b = GetHeight(x0 + 1, z0), e = GetHeight(x0, z0 + 1), d = GetHeight(x0 + 1, z0 + 1);
        return c.y + (tx + tz <= 1f ? a + (b - a) * tx + (e - a) * tz : d + (e - d) * (1f - tx) + (b - d) * (1f - tz));
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30f;
    void Awake() => instance = this;

    /// <summary>
    /// Samples the one heightmap tile whose square contains the point instead of casting a ray down
    /// onto the terrain as the game does; outside every tile it returns false with height 0.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap h = Heightmap.FindHeightmap(p);
        height = h ? h.Sample(p.x, p.z) : 0f;
        return h;
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }
    void Awake() => instance = this;
    /// <summary>
    /// Does nothing here; the game rebuilds the grass patches inside the given radius.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    void Awake() => instance = this;
    public static bool IsDay() { float f = ZNet.instance ? ZNet.instance.DayFraction : .4f; return f >= .25f && f <= .75f; }
    public static bool IsNight() => !IsDay();
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance { get; private set; }
    public static float m_masterMusicVolume = 1f;
    AudioSource m_musicSource;

    /// <summary>
    /// The music source plays a single looping clip of 30 seconds of silence, fading toward the
    /// master volume at 0.5 per second, whatever the biome or time of day; the game chooses tracks
    /// by environment and location.
    /// </summary>
    void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.clip = AudioClip.Create("world_theme", 44100 * 30, 2, 44100, false);
        m_musicSource.loop = true;
        m_musicSource.volume = 0f;
    }
    void Update() => UpdateMusic(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMusic(float dt)
    {
        if (!m_musicSource.isPlaying) m_musicSource.Play();
        m_musicSource.volume = Mathf.MoveTowards(m_musicSource.volume, m_masterMusicVolume, dt * .5f);
    }
}

public static partial class GameHost
{
    internal static Func<float, float, float> Height = (x, z) => 0f;
    static GameObject s_prefabs;

    public static void StartWorld(Func<float, float, float> height, float seaLevel = 30f)
    {
        EngineHost.Reset();
        Jotunn.Main.Reset();
        Height = height;
        ZDO.s_next = 0;
        ZNetView.m_forceDisableInit = false;
        MusicMan.m_masterMusicVolume = 1f;
        new GameObject("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(EnvMan), typeof(ClutterSystem), typeof(SpawnSystem));
        ZoneSystem.instance.m_waterLevel = seaLevel;
        new GameObject("_Music", typeof(MusicMan));
        CreateGui();
        GameCamera.instance.transform.position = new Vector3(0f, height(0f, 0f) + 2f, 0f);
        Material ocean = Water("water_ocean", new Color(.1f, .35f, .45f, .8f), new Color(.02f, .1f, .15f, 1f));
        for (int i = -2; i <= 2; i++)
            for (int j = -2; j <= 2; j++)
            {
                var tile = new GameObject("Heightmap");
                tile.transform.position = new Vector3(i * 64f, 0f, j * 64f);
                Heightmap map = tile.AddComponent<Heightmap>();
                GameObject sea = Child(tile, "WaterVolume", "WaterVolume");
                sea.transform.localPosition = new Vector3(0f, seaLevel, 0f);
                var box = sea.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.center = new Vector3(0f, -(seaLevel + 99f) * .5f, 0f);
                box.size = new Vector3(64f, seaLevel + 101f, 64f);
                var volume = sea.AddComponent<WaterVolume>();
                volume.m_heightmap = map;
                volume.m_waterSurface = Child(sea, "WaterSurface", "Water").AddComponent<MeshRenderer>();
                volume.m_waterSurface.sharedMaterial = ocean;
            }
        Prefabs();
    }

    public static void PlaceWard(Vector3 pos, float radius, bool permitsLocalPlayer)
    {
        var ward = new GameObject("guard_stone") { layer = LayerMask.NameToLayer("piece") };
        ward.transform.position = pos;
        var area = ward.AddComponent<PrivateArea>();
        area.m_radius = radius;
        area.m_permitted = permitsLocalPlayer;
    }

    public static Character SpawnCreature(Vector3 position)
    {
        var body = new GameObject("creature") { layer = LayerMask.NameToLayer("character") };
        body.transform.position = position;
        body.AddComponent<ZNetView>();
        body.AddComponent<Rigidbody>();
        var shape = body.AddComponent<BoxCollider>();
        shape.center = new Vector3(0f, .9f, 0f);
        shape.size = new Vector3(.8f, 1.8f, .8f);
        return body.AddComponent<Character>();
    }

    static GameObject Child(GameObject parent, string name, string layer = "Default")
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static GameObject Prefab(string name, string layer, params Type[] components)
    {
        GameObject go = Child(s_prefabs, name, layer);
        foreach (Type t in components) go.AddComponent(t);
        ZNetScene.instance.m_namedPrefabs[name] = go;
        return go;
    }

    static Texture2D Texture(string name, int size, Func<float, float, Color> pixel)
    {
        var tex = new Texture2D(size, size) { name = name };
        var pixels = new Color[size * size];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = pixel((i % size + .5f) / size, (i / size + .5f) / size);
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    static Material Water(string name, Color top, Color bottom)
    {
        var m = new Material(Shader.Find("Custom/Water")) { name = name };
        m.SetColor("_ColorTop", top);
        m.SetColor("_ColorBottom", bottom);
        m.SetFloatArray("_depth", new[] { 1f, 4f, 10f, 20f });
        m.SetFloat("_UseGlobalWind", 1f);
        m.SetTexture("_Normal", Texture("water_normal", 16, (u, v) =>
            new Color(.5f + .25f * Mathf.Sin(u * 6.2832f), .5f + .25f * Mathf.Sin(v * 6.2832f), 1f, 1f)));
        return m;
    }

    static Material Solid(string name, string shader, Color color)
    {
        var m = new Material(Shader.Find(shader)) { name = name };
        m.SetColor("_Color", color);
        return m;
    }

    static MeshRenderer Visual(GameObject go, Vector3 size, Material material)
    {
        var mesh = new Mesh { name = "box" };
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = Vector3.Scale(size * .5f, new Vector3((i & 1) * 2 - 1, (i >> 1 & 1) * 2 - 1, (i >> 2) * 2 - 1));
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    static Sprite Icon(string name, Color color)
    {
        Texture2D tex = Texture(name, 64, (u, v) => (u - .5f) * (u - .5f) + (v - .5f) * (v - .5f) < .19f ? color : Color.clear);
        return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(.5f, .5f));
    }

    static void Particles(GameObject go, Material material)
    {
        go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
    }

    static void Prefabs()
    {
        s_prefabs = new GameObject("_NetScenePrefabs");
        s_prefabs.SetActive(false);
        Material wood = Solid("wood", "Custom/Piece", new Color(.55f, .4f, .25f)), stone = Solid("rock", "Custom/StaticRock", new Color(.5f, .5f, .48f));

        GameObject cave = Child(Prefab("WaterCube_cave", "Default"), "WaterVolume", "WaterVolume");
        var caveBox = cave.AddComponent<BoxCollider>();
        caveBox.isTrigger = true;
        caveBox.center = new Vector3(0f, -2f, 0f);
        caveBox.size = new Vector3(4f, 4f, 4f);
        cave.AddComponent<WaterVolume>().m_waterSurface = Visual(Child(cave, "WaterSurface", "Water"), new Vector3(4f, 0f, 4f),
            Water("water_cave", new Color(.1f, .3f, .3f, .7f), new Color(0f, .05f, .08f, 1f)));

        GameObject floor = Prefab("wood_floor", "piece", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        floor.GetComponent<Piece>().m_name = "Wood floor";
        GameObject boards = Child(floor, "new", "piece");
        Visual(boards, new Vector3(2f, .2f, 2f), wood);
        boards.AddComponent<BoxCollider>().size = new Vector3(2f, .2f, 2f);
        floor.GetComponent<WearNTear>().m_new = boards;

        Visual(Child(Prefab("Rock_4", "static_solid"), "model", "static_solid"), new Vector3(3f, 2f, 2.5f), stone);
        Particles(Prefab("FireFlies", "Default"), Solid("firefly", "Particles/Standard Unlit", new Color(1f, .9f, .4f)));

        GameObject tub = Prefab("piece_bathtub", "piece", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        Piece bath = tub.GetComponent<Piece>();
        bath.m_name = "Bathtub";
        bath.m_comfort = 1;
        bath.m_comfortGroup = Piece.ComfortGroup.Chair;
        foreach (string fx in new[] { "vfx_bath_mist", "bubbles" })
        {
            Material m = Solid(fx, "Legacy Shaders/Particles/Alpha Blended", Color.white);
            m.SetColor("_TintColor", new Color(.5f, .5f, .5f, .5f));
            m.mainTexture = Texture(fx, 16, (u, v) => new Color(1f, 1f, 1f, Mathf.Clamp01(1f - 2f * new Vector2(u - .5f, v - .5f).magnitude)));
            Particles(Child(tub, fx, "Default"), m);
        }

        GameObject road = Prefab("mud_road", "piece", typeof(ZNetView), typeof(Piece));
        road.GetComponent<Piece>().m_name = "Level ground";
        road.GetComponent<Piece>().m_icon = Icon("mud_road", new Color(.45f, .35f, .2f));

        foreach (string item in new[] { "PickaxeBronze", "Hoe", "Stone", "ElderBark", "SurtlingCore", "Crystal" })
        {
            int hash = item.GetStableHashCode();
            Prefab(item, "item", typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons =
                new[] { Icon(item, new Color((hash & 255) / 255f, (hash >> 8 & 255) / 255f, (hash >> 16 & 255) / 255f)) };
        }

        Prefab("_HammerPieceTable", "Default", typeof(PieceTable)).GetComponent<PieceTable>().m_pieces.AddRange(new[] { floor, tub });
        Prefab("_HoePieceTable", "Default", typeof(PieceTable)).GetComponent<PieceTable>().m_pieces.Add(road);
    }
}
