/*
 * Turns a garden pond piece into a hot spring with submerged sitting stones, a heat area, steam
 * and bubble particles, and an optional creature ward. BuildLiquid attaches a water volume to the
 * liquid surface it is given. Update polls every half second: it reloads garden settings, decodes
 * the controller settings from the networked object, rebuilds the generated children when width or
 * depth changed and no seat is taken, then refreshes the ward, warms the local player and pushes
 * creatures out. Between polls, particles are spawned every 0.1 s while the local player is within
 * 60 units. Save validates an edit before handing it to GardenIntegration.
 */
using System;
using System.Collections.Generic;
using DradaFen.Pools;
using Jotunn.Managers;
using UnityEngine; using UnityEngine.Rendering;

namespace DradaFen;

/// <summary>Shape-generic sculptable pool with sitting stones and locally controlled heat and steam.</summary>
internal sealed class HotSpring : MonoBehaviour, IGardenController {
    /// <summary>
    /// A spring is added at most once, guarded by registered, on the first poll where its view is
    /// valid; OnDestroy removes it.
    /// </summary>
    internal static readonly List<HotSpring> All = new();
    internal GardenPiece Pond;
    internal GardenSettings Garden;
    internal ZNetView View;
    internal HotSpringSettings Settings = new();
    internal Chair[] Seats = Array.Empty<Chair>();
    GameObject generated;
    GameObject ward;
    /// <summary>
    /// Local-space spawn points across the pool surface. They are filled only when Rebuild creates
    /// particles, and Emit runs only once both particle systems exist.
    /// </summary>
    Vector3[] emitPoints = Array.Empty<Vector3>();
    ParticleSystem steam, bubbles;
    /// <summary>
    /// check and nextParticles are Time.time deadlines. The credits carry fractional particle
    /// counts between ticks. builtWidth and builtDepth start at -1, so the first poll sees a size
    /// change and builds the seats.
    /// </summary>
    float check, nextParticles, steamCredit, bubbleCredit, builtWidth = -1f, builtDepth = -1f;
    bool registered;
    static Material softSteam;
    internal bool Live => View && View.IsValid();
    internal float Water => GardenIntegration.WaterHeight(Pond);
    /// <summary>
    /// Example: a width of 6 gives a ward radius of 3 + 4 = 7.
    /// </summary>
    internal float WardRadius => Garden.Width * .5f + 4f;
    /// <summary>
    /// The shape index is clamped to 0..3 so any stored value picks a name. The component is looked
    /// up directly when Pond has not been assigned yet.
    /// </summary>
    public string PoolName => "Arcane Hot Spring — " + HotSpringPrefabs.Shapes[Mathf.Clamp(Pond ? Pond.Shape : GetComponent<GardenPiece>().Shape, 0, 3)];
    public void ConfigureDefaults(GardenSettings settings) { settings.Track = 0; settings.Width = 6f; settings.Depth = 1.4f; settings.Fireflies = 25; }
    public bool OpenMenu() { HotSpringEditor.Show(this); return true; }

    /// <summary>
    /// This can run before Start, so it resolves Pond itself and reads the settings fresh rather
    /// than relying on Garden.
    /// </summary>
    public void BuildLiquid(Transform surface, MeshRenderer renderer) {
        if (!Pond) Pond = GetComponent<GardenPiece>();
        GardenSettings settings = GardenIntegration.Settings(Pond);
        HotSpringShoreline.Extend(Pond, renderer.GetComponent<MeshFilter>().sharedMesh, surface);
        HotSpringSurface.Attach(Pond, renderer);
        // The object stays inactive while its components are configured, so Unity defers their
        // Awake until the fields below are set.
        GameObject gate = new GameObject("hot_spring_water_volume") { layer = LayerMask.NameToLayer("WaterVolume") };
        gate.SetActive(false);
        gate.transform.SetParent(surface, false);
        BoxCollider shape = gate.AddComponent<BoxCollider>();
        shape.isTrigger = true;
        shape.center = new Vector3(0f, -settings.Depth * .5f, 0f);
        // The box hangs half the depth below the surface, is 0.4 taller than the depth, and scales
        // its z size by the shape's aspect.
        shape.size = new Vector3(settings.Width, settings.Depth + .4f, settings.Width * (float)PondMath.Aspect(Pond.Shape));
        WaterVolume water = gate.AddComponent<WaterVolume>();
        water.m_waterSurface = renderer;
        water.m_forceDepth = 0f;
        water.m_useGlobalWind = true;
        water.m_surfaceOffset = 0f;
        RiverLiquid liquid = gate.AddComponent<RiverLiquid>();
        liquid.Pond = Pond;
        gate.SetActive(true);
        // Syncing transforms makes shape.bounds reflect the new parent before it is copied into
        // WorldBounds.
        Physics.SyncTransforms();
        liquid.WorldBounds = shape.bounds;
    }

