/*
 * Shows the pet's fullness on the HUD as a dark plate with a pet icon, a thin vertical gauge to
 * its right, and a percentage in the plate's lower-right corner. Create makes the GameObject,
 * records the HUD scale, builds the child hierarchy and publishes the new bar as Instance. While
 * enabled, the bar redraws on every RanPetClient.Changed event. Redraw reads the pet's fullness
 * and sets the gauge, its colour and the text, and hides the whole widget when there is no pet.
 */
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>เกจความอิ่มของสัตว์เลี้ยงบน HUD: ไอคอน + แถบแนวตั้ง + เปอร์เซ็นต์</summary>
    public sealed class RanPetBar : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Side length of the square plate in unscaled units; it also sets the gauge height and the
        /// gauge's x offset.
        /// </summary>
        private const float Icon = 44f;

        /// <summary>
        /// Width of the gauge strip in unscaled units; 44 + 1 gap + 7 gives the 52-wide root set in
        /// Build.
        /// </summary>
        private const float Strip = 7f;
        private UnityEngine.RectTransform root;
        private UnityEngine.UI.Image fill;
        private UnityEngine.UI.Image plateImage;
        private UnityEngine.UI.Text valueText;
        /// <summary>
        /// Set by Create and cleared in OnDestroy only while it still points at the destroyed bar.
        /// </summary>
        public static RanPetBar Instance { get; private set; }

        private float scale = 1f;

        public static RanPetBar Create(UnityEngine.RectTransform parent, float hudScale, UnityEngine.Vector2 pos)
        {
            var go = new UnityEngine.GameObject("RanPetBar", typeof(UnityEngine.RectTransform));
            go.transform.SetParent(parent, false);
            // On an active GameObject, AddComponent runs OnEnable right away, before scale is set
            // and Build runs; Redraw then returns early because root is still null.
            var bar = go.AddComponent<RanPetBar>();
            bar.scale = hudScale;
            // Build reads scale, so scale must be assigned first.
            bar.Build(go.GetComponent<UnityEngine.RectTransform>(), pos);
            Instance = bar;
            return bar;
        }

        private void Build(UnityEngine.RectTransform rt, UnityEngine.Vector2 pos)
        {
            root = rt;
            // Anchoring and pivoting at the parent's top-left makes pos an offset down and right
            // from that corner, scaled along with the sizes.
            rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0f, 1f);
            rt.pivot = new UnityEngine.Vector2(0f, 1f);
            rt.anchoredPosition = pos * scale;
            rt.sizeDelta = new UnityEngine.Vector2(52f, Icon) * scale;
            // Falls back to an OS Arial font when the game font is not loaded.
            var font = RanFont.Main ?? UnityEngine.Font.CreateDynamicFontFromOSFont("Arial", 14);

            // พื้นหลังสี่เหลี่ยมรอบไอคอน
            var plateGo = new UnityEngine.GameObject("Plate", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
            plateGo.transform.SetParent(rt, false);
            var pr = plateGo.GetComponent<UnityEngine.RectTransform>();
            pr.anchorMin = pr.anchorMax = new UnityEngine.Vector2(0f, 1f);
            pr.pivot = new UnityEngine.Vector2(0f, 1f);
            pr.sizeDelta = new UnityEngine.Vector2(Icon, Icon) * scale;
            plateImage = plateGo.GetComponent<UnityEngine.UI.Image>();
            plateImage.color = new UnityEngine.Color(0.05f, 0.05f, 0.07f, 0.85f);
            plateImage.raycastTarget = false;

            var iconGo = new UnityEngine.GameObject("Icon", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
            // The icon is parented to the plate and stretched to fill it with a 6-unit inset on
            // every side.
            iconGo.transform.SetParent(pr, false);
            var ir = iconGo.GetComponent<UnityEngine.RectTransform>();
            ir.anchorMin = UnityEngine.Vector2.zero;
            ir.anchorMax = UnityEngine.Vector2.one;
            ir.offsetMin = new UnityEngine.Vector2(6f, 6f) * scale;
            ir.offsetMax = new UnityEngine.Vector2(-6f, -6f) * scale;
            var iconImage = iconGo.GetComponent<UnityEngine.UI.Image>();
            iconImage.sprite = RanMenuIcons.Get("pet");
            iconImage.color = new UnityEngine.Color(0.86f, 0.92f, 1f);
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
            var gauge = new UnityEngine.GameObject("Back", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
            gauge.transform.SetParent(rt, false);
            var gr = gauge.GetComponent<UnityEngine.RectTransform>();
            gr.anchorMin = gr.anchorMax = new UnityEngine.Vector2(0f, 1f);
            gr.pivot = new UnityEngine.Vector2(0f, 1f);
            // The gauge sits 1 unit to the right of the 44-wide plate, so it starts at x = 45
            // before scaling.
            gr.anchoredPosition = new UnityEngine.Vector2(Icon + 1f, 0f) * scale;
            gr.sizeDelta = new UnityEngine.Vector2(Strip, Icon) * scale;
            var back = gauge.GetComponent<UnityEngine.UI.Image>();
            back.color = BarBack;
            back.raycastTarget = false;

            var fillGo = new UnityEngine.GameObject("Fill", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
            fillGo.transform.SetParent(gr, false);
            var fr = fillGo.GetComponent<UnityEngine.RectTransform>();
            fr.anchorMin = UnityEngine.Vector2.zero;
            fr.anchorMax = UnityEngine.Vector2.one;
            // The fill is inset 1 unit inside the dark back so a thin border stays visible.
            fr.offsetMin = new UnityEngine.Vector2(1f, 1f) * scale;
            fr.offsetMax = new UnityEngine.Vector2(-1f, -1f) * scale;
            fill = fillGo.GetComponent<UnityEngine.UI.Image>();
            fill.color = BarOk;
            fill.raycastTarget = false;
            var bar = RanHudSkin.Load("solid");
            fill.sprite = bar;
            // A bottom-origin vertical Filled image lets fillAmount 0..1 raise the bar from the
            // bottom without resizing its rect.
            fill.type = UnityEngine.UI.Image.Type.Filled;
            fill.fillMethod = UnityEngine.UI.Image.FillMethod.Vertical;
            fill.fillOrigin = (int)UnityEngine.UI.Image.OriginVertical.Bottom;
            fill.fillAmount = 1f;

            var textGo = new UnityEngine.GameObject("Value", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Text));
            // The percentage is parented to the plate, not the gauge, so it overlays the icon's
            // lower-right corner.
            textGo.transform.SetParent(pr, false);
            var tr = textGo.GetComponent<UnityEngine.RectTransform>();
            tr.anchorMin = UnityEngine.Vector2.zero;
            tr.anchorMax = UnityEngine.Vector2.one;
            tr.offsetMin = UnityEngine.Vector2.zero;
            tr.offsetMax = new UnityEngine.Vector2(-2f, -1f) * scale;
            valueText = textGo.GetComponent<UnityEngine.UI.Text>();
            valueText.font = font;
            // Keeps the text readable at small HUD scales; at scale 0.6, 11 × 0.6 = 6.6 rounds to
            // 7, which is raised to 8.
            valueText.fontSize = UnityEngine.Mathf.Max(8, UnityEngine.Mathf.RoundToInt(11f * scale));
            valueText.alignment = UnityEngine.TextAnchor.LowerRight;
            valueText.color = TextOn;
            valueText.raycastTarget = false;
            valueText.horizontalOverflow = UnityEngine.HorizontalWrapMode.Overflow;
            valueText.verticalOverflow = UnityEngine.VerticalWrapMode.Overflow;
            var sh = textGo.AddComponent<UnityEngine.UI.Shadow>();
            sh.effectColor = new UnityEngine.Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new UnityEngine.Vector2(1f, -1f);

            // Draws the real state once the hierarchy exists, because the earlier OnEnable call
            // returned early.
            Redraw();
        }

        private void OnEnable()
        {
            // The subscription lives only while the component is enabled, and OnDisable removes
            // it.
            RanPetClient.Changed += Redraw;
            Redraw();
        }

        private void OnDisable() => RanPetClient.Changed -= Redraw;
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Redraw()
        {
            // Guards calls that arrive before Build has run.
            if (root == null) return;
            bool show = RanPetClient.HasPet;
            // Hides or shows every child of the root, together with the plate's image, according
            // to whether a pet exists.
            for (int i = 0; i < root.childCount; i++) root.GetChild(i).gameObject.SetActive(show);
            if (plateImage != null) plateImage.enabled = show;
            if (!show) return;
            int full = UnityEngine.Mathf.Max(0, RanPetClient.Full);
            // A maximum below 1 is treated as 1 to avoid dividing by zero; with Full 45 and
            // MaxFull 0 the ratio clamps to 1 and shows 100%.
            int maxFull = UnityEngine.Mathf.Max(1, RanPetClient.MaxFull);
            float p = UnityEngine.Mathf.Clamp01((float) full / maxFull);
            fill.fillAmount = p;
            // A hungry flag always turns the bar red; otherwise a ratio at or below 0.3 is yellow.
            // For example, Full 30 of MaxFull 100 gives p = 0.3, a yellow bar and "30%".
            fill.color = RanPetClient.IsHungry ? BarLow : (p <= 0.3f ? BarWarn : BarOk);
            valueText.text = UnityEngine.Mathf.RoundToInt(100f * p).ToString() + "%";
        }

        private static readonly UnityEngine.Color BarBack = Ep1Theme.A(Ep1Theme.Deep, 0.85f);
        private static readonly UnityEngine.Color BarOk = new UnityEngine.Color(0.36f, 0.9f, 0.36f, 0.95f);
        private static readonly UnityEngine.Color BarWarn = new UnityEngine.Color(0.95f, 0.78f, 0.22f, 0.95f);
        private static readonly UnityEngine.Color BarLow = new UnityEngine.Color(0.9f, 0.2f, 0.18f, 0.95f);
        private static readonly UnityEngine.Color TextOn = Ep1Theme.Light;
    }
}
