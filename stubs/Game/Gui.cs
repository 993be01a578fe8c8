// Stand-in for the game: camera, game input, cursor, hud, menus, console, chat and on-screen messages.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void LateUpdate() => UpdateMouseCapture();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public static class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get => Cursor.lockState; set => Cursor.lockState = value; }
    public static void Show() => Cursor.visible = true;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public string m_hoverText = "";
    void Awake() => instance = this;

    void Update()
    {
        Player player = Player.m_localPlayer;
        GameObject hover = player ? player.GetHoverObject() : null;
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverText = hoverable != null ? hoverable.GetHoverText() : "";
    }

    /// <summary>
    /// This always returns false here, while the game's Hud reports whether its build-piece
    /// selection window is open.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
}

public abstract class ToggledWindow : MonoBehaviour
{
    public bool m_visible;
    protected abstract KeyCode Toggle { get; }
    void Update() { if (ZInput.GetKeyDown(Toggle)) m_visible = !m_visible; }
}

public class InventoryGui : ToggledWindow
{
    public static InventoryGui instance;
    protected override KeyCode Toggle => KeyCode.Tab;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class Menu : ToggledWindow
{
    public static Menu instance;
    protected override KeyCode Toggle => KeyCode.Escape;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class Console : ToggledWindow
{
    public static Console instance;
    protected override KeyCode Toggle => KeyCode.F5;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

public class Chat : ToggledWindow
{
    public static Chat instance;
    protected override KeyCode Toggle => KeyCode.Return;
    void Awake() => instance = this;
    public bool HasFocus() => m_visible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public string m_lastCenterMessage = "";
    void Awake() => instance = this;

    /// <summary>
    /// This stub only records centre messages, and amount and icon are ignored, while the game
    /// shows every message type on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (type == MessageType.Center) m_lastCenterMessage = text;
    }
}
