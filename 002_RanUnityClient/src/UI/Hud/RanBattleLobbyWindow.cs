/*
 * Drives one HUD window for two battle modes: a capture-the-flag queue and match card, and a
 * country island war lobby. Static entry points, called from the menu or on server notifications,
 * lazily create a single shared instance on the topmost root canvas, set its mode and open it.
 * While enabled, the window listens to the change events of the two battle clients and repaints or
 * hides itself, and Update rewrites the animated and clock texts every frame. All three panels are
 * built once in BuildContent as full-size sibling groups. Redraw activates only the group matching
 * the current mode, then fills it from the client state.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // One window for both battle grounds: capture-the-flag (queue then match)
    // and country island war (the lobby the client lands in). The two modes
    // keep disjoint panels behind a single set of geometry. It opens straight
    // into the state the client reports and follows it from there.
    public sealed class RanBattleLobbyWindow : RanAtlasWindow
    {
        /// <summary>
        /// Panel selector: Redraw activates the group matching this value and hides the other two,
        /// and the field's default value is CtfQueue.
        /// </summary>
        private enum Mode
        {
            CtfQueue,
            CtfMatched,
            CtiLobby
        }

        /// <summary>
        /// Base header; each per-mode redraw replaces it through SetTitle with a more specific
        /// title.
        /// </summary>
        protected override string Title => Tr.T("สนามประลอง");
        /// <summary>
        /// Client area in design units, 560 by 340, the same extent that the back image and every
        /// group cover.
        /// </summary>
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.78f;

        /// <summary>
        /// Opening from the menu also enters the queue when the player is in neither the queue nor
        /// a battle, so one menu action both enqueues and shows progress.
        /// </summary>
        public static void OpenCtfFromMenu()
        {
            var w = Ensure();
            if (w == null) return;
            if (!RanCtfClient.InQueue && !RanCtfClient.InBattle)
            {
                // Reached only when the player is outside both queue and battle, so here the
                // toggle acts as a join.
                RanCtfClient.ToggleQueue();
            }
            // Mode follows InBattle alone; right after the toggle the queue flag may not be set
            // yet, and RedrawQueue covers that with its joining text.
            w.mode = RanCtfClient.InBattle ? Mode.CtfMatched : Mode.CtfQueue;
            // Seeding with the current phase stops OnCtfChanged from treating a match already
            // under way (non-zero phase) as one that just started and closing the window at once.
            w.lastCtfPhase = RanCtfClient.Phase;
            w.Open();
        }

        public static void OpenCtiFromMenu()
        {
            // Already in the war, so the lobby panel opens directly.
            if (RanCtiClient.InBattle)
            {
                var w = Ensure();
                if (w == null) return;
                w.mode = Mode.CtiLobby;
                w.Open();
                return;
            }
            // Not joined yet - ask the server. The window opens once the join
            // is confirmed, not here.
            RanCtiClient.RequestJoin();
        }

        /// <summary>
        /// Server-driven entry that forces the queue panel and opens it without touching queue
        /// membership.
        /// </summary>
        public static void NotifyCtfQueue()
        {
            var w = Ensure();
            if (w == null) return;
            w.mode = Mode.CtfQueue;
            w.Open();
        }

        /// <summary>
        /// Resetting to 0 marks the match as not started, so the first change to a non-zero phase
        /// closes the window in OnCtfChanged.
        /// </summary>
        public static void NotifyCtfJoined()
        {
            var w = Ensure();
            if (w == null) return;
            w.mode = Mode.CtfMatched;
            w.lastCtfPhase = 0;
            w.Open();
        }

        public static void NotifyCtiJoined()
        {
            var w = Ensure();
            if (w == null) return;
            w.mode = Mode.CtiLobby;
            w.Open();
        }

        /// <summary>
        /// Shows only when closed, but always repaints, so an already open window switches to the
        /// newly set mode.
        /// </summary>
        private void Open()
        {
            if (!IsOpen) Show();
            Redraw();
        }

        /// <summary>
        /// Lazily creates the single shared window; returns null when no root canvas exists, and
        /// every caller then does nothing.
        /// </summary>
        private static RanBattleLobbyWindow Ensure()
        {
            if (instance != null) return instance;
            var canvas = FindCanvas();
            if (canvas == null) return null;
            instance = Create<RanBattleLobbyWindow>(canvas);
            return instance;
        }

        // The root canvas with the highest sorting order.
        private static Transform FindCanvas()
        {
            // Once a window exists its parent is reused, so later calls keep the same canvas.
            if (instance != null) return instance.transform.parent;
            var canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (var canvas in canvases)
            {
                // Nested canvases are skipped; among root ones a strictly greater sortingOrder
                // wins, so with orders 0, 10 and 10 the first 10 found is kept.
                if (canvas == null || !canvas.isRootCanvas) continue;
                if (best == null || canvas.sortingOrder > best.sortingOrder) best = canvas;
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// Subscriptions exist only while the component is enabled, paired with OnDisable so the
        /// static events hold no handler for a disabled window.
        /// </summary>
        private void OnEnable()
        {
            RanCtfClient.Changed += OnCtfChanged;
            RanCtiClient.Changed += OnCtiChanged;
        }

        private void OnDisable()
        {
            RanCtfClient.Changed -= OnCtfChanged;
            RanCtiClient.Changed -= OnCtiChanged;
        }

        private void OnDestroy()
        {
            // Clearing the static reference lets the next Ensure build a fresh window instead of
            // returning a destroyed one.
            if (instance == this) instance = null;
        }

        private void OnCtfChanged()
        {
            // CTF events are ignored while closed or while the island-war panel shows, so a CTF
            // update never switches away from that lobby.
            if (!IsOpen || mode == Mode.CtiLobby) return;

            // Any battle state moves the window to the match card, including from the queue panel
            // when a match is found.
            if (RanCtfClient.InBattle)
            {
                // The match just started while the match-found card is shown -
                // close instead of repainting.
                if (RanCtfClient.Phase != 0 && lastCtfPhase == 0)
                {
                    // The phase is recorded before hiding so a later reopen compares against the
                    // running phase.
                    lastCtfPhase = RanCtfClient.Phase;
                    Hide();
                    return;
                }
                // Phase 0 to 0, or non-zero to non-zero, only refreshes the card; for example last
                // 0 and now 0 stays open showing the countdown.
                lastCtfPhase = RanCtfClient.Phase;
                mode = Mode.CtfMatched;
            }
            else if (mode == Mode.CtfMatched)
            {
                // No longer in the battle. Nothing left to show.
                Hide();
                // In queue mode with no battle, control falls through to the repaint below.
                return;
            }
            // Reached while in battle or while queuing; in queue mode this repaints the counts and
            // the start countdown.
            Redraw();
        }

        private void OnCtiChanged()
        {
            // Only the lobby panel reacts; leaving the war (InBattle false) closes it.
            if (!IsOpen || mode != Mode.CtiLobby) return;
            if (!RanCtiClient.InBattle)
            {
                Hide();
                return;
            }
            Redraw();
        }

        private void Update()
        {
            // Per-frame work touches only texts that change with time; everything else is painted
            // by Redraw.
            if (!IsOpen) return;

            if (mode == Mode.CtfQueue)
            {
                // Time.unscaledTime times 2 counts half-seconds regardless of time scale; modulo 3
                // plus 1 gives one to three dots, e.g. at 1.2 s: 2.4, then 2, then 2 % 3 = 2, so
                // three dots.
                if (queueHintText != null)
                {
                    // A ticking ellipsis while waiting.
                    queueHintText.text = Tr.T("กำลังรอผู้เล่น") + new string('.', 1 + ((int)(Time.unscaledTime * 2f)) % 3);
                }
                return;
            }

            if (mode == Mode.CtfMatched)
            {
                // Rewritten only before the start (phase 0); afterwards the line keeps the score
                // RedrawMatch wrote.
                if (matchCountdownText != null && RanCtfClient.InBattle && RanCtfClient.Phase == 0)
                {
                    // Rounding up means 0.2 seconds left still reads as 1.
                    matchCountdownText.text = Tr.F("เริ่มใน {0} วินาที", Mathf.CeilToInt(RanCtfClient.SecondsLeft));
                }
                return;
            }

            if (mode == Mode.CtiLobby)
            {
                // The island clock is refreshed every frame.
                int secs = Mathf.CeilToInt(RanCtiClient.SecondsLeft);
                // secs / 60 and secs % 60 split the clock, e.g. 125 seconds shows 2:05 with the
                // seconds padded to two digits.
                if (ctiClockText != null)
                {
                    ctiClockText.text = Tr.F("เหลือเวลา {0}:{1:00}", secs / 60, secs % 60);
                }
                // Once on the battle map the window has nothing left to say.
                if (GameSession.MapId == CtiBattleMapId) Hide();
            }
        }

        private const int CtiLobbyMapId = 197;
        /// <summary>
        /// Compared with GameSession.MapId in Update; once the current map equals this id the lobby
        /// window hides itself.
        /// </summary>
        private const int CtiBattleMapId = 198;

        /// <summary>
        /// Builds every panel once; the back image covers the whole client area and takes no
        /// raycasts, so clicks reach the buttons.
        /// </summary>
        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;

            BuildQueueGroup();
            BuildMatchGroup();
            BuildCtiGroup();
            // The final Redraw applies whatever mode was set before the content existed, since
            // Redraw does nothing until the groups are built.
            Redraw();
        }

        /// <summary>
        /// Each group spans the whole body, so the three panels share one coordinate space of x, y,
        /// width and height in design units and differ only in which is active.
        /// </summary>
        private RectTransform Group(string name, out GameObject go)
        {
            var rt = Place(Body, name, new Vector4(0f, 0f, Design.Width, Design.Height));
            go = rt.gameObject;
            return rt;
        }

        // ---- CTF: waiting for players --------------------------------------
        private void BuildQueueGroup()
        {
            var g = Group("QueueGroup", out queueGroup);

            // Font sizes here and below are base size times Scale, rounded, but never below
            // MinFont.
            var head = TextAt(g, "Head", new Vector4(Design.Pad, Design.Pad, Design.BarW, 34f),
                Tr.T("สนามชิงธง"), TextAnchor.MiddleCenter, Gold);
            head.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(24 * Scale));
            head.fontStyle = FontStyle.Bold;

            queueCountText = TextAt(g, "Count", new Vector4(Design.Pad, 62f, Design.BarW, 26f), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            queueCountText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(18 * Scale));

            // Build-up bar, filled towards the queue maximum.
            var barBack = Place(g, "BarBack", new Vector4(Design.Pad, 96f, Design.BarW, Design.BarH));
            var back = barBack.gameObject.AddComponent<Image>();
            back.color = CardBack;
            back.raycastTarget = false;

            // The fill starts zero wide inside the bar background; RedrawQueue sets its width from
            // the queue fraction.
            queueBarFill = Place(barBack, "Fill", new Vector4(0f, 0f, 0f, Design.BarH));
            queueBarFillImage = queueBarFill.gameObject.AddComponent<Image>();
            queueBarFillImage.color = BarFill;
            queueBarFillImage.raycastTarget = false;

            // The count label spans the full bar rather than the fill, so it stays centred
            // whatever the fill width.
            queueBarText = TextAt(barBack, "BarText", new Vector4(0f, 0f, Design.BarW, Design.BarH), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            queueBarText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));

            queueCountdownText = TextAt(g, "Countdown", new Vector4(Design.Pad, 132f, Design.BarW, 30f), string.Empty,
                TextAnchor.MiddleCenter, Good);
            queueCountdownText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(20 * Scale));
            queueCountdownText.fontStyle = FontStyle.Bold;

            // Initial hint; Update overwrites it every frame while queuing.
            queueHintText = TextAt(g, "Hint", new Vector4(Design.Pad, 172f, Design.BarW, 24f),
                Tr.T("กำลังรอผู้เล่น..."), TextAnchor.MiddleCenter, TextDim);
            queueHintText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));

            var rule = TextAt(g, "Rule", new Vector4(Design.Pad, 204f, Design.BarW, 40f),
                Tr.T("ทีมแรกที่ได้ 3 คะแนนชนะ - ชิงธงศัตรูมาส่งที่ฐานตัวเอง"),
                TextAnchor.MiddleCenter, TextDim);
            rule.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));

            // Two buttons split the bar width with a 10-unit gap: (532 - 10) / 2 = 261 each, the
            // second starting at 14 + 261 + 10 = 285.
            float btnW = (Design.BarW - 10f) / 2f;
            // 340 - 14 - 42 = 284, so the buttons end one Pad short of the window height.
            float btnY = Design.Height - Design.Pad - Design.BtnH;
            Button(g, "LeaveQueue", new Vector4(Design.Pad, btnY, btnW, Design.BtnH), Tr.T("ออกจากคิว"), BtnRed, OnLeaveQueue);
            // Closing only hides the window; queue membership is untouched.
            Button(g, "CloseKeep", new Vector4(Design.Pad + btnW + 10f, btnY, btnW, Design.BtnH), Tr.T("ปิดหน้าต่าง"), BtnGrey, Hide);
        }

        private void OnLeaveQueue()
        {
            // Toggles only while queued, so outside the queue the button just hides the window.
            if (RanCtfClient.InQueue) RanCtfClient.ToggleQueue();
            Hide();
        }

        // ---- CTF: match found ----------------------------------------------
        private void BuildMatchGroup()
        {
            var g = Group("MatchGroup", out matchGroup);

            matchHeadline = TextAt(g, "Head", new Vector4(Design.Pad, 12f, Design.BarW, 32f), Tr.T("จับคู่สำเร็จ!"),
                TextAnchor.MiddleCenter, Gold);
            matchHeadline.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(23 * Scale));
            matchHeadline.fontStyle = FontStyle.Bold;

            matchTeamText = TextAt(g, "Team", new Vector4(Design.Pad, 46f, Design.BarW, 24f), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            matchTeamText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));

            // Two columns, the player's own team first.
            const float colGap = 12f;
            // (532 - 12) / 2 = 260 units per column.
            float colW = (Design.BarW - colGap) / 2f;
            const float colY = 78f;
            const float colH = 180f;

            var my = Place(g, "MyCol", new Vector4(Design.Pad, colY, colW, colH));
            myColCard = my.gameObject.AddComponent<Image>();
            myColCard.raycastTarget = false;
            myColHeader = TextAt(my, "H", new Vector4(0f, 4f, colW, 24f), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            myColHeader.fontStyle = FontStyle.Bold;
            myColHeader.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));
            // Roster boxes are inset 10 units per side and start below the header, leaving colH -
            // 38 = 142 units of height.
            myColRoster = TextAt(my, "R", new Vector4(10f, 32f, colW - 20f, colH - 38f), string.Empty,
                TextAnchor.UpperCenter, TextOn);
            myColRoster.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));

            var enemy = Place(g, "EnemyCol", new Vector4(Design.Pad + colW + colGap, colY, colW, colH));
            enemyColCard = enemy.gameObject.AddComponent<Image>();
            enemyColCard.raycastTarget = false;
            enemyColHeader = TextAt(enemy, "H", new Vector4(0f, 4f, colW, 24f), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            enemyColHeader.fontStyle = FontStyle.Bold;
            enemyColHeader.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));
            enemyColRoster = TextAt(enemy, "R", new Vector4(10f, 32f, colW - 20f, colH - 38f), string.Empty,
                TextAnchor.UpperCenter, TextDim);
            enemyColRoster.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));

            // Placed below the columns, which end at 78 + 180 = 258, leaving a 20-unit gap.
            matchCountdownText = TextAt(g, "Countdown", new Vector4(Design.Pad, 278f, Design.BarW, 32f), string.Empty,
                TextAnchor.MiddleCenter, Good);
            matchCountdownText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(21 * Scale));
            matchCountdownText.fontStyle = FontStyle.Bold;

            // Static hint; the closing it describes is the phase check in OnCtfChanged.
            var hint = TextAt(g, "Hint", new Vector4(Design.Pad, 312f, Design.BarW, 20f),
                Tr.T("หน้าต่างนี้จะปิดเองเมื่อการต่อสู้เริ่ม"), TextAnchor.MiddleCenter, TextDim);
            hint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11 * Scale));
        }

        // ---- CTI: standings + the lobby that waits for players -------------
        private void BuildCtiGroup()
        {
            var g = Group("CtiGroup", out ctiGroup);

            var head = TextAt(g, "Head", new Vector4(Design.Pad, 12f, Design.BarW, 30f), Tr.T("สงครามชิงเกาะ"),
                TextAnchor.MiddleCenter, Gold);
            head.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(22 * Scale));
            head.fontStyle = FontStyle.Bold;

            // The player's country on the left, the clock on the right.
            ctiCountryText = TextAt(g, "Country", new Vector4(Design.Pad, 44f, Design.BarW * 0.6f, 22f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            ctiCountryText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
            // The clock box is 210 units wide and right-aligned to the bar's right edge, on the
            // same row as the country text.
            ctiClockText = TextAt(g, "Clock", new Vector4(Design.Pad + Design.BarW - 210f, 44f, 210f, 22f), string.Empty,
                TextAnchor.MiddleRight, TextOn);
            ctiClockText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));

            // Standings table.
            float bar = Design.BarW;
            const float rowTop = 72f;
            TextAt(g, "TH", new Vector4(Design.Pad, rowTop, bar, 22f), string.Empty,
                TextAnchor.MiddleLeft, TextDim).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            TextAt(g, "THName", new Vector4(Design.Pad + 8f, rowTop, bar * 0.5f, 22f), Tr.T("ประเทศ"),
                TextAnchor.MiddleLeft, TextDim);
            TextAt(g, "THPlayers", new Vector4(Design.Pad + bar * 0.5f, rowTop, bar * 0.25f, 22f), Tr.T("ผู้เล่น"),
                TextAnchor.MiddleCenter, TextDim);
            TextAt(g, "THPoints", new Vector4(Design.Pad + bar * 0.75f, rowTop, bar * 0.25f - 8f, 22f), Tr.T("คะแนน"),
                TextAnchor.MiddleRight, TextDim);

            // One fixed row per Design.CtiRows, 24 units apart from y = 96; rows start hidden and
            // RedrawCti enables those with data.
            for (int i = 0; i < Design.CtiRows; i++)
            {
                float y = 96f + i * 24f;
                var row = Place(g, "Row" + i, new Vector4(Design.Pad, y, bar, 22f));
                // The card image sits on the row object itself, so activating or deactivating the
                // card's GameObject shows or hides the whole row with its texts.
                ctiRowCard[i] = row.gameObject.AddComponent<Image>();
                ctiRowCard[i].color = CardBack;
                ctiRowCard[i].raycastTarget = false;
                ctiRowName[i] = TextAt(row, "N", new Vector4(8f, 0f, bar * 0.5f - 8f, 22f), string.Empty,
                    TextAnchor.MiddleLeft, TextOn);
                ctiRowPlayers[i] = TextAt(row, "P", new Vector4(bar * 0.5f, 0f, bar * 0.25f, 22f), string.Empty,
                    TextAnchor.MiddleCenter, TextOn);
                ctiRowPoints[i] = TextAt(row, "S", new Vector4(bar * 0.75f, 0f, bar * 0.25f - 8f, 22f), string.Empty,
                    TextAnchor.MiddleRight, Gold);
                row.gameObject.SetActive(false);
            }

            float btnW = (Design.BarW - 10f) / 2f;
            float btnY = Design.Height - Design.Pad - Design.BtnH;
            // Same 261-unit button pair as the queue panel.
            Button(g, "CtiLeave", new Vector4(Design.Pad, btnY, btnW, Design.BtnH), Tr.T("ออกจากสนาม"), BtnRed, OnCtiLeave);
            Button(g, "CtiClose", new Vector4(Design.Pad + btnW + 10f, btnY, btnW, Design.BtnH), Tr.T("ปิดหน้าต่าง"), BtnGrey, Hide);
        }

        private void OnCtiLeave()
        {
            // Close this window first, then ask for confirmation.
            Hide();
            // RequestExit is handed over as the confirmation callback, not called here.
            RanEventWindow.AskLeaveWar(Tr.T("ยึดเกาะ"), RanCtiClient.RequestExit);
        }

        /// <summary>
        /// Builds a coloured, clickable rectangle with a bold centred caption sized to the whole
        /// button; win.z and win.w are its width and height.
        /// </summary>
        private void Button(RectTransform parent, string id, Vector4 win, string caption, Color colour, System.Action onClick)
        {
            var rt = Place(parent, id, win);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = colour;
            image.raycastTarget = true;
            var label = TextAt(rt, "L", new Vector4(0f, 0f, win.z, win.w), caption, TextAnchor.MiddleCenter, Color.white);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));
            label.fontStyle = FontStyle.Bold;
            var rtb = rt.gameObject.AddComponent<RanHudButton>();
            // The prefix keeps this window's button ids apart from other HUD buttons.
            rtb.Id = "battlelobby_" + id;
            rtb.Init(image, null, label);
            // Release runs the passed action; Hide and the leave handlers are wired this way.
            rtb.Released += () => onClick();
        }

        private void Redraw()
        {
            // The groups are assigned together in BuildContent, so checking one is enough to know
            // nothing is built yet.
            if (queueGroup == null) return;
            queueGroup.SetActive(mode == Mode.CtfQueue);
            matchGroup.SetActive(mode == Mode.CtfMatched);
            ctiGroup.SetActive(mode == Mode.CtiLobby);

            switch (mode)
            {
                case Mode.CtfQueue:
                    RedrawQueue();
                    break;
                case Mode.CtfMatched:
                    RedrawMatch();
                    break;
                case Mode.CtiLobby:
                    RedrawCti();
                    break;
            }
        }

        private void RedrawQueue()
        {
            int qn = RanCtfClient.QueueCount;
            // The client's own lobby minimum and maximum, as the lobby reports them.
            int min = System.Math.Max(1, RanCtfClient.QueueMinPlayers);
            // Clamping keeps min at least 1 and max at least min, so a report of 0 and 0 becomes 1
            // and 1 and the division below never divides by zero.
            int max = System.Math.Max(min, RanCtfClient.QueueMaxPlayers);
            SetTitle(Tr.T("สนามชิงธง - รอคิว"));
            // Before the queue flag is set, the count line shows a joining message instead of
            // numbers.
            queueCountText.text = RanCtfClient.InQueue
                ? Tr.F("ผู้เล่นในคิว {0} / {1}", qn, max)
                : Tr.T("กำลังเข้าคิว...");

            // The bar fills over the maximum, and the number inside it says so.
            float frac = Mathf.Clamp01(qn / (float)max);
            // Width is in scaled units; e.g. 3 of 10 gives 0.3 × 532 = 159.6 units times Scale,
            // and 12 of 10 clamps to the full bar while the text still reads 12 / 10.
            queueBarFill.sizeDelta = new Vector2(Design.BarW * Scale * frac, Design.BarH * Scale);
            queueBarText.text = string.Format("{0} / {1}", qn, max);

            // The countdown only appears once the server has started it - below
            // that the message is how many more people it is waiting for.
            int lobbySecs = RanCtfClient.QueueSecondsToStart;
            // A negative value means the start countdown hasn't begun.
            if (lobbySecs >= 0)
            {
                queueCountdownText.text = Tr.F("เริ่มใน {0} วินาที", lobbySecs);
                queueCountdownText.color = Good;
            }
            else
            {
                // E.g. minimum 4 with 1 queued needs 3 more; at or past the minimum the shortfall
                // part is dropped.
                int need = System.Math.Max(0, min - qn);
                queueCountdownText.text = need > 0
                    ? Tr.F("รอผู้เล่นครบ {0} คน (ขาดอีก {1})", min, need)
                    : Tr.F("รอผู้เล่นครบ {0} คน", min);
                queueCountdownText.color = TextDim;
            }
        }

        private void RedrawMatch()
        {
            // Team 0 is red; any other value is treated as blue.
            bool myRed = RanCtfClient.MyTeam == 0;
            string team = myRed ? Tr.T("แดง") : Tr.T("น้ำเงิน");
            var teamColour = myRed ? RedInk : BlueInk;

            SetTitle(Tr.T("สนามชิงธง - จับคู่แล้ว"));
            // Phase 0 is the pre-start period; any other phase is a fight in progress.
            matchHeadline.text = RanCtfClient.Phase == 0
                ? Tr.T("จับคู่สำเร็จ!") : Tr.T("การต่อสู้ดำเนินอยู่");
            matchTeamText.text = Tr.F("คุณอยู่ทีม{0}", team);
            matchTeamText.color = teamColour;

            // The two columns: the player's own team first, in its team colour,
            // with the other team to the right.
            myColCard.color = myRed ? RedCard : BlueCard;
            enemyColCard.color = myRed ? BlueCard : RedCard;

            myColHeader.text = Tr.F("ทีม{0} (ทีมของคุณ)", team);
            myColHeader.color = teamColour;
            enemyColHeader.text = myRed ? Tr.T("ทีมน้ำเงิน") : Tr.T("ทีมแดง");
            enemyColHeader.color = myRed ? BlueInk : RedInk;

            myColRoster.text = JoinLines(RanCtfClient.MyTeamRoster);
            enemyColRoster.text = JoinLines(RanCtfClient.EnemyTeamRoster);

            // After the start the line shows red score then blue, whatever the player's own team.
            matchCountdownText.text = RanCtfClient.Phase == 0
                ? Tr.F("เริ่มใน {0} วินาที", Mathf.CeilToInt(RanCtfClient.SecondsLeft))
                : Tr.F("คะแนน {0} - {1}", RanCtfClient.RedScore, RanCtfClient.BlueScore);
        }

        private static string JoinLines(List<string> names)
        {
            // An empty roster shows a single dash rather than a blank column.
            if (names.Count == 0) return "-";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < names.Count; i++)
            {
                // Newlines go only between names, so there is no trailing blank line.
                if (i > 0) sb.Append('\n');
                sb.Append(names[i]);
            }
            return sb.ToString();
        }

        private void RedrawCti()
        {
            SetTitle(Tr.T("สงครามชิงเกาะ - รอเข้าสนาม"));
            ctiCountryText.text = Tr.F("ประเทศของคุณ: {0}", RanCtiClient.MyCountryName);
            // Same split as the clock in Update, e.g. 59.1 seconds rounds up to 60 and shows 1:00.
            int secs = Mathf.CeilToInt(RanCtiClient.SecondsLeft);
            ctiClockText.text = Tr.F("เหลือเวลา {0}:{1:00}", secs / 60, secs % 60);

            for (int i = 0; i < Design.CtiRows; i++)
            {
                // Countries beyond the row count are not shown, and rows with no country are
                // hidden.
                bool have = i < RanCtiClient.Countries.Count;
                ctiRowCard[i].gameObject.SetActive(have);
                if (!have) continue;

                var c = RanCtiClient.Countries[i];
                // The player's own country gets a gold name, a suffix and a darker tinted card.
                bool mine = c.Id == RanCtiClient.MyCountry;
                ctiRowName[i].text = mine ? Tr.F("{0} (เรา)", c.Name) : c.Name;
                ctiRowName[i].color = mine ? Gold : TextOn;
                ctiRowPlayers[i].text = Tr.F("{0} คน", c.Players);
                // "N0" gives thousands grouping with no decimals in the current culture, e.g.
                // 12345 as 12,345 in an English culture.
                ctiRowPoints[i].text = c.Points.ToString("N0");
                ctiRowCard[i].color = mine ? new Color(0.12f, 0.13f, 0.10f, 1f) : CardBack;
            }
        }

        /// <summary>
        /// Layout in design units; BarW is Width minus two Pads (560 - 28 = 532), the common
        /// content width.
        /// </summary>
        private static class Design
        {
            public const float Width = 560f;
            public const float Height = 340f;
            public const float Pad = 14f;
            public const float BtnH = 42f;
            public const float BarW = 532f;
            public const float BarH = 22f;
            /// <summary>
            /// Fixed standings capacity; the row arrays below are sized from it.
            /// </summary>
            public const int CtiRows = 8;
        }

        /// <summary>
        /// Theme colours come from Ep1Theme; the rest are fixed here.
        /// </summary>
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color CardBack = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color Good = new Color(0.50f, 0.90f, 0.52f);
        private static readonly Color RedInk = new Color(1.00f, 0.42f, 0.38f);
        private static readonly Color BlueInk = new Color(0.45f, 0.66f, 1.00f);
        private static readonly Color RedCard = new Color(0.28f, 0.08f, 0.08f, 1f);
        private static readonly Color BlueCard = new Color(0.07f, 0.11f, 0.28f, 1f);
        private static readonly Color BtnRed = new Color(0.55f, 0.26f, 0.24f, 1f);
        private static readonly Color BtnGrey = new Color(0.20f, 0.21f, 0.23f, 1f);
        private static readonly Color BarFill = new Color(0.24f, 0.55f, 0.85f, 1f);

        /// <summary>
        /// The single shared window, created by Ensure and cleared in OnDestroy.
        /// </summary>
        private static RanBattleLobbyWindow instance;

        private Mode mode;
        /// <summary>
        /// Last CTF phase seen here; 0 means not started, and the step from 0 to non-zero is what
        /// closes the match card.
        /// </summary>
        private byte lastCtfPhase;
        private GameObject queueGroup, matchGroup, ctiGroup;

        /// <summary>
        /// Widget references filled by the Build methods and read by the redraws and Update.
        /// </summary>
        private Text queueCountText, queueBarText, queueCountdownText, queueHintText;
        private RectTransform queueBarFill;
        private Image queueBarFillImage;

        private Text matchHeadline, matchTeamText, matchCountdownText;
        private Image myColCard, enemyColCard;
        private Text myColHeader, enemyColHeader, myColRoster, enemyColRoster;

        private Text ctiCountryText, ctiClockText;
        /// <summary>
        /// Parallel arrays indexed by standings row, filled in BuildCtiGroup.
        /// </summary>
        private readonly Text[] ctiRowName = new Text[Design.CtiRows];
        private readonly Text[] ctiRowPlayers = new Text[Design.CtiRows];
        private readonly Text[] ctiRowPoints = new Text[Design.CtiRows];
        private readonly Image[] ctiRowCard = new Image[Design.CtiRows];

    }
}
