/*
 * Shows a small HUD badge for two kinds of timed event read from RanEventClient: a boosted-rates
 * event, and a bonus time that first charges and then runs. An outside caller drives it through
 * Sync, which picks the mode, shows or hides the object, and fires a one-off centre-screen splash
 * when the event's identity key changes. Update then redraws every frame, fades the badge in,
 * keeps it beside the RanQuestionItemDisplay icon while that icon is active, and steps the splash
 * animation. Tapping the badge toggles a detail panel whose texts are written only while it is
 * open. All badge geometry comes from one height, so the frame, cut corners and vertical progress
 * strip rescale together.
 */
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;


namespace RanUnityClient.UI.Hud
{
    /// <summary>แบนเนอร์สถานะกิจกรรม: เรทขาขึ้น / โบนัสไทม์ (พร้อม/กำลังทำงาน)</summary>
    public sealed class RanEventBanner : MonoBehaviour
    {
        /// <summary>
        /// Hidden means nothing is shown and Update does nothing. The two Bonus modes split a bonus
        /// time into its charging phase and its running phase, and Sync gives Rate priority over
        /// both.
        /// </summary>
        public enum Mode { Hidden, Rate, BonusCharge, BonusBuster }

        RectTransform root, badge, barFill, splash;
        BladeShape badgeFill, rim;
        BladeShape barTrack;
        Text badgeText, titleText, timeText, extraText, splashBig, splashSmall;
        CanvasGroup group, splashGroup;
        /// <summary>
        /// A negative splashT or appearT means that animation is not running; zero starts it. Both
        /// advance by unscaled time, so changing Time.timeScale does not stall them.
        /// </summary>
        float pulseT, splashT = -1f, appearT = -1f;
        Mode mode = Mode.Hidden;
        /// <summary>
        /// Fallback denominator for the rate bar when the client reports no total: the first
        /// positive remaining time seen after the key last changed.
        /// </summary>
        int firstTotal;
        /// <summary>
        /// Identity of the event currently shown. A new value resets firstTotal and may trigger the
        /// splash. Hidden resets it to empty so the next event splashes again.
        /// </summary>
        string roundKey = "";
        /// <summary>
        /// hs is the UI scale factor set in Build. sizeH starts at -1 so the first ApplySize call
        /// never matches the cached height and always lays out.
        /// </summary>
        float hs = 1f, sizeH = -1f;

        static readonly Color Ember = new Color(1.00f, 0.416f, 0.122f);
        static readonly Color EmberLt = new Color(1.00f, 0.690f, 0.404f);
        static readonly Color EmberHot = new Color(1.00f, 0.816f, 0.541f);
        static readonly Color Cream = new Color(1.00f, 0.973f, 0.949f);
        static readonly Color Panel = new Color(0.075f, 0.055f, 0.047f, 0.94f);
        static readonly Color Ink = new Color(0.086f, 0.039f, 0.016f);
        /// <summary>
        /// Shared four-element buffer for GetWorldCorners in FollowQ, reused on every frame instead
        /// of allocating a new array.
        /// </summary>
        static readonly Vector3[] QCorners = new Vector3[4];

