using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// A small tag at the right end of a typing field that shows the keyboard's current language
    /// (TH / EN) and Caps Lock, so a password typed in the wrong layout is caught before sending.
    /// </summary>
    public sealed class RanKeyboardLangBadge : MonoBehaviour
    {
        InputField field;
        Text label;
        int shownLang = -1, shownCaps = -1;

        public static void Attach(InputField field)
        {
            if (field == null || field.GetComponent<RanKeyboardLangBadge>() != null) return;
            var badge = field.gameObject.AddComponent<RanKeyboardLangBadge>();
            badge.field = field;
            var go = new GameObject("KeyboardLang", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(field.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-6f, 0f);
            rt.sizeDelta = new Vector2(56f, 0f);
            badge.label = go.GetComponent<Text>();
            Text source = field.textComponent;
            badge.label.font = source != null ? source.font : null;
            badge.label.fontSize = source != null ? Mathf.Max(10, Mathf.RoundToInt(source.fontSize * 0.6f)) : 14;
            badge.label.alignment = TextAnchor.MiddleRight;
            badge.label.color = Ep1Theme.Muted;
            badge.label.raycastTarget = false;
            badge.Refresh();
        }

        void Update() => Refresh();

        void Refresh()
        {
            if (label == null) return;
            // Shown only while the field takes typing; a field nobody types in needs no hint.
            bool on = field != null && field.isFocused;
            if (label.enabled != on) label.enabled = on;
            if (!on) return;
            int lang = KeyboardLang.Current(), caps = KeyboardLang.CapsLock();
            if (lang == shownLang && caps == shownCaps) return;
            shownLang = lang;
            shownCaps = caps;
            label.text = (lang == 1 ? "TH" : "EN") + (caps == 1 ? " ⇪" : string.Empty);
            label.color = lang == 1 || caps == 1 ? Ep1Theme.Gold : Ep1Theme.Muted;
        }
    }
}
