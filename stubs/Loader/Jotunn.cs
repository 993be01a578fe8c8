// Stand-in for the Jotunn modding library: prefab and piece managers, piece and requirement configs.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
  public static class Main
  {
    public const string ModGuid = "com.jotunn.jotunn";
    internal static readonly ManualLogSource Log = new("Jotunn");

    public static void Reset()
    {
      PrefabManager.Instance.Clear();
      PieceManager.Instance.Clear();
      BepInEx.Bootstrap.Chainloader.Reset();
    }
  }
}

namespace Jotunn.Configs
{
  public class PieceConfig
  {
    public string Name, Description, PieceTable, Category;
    public bool Enabled = true;
    public RequirementConfig[] Requirements = [];

    public void AddRequirement(RequirementConfig requirement) => Requirements = Requirements.Append(requirement).ToArray();
    public void AddRequirement(string item, int amount, bool recover) =>
      AddRequirement(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
  }

  public class RequirementConfig
  {
    public string Item;
    public int Amount = 1;
    public bool Recover;
  }
}

namespace Jotunn.Entities
{
  public class CustomPiece
  {
    /// <summary>
    /// fixReference is ignored here; Jotunn uses it to swap mock references in the prefab for the
    /// game's real objects.
    /// </summary>
    public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig) =>
      (PiecePrefab, Piece, Config) = (piecePrefab, piecePrefab ? piecePrefab.GetComponent<Piece>() : null, pieceConfig);

    public GameObject PiecePrefab { get; }
    public Piece Piece { get; }
    internal PieceConfig Config { get; }
  }
}

namespace Jotunn.Managers
{
  public class PrefabManager
  {
    public static PrefabManager Instance { get; } = new();
    public static event Action OnVanillaPrefabsAvailable;
    private readonly Dictionary<string, GameObject> prefabs = new();
    private GameObject storage;

    /// <summary>
    /// Jotunn raises this event itself once the game's prefabs are loaded; here it fires only when
    /// this method is called, and a handler that throws is logged without stopping the later
    /// handlers.
    /// </summary>
    public static void RaiseVanillaPrefabsAvailable()
    {
      foreach (Action handler in OnVanillaPrefabsAvailable?.GetInvocationList() ?? Array.Empty<Delegate>())
      {
        try { handler(); }
        catch (Exception e) { Main.Log.LogError("OnVanillaPrefabsAvailable handler failed: " + e); }
      }
    }

    public GameObject GetPrefab(string name)
    {
      if (prefabs.TryGetValue(name, out GameObject custom) && custom) return custom;
      return ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
    }

    public GameObject CreateClonedPrefab(string name, string baseName)
    {
      GameObject source = GetPrefab(baseName);
      if (!source) { Main.Log.LogWarning($"Cannot clone {name}: base prefab {baseName} not found"); return null; }
      if (!storage) (storage = new GameObject("CustomPrefabStorage")).SetActive(false);
      GameObject clone = UnityEngine.Object.Instantiate(source, storage.transform);
      clone.name = name;
      prefabs[name] = clone;
      if (ZNetScene.instance) ZNetScene.instance.m_namedPrefabs[name] = clone;
      return clone;
    }

    internal void Clear()
    {
      OnVanillaPrefabsAvailable = null;
      prefabs.Clear();
      if (storage) UnityEngine.Object.Destroy(storage);
      storage = null;
    }
  }

  public class PieceManager
  {
    public static PieceManager Instance { get; } = new();
    private readonly HashSet<string> added = new();

    public PieceTable GetPieceTable(string name)
    {
      // The name is always wrapped as "_" + name + "PieceTable", so passing "Hammer" finds the
      // table but "_HammerPieceTable" does not; Jotunn accepts either form.
      GameObject table = PrefabManager.Instance.GetPrefab("_" + name + "PieceTable");
      return table ? table.GetComponent<PieceTable>() : null;
    }

    public bool AddPiece(CustomPiece customPiece)
    {
      GameObject prefab = customPiece.PiecePrefab;
      Piece piece = customPiece.Piece;
      PieceConfig config = customPiece.Config ?? new PieceConfig();
      PieceTable table = GetPieceTable(config.PieceTable);
      string refusal = !prefab ? "no prefab" : !piece ? prefab.name + " has no Piece"
        : added.Contains(prefab.name) ? prefab.name + " was already added"
        : !table ? "no piece table " + config.PieceTable : null;
      if (refusal != null) { Main.Log.LogWarning("Piece refused: " + refusal); return false; }

      piece.m_name = config.Name ?? piece.m_name;
      piece.m_description = config.Description ?? piece.m_description;
      piece.m_category = config.Category ?? piece.m_category;
      piece.m_enabled = config.Enabled;
      var resources = new List<Piece.Requirement>();
      foreach (RequirementConfig need in config.Requirements)
      {
        GameObject item = PrefabManager.Instance.GetPrefab(need.Item);
        ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
        if (!drop) { Main.Log.LogWarning($"{prefab.name}: requirement item {need.Item} not found"); continue; }
        resources.Add(new Piece.Requirement { m_resItem = drop, m_amount = need.Amount, m_recover = need.Recover });
      }
      piece.m_resources = resources.ToArray();

      added.Add(prefab.name);
      if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
      if (ZNetScene.instance) ZNetScene.instance.m_namedPrefabs[prefab.name] = prefab;
      return true;
    }

    internal void Clear() => added.Clear();
  }
}

namespace Jotunn.Extensions
{
  public static class PrefabExtensions { }
}

namespace Jotunn.Utils
{
  public static class ModUtils { }
}
