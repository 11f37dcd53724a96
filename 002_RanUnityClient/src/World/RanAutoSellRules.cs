using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Which inventory items the auto-sell rule clears out.
    ///
    /// Two layers, kept apart on purpose:
    ///
    ///   * Fixed guards no setting can override --> worn gear, empty slots,
    ///     locked and wrapped items, ids the table cannot name, quest items,
    ///     charms, items without the sale trade flag, items worth nothing,
    ///     and the bot's own supplies.
    ///
    ///   * Player settings --> a switch per category, graded items always
    ///     kept, a minimum item level to keep, and wanted options that keep
    ///     an item once they reach a set value.</summary>
    public static class RanAutoSellRules
    {
        /// <summary>
        /// Tested as a bit, so other flags set alongside it do not matter.
        /// </summary>
        const int TradeSale = 1; // trade flag: may be sold to an NPC
        const int TypeQItem = 26;   // quest item type
        const int TypeCharm = 7;    // charm type: a charm never auto-sells

        /// <summary>Option types the panel offers for wanted-option rules.</summary>
        public static readonly int[] Catalogue = { 1, 2, 3, 8, 16, 18 };

        public readonly struct Wanted
        {
            public readonly int Type;
            public readonly int MinValue;

            public Wanted(int type, int minValue)
            {
                Type = type;
                MinValue = minValue;
            }
        }

        public sealed class Settings
        {
            public int KeepLevelMin;
            public bool SellPotions;
            public bool SellStones;
            public bool SellBoxes;
            public bool SellCards;
            public bool SellOther;
            public readonly List<RanAutoSellRules.Wanted> Wanted = new List<RanAutoSellRules.Wanted>();
            /// <summary>
            /// Starts empty rather than null. IsSupply also accepts null.
            /// </summary>
            public (int, int)[] Supplies = new (int, int)[0];
        }

        public enum Group
        {
            Equipment = 0,
            Potion = 1,
            Stone = 2,
            Box = 3,
            Card = 4,
            Other = 5,
        }

        public enum Reason
        {
            NoRuleMatched = 0,
            KeepWorn = 1,
            KeepEmpty = 2,
            KeepLocked = 3,
            KeepWrapped = 4,
            KeepUnknown = 5,
            KeepQuestItem = 6,
            KeepCharm = 7,
            KeepNoSaleFlag = 8,
            KeepWorthless = 9,
            KeepBotSupply = 10,
            KeepGraded = 11,
            KeepItemLevel = 12,
            KeepWantedOption = 13,
            KeepGroupOff = 14,
        }

        // The roll-option names a kept-item rule can be written against --> the
        // same names the inspect windows show.
        public static string OptionName(int type) => RanGameWord.Get("ITEM_RANDOM_OPTION", type);

        // integer option types show no unit, the rest are percentages
        public static string OptionUnit(int type) =>
            RanRandomOptType.IsInteger(type) ? string.Empty : "%";

        /// <summary>The stored value scaled to the unit we show.</summary>
        public static bool TryOptionValue(GameSession.OwnedItem owned, int type, out float shown)
        {
            shown = 0f;
            GameSession.ItemOption[] a = owned.Options;
            // Only types 1 to 40 are looked up. Anything else reports no value.
            if (a == null || type <= 0 || type >= 41) return false; // 0 = no option
            for (int i = 0; i < a.Length; i++)
                if (a[i].Type == type)
                {
                    // The result is in display units, the same units as Wanted.MinValue.
                    shown = RanRandomOptType.Read(type, a[i].Value) * RanItemScales.RandomOpt(type);
                    return true;
                }
            return false;
        }

        /// <summary>Which category switch governs an item.</summary>
        public static RanAutoSellRules.Group GroupOf(RanItemTable.Item def)
        {
            // An unknown item falls under the Other switch.
            if (def == null) return RanAutoSellRules.Group.Other;
            // The order decides overlaps. An item that is wearable counts as equipment before any
            // other flag is looked at.
            if (def.IsWearable) return RanAutoSellRules.Group.Equipment;
            if (def.IsDrug) return RanAutoSellRules.Group.Potion;
            if (def.IsGrindingStone) return RanAutoSellRules.Group.Stone;

            // boxes before cards: an item that is both sorts as a box
            if (def.IsBox || def.IsRandomBox || def.IsSelectBox || def.IsLockBox || def.IsLockBoxKey
                || def.IsWrapper || def.IsWrappedBox) return RanAutoSellRules.Group.Box;

            if (def.IsStorageCard || def.IsInvenCard || def.IsPetCard || def.IsTeleportCard || def.IsTaxiCard
                || def.IsHairCard || def.IsHairStyleCard || def.IsHairColorCard || def.IsFaceStyleCard
                || def.IsRenameCard || def.IsGenderCard || def.IsSchoolCard || def.IsClassChangeCard
                || def.IsGarbageCard || def.IsPMarketSearchCard || def.IsPostBoxCard)
                return RanAutoSellRules.Group.Card;

            return RanAutoSellRules.Group.Other;
        }

        static bool GroupAllowed(RanAutoSellRules.Group group, RanAutoSellRules.Settings s)
        {
            switch (group)
            {
                // Equipment has no switch of its own. The grade, level and option rules below
                // decide it.
                case RanAutoSellRules.Group.Equipment: return true;
                case RanAutoSellRules.Group.Potion: return s.SellPotions;
                case RanAutoSellRules.Group.Stone: return s.SellStones;
                case RanAutoSellRules.Group.Box: return s.SellBoxes;
                case RanAutoSellRules.Group.Card: return s.SellCards;
                default: return s.SellOther;
            }
        }

        // Why each verdict came out --> kept for the sale history so the
        // player can see, after a run, which rule decided.
        public static string ReasonWord(RanAutoSellRules.Reason why)
        {
            switch (why)
            {
                case RanAutoSellRules.Reason.NoRuleMatched: return Tr.T("ไม่เข้าเงื่อนไขที่เก็บไว้");
                case RanAutoSellRules.Reason.KeepWorn: return Tr.T("สวมใส่อยู่");
                case RanAutoSellRules.Reason.KeepEmpty: return Tr.T("ไม่มีของ");
                case RanAutoSellRules.Reason.KeepLocked: return Tr.T("ล็อกอยู่");
                case RanAutoSellRules.Reason.KeepWrapped: return Tr.T("ห่อของขวัญอยู่");
                case RanAutoSellRules.Reason.KeepUnknown: return Tr.T("ไม่รู้จักไอเทมนี้");
                case RanAutoSellRules.Reason.KeepQuestItem: return Tr.T("ของเควส");
                case RanAutoSellRules.Reason.KeepCharm: return Tr.T("เครื่องราง");
                case RanAutoSellRules.Reason.KeepNoSaleFlag: return Tr.T("ขายไม่ได้");
                case RanAutoSellRules.Reason.KeepWorthless: return Tr.T("ราคาขาย 0");
                case RanAutoSellRules.Reason.KeepBotSupply: return Tr.T("ยาที่บอทใช้");
                case RanAutoSellRules.Reason.KeepGraded: return Tr.T("มีตีบวก");
                case RanAutoSellRules.Reason.KeepItemLevel: return Tr.T("เลเวลสูงพอ");
                case RanAutoSellRules.Reason.KeepWantedOption: return Tr.T("มีออปชันที่ต้องการ");
                case RanAutoSellRules.Reason.KeepGroupOff: return Tr.T("ไม่ใช่อุปกรณ์");
                default: return Tr.T("เก็บไว้");
            }
        }

        public static bool ShouldSell(GameSession.OwnedItem owned, RanItemTable.Item def,
            RanAutoSellRules.Settings settings, out RanAutoSellRules.Reason why)
        {
            // The first guard that matches returns, so it is the one recorded in the history. Keep
            // the fixed guards ahead of the player settings.
            if (owned.Slot >= 0) { why = RanAutoSellRules.Reason.KeepWorn; return false; }
            if (owned.Count <= 0) { why = RanAutoSellRules.Reason.KeepEmpty; return false; }
            if (owned.Locked) { why = RanAutoSellRules.Reason.KeepLocked; return false; }
            if (owned.IsWrapped) { why = RanAutoSellRules.Reason.KeepWrapped; return false; }
            // Missing settings keep the item, with the same reason as an unknown id.
            if (def == null || settings == null)
            {
                why = RanAutoSellRules.Reason.KeepUnknown;
                return false;
            }

            if (def.TypeId == TypeQItem)
                { why = RanAutoSellRules.Reason.KeepQuestItem; return false; }

            if (def.TypeId == TypeCharm) { why = RanAutoSellRules.Reason.KeepCharm; return false; }

            if ((def.TradeFlags & TradeSale) == 0)
                { why = RanAutoSellRules.Reason.KeepNoSaleFlag; return false; }
            if (def.SellPrice <= 0) { why = RanAutoSellRules.Reason.KeepWorthless; return false; }

            // The bot's own consumables come off the list before any category
            // rule sees them.
            if (IsSupply(owned.MainId, owned.SubId, settings)) { why = RanAutoSellRules.Reason.KeepBotSupply; return false; }

            RanAutoSellRules.Group group = GroupOf(def);
            if (!GroupAllowed(group, settings))
                { why = RanAutoSellRules.Reason.KeepGroupOff; return false; }

            // A graded item is kept whatever the settings say.
            if (RanItemCustom.GetGrade(owned, 0, def) > 0) { why = RanAutoSellRules.Reason.KeepGraded; return false; }

            // A KeepLevelMin of 0 turns this rule off. Example: with 50, a level 50 item is kept
            // and a level 49 item can be sold.
            if (settings.KeepLevelMin > 0 && def.Level >= settings.KeepLevelMin)
                { why = RanAutoSellRules.Reason.KeepItemLevel; return false; }

            // an option the player wants, at or above its set value, keeps the item
            List<RanAutoSellRules.Wanted> wanted = settings.Wanted;
            for (int i = 0; i < wanted.Count; i++)
            {
                RanAutoSellRules.Wanted w = wanted[i];
                // Any single wanted option reaching its value keeps the item. Example: a shown 4.5
                // against MinValue 5 does not keep it.
                if (TryOptionValue(owned, w.Type, out float value) && value >= w.MinValue)
                    { why = RanAutoSellRules.Reason.KeepWantedOption; return false; }
            }

            why = RanAutoSellRules.Reason.NoRuleMatched; return true;
        }

        static bool IsSupply(int mainId, int subId, RanAutoSellRules.Settings s)
        {
            var list = s.Supplies;
            if (list == null) return false;
            for (int i = 0; i < list.Length; i++)
                if ((list[i].Item1 != 0 || list[i].Item2 != 0) &&
                    list[i].Item1 == mainId && list[i].Item2 == subId)
                { return true; }
            return false;
        }

        /// <summary>Option lines joined with two spaces, for the sale history.</summary>
        public static string DescribeOptions(GameSession.OwnedItem owned)
        {
            GameSession.ItemOption[] a = owned.Options;
            if (a == null) return string.Empty;
            var sb = new System.Text.StringBuilder();
            bool first = true;
            for (int i = 0; i < a.Length; i++)
            {
                int type = a[i].Type;
                if (type <= 0 || type >= 41) continue;
                // Options that show as 0 are left out of the text.
                if (!TryOptionValue(owned, type, out float shown) || shown == 0f) continue;
                if (!first) sb.Append("  ");
                sb.Append(OptionName(type)).Append(' ').Append(RanTextFormat.CutZero(shown, 2)).Append(OptionUnit(type));
                first = false;
            }
            return sb.ToString();
        }
    }
}
