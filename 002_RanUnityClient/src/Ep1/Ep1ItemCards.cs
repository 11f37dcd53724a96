/*
 * Turns a card item the player uses into a server request, and turns the server's answer into an
 * on-screen message. TryUse switches on the item's type id: premium and character cards send only
 * the card's guid. The disjunction card first lists eligible bag items, shows a choice window and
 * then a confirmation, and only after both sends the card guid followed by the chosen item's guid.
 * HandleEnvelope reads each feedback envelope's fields in wire order and looks up a game text by
 * result code. It falls back to built-in bilingual strings when no text is found, and treats code
 * 1 as success throughout.
 */
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    // ====================================================================
    // Ep1ItemCards — บัตรต่าง ๆ ที่ "ใช้กับไอเทม"
    //
    //   16 ITEM_CHAR_CARD    บัตรตัวละคร      — ส่ง guid บัตร
    //   20 ITEM_PREMIUM_SET  บัตรพรีเมียม      — ส่ง guid บัตร
    //   23 ITEM_DISJUNCTION  บัตร Disjunction — เลือกชุดในกระเป๋า แล้วส่ง guid บัตร + guid ชุด
    //   26 ITEM_QUESTION
    // ====================================================================
    public static class Ep1ItemCards
    {
        // EItemType
        public const int TypeCharCard  = 16;
        public const int TypePremiumSet = 20;
        public const int TypeDisjunction = 23;
        public const int TypeQuestion = 26;

        // NET_MSG_GCTRL_* ของการ์ด
        public const ushort CharCardReq       = 0x0D80;
        public const ushort CharCardFb        = 0x0D81;
        public const ushort PremiumReq        = 0x0D89;
        public const ushort PremiumFb         = 0x0D8A;
        public const ushort DisjunctionReq    = 0x0D9B;
        public const ushort DisjunctionFb     = 0x0D9C;
        public const ushort QBoxReq           = 0x1A3E;

        /// <summary>บัตรที่ใช้กับ *ไอเทม* ได้ — บัตรตัวละคร / พรีเมียม / Disjunction.</summary>
        public static bool IsCard(int type)
        {
            // TypeQuestion (26) is not part of this test, so IsCard is false for it even though it
            // is declared alongside the card types.
            return type == TypeCharCard || type == TypePremiumSet
                || type == TypeDisjunction;
        }

        /// <summary>ใช้บัตรที่ลากมา — บัตรตัวละคร/พรีเมียมส่ง guid บัตร,
        /// บัตร Disjunction เปิดหน้าต่างเลือกชุด.
        /// คืน false ถ้าไม่ใช่บัตรที่จัดการได้.</summary>
        public static bool TryUse(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            // A null item is reported as not handled, so the caller is free to treat the drag some
            // other way.
            if (item == null) return false;
            switch (item.TypeId)
            {
                case TypePremiumSet:
                    // The request payload is a single 64-bit guid identifying the card instance in
                    // the bag.
                    SendGuid(PremiumReq, owned.Guid); return true;
                case TypeCharCard:
                    SendGuid(CharCardReq, owned.Guid); return true;
                case TypeDisjunction:
                    // True is returned at once even though nothing has been sent yet; the
                    // disjunction request goes out only after the player picks an item and
                    // confirms.
                    PickCostume(item, owned); return true;
                default:
                    return false;
            }
        }

        static void SendGuid(ushort id, long guid)
        {
            // The envelope is sent inside the using block, while the pooled writer still holds the
            // bytes.
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(id, w.I64(guid).Bytes());
        }

        // --- disjunction: เลือกชุดในกระเป๋า แล้วยืนยันก่อนส่ง ---

        static void PickCostume(RanItemTable.Item card, GameSession.OwnedItem owned)
        {
            var rows = new List<GameSession.OwnedItem>();
            var choices = new List<Ep1ChoiceWindow.Choice>();
            foreach (var it in GameSession.Bag)
            {
                // Skips slots with no guid, the card itself, and empty stacks.
                if (it.Guid == 0 || it.Guid == owned.Guid || it.Count <= 0) continue;
                var k = RanItemTable.Get(it.MainId, it.SubId);
                // Keeps only items with a known table row, a suit slot of zero or more and type id
                // 0, which excludes other usable items such as cards.
                if (k == null || k.SuitSlot < 0 || k.TypeId != 0 /*NONE*/) continue;
                if (!HasCostume(it)) continue;
                rows.Add(it);
                choices.Add(Ep1ChoiceWindow.Choice.Item(it, null));
            }

            // rows กับ choices เรียงตรงกัน — index ที่เลือกใช้กับ rows ได้เลย
            Ep1ChoiceWindow.Show(card.Name,
                RanGameText.GetOrNull("INVEN_DISJUNCTION_INFO")
                ?? Tr.Pick("เลือกชุดที่จะแยกโฉมออก",
                             "Pick the item to split the costume from"),
                choices,
                i =>
                {
                    var picked = rows[i];
                    var pname = Ep1Progress.ItemName(picked.MainId, picked.SubId);
                    // A second confirmation step; if the player cancels, no request is sent.
                    RanConfirmDialog.Ask(card.Name,
                        Tr.Pick($"แยกโฉมออกจาก {pname}?",
                                $"Split the costume from {pname}?"),
                        () =>
                        {
                            // Payload order is card guid, then the chosen item's guid, both
                            // 64-bit; the server reads them in this order.
                            using (var w = Ep1Wire.W())
                                Ep1Wire.SendEnvelope(DisjunctionReq,
                                    w.I64(owned.Guid).I64(picked.Guid).Bytes());
                        });
                },
                Tr.Pick("ไม่มีชุดที่ซ้อนโฉมอยู่ในกระเป๋า",
                         "No item in the bag carries a costume"));
        }

        // ตารางไอเทม (RanItemTable) ไม่มีข้อมูลโฉมของชุด จึงตรวจที่นี่ไม่ได้ —
        // ทุกชิ้นที่ผ่านตัวกรองถือว่าเลือกได้ ให้ฝั่ง server ตัดสิน
        static bool HasCostume(GameSession.OwnedItem it)
        {
            return true;
        }

        // --- คำตอบ ---

        internal static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            // Returns true only for the three feedback ids below; any other id falls through to
            // false so the caller knows it was not consumed here.
            switch (id)
            {
                // EMREQ_PREMIUMSET_FB
                case PremiumFb:
                {
                    // Fields must be read in wire order: end time in Unix seconds, amount added in
                    // seconds, then the result code.
                    var until = r.I64();
                    var add = r.I64();
                    var e = r.I32();
                    // If the code indexes PremiumKeys and that game text exists, it is used;
                    // otherwise the fallback is chosen by code: 1 success with days and end date,
                    // 2 item not found, 3 bag full, anything else a generic failure.
                    var word = RanGameText.GetOrNull(
                        e >= 0 && e < PremiumKeys.Length ? PremiumKeys[e] : null)
                        ?? (e == 1
                            ? Tr.Pick($"พรีเมียม +{add / 86400} วัน (ถึง {Ep1Progress.FromUnix(until):dd/MM/yyyy HH:mm})",
                                       $"Premium +{add / 86400} day(s) (until {Ep1Progress.FromUnix(until):dd/MM/yyyy HH:mm})")
                            : e == 2 ? Tr.Pick("ไม่พบไอเทม", "Item not found")
                            : e == 3 ? Tr.Pick("กระเป๋าเต็ม", "Inventory is full")
                            : Tr.Pick("เปิดกล่องพรีเมียมไม่สำเร็จ", "Could not open the premium box"));
                    // The second argument marks the message as a success only for code 1.
                    Ep1Protocol.Say(word, e == 1);
                    // On success a chat line also records the new end date; for example add =
                    // 604800 seconds prints +7 days, since 604800 / 86400 = 7.
                    if (e == 1)
                        Ep1Protocol.Line(Tr.Pick(
                            $"พรีเมียมถึง {Ep1Progress.FromUnix(until):dd/MM/yyyy HH:mm} (+{add / 86400} วัน)",
                            $"Premium until {Ep1Progress.FromUnix(until):dd/MM/yyyy HH:mm} (+{add / 86400} day(s))"));
                    return true;
                }
                // EMREQ_CHARCARD_FB
                case CharCardFb:
                {
                    var e = r.I32();
                    // Same lookup scheme as the premium case, with fallbacks for 1 (slot added), 2
                    // (not found) and a generic failure for every other code.
                    var word = RanGameText.GetOrNull(
                        e >= 0 && e < CharCardKeys.Length ? CharCardKeys[e] : null)
                        ?? (e == 1 ? Tr.Pick("เพิ่มช่องตัวละครแล้ว 1 ช่อง", "One character slot added")
                         : e == 2 ? Tr.Pick("ไม่พบไอเทม", "Item not found")
                         : Tr.Pick("ใช้บัตรไม่สำเร็จ", "Could not use the card"));
                    Ep1Protocol.Say(word, e == 1);
                    return true;
                }
                // EMINVEN_DISJUNCTION_FB
                case DisjunctionFb:
                {
                    var e = r.I32();
                    // Fallbacks cover codes 1 to 4; any other code, including 0 or a negative
                    // value, shows the generic failure text.
                    var word = RanGameText.GetOrNull(
                        e >= 0 && e < DisjunctionKeys.Length ? DisjunctionKeys[e] : null)
                        ?? (e == 1 ? Tr.Pick("แยกโฉมสำเร็จ", "Costume split off")
                         : e == 2 ? Tr.Pick("ไอเทมนี้ใช้กับบัตรไม่ได้", "This item cannot be used with the card")
                         : e == 3 ? Tr.Pick("กระเป๋าเต็ม", "Inventory is full")
                         : e == 4 ? Tr.Pick("ไอเทมนี้ไม่มีโฉมซ้อน", "This item has no costume")
                         : Tr.Pick("แยกโฉมไม่สำเร็จ", "Split failed"));
                    Ep1Protocol.Say(word, e == 1);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each key's position equals the result code it describes, so the order must match the
        /// server's codes and the fallback branches in HandleEnvelope.
        /// </summary>
        static readonly string[] PremiumKeys =
        { "EMREQ_PREMIUMSET_FB_FAIL", "EMREQ_PREMIUMSET_FB_OK",
          "EMREQ_PREMIUMSET_FB_NOITEM", "EMREQ_PREMIUMSET_FB_NOTINVEN" };
        static readonly string[] CharCardKeys =
        { "EMREQ_CHARCARD_FB_FAIL", "EMREQ_CHARCARD_FB_OK",
          "EMREQ_CHARCARD_FB_NOITEM" };
        static readonly string[] DisjunctionKeys =
        { "EMINVEN_DISJUNCTION_FB_FAIL", "EMINVEN_DISJUNCTION_FB_OK",
          "EMINVEN_DISJUNCTION_FB_BADITEM", "EMINVEN_DISJUNCTION_FB_NOINVEN",
          "EMINVEN_DISJUNCTION_FB_NONEED" };
    }
}
