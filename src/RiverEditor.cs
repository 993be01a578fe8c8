/*
 * Reads embedded WAV recordings into loudness-matched AudioClips and provides the on-screen editor
 * for one spring's river section. RiverEditor.Show closes other editors, loads the section's width
 * and depth into static fields and selects the spring for hoe tools. Update then builds the panel
 * lazily through EnsurePanel, and Page switches between the shaping page and the sound page.
 * Buttons edit a copy of the Route and pass it to Spring.Save, skipping it while Busy. Guiding
 * mode hides the panel and lets key presses extend the river at the player's feet, and RiverCursor
 * keeps the pointer free while the panel is open.
 */
namespace DradaFen;

using BepInEx;
using BepInEx.Bootstrap;
using DradaFen.Pools;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

internal static class RiverAudio {
    /// <summary>
    /// Keyed by recording number. A failed load is stored as null, so TryGetValue returns that null
    /// and the resource is not read again.
    /// </summary>
    static readonly Dictionary<int, AudioClip> Clips = [];

    internal static AudioClip Get(int number) {
        // Only 0, 1 and 2 name a recording. Other numbers return null without touching the cache.
        if (number < 0 || number > 2)
            return null;
        if (Clips.TryGetValue(number, out AudioClip cached)) return cached;
        try {
            // The number picks the resource suffix: 1 selects "MidSize", which is read as
            // "DradaFen.MidSize".
            string name = new[] { "Brook", "MidSize", "Large" }[number];
            using Stream input = typeof(Plugin).Assembly.GetManifestResourceStream("DradaFen." + name) ?? throw new FileNotFoundException("Embedded recording missing: " + name);
            using BinaryReader reader = new(input);
            // A RIFF file opens with its tag, a 32-bit total size, which is skipped, and the
            // "WAVE" form tag.
            if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("RIFF expected");
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("WAVE expected");
            int rate = 0;
            int channels = 0;
            int bits = 0;
            int format = 0;
            byte[] data = null;
            // Each chunk has a 4-character id and a 32-bit little-endian size. The loop stops once
            // fewer than 8 header bytes remain, and chunks other than "fmt " and "data" are
            // skipped.
            while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length) {
                string id = new(reader.ReadChars(4));
                int size = reader.ReadInt32();
                long next = reader.BaseStream.Position + size;
                if (size < 0 || next > reader.BaseStream.Length) throw new InvalidDataException("Truncated WAV");
                // Reads audio format, channel count, sample rate, byte rate (discarded), block
                // align (discarded) and bits per sample. Any extra fmt bytes are skipped by the
                // seek to next.
                if (id == "fmt ") { format = reader.ReadInt16(); channels = reader.ReadInt16(); rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16(); }
                if (id == "data") data = reader.ReadBytes(size);
                // RIFF pads an odd-sized chunk to an even length, so a 7-byte chunk ends one byte
                // after next. A later "data" chunk replaces an earlier one.
                reader.BaseStream.Position = next + size % 2;
            }
            // Only uncompressed PCM (format 1), mono, 16-bit is accepted, and so is only a file
            // that has a data chunk.
            if (format != 1 || channels != 1 || bits != 16 || rate <= 0 || data == null) throw new InvalidDataException("Expected mono 16-bit PCM");
            float[] samples = new float[data.Length / 2];
            double sum = 0;
            float peak = 0;
            // Each sample is two little-endian bytes. The short cast keeps the sign, and dividing
            // by 32768 maps it to -1 up to just under 1. Squares are summed for RMS and the
            // largest magnitude is kept as the peak.
            for (int i = 0; i < samples.Length; i++) { samples[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f; sum += samples[i] * samples[i]; peak = Math.Max(peak, Math.Abs(samples[i])); }
            double rms = Math.Sqrt(sum / Math.Max(1, samples.Length));
            // Gain is the smallest of 4, 0.045/RMS and 0.8/peak. With RMS 0.015 and peak 0.5 that
            // is min(4, 3, 1.6) = 1.6, so the peak limit wins. The 0.000001 floors avoid dividing
            // by zero, and a silent file gets gain 4.
            float gain = (float)Math.Min(4.0, Math.Min(0.045 / Math.Max(0.000001, rms), 0.8 / Math.Max(0.000001, peak)));
            for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
            Plugin.Log.LogInfo($"{name} loaded; loudness gain {gain:0.00}x");
            // A non-streamed mono clip at the file's sample rate, filled with the scaled samples.
            AudioClip clip = AudioClip.Create(name, samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return Clips[number] = clip;
        } catch (Exception e) { Plugin.Log.LogError($"Ambience {number}: {e.Message}"); Clips[number] = null; return null; }
    }

}

internal sealed class RiverEditor : MonoBehaviour {
    /// <summary>
    /// The section being edited. Update closes the editor once it is destroyed or not live, or once
    /// there is no local player.
    /// </summary>
    internal static Spring Target;
    /// <summary>
    /// Also read by RiverCursor, which frees the mouse while this is set.
    /// </summary>
    internal static bool Open;
    private static RiverEditor instance;
    /// <summary>
    /// On-foot mode: the panel is hidden but Target stays set, so Update reads the Add Point and
    /// Finish keys.
    /// </summary>
    private static bool guiding;
    /// <summary>
    /// Static, so the values outlive the component. Show resets width and depth from the route,
    /// while length keeps the last slider value.
    /// </summary>
    private static float width = 4f, depth = .8f, length = 48f;
    private static string status = "";
    /// <summary>
    /// Null means EnsurePanel must build a page. Page and Close dispose it and null it so the next
    /// build starts clean.
    /// </summary>
    private PondMenu menu;
    private TMPro.TMP_Text feedback;
    private bool appearance;

