/*
 * PondMenu builds the editors' panels: a screen-space canvas carrying a GardenMenuCursor, and a
 * centred panel whose rows are placed by pixels down from its top. Objects are named after their
 * label text. Dispose hides the canvas at once, so the cursor count drops before the destroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace DradaFen.Pools;

/// <summary>
/// Each builder places its row by pixel offsets from the panel's top-left corner; Range and Option
/// move the caller's y down by Row, while Heading and Action take a fixed y.
/// </summary>
internal sealed class PondMenu : IDisposable
{
    private const float Width = 720, Row = 48;
    private readonly GameObject canvas;
    private readonly RectTransform panel;

    public PondMenu(float height)
    {
        canvas = new GameObject("PondMenu", typeof(RectTransform));
        Canvas c = canvas.AddComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 100 draws this canvas above overlay canvases with a lower sorting order.
        c.sortingOrder = 100;
        CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scale follows screen height alone: on a 1280×720 screen everything is drawn at 720 /
        // 1080 ≈ 0.67 of its reference size.
        scaler.matchWidthOrHeight = 1;
        canvas.AddComponent<GraphicRaycaster>();
        canvas.AddComponent<GardenMenuCursor>();
        GameObject box = new GameObject("Panel", typeof(RectTransform));
        box.AddComponent<Image>().color = new Color(.05f, .07f, .08f, .94f);
        panel = (RectTransform)box.transform;
        panel.SetParent(canvas.transform, false);
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, .5f);
        panel.sizeDelta = new Vector2(Width, height);
    }

    public TMP_Text Heading(string text, float y, float size = 20, float height = 40)
        => Text("Heading", text, 30, y, Width - 60, height, size, TextAlignmentOptions.Center, panel);

    public void Range(string label, float min, float max, float value, Action<float> set, Func<string> show, ref float y)
    {
        Text("Label", label, 30, y, 270, 40, 18, TextAlignmentOptions.Left, panel);
        // The 16 px track starts 12 px down, centring it in the 40 px row (12 + 8 = 20).
        GameObject track = Make(label, 310, y + 12, 260, 16, new Color(.2f, .24f, .25f), panel);
        GameObject handle = Make("Handle", 0, 0, 16, 0, new Color(.75f, .9f, .95f), (RectTransform)track.transform);
        Slider slider = track.AddComponent<Slider>();
        slider.handleRect = (RectTransform)handle.transform;
        slider.handleRect.pivot = new Vector2(.5f, 1);
        slider.minValue = min;
        slider.maxValue = max;
        slider.value = value;
        // The value column runs from 585 to 690, ending 30 px inside the panel's right edge.
        TMP_Text shown = Text(label + " value", show(), 585, y, Width - 615, 40, 18, TextAlignmentOptions.Left, panel);
        // show runs after set, so the label reflects whatever set stored, including any rounding
        // it applies.
        slider.onValueChanged.AddListener(v => { set(v); shown.text = show(); });
        y += Row;
    }

    public void Action(string label, float y, Action click)
    {
        // (720 - 440) / 2 = 140 centres the 440 px button.
        GameObject button = Make(label, (Width - 440) / 2, y, 440, 40, new Color(.16f, .3f, .32f), panel);
        Text("Text", label, 0, 0, 440, 40, 18, TextAlignmentOptions.Center, (RectTransform)button.transform);
        button.AddComponent<Button>().onClick.AddListener(() => click());
    }

    public void Option(string label, Func<bool> get, Action<bool> set, ref float y)
    {
        // The 28 px box sits 6 px down and its 18 px check 5 px in, both centred: 6 + 14 = 20 in
        // the row, 5 + 9 = 14 in the box.
        GameObject box = Make(label, 30, y + 6, 28, 28, new Color(.2f, .24f, .25f), panel);
        GameObject check = Make("Checkmark", 5, 5, 18, 18, new Color(.75f, .9f, .95f), (RectTransform)box.transform);
        Toggle toggle = box.AddComponent<Toggle>();
        toggle.graphic = check.GetComponent<Image>();
        toggle.isOn = get();
        toggle.onValueChanged.AddListener(v => set(v));
        Text("Label", label, 70, y, Width - 100, 40, 18, TextAlignmentOptions.Left, panel);
        y += Row;
    }

    public void Dispose()
    {
        // Unity's overloaded null check returns early once the canvas object has been destroyed.
        if (!canvas) return;
        canvas.SetActive(false);
        Object.Destroy(canvas);
    }

    private static RectTransform Place(GameObject o, float x, float y, float w, float h, RectTransform parent)
    {
        RectTransform r = (RectTransform)o.transform;
        r.SetParent(parent, false);
        // Anchor and pivot sit at the top-left corner, and Unity's y axis points up, so the
        // downward pixel offset is negated.
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(0, 1);
        r.anchoredPosition = new Vector2(x, -y);
        r.sizeDelta = new Vector2(w, h);
        return r;
    }

    private static GameObject Make(string name, float x, float y, float w, float h, Color color, RectTransform parent)
    {
        GameObject o = new GameObject(name, typeof(RectTransform));
        Place(o, x, y, w, h, parent);
        o.AddComponent<Image>().color = color;
        return o;
    }

    /// <summary>
    /// The text keeps TextMeshPro's default font and colour; only its text, size and alignment are
    /// set.
    /// </summary>
    private static TMP_Text Text(string name, string text, float x, float y, float w, float h, float size, TextAlignmentOptions align, RectTransform parent)
    {
        GameObject o = new GameObject(name, typeof(RectTransform));
        Place(o, x, y, w, h, parent);
        TextMeshProUGUI t = o.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.alignment = align;
        return t;
    }
}
