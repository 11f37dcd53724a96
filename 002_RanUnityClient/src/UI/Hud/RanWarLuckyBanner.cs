/*
 * Shows a timed banner announcing a lucky-draw result that the server pushes as message 9886.
 * Handle parses the packet into static pending fields and raises the static Changed event, so
 * every live banner repaints and a banner created later still shows the data. Create builds the
 * hidden layout once, and Build ends with a Repaint so a packet that arrived earlier appears at
 * once. After that, Update repaints only when the whole-second countdown changes. Repaint hides
 * the banner once time runs out or the title is empty, and it resizes the plate to fit the wrapped
 * names text.
 */
using System;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>แบนเนอร์ประกาศผู้โชคดี — ปิดเองเมื่อหมดเวลา, ปุ่ม "ดูผล" เปิดหน้ารายชื่อ</summary>
    public sealed class RanWarLuckyBanner : MonoBehaviour
    {
        /// <summary>
        /// Message id that Handle accepts; other ids return false so the caller can try other
        /// handlers.
        /// </summary>
        public const uint MsgBanner = 9886u;

        private RectTransform root;
        private Text title;
        private Text names;
        private Text clock;
        private Font font;
        /// <summary>
        /// Whole seconds left at the last repaint. Update compares against it, and -1 never equals
        /// a positive count.
        /// </summary>
        private int lastShownSecond = -1;

        private static readonly Color PlateBack = Ep1Theme.A(Ep1Theme.Panel, 0.92f);
        private static readonly Color PlateEdge = new Color(0.95f, 0.78f, 0.36f, 1f);
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color Ink = new Color(0.95f, 0.96f, 0.98f);
        private static readonly Color Dim = new Color(0.68f, 0.7f, 0.75f);

        /// <summary>
        /// Static state is shared by every banner instance and survives while no banner exists;
        /// Handle writes it and Repaint reads it.
        /// </summary>
        private static string pendingTitle;
        private static string pendingText;
        private static byte pendingKind;
        private static float pendingUntil;
        private static event Action Changed;

        /// <summary>
        /// Returns true for 9886 even when parsing throws, so the packet counts as consumed either
        /// way. Layout: u16 seconds, then title and text, each a u16 byte length followed by UTF-8
        /// bytes, then an optional kind byte.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != MsgBanner) return false;
            try
            {
                int o = 0; string Str() { int n = BitConverter.ToUInt16(p, o); o += 2; string s = System.Text.Encoding.UTF8.GetString(p, o, n); o += n; return s; }
                int seconds = BitConverter.ToUInt16(p, o); o += 2;
                pendingTitle = Str();
                pendingText = Str();
                // A missing trailing kind byte defaults to 1, and View passes this kind to the
                // result window.
                pendingKind = o < p.Length ? p[o] : (byte)1;
                // Shows for 5 to 300 seconds: a requested 2 gives 5 and 1000 gives 300.
                // realtimeSinceStartup ignores time scale. If an earlier read throws, fields
                // already assigned stay changed and Changed is not raised.
                pendingUntil = Time.realtimeSinceStartup + Mathf.Clamp(seconds, 5, 300);
                Changed?.Invoke();
            }
            catch (Exception x) { Debug.LogWarning("[warlucky] bad 9886: " + x.Message); }
            return true;
        }

        /// <summary>
        /// hudScale is floored at 0.6, so a scale of 0.3 still builds the banner at 0.6.
        /// </summary>
        public static RanWarLuckyBanner Create(RectTransform parent, float hudScale = 1f)
        {
            var host = new GameObject("RanWarLuckyBanner", typeof(RectTransform));
            host.transform.SetParent(parent, false);
            var b = host.AddComponent<RanWarLuckyBanner>();
            b.Build(host.GetComponent<RectTransform>(), Mathf.Max(0.6f, hudScale));
            return b;
        }

        const float Width = 760f, Pad = 12f, ButtonW = 110f, ButtonH = 36f;

        void Build(RectTransform rt, float s)
        {
            root = rt;
            // Pinned to the top centre with a top pivot, 206 scaled units down from the top edge.
            rt.pivot = new Vector2(0.5f, 1f); rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.localScale = new Vector3(s, s, 1f);
            rt.anchoredPosition = new Vector2(0f, -206f * s);
            rt.sizeDelta = new Vector2(Width, 120f);
            var canvas = rt.gameObject.AddComponent<Canvas>();
            // A nested canvas with a very high sorting order draws over other HUD canvases. The
            // GraphicRaycaster lets the nested canvas's buttons receive clicks.
            canvas.overrideSorting = true; canvas.sortingOrder = 32650;
            rt.gameObject.AddComponent<GraphicRaycaster>();

            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            var back = Child("Back", rt).gameObject.AddComponent<Image>();
            back.color = PlateBack; back.raycastTarget = false;
            Stretch(back.rectTransform);
            RanPartyWindowParts.Outline(back.rectTransform, PlateEdge);

            title = MakeText("Title", 21, Gold, TextAnchor.UpperLeft); title.fontStyle = FontStyle.Bold;
            names = MakeText("Names", 18, Ink, TextAnchor.UpperLeft);
            names.horizontalOverflow = HorizontalWrapMode.Wrap;
            clock = MakeText("Clock", 14, Dim, TextAnchor.UpperRight);

            // Both buttons expire the banner by zeroing the shared deadline. View first requests
            // the result list for the pending kind.
            MakeButton("View", Tr.T("ดูผล"), UnityEngine.Color.white, () => { RanWarResultWindow.Request(pendingKind); pendingUntil = 0f; Repaint(); });
            MakeButton("Close", Tr.T("ปิด"), new Color(0.85f, 0.85f, 0.85f), () => { pendingUntil = 0f; Repaint(); });

            // Starts inactive; the subscription plus this Repaint show any banner that is already
            // pending.
            root.gameObject.SetActive(false);
            Changed += Repaint;
            Repaint();
        }

        /// <summary>
        /// Unsubscribes so the static event does not keep calling a destroyed banner.
        /// </summary>
        void OnDestroy() { Changed -= Repaint; }

        void Update()
        {
            if (!root.gameObject.activeSelf) return;
            // Example: 4.3 s left gives ceil 5, which matches lastShownSecond until fewer than 4.0
            // s remain, so text is rebuilt about once per second.
            if (Mathf.CeilToInt(pendingUntil - Time.realtimeSinceStartup) == lastShownSecond) return;
            Repaint();                                  // เฉพาะตอนวินาทีเปลี่ยน — ไม่ rebuild ทุกเฟรม
        }

        void Repaint()
        {
            if (root == null) return;
            int left = Mathf.CeilToInt(pendingUntil - Time.realtimeSinceStartup);
            // Visible only with time left and a non-empty title; names may be empty.
            bool show = left > 0 && !string.IsNullOrEmpty(pendingTitle);
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            if (!show) return;

            lastShownSecond = left;
            title.text = pendingTitle;
            names.text = pendingText;
            clock.text = Tr.F("ปิดเองใน {0} วิ", left);

            // ความสูงตามเนื้อหา
            float textWidth = Width - 24f;
            var namesSetting = names.GetGenerationSettings(new Vector2(textWidth, 0f));
            // Measures the wrapped names height at the text width and converts it to layout units
            // by dividing by pixelsPerUnit (guarded against zero). It adds 4 and caps the result
            // at 260.
            float textHeight = Mathf.Ceil(names.cachedTextGeneratorForLayout.GetPreferredHeight(pendingText, namesSetting) / Mathf.Max(0.01f, names.pixelsPerUnit)) + 4f;
            textHeight = Mathf.Min(textHeight, 260f);
            // Top margin 12, title row 30, names, gap 8, button 36, bottom pad 12. For example,
            // names 50 high gives a plate 148 high.
            float height = 12f + 30f + textHeight + 8f + ButtonH + Pad;
            root.sizeDelta = new Vector2(Width, height);

            Place(title.rectTransform, Pad, Pad, textWidth - 140f, 30f);
            Place(clock.rectTransform, Width - 152f, 16f, 140f, 24f);
            Place(names.rectTransform, Pad, 42f, textWidth, textHeight);
            // Buttons sit on the bottom row at x 520 and 638, each 110 wide.
            Place(root.Find("View") as RectTransform, Width - 240f, height - Pad - ButtonH, ButtonW, ButtonH);
            Place(root.Find("Close") as RectTransform, Width - 122f, height - Pad - ButtonH, ButtonW, ButtonH);
        }

        RectTransform Child(string name, RectTransform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static void Stretch(RectTransform rt) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; }
        /// <summary>
        /// Anchors to the top-left corner; y is measured downward, and a null transform is ignored.
        /// </summary>
        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            if (rt == null) return;
            rt.pivot = new Vector2(0f, 1f); rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y); rt.sizeDelta = new Vector2(w, h);
        }

        Text MakeText(string name, int size, Color ink, TextAnchor anchor)
        {
            var rt = Child(name, root);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = font; t.fontSize = size; t.color = ink; t.alignment = anchor;
            // Rich text is off, so markup in server text shows literally.
            t.supportRichText = false; t.raycastTarget = false;
            t.verticalOverflow = VerticalWrapMode.Overflow; t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var sh = rt.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.8f); sh.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        /// <summary>
        /// Builds a sliced-sprite button. The RanHudButton Id becomes warlucky_view or
        /// warlucky_close, and its release invokes onRelease.
        /// </summary>
        void MakeButton(string name, string caption, Color tint, Action onRelease)
        {
            var rt = Child(name, root);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = RanHudSkin.WindowButton ?? RanHudSkin.RectButton;
            img.type = Image.Type.Sliced; img.color = tint; img.raycastTarget = true;
            var label = Child("Label", rt);
            Stretch(label);
            var text = label.gameObject.AddComponent<Text>();
            text.font = font; text.fontSize = 16; text.fontStyle = FontStyle.Bold; text.alignment = TextAnchor.MiddleCenter;
            text.color = UnityEngine.Color.white; text.raycastTarget = false; text.text = caption;
            var btn = rt.gameObject.AddComponent<RanHudButton>();
            btn.Id = "warlucky_" + name.ToLowerInvariant();
            btn.Init(img, null, text);
            btn.Released += () => onRelease?.Invoke();
        }
    }
}