        /// <summary>
        /// Creates the banner under the given canvas and builds it; the returned object starts
        /// inactive and stays hidden until Sync finds an event.
        /// </summary>
        public static RanEventBanner Attach(Transform canvas)
        {
            var go = new GameObject("R75EventBanner", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var b = go.AddComponent<RanEventBanner>();
            b.Build();
            return b;
        }

        void Build()
        {
            // x1.5 กว่าระดับ HUD (สั่ง: ใหญ่อีกขั้น)
            hs = RanUiScale.HudScale(Screen.width) * 1.5f;
            // Top-centre anchors with a top pivot make the banner hang 8 scaled units below the
            // canvas top until FollowQ re-anchors it.
            root = (RectTransform)transform;
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.anchoredPosition = new Vector2(0f, -8f * hs);
            group = gameObject.AddComponent<CanvasGroup>();

            glowShape = BladeUi.Cut(root, "Glow",
                new Color(Ember.r, Ember.g, Ember.b, 0.25f), 0f, false);
            frame = BladeUi.Cut(root, "Frame", new Color(0.19f, 0.10f, 0.05f, 0.96f), 0f, false);
            Stretch(frame.rectTransform, 0f);
            // The badge is inset from the frame by the border width set in ApplySize; the Lo fill
            // covers it fully and Hi covers only its upper half.
            badge = new GameObject("Inner", typeof(RectTransform)).GetComponent<RectTransform>();
            badge.SetParent(root, false);
            lo = BladeUi.Cut(badge, "Lo", new Color(0.93f, 0.45f, 0.2f), 0f, false);
            Stretch(lo.rectTransform, 0f);
            hi = BladeUi.Cut(badge, "Hi", new Color(0.96f, 0.64f, 0.48f), 0f, false);
            Place(hi.rectTransform, new Vector2(0f, 0.5f), Vector2.one, Vector2.zero, Vector2.zero);
            // ยืนยัน: สีขอบ #FFB067
            rim = BladeUi.Cut(root, "Rim", new Color(EmberLt.r, EmberLt.g, EmberLt.b, 0.55f), 0f, false);
            Stretch(rim.rectTransform, 0f);
            badgeText = MakeText(badge, "X", 20, Ink, TextAnchor.MiddleCenter, FontStyle.Bold);
            Stretch(badgeText.rectTransform, 0f);

            // The progress strip is a child of the root placed outside its right edge; its fill
            // grows vertically from the bottom (see SetBar).
            line = new GameObject("Line", typeof(RectTransform)).GetComponent<RectTransform>();
            line.SetParent(root, false);
            // ต่อด้านขวา: กลางขอบขวา
            line.anchorMin = new Vector2(1f, 0f); line.anchorMax = new Vector2(1f, 1f);
            line.pivot = new Vector2(0f, 0.5f);
            barTrack = BladeUi.Cut(line, "Track", new Color(0.86f, 0.80f, 0.74f, 0.55f), 0f, false);
            Stretch(barTrack.rectTransform, 0f);
            // badgeFill holds the strip's fill shape, and SetBar recolours it for each mode.
            badgeFill = BladeUi.Cut(line, "Fill", Ember, 0f, false);
            barFill = badgeFill.rectTransform;
            barFill.anchorMin = Vector2.zero; barFill.anchorMax = Vector2.one;
            barFill.offsetMax = barFill.offsetMin = Vector2.zero;

            // กำหนดมิติด้วยเมตริก แล้ว "กด" สถานะก่อนเปิด → ไม่มีเฟรมเห็นรูปดิบ
            ApplySize(46f * hs);

            // แตะแล้วขยาย — โปร่งใส
            var img = gameObject.AddComponent<Image>();
            // A fully transparent Image gives the Button a hit area over the whole banner while
            // drawing nothing; MakeText turns raycastTarget off on texts so taps reach it.
            img.color = new Color(0, 0, 0, 0);
            var b = gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            // Tapping toggles the detail panel and redraws at once, because DetailSet skips its
            // writes while the panel is closed; this fills the panel in the same step it opens
            // instead of waiting for Update.
            b.onClick.AddListener(() =>
            {
                expanded = !expanded;
                if (detail != null) detail.gameObject.SetActive(expanded);
                Draw();
            });
            // BuildDetail runs after ApplySize, so it reads the already-set sizeH for its own
            // offset; later ApplySize calls move the panel only when the height changes.
            BuildDetail();
            // Starts inactive; Sync activates it and starts the fade-in when an event appears.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Lays out every badge part from the single height h. Example with hs 1 and h 46: width
        /// round(64.4) = 64, corner cut 13.8, border max(2, 3.45) = 3.45, so the inner fills are
        /// inset 3.45 and cut 13.8 - 2.07 = 11.73.
        /// </summary>
        void ApplySize(float h)
        {
            // FollowQ calls this every frame; changes under half a unit are ignored, so the shapes
            // are not refreshed for sub-pixel jitter.
            if (Mathf.Abs(h - sizeH) < 0.5f) return;
            sizeH = h;
            float w = Mathf.Round(h * 1.4f);
            root.sizeDelta = new Vector2(w, h);
            float cut = h * 0.30f;
            float border = Mathf.Max(2f, h * 0.075f);

            Stretch(glowShape.rectTransform, -h * 0.08f);
            glowShape.Feather = h * 0.12f;
            glowShape.CutTL = cut + h * 0.08f;
            frame.CutTL = cut;
            Stretch(badge, border);
            lo.CutTL = hi.CutTL = Mathf.Max(0f, cut - border * 0.6f);
            rim.Outline = Mathf.Max(1f, h * 0.022f);
            rim.CutTL = cut;
            // Only the top-left corner is cut on each layer. CutBR is forced to zero and each
            // shape is refreshed to apply the new values.
            foreach (var s in new[] { glowShape, frame, lo, hi, rim })
            {
                s.CutBR = 0f;
                s.Refresh();
            }
            badgeText.fontSize = Mathf.Max(12, Mathf.RoundToInt(h * 0.50f));

            // The strip sits max(2, 5% of h) past the right edge. Its anchors span the full height
            // and sizeDelta.y is negative, so it is as tall as the root minus one border at top
            // and bottom.
            line.anchoredPosition = new Vector2(Mathf.Max(2f, h * 0.05f), 0f);
            line.sizeDelta = new Vector2(Mathf.Max(3f, Mathf.Round(h * 0.11f)),
                                         -border * 2f);
            // Keeps the detail panel 12% of the height below the banner's bottom-left corner, once
            // the panel exists.
            if (detail != null) detail.anchoredPosition = new Vector2(0f, -h * 0.12f);
        }

        // แผงรายละเอียดตอนแตะ
        void BuildDetail()
        {
            // The panel hangs from the banner's bottom-left corner by a top-left pivot; its size
            // is fixed in scaled units and does not follow ApplySize.
            detail = new GameObject("Detail", typeof(RectTransform)).GetComponent<RectTransform>();
            detail.SetParent(root, false);
            detail.anchorMin = detail.anchorMax = new Vector2(0f, 0f);
            detail.pivot = new Vector2(0f, 1f);
            detail.anchoredPosition = new Vector2(0f, -Mathf.Max(4f, sizeH * 0.12f));
            detail.sizeDelta = new Vector2(300f * hs, 64f * hs);
            float round = 12f * hs;
            var glow = BladeUi.Cut(detail, "Glow",
                new Color(Ember.r, Ember.g, Ember.b, 0.18f), round + 6f * hs, false);
            Stretch(glow.rectTransform, -6f * hs);
            glow.Feather = 8f * hs;
            Stretch(BladeUi.Cut(detail, "Body", Panel, round, false).rectTransform, 0f);
            var rim = BladeUi.Cut(detail, "Rim",
                new Color(EmberLt.r, EmberLt.g, EmberLt.b, 0.75f), round, false);
            rim.Outline = 1.6f * hs;        // ขอบบาง ชัด
            Stretch(rim.rectTransform, 0f);
            // The left column holds a 70-unit-wide badge with the multiplier. tx is where the text
            // column starts: 6 + 70 + 10 = 86 units at hs 1.
            float dBadge = 70f * hs;
            var b = new GameObject("Badge", typeof(RectTransform)).GetComponent<RectTransform>();
            b.SetParent(detail, false);
            Place(b, new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(6f * hs + dBadge / 2f, 0f), new Vector2(dBadge, -12f * hs));
            detailBadge = BladeUi.Cut(b, "Fill", Ember, 9f * hs, false);
            Stretch(detailBadge.rectTransform, 0f);
            detailX = MakeText(b, "X", Mathf.RoundToInt(25f * hs), Ink, TextAnchor.MiddleCenter, FontStyle.Bold);
            Stretch(detailX.rectTransform, 0f);
            float tx = 6f * hs + dBadge + 10f * hs;
            titleText = MakeText(detail, "Title",
                Mathf.RoundToInt(14f * hs), new Color(EmberHot.r, EmberHot.g, EmberHot.b),
                TextAnchor.LowerLeft, FontStyle.Bold, true);
            // Title and extras share the upper half, title aligned left and extras right, with
            // timeText in the lower half. Widths subtract tx so the texts stay right of the badge.
            Place(titleText.rectTransform, new Vector2(0f, 0.5f), new Vector2(1f, 1f),
                new Vector2(tx / 2f, -2f * hs), new Vector2(-tx - 10f * hs, -6f * hs));
            timeText = MakeText(detail, "Time",
                Mathf.RoundToInt(18f * hs), Cream, TextAnchor.UpperLeft, FontStyle.Bold, true);
            Place(timeText.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0.5f),
                new Vector2(tx / 2f, 3f * hs), new Vector2(-tx - 10f * hs, -4f * hs));
            extraText = MakeText(detail, "Extra",
                Mathf.RoundToInt(12f * hs), EmberLt, TextAnchor.LowerRight, FontStyle.Normal, true);
            Place(extraText.rectTransform, new Vector2(0f, 0.5f), new Vector2(1f, 1f),
                new Vector2(tx / 2f, -2f * hs), new Vector2(-tx - 14f * hs, -6f * hs));
            // Thin track along the bottom of the text column; DetailSet sets its fill width
            // through anchorMax.x.
            var track = BladeUi.Cut(detail, "BarTrack",
                new Color(1f, 1f, 1f, 0.08f), 0f, false);
            Place(track.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(tx / 2f, 7f * hs), new Vector2(-tx - 12f * hs, 3f * hs));
            var fillShape = BladeUi.Cut(track.rectTransform, "BarFill", Ember, 0f, false);
            detailFill = fillShape.rectTransform;
            detailFill.anchorMin = Vector2.zero;
            detailFill.anchorMax = Vector2.one;
            detailFill.offsetMax = detailFill.offsetMin = Vector2.zero;
            // Hidden until tapped; the Button listener toggles it.
            detail.gameObject.SetActive(false);
        }

        /// <summary>
        /// Moves the banner next to the question-item icon and sizes it to that icon's height in
        /// parent space. While the icon is missing or inactive, it returns early and leaves the
        /// last layout in place.
        /// </summary>
        void FollowQ()
        {
            var qr = RanQuestionItemDisplay.QIconRect;
            if (qr == null || !qr.gameObject.activeInHierarchy) return;
            var parentR = root.parent as RectTransform;
            if (parentR == null) return;
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 2
            // and 3 are the icon's right edge; both are converted into the banner parent's local
            // space.
            qr.GetWorldCorners(QCorners);
            Vector3 qTopRight = parentR.InverseTransformPoint(QCorners[2]);
            Vector3 qBotRight = parentR.InverseTransformPoint(QCorners[3]);
            float qh = qTopRight.y - qBotRight.y;
            if (qh < 4f) return;
            // Ratio of the icon's height in parent space to its own rect height. It scales the
            // 14-unit gap so spacing follows the icon's scale.
            float scale = qh / Mathf.Max(1f, qr.rect.height);
            ApplySize(qh);
            // Switches once from the top-centre layout set in Build to a centre anchor with a
            // left-middle pivot, so the banner's left edge can be placed at the icon's right edge.
            if (root.pivot.x != 0f)
            {
                root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
                root.pivot = new Vector2(0f, 0.5f);
            }
            // With centre anchors, anchoredPosition is measured from the parent rect's centre,
            // hence subtracting center. The target is 14 scaled units right of the icon and
            // vertically centred on it.
            var center = parentR.rect.center;
            var target = new Vector2(qTopRight.x + 14f * scale - center.x,
                                     (qTopRight.y + qBotRight.y) * 0.5f - center.y);
            var have = root.anchoredPosition - target;
            // Writes only when off by more than half a unit (squared 0.25), which avoids a layout
            // rebuild on every frame.
            if (have.sqrMagnitude > 0.25f) root.anchoredPosition = target;
        }

        /// <summary>
        /// Builds a non-raycast legacy Text with the shared font, a minimum size of 11 and overflow
        /// on both axes so values are not clipped. The optional outline is a dark 1-unit offset to
        /// the lower right.
        /// </summary>
        Text MakeText(Transform parent, string name, int size, Color color,
                      TextAnchor anchor, FontStyle style, bool outline = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = RanFont.Main;
            t.fontSize = Mathf.Max(11, size);
            t.fontStyle = style;
            t.color = color;
            t.alignment = anchor;
            t.raycastTarget = false;
            t.supportRichText = true; t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Overflow;
            if (outline)
            {
                var o = go.AddComponent<Outline>();
                o.effectColor = new Color(0f, 0f, 0f, 0.85f);
                o.effectDistance = new Vector2(1f, -1f);
            }
            return t;
        }

        /// <summary>
        /// Fills the parent with an equal inset on all sides; a negative pad makes the child larger
        /// than the parent, as the glow layers use.
        /// </summary>
        static void Stretch(RectTransform rt, float pad)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(pad, pad); rt.offsetMax = new Vector2(-pad, -pad);
        }

