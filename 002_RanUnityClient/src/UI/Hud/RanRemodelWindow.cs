/*
 * Runs the item remodel screen: a scrolling list of bag gear on the left and a bench on the right
 * where one item's options are shown, locked with a stamp card, rolled, and then kept or dropped.
 * ToggleFromMenu creates the single window, and BuildContent builds both panels and subscribes
 * Refresh to bag changes. Tapping a row, cycling a stamp or rolling sends a request through
 * SendRequest, which allows one request in flight until a reply arrives or five seconds pass.
 * Handle routes message 9751 to OnInfo, which parses the reply into benchGuid, cost, stamp state,
 * benchItem and rollWaiting. RedrawBench repaints the bench from that shared state alone, and
 * rolling and keeping first pass through confirmation dialogs built in AskRoll and OnDecide.
 */
using RanUnityClient.Network;
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanRemodelWindow : RanAtlasWindow
    {
        /// <summary>
        /// The single window. ToggleFromMenu creates it on first use and OnDestroy clears it;
        /// Handle discards replies while it is null.
        /// </summary>
        static RanRemodelWindow instance;

        /// <summary>
        /// Palette for the window. RowSel marks the list row whose guid equals benchGuid, and the
        /// button colours also act as state: SetFace in RedrawBench greys buttons that cannot act.
        /// </summary>
        static readonly Color PanelBack = Ep1Theme.Deep;
        static readonly Color CardBack = Ep1Theme.Panel;
        static readonly Color RowBack = Ep1Theme.Panel;
        static readonly Color RowSel = new Color(0.200f, 0.300f, 0.240f, 1f);
        static readonly Color TextOn = Ep1Theme.Light;
        static readonly Color TextDim = Ep1Theme.Muted;
        static readonly Color Gold = Ep1Theme.Gold;
        static readonly Color Good = new Color(0.500f, 0.900f, 0.520f);
        static readonly Color Bad = new Color(1.000f, 0.460f, 0.420f);
        static readonly Color BtnBlue = new Color(0.220f, 0.420f, 0.660f, 1f);
        static readonly Color BtnGreen = new Color(0.220f, 0.550f, 0.300f, 1f);
        static readonly Color BtnGrey = new Color(0.200f, 0.210f, 0.230f, 1f);

        /// <summary>
        /// Widgets for one gear row in the left list. Rows are pooled and reused by Refresh, so
        /// Guid and Rateless are rewritten on each pass rather than fixed when the row is built.
        /// </summary>
        sealed class RowUi
        {
            public RectTransform Root;
            public Image Back;
            public Image Icon;
            public Text Name;
            public RanHudButton Button;
            /// <summary>
            /// Bag guid of the item shown in this row; OnPick sends it as the first 8 bytes of the
            /// open request.
            /// </summary>
            public long Guid;
            public bool Rateless;   // nothing to remodel - greyed and refused
        }

        // One row per live option, carrying the option slot it shows. Tapping the
        // row anywhere toggles its lock; the star just shows the state.
        sealed class OptRow
        {
            public RectTransform Root;
            public Image Back;
            public Text Label;
            /// <summary>
            /// Star text, shown only while this row's slot is in fixPicks.
            /// </summary>
            public Text Lock;
            public RanHudButton Button;
            public int Index;   // slot in the bench item's option array
        }

        // Reference layout, in client pixels: a 250-wide scrolling list of gear on
        // the left, the 320-wide bench on the right, inside a 600 x 340 client.
        static class Design
        {
            public const float Width = 600f;
            public const float Height = 340f;
            public const float Pad = 10f;
            public const float ListW = 250f;
            public const float RowH = 44f;
            public const float RowIcon = 34f;
            /// <summary>
            /// The bench starts right after the list and its padding: Pad + ListW + Pad = 10 + 250
            /// + 10 = 270. Adding DetW gives 270 + 320 = 590, which leaves a 10 px margin inside
            /// the 600-wide client.
            /// </summary>
            public const float DetX = 270f;
            public const float DetW = 320f;
            public const float BtnH = 44f;
            public const float RatesW = 96f;
            /// <summary>
            /// OnShowRates centres the rates modal: x = (600 - 560) / 2 = 20 and y = (340 - 312) /
            /// 2 = 14.
            /// </summary>
            public const float RatesModalW = 560f;
            public const float RatesModalH = 312f;
            public const float RatesRowGap = 3f;
        }

        /// <summary>
        /// Kind of request in flight, stored in lastReq. OnInfo uses it to tell a Try reply, which
        /// puts a result on hold, from other replies, and RedrawBench uses it to pick the roll
        /// button's waiting label.
        /// </summary>
        enum Req
        {
            None = 0,
            Open = 1,
            Try = 2,
            Decide = 3,
        }

        RectTransform listContent;
        Image benchIcon;
        Text benchName;
        Text optionsText;
        Text costText;
        Text hintText;
        Text stampText;
        Image rollFace;
        Image keepFace;
        Image dropFace;
        Image ratesFace;
        Text rollLabel;
        Text keepLabel;
        Text dropLabel;
        Text ratesLabel;

        // The rates panel; closed before another one opens.
        RectTransform ratesOverlay;

        /// <summary>
        /// Guid of the item the server has on the bench, as of the last reply. Zero means nothing
        /// is placed, and then OnRoll, SwitchStamp and SendRoll do nothing.
        /// </summary>
        long benchGuid;
        /// <summary>
        /// Price from the last reply. costText shows it, and AskRoll compares it with
        /// GameSession.Money.
        /// </summary>
        long cost;
        /// <summary>
        /// Set from the reply's stamp byte: a nonzero value means a stamp is bound to the bench.
        /// </summary>
        bool hasStamp;
        /// <summary>
        /// Lock count the bound stamp allows. OnToggleFix uses it as the cap, and AskRoll requires
        /// exactly this many picks.
        /// </summary>
        int stampFixMax;
        /// <summary>
        /// True while a rolled result waits to be kept or dropped. It blocks picking items,
        /// toggling locks, cycling stamps and rolling again.
        /// </summary>
        bool rollWaiting;
        GameSession.OwnedItem benchItem;
        /// <summary>
        /// False until a reply carries an item record. Most bench drawing and the rates panel
        /// depend on it.
        /// </summary>
        bool benchItemValid;
        /// <summary>
        /// Stamp the player picked by cycling or by a dialog suggestion. Zero lets FindStampGuid
        /// fall back to the stamp with the highest lock count.
        /// </summary>
        long chosenStampGuid;
        /// <summary>
        /// Request sent and not yet answered; OnInfo resets it to None on any reply.
        /// </summary>
        Req lastReq;
        /// <summary>
        /// Unscaled time when lastReq was sent. Together with ReplyTimeout it decides Awaiting.
        /// </summary>
        float lastReqAt;
        const float ReplyTimeout = 5f;
        /// <summary>
        /// The Awaiting value at the last RedrawBench. Update compares against it to notice when
        /// the timeout runs out.
        /// </summary>
        bool awaitingDrawn;
        /// <summary>
        /// Copy of the bench item taken when a roll is sent. The keep dialog shows it as the old
        /// options.
        /// </summary>
        GameSession.OwnedItem preRoll;
        bool preRollValid;

        protected override string Title { get { return Tr.T("ปรับโฉมไอเทม"); } }
        /// <summary>
        /// Same size as Design.Width and Design.Height, which the Place rectangles in this window
        /// are laid out against.
        /// </summary>
        protected override Vector2 ClientSize { get { return new Vector2(600f, 340f); } }
        protected override float HeightFraction { get { return 0.80f; } }

        // An item can be remodelled when it carries a live option or is wearable gear.
        static bool HasRate(GameSession.OwnedItem it)
        {
            // Any slot with a nonzero Type counts, including types that OptText would not display.
            if (it.Options != null)
                for (int k = 0; k < it.Options.Length; k++)
                    if (it.Options[k].Type != 0) return true;
            RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
            // With no such slot, only type-0 items with a SuitSlot of 0 or more qualify. Refresh
            // marks the rest Rateless, and OnRoll refuses them.
            return data != null && data.TypeId == 0 && data.SuitSlot >= 0;
        }

        /// <summary>
        /// Builds the window on the top canvas the first time, then flips its visibility. Each
        /// opening clears the stamp choice and refreshes the list and the bench.
        /// </summary>
        public static void ToggleFromMenu()
        {
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            if (instance == null)
                instance = Create<RanRemodelWindow>(canvas);
            // Guards the case where Create returned null.
            if (instance == null) return;
            instance.Toggle();
            if (instance.IsOpen)
            {
                instance.chosenStampGuid = 0;   // re-opening the window starts a fresh choice
                instance.Refresh();
            }
        }

        /// <summary>
        /// Reuses the existing window's parent. Otherwise it picks the root canvas with the highest
        /// sortingOrder, so the window sits on the front-most root canvas. It returns null when
        /// there is no canvas, and ToggleFromMenu then does nothing.
        /// </summary>
        static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas c in canvases)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// Removes the Refresh handler added in BuildContent so the static event stops calling a
        /// destroyed window. It also clears the singleton so the next ToggleFromMenu builds a new
        /// window.
        /// </summary>
        void OnDestroy()
        {
            GameSession.ItemsChanged -= Refresh;
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Claims message 9751 even when no window exists, returning true so the caller treats it
        /// as handled. Every other type returns false.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != 9751u) return false;
            if (instance != null) instance.OnInfo(p);
            return true;
        }

        // Reply: action(byte) + bench guid(long) + cost(long) + stamp fix max(byte)
        // + item flag(byte), then the bench item record when flagged, then an
        // optional pending-result flag.
        void OnInfo(byte[] p)
        {
            // 19 bytes is the fixed header: 1 action + 8 guid + 8 cost + 1 stamp byte + 1 item
            // flag. Shorter packets are ignored entirely, and lastReq then stays set until the
            // timeout.
            if (p == null || p.Length < 19) return;
            int action = p[0];
            int o = 1;
            // BitConverter reads in the machine's byte order, so the server's layout must match
            // it.
            benchGuid = BitConverter.ToInt64(p, o); o += 8;
            cost = BitConverter.ToInt64(p, o); o += 8;
            int fixMax = p[o]; o++;
            bool header = p[o] != 0; o++;

            // Takes and clears the pending request first, so any well-formed reply releases
            // Awaiting. The saved kind is needed below to read an action-0 reply.
            Req req = lastReq;
            lastReq = Req.None;

            // Error replies without an item keep the bench as it was.
            bool keepBench = !header && (action == 3 || action == 4 || action == 6 || action == 9)
                && benchItemValid;
            // Stamp state is rewritten unless the bench is being kept and the byte is zero. For
            // example, action 3 with no item, a valid bench and fixMax 0 leaves hasStamp as it
            // was, while fixMax 2 would still set it.
            if (!keepBench || fixMax != 0)
            {
                stampFixMax = fixMax;
                hasStamp = fixMax != 0;
            }

            // Any reply that does not keep the bench invalidates the old item; it becomes valid
            // again only if a record follows.
            if (!keepBench) benchItemValid = false;

            GameSession.OwnedItem benchRecord;
            // o is passed by ref, so the pending-result byte below is read from wherever the
            // record reader leaves it.
            if (header && WorldNet.TryReadItemRecord(p, ref o, -1, out benchRecord))
            {
                benchItem = benchRecord;
                benchItemValid = true;
            }

            // Optional trailing byte: null when the packet ends here, otherwise true for nonzero.
            // When present, it overrides the inferred rollWaiting below.
            var pick = o >= p.Length ? (bool?)null : p[o] != 0;
            // Each known nonzero code writes a fixed localized hint. Action 0 and unknown codes
            // clear it.
            switch (action)
            {
                case 1: hintText.text = Tr.T("ไม่พบไอเทม"); break;
                case 2: hintText.text = Tr.T("ไอเทมนี้ปรับโฉมไม่ได้"); break;
                case 3: hintText.text = Tr.T("เงินไม่พอ"); break;
                case 4: hintText.text = Tr.T("มีผลสุ่มค้างอยู่ - เลือกเก็บหรือทิ้งก่อน"); break;
                case 5: hintText.text = Tr.T("โหมดนี้ยังไม่เปิด"); break;
                case 6: hintText.text = Tr.T("ไม่มีการ์ดปรับโฉมในกระเป๋า"); break;
                case 7: hintText.text = Tr.T("โชคร้าย! ไอเทมแตกสลายบนแท่นปรับโฉม"); break;
                case 8: hintText.text = Tr.T("ไอเทมชิ้นนี้ไม่มีออปชัน จึงปรับเรทไม่ได้"); break;
                case 9:
                    hintText.text = Tr.T("จำนวนช่องที่ล็อกไม่ตรงกับบัตรล็อก - ยังไม่ได้หักเงินหรือการ์ด");
                    break;
                default: hintText.text = string.Empty; break;
            }
            // Only action 0 gets the gold colour; every other code, including unknown ones, paints
            // the hint in Bad.
            hintText.color = action == 0 ? Gold : Bad;

            // The item broke and left the bench.
            if (action == 7)
            {
                // Clears the bench and the locks and returns before rollWaiting is inferred, so a
                // trailing flag is ignored for this code.
                benchGuid = 0;
                benchItemValid = false;
                rollWaiting = false;
                fixPicks.Clear();
                RedrawBench();
                return;
            }

            // Priority order. An explicit flag wins. Otherwise, a success reply means a result is
            // pending only if it answered a Try, and code 4 means one is already pending. Any
            // other code leaves rollWaiting unchanged.
            if (pick.HasValue)
                rollWaiting = pick.Value;
            else if (action == 0)
                rollWaiting = req == Req.Try;
            else if (action == 4)
                rollWaiting = true;

            // Replaces the red code-4 hint with a gold prompt to keep or drop, but only when
            // rollWaiting ended up true.
            if (action == 4 && rollWaiting)
            {
                hintText.text = Tr.T("มีผลสุ่มรอเลือกอยู่ - กด \"เก็บผลนี้\" หรือ \"ทิ้งผล\"");
                hintText.color = Gold;
            }
            RedrawBench();
        }

        // One request at a time, until the server answers or the wait times out.
        bool Awaiting { get { return lastReq != Req.None && Time.unscaledTime - lastReqAt < ReplyTimeout; } }

        /// <summary>
        /// Gate for the server requests in this window. While another request is in flight it
        /// refuses with a hint. Otherwise it records the kind and time before sending, then
        /// repaints so the buttons show the waiting state. Callers change local state only when it
        /// returns true.
        /// </summary>
        bool SendRequest(Req kind, NetMsgType type, byte[] body)
        {
            if (Awaiting)
            {
                Hint(Tr.T("กำลังรอเซิร์ฟตอบ... รอสักครู่แล้วกดใหม่"), Gold);
                return false;
            }
            lastReq = kind;
            lastReqAt = Time.unscaledTime;
            Send(type, body);
            RedrawBench();
            return true;
        }

        // Redraw when the answer times out with nothing having repainted the bench.
        void Update()
        {
            // Awaiting turns false by itself after ReplyTimeout seconds, with no event to report
            // it. Comparing with the last drawn value repaints once when it flips: a Try sent at t
            // = 10 with no reply is redrawn at t = 15, which restores the roll label.
            if (Awaiting != awaitingDrawn) RedrawBench();
        }

        /// <summary>
        /// Builds the background, then the list, then the bench, and subscribes Refresh so bag
        /// changes repopulate the list. It then fills the list once.
        /// </summary>
        protected override void BuildContent()
        {
            Image back = Place(Body,
                "Back",
                new Vector4(0f, 0f, 600f, 340f)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            // The background takes no raycasts; the list panel is the one that catches taps.
            back.raycastTarget = false;

            BuildList();
            BuildBench();

            GameSession.ItemsChanged += Refresh;
            Refresh();
        }

        /// <summary>
        /// Builds the scrollable gear list. A masked viewport holds a Content object whose height
        /// follows its rows through the layout group and the size fitter, and the ScrollRect
        /// scrolls that content vertically only.
        /// </summary>
        void BuildList()
        {
            RectTransform list = Place(Body,
                "List",
                new Vector4(Design.Pad, Design.Pad, Design.ListW,
                    Design.Height - Design.Pad * 2f));
            Image listBack = list.gameObject.AddComponent<Image>();
            listBack.color = CardBack;
            listBack.raycastTarget = true; // swallow clicks; otherwise they'd fall through to the world
            list.gameObject.AddComponent<RectMask2D>();

            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(list, false);
            listContent = content.GetComponent<RectTransform>();
            // Anchored and pivoted at the top, so growing content extends downward from the
            // viewport's top edge.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;

            VerticalLayoutGroup layoutGroup = content.AddComponent<VerticalLayoutGroup>();
            // Row spacing follows Scale, while the RectOffset padding stays at 3 unscaled pixels.
            layoutGroup.spacing = 3f * Scale;
            layoutGroup.padding = new RectOffset(3, 3, 3, 3);
            layoutGroup.childControlWidth = true;
            layoutGroup.childForceExpandWidth = true;
            layoutGroup.childControlHeight = true;
            layoutGroup.childForceExpandHeight = false;

            ContentSizeFitter f = content.AddComponent<ContentSizeFitter>();
            f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
            list.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the list from scrolling past either end.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
        }

        /// <summary>
        /// Builds the right panel, from top to bottom: icon and name, the stamp line with a tap
        /// area for cycling stamps, the options header and rates button, five lock rows, the cost,
        /// Roll, Keep and Drop, and a hint line. Coordinates are design pixels relative to the
        /// bench.
        /// </summary>
        void BuildBench()
        {
            RectTransform bench = Place(Body,
                "Bench",
                new Vector4(Design.DetX, Design.Pad, Design.DetW,
                    Design.Height - Design.Pad * 2f));
            Image benchBack = bench.gameObject.AddComponent<Image>();
            benchBack.color = CardBack;
            benchBack.raycastTarget = false;

            RectTransform iconRect = Place(bench,
                "Icon",
                new Vector4(10f, 10f, 48f, 48f));
            Image icon = iconRect.gameObject.AddComponent<Image>();
            icon.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            icon.raycastTarget = false;
            // Without the back sprite, the frame is drawn as half-transparent black.
            if (icon.sprite == null) icon.color = new Color(0f, 0f, 0f, 0.5f);
            // Item art goes on an inset child so the frame stays visible around it; RedrawBench
            // fills it.
            benchIcon = ArtChild(iconRect);

            benchName = TextAt(bench, "Name",
                new Vector4(68f, 12f, 242f, 26f), Tr.T("เลือกไอเทมทางซ้าย"),
                TextAnchor.MiddleLeft, TextOn);
            benchName.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(17f * Scale));
            benchName.fontStyle = FontStyle.Bold;
            WrapInside(benchName, 1);

            // Which stamp the next roll will bind, and how many remodel cards are held.
            stampText = TextAt(bench, "Stamp",
                new Vector4(68f, 38f, 242f, 15f), string.Empty,
                TextAnchor.MiddleLeft, Good);
            stampText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            WrapInside(stampText, 2);

            // Invisible hit-target over the stamp line: tapping it walks through
            // every stamp card in the bag.
            RectTransform stampHit = Place(bench,
                "StampHit",
                new Vector4(68f, 36f, 242f, 30f));
            // Fully transparent but raycast-enabled, so the area catches taps without drawing
            // anything over the stamp text.
            Image stampHitImg = stampHit.gameObject.AddComponent<Image>();
            stampHitImg.color = new Color(0f, 0f, 0f, 0f);
            stampHitImg.raycastTarget = true;
            RanHudButton stampBtn = stampHit.gameObject.AddComponent<RanHudButton>();
            stampBtn.Id = "remodel_stamp_cycle";
            stampBtn.Init(stampHitImg, null, null);
            stampBtn.Released += OnCycleStamp;

            // Header above the option rows. RedrawBench switches it between the current options
            // and a pending result, or an explanation when no slot displays.
            optionsText = TextAt(bench,
                "Opts",
                new Vector4(12f, 68f, 194f, 20f), string.Empty,
                TextAnchor.UpperLeft, TextDim);
            optionsText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            optionsText.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(optionsText, 1);

            (Image ratesBack, Text ratesLbl) = Button(bench, "Rates",
                new Vector4(212f, 66f, Design.RatesW, 22f),
                Tr.T("ดูอัตราสุ่ม"), BtnGrey, OnShowRates);
            // RedrawBench recolours this face blue only when the bench item has a known
            // random-option table.
            ratesFace = ratesBack;
            ratesLabel = ratesLbl;
            ratesLabel.fontSize = Mathf.Max(
                MinFont, Mathf.RoundToInt(12f * Scale));

            // Five fixed rows. RedrawBench fills them in order with only the slots that display
            // text, so Index is rewritten there and can differ from the row's position. Rows sit
            // 20 px apart from y = 90; the last ends at 90 + 4 × 20 + 19 = 189, just above the
            // cost line at 190.
            for (int i = 0; i < 5; i++)
            {
                OptRow o = new OptRow { Index = i };
                RectTransform row = Place(bench,
                    "Opt" + i,
                    new Vector4(12f, 90f + i * 20f, 296f, 19f));
                o.Root = row;
                o.Back = row.gameObject.AddComponent<Image>();
                o.Back.color = new Color(0f, 0f, 0f, 0f);
                o.Back.raycastTarget = true;
                o.Label = TextAt(row, "T",
                    new Vector4(0f, 0f, 268f, 19f), string.Empty,
                    TextAnchor.MiddleLeft, TextDim);
                o.Label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                WrapInside(o.Label, 1);
                o.Lock = TextAt(row, "Lock",
                    new Vector4(270f, 0f, 26f, 19f), "★",
                    TextAnchor.MiddleRight, Good);
                o.Lock.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
                o.Lock.gameObject.SetActive(false);
                o.Button = row.gameObject.AddComponent<RanHudButton>();
                o.Button.Id = "remodel_opt" + i;
                o.Button.Init(o.Back, null, null);
                // Captures the row object rather than the loop variable, so the handler reads
                // whatever Index RedrawBench has set last.
                OptRow captured = o;
                o.Button.Released += delegate { OnToggleFix(captured.Index); }; // whole row = lock; star = state
                row.gameObject.SetActive(false); // only options the bench item actually has are shown
                optRows.Add(o);
            }

            costText = TextAt(bench,
                "Cost",
                new Vector4(12f, 190f, 296f, 22f), string.Empty,
                TextAnchor.MiddleLeft, Gold);
            costText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            WrapInside(costText, 1);

            // Roll sits at y = 218, and Keep and Drop share the next line at 270. Each is 144 wide
            // with an 8 px gap: 12 + 144 + 8 + 144 = 308 = 12 + 296, matching Roll's right edge.
            float btnY = 218f;
            float halfW = 144f;
            (rollFace, rollLabel) = Button(bench, "Roll",
                new Vector4(12f, btnY, 296f, Design.BtnH),
                Tr.T("สุ่มใหม่"), BtnBlue, OnRoll);
            btnY += 52f;
            (keepFace, keepLabel) = Button(bench, "Keep",
                new Vector4(12f, btnY, halfW, Design.BtnH),
                Tr.T("เก็บผลนี้"), BtnGreen, () => OnDecide(true));
            (dropFace, dropLabel) = Button(bench, "Drop",
                new Vector4(12f + halfW + 8f, btnY, halfW, Design.BtnH),
                Tr.T("ทิ้งผล"), BtnGrey, () => OnDecide(false));

            // The hint goes below the Keep/Drop line: 270 + 44 + 6 = 320.
            hintText = TextAt(bench,
                "Hint",
                new Vector4(12f, btnY + Design.BtnH + 6f, 296f, 20f),
                string.Empty, TextAnchor.MiddleCenter, Gold);
            hintText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            WrapInside(hintText, 1);
        }

        (Image, Text) Button(RectTransform parent,
                              string id,
                              Vector4 win,
                              string caption,
                              Color colour,
                              System.Action onClick)
        {
            // Builds a coloured tappable face with a centred bold label and an id prefixed with
            // remodel_. It returns both parts so RedrawBench can recolour the face and relabel the
            // text later.
            RectTransform rect = Place(parent, id, win);
            Image face = rect.gameObject.AddComponent<Image>();
            face.color = colour;
            face.raycastTarget = true;
            Text label = TextAt(rect, "L", new Vector4(0f, 0f, win.z, win.w), caption, TextAnchor.MiddleCenter, Color.white);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16f * Scale));
            label.fontStyle = FontStyle.Bold;
            RanHudButton b = rect.gameObject.AddComponent<RanHudButton>();
            b.Id = "remodel_" + id;
            b.Init(face, null, label);
            b.Released += delegate { onClick(); };
            return (face, label);
        }

        /// <summary>
        /// Adds a full-stretch Image inset 3 scaled pixels on each side. It starts disabled, and
        /// callers enable it only after assigning a non-null sprite.
        /// </summary>
        Image ArtChild(RectTransform icon)
        {
            GameObject glyph = new GameObject("Art", typeof(RectTransform), typeof(Image));
            glyph.transform.SetParent(icon, false);
            RectTransform g = glyph.GetComponent<RectTransform>();
            g.anchorMin = Vector2.zero;
            g.anchorMax = Vector2.one;
            g.offsetMin = new Vector2(3f * Scale, 3f * Scale);
            g.offsetMax = new Vector2(-3f * Scale, -3f * Scale);
            Image img = glyph.GetComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            img.enabled = false;
            return img;
        }

        /// <summary>
        /// Creates one pooled list row under listContent, with its height from a LayoutElement so
        /// the layout group stacks it. The id uses the pool size before Refresh adds the row,
        /// giving remodel_row0, remodel_row1 and so on.
        /// </summary>
        RowUi BuildRow()
        {
            GameObject row = new GameObject("R", typeof(RectTransform));
            row.transform.SetParent(listContent, false);
            RectTransform r = row.GetComponent<RectTransform>();
            LayoutElement le = row.AddComponent<LayoutElement>();
            le.preferredHeight = Design.RowH * Scale;

            RowUi ui = new RowUi { Root = r };
            ui.Back = row.AddComponent<Image>();
            ui.Back.color = RowBack;
            ui.Back.raycastTarget = true;

            RectTransform iconRect = Place(r, "Icon",
                new Vector4(5f, 5f, Design.RowIcon, Design.RowIcon));
            Image icon = iconRect.gameObject.AddComponent<Image>();
            icon.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            icon.raycastTarget = false;
            if (icon.sprite == null) icon.color = new Color(0f, 0f, 0f, 0.5f);
            ui.Icon = ArtChild(iconRect);
            ui.Name = TextAt(r, "N", new Vector4(46f, 0f, 196f, Design.RowH),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            ui.Name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            ui.Button = row.AddComponent<RanHudButton>();
            ui.Button.Id = "remodel_row" + rows.Count;
            ui.Button.Init(ui.Back, null, null);
            // Captures the row object, so a tap reports the Guid and Rateless that Refresh last
            // wrote into it.
            RowUi captured = ui;
            ui.Button.Released += delegate { OnPick(captured); };
            return ui;
        }

        // Tapping an option row locks or unlocks it, up to what the bound stamp allows.
        void OnToggleFix(int optionIndex)
        {
            // Locks are frozen while a result is pending, because they belong to the next roll.
            if (rollWaiting)
            {
                hintText.text = Tr.T("เลือกเก็บหรือทิ้งผลก่อน");
                hintText.color = Bad;
                return;
            }
            // Without a bound stamp no slot can be locked, so fixPicks stays empty.
            if (!hasStamp)
            {
                hintText.text = Tr.T("ต้องมีบัตรสแตมป์ถึงจะล็อกออปชันได้");
                hintText.color = Bad;
                return;
            }

            // Remove doubles as the toggle: a locked slot is unlocked with no cap check, and an
            // unlocked one is added only under the cap. With a 2-slot stamp and slots 0 and 3
            // locked, tapping slot 1 is refused until one of them is released.
            if (!fixPicks.Remove(optionIndex))
            {
                int fixMax = Mathf.Max(1, stampFixMax);
                if (fixPicks.Count >= fixMax)
                {
                    hintText.text = Tr.F("บัตรใบนี้ล็อกได้ {0} ช่อง - ปลดช่องเดิมก่อนถึงจะเลือกช่องใหม่ได้", fixMax);
                    hintText.color = Bad;
                    return;
                }
                fixPicks.Add(optionIndex);
            }

            RedrawBench();
        }

        /// <summary>
        /// Asks the server to place the tapped item on the bench with the current stamp. The bench
        /// itself changes only when the reply reaches OnInfo.
        /// </summary>
        void OnPick(RowUi row)
        {
            if (rollWaiting)
            {
                hintText.text = Tr.T("เลือกเก็บหรือทิ้งผลก่อน");
                hintText.color = Bad;
                return;
            }

            if (row.Rateless)
            {
                hintText.text = Tr.T("ไอเทมชิ้นนี้ไม่มีออปชัน จึงปรับเรทไม่ได้");
                hintText.color = Bad;
                return;
            }

            // Open body: item guid + stamp guid.
            long stampGuid = FindStampGuid();
            var openBody = new byte[16];
            System.Buffer.BlockCopy(BitConverter.GetBytes(row.Guid), 0, openBody, 0, 8);
            System.Buffer.BlockCopy(BitConverter.GetBytes(stampGuid), 0, openBody, 8, 8);
            if (!SendRequest(Req.Open, NetMsgType.NET_MSG_REMODEL_OPEN, openBody)) return;
            // Runs only after the request went out. It closes any open rates panel and drops the
            // locks, because slot indices referred to the previous item.
            CloseRates(); fixPicks.Clear();
        }

        /// <summary>
        /// Checks before the confirmation step: an empty bench, a pending result, a request in
        /// flight, or a known bench item with no rate each stop here, with a hint for the last
        /// three.
        /// </summary>
        void OnRoll()
        {
            if (benchGuid == 0) return;
            if (rollWaiting)
            {
                Hint(Tr.T("มีผลสุ่มรอเลือกอยู่ - กด \"เก็บผลนี้\" หรือ \"ทิ้งผล\" ก่อน"), Bad);
                return;
            }
            if (Awaiting)
            {
                Hint(Tr.T("กำลังรอเซิร์ฟตอบ... รอสักครู่แล้วกดใหม่"), Gold);
                return;
            }

            if (benchItemValid && !HasRate(benchItem))
            {
                hintText.text = Tr.T("ไอเทมชิ้นนี้ไม่มีออปชัน จึงปรับเรทไม่ได้");
                hintText.color = Bad;
                return;
            }
            AskRoll(); // roll asks first - see AskRoll
        }

        /// <summary>
        /// Confirms a roll: shows the cost, which options are locked or rerolled,
        /// the stamp state, a binding warning and the break chance, and blocks
        /// what the server would refuse.
        /// </summary>
        void AskRoll()
        {
            // With no parsed bench record there is nothing to summarise, so the roll is sent
            // without a dialog.
            if (!benchItemValid) { SendRoll(); return; }
            RanItemTable.Item data = RanItemTable.Get(benchItem.MainId, benchItem.SubId);
            // Items of type 44 counted by stack, the same count RedrawBench prints in the stamp
            // line.
            int cards = CountByType(44);
            int picks = fixPicks.Count;
            // cap is 0 without a bound stamp; otherwise it is the exact lock count the stamp
            // requires, at least 1.
            int cap = hasStamp ? Mathf.Max(1, stampFixMax) : 0;
            RanRandomOptionTable.Table table = data != null ? RanRandomOptionTable.Get(data.RandomOptName) : null;
            // destroyRate is 0 when the item or its table is unknown. The dialog then has no risk
            // line and may offer the skip setting.
            float destroyRate = table != null ? table.RateDestroy : 0f;

            var d = new RanConfirmDialog.Request
            {
                Title = Tr.T("ยืนยันปรับเรท"),
                Item = benchItem, ShowItem = true,
                Change = picks > 0
                    ? Tr.F("สุ่มออปชันใหม่ · ล็อกไว้ {0} ช่อง", picks)
                    : Tr.T("สุ่มออปชันใหม่ทั้งหมด"),
                ConfirmLabel = Tr.T("สุ่มเลย"),
                OnConfirm = SendRoll,
            };
            d.Line(Tr.F("ค่าปรับ <color=#FFD75C>{0:N0}</color> (มี {1:N0})  ·  ใช้การ์ดปรับเรท 1 ใบ (มี {2})",
                cost, GameSession.Money, cards));
            // Lists only slots that OptText displays, marking each as locked or to be rerolled.
            // opCount counts them and is compared with the stamp's cap below.
            int opCount = 0;
            if (benchItem.Options != null)
                for (int i = 0; i < benchItem.Options.Length; i++)
                {
                    string line = OptText(benchItem.Options[i]);
                    if (line == null) continue;
                    opCount++;
                    if (fixPicks.Contains(i)) d.Ok(Tr.F("ล็อก: {0}", line));
                    else d.Missing(Tr.F("จะถูกสุ่มใหม่: {0}", line));
                }

            var stamps = StampCards();
            string stampName = CurrentStampName();
            if (string.IsNullOrEmpty(stampName)) stampName = Tr.T("บัตรล็อก");
            // Exactly one stamp status line: a stamp in use with picks, a stamp bound but unused,
            // stamps in the bag but none bound, or no stamps at all.
            if (hasStamp && picks > 0)
                d.Line("<color=#7CE08A>" + Tr.F("ใช้ {0} (ล็อกได้ {1} ช่อง) · ล็อกแล้ว {2}/{1} · บัตรถูกใช้ 1 ใบ",
                    stampName, cap, picks) + "</color>");
            else if (hasStamp)
                d.Line("<color=#FFB35C>" + Tr.F("มี {0} (ล็อกได้ {1} ช่อง) แต่ยังไม่ได้เลือกช่องล็อก - รอบนี้ไม่ใช้บัตร",
                    stampName, cap) + "</color>");
            else if (stamps.Count > 0)
                d.Line("<color=#FFB35C>" + Tr.T("มีบัตรล็อกในกระเป๋า แต่ยังไม่ได้วางบนแท่น") + "</color>");
            else
                d.Line("<color=#9EA3AB>" + Tr.T("ไม่มีบัตรล็อก - ทุกออปชันจะถูกสุ่มใหม่") + "</color>");
            if (stamps.Count > 1)
                d.Line("<color=#9EA3AB>" + Tr.F("บัตรล็อกในกระเป๋า: {0}", StampSummary(stamps)) + "</color>");

            // Block reasons in priority order; only the first that applies is set. For example,
            // with 1 card, enough money, a 2-slot stamp and 1 pick, the last branch fires, and
            // with opCount 1 it reports that the item has too few options for that stamp.
            if (cards <= 0)
                d.BlockReason = Tr.T("ไม่มีการ์ดปรับเรทในกระเป๋า");
            else if (GameSession.Money < cost)
                d.BlockReason = Tr.F("เงินไม่พอ - ขาดอีก {0:N0}", cost - GameSession.Money);
            else if (picks > 0 && !hasStamp)
                d.BlockReason = Tr.T("ล็อกออปชันได้ต้องมีบัตรล็อกวางบนแท่น");
            else if (picks > 0 && picks != cap)
                d.BlockReason = opCount < cap
                    ? Tr.F("บัตรใบนี้ต้องล็อกครบ {0} ช่องพอดี แต่ไอเทมมีออปชันแค่ {1} ช่อง", cap, opCount)
                    : Tr.F("บัตรใบนี้ต้องล็อกครบ {0} ช่องพอดี (เลือกไว้ {1})", cap, picks);

            // A way out of the common stamp mismatches.
            if (cards > 0 && GameSession.Money >= cost)
            {
                // Wrong lock count: the dialog suggests the first bag stamp whose lock count
                // equals the current picks. Failing that, if the item has enough options, it
                // suggests tapping more slots. With 1 pick, a bound 2-slot stamp and a 1-slot
                // stamp in the bag, the suggestion switches to the 1-slot stamp.
                if (picks > 0 && hasStamp && picks != cap)
                {
                    foreach (var s in stamps)
                    {
                        if (s.Fix != picks) continue;
                        long guid = s.Guid;
                        d.SuggestLabel = Tr.F("สลับเป็นบัตรล็อก {0} ช่อง", picks);
                        d.OnSuggest = () => SwitchStamp(guid);
                        break;
                    }
                    if (d.OnSuggest == null && opCount >= cap)
                    {
                        d.SuggestLabel = Tr.T("เลือกช่องล็อกเพิ่ม");
                        d.OnSuggest = () => Hint(Tr.F("แตะออปชันที่จะล็อกให้ครบ {0} ช่อง แล้วกดสุ่มใหม่", cap), Gold);
                    }
                }
                else if (d.BlockReason == null && hasStamp && picks == 0 && opCount >= cap)
                {
                    // Stamp bound, no slots picked and nothing blocking: the suggestion only
                    // prints a hint saying how many slots to tap.
                    d.SuggestLabel = Tr.T("ใช้บัตรล็อก");
                    d.OnSuggest = () => Hint(Tr.F("แตะออปชันที่จะล็อก {0} ช่อง (★) แล้วกดสุ่มใหม่", cap), Gold);
                }
                else if (d.BlockReason == null && !hasStamp && stamps.Count > 0)
                {
                    // No stamp bound but stamps in the bag: the suggestion defaults to the first
                    // stamp, preferring the first whose lock count is from 1 up to opCount.
                    long guid = stamps[0].Guid;
                    foreach (var s in stamps)
                    {
                        if (s.Fix <= opCount && s.Fix > 0)
                        {
                            guid = s.Guid;
                            break;
                        }
                    }
                    d.SuggestLabel = Tr.T("วางบัตรล็อก");
                    d.OnSuggest = () => SwitchStamp(guid);
                }
            }

            // Rolling an unbound item with bound cards or a bound stamp binds it.
            bool bindWarned = false;
            // Checked only for an unbound bench item. Cards count as binding only when every held
            // card is bound, and the stamp counts only when locks are picked and the stamp
            // FindStampGuid resolves is bound.
            if (!benchItem.IsBound)
            {
                bool freeCard = false, boundCard = false;
                foreach (GameSession.OwnedItem it in GameSession.Bag)
                {
                    RanItemTable.Item cardData = RanItemTable.Get(it.MainId, it.SubId);
                    if (cardData == null || cardData.TypeId != 44 || it.Count <= 0) continue;
                    if (it.IsBound) boundCard = true;
                    else freeCard = true;
                }
                List<string> bound = new List<string>();
                if (!freeCard && boundCard) bound.Add(Tr.T("การ์ดปรับเรท"));
                if (hasStamp && picks > 0)
                {
                    long stampGuid = FindStampGuid();
                    foreach (GameSession.OwnedItem it in GameSession.Bag)
                    {
                        if (it.Guid == stampGuid && it.IsBound)
                        {
                            bound.Add(Tr.F("บัตรล็อก \"{0}\"", stampName));
                            break;
                        }
                    }
                }
                // Any binding source adds the two warning lines and sets bindWarned, which
                // withholds the skip-prompt setting below.
                if (bound.Count > 0)
                {
                    bindWarned = true;
                    d.Line("<color=#FF6B5E>" + Tr.F("สุ่มแล้ว \"{0}\" จะกลายเป็นผูกติดตัวทันที แม้กดทิ้งผล (เทรด ตั้งร้าน ฝากขาย ส่งจดหมายไม่ได้ ขาย NPC ได้)",
                        data != null ? data.Name : Tr.T("ไอเทม")) + "</color>");
                    d.Line("<color=#FFB35C>" + Tr.F("เพราะ {0} ที่ใช้เป็นของผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/กิจกรรม)",
                        string.Join(" + ", bound.ToArray())) + "</color>");
                }
            }

            // The dialog shows the risk and the danger style only when the table gives a break
            // chance above zero.
            if (destroyRate > 0f)
            {
                d.Risk = Tr.F("โอกาสไอเทมแตกหายถาวร {0}% (ค่าปรับและการ์ดไม่คืน)",
                    RanTextFormat.CutZero(destroyRate, 2));
                d.Danger = true;
            }

            d.Note = Tr.T("ผลสุ่มยังไม่ถูกบันทึกจนกว่าจะกด \"เก็บผลนี้\" · ค่าปรับ การ์ด และบัตรล็อกที่ใช้ไม่คืน");
            // Only a roll that cannot break the item and binds nothing may be silenced.
            if (destroyRate <= 0f && !bindWarned)
            {
                d.DontAskKey = "remodel_roll";
                d.DontAskLabel = Tr.T("การปรับเรทที่ไม่มีโอกาสแตก");
            }

            RanConfirmDialog.Show(d);
        }

        /// <summary>
        /// Unlike the direct hintText writes elsewhere, this returns quietly when the hint text has
        /// not been built.
        /// </summary>
        void Hint(string text, Color colour)
        {
            if (hintText == null) return;
            hintText.text = text;
            hintText.color = colour;
        }

        /// <summary>
        /// Re-sends the open request for the current bench item with another stamp. chosenStampGuid
        /// and the hint change only if the request went out, so a refused send keeps the old
        /// choice.
        /// </summary>
        void SwitchStamp(long stampGuid)
        {
            if (rollWaiting || benchGuid == 0) return;
            byte[] body = new byte[16];
            Buffer.BlockCopy(BitConverter.GetBytes(benchGuid), 0, body, 0, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(stampGuid), 0, body, 8, 8);
            if (!SendRequest(Req.Open, NetMsgType.NET_MSG_REMODEL_OPEN, body)) return;
            chosenStampGuid = stampGuid;
            Hint(Tr.T("วางบัตรล็อกแล้ว - ตรวจช่องล็อก (★) แล้วกดสุ่มใหม่"), Gold);
        }

        /// <summary>
        /// Type-73 bag items with a positive count, each with its name and its ReModel value as the
        /// lock count Fix. Bag order is kept, and AskRoll takes the first match from this list.
        /// </summary>
        static List<(long Guid, string Name, int Fix)> StampCards()
        {
            var list = new List<(long Guid, string Name, int Fix)>();
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                if (it.Count <= 0) continue;
                RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                if (data != null && data.TypeId == 73)
                    list.Add((it.Guid, data.Name, data.ReModel));
            }
            return list;
        }

        /// <summary>
        /// Groups stamps by lock count in ascending order. Fixes of 2, 1 and 2 give an entry for 1
        /// with x1, then an entry for 2 with x2, joined by commas.
        /// </summary>
        static string StampSummary(List<(long Guid, string Name, int Fix)> stamps)
        {
            SortedDictionary<int, int> byFix = new SortedDictionary<int, int>();
            foreach (var s in stamps)
            {
                int n;
                byFix.TryGetValue(s.Fix, out n);
                byFix[s.Fix] = n + 1;
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<int, int> kv in byFix)
                parts.Add(Tr.F("ล็อก {0} ช่อง x{1}", kv.Key, kv.Value));
            return string.Join(", ", parts.ToArray());
        }

        // One option as "name +value", or null when it shows nothing.
        static string OptText(GameSession.ItemOption op)
        {
            // Types outside 1 to 40 and values that scale to zero produce no text. Integer types
            // show the truncated absolute value; the others show a percentage trimmed to two
            // decimals. The sign comes first: a scaled -3.7 on an integer type becomes "-3".
            int type = op.Type;
            if (type <= 0 || type >= 41) return null;
            float value = RanRandomOptType.Read(type, op.Value) * RanItemScales.RandomOpt(type);
            if (value == 0) return null;
            string sign = value > 0 ? "+" : "-";
            sign += RanRandomOptType.IsInteger(type)
                ? Mathf.Abs((int)value).ToString()
                : RanTextFormat.CutZero(Mathf.Abs(value), 2) + "%";
            return RanGameWord.Get("ITEM_RANDOM_OPTION", type) + " " + sign;
        }

        /// <summary>
        /// Joins the displayed texts of the item's options with commas, or returns a fixed
        /// placeholder when none display. The keep dialog uses it for the old and new lines.
        /// </summary>
        static string OptSummary(GameSession.OwnedItem it)
        {
            List<string> parts = new List<string>();
            if (it.Options != null)
                foreach (GameSession.ItemOption op in it.Options)
                { string s = OptText(op); if (s != null) parts.Add(s); }
            return parts.Count == 0 ? Tr.T("(ไม่มีออปชัน)") : string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Body layout: an 8-byte bench guid, a mode byte that is 0 here, the lock count, then one
        /// byte per locked slot in HashSet enumeration order. Locks on slots 1 and 3 give 10 + 2 =
        /// 12 bytes.
        /// </summary>
        void SendRoll()
        {
            if (benchGuid == 0 || rollWaiting) return;
            // Body: bench guid + mode + lock count + the locked option slots.
            int n = fixPicks.Count;
            byte[] b = new byte[10 + n];
            Buffer.BlockCopy(BitConverter.GetBytes(benchGuid), 0, b, 0, 8);
            b[8] = 0;
            b[9] = (byte)n;
            int p = 10;
            foreach (int i in fixPicks) b[p++] = (byte)i;
            // The snapshot is taken before sending but stored only after SendRequest succeeds, so
            // a refused send keeps the earlier snapshot. OnDecide shows it as the old options.
            GameSession.OwnedItem preRollItem = benchItem;
            bool preRollAvail = benchItemValid;
            if (!SendRequest(Req.Try, NetMsgType.NET_MSG_REMODEL_TRY, b)) return;
            preRoll = preRollItem;
            preRollValid = preRollAvail;
        }

        /// <summary>
        /// Drop goes straight to the server. Keep first shows a dialog comparing the pre-roll
        /// snapshot with the bench item as last received.
        /// </summary>
        void OnDecide(bool keep)
        {
            if (Awaiting) { Hint(Tr.T("กำลังรอเซิร์ฟตอบ... รอสักครู่แล้วกดใหม่"), Gold); return; }
            if (!rollWaiting)
            {
                Hint(Tr.T("ยังไม่มีผลสุ่มให้เก็บ - กด \"สุ่มใหม่\" ก่อน"), Bad);
                return;
            }

            if (!keep)
            {
                Decide(false);
                return;
            }

            // Keeping overwrites the old options, so compare against the pre-roll snapshot.
            RanConfirmDialog.Request d = new RanConfirmDialog.Request
            {
                Title = Tr.T("เก็บผลปรับเรท"),
                Item = benchItem, ShowItem = true,
                Change = Tr.T("ออปชันเดิม → ผลสุ่มใหม่"),
                ConfirmLabel = Tr.T("เก็บผลนี้"),
                OnConfirm = () => Decide(true),
            };
            if (preRollValid) d.Line("<b>" + Tr.T("เดิม:") + "</b> " + OptSummary(preRoll));
            d.Line("<b><color=#7CE08A>" + Tr.T("ใหม่:") + "</color></b> " + OptSummary(benchItem));
            // A result with no live option is marked as danger and does not offer the skip-prompt
            // setting.
            if (!HasRate(benchItem))
            {
                d.Risk = Tr.T("ผลใหม่ไม่ติดออปชันเลย - เก็บแล้วจะปรับเรทชิ้นนี้อีกไม่ได้");
                d.Danger = true;
            }
            else
            {
                d.Note = Tr.T("ออปชันเดิมจะถูกแทนถาวร · ถ้าไม่ชอบ กด \"ทิ้งผล\" เพื่อคงของเดิม");
                d.DontAskKey = "remodel_keep";
                d.DontAskLabel = Tr.T("การเก็บผลปรับเรท");
            }
            RanConfirmDialog.Show(d);
        }

        /// <summary>
        /// Clears the pending result and the locks as soon as the decision is sent, without waiting
        /// for the reply, and repaints the bench.
        /// </summary>
        void Decide(bool keep)
        {
            if (!rollWaiting) return;
            if (!SendRequest(
                Req.Decide,
                NetMsgType.NET_MSG_REMODEL_DECIDE,
                new byte[] { (byte)(keep ? 1 : 0) }))
                return;

            rollWaiting = false;
            fixPicks.Clear();
            RedrawBench();
        }

        /// <summary>
        /// Drops the message quietly when no NetworkManager exists. SendRequest has already
        /// recorded the request, so Awaiting then lasts until the timeout.
        /// </summary>
        static void Send(NetMsgType type, byte[] body)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        // The chosen stamp if it is still in the bag, else the one that locks the most.
        long FindStampGuid()
        {
            // If the chosen guid is found but is no longer type 73, the search stops and falls
            // through to the best-stamp scan.
            if (chosenStampGuid != 0)
            {
                foreach (GameSession.OwnedItem it in GameSession.Bag)
                {
                    if (it.Guid != chosenStampGuid) continue;
                    RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                    if (data == null || data.TypeId != 73) break;
                    return chosenStampGuid;
                }
            }

            // The strict > keeps the first stamp among equal lock counts, and the method returns 0
            // when the bag holds none. Stamps with ReModel 1, 3, 3 resolve to the first 3.
            long best = 0;
            int bestFix = -1;
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                if (data == null || data.TypeId != 73) continue;
                if (data.ReModel > bestFix)
                {
                    bestFix = data.ReModel;
                    best = it.Guid;
                }
            }
            return best;
        }

        /// <summary>
        /// Moves to the next type-73 item in bag order, wrapping around.
        /// </summary>
        void OnCycleStamp()
        {
            if (rollWaiting)
            {
                hintText.text = Tr.T("เลือกเก็บหรือทิ้งผลก่อน");
                hintText.color = Bad;
                return;
            }
            if (Awaiting)
            {
                Hint(Tr.T("กำลังรอเซิร์ฟตอบ... รอสักครู่แล้วกดใหม่"), Gold);
                return;
            }

            List<long> guids = new List<long>();
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                if (data != null && data.TypeId == 73) guids.Add(it.Guid);
            }
            if (guids.Count <= 1)
            {
                hintText.text = guids.Count == 0
                    ? Tr.T("ไม่มีบัตรสแตมป์ในกระเป๋า")
                    : Tr.T("มีบัตรสแตมป์ใบเดียว ไม่มีใบอื่นให้เปลี่ยน");
                hintText.color = Bad;
                return;
            }

            // IndexOf returns -1 when the current choice is missing, and (-1 + 1) % n then picks
            // the first stamp. With three stamps and the second current, index 1 goes to 2; with
            // the third current, 2 wraps to 0.
            int at = guids.IndexOf(FindStampGuid());
            chosenStampGuid = guids[(at + 1) % guids.Count];
            // Locks are cleared on every switch, even when no item is on the bench.
            fixPicks.Clear();
            // With an item on the bench, the server is sent the new stamp. The local choice is
            // already stored whether or not SendRequest sends it.
            if (benchGuid != 0)
            {
                byte[] body = new byte[16];
                Buffer.BlockCopy(BitConverter.GetBytes(benchGuid), 0, body, 0, 8);
                Buffer.BlockCopy(BitConverter.GetBytes(chosenStampGuid), 0, body, 8, 8);
                SendRequest(Req.Open, NetMsgType.NET_MSG_REMODEL_OPEN, body);
            }
            RedrawBench();
        }

        /// <summary>
        /// Empty when no stamp resolves or its table entry is missing; callers then use a generic
        /// label.
        /// </summary>
        string CurrentStampName()
        {
            long guid = FindStampGuid();
            if (guid == 0) return string.Empty;
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                if (it.Guid != guid) continue;
                RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                return data != null ? data.Name : string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Sums the stack counts of matching items, counting each stack as at least 1, so a stack
        /// reporting 0 still adds one.
        /// </summary>
        static int CountByType(int typeId)
        {
            int n = 0;
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                if (data != null && data.TypeId == typeId)
                    n += Mathf.Max(1, it.Count);
            }
            return n;
        }

        /// <summary>
        /// Builds a centred modal for the bench item's random-option table: facts, an explanatory
        /// note, one scrolling row per table entry, and a Close button. Any earlier panel is closed
        /// first, so at most one is open.
        /// </summary>
        void OnShowRates()
        {
            CloseRates();
            if (!benchItemValid)
            {
                hintText.text = Tr.T("เลือกไอเทมก่อนถึงจะดูอัตราสุ่มได้");
                hintText.color = Bad;
                return;
            }

            RanItemTable.Item data = RanItemTable.Get(benchItem.MainId, benchItem.SubId);
            float modalW = Design.RatesModalW;
            float modalH = Design.RatesModalH;
            RectTransform rates = ModalOverlay("Rates",
                (Design.Width - modalW) * 0.5f, (Design.Height - modalH) * 0.5f,
                modalW, modalH, PanelBack, Gold, 0.55f);
            // Nothing more is built when ModalOverlay returns null.
            if (rates == null) return;
            ratesOverlay = rates;

            Text title = TextAt(rates, "Title", new Vector4(12f, 8f, modalW - 24f, 22f),
                Tr.T("อัตราสุ่มออปชัน"), TextAnchor.MiddleLeft, Gold);
            title.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16f * Scale));
            title.fontStyle = FontStyle.Bold;

            RanRandomOptionTable.Table table = data != null ? RanRandomOptionTable.Get(data.RandomOptName) : null;
            TextAt(rates, "Sub", new Vector4(12f, 30f, modalW - 24f, 18f),
                data != null ? data.Name : string.Empty, TextAnchor.MiddleLeft, TextOn).fontSize =
                Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            Text facts = TextAt(rates, "Facts", new Vector4(12f, 48f, modalW - 24f, 18f),
                string.Empty, TextAnchor.MiddleLeft, TextDim);
            facts.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            WrapInside(facts, 1);

            Text note = TextAt(rates, "Note", new Vector4(12f, 66f, modalW - 24f, 30f),
                string.Empty, TextAnchor.UpperLeft, TextDim);
            note.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            note.horizontalOverflow = HorizontalWrapMode.Wrap;
            WrapInside(note, 1);

            float listY = 96f;
            // The list fills the space between the note at y = 96 and the 46 px reserved for
            // Close: 312 - 96 - 46 = 170.
            float listH = modalH - listY - 46f;
            RectTransform list = Place(rates, "RatesList", new Vector4(12f, listY, modalW - 24f, listH));
            Image listBack = list.gameObject.AddComponent<Image>();
            listBack.color = CardBack;
            listBack.raycastTarget = true;
            list.gameObject.AddComponent<RectMask2D>();

            GameObject contentObj = new GameObject("Content", typeof(RectTransform));
            contentObj.transform.SetParent(list, false);
            RectTransform content = contentObj.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;

            VerticalLayoutGroup layoutGroup = contentObj.AddComponent<VerticalLayoutGroup>();
            layoutGroup.spacing = Design.RatesRowGap * Scale;
            layoutGroup.padding = new RectOffset(3, 3, 3, 3);
            layoutGroup.childControlWidth = true;
            layoutGroup.childForceExpandWidth = true;
            layoutGroup.childControlHeight = true;
            layoutGroup.childForceExpandHeight = false;

            ContentSizeFitter f = contentObj.AddComponent<ContentSizeFitter>();
            f.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = list.gameObject.AddComponent<ScrollRect>();
            list.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            // Row width leaves out the 12 px margins and the 3 px layout padding on each side: 560
            // - 24 - 6 = 530.
            float rowW = modalW - 24f - 6f;
            if (table == null)
            {
                facts.text = data != null && !string.IsNullOrEmpty(data.RandomOptName)
                    ? Tr.F("ตาราง: {0}", data.RandomOptName)
                    : string.Empty;
                // The note differs between no random-option data loaded at all and no table for
                // this particular item.
                note.text = RanRandomOptionTable.Count == 0
                    ? Tr.T("ยังไม่ได้ติดตั้งไฟล์ตารางสุ่มในเกม (Resources/Data/random_options.json) - จึงบอกอัตราไม่ได้")
                    : Tr.T("ไม่พบตารางสุ่มของไอเทมชิ้นนี้ในข้อมูลเกม - จึงบอกอัตราไม่ได้");
                note.color = Bad;
            }
            else
            {
                List<string> parts = new List<string>();
                parts.Add(Tr.F("ตาราง: {0}", table.Name));
                parts.Add(Tr.F("สุ่มได้สูงสุด {0} ออปชันต่อครั้ง", table.Cap(true)));
                if (table.MinGain > 0)
                    parts.Add(Tr.F("รับประกันอย่างน้อย {0} ออปชัน", table.MinGain));
                parts.Add(Tr.F("โอกาสไอเทมแตก {0}%", RanTextFormat.CutZero(table.RateDestroy, 2)));
                facts.text = string.Join("   ", parts.ToArray());

                note.text = Tr.T("โอกาสของแต่ละออปชันเป็นอิสระต่อกัน (ทอยแยกใบตามลำดับสุ่ม แล้วหยุดเมื่อได้ครบช่อง) จึงรวมกันไม่เท่ากับ 100% ส่วนเปอร์เซ็นต์ในบรรทัดช่วงค่าคือน้ำหนักของช่วงย่อย ซึ่งรวมกันได้ 100% ในออปชันนั้น");
                note.color = TextDim;

                // Most likely first, then by option type.
                List<RanRandomOptionTable.Bunch> bunches = new List<RanRandomOptionTable.Bunch>(table.For(true));
                // Sorts by descending Chance, with ties broken by ascending Type. Chances 5, 12
                // and 12 on types 7, 9 and 3 come out as type 3, type 9, type 7.
                bunches.Sort((x, y) =>
                {
                    int byChance = y.Chance.CompareTo(x.Chance);
                    return byChance != 0 ? byChance : x.Type.CompareTo(y.Type);
                });
                // An empty list still gets one red row, so the panel is not left blank.
                if (bunches.Count == 0)
                    BuildRateRow(content, rowW, Tr.T("ตารางนี้ไม่มีออปชันสำหรับการปรับโฉม"), string.Empty, string.Empty, Bad);
                else
                    foreach (RanRandomOptionTable.Bunch b in bunches)
                        BuildRateRow(content, rowW, b);
            }

            // Close is centred horizontally at x = (560 - 120) / 2 = 220, and sits 8 px above the
            // bottom at y = 312 - 32 - 8 = 272.
            float closeW = 120f;
            float closeH = 32f;
            RectTransform close = Place(rates, "Close",
                new Vector4((modalW - closeW) * 0.5f, modalH - closeH - 8f, closeW, closeH));
            Image closeFace = close.gameObject.AddComponent<Image>();
            closeFace.color = BtnGrey;
            closeFace.raycastTarget = true;
            Text closeLabel = TextAt(close, "L", new Vector4(0f, 0f, closeW, closeH),
                Tr.T("ปิด"), TextAnchor.MiddleCenter, Color.white);
            closeLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            closeLabel.fontStyle = FontStyle.Bold;
            RanHudButton closeBtn = close.gameObject.AddComponent<RanHudButton>();
            closeBtn.Id = "remodel_rates_close";
            closeBtn.Init(closeFace, null, closeLabel);
            closeBtn.Released += CloseRates;
        }

        /// <summary>
        /// Called before a new panel opens, after an item is picked, when the bench empties, and by
        /// the Close button.
        /// </summary>
        void CloseRates()
        {
            CloseModalOverlay(ref ratesOverlay);
        }

        /// <summary>
        /// Formats one table entry. It shows the option name (or a numbered label when no word
        /// exists), the value range, and the chance as a percentage. Below that comes an
        /// even-spread note or each tier's weight and range; a tier Chance is a fraction, so 0.25
        /// is multiplied to 25 before its range.
        /// </summary>
        void BuildRateRow(RectTransform content, float rowW, RanRandomOptionTable.Bunch b)
        {
            string name = RanGameWord.GetOrNull("ITEM_RANDOM_OPTION", b.Type);
            if (string.IsNullOrEmpty(name)) name = Tr.F("ออปชัน #{0}", b.Type);

            string head = name + "   <color=#c8e6c9>"
                + RanRandomOptionTable.FormatRange(b.Type, b.Lo, b.Hi) + "</color>";
            string pct = RanTextFormat.CutZero(b.Chance, 2) + "%";

            string tiers;
            if (b.Tiers == null || b.Tiers.Length == 0)
                tiers = Tr.T("ช่วงค่า: สุ่มทั่วช่วงเท่า ๆ กัน");
            else
            {
                StringBuilder sb = new StringBuilder(Tr.T("ช่วงค่า: "));
                for (int i = 0; i < b.Tiers.Length; i++)
                {
                    if (i > 0) sb.Append("   ");
                    RanRandomOptionTable.Tier t = b.Tiers[i];
                    sb.Append(RanTextFormat.CutZero(t.Chance * 100f, 2))
                      .Append("% → ")
                      .Append(RanRandomOptionTable.FormatRange(b.Type, t.Lo, t.Hi));
                }
                tiers = sb.ToString();
            }

            BuildRateRow(content, rowW, head, pct, tiers, TextOn);
        }

        // Header + tiers under it, measured not fixed: tiers has no length cap.
        void BuildRateRow(
            RectTransform content, float rowW,
            string head, string pct, string tiers, Color headColour)
        {
            // One list row with the header and chance on top and the tier text under it. Its
            // height is measured from the text, so long tier lists push later rows down instead of
            // overlapping them.
            GameObject rowObj = new GameObject("Rate", typeof(RectTransform));
            rowObj.transform.SetParent(content, false);
            RectTransform rr = rowObj.GetComponent<RectTransform>();
            LayoutElement le = rowObj.AddComponent<LayoutElement>();
            Image host = rowObj.AddComponent<Image>();
            host.color = RowBack; host.raycastTarget = false;

            const float pctW = 74f;
            const float pad = 8f;
            Text h = TextAt(rr, "H", new Vector4(pad, 2f, rowW - pad * 2f - pctW, 18f),
                head, TextAnchor.MiddleLeft, headColour);
            h.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            // The header overflows horizontally instead of wrapping, so it stays on one line.
            h.horizontalOverflow = HorizontalWrapMode.Overflow;

            if (!string.IsNullOrEmpty(pct))
            {
                Text p = TextAt(rr, "P", new Vector4(rowW - pad - pctW, 2f, pctW, 18f),
                    pct, TextAnchor.MiddleRight, Gold);
                p.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                p.fontStyle = FontStyle.Bold;
            }

            float contentH = 0f;
            if (!string.IsNullOrEmpty(tiers))
            {
                Text t = TextAt(rr, "T", new Vector4(pad * 2f, 20f, rowW - pad * 3f, 15f),
                    tiers, TextAnchor.UpperLeft, TextDim);
                t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
                t.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Vertical overflow is allowed, and the row is then sized to preferredHeight, so
                // the text stays inside its row.
                t.verticalOverflow = VerticalWrapMode.Overflow;
                contentH = Mathf.Max(15f * Scale, t.preferredHeight) + 5f * Scale;
            }

            // Height is 21 scaled px for the header plus the tier block. For example, at Scale 1 a
            // tier text measuring 26 px gives 21 + 26 + 5 = 52, while a row without tiers stays at
            // 21.
            le.preferredHeight = 21f * Scale + contentH;
        }

        /// <summary>
        /// Rebuilds the gear list from the bag, keeping type-0 items that have a random-option
        /// table and are not wrapped, in bag order. Rows are added on demand and never removed from
        /// the pool; extras are hidden. It runs on open and on each ItemsChanged, and does nothing
        /// while the window is closed.
        /// </summary>
        void Refresh()
        {
            if (!IsOpen || listContent == null) return;
            shown.Clear();
            foreach (GameSession.OwnedItem it in GameSession.Bag)
            {
                RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                if (data == null || data.TypeId != 0 ||
                    !data.HasRandomOptionTable ||
                    it.IsWrapped) continue;
                shown.Add(it);
            }
            while (rows.Count < shown.Count) rows.Add(BuildRow());
            for (int i = 0; i < rows.Count; i++)
            {
                RowUi r = rows[i];
                if (i >= shown.Count) { r.Root.gameObject.SetActive(false); continue; }
                GameSession.OwnedItem it = shown[i];
                RanItemTable.Item data = RanItemTable.Get(it.MainId, it.SubId);
                r.Root.gameObject.SetActive(true);
                r.Guid = it.Guid;
                r.Icon.sprite = data != null ? data.Icon : null;
                r.Icon.enabled = r.Icon.sprite != null;
                RanItemPeek.Set(r.Icon, it);
                // Rateless rows stay in the list but are dimmed, and OnPick refuses them.
                r.Rateless = !HasRate(it);
                string name = data != null ? data.Name : "(" + it.MainId + "," + it.SubId + ")";
                r.Name.text = r.Rateless ? name + "  <size=10>" + Tr.T("(ไม่มีออปชัน)") + "</size>" : name;
                r.Name.color = r.Rateless ? TextDim
                    : data != null ? RanItemColors.Rank(data.Level)
                    : TextDim;
                // The row highlight is set only here, from benchGuid as of this pass.
                r.Back.color = it.Guid == benchGuid ? RowSel
                    : r.Rateless ? new Color(0.085f, 0.090f, 0.100f, 1f)
                    : RowBack;
            }

            // The bench may be unchanged and the bag just shrank.
            RedrawBench();
        }

        /// <summary>
        /// Repaints the bench purely from state (benchItem, rollWaiting, fixPicks, hasStamp, cost,
        /// Awaiting) without sending anything, so any handler can call it after changing state. It
        /// records the Awaiting value it drew for Update.
        /// </summary>
        void RedrawBench()
        {
            if (benchName == null) return;
            bool awaiting = Awaiting;
            awaitingDrawn = awaiting;

            // With no valid item it blanks the texts, greys all four buttons, hides the option
            // rows and closes the rates panel.
            if (!benchItemValid)
            {
                benchIcon.enabled = false;
                benchName.text = Tr.T("เลือกไอเทมทางซ้าย");
                optionsText.text = string.Empty;
                costText.text = string.Empty;
                stampText.text = string.Empty;
                SetFace(rollFace, BtnGrey);
                SetFace(keepFace, BtnGrey);
                SetFace(dropFace, BtnGrey);
                if (ratesFace != null) SetFace(ratesFace, BtnGrey);
                foreach (OptRow o in optRows) o.Root.gameObject.SetActive(false);
                CloseRates();
                return;
            }

            RanItemTable.Item data = RanItemTable.Get(benchItem.MainId, benchItem.SubId);
            benchIcon.sprite = data != null ? data.Icon : null;
            benchIcon.enabled = benchIcon.sprite != null;
            RanItemPeek.Set(benchIcon, benchItem);
            benchName.text = data != null ? data.Name : "(" + benchItem.MainId + "," + benchItem.SubId + ")";
            benchName.color = data != null ? RanItemColors.Rank(data.Level) : TextOn;

            int cards = CountByType(44);
            int stamps = CountByType(73);
            string stampName = CurrentStampName();
            string stampLine = string.Empty;
            // The stamp line comes first when a stamp is bound or several are held; the card count
            // always follows. The colour follows the card count alone.
            if (hasStamp)
            {
                stampLine = Tr.F("★ {0} - ล็อกได้ {1} ช่อง (เลือกแล้ว {2}) แตะออปชันเพื่อล็อก",
                    string.IsNullOrEmpty(stampName) ? Tr.T("บัตรสแตมป์") : stampName,
                    Mathf.Max(1, stampFixMax), fixPicks.Count);
                if (stamps > 1)
                    stampLine += "\n" + Tr.F("(ถือบัตรสแตมป์ {0} ใบ - แตะบรรทัดนี้เพื่อสลับใบ)", stamps);
                stampLine += "\n";
            }
            else if (stamps > 1)
                stampLine = Tr.F("(ถือบัตรสแตมป์ {0} ใบ - แตะเพื่อเลือกใบ)", stamps) + "\n";
            stampText.text = stampLine + Tr.F("การ์ดปรับโฉม: {0} ใบ", cards);
            stampText.color = cards > 0 ? Good : Bad;

            optionsText.text = rollWaiting ? Tr.T("<b>ผลสุ่มใหม่:</b>") : Tr.T("<b>ออปชันปัจจุบัน:</b>");
            optionsText.color = rollWaiting ? Good : TextDim;

            int used = 0;
            if (benchItem.Options != null)
            {
                // Fills rows in option order, skips slots with no display text, and stops after
                // five rows. Each row's Index is set to the real slot, so locks refer to option
                // positions: options [A, empty, B] fill row 0 with slot 0 and row 1 with slot 2.
                for (int i = 0; i < benchItem.Options.Length && used < optRows.Count; i++)
                {
                    string line = OptText(benchItem.Options[i]);
                    if (line == null) continue;
                    OptRow row = optRows[used++];
                    row.Index = i;
                    row.Root.gameObject.SetActive(true);
                    bool locked = fixPicks.Contains(i);
                    row.Label.text = "• " + line;
                    // A pending result colours every row Good; otherwise locked rows are gold and
                    // the rest dim.
                    row.Label.color = rollWaiting ? Good : locked ? Gold : TextDim;
                    row.Lock.gameObject.SetActive(locked);
                    row.Back.color = locked ? new Color(0.25f, 0.22f, 0.1f, 0.55f) : new Color(0f, 0f, 0f, 0f);
                }
            }
            for (int i = used; i < optRows.Count; i++)
                optRows[i].Root.gameObject.SetActive(false);

            // When no slot displays, the header explains why instead of listing rows. The wording
            // changes when the empty result is a pending roll.
            if (used == 0 && !rollWaiting)
            {
                optionsText.text = Tr.T("<b>ยังไม่มีออปชัน</b> - ชิ้นที่ไม่มีออปชันปรับเรทไม่ได้");
                optionsText.color = Bad;
            }
            else if (used == 0 && rollWaiting)
            {
                optionsText.text = Tr.T("<b>ผลสุ่มใหม่: ไม่ติดออปชันเลย</b> - ถ้าเก็บผลนี้ จะปรับเรทอีกไม่ได้");
                optionsText.color = Bad;
            }

            RanRandomOptionTable.Table table = data != null ? RanRandomOptionTable.Get(data.RandomOptName) : null;
            float destroyRate = table != null ? table.RateDestroy : 0f;
            // The cost line is empty when cost is 0. The break chance is added only when the table
            // gives one above zero.
            costText.text = cost > 0
                ? Tr.F("ค่าปรับโฉม {0:N0}", cost)
                    + (destroyRate > 0f
                        ? "  <color=#ff7a6a>" + Tr.F("(โอกาสไอเทมแตก {0}%)", RanTextFormat.CutZero(destroyRate, 2)) + "</color>"
                        : string.Empty)
                : string.Empty;

            if (ratesFace != null)
                SetFace(ratesFace, table != null ? BtnBlue : BtnGrey);
            // Roll is blue only when nothing is in flight, nothing is pending and the item has a
            // rate. Keep and Drop light up only with a pending result and no request in flight.
            // Colour is the only signal here; the handlers repeat these checks.
            SetFace(rollFace, awaiting || rollWaiting || !HasRate(benchItem) ? BtnGrey : BtnBlue);
            SetFace(keepFace, !awaiting && rollWaiting ? BtnGreen : BtnGrey);
            SetFace(dropFace, !awaiting && rollWaiting ? new Color(0.45f, 0.28f, 0.28f, 1f) : BtnGrey);
            // While waiting, the label shows rolling for a Try request and a generic wait for
            // others. Otherwise it shows the pending state or the normal roll caption.
            rollLabel.text = awaiting
                ? (lastReq == Req.Try ? Tr.T("กำลังสุ่ม...") : Tr.T("รอสักครู่..."))
                : rollWaiting ? Tr.T("รอเลือกผล") : Tr.T("สุ่มใหม่");
        }

        /// <summary>
        /// Uses the button's own SetFaceColor when the face carries a RanHudButton; otherwise it
        /// tints the Image directly.
        /// </summary>
        static void SetFace(Image face, Color colour)
        {
            if (face == null) return;
            RanHudButton button = face.GetComponent<RanHudButton>();
            if (button != null)
            {
                button.SetFaceColor(colour);
                return;
            }
            face.color = colour;
        }

        /// <summary>
        /// Pool of list rows; only Refresh adds to it.
        /// </summary>
        readonly List<RowUi> rows = new List<RowUi>();
        /// <summary>
        /// Items that passed the list filter at the last Refresh, aligned with rows by index.
        /// </summary>
        readonly List<GameSession.OwnedItem> shown = new List<GameSession.OwnedItem>();
        /// <summary>
        /// Option slot indices chosen for locking. It is cleared on picking an item, switching
        /// stamp, deciding, or the item breaking, and its Count is the lock count SendRoll sends.
        /// </summary>
        readonly HashSet<int> fixPicks = new HashSet<int>();
        /// <summary>
        /// The five bench option rows, built once in BuildBench and refilled by RedrawBench.
        /// </summary>
        readonly List<OptRow> optRows = new List<OptRow>();
    }
}
