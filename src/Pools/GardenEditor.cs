/*
 * GardenEditor is the River Ambience Stone's panel: river audio, garden ambience and fireflies.
 * Opening it closes the river and hot spring editors. It edits a copy of the piece's settings and
 * closes on a successful save, on Cancel, on Escape, or once the piece can no longer be edited.
 */
using UnityEngine;

namespace DradaFen.Pools;

internal sealed class GardenEditor : MonoBehaviour
{
    private static GardenPiece target;
    private static GardenSettings settings;
    private static PondMenu menu;

    internal static void Open(GardenPiece piece)
    {
        RiverEditor.Close();
        HotSpringEditor.Close();
        Close();
        target = piece;
        GardenSettings s = settings = GardenIntegration.Settings(piece);
        menu = new PondMenu(600);
        menu.Heading("ARCANE WATERS", 18, 30, 40);
        menu.Heading("River Ambience Stone", 65, 23, 40);
        float y = 120;
        menu.Range("River volume", 0, 1, s.WaterfallVolume, v => s.WaterfallVolume = v, () => Percent(s.WaterfallVolume), ref y);
        menu.Range("River distance", 5, 100, s.WaterfallRange, v => s.WaterfallRange = Mathf.Round(v), () => s.WaterfallRange.ToString("0") + " m", ref y);
        menu.Range("Garden ambience", 0, 7, s.Track, v => s.Track = Mathf.RoundToInt(v), () => s.Track == 0 ? "Off" : "Night ambience " + s.Track.ToString("000"), ref y);
        menu.Range("Garden ambience volume", 0, 1, s.Volume, v => s.Volume = v, () => Percent(s.Volume), ref y);
        menu.Range("Fireflies", 0, 100, s.Fireflies, v => s.Fireflies = Mathf.RoundToInt(v), () => s.Fireflies.ToString(), ref y);
        menu.Option("Fireflies / garden ambience at night only", () => s.NightOnly, v => s.NightOnly = v, ref y);
        menu.Heading("Covers the river within 10 m each way of the stone.", y, 17, 40);
        menu.Action("Save", 490, Save);
        menu.Action("Cancel", 540, Close);
    }

    internal static void Close()
    {
        menu?.Dispose();
        menu = null;
        target = null;
        settings = null;
    }

    internal static void KeepCursor()
    {
        if (menu == null) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    private static string Percent(float value) => Mathf.RoundToInt(value * 100) + "%";

    private static void Save()
    {
        if (GardenIntegration.Save(target, settings)) Close();
        else Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Unable to save: check access to this river.");
    }

    private void Update()
    {
        if (menu != null && (!GardenIntegration.CanEdit(target) || UnityEngine.Input.GetKeyDown(KeyCode.Escape))) Close();
    }
}
