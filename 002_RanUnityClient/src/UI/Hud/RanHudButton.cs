using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The HUD's press button: a face, an optional icon and an optional caption. Pressed fires on
    /// the pointer going down, Released on it coming up, so a skill slot can aim between the two.
    /// A disabled button swallows the press and says why.
    /// </summary>
    public sealed class RanHudButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
        IPointerExitHandler, IPointerEnterHandler
    {
        const float PressedScale = 0.94f;
        static readonly Color DisabledTint = new Color(0.55f, 0.55f, 0.55f, 0.75f);

        public string Id;
        /// <summary>The caller's own index for the button (a bag cell, an equipment slot).</summary>
        public int Slot;
        /// <summary>Said when a disabled button is pressed; null says nothing.</summary>
        public string DisabledReason;
        /// <summary>A cooling button normally swallows presses; the skill bar wants them anyway.</summary>
        public bool NotifyPressWhileCooling;
        public float LongPressSeconds = 0.55f;

        public event Action Pressed;
        public event Action Released;
        public event Action LongPressed;
        public event Action RightPressed;
        public event Action HoverEntered;
        public event Action HoverExited;

        public Image Face { get; private set; }
        public Image Icon { get; private set; }
        public Text Label { get; private set; }

        Color faceColor = Color.white;
        bool interactable = true;
        // What Init found on the icon, so a slot emptied later goes back to its placeholder art.
        Sprite placeholder;
        Color placeholderColor = Color.white;
        bool placeholderEnabled;
        Vector2 iconMin, iconMax, iconOffMin, iconOffMax;
        // int.MinValue while no press is held (mouse ids are negative); the pointer id of the press otherwise.
        int pressPointer = int.MinValue;
        float downAt = -1f;
        bool longFired;
        float coolEnd, coolLength;
        Image coolShade;
        Text coolText;

        public void Init(Image face, Image icon = null, Text label = null)
        {
            Face = face;
            Icon = icon;
            Label = label;
            if (face != null) { faceColor = face.color; face.raycastTarget = true; }
            if (icon != null)
            {
                placeholder = icon.sprite;
                placeholderColor = icon.color;
                placeholderEnabled = icon.enabled;
                RectTransform r = icon.rectTransform;
                iconMin = r.anchorMin; iconMax = r.anchorMax; iconOffMin = r.offsetMin; iconOffMax = r.offsetMax;
            }
            Paint();
        }

        public bool Interactable
        {
            get => interactable;
            set
            {
                if (interactable == value) return;
                interactable = value;
                if (!value) CancelPress();
                Paint();
            }
        }

        public void SetFaceColor(Color colour)
        {
            faceColor = colour;
            Paint();
        }

        /// <summary>Puts the icon back to the art, tint and rect it was built with.</summary>
        public void RestorePlaceholder()
        {
            if (Icon == null) return;
            Icon.sprite = placeholder;
            Icon.color = placeholderColor;
            Icon.enabled = placeholderEnabled;
            FillIcon(false);
        }

        /// <summary>Real item or skill art fills the face edge to edge; the placeholder keeps its own inset rect.</summary>
        public void FillIcon(bool hasArt)
        {
            if (Icon == null) return;
            RectTransform r = Icon.rectTransform;
            if (hasArt)
            {
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
            }
            else
            {
                r.anchorMin = iconMin; r.anchorMax = iconMax; r.offsetMin = iconOffMin; r.offsetMax = iconOffMax;
            }
        }

        /// <summary>Starts the cooldown sweep: remaining seconds out of a sweep of the given length.</summary>
        public void ShowCooldown(float remaining, float sweepLength)
        {
            coolLength = Mathf.Max(remaining, sweepLength);
            coolEnd = remaining > 0f ? Time.unscaledTime + remaining : 0f;
            TickCooldown();
        }

        bool Cooling => coolEnd > Time.unscaledTime;

        /// <summary>A press made by another control (the item dock): the same path as a tap.</summary>
        public void FirePressed()
        {
            if (!Accepts()) return;
            Pressed?.Invoke();
            Released?.Invoke();
        }

        /// <summary>Mouse pointers have negative ids; fingers count from zero.</summary>
        public static bool IsMousePointer(PointerEventData e) => e != null && e.pointerId < 0;

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Right)
            {
                if (interactable) RightPressed?.Invoke();
                return;
            }
            if (e.button != PointerEventData.InputButton.Left || pressPointer != int.MinValue) return;
            if (!Accepts()) return;
            pressPointer = e.pointerId;
            downAt = Time.unscaledTime;
            longFired = false;
            transform.localScale = Vector3.one * PressedScale;
            Pressed?.Invoke();
        }

        public void OnPointerUp(PointerEventData e)
        {
            if (e.pointerId != pressPointer) return;
            bool fire = !longFired;
            CancelPress();
            // A hold that already fired LongPressed does not also count as a tap.
            if (fire) Released?.Invoke();
        }

        public void OnPointerEnter(PointerEventData e)
        {
            if (IsMousePointer(e)) HoverEntered?.Invoke();
        }

        public void OnPointerExit(PointerEventData e)
        {
            if (IsMousePointer(e)) HoverExited?.Invoke();
        }

        bool Accepts()
        {
            if (!interactable)
            {
                RanInputBlockNotice.Say(DisabledReason);
                return false;
            }
            return !Cooling || NotifyPressWhileCooling;
        }

        void CancelPress()
        {
            pressPointer = int.MinValue;
            downAt = -1f;
            transform.localScale = Vector3.one;
        }

        void OnDisable()
        {
            // A press cut off by hiding the button must not leave it shrunk or armed.
            if (pressPointer != int.MinValue) CancelPress();
        }

        void Update()
        {
            if (downAt >= 0f && !longFired && LongPressed != null && Time.unscaledTime - downAt >= LongPressSeconds)
            {
                longFired = true;
                LongPressed();
            }
            if (coolShade != null) TickCooldown();
        }

        void TickCooldown()
        {
            float left = coolEnd - Time.unscaledTime;
            if (left <= 0f && coolShade == null) return;
            if (coolShade == null) BuildCooldown();
            bool on = left > 0f;
            if (coolShade.gameObject.activeSelf != on) coolShade.gameObject.SetActive(on);
            if (coolText.gameObject.activeSelf != on) coolText.gameObject.SetActive(on);
            if (!on) return;
            coolShade.fillAmount = coolLength > 0f ? Mathf.Clamp01(left / coolLength) : 0f;
            coolText.text = left >= 1f ? Mathf.CeilToInt(left).ToString() : left.ToString("0.0");
        }

        void BuildCooldown()
        {
            var go = new GameObject("Cooldown", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            coolShade = go.GetComponent<Image>();
            coolShade.sprite = Face != null ? Face.sprite : null;
            coolShade.color = new Color(0f, 0f, 0f, 0.6f);
            coolShade.type = Image.Type.Filled;
            coolShade.fillMethod = Image.FillMethod.Radial360;
            coolShade.fillOrigin = (int)Image.Origin360.Top;
            coolShade.fillClockwise = false;
            coolShade.raycastTarget = false;

            var tgo = new GameObject("CooldownSecs", typeof(RectTransform), typeof(Text));
            tgo.transform.SetParent(transform, false);
            var trt = (RectTransform)tgo.transform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one; trt.offsetMin = trt.offsetMax = Vector2.zero;
            coolText = tgo.GetComponent<Text>();
            coolText.font = Label != null ? Label.font : RanFont.Main;
            coolText.alignment = TextAnchor.MiddleCenter;
            coolText.color = Color.white;
            coolText.resizeTextForBestFit = true;
            coolText.resizeTextMinSize = 8;
            coolText.resizeTextMaxSize = 24;
            coolText.raycastTarget = false;
        }

        void Paint()
        {
            if (Face != null) Face.color = interactable ? faceColor : faceColor * DisabledTint;
            float a = interactable ? 1f : 0.5f;
            if (Label != null) { Color c = Label.color; c.a = a; Label.color = c; }
        }
    }
}
