/*
 * Supplies the shared look of the hunt-assistant window pages: a palette built from 24-bit RGB
 * integers, layout sizes, two sprites drawn pixel by pixel and cached in static fields, and a
 * builder for the four-tab strip. Each page window passes its chrome tab strip to Tabs with its
 * own tab index. The matching tab is drawn highlighted, and each of the other three switches pages
 * through RanHudWindows when clicked. Both sprites are built on first request and the same
 * instance is returned afterwards.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// สีและแท็บร่วมของหน้าต่างผู้ช่วยล่า: แถบแท็บสี่ช่องความกว้างเท่ากัน สไปรต์มุมโค้ง และไอคอนบน HUD
    /// </summary>
    public static class RanBotJade
    {
        /// <summary>
        /// Every palette colour comes out fully opaque, because Hex always sets alpha to 1.
        /// </summary>
        public static readonly Color HeaderBg    = Hex(0x085041);   // ส่วนหัว
        public static readonly Color HeaderInk   = Hex(0xE1F5EE);   // ตัวหนังสือส่วนหัว
        public static readonly Color TabActiveBg = Hex(0xE1F5EE);   // ปุ่มเลือก
        public static readonly Color TabActiveInk= Hex(0x085041);   // ตัวหนังสือปุ่มเลือก
        public static readonly Color TabIdleInk  = Hex(0x6E7D77);   // ปุ่มไม่ถูกเลือก
        public static readonly Color Border      = Hex(0x1D9E75);   // ขอบ
        public static readonly Color ToggleOn    = Hex(0x1D9E75);   // ปิด-เปิดเปิดอยู่
        public static readonly Color ToggleOff   = Hex(0xB4B2A9);   // ปิด-เปิดปิดอยู่
        public static readonly Color Primary     = Hex(0x0F6E56);   // สีหลัก
        public static readonly Color PrimaryInk  = Hex(0xE1F5EE);   // ตัวหนังสือบนสีหลัก
        public static readonly Color Surface     = Hex(0xF4F7F5);   // พื้นเต็ม
        public static readonly Color Card        = Hex(0xFFFFFF);   // การ์ด/ช่อง = ขาว
        public static readonly Color RowFace     = Hex(0xEDF3F0);   // แถบใต้ช่อง/การ์ด
        public static readonly Color Ink         = Hex(0x1E2B27);
        public static readonly Color InkSoft     = Hex(0x5E6C66);
        public static readonly Color Danger      = Hex(0xB4473C);
        public static readonly Color Secondary   = Hex(0xDCE6E1);

        /// <summary>
        /// Sizes in unscaled UI units; the page windows return TabH, ClientSize and HeightFraction
        /// from their own overrides.
        /// </summary>
        public const float TabH = 46f;
        public const float ClientW = 560f;
        public const float ClientH = 330f;
        public static Vector2 ClientSize => new Vector2(ClientW, ClientH);
        public const float HeightFraction = 0.86f;

        /// <summary>
        /// These indices are the values passed as Tabs' active argument and to ShowBotTab.
        /// </summary>
        public const int TabHunt = 0, TabSkills = 1, TabPotions = 2, TabAutoSell = 3;
        public static string Title => Tr.Pick("ผู้ช่วยล่า", "Hunt Assistant");
        /// <summary>
        /// Any index other than 0, 1 or 2 falls through to the auto-sell caption, so out-of-range
        /// values still get a label.
        /// </summary>
        static string TabCaption(int i) =>
            i == TabHunt ? Tr.Pick("ล่า", "Hunt") :
            i == TabSkills ? Tr.Pick("สกิล", "Skills") :
            i == TabPotions ? Tr.Pick("ยา", "Potions") : Tr.Pick("ขายออโต้", "Auto-sell");

        /// <summary>
        /// Takes each channel from its byte of a 0xRRGGBB integer and divides it by 255; for
        /// example 0xFF8000 gives r 1, g 128/255 ≈ 0.502, b 0. Bits above the low 24 are ignored.
        /// </summary>
        public static Color Hex(int rgb) => new Color(
            ((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        /// <summary>
        /// Backing field for Rounded; null until the first access builds the sprite.
        /// </summary>
        private static Sprite rounded;

        /// <summary>
        /// White 48×48 rounded-rectangle sprite with 12-pixel corners, meant to be tinted through
        /// Image.color and stretched as a sliced image.
        /// </summary>
        public static Sprite Rounded
        {
            get
            {
                if (rounded != null) return rounded;
                var tex = new Texture2D(48, 48, TextureFormat.RGBA32, false) { name = "ep1_jade_round" };
                tex.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[48 * 48];
                for (int y = 0; y < 48; y++)
                    for (int x = 0; x < 48; x++)
                    {
                        // Clamping the pixel centre into the inner square 12..36 makes d the
                        // distance from that square. It is 0 inside the square and grows only
                        // toward the corners. Pixel (0,0) gives d ≈ 16.26, so alpha is 0. Pixel
                        // (5,5) gives d ≈ 9.19, so alpha is 255. Edge pixel (0,24) gives d = 11.5,
                        // so 12 − 11.5 + 0.5 = 1 and it stays fully opaque.
                        float cx = Mathf.Clamp(x + 0.5f, 12f, 36f), cy = Mathf.Clamp(y + 0.5f, 12f, 36f);
                        float d = Mathf.Sqrt((x + .5f - cx) * (x + .5f - cx) + (y + .5f - cy) * (y + .5f - cy));
                        // Alpha falls from 255 to 0 over about one pixel around radius 12, which
                        // softens the curved edge.
                        byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(12f - d + 0.5f) * 255f);
                        px[y * 48 + x] = new Color32(255, 255, 255, a);
                    }
                tex.SetPixels32(px);
                tex.Apply(false, false);
                // The 12-pixel border on each side matches the corner radius, so slicing keeps the
                // corners undistorted however large the tab is.
                rounded = Sprite.Create(tex, new Rect(0, 0, 48, 48), new Vector2(0.5f, 0.5f), 100f, 0,
                    SpriteMeshType.FullRect, new Vector4(12, 12, 12, 12));
                rounded.name = "ep1_jade_round";
                return rounded;
            }
        }

        // ไอคอนปุ่มบน HUD: วงกลมสีหลัก มีวงแหวนขอบ วงใน จุดกลาง และกากบาทสีอ่อน
        private static Sprite hudIcon;

        /// <summary>
        /// Builds a 128×128 round icon in the primary colour with an outer ring, a middle ring, a
        /// centre dot and a cross, all in PrimaryInk.
        /// </summary>
        public static Sprite HudIcon()
        {
            if (hudIcon != null) return hudIcon;
            const int S = 128;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "ep1_hunt_icon" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[S * S];
            // C = 63.5 is the centre between pixels 63 and 64; R = 63 keeps the disc one pixel
            // inside the texture edge.
            const float C = (S - 1) / 2f, R = S / 2f - 1f;
            Color teal = Primary, paper = PrimaryInk, ink = PrimaryInk;
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float dx = x - C, dy = y - C;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // The plate value becomes the pixel's alpha, giving a disc with a one-pixel
                    // soft edge at radius R.
                    float plate = Mathf.Clamp01(R - d + 0.5f);
                    Color col = teal;
                    // The outer ring peaks at d = R − 5 = 58 and fades to nothing 2.2 pixels
                    // either side; the middle ring peaks at R × 0.46 ≈ 29 with a 3.2-pixel fade.
                    float border = Mathf.Clamp01(1f - Mathf.Abs(d - (R - 5f)) / 2.2f);
                    float mid = Mathf.Clamp01(1f - Mathf.Abs(d - R * 0.46f) / 3.2f);
                    float core = Mathf.Clamp01(R * 0.1f - d + 0.5f);
                    // The cross arms are 6.4 pixels wide and run only between radius R × 0.2 ≈
                    // 12.6 and R × 0.72 ≈ 45.4, leaving a gap around the centre dot.
                    bool cross = (Mathf.Abs(dx) < 3.2f && d > R * 0.2f && d < R * 0.72f)
                              || (Mathf.Abs(dy) < 3.2f && d > R * 0.2f && d < R * 0.72f);
                    // Taking the maximum lets overlapping marks stay at full strength instead of
                    // adding up.
                    float sign = Mathf.Max(mid, core, cross ? 1f : 0f);
                    col = Color.Lerp(col, ink, border * 0.9f);
                    col = Color.Lerp(col, paper, sign);
                    // Alpha is set after both lerps, so the whole icon is cut to the disc outline.
                    col.a = plate;
                    px[y * S + x] = col;
                }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            hudIcon = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
            hudIcon.name = "ep1_hunt_icon";
            return hudIcon;
        }

        // แถบแท็บสี่ช่องเท่ากัน; กดแท็บที่ไม่ถูกเลือกเพื่อสลับหน้าของผู้ช่วยล่า
        public static void Tabs(RectTransform strip, Font font, float scale, int active)
        {
            const bool III_32 = true;
            var backing = strip.gameObject.AddComponent<Image>();
            // Because III_32 is a constant true, the backing is fully transparent, yet it still
            // catches raycasts over the whole strip.
            backing.color = III_32 ? new Color(0, 0, 0, 0) : Surface;
            backing.raycastTarget = true;
            float gap = 6 * scale, margin = 8 * scale;
            // Falls back to sizeDelta when the rect has not been laid out yet and reports a size
            // of 1 or less.
            float stripW = strip.rect.width > 1 ? strip.rect.width : strip.sizeDelta.x;
            float stripH = strip.rect.height > 1 ? strip.rect.height : strip.sizeDelta.y;
            // Four equal tabs fill the width after two margins and three gaps. At width 560 and
            // scale 1 each tab is (560 − 16 − 18) / 4 = 131.5 wide. The fourth tab starts at 8 + 3
            // × 137.5 = 420.5 and ends 8 short of the right edge.
            float w = (stripW - margin * 2 - gap * 3) / 4;
            float h = stripH - 10 * scale;
            for (int i = 0; i < 4; i++)
            {
                // The for-loop variable is shared by all iterations, so the click lambda needs
                // this per-tab copy to switch to the right page.
                int tab = i;
                bool on = i == active;
                var go = new GameObject("Tab" + i, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(strip, false);
                var rt = (RectTransform)go.transform;
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(margin + i * (w + gap), -6 * scale);
                rt.sizeDelta = new Vector2(w, h);
                var image = go.GetComponent<Image>();
                image.sprite = Rounded;
                image.type = Image.Type.Sliced;
                // A higher multiplier draws the sliced corners smaller. It is 2 at scale 1, and
                // the 0.01 floor avoids dividing by zero.
                image.pixelsPerUnitMultiplier = 2f / Mathf.Max(0.01f, scale);
                image.color = on ? TabActiveBg : new Color(1, 1, 1, 0);
                image.raycastTarget = true;
                if (III_32)
                {
                    // With III_32 set, the tab is made taller, to stripH − 4 × scale, and sits 4 ×
                    // scale below the top.
                    rt.sizeDelta = new Vector2(w, stripH - 4 * scale);
                    rt.anchoredPosition = new Vector2(margin + i * (w + gap), -4 * scale);
                }
                else if (on)
                {
                    var o = go.AddComponent<Outline>();
                    o.effectColor = Border;
                    o.effectDistance = new Vector2(1f, -1f);
                }
                var lgo = new GameObject("Label", typeof(RectTransform), typeof(Text));
                lgo.transform.SetParent(rt, false);
                var lrt = (RectTransform)lgo.transform;
                lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one; lrt.offsetMin = lrt.offsetMax = Vector2.zero;
                var text = lgo.GetComponent<Text>();
                text.font = font;
                text.text = TabCaption(i);
                text.alignment = TextAnchor.MiddleCenter;
                // Font size follows the scale but never drops below 10; at scale 0.5, 14 × 0.5 = 7
                // becomes 10.
                text.fontSize = Mathf.Max(10, Mathf.RoundToInt(14 * scale));
                text.fontStyle = on ? FontStyle.Bold : FontStyle.Normal;
                text.color = on ? TabActiveInk : TabIdleInk;
                text.raycastTarget = false;
                // Ep1Theme.SkinTab receives the image and the active flag after the base colours
                // have been set.
                if (III_32) Ep1Theme.SkinTab(image, on);
                var btn = go.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                // Only inactive tabs get a listener, so clicking the current page does nothing;
                // the null-conditional skips the call when no RanHudWindows instance exists.
                if (!on) btn.onClick.AddListener(() => RanHudWindows.Instance?.ShowBotTab(tab));
            }
            // Ep1Theme.TabRule receives the strip and a thickness of 1.5 × scale, never less than
            // 1.
            if (III_32) { Ep1Theme.TabRule(strip, Mathf.Max(1f, 1.5f * scale)); return; }
            var ruleGo = new GameObject("Rule", typeof(RectTransform), typeof(Image));
            ruleGo.transform.SetParent(strip, false);
            var rr = (RectTransform)ruleGo.transform;
            rr.anchorMin = new Vector2(0f, 0f); rr.anchorMax = new Vector2(1f, 0f); rr.pivot = new Vector2(0.5f, 0f);
            rr.sizeDelta = new Vector2(0f, Mathf.Max(1f, scale));
            var ruleImg = ruleGo.GetComponent<Image>();
            ruleImg.color = new Color(Border.r, Border.g, Border.b, 0.55f);
            ruleImg.raycastTarget = false;
        }
    }

    /// <summary>
    /// Empty MonoBehaviour with no members.
    /// </summary>
    public sealed class RanNoBronze : MonoBehaviour { }
}
