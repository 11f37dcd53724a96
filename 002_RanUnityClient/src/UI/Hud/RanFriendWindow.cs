/*
 * Shows a two-tab friend and block list, driven by RanFriendClient's shared state. The static
 * Toggle and ShowIncoming entry points go through EnsureOn, which keeps one window parented to the
 * given canvas. BuildContent lays out the tabs, the Add button, a clipped scroll list and a
 * starting pool of rows. Refresh then filters and sorts RanFriendClient.Friends for the current
 * tab and binds the entries to the pooled rows. While the component is enabled, the Changed and
 * AddRequest events call Refresh and the incoming-request prompt. A row tap builds an action list
 * for a sheet overlay, and block, delete and unblock pass through the Ask confirmation first.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Friends + block list window with two tabs (friend page / block page). The friend page sorts online
    // entries first, then by name; each row opens a menu of actions, and destructive actions ask for confirmation.
    public sealed class RanFriendWindow : RanAtlasWindow
    {
        /// <summary>
        /// The single shared window; EnsureOn destroys and rebuilds it when a different canvas is
        /// passed in.
        /// </summary>
        private static RanFriendWindow instance;

        /// <summary>
        /// Layout rectangles are passed to Place and the button helpers as Vector4 (x, y, width,
        /// height) in these base units.
        /// </summary>
        private static class Design    // the base-size pixels
        {
            public const float Width = 460f;
            public const float Height = 380f;
            public const float Pad = 8f;
            public const float TabY = 4f;
            public const float TabH = 40f;
            public const float TabW = 150f;
            public const float AddW = 120f;
            public const float RowsY = 52f;
            public const float RowH = 46f;
            /// <summary>
            /// The pitch is 4 units larger than RowH, so rows stacked vertically have a 4-unit gap.
            /// </summary>
            public const float RowPitch = 50f;
            /// <summary>
            /// BuildContent creates this many rows (four lines of two columns); Refresh adds rows
            /// beyond this when the list is longer.
            /// </summary>
            public const int MaxRows = 8;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        /// <summary>
        /// Used for both the status dot and the info text of online entries.
        /// </summary>
        private static readonly Color Online = new Color(0.36f, 0.86f, 0.3f);
        private static readonly Color Offline = new Color(0.45f, 0.45f, 0.48f);
        private static readonly Color Gold = Ep1Theme.Gold;

        private const int Cols = 2;          // two columns of rows
        /// <summary>
        /// Falls back to the design size until Client is wider than 1, so the layout math has a
        /// real width before the client rect is sized.
        /// </summary>
        private float W => Client.x > 1f ? Client.x : Design.Width;
        private float H => Client.y > 1f ? Client.y : Design.Height;
        private const float ColGap = 10f;
        /// <summary>
        /// With W = 460: (460 - 16 - 10) / 2 = 217 per column.
        /// </summary>
        private float ColW => (W - 2f * Design.Pad - ColGap) / Cols;

        private sealed class Row
        {
            public RectTransform Root;
            public Image Back;
            public Image Dot;
            public Text Name;
            public Text Info;
            public RanHudButton Button;
            public string EntryName;          // the char name bound to this row
        }

        protected override string Title => RanGameWord.Get("FRIEND_WINDOW_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.8f;
        protected override float FillScale => 1.7f;

        /// <summary>
        /// Indexed by the tab value, so index 0 is the friend page and index 1 is the block page.
        /// </summary>
        private readonly RectTransform[] tabButtons = new RectTransform[2];
        /// <summary>
        /// Row i in this pool shows entries[i] of the current sorted list.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        private Text[] tabLabels = new Text[2];

        // 0 = friend page, 1 = block page
        private int tab;

        private RectTransform rowContent;
        private RectTransform sheet;       // row menu
        private RectTransform nameEntry;   // name input
        private RectTransform incoming;    // incoming add request
        private RectTransform confirm;     // yes/no prompt
        private InputField nameField;

        /// <summary>
        /// Each label prefers the game word table and uses the built-in translated text only when
        /// GetOrNull returns null.
        /// </summary>
        private static string FriendTab => RanGameWord.GetOrNull("FRIEND_TAB_BUTTON", 0) ?? Tr.T("เพื่อน");
        private static string BlockTab => RanGameWord.GetOrNull("FRIEND_TAB_BUTTON", 1) ?? Tr.T("บล็อก");
        private static string AddWord => RanGameWord.GetOrNull("MODERN_FRIEND_WINDOW_BUTTON", 0) ?? Tr.T("เพิ่มเพื่อน");
        private static string DeleteWord => RanGameWord.GetOrNull("MODERN_FRIEND_WINDOW_BUTTON", 1) ?? Tr.T("ลบ");
        private static string BlockWord => RanGameWord.GetOrNull("MODERN_FRIEND_WINDOW_BUTTON", 2) ?? Tr.T("บล็อก");
        private static string MoveWord => Tr.T("วาร์ปหาเพื่อน");

        /// <summary>
        /// Flips visibility. On opening, it rebinds the list and shows any add request
        /// RanFriendClient still holds as pending.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (!EnsureOn(canvas)) return;
            instance.Toggle();
            if (instance.IsOpen)
            {
                instance.Refresh();
                if (!string.IsNullOrEmpty(RanFriendClient.PendingRequest)) instance.OnAddRequest(RanFriendClient.PendingRequest);
            }
        }

        /// <summary>
        /// Null or empty names are ignored. OnAddRequest also opens the window if it is hidden.
        /// </summary>
        public static void ShowIncoming(Transform canvas, string reqName)
        {
            if (string.IsNullOrEmpty(reqName) || !EnsureOn(canvas)) return;
            instance.OnAddRequest(reqName);
        }

        /// <summary>
        /// Returns false for a null canvas or when Create yields nothing. An instance left under
        /// another canvas is destroyed, not moved.
        /// </summary>
        private static bool EnsureOn(Transform canvas)
        {
            if (canvas == null) return false;
            if (instance != null && instance.transform.parent != canvas)
            {
                Object.Destroy(instance.gameObject);
                instance = null;
            }
            if (instance == null) instance = Create<RanFriendWindow>(canvas);
            return instance != null;
        }

        /// <summary>
        /// Order matters here: rowContent must exist before BuildRow places rows into it, and
        /// Refresh does nothing until rowContent is set.
        /// </summary>
        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0, 0, W, H));
            var backImage = back.gameObject.AddComponent<Image>();
            backImage.color = PanelBack;
            backImage.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // the tab row: Friend | Block, with Add on the right
            for (int i = 0; i < 2; i++)
            {
                // The copy gives each tab lambda its own index; a for loop variable is shared, so
                // every click would otherwise see 2.
                int captured = i;
                tabButtons[i] = RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c), Body,
                    "Tab" + i, new Vector4(Design.Pad + i * (Design.TabW + 4f), Design.TabY, Design.TabW, Design.TabH),
                    i == 0 ? FriendTab : BlockTab, Color.white, () => { tab = captured; Refresh(); });
                // The label is kept so Refresh can rewrite it with the current count.
                tabLabels[i] = tabButtons[i].GetComponentInChildren<Text>();
            }

            // The button is right-aligned and 160 units wide; at W = 460 it starts at 460 - 8 -
            // 160 = 292. Its action follows the tab that is current at click time.
            var addButton = RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c), Body,
                "Add", new Vector4(W - Design.Pad - Design.AddW - 40f, Design.TabY, Design.AddW + 40f, Design.TabH), AddWord,
                Color.white, () => ShowNameEntry(tab == 1)); // block/add.
            // Refresh switches this label between Add and Block to match the tab.
            addLabel = addButton.GetComponentInChildren<Text>();

            // the list: a mask-clipped scroll area below the tabs
            float top = Design.RowsY;
            // At H = 380 the list is 380 - 52 - 8 = 320 units tall.
            float listH = H - top - Design.Pad;
            var list = Place(Body, "FriendList", new Vector4(0, top, W, listH));
            // Clips rows that scroll outside the list rectangle.
            list.gameObject.AddComponent<RectMask2D>();
            var listPad = list.gameObject.AddComponent<Image>();     // transparent plate so the wheel is caught
            listPad.color = new Color(0f, 0f, 0f, 0f);
            listPad.raycastTarget = true;
            var listContent = new GameObject("Content", typeof(RectTransform));
            listContent.transform.SetParent(list, false);
            rowContent = listContent.GetComponent<RectTransform>();
            // The content is anchored to the top edge and stretched across the width, with a top
            // pivot. Setting sizeDelta.y in Refresh therefore extends the content downward from
            // the top.
            rowContent.anchorMin = new Vector2(0f, 1f); rowContent.anchorMax = new Vector2(1f, 1f);
            rowContent.pivot = new Vector2(0.5f, 1f);
            rowContent.offsetMin = rowContent.offsetMax = Vector2.zero;
            // Scrolling is vertical only and clamped, so the range comes entirely from the content
            // height Refresh sets.
            var scroll = list.gameObject.AddComponent<ScrollRect>();
            list.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = rowContent;
            scroll.viewport = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;

            // Refresh runs once here because the early-out skipped any earlier calls.
            for (int i = 0; i < Design.MaxRows; i++) rows.Add(BuildRow(i));
            Refresh();
        }

        /// <summary>
        /// Converts a pool index to a cell position. For example, index 5 gives rY = (5 / 2) * 50 =
        /// 100 and rX = 8 + 1 * (217 + 10) = 235, which is the right column of the third line.
        /// </summary>
        private Row BuildRow(int index)
        {
            // left column for even indices, right column for odd ones
            float rY = (index / Cols) * Design.RowPitch;
            float rX = Design.Pad + (index % Cols) * (ColW + ColGap);
            float lW = ColW;
            var row = new Row();
            row.Root = Place(rowContent, "FRow" + index, new Vector4(rX, rY, lW, Design.RowH));
            row.Back = row.Root.gameObject.AddComponent<Image>();
            row.Back.color = RowBack;
            row.Back.raycastTarget = false;
            RanPartyWindowParts.Outline(row.Root, RowEdge);

            // A 10 by 10 square, vertically centred: y = 46 / 2 - 5 = 18.
            var dot = Place(row.Root, "Dot", new Vector4(Design.Pad, Design.RowH / 2f - ColGap / 2f, ColGap, ColGap));
            row.Dot = dot.gameObject.AddComponent<Image>();
            row.Dot.color = Offline;
            row.Dot.raycastTarget = false;

            // The name column takes 46% of the column width, leaving the rest for the info text.
            float nameW = lW * 0.46f;
            // The name starts 18 units past the padding to leave room for the dot. At lW = 217,
            // nameW is about 99.8.
            row.Name = TextAt(row.Root, "Name", new Vector4(Design.Pad + 18f, 0f, nameW, Design.RowH), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            // The size never drops below BodyFont however small Scale gets.
            row.Name.fontSize = Mathf.Max(BodyFont, Mathf.RoundToInt(14f * Scale));
            // At lW = 217 the info text starts at about 129.8 and is about 81.2 wide, ending 6
            // units short of the row edge.
            row.Info = TextAt(row.Root, "Info", new Vector4(20f + 10f + nameW, 0f, lW - 36f - nameW, Design.RowH),
                string.Empty, TextAnchor.MiddleLeft, TextOff);
            row.Info.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            // the tap area covers the whole row
            var hit = Place(row.Root, "Tap", new Vector4(0f, 0f, lW, Design.RowH));
            // A fully transparent image is the only raycast target in the row, because Back and
            // Dot have raycasting off. Taps anywhere on the row therefore reach the button.
            var hitImage = hit.gameObject.AddComponent<Image>();
            hitImage.color = new Color(1f, 1f, 1f, 0f);
            hitImage.raycastTarget = true;
            row.Button = hit.gameObject.AddComponent<RanHudButton>();
            row.Button.Id = "friend_row" + index;
            row.Button.Init(hitImage, null, null);
            int captured = index;
            // Only the pool index is bound here. OnRowTapped reads the row's current EntryName at
            // tap time, so rebinding needs no new handlers.
            row.Button.Pressed += () => OnRowTapped(captured);
            return row;
        }

        /// <summary>
        /// These subscriptions are paired with the removals in OnDisable, so a hidden window gets
        /// no refreshes or prompts.
        /// </summary>
        private void OnEnable()
        {
            RanFriendClient.Changed += Refresh;
            RanFriendClient.AddRequest += OnAddRequest;
        }

        /// <summary>
        /// Besides unsubscribing, this closes all four overlays, so none are left over when the
        /// window is enabled again.
        /// </summary>
        private void OnDisable()
        {
            RanFriendClient.Changed -= Refresh;
            RanFriendClient.AddRequest -= OnAddRequest;
            CloseOverlay(ref sheet);
            CloseOverlay(ref nameEntry);
            CloseOverlay(ref confirm);
            CloseOverlay(ref incoming);
        }

        /// <summary>
        /// Set in BuildContent; Refresh checks it for null before use.
        /// </summary>
        private Text addLabel;

        /// <summary>
        /// Returns early until BuildContent has made the list, so event calls that arrive before
        /// layout change nothing.
        /// </summary>
        private void Refresh()
        {
            if (rowContent == null) return;
            for (int i = 0; i < tabButtons.Length; i++)
            {
                // Highlights only the button whose index equals the current tab.
                RanPartyWindowParts.SetTabOn(tabButtons[i], i == tab);
            }
            // tab labels carry the current count against the 200 ceiling
            if (tabLabels[0] != null) tabLabels[0].text = $"{FriendTab} {RanFriendClient.FriendCount}/{200}";
            // The ceiling of 200 is fixed here for both tabs.
            if (tabLabels[1] != null) tabLabels[1].text = $"{BlockTab} {RanFriendClient.BlockCount}/{200}";
            // the block page shows Block instead of Add
            if (addLabel != null) addLabel.text = tab == 1 ? BlockWord : AddWord;

            // The list is rebuilt on every call. The sort below compares only the Online flag, not
            // IsValid, so it can place an entry first that is then drawn with the offline dot.
            var entries = new List<RanFriendClient.Friend>();
            foreach (var f in RanFriendClient.Friends)
            {
                // Reads as (tab == 1) != IsBlock: the friend page keeps non-blocked entries and
                // the block page keeps blocked ones.
                if (tab == 1 != f.IsBlock) continue;
                entries.Add(f);
            }
            // online first, then name ascending
            entries.Sort((a, b) => a.Online == b.Online ? string.Compare(a.Name, b.Name, System.StringComparison.OrdinalIgnoreCase)
                : (a.Online ? -1 : 1));

            // rows are a reused pool that grows with the list
            while (rows.Count < entries.Count) rows.Add(BuildRow(rows.Count));
            // Ceiling division over two columns, never less than one line. For example, 5 entries
            // give (5 + 1) / 2 = 3 lines, so 150 * Scale of height; 0 entries still give 1 line.
            int rowsNeeded = Mathf.Max((entries.Count + Cols - 1) / Cols, 1);
            // Multiplied by Scale because the content rectangle is sized in real units while
            // Design values are base-size.
            rowContent.sizeDelta = new Vector2(0f, rowsNeeded * Design.RowPitch * Scale);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Clearing EntryName makes OnRowTapped ignore a row that no longer has an entry.
                if (i >= entries.Count) { row.Root.gameObject.SetActive(false); row.EntryName = null; continue; }
                var entry = entries[i];
                row.Root.gameObject.SetActive(true);
                row.EntryName = entry.Name;
                row.Name.text = RanCharName.Display(entry.Name);
                // An entry counts as online only when both flags are true. This drives the dot,
                // the info text and the move action in the row menu.
                bool online = entry.Online && entry.IsValid;
                row.Dot.color = online ? Online : Offline;
                // Entries with IsBetray set get the muted name colour.
                row.Name.color = entry.IsBetray ? TextOff : TextOn;
                // The info text is chosen in priority order: block-page text first, then IsBetray,
                // then online (with the channel number only when Channel is above 0), then
                // offline.
                row.Info.text = tab == 1
                    ? Tr.T("บล็อกอยู่ (กระซิบถึงคุณไม่ได้)")
                    : entry.IsBetray ? Tr.T("อีกฝ่ายลบคุณออกจากรายชื่อแล้ว")
                    : online ? (entry.Channel > 0 ? Tr.F("ออนไลน์ · ชาแนล {0}", entry.Channel) : Tr.T("ออนไลน์"))
                    : Tr.T("ออฟไลน์");
                row.Info.color = online ? Online : TextOff;
            }
        }

        // the row menu: move / whisper / invite / block / delete on the friend page, unblock on the block page
        private void OnRowTapped(int index)
        {
            // The menu is built fresh on each tap from the current client state, with Find looking
            // up the tapped entry. A stale or empty row opens nothing.
            var row = rows[index];
            if (row == null || string.IsNullOrEmpty(row.EntryName)) return;
            // The name is captured in each action, so the action still targets this player if the
            // rows are rebound before it runs.
            string name = row.EntryName;
            var items = new List<(string, System.Action)>();
            string show = RanCharName.Display(name);
            var entry = RanFriendClient.Find(name);
            if (tab == 0)
            {
                // Move is offered only when the entry is found and both online flags are true.
                // Move, whisper and invite hide the whole window after acting.
                if (entry != null && entry.Online && entry.IsValid) items.Add((MoveWord, () => { RanFriendClient.MoveTo(name); Hide(); }));
                items.Add((RanPartyWindowParts.Whisper, () => { RanChatManager.Instance?.Submit("/w " + name); Hide(); }));
                // Invite is offered when not in a party, or when this client is the party master.
                if (!RanPartyClient.InParty || RanPartyClient.IsMaster) items.Add((Tr.T("ชวนตี้"), () => { RanPartyClient.Invite(0, name); Hide(); }));
                // Block and delete open a confirmation with the server text formatted with the
                // display name, and run the call only if the player answers Yes.
                items.Add((BlockWord, () => Ask(Ep7Net.Printf(RanGameText.Get("FRIEND_BLOCK_ADD"), show), () => RanFriendClient.Block(name, true))));
                items.Add((DeleteWord, () => Ask(Ep7Net.Printf(RanGameText.Get("FRIEND_DEL"), show), () => RanFriendClient.Del(name, 0))));
            }
            else
            {
                // On the block page the only action is unblock, which is also confirmed first.
                items.Add((Tr.Pick("เลิกบล็อก", "Unblock"), () => Ask(Ep7Net.Printf(RanGameText.Get("FRIEND_BLOCK_DEL"), show), () => RanFriendClient.Unblock(name))));
            }
            ShowSheet(name, items);
        }

        // the row menu as a sheet: caption, one button per item, then Cancel
        private void ShowSheet(string caption, List<(string, System.Action)> items)
        {
            // Any previous sheet is closed first, so only one menu exists at a time.
            CloseOverlay(ref sheet);
            float w = 280f, rowH = 50f, pad = 8f;
            // For example, 5 items give 8 + 26 + 5 * 56 + 50 + 8 = 372, which at H = 380 centres
            // the sheet at y = 4.
            float height = pad + 26f + items.Count * (rowH + 6f) + rowH + pad;
            sheet = Overlay("Sheet", (W - w) * 0.5f, (H - height) * 0.5f, w, height);
            var head = TextAt(sheet, "Caption", new Vector4(0f, pad, w, 22f), caption, TextAnchor.MiddleCenter, Gold);
            head.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            float rowY = pad + 26f;
            foreach (var entry in items)
            {
                var captured = entry.Item2;
                RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), sheet,
                    "Item", new Vector4(pad, rowY, w - pad * 2f, rowH), entry.Item1, Color.white, () => { CloseOverlay(ref sheet); captured?.Invoke(); });
                rowY += rowH + 6f;
            }
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), sheet,
                "Cancel", new Vector4(pad, rowY, w - pad * 2f, rowH), RanPartyWindowParts.Cancel,
                new Color(0.85f, 0.85f, 0.85f), () => CloseOverlay(ref sheet));
        }

        // add / block by name — a prompt with a 16-character name field
        private void ShowNameEntry(bool block)
        {
            // The block flag is fixed when the prompt opens. It chooses both the title and whether
            // OK calls Block or Add.
            CloseOverlay(ref nameEntry);
            float w = 340f, height = 140f, pad = 14f;
            nameEntry = Overlay("NameEntry", (W - w) * 0.5f, (H - height) * 0.5f, w, height);
            var title = TextAt(nameEntry, "Title", new Vector4(0f, 6f, w, 22f), block ? BlockWord : AddWord,
                TextAnchor.MiddleCenter, Gold);
            title.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            var field = Place(nameEntry, "Field", new Vector4(pad, 36f, w - pad * 2f, 40f));
            var box = field.gameObject.AddComponent<Image>();
            box.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            box.raycastTarget = true;
            RanPartyWindowParts.Outline(field, RowEdge);
            var fieldText = TextAt(field, "Text", new Vector4(8f, 0f, w - pad * 2f - 16f, 40f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            fieldText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            fieldText.supportRichText = false;
            nameField = field.gameObject.AddComponent<InputField>();
            nameField.textComponent = fieldText;
            // Limits input to 16 characters on a single line.
            nameField.characterLimit = 16;
            nameField.lineType = InputField.LineType.SingleLine;

            // The button row sits 10 units above the bottom: 140 - 40 - 10 = 90.
            float buttonW = 120f, buttonH = 40f, rowY = height - buttonH - ColGap;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), nameEntry,
                "Ok", new Vector4(w * 0.5f - buttonW - 8f, rowY, buttonW, buttonH), RanPartyWindowParts.Ok,
                Color.white, () =>
                {
                    // The text is trimmed and read before the overlay is closed. An empty result
                    // sends nothing, but the prompt still closes.
                    string name = nameField != null ? nameField.text.Trim() : string.Empty;
                    CloseOverlay(ref nameEntry);
                    if (name.Length == 0) return;
                    if (block) RanFriendClient.Block(name, true);
                    else RanFriendClient.Add(name);
                });
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), nameEntry,
                "Cancel", new Vector4(w * 0.5f + 8f, rowY, buttonW, buttonH), RanPartyWindowParts.Cancel,
                new Color(0.85f, 0.85f, 0.85f), () => CloseOverlay(ref nameEntry));
            // Focuses the field so the player can type at once.
            nameField.ActivateInputField();
        }

        // an incoming add request — a Yes/No prompt whose answer goes back to the server
        internal void OnAddRequest(string reqName)
        {
            // A new request replaces any earlier incoming prompt, and the window opens if it is
            // hidden.
            CloseOverlay(ref incoming);
            if (!IsOpen) Show();
            float w = 340f, height = 150f;
            incoming = Overlay("Incoming", (W - w) * 0.5f, (H - height) * 0.5f, w, height);
            // The message is formatted with the requester's display name, while the answers below
            // send the raw reqName.
            var label = TextAt(incoming, "Text", new Vector4(ColGap, ColGap, w - 2f * ColGap, 70f),
                Ep7Net.Printf(Ep7Net.Text("ADD_FRIEND_REQ", RanGameText.Get("FRIEND_ADD")), RanCharName.Display(reqName)),
                TextAnchor.MiddleCenter, TextOn);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            float buttonW = 120f, buttonH = 40f, btnY = height - buttonH - ColGap;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), incoming,
                "Yes", new Vector4(w * 0.5f - buttonW - 8f, btnY, buttonW, buttonH), RanPartyWindowParts.Yes,
                Color.white, () => { RanFriendClient.AnswerAdd(true, reqName); CloseOverlay(ref incoming); });
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), incoming,
                "No", new Vector4(w * 0.5f + 8f, btnY, buttonW, buttonH), RanPartyWindowParts.No, new Color(0.85f, 0.85f, 0.85f),
                () => { RanFriendClient.AnswerAdd(false, reqName); CloseOverlay(ref incoming); });
        }

        // a yes/no confirmation prompt
        private void Ask(string question, System.Action yes)
        {
            // Only one confirmation exists at a time. A newer Ask replaces an older one, whose Yes
            // action is then dropped.
            CloseOverlay(ref confirm);
            float w = 380f, height = 180f;
            confirm = Overlay("Confirm", (W - w) * 0.5f, (H - height) * 0.5f, w, height);
            var label = TextAt(confirm, "Text", new Vector4(ColGap, ColGap, w - 2f * ColGap, 100f), question, TextAnchor.MiddleCenter, TextOn);
            label.fontSize = BodyFont;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The buttons sit 10 units above the bottom: 180 - 48 - 10 = 122.
            float buttonW = 140f, buttonH = 48f, by = height - buttonH - ColGap;
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), confirm,
                "Yes", new Vector4(w * 0.5f - buttonW - 8f, by, buttonW, buttonH), RanPartyWindowParts.Yes,
                Color.white, () => { CloseOverlay(ref confirm); yes?.Invoke(); });
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), confirm,
                "No", new Vector4(w * 0.5f + 8f, by, buttonW, buttonH), RanPartyWindowParts.No, new Color(0.85f, 0.85f, 0.85f),
                () => CloseOverlay(ref confirm));
        }

        /// <summary>
        /// Every overlay of this window closes through this wrapper, which takes the field by
        /// reference.
        /// </summary>
        private void CloseOverlay(ref RectTransform overlay) => CloseModalOverlay(ref overlay);

        /// <summary>
        /// All overlays share the panel colours and the same extra value passed to ModalOverlay.
        /// </summary>
        private RectTransform Overlay(string name, float x, float y, float w, float h) =>
            ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);
    }
}