    void Start() { Pond = GetComponent<GardenPiece>(); View = GetComponent<ZNetView>(); Garden = GardenIntegration.Settings(Pond); }
    /// <summary>
    /// The height test accepts points within depth + 3 of the water level. The horizontal test
    /// compares GardenIntegration.Distance with 1 plus the margin divided by half the width, where
    /// half the width is at least 2. Example: width 6 and margin 1.5 give a limit of 1 + 1.5 / 3 =
    /// 1.5.
    /// </summary>
    internal bool Contains(Vector3 position, float margin = 0f) => Pond && Garden != null && Mathf.Abs(position.y - Water) < Garden.Depth + 3f && GardenIntegration.Distance(Pond, position) <= 1f + margin / Mathf.Max(2f, Garden.Width * .5f);
    /// <summary>
    /// A vertical cylinder of WardRadius around the piece, limited to 12 units above or below the
    /// water. Squared lengths are compared so no square root is taken.
    /// </summary>
    internal bool Protects(Vector3 position) => Live && Settings.Warded && Garden != null && Mathf.Abs(position.y - Water) < 12f && new Vector2(position.x - transform.position.x, position.z - transform.position.z).sqrMagnitude < WardRadius * WardRadius;

    /// <summary>
    /// Destroyed seats are skipped, so a partly torn-down seat array reports no use.
    /// </summary>
    internal bool Occupied() { foreach (Chair seat in Seats) if (seat && seat.IsInUse()) return true; return false; }
    internal bool Save(GardenSettings garden, HotSpringSettings settings) {
        // A depth below 0.8 is refused. Edit rights are checked against the pond piece.
        if (!Live || !settings.Valid || garden.Depth < .8f || !GardenIntegration.CanEdit(Pond)) return false;
        // Rebuild moves every seat when the size changes, so a resize waits until nobody is
        // seated.
        if ((garden.Width != Garden.Width || garden.Depth != Garden.Depth) && Occupied()) {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Wait until everyone leaves their sitting stone before resizing the pool.");
            return false;
        }
        // The access check uses the new width, with the same formula as WardRadius, so the ward
        // cannot be stretched over an area the player cannot access.
        if (settings.Warded && !PrivateArea.CheckAccess(transform.position, garden.Width * .5f + 4f)) return false;
        return GardenIntegration.Save(Pond, garden, settings.Encode());
    }

