/*
 * Shows up to three HUD card buttons, each bound to a card id stored in RanCardQuickSlots, and
 * mirrors how many of that card are in the bag. A tap uses the card and a long press opens the
 * slot picker. Attach subscribes Refresh to bag and quick-slot changes, and OnDestroy removes
 * those handlers. Refresh caches the first matching bag entry per slot in bound, and Press uses
 * that cached entry, so a use always acts on the state seen by the last Refresh.
 */
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using GameItem = RanUnityClient.World.RanItemTable.Item;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// ปุ่มใช้บัตรนอกกระเป๋า – ใช้ไอเท็มแบบเดียวกับปุ่ม "ใช้" ในกระเป๋า
    /// </summary>
    public sealed class RanCardSlots : MonoBehaviour
    {
        static readonly Color EmptyGlyph = new Color(0.98f, 0.82f, 0.42f);

        RanHudMobile hud;
        // รายการในกระเป๋าที่ผูกกับแต่ละช่อง (ค่าว่าง = ไม่มีในกระเป๋า)
        readonly GameSession.OwnedItem[] bound = new GameSession.OwnedItem[3];

        /// <summary>
        /// Each call adds another component and another set of handlers, so it should run once per
        /// hud. The final Refresh draws the buttons at once, without waiting for the first change
        /// event.
        /// </summary>
        public static RanCardSlots Attach(RanHudMobile hud)
        {
            RanCardSlots slots = hud.gameObject.AddComponent<RanCardSlots>();
            slots.hud = hud;
            hud.CardPressed += slots.Press;
            hud.CardLongPressed += slots.Pick;
            GameSession.ItemsChanged += slots.Refresh;
            RanCardQuickSlots.Changed += slots.Refresh;
            slots.Refresh();
            return slots;
        }

        /// <summary>
        /// The static events would otherwise keep calling Refresh on a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            if (hud != null)
            {
                hud.CardPressed -= Press;
                hud.CardLongPressed -= Pick;
            }
            GameSession.ItemsChanged -= Refresh;
            RanCardQuickSlots.Changed -= Refresh;
        }

        /// <summary>วาดทุกช่องใหม่ตามรหัสที่จำไว้ พร้อมนับจำนวนในกระเป๋า</summary>
        public void Refresh()
        {
            for (int index = 0; index < bound.Length; index++)
            {
                (int mainId, int subId) = RanCardQuickSlots.Get(index);
                // The id pair (0, 0) marks an unassigned slot, so its cache is cleared and a
                // placeholder is drawn.
                if (mainId == 0 && subId == 0)
                {
                    bound[index] = default;
                    Draw(index, null, 0);
                    continue;
                }

                GameSession.OwnedItem first = default;
                GameItem item = null;
                int count = 0;
                // Stacks are summed with each one counting as at least 1; for example, stacks of
                // Count 3 and 0 give count 4. If the table has no entry for the id, the loop stops
                // with item null and count 0.
                foreach (GameSession.OwnedItem owned in GameSession.Bag)
                {
                    if (owned.MainId != mainId || owned.SubId != subId)
                        continue;
                    if (item == null)
                    {
                        item = RanItemTable.Get(owned.MainId, owned.SubId);
                        if (item == null)
                            break;
                        first = owned;
                    }
                    count += Mathf.Max(1, owned.Count);
                }
                // When the card is not in the bag, the table lookup still supplies an icon, so the
                // slot shows the card greyed with a count of 0.
                bound[index] = item == null ? default : first;
                Draw(index, item ?? RanItemTable.Get(mainId, subId), count);
            }
        }

        void Draw(int slot, GameItem item, int count)
        {
            // Slots with no matching button on the hud are skipped.
            if (hud == null || slot >= hud.CardButtons.Count)
                return;
            RanHudButton button = hud.CardButtons[slot];
            if (item == null)
            {
                button.RestorePlaceholder();
                button.Interactable = true;
                if (button.Icon != null)
                    button.Icon.color = Ep1Theme.GlyphTint(button.Icon.sprite, EmptyGlyph);
                Ep1CoolOverlay.Bind(button.Icon, -1, -1);
                hud.SetCardCount(slot, 0);
                return;
            }
            button.Interactable = true;
            if (button.Icon != null && item.Icon != null)
            {
                button.Icon.sprite = item.Icon;
                // A grey icon shows a card that is assigned to the slot but has no copies in the
                // bag.
                button.Icon.color = count > 0 ? Color.white : new Color(0.42f, 0.42f, 0.42f, 1f);
                button.Icon.enabled = true;
                button.FillIcon(true);
            }
            // The empty branch passes -1, -1 to unbind; here the cooldown overlay follows this
            // card's ids.
            Ep1CoolOverlay.Bind(button.Icon, item.MainId, item.SubId);

            hud.SetCardCount(slot, count);
        }

        /// <summary>กดใช้ ⇒ ช่องว่างเปิดรายการเลือก
        /// ไม่มีในกระเป๋าแล้วยิงไม่ได้ ได้แต่บอกคนเล่น</summary>
        void Press(int slot)
        {
            // An unassigned slot behaves like a long press and opens the picker.
            if (slot < 0 || slot >= bound.Length)
                return;
            GameSession.OwnedItem owned = bound[slot];
            (int mainId, int subId) = RanCardQuickSlots.Get(slot);
            if (mainId == 0 && subId == 0)
            {
                Pick(slot);
                return;
            }
            // An empty cached entry means the last Refresh found no copy, so the player gets a
            // notice and no use is sent.
            if (owned.MainId == 0 && owned.SubId == 0)
            {
                GameItem missing = RanItemTable.Get(mainId, subId);
                RanHudMobile.Instance?.ShowNotice(Tr.F("ไม่มี {0} ในกระเป๋าแล้ว", missing != null ? missing.Name : Tr.T("บัตรใบนี้")));
                return;
            }
            if (RanItemTable.Get(owned.MainId, owned.SubId) == null)
                return;
            // Use goes through the inventory binder when one exists; otherwise the use request is
            // sent directly with the cached entry's Guid.
            RanInventoryBinder binder = RanInventoryBinder.Instance;
            if (binder != null)
                binder.UseItem(owned);
            else
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
        }

        /// <summary>แตะค้าง ⇒ เปิดรายการเลือกบัตรให้ช่องนี้</summary>
        void Pick(int slot)
        {
            // Does nothing when RanHudWindows has no instance.
            if (slot < 0 || slot >= bound.Length)
                return;
            RanHudWindows windows = RanHudWindows.Instance;
            if (windows == null)
                return;
            windows.CardSlotPick.ShowFor(slot);
        }
    }
}
