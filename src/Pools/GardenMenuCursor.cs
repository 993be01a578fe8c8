/*
 * GardenMenuCursor keeps a count of enabled menu instances. While that count is above zero, it
 * forces an unlocked, visible cursor on enable, every LateUpdate, before each canvas render, and
 * after the camera's mouse capture, which is patched at the lowest priority.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DradaFen.Pools;

/// <summary>Keeps the existing Unity cursor visible while our isolated editor is open.</summary>
public sealed class GardenMenuCursor : MonoBehaviour
{
    private static int openCount;
    public static bool IsOpen => openCount > 0;
    private void OnEnable()
    {
        openCount++;
        Canvas.willRenderCanvases += Keep;
        Keep();
    }
    private void OnDisable()
    {
        // The count is clamped at zero, so an unmatched disable cannot make IsOpen wrong later.
        openCount = Mathf.Max(0, openCount - 1);
        Canvas.willRenderCanvases -= Keep;
    }
    private void LateUpdate() => Keep();
    public static void Keep()
    {
        if (!IsOpen) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        Cursor.visible = true;
    }
}

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
internal static class GardenMenuCapture
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix() => GardenMenuCursor.Keep();
}
