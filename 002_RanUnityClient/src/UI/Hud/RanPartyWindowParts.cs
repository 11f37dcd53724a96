using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The pieces the party window is built from, shared by the small windows drawn the same way:
    /// the captioned rectangular button, the 1-px outline, the tab look and the button words.
    /// </summary>
    public static class RanPartyWindowParts
    {
        public static string Yes => Ep7YesNo.Yes;
        public static string No => Ep7YesNo.No;
        public static string Ok => RanGameWord.GetOrNull("PARTY_YES_NO_WINDOW_TEXT", 1) ?? Ep7YesNo.Ok;
        public static string Cancel => RanGameWord.GetOrNull("PARTY_YES_NO_WINDOW_TEXT", 2) ?? Ep7YesNo.Cancel;
        public static string Whisper => Tr.T("กระซิบ");

        /// <summary>
        /// A button at <paramref name="win"/> (client pixels, placed by the window's own Place):
        /// a sliced plate tinted <paramref name="face"/>, the caption centred on it, and
        /// <paramref name="onRelease"/> on a tap. Returns the button's rect; its Image is the face
        /// and its only Text the caption.
        /// </summary>
        public static RectTransform RectButton(Func<RectTransform, string, Vector4, RectTransform> place, float scale,
            Func<RectTransform, string, Vector4, string, Text> textAt, RectTransform parent, string name,
            Vector4 win, string caption, Color face, Action onRelease)
        {
            RectTransform rt = place(parent, name, win);
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            img.color = face;
            img.raycastTarget = true;
            Text label = textAt(rt, "Label", new Vector4(0f, 0f, win.z, win.w), caption);
            label.alignment = TextAnchor.MiddleCenter;
            label.fontStyle = FontStyle.Bold;
            label.raycastTarget = false;
            RanHudButton button = rt.gameObject.AddComponent<RanHudButton>();
            button.Id = name.ToLowerInvariant();
            button.Init(img, null, label);
            button.Released += () => onRelease?.Invoke();
            return rt;
        }

        public static void Outline(RectTransform target, Color colour) => RanBagGrid.Outline(target, colour);

        /// <summary>Shows a RectButton as the selected tab or as an idle one.</summary>
        public static void SetTabOn(RectTransform tab, bool on)
        {
            if (tab == null) return;
            Ep1Theme.SkinTab(tab.GetComponent<Image>(), on);
            Text label = tab.GetComponentInChildren<Text>();
            if (label != null) label.color = Ep1Theme.TabInk(on);
        }
    }
}
