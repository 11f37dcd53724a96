/*
 * Handles dropping one bag item onto another, either to apply a disguise costume or to wash one
 * off with a cleanser. TryDrop checks both items against the item table, then shows a refusal
 * notice or opens a confirmation dialog. A request goes out through Ep1Gaps1 only when the player
 * confirms. PickCleanserTarget lists the disguised bag items and sends the chosen one into the
 * same cleanser confirmation that TryDrop uses.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using static RanUnityClient.Network.GameSession;

namespace RanUnityClient.Ep1
{
    public static class Ep1DisguiseUi
    {
        /// <summary>
        /// Shows the localized notice on the mobile HUD; with no HUD instance the refusal is
        /// silent.
        /// </summary>
        private static void Refuse(string key)
        {
            RanHudMobile.Instance?.ShowNotice(RanGameText.Get(key));
        }

        /// <summary>
        /// False means the drop is not handled here. True means a notice or dialog was shown, or
        /// the cleanser path ran.
        /// </summary>
        public static bool TryDrop(OwnedItem held, OwnedItem target)
        {
            // Both stacks must be non-empty and have distinct GUIDs, so dropping an item on itself
            // is ignored.
            if (held.Count <= 0 || target.Count <= 0 || !held.HasGuid || !target.HasGuid || held.Guid == target.Guid)
            {
                return false;
            }

            RanItemTable.Item costume = RanItemTable.Get(held.MainId, held.SubId);
            RanItemTable.Item item = RanItemTable.Get(target.MainId, target.SubId);
            // If either id pair is missing from the item table, the drop is left unhandled.
            if (costume == null || item == null)
            {
                return false;
            }

            // A cleanser is handled before any disguise check. It counts as handled even if
            // AskCleanser then refuses or returns silently on cooldown.
            if (costume.IsCleanser)
            {
                AskCleanser(held, target);
                return true;
            }

            if (!costume.IsDisguise)
            {
                return false;
            }
            // A costume cannot be applied to another costume.
            if (item.IsDisguise)
            {
                return false;
            }

            // The class masks must share a bit unless either side is 0. For example, masks 3 and 4
            // give 3 & 4 = 0 and are refused, while 3 and 6 share bit 2 and pass.
            if (costume.ReqCharClass != 0 && item.ReqCharClass != 0 && (costume.ReqCharClass & item.ReqCharClass) == 0)
            {
                Refuse("EMREQ_DISGUISE_FB_DEFSUIT");
                return true;
            }
            // Both items must have TypeId 0; any other type on either side is refused.
            if (costume.TypeId != 0 || item.TypeId != 0)
            {
                Refuse("EMREQ_DISGUISE_FB_NOTSUIT");
                return true;
            }
            // The costume and the item must use the same suit slot.
            if (costume.SuitSlot != item.SuitSlot)
            {
                Refuse("EMREQ_DISGUISE_FB_DEFSUIT");
                return true;
            }
            // An item that already carries a costume must be cleansed first.
            if (target.DisguiseMid > 0)
            {
                Refuse("EMREQ_DISGUISE_FB_ALREADY");
                return true;
            }

            // Nothing is sent until the player confirms. The request carries the target GUID
            // first, then the costume's.
            RanConfirmDialog.Ask(
                costume.Name,
                Tr.Pick(
                    "รวม " + costume.Name + " เข้ากับ " + item.Name + "?\nชุดคลุมจะหายไปและเปลี่ยนหน้าตาของไอเทม (แยกออกด้วยน้ำยาล้าง)",
                    "Combine " + costume.Name + " with " + item.Name + "?\nThe costume is used up and changes the item's look (remove it with a cleanser)"),
                () => Ep1Gaps1.SendDisguise(target.Guid, held.Guid));
            return true;
        }

        private static void AskCleanser(OwnedItem cleanser, OwnedItem target)
        {
            // There is nothing to wash when the item has no costume main id.
            if (target.DisguiseMid <= 0)
            {
                Refuse("EMREQ_CLEANSER_FB_NONEED");
                return;
            }
            // A cooldown blocks use silently; no notice is shown from here.
            if (Ep1ItemCool.BlocksUse(cleanser.MainId, cleanser.SubId))
            {
                return;
            }

            RanItemTable.Item item = RanItemTable.Get(target.MainId, target.SubId);
            RanItemTable.Item disguise = RanItemTable.Get(target.DisguiseMid, target.DisguiseSid);
            // Missing table rows fall back to "?" so the prompt can still be built.
            string itemName = item?.Name ?? "?";
            string costume = disguise?.Name ?? "?";
            RanConfirmDialog.Ask(
                RanItemTable.Get(cleanser.MainId, cleanser.SubId)?.Name ?? string.Empty,
                Tr.Pick("ล้างชุดคลุม " + costume + " ออกจาก " + itemName + "?", "Wash the costume " + costume + " off " + itemName + "?"),
                () => Ep1Gaps1.SendCleanser(target.Guid, cleanser.Guid));
        }

        /// <summary>
        /// Offers each bag item with a positive count, a GUID and a costume, then asks for cleanser
        /// confirmation on the one picked.
        /// </summary>
        public static void PickCleanserTarget(OwnedItem cleanser)
        {
            // items and choices are filled together, so the window's chosen index i maps back to
            // items[i].
            List<OwnedItem> items = new List<OwnedItem>();
            List<Ep1ChoiceWindow.Choice> choices = new List<Ep1ChoiceWindow.Choice>();
            foreach (OwnedItem owned in Bag)
            {
                if (owned.Count <= 0 || !owned.HasGuid || owned.DisguiseMid <= 0)
                {
                    continue;
                }
                RanItemTable.Item disguise = RanItemTable.Get(owned.DisguiseMid, owned.DisguiseSid);
                items.Add(owned);
                // The label uses the costume's name, or null when its row is missing from the
                // table.
                choices.Add(Ep1ChoiceWindow.Choice.Item(owned, disguise != null ? disguise.Name : null));
            }

            // The pick goes through AskCleanser, so the no-costume and cooldown checks run again
            // before the dialog opens.
            Ep1ChoiceWindow.Show(
                RanItemTable.Get(cleanser.MainId, cleanser.SubId)?.Name ?? string.Empty,
                Tr.Pick("เลือกไอเทมที่จะล้างชุดคลุมออก", "Pick the item to wash the costume off"),
                choices,
                i => AskCleanser(cleanser, items[i]),
                RanGameText.Get("EMREQ_CLEANSER_FB_NOITEM"));
        }
    }
}
