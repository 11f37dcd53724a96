/*
 * Builds and drives a post box window with three panes. The left pane lists inbox rows, the right
 * pane reads the selected post, and the compose pane replaces both when writing. Every action
 * becomes a request through RanPostClient, and the window redraws when that client raises inbox,
 * read, send, name-check, take, return or delete events, which OnEnable subscribes to and
 * OnDisable removes. Most actions need the box opened on the server first, and NoticeNeedBox
 * answers when it is not. The shared state is the shown post id, the compose form's recipient,
 * attachment and money, and the latest request id, which filters out stale replies.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud {
    /// Post box. A post box in town opens the list; the post box ticket opens it
    /// anywhere. The server keeps the posts.
    public sealed class RanPostBoxWindow : RanAtlasWindow {
        /// <summary>
        /// Uses the game's own word for the post box when the table has it, otherwise a fixed Thai
        /// or English label.
        /// </summary>
        protected override string Title {
            get { return RanGameWord.GetOrNull("POSTBOX_BUTTON") ?? Tr.Pick("จดหมาย", "Mail"); }
        }

        protected override Vector2 ClientSize {
            get { return new Vector2(Design.Width, Design.Height); }
        }

        protected override float HeightFraction {
            get { return 0.88f; }
        }

        protected override float FillScale {
            get { return 1.72f; }
        }

        /// <summary>
        /// Layout numbers shared by every pane. Width, Height, ListW and RowH are mutable statics,
        /// so Fit must run before any pane is built, and every window instance shares whatever the
        /// last Fit produced.
        /// </summary>
        private static class Design {
            public static float Width = 900f;
            public static float Height = 470f;
            /// <summary>
            /// Order matters here: RowH reads BottomY, which reads Height, so Height must be set
            /// first. For a client of 800 by 400, Width is 800 and Height is 400. ListW is 352
            /// clamped up to 400, BottomY is 400 - 38 - 8 = 354, and RowH is floor((354 - 16) / 9)
            /// = 37.
            /// </summary>
            public static void Fit(UnityEngine.Vector2 client) {
                Width = Mathf.Max(760f, client.x);
                Height = Mathf.Max(360f, client.y);
                ListW = Mathf.Clamp(Width * 0.44f, 400f, 560f);
                RowH = Mathf.Floor(((BottomY - 8f) - 8f) / RowsShown);
            }
            public static float RowH = 40f;
            public static float ListW = 400f;

            public const float RowY = 8f;
            public const float RowsShown = 9f;
            /// <summary>
            /// Top edge of the bottom button row: one button height plus an 8 margin above the
            /// window's bottom edge.
            /// </summary>
            public static float BottomY { get { return Height - ButtonH - 8f; } }
            public const float ButtonW = 140f;
            public const float ButtonH = 38f;
            public const float FieldH = 34f;
            public const float BagCell = 46f;
            public const float BagPitch = 50f;
            public const float BagCols = 6f;
            public const float BagRows = 3f;
            public const float BagPageW = 44f;
            public const float BagPageH = 22f;
            public const float BagPagePitch = 48f;

            public static float RightX { get { return ListW; } }
            public static float RightW { get { return Width - ListW; } }
            /// <summary>
            /// Width of each of the four inbox buttons: the list width minus both 12 margins and
            /// the 8 gaps between buttons (rounded here as 24 + 24), split four ways. A 400 list
            /// gives (400 - 48) / 4 = 88.
            /// </summary>
            public static float SmallW { get { return (ListW - 24f - 24f) / 4f; } }
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        /// <summary>
        /// Colour of the dot shown on inbox rows whose state is 0.
        /// </summary>
        private static readonly Color Unread = new Color(0.55f, 0.95f, 1f);

        private static readonly Color SlotBack = Ep1Theme.Deep;
        private static readonly Color SlotEdge = Ep1Theme.CopperDeep;
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);
        private static readonly Color PageTabActive = Ep1Theme.CopperDeep;
        private static readonly Color PageTabOff = Ep1Theme.Panel;

        /// <summary>
        /// Fit runs first so every pane is sized from the current client area. The inbox pane is
        /// shown last, so the window always opens on the list.
        /// </summary>
        protected override void BuildContent() {
            Design.Fit(Client);
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanBagGrid.Outline(back, PanelEdge);
            BuildInboxPane();
            BuildReadPane();
            BuildComposePane();
            // One keypad modal is shared by the money attachment and the item split count.
            numpad = new RanNumpadModal(Body, Client, Scale, Font, null);
            // Closing the window also tells the server to close the box.
            Closed += RanPostClient.SendBoxClose;
            ShowPane(inboxPane);
        }

        // INBOX PANE

        private RectTransform inboxPane;
        private Text hintText;
        /// <summary>
        /// Exactly nine row widgets, matching RowsShown. Redraw fills them from the first nine
        /// inbox entries and hides the rest.
        /// </summary>
        private readonly InboxRowUi[] rowUis = new InboxRowUi[9];

        /// <summary>
        /// Widgets for one inbox row: the unread dot, the sender-and-title line and the date.
        /// </summary>
        private sealed class InboxRowUi {
            public RectTransform Root;
            public Text Dot;
            public Text Text;
            public Text Date;
        }

        private void BuildInboxPane() {
            inboxPane = Place(Body, "Inbox", new Vector4(0f, 0f, Design.ListW, Design.Height));
            for (int i = 0; i < rowUis.Length; i++) {
                InboxRowUi ui = new InboxRowUi();
                // Rows stack from RowY at RowH pitch, with 4 pixels trimmed off each height as a
                // gap. With RowH 37, row 2 starts at 8 + 74 = 82.
                ui.Root = Place(inboxPane, "Row" + i, new Vector4(12f, Design.RowY + (i * Design.RowH), Design.ListW - 24f, Design.RowH - 4f));
                Image back = ui.Root.gameObject.AddComponent<Image>();
                back.color = RowBack;
                back.raycastTarget = true;
                RanBagGrid.Outline(ui.Root, SlotEdge);

                ui.Dot = Line(ui.Root, "Dot", 6f, 0f, 22f, Design.RowH - 4f, "●", TextAnchor.MiddleCenter, Unread, 12);
                ui.Text = Line(ui.Root, "Text", 32f, 0f, Design.ListW - 24f - 108f, Design.RowH - 4f, string.Empty, TextAnchor.MiddleLeft, TextOn, 12);
                ui.Date = Line(ui.Root, "Date", Design.ListW - 24f - 104f, 0f, 96f, Design.RowH - 4f, string.Empty, TextAnchor.MiddleRight, TextOff, 10);

                // The loop index is copied so each button's closure keeps its own row number
                // instead of the loop variable.
                int captured = i;
                RanHudButton btn = ui.Root.gameObject.AddComponent<RanHudButton>();
                btn.Id = "post_row" + i;
                btn.Init(back, null, ui.Text);
                btn.Released += () => OnRowTapped(captured);

                rowUis[i] = ui;
            }
            // The hint sits in the list area and is only made visible by Redraw while the box is
            // not open on the server.
            hintText = Line(inboxPane, "Hint", 12f, Design.Height * 0.3f, Design.ListW - 24f, 140f, BaseHint, TextAnchor.UpperCenter, Gold, 13);
            hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), inboxPane, "Compose", new Vector4(12f, Design.BottomY, Design.SmallW, Design.ButtonH), RanGameWord.GetOrNull("POSTBOX_PAGE_SEND_BUTTON") ?? Tr.Pick("เขียน", "Write"), ButtonTint, OnComposePressed);
            // Refresh asks the server for the list only when the box is open, since a list request
            // without it cannot fill anything.
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), inboxPane, "Refresh", new Vector4(12f + Design.SmallW + 8f, Design.BottomY, Design.SmallW, Design.ButtonH), RanGameText.GetOrNull("POSTBOX_TOOLTIP_RECEIVE_REFRESH") ?? Tr.Pick("รีเฟรช", "Refresh"), ButtonTint, delegate { if (RanPostClient.BoxOpened) { RanPostClient.SendListReq(); } else { NoticeNeedBox(); } });
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), inboxPane, "TakeAll", new Vector4(12f + ((Design.SmallW + 8f) * 2f), Design.BottomY, Design.SmallW, Design.ButtonH), Tr.T("รับทั้งหมด"), ButtonTint, OnTakeAllPressed);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), inboxPane, "DeleteAll", new Vector4(12f + ((Design.SmallW + 8f) * 3f), Design.BottomY, Design.SmallW, Design.ButtonH), Tr.T("ลบทั้งหมด"), ButtonTint, OnDeleteAllPressed);
        }

        // A mistaken tap on the conspicuous "delete all" button must not be fatal.
        // First tap arms it for four seconds, the second one sends the deletion.
        // Only posts with nothing left to take are swept.
        private float deleteAllArmedUntil;
        /// <summary>
        /// The single-post delete arms for one post id, so arming one post and then pressing delete
        /// on another arms again instead of deleting.
        /// </summary>
        private long deleteOneArmedId;
        private float deleteOneArmedUntil;

        /// <summary>
        /// A post still owes something while its item is untaken or its money is positive and
        /// untaken. Both deletes refuse such posts.
        /// </summary>
        private static bool HasPending(RanPostClient.PostRow row) {
            return (row.HasItem && !row.ItemTaken) || (row.AttachMoney > 0 && !row.MoneyTaken);
        }

        /// <summary>
        /// Sends one take request per post that still owes something and counts what was sent and
        /// what had to stay behind.
        /// </summary>
        private void OnTakeAllPressed() {
            if (!RanPostClient.BoxOpened) { NoticeNeedBox(); return; }
            // The server refuses an attachment over its free cells. The client knows
            // the free cells, so the overflow is not sent and the player is told how many stay behind.
            int free = Mathf.Max(0, GameSession.UsableCells - GameSession.Bag.Count);
            int taken = 0;
            int overflow = 0;
            // Every post with something still owed is taken, including ones already read.
            foreach (RanPostClient.PostRow row in RanPostClient.Inbox) {
                bool hasItem = row.HasItem && !row.ItemTaken;
                bool hasMoney = row.AttachMoney > 0 && !row.MoneyTaken;
                if (!hasItem && !hasMoney) { continue; }
                // With 2 free cells and three posts holding items, the first two are sent and the
                // third counts as overflow. A post with both an item and money is skipped whole
                // once cells run out, money included. A money-only post is still sent, because it
                // needs no cell.
                if (hasItem && free <= 0) { overflow++; continue; }
                if (hasItem) { free--; }
                RanPostClient.SendTake(row.PostId, hasMoney, hasItem);
                taken++;
            }
            // Nothing owed and nothing skipped gets its own notice, so an empty sweep is not
            // reported as success.
            if (taken == 0 && overflow == 0) {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีของค้างรับในกล่องจดหมาย"));
                return;
            }
            // When anything overflowed, the notice reports both the sent and the waiting counts
            // and replaces the plain success notice.
            if (overflow > 0) {
                RanHudMobile.Instance?.ShowNotice(Tr.F("รับแล้ว {0} ฉบับ - อีก {1} ฉบับรอช่องกระเป๋าว่าง", taken, overflow));
                return;
            }
            RanHudMobile.Instance?.ShowNotice(Tr.F("กำลังรับของ {0} ฉบับ", taken));
        }

        /// <summary>
        /// Collects every post with nothing pending, then requires a second press within four
        /// seconds before sending any deletes.
        /// </summary>
        private void OnDeleteAllPressed() {
            if (!RanPostClient.BoxOpened) { NoticeNeedBox(); return; }
            List<long> done = new List<long>();
            // The set is rebuilt on each press, so the second press deletes whatever qualifies at
            // that moment.
            foreach (RanPostClient.PostRow row in RanPostClient.Inbox) { if (!HasPending(row)) { done.Add(row.PostId); } }
            if (done.Count == 0) {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีฉบับที่ลบได้ - ต้องกดรับของให้ครบก่อน"));
                return;
            }
            // The deadline starts at 0 and is reset to 0 after use, so a press after a completed
            // sweep or after four idle seconds arms again instead of deleting.
            if (Time.unscaledTime > deleteAllArmedUntil) {
                deleteAllArmedUntil = Time.unscaledTime + 4f;
                RanHudMobile.Instance?.ShowNotice(Tr.F("กดอีกครั้งเพื่อลบ {0} ฉบับที่รับของแล้ว", done.Count));
                return;
            }
            deleteAllArmedUntil = 0f;
            // The shown id is cleared before its delete goes out, so the read pane does not keep
            // pointing at a post being removed.
            foreach (long id in done) { if (id == shownPostId) { shownPostId = 0; } RanPostClient.SendDelete(id); }
            RanHudMobile.Instance?.ShowNotice(Tr.F("ลบจดหมายที่รับของแล้ว {0} ฉบับ", done.Count));
        }

        /// <summary>
        /// The index is a row slot, which matches the inbox position because Redraw fills row i
        /// from Inbox[i].
        /// </summary>
        private void OnRowTapped(int index) {
            if (index < 0 || index >= RanPostClient.Inbox.Count) { return; }
            if (!RanPostClient.BoxOpened) { NoticeNeedBox(); return; }   // Read only exists inside a mailbox.
            RanPostClient.PostRow row = RanPostClient.Inbox[index];
            shownPostId = row.PostId;
            // Post bodies are fetched on demand. Without cached content a read request goes out,
            // and OnReadFb draws the pane when the reply arrives.
            if (RanPostClient.ContentOf(row.PostId) == null) {
                RanPostClient.SendRead(row.PostId);
                return;
            }
            RedrawRead();
        }

        /// <summary>
        /// A read reply only redraws if it is for the post still selected and succeeded. A slow
        /// reply for a post the player has since left is ignored.
        /// </summary>
        private void OnReadFb(long postId, int result) {
            if (!IsOpen || postId != shownPostId || result != 0) { return; }
            RedrawRead();
        }

        /// <summary>
        /// Take, return and delete replies all land here. Any success redraws the whole window,
        /// since attachments, flags or the row itself may have changed.
        /// </summary>
        private void OnRowFb(long postId, int result) {
            if (!IsOpen || result != 0) { return; }
            // When the reply removed the shown post from the inbox, the read pane falls back to
            // its empty state on this redraw.
            if (RanPostClient.Find(postId) == null && postId == shownPostId) { shownPostId = 0; }
            Redraw();
        }

        // READ PANE

        private RectTransform readPane;
        private Text readTitle, readMeta, readContent, readAttach;
        private Image readIcon;
        /// <summary>
        /// Id of the post in the read pane, or 0 when none is selected. Take, return and delete in
        /// that pane do nothing at 0.
        /// </summary>
        private long shownPostId;

        private void BuildReadPane() {
            readPane = Place(Body, "Read", new Vector4(Design.RightX, 0f, Design.RightW, Design.Height));

            Image split = Place(readPane, "Split", new Vector4(0f, 8f, 1f, Design.Height - 16f)).gameObject.AddComponent<Image>();
            split.color = SlotEdge;
            split.raycastTarget = false;

            readTitle = Line(readPane, "Title", 12f, 8f, Design.RightW - 24f, 30f, string.Empty, TextAnchor.MiddleLeft, Gold, 14);
            readMeta = Line(readPane, "Meta", 12f, 40f, Design.RightW - 24f, 24f, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);

            // The content box spans from y 70 down to 56 above the button row. At Height 470,
            // BottomY is 424, so it is 424 - 56 - 70 = 298 tall.
            float contentH = (Design.BottomY - 56f) - 70f;
            RectTransform box = Place(readPane, "ContentBox", new Vector4(12f, 70f, Design.RightW - 24f, contentH));
            Image boxBack = box.gameObject.AddComponent<Image>();
            boxBack.color = SlotBack;
            boxBack.raycastTarget = false;
            RanBagGrid.Outline(box, SlotEdge);
            readContent = Line(box, "Content", 8f, 4f, Design.RightW - 40f, contentH - 8f, string.Empty, TextAnchor.UpperLeft, TextOn, 12);
            readContent.horizontalOverflow = HorizontalWrapMode.Wrap;
            readContent.verticalOverflow = VerticalWrapMode.Overflow;

            RectTransform iconRt = Place(readPane, "AttachIcon", new Vector4(12f, Design.BottomY - 48f, 40f, 40f));
            readIcon = iconRt.gameObject.AddComponent<Image>();
            readIcon.preserveAspect = true;
            readIcon.raycastTarget = false;
            readIcon.enabled = false;
            readAttach = Line(readPane, "Attach", 60f, Design.BottomY - 48f, Design.RightW - 84f, 40f, string.Empty, TextAnchor.MiddleLeft, Gold, 12);

            float x = 12f;
            // Take asks for both money and item of the shown post in a single request.
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), readPane, "Take", new Vector4(x, Design.BottomY, 140f, 38f), Tr.T("รับของ"), ButtonTint, delegate { if (shownPostId != 0) { RanPostClient.SendTake(shownPostId, true, true); } });
            x += 148f;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), readPane, "Return", new Vector4(x, Design.BottomY, 140f, 38f), Tr.T("ส่งคืน"), ButtonTint, delegate { if (shownPostId != 0) { RanPostClient.SendReturn(shownPostId); } });
            x += 148f;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), readPane, "Delete", new Vector4(x, Design.BottomY, 140f, 38f), Tr.T("ลบ"), ButtonTint, OnDeleteShownPressed);
        }

        /// <summary>
        /// The shown post must have nothing pending, and the press must be a second press on the
        /// same post within four seconds.
        /// </summary>
        private void OnDeleteShownPressed() {
            if (shownPostId == 0) { return; }
            // Attachments and money have no recall path, they would simply be gone.
            // The player is made to take them first.
            RanPostClient.PostRow row = RanPostClient.Find(shownPostId);
            if (row != null && HasPending(row)) {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ยังมีของ/เงินค้างอยู่ในจดหมายฉบับนี้ - กด \"รับของ\" ก่อนแล้วค่อยลบ"));
                return;
            }
            // A first press, a press on a different post, or one after the deadline only arms and
            // shows a notice.
            if (deleteOneArmedId != shownPostId || Time.unscaledTime > deleteOneArmedUntil) {
                deleteOneArmedId = shownPostId;
                deleteOneArmedUntil = Time.unscaledTime + 4f;
                RanHudMobile.Instance?.ShowNotice(Tr.T("กดลบอีกครั้งเพื่อยืนยัน"));
                return;
            }
            deleteOneArmedId = 0;
            RanPostClient.SendDelete(shownPostId);
        }

        /// <summary>
        /// Rebuilds the read pane from the cached row and content. If the shown post can no longer
        /// be found, the id is reset and the pane is blanked.
        /// </summary>
        private void RedrawRead() {
            RanPostClient.PostRow row = shownPostId != 0 ? RanPostClient.Find(shownPostId) : null;
            if (row == null) {
                shownPostId = 0;
                readTitle.text = string.Empty;
                readMeta.text = string.Empty;
                readContent.text = RanPostClient.Inbox.Count > 0 ? Tr.T("เลือกจดหมายทางซ้ายเพื่ออ่าน") : string.Empty;
                readAttach.text = string.Empty;
                readIcon.enabled = false;
                return;
            }
            readTitle.text = Sys(row, row.Title);
            // Meta line: the sender, the local send time, and an extra tag when the post's state
            // is 4.
            readMeta.text = SysSender(row) + "   " + DateText(row.SendUnix) + (row.State == 4 ? Tr.T("   [ตีกลับ]") : string.Empty);
            readContent.text = Sys(row, RanPostClient.ContentOf(shownPostId) ?? string.Empty);

            // The item table entry may be missing. Then the icon stays hidden and the attachment
            // name shows as "?".
            RanItemTable.Item it = row.HasItem ? RanItemTable.Get(row.Item.MainId, row.Item.SubId) : null;
            readIcon.sprite = it != null ? it.Icon : null;
            if (it != null) { RanItemPeek.Set(readIcon, row.Item); } else { RanItemPeek.Clear(readIcon); }
            // The icon hides once the item has been taken, even though the row still records that
            // it had an item.
            readIcon.enabled = it != null && it.Icon != null && !row.ItemTaken;
            string a = string.Empty;
            if (row.HasItem) {
                // An untaken item reads as its graded name and count, for example "name x3". A
                // taken item shows only a marker.
                a += row.ItemTaken ? Tr.T("(รับของแล้ว)") : string.Format("{0} x{1}", it != null ? RanItemCustom.GradedName(it, row.Item) : "?", row.Item.Count);
            }
            if (row.AttachMoney > 0) {
                // Money is appended after any item text, so a post with both shows them on one
                // line.
                a += row.MoneyTaken ? Tr.T("  (รับเงินแล้ว)") : Tr.F("  เงิน {0:N0}", row.AttachMoney);
            }
            readAttach.text = a;
        }

        // COMPOSE PANE

        private RectTransform composePane;
        private InputField recverField, titleField, contentField;
        private Text checkedText, attachText, feeText;
        private RanBagPanel bagPanel;
        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        /// <summary>
        /// Snapshot of the bag panel's cells, refilled by RedrawComposeBag. Tap and hold handlers
        /// read items from it by cell index, and empty cells are null.
        /// </summary>
        private readonly GameSession.OwnedItem?[] bagCells = new GameSession.OwnedItem?[300];
        private int bagPage;

        /// <summary>
        /// Character number the server returned for the checked name. It is 0 until a check
        /// succeeds, and it is reset on every edit of the recipient field.
        /// </summary>
        private int recverChaNum;
        private string recverName = string.Empty;
        private long attachGuid;
        private int attachCount;
        private long attachMoney;
        /// <summary>
        /// Id of the latest name check or send. Replies carrying any other id are dropped.
        /// </summary>
        private int myReqId;
        private RanNumpadModal numpad;
        /// <summary>
        /// Static, so ids keep rising across window instances and a reply for an older request
        /// cannot match a newer one.
        /// </summary>
        private static int reqIdSeed = 1;
        private const string PostKey = "post";

        private void BuildComposePane() {
            composePane = Place(Body, "Compose", new Vector4(0f, 0f, Design.Width, Design.Height));

            // The bag column is at least 300 wide, while six cells need 6 * 46 + 12 = 288. At
            // Width 900 the bag starts at 900 - 12 - 300 = 588, the form is 438 wide and the
            // fields are 410.
            float bagW = Mathf.Max(300f, (Design.BagCols * Design.BagCell) + 12f);
            float bagX = Design.Width - 12f - bagW;

            float formW = bagX - 150f;
            float fieldsW = formW - 16f - 12f;
            float rowsBottom = Design.BottomY;
            float attachRow = rowsBottom - 40f;
            float inputsTop = attachRow - 38f;

            // Recipient checks against the real roster before a post can be sent.
            recverField = Field(composePane, "Recver", 12f, 8f, fieldsW - 118f, Tr.T("ชื่อผู้รับ"), out _);
            // Any edit invalidates the checked recipient, so a name cannot be changed after
            // checking and still send to the old character.
            recverField.onValueChanged.AddListener(_ => { recverChaNum = 0; UpdateComposeLabels(); });
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), composePane, "CheckName", new Vector4(12f + fieldsW - 110f, 8f, 110f, 34f), RanGameWord.GetOrNull("POSTBOX_PAGE_FRIENDFIND_BUTTON") ?? Tr.Pick("ตรวจชื่อ", "Check"), ButtonTint, OnCheckNamePressed);
            checkedText = Line(composePane, "Checked", formW, 8f, Design.Width - formW - 12f, 34f, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);

            titleField = Field(composePane, "Title", 12f, 50f, fieldsW, Tr.T("หัวข้อ"), out _);
            titleField.characterLimit = 32;
            // The message box fills the space between the title field and the attachment line,
            // with a floor of 60. At Height 470 that is 346 - 8 - 92 = 246.
            float contentH = Mathf.Max(60f, (inputsTop - 8f) - 92f);
            RectTransform box = Place(composePane, "ContentBox", new Vector4(12f, 92f, fieldsW, contentH));
            Image boxBack = box.gameObject.AddComponent<Image>();
            boxBack.color = SlotBack;
            boxBack.raycastTarget = true;
            RanBagGrid.Outline(box, SlotEdge);
            Text textComp = TextAt(box, "Text", new Vector4(8f, 4f, fieldsW - 16f, contentH - 8f), string.Empty, TextAnchor.UpperLeft, TextOn);
            textComp.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            textComp.supportRichText = false;
            textComp.horizontalOverflow = HorizontalWrapMode.Wrap;
            contentField = box.gameObject.AddComponent<InputField>();
            contentField.textComponent = textComp;
            contentField.characterLimit = 300;
            contentField.lineType = InputField.LineType.MultiLineNewline;

            attachText = Line(composePane, "AttachLine", 12f, inputsTop, fieldsW - 118f, 30f, string.Empty, TextAnchor.MiddleLeft, Gold, 12);
            RanAtlasWindow.WrapInside(attachText, 1);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), composePane, "ClearAttach", new Vector4(12f + fieldsW - 110f, inputsTop, 110f, 30f), Tr.T("เอาออก"), ButtonTint, delegate { attachGuid = 0; attachCount = 0; UpdateComposeLabels(); });

            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), composePane, "AttachMoney", new Vector4(12f, attachRow, 150f, 32f), RanGameText.GetOrNull("POSTBOX_TOOLTIP_SEND_MONEY") ?? Tr.Pick("แนบเงิน", "Attach money"), ButtonTint, delegate {
                // Money attaches through the shared keypad, capped at the player's gold.
                numpad.Open(RanGameText.GetOrNull("POSTBOX_TOOLTIP_SEND_MONEY") ?? Tr.Pick("แนบเงิน", "Attach money"), attachMoney, Math.Max(0L, GameSession.Money), delegate(long m) { attachMoney = m; UpdateComposeLabels(); }, 0L, null);
            });
            feeText = Line(composePane, "Fee", 172f, attachRow, fieldsW - 160f, 32f, string.Empty, TextAnchor.MiddleLeft, TextOff, 11);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), composePane, "Send", new Vector4(12f, rowsBottom, 140f, Design.ButtonH), Tr.T("ส่ง"), ButtonTint, OnSendPressed);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), composePane, "BackToList2", new Vector4(160f, rowsBottom, 140f, Design.ButtonH), Tr.T("กลับ"), ButtonTint, delegate { ShowPane(inboxPane); Redraw(); });

            float bagTop = 50f;
            // The pager row width comes from the bag's cell width rather than bagW, so it can
            // differ from the 300 minimum above.
            float panelW = Design.Width - 12f - ((Design.BagCols * Design.BagCell) + 12f);
            Line(composePane, "BagTitle", formW, bagTop, Mathf.Max(40f, panelW - formW - 8f), 22f,
                RanGameText.GetOrNull("POSTBOX_TOOLTIP_SEND_ITEM") ?? Tr.Pick("แนบไอเทม", "Attach item"),
                TextAnchor.MiddleLeft, TextOn, 12);
            RanBagGrid.Style gs = new RanBagGrid.Style { CellSize = Design.BagCell, CellPitch = Design.BagPitch, SlotBack = SlotBack, SlotEdge = SlotEdge, CountColor = Gold, Input = RanBagGrid.InputMode.TapHold, IdPrefix = "postbag" };
            // Visible bag rows fit the height at the 50 pitch, with at least 3. At Height 470 that
            // is floor(390 / 50) = 7.
            int visRows = Mathf.Max(3, Mathf.FloorToInt((Design.Height - 76f - 8f + 4f) / 50f));
            // Far column - the inventory's own pager turns the pages.
            bagPanel = RanBagPanel.Create(composePane, bagX, bagTop + 26f, 6, visRows, gs,
                new Vector2(panelW, 50f), new Vector2(Design.BagPageW, Design.BagPageH), Design.BagPagePitch,
                Scale, Font, "postbag");
            bagPanel.View.CellTapped += OnBagCellTapped;
            bagPanel.View.CellHeld += OnBagCellHeld;
        }

        private InputField Field(RectTransform parent, string name, float x, float y, float w, string placeholder, out Text textComp) {
            // Builds a single-line field of fixed FieldH height with a background, an outline, a
            // placeholder and a 16 character limit. The text component is also handed back through
            // the out parameter.
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, Design.FieldH));
            Image back = rt.gameObject.AddComponent<Image>();
            back.color = SlotBack;
            back.raycastTarget = true;
            RanBagGrid.Outline(rt, SlotEdge);

            textComp = TextAt(rt, "Text", new Vector4(8f, 0f, w - 16f, Design.FieldH), string.Empty, TextAnchor.MiddleLeft, TextOn);
            textComp.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            textComp.supportRichText = false;
            Text ph = TextAt(rt, "Placeholder", new Vector4(8f, 0f, w - 16f, Design.FieldH), placeholder, TextAnchor.MiddleLeft, TextOff);
            ph.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            InputField field = rt.gameObject.AddComponent<InputField>();
            field.textComponent = textComp;
            field.placeholder = ph;
            field.characterLimit = 16;
            field.lineType = InputField.LineType.SingleLine;
            return field;
        }

        /// <summary>
        /// Subscriptions live only while the component is enabled, and each handler also checks
        /// IsOpen before touching widgets.
        /// </summary>
        private void OnEnable() {
            RanPostClient.InboxChanged += Redraw;
            RanPostClient.ReadFb += OnReadFb;
            RanPostClient.SendFb += OnSendFb;
            RanPostClient.NameChecked += OnNameChecked;
            RanPostClient.TakeFb += OnRowFb;
            RanPostClient.ReturnFb += OnRowFb;
            RanPostClient.DeleteFb += OnRowFb;
            GameSession.ItemsChanged += Redraw;
            Ep7FeatureState.Changed += OnFeatureChanged;
        }

        /// <summary>
        /// Only the post feature being switched off matters here. Then an open compose form drops
        /// back to the inbox so nothing can be sent.
        /// </summary>
        private void OnFeatureChanged(string key, bool on) {
            if (on || key != PostKey) { return; }
            if (composePane != null && composePane.gameObject.activeSelf) { ShowPane(inboxPane); }
        }

        /// <summary>
        /// Mirrors OnEnable exactly, so no handler stays attached to the static events after the
        /// window is disabled.
        /// </summary>
        private void OnDisable() {
            RanPostClient.InboxChanged -= Redraw;
            RanPostClient.ReadFb -= OnReadFb;
            RanPostClient.SendFb -= OnSendFb;
            RanPostClient.NameChecked -= OnNameChecked;
            RanPostClient.TakeFb -= OnRowFb;
            RanPostClient.ReturnFb -= OnRowFb;
            RanPostClient.DeleteFb -= OnRowFb;
            GameSession.ItemsChanged -= Redraw;
            Ep7FeatureState.Changed -= OnFeatureChanged;
        }

        /// <summary>
        /// Used when the box has been opened elsewhere. It shows the list pane and requests a fresh
        /// list, and Redraw draws the cached rows until the reply's event redraws again.
        /// </summary>
        public void ShowOpened() {
            ShowPane(inboxPane);
            Show();
            RanPostClient.SendListReq();
            Redraw();
        }

        /// <summary>
        /// A second call while open simply hides the window.
        /// </summary>
        public void ToggleFromHud() {
            if (IsOpen) { Hide(); return; }
            ShowPane(inboxPane);
            Show();
            if (RanPostClient.BoxOpened) {
                RanPostClient.SendListReq();
            } else {
                // The server must open the box too, or the list stays empty.
                RanPostClient.SendBoxOpen(0, 0L);
            }
            Redraw();
        }

        /// Switches between the inbox and the compose form.
        private void ShowPane(RectTransform pane) {
            // Any pane other than compose counts as the inbox view, which also turns on the read
            // pane beside it.
            bool compose = pane == composePane;
            if (inboxPane != null) { inboxPane.gameObject.SetActive(!compose); }
            if (readPane != null) { readPane.gameObject.SetActive(!compose); }
            if (composePane != null) { composePane.gameObject.SetActive(compose); }
        }

        /// <summary>
        /// Redraws only the panes that are active, and returns early while the window is closed,
        /// since the client events fire regardless.
        /// </summary>
        private void Redraw() {
            if (!IsOpen) { return; }
            if (inboxPane != null && inboxPane.gameObject.activeSelf) {
                List<RanPostClient.PostRow> rows = RanPostClient.Inbox;
                hintText.gameObject.SetActive(!RanPostClient.BoxOpened);
                // The hint appends the unread count only while the box is closed. Once the box is
                // open the hint is hidden.
                if (!RanPostClient.BoxOpened) { hintText.text = BaseHint + (RanPostClient.UnreadCount > 0 ? Tr.F("\n\nตอนนี้มีจดหมายใหม่รออยู่ {0} ฉบับ", RanPostClient.UnreadCount) : string.Empty); }
                for (int i = 0; i < rowUis.Length; i++) {
                    InboxRowUi ui = rowUis[i];
                    bool used = i < rows.Count;
                    ui.Root.gameObject.SetActive(used);
                    if (!used) { continue; }
                    RanPostClient.PostRow row = rows[i];
                    // The dot marks posts whose state is 0.
                    ui.Dot.gameObject.SetActive(row.State == 0);
                    string title = SysSender(row) + " - " + Sys(row, row.Title);
                    string extra = string.Empty;
                    if (row.HasItem && !row.ItemTaken) { extra += Tr.T(" [ของ]"); }
                    if (row.AttachMoney > 0 && !row.MoneyTaken) { extra += Tr.T(" [เงิน]"); }
                    if (row.State == 4) { extra += Tr.T(" [ตีกลับ]"); }
                    ui.Text.text = title + extra;
                    ui.Date.text = DateText(row.SendUnix);
                }
            }
            if (readPane != null && readPane.gameObject.activeSelf) { RedrawRead(); }
            if (composePane != null && composePane.gameObject.activeSelf) { RedrawComposeBag(); }
        }

        /// System posts (class 1) carry server text that is translated; everything
        /// else is the player's own words.
        private static string Sys(RanPostClient.PostRow r, string s) {
            // Only class 1 text goes through the server translation. A null row returns the text
            // unchanged.
            return (r != null && r.PostClass == 1) ? Tr.Server(s) : s;
        }

        private static string SysSender(RanPostClient.PostRow r) {
            // System senders are translated unless the name starts with "[PM]", which is shown as
            // is. A null row yields null.
            return (r != null && r.PostClass == 1 && r.SenderName != null && !r.SenderName.StartsWith("[PM]", StringComparison.Ordinal)) ? Tr.Server(r.SenderName) : (r == null ? null : r.SenderName);
        }

        private static string DateText(long unix) {
            // Zero or negative times give an empty date instead of the 1970 epoch.
            if (unix <= 0) { return string.Empty; }
            DateTimeOffset dt = DateTimeOffset.FromUnixTimeSeconds(unix);
            // Converted to the device's local time and shown as day/month hour:minute.
            dt = dt.ToLocalTime();
            return dt.ToString("dd/MM HH:mm");
        }

        private void RedrawComposeBag() {
            if (bagPanel == null) { return; }
            // bagCells mirrors the panel's rows after each draw.
            bagPanel.Draw(row => new ValueTuple<bool, string, Color?>(row.Guid == attachGuid, null, null));
            bagPanel.CopyRows(bagCells);
        }

        // EVENT HANDLERS

        private void OnComposePressed() {
          // The feature guard comes before the box check. Opening the form resets the attachment,
          // money and checked recipient, but keeps the typed title and text.
          if (!Ep7FeatureState.Guard(PostKey)) { return; }
            if (!RanPostClient.BoxOpened) { NoticeNeedBox(); return; }
            attachGuid = 0;
            attachCount = 0;
            attachMoney = 0;
            recverChaNum = 0;
            ShowPane(composePane);
            UpdateComposeLabels();
            RedrawComposeBag();
        }

        private void OnCheckNamePressed() {
            // The name is trimmed, and an empty result stops the check with a notice before any
            // request is made.
            string name = recverField != null ? recverField.text.Trim() : string.Empty;
            if (name.Length == 0) {
                RanHudMobile.Instance?.ShowNotice(Tr.T("กรุณาใส่ชื่อผู้รับ"));
                return;
            }
            // The name is stored now, at request time. The reply only supplies the character
            // number that goes with it.
            myReqId = reqIdSeed++;
            recverName = name;
            RanPostClient.SendReqChaNum(myReqId, name);
        }

        private void OnNameChecked(int reqId, int chaNum, int userNum) {
            // Replies from an older check, or arriving after the window closed, leave recverChaNum
            // untouched.
            if (!IsOpen || reqId != myReqId) { return; }
            recverChaNum = chaNum;
            UpdateComposeLabels();
        }

        private void OnSendPressed() {
           // If the feature was turned off meanwhile, the send is dropped and the form closes back
           // to the inbox.
           if (!Ep7FeatureState.Guard(PostKey)) { ShowPane(inboxPane); return; }
            if (recverChaNum == 0) {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("POSTBOX_ERROR_MSG_SEND_RECVERNAME"));
                return;
            }
            string title = titleField != null ? titleField.text.Trim() : string.Empty;
            string content = contentField != null ? contentField.text : string.Empty;
            if (title.Length == 0) {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("POSTBOX_ERROR_MSG_SEND_TITLE"));
                return;
            }
            // A fresh id per send lets OnSendFb match this send only.
            myReqId = reqIdSeed++;
            RanPostClient.SendPostSend(myReqId, recverChaNum, recverName, title, content, attachMoney, attachGuid, attachCount);
        }

        /// <summary>
        /// Only a successful reply to the latest send clears the form and returns to the inbox. On
        /// failure the form keeps its contents so the player can retry.
        /// </summary>
        private void OnSendFb(int reqId, int result, long fee) {
            if (!IsOpen || reqId != myReqId) { return; }
            if (result != 0) { return; }
            if (titleField != null) { titleField.text = string.Empty; }
            if (contentField != null) { contentField.text = string.Empty; }
            attachGuid = 0;
            attachCount = 0;
            attachMoney = 0;
            ShowPane(inboxPane);
            Redraw();
        }

        /// The bag grid stores rows by slot; an empty slot is null, so a click on
        /// a blank cell carries nothing.
        private void OnBagCellTapped(int cell) {
            // Indexes outside the snapshot, or empty cells, are ignored.
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) { return; }
            GameSession.OwnedItem owned = bagCells[cell].Value;
            RanItemTable.Item it = RanItemTable.Get(owned.MainId, owned.SubId);
            // ITEM_CANNOT_EXCHANGE: a trade-banned item has no business leaving the
            // bag as an attachment at all.
            if (it != null && !it.CanExchange) {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("POSTBOX_ERROR_MSG_SEND_ITEM_TRADING"));
                return;
            }
            if (owned.IsBound) {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้ผูกติดตัว (ของจากไอเทมช็อป/ของเริ่มต้น) ห้ามแลกเปลี่ยน ขาย หรือส่งต่อ"));
                return;
            }
            // Stacks open the keypad, starting at the full count and ranging from 1 to the count.
            // A stack of 5 can attach 1 to 5. The attachment only changes when the keypad returns
            // a value.
            if (owned.Count > 1) {
                numpad.Open(RanGameText.Get("SPLIT_ITEM"), owned.Count, owned.Count,
                    (long n) => { attachGuid = owned.Guid; attachCount = (int)n; UpdateComposeLabels(); }, 1L, null);
                return;
            }
            attachGuid = owned.Guid;
            attachCount = 1;
            UpdateComposeLabels();
        }

        /// Holding a cell opens the item info without selecting it.
        private void OnBagCellHeld(int cell) {
            // Looks for the HUD windows among this window's parents first, then anywhere in the
            // scene, and does nothing if neither exists.
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) { return; }
            RanHudWindows hud = GetComponentInParent<RanHudWindows>() ?? FindAnyObjectByType<RanHudWindows>();
            hud?.ItemInfo.Display(bagCells[cell].Value, false);
        }

        /// <summary>
        /// Refreshes the check mark, the attachment line and the fee from the current compose
        /// state. Every handler that changes these fields calls it.
        /// </summary>
        private void UpdateComposeLabels() {
            if (checkedText != null) { checkedText.text = recverChaNum != 0 ? "\u2713 " + recverName : string.Empty; }
            if (attachText != null) {
                if (attachGuid == 0) {
                    attachText.text = Tr.T("ไม่มีไอเทมแนบ");
                } else {
                    // The attachment is looked up in the bag by guid each time, so the name
                    // follows the bag's current data.
                    GameSession.OwnedItem owned = RanMarketClient.FindBagItem(attachGuid);
                    RanItemTable.Item it = RanItemTable.Get(owned.MainId, owned.SubId);
                    attachText.text = string.Format("{0} x{1}", it != null ? it.Name : "?", attachCount);
                }
            }
            if (feeText != null) {
                // Fee estimate: 1000 base + 1000 with an item + 0.2% of the attached money.
                long fee = 1000 + (attachGuid != 0 ? 1000 : 0) + (long)(attachMoney * 0.002);
                feeText.text = Tr.F("เงินแนบ {0:N0}   ค่าส่ง ~{1:N0}", attachMoney, fee);
            }
        }

        // SMALL HELPERS

        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text, TextAnchor anchor, Color colour, int size) {
            // Makes a text line that ignores raycasts and overflows freely. The font size is
            // scaled but never below MinFont.
            Text line = Place(parent, name, new Vector4(x, y, w, h)).gameObject.AddComponent<Text>();
            line.font = Font;
            line.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            line.alignment = anchor;
            line.color = colour;
            line.text = text;
            line.raycastTarget = false;
            line.horizontalOverflow = HorizontalWrapMode.Overflow;
            line.verticalOverflow = VerticalWrapMode.Overflow;
            return line;
        }

        private static string BaseHint {
            get {
                // Shown in the list area while the box is closed, and Redraw may add the unread
                // count after it.
                return Tr.T("ยังไม่ได้เปิดกล่องจดหมาย จึงยังดึงจดหมายมาแสดงไม่ได้\n\nเปิดได้ 2 ทาง\n1. เดินไปแตะ \"ตู้ไปรษณีย์\" ที่อยู่ตามเมือง\n2. ใช้ \"บัตรกล่องจดหมาย\" ในกระเป๋า เปิดได้ทุกที่\n\nของที่ซื้อจากไอเทมมอลล์รออยู่ในกล่อง ไม่หายไปไหน");
            }
        }

        private static void NoticeNeedBox() {
            // The shared notice for any action tried before the box is opened.
            RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเปิดกล่องจดหมายก่อน - แตะตู้ไปรษณีย์ในเมือง หรือใช้บัตรกล่องจดหมาย"));
        }

    }
}
