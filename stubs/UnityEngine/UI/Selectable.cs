// Plain stand-in for the Unity engine: UI controls hold their state and fire their events; the host calls the pointer handlers.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor;
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        /// <summary>
        /// One selection is shared by all controls and held here, not by an EventSystem as in
        /// Unity.
        /// </summary>
        internal static Selectable selected;
        bool m_Interactable = true, inside, down;
        public ColorBlock colors = new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f) };

        public bool interactable { get => m_Interactable; set { if (m_Interactable != value) { m_Interactable = value; Transition(); } } }
        /// <summary>
        /// Only the control's own flag counts, unlike Unity, which also gives false when an
        /// enclosing CanvasGroup is not interactable.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;

        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled : down ? SelectionState.Pressed : selected == this ? SelectionState.Selected
            : inside ? SelectionState.Highlighted : SelectionState.Normal;

        void Transition() { if (IsActive()) DoStateTransition(currentSelectionState, false); }
        /// <summary>
        /// Has no effect here, where Unity tints the target graphic by the ColorBlock or swaps
        /// sprites or animation states.
        /// </summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant) { }

        public virtual void Select()
        {
            var old = selected;
            selected = this;
            old?.Transition();
            Transition();
        }

        public virtual void OnDeselect(BaseEventData eventData) { if (selected == this) { selected = null; Transition(); } }

        /// <summary>
        /// Any pointer button presses and nothing is selected, unlike Unity, which reacts to the
        /// left button only and selects the control.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { down = true; Transition(); }
        public virtual void OnPointerUp(PointerEventData eventData) { down = false; Transition(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { inside = true; Transition(); }
        public virtual void OnPointerExit(PointerEventData eventData) { inside = false; Transition(); }

        protected override void OnEnable() { base.OnEnable(); DoStateTransition(currentSelectionState, true); }
        protected override void OnDisable()
        {
            inside = down = false;
            if (selected == this) selected = null;
            DoStateTransition(SelectionState.Normal, true);
            base.OnDisable();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>
        /// Any pointer button clicks, unlike Unity, which takes the left button only.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool m_IsOn;

        public bool isOn { get => m_IsOn; set { if (m_IsOn != value) { m_IsOn = value; onValueChanged.Invoke(value); } } }
        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        float m_Value, m_MinValue, m_MaxValue = 1;
        public bool wholeNumbers;

        public float minValue { get => m_MinValue; set { m_MinValue = value; this.value = m_Value; } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; this.value = m_Value; } }
        public virtual float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp(wholeNumbers ? MathF.Round(value) : value, m_MinValue, m_MaxValue);
                if (v != m_Value) { m_Value = v; onValueChanged.Invoke(v); }
            }
        }
        public void SetValueWithoutNotify(float v) => m_Value = Mathf.Clamp(v, m_MinValue, m_MaxValue);
    }

    public class Scrollbar : Selectable
    {
        public class ScrollEvent : UnityEvent<float> { }
        public ScrollEvent onValueChanged = new ScrollEvent();
        float m_Value;
        public float size = 0.2f;
        public float value { get => m_Value; set { float v = Mathf.Clamp01(value); if (v != m_Value) { m_Value = v; onValueChanged.Invoke(v); } } }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        public class DropdownEvent : UnityEvent<int> { }
        public DropdownEvent onValueChanged = new DropdownEvent();
        public Text captionText;
        List<OptionData> m_Options = new List<OptionData>();
        int m_Value;

        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public int value
        {
            get => m_Value;
            set
            {
                int v = Math.Clamp(value, 0, Math.Max(0, m_Options.Count - 1));
                if (v != m_Value) { m_Value = v; RefreshShownValue(); onValueChanged.Invoke(v); }
            }
        }
        public void RefreshShownValue() { if (captionText != null) captionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text : ""; }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public Text textComponent;
        string m_Text = "";
        int anchor, focus;

        public string text { get => m_Text; set { value ??= ""; if (m_Text != value) { m_Text = value; ForceLabelUpdate(); onValueChanged.Invoke(value); } } }
        int Clamp(int p) => Math.Clamp(p, 0, m_Text.Length);
        public int caretPosition { get => focus; set => anchor = focus = Clamp(value); }
        public int selectionAnchorPosition { get => anchor; set => anchor = Clamp(value); }
        public int selectionFocusPosition { get => focus; set => focus = Clamp(value); }
        public void ForceLabelUpdate() { if (textComponent != null) textComponent.text = m_Text; }
        public bool isFocused => selected == this;     // selected, the system keyboard types into it
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) Select(); }
    }

    // The content moves within the viewport (the ScrollRect's own rectangle if none): a normalized position of 0 shows
    // the content's left or bottom edge, 1 its right or top edge, as in Unity.
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content, viewport;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // along the axis, in the view's space: where the content starts and its size, where the view starts and its size
        (float cmin, float csize, float vmin, float vsize) Bounds(int axis)
        {
            Rect c = content.rect, v = View.rect;
            float a = View.InverseTransformPoint(content.TransformPoint(new Vector3(c.x, c.y, 0)))[axis];
            float b = View.InverseTransformPoint(content.TransformPoint(new Vector3(c.x + c.width, c.y + c.height, 0)))[axis];
            return (Mathf.Min(a, b), Mathf.Abs(b - a), axis == 0 ? v.x : v.y, axis == 0 ? v.width : v.height);
        }

        float GetNormalized(int axis)
        {
            var (cmin, csize, vmin, vsize) = Bounds(axis);
            if (csize <= vsize) return vmin > cmin ? 1 : 0;
            return (vmin - cmin) / (csize - vsize);
        }

        void SetNormalized(float value, int axis)
        {
            var (cmin, csize, vmin, vsize) = Bounds(axis);
            var move = Vector3.zero;
            move[axis] = vmin - value * (csize - vsize) - cmin;
            content.position += View.TransformVector(move);
        }

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }
    }
}
