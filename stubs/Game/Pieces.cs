// Stand-in for the game: build pieces, piece tables, wear, chairs, item drops and the hover/interact interfaces.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
    public string m_name = "", m_description = "", m_category = "Misc";
    public Sprite m_icon;
    public bool m_enabled = true, m_groundOnly, m_groundPiece, m_waterPiece, m_noInWater, m_clipEverything, m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;
    public float m_extraPlacementDistance;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public List<Renderer> m_nonSolidRenderers = new();
    public bool m_autoCreateFragments = true, m_supports = true, m_burnable = true, m_noSupportWear = true, m_noRoofWear = true;
    public float m_health = 100f;

    /// <summary>
    /// Nothing else happens here, while the game's removal also plays destruction effects and drops
    /// the piece's recoverable resources.
    /// </summary>
    public void Remove()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) { view.ClaimOwnership(); view.GetZDO().Set(ZDOVars.s_health, 0f); }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new(0f, .5f, 0f);

    /// <summary>
    /// The key is fixed text here, while the game localizes the hover text and shows the key bound
    /// to use.
    /// </summary>
    public string GetHoverText() => IsInUse() ? m_name : m_name + "\n[<color=yellow><b>E</b></color>] Sit";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || IsInUse() || user is not Player player || !m_attachPoint
            || Vector3.Distance(user.transform.position, m_attachPoint.position) > m_useDistance) return false;
        player.AttachStart(this);
        return true;
    }

    public bool IsInUse()
    {
        foreach (Character c in Character.GetAllCharacters())
            if (c is Player p && p.IsAttached() && p.m_attachPoint == m_attachPoint) return true;
        return false;
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new();
    }
    [Serializable]
    public class SharedData
    {
        public Sprite[] m_icons = new Sprite[0];
    }
    public ItemData m_itemData = new();
}
