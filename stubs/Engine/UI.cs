// Stand-in for the Unity engine: canvases, UI widgets and their events, the event system and text.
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
        public static event WillRenderCanvases willRenderCanvases;
        [field: SerializeField] public RenderMode renderMode { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }
        [field: SerializeField] public bool overrideSorting { get; set; }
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
        public void RemoveListener(UnityAction call) => calls.RemoveAll(c => c == call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.RemoveAll(c => c == call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { foreach (var call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;
        void OnEnable() => systems.Add(this);
        void OnDisable() => systems.Remove(this);
    }

    public class StandaloneInputModule : UIBehaviour { }
}

namespace UnityEngine.UI
{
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
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float min, max = 1f, current;
        [SerializeField] bool whole;
        [SerializeField] RectTransform fill, handle;
        [SerializeField] Direction way;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => min; set { min = value; Set(current, true); } }
        public float maxValue { get => max; set { max = value; Set(current, true); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); } }
        public float value { get => whole ? Mathf.Round(current) : current; set => Set(value, true); }
        public float normalizedValue => Mathf.InverseLerp(min, max, value);
        public RectTransform fillRect { get => fill; set { fill = value; Show(); } }
        public RectTransform handleRect { get => handle; set { handle = value; Show(); } }
        public Direction direction { get => way; set { way = value; Show(); } }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, Mathf.Min(min, max), Mathf.Max(min, max));
            if (whole) next = Mathf.Round(next);
            if (next == current) { Show(); return; }
            current = next;
            Show();
            if (notify) onValueChanged.Invoke(next);
        }
        void Show()
        {
            bool vertical = way >= Direction.BottomToTop;
            float n = way == Direction.RightToLeft || way == Direction.TopToBottom ? 1f - normalizedValue : normalizedValue;
            if (fill) { fill.anchorMin = Vector2.zero; fill.anchorMax = vertical ? new Vector2(1f, n) : new Vector2(n, 1f); }
            if (handle) { handle.anchorMin = vertical ? new Vector2(0f, n) : new Vector2(n, 0f); handle.anchorMax = vertical ? new Vector2(1f, n) : new Vector2(n, 1f); }
        }
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool on;
        [field: SerializeField] public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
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
        [field: UnityEngine.SerializeField] public bool richText { get; set; } = true;
        [field: UnityEngine.SerializeField] public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
