/*
 * Shows the current EXP, item-drop and money bonuses on the HUD, plus a timed event-bonus gauge.
 * RanBonusChip is a static store: Set records the rates and raises Changed when they differ.
 * Refresh then builds, on first use, a top-left icon with short E/D/G lines and a hidden detail
 * popup under the given root. Tapping the icon toggles the popup, which hides itself after 8
 * seconds or when tapped. RanBonusTimeGauge keeps one instance on the highest-sorting root canvas;
 * its static Refresh hands display to an event banner when one exists, and otherwise drives the
 * HUD gauge, rates strip and buster splash.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// ไอคอน BONUS + ป๊อปอัพรายละเอียด (ตัวย่อ E/D/G บนไอคอน · ป๊อปอัพ = ตารางทั้งหมด) — กดที่ไอคอน
    /// </summary>
    public static class RanBonusChip
    {
        /// <summary>รวม EXP% = ((1+rate/100) × ตัวคูณของที่สวมใส่) −1 × 100</summary>
        public static float ExpTotalPct => ((1f + expRatePct / 100f) * Math.Max(1f, itemExpMul) - 1f) * 100f;

        /// <summary>
        /// Bonus percentages as last passed to Set; all stay 0 until the first Set.
        /// </summary>
        private static float expRatePct, dropPct, moneyPct;
        /// <summary>
        /// False until the first Set, so Any hides the icon even if another caller reads the
        /// defaults.
        /// </summary>
        private static bool hasData;

        /// <summary>ค่ายังเป็น 0 ทั้งชุด (ยังไม่มีข้อมูล/เป็น 0 จริง) → ไม่แสดงไอคอน</summary>
        private static bool Any => hasData && (ExpTotalPct > 0.05f || dropPct > 0.05f || moneyPct > 0.05f);

        /// <summary>
        /// The first call always raises Changed because hasData is still false. Later calls raise
        /// it only when some value moved beyond Mathf.Approximately, so repeated identical updates
        /// do not rebuild the HUD.
        /// </summary>
        public static void Set(float expRate, float itemMul, float drop, float money)
        {
            // Compared against the stored values before they are overwritten on the next lines.
            bool same = hasData && Mathf.Approximately(expRate, expRatePct) && Mathf.Approximately(itemMul, itemExpMul)
                && Mathf.Approximately(drop, dropPct) && Mathf.Approximately(money, moneyPct);
            expRatePct = expRate; itemExpMul = itemMul;
            dropPct = drop; moneyPct = money; hasData = true;
            if (!same)
                Changed?.Invoke(); // ค่าเปลี่ยน → ให้ HUD build ใหม่
        }

        /// <summary>
        /// Defaults to 1 so ExpTotalPct is 0 with no data. ExpTotalPct also clamps it to at least
        /// 1; e.g. rate 50 with ×1.2 gives (1.5 × 1.2 − 1) × 100 = 80%.
        /// </summary>
        static float itemExpMul = 1f;
        /// <summary>
        /// Shared by the static methods and the nested Tap component; all are null until Build
        /// runs.
        /// </summary>
        static RectTransform chip, tip;
        static Text label, tipText;
        /// <summary>
        /// Unscaled-time deadline after which Tap.Update hides the popup.
        /// </summary>
        static float tipUntil;
        public static event Action Changed;

        /// <summary>
        /// Returns true only when the icon is shown. A null root, or every value at 0.05% or below,
        /// returns false.
        /// </summary>
        public static bool Refresh(RectTransform root, float scale, Font font, float icon)
        {
            if (root == null) return false;
            // When the HUD root has changed, the references are dropped so Build creates new
            // objects under the new root.
            if (chip != null && chip.parent != root)
            {
                chip = null;
                tip = null;
            }

            // Both icon and popup are hidden so a stale popup cannot stay open after bonuses drop
            // to zero.
            if (!Any)
            {
                if (chip != null)
                    chip.gameObject.SetActive(false);
                if (tip != null)
                    tip.gameObject.SetActive(false);
                return false;
            }

            // Build assigns chip, tip, label and tipText together, so label is usable below.
            if (chip == null)
                Build(root, scale, font, icon);
            chip.gameObject.SetActive(true);

            // Uses the same 0.05 threshold as Any, so at least one E/D/G line follows the header
            // whenever this runs.
            StringBuilder sb = new StringBuilder("<color=#FFDC5C>BONUS</color>");
            if (ExpTotalPct > 0.05f) sb.Append("\nE +").Append(Pct(ExpTotalPct));
            if (dropPct > 0.05f) sb.Append("\nD +").Append(Pct(dropPct));
            if (moneyPct > 0.05f) sb.Append("\nG +").Append(Pct(moneyPct));
            label.text = sb.ToString();

            // An open popup is refilled so its figures match the icon; a closed one is filled when
            // Tap opens it.
            if (tip != null && tip.gameObject.activeSelf)
                FillTip(scale); // ป๊อปอัพเปิดอยู่ → รีเฟรชให้ตรงกับ HUD
            return true;
        }

        /// <summary>
        /// Values of 100 or more drop decimals (150.4 → "150%"). Smaller values go through
        /// RanTextFormat.CutZero with precision 1.
        /// </summary>
        static string Pct(float v) => v >= 100f ? $"{v:F0}%" : RanTextFormat.CutZero(v, 1) + "%";

        static void Build(RectTransform root, float scale, Font font, float icon)
        {
            // ไอคอน — มุมบนซ้าย
            GameObject go = new GameObject("BonusChip", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            chip = go.GetComponent<RectTransform>();
            // Anchor and pivot both top-left, so position zero puts the icon's corner at the
            // root's corner.
            chip.anchorMin = chip.anchorMax = new Vector2(0f, 1f);
            chip.pivot = new Vector2(0f, 1f);
            chip.anchoredPosition = Vector2.zero;
            // icon is in unscaled units; e.g. 40 at scale 1.5 gives a 60×60 square.
            chip.sizeDelta = new Vector2(icon, icon) * scale;
            Image bg = go.GetComponent<Image>();
            bg.color = new Color(0.1f, 0.08f, 0.02f, 0.92f);
            // The background receives the click for Tap; the label below sets raycastTarget false
            // so it does not intercept it.
            bg.raycastTarget = true;
            RanBagGrid.Outline(chip, new Color(1f, 0.86f, 0.36f, 0.95f));

            GameObject t = new GameObject("Text", typeof(RectTransform), typeof(Text));
            t.transform.SetParent(chip, false);
            RectTransform tr = t.GetComponent<RectTransform>();
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            tr.offsetMin = new Vector2(1f, 1f) * scale;
            tr.offsetMax = new Vector2(-1f, -1f) * scale;
            label = t.GetComponent<Text>();
            label.font = font;
            // Font size is 9 scaled, with a floor of 7 so it stays readable on small scales.
            label.fontSize = Mathf.Max(7, Mathf.RoundToInt(9f * scale));
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = Color.white;
            label.supportRichText = true;
            label.lineSpacing = 0.85f;
            label.raycastTarget = false;
            // Both overflows are allowed, so up to four short lines spill past the small square
            // instead of being cut off.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;

            Tap tap = go.AddComponent<Tap>();
            tap.Scale = scale;

            // ป๊อปอัพ — ลอยใต้ไอคอน
            GameObject po = new GameObject("BonusTip", typeof(RectTransform), typeof(Image));
            // The popup is a sibling of the icon under root, not its child. It sits icon + 4 units
            // below the top; e.g. icon 40 at scale 1 gives y = −44.
            po.transform.SetParent(root, false);
            tip = po.GetComponent<RectTransform>();
            tip.anchorMin = tip.anchorMax = new Vector2(0f, 1f);
            tip.pivot = new Vector2(0f, 1f);
            tip.anchoredPosition = new Vector2(0f, -(icon + 4f) * scale);
            Image pbg = po.GetComponent<Image>();
            pbg.color = new Color(0.04f, 0.05f, 0.08f, 0.94f);
            pbg.raycastTarget = true;
            // A tap anywhere on the popup closes it through TipClose.
            po.AddComponent<TipClose>();
            GameObject tt = new GameObject("Text", typeof(RectTransform), typeof(Text));
            tt.transform.SetParent(tip, false);
            RectTransform ttr = tt.GetComponent<RectTransform>();
            ttr.anchorMin = Vector2.zero; ttr.anchorMax = Vector2.one;
            ttr.offsetMin = new Vector2(8f, 6f) * scale;
            ttr.offsetMax = new Vector2(-8f, -6f) * scale;
            tipText = tt.GetComponent<Text>();
            tipText.font = font;
            // Font size is 13 scaled, with a floor of 9.
            tipText.fontSize = Mathf.Max(9, Mathf.RoundToInt(13f * scale));
            tipText.supportRichText = true;
            tipText.alignment = TextAnchor.UpperLeft;
            tipText.raycastTarget = false;
            tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            tipText.verticalOverflow = VerticalWrapMode.Overflow;
            // Starts hidden; only Tap.OnPointerClick opens it.
            po.SetActive(false);
        }

        /// <summary>
        /// Writes the detail text, then sizes the popup to a fixed 300 × scale width. The height is
        /// the text's preferredHeight plus 14 × scale, covering the 6-unit top and bottom offsets
        /// with a small margin.
        /// </summary>
        static void FillTip(float scale)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<color=#FFDC5C>").Append(Tr.T("โบนัสที่ได้อยู่ตอนนี้")).Append("</color>");
            sb.Append('\n').Append(Tr.F("EXP รวม +{0}", Pct(ExpTotalPct)));
            // Per-item rows appear only when equipment actually multiplies EXP. The 1.0001
            // threshold absorbs float noise around ×1.
            if (itemExpMul > 1.0001f)
            {
                sb.Append('\n').Append(Tr.F("  • ของที่สวมใส่ ×{0}", RanTextFormat.CutZero(itemExpMul, 2)));
                AppendWorn(sb, GameSession.Worn);
                // Only the second and third tuple fields are used, as the item's main and sub ids
                // for the table lookup.
                foreach ((int _, int main, int sub, int _) in GameSession.Fashion)
                {
                    RanItemTable.Item fit = RanItemTable.Get(main, sub);
                    if (fit != null && fit.ExpMultiple > 1.0001f)
                        sb.Append("\n      ").Append(fit.Name).Append("  ×").Append(RanTextFormat.CutZero(fit.ExpMultiple, 2));
                }
            }
            // The buff/box line is a sub-item of the EXP total and is omitted when that rate is
            // effectively zero.
            if (expRatePct > 0.05f) sb.Append('\n').Append(Tr.F("  • บัพ / กล่อง +{0}", Pct(expRatePct)));
            // Negative drop or money values are shown as +0 rather than with a minus sign.
            sb.Append('\n').Append(Tr.F("อัตราดรอปไอเทม +{0}", Pct(Math.Max(0f, dropPct))));
            sb.Append('\n').Append(Tr.F("อัตราดรอปเงิน +{0}", Pct(Math.Max(0f, moneyPct))));
            tipText.text = sb.ToString();
            tip.sizeDelta = new Vector2(300f * scale, tipText.preferredHeight + 14f * scale);
        }

        /// <summary>
        /// Lists worn items whose table entry has an EXP multiple above ×1. Entries with count ≤ 0,
        /// or missing from RanItemTable, are skipped.
        /// </summary>
        static void AppendWorn(StringBuilder sb, IReadOnlyList<GameSession.OwnedItem> worn)
        {
            foreach (GameSession.OwnedItem w in worn)
            {
                if (w.Count <= 0) continue;
                RanItemTable.Item wit = RanItemTable.Get(w.MainId, w.SubId);
                if (wit != null && wit.ExpMultiple > 1.0001f)
                    sb.Append("\n      ").Append(wit.Name).Append("  ×").Append(RanTextFormat.CutZero(wit.ExpMultiple, 2));
            }
        }

        /// <summary>แตะ = เปิด/ปิดป๊อปอัพ (สมาร์ทโฟนไม่มี hover)</summary>
        sealed class Tap : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Copied from Build's scale so clicks can size the popup the same way Refresh does.
            /// </summary>
            public float Scale;

            /// <summary>
            /// Toggles the popup; opening also refreshes its content and restarts the 8-second
            /// timer.
            /// </summary>
            public void OnPointerClick(PointerEventData e)
            {
                if (tip == null) return;
                bool show = !tip.gameObject.activeSelf;
                if (show)
                {
                    // The size is reset first, so the first FillTip measures text at the fixed
                    // width. The second call recomputes preferredHeight with the popup already
                    // sized by the first.
                    tip.sizeDelta = new Vector2(300f * Scale, 10f);
                    FillTip(Scale);
                    FillTip(Scale);
                    // Moved to the end of root's children so it draws above HUD elements added
                    // after it.
                    tip.SetAsLastSibling();
                    tipUntil = Time.unscaledTime + 8f;
                }
                tip.gameObject.SetActive(show);
            }

            /// <summary>
            /// Runs on the icon object, so the timeout only advances while the icon is active.
            /// </summary>
            void Update()
            {
                // ป๊อปอัพค้าง 8 วิ แล้วหาย (ให้เวลาอ่าน)
                if (tip != null && tip.gameObject.activeSelf && Time.unscaledTime > tipUntil) tip.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Attached to the popup background; a tap on it only hides the popup and leaves tipUntil
        /// unchanged.
        /// </summary>
        sealed class TipClose : MonoBehaviour, IPointerClickHandler
        {
            public void OnPointerClick(PointerEventData e) => gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// แถบสถานะ EVENT BONUS: เติมตามเวลาของช่วงปัจจุบัน นับถอยหลังเองใน Update,
    /// แสดงแถบอัตรา Rates และ splash ตอนเข้าช่วง buster
    /// </summary>
    public sealed class RanBonusTimeGauge : MonoBehaviour
    {
        /// <summary>
        /// Static so the static Refresh can reach the single gauge and banner. lastState starts at
        /// −1, which matches no real state.
        /// </summary>
        static RanBonusTimeGauge instance;
        static RanEventBanner banner;
        static int lastState = -1;
        /// <summary>
        /// int.MinValue forces Draw to write the caption on its first call.
        /// </summary>
        int lastCaptionSecs = int.MinValue;
        int lastCaptionMode = int.MinValue;

        /// <summary>
        /// Creates the gauge on the highest-sorting root canvas if needed, then prefers the event
        /// banner. If no root canvas exists, it does nothing.
        /// </summary>
        public static void Refresh()
        {
            if (instance == null)
            {
                Transform c = FindCanvas();
                if (c == null) return;
                instance = Attach(c);
            }
            // แบนเนอร์วางบน root canvas ของ HUD
            Canvas hud = RanHudMobile.Instance != null ? RanHudMobile.Instance.GetComponentInParent<Canvas>() : null;
            // The banner goes on the HUD's root canvas when the mobile HUD exists; otherwise it
            // shares the gauge's canvas.
            Transform bParent = hud != null ? hud.rootCanvas.transform : instance.transform.parent;
            // A banner under a different parent is destroyed and recreated, so it never stays on
            // an outdated canvas.
            if (banner != null && banner.transform.parent != bParent)
            {
                Destroy(banner.gameObject);
                banner = null;
            }
            if (banner == null) banner = RanEventBanner.Attach(bParent);
            banner.Sync();
            // The HUD gauge and rates strip are turned off before the banner check, so the
            // banner's display is not doubled.
            RanHudMobile.Instance?.SetBonusVisible(false);
            instance.ShowRates(false);
            lastState = RanEventClient.BonusState;
            // Once a banner exists it draws the bonus itself, and the rest of this method is
            // skipped.
            if (banner != null) return;
            if (!RanEventClient.BonusActive)
            {
                lastState = RanEventClient.BonusState;
                // Boosted rates outside a timed bonus show a full, unlabelled gauge with the rates
                // strip.
                if (RanEventClient.RatesBoosted)
                {
                    // ช่วง Rates ล้วน: แถบเต็มค้างไว้
                    RanHudMobile.Instance?.SetBonusVisible(true);
                    RanHudMobile.Instance?.SetBonusPhase(true);
                    RanHudMobile.Instance?.SetBonusGauge(1f);
                    RanHudMobile.Instance?.SetBonusLabel(string.Empty);
                    instance.ShowRates(true);
                }
                else
                {
                    instance.ShowRates(false);
                    RanHudMobile.Instance?.SetBonusVisible(false);
                    RanHudMobile.Instance?.SetBonusGauge(0f);
                    RanHudMobile.Instance?.SetBonusLabel(string.Empty);
                }
                return;
            }
            instance.ShowRates(RanEventClient.RatesBoosted);
            RanHudMobile.Instance?.SetBonusVisible(true);
            if (RanEventClient.BusterRunning && lastState != 2) instance.ShowSplash();
            lastState = RanEventClient.BonusState;
            instance.Draw();
        }

        /// <summary>
        /// Returns the root canvas with the largest sortingOrder, skipping nested canvases, or null
        /// when none exists.
        /// </summary>
        static Transform FindCanvas()
        {
            Canvas[] cs = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas x in cs)
            {
                if (x == null || !x.isRootCanvas) continue;
                if (best == null || x.sortingOrder > best.sortingOrder) best = x;
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// A zero-size, centered holder; the rates strip and splash are created on its parent
        /// canvas, not on it.
        /// </summary>
        public static RanBonusTimeGauge Attach(Transform canvas)
        {
            GameObject go = new GameObject("BonusTimeFeed", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            return go.AddComponent<RanBonusTimeGauge>();
        }

        /// <summary>
        /// The countdown is redrawn every frame only while no banner exists and a timed bonus is
        /// active. The splash animates whenever it has been started.
        /// </summary>
        void Update()
        {
            if (banner != null) return; // มีแบนเนอร์แล้ว แบนเนอร์วาดเอง
            if (RanEventClient.BonusActive) Draw();
            if (splashTime >= 0f) AnimateSplash();
        }

        /// <summary>
        /// The caption string is rebuilt only when the whole seconds or the phase change, while the
        /// gauge fill is set every frame.
        /// </summary>
        void Draw()
        {
            bool buster = RanEventClient.BusterRunning;
            int secs = RanEventClient.RemainNow();
            int total = buster ? RanEventClient.BonusBusterSeconds : RanEventClient.BonusPlaySeconds;
            int mode = buster ? 1 : 0;
            if (secs != lastCaptionSecs || mode != lastCaptionMode)
            {
                lastCaptionSecs = secs;
                lastCaptionMode = mode;
                RanHudMobile.Instance?.SetBonusPhase(buster);
                // Seconds become mm:ss; e.g. 125 → "02:05". Buster mode prefixes the EXP gain,
                // e.g. "x1.5".
                RanHudMobile.Instance?.SetBonusLabel(buster
                    ? $"<color=#ffb833>x{RanEventClient.BonusExpGain:0.#}</color> {secs / 60:00}:{secs % 60:00}"
                    : $"{secs / 60:00}:{secs % 60:00}");
            }
            // Play mode fills up as time passes; buster mode drains. E.g. total 600 and secs 150
            // gives 0.75 in play and 0.25 in buster. A total of 0 or less gives 0.
            float f = total <= 0 ? 0f
                : buster ? Mathf.Clamp01(secs / (float)total) : Mathf.Clamp01((total - secs) / (float)total);
            RanHudMobile.Instance?.SetBonusGauge(f);
        }

        Text ratesText;

        /// <summary>
        /// Creates the rates strip on first use and refreshes its text each time it is shown.
        /// </summary>
        void ShowRates(bool on)
        {
            if (!on)
            {
                if (ratesText != null) ratesText.gameObject.SetActive(false);
                return;
            }
            if (ratesText == null)
            {
                GameObject tgo = new GameObject("RatesStrip", typeof(RectTransform), typeof(Text));
                tgo.transform.SetParent(transform.parent, false);
                RectTransform tr = (RectTransform)tgo.transform;
                tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 1f);
                tr.pivot = new Vector2(0.5f, 1f);
                // The strip is 640 × 28 units times the HUD scale for the current screen width,
                // hanging 3 units below the top center.
                float s = RanUiScale.HudScale(Screen.width);
                // แถบบาง 28px ชิดขอบบนกลางจอ
                tr.anchoredPosition = new Vector2(0f, -3f * s);
                tr.sizeDelta = new Vector2(640f * s, 28f * s);
                ratesText = tgo.GetComponent<Text>();
                ratesText.font = RanFont.Main;
                ratesText.fontSize = Mathf.Max(13, Mathf.RoundToInt(17f * s));
                ratesText.alignment = TextAnchor.UpperCenter;
                ratesText.color = new Color(1f, 0.86f, 0.36f);
                ratesText.supportRichText = true;
                ratesText.raycastTarget = false;
                ratesText.horizontalOverflow = HorizontalWrapMode.Overflow;
                ratesText.verticalOverflow = VerticalWrapMode.Overflow;
                Shadow sh = tgo.AddComponent<Shadow>();
                sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
                sh.effectDistance = new Vector2(1.5f, -1.5f);
            }
            ratesText.gameObject.SetActive(true);
            // The three scales are formatted with one optional decimal, so 2 shows as "x2" and 1.5
            // as "x1.5".
            ratesText.text = Tr.F("EXP x{0:0.#}   ดรอป x{1:0.#}   เงิน x{2:0.#}", RanEventClient.ExpScale, RanEventClient.ItemScale, RanEventClient.MoneyScale);
        }

        // splash ตอนเข้าช่วง buster
        RectTransform splash;
        UnityEngine.UI.Image splashImage;
        Vector2 splashSize;
        /// <summary>
        /// −1 means no splash is running; Update only animates when this is 0 or more.
        /// </summary>
        float splashTime = -1f;

        /// <summary>
        /// Creates the splash on first use from the atlas sprite. If the sprite is missing, nothing
        /// is created and splashTime stays idle.
        /// </summary>
        void ShowSplash()
        {
            if (splash == null)
            {
                Sprite spr = RanUiAtlas.SpriteFor("BONUS_TIME");
                if (spr == null) return;
                GameObject so = new GameObject("BonusTimeSplash", typeof(RectTransform), typeof(Image));
                so.transform.SetParent(transform.parent, false);
                splash = (RectTransform)so.transform;
                splash.anchorMin = splash.anchorMax = new Vector2(0.5f, 0.5f);
                splash.pivot = new Vector2(0.5f, 0.5f);
                // เลื่อนขึ้นเหนือกลางจอเล็กน้อย ไม่ให้ทับตัวละคร
                splash.anchoredPosition = new Vector2(0f, Screen.height * 0.12f);
                RanUiAtlas.Control c = RanUiAtlas.Get("BONUS_TIME");
                // Width is the atlas width times HUD scale, capped at 60% of the screen. The
                // height keeps the atlas aspect, or 502:125 when no atlas entry is found.
                float w = Mathf.Min(Screen.width * 0.6f,
                    (c != null ? c.Width : 502) * RanUiScale.HudScale(Screen.width));
                splashSize = new Vector2(w, w * (c != null && c.Width > 0 ? c.Height / c.Width : 125f / 502f));
                splash.sizeDelta = splashSize;
                splashImage = so.GetComponent<Image>();
                splashImage.sprite = spr;
                splashImage.raycastTarget = false;
            }
            splash.gameObject.SetActive(true);
            splashTime = 0f;
            AnimateSplash();
        }

        /// <summary>
        /// The scale pops from 2.4 to 1 over 0.3 s, holds until 3.1 s, then shrinks to 0.5 and
        /// fades over 0.3 s. After 3.4 s it hides and resets to idle; e.g. at t = 0.15 the scale is
        /// 1.7. Scaled deltaTime is used, so pausing time freezes it.
        /// </summary>
        void AnimateSplash()
        {
            splashTime += Time.deltaTime;
            float t = splashTime;
            float s, a = 1f;
            if (t < 0.3f) s = Mathf.Lerp(2.4f, 1f, t / 0.3f);
            else if (t < 3.1f) s = 1f;
            else if (t < 3.4f) { s = Mathf.Lerp(1f, 0.5f, (t - 3.1f) / 0.3f); a = 1f - (t - 3.1f) / 0.3f; }
            else { splash.gameObject.SetActive(false); splashTime = -1f; return; }
            splash.localScale = Vector3.one * s;
            splashImage.color = new Color(1f, 1f, 1f, a);
        }
    }
}
