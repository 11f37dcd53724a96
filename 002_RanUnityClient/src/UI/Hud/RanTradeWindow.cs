/*
 * Runs the local player's side of a two-party trade on top of RanTradeClient, which holds both
 * offers: a box of 12 items, money, and lock and agree flags. The window only reads that state.
 * Redraw repaints both columns and the bag whenever the trade, the bag or the money changes, but
 * it does nothing while the window is closed, which is why Show redraws after opening. Each action
 * handler checks that the trade is active and applies its local guards before making one client
 * request, such as RegistItem, RemoveItem, SetMoney, Lock, Agree or Cancel. Closing the window
 * cancels the trade, and an ended trade closes the window.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The trade window. Two mirrored offer columns - boxes of 12, the player's name above,
    /// money, and the lock/agree marks - then the player's own bag panel with its pages, and
    /// the three buttons (lock, agree, cancel). Holding either box opens the item's
    /// stats; tapping your own box removes it, tapping your own bag offers it.
    /// </summary>
    public sealed class RanTradeWindow : RanAtlasWindow
    {
        private static class Design
        {
            /// <summary>
            /// The three panels sit side by side with 6px gaps. The columns at 0 and 336 are 330
            /// wide, and the bag starts at 672, so its 358px width ends exactly at 1030.
            /// </summary>
            public const float Width = 1030f, Height = 460f;
            public const float ColW = 330f;
            public const float Col0X = 0f;
            public const float Col1X = 336f;
            public const float BagX = 672f;
            public const float BagW = 358f;

            public const float NameY = 6f;
            public const float NameH = 26f;
            public const float BoxCell = 48f;
            public const float BoxPitch = 54f;
            public const float BoxY = 36f;
            public const float BoxCols = 6f;
            public const float MoneyY = 150f;
            public const float MoneyH = 30f;
            public const float MoneyBtnY = 186f;
            public const float BtnH = 40f;
            public const float BtnW = 140f;
            public const float MarkY = 236f;
            public const float MarkH = 30f;

            /// <summary>
            /// The action row starts at 404 and is 44 tall, ending 12px above the bottom of the
            /// 460px body.
            /// </summary>
            public const float ActionY = 404f;
            public const float ActionH = 44f;

            public const float BagCell = 44f;
            public const float BagPitch = 47f;
            public const float BagY = 8f;
            public const float BagCols = 6f;
            public const float BagPageY = 432f;
            public const float BagPageW = 44f;
            public const float BagPageH = 24f;
            public const float BagPagePitch = 48f;
        }
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color SlotBack = Ep1Theme.Deep;
        private static readonly Color SlotEdge = Ep1Theme.CopperDeep;
        private static readonly Color LockedBack = new Color(0.16f, 0.10f, 0.05f, 1f);
        private static readonly Color LockOn = new Color(1f, 0.55f, 0.25f);
        private static readonly Color AgreeOn = new Color(0.45f, 0.95f, 0.50f);
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);
        private static readonly Color PageTabActive = Ep1Theme.CopperDeep;
        private static readonly Color PageTabOff = Ep1Theme.Panel;
        private static readonly Color OkTint = new Color(0.55f, 0.95f, 0.60f);
        private static readonly Color CancelTint = new Color(0.95f, 0.60f, 0.55f);

        protected override string Title => RanGameWord.Get("TRADE_NAME_STATIC");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.88f;

        /// <summary>
        /// Widgets for the local offer column and the peer's column; BuildColumn fills them and
        /// DrawColumn repaints them.
        /// </summary>
        private readonly Column mine = new Column();
        private readonly Column theirs = new Column();
        private readonly Image[] bagPageFaces = new Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        /// <summary>
        /// A snapshot of what each bag cell holds, refreshed by CopyRows on every Redraw. The tap
        /// and hold handlers read it to map a cell index back to an item.
        /// </summary>
        private readonly GameSession.OwnedItem?[] bagCells = new GameSession.OwnedItem?[300];
        private RanBagPanel bagPanel;
        private RanNumpadModal numpad;
        private RanHudButton lockButton, okButton;
        private Text okLabel;
        private int bagPage;

        /// <summary>
        /// Holds the widgets of one offer column; the name, money and mark lines are rewritten on
        /// every redraw.
        /// </summary>
        private sealed class Column
        {
            public Text Name, Money, Mark;
            public RanBagGrid Box;
        }

        protected override void BuildContent()
        {
            BuildColumn(mine, Design.Col0X, true);
            BuildColumn(theirs, Design.Col1X, false);

            RectTransform right = Panel(Body, "Bag", Design.BagX, 0f, Design.BagW, Design.Height);
            RanBagGrid.Style shell = new RanBagGrid.Style
            {
                CellSize = Design.BagCell,
                CellPitch = Design.BagPitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "tradebag",
            };
            // Centres the bag grid in its panel by using half the width left over after six cells
            // as the x offset.
            float bagW = RanBagGrid.Width((int)Design.BagCols, shell);
            bagPanel = RanBagPanel.Create(right, (Design.BagW - bagW) * 0.5f, Design.BagY, (int)Design.BagCols,
                9, shell, new Vector2(35f, Design.BagPageY),
                new Vector2(Design.BagPageW, Design.BagPageH), Design.BagPagePitch, Scale, Font, "tradebag");
            // Tapping a bag cell offers that item; holding it opens the item's stats.
            bagPanel.View.CellTapped += OnBagTapped;
            bagPanel.View.CellHeld += OnBagHeld;

            // Each action button is 214 wide with 4px between them, placed at x 8, 226 and 444, so
            // the row ends at 658, under the two offer columns.
            float btn = 214f;
            lockButton = Button(Body, "Lock", 8f, Design.ActionY, btn, Design.ActionH,
                RanGameWord.Get("TRADE_LOCK_BUTTON"), ButtonTint, OnLockPressed, out _);
            okButton = Button(Body, "Ok", 8f + btn + 4f, Design.ActionY, btn, Design.ActionH,
                RanGameWord.Get("TRADE_OKCANCEL_BUTTON", 0), OkTint, OnOkPressed, out okLabel);
            Button(Body, "Cancel", 8f + 2f * (btn + 4f), Design.ActionY, btn, Design.ActionH,
                RanGameWord.Get("TRADE_OKCANCEL_BUTTON", 1), CancelTint, OnCancelPressed, out _);

            // A single numpad modal serves money input; it is closed whenever the trade ends or is
            // cancelled.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);
            // Closing the window by any means cancels an active trade and hides any tooltip left
            // open by hovering.
            Closed += OnCancelPressed;
            Closed += RanItemTooltip.Hide;
        }

        private void BuildColumn(Column col, float x, bool isMine)
        {
            RectTransform panel = Panel(Body, isMine ? "Mine" : "Theirs", x, 0f, Design.ColW, Design.Height);
            col.Name = Line(panel, "Name", 8f, Design.NameY, Design.ColW - 16f, Design.NameH,
                string.Empty, TextAnchor.MiddleCenter, TextOn, 14);

            // When RanPcSkillBar.UsesPcLayout is false, the box uses 62px cells on a 68px pitch in
            // four columns, with larger count and grade text; otherwise it uses the six-column
            // 48/54 design.
            bool pc = !RanPcSkillBar.UsesPcLayout;
            float cell = pc ? 62f : Design.BoxCell;
            float pitch = pc ? 68f : Design.BoxPitch; // src +6 px
            int cols = pc ? 4 : (int)Design.BoxCols;
            RanBagGrid.Style shell = new RanBagGrid.Style
            {
                CellSize = cell,
                CellPitch = pitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                CountSize = pc ? 14 : 12,
                GradeSize = pc ? 13 : 11,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = isMine ? "tbmine" : "tbtheirs",
            };
            float boxW = RanBagGrid.Width(cols, shell);
            // The 12-slot box is 6 columns in the 330px column; the larger cells drop
            // that to 4 per row, so their block starts lower by the row difference.
            float boxShift = RanBagGrid.Height(12, cols, shell)
                - RanBagGrid.Height(12, (int)Design.BoxCols,
                    new RanBagGrid.Style { CellSize = Design.BoxCell, CellPitch = Design.BoxPitch });
            col.Box = new RanBagGrid(panel, (Design.ColW - boxW) * 0.5f, Design.BoxY, 12, cols, Scale, Font, shell);
            if (isMine)
            {
                // Your own box reacts to a press by taking the item back and to a hold by showing
                // its stats.
                col.Box.CellPressed += OnMyBoxTapped;
                col.Box.CellHeld += i => HoldInfo(RanTradeClient.Mine, i);
            }
            else
            {
                // The peer's box is not yours to touch - pressing or holding a cell opens that item's stats.
                col.Box.CellHeld += i => HoldInfo(RanTradeClient.Theirs, i);
                col.Box.CellPressed += i => HoldInfo(RanTradeClient.Theirs, i);
            }
            RanTradeClient.Side side = isMine ? RanTradeClient.Mine : RanTradeClient.Theirs;
            col.Box.CellHoverEntered += i =>
            {
                // The index is checked against the box length. An empty cell hides the tooltip
                // instead of leaving the previous item's tooltip showing.
                GameSession.OwnedItem? info = i < 0 || i >= side.Box.Length ? null : side.Box[i];
                if (info.HasValue)
                {
                    RanItemTooltip.Show(info.Value);
                    return;
                }
                RanItemTooltip.Hide();
            };
            col.Box.CellHoverExited += RanItemTooltip.Hide;

            col.Money = Line(panel, "Money", 12f, Design.MoneyY + boxShift, Design.ColW - 24f, Design.MoneyH,
                string.Empty, TextAnchor.MiddleLeft, Gold, 14);
            if (isMine)
            {
                // Only the local column gets the money input button; the peer's money is
                // display-only.
                Button(panel, "MoneyInput", 95f, Design.MoneyBtnY + boxShift, 140f, 40f, Tr.T("ใส่เงิน"), ButtonTint, OnMoneyPressed, out _);
            }
            col.Mark = Line(panel, "Mark", 12f, Design.MarkY + boxShift, Design.ColW - 24f, Design.MarkH,
                string.Empty, TextAnchor.MiddleLeft, TextOff, 13);
        }

        // ---------- show / refresh ----------

        private void OnEnable()
        {
            RanTradeClient.Changed += Redraw;
            RanTradeClient.Ended += OnEnded;
            GameSession.ItemsChanged += Redraw;
            GameSession.MoneyChanged += Redraw;
        }

        private void OnDisable()
        {
            RanTradeClient.Changed -= Redraw;
            RanTradeClient.Ended -= OnEnded;
            GameSession.ItemsChanged -= Redraw;
            GameSession.MoneyChanged -= Redraw;
        }

        /// <summary>
        /// Redraw skips all work while closed, so opening must draw whatever changed while the
        /// window was hidden.
        /// </summary>
        public override void Show() { base.Show(); Redraw(); }

        private void OnEnded()
        {
            // The money numpad is closed together with the window when the trade ends.
            numpad?.Close();
            if (IsOpen) { Hide(); }
        }

        private void Redraw()
        {
            // Every subscribed event lands here, so a closed window ignores trade, bag and money
            // changes until Show.
            if (!IsOpen) { return; }
            DrawColumn(mine, RanTradeClient.Mine);
            DrawColumn(theirs, RanTradeClient.Theirs);

            // Each bag row returns a tuple. Items already in your box get true first. Other items
            // get false, plus an "X" mark when the table says they cannot be exchanged or they are
            // GM-generated; an item missing from the table gets no mark here, although tapping it
            // is refused.
            bagPanel.Draw(row =>
            {
                if (RanTradeClient.Mine.Holds(row.Guid))
                {
                    return (true, null, null);
                }
                RanItemTable.Item item = RanItemTable.Get(row.MainId, row.SubId);
                return (false, item != null && !item.CanExchangeEp1 || row.IsGmGen ? "X" : null, null);
            });
            // Copies the rows just drawn, so bagCells matches the visible cells for the tap and
            // hold handlers.
            bagPanel.CopyRows(bagCells);

            bool notAgreed = !RanTradeClient.Mine.Agree;
            // A new item/money/lock revokes your agreement, so the button goes back on.
            if (okButton != null) { okButton.Interactable = notAgreed; }
            // Lock is one-way from this window: once your side is locked, the button stays
            // disabled.
            if (lockButton != null) { lockButton.Interactable = !RanTradeClient.Mine.Lock; }
        }

        private void DrawColumn(Column col, RanTradeClient.Side side)
        {
            col.Name.text = side.Name;
            // Clearing first removes icons from the last draw, since empty cells below only get a
            // background.
            col.Box.Clear();
            for (int i = 0; i < 12; i++)
            {
                GameSession.OwnedItem? cell = side.Box[i];
                if (cell == null)
                {
                    // On a locked side every cell, empty or filled, gets the dark locked
                    // background; passing null resets an unlocked cell to the default.
                    col.Box.SetBack(i, side.Lock ? new Color?(LockedBack) : null);
                    continue;
                }
                RanItemTable.Item info = RanItemTable.Get(cell.Value.MainId, cell.Value.SubId);
                col.Box.SetItem(i, info?.Icon ?? RanItemTable.UnknownIcon, cell.Value.Count, RanItemCustom.DisplayGrade(cell.Value));
                col.Box.SetBack(i, side.Lock ? new Color?(LockedBack) : null);
            }
            col.Money.text = Tr.F("เงิน: {0:N0}", side.Money);
            string lockWord = side.Lock ? RanGameWord.Get("TRADE_LOCK_BUTTON") : string.Empty;
            string agreeWord = side.Agree ? RanGameWord.Get("TRADE_OKCANCEL_BUTTON") : string.Empty;
            // Line turns rich text on, so these colour tags render. The lock mark comes first with
            // a trailing space, and each part is empty when its flag is off.
            col.Mark.text = (side.Lock ? $"<color=#{ColorUtility.ToHtmlStringRGB(LockOn)}>[{lockWord}]</color> " : string.Empty)
                          + (side.Agree ? $"<color=#{ColorUtility.ToHtmlStringRGB(AgreeOn)}>[{agreeWord}]</color>" : string.Empty);
        }

        // ---------- actions ----------

        private void OnBagTapped(int cell)
        {
            // Ignores taps outside an active trade, out of range, or on an empty cell.
            if (!RanTradeClient.Active || cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue)
            {
                return;
            }
            GameSession.OwnedItem row = bagCells[cell].Value;
            // The checks run in this order. A locked offer is refused with the lock message, and
            // an item already offered is ignored silently. Next come items that cannot be
            // exchanged, a silent inventory lock, GM-generated items and a full 12-slot box. Only
            // after all of these does RegistItem send the item's Guid.
            if (RanTradeClient.Mine.Lock) { RanTradeClient.Refuse(RanGameText.Get("TRADE_LOCK_MESSAGE")); return; }
            if (RanTradeClient.Mine.Holds(row.Guid)) { return; }
            RanItemTable.Item item = RanItemTable.Get(row.MainId, row.SubId);
            if (item == null || !item.CanExchangeEp1)
            {
                RanTradeClient.Refuse(Tr.T("ไอเทมนี้แลกเปลี่ยนไม่ได้"));
                return;
            }
            if (RanTradeClient.InvenLocked()) { return; } // MID_WHEN_TRADE_ITEM_MOVE_INVEN_LOCKED
            if (row.IsGmGen)
            {
                RanTradeClient.Refuse(Tr.T("ไอเทมนี้แลกเปลี่ยนไม่ได้"));
                return;
            }
            if (RanTradeClient.Mine.Count >= 12)
            {
                RanTradeClient.Refuse(Tr.T("ช่องแลกเปลี่ยนเต็มแล้ว"));
                return;
            }
            RanTradeClient.RegistItem(row.Guid);
        }

        private void OnMyBoxTapped(int cell)
        {
            // Tapping your own box takes an offered item back. This is refused once your side is
            // locked and skipped silently while the inventory is locked.
            if (!RanTradeClient.Active || cell < 0 || cell >= 12)
            {
                return;
            }
            GameSession.OwnedItem? held = RanTradeClient.Mine.Box[cell];
            if (!held.HasValue)
            {
                return;
            }
            if (RanTradeClient.Mine.Lock) { RanTradeClient.Refuse(RanGameText.Get("TRADE_LOCK_MESSAGE")); return; }
            if (RanTradeClient.InvenLocked()) { return; }
            RanTradeClient.RemoveItem(held.Value.Guid);
        }

        private void OnBagHeld(int cell)
        {
            // Holding a bag cell only shows the item's stats, so it works even when no trade is
            // active.
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue)
            {
                return;
            }
            ShowInfo(bagCells[cell].Value);
        }

        private void HoldInfo(RanTradeClient.Side side, int cell)
        {
            if (cell < 0 || cell >= 12)
            {
                return;
            }
            GameSession.OwnedItem? held = side.Box[cell];
            if (!held.HasValue)
            {
                return;
            }
            ShowInfo(held.Value);
        }

        private void ShowInfo(GameSession.OwnedItem owned)
        {
            // Uses the RanHudWindows above this window if there is one, and otherwise any in the
            // scene; if none is found, the hold does nothing.
            RanHudWindows hud = GetComponentInParent<RanHudWindows>() ?? FindAnyObjectByType<RanHudWindows>();
            if (hud == null)
            {
                return;
            }
            hud.ItemInfo.Display(owned, false);
        }

        private void OnMoneyPressed()
        {
            if (!RanTradeClient.Active) { return; }
            if (RanTradeClient.Mine.Lock) { RanTradeClient.Refuse(RanGameText.Get("TRADE_LOCK_MESSAGE")); return; }
            if (RanTradeClient.InvenLocked()) { return; }
            // The numpad opens at the amount already offered, with GameSession.Money passed as its
            // upper value, and the confirmed amount goes to SetMoney.
            numpad.Open(RanGameText.Get("TRADE_MONEY"), RanTradeClient.Mine.Money, GameSession.Money,
                m => RanTradeClient.SetMoney(m));
        }

        private void OnLockPressed()
        {
            // Pressing lock again after your side is locked does nothing.
            if (!RanTradeClient.Active || RanTradeClient.Mine.Lock) { return; }
            RanTradeClient.Lock();
        }

        private void OnOkPressed()
        {
            if (!RanTradeClient.Active) { return; }
            // Agreeing requires both sides to be locked and enough bag room for the peer's items.
            // Pressing again after agreeing does nothing.
            if (!RanTradeClient.Mine.Lock || !RanTradeClient.Theirs.Lock)
            {
                RanTradeClient.Refuse(RanGameText.Get("TRADE_LOCK_REQUIRED"));
                return;
            }
            if (!HasRoomForTheirBox()) { RanTradeClient.Refuse(RanGameText.Get("TRADE_AGREE_FAIL_MYINVEN")); return; }
            if (RanTradeClient.Mine.Agree) { return; }
            RanTradeClient.Agree();
        }

        /// <summary>
        /// Counts free bag cells and checks that the peer's items fit. Cells 0..299 that hold an
        /// item are marked, and free cells are counted up to UsableCells (clamped to 0..300). Each
        /// item whose cell lies outside that range takes away one more free cell. Your own offered
        /// items leave the bag, so their count is added back. For example, with 30 usable cells, 25
        /// marked and one outside item, free is 5 - 1 = 4, and a 6-item peer box fits if you offer
        /// 2 (6 &lt;= 4 + 2).
        /// </summary>
        private static bool HasRoomForTheirBox()
        {
            int usable = Mathf.Clamp(GameSession.UsableCells, 0, 300);
            bool[] occupied = new bool[300];
            int foreign = 0;
            foreach (GameSession.OwnedItem item in GameSession.Bag)
            {
                if (item.Cell >= 0 && item.Cell < occupied.Length)
                {
                    occupied[item.Cell] = true;
                }
                else
                {
                    foreign++; // a cell the window does not know, still in the way
                }
            }
            int free = 0;
            for (int i = 0; i < usable; i++)
            {
                if (!occupied[i])
                {
                    free++;
                }
            }
            free = Mathf.Max(0, free - foreign);
            return RanTradeClient.Theirs.Count <= free + RanTradeClient.Mine.Count;
        }

        private void OnCancelPressed()
        {
            // This is also the Closed handler, so the guards matter: the trade is cancelled only
            // while active, and Hide only runs while the window is open.
            numpad?.Close();
            if (RanTradeClient.Active) { RanTradeClient.Cancel(); }
            if (IsOpen) { Hide(); }
        }

        // ---------- chrome ----------

        private RanHudButton Button(RectTransform parent, string name, float x, float y, float w, float h, string caption, Color tint, Action onRelease, out Text label)
        {
            RectTransform host = Place(parent, name, new Vector4(x, y, w, h));
            Image image = host.gameObject.AddComponent<Image>();
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            // Sliced borders follow the HUD scale: at Scale 2 the multiplier is 0.5, which draws
            // the border twice as large. The 0.01 floor avoids dividing by zero.
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            image.color = tint;
            image.raycastTarget = true;
            label = TextAt(host, "Label", new Vector4(0f, 0f, w, h), caption, TextAnchor.MiddleCenter, Color.white);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            label.fontStyle = FontStyle.Bold;
            RanHudButton button = host.gameObject.AddComponent<RanHudButton>();
            // The ids come out as trade_lock, trade_ok, trade_cancel and trade_moneyinput.
            button.Id = "trade_" + name.ToLowerInvariant();
            button.Init(image, null, label);
            // The release callback is wrapped so that a null onRelease does nothing.
            button.Released += () => onRelease?.Invoke();
            return button;
        }

        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rt = Place(parent, name, new Vector4(x, y, w, h));
            Image back = rt.gameObject.AddComponent<Image>();
            back.color = PanelBack;
            // The panel background ignores raycasts, so taps reach the grids and buttons placed on
            // it.
            back.raycastTarget = false;
            RanBagGrid.Outline(rt, PanelEdge);
            return rt;
        }

        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text, TextAnchor anchor, Color colour, int size)
        {
            Text t = Place(parent, name, new Vector4(x, y, w, h)).gameObject.AddComponent<Text>();
            t.font = Font;
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            t.alignment = anchor;
            t.color = colour;
            t.text = text;
            // Labels ignore raycasts and overflow their rect in both directions instead of
            // wrapping or clipping.
            t.raycastTarget = false;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }
    }
}
