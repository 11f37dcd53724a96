using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Does the weapon the character has out match what the skill needs? Ran's <c>emPA_LHAND</c>/<c>emPA_RHAND</c>
    /// skill requirements. Each hand is checked on its own, and both hands that carry a requirement have to
    /// satisfy it; the first hand that does not is reported.
    /// </summary>
    public static class RanSkillWeaponRule
    {
        // A skill's weapon requirement. Same numbering as the item classes for the first weapon classes, so one
        // constant serves both a skill's requirement and an item's class.
        public const int SkillNothing = 0;
        public const int SkillSword = 1;
        public const int SkillBlade = 2;
        public const int SkillSwordBlade = 3;
        public const int SkillDagger = 4;
        public const int SkillSpear = 5;
        public const int SkillStick = 6;
        public const int SkillGaunt = 7;
        public const int SkillBow = 8;
        public const int SkillThrow = 9;
        public const int SkillGun = 10;
        public const int SkillRailgun = 11;
        public const int SkillPortalgun = 12;
        public const int SkillShotgun = 13;
        public const int SkillRailPortalgun = 14;
        public const int SkillScythe = 15;
        public const int SkillDualSpear = 16;
        public const int SkillShuriken = 17;
        public const int SkillExtremeFist = 18;
        public const int SkillWand = 19;
        public const int SkillCube = 20;
        public const int SkillRope = 21;
        public const int SkillShield = 22;
        public const int SkillHammer = 23;
        public const int SkillUmbrella = 24;
        /// <summary>
        /// SkillNoCare marks a hand with no requirement, and Check skips that hand entirely.
        /// </summary>
        public const int SkillNoCare = 25;

        // An item's attack class.
        public const int ItemNothing = 0;
        /// <summary>
        /// Only Nothing, Sword and Blade share values with the skill constants. From dagger on the
        /// two sets differ (SkillDagger is 4 but ItemDagger is 3), so they are compared only
        /// through CheckSkillItem.
        /// </summary>
        public const int ItemSword = 1;
        public const int ItemBlade = 2;
        public const int ItemDagger = 3;
        public const int ItemSpear = 4;
        public const int ItemStick = 5;
        public const int ItemGaunt = 6;
        public const int ItemBow = 7;
        public const int ItemThrow = 8;
        public const int ItemGun = 9;
        public const int ItemRailgun = 10;
        public const int ItemPortalgun = 11;
        public const int ItemScythe = 12;
        public const int ItemDualSpear = 13;
        public const int ItemShuriken = 14;
        public const int ItemExtremeGlove = 15;
        public const int ItemNoCare = 16;
        public const int ItemWand = 17;
        public const int ItemCube = 18;
        public const int ItemRope = 19;

        /// <summary>Ran's ITEM_NEAR.</summary>
        public const int ItemNear = 6;

        // What WornAtt reports for a hand with nothing usable in it.
        public const int HandEmpty = -1;

        /// <summary>
        /// Ran's CItemMan::ConvertItemAtt. Every item the client is handed is already of the class that wields it,
        /// so this is identity.
        /// </summary>
        public static int ConvertItemAtt(int itemAtt, int classIndex) => itemAtt;

        /// <summary>
        /// Ran's CItemMan::IsLongRangeArms — BOW, THROW, GUN, RAILGUN, PORTALGUN.
        /// </summary>
        public static bool IsLongRangeArms(int rightAtt) =>
            rightAtt == ItemBow || rightAtt == ItemThrow || rightAtt == ItemGun || rightAtt == ItemRailgun
            || rightAtt == ItemPortalgun;

        /// <summary>
        /// Ran's CItemMan::CheckSkillItem — does the weapon in that hand count for this skill's requirement?
        /// The extreme glove satisfies any requirement.
        /// </summary>
        public static bool CheckSkillItem(int skillAtt, int itemAtt, bool hiddenWeapon)
        {
            // The glove fights for either hand. Checked once, not per skill row.
            if (itemAtt == ItemExtremeGlove)
            {
                // This return comes before the switch, so the glove also meets SkillNothing and
                // SkillNoCare.
                return true;
            }
            switch (skillAtt)
            {
                case SkillNothing:
                    return itemAtt == ItemNothing;
                case SkillSword:
                    return itemAtt == ItemSword;
                case SkillBlade:
                    return itemAtt == ItemBlade;
                case SkillSwordBlade:
                    return itemAtt == ItemSword || itemAtt == ItemBlade;
                case SkillDagger:
                    return itemAtt == ItemDagger;
                case SkillSpear:
                    return itemAtt == ItemSpear;
                case SkillStick:
                    return itemAtt == ItemStick;
                case SkillGaunt:
                    return itemAtt == ItemGaunt;
                case SkillBow:
                    return itemAtt == ItemBow;
                case SkillThrow:
                    return itemAtt == ItemThrow;
                case SkillGun:
                    return itemAtt == ItemGun;
                case SkillRailgun:
                    return itemAtt == ItemRailgun;
                case SkillPortalgun:
                    return itemAtt == ItemPortalgun;
                case SkillShotgun:
                    return itemAtt == ItemGun || itemAtt == ItemRailgun || itemAtt == ItemPortalgun;
                case SkillRailPortalgun:
                    return itemAtt == ItemRailgun || itemAtt == ItemPortalgun;
                case SkillScythe:
                    return itemAtt == ItemScythe;
                case SkillDualSpear:
                    return itemAtt == ItemDualSpear;
                case SkillShuriken:
                    return itemAtt == ItemShuriken;
                case SkillExtremeFist:
                    return itemAtt == ItemExtremeGlove;
                case SkillWand:
                    return itemAtt == ItemWand;
                case SkillCube:
                    return itemAtt == ItemCube;
                case SkillRope:
                    return itemAtt == ItemRope;
                case SkillNoCare:
                    return itemAtt == ItemNoCare;
            }
            // A requirement value with no case above is never met.
            return false;
        }

        public enum Hand
        {
            None = 0,
            Left = 1,
            Right = 2
        }

        /// <summary>
        /// Everything <see cref="CheckLocal"/> does, on the values it would read out of the client's held set. Pure,
        /// so testable. Returns the hand whose requirement the held weapon does <em>not</em> satisfy,
        /// <see cref="Hand.None"/> if both do. It never changes what the character is actually wearing.
        /// </summary>
        public static Hand Check(
            int useLeftItem,
            int useRightItem,
            bool hiddenWeapon,
            int leftAtt,
            int rightAtt,
            int classIndex)
        {
            // Left is tested first, so when both hands fail, Left is the one reported.
            if (useLeftItem != SkillNoCare)
            {
                int leftHeld = leftAtt;
                // An empty hand counts as ItemNothing, so it meets a SkillNothing requirement.
                if (leftHeld == HandEmpty)
                {
                    leftHeld = ItemNothing;
                }
                if (!CheckSkillItem(useLeftItem, leftHeld, hiddenWeapon))
                {
                    return Hand.Left;
                }
            }

            if (useRightItem != SkillNoCare)
            {
                int rightHeld = rightAtt;
                if (rightHeld == HandEmpty)
                {
                    rightHeld = ItemNothing;
                }
                if (!CheckSkillItem(useRightItem, rightHeld, hiddenWeapon))
                {
                    return Hand.Right;
                }
            }

            return Hand.None;
        }

        /// <summary>The attack class of whatever <paramref name="slot"/> has out, or <see cref="HandEmpty"/>.</summary>
        public static int WornAtt(int slot)
        {
            GameSession.OwnedItem held = GameSession.HeldAt(slot);
            // A held entry whose slot is not the hand slot, or whose count is zero or negative,
            // counts as nothing out.
            if (held.Slot != GameSession.HandSlot(slot) || held.Count <= 0)
            {
                return HandEmpty;
            }

            // An unknown sub id falls back to sub 1 and then to sub 0 of the same main id. If none
            // of them is in the table, the hand reads as empty.
            RanItemTable.Item item = RanItemTable.Get(held.MainId, held.SubId)
                ?? RanItemTable.Get(held.MainId, 1) ?? RanItemTable.Get(held.MainId, 0);
            return item?.AttackType ?? HandEmpty;
        }

        /// <summary>
        /// <see cref="Check"/> against what the client's held set says the body is already wearing. Before any items
        /// have been received the check is skipped rather than every skill reading as refused.
        /// </summary>
        public static Hand CheckLocal(RanSkillTable.Skill skill)
        {
            // With no skill, or before the held set arrives, every skill passes.
            if (skill == null || !GameSession.ItemsReceived)
            {
                return Hand.None;
            }
            // Slot 6 supplies the left hand's class and slot 5 the right hand's.
            return Check(
                skill.UseLeftItem,
                skill.UseRightItem,
                skill.HiddenWeapon,
                WornAtt(6),
                WornAtt(5),
                GameSession.ClassIndex);
        }

        /// <summary>
        /// The message for a refused skill: what it wanted in the hands that carry a requirement.
        /// </summary>
        public static string RefusalMessage(RanSkillTable.Skill skill)
        {
            if (skill == null)
            {
                return RanGameText.Get("SKILL_NOTITEM");
            }
            bool lost = skill.UseLeftItem != SkillNoCare;
            bool right = skill.UseRightItem != SkillNoCare;
            // For two hands, %1% gets the left requirement's name and %2% the right's. An empty
            // name goes in as it is.
            if (lost && right)
            {
                return RanGameText.Get("SKILL_NOTITEM_2")
                    .Replace("%1%", AttackName(skill.UseLeftItem))
                    .Replace("%2%", AttackName(skill.UseRightItem));
            }
            if (lost || right)
            {
                // For one hand, its name fills SKILL_NOTITEM_1. If there is no name for it, the
                // generic SKILL_NOTITEM is used.
                string name = AttackName(lost ? skill.UseLeftItem : skill.UseRightItem);
                return string.IsNullOrEmpty(name)
                    ? RanGameText.Get("SKILL_NOTITEM")
                    : RanGameText.Get("SKILL_NOTITEM_1").Replace("%1%", name);
            }
            // Neither hand carries a requirement.
            return RanGameText.Get("SKILL_NOTITEM");
        }

        /// <summary>A skill requirement's display name — Ran's <c>COMMENT::SKILLATTACK</c>.</summary>
        public static string AttackName(int skillAtt) =>
            RanComment.GetOrNull("SKILLATTACK", skillAtt) ?? System.String.Empty;
    }
}
