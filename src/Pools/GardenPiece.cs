/*
 * A pool or River Ambience Stone. Its settings start from the defaults and its controller's, then
 * follow the ZDO. Save only queues an edit and claims ownership; Update writes it once owner, or
 * drops it after 5 s. Whenever a pool's footprint changes, it is dug again, gets a new surface and
 * its control stone moves to the rim; the heightmaps, rivers and pools around it hear of it, and
 * again when it is removed; a river change gives every pool a new surface. Both kinds keep their
 * fireflies and garden ambience loop by the settings.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DradaFen.Pools;

public sealed class GardenPiece : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Live pools, never stones: joined in Awake, left in OnDestroy.</summary>
    internal static readonly List<GardenPiece> Ponds = new();
    private const string Key = "arcane_pool_settings";
    /// <summary>-2 is the River Ambience Stone, 0-3 the pool shapes.</summary>
    public int Shape;
    internal GardenSettings Settings;
    internal string PendingControllerData;
    private ZNetView view;
    private IGardenController controller;
    private RiverGardenSection section;
    private GardenSettings pending;
    private string stored;
    private float deadline, next;
    private (Vector3, Quaternion, float, float)? built;
    private Bounds area, touched;
    private GameObject surface;
    private ParticleSystem fireflies;
    private bool riverless;
    private AudioSource ambience;
    private readonly List<Object> owned = new();

    internal bool Live => view && view.IsValid();
    internal float WaterHeight => transform.position.y;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        controller = GetComponent<IGardenController>();
        section = GetComponent<RiverGardenSection>();
        Settings = Plugin.DefaultSettings();
        controller?.ConfigureDefaults(Settings);
        Read();
        if (!Live || Shape < 0) return;
        Ponds.Add(this);
        RiverGardens.Changed += Resurface;
    }

    private void Read()
    {
        string raw = Live ? view.GetZDO().GetString(Key, "") : "";
        if (raw != stored && GardenSettings.TryDecode(raw, out GardenSettings decoded)) Settings = decoded;
        stored = raw;
    }

    /// <summary>Live, the local player within 10 m of the control stone, and the land (and a stone's river spans) open to them.</summary>
    internal bool CanEdit()
    {
        Player player = Player.m_localPlayer;
        Transform stone = transform.Find("garden_visual/control_stone");
        return Live && player && Vector3.Distance(player.transform.position, (stone ? stone : transform).position) <= 10f
            && PrivateArea.CheckAccess(transform.position, Shape < 0 ? 2f : Settings.Width * .5f, false, false)
            && (!section || section.CanEdit());
    }

    internal bool Save(GardenSettings settings)
    {
        if (settings == null || !settings.Valid || !CanEdit()) return false;
        pending = settings.Copy();
        PendingControllerData = null;
        deadline = Time.time + 5f;
        view.ClaimOwnership();
        return true;
    }

    /// <summary>The saved settings rank above the group's (for a stone: above every stone's), so GroupSettings and SettingsAt pick them.</summary>
    private void Write()
    {
        int top = Settings.GroupRevision;
        if (Shape >= 0) foreach (GardenPiece p in PondNetwork.Group(this)) top = Mathf.Max(top, p.Settings.GroupRevision);
        else foreach (RiverGardenSection s in RiverGardenSection.Active) if (s && s.Piece) top = Mathf.Max(top, s.Piece.Settings.GroupRevision);
        pending.GroupRevision = top + 1;
        ZDO zdo = view.GetZDO();
        zdo.Set(Key, pending.Encode());
        if (PendingControllerData != null) zdo.Set("arcane_pool_controller", PendingControllerData);
        pending = null;
        PendingControllerData = null;
        next = 0;
    }

    private void Update()
    {
        if (!Live) return;
        if (pending != null && view.IsOwner()) Write();
        else if (pending != null && Time.time > deadline) pending = null;
        if (Time.time < next) return;
        next = Time.time + .5f;
        Read();
        Refit();
        bool may = !Settings.NightOnly || EnvMan.IsNight();
        UpdateFireflies(may);
        UpdateAmbience(may);
    }

    private void Refit()
    {
        var now = (transform.position, transform.rotation, Settings.Width, Settings.Depth);
        if (Shape < 0 || built == now) return;
        Bounds old = area;
        touched = area = new Bounds(transform.position, new Vector3(Settings.Width + 8, 40, Settings.Width + 8));
        if (built != null) touched.Encapsulate(old);
        built = now;
        Resurface();
        Transform stone = transform.Find("garden_visual/control_stone");
        if (stone)
        {
            // 1.2 m out from the outline on the near side, where the placing player stood.
            Vector3 rim = GardenIntegration.Boundary(Shape, Settings.Width, -Mathf.PI * .5f, 1);
            rim += rim.normalized * 1.2f;
            stone.localPosition = new Vector3(rim.x, stone.localPosition.y, rim.z);
        }
        Changed();
        // The controller may read the new settings on its own clock (HotSpring: every 0.5 s); a
        // second poke lets its part of the terrain follow.
        CancelInvoke(nameof(Poke));
        Invoke(nameof(Poke), .6f);
    }

    /// <summary>Regenerates the heightmaps under the last change, old footprint and new.</summary>
    private void Poke()
    {
        foreach (Heightmap h in Heightmap.GetAllHeightmaps())
            if (h && !h.IsDistantLod && Mathf.Abs(h.transform.position.x - touched.center.x) <= h.m_width * h.m_scale * .5f + touched.extents.x
                && Mathf.Abs(h.transform.position.z - touched.center.z) <= h.m_width * h.m_scale * .5f + touched.extents.z)
                h.Poke(true);
    }

    private void Changed()
    {
        Poke();
        if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(touched.center, Mathf.Max(touched.extents.x, touched.extents.z));
        // The shorelines of the pools around stop at this one's water: they follow without announcing a change.
        foreach (GardenPiece pond in Ponds) if (pond != this && pond.area.Intersects(touched)) pond.Resurface();
        RiverGardens.NotifyPondsChanged(touched);
    }

    /// <summary>A new water surface for the pool as it stands, its shoreline fitted to the water around it now.</summary>
    private void Resurface()
    {
        if (!Live || built == null) return;
        Drop();
        surface = PondBuilder.Build(this, controller);
    }

    private void Drop()
    {
        if (!surface) return;
        surface.SetActive(false);
        Destroy(surface.GetComponent<MeshFilter>().sharedMesh);
        Destroy(surface.GetComponent<MeshRenderer>().sharedMaterial);
        Destroy(surface);
    }

    private void UpdateFireflies(bool may)
    {
        ParticleSystem source = Settings.Fireflies > 0 && !PondNetwork.Headless && GardenPrefabs.Fireflies ? GardenPrefabs.Fireflies.GetComponentInChildren<ParticleSystem>(true) : null;
        if (!source)
        {
            if (fireflies) Destroy(fireflies.gameObject);
            fireflies = null;
            return;
        }
        if (!fireflies)
        {
            fireflies = Instantiate(source.gameObject, transform, false).GetComponent<ParticleSystem>();
            // Over a pool's water; a stone's follow its river spans.
            fireflies.transform.localPosition = Shape < 0 ? Vector3.zero : Vector3.up;
            fireflies.transform.localRotation = Quaternion.identity;
            RefreshRiver();
        }
        ParticleSystem.MainModule main = fireflies.main;
        main.maxParticles = Settings.Fireflies;
        if (Shape >= 0)
        {
            ParticleSystem.ShapeModule shape = fireflies.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(Settings.Width, 1, Settings.Width * (float)PondMath.Aspect(Shape));
        }
        ParticleSystem.EmissionModule emission = fireflies.emission;
        emission.enabled = may && !riverless;
    }

    internal void RefreshRiver()
    {
        if (!fireflies || !section) return;
        ParticleSystem.EmissionModule emission = fireflies.emission;
        section.Configure(fireflies);
        // Configure turns emission off where the stone has no river spans, on where it has some.
        riverless = !emission.enabled;
        next = 0;
    }

    private void UpdateAmbience(bool may)
    {
        AudioClip clip = may && Settings.Track > 0 && !PondNetwork.Headless ? PondNetwork.Clip(Settings.Track) : null;
        if (!ambience && !clip) return;
        if (!ambience) ambience = HotSpringAudio.Source("Garden ambience", 1, transform);
        ambience.maxDistance = Settings.Range;
        ambience.volume = Settings.Volume * Plugin.AmbienceVolume.Value;
        if (ambience.clip == clip) return;
        ambience.clip = clip;
        if (clip) ambience.Play(); else ambience.Stop();
    }

    /// <summary>Keeps thing until the piece goes; what it replaces goes now.</summary>
    internal void Own(Object thing, Object replaced = null)
    {
        if (replaced && owned.Remove(replaced)) Destroy(replaced);
        owned.Add(thing);
    }

    public string GetHoverName() => controller != null ? controller.PoolName : GetComponent<Piece>().m_name;
    public string GetHoverText() => GetHoverName() + "\n[<color=yellow><b>E</b></color>] Configure";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || !CanEdit()) return false;
        if (controller != null) return controller.OpenMenu();
        GardenEditor.Open(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void OnDestroy()
    {
        Ponds.Remove(this);
        RiverGardens.Changed -= Resurface;
        Drop();
        foreach (Object thing in owned) if (thing) Destroy(thing);
        touched = area;
        if (built != null) Changed();
    }
}
