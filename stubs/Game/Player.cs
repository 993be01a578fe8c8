// Stand-in for the game: the local player (building, hover and use, sitting), its controller and the host's spawn call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    readonly HashSet<string> m_uniques = new();
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, PrivateZone, NoRayHits }
    public static Player m_localPlayer;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f, m_nearFireTimer = 1000f;
    public int m_placeRotation;
    public Vector3 m_moveDir, m_nearFirePoint;
    public readonly HashSet<string> m_knownRecipes = new();
    int m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
    GameObject m_placementGhost;
    PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    PieceTable m_buildPieces;
    readonly List<Piece> m_availablePieces = new();
    Piece m_selected;
    internal Transform m_attachPoint;
    Vector3 m_detachOffset;
    bool m_attached;

    public override bool IsPlayer() => true;
    /// <summary>
    /// This always returns false here, while the game's characters report death from their health.
    /// </summary>
    public bool IsDead() => false;
    public bool InPlaceMode() => m_buildPieces;
    public Piece GetSelectedPiece() => m_selected;

    public bool SetPieceTable(string name)
    {
        GameObject table = ZNetScene.instance ? ZNetScene.instance.GetPrefab("_" + name + "PieceTable") : null;
        m_buildPieces = table ? table.GetComponent<PieceTable>() : null;
        m_selected = null;
        UpdateAvailablePiecesList();
        return m_buildPieces;
    }

    public bool SetSelectedPiece(string prefabName)
    {
        UpdateAvailablePiecesList();
        m_selected = m_availablePieces.Find(p => p.gameObject.name == prefabName);
        return m_selected;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces)
            foreach (GameObject prefab in m_buildPieces.m_pieces)
            {
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                if (piece && piece.m_enabled) m_availablePieces.Add(piece);
            }
        if (!m_availablePieces.Contains(m_selected)) m_selected = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void OnNearFire(Vector3 point) { m_nearFireTimer = 0f; m_nearFirePoint = point; }

    /// <summary>
    /// Here this takes a Chair and only moves the player, while the game's AttachStart takes the
    /// attach point and detach offset as separate arguments and also starts a sitting animation.
    /// </summary>
    public void AttachStart(Chair chair)
    {
        m_attached = true;
        m_attachPoint = chair.m_attachPoint;
        m_detachOffset = chair.m_detachOffset;
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint) transform.position = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
        m_attachPoint = null;
    }

    public bool IsAttached() => m_attached;

    internal static bool FreeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !(Chat.instance && Chat.instance.HasFocus());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => FreeInput() && !IsDead() && !Hud.IsPieceSelectionVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        if (m_attached && (movedir != Vector3.zero || jump)) AttachStop();
        if (movedir == Vector3.zero || m_attached) return;
        Vector3 p = transform.position + movedir * ((run ? 7f : 4f) * Time.fixedDeltaTime);
        if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(p, out float ground)) p.y = ground;
        transform.position = p;
    }

    public GameObject GetHoverObject()
    {
        if (!GameCamera.instance || !m_eye) return null;
        Transform view = GameCamera.instance.transform;
        int mask = ~LayerMask.GetMask("Water", "WaterVolume", "character");
        return Physics.Raycast(view.position, view.forward, out RaycastHit hit, 50f, mask, QueryTriggerInteraction.Ignore)
            && Vector3.Distance(m_eye.position, hit.point) <= 5f ? hit.collider.gameObject : null;
    }

    void Update()
    {
        m_nearFireTimer += Time.deltaTime;
        if (m_attached) { if (m_attachPoint) transform.position = m_attachPoint.position; else AttachStop(); }
        if (this != m_localPlayer) return;
        bool input = TakeInput();
        if (InPlaceMode())
        {
            UpdatePlacementGhost(false);
            if (input)
            {
                float wheel = ZInput.GetMouseScrollWheel();
                if (wheel != 0f) m_placeRotation += wheel > 0f ? 1 : -1;
                if (ZInput.GetKeyDown(KeyCode.Mouse0) && m_selected) TryPlacePiece(m_selected);
                if (ZInput.GetKeyDown(KeyCode.Mouse1)) RemovePiece();
            }
        }
        if (input && ZInput.GetKeyDown(KeyCode.E))
        {
            GameObject hover = GetHoverObject();
            Interactable target = hover ? hover.GetComponentInParent<Interactable>() : null;
            target?.Interact(this, false, Input.GetKey(KeyCode.LeftShift));
        }
    }

    void RemovePiece()
    {
        GameObject hover = GetHoverObject();
        Piece piece = hover ? hover.GetComponentInParent<Piece>() : null;
        if (!piece || !piece.m_canBeRemoved || !PrivateArea.CheckAccess(piece.transform.position)) return;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove(); else ZNetScene.instance.Destroy(piece.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_selected)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            m_placementGhost = null;
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        if (!m_placementGhost || m_placementGhost.name != m_selected.gameObject.name)
        {
            if (m_placementGhost) Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            try { m_placementGhost = Instantiate(m_selected.gameObject); }
            finally { ZNetView.m_forceDisableInit = false; }
            m_placementGhost.name = m_selected.gameObject.name;
        }
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        if (!PieceRayTest(out Vector3 point, out _, out _, out Heightmap heightmap, out Collider waterSurface, m_selected.m_waterPiece))
        {
            m_placementStatus = PlacementStatus.NoRayHits;
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementStatus = m_selected.m_waterPiece && !waterSurface || m_selected.m_groundOnly && !heightmap ? PlacementStatus.Invalid
            : !PrivateArea.CheckAccess(point, 0f, flashGuardStone) ? PlacementStatus.PrivateZone : PlacementStatus.Valid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
        if (!GameCamera.instance || !m_eye) return false;
        Transform view = GameCamera.instance.transform;
        Vector3 origin = view.position, dir = view.forward;
        float reach = m_maxPlaceDistance + (m_selected ? m_selected.m_extraPlacementDistance : 0f);
        bool solid = Physics.Raycast(origin, dir, out RaycastHit hit, 50f, m_placeRayMask, QueryTriggerInteraction.Ignore);
        if (water && ZoneSystem.instance && dir.y < 0f)
        {
            float along = (ZoneSystem.instance.m_waterLevel - origin.y) / dir.y;
            Vector3 sea = origin + dir * along;
            Heightmap tile = Heightmap.FindHeightmap(sea);
            if (along >= 0f && along < (solid ? hit.distance : 50f) && tile)
                foreach (WaterVolume volume in WaterVolume.Instances)
                    if (volume && volume.m_heightmap == tile)
                    {
                        point = sea; normal = Vector3.up; heightmap = tile; waterSurface = volume.GetComponent<Collider>();
                        return Vector3.Distance(m_eye.position, sea) <= reach;
                    }
        }
        if (!solid || Vector3.Distance(m_eye.position, hit.point) > reach) return false;
        point = hit.point; normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponentInParent<Heightmap>();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (!m_placementGhost || m_placementStatus != PlacementStatus.Valid) return false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack) => Instantiate(piece.gameObject, pos, rot);
}

