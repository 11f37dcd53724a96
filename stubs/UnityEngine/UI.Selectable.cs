// Engine stand-in (not Unity): selectable controls (Selectable, Button, Toggle and ToggleGroup, Slider, Scrollbar) with their
// state, their events and their transitions (tint or sprite of the target graphic), answering pointer and selection events.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f), pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f), disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        bool m_Interactable = true, m_Down, m_Inside, m_Selected;
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        Transition m_Transition = Transition.ColorTint;
        SpriteState m_SpriteState;

        public bool interactable { get => m_Interactable; set { if (m_Interactable == value) return; m_Interactable = value; if (!value && m_Selected) EventSystem.current?.SetSelectedGameObject(null); Refresh(); } }
        public Transition transition { get => m_Transition; set { m_Transition = value; Refresh(); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; Refresh(); } }
        public SpriteState spriteState { get => m_SpriteState; set { m_SpriteState = value; Refresh(); } }
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;

        protected override void Awake() { base.Awake(); if (targetGraphic == null) targetGraphic = GetComponent<Graphic>(); }
        protected override void OnEnable() { base.OnEnable(); Refresh(); }
        /// <summary>
        /// Only the pointer flags are reset on disable; m_Selected stays set and the target graphic
        /// keeps its last tint or sprite, whereas Unity's Selectable also clears the selection
        /// state and instantly restores a white tint or no override sprite.
        /// </summary>
        protected override void OnDisable() { m_Down = m_Inside = false; base.OnDisable(); }

        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.Allows(this, true);
        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            m_Down = true;
            Refresh();
        }
        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Down = false;
            Refresh();
        }
        public virtual void OnPointerEnter(PointerEventData eventData) { m_Inside = true; Refresh(); }
        public virtual void OnPointerExit(PointerEventData eventData) { m_Inside = false; Refresh(); }
        public virtual void OnSelect(BaseEventData eventData) { m_Selected = true; Refresh(); }
        public virtual void OnDeselect(BaseEventData eventData) { m_Selected = false; Refresh(); }

        /// <summary>Shows the current state (disabled, pressed, selected, highlighted, normal) on the target graphic.</summary>
        void Refresh()
        {
            if (!IsActive()) return;
            // The Animation transition does nothing in this stub; Unity's Selectable sets the
            // matching trigger on the object's Animator.
            int state = !IsInteractable() ? 4 : m_Down ? 2 : m_Selected ? 3 : m_Inside ? 1 : 0;
            if (m_Transition == Transition.ColorTint && targetGraphic != null)
            {
                var c = state == 4 ? m_Colors.disabledColor : state == 2 ? m_Colors.pressedColor : state == 3 ? m_Colors.selectedColor : state == 1 ? m_Colors.highlightedColor : m_Colors.normalColor;
                // The colour always fades over fadeDuration, even when the control is enabled;
                // Unity's Selectable switches instantly in that case.
                targetGraphic.CrossFadeColor(c * m_Colors.colorMultiplier, m_Colors.fadeDuration, true, true);
            }
            else if (m_Transition == Transition.SpriteSwap && targetGraphic is Image image)
                image.overrideSprite = state == 4 ? m_SpriteState.disabledSprite : state == 2 ? m_SpriteState.pressedSprite : state == 3 ? m_SpriteState.selectedSprite : state == 1 ? m_SpriteState.highlightedSprite : null;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool m_IsOn;
        ToggleGroup m_Group;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public ToggleGroup group
        {
            get => m_Group;
            set { if (m_Group != null) m_Group.UnregisterToggle(this); m_Group = value; if (value != null && IsActive()) value.RegisterToggle(this); if (value != null && m_IsOn && IsActive()) value.NotifyToggleOn(this); PlayEffect(); }
        }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        protected override void OnEnable() { base.OnEnable(); if (m_Group != null) m_Group.RegisterToggle(this); PlayEffect(); }
        protected override void OnDisable() { if (m_Group != null) m_Group.UnregisterToggle(this); base.OnDisable(); }

        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group != null && m_Group.isActiveAndEnabled && IsActive() && (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff)))
            {
                m_IsOn = true;
                m_Group.NotifyToggleOn(this, sendCallback);
            }
            PlayEffect();
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }
        /// <summary>
        /// The toggle's graphic always switches at once here; Unity's Toggle fades it over 0.1
        /// seconds unless its toggleTransition is None.
        /// </summary>
        void PlayEffect() { if (graphic != null) graphic.CrossFadeAlpha(m_IsOn ? 1f : 0f, 0f, true); }
        void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
    }

    public class ToggleGroup : UIBehaviour
    {
        readonly List<Toggle> m_Toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }

        public void RegisterToggle(Toggle toggle) { if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);
        /// <summary>
        /// A toggle that is not registered with this group passes through without any check, unlike
        /// Unity's ToggleGroup, which throws an ArgumentException.
        /// </summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var t in m_Toggles.ToArray())
            {
                if (t == toggle) continue;
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
            }
        }
        public bool AnyTogglesOn() => m_Toggles.Exists(t => t.isOn);
    }

    /// <summary>
    /// This stub's Slider takes no pointer dragging or keyboard moves; Unity's Slider changes its
    /// value through both.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public class SliderEvent : UnityEvent<float> { }

        float m_Value, m_Min, m_Max = 1f;
        bool m_Whole;
        RectTransform m_FillRect, m_HandleRect;
        Direction m_Direction;

        public float minValue { get => m_Min; set { m_Min = value; Set(m_Value, true); } }
        public float maxValue { get => m_Max; set { m_Max = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_Whole; set { m_Whole = value; Set(m_Value, true); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public virtual float value { get => m_Whole ? Mathf.Round(m_Value) : m_Value; set => Set(value, true); }
        float normalizedValue => Mathf.Approximately(m_Min, m_Max) ? 0f : Mathf.InverseLerp(m_Min, m_Max, value);
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Mathf.Min(m_Min, m_Max), Mathf.Max(m_Min, m_Max));
            if (m_Whole) v = Mathf.Round(v);
            if (m_Value == v) { UpdateVisuals(); return; }
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }
        void UpdateVisuals()
        {
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            float n = normalizedValue;
            if (m_FillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (reverse) min[axis] = 1f - n; else max[axis] = n;
                m_FillRect.anchorMin = min; m_FillRect.anchorMax = max;
            }
            if (m_HandleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = reverse ? 1f - n : n;
                m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public class ScrollEvent : UnityEvent<float> { }

        float m_Value, m_Size = 0.2f;
        RectTransform m_HandleRect;
        Direction m_Direction;

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        /// <summary>
        /// Set clamps the stored value to 0..1 here, whereas Unity's Scrollbar keeps the raw value
        /// so that elastic overshoot can pass the ends, and clamps only when placing the handle.
        /// </summary>
        public float value { get => m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp01(input);
            if (m_Value == v) return;
            m_Value = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }
        void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            Vector2 min = Vector2.zero, max = Vector2.one;
            float start = m_Value * (1f - m_Size);
            if (reverse) { min[axis] = 1f - start - m_Size; max[axis] = 1f - start; }
            else { min[axis] = start; max[axis] = start + m_Size; }
            m_HandleRect.anchorMin = min; m_HandleRect.anchorMax = max;
        }
    }
}