        /// <summary>
        /// Uses a centred pivot. pos and size are relative to the anchor box, so with spread
        /// anchors the size is added to the box size.
        /// </summary>
        static void Place(RectTransform rt, Vector2 aMin, Vector2 aMax, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = aMin; rt.anchorMax = aMax;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos; rt.sizeDelta = size;
        }

        /// <summary>
        /// Pulls the current event state. Rate wins when rates are boosted; otherwise an active
        /// bonus is Buster while running and Charge while waiting.
        /// </summary>
        public void Sync()
        {
            Mode m = RanEventClient.RatesBoosted ? Mode.Rate
                   : RanEventClient.BonusActive
                        ? (RanEventClient.BusterRunning ? Mode.BonusBuster : Mode.BonusCharge)
                        : Mode.Hidden;
            if (m == Mode.Hidden)
            {
                if (gameObject.activeSelf) gameObject.SetActive(false);
                mode = m; roundKey = "";
                return;
            }

            // rem is the stamp time plus seconds left, divided by 5 and rounded: (100 + 600) / 5 =
            // 140. It only feeds the key, so a shift of that sum by a few seconds gives a new key.
            int rem = RanEventClient.EventSecondsLeft > 0
                ? Mathf.RoundToInt((RanEventClient.EventStampedAt + RanEventClient.EventSecondsLeft) / 5f) : 0;
            // Rate keys combine the three scales, the label and rem, so a change to any of them
            // counts as a new event. Bonus keys depend only on the mode, so moving from Charge to
            // Buster makes a new key, but repeated calls within one phase do not.
            string key = m == Mode.Rate
                ? $"r|{RanEventClient.ExpScale:0.##}|{RanEventClient.ItemScale:0.##}|{RanEventClient.MoneyScale:0.##}|{RanEventClient.EventLabel}|{rem}"
                : $"b|{(int)m}";

            mode = m;
            // First appearance starts the fade from zero alpha; Update then eases it in.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
                appearT = 0f; group.alpha = 0f;
            }
            if (key != roundKey)
            {
                roundKey = key;
                firstTotal = 0;
                // The charging phase never splashes; Rate and Buster splash once per new key.
                if (m != Mode.BonusCharge) ShowSplash(m);
            }
            Draw();
        }

