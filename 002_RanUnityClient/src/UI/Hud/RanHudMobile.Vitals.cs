/*
 * Builds and drives part of the mobile HUD: the vitals panel (portrait, level tag, name line,
 * HP/MP/SP bars, exp strip, CP row), an unread-whisper badge on the chat button, the chat type
 * caption, the walk/run buttons and a short-lived notice pill. Build methods create the
 * GameObjects once and keep references in fields. Later setters only change text, colour or
 * visibility through those fields. Update runs every frame, ticking chat state, an FPS readout, a
 * clock line and the notice fade. Counters such as unreadWhispers and running change even before
 * their widgets exist, and the next refresh shows them.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>
        /// Sizes the tap area over the chat preview so it wraps the visible text rather than the
        /// whole label. The width is the smaller of the text's preferred width and the label's rect
        /// width, so a long line never makes the hit box wider than the label. Both axes then get
        /// Px(12) of padding. When the preview text is empty the hit area is hidden, so an
        /// invisible box cannot catch taps.
        /// </summary>
        private void SizeChatPeekHit()
        {
            if (chatPeekHit == null) return;
            var has = !string.IsNullOrEmpty(chatPeek.text);
            if (chatPeekHit.gameObject.activeSelf != has) chatPeekHit.gameObject.SetActive(has);
            if (!has) return;
            var w = Mathf.Min(chatPeek.preferredWidth,
                ((RectTransform)chatPeek.transform).rect.width);
            chatPeekHit.sizeDelta = new Vector2(w + Px(12f), chatPeek.preferredHeight + Px(12f));
        }

        /// <summary>
        /// The first tap opens compose mode. A later tap closes it only outside the PC layout, and
        /// only when the input field is missing or not focused, so tapping while typing does not
        /// close the composer.
        /// </summary>
        private void ToggleChatComposeByTap()
        {
            if (!chatComposing) { SetChatCompose(true); return; }
            if (!RanPcSkillBar.UsesPcLayout && (chatInput == null || !chatInput.isFocused))
                SetChatCompose(false);
        }

        /// <summary>
        /// Creates an empty child with anchors at 0..1 and zero offsets, so it covers its parent
        /// exactly and resizes with it.
        /// </summary>
        private static RectTransform FullStretchChild(RectTransform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// The badge is anchored and pivoted at the chat button's top-right corner. The positive
        /// Px(6) offset pushes it partly outside that corner. A null button means no badge is
        /// built, and RefreshWhisperBadge then does nothing.
        /// </summary>
        private void BuildWhisperBadge(RanHudButton chat)
        {
            if (chat == null) return;
            var box = new GameObject("WhisperBadge", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(chat.transform, false);
            var rt = (RectTransform)box.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(Px(6f), Px(6f));
            rt.sizeDelta = new Vector2(Px(26f), Px(26f));
            var img = box.GetComponent<Image>();
            img.sprite = RanHudSkin.CircleMask;
            img.color = new Color(0.88f, 0.14f, 0.14f);
            // Neither the circle nor the count text takes raycasts, so taps on the badge still
            // reach the chat button underneath.
            img.raycastTarget = false;

            var t = new GameObject("Count", typeof(RectTransform), typeof(Text));
            t.transform.SetParent(rt, false);
            var tr = (RectTransform)t.transform;
            tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one;
            tr.offsetMin = Vector2.zero; tr.offsetMax = Vector2.zero;
            whisperBadgeText = t.GetComponent<Text>();
            whisperBadgeText.font = font;
            // Font size follows the HUD scale but never drops below 8. For example, at scale 0.4
            // the size is 15 × 0.4 = 6, which is raised to 8.
            whisperBadgeText.fontSize = Mathf.Max(8, Mathf.RoundToInt(15f * scale));
            whisperBadgeText.fontStyle = FontStyle.Bold;
            whisperBadgeText.alignment = TextAnchor.MiddleCenter;
            whisperBadgeText.color = Color.white;
            whisperBadgeText.raycastTarget = false;
            whisperBadgeText.horizontalOverflow = HorizontalWrapMode.Overflow;
            whisperBadgeText.verticalOverflow = VerticalWrapMode.Overflow;

            whisperBadge = box;
            // Starts hidden. RefreshWhisperBadge shows it once the unread count is above zero.
            box.SetActive(false);
        }

        public void NoteWhisperReceived()
        {
            // A whisper is not counted while the chat panel is open and its filter passes private
            // messages, because the player can already see it there.
            if (chatPanel != null && chatPanel.activeSelf && Passes(RanChatType.Private)) return;
            unreadWhispers++;
            RefreshWhisperBadge();
        }

        private void ClearWhisperBadge()
        {
            // The early return skips a redundant refresh when nothing is unread.
            if (unreadWhispers == 0) return;
            unreadWhispers = 0;
            RefreshWhisperBadge();
        }

        private void RefreshWhisperBadge()
        {
            if (whisperBadge == null) return;
            whisperBadge.SetActive(unreadWhispers > 0);
            if (whisperBadgeText != null)
                whisperBadgeText.text = unreadWhispers > 99 ? "99+" : unreadWhispers.ToString();
        }

        public void SetChatTypeLabel(RanChatType type, string whisperName)
        {
            if (chatTypeLabel == null) return;
            // Private chat gets a caption built from the whisper target's name, and every other
            // type gets its fixed caption. Either way it is shown in square brackets.
            var cap = type == RanChatType.Private
                ? RanChatText.WhisperCaption(whisperName) : RanChatText.Caption(type);
            chatTypeLabel.text = "[" + cap + "]";
            // Normal chat, or any type whose numeric value is 0, is drawn in white. Other types
            // use their channel colour. The input text gets the same colour so the typed line
            // matches the caption.
            chatTypeLabel.color = type == RanChatType.Normal || (int)type == 0 ? Color.white
                : RanChatColor.Of(type);
            if (chatInput?.textComponent != null)
                chatInput.textComponent.color = type == RanChatType.Normal || (int)type == 0
                    ? Color.white : RanChatColor.Of(type);
        }

        public void FireItemSlot(int slot)
        {
            ItemPressed?.Invoke(slot);
        }

        public void FireMinimap()
        {
            MinimapPressed?.Invoke();
        }

        /// <summary>
        /// Flips the current mode, applies it through SetRunning, then raises RunToggled with the
        /// new value. Listeners therefore see the state after it has changed.
        /// </summary>
        public void ToggleRunMode()
        {
            var toRun = !running;
            SetRunning(toRun);
            RunToggled?.Invoke(toRun);
        }

        /// <summary>
        /// Stores the mode and passes it to RanMoveMode. Both buttons are restyled so exactly one
        /// looks active. Diamond-faced buttons are reskinned with opposite flags, and each icon
        /// keeps its tint but the inactive one drops to alpha 0.45.
        /// </summary>
        public void SetRunning(bool value)
        {
            running = value;
            RanMoveMode.Set(value);
            if (walkButton != null && Ep1Theme.IsDiamond(walkButton.Face))
                Ep1Theme.SkinHud(walkButton.Face, !value);
            if (runButton != null && Ep1Theme.IsDiamond(runButton.Face))
                Ep1Theme.SkinHud(runButton.Face, value);
            if (walkButton?.Icon != null)
            {
                var c = Ep1Theme.GlyphTint(walkButton.Icon.sprite, Ep1Theme.Warm);
                walkButton.Icon.color = new Color(c.r, c.g, c.b, value ? 0.45f : 1f);
            }
            if (runButton?.Icon != null)
            {
                var c = Ep1Theme.GlyphTint(runButton.Icon.sprite, Ep1Theme.Warm);
                runButton.Icon.color = new Color(c.r, c.g, c.b, value ? 1f : 0.45f);
            }
        }

        private void Update()
        {
            // Safe-area and chat ticks run first each frame, before the readouts below are
            // updated.
            ApplySafeArea();
            TickChatCompose();
            TickChatSide();
            // The FPS readout uses unscaled time, so pausing or slowing the game does not change
            // it. It averages frames over windows of at least half a second. For example, 31
            // frames in 0.52 s gives 59.6, shown as "60FPS". The sums are then reset.
            if (AutoFps && fpsText != null)
            {
                fpsAccum += Time.unscaledDeltaTime;
                fpsFrames++;
                if (fpsAccum >= 0.5f)
                {
                    fpsText.text = string.Format("{0}FPS", Mathf.RoundToInt(fpsFrames / fpsAccum));
                    fpsAccum = 0f;
                    fpsFrames = 0;
                }
            }
            // The clock is sampled at most once per unscaled second.
            if (AutoClock && clockText != null && Time.unscaledTime >= clockNextSample)
            {
                clockNextSample = Time.unscaledTime + 1f;
                var now = RanUnityClient.Ep1.Ep1ServerClock.ThaiNow;
                // Packs month, day, hour and minute into one integer so a change of minute can be
                // found with one comparison. For example, 5 March 14:07 gives
                // ((3·100+5)·100+14)·100+7 = 3051407.
                var stamp = ((now.Month * 100 + now.Day) * 100 + now.Hour) * 100 + now.Minute;
                // The string is rebuilt only when the minute, Channel or MapName changes, so most
                // one-second samples cost no formatting.
                if (stamp != clockStamp || Channel != clockChannel || MapName != clockMapName)
                {
                    clockStamp = stamp;
                    clockChannel = Channel;
                    clockMapName = MapName;
                    clockText.text = string.Format("{0:MM/dd HH:mm}[{1}] {2}",
                        now, Channel, MapName);
                }
            }
            // The notice countdown uses scaled deltaTime, so it follows Time.timeScale. Alpha
            // stays at 1 while more than NoticeFade seconds remain, then fades linearly. With half
            // of NoticeFade left, alpha is 0.5. At zero the pill is deactivated, and the check on
            // noticeLeft > 0 stops further ticking.
            if (noticeLeft > 0f && noticeRoot != null)
            {
                noticeLeft -= Time.deltaTime;
                if (noticeGroup != null)
                    noticeGroup.alpha = Mathf.Clamp01(noticeLeft / NoticeFade);
                if (noticeLeft <= 0f) noticeRoot.gameObject.SetActive(false);
            }
        }

        public void ShowNotice(string line)
        {
            ShowNotice(line, NoticeSeconds);
        }

        /// <summary>
        /// Null or empty lines are ignored. The pill is built on the first real call and reused
        /// after that. Every call replaces the text, resets alpha to 1 and restarts the timer, so a
        /// new notice cuts short any fade in progress.
        /// </summary>
        public void ShowNotice(string line, float seconds)
        {
            if (string.IsNullOrEmpty(line)) return;
            if (noticeRoot == null)
            {
                var pillSize = Layout.NoticeSize;
                var box = new GameObject("NoticePill",
                    typeof(RectTransform), typeof(Image), typeof(CanvasGroup),
                    typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));
                box.transform.SetParent(transform, false);
                noticeRoot = (RectTransform)box.transform;
                noticeRoot.anchorMin = noticeRoot.anchorMax = TopCentre;
                noticeRoot.pivot = new Vector2(0.5f, 0.5f);
                // The pivot is at the centre, so subtracting half of NoticeSize.y places the
                // pill's centre that far below NoticePos.
                noticeRoot.anchoredPosition =
                    Px(Layout.NoticePos) - new Vector2(0f, Px(pillSize.y) * 0.5f);
                noticeRoot.sizeDelta = new Vector2(Px(pillSize.x), Px(40f));
                noticeGroup = box.GetComponent<CanvasGroup>();
                // The CanvasGroup neither blocks raycasts nor takes input, so the notice never
                // swallows taps on the HUD behind it.
                noticeGroup.blocksRaycasts = false;
                noticeGroup.interactable = false;
                var hl = box.GetComponent<HorizontalLayoutGroup>();
                var pad = Mathf.RoundToInt(Px(22f));
                hl.padding = new RectOffset(pad, pad, 0, 0);
                hl.childAlignment = TextAnchor.MiddleCenter;
                // With the layout group controlling child width and the fitter using preferred
                // width, the pill's width follows the text plus the 22-unit padding on each side.
                // Its height stays fixed.
                hl.childControlWidth = true;
                hl.childControlHeight = true;
                hl.childForceExpandWidth = false;
                hl.childForceExpandHeight = true;
                var fit = box.GetComponent<ContentSizeFitter>();
                fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fit.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                // A nested canvas with override sorting lets the pill draw at WorldCanvasOrder +
                // 32600, above other HUD canvases, whatever its place in the hierarchy.
                var noticeCanvas = box.AddComponent<Canvas>();
                noticeCanvas.overrideSorting = true;
                noticeCanvas.sortingOrder = WorldCanvasOrder + 32600;
                RanGlass.Panel(box, Px(10f), RanGlass.Pill,
                    GetComponentInParent<Canvas>()?.rootCanvas);
                // The label's design width is the pill width minus 44, which matches the two
                // 22-unit paddings.
                noticeText = Label(noticeRoot, string.Empty, 19, TextAnchor.MiddleCenter,
                    RanGlass.Ink, Vector2.zero,
                    new Vector2(pillSize.x - 44f, 40f), new Vector2(0.5f, 0.5f));
                noticeText.raycastTarget = false;
                // Overflow mode keeps a long notice on one line, and the size fitter then widens
                // the pill to fit it.
                noticeText.horizontalOverflow = HorizontalWrapMode.Overflow;
                RanGlass.Shade(noticeText);
            }
            noticeText.text = line;
            noticeText.color = RanGlass.Ink;
            noticeRoot.gameObject.SetActive(true);
            if (noticeGroup != null) noticeGroup.alpha = 1f;
            noticeLeft = seconds;
        }

        /// <summary>
        /// Builds the whole vitals card in a fixed order, because later steps read values set by
        /// earlier ones. The name line's font range is fixed before RefreshIdentityLine fits text
        /// into it. The bars get placeholder values so the card is never empty before real stats
        /// arrive.
        /// </summary>
        private void BuildVitals(RectTransform root)
        {
            var vitals = Node(root, "Vitals", TopLeft,
                Layout.VitalsPos, new Vector2(VitalsDesignWidth, VitalsDesignHeight));
            var panelGlass = RanGlass.Panel(vitals.gameObject, Px(14f));
            // The glass background is the tap target for the whole card. The Button has no visual
            // transition and only raises VitalsPressed.
            panelGlass.raycastTarget = true;
            var vitalsTap = vitals.gameObject.AddComponent<Button>();
            vitalsTap.targetGraphic = panelGlass;
            vitalsTap.transition = Selectable.Transition.None;
            vitalsTap.onClick.AddListener(() => VitalsPressed?.Invoke());


            var port = Node(vitals, "PortraitBadge", TopLeft, new Vector2(10f, -10f), new Vector2(130f, 130f));
            var portBacker = port.gameObject.AddComponent<Image>();
            portBacker.color = new Color(1f, 1f, 1f, 0.07f);
            portBacker.raycastTarget = false;
            RanGlass.Round(portBacker, Px(12f));
            // The Mask clips the 3D head shot to the rounded backer, and showMaskGraphic keeps the
            // faint backer visible behind it.
            port.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            BuildPortrait(port, aspect: 1f);

            levelTag = Label(vitals, string.Empty, 16, TextAnchor.MiddleCenter, RanGlass.Ink,
                new Vector2(15f, -135f), new Vector2(58f, 24f), false, false, false,
                Vector2.zero, TopLeft);
            {
                // The backing is first made a child of the tag so SetAsFirstSibling works. It is
                // then moved to the vitals node at the tag's own sibling index, which pushes the
                // tag one slot later, so the backing draws just behind the label. Moving it with
                // worldPositionStays false drops the earlier stretch layout, so the tag's anchors,
                // pivot, position and size are copied across afterwards.
                var back = new GameObject("LvTagBack", typeof(RectTransform), typeof(Image));
                back.transform.SetParent(levelTag.transform, false);
                back.transform.SetAsFirstSibling();
                var bt = (RectTransform)back.transform;
                bt.anchorMin = Vector2.zero; bt.anchorMax = Vector2.one;
                bt.offsetMin = bt.offsetMax = Vector2.zero;
                var bi = back.GetComponent<Image>();
                bi.color = new Color(0.047f, 0.055f, 0.070f, 0.78f);
                bi.raycastTarget = false;
                RanGlass.Round(bi, Px(12f));
                back.transform.SetParent(vitals, false);
                back.transform.SetSiblingIndex(levelTag.transform.GetSiblingIndex());
                var lt = levelTag.rectTransform;
                bt.anchorMin = lt.anchorMin; bt.anchorMax = lt.anchorMax;
                bt.pivot = lt.pivot;
                bt.anchoredPosition = lt.anchoredPosition;
                bt.sizeDelta = lt.sizeDelta;
            }
            levelTag.gameObject.AddComponent<Ep1SmallTextOk>();

            // The bars start at x 154, to the right of the portrait (10 + 130 = 140), and end 10
            // units from the card's right edge.
            float barX = 154, barW = VitalsDesignWidth - barX - 10f;
            nameText = Label(vitals, string.Empty, 22, TextAnchor.MiddleLeft, RanGlass.Ink,
                new Vector2(barX, -10f), new Vector2(barW, 32f), false, false, false,
                TopLeft, TopLeft);
            RanGlass.Shade(nameText);
            nameText.fontStyle = FontStyle.Normal;
            nameText.fontSize = Mathf.Max(nameText.fontSize, Ep1Theme.MinFont(vitals));
            nameText.horizontalOverflow = HorizontalWrapMode.Overflow;
            nameText.verticalOverflow = VerticalWrapMode.Overflow;
            nameText.resizeTextForBestFit = false;
            // Records the fitting range for the name line. The minimum is 60% of the starting
            // size, but at least 10. For example, a 22-point start gives a 13-point floor.
            identityMaxFont = nameText.fontSize;
            identityMinFont = Mathf.Max(10, Mathf.RoundToInt(nameText.fontSize * 0.6f));

            // The three rows are 30 high and 33 apart (y −48, −81, −114), leaving a 3-unit gap
            // between bars. Only HP warns when low.
            float barsY = -48;
            hpBar = BuildVitalRow(vitals, "HP", new Vector2(barX, barsY),
                new Vector2(barW, 30), RanGlass.Hp, 23);
            hpBar.WarnLow = true;
            mpBar = BuildVitalRow(vitals, "MP", new Vector2(barX, barsY - 33),
                new Vector2(barW, 30), new Color(0.21568628f, 0.5411765f, 0.8666667f), 23);
            spBar = BuildVitalRow(vitals, "SP", new Vector2(barX, barsY - 66),
                new Vector2(barW, 30), RanGlass.MintBar, 23);
            // The exp strip and CP row hang off the HUD root, not the card. The CP row starts
            // hidden.
            expBar = BuildExpStrip(root);
            cpBar = BuildExtraVitalRow(root, "CpRow", "CP", RanHudMobile.Palette.Cp,
                RanHudMobile.Layout.CpRowPos, out cpRow);
            cpRow.SetActive(false);

            hpBar.Set(54f, 54f, OverMax(54, 54));
            mpBar.Set(14f, 14f, OverMax(14, 14));
            spBar.Set(7f, 7f, OverMax(7, 7));
            expBar.Set(0f, 1f, "0.00%");
            RefreshIdentityLine();
        }

        public void SetIdentity(string characterName, string className)
        {
            shownName = characterName ?? string.Empty;
            shownClass = className;
            RefreshIdentityLine();
            RefreshPortrait();
        }

        /// <summary>
        /// Resets to the largest size, then shrinks one point at a time until the text fits or the
        /// minimum is reached. A width of 1 or less means layout has not run yet, so the text is
        /// left at full size. Text still wider at the minimum simply overflows.
        /// </summary>
        private void FitIdentityLine()
        {
            var w = nameText.rectTransform.rect.width;
            nameText.fontSize = identityMaxFont;
            if (w <= 1f) return;
            while (nameText.fontSize > identityMinFont && nameText.preferredWidth > w)
                nameText.fontSize -= 1;
        }

        private void RefreshIdentityLine()
        {
            if (nameText == null) return;
            if (levelTag != null) levelTag.text = string.Format("Lv.{0}", shownLevel);
            // The class name is appended in the muted colour through rich-text color tags, after
            // two spaces and a dot. With no class name, only the name is shown.
            var tail = string.IsNullOrEmpty(shownClass) ? string.Empty
                : "  <color=#" + ColorUtility.ToHtmlStringRGBA(RanGlass.Muted)
                  + ">· " + shownClass + "</color>";
            var line = shownName + tail;
            // With no name, the level shows in the name line only when there is no separate level
            // tag. Otherwise the line is left blank.
            nameText.text = string.IsNullOrEmpty(shownName)
                ? (levelTag == null ? string.Format("Lv.{0}", shownLevel) : string.Empty)
                : line;
            FitIdentityLine();
        }

        private void BuildPortrait(RectTransform frame, float aspect)
        {
            var go = new GameObject("Portrait", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(frame, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var raw = go.GetComponent<RawImage>();
            raw.raycastTarget = false;
            portrait = RanInventoryPreview3D.CreateHeadShot(raw, aspect);
            // portraitHooked stops a second BuildPortrait call from subscribing the four session
            // events twice. It also lets UnhookPortrait remove them exactly once.
            if (!portraitHooked)
            {
                portraitHooked = true;
                RanUnityClient.Network.GameSession.AppearanceChanged += RefreshPortrait;
                RanUnityClient.Network.GameSession.ItemsChanged += RefreshPortrait;
                RanUnityClient.Network.GameSession.FashionChanged += RefreshPortrait;
                RanUnityClient.Network.GameSession.ArmSetChanged += RefreshPortrait;
            }
            RefreshPortrait();
        }

        private void UnhookPortrait()
        {
            if (!portraitHooked) return;
            portraitHooked = false;
            RanUnityClient.Network.GameSession.AppearanceChanged -= RefreshPortrait;
            RanUnityClient.Network.GameSession.ItemsChanged -= RefreshPortrait;
            RanUnityClient.Network.GameSession.FashionChanged -= RefreshPortrait;
            RanUnityClient.Network.GameSession.ArmSetChanged -= RefreshPortrait;
        }

        /// <summary>
        /// Does nothing until a portrait exists and the session has a character name. It then reads
        /// every equipment slot the head shot needs, each as an item plus its transform, and pushes
        /// the whole look in one SetAppearance call. Any of the four session events redraws it in
        /// full.
        /// </summary>
        private void RefreshPortrait()
        {
            if (portrait == null) return;
            if (string.IsNullOrEmpty(RanUnityClient.Network.GameSession.Name)) return;
            var (weapon, weaponTransform) = RanUnityClient.Network.GameSession.LookAt(
                RanUnityClient.Network.GameSession.HandSlot(5));
            var (head, headTransform) = RanUnityClient.Network.GameSession.LookAt(1);
            var (upper, upperTransform) = RanUnityClient.Network.GameSession.LookAt(2);
            var (pants, pantsTransform) = RanUnityClient.Network.GameSession.LookAt(4);
            var (neck, neckTransform) = RanUnityClient.Network.GameSession.LookAt(0);
            var (gloves, glovesTransform) = RanUnityClient.Network.GameSession.LookAt(3);
            portrait.SetAppearance(
                RanUnityClient.Network.GameSession.Sex,
                RanUnityClient.Network.GameSession.ClassIndex,
                RanUnityClient.Network.GameSession.Face,
                RanUnityClient.Network.GameSession.Hair,
                weapon, head, upper, pants,
                RanUnityClient.Network.GameSession.HairColor,
                headTransform, upperTransform, pantsTransform, weaponTransform,
                neck, neckTransform,
                gloves, glovesTransform);
        }

        /// <summary>
        /// Builds the CP row from atlas layout entries. If the background entry lacks a four-value
        /// window, or either sprite is missing, it returns null and row stays null, so callers must
        /// handle a missing row.
        /// </summary>
        private Bar BuildCpRow(RectTransform panel, Vector2 frameSize, out GameObject row)
        {
            row = null;
            var win = RanUiAtlas.Get("BASIC_INFO_VIEW_CP");
            var bg = RanUiAtlas.SpriteFor(win);
            var fill = RanUiAtlas.SpriteFor("BASIC_INFO_VIEW_CP_OVERIMAGE");
            if (win?.Win == null || win.Win.Length < 4 || bg == null || fill == null) return null;
            var winRect = new Vector4(win.Win[0], win.Win[1], win.Win[2], win.Win[3]);
            var rowRT = FractionNode(panel, "CpRow", frameSize, winRect);
            var backImage = rowRT.gameObject.AddComponent<Image>();
            backImage.sprite = bg;
            backImage.raycastTarget = false;
            row = rowRT.gameObject;

            var fillWin = RanUiAtlas.Get("BASIC_INFO_VIEW_CP_OVERIMAGE");
            // If the overlay entry has no window of its own, the fill falls back to a fixed
            // rectangle.
            var fillRect = fillWin?.Win != null && fillWin.Win.Length >= 4
                ? new Vector4(fillWin.Win[0], fillWin.Win[1], fillWin.Win[2], fillWin.Win[3])
                : new Vector4(31f, 0f, 130f, 13f);
            // The fill is placed inside the row using the row's own size (winRect.z, winRect.w) as
            // its frame, so its rect is relative to the row and not the panel.
            var fillRT = FractionNode(rowRT, "Fill",
                new Vector2(winRect.z, winRect.w), fillRect);
            var fillImage = fillRT.gameObject.AddComponent<Image>();
            fillImage.sprite = fill;
            // A horizontal fill from origin 0 grows from the left as fillAmount rises.
            fillImage.type = Image.Type.Filled;
            fillImage.fillMethod = Image.FillMethod.Horizontal;
            fillImage.fillOrigin = 0;
            fillImage.raycastTarget = false;

            var textWin = RanUiAtlas.Get("BASIC_INFO_VIEW_CP_TEXT");
            Text value = null;
            // The value text is optional. Without its atlas entry, Bar.Value stays null. It is
            // placed on the panel, not inside the row.
            if (textWin?.Win != null && textWin.Win.Length >= 4)
            {
                var textRT = FractionNode(panel, "CpText", frameSize,
                    new Vector4(textWin.Win[0], textWin.Win[1],
                                textWin.Win[2], textWin.Win[3]));
                var tgo = new GameObject("Value", typeof(RectTransform), typeof(Text));
                tgo.transform.SetParent(textRT, false);
                var ttr = (RectTransform)tgo.transform;
                ttr.anchorMin = Vector2.zero; ttr.anchorMax = Vector2.one;
                ttr.offsetMin = Vector2.zero; ttr.offsetMax = Vector2.zero;
                value = tgo.GetComponent<Text>();
                value.font = font;
                value.fontStyle = FontStyle.Bold;
                value.alignment = TextAnchor.MiddleRight;
                value.color = Color.white;
                value.raycastTarget = false;
                value.horizontalOverflow = HorizontalWrapMode.Overflow;
                value.verticalOverflow = VerticalWrapMode.Overflow;
                // This reduces to Px(VitalsWidth) × fillRect.w ÷ frameSize.x: the fill strip's
                // height scaled by how the panel maps frame width to on-screen width. For example,
                // 300 × 13 ÷ 200 = 19.5, and 92% of that rounds to 18, never below 9.
                float designHeight = Px(RanHudMobile.Layout.VitalsWidth)
                    * frameSize.y / frameSize.x
                    * fillRect.w / frameSize.y;
                value.fontSize = Mathf.Max(9, Mathf.RoundToInt(designHeight * 0.92f));
                Shadowed(value);
            }

            return new Bar { Fill = fillImage, Value = value };
        }


    }
}
