// Stand-in for the Unity engine: canvases, UI widgets and their events, and text.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        /// <summary>
        /// Nothing raises this event in this stub, while Unity raises it just before canvases are
        /// rendered.
        /// </summary>
        public static event WillRenderCanvases willRenderCanvases;
        [field: SerializeField] public RenderMode renderMode { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        /// <summary>
        /// Only AddListener and Invoke exist here, while Unity's UnityEvent also has
        /// RemoveListener, RemoveAllListeners and listeners set in the inspector.
        /// </summary>
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// These settings are only stored here, while Unity's CanvasScaler uses them to rescale the
    /// canvas.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        [field: SerializeField] public ScaleMode uiScaleMode { get; set; }
        [field: SerializeField] public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        [field: SerializeField] public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour { }

    public abstract class Graphic : UIBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic { }

    public class Selectable : UIBehaviour
    {
    }

    /// <summary>
    /// Nothing here turns pointer or submit input into onClick.Invoke, as Unity's Button does.
    /// </summary>
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float min, max = 1f, current;
        [SerializeField] RectTransform handle;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => min; set { min = value; Set(current); } }
        public float maxValue { get => max; set { max = value; Set(current); } }
        public float value { get => current; set => Set(value); }
        public float normalizedValue => Mathf.InverseLerp(min, max, value);
        public RectTransform handleRect { get => handle; set { handle = value; Show(); } }
        void Set(float input)
        {
            float next = Mathf.Clamp(input, Mathf.Min(min, max), Mathf.Max(min, max));
            if (next == current) { Show(); return; }
            current = next;
            Show();
            onValueChanged.Invoke(next);
        }
        void Show()
        {
            if (handle) { handle.anchorMin = new Vector2(normalizedValue, 0f); handle.anchorMax = new Vector2(normalizedValue, 1f); }
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool on;
        /// <summary>
        /// This graphic is only stored here, while Unity's Toggle fades it in and out as isOn
        /// changes.
        /// </summary>
        [field: SerializeField] public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => on; set => Set(value, true); }
        void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(value);
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        [field: UnityEngine.SerializeField] public string text { get; set; } = "";
        [field: UnityEngine.SerializeField] public float fontSize { get; set; } = 36f;
        [field: UnityEngine.SerializeField] public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