        /// <summary>
        /// Redraws the strip and, when open, the detail panel for the current mode. Sync, the tap
        /// handler and Update all call it, so countdowns tick every frame.
        /// </summary>
        void Draw()
        {
            switch (mode)
            {
                case Mode.Rate:
                {
                    int left = RanEventClient.EventRemainNow();
                    int total = RanEventClient.EventTotalSeconds;
                    // When no total is reported, the first positive remaining time becomes the
                    // total: seeing 1200 first and 600 later gives a bar of 0.5.
                    if (total <= 0) { if (firstTotal <= 0 && left > 0) firstTotal = left; total = firstTotal; }
                    string extras = Extras();
                    // A negative remaining time, or no usable total, shows a full bar; otherwise
                    // the bar shows the fraction of time left.
                    float frac = left >= 0 && total > 0 ? (float)left / total : 1f;
                    badgeText.text = $"x{RanEventClient.ExpScale:0.#}";
                    SetBar(frac, Ember);
                    // With a negative remaining time, the detail shows the EXP scale instead of a
                    // countdown. An empty label falls back to a translated default.
                    DetailSet($"x{RanEventClient.ExpScale:0.#}",
                              string.IsNullOrEmpty(RanEventClient.EventLabel) ? Tr.T("กิจกรรมเรตพิเศษ") : RanEventClient.EventLabel,
                              left >= 0 ? Tr.F("เหลือ {0}", Clock(left)) : Tr.F("EXP x{0:0.#}", RanEventClient.ExpScale),
                              extras, frac, Ember);
                    break;
                }
                case Mode.BonusBuster:
                {
                    int left = RanEventClient.RemainNow();
                    int total = RanEventClient.BonusBusterSeconds;
                    badgeText.text = $"x{RanEventClient.BonusExpGain:0.#}";
                    // The running bonus bar shows time left, clamped to 0..1: 90 of 300 seconds
                    // gives 0.3. It is empty when there is no total.
                    float frac = total > 0 ? Mathf.Clamp01((float)left / total) : 0f;
                    SetBar(frac, Ember);
                    DetailSet($"x{RanEventClient.BonusExpGain:0.#}", Tr.T("โบนัสไทม์"),
                              Tr.F("เหลือ {0}", Clock(left)), "", frac, Ember);
                    break;
                }
                case Mode.BonusCharge:
                {
                    int left = RanEventClient.RemainNow();
                    int total = RanEventClient.BonusPlaySeconds;
                    badgeText.text = $"x{RanEventClient.BonusExpGain:0.#}";
                    // The charging bar fills with elapsed time instead: a total of 600 with 150
                    // left gives (600 - 150) / 600 = 0.75, drawn in a dimmer colour.
                    float frac = total > 0 ? Mathf.Clamp01((total - left) / (float)total) : 0f;
                    Color dim = new Color(0.62f, 0.42f, 0.28f, 1f);
                    SetBar(frac, dim);
                    DetailSet($"x{RanEventClient.BonusExpGain:0.#}", Tr.T("โบนัสไทม์ · กำลังสะสม"),
                        Tr.F("อีก {0}", Clock(left)), "", frac, dim);
                    break;
                }
            }
        }