    void Awake() => instance = this;

    internal static void Show(Spring spring) {
        // Closing the hot spring and garden editors and this one first means only one panel is
        // open and any guiding mode ends.
        GardenIntegration.CloseEditors();
        HotSpringEditor.Close();
        Close();
        Target = spring;
        // Without a route the sliders start at 4 m wide and 0.8 m deep.
        width = spring.Route?.Width ?? 4;
        depth = spring.Route?.Depth ?? .8f;
        status = spring.Status;
        Open = true;
        RiverHoe.Select(spring);
        // Each Show starts on the shaping page.
        if (instance) { instance.appearance = false; instance.EnsurePanel(); }
    }

    internal static void Close() {
        Open = guiding = false;
        Target = null;
        // RiverHoe.Selected is left as it was, so the hoe tools keep working on the section after
        // the panel closes.
        if (instance) { instance.menu?.Dispose(); instance.menu = null; }
    }

    private static void Tell(string text) { status = text; if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text); }

    void Update() {
        // When the target is gone, an open panel or guiding mode is shut down before anything else
        // runs.
        if (!Target || !Player.m_localPlayer || !Target.Live) { if (Open || guiding) Close(); return; }
        if (Open) {
            EnsurePanel();
            // Together with RiverCursor, unlocking the cursor every frame keeps the pointer usable
            // while the panel is up.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (feedback) feedback.text = Target.Busy ? "Saving river..." : status;
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape)) Close();
        } else if (guiding && !InventoryGui.IsVisible() && !Menu.IsVisible() && !global::Console.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus())) {
            // Each Extend has already saved its stroke, so Finish only reports and closes.
            if (Plugin.Finish.Value.IsDown()) { Tell("River saved."); Close(); return; }
            if (Plugin.AddPoint.Value.IsDown()) {
                RiverHoe.Extend(Player.m_localPlayer.transform.position);
                // Extend may have created a continuation section and selected it, so Target
                // follows it and later presses extend the new section.
                if (RiverHoe.Selected) Target = RiverHoe.Selected;
            }
        }
    }

    /// <summary>
    /// The open page is disposed before the other one is built, because EnsurePanel builds nothing
    /// while menu is set.
    /// </summary>
    private void Page(bool next) { menu?.Dispose(); menu = null; appearance = next; EnsurePanel(); }

    private void EnsurePanel() {
        if (menu != null) return;
        if (appearance) { AppearancePanel(); return; }
        menu = new(970f);
        menu.Heading("ARCANE WATERS", 18, 30, 40);
        menu.Heading("Shape this section; extend as far as you wish with the hoe.", 65);
        float y = 120;
        // Sliders snap values: width to 0.5 m (4.3 becomes 4.5), depth to 0.1 m and length to 2 m
        // steps (45.2 becomes 46). Range advances y by reference.
        menu.Range("Channel width", 2, 12, width, v => width = Mathf.Round(v * 2) / 2, () => width.ToString("0.0") + " m", ref y);
        menu.Range("Riverbed depth", .4f, 8, depth, v => depth = Mathf.Round(v * 10) / 10, () => depth.ToString("0.0") + " m", ref y);
        menu.Range("Automatic downhill section", 4, 96, length, v => length = Mathf.Round(v / 2) * 2, () => length.ToString("0") + " m", ref y);
        // Edits a copy, so Target.Route itself stays as it is until Save. A route-less section is
        // ignored, and a failed save shows the spring's own status.
        menu.Action("Apply width and depth", y, () => { if (Target && !Target.Busy) { Route r = Target.Route?.Copy(); if (r == null) return; r.Width = width; r.Depth = depth; status = Target.Save(r) ? "Section updated." : Target.Status; } });
        y += 48;
        menu.Action("Create downhill section", y, () => Generate(length));
        y += 48;
        menu.Action("Select section for hoe tools", y, () => { RiverHoe.Select(Target); Tell("River Start chooses a branch. Alt + mouse wheel resizes trench reach. Configure River adjusts width."); Close(); });
        y += 48;
        // Clears Open without calling Close, so Target survives for guiding. The menu is disposed
        // here because EnsurePanel only rebuilds it while Open.
        menu.Action("Guide on foot (" + Plugin.AddPoint.Value.ToString() + ")", y, () => { RiverHoe.Select(Target); Open = false; guiding = true; menu.Dispose(); menu = null; Tell(Plugin.AddPoint.Value + ": extend at your feet. " + Plugin.Finish.Value + ": finish."); });
        y += 48;
        menu.Action("Undo last segment in this section", y, () => { RiverHoe.Select(Target); RiverHoe.Undo(); status = Target.Status; });
        y += 48;
        // Looks up the stone by the player's position. AtSection does not check Live, and
        // OpenSection then does the edit-permission check.
        menu.Action("Configure nearby River Ambience Stone", y, () => {
            Vector3 p = Player.m_localPlayer.transform.position;
            if (RiverGardens.AtSection(p)) {
                Close();
                if (!RiverGardens.OpenSection(p)) Tell("Move closer to the River Ambience Stone.");
            } else status = "Place a River Ambience Stone from Hammer > Arcane Natural Waters beside this river.";
        });
        y += 48;
        menu.Action("River sound, whitewater and muddy bed", y, () => Page(true));
        y += 48;
        // Picks the closest hot spring, by squared distance, among those GardenIntegration.CanEdit
        // allows for its pond.
        menu.Action("Configure nearby hot spring", y, () => {
            HotSpring spring = null;
            float best = float.MaxValue;
            foreach (HotSpring h in HotSpring.All)
                if (h && GardenIntegration.CanEdit(h.Pond)) { float d = (h.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude; if (d < best) { best = d; spring = h; } }
            if (spring) HotSpringEditor.Show(spring);
            else status = "Place an Arcane Hot Spring from Hammer > Arcane Natural Waters, or move closer to its control stone.";
        });
        y += 48;
        menu.Heading("River Ambience Stones control sounds and fireflies along 20 m of river.\nNew branches have independent settings. Hoe: Configure River, End River Branch, Reopen River End.", y, 18, 104);
        y += 108;
        // Kept so Update can refresh this line with the status or the saving message every frame.
        feedback = menu.Heading(status, y, 17);
        menu.Action("Close", 912, Close);
    }

    private void AppearancePanel() {
        // Sliders change this copy only. Leaving the page without saving discards it, and with no
        // route the shaping page is shown instead.
        Route r = Target.Route?.Copy();
        if (r == null) { appearance = false; EnsurePanel(); return; }
        menu = new(820f);
        menu.Heading("ARCANE WATERS", 18, 30, 40);
        menu.Heading("Sound and appearance - this river section", 65, 20, 48);
        float y = 120;
        menu.Range("River volume", 0, 1, r.Volume, v => r.Volume = v, () => Mathf.RoundToInt(r.Volume * 100) + "%", ref y);
        string[] sounds = ["Automatic by width", "Brook", "Mid-Size River", "Large River"];
        // Sound runs from -1 to 2, and -1 means automatic. The label indexes sounds at Sound + 1,
        // so 0 shows "Brook".
        menu.Range("River sound", -1, 2, r.Sound, v => r.Sound = Mathf.RoundToInt(v), () => sounds[r.Sound + 1], ref y);
        menu.Range("River whitewater", 0, 1, r.Whitewater, v => r.Whitewater = v, () => Mathf.RoundToInt(r.Whitewater * 100) + "%", ref y);
        // A two-position slider: values at or above 0.5 turn the dirt bed on.
        menu.Range("Native dirt riverbed", 0, 1, r.Mud ? 1 : 0, v => r.Mud = v >= .5f, () => r.Mud ? "On" : "Off", ref y);
        // Copies only the appearance from r onto a fresh copy of the current route, so width or
        // depth saved in the meantime is kept.
        menu.Action("Save sound and appearance", y, () => { if (Target && !Target.Busy) { Route u = Target.Route?.Copy(); if (u == null) return; u.CopyAppearance(r); status = Target.Save(u) ? "Sound and appearance saved." : Target.Status; } });
        y += 48;
        menu.Heading("Automatic sound: under 4 m = Brook; 4 to under 8 m = Mid-Size; 8-12 m = Large. Whitewater increases on steeper reaches at every width. Volume 0 mutes. Local audio and River Ambience Stone volume also apply.\n\nHoe > Smooth River Banks softens an 8 m area. Undo Bank Smoothing reverses the last stroke. At a join, select and smooth each adjoining section.", y, 18, 168);
        y += 174;
        feedback = menu.Heading(status, y, 17);
        menu.Action("Back to river shaping", 710, () => Page(false));
        menu.Action("Close", 760, Close);
    }

    /// <summary>
    /// Trace builds a downhill route of the given length with the current slider width and depth,
    /// and writes its message to status. The section's existing sound and appearance are carried
    /// onto it.
    /// </summary>
    private void Generate(float metres) {
        if (!Target || Target.Busy) return;
        Route r = Target.Trace(metres, width, depth, out status);
        if (r != null) {
            if (Target.Route != null) r.CopyAppearance(Target.Route);
            if (!Target.Save(r)) status = Target.Status;
        }
    }

    /// <summary>
    /// Close also disposes the menu, so no panel outlives the component.
    /// </summary>
    void OnDestroy() { Close(); instance = null; }
}

/// <summary>
/// Runs after the game's own mouse capture update and frees the cursor again while the panel is
/// open.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class RiverCursor { static void Postfix() { if (RiverEditor.Open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; } } }