    void Update() {
        if (!Pond) return;
        // Half-second poll. The settings reload, seat rebuild, ward refresh and repelling run only
        // here.
        if (Time.time >= check) {
            check = Time.time + .5f;
            Garden = GardenIntegration.Settings(Pond);
            if (Live) {
                if (!registered) { registered = true; All.Add(this); }
                // Settings are replaced only when decoding succeeds, so an empty or unreadable
                // string keeps the previous values.
                if (HotSpringSettings.TryDecode(View.GetZDO().GetString("arcane_pool_controller", ""), out HotSpringSettings decoded)) Settings = decoded;
            }
            // Seated characters cannot be carried through a changing pool floor.
            if (builtWidth != Garden.Width || builtDepth != Garden.Depth) if (!Occupied()) Rebuild();
            UpdateWard();
            // Standing inside the pool counts as being near a fire located at the spring's origin.
            if (Live && Player.m_localPlayer && Contains(Player.m_localPlayer.transform.position)) Player.m_localPlayer.OnNearFire(transform.position);
            if (Live && Settings.Warded) RepelCreatures();
        }
        // Steam and bubbles are null on a device without graphics or when the stock effect is
        // missing, and then only the poll runs.
        if (!Live || !steam || !bubbles) return;
        // A radius of 60 units, compared squared.
        bool near = Player.m_localPlayer && (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude < 60f * 60f;
        if (!near) { if (steam.isPlaying) steam.Stop(); if (bubbles.isPlaying) bubbles.Stop(); return; }
        if (!steam.isPlaying) steam.Play();
        if (!bubbles.isPlaying) bubbles.Play();
        // Rates are counts per 0.1 s tick, not per second.
        if (Time.time < nextParticles) return;
        nextParticles = Time.time + .1f;
        // Larger pools spawn more particles. Example: width 12 gives a scale of 2, and width 3 is
        // clamped up to 1.
        float rateScale = Mathf.Clamp(Garden.Width / 6f, 1f, 3f);
        Emit(steam, ref steamCredit, Settings.Steam * rateScale * 3f, .12f);
        Emit(bubbles, ref bubbleCredit, Settings.Bubbles * rateScale * 1.4f, -.06f);
    }

    void Emit(ParticleSystem system, ref float credit, float rate, float height) {
        // Only the whole part of the credit is spent each call. Example: a rate of 2.5 emits 2,
        // then 3, then 2 and so on, and never more than 8 in one call.
        credit += rate;
        int count = Mathf.Min(8, (int)credit);
        credit -= count;
        for (int i = 0; i < count; i++) {
            Vector3 p = emitPoints[UnityEngine.Random.Range(0, emitPoints.Length)];
            // The height is set relative to the water level in local space, which matches the
            // systems' local simulation space.
            p.y = Water - transform.position.y + height;
            // The shape module is disabled, so the sampled point is used unchanged.
            ParticleSystem.EmitParams emit = new() { position = p, applyShapeToPosition = false };
            system.Emit(emit, 1);
        }
    }

    void Rebuild() {
        // Destroy is deferred to the end of the frame, so deactivating first hides the old seats
        // and effects at once.
        if (generated) { generated.SetActive(false); Destroy(generated); }
        generated = new GameObject("hotspring_seats_and_heat");
        // Children are built under an inactive root and activated together at the end, after every
        // component is configured.
        generated.SetActive(false);
        generated.transform.SetParent(transform, false);
        // Recording the built size stops Update from rebuilding again until the garden size
        // changes.
        builtWidth = Garden.Width; builtDepth = Garden.Depth;
        int count = HotSpringSettings.SeatCount(Garden.Width, Pond.Shape);
        Seats = new Chair[count];
        for (int i = 0; i < count; i++) {
            // The half-step offset keeps seats off the axes. Example: with 4 seats the angles are
            // π/4, 3π/4, 5π/4 and 7π/4.
            float angle = (i + .5f) * Mathf.PI * 2f / count;
            Vector3 position = GardenIntegration.Boundary(Pond.Shape, Garden.Width, angle, HotSpringSettings.SeatContour(Garden.Depth));
            GameObject seat = new GameObject("Submerged sitting stone " + (i + 1)) { layer = LayerMask.NameToLayer("piece") };
            seat.transform.SetParent(generated.transform, false);
            seat.transform.localPosition = position;
            // Each stone faces the pool centre horizontally.
            seat.transform.localRotation = Quaternion.LookRotation(-new Vector3(position.x, 0f, position.z));
            GameObject mesh = GardenIntegration.WhiteSittingStone(seat.transform);
            // The stone mesh's own colliders are removed, and a single box sized to the scaled
            // block replaces them.
            foreach (Collider c in mesh.GetComponents<Collider>()) DestroyImmediate(c);
            Bounds block = mesh.GetComponent<MeshFilter>().sharedMesh.bounds;
            // Example: width 4 gives a base of 0.6. Widths of 6 and above cap it at 0.9.
            float baseSize = Mathf.Min(.9f, Garden.Width * .15f), baseHeight = .25f;
            mesh.transform.localScale = new Vector3(baseSize / block.size.x, baseHeight / block.size.y, baseSize / block.size.z);
            // Example: depth 1.4 puts the top at -0.15 - 0.45 = -0.6, and depth 0.8 puts it at
            // -0.47.
            float top = -.15f - Mathf.Min(.45f, Garden.Depth * .4f);
            // The block is centred horizontally and shifted so its scaled top lies exactly at top.
            mesh.transform.localPosition = new Vector3(-block.center.x * mesh.transform.localScale.x, top - block.max.y * mesh.transform.localScale.y, -block.center.z * mesh.transform.localScale.z);
            BoxCollider seatCollider = seat.AddComponent<BoxCollider>();
            seatCollider.center = new Vector3(0f, top - baseHeight * .5f, 0f);
            seatCollider.size = new Vector3(baseSize, baseHeight, baseSize);
            // A dedicated empty seat point is hidden below the water while the player remains visible.
            GameObject point = new GameObject("hidden_sitting_point");
            point.transform.SetParent(seat.transform, false);
            // The seat point sits 0.45 below the stone's top, so a seated player ends up low in
            // the water.
            point.transform.localPosition = new Vector3(0f, top - .45f, 0f);
            Chair chair = seat.AddComponent<Chair>();
            chair.m_name = "Hot spring sitting stone";
            chair.m_attachPoint = point.transform;
            chair.m_useDistance = 3f;
            chair.m_detachOffset = new Vector3(0f, 1.1f, .8f);
            Seats[i] = chair;
        }
        // The heat and cozy trigger is added only when the network view is valid.
        if (Live) {
            GameObject area = new GameObject("natural_hot_spring_warmth") { layer = LayerMask.NameToLayer("character_trigger") };
            area.transform.SetParent(generated.transform, false);
            BoxCollider shape = area.AddComponent<BoxCollider>();
            shape.isTrigger = true;
            shape.center = new Vector3(0f, -Garden.Depth * .5f, 0f);
            // It covers the same footprint as the water volume but is 2 units taller.
            shape.size = new Vector3(Garden.Width, Garden.Depth + 2f, Garden.Width * (float)PondMath.Aspect(Pond.Shape));
            EffectArea heat = area.AddComponent<EffectArea>();
            heat.m_type = EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea;
            heat.m_playerOnly = true;
        }
        // Particles are skipped when there is no graphics device.
        if (Live && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) {
            GameObject prefab = PrefabManager.Instance.GetPrefab("piece_bathtub");
            // Either result can be null when the bathtub prefab lacks that effect.
            steam = CloneParticles(prefab, "vfx_bath_mist", 160);
            bubbles = CloneParticles(prefab, "bubbles", 128);
            List<Vector3> samples = new List<Vector3>();
            for (int i = 0; i < 96; i++) {
                // 2.399963 rad is the golden angle. With a radius that grows with the square root
                // of the index, the 96 points spread evenly over the pool instead of clustering.
                float angle = i * 2.399963f; float radius = .86f * Mathf.Sqrt((i + .5f) / 96f);
                samples.Add(GardenIntegration.Boundary(Pond.Shape, Garden.Width, angle, radius));
            }
            emitPoints = samples.ToArray();
        }
        generated.SetActive(true);
    }

    /// <summary>
    /// Copies one named particle system from the prefab, including inactive ones, under the
    /// generated root. Behaviours, colliders and child objects are stripped so only the bare system
    /// remains. It returns null with a warning when the name is not found.
    /// </summary>
    ParticleSystem CloneParticles(GameObject prefab, string name, int limit) {
        ParticleSystem source = null;
        foreach (ParticleSystem particle in prefab.GetComponentsInChildren<ParticleSystem>(true)) if (particle.name == name) { source = particle; break; }
        if (!source) { Plugin.Log.LogWarning("Hot spring effect unavailable: " + name); return null; }
        GameObject clone = Instantiate(source.gameObject, generated.transform, false);
        foreach (MonoBehaviour behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(behaviour);
        foreach (Collider collider in clone.GetComponentsInChildren<Collider>(true)) DestroyImmediate(collider);
        // The loop runs backwards because DestroyImmediate removes children at once, which would
        // shift forward indices.
        for (int i = clone.transform.childCount - 1; i >= 0; i--) DestroyImmediate(clone.transform.GetChild(i).gameObject);
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one;
        ParticleSystem system = clone.GetComponent<ParticleSystem>();
        // Stopping and clearing drops any particles the copied system already held.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.maxParticles = limit;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        // Stock bath particles emit continuously from their whole bath-floor shape. Every hot
        // spring effect is explicitly spawned on the sampled surface below.
        ParticleSystem.EmissionModule emission = system.emission;
        emission.enabled = false;
        ParticleSystem.ShapeModule shape = system.shape;
        shape.enabled = false;
        ParticleSystem.CollisionModule collision = system.collision;
        collision.enabled = false;
        // The stock bath mist is a textured vertical cloud. Use a copy of the bubbles' material,
        // with only an original radial feathering mask so cards cannot form square edges.
        if (name == "vfx_bath_mist") {
            // softSteam is static, so the mask texture and material are built once and shared by
            // every spring.
            if (!softSteam) {
                ParticleSystem bubblesDonor = null;
                foreach (ParticleSystem donor in prefab.GetComponentsInChildren<ParticleSystem>(true)) {
                    if (donor.name == "bubbles") { bubblesDonor = donor; break; }
                }
                if (bubblesDonor) {
                    Material material = new Material(bubblesDonor.GetComponent<ParticleSystemRenderer>().sharedMaterial);
                    material.name = "ArcaneNaturalWaters soft steam";
                    softSteam = material;
                    Texture2D mask = new Texture2D(64, 64, TextureFormat.RGBA32, false) {
                        name = "Hot spring soft steam falloff", wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };
                    Color[] pixels = new Color[64 * 64];
                    for (int y = 0; y < 64; y++) {
                        for (int x = 0; x < 64; x++) {
                            // dx and dy run from -1 to 1 across the texture, centred between
                            // pixels 31 and 32. distance is their squared radius.
                            float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f;
                            float distance = dx * dx + dy * dy;
                            // A cubed radial falloff has no painted circle or internal end caps.
                            float alpha = Mathf.Clamp01(1f - distance);
                            // Example: a squared radius of 0.5 leaves 0.5³ = 0.125 alpha. The
                            // corners beyond radius 1 are fully transparent.
                            alpha *= alpha * alpha;
                            // Perlin noise scales the alpha by a factor between 0.55 and 1, giving
                            // the mist some texture.
                            float grain = .55f + .45f * Mathf.PerlinNoise(x * .09f, y * .09f);
                            pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha * grain);
                        }
                    }
                    mask.SetPixels(pixels);
                    // No mipmaps are regenerated, and the CPU copy of the pixels is released after
                    // upload.
                    mask.Apply(false, true);
                    material.mainTexture = mask;
                    if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                }
            }
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            // Without the bubbles donor the stock mist material is kept.
            if (softSteam) renderer.sharedMaterial = softSteam;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 1.8f);
            main.startSpeed = 0f;
            main.startColor = new Color(.9f, .95f, 1f, .24f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            ParticleSystem.TextureSheetAnimationModule texture = system.textureSheetAnimation;
            texture.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // A rise of 0.25 per second over a 4 to 6 second life lifts each puff about 1 to 1.5
            // units.
            velocity.x = 0f; velocity.y = .25f; velocity.z = 0f;
            ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
            size.enabled = true;
            // Each puff grows from 0.7 to 1.8 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, .7f, 1f, 1.8f));
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = true;
            Gradient fade = new Gradient();
            // Alpha fades in to 0.8 by 20% of the life, then fades out to 0 at the end.
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.8f, .2f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;
        }
        clone.SetActive(true);
        return system;
    }

    /// <summary>
    /// Only non-player characters owned by this client are moved, so each creature is displaced by
    /// one machine. Each is placed WardRadius + 2 out along its horizontal direction from the
    /// centre. Example: width 6 puts it 9 units out, at least 0.3 above the ground.
    /// </summary>
    void RepelCreatures() {
        foreach (Character creature in Character.GetAllCharacters()) {
            if (!creature || creature.IsPlayer() || !creature.IsOwner() || !Protects(creature.transform.position)) continue;
            Vector3 direction = creature.transform.position - transform.position; direction.y = 0f;
            // A creature almost exactly at the centre gets a fixed direction, since normalizing a
            // near-zero vector is unreliable.
            if (direction.sqrMagnitude < .01f) direction = Vector3.forward;
            Vector3 destination = transform.position + direction.normalized * (WardRadius + 2f);
            destination.y = creature.transform.position.y;
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(destination, out float ground)) destination.y = Mathf.Max(destination.y, ground + .3f);
            creature.transform.position = destination;
            Rigidbody body = creature.GetComponent<Rigidbody>();
            // The rigidbody is moved and stopped as well, so physics does not carry the creature
            // back in.
            if (body) { body.position = destination; body.linearVelocity = Vector3.zero; }
        }
    }

