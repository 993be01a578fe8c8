/*
 * Adds Harmony postfixes that keep the cursor free and hide Escape presses from the game while a
 * garden menu is open. Adds a static bridge that other add-ons use to read pond settings, save
 * edits, query water heights and compute shape boundaries. GardenLifecycle.Configure prepares a
 * pond prefab so that it shows one visual at every wear state and can be removed. At runtime, the
 * same component checks every half second and destroys instances whose stored health is exactly
 * zero.
 */
using System;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using DradaFen;
using Object = UnityEngine.Object;

namespace DradaFen.Pools;

/// <summary>
/// Runs after the camera's mouse-capture update, so the editor's cursor state replaces whatever
/// that method just set.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class GardenCursor
{
    private static void Postfix() => GardenEditor.KeepCursor();
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown), typeof(KeyCode), typeof(bool))]
internal static class GardenEscape
{
    /// <summary>
    /// Only Escape is changed, and only while at least one GardenMenuCursor is enabled. While that
    /// holds, every caller of GetKeyDown(Escape) gets false, and all other keys pass through
    /// unchanged.
    /// </summary>
    private static void Postfix(KeyCode key, ref bool __result)
    {
        if (key == KeyCode.Escape && GardenMenuCursor.IsOpen) __result = false;
    }
}

/// <summary>Public bridge for optional add-ons; no mutable subsystem access.</summary>
public static class GardenIntegration
{
    public static GardenSettings Settings(GardenPiece pond) => pond.Settings.Copy();
    public static GardenSettings GroupSettings(GardenPiece pond) => PondNetwork.GroupSettings(pond).Copy();
    /// <summary>
    /// Unity's bool conversion makes a null or destroyed pond report not live, not editable and not
    /// saved, instead of reaching its members.
    /// </summary>
    public static bool IsLive(GardenPiece pond) => pond && pond.Live;
    public static bool CanEdit(GardenPiece pond) => pond && pond.CanEdit();
    public static bool Save(GardenPiece pond, GardenSettings settings)
        => pond && pond.Save(settings);
    public static bool Save(GardenPiece pond, GardenSettings settings, string controllerData)
    {
        // A null or over-256-character controllerData is rejected before anything is saved.
        // PendingControllerData is only set after the settings save succeeds.
        if (controllerData == null || controllerData.Length > 256 || !Save(pond, settings)) return false;
        pond.PendingControllerData = controllerData;
        return true;
    }
    public static float WaterHeight(GardenPiece pond) => pond.WaterHeight;
    public static float WaterLevel(Vector3 point) => PondNetwork.WaterLevel(point);
    public static float Distance(GardenPiece pond, Vector3 world)
    {
        // The world point is taken into the pond's local frame, so the distance includes the
        // pond's position, rotation and scale.
        Vector3 p = pond.transform.InverseTransformPoint(world);
        return (float)PondMath.Distance(pond.Shape, p.x, p.z, pond.Settings.Width);
    }
    public static Vector3 Boundary(int shape, float width, float angle, float fraction)
    {
        // The angle is in radians, and z is stretched by the shape's aspect. For example, if
        // Radius returns 1 and Aspect returns 1, then width 4 and fraction 0.5 at angle 0 give
        // radius 1, so the point is (1, 0, 0).
        float radius = (float)PondMath.Radius(shape, angle) * width * 0.5f * fraction;
        return new(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius * (float)PondMath.Aspect(shape));
    }
    public static GameObject WhiteSittingStone(Transform parent) => GardenModels.Model("rock_001", parent, 1f, false);
    public static void CloseEditors() => GardenEditor.Close();
}

public sealed class GardenLifecycle : MonoBehaviour
{
    /// <summary>
    /// Every wear state points at the same visual, and the wet and snow variants are cleared, so
    /// the piece looks the same at any health. No fragments are produced, and missing support or
    /// roof causes no wear. Configure expects the root to already have WearNTear and Piece.
    /// </summary>
    internal static void Configure(GameObject root, GameObject visual)
    {
        WearNTear wear = root.GetComponent<WearNTear>();
        wear.m_new = wear.m_worn = wear.m_broken = visual;
        wear.m_wet = null; wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null;
        wear.m_autoCreateFragments = false;
        wear.m_fragmentRoots = Array.Empty<GameObject>();
        wear.m_nonSolidRenderers.Clear();
        wear.m_noSupportWear = wear.m_noRoofWear = false;
        root.GetComponent<Piece>().m_canBeRemoved = true;
        root.AddComponent<GardenLifecycle>();
    }

    /// <summary>
    /// The first check runs immediately, and further checks follow every 0.5 s for the object's
    /// lifetime.
    /// </summary>
    private void Start() => InvokeRepeating(nameof(CleanupPreviouslyRemoved), 0, 0.5f);

    private void CleanupPreviouslyRemoved()
    {
        ZNetView view = GetComponent<ZNetView>();
        // Once the network view is gone or invalid, polling stops for good.
        if (!view || !view.IsValid()) { CancelInvoke(); return; }
        // Only the owner issues the destroy, so a single client removes the piece. Health defaults
        // to 1 when unset, so new pieces survive.
        if (view.IsOwner()
            && GardenHealth.IsPreviouslyRemoved(view.GetZDO().GetFloat(ZDOVars.s_health, 1f))
            && ZNetScene.instance)
            ZNetScene.instance.Destroy(gameObject);
    }
}

internal static class GardenHealth
{
    internal static bool IsPreviouslyRemoved(float health) => health == 0f;
}
