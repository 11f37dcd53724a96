/*
 * Shows the rebirth choices for a death offer from RanDeathClient and turns a button press into a
 * resurrect request. ShowOffer resets the per-offer state, picks and centres the allowed buttons,
 * and may press skill revive or the bot's necklace at once. Press puts non-skill choices behind a
 * five-second client countdown that Update drains before SendNow sends the request; skill revive
 * goes out at once. Update also polls the four-second death-timer lock and the auto-necklace timer
 * every frame. OnFb re-enables the choices after a failure, and OnCleared drops the offer and
 * hides the window.
 */
using System;
using System.Text;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Rebirth confirmation dialog shown when the character dies.</summary>
    public sealed class RanRebirthWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in unscaled design units; ShowOffer multiplies button positions by Scale, and
        /// Width is the span the visible buttons are centred in.
        /// </summary>
        static class Design
        {
            public const float Width = 460f;
            public const float Height = 360f;
            public const float ButtonW = 132f;
            public const float ButtonH = 52f;
            public const float ButtonY = 284f;
            public const float Gap = 12f;
            public const float InfoH = 74f;
            public const float CaptionY = 180f;
            public const float CaptionH = 98f;
        }
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color White = new Color(.96f, .96f, .97f);
        private static readonly Color Orange = new Color(1f, .66f, .25f);
        private const bool Ep1NoExpBuyback = true;
        private Text question;
        private Text info;
        private Text caption;
        private RectTransform countdownRoot;
        private Text countdownNumber;
        private Text countdownLine;
        private RectTransform countdownFill;
        private Image countdownFillImage;
        private RectTransform checkpointButton;
        private RectTransform expButton;
        private RectTransform itemButton;
        private RectTransform skillButton;
        private RanHudButton checkpointHb;
        private RanHudButton expHb;
        private RanHudButton itemHb;
        private RanHudButton skillHb;
        /// <summary>
        /// The current offer; null means no death is in progress, and most methods return at once
        /// on null.
        /// </summary>
        private RanDeathClient.Info shown;
        /// <summary>
        /// Chosen in ShowOffer from what the offer allows; RefreshInfo picks its info text from it.
        /// </summary>
        private int defaultAction;
        /// <summary>
        /// Type of the request already sent, 0 while none; it blocks further presses until OnFb
        /// reports a failure or OnCleared runs.
        /// </summary>
        private int pressed;
        private const float ReviveCountdownSeconds = 5f;
        /// <summary>
        /// Set when the bot wants the necklace but the item is cooling or the death timer is still
        /// running; Update retries the press once both have passed.
        /// </summary>
        private bool botNecklaceAfterCool;
        /// <summary>
        /// Type waiting on the client countdown, 0 when none; Press and ApplyDeathTimer treat it
        /// like a sent request.
        /// </summary>
        private int pendingType;
        private float countdownLeft;
        /// <summary>
        /// Last whole second of AutoLeft the question was drawn for; -1 forces the first refresh.
        /// </summary>
        private float lastSecond = -1f;
        /// <summary>
        /// Last whole countdown second shown; -1 forces a redraw on the first countdown frame.
        /// </summary>
        private int lastCountdownShown = -1;
        /// <summary>
        /// True when the offer has an auto timer and allows the necklace; the question then shows
        /// the auto countdown, and Update presses the necklace when AutoLeft runs out.
        /// </summary>
        private bool autoNecklace;
        private bool autoPressed;

        protected override string Title => RanGameText.Get("PLAYER_REBIRTH");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => .55f;
        protected override bool IsDraggable => false;
        protected override float BackdropAlpha => .35f;

        /// <summary>
        /// Builds the back panel, notice art, question, info and caption texts, four buttons and
        /// the hidden countdown overlay. Closing the window while an offer is still shown reopens
        /// it at once.
        /// </summary>
        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            Image panel = back.gameObject.AddComponent<Image>();
            panel.color = PanelBack;
            panel.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);
            Image notify = Art(Body, "REBIRTH_WINDOW_NOTIFY_MAIN_IMAGE");
            if (notify != null)
            {
                // The art shows at 35% alpha when it has a sprite and is fully transparent
                // otherwise.
                notify.color = new Color(1f, 1f, 1f, notify.sprite != null ? .35f : 0f);
            }
            question = TextAt(Body, "Question", new Vector4(29, 30, 402, 70), string.Empty, TextAnchor.MiddleCenter, White);
            // Font sizes follow Scale but never drop below MinFont.
            question.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
            question.horizontalOverflow = HorizontalWrapMode.Wrap;
            info = TextAt(Body, "Info", new Vector4(29, 104, 402, Design.InfoH), string.Empty, TextAnchor.MiddleCenter, Orange);
            info.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            info.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(info, 1);
            caption = TextAt(Body, "Caption", new Vector4(29, Design.CaptionY, 402, Design.CaptionH), string.Empty, TextAnchor.MiddleCenter, White);
            caption.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11 * Scale));
            caption.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(caption, 1);
            // All buttons start at x 0; ShowOffer hides the ones the offer does not allow and
            // repositions the rest.
            checkpointButton = Button("Checkpoint", RanGameWord.Get("REBIRTH_BUTTON", 0), () => Press(RanDeathClient.FbCheckBuy), out checkpointHb);
            expButton = Button("RecoverExp", RanGameWord.Get("REBIRTH_BUTTON", 2), () => Press(RanDeathClient.FbReExpBuy), out expHb);
            itemButton = Button("Necklace", RanGameWord.Get("REBIRTH_BUTTON", 1), () => Press(RanDeathClient.FbCurBuy), out itemHb);
            skillButton = Button("SkillRevive", Tr.T("ชุบด้วยสกิล"), () => Press(RanDeathClient.FbSkillRevive), out skillHb);
            BuildCountdown();
            Closed += () => { if (shown != null) Show(); };
        }

        /// <summary>
        /// The overlay covers the whole body, and its veil takes raycasts, so while a countdown
        /// runs clicks never reach the buttons beneath. It starts hidden.
        /// </summary>
        private void BuildCountdown()
        {
            countdownRoot = Place(Body, "Countdown", new Vector4(0, 0, Design.Width, Design.Height));
            var veil = countdownRoot.gameObject.AddComponent<Image>();
            veil.color = new Color(.04f, .045f, .06f, .94f);
            veil.raycastTarget = true;
            countdownLine = TextAt(countdownRoot, "Line", new Vector4(20, 100, 420, 40), string.Empty, TextAnchor.MiddleCenter, RanGlass.Ink);
            countdownLine.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));
            WrapInside(countdownLine, 1);
            // A 336-wide track at x 40, with the seconds number placed just right of it at x 382.
            RectTransform track = Place(countdownRoot, "Track", new Vector4(40, 152, 336, 4));
            Image trackImage = track.gameObject.AddComponent<Image>();
            trackImage.color = RanGlass.Track;
            trackImage.raycastTarget = false;
            // The fill is stretched over the whole track by anchors 0..1 and zero offsets; Update
            // passes it to RanGlass.SetBar with the remaining fraction.
            var fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(track, false);
            countdownFill = (RectTransform)fillObject.transform;
            countdownFill.anchorMin = Vector2.zero;
            countdownFill.anchorMax = Vector2.one;
            countdownFill.offsetMin = countdownFill.offsetMax = Vector2.zero;
            countdownFillImage = fillObject.GetComponent<Image>();
            countdownFillImage.color = RanGlass.Hp;
            countdownFillImage.raycastTarget = false;
            countdownNumber = TextAt(countdownRoot, "Number", new Vector4(382, 138, 44, 32), string.Empty, TextAnchor.MiddleRight, RanGlass.Muted);
            countdownNumber.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
            countdownNumber.horizontalOverflow = HorizontalWrapMode.Overflow;
            countdownNumber.verticalOverflow = VerticalWrapMode.Overflow;
            countdownRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Wraps the shared rect-button helper with left-aligned labels at ButtonY and x 0, and
        /// hands back the RanHudButton used to grey it out.
        /// </summary>
        private RectTransform Button(string name, string text, Action onRelease, out RanHudButton hb)
        {
            RectTransform button = RanPartyWindowParts.RectButton(
                Place, Scale,
                (parent, childName, bounds, value) => TextAt(parent, childName, bounds, value, TextAnchor.MiddleLeft),
                Body, name, new Vector4(0, Design.ButtonY, Design.ButtonW, Design.ButtonH),
                text, Color.white, onRelease);
            hb = button.GetComponent<RanHudButton>();
            return button;
        }

        /// <summary>
        /// Event handlers exist only while the component is enabled; OnDisable removes exactly the
        /// three handlers OnEnable adds.
        /// </summary>
        private void OnEnable() { RanDeathClient.FbReceived += OnFb; RanDeathClient.Cleared += OnCleared; Ep1Gaps1.DeathTimerRefused += OnDeathTimerRefused; }
        private void OnDisable() { RanDeathClient.FbReceived -= OnFb; RanDeathClient.Cleared -= OnCleared; Ep1Gaps1.DeathTimerRefused -= OnDeathTimerRefused; }

        /// <summary>Seconds left on the four-second death timer since the offer was received;
        /// zero or negative once it has lapsed.</summary>
        private float DeathTimerLeft =>
            shown != null ? 4f - (Time.unscaledTime - shown.ReceivedAt) : 0f;

        // Edge-detector for the death-timer lock: the window polls every frame, but the
        // buttons are only touched when the lock actually goes on or off.
        private bool deathTimerHeld;

        /// <summary>
        /// Holds the checkpoint, EXP and necklace buttons while the death timer runs and nothing is
        /// pressed or pending. It acts only when the held state changes. Example: offer received at
        /// 10.0s; at 13.0s held is true and the buttons grey with the timer reason; at 14.01s held
        /// turns false, the buttons come back and the reason clears.
        /// </summary>
        private void ApplyDeathTimer()
        {
            bool held = DeathTimerLeft > 0f && pressed == 0 && pendingType == 0;
            if (held == deathTimerHeld) return;
            deathTimerHeld = held;
            string reason = held ? Ep1Gaps1.DeathTimerText : null;
            foreach (var hb in new[] { checkpointHb, expHb, itemHb }) // skill revive stays usable
            {
                if (hb == null) continue;
                // When the lock lifts because a request is pressed or pending, rather than because
                // the timer lapsed, the buttons stay disabled.
                hb.Interactable = !held && pressed == 0 && pendingType == 0;
                hb.DisabledReason = reason;
            }
            // Redraws the question so the death-timer prefix appears or disappears with the lock.
            RefreshQuestion();
        }

        /// <summary>
        /// Handles Ep1Gaps1.DeathTimerRefused: it drops the press and countdown and re-enables the
        /// buttons. Clearing the edge flag before ApplyDeathTimer makes the lock apply again if the
        /// timer is still running.
        /// </summary>
        private void OnDeathTimerRefused()
        {
            if (shown == null) return;
            pressed = 0;
            CancelCountdown();
            SetButtons(true);
            deathTimerHeld = false;
            ApplyDeathTimer();
            RefreshQuestion();
        }
        public void ShowOffer(RanDeathClient.Info offer)
        {
            if (offer == null) return;
            // Per-offer state is reset so nothing from an earlier offer carries over.
            shown = offer;
            pressed = 0;
            lastSecond = -1f;
            botNecklaceAfterCool = false;
            CancelCountdown();
            autoNecklace = offer.AutoSeconds > 0 && offer.Allows(RanDeathClient.FbCurBuy);
            autoPressed = false;
            // Default action priority: skill revive, then necklace, then checkpoint.
            if (offer.Allows(RanDeathClient.FbSkillRevive)) defaultAction = RanDeathClient.FbSkillRevive;
            else defaultAction = offer.Allows(RanDeathClient.FbCurBuy) ? RanDeathClient.FbCurBuy : RanDeathClient.FbCheckBuy;

            var visibleButtons = new System.Collections.Generic.List<RectTransform>();
            checkpointButton.gameObject.SetActive(offer.Allows(RanDeathClient.FbCheckBuy));
            expButton.gameObject.SetActive(false); // no EXP recovery button
            itemButton.gameObject.SetActive(offer.Allows(RanDeathClient.FbCurBuy));
            skillButton.gameObject.SetActive(offer.Allows(RanDeathClient.FbSkillRevive));
            // Visible buttons are laid out Skill-revive → Checkpoint → EXP → Necklace.
            if (skillButton.gameObject.activeSelf) visibleButtons.Add(skillButton);
            if (checkpointButton.gameObject.activeSelf) visibleButtons.Add(checkpointButton);
            if (expButton.gameObject.activeSelf) visibleButtons.Add(expButton);
            if (itemButton.gameObject.activeSelf) visibleButtons.Add(itemButton);

            // Centring example: with three buttons the total is 3*132 + 2*12 = 420, so left =
            // (460-420)/2 = 20 and the buttons sit at 20, 164 and 308. With two buttons left = 92;
            // with one, 164.
            float totalWidth = visibleButtons.Count * Design.ButtonW + (visibleButtons.Count - 1) * Design.Gap;
            float left = (Design.Width - totalWidth) * .5f;
            foreach (var button in visibleButtons)
            {
                // Design y grows downward, hence the negated y; both axes are multiplied by Scale.
                button.anchoredPosition = new Vector2(left * Scale, -Design.ButtonY * Scale);
                left += Design.ButtonW + Design.Gap;
            }
            // Buttons are enabled first and the edge flag cleared, so ApplyDeathTimer greys them
            // again if the timer is still running. A flag left true from an earlier offer would
            // make it return early and leave them enabled.
            SetButtons(true);
            deathTimerHeld = false;
            ApplyDeathTimer();
            RefreshInfo();
            RefreshQuestion();
            Show();
            // Skill revive is pressed as soon as it is allowed. Otherwise a running bot may use
            // the necklace, either now or, when the item is cooling, later through
            // botNecklaceAfterCool.
            if (offer.Allows(RanDeathClient.FbSkillRevive)) Press(RanDeathClient.FbSkillRevive);
            else if (RanBotSettings.AutoReviveNecklace && RanBotSettings.Running && offer.Allows(RanDeathClient.FbCurBuy))
            {
                if (RanDeathClient.ReviveItemCooling)
                {
                    // Wait out the item delay, then use the necklace.
                    RanHudMobile.Instance?.ShowNotice(RanDeathClient.ReviveItemCoolText);
                    RanHudMobile.Instance?.AddChatLine(Tr.T("บอท: สร้อยคืนชีพติดดีเลย์ จะใช้ให้เมื่อพ้นดีเลย์"));
                    botNecklaceAfterCool = true;
                }
                else
                {
                    RanHudMobile.Instance?.AddChatLine(Tr.T("บอท: ใช้สร้อยคืนชีพให้อัตโนมัติ"));
                    Press(RanDeathClient.FbCurBuy);
                }
            }
        }

        /// <summary>
        /// Toggles all four buttons, skill revive included; each handle may be null because it
        /// comes from GetComponent.
        /// </summary>
        private void SetButtons(bool on)
        {
            if (checkpointHb != null) checkpointHb.Interactable = on;
            if (skillHb != null) skillHb.Interactable = on;
            if (expHb != null) expHb.Interactable = on;
            if (itemHb != null) itemHb.Interactable = on;
        }

        private void RefreshInfo()
        {
            if (shown == null) return;
            // The Max guard avoids dividing by zero. Example: ExpToNext 200,000 and DecExp 5,000
            // give 2.5%; the recoverable part is DecExp minus ReExp.
            long expToNext = Math.Max(1L, GameSession.ExpToNext);
            float decPercent = shown.DecExp / (float)expToNext * 100f;
            long recoverableExp = shown.DecExp - shown.ReExp;
            float reExpPercent = recoverableExp / (float)expToNext * 100f;
            string decExp = shown.DecExp.ToString("N0");
            switch (defaultAction)
        {
            case RanDeathClient.FbReExpBuy:
                info.text = RanItemCustom.Printf(
                    RanGameText.Get("REBIRTH_WINDOW_NOTIFY_RECOVERY_EXP", 0), decExp, decPercent) + "\n" +
                    RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_NOTIFY_RECOVERY_EXP", 1),
                        recoverableExp.ToString("N0"), reExpPercent);
                break;
            case RanDeathClient.FbCurBuy:
                info.text = RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_NOTIFY_CURRENT_POS_REBIRTH"), decExp, decPercent);
                break;
            default:
                info.text = RanGameText.Get("REBIRTH_WINDOW_NOTIFY_CHECK_POS_REBIRTH");
                break;
        }
            // Caption: the checkpoint line with start map and EXP loss, then the current-position
            // line; the newline is added only when the first line exists.
            string startMap = RanMapNames.Resolve(shown.StartMap);
            var lines = new StringBuilder();
            if (shown.Allows(RanDeathClient.FbCheckBuy))
                lines.Append(RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_INFORMATION_CHECK_POINT", 0), startMap))
                     .Append(' ').Append(RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_INFORMATION_CHECK_POINT", 1), decExp, decPercent));
            if (shown.Allows(RanDeathClient.FbCurBuy))
                lines.Append(lines.Length > 0 ? "\n" : string.Empty).Append(RanGameText.Get("REBIRTH_WINDOW_INFORMATION_CURRENT_POSITION"));
            caption.text = lines.ToString();
        }

        /// <summary>
        /// Three states in priority order: pending countdown, waiting for the server, then the idle
        /// prompt.
        /// </summary>
        private void RefreshQuestion()
        {
            if (shown == null) return;
            if (pendingType != 0)
            {
                // The ceiling, floored at 1, never shows 0: 3.2s left shows 4 and 0.01s shows 1.
                int seconds = Mathf.Max(1, Mathf.CeilToInt(countdownLeft));
                string text = Tr.F("ลุกขึ้นในอีก {0} วินาที", seconds);
                question.text = text;
                if (countdownNumber != null) countdownNumber.text = seconds.ToString();
                if (countdownLine != null) countdownLine.text = Tr.F("ลุกขึ้นในอีก {0} วินาที", seconds);
            }
            else if (pressed != 0)
            {
                question.text = RanGameText.Get("WAITSERVER_MESSAGE");
            }
            else
            {
                // the time still left on the death timer
                float timer = DeathTimerLeft;
                // Example: 2.3s left on the death timer gives the timer text followed by " (3)"
                // and a line break.
                string deathTimer = timer > 0f
                    ? Ep1Gaps1.DeathTimerText + string.Format(" ({0})\n", Mathf.CeilToInt(timer))
                    : string.Empty;
                // While the auto necklace has not fired, a second line shows the whole seconds
                // left on AutoLeft.
                question.text = autoNecklace && !autoPressed
                    ? deathTimer + RanGameText.Get("REBIRTH_DIALOGUE_TEXT") + "\n" +
                    RanItemCustom.Printf(RanGameText.Get("REBIRTH_WINDOW_QUESTION", 1),
                        Mathf.CeilToInt(shown.AutoLeft).ToString(), RanGameWord.Get("AUTO_REBIRTH_ACTION", 1))
                    : deathTimer + RanGameText.Get("REBIRTH_DIALOGUE_TEXT");
            }
        }

        /// <summary>
        /// Per frame: drop the bot retry once something is pressed, poll the lock, retry the bot
        /// necklace, then run either the countdown or the auto-necklace timer.
        /// </summary>
        private void Update()
        {
            if (!IsOpen || shown == null) return;
            if (botNecklaceAfterCool && (pressed != 0 || pendingType != 0)) botNecklaceAfterCool = false;
            // Poll the lock every frame so the buttons come back the instant the timer runs out.
            ApplyDeathTimer();
            // The retry waits until the death timer has lapsed too, so Press does not just set the
            // flag again.
            if (botNecklaceAfterCool && !RanDeathClient.ReviveItemCooling && DeathTimerLeft <= 0f)
            {
                botNecklaceAfterCool = false;
                if (RanBotSettings.AutoReviveNecklace && RanBotSettings.Running && shown.Allows(RanDeathClient.FbCurBuy))
                {
                    RanHudMobile.Instance?.AddChatLine(Tr.T("บอท: ใช้สร้อยคืนชีพให้อัตโนมัติ"));
                    Press(RanDeathClient.FbCurBuy);
                }
            }

            // The early return pauses auto-necklace handling while a countdown is pending.
            if (pendingType != 0)
            {
                // Drain per frame rather than per second so the thin bar advances smoothly over
                // the whole five-second confirmation instead of changing at integer boundaries.
                countdownLeft -= Time.unscaledDeltaTime;
                // The fraction falls from 1 to 0; 2.5s left fills half the bar.
                RanGlass.SetBar(countdownFill, countdownFillImage, countdownLeft / ReviveCountdownSeconds);
                int shownSeconds = Mathf.Max(1, Mathf.CeilToInt(countdownLeft));
                if (shownSeconds != lastCountdownShown)
                {
                    lastCountdownShown = shownSeconds;
                    RefreshQuestion();
                }
                // SendNow clears pendingType, so this branch is not entered again next frame.
                if (countdownLeft <= 0f) SendNow(pendingType);
                return;
            }
            // The question is redrawn only when the whole second of AutoLeft changes.
            float second = Mathf.Ceil(shown.AutoLeft);
            if (second != lastSecond) { lastSecond = second; RefreshQuestion(); }
            // autoPressed limits the automatic necklace press to one per offer.
            if (autoNecklace && !autoPressed && shown.AutoLeft <= 0f && pressed == 0)
            {
                autoPressed = true;
                Press(RanDeathClient.FbCurBuy);
                RefreshQuestion();
            }
        }

        // No request is sent until the countdown reaches zero.
        private void Press(int type)
        {
            // Presses while there is no offer, one is already sent or pending, or the offer does
            // not allow the type are ignored, so repeated clicks do nothing.
            if (shown == null || pressed != 0 || pendingType != 0 || !shown.Allows(type)) return;
            // The buttons are already greyed while the death timer runs, but the bot can still
            // arrive here. A manual press shows why; the bot keeps waiting.
            if (type != RanDeathClient.FbSkillRevive && DeathTimerLeft > 0f)
            {
                // A bot necklace press is kept for Update to retry after the timer; any other
                // press shows the timer notice.
                if (RanBotSettings.AutoReviveNecklace && RanBotSettings.Running && type == RanDeathClient.FbCurBuy)
                    botNecklaceAfterCool = true;
                else
                    RanHudMobile.Instance?.ShowNotice(Ep1Gaps1.DeathTimerText);
                return;
            }
            // A necklace press while the item is cooling is refused with the cooling notice.
            if (type == RanDeathClient.FbCurBuy && RanDeathClient.ReviveItemCooling)
            {
                // the button is greyed while waiting; say so in case this came from the bot or keys
                RanHudMobile.Instance?.ShowNotice(RanDeathClient.ReviveItemCoolText);
                return;
            }

            // Skill revive is sent at once, bypassing the countdown.
            if (type == RanDeathClient.FbSkillRevive) { SendNow(type); return; }
            // Starts the countdown: the buttons grey out and the overlay veil covers them until
            // Update calls SendNow.
            pendingType = type;
            countdownLeft = ReviveCountdownSeconds; // the client-side delay before the request is sent
            lastCountdownShown = -1;
            SetButtons(false);
            ShowCountdown(true);
            RefreshQuestion();
        }
        /// <summary>
        /// Records the sent type so further presses are blocked and the question shows the waiting
        /// message, then sends the request after the UI is updated.
        /// </summary>
        private void SendNow(int type)
        {
            pendingType = 0;
            pressed = type;
            ShowCountdown(false);
            SetButtons(false);
            RefreshQuestion();
            RanDeathClient.SendResurrectReq(type);
        }
        /// <summary>
        /// Resets the countdown and hides the overlay but leaves the buttons alone; callers
        /// re-enable them as needed.
        /// </summary>
        private void CancelCountdown()
        {
            pendingType = 0;
            countdownLeft = 0f;
            lastCountdownShown = -1;
            ShowCountdown(false);
        }
        /// <summary>
        /// Does nothing while countdownRoot is still null.
        /// </summary>
        private void ShowCountdown(bool on) { if (countdownRoot != null) countdownRoot.gameObject.SetActive(on); }

        /// <summary>
        /// A null failure text means success, so nothing is reset; a successful EXP recovery
        /// (result 1) also posts the recovered amount and percent to chat.
        /// </summary>
        private void OnFb(int type, int result, long re, long cost)
        {
            string message = RanDeathClient.FailureText(type, result);
            if (message == null)
            {
                if (type == RanDeathClient.FbReExpBuy && result == 1)
                {
                    RanHudMobile.Instance?.AddChatLine(RanItemCustom.Printf(
                        RanGameText.Get("REBIRTH_WINDOW_NOTIFY_RECOVERY_EXP", 0), re.ToString("N0"),
                        re / (float)Math.Max(1L, GameSession.ExpToNext) * 100f));
                }
                return;
            }
            RanHudMobile.Instance?.ShowNotice(message);
            // Every failure shows a notice; all but necklace result 4 also go to chat.
            if (!(type == RanDeathClient.FbCurBuy && result == 4)) RanHudMobile.Instance?.AddChatLine(message);
            // After a failure the player can choose again: the press and countdown are cleared and
            // the buttons enabled.
            pressed = 0;
            CancelCountdown();
            SetButtons(true);
            RefreshQuestion();
        }
        /// <summary>
        /// The offer is dropped before Hide so the Closed handler from BuildContent finds no offer
        /// and does not reopen the window.
        /// </summary>
        private void OnCleared() { shown = null; pressed = 0; botNecklaceAfterCool = false; CancelCountdown(); if (IsOpen) Hide(); }
    }
}
