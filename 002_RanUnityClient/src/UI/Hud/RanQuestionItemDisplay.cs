/*
 * Builds and drives a HUD overlay for question items: a three-copy banner burst started by Play,
 * and a faint lasting banner plus a box icon with a draining gauge and seconds text, started by
 * KeepStart and cleared by KeepStop. Create must be used to construct it, since it builds the
 * hierarchy, publishes Instance and subscribes RefreshLock to RanQBoxOption.Changed; OnDestroy
 * undoes the last two. Each frame Update re-anchors the icon beside the vitals bars, blinks the
 * padlock while RanQBoxOption.Alarm is set, advances the burst from playedTime and drains the
 * gauge. keepType is None whenever no timed item is active, and RefreshLock and ShowIcon read it
 * to decide whether the idle box icon shows.
 */
using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Question-item banner + countdown gauge (RanQuestionItemDisplay).
    //
    // Three banner "copies" - the same art at decreasing scales - play over ~0.7s in
    // the order big, medium, normal, then fade. A separate faint banner shows while
    // a timed item is active, and the icon with a draining gauge column shows the
    // remaining seconds.

    public sealed class RanQuestionItemDisplay : MonoBehaviour
    {
        // Question item kinds.
        public const int None = 0, SpeedUp = 1, Crazy = 2, AttackUp = 3, ExpUp = 4,
            ExpGet = 5, Lucky = 6, Bomb = 7, MobGen = 8, SpeedUpM = 9, Madness = 10,
            AttackUpM = 11, Heal = 12;

        /// <summary>
        /// Must match the length of copies and of the three per-copy tables BeginTime, EndTime and
        /// Ratio; Update's burst loop indexes them with a literal 3.
        /// </summary>
        const int CopyCount = 3;
        /// <summary>
        /// Alpha of the two enlarged copies while visible and the value their fade starts from; the
        /// normal-size copy uses 1 instead.
        /// </summary>
        const float BigAlpha = 0.39215687f;
        /// <summary>
        /// After a copy's end time its alpha falls linearly to 0 over this span, so the last copy,
        /// ending at 0.7s, is gone at 0.95s, which is when the burst stops.
        /// </summary>
        const float FadeSeconds = 0.25f;
        /// <summary>
        /// Alpha of the lasting banner that KeepStart shows for the whole timed item.
        /// </summary>
        const float KeepAlpha = 0.19607843f;

        /// <summary>
        /// Holds the same three names that EffectFor returns.
        /// </summary>
        public static readonly string[] EffectFiles = { "QI_expget.egp", "QI_bomb.egp", "QI_heal.egp" };

        RectTransform bannerRoot;
        Image keepBanner;
        RectTransform iconRoot;
        Image iconImage;
        Image gaugeFill;
        Text gaugeText;
        Image lockImage;
        Image glyph;
        RectTransform vitals;
        GameObject gaugeBack;
        float blinkTime;
        int keepType;
        float keepTimeLeft;
        float keepTimeTotal;
        /// <summary>
        /// int.MinValue never equals a real second count, so the first Update after KeepStart
        /// always writes the gauge text.
        /// </summary>
        int lastGaugeSecs = int.MinValue;

        /// <summary>
        /// Scratch buffer for GetWorldCorners, static so the per-frame alignment allocates nothing;
        /// it is reused for every groove and for the vitals rect.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Each key is combined with "Groove" to find a bar child under the vitals node.
        /// </summary>
        static readonly string[] BarKeys = { "HP", "MP", "SP" };

        /// <summary>
        /// Reads None after KeepStop and the kind passed to KeepStart otherwise.
        /// </summary>
        public int ActiveType => keepType;
        /// <summary>
        /// Stored as floats although KeepStart receives ints; KeepStop resets both to 0.
        /// </summary>
        public float ActiveParam1 { get; private set; }
        public float ActiveParam2 { get; private set; }

        // The live display.
        public static RanQuestionItemDisplay Instance { get; private set; }

        // The box's icon rect on the HUD.
        public static RectTransform QIconRect { get; private set; }

        /// <summary>
        /// Stretches the new node over the whole parent so the banner and icon can be placed
        /// against its top edge. Build runs before RefreshLock because RefreshLock touches
        /// lockImage and iconImage, and Instance always points at the most recently created
        /// display.
        /// </summary>
        public static RanQuestionItemDisplay Create(Transform parent)
        {
            var go = new GameObject("RanQuestionItemDisplay",
                typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var display = go.AddComponent<RanQuestionItemDisplay>();
            display.Build(rt);
            Instance = display;
            RanQBoxOption.Hook();
            // The padlock shows the client's own setting (RanQBoxOption).
            RanQBoxOption.Changed += display.RefreshLock;
            display.RefreshLock();
            return display;
        }

        /// <summary>
        /// Unsubscribes so RanQBoxOption no longer calls into a destroyed object; Instance is
        /// cleared only if a newer display has not already replaced it.
        /// </summary>
        void OnDestroy()
        {
            RanQBoxOption.Changed -= RefreshLock;
            if (Instance == this) Instance = null;
        }

        // Per copy: begin / end / scale.
        static readonly float[] BeginTime = { 0.0f, 0.1f, 0.2f };
        /// <summary>
        /// Windows per copy: copy 0 (2.4x) shows from 0.0 to 0.2s, copy 1 (1.7x) from 0.1 to 0.3s,
        /// copy 2 (1.0x) from 0.2 to 0.7s, so the banner appears to shrink onto its normal size.
        /// </summary>
        static readonly float[] EndTime = { 0.2f, 0.3f, 0.7f };
        /// <summary>
        /// Multiplies the sprite's rect size; for 200x50 art the copies are 480x120, 340x85 and
        /// 200x50.
        /// </summary>
        static readonly float[] Ratio = { 2.4f, 1.7f, 1.0f };

        /// <summary>
        /// Indexed in the same order as the timing tables: big, medium, normal.
        /// </summary>
        readonly Image[] copies = new Image[3];

        // Seconds since the burst started, or -1 when it is not playing.
        float playedTime = -1f;

        // The banner art control for each question item kind.
        static string BannerControl(int emType)
        {
            // None and unknown kinds give null; Play treats the resulting missing sprite as absent
            // art and does nothing.
            switch (emType)
            {
                case SpeedUp: return "QUESTION_ITEM_SPEED_UP";
                case Crazy: return "QUESTION_ITEM_CRAZY_TIME";
                case AttackUp: return "QUESTION_ITEM_POWER_UP";
                case ExpUp: return "QUESTION_ITEM_EXP_TIME";
                case ExpGet: return "QUESTION_ITEM_EXP_GET";
                case Lucky: return "QUESTION_ITEM_LUCKY";
                case Bomb: return "QUESTION_ITEM_BOMB";
                case MobGen: return "QUESTION_ITEM_OHNO";
                case SpeedUpM: return "QUESTION_ITEM_SPEED_UP_M";
                case Madness: return "QUESTION_ITEM_MADNESS";
                case AttackUpM: return "QUESTION_ITEM_ATTACK_UP_M";
                case Heal: return "QUESTION_ITEM_HEAL";
                default: return null;
            }
        }

        // The icon control shown on the box while a timed item is active.
        static string IconControl(int emType)
        {
            // Only timed kinds have a box icon; ExpGet, Bomb, MobGen and Heal fall to the default
            // case and give null.
            switch (emType)
            {
                case SpeedUp: return "Q_BOX_SPEED_UP";
                case Crazy: return "Q_BOX_CRAZY_TIME";
                case AttackUp: return "Q_BOX_POWER_UP";
                case ExpUp: return "Q_BOX_EXP_TIME";
                case Lucky: return "Q_BOX_LUCKY";
                case SpeedUpM: return "Q_BOX_SPEED_UP_MAX";
                case Madness: return "Q_BOX_MADNESS_TIME";
                case AttackUpM: return "Q_BOX_POWER_UP_MAX";
                default: return null;
            }
        }

        // The game effect a box roll spawns; the other kinds carry no effect of their own.
        public static string EffectFor(int emType)
        {
            // Only the instant kinds ExpGet, Bomb and Heal map to an effect file.
            switch (emType)
            {
                case ExpGet: return "QI_expget.egp";
                case Bomb: return "QI_bomb.egp";
                case Heal: return "QI_heal.egp";
                default: return null;
            }
        }

        // The roll's display name (RanComment.cs).
        public static string TypeName(int emType)
        {
            // A kind with no text entry yields an empty string rather than null.
            return RanComment.GetOrNull("ITEM_QUE_TYPE", emType) ?? string.Empty;
        }

        void Build(RectTransform root)
        {
            // The banner's distance from the top comes from the atlas control's Win[1], or 140
            // when that control is absent; the node sits at the top centre of the display.
            RanUiAtlas.Control position = RanUiAtlas.Get("QUESTION_ITEM_POSITION");
            float top = position != null ? position.Win[1] : 140f;
            bannerRoot = Node(root, "Banner", new Vector2(0f, -top));

            // Every copy is centred on the zero-size banner node and starts hidden, so its size
            // comes only from the sprite that Play assigns.
            for (int i = 0; i < CopyCount; i++)
            {
                var copyGo = new GameObject(string.Format("Copy{0}", i), typeof(RectTransform));
                copyGo.transform.SetParent(bannerRoot, false);
                var copy = copyGo.AddComponent<Image>();
                copy.raycastTarget = false;
                copy.preserveAspect = true;
                copy.enabled = false;
                var copyRt = copyGo.GetComponent<RectTransform>();
                copyRt.anchorMin = copyRt.anchorMax = new Vector2(0.5f, 0.5f);
                copyRt.pivot = new Vector2(0.5f, 0.5f);
                copyRt.anchoredPosition = Vector2.zero;
                copies[i] = copy;
            }

            // The lasting banner shares the copies' centre, so a burst plays over it.
            var keepGo = new GameObject("Keep", typeof(RectTransform));
            keepGo.transform.SetParent(bannerRoot, false);
            keepBanner = keepGo.AddComponent<Image>();
            keepBanner.raycastTarget = false;
            keepBanner.preserveAspect = true;
            keepBanner.enabled = false;
            var keepRt = keepGo.GetComponent<RectTransform>();
            keepRt.anchorMin = keepRt.anchorMax = new Vector2(0.5f, 0.5f);
            keepRt.pivot = new Vector2(0.5f, 0.5f);
            keepRt.anchoredPosition = Vector2.zero;

            // Built last because BuildIcon ends with KeepStop, which needs keepBanner as well as
            // the icon parts.
            BuildIcon(root);
        }

        void BuildIcon(RectTransform root)
        {
            // The fixed position 365,-34 from the top-left is only a starting point; AlignToVitals
            // replaces it every frame once the vitals node is found.
            iconRoot = Node(root, "QBox", Vector2.zero);
            iconRoot.anchorMin = iconRoot.anchorMax = new Vector2(0f, 1f);
            iconRoot.pivot = new Vector2(0f, 1f);
            iconRoot.anchoredPosition = new Vector2(365f, -34f);
            // root is the display's own stretched node, so the vitals bars are looked up on its
            // parent; without a parent, root itself is searched.
            Transform hud = root.parent != null ? root.parent : root;
            vitals = hud.Find("Vitals") as RectTransform;
            iconRoot.sizeDelta = new Vector2(150f, 46f);

            var iconGo = new GameObject("Icon", typeof(RectTransform));
            iconGo.transform.SetParent(iconRoot, false);
            iconImage = iconGo.AddComponent<Image>();
            iconImage.raycastTarget = true;
            var iconRt = iconGo.GetComponent<RectTransform>();
            QIconRect = iconRt;
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 1f);
            iconRt.pivot = new Vector2(0f, 1f);
            iconRt.anchoredPosition = Vector2.zero;
            iconRt.sizeDelta = new Vector2(46f, 46f);

            // The theme applies only when both the qbox glyph and the diamond board exist; the
            // diamond then becomes the icon background and a child glyph carries the art, inset by
            // 21% on each side.
            bool themed = Ep1Theme.HudIcon("qbox") != null && Ep1Theme.HudDiamond != null;
            if (themed)
            {
                iconImage.sprite = Ep1Theme.HudDiamond;
                iconImage.preserveAspect = true;
                iconRt.sizeDelta = new Vector2(ThemedSize, ThemedSize);

                var glyphGo = new GameObject("Glyph", typeof(RectTransform));
                glyphGo.transform.SetParent(iconGo.transform, false);
                glyph = glyphGo.AddComponent<Image>();
                glyph.raycastTarget = false;
                glyph.preserveAspect = true;
                var glyphRt = glyphGo.GetComponent<RectTransform>();
                glyphRt.anchorMin = new Vector2(0.21f, 0.21f);
                glyphRt.anchorMax = new Vector2(0.79f, 0.79f);
                glyphRt.offsetMin = glyphRt.offsetMax = Vector2.zero;
            }

            // The padlock covers the 46px icon; in the themed layout a 24px badge at 38,-38 ends
            // at 62, the lower-right corner of the 62px diamond.
            var lockGo = new GameObject("Lock", typeof(RectTransform));
            lockGo.transform.SetParent(iconRoot, false);
            lockImage = lockGo.AddComponent<Image>();
            lockImage.sprite = RanUiAtlas.SpriteFor("QBOX_BUTTON_BUTTON_LOCK");
            lockImage.raycastTarget = false;
            lockImage.preserveAspect = true;
            lockImage.enabled = false;
            var lockRt = lockGo.GetComponent<RectTransform>();
            lockRt.anchorMin = lockRt.anchorMax = new Vector2(0f, 1f);
            lockRt.pivot = new Vector2(0f, 1f);
            lockRt.anchoredPosition = Vector2.zero;
            lockRt.sizeDelta = new Vector2(46f, 46f);
            Sprite themedLock = themed ? RanMenuIcons.Get("lock") : null;
            if (themedLock != null)
            {
                lockImage.sprite = themedLock;
                lockRt.anchoredPosition = new Vector2(38f, -38f);
                lockRt.sizeDelta = new Vector2(24f, 24f);
            }

            // The icon image is the press target (raycastTarget is true above); hovering shows the
            // box's help text as a notice.
            var button = iconGo.AddComponent<RanHudButton>();
            button.Id = "qbox";
            button.Init(iconImage, null, null);
            button.Pressed += OnIconPressed;
            button.HoverEntered += () =>
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("QBOX_BUTTON_MESSAGE"));

            // Gauge column: 7px wide at x 47, a 1px gap right of the 46px icon and as tall as it;
            // the themed layout moves it to 63,-3 and makes it 56px tall to sit beside the
            // diamond.
            var backGo = new GameObject("GaugeBack", typeof(RectTransform));
            backGo.transform.SetParent(iconRoot, false);
            gaugeBack = backGo;
            var backImage = backGo.AddComponent<Image>();
            backImage.color = new Color(0.05f, 0.05f, 0.07f, 0.85f);
            backImage.raycastTarget = false;
            var backRt = backGo.GetComponent<RectTransform>();
            backRt.anchorMin = backRt.anchorMax = new Vector2(0f, 1f);
            backRt.pivot = new Vector2(0f, 1f);
            backRt.anchoredPosition = new Vector2(47f, 0f);
            backRt.sizeDelta = new Vector2(7f, 46f);
            if (themed)
            {
                backRt.anchoredPosition = new Vector2(63f, -3f);
                backRt.sizeDelta = new Vector2(7f, 56f);
            }

            // A bottom-origin vertical fill inset by 1px inside the dark back, so fillAmount 0.5
            // leaves the lower half lit.
            var fillGo = new GameObject("GaugeFill", typeof(RectTransform));
            fillGo.transform.SetParent(backGo.transform, false);
            gaugeFill = fillGo.AddComponent<Image>();
            gaugeFill.color = new Color(0.36f, 0.9f, 0.36f, 0.95f);
            gaugeFill.raycastTarget = false;
            gaugeFill.sprite = RanHudSkin.Load("solid");
            gaugeFill.type = Image.Type.Filled;
            gaugeFill.fillMethod = Image.FillMethod.Vertical;
            gaugeFill.fillOrigin = (int)Image.OriginVertical.Bottom;
            gaugeFill.fillAmount = 1f;
            var fillRt = fillGo.GetComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(1f, 1f);
            fillRt.offsetMax = new Vector2(-1f, -1f);

            // Without the theme the seconds sit inside the icon's lower-right corner; with it they
            // go below the diamond, centred across its 62px width.
            var textGo = new GameObject("GaugeText", typeof(RectTransform));
            textGo.transform.SetParent(iconRoot, false);
            gaugeText = textGo.AddComponent<Text>();
            gaugeText.font = RanFont.Main;
            gaugeText.fontSize = 12;
            gaugeText.alignment = TextAnchor.LowerRight;
            gaugeText.color = new Color(1f, 0.92f, 0.6f);
            gaugeText.raycastTarget = false;
            var textRt = textGo.GetComponent<RectTransform>();
            textRt.anchorMin = textRt.anchorMax = new Vector2(0f, 1f);
            textRt.pivot = new Vector2(0f, 1f);
            textRt.anchoredPosition = new Vector2(0f, 0f);
            textRt.sizeDelta = new Vector2(44f, 44f);
            // glyph is created only in the themed branch, so this test repeats that choice.
            if (glyph != null)
            {
                textRt.anchoredPosition = new Vector2(0f, -60f);
                textRt.sizeDelta = new Vector2(ThemedSize, 20f);
                gaugeText.alignment = TextAnchor.UpperCenter;
                gaugeText.fontSize = 14;
                gaugeText.fontStyle = FontStyle.Bold;
            }
            var shadow = textGo.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);

            // Starts in the idle state: gauge hidden, text empty, default box icon shown through
            // RefreshLock.
            KeepStop();
        }

        void OnIconPressed()
        {
            // When Toggle returns false a translated notice is shown; otherwise the notice depends
            // on the option's new Enabled value, with the disabled text read from the game text
            // table.
            string message = !RanQBoxOption.Toggle()
                ? Tr.T("หัวปาร์ตี้เป็นคนตั้งโหมดเก็บกล่อง ?")
                : RanQBoxOption.Enabled
                    ? Tr.T("เก็บกล่อง ? ตามปกติ")
                    : RanGameText.Get("QBOX_OPTION_DISABLE_MSG");
            RanHudMobile.Instance?.ShowNotice(message);
            // Updates the padlock and icon at once instead of waiting for a Changed event.
            RefreshLock();
        }

        void RefreshLock()
        {
            // The padlock shows exactly while the option is disabled.
            if (lockImage != null)
                lockImage.enabled = !RanQBoxOption.Enabled;
            // The idle box icon is restored only when no timed item is active, so toggling during
            // an item keeps that item's icon.
            if (iconImage != null && keepType == None)
                ShowIcon(None, RanUiAtlas.SpriteFor("QBOX_BUTTON_BUTTON"));
            // Restarts the blink phase so the next toggle happens a full 0.2s later.
            blinkTime = 0f;
        }

        /// <summary>
        /// A zero-size node anchored at the top centre, so children are placed relative to a single
        /// point.
        /// </summary>
        static RectTransform Node(RectTransform parent, string name, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = Vector2.zero;
            return rt;
        }

        public void Play(int emType)
        {
            // Missing art logs a warning and returns without touching a running burst. Otherwise
            // every copy is hidden, reset to opaque white and sized by its Ratio, and playedTime 0
            // restarts the timeline even mid-burst.
            Sprite art = RanUiAtlas.SpriteFor(BannerControl(emType));
            if (art == null)
            {
                Debug.LogWarning(string.Format("[qitem] no banner art for emType {0} - ", emType) +
                    "run Tools/make_hud_layout.py and Tools/make_ui_atlas.py.");
                return;
            }
            for (int i = 0; i < CopyCount; i++)
            {
                Image copy = copies[i];
                copy.sprite = art;
                copy.enabled = false;
                copy.color = Color.white;
                copy.rectTransform.sizeDelta = new Vector2(art.rect.width * Ratio[i], art.rect.height * Ratio[i]);
            }
            playedTime = 0f;
        }

        public void KeepStart(int emType, float seconds, int param1, int param2)
        {
            // Clears any previous item first, so starting a new one replaces rather than stacks.
            KeepStop();
            Sprite art = RanUiAtlas.SpriteFor(BannerControl(emType));
            // Without banner art the timer, icon and gauge still start; only the faint banner is
            // skipped.
            if (art != null)
            {
                keepBanner.sprite = art;
                keepBanner.rectTransform.sizeDelta = new Vector2(art.rect.width, art.rect.height);
                keepBanner.color = new Color(1f, 1f, 1f, KeepAlpha);
                keepBanner.enabled = true;
            }
            keepType = emType;
            // Keeps keepTimeTotal positive for the fillAmount division in Update; zero or negative
            // seconds become 0.01.
            keepTimeTotal = Mathf.Max(0.01f, seconds);
            keepTimeLeft = keepTimeTotal;
            // Forces the first Update to write the text even if the new second count equals the
            // old one.
            lastGaugeSecs = int.MinValue;
            ActiveParam1 = param1;
            ActiveParam2 = param2;
            ShowIcon(emType, RanUiAtlas.SpriteFor(IconControl(emType)));
            gaugeFill.fillAmount = 1f;
            if (gaugeBack != null) gaugeBack.SetActive(true);
            // Makes sure the icon group is active so the gauge and icon can be seen.
            iconRoot.gameObject.SetActive(true);
        }

        // Clear the active item: hide the banner and the gauge, empty its text.
        public void KeepStop()
        {
            // keepType is set to None before RefreshLock so that call restores the idle box icon.
            keepType = None;
            keepTimeLeft = 0f;
            ActiveParam1 = 0f;
            ActiveParam2 = 0f;
            if (keepBanner != null) keepBanner.enabled = false;
            if (gaugeBack != null) gaugeBack.SetActive(false);
            if (gaugeText != null) gaugeText.text = string.Empty;
            RefreshLock();
        }

        void Update()
        {
            // Runs first so the icon is positioned before any change to its contents this frame.
            AlignToVitals();
            float t = Time.deltaTime;

            // The padlock blinks when auto-pickup raises the alarm.
            if (RanQBoxOption.Alarm && lockImage != null)
            {
                // The padlock toggles every 0.2s, so it flashes 2.5 times a second while the alarm
                // stays set.
                blinkTime += t;
                if (blinkTime >= 0.2f)
                {
                    blinkTime = 0f;
                    lockImage.enabled = !lockImage.enabled;
                }
            }

            // Before its begin time a copy stays hidden but counts as pending; inside its window
            // it is opaque at its size's alpha; after its end time it fades. At 0.8s copy 0 has
            // fade (0.8-0.2)/0.25 = 2.4 and is hidden, while copy 2 has fade 0.4 and alpha 0.6.
            if (playedTime >= 0f)
            {
                playedTime += t;
                bool anyShown = false;
                for (int i = 0; i < 3; i++)
                {
                    Image copy = copies[i];
                    if (playedTime >= BeginTime[i] && playedTime <= EndTime[i])
                    {
                        copy.enabled = true;
                        float alpha = i == 2 ? 1f : BigAlpha;
                        copy.color = new Color(1f, 1f, 1f, alpha);
                        anyShown = true;
                    }
                    else if (playedTime > EndTime[i])
                    {
                        float fade = (playedTime - EndTime[i]) / FadeSeconds;
                        if (fade >= 1f)
                        {
                            copy.enabled = false;
                        }
                        else
                        {
                            copy.enabled = true;
                            float from = i == 2 ? 1f : BigAlpha;
                            copy.color = new Color(1f, 1f, 1f, Mathf.Lerp(from, 0f, fade));
                            anyShown = true;
                        }
                    }
                    else
                    {
                        anyShown = true;
                    }
                }
                // Once every copy has fully faded, -1 stops the timeline until the next Play.
                if (!anyShown) playedTime = -1f;
            }

            // For a 30s item 12.4s in, 17.6s remain, fill is about 0.587, and CeilToInt gives
            // "18s". The counter holds at "0s" until KeepStop clears it.
            if (keepType != None)
            {
                keepTimeLeft = Mathf.Max(0f, keepTimeLeft - t);
                gaugeFill.fillAmount = keepTimeLeft / keepTimeTotal;

                // Rebuild the countdown text only when the whole second changes.
                int secs = Mathf.CeilToInt(keepTimeLeft);
                if (secs != lastGaugeSecs)
                {
                    lastGaugeSecs = secs;
                    gaugeText.text = secs.ToString() + "s";
                }
            }
        }

        // Places the icon to the right of the vitals bars' grooves, centred on them
        // vertically; without any visible groove the vitals rect itself is used.
        void AlignToVitals()
        {
            // Without an active vitals node the icon keeps its last position.
            if (vitals == null || iconRoot == null || !vitals.gameObject.activeInHierarchy) return;
            RectTransform parent = iconRoot.parent as RectTransform;
            if (parent == null) return;

            // gx collects the right-most groove edge, and gyTop and gyBottom the vertical extent,
            // all in the parent's local space; the extreme starting values show whether any groove
            // was found.
            float gx = float.MinValue, gyTop = float.MinValue, gyBottom = float.MaxValue;
            foreach (string key in BarKeys)
            {
                RectTransform groove = vitals.Find(key + "Groove") as RectTransform;
                if (groove == null || !groove.gameObject.activeInHierarchy) continue;

                groove.GetWorldCorners(Corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 c = parent.InverseTransformPoint(Corners[i]);
                    gx = Mathf.Max(gx, c.x);
                    gyTop = Mathf.Max(gyTop, c.y);
                    gyBottom = Mathf.Min(gyBottom, c.y);
                }
            }

            // gx still at its start value means no groove was active, so the vitals rect's
            // top-right and bottom-left corners are used instead.
            if (gx == float.MinValue)
            {
                vitals.GetWorldCorners(Corners);
                Vector3 topRight = parent.InverseTransformPoint(Corners[2]);
                Vector3 bottomLeft = parent.InverseTransformPoint(Corners[0]);
                gx = topRight.x;
                gyTop = topRight.y;
                gyBottom = bottomLeft.y;
            }

            // Converts parent-local points into an anchored position against the top-left anchor,
            // with an 8px gap. For xMin -400, yMax 300, groove edge -100 and span 250 to 210, a
            // 46px icon lands at (308, -47).
            Rect parentRect = parent.rect;
            // The themed diamond is 62px tall while iconRoot keeps its 46px height, so the themed
            // size is used for centring.
            float icon = glyph != null ? ThemedSize : iconRoot.sizeDelta.y;
            float centre = (gyTop + gyBottom) * 0.5f;
            Vector2 pos = new Vector2(gx - parentRect.xMin + 8f,
                centre + icon * 0.5f - parentRect.yMax);
            // Moves only when off by more than 0.5px (0.25 squared), which avoids reassigning the
            // position every frame.
            if ((iconRoot.anchoredPosition - pos).sqrMagnitude > 0.25f)
                iconRoot.anchoredPosition = pos;
        }

        // The themed icon board's size.
        const float ThemedSize = 62f;

        // The themed glyph for each kind.
        static Sprite ThemeIcon(int emType)
        {
            // None maps to the idle box glyph; the other kinds match the timed kinds in
            // IconControl.
            switch (emType)
            {
                case None: return Ep1Theme.HudIcon("qbox");
                case SpeedUp: return Ep1Theme.HudIcon("q_speed");
                case Crazy: return Ep1Theme.HudIcon("q_crazy");
                case AttackUp: return Ep1Theme.HudIcon("q_power");
                case ExpUp: return Ep1Theme.HudIcon("q_exp");
                case Lucky: return Ep1Theme.HudIcon("q_lucky");
                case SpeedUpM: return Ep1Theme.HudIcon("q_speed_max");
                case Madness: return Ep1Theme.HudIcon("q_madness");
                case AttackUpM: return Ep1Theme.HudIcon("q_power_max");
                default: return null;
            }
        }

        // With the theme, the glyph over the diamond shows the retail icon for an
        // active item, else the themed glyph; without it the icon image shows the
        // retail sprite itself.
        void ShowIcon(int emType, Sprite retail)
        {
            // An active item with box art shows that art on a slightly larger board area (0.17
            // inset, 66% of 62px, about 41px, against 58%, about 36px); idle or missing art uses
            // the theme glyph with the box art as fallback, and the diamond itself always stays
            // visible.
            if (glyph != null)
            {
                bool themed = emType != None && retail != null;
                glyph.sprite = themed ? retail : (ThemeIcon(emType) ?? retail);
                glyph.enabled = glyph.sprite != null;
                float inset = themed ? 0.17f : 0.21f;
                var glyphRt = glyph.rectTransform;
                glyphRt.anchorMin = new Vector2(inset, inset);
                glyphRt.anchorMax = new Vector2(1f - inset, 1f - inset);
                iconImage.enabled = true;
                return;
            }
            // Without the theme the icon image is the art itself and hides when there is none.
            iconImage.sprite = retail;
            iconImage.enabled = retail != null;
        }
    }
}
