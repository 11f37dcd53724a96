/*
 * Trades items and money between the player's bag and an NPC's storage lockers. The lockers are
 * five channels indexed 0–4 in RanStorageClient.Usable and RanStorageClient.Items. Redraw rebuilds
 * both grids, the tabs, the money lines and the state line from RanStorageClient and GameSession.
 * It also prunes the two guid selection sets down to items that still exist. While the component
 * is enabled, Redraw runs again on every storage, item or money change event. Buttons send
 * requests through RanStorageClient and clear the local selection without waiting for a reply,
 * leaving later updates to arrive through those events. Closing the window notifies the client and
 * resets it, and OpenFor resets it again before asking a new NPC.
 */
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // RanStorageWindow.cs — the storage-locker window: a six-column bag grid with up to 24 active
    // deposit cells and five locker tabs. Tapping bag items or locker items selects them;
    // tapping another item toggles that selection, and the deposit/withdraw buttons move the whole
    // selection in one server request each. A long press (mouse hold) opens the item description.
    public sealed class RanStorageWindow : RanAtlasWindow
    {
        #region Design
        private static class Design
        {
            // 1030 x 460, left-right: the locker grid 520 wide on the left, the bag on a 504-wide
            // right panel.
            public const float Width = 1030f, Height = 460f;

            /// <summary>
            /// The right panel starts at LeftW plus a 6px gap: 0 + 520 + 6 = 526.
            /// </summary>
            public const float LeftX = 0f, LeftW = 520f, RightX = 526f, RightW = 504f;

            // The five locker page tabs along the top of the left panel, 96x40 from 8,6 with a
            // 6px gap between them. A closed page's tab stays greyed.
            public const float TabY = 6f, TabH = 40f;
            /// <summary>
            /// Tab i sits at 8 + i * 102. Tab 4 therefore starts at 416 and ends at 512, inside the
            /// 520-wide left panel.
            /// </summary>
            public const float TabW = 96f, TabGap = 6f, TabX = 8f;

            // Locker grid: 6 x 4 = 24 cells of 56px on a 64px pitch.
            public const float StoreCell = 56f, StorePitch = 64f, StoreGridY = 56f;
            /// <summary>
            /// Four rows on a 64px pitch from y 56 end at 56 + 3 * 64 + 56 = 304, so the money row
            /// at 320 clears the grid.
            /// </summary>
            public const float StoreMoneyY = 320f;

            public const float MoneyH = 40f;
            public const float StateY = 368f;

            public const float StateH = 40f;

            public const float HintY = 412f;
            public const float HintH = 40f;

            public const float BagTitleY = 6f, BagTitleH = 22f;

            // The bag grid: 6 columns of 50px cells on a 54px pitch.
            public const float BagCell = 50f, BagPitch = 54f, BagGridY = 32f, BagCols = 6f;

            /// <summary>
            /// Shares its y with HintY, so the bag's money row lines up with the hint line on the
            /// left panel.
            /// </summary>
            public const float BagMoneyY = 412f;

            public const float ButtonW = 110f, ButtonH = 40f;

            // Bag pager toggle boxes.
            public const float BagPageW = 44f, BagPageH = 22f, BagPagePitch = 48f;
        }
        #endregion

        #region Style
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TabOn = new(0.29f, 0.31f, 0.35f, 1f);
        private static readonly Color TabOff = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color TextLocked = new(0.45f, 0.46f, 0.48f);
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color SlotBack = Ep1Theme.Deep;
        private static readonly Color SlotEdge = Ep1Theme.CopperDeep;
        // The action row below the grids.
        private static readonly Color ButtonTint = new Color(0.85f, 0.88f, 0.95f);
        private static readonly Color PageTabActive = Ep1Theme.CopperDeep;
        private static readonly Color PageTabOff = Ep1Theme.Panel;
        /// <summary>
        /// Half-transparent, so a selected cell's tint is laid over its slot background.
        /// </summary>
        private static readonly Color SelectedBack = new Color(0.85f, 0.68f, 0.15f, 0.55f);
        #endregion

        /// <summary>
        /// Indexed by locker channel 0–4, the same index as RanStorageClient.Usable and Items.
        /// </summary>
        private readonly UnityEngine.UI.Image[] tabBacks = new UnityEngine.UI.Image[5];
        private readonly Text[] tabLabels = new Text[5];
        // One selection SET per surface, so a locker item and a bag item never share a highlight.
        private readonly HashSet<long> selBag = new();
        private readonly HashSet<long> selStore = new();
        private readonly UnityEngine.UI.Image[] bagPageFaces = new UnityEngine.UI.Image[5];
        private readonly Text[] bagPageLabels = new Text[5];
        private RanBagGrid storeGrid;
        private RanBagPanel bagPanel;
        /// <summary>
        /// Filled by bagPanel.CopyRows on every Redraw. A tapped or held cell number indexes
        /// straight into it, and a null entry is an empty cell.
        /// </summary>
        private readonly GameSession.OwnedItem?[] bagCells = new GameSession.OwnedItem?[300];
        private Text depositItemsLabel, withdrawItemsLabel, storeMoneyText, bagMoneyText, stateText, hintText;
        private RanNumpadModal numpad;
        /// <summary>
        /// Locker channel 0–4 shown in the grid; OpenFor and ShowFromCard reset it to 0.
        /// </summary>
        private int shownChannel;
        private int bagPage;

        protected override string Title
        {
            get
            {
                return RanGameWord.Get("STORAGE_NAME_STATIC");
            }
        }
        protected override Vector2 ClientSize
        {
            get
            {
                return new Vector2(1030f, 460f);
            }
        }
        protected override float HeightFraction
        {
            get
            {
                return 0.88f;
            }
        }

        #region Layout
        protected override void BuildContent()
        {
            var left = Panel(Body, "Left", 0f, 0f, 520f, 460f);
            var right = Panel(Body, "Right", 526f, 0f, 504f, 460f);

            // The five locker page tabs. A closed page's tab stays greyed.
            for (int i = 0; i < 5; i++)
            {
                // A C# for-loop variable is shared by every iteration, so each Released handler
                // needs its own copy to report its own tab.
                int captured = i;
                float x = Design.TabX + i * (Design.TabW + Design.TabGap);
                var rect = Place(left, "Tab" + i, new Vector4(x, Design.TabY, Design.TabW, Design.TabH));
                var tabImage = rect.gameObject.AddComponent<Image>();
                tabImage.color = TabOff;
                tabImage.raycastTarget = true;
                RanBagGrid.Outline(rect, SlotEdge);
                tabBacks[i] = tabImage;
                tabLabels[i] = Line(rect, "Caption", 0f, 0f, Design.TabW, Design.TabH, TabCaption(i), TextAnchor.MiddleCenter, TextOff, 13);
                RanHudButton button = rect.gameObject.AddComponent<RanHudButton>();
                button.Id = "storage_tab" + i;
                button.Init(tabImage, null, tabLabels[i]);
                button.Released += () => OnTabPressed(captured);
            }

            // Both grids take a tap to select and a long press for the item description.
            RanBagGrid.Style storeStyle = new RanBagGrid.Style
            {
                CellSize = Design.StoreCell,
                CellPitch = Design.StorePitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "store",
            };
            float storeGridWidth = RanBagGrid.Width(6, storeStyle);
            // Centres the 6-column, 24-cell grid in the left panel: x = (520 − width) / 2.
            storeGrid = new RanBagGrid(left, (Design.LeftW - storeGridWidth) * 0.5f,
                Design.StoreGridY, 24,
                6, Scale, Font, storeStyle);
            storeGrid.CellPressed += OnStoreCellTapped;
            storeGrid.CellHeld += OnStoreCellHeld;

            storeMoneyText = Line(left, "StoreMoney", 16f, Design.StoreMoneyY, 370f, Design.MoneyH,
                string.Empty, TextAnchor.MiddleLeft, Gold, 15);
            RanPartyWindowParts.RectButton(Place, Scale, ButtonText, left, "DrawMoney",
                new Vector4(398f, Design.StoreMoneyY, Design.ButtonW, Design.ButtonH), Tr.T("ถอนเงิน"),
                ButtonTint, OnDrawMoneyPressed);
            var withdrawItems = RanPartyWindowParts.RectButton(Place, Scale, ButtonText, left, "DrawItems",
                new Vector4(280f, Design.StoreMoneyY, Design.ButtonW, Design.ButtonH), Tr.T("ถอนของ"),
                ButtonTint, OnWithdrawSelected);
            // Kept so Redraw can append the selection count to the caption.
            withdrawItemsLabel = withdrawItems.GetComponentInChildren<Text>();
            // The state line shows whether the shown locker is usable and its remaining rental
            // time; the hint line explains how the window moves items.
            stateText = Line(left, "State", 16f, Design.StateY, 370f, Design.StateH, string.Empty,
                TextAnchor.MiddleLeft, TextOff, 12);
            RanPartyWindowParts.RectButton(Place, Scale, ButtonText, left, "UseItem",
                new Vector4(398f, Design.StateY, Design.ButtonW, Design.ButtonH),
                Tr.Pick("ใช้", "Use"), ButtonTint, OnUseSelected);
            hintText = Line(left, "Hint", 16f, Design.HintY, 488f, Design.HintH,
                Tr.T("แตะของเพื่อเลือก (แตะซ้ำ = เอาออก) แล้วกด ฝากของ/ถอนของ ทีเดียวทั้งชุด · กดค้าง = รายละเอียด"),
                TextAnchor.MiddleLeft, TextOff, 11);

            // The bag is this window's own inventory: the page toggles pick the page, the grid
            // under them shows it.
            float bagLeadingX = 204f;
            // The title shares its band with the page toggles.
            Line(right, "BagTitle", 8f, Design.BagTitleY, bagLeadingX - 16f, Design.BagTitleH,
                RanGameWord.Get("MODERN_INVENTORY_WINDOW_TEXT"), TextAnchor.MiddleLeft, TextOn, 13);
            RanBagGrid.Style bagStyle = new RanBagGrid.Style
            {
                CellSize = Design.BagCell,
                CellPitch = Design.BagPitch,
                SlotBack = SlotBack,
                SlotEdge = SlotEdge,
                CountColor = Gold,
                Input = RanBagGrid.InputMode.TapHold,
                IdPrefix = "storebag",
            };
            float bagGridWidth = RanBagGrid.Width(6, bagStyle);
            bagPanel = RanBagPanel.Create(right, (Design.RightW - bagGridWidth) * 0.5f, Design.BagGridY,
                6, 7, bagStyle,
                new Vector2(bagLeadingX, Design.BagTitleY), new Vector2(Design.BagPageW, Design.BagPageH),
                Design.BagPagePitch, Scale, Font, "storebag");
            bagPanel.View.CellTapped += OnBagCellTapped;
            bagPanel.View.CellHeld += OnBagCellHeld;

            bagMoneyText = Line(right, "BagMoney", 16f, Design.BagMoneyY, 354f, Design.MoneyH,
                string.Empty, TextAnchor.MiddleLeft, Gold, 15);
            RanPartyWindowParts.RectButton(Place, Scale, ButtonText, right, "SaveMoney",
                new Vector4(382f, Design.BagMoneyY, Design.ButtonW, Design.ButtonH), Tr.T("ฝากเงิน"),
                ButtonTint, OnSaveMoneyPressed);
            var depositItems = RanPartyWindowParts.RectButton(Place, Scale, ButtonText, right, "SaveItems",
                new Vector4(264f, Design.BagMoneyY, Design.ButtonW, Design.ButtonH), Tr.T("ฝากของ"),
                ButtonTint, OnDepositSelected);
            // Kept so Redraw can append the bag selection count to the caption.
            depositItemsLabel = depositItems.GetComponentInChildren<Text>();

            // One numpad covers the whole body and is shared by the deposit-money and
            // withdraw-money buttons.
            numpad = new RanNumpadModal(Body, ClientSize, Scale, Font);

            Closed += () =>
            {
                // The server is done with this session once the window goes away: tell it
                // and reset the counters so a reopen re-asks.
                RanStorageClient.NoteClosed();
                RanStorageClient.Reset();
            };
        }

        /// <summary>
        /// Channel 0 gets the storage name and channels 4 and above a fixed translated caption.
        /// Channels 1–3 get the card-number word at channel − 1, so channel 1 uses index 0, the
        /// same index the card window's first button shows.
        /// </summary>
        private static string TabCaption(int channel)
        {
            if (channel == 0)
                return RanGameWord.Get("STORAGE_NAME_STATIC");
            if (channel >= 4)
                return Tr.T("พรีเมียม");
            return RanGameWord.Get("STORAGE_CARD_NUMBER", channel - 1);
        }

        private void OnEnable()
        {
            // Subscriptions live only while the component is enabled, and OnDisable removes the
            // same three. A disabled window is therefore never redrawn by these events.
            RanStorageClient.Changed += Redraw;
            GameSession.ItemsChanged += Redraw;
            GameSession.MoneyChanged += Redraw;
        }

        private void OnDisable()
        {
            RanStorageClient.Changed -= Redraw;
            GameSession.ItemsChanged -= Redraw;
            GameSession.MoneyChanged -= Redraw;
        }
        #endregion

        #region State
        public void OpenFor(int npcGaeaId)
        {
            // Discard everything a previous session left behind -- a reopen must re-ask the server
            // rather than trust prior in-memory values.
            RanStorageClient.Reset();
            // Reset runs before Open, so nothing from an earlier NPC's session survives into the
            // new one.
            RanStorageClient.Open(npcGaeaId);
            shownChannel = 0;
            Show();
            Redraw();
        }

        /// <summary>Re-shows this window on the first locker page, keeping the current locker data.</summary>
        public void ShowFromCard()
        {
            // Unlike OpenFor, this neither resets nor re-opens RanStorageClient, so no new request
            // goes to the server.
            shownChannel = 0;
            Show();
            Redraw();
        }

        public override void Show()
        {
            base.Show();
            // Every show path redraws, so the grids reflect the latest client state as the window
            // appears.
            Redraw();
        }

        private void Redraw()
        {
            // The change events can fire while the window is closed; drawing is skipped until it
            // is open.
            if (!IsOpen) return;

            for (int i = 0; i < 5; i++)
            {
                // Tab 4 is forced active on every redraw.
                if (i == 4 && tabBacks[i] != null)
                    tabBacks[i].gameObject.SetActive(true);
                bool usable = RanStorageClient.Usable[i];
                bool active = i == shownChannel;
                if (tabBacks[i] != null) tabBacks[i].color = active ? TabOn : TabOff;
                // A locked locker's label stays in the locked colour even when its tab is the one
                // shown; the tab background still shows as active.
                if (tabLabels[i] != null) tabLabels[i].color = !usable ? TextLocked : active ? TextOn : TextOff;
            }

            // The grid is cleared on every redraw, with int.MaxValue for a usable locker and 0 for
            // a locked one.
            storeGrid.Clear(RanStorageClient.Usable[shownChannel] ? int.MaxValue : 0);

            List<GameSession.OwnedItem> channelItems = RanStorageClient.Items[shownChannel];
            // A store item can leave the locker while selected (withdrawn from elsewhere, a
            // refresh): drop it from this set rather than letting a later deposit/withdraw act
            // on a guid the server no longer has.
            HashSet<long> liveStore = new HashSet<long>();
            // At most 24 items are drawn. Items past index 23 are left out of liveStore, so any
            // selection on them is pruned below.
            for (int index = 0; index < channelItems.Count && index < 24; index++)
            {
                RanItemTable.Item entry = RanItemTable.Get(channelItems[index].MainId, channelItems[index].SubId);
                storeGrid.SetItem(index, entry?.Icon ?? RanItemTable.UnknownIcon,
                    channelItems[index].Count, RanItemCustom.DisplayGrade(channelItems[index]));
                storeGrid.SetBound(index, channelItems[index].IsBound);
                liveStore.Add(channelItems[index].Guid);
                // Cell index equals the item's index in channelItems, which is what
                // OnStoreCellTapped and OnStoreCellHeld rely on.
                if (selStore.Contains(channelItems[index].Guid)) storeGrid.SetBack(index, SelectedBack);
            }
            selStore.RemoveWhere(g => !liveStore.Contains(g));

            // For each bag item the callback returns the mark, a corner label and an optional
            // background. The mark is always false. The corner shows "X" when the item is in the
            // table and DepositRefusal gives a reason. Selected items get the selection tint.
            bagPanel.Draw(delegate(GameSession.OwnedItem owned)
            {
                RanItemTable.Item entry = RanItemTable.Get(owned.MainId, owned.SubId);
                bool mark = false;
                string corner = entry != null && RanStorageClient.DepositRefusal(owned) != null ? "X" : null;
                return (mark, corner, selBag.Contains(owned.Guid) ? SelectedBack : (Color?)null);
            });
            bagPanel.CopyRows(bagCells);
            // As with the locker grid above: a deposited or vanished bag item leaves this set.
            HashSet<long> liveBag = new HashSet<long>();
            // Pruning checks the whole bag rather than only the drawn page, so selections on other
            // bag pages survive a page change.
            foreach (GameSession.OwnedItem owned in GameSession.Bag) liveBag.Add(owned.Guid);
            selBag.RemoveWhere(g => !liveBag.Contains(g));
            // The captions show the count when something is selected, for example three selected
            // bag items put 3 in the deposit caption.
            if (depositItemsLabel != null)
                depositItemsLabel.text = selBag.Count > 0
                    ? Tr.F("ฝากของ ({0})", selBag.Count) : Tr.T("ฝากของ");
            if (withdrawItemsLabel != null)
                withdrawItemsLabel.text = selStore.Count > 0
                    ? Tr.F("ถอนของ ({0})", selStore.Count) : Tr.T("ถอนของ");
            // N0 groups thousands by the current culture, for example 1234567 as "1,234,567" under
            // an English culture.
            storeMoneyText.text = string.Format("{0}: {1:N0}", RanGameWord.Get("STORAGE_NAME_STATIC"), RanStorageClient.Money);
            bagMoneyText.text = string.Format("{0}: {1:N0}", RanGameWord.Get("MODERN_INVENTORY_WINDOW_TEXT"), GameSession.Money);
            // The state line is empty until storage info arrives. A locked locker shows the usable
            // word with argument 1. Channels 1–3 show their remaining time, and channels 0 and 4
            // show the plain usable word.
            stateText.text = !RanStorageClient.InfoReceived
                ? string.Empty
                : !RanStorageClient.Usable[shownChannel]
                    ? RanGameWord.Get("STORAGE_USABLE", 1)
                    : shownChannel >= 1 && shownChannel < 4
                        // A rented secondary locker instead shows how much time is left on it.
                        ? RanStorageClient.FormatTimeLeft(shownChannel)
                        : RanGameWord.Get("STORAGE_USABLE");
        }
        #endregion

        #region Actions
        private void OnTabPressed(int channel)
        {
            if (channel < 0 || channel >= 5)
                return;
            // A locked locker still becomes the shown tab after the notice; only bag taps and the
            // item actions refuse it.
            if (!RanStorageClient.Usable[channel])
            {
                RanHudMobile.Instance?.ShowNotice(
                    RanGameWord.Get("STORAGE_USABLE", 1) + " - " + RanStorageClient.UnusableReason(channel));
            }
            // The locker selection is cleared only on an actual change, so re-pressing the shown
            // tab keeps it.
            if (channel != shownChannel)
                selStore.Clear();   // locker selection is per locker: another locker's list must
                                    // not inherit our guids.

            shownChannel = channel;
            Redraw();
        }

        /// <summary>
        /// Checks run in order: valid filled cell, deposit refusal, usable locker, then toggle.
        /// Remove returns false when the guid is absent, and then Add selects it.
        /// </summary>
        private void OnBagCellTapped(int cell)
        {
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) return;
            GameSession.OwnedItem owned = bagCells[cell].Value;
            // Tapping an item that cannot be deposited must not put it into the selection.
            // Say why instead.
            string refusal = RanStorageClient.DepositRefusal(owned);
            if (refusal != null)
            {
                RanHudMobile.Instance?.ShowNotice(refusal);
                return;
            }
            // A locked channel refuses the click.
            if (!RanStorageClient.Usable[shownChannel])
            {
                RanHudMobile.Instance?.ShowNotice(RanStorageClient.UnusableReason(shownChannel));
                return;
            }
            if (!selBag.Remove(owned.Guid))
                selBag.Add(owned.Guid);
            Redraw();
        }

        /// <summary>
        /// Has no usability check, unlike bag taps; the cell number indexes the shown locker's list
        /// directly.
        /// </summary>
        private void OnStoreCellTapped(int cell)
        {
            List<GameSession.OwnedItem> channelItems = RanStorageClient.Items[shownChannel];
            if (cell < 0 || cell >= channelItems.Count) return;
            if (!selStore.Remove(channelItems[cell].Guid))
                selStore.Add(channelItems[cell].Guid);
            Redraw();
        }

        private void OnDepositSelected()
        {
            if (selBag.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(
                    Tr.T("แตะเลือกของในกระเป๋าก่อน แล้วกด ฝากของ"));
                return;
            }
            // Returns silently when the locker is locked, keeping the selection for a later try.
            if (RanStorageClient.LockerLocked()) return;
            int channel = shownChannel;
            // One deposit request per selected item, sent from a copy of the selection.
            foreach (long guid in new List<long>(selBag))
                RanStorageClient.Deposit(channel, guid, GameSession.Bag.FirstOrDefault(o => o.Guid == guid).Count);
            // Cleared right after sending; the server's reply reaches the grids through the change
            // events.
            selBag.Clear();
            Redraw();
        }

        private void OnUseSelected()
        {
            List<GameSession.OwnedItem> channelItems = RanStorageClient.Items[shownChannel];
            GameSession.OwnedItem picked = default;
            int count = 0;
            // Counts selections that are in the shown locker only, so exactly one must be selected
            // here for Use to go ahead.
            foreach (GameSession.OwnedItem item in channelItems)
            {
                if (selStore.Contains(item.Guid))
                {
                    picked = item;
                    count++;
                }
            }
            if (count != 1)
            {
                RanHudMobile.Instance?.ShowNotice(
                    Tr.Pick("แตะเลือกยาหรือคัมภีร์สกิลในตู้ 1 ชิ้น แล้วกด ใช้", "Select one potion or skill book in the locker, then press Use"));
                return;
            }
            RanItemTable.Item items = RanItemTable.Get(picked.MainId, picked.SubId);
            bool skillBook = items != null && items.IsSkillBook;
            // Only items the table marks as a skill book or a drug are accepted; an unknown item
            // is refused too.
            if (items == null || (!skillBook && !items.IsDrug))
            {
                RanHudMobile.Instance?.ShowNotice(
                    Tr.Pick("ใช้จากตู้ได้เฉพาะยาและคัมภีร์สกิล", "Only potions and skill books can be used from the locker"));
                return;
            }
            if (RanUnityClient.Ep1.Ep1ItemCool.BlocksUse(picked.MainId, picked.SubId)) return;
            // The skill-book flag chooses the request kind, sent with the shown channel, the NPC
            // id from RanStorageClient and the item's guid.
            RanUnityClient.Ep1.Ep1Gaps1.SendStorageUse(skillBook, shownChannel, RanStorageClient.NpcGaeaId, picked.Guid);
            // The server will update the stack or consume the last item and send a fresh storage
            // list. Clear only local highlight state; no optimistic count mutation.
            if (picked.Count <= 1)
                selStore.Remove(picked.Guid);
        }

        private void OnWithdrawSelected()
        {
            if (selStore.Count == 0)
            {
                RanHudMobile.Instance?.ShowNotice(
                    Tr.T("แตะเลือกของในตู้ก่อน แล้วกด ถอนของ"));
                return;
            }
            if (RanStorageClient.LockerLocked()) return;
            int channel = shownChannel;
            // Same per-item withdraw path as OnDepositSelected above.
            foreach (long guid in new List<long>(selStore))
                RanStorageClient.Withdraw(channel, guid, RanStorageClient.Items[channel].Find(o => o.Guid == guid).Count);
            selStore.Clear();
            Redraw();
        }

        // Long press: the item description.
        private void OnBagCellHeld(int cell)
        {
            if (cell < 0 || cell >= bagCells.Length || !bagCells[cell].HasValue) return;
            // Only filled cells open a description; a null cell does nothing.
            ShowInfo(bagCells[cell].Value);
        }

        private void OnStoreCellHeld(int cell)
        {
            List<GameSession.OwnedItem> channelItems = RanStorageClient.Items[shownChannel];
            if (cell < 0 || cell >= channelItems.Count) return;
            ShowInfo(channelItems[cell]);
        }

        private void ShowInfo(GameSession.OwnedItem owned)
        {
            // Looks for the window host among this object's parents first, then anywhere in the
            // scene, and does nothing if none exists.
            RanHudWindows windows = GetComponentInParent<RanHudWindows>()
                ?? UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            if (windows == null) return;
            // The item description is opened with false and -1 for both bag and locker items.
            windows.ItemInfo.Display(owned, false, -1);
        }
        #endregion

        #region Numpad actions
        private void OnSaveMoneyPressed()
        {
            if (RanStorageClient.LockerLocked()) return;
            long personal = GameSession.Money;
            // With no money to deposit, a notice is shown instead of the numpad.
            if (personal <= 0)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_BUY_FB_LOWMONEY"));
                return;
            }
            // The numpad's range runs from 0 to the player's money at the time of the press, and
            // only a positive amount is sent.
            numpad.Open(RanGameText.Get("PLAYINTERFACE_31"), 0L, personal, amount =>
            {
                if (amount > 0)
                    RanStorageClient.SaveMoney(amount);
            });
        }

        private void OnDrawMoneyPressed()
        {
            if (RanStorageClient.LockerLocked()) return;
            long storage = RanStorageClient.Money;
            if (storage <= 0)
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMPMARKET_BUY_FB_LOWMONEY"));
                return;
            }
            // The numpad is bounded by the storage's money at the time of the press; a zero entry
            // sends nothing.
            numpad.Open(RanGameText.Get("PLAYINTERFACE_32"), 0L, storage, amount =>
            {
                if (amount > 0)
                    RanStorageClient.DrawMoney(amount);
            });
        }
        #endregion

        #region UI builders
        private Text ButtonText(RectTransform parent, string name, Vector4 rect, string caption)
        {
            return TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null);
        }

        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            var rect = Place(parent, name, new Vector4(x, y, w, h));
            var image = rect.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            // The backdrop takes no pointer events itself.
            image.raycastTarget = false;
            RanBagGrid.Outline(rect, PanelEdge);
            return rect;
        }

        private Text Line(RectTransform parent, string name, float x, float y, float w, float h, string text,
            TextAnchor anchor, Color colour, int size)
        {
            var rect = Place(parent, name, new Vector4(x, y, w, h));
            Text label = rect.gameObject.AddComponent<Text>();
            label.font = Font;
            // The font size is scaled by Scale and rounded, then raised to MinFont if smaller. For
            // example, size 12 at Scale 1.5 becomes 18.
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            label.alignment = anchor;
            label.color = colour;
            label.text = text;
            label.raycastTarget = false;
            // These labels neither wrap nor clip, so long text can run past their boxes.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }
        #endregion
    }
}