public class PlayerController : MonoBehaviour
{
    static float Key(KeyCode key) => Input.GetKey(key) ? 1f : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) => Player.FreeInput();

    void FixedUpdate()
    {
        Player player = GetComponent<Player>();
        if (!player || player != Player.m_localPlayer) return;
        if (!TakeInput(true)) { player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false); return; }
        Vector3 forward = (GameCamera.instance ? GameCamera.instance.transform : transform).forward;
        forward = new Vector3(forward.x, 0f, forward.z).normalized;
        Vector3 move = forward * (Key(KeyCode.W) - Key(KeyCode.S)) + new Vector3(forward.z, 0f, -forward.x) * (Key(KeyCode.D) - Key(KeyCode.A));
        bool attack = Input.GetKey(KeyCode.Mouse0), block = Input.GetKey(KeyCode.Mouse1);
        player.SetControls(move.normalized, Input.GetKeyDown(KeyCode.Mouse0), attack, false, false, Input.GetKeyDown(KeyCode.Mouse1), block,
            Input.GetKeyDown(KeyCode.Space), Input.GetKey(KeyCode.LeftControl), Input.GetKey(KeyCode.LeftShift), false, false);
    }
}

public static partial class GameHost
{
    public static Player SpawnPlayer(Vector3 position)
    {
        var body = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        body.transform.position = position;
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        body.AddComponent<ZNetView>();
        Player player = body.AddComponent<Player>();
        player.m_eye = eye.transform;
        body.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        if (GameCamera.instance) { GameCamera.instance.transform.position = eye.transform.position; GameCamera.instance.transform.rotation = body.transform.rotation; }
        return player;
    }

    internal static void CreateGui()
    {
        new GameObject("Main Camera", typeof(Camera), typeof(GameCamera));
        new GameObject("GUI", typeof(Hud), typeof(Menu), typeof(InventoryGui), typeof(Console), typeof(Chat), typeof(MessageHud));
    }
}