    void UpdateWard() {
        // An unwarded or unnetworked spring has its ward removed immediately.
        if (!Live || !Settings.Warded) { if (ward) { ward.SetActive(false); Destroy(ward); ward = null; } return; }
        // A ward whose radius already matches is kept. A resize recreates it with the new
        // WardRadius.
        if (ward && Mathf.Approximately(ward.GetComponent<SphereCollider>().radius, WardRadius)) return;
        if (ward) { ward.SetActive(false); Destroy(ward); }
        ward = new GameObject("hot_spring_creature_ward") { layer = LayerMask.NameToLayer("character_trigger") };
        ward.SetActive(false);
        ward.transform.SetParent(transform, false);
        SphereCollider shape = ward.AddComponent<SphereCollider>();
        shape.isTrigger = true; shape.radius = WardRadius;
        // The NoMonsters area works alongside RepelCreatures, which teleports creatures already
        // inside.
        ward.AddComponent<EffectArea>().m_type = EffectArea.Type.NoMonsters;
        ward.SetActive(true);
    }

    void OnDestroy() {
        if (HotSpringEditor.Target == this) HotSpringEditor.Close();
        All.Remove(this);
        // The seats disappear with this object, so a local player sitting within 0.15 of any
        // attach point is detached first.
        foreach (Chair seat in Seats) if (seat && Player.m_localPlayer && Vector3.Distance(Player.m_localPlayer.transform.position, seat.m_attachPoint.position) < .15f) Player.m_localPlayer.AttachStop();
    }
}
