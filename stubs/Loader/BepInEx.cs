// Stand-in for the BepInEx plug-in loader: plug-in base class and attributes, config files, logging, paths, chainloader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public class BepInPlugin(string GUID, string Name, string Version) : Attribute
  {
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public System.Version Version { get; } = new(Version);
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class BepInDependency(string DependencyGUID) : Attribute { public string DependencyGUID { get; } = DependencyGUID; }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class BepInIncompatibility(string IncompatibilityGUID) : Attribute { public string IncompatibilityGUID { get; } = IncompatibilityGUID; }

  public class PluginInfo
  {
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
  }

  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    private ManualLogSource logger;
    private ConfigFile config;
    private BepInPlugin Metadata => (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
    protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
    public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"));
  }

  public static class Paths
  {
    /// <summary>
    /// BepInEx keeps its config folder inside its own install folder next to the game; here every
    /// path sits under a temporary folder unless SetRoot is called first.
    /// </summary>
    private static string root = Path.Combine(Path.GetTempPath(), "bepinex-host");
    public static void SetRoot(string dir) => root = dir;
    public static string ConfigPath => Path.Combine(root, "config");
    public static string CachePath => Path.Combine(root, "cache");
  }
}

namespace BepInEx.Bootstrap
{
  public static class Chainloader
  {
    private static readonly ManualLogSource log = new("BepInEx");
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    public static void Reset() => PluginInfos.Clear();

    public static BaseUnityPlugin LoadPlugin(Type type)
    {
      var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
      string refusal = meta == null ? type.FullName + " has no BepInPlugin attribute"
        : PluginInfos.ContainsKey(meta.GUID) ? meta.GUID + " is already loaded" : null;
      foreach (BepInIncompatibility bad in type.GetCustomAttributes(typeof(BepInIncompatibility), false))
        if (refusal == null && PluginInfos.ContainsKey(bad.IncompatibilityGUID))
          refusal = meta.Name + " is incompatible with loaded " + bad.IncompatibilityGUID;
      foreach (BepInDependency need in type.GetCustomAttributes(typeof(BepInDependency), false))
        if (refusal == null && need.DependencyGUID != Jotunn.Main.ModGuid && !PluginInfos.ContainsKey(need.DependencyGUID))
          refusal = meta.Name + " is missing dependency " + need.DependencyGUID;
      if (refusal != null) { log.LogError("Skipping plug-in: " + refusal); return null; }
      var info = new PluginInfo { Metadata = meta };
      PluginInfos[meta.GUID] = info;
      info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
      log.LogInfo($"Loaded {meta.Name} {meta.Version}");
      return info.Instance;
    }
  }
}

namespace BepInEx.Configuration
{
  public class ConfigFile
  {
    private static readonly ManualLogSource log = new("Config");
    private readonly string path;
    private readonly Dictionary<(string, string), string> text = new(), notes = new();

    public ConfigFile(string configPath)
    {
      path = configPath;
      string section = "";
      foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : [])
      {
        string line = raw.Trim();
        int eq = line.IndexOf('=');
        if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
        else if (eq > 0 && line[0] != '#') text[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
      }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
      Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Each call builds a new entry and reloads its value from the file text; BepInEx returns the
    /// entry already bound for the same section and key.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
    {
      var id = (section, key);
      notes[id] = description?.Description;
      var entry = new ConfigEntry<T>(this, id, description);
      T start = defaultValue;
      if (text.TryGetValue(id, out string stored))
      {
        try { start = (T)(typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(stored) : Convert.ChangeType(stored, typeof(T), CultureInfo.InvariantCulture)); }
        catch (Exception) { log.LogWarning($"{section}.{key}: cannot read \"{stored}\", using the default"); }
      }
      entry.Value = start;
      return entry;
    }

    internal void Store((string, string) id, object value)
    {
      text[id] = Convert.ToString(value, CultureInfo.InvariantCulture);
      Save();
    }

    public void Save()
    {
      var lines = new List<string>();
      foreach (var section in text.GroupBy(kv => kv.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
      {
        lines.Add($"[{section.Key}]\n");
        foreach (var kv in section.OrderBy(kv => kv.Key.Item2, StringComparer.Ordinal))
          lines.Add((notes.GetValueOrDefault(kv.Key) is { Length: > 0 } note ? "## " + note.Replace("\n", "\n## ") + "\n" : "") + $"{kv.Key.Item2} = {kv.Value}\n");
      }
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      File.WriteAllLines(path, lines);
    }
  }

  public sealed class ConfigEntry<T>
  {
    private readonly ConfigFile file;
    private readonly (string, string) id;
    private T value;

    internal ConfigEntry(ConfigFile file, (string, string) id, ConfigDescription description) => (this.file, this.id, Description) = (file, id, description);

    public ConfigDescription Description { get; }

    public T Value
    {
      get => value;
      // BepInEx returns early when the clamped value equals the current one; this stub stores the
      // value and rewrites the whole file on every set, including the initial set made by Bind.
      set
      {
        this.value = Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        file.Store(id, this.value);
      }
    }
  }

  public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
  {
    public string Description { get; } = description;
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
  }

  public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

  /// <summary>
  /// BepInEx throws when minValue is not below maxValue; this stub accepts any pair, so with min 10
  /// and max 5, a value of 7 clamps to 10.
  /// </summary>
  public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
  {
    public T MinValue { get; } = minValue;
    public T MaxValue { get; } = maxValue;
    public override object Clamp(object value) =>
      MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
  }

  public readonly struct KeyboardShortcut
  {
    private readonly KeyCode[] modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => (MainKey, this.modifiers) = (mainKey, modifiers);

    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();
    public bool IsDown() => MainKey != default && UnityEngine.Input.GetKeyDown(MainKey) && Modifiers.All(UnityEngine.Input.GetKey);
    public override string ToString() => MainKey == default ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));

    public static KeyboardShortcut Deserialize(string text)
    {
      try
      {
        KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
          .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
        return keys.Length == 0 ? default : new KeyboardShortcut(keys[^1], keys[..^1]);
      }
      catch (ArgumentException) { return default; }
    }
  }
}

namespace BepInEx.Logging
{
  public class ManualLogSource(string sourceName)
  {
    public string SourceName { get; } = sourceName;
    public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
    public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
    public void LogError(object data) => Logger.Write("Error", SourceName, data);
  }

  public static class Logger
  {
    public static readonly List<string> Lines = new();

    internal static void Write(string level, string source, object data)
    {
      string line = $"[{level}: {source}] {data}";
      lock (Lines) Lines.Add(line);
      System.Console.Out.WriteLine(line);
    }
  }
}
