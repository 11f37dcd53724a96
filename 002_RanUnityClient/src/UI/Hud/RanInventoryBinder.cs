/*
 * Shows the character's items from GameSession in the inventory window and sends the player's item
 * actions back out. Attach adds the component, subscribes Refresh and RefreshPreview to the
 * session's change events and draws once. Refresh hooks the window's input events the first time
 * the window exists. It then rebuilds the equip images, the 300-cell bag (or the wish-list or
 * fashion tab), the identity and money lines, and any detail panel this binder opened. The input
 * handlers read the cells and wearing arrays that Refresh last filled. Use, equip, split, drop,
 * sell and destroy requests go out through WorldNet and the other clients, most of them after a
 * check, numpad or confirm dialog. Most of these paths close the detail panel once the request is
 * sent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Drives the inventory window from what the character actually owns.
    /// The window was always capable of showing items; nothing was giving it
    /// any, so it sat on the pack-2 mockup. This puts the character's goods
    /// there - their icons, their counts - and moves an item when you move one.
    /// Using, equipping, splitting, dropping, selling and destroying an item go
    /// out from here too, each behind the checks or confirmation it needs.
    /// </summary>
    public sealed class RanInventoryBinder : MonoBehaviour
    {
        /// <summary>
        /// The HUD window host, set by Attach. Windows are reached through its *IfBuilt properties
        /// where possible, so a refresh does not build a window only to draw into it.
        /// </summary>
        private RanHudWindows windows;
        /// <summary>
        /// Set once Refresh has subscribed to the inventory window's events. The window may not
        /// exist at Attach, so hooking waits for the first Refresh that finds it. OnDestroy unhooks
        /// only when this is set.
        /// </summary>
        private bool hooked;
        /// <summary>
        /// Set by OpenInfo after it subscribes to the detail panel's buttons, so repeated openings
        /// do not add duplicate handlers.
        /// </summary>
        private bool infoHooked;
        /// <summary>
        /// Worn items indexed by equip image, not by wear slot; its length matches
        /// WearSlotForImage. Refresh clears it and refills it only in normal equip mode, so in
        /// fashion mode every entry has Count 0.
        /// </summary>
        private readonly GameSession.OwnedItem[] wearing = new GameSession.OwnedItem[18];
        /// <summary>
        /// Bag items indexed by cell number 0..299. A default entry (Count 0) is an empty cell. It
        /// is filled only while the own-bag tab (0) is shown; on the other tabs every entry stays
        /// empty.
        /// </summary>
        private readonly GameSession.OwnedItem[] cells = new GameSession.OwnedItem[300];
        /// <summary>
        /// Items shown on the fashion tab, by row. Rows are packed from 0, so a row index maps
        /// straight to an entry here.
        /// </summary>
        private readonly List<GameSession.OwnedItem> fashionShown = new List<GameSession.OwnedItem>();
        /// <summary>
        /// The (main, sub) ids shown on the wish-list tab, by row, packed the same way as
        /// fashionShown.
        /// </summary>
        private readonly List<(int, int)> wishShown = new List<(int, int)>();

        /// <summary>The wear slot each equip image shows, in image order.</summary>
        private static readonly int[] WearSlotForImage =
            { 0, 7, 1, 6, 8, 3, 2, 10, 5, 4, 9, 13, 19, 15, 14, 18, 16, 17 };

        /// <summary>The wear slots that can carry a fashion look.</summary>
        private static readonly int[] FashionSlots = { 0, 1, 2, 3, 4, 5, 19 };

        /// <summary>
        /// Wear slot used for worn lookups and unequip. Example: image 1 maps to slot 7, which then
        /// passes through GameSession.HandSlot. Fashion code indexes WearSlotForImage directly
        /// without HandSlot.
        /// </summary>
        private static int WearSlotOf(int image) => GameSession.HandSlot(WearSlotForImage[image]);

        /// <summary>
        /// Guid of the item picked up by a long press, or 0. Refresh and DropHeld compare it with
        /// the held cell's current item, so a hold whose item has moved or gone is dropped rather
        /// than applied to another item.
        /// </summary>
        private long heldGuid;
        /// <summary>
        /// The trash, split and move strip modes are kept mutually exclusive. Each arm method
        /// clears the other two, and a tap on an empty cell clears all three.
        /// </summary>
        private bool trashArmed;
        private bool splitArmed;
        /// <summary>Item Movement - pick an item, then pick a cell to move/merge it into.</summary>
        private bool moveArmed;
        /// <summary>
        /// Wear slot of the item in the detail panel, or -1 for a bag item. RefreshOpenPanel looks
        /// the item up again by this slot.
        /// </summary>
        private int shownSlot = -1;

        /// <summary>
        /// What the detail panel shows, kept so RefreshOpenPanel can find the same item again after
        /// the session changes.
        /// </summary>
        private GameSession.OwnedItem shownOwned;
        /// <summary>
        /// True when the panel shows a worn item. RefreshOpenPanel then re-reads the wear slot
        /// instead of searching the bag.
        /// </summary>
        private bool shownWorn;
        /// <summary>
        /// True when the panel shows a fashion look. UnequipRequested then sends a fashion unwear,
        /// and RefreshOpenPanel compares against FashionAt. OpenInfo resets it.
        /// </summary>
        private bool shownFashion;

        /// <summary>The display generation of the detail panel this binder last filled;
        /// a panel opened by anything else is left alone on refresh.</summary>
        private int panelGeneration = -1;

        /// <summary>0 = the character's own bag, 2 = wish list, 3 = fashion items.
        /// Tab 1 opens the mail box and falls back to 0.</summary>
        private int bagTab;

        #region lifecycle
        /// <summary>
        /// The binder most recently created by Attach. OnDestroy clears it only if it still points
        /// at the instance being destroyed.
        /// </summary>
        public static RanInventoryBinder Instance { get; private set; }

        /// <summary>The avatar drag-drop entry point: uses a bag item through the same
        /// path as pressing "ใช้งาน" (drug confirm, peel-and-use, etc.).</summary>
        public void UseItem(GameSession.OwnedItem owned) { UseRequested(owned); }

        /// <summary>
        /// Creates the binder on the windows' GameObject and makes it Instance. It subscribes
        /// Refresh to the item, money, bag-line, fashion and arm-set events, and RefreshPreview to
        /// appearance changes. These static subscriptions are undone in OnDestroy.
        /// </summary>
        public static RanInventoryBinder Attach(RanHudWindows windows)
        {
            var b = windows.gameObject.AddComponent<RanInventoryBinder>();
            b.windows = windows;
            Instance = b;
            GameSession.ItemsChanged += b.Refresh;
            // Shop purchases broadcast a fresh balance; without this the inventory's
            // money line kept the login value across a buy.
            GameSession.MoneyChanged += b.Refresh;
            GameSession.InvenLineChanged += b.Refresh;

            // World_Net decodes the appearance and the pet into GameSession; this
            // binder turns it into numbers the avatar preview can build itself from.
            GameSession.AppearanceChanged += b.RefreshPreview;
            GameSession.FashionChanged += b.Refresh;
            GameSession.ArmSetChanged += b.Refresh;

            // Draws immediately. If the inventory window is not built yet, Refresh returns at
            // once, and drawing and hooking happen on a later event or tab press.
            b.Refresh();
            return b;
        }

        /// <summary>
        /// Removes the static session subscriptions so a destroyed binder is no longer called from
        /// GameSession. The window and wish-list handlers are removed only when they were hooked.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            GameSession.ItemsChanged -= Refresh;
            GameSession.MoneyChanged -= Refresh;
            GameSession.InvenLineChanged -= Refresh;
            GameSession.AppearanceChanged -= RefreshPreview;
            GameSession.FashionChanged -= Refresh;
            GameSession.ArmSetChanged -= Refresh;

            // Uses InventoryIfBuilt so that unhooking never builds the window.
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv != null && hooked)
            {
                inv.ItemSlotPressed -= CellPressed;
                inv.ItemSlotLongPressed -= CellLongPressed;
                inv.HoldCancelled -= CancelHold;
                inv.EquipSlotPressed -= EquipPressed;
                inv.SortPressed -= SortPressed;
                inv.TrashPressed -= TrashArm;
                inv.MovePressed -= MoveArm;
                inv.SplitPressed -= SplitArm;
                inv.LockerPressed -= LockerRequested;
                inv.ExtendPressed -= ExtendRequested;
                inv.BagTabPressed -= BagTabRequested;
                inv.ArmSwapPressed -= ArmSwapRequested;
                // The wish-list handler is removed inside this block because Refresh subscribed it
                // in the same hook step.
                RanWishList.Changed -= Refresh;
            }
        }
        #endregion

        #region mapping
        /// <summary>
        /// Rebuilds everything from GameSession in a fixed order: hooks, equip images, bag cells,
        /// the held-item check, the preview, the identity and money lines, then the open panel. Tab
        /// changes, mode changes, arm swaps and every subscribed session event call it, so each
        /// draw starts from cleared state.
        /// </summary>
        public void Refresh()
        {
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            // With no window built there is nothing to draw or hook, and a later call picks it up.
            if (inv == null) return;

            // One-time hooking on the first Refresh that finds the window.
            if (!hooked)
            {
                hooked = true;
                inv.ItemSlotPressed += CellPressed;
                inv.ItemSlotLongPressed += CellLongPressed;
                inv.ItemSlotRightPressed += CellRightPressed;
                // Hovering a bag cell shows a tooltip only on tab 0 with an item there. On the PC
                // layout with a docked detail pane, hovering fills the pane through OpenInfo
                // instead.
                inv.ItemSlotHoverEntered += cell =>
                {
                    if (bagTab != 0 || cell < 0 || cell >= cells.Length || cells[cell].Count <= 0)
                    {
                        RanItemTooltip.Hide();
                        return;
                    }
                    if (DockHover(out _))
                    {
                        OpenInfo(cells[cell], false, -1);
                        return;
                    }
                    RanItemTooltip.Show(cells[cell], false);
                };
                // Leaving a cell keeps the docked pane's content and only hides the floating
                // tooltip.
                inv.ItemSlotHoverExited += () =>
                {
                    if (!DockHover(out _)) RanItemTooltip.Hide();
                };
                inv.EquipSlotHoverEntered += EquipHovered;
                inv.EquipSlotHoverExited += () =>
                {
                    if (!DockHover(out _)) RanItemTooltip.Hide();
                };
                // A right click on an equip image acts like a left click in fashion mode and opens
                // the look. Otherwise it unequips at once. shownFashion is cleared first so
                // UnequipRequested sends a normal unequip rather than a fashion unwear.
                inv.EquipSlotRightPressed += image =>
                {
                    if (image < 0 || image >= wearing.Length) return;
                    var w = windows != null ? windows.InventoryIfBuilt : null;
                    if (w != null && w.EquipMode == 1)
                    {
                        EquipPressed(image);
                        return;
                    }
                    if (wearing[image].Count <= 0) return;
                    shownFashion = false;
                    UnequipRequested(WearSlotOf(image));
                };
                inv.HoldCancelled += CancelHold;
                inv.EquipSlotPressed += EquipPressed;
                // Switching between equip and fashion mode redraws, because the equip images and
                // wearing come from different sources in each mode.
                inv.EquipModeChanged += _ => Refresh();
                inv.SortPressed += SortPressed;
                inv.TrashPressed += TrashArm;
                inv.MovePressed += MoveArm;
                inv.SplitPressed += SplitArm;
                inv.LockerPressed += LockerRequested;
                inv.ExtendPressed += ExtendRequested;
                inv.BagTabPressed += BagTabRequested;
                inv.ArmSwapPressed += ArmSwapRequested;
                RanWishList.Changed += Refresh;
                inv.ItemDragMoved += DragMoved;
                // Releasing a dragged bag item outside the window passes the item and the pointer
                // event to ItemDragSource. Only a real item on tab 0 is passed.
                inv.ItemDroppedOutside += (int from, PointerEventData e) =>
                {
                    if (bagTab != 0 || from < 0 || from >= cells.Length || cells[from].Count <= 0) return;
                    ItemDragSource.DropOnHud(e, cells[from]);
                };
            }

            // Cleared each time because fashion mode does not refill it. Handlers then see Count 0
            // for every image in that mode.
            Array.Clear(wearing, 0, wearing.Length);
            bool fashionMode = inv.EquipMode == 1;
            // The arm-set control is shown only for an extreme character, and never in fashion
            // mode.
            inv.SetArmSet(GameSession.IsExtreme && !fashionMode, GameSession.UseArmSub, GameSession.ReqSwapArms);
            for (int image = 0; image < WearSlotForImage.Length; image++)
            {
                int slot = WearSlotForImage[image];
                if (fashionMode)
                {
                    // A look is drawn only for slots listed in FashionSlots that have a fashion
                    // set. An id that RanItemTable does not know leaves the image empty. Looks are
                    // drawn with grade 0.
                    bool hasLook = Array.IndexOf(FashionSlots, slot) >= 0 && GameSession.HasFashionAt(slot);
                    RanItemTable.Item look = null;
                    if (hasLook)
                    {
                        var (mid, sid) = GameSession.FashionAt(slot);
                        look = RanItemTable.Get(mid, sid);
                    }
                    inv.SetEquip(image, look != null ? look.Icon : null, 0, false);
                }
                else
                {
                    // Normal mode reads the worn item through the HandSlot-mapped slot. An empty
                    // slot draws no icon and grade 0.
                    var worn = GameSession.WornAt(WearSlotOf(image));
                    wearing[image] = worn;
                    inv.SetEquip(image, worn.Count > 0 ? IconFor(worn) : null,
                        worn.Count > 0 ? RanItemCustom.DisplayGrade(worn) : 0, false);
                }
            }

            // The window's items and the cells array are both cleared before redrawing, so an item
            // that has left the session disappears from both.
            inv.SetUsableCells(GameSession.UsableCells);
            inv.ClearItems();
            Array.Clear(cells, 0, cells.Length);
            inv.SetBagTab(bagTab);
            // The category filter is enabled only on the own-bag tab. BagView may be absent, hence
            // the null-conditional call.
            inv.BagView?.SetCategoriesEnabled(bagTab == 0);

            // On the fashion tab, rows are packed in bag order instead of by cell, so
            // fashionShown's index equals the row. Fashion items qualify, and so do wearables with
            // a look slot when HasFashionGearPass is true. At most 60 rows are drawn.
            if (bagTab == 3)
            {
                fashionShown.Clear();
                bool gearPass = RanItemTable.HasFashionGearPass();
                foreach (var owned in GameSession.Bag)
                {
                    var def = RanItemTable.Get(owned.MainId, owned.SubId);
                    if (def == null) continue;
                    if (def.IsFashion || gearPass && RanItemTable.LookSlotOf(def) >= 0)
                    {
                        inv.SetItem(fashionShown.Count, IconFor(owned), owned.Count, GradeFor(owned), 5, null, owned.IsBound);
                        fashionShown.Add(owned);
                        if (fashionShown.Count >= 60) break;
                    }
                }
            }
            else if (bagTab == 2)
            {
                wishShown.Clear();
                // Wish-list rows are drawn as count 1, grade 0 and not bound. Ids without a
                // definition are skipped, and at most 60 rows are drawn.
                foreach (var (mid, sid) in RanWishList.Rows)
                {
                    var def = RanItemTable.Get(mid, sid);
                    if (def == null) continue;
                    inv.SetItem(wishShown.Count, def.Icon, 1, 0, 5, null, false);
                    wishShown.Add((mid, sid));
                    if (wishShown.Count >= 60) break;
                }
            }
            else if (bagTab == 0)
            {
                // Each bag item is drawn at its own cell. A cell outside 0..299 (for example 300)
                // is logged and skipped so it cannot index past cells.
                var bag = GameSession.Bag;
                for (int i = 0; i < bag.Count; i++)
                {
                    int cell = bag[i].Cell;
                    if (cell < 0 || cell >= 300)
                    {
                        Debug.LogWarning(string.Format("[items] bag row ({0},{1}) came with cell {2} - not drawn.",
                            bag[i].MainId, bag[i].SubId, cell));
                        continue;
                    }
                    cells[cell] = bag[i];
                    var def = RanItemTable.Get(bag[i].MainId, bag[i].SubId);
                    inv.SetItem(cell, IconFor(bag[i]), bag[i].Count, GradeFor(bag[i]),
                        RanBagView.CategoryOf(def), RanBagView.FashionTag(def), bag[i].IsBound);
                }
            }

            // If the held cell is now empty or holds a different guid, the hold is cancelled.
            // Example: an item picked at cell 4 is moved away by a sort, so the next Refresh sees
            // another guid or an empty cell there.
            if (bagTab == 0 && inv.HeldCell >= 0)
            {
                if (cells[inv.HeldCell].Count <= 0 || cells[inv.HeldCell].Guid != heldGuid) CancelHold();
            }

            RefreshPreview();
            // School and class labels come from RanGameWord. The class index is first mapped
            // through ShopSearchClassOf.
            inv.SetIdentity(GameSession.Name, GameSession.Level,
                RanGameWord.Get("ACADEMY_NAME", GameSession.School),
                RanGameWord.Get("ITEM_SHOP_SEARCH_CLASS", ShopSearchClassOf(GameSession.ClassIndex)),
                GameSession.Bright, 0, 0);
            inv.SetMoney(GameSession.Money);
            inv.SetPoint(GameSession.Point);
            // Runs last so the detail panel follows the same session change as the bag.
            RefreshOpenPanel();
        }

        /// <summary>
        /// Feeds the avatar preview from the looks at wear slots 0 to 4, plus the weapon slot
        /// through HandSlot(5). It is subscribed to AppearanceChanged on its own, so an appearance
        /// change does not rebuild the bag.
        /// </summary>
        private void RefreshPreview()
        {
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv == null) return;

            var (weaponMid, weaponSid) = GameSession.LookAt(GameSession.HandSlot(5));
            var (upperMid, upperSid) = GameSession.LookAt(1);
            var (lowerMid, lowerSid) = GameSession.LookAt(2);
            var (footMid, footSid) = GameSession.LookAt(4);
            var (headMid, headSid) = GameSession.LookAt(0);
            var (handMid, handSid) = GameSession.LookAt(3);
            inv.SetPreviewAppearance(GameSession.Sex, GameSession.ClassIndex, GameSession.Face, GameSession.Hair,
                weaponMid, upperMid, lowerMid, footMid, GameSession.HairColor,
                upperSid, lowerSid, footSid, weaponSid, headMid, headSid, handMid, handSid);
        }
        #endregion

        #region bag
        /// <summary>
        /// A tap on a cell. On the wish and fashion tabs it opens the row's details. On tab 0 the
        /// checks run in order: drop a held item, reject a locked cell, disarm on an empty cell,
        /// then the move, trash and split modes. Any other tap opens the item's detail panel.
        /// </summary>
        private void CellPressed(int cell)
        {
            if (cell < 0 || cell >= cells.Length) return;
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv == null) return;

            if (bagTab != 0)
            {
                if (bagTab == 2)
                {
                    // Rows repeat every 60 cells. Example: cell 65 gives row 5, and it is used
                    // only if at least 6 wish rows are shown.
                    int row = cell % 60;
                    if (row < wishShown.Count)
                    {
                        // Docked is set only around Display and reset in finally, so a throw
                        // inside Display cannot leave the panel docked for other callers.
                        bool docked = DockInfo(out var dock);
                        windows.ItemInfo.Docked = docked;
                        try
                        {
                            windows.ItemInfo.Display(wishShown[row].Item1, wishShown[row].Item2, true);
                        }
                        finally
                        {
                            windows.ItemInfo.Docked = false;
                        }
                        if (docked) dock.ShowDetail(windows.ItemInfo);
                    }
                }
                else if (bagTab == 3)
                {
                    int row = cell % 60;
                    if (row < fashionShown.Count) OpenInfo(fashionShown[row], false, -1);
                }
                return;
            }

            // With an item held, this tap chooses the destination.
            if (inv.HeldCell >= 0)
            {
                DropHeld(inv, cell);
                return;
            }
            if (inv.IsLocked(cell))
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("MODERN_INVENTORY_INVALID_SLOT"));
                return;
            }

            var owned = cells[cell];
            if (owned.Count <= 0)
            {
                // A tap on an empty cell disarms every strip mode.
                trashArmed = splitArmed = moveArmed = false;
                SyncArmedVisual();
                return;
            }
            if (moveArmed)
            {
                // In move mode a tap picks the item up exactly as a long press does.
                // CellLongPressed also clears the modes.
                CellLongPressed(cell);
                return;
            }
            if (trashArmed)
            {
                trashArmed = false;
                SyncArmedVisual();
                GarbageRequested(owned);
                return;
            }
            if (splitArmed)
            {
                splitArmed = false;
                SyncArmedVisual();
                SplitRequested(owned);
                return;
            }
            OpenInfo(owned, false, -1);
        }

        /// <summary>
        /// Picks an item up for a later DropHeld, or drops the hold if this cell is already held.
        /// An item without a guid cannot be held, because moves are sent by guid. The bag category
        /// is set to 0 and the detail panel is closed.
        /// </summary>
        private void CellLongPressed(int cell)
        {
            if (bagTab != 0) return;
            if (cell < 0 || cell >= cells.Length) return;
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv == null) return;

            trashArmed = splitArmed = moveArmed = false;
            SyncArmedVisual();
            if (inv.HeldCell == cell)
            {
                CancelHold();
                return;
            }
            var owned = cells[cell];
            if (owned.Count <= 0 || !owned.HasGuid) return;
            heldGuid = owned.Guid;
            inv.BagView?.SetCategory(0);
            inv.SetHeld(cell);
            CloseItemPanel();
        }

        /// <summary>
        /// A direct drag from one cell to another. It clears the modes and any hold and refuses a
        /// locked target. Ep1DisguiseUi.TryDrop gets the first chance at the pair. Otherwise the
        /// whole item is moved by guid, with no split prompt, unlike DropHeld.
        /// </summary>
        private void DragMoved(int from, int to)
        {
            if (bagTab != 0 || from < 0 || from >= cells.Length || to < 0 || to >= cells.Length || from == to) return;
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv == null) return;

            trashArmed = splitArmed = moveArmed = false;
            SyncArmedVisual();
            CancelHold();
            var owned = cells[from];
            if (owned.Count <= 0 || !owned.HasGuid) return;
            if (inv.IsLocked(to))
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("MODERN_INVENTORY_INVALID_SLOT"));
                return;
            }
            CloseItemPanel();
            if (Ep1DisguiseUi.TryDrop(owned, cells[to])) return;
            WorldNet.Instance?.SendInvenMove(owned.Guid, to);
        }

        /// <summary>
        /// Clears both the guid and the window's held marker, so the two stay in step.
        /// </summary>
        private void CancelHold()
        {
            heldGuid = 0;
            windows?.InventoryIfBuilt?.ClearHeld();
        }

        /// <summary>
        /// Completes a tap-to-move. It first checks that the held cell still holds the item with
        /// heldGuid, and tapping the same cell cancels. A locked target keeps the hold so another
        /// cell can be tried. A splittable stack dropped on an empty cell asks how many to move;
        /// every other case sends a whole move.
        /// </summary>
        private void DropHeld(RanInventoryWindow window, int cell)
        {
            int heldCell = window.HeldCell;
            var held = heldCell < 0 || heldCell >= cells.Length ? default(GameSession.OwnedItem) : cells[heldCell];
            if (held.Count <= 0 || held.Guid != heldGuid)
            {
                CancelHold();
                return;
            }
            if (cell == heldCell)
            {
                CancelHold();
                return;
            }
            if (window.IsLocked(cell))
            {
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("MODERN_INVENTORY_INVALID_SLOT"));
                return;
            }
            var target = cells[cell];
            if (Ep1DisguiseUi.TryDrop(held, target))
            {
                CancelHold();
                return;
            }
            var def = RanItemTable.Get(held.MainId, held.SubId);
            bool splittable = def != null && def.PileMax > 1 && held.Count > 1;
            // Example with a stack of 10: entering 10 moves the whole stack, 4 splits 4 into the
            // target cell, and anything below 1 sends nothing. Every outcome, including cancel,
            // ends the hold.
            if (target.Count <= 0 && splittable)
            {
                // Guid and count are copied now, so the numpad callback uses the values from the
                // moment of the tap even if a refresh changes cells in between.
                long guid = held.Guid;
                int count = held.Count;
                window.Numpad.Open(RanGameText.Get("SPLIT_ITEM"), count, count, v =>
                {
                    if (v >= count) WorldNet.Instance?.SendInvenMove(guid, cell);
                    else if (v >= 1) WorldNet.Instance?.SendInvenSplit(guid, (int)v, cell);
                    CancelHold();
                }, 1L, CancelHold);
                return;
            }
            WorldNet.Instance?.SendInvenMove(held.Guid, cell);
            CancelHold();
        }

        /// <summary>
        /// While an item is held, the move button cancels the hold instead of toggling move mode.
        /// </summary>
        private void MoveArm()
        {
            if (windows?.InventoryIfBuilt != null && windows.InventoryIfBuilt.HeldCell >= 0)
            {
                CancelHold();
                return;
            }
            trashArmed = splitArmed = false;
            moveArmed = !moveArmed;
            if (moveArmed)
                RanHudMobile.Instance?.ShowNotice(Tr.T("แตะไอเทมที่จะย้าย แล้วเลื่อนหาช่องปลายทางและแตะ (หรือกดค้างที่ไอเทมแล้วลากไปวางได้เลย)"));
            SyncArmedVisual();
        }

        /// <summary>
        /// Toggles trash mode and turns the other two modes off. The hint notice shows only when
        /// the mode turns on.
        /// </summary>
        private void TrashArm()
        {
            splitArmed = moveArmed = false;
            trashArmed = !trashArmed;
            if (trashArmed) RanHudMobile.Instance?.ShowNotice(RanGameText.Get("ITEM_GARBAGE_INFO"));
            SyncArmedVisual();
        }

        /// <summary>
        /// Toggles split mode the same way as TrashArm.
        /// </summary>
        private void SplitArm()
        {
            trashArmed = moveArmed = false;
            splitArmed = !splitArmed;
            if (splitArmed) RanHudMobile.Instance?.ShowNotice(RanGameText.Get("SPLIT_ITEM"));
            SyncArmedVisual();
        }

        /// <summary>
        /// Pushes the mode flags to the strip buttons. In split mode it dims every cell that cannot
        /// be split: an unknown item, PileMax 1, a stack of 1, or no guid. Leaving split mode
        /// clears all dims.
        /// </summary>
        private void SyncArmedVisual()
        {
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv == null) return;
            inv.SetStripArmed(trashArmed, splitArmed, moveArmed);
            if (!splitArmed)
            {
                inv.ClearCellDims();
                return;
            }
            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i].Count <= 0) continue;
                var def = RanItemTable.Get(cells[i].MainId, cells[i].SubId);
                bool canSplit = def != null && def.PileMax > 1 && cells[i].Count > 1 && cells[i].HasGuid;
                inv.SetCellDim(i, !canSplit);
            }
        }

        /// <summary>
        /// Asks how many to take from a stack. The maximum is Count - 1, so the source keeps at
        /// least one: a stack of 10 allows 1 to 9. The split is sent with cell -1, whereas DropHeld
        /// names a target cell.
        /// </summary>
        private void SplitRequested(GameSession.OwnedItem owned)
        {
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (inv == null || def == null || def.PileMax <= 1 || owned.Count <= 1 || !owned.HasGuid)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้แยกไม่ได้"));
                return;
            }
            CloseItemPanel();
            long guid = owned.Guid;
            int max = owned.Count - 1;
            inv.Numpad.Open(RanGameText.Get("SPLIT_ITEM"), 1L, max, v =>
            {
                if (v >= 1 && v <= max) WorldNet.Instance?.SendInvenSplit(guid, (int)v, -1);
            }, 1L, null);
        }

        /// <summary>
        /// Destroys an item after a confirm dialog. The item must be known, have a guid and pass
        /// RanItemInfoWindow.CanDestroy. The first garbage card found in the bag, other than the
        /// item itself, is offered; if there is one, its guid goes with the request.
        /// </summary>
        private void GarbageRequested(GameSession.OwnedItem owned)
        {
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (inv == null || def == null || !owned.HasGuid) return;
            if (!RanItemInfoWindow.CanDestroy(def, owned))
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้ทำลายไม่ได้"));
                return;
            }
            CloseItemPanel();

            long guid = owned.Guid;
            long cardGuid = 0;
            string cardName = null;
            // The search stops at the first card in bag order, and that card is the one used.
            foreach (var other in GameSession.Bag)
            {
                if (other.Count <= 0 || other.Guid == guid) continue;
                var otherDef = RanItemTable.Get(other.MainId, other.SubId);
                if (otherDef != null && otherDef.IsGarbageCard)
                {
                    cardGuid = other.Guid;
                    cardName = otherDef.Name;
                    break;
                }
            }

            // The card is copied into a local captured by OnConfirm, so the request uses the card
            // chosen when the dialog opened.
            long pickedCard = cardGuid;
            var req = new RanConfirmDialog.Request
            {
                Title = Tr.T("ทำลายไอเทม"),
                Item = owned,
                ShowItem = true,
                Change = Tr.F("x{0}  →  ทำลายทิ้ง", owned.Count),
                ConfirmLabel = Tr.T("ทำลาย"),
                Danger = true,
                OnConfirm = () =>
                {
                    if (pickedCard != 0)
                    {
                        WorldNet.Instance?.SendGarbageReq(guid, pickedCard);
                        return;
                    }
                    WorldNet.Instance?.SendGarbageReq(guid);
                }
            };
            // Line breaks in the game text are flattened to spaces so the question fits on one
            // dialog line.
            req.Line(RanGameText.Get("ITEM_GARBAGE_OKQUESTION", 0).Replace("\r\n", " "));
            if (cardGuid != 0)
                req.Ok(Tr.F("ใช้ {0} 1 ใบ - ทำลายฟรี", cardName));
            else
                req.Missing(Tr.T("ไม่มีบัตรทิ้งขยะ - เสียค่าทำลาย 10,000"));
            // A valuable item gets an extra orange warning line.
            string valuable = ValuableReason(owned, def);
            if (valuable != null) req.Line("<color=#FFB35C>" + valuable + "</color>");
            req.Risk = Tr.T("ไอเทมจะหายถาวร กู้คืนไม่ได้");
            RanConfirmDialog.Show(req);
        }

        /// <summary>
        /// Builds a warning from what makes an item worth keeping: an upgrade grade (wearables
        /// only), random options, or gift wrapping. It returns null when none apply. Example: a
        /// wrapped +7 wearable yields both reasons joined by " · ". Drop and sell use it to decide
        /// how much confirmation to ask for.
        /// </summary>
        internal static string ValuableReason(GameSession.OwnedItem owned, RanItemTable.Item def)
        {
            if (def == null) return null;
            int grade = def.IsWearable ? RanItemCustom.DisplayGrade(owned) : 0;
            var reasons = new List<string>();
            if (grade > 0) reasons.Add(Tr.F("ตีบวก +{0}", grade));
            if (RanItemCustom.HasRandomOptions(owned)) reasons.Add(Tr.T("มีออปชันสุ่ม"));
            if (owned.IsWrapped) reasons.Add(Tr.T("ห่อของขวัญอยู่"));
            if (reasons.Count == 0) return null;
            return Tr.F("ชิ้นนี้{0}", string.Join(" · ", reasons.ToArray()));
        }
        #endregion

        #region equip
        /// <summary>
        /// Hover on an equip image. On the docked PC layout in normal mode it fills the pane. In
        /// fashion mode it shows the look's tooltip for FashionSlots only. Otherwise it shows the
        /// worn item's tooltip, or hides the tooltip when the slot is empty.
        /// </summary>
        private void EquipHovered(int image)
        {
            if (image < 0 || image >= wearing.Length)
            {
                RanItemTooltip.Hide();
                return;
            }
            // The docked path applies only in normal mode. In fashion mode it falls through to the
            // tooltip, because wearing is empty there.
            if (DockHover(out var dock) && dock.EquipMode == 0)
            {
                if (wearing[image].Count > 0) OpenInfo(wearing[image], true, WearSlotOf(image));
                return;
            }
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv != null && inv.EquipMode == 1)
            {
                int slot = WearSlotForImage[image];
                if (Array.IndexOf(FashionSlots, slot) >= 0 && GameSession.HasFashionAt(slot))
                {
                    var (mid, sid) = GameSession.FashionAt(slot);
                    // Fashion looks are not in wearing, so a temporary item is built from the look
                    // ids with count 1.
                    RanItemTooltip.Show(new GameSession.OwnedItem(slot, mid, sid, 1), true);
                    return;
                }
                RanItemTooltip.Hide();
                return;
            }
            if (wearing[image].Count > 0)
            {
                RanItemTooltip.Show(wearing[image], true);
                return;
            }
            RanItemTooltip.Hide();
        }

        /// <summary>
        /// Tap on an equip image. In fashion mode it opens the look, or shows a notice for a slot
        /// outside FashionSlots or an empty look. In normal mode it opens the worn item with its
        /// HandSlot-mapped slot.
        /// </summary>
        private void EquipPressed(int image)
        {
            if (image < 0 || image >= wearing.Length) return;
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv != null && inv.EquipMode == 1)
            {
                int slot = WearSlotForImage[image];
                if (Array.IndexOf(FashionSlots, slot) < 0)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ช่องนี้ใส่แฟชั่นไม่ได้ - แฟชั่นมีแค่ หมวก เสื้อ กางเกง ถุงมือ รองเท้า อาวุธ ปีก"));
                    return;
                }
                var (mid, sid) = GameSession.FashionAt(slot);
                if (GameSession.HasFashionAt(slot))
                {
                    shownFashion = true;
                    OpenInfo(new GameSession.OwnedItem(slot, mid, sid, 1), true, slot);
                    // OpenInfo resets shownFashion, so it is set again afterwards to mark the
                    // panel as a fashion look for UnequipRequested and RefreshOpenPanel.
                    shownFashion = true;
                    return;
                }
                RanHudMobile.Instance?.ShowNotice(Tr.T("ช่องแฟชั่นว่าง - เปิดของสวมในเป้แล้วกดปุ่ม 'แฟชั่น'"));
                return;
            }
            var owned = wearing[image];
            if (owned.Count <= 0) return;
            OpenInfo(owned, true, WearSlotOf(image));
        }

        /// <summary>
        /// Redraws right after the request, and the ArmSetChanged event redraws again when the
        /// session updates.
        /// </summary>
        private void ArmSwapRequested()
        {
            WorldNet.RequestArmSwap();
            Refresh();
        }
        #endregion

        #region detail panel
        /// <summary>
        /// Fills the shared detail panel and records what it shows. The panel's button handlers are
        /// subscribed once. ShopOpen is set from the NPC shop's state. The worn counterpart is
        /// passed for comparison. The display generation is stored so RefreshOpenPanel only updates
        /// panels this binder filled.
        /// </summary>
        private void OpenInfo(GameSession.OwnedItem owned, bool worn, int slot = -1)
        {
            var info = windows.ItemInfo;
            if (!infoHooked)
            {
                infoHooked = true;
                info.UsePressed += UseRequested;
                info.EquipPressed += EquipRequested;
                info.UnequipPressed += UnequipRequested;
                info.DropPressed += DropRequested;
                info.SellPressed += SellRequested;
                info.GrindPressed += GrindRequested;
                info.SplitPressed += SplitRequested;
                info.GarbagePressed += GarbageRequested;
                info.FashionPressed += FashionRequested;
            }
            shownOwned = owned;
            shownWorn = worn;
            shownSlot = slot;
            shownFashion = false;

            var shop = windows.NpcShopIfBuilt;
            info.ShopOpen = shop != null && shop.IsOpen;
            bool docked = DockInfo(out var dock);
            info.Docked = docked;
            try
            {
                // Docked is reset in finally for the same reason as in the wish-list path.
                info.Display(owned, worn, slot, false, WornCounterpart(owned, worn), null, null);
            }
            finally
            {
                info.Docked = false;
            }
            panelGeneration = info.DisplayGeneration;
            // A docked panel is handed to the inventory's detail pane after Display has filled it.
            if (docked) dock.ShowDetail(info);
        }

        /// <summary>
        /// True when the inventory window is built, open, and has a detail pane to dock into. The
        /// window is returned either way.
        /// </summary>
        private bool DockInfo(out RanInventoryWindow w)
        {
            w = windows != null ? windows.InventoryIfBuilt : null;
            return w != null && w.IsOpen && w.HasDetailPane;
        }

        /// <summary>
        /// Hover docking also needs the PC layout, so on the mobile layout hovering never opens the
        /// panel.
        /// </summary>
        private bool DockHover(out RanInventoryWindow w)
        {
            return DockInfo(out w) && RanPcSkillBar.UsesPcLayout;
        }

        /// <summary>
        /// For a non-fashion wearable in the bag, returns the first item worn in any slot that its
        /// suit can use, for side-by-side comparison. Worn items, fashion, non-wearables and
        /// unknown ids return default (Count 0).
        /// </summary>
        internal static GameSession.OwnedItem WornCounterpart(GameSession.OwnedItem owned, bool worn)
        {
            if (worn) return default(GameSession.OwnedItem);
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null || !def.IsWearable) return default(GameSession.OwnedItem);
            if (def.IsFashion) return default(GameSession.OwnedItem);
            foreach (int slot in RanItemTable.SlotsForSuit(def.SuitSlot))
            {
                var current = GameSession.WornAt(slot);
                if (current.Count > 0) return current;
            }
            return default(GameSession.OwnedItem);
        }

        /// <summary>
        /// Keeps the panel in step after a session change. It acts only when the panel is open and
        /// was last filled by this binder. A fashion look stays if unchanged and closes otherwise.
        /// A worn item is redrawn if the same ids are still in its slot. A bag item is looked up
        /// again. Anything not found closes the panel.
        /// </summary>
        private void RefreshOpenPanel()
        {
            var info = windows != null ? windows.ItemInfoIfBuilt : null;
            if (info == null || !info.IsOpen) return;
            if (info.DisplayGeneration != panelGeneration) return;

            if (shownWorn && shownFashion)
            {
                var (mid, sid) = GameSession.FashionAt(shownSlot);
                // The same look is still worn, so the panel is left as it is.
                if (mid == shownOwned.MainId && sid == shownOwned.SubId) return;
                shownFashion = false;
                CloseItemPanel();
                return;
            }
            if (shownWorn)
            {
                var current = GameSession.WornAt(shownSlot);
                if (current.Count > 0 && current.MainId == shownOwned.MainId && current.SubId == shownOwned.SubId)
                {
                    // A worn item is redrawn with no counterpart, matching WornCounterpart's
                    // result for worn items.
                    info.Display(current, true, shownSlot, false, default(GameSession.OwnedItem), null, null);
                    panelGeneration = info.DisplayGeneration;
                    return;
                }
            }
            else
            {
                foreach (var row in GameSession.Bag)
                {
                    if (row.MainId != shownOwned.MainId || row.SubId != shownOwned.SubId) continue;
                    // If the shown item has a guid, only that exact row matches; without a guid,
                    // the first row with the same ids is taken.
                    if (shownOwned.HasGuid && row.Guid != shownOwned.Guid) continue;
                    shownOwned = row;
                    info.Display(row, false, -1, false, WornCounterpart(row, false), null, null);
                    panelGeneration = info.DisplayGeneration;
                    return;
                }
            }
            // Reached when the worn slot changed or the bag row is gone.
            info.Hide();
        }

        /// <summary>
        /// Quick action on right click. In any state where a tap has a special meaning (another
        /// tab, a held item, a locked cell, trash or split mode), or when the item is unknown, it
        /// behaves as a tap. Otherwise fashion items are put on as fashion, other wearables are
        /// equipped, and everything else is used.
        /// </summary>
        private void CellRightPressed(int cell)
        {
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            if (inv == null) return;
            RanItemTooltip.Hide();
            if (bagTab != 0 || inv.HeldCell >= 0 || inv.IsLocked(cell) || trashArmed || splitArmed)
            {
                CellPressed(cell);
                return;
            }
            if (cell < 0 || cell >= cells.Length) return;
            var owned = cells[cell];
            if (owned.Count <= 0) return;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null)
            {
                CellPressed(cell);
                return;
            }
            if (def.IsWearable)
            {
                if (CanBeFashion(def))
                {
                    FashionRequested(owned);
                    return;
                }
                EquipRequested(owned);
                return;
            }
            UseRequested(owned);
        }

        private static bool CanBeFashion(RanItemTable.Item item)
        {
            return item != null && item.IsFashion;
        }

        /// <summary>
        /// Suits 8 and 21 can go in more than one slot, so EquipRequested asks which side to use.
        /// </summary>
        private static bool IsPairSuit(int suit)
        {
            return suit == 8 || suit == 21;
        }

        private void FashionRequested(GameSession.OwnedItem owned)
        {
            FashionRequested(owned, null);
        }

        /// <summary>
        /// Sends the fashion wear, then switches the window to fashion mode so the new look is what
        /// gets drawn. The notice text can be overridden by the caller.
        /// </summary>
        private void FashionRequested(GameSession.OwnedItem owned, string notice)
        {
            WorldNet.Instance?.SendFashionWear(owned.MainId, owned.SubId, owned.Guid);
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            inv?.SetEquipMode(1);
            RanHudMobile.Instance?.ShowNotice(notice ?? Tr.T("สวมแฟชั่นแล้ว"));
            CloseItemPanel();
        }

        /// <summary>
        /// Routes an equip request in order: fashion items go to the fashion slots, vehicle parts
        /// (TypeId 0 with a part suit) to Ep1Vehicle, suits 9 and 10 to the summoned pet, and pair
        /// suits through the side picker. Anything else is sent with slot -1.
        /// </summary>
        private void EquipRequested(GameSession.OwnedItem owned)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (CanBeFashion(def))
            {
                FashionRequested(owned, Tr.T("ของแฟชั่นใส่ในแท็บแฟชั่นเท่านั้น - ย้ายไปช่องแฟชั่นแล้ว"));
                return;
            }
            if (def != null && def.TypeId == 0 && Ep1Vehicle.IsPartSuit(def.SuitSlot))
            {
                Ep1Vehicle.PutPart(owned, def.SuitSlot);
                CloseItemPanel();
                return;
            }
            if (def != null && (def.SuitSlot == 9 || def.SuitSlot == 10))
            {
                if (!RanPetClient.HasPet)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อนถึงจะใส่ชุดให้ได้"));
                    return;
                }
                RanPetClient.PutOnAccessory(owned.Guid, def.SuitSlot);
                CloseItemPanel();
                return;
            }
            // A side is asked only when the pair suit yields at least two slots; otherwise slot -1
            // is sent.
            int[] pair = def != null && IsPairSuit(def.SuitSlot) ? RanItemTable.SlotsForSuit(def.SuitSlot) : null;
            if (pair == null || pair.Length < 2)
            {
                SendEquip(owned, -1);
                return;
            }
            windows.EquipSide.Ask(owned, pair, slot => SendEquip(owned, slot));
        }

        /// <summary>
        /// Refuses before sending when the character's level is outside the item's limits. A bound
        /// of 0 means no limit, and items with GenType 5 skip both checks. Example: ReqLevelMin 50
        /// at level 45 shows a notice and sends nothing.
        /// </summary>
        private void SendEquip(GameSession.OwnedItem owned, int slot)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def != null && owned.GenType != 5)
            {
                if (def.ReqLevelMax != 0 && GameSession.Level > def.ReqLevelMax)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.F("ใส่ไม่ได้ - ไอเทมนี้ใช้ได้ถึงเลเวล {0} (ตัวละครเลเวล {1})", def.ReqLevelMax, GameSession.Level));
                    return;
                }
                if (def.ReqLevelMin != 0 && GameSession.Level < def.ReqLevelMin)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.F("ใส่ไม่ได้ - ต้องมีเลเวล {0} ขึ้นไป (ตัวละครเลเวล {1})", def.ReqLevelMin, GameSession.Level));
                    return;
                }
            }
            WorldNet.Instance?.SendEquipItem(owned.MainId, owned.SubId, slot, owned.Guid);
            CloseItemPanel();
        }

        /// <summary>
        /// Returns null when no worn entry has the slot, so an empty slot is distinct from a
        /// default item.
        /// </summary>
        private static GameSession.OwnedItem? WornInSlot(int slot)
        {
            foreach (var worn in GameSession.Worn)
            {
                if (worn.Slot == slot) return worn;
            }
            return null;
        }

        private void GrindRequested(GameSession.OwnedItem stone)
        {
            CloseItemPanel();
            windows.Grind.Open(stone);
        }

        /// <summary>
        /// shownFashion selects a fashion unwear over a normal unequip. It is reset afterwards so
        /// the next unequip is normal. A negative slot sends nothing.
        /// </summary>
        private void UnequipRequested(int slot)
        {
            if (slot < 0) return;
            if (shownFashion)
                WorldNet.Instance?.SendFashionUnwear(slot);
            else
                WorldNet.Instance?.SendUnequipItem(slot);
            shownFashion = false;
            CloseItemPanel();
        }

        /// <summary>
        /// Drops an item on the ground. Stackable items with more than one in the stack ask for a
        /// count. Anything else gets a confirm dialog that sends the count, or 1 when the count is
        /// 0. The don't-ask-again option is offered only when ValuableReason finds nothing.
        /// </summary>
        private void DropRequested(GameSession.OwnedItem owned)
        {
            var inv = windows != null ? windows.InventoryIfBuilt : null;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            int count = owned.Count;
            bool askCount = inv != null && def != null && def.PileMax > 1 && count > 1;
            CloseItemPanel();

            if (!askCount)
            {
                int dm = owned.MainId;
                int ds = owned.SubId;
                int dn = count > 0 ? count : 1;
                long dg = owned.Guid;
                string valuable = ValuableReason(owned, def);
                var req = new RanConfirmDialog.Request
                {
                    Title = Tr.T("ทิ้งไอเทมลงพื้น"),
                    Item = owned,
                    ShowItem = true,
                    Change = Tr.T("กระเป๋า  →  พื้น"),
                    ConfirmLabel = Tr.T("ทิ้ง"),
                    OnConfirm = () => WorldNet.Instance?.SendDropItem(dm, ds, dg, dn)
                };
                if (valuable != null) req.Line("<color=#FFB35C>" + valuable + "</color>");
                req.Risk = Tr.T("ของที่ตกพื้น คนอื่นเก็บไปได้ และหายเองเมื่อเวลาผ่านไป");
                if (valuable == null)
                {
                    req.DontAskKey = "drop_item";
                    req.DontAskLabel = Tr.T("การทิ้งของธรรมดา");
                }
                RanConfirmDialog.Show(req);
                return;
            }

            int mid = owned.MainId;
            int sid = owned.SubId;
            long guid = owned.Guid;
            // The numpad starts at the whole stack. The ids are copied into locals so the callback
            // is independent of later refreshes. A value below 1 sends nothing.
            inv.Numpad.Open(Tr.T("ทิ้งกี่ชิ้น"), count, count, v =>
            {
                if (v >= 1) WorldNet.Instance?.SendDropItem(mid, sid, guid, (int)v);
            }, 1L, null);
        }

        /// <summary>
        /// Sells one item, and only while the NPC shop is open. The shop's NPC id is read before
        /// any dialog so the sale goes to the shop open at the time of the press.
        /// </summary>
        private void SellRequested(GameSession.OwnedItem owned)
        {
            var shop = windows.NpcShopIfBuilt;
            if (shop == null || !shop.IsOpen) return;
            CloseItemPanel();
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            int gaea = shop.CurrentNpcGaeaId;
            AskSellValuable(owned, def, 1, () =>
                WorldNet.Instance?.SendSaleToNpc(gaea, owned.MainId, owned.SubId, 1, owned.Guid));
        }

        /// <summary>
        /// Sells at once when ValuableReason finds nothing; otherwise it asks first. The shown
        /// estimate is SellPrice × count, for example 1,200 × 3 shows 3,600, and a price of 0 shows
        /// a plain sale line. This dialog also offers don't-ask-again.
        /// </summary>
        internal static void AskSellValuable(GameSession.OwnedItem owned, RanItemTable.Item def, int count, Action sell)
        {
            string valuable = ValuableReason(owned, def);
            if (valuable == null)
            {
                sell?.Invoke();
                return;
            }
            var req = new RanConfirmDialog.Request
            {
                Title = Tr.T("ขายไอเทมมีค่า"),
                Item = owned,
                ShowItem = true,
                Change = def != null && def.SellPrice > 0
                    ? Tr.F("x{0}  →  ประมาณ {1:N0} เงิน", count, def.SellPrice * count)
                    : Tr.F("x{0}  →  ขายให้ NPC", count),
                ConfirmLabel = Tr.T("ขาย"),
                OnConfirm = sell,
                DontAskKey = "sell_valuable",
                DontAskLabel = Tr.T("การขายของมีค่าให้ NPC")
            };
            req.Line("<color=#FFB35C>" + valuable + "</color>");
            req.Risk = Tr.T("NPC รับซื้อตามราคาฐาน - ค่าตีบวกและออปชันไม่ถูกนับ");
            req.Note = Tr.T("ขายพลาดยังซื้อคืนได้ที่แท็บซื้อคืนของร้าน ถ้ายังอยู่ในรายการ");
            RanConfirmDialog.Show(req);
        }

        /// <summary>
        /// Shows a use confirmation and returns true. For a temp enchant or cleanser it reads the
        /// weapon at wear slot 5 directly, not through HandSlot, and returns false with no dialog
        /// when there is no weapon definition. Any other item reaching here gets the EXP capsule
        /// dialog.
        /// </summary>
        private static bool AskUseSpecial(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            int mid = owned.MainId;
            int sid = owned.SubId;
            long guid = owned.Guid;
            var req = new RanConfirmDialog.Request
            {
                Item = owned,
                ShowItem = true,
                ConfirmLabel = Tr.T("ใช้"),
                OnConfirm = () => WorldNet.Instance?.SendUseItem(mid, sid, guid)
            };

            if (item.IsTempEnchant || item.IsCleanser)
            {
                var weapon = GameSession.WornAt(5);
                var weaponDef = weapon.Count > 0 ? RanItemTable.Get(weapon.MainId, weapon.SubId) : null;
                if (weaponDef == null) return false;
                string name = RanItemCustom.GradedName(weaponDef, weapon);
                if (item.IsTempEnchant)
                {
                    // The dialog shows the weapon's current grade and one more, for example +3 →
                    // +4.
                    int grade = RanItemCustom.GetGrade(weapon, 1, weaponDef);
                    req.Title = Tr.T("ใช้ยาตีบวก");
                    req.Change = Tr.F("{0}:  +{1} → +{2}", name, grade, grade + 1);
                    req.Line(Tr.T("เพิ่มระดับโจมตีให้อาวุธมือขวาที่ถืออยู่ 1 ระดับ"));
                    req.Note = Tr.T("ตรวจว่าถืออาวุธชิ้นที่ต้องการอยู่ในมือขวาก่อนกดใช้");
                }
                else
                {
                    req.Title = Tr.T("ใช้น้ำยาล้างธาตุ");
                    req.Change = Tr.F("{0}:  ค่าตีธาตุ → 0", name);
                    req.Risk = Tr.T("ค่าตีต้านทานธาตุทั้ง 5 ของอาวุธชิ้นนี้จะถูกล้างเป็น 0 ถาวร");
                    req.Danger = true;
                }
                RanConfirmDialog.Show(req);
                return true;
            }

            req.Title = Tr.T("ใช้แคปซูล EXP");
            req.Change = item.CureVolume > 0 ? Tr.F("+{0:N0} EXP", item.CureVolume) : null;
            req.Line(Tr.T("ใช้แล้วแคปซูลหายไป 1 ชิ้น"));
            req.DontAskKey = "exp_capsule";
            req.DontAskLabel = Tr.T("แคปซูล EXP");
            RanConfirmDialog.Show(req);
            return true;
        }

        /// <summary>
        /// Hides the detail panel only if it has been built.
        /// </summary>
        private void CloseItemPanel()
        {
            windows?.ItemInfoIfBuilt?.Hide();
        }
        #endregion

        #region use
        /// <summary>
        /// Tries use handlers in a fixed order and stops at the first one that takes the item: the
        /// Ep7 and Ep1 handlers, boxes, lunch boxes, storage items, bag-line cards, question items,
        /// then the three phase methods. Drugs are checked last. Reordering changes which handler
        /// claims an item that matches more than one test.
        /// </summary>
        private void UseRequested(GameSession.OwnedItem owned)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def != null && Ep7ItemUse.TryUse(def, owned))
            {
                CloseItemPanel();
                return;
            }
            if (def != null && Ep1ItemUse.TryUse(def, owned))
            {
                CloseItemPanel();
                return;
            }
            if (def != null && (def.IsBox || def.IsRandomBox))
            {
                WorldNet.Instance?.SendOpenBox(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return;
            }
            if (def != null && def.IsLunchBox)
            {
                RanBuffClient.SendLunchBoxUse(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return;
            }
            if (def != null && def.IsStorageCard)
            {
                CloseItemPanel();
                windows.StorageCard.ShowFor(owned);
                return;
            }
            if (def != null && def.IsStorageConnect)
            {
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return;
            }
            if (def != null && def.IsInvenCard)
            {
                // At the bag-line maximum the card is not used; only a notice is shown.
                if (GameSession.InvenLine >= GameSession.InvenMaxLine)
                {
                    RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMREQ_INVENLINE_FB_MAXLINE"));
                    return;
                }
                WorldNet.Instance?.SendInvenLineCardUse(owned.Guid);
                CloseItemPanel();
                return;
            }
            if (def != null && def.IsQuestionItem)
            {
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return;
            }
            if (def != null && UsePhase8(def, owned)) return;
            if (def != null && UsePhase9(def, owned)) return;
            if (def != null && UsePhase10(def, owned)) return;

            // An item that no handler claimed and is not a drug is only logged.
            if (def == null || !def.IsDrug)
            {
                Debug.Log("[items] '" + def?.Name + "' is a " + def?.Type + ", not something to use. Equipping is not wired yet.");
                return;
            }

            // A non-null reason means the drug cannot be used now, and that reason is shown.
            string blocked = RanConsumables.DrugBlockedReason(def, false);
            if (blocked != null)
            {
                RanHudMobile.Instance?.ShowNotice(blocked);
                return;
            }
            // CP drugs are refused only when MaxCp is positive and CP is already full.
            if (def.RestoresCp)
            {
                if (GameSession.MaxCp > 0 && GameSession.Cp >= GameSession.MaxCp)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("CP เต็มแล้ว"));
                    return;
                }
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                return;
            }
            // DrugId 18 is sent without the fullness check below.
            if (def.DrugId == 18)
            {
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                return;
            }

            // The drug is sent only if it would change something. Example: a drug that restores
            // MP, used with full HP and MP at 50/100, is sent. With everything full and no state
            // blow active, a notice is shown; DrugId 7 gets its own text.
            bool helps = def.RestoresHp && GameSession.Hp < GameSession.MaxHp
                || def.RestoresMp && GameSession.Mp < GameSession.MaxMp
                || def.RestoresSp && GameSession.Sp < GameSession.MaxSp
                || def.IsCureDrug && RanStateBlow.AnyActive;
            if (!helps)
            {
                RanHudMobile.Instance?.ShowNotice(def.DrugId == 7 ? Tr.T("ไม่มีอาการผิดปกติ") : RanGameText.Get("EMREGEN_CURE_FAIL"));
                return;
            }
            WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
        }

        /// <summary>
        /// Maps a class index to the index of its class word. Classes come in pairs, for example 2
        /// and 8 give 3, while 3 and 9 give 2. Any unlisted index gives 0.
        /// </summary>
        internal static int ShopSearchClassOf(int classIndex)
        {
            switch (classIndex)
            {
                case 0:
                case 6:
                    return 0;
                case 1:
                case 7:
                    return 1;
                case 2:
                case 8:
                    return 3;
                case 3:
                case 9:
                    return 2;
                case 4:
                case 5:
                    return 4;
                case 10:
                case 11:
                    return 5;
                case 12:
                case 13:
                    return 6;
                case 14:
                case 15:
                    return 7;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Pet, vehicle, friend, cleanser, special-use and transport items. It returns true once it
        /// claims an item, even when it only shows a refusal notice, so UseRequested stops. False
        /// lets the next phase try.
        /// </summary>
        private bool UsePhase8(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            if (item.IsPetCard)
            {
                RanPetClient.UseCard(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetFood)
            {
                // Food goes to the summoned pet's card, or else to the first card RanPetWindow
                // finds. When neither gives a card (0), only a notice is shown.
                long card = RanPetClient.HasPet ? RanPetClient.CardGuid : RanPetWindow.FirstCardGuid();
                if (card == 0)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีบัตรสัตว์เลี้ยง"));
                    return true;
                }
                RanPetClient.GiveFood(card, owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetSkillBook)
            {
                if (!RanPetClient.HasPet)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน"));
                    return true;
                }
                RanPetClient.LearnSkill(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetRename)
            {
                if (!RanPetClient.HasPet)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน"));
                    return true;
                }
                CloseItemPanel();
                windows.PetRename.ShowFor(owned);
                return true;
            }
            if (item.IsPetDualSkill)
            {
                if (!RanPetClient.HasPet)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน"));
                    return true;
                }
                RanPetClient.UseDualSkillCard(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetSkinPack)
            {
                if (!RanPetClient.HasPet)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน"));
                    return true;
                }
                RanPetClient.OpenSkinPack(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetColorCard || item.IsPetStyleCard)
            {
                if (!RanPetClient.HasPet)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน"));
                    return true;
                }
                CloseItemPanel();
                if (item.IsPetColorCard) windows.OpenPetColorPicker(owned);
                else windows.OpenPetStylePicker(owned);
                return true;
            }
            if (item.IsVehicleOil)
            {
                Ep1Vehicle.TryUse(item, owned);
                CloseItemPanel();
                return true;
            }
            if (item.IsBikeBoostCard || item.IsVehicleColorCard)
            {
                Ep1Vehicle.TryUse(item, owned);
                CloseItemPanel();
                return true;
            }
            if (item.IsFriendCard)
            {
                CloseItemPanel();
                windows?.ToggleFriend();
                return true;
            }
            // Cleansers go to Ep1DisguiseUi to choose a target.
            if (item.IsCleanser)
            {
                CloseItemPanel();
                Ep1DisguiseUi.PickCleanserTarget(owned);
                return true;
            }
            // When AskUseSpecial returns false because there is no weapon definition, the next
            // check sends the use with no dialog.
            if (item.IsTempEnchant || item.IsCleanser || item.IsExpCapsule || item.IsExpCompressor)
            {
                if (AskUseSpecial(item, owned))
                {
                    CloseItemPanel();
                    return true;
                }
            }
            if (item.IsTempEnchant || item.IsExpCapsule || item.IsExpCompressor || item.IsCleanser || item.IsStampCard || item.IsEnterNumCharge)
            {
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsTeleportCard)
            {
                RanTransportClient.Teleport(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsRecall)
            {
                RanTransportClient.Recall(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsTaxiCard)
            {
                RanTransportClient.TaxiOpen(owned.Guid);
                CloseItemPanel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Private-market items and post-box cards. The market search card is refused with a
        /// notice.
        /// </summary>
        private bool UsePhase9(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            if (item.IsPrivateMarketLicense)
            {
                CloseItemPanel();
                // The inventory is hidden before the stall setup window opens.
                windows.Inventory.Hide();
                windows.StallSetup.ShowFor(owned);
                return true;
            }
            if (item.IsPMarketSearchCard)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("บัตรนี้ใช้ไม่ได้ในเซิร์ฟเวอร์นี้"));
                return true;
            }
            if (item.IsPostBoxCard)
            {
                RanPostClient.SendBoxOpen(0, owned.Guid);
                CloseItemPanel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wrapped items are checked before any type test, so using any wrapped item asks to unwrap
        /// it. The remaining branches open the matching window or send the matching request.
        /// </summary>
        private bool UsePhase10(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            if (owned.IsWrapped)
            {
                long wg = owned.Guid;
                CloseItemPanel();
                var req = new RanConfirmDialog.Request
                {
                    Title = Tr.T("แกะของขวัญ"),
                    Item = owned,
                    ShowItem = true,
                    Change = Tr.T("ห่ออยู่  →  แกะออก"),
                    ConfirmLabel = Tr.T("แกะ"),
                    OnConfirm = () => WorldNet.Instance?.SendUnwrapItem(wg),
                    DontAskKey = "unwrap",
                    DontAskLabel = Tr.T("การแกะของขวัญ")
                };
                req.Line(Tr.T("ของที่ห่อไว้จะกลับเป็นไอเทมปกติ"));
                req.Note = Tr.T("ถ้าจะห่อกลับเพื่อส่งต่อ ต้องใช้กระดาษห่อของขวัญใบใหม่");
                RanConfirmDialog.Show(req);
                return true;
            }
            if (item.IsSkillBook)
            {
                WorldNet.Instance?.SendLearnSkillBook(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsResetA || item.IsResetB)
            {
                CloseItemPanel();
                windows.StatsReset.ShowFor(owned);
                return true;
            }
            if (item.IsSelectBox)
            {
                CloseItemPanel();
                windows.SelectBox.ShowFor(owned);
                return true;
            }
            if (item.IsLockBox)
            {
                UseLockBox(item, owned);
                return true;
            }
            if (item.IsWrapper)
            {
                CloseItemPanel();
                windows.WrapPick.Open(owned);
                return true;
            }
            if (item.IsHairCard || item.IsHairStyleCard || item.IsHairColorCard || item.IsFaceStyleCard)
            {
                // Picks the look-card window's kind: hair card 0, hair style 1, hair color 2, face
                // style 3.
                int kind = item.IsHairCard ? 0 : item.IsHairStyleCard ? 1 : item.IsHairColorCard ? 2 : 3;
                CloseItemPanel();
                windows.LookCard.ShowFor(owned, kind);
                return true;
            }
            if (item.IsRenameCard)
            {
                CloseItemPanel();
                windows.Rename.ShowFor(owned);
                return true;
            }
            if (item.IsGenderCard)
            {
                CloseItemPanel();
                windows.LookCard.ShowForGender(owned);
                return true;
            }
            if (item.IsClassChangeCard)
            {
                CloseItemPanel();
                windows.ClassChange.ShowFor(owned);
                return true;
            }
            if (item.IsSchoolCard)
            {
                int school = item.SchoolOfCard;
                long guid = owned.Guid;
                CloseItemPanel();
                // School change needs confirmation. The school number is cast to ushort for the
                // request.
                windows.Inventory.Confirm(
                    Tr.F("ย้ายไปสถาบัน {0}?\n", RanItemColors.SchoolName(school))
                    + Tr.T("ต้องไม่อยู่ชมรม และทำได้เฉพาะแผนที่ที่กำหนด\nจะกลับสู่หน้าเลือกตัวละครเมื่อสำเร็จ"),
                    () => WorldNet.Instance?.SendSchoolChange(guid, (ushort)school));
                return true;
            }
            if (item.IsFireCracker)
            {
                WorldNet.Instance?.SendFireCracker(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsLoudSpeaker)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.Pick(
                    "พิมพ์ /y ตามด้วยข้อความ หรือเลือกแท็บลำโพง เพื่อประกาศทั้งชาแนล (ใช้ลำโพง 1 อันต่อครั้ง)",
                    "Type /y and a message, or use the Shout tab, to speak to the whole channel (one loudspeaker each)"));
                CloseItemPanel();
                return true;
            }
            if (item.IsGarbageCard)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("บัตรทิ้งขยะจะถูกใช้อัตโนมัติเมื่อกดทำลายไอเทม (ทำลายฟรี ใช้บัตร 1 ใบ)"));
                CloseItemPanel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// An unlocked box is opened directly. A locked box searches its Box entries for a bag
        /// stack that is a lock-box key. The first matching key decides: a stack below max(1, entry
        /// count) gives a notice, otherwise unlocking is confirmed. With no key found, a notice is
        /// shown.
        /// </summary>
        private void UseLockBox(RanItemTable.Item box, GameSession.OwnedItem owned)
        {
            if (!owned.Locked)
            {
                WorldNet.Instance?.SendLockBoxOpen(owned.Guid);
                CloseItemPanel();
                return;
            }
            foreach (var entry in box.Box)
            {
                foreach (var key in GameSession.Bag)
                {
                    if (key.MainId != entry.MainId || key.SubId != entry.SubId || key.Count <= 0) continue;
                    var keyDef = RanItemTable.Get(entry.MainId, entry.SubId);
                    if (keyDef == null || !keyDef.IsLockBoxKey) continue;

                    // An entry count of 0 still needs one key.
                    int need = Math.Max(1, entry.Count);
                    if (key.Count < need)
                    {
                        RanHudMobile.Instance?.ShowNotice(Tr.F("ต้องใช้ {0} x{1} (มี {2})", keyDef.Name, need, key.Count));
                        return;
                    }
                    long boxGuid = owned.Guid;
                    long keyGuid = key.Guid;
                    string question = Tr.F("ปลดล็อก {0} ด้วย {1} x{2}?", box.Name, keyDef.Name, need);
                    CloseItemPanel();
                    windows.Inventory.Confirm(question, () => WorldNet.Instance?.SendLockBoxUnlock(boxGuid, keyGuid));
                    return;
                }
            }
            RanHudMobile.Instance?.ShowNotice(Tr.T("กล่องนี้ล็อกอยู่ ต้องใช้กุญแจปลดล็อกก่อน"));
        }
        #endregion

        #region strip
        /// <summary>
        /// Re-pressing the current tab does nothing, except tab 1, which always opens mail. The tab
        /// is clamped to 0..3. Tab 1 toggles the mail window and falls back to 0 before redrawing.
        /// </summary>
        private void BagTabRequested(int tab)
        {
            if (tab == bagTab && tab != 1) return;
            bagTab = Mathf.Clamp(tab, 0, 3);
            if (bagTab == 1)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ของรางวัลและของที่ซื้อจากเว็บ จะส่งเข้ากล่องจดหมาย - เปิดจดหมายเพื่อกดรับ"));
                windows?.ToggleMail();
                bagTab = 0;
            }
            Refresh();
        }

        /// <summary>
        /// Toggles storage. It closes storage if open; otherwise it opens storage for the nearest
        /// storage NPC.
        /// </summary>
        private void LockerRequested()
        {
            if (windows == null) return;
            if (windows.StorageIfBuilt != null && windows.StorageIfBuilt.IsOpen)
            {
                windows.StorageIfBuilt.Hide();
                return;
            }
            windows.Storage.OpenFor(NearestStorageNpcGaeaId());
        }

        /// <summary>
        /// Returns 0 when WorldNet is not present.
        /// </summary>
        private static int NearestStorageNpcGaeaId()
        {
            return WorldNet.Instance != null ? WorldNet.Instance.NearestStorageNpc() : 0;
        }

        /// <summary>
        /// Shows how to extend the bag and toggles the item mall.
        /// </summary>
        private void ExtendRequested()
        {
            RanHudMobile.Instance?.ShowNotice(Tr.T("ขยายเป้ด้วย \"บัตรขยายช่องเก็บของ\" - ซื้อจากไอเทมมอลล์แล้วกดใช้ในเป้"));
            RanItemMallWindow.ToggleFromMenu();
        }

        /// <summary>
        /// Returns early if Ep7FeatureState.Guard rejects "inventory_sort". It sends through
        /// WorldNet when present, and otherwise builds the packet directly and sends it through
        /// NetworkManager.
        /// </summary>
        private void SortPressed()
        {
            if (!Ep7FeatureState.Guard("inventory_sort")) return;
            if (WorldNet.Instance != null)
            {
                WorldNet.Instance.SendSortInventory();
                return;
            }
            if (NetworkManager.Instance != null)
                NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9146u, null));
        }
        #endregion

        #region icons
        /// <summary>
        /// Cell grade. Non-wearables and unknown items show 0. Equip images use DisplayGrade
        /// instead.
        /// </summary>
        private static int GradeFor(GameSession.OwnedItem owned)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null || !def.IsWearable) return 0;
            return RanItemCustom.GetGrade(owned, 0, def);
        }

        /// <summary>
        /// An unknown id, or a known item without an icon, is logged and drawn with UnknownIcon, so
        /// a cell is never left blank.
        /// </summary>
        private static Sprite IconFor(GameSession.OwnedItem owned)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null)
            {
                Debug.LogWarning(string.Format("[items] ({0},{1}) is not in items.json - ", owned.MainId, owned.SubId)
                    + "the character owns an item this build's item.isf does not have.");
                return RanItemTable.UnknownIcon;
            }
            var icon = def.Icon;
            if (icon == null)
            {
                Debug.Log("[items] '" + def.Name + "' has no icon in this build (" + (def.IconResource ?? "none") + ").");
                icon = RanItemTable.UnknownIcon;
            }
            return icon;
        }
        #endregion
    }
}
