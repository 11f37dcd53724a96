/*
 * Drives one shared yes/no window for two NPC services, EXP recovery and character reset.
 * EnsureWired subscribes static handlers once: a recovery quote, or a talk action from the reset
 * NPC, lazily builds the window on the top root canvas, records which service and NPC it is for,
 * fills the body and shows it. Confirm sends the matching request with the stored NPC id. The
 * answer events hide the window only if it still shows that same service, then post a notice
 * chosen by the feedback code. The same wiring also hooks a bonus-time gauge refresh and an
 * attendance-window toggle.
 */
using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Yes/no prompts for the Event-NPC services, sharing one window so the
    // quote shown is always the one the player is answering.
    public sealed class RanEventPromptWindow : RanAtlasWindow
    {
        /// <summary>
        /// Decides which request Confirm sends; each show call overwrites it and npcGaeaId
        /// together, so the buttons always act on the latest prompt.
        /// </summary>
        private enum Kind { ExpRecovery, CharReset }

        /// <summary>
        /// The single live window; OnDestroy clears it so that Ensure rebuilds the window if its
        /// object is destroyed.
        /// </summary>
        private static RanEventPromptWindow instance;
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color Edge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;

        private UnityEngine.UI.Text body;
        private UnityEngine.UI.Text titleOverride;
        private Kind kind;
        private int npcGaeaId;

        /// <summary>
        /// Sub-action value in a quest talk action that marks the character-reset NPC; OnTalkAction
        /// compares against it.
        /// </summary>
        private const int BasicCharReset = 4;

        /// <summary>
        /// Layout in unscaled design units: the text spans y 8 to 126, and the buttons start 26
        /// below at 152 and end at 198, leaving 12 free in the 210 height.
        /// </summary>
        private static class Design
        {
            public const float Width = 360f;
            public const float Height = 210f;
            public const float Pad = 12f;
            public const float TextY = 8f;
            public const float TextH = 118f;
            public const float ButtonW = 130f;
            public const float ButtonH = 46f;
        }

        protected override string Title => Tr.T("ยืนยัน");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.46f;
        protected override bool IsDraggable => false;

        /// <summary>
        /// Static and never reset, so repeated calls cannot subscribe the handlers twice, which
        /// would raise every prompt and notice twice.
        /// </summary>
        private static bool wired;

        public static void EnsureWired()
        {
            if (wired)
            {
                return;
            }

            wired = true;
            RanEventClient.RecoveryQuoteReceived += OnRecoveryQuote;
            RanEventClient.RecoveryAnswered += OnRecoveryAnswered;
            RanEventClient.CharResetAnswered += OnCharResetAnswered;
            RanEventClient.Changed += RanBonusTimeGauge.Refresh;
            RanQuestState.ActionReceived += OnTalkAction;
            RanAttendanceClient.OpenRequested += RanAttendanceWindow.ToggleFromMenuOpen;
        }

        // The char-reset NPC opens this when its start-quest dialog is read.
        private static void OnTalkAction(int gaeaId, int sub, int result)
        {
            // Only result 0 opens the prompt; any other sub value or a non-zero result is ignored.
            if (sub == BasicCharReset && result == 0)
            {
                ShowCharReset(gaeaId);
            }
        }

        private static Transform FindCanvas()
        {
            // Once a window exists, its current parent is reused instead of searching the scene
            // again.
            if (instance != null)
            {
                return instance.transform.parent;
            }

            // Prefer the root canvas with the highest sorting order.
            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas candidate in canvases)
            {
                // Nested canvases are skipped. Because the comparison is strict, a tie keeps the
                // first canvas found; with no root canvas the method returns null.
                if (candidate == null || !candidate.isRootCanvas)
                {
                    continue;
                }

                if (best == null || candidate.sortingOrder > best.sortingOrder)
                {
                    best = candidate;
                }
            }

            return best != null ? best.transform : null;
        }

        private static RanEventPromptWindow Ensure()
        {
            if (instance == null)
            {
                Transform canvas = FindCanvas();
                if (canvas == null)
                {
                    // Without a canvas nothing is created and the caller drops the event; the next
                    // event tries again.
                    return null;
                }

                instance = RanAtlasWindow.Create<RanEventPromptWindow>(canvas);
            }

            return instance;
        }

        private static void OnRecoveryQuote()
        {
            RanEventPromptWindow window = Ensure();
            if (window == null)
            {
                return;
            }

            // A quote of zero or less shows a notice instead of the window and leaves kind and
            // npcGaeaId unchanged.
            if (RanEventClient.RecoveryExp <= 0)
            {
                RanAttendanceWindow.Notice(Tr.T("ไม่มีค่าประสบการณ์ที่กู้คืนได้"), true);
                return;
            }

            window.kind = Kind.ExpRecovery;
            window.npcGaeaId = RanEventClient.RecoveryNpcGaeaId;
            window.SetTitle(Tr.T("กู้คืนค่าประสบการณ์"));
            // N0 formats both numbers with group separators and no decimals.
            window.body.text =
                Tr.F("กู้คืน EXP ที่เสียไปจากการตาย\n\n" +
                     "<color=#6BCC6B>EXP ที่ได้คืน</color> : {0:N0}\n" +
                     "<color=#FFD75C>ค่าใช้จ่าย</color> : {1:N0}",
                    RanEventClient.RecoveryExp, RanEventClient.RecoveryCost);
            window.Show();
        }

        public static void ShowCharReset(int gaeaId)
        {
            RanEventPromptWindow window = Ensure();
            if (window == null)
            {
                return;
            }

            window.kind = Kind.CharReset;
            window.npcGaeaId = gaeaId;
            window.SetTitle(Tr.T("รีเซ็ตสถานะและสกิล"));
            window.body.text =
                Tr.T("ล้างค่าสถานะและสกิลทั้งหมด แล้วคืนแต้มให้ใหม่\n\n" +
                     "<color=#FF7A7A>ต้องใช้ไอเทมรีเซ็ตแบบเต็มกอง 1 ชิ้น</color>\n" +
                     "สกิลที่เรียนไว้ทั้งหมดจะหายไป และคืนเงินบางส่วน");
            window.Show();
        }

        private static void OnRecoveryAnswered(int fb, long exp)
        {
            // The kind check keeps a recovery answer from closing a char-reset prompt opened in
            // the meantime; the notice is posted either way.
            if (instance != null && instance.IsOpen && instance.kind == Kind.ExpRecovery)
            {
                instance.Hide();
            }

            // Recovery codes: 0 is success with the restored amount, 1 uses a game-text entry, 2
            // and 4 have their own messages, and any other value, 3 included, gets the generic
            // failure.
            switch (fb)
            {
                case 0:
                    RanAttendanceWindow.Notice(
                        Tr.F("กู้คืนค่าประสบการณ์ {0:N0} แล้ว", exp), false);
                    break;
                case 1:
                    RanAttendanceWindow.Notice(
                        RanGameText.Get("EMREQ_RECOVERY_NPC_FB_NOMONEY"), true);
                    break;
                case 2:
                    RanAttendanceWindow.Notice(Tr.T("ไม่มีค่าประสบการณ์ที่กู้คืนได้"), true);
                    break;
                case 4:
                    RanAttendanceWindow.Notice(Tr.T("NPC นี้ให้บริการกู้คืนค่าประสบการณ์ไม่ได้"), true);
                    break;
                default:
                    RanAttendanceWindow.Notice(Tr.T("กู้คืนค่าประสบการณ์ไม่สำเร็จ"), true);
                    break;
            }
        }

        private static void OnCharResetAnswered(int fb, int skillPoint, int statPoint)
        {
            if (instance != null && instance.IsOpen && instance.kind == Kind.CharReset)
            {
                instance.Hide();
            }

            // Unlike recovery, reset success is code 1 and 2 means the reset item is missing, so
            // code 0 falls to the generic failure here.
            switch (fb)
            {
                case 1:
                    RanAttendanceWindow.Notice(
                        Tr.F("รีเซ็ตสำเร็จ - คืนแต้มสถานะ {0:N0} และแต้มสกิล {1:N0}",
                            statPoint, skillPoint), false);
                    break;
                case 2:
                    RanAttendanceWindow.Notice(Tr.T("ไม่มีไอเทมรีเซ็ตแบบเต็มกองในกระเป๋า"), true);
                    break;
                default:
                    RanAttendanceWindow.Notice(Tr.T("รีเซ็ตไม่สำเร็จ"), true);
                    break;
            }
        }

        protected override void BuildContent()
        {
            // The backing panel covers the whole client area; with raycastTarget off, clicks pass
            // through to the buttons on top of it.
            RectTransform back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height));
            UnityEngine.UI.Image panel = back.gameObject.AddComponent<UnityEngine.UI.Image>();
            panel.color = PanelBack;
            panel.raycastTarget = false;
            RanPartyWindowParts.Outline(back, Edge);

            body = TextAt(Body, "Text", new Vector4(Design.Pad, Design.TextY,
                Design.Width - Design.Pad * 2f, Design.TextH),
                string.Empty, TextAnchor.MiddleCenter, TextOn);
            // The base size of 13 follows the window scale but never drops below MinFont.
            body.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(body, 1);

            // Both buttons sit 42 in from their edge: Ok at x 42 and Cancel at 360 − 42 − 130 =
            // 188, leaving a 16-unit gap between them.
            float y = Design.TextY + Design.TextH + 26f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, rect, caption) => TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null),
                Body, "Ok", new Vector4(
                42f, y, Design.ButtonW, Design.ButtonH), Tr.T("ตกลง"),
                Color.white, Confirm);
            RanPartyWindowParts.RectButton(Place, Scale,
                (parent, name, rect, caption) => TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null),
                Body, "Cancel", new Vector4(
                Design.Width - 42f - Design.ButtonW, y, Design.ButtonW, Design.ButtonH), Tr.T("ยกเลิก"),
                new Color(0.85f, 0.85f, 0.85f), Hide);
            titleOverride = null;
        }

        private void Confirm()
        {
            // The window hides right after sending, so the later answer event usually finds it
            // closed and only posts its notice.
            switch (kind)
            {
                case Kind.ExpRecovery:
                    RanEventClient.SendRecovery(npcGaeaId);
                    break;
                case Kind.CharReset:
                    RanEventClient.SendCharReset(npcGaeaId);
                    break;
            }

            Hide();
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so a stray copy being destroyed
            // cannot orphan the live window.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