        /// <summary>
        /// Fields used by the detail panel and ApplySize; expanded is flipped by a tap and gates
        /// DetailSet.
        /// </summary>
        BladeShape detailBadge;
        BladeShape glowShape, frame, lo, hi;
        RectTransform line, detail, detailFill;
        Text detailX;
        bool expanded;

        /// <summary>
        /// Writes the panel only while it is open. The fraction is clamped and sets the fill's
        /// right anchor, so the fill width tracks frac.
        /// </summary>
        void DetailSet(string x, string title, string time, string extra, float frac, Color c)
        {
            if (!expanded || detail == null) return;
            detailX.text = x; titleText.text = title; timeText.text = time; extraText.text = extra;
            detailBadge.color = c;
            detailFill.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);
            detailFill.GetComponent<BladeShape>().color = c;
        }

        /// <summary>
        /// Lists drop and money scales only when they differ from 1 by more than 0.001, joined by
        /// two spaces; returns an empty string when both are 1.
        /// </summary>
        static string Extras()
        {
            string s = "";
            if (Mathf.Abs(RanEventClient.ItemScale - 1f) > 0.001f)
                s += Tr.F("ดรอป x{0:0.#}", RanEventClient.ItemScale);
            if (Mathf.Abs(RanEventClient.MoneyScale - 1f) > 0.001f)
                s += (s.Length > 0 ? "  " : "") + Tr.F("เงิน x{0:0.#}", RanEventClient.MoneyScale);
            return s;
        }

        /// <summary>
        /// Formats seconds as h:mm:ss from one hour up and mm:ss below, clamping negatives to zero:
        /// 3725 gives 1:02:05 and 125 gives 02:05.
        /// </summary>
        static string Clock(int sec)
        {
            sec = Mathf.Max(0, sec);
            int h = sec / 3600, m = (sec % 3600) / 60, s = sec % 60;
            return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
        }

        /// <summary>
        /// The strip's fill grows upward: anchorMax.y is the clamped fraction, so 0.25 fills the
        /// lowest quarter.
        /// </summary>
        void SetBar(float p, Color c)
        {
            p = Mathf.Clamp01(p);
            barFill.anchorMax = new Vector2(1f, p);
            badgeFill.color = c;
        }

        /// <summary>
        /// Per-frame work runs only outside Hidden. While the side chat is open, the banner is made
        /// invisible and click-through and nothing else advances, including the splash.
        /// </summary>
        void Update()
        {
            if (mode == Mode.Hidden) return;
            if (RanHudMobile.Instance != null && RanHudMobile.Instance.ChatSideOpen)
            {
                if (group.alpha > 0f) { group.alpha = 0f; group.blocksRaycasts = false; }
                return;
            }
            // On returning from chat, input is restored. Alpha goes back to 1 unless a fade-in is
            // still running, in which case the fade below sets it.
            if (!group.blocksRaycasts)
            { group.blocksRaycasts = true; if (appearT < 0f) group.alpha = 1f; }
            FollowQ();
            Draw();
            // เฟดเข้า
            if (appearT >= 0f)
            {
                appearT += Time.unscaledDeltaTime;
                // A 0.35-second ease-out fade: at t 0.5, alpha is 1 - 0.5³ = 0.875. appearT
                // returns to -1 once done.
                float t = Mathf.Clamp01(appearT / 0.35f);
                float ease = 1f - Mathf.Pow(1f - t, 3f);   // easeOutCubic
                group.alpha = ease;
                if (t >= 1f) appearT = -1f;
            }
            if (splashT >= 0f) AnimateSplash();
        }

        /// <summary>
        /// The splash is a sibling under the canvas, not a child, so disabling the banner does not
        /// hide it; this hides it and stops its animation.
        /// </summary>
        void OnDisable()
        {
            if (splash != null) splash.gameObject.SetActive(false);
            splashT = -1f;
        }

        // ===== ป้ายกลางจอเมื่อเปิดเรท =====
        void ShowSplash(Mode m)
        {
            // Built once on first use and then reused. It is parented to the banner's parent so it
            // is centred on the canvas, placed 16% of screen height above the middle, and does not
            // block input.
            if (splash == null)
            {
                var go = new GameObject("R75EventSplash", typeof(RectTransform));
                go.transform.SetParent(transform.parent, false);
                splash = (RectTransform)go.transform;
                splash.anchorMin = splash.anchorMax = new Vector2(0.5f, 0.5f);
                splash.pivot = new Vector2(0.5f, 0.5f);
                splash.anchoredPosition = new Vector2(0f, Screen.height * 0.16f);
                splash.sizeDelta = new Vector2(520f * hs, 130f * hs);
                splashGroup = go.AddComponent<CanvasGroup>();
                splashGroup.blocksRaycasts = false;
                var tb = BladeUi.Cut(splash, "Band",
                    new Color(0.05f, 0.035f, 0.03f, 0.82f), 18f * hs, false);
                Place(tb.rectTransform, new Vector2(0, 0.12f), new Vector2(1, 0.88f),
                    Vector2.zero, Vector2.zero);
                var tbr = BladeUi.Cut(splash, "BandRim", Ember, 18f * hs, false);
                tbr.Outline = 2f * hs;
                Place(tbr.rectTransform, new Vector2(0, 0.12f), new Vector2(1, 0.88f),
                    Vector2.zero, Vector2.zero);
                splashBig = MakeText(splash, "Big", Mathf.RoundToInt(54f * hs),
                    EmberHot, TextAnchor.MiddleCenter, FontStyle.Bold, true);
                Place(splashBig.rectTransform, new Vector2(0, 0.36f), new Vector2(1, 0.88f),
                    Vector2.zero, Vector2.zero);
                var shadow = splashBig.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(Ember.r, Ember.g, Ember.b, 0.7f);  // เอฟเฟกต์ไฟ
                shadow.effectDistance = new Vector2(0, -3f * hs);
                splashSmall = MakeText(splash, "Small", Mathf.RoundToInt(18f * hs),
                    Cream, TextAnchor.MiddleCenter, FontStyle.Bold, true);
                Place(splashSmall.rectTransform, new Vector2(0, 0.12f), new Vector2(1, 0.4f),
                    Vector2.zero, Vector2.zero);
            }
            // Rate shows the EXP scale and label, with a countdown only when time remains; the
            // bonus modes show the bonus multiplier and the remaining bonus time.
            if (m == Mode.Rate)
            {
                splashBig.text = $"EXP x{RanEventClient.ExpScale:0.#}";
                string label = string.IsNullOrEmpty(RanEventClient.EventLabel) ? Tr.T("กิจกรรมเรตพิเศษเริ่มแล้ว") : RanEventClient.EventLabel;
                int rem = RanEventClient.EventRemainNow();
                splashSmall.text = rem > 0 ? Tr.F("{0} · {1}", label, Clock(rem)) : label;
            }
            else
            {
                splashBig.text = Tr.F("โบนัสไทม์ x{0:0.#}", RanEventClient.BonusExpGain);
                splashSmall.text = Tr.F("EXP เพิ่ม {0}", Clock(RanEventClient.RemainNow()));
            }

            // Made the last sibling so it draws above other canvas children, then animated at once
            // so its first visible frame already has the pop-in scale and alpha.
            splash.SetAsLastSibling();
            splash.gameObject.SetActive(true);
            splashT = 0f;
            AnimateSplash();
        }

        /// <summary>
        /// Timeline from splashT: from 0 to 0.35 s it shrinks from 1.6 to 1 with linear alpha,
        /// holds until 2.55 s, then fades to 0.92 scale by 3.15 s before deactivating and resetting
        /// splashT. At 0.175 s, an ease of 0.875 gives scale 1.075 and alpha 0.5.
        /// </summary>
        void AnimateSplash()
        {
            splashT += Time.unscaledDeltaTime;
            float t = splashT;
            float scale, alpha;
            if (t < 0.35f)
            {
                float k = t / 0.35f;
                float ease = 1f - Mathf.Pow(1f - k, 3f);
                scale = Mathf.Lerp(1.6f, 1f, ease);
                alpha = k;
            }
            else if (t < 0.95f + 1.6f)
            {
                scale = 1f; alpha = 1f;
            }
            else if (t < 0.95f + 1.6f + 0.6f)
            {
                // At 2.85 s, k is 0.5, giving scale 0.96 and alpha 0.5.
                float k = (t - 0.95f - 1.6f) / 0.6f;
                scale = Mathf.Lerp(1f, 0.92f, k);
                alpha = 1f - k;
            }
            else
            {
                splash.gameObject.SetActive(false);
                splashT = -1f;
                return;
            }
            splash.localScale = new Vector3(scale, scale, 1f);
            splashGroup.alpha = alpha;
        }
    }
}
