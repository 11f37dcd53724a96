using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// A living hero's state blows, four slots, each with its own clock, so several blows
    /// can run at once. Types up to Frozen share slot 0; Mad, Poison and Curse take slots
    /// 1 to 3.
    /// </summary>
    public static class RanStateBlow
    {
        public const int None = 0;
        public const int Numb = 1, Stun = 2, Stone = 3, Burn = 4, Frozen = 5, Mad = 6, Poison = 7, Curse = 8;

        /// <summary>
        /// Types 1 to 5 map to slot 0; Mad 6, Poison 7 and Curse 8 map to slots 1, 2 and 3. Type 9
        /// or higher gives slot 4 or more and is dropped.
        /// </summary>
        const int Single = 5;
        const int Slots = 4;
        public const int SlotCount = 4;

        public const int DisNumb = 1;
        public const int DisStun = 2;
        public const int DisStone = 4;
        public const int DisBurn = 8;
        public const int DisFrozen = 16;
        public const int DisMad = 32;
        public const int DisPoison = 64;
        public const int DisCurse = 128;

        public static event Action Changed;

        /// <summary>
        /// A blow lands, or is refreshed by another on the same slot. Refreshing takes the
        /// new age and restarts the slot's clock.
        /// </summary>
        public static void Apply(int type, float age, float var1, float var2)
        {
            // A zero or negative type or age is ignored, and Changed does not fire.
            if (type <= None || age <= 0f) return;
            int slot = type <= Single ? 0 : type - Single;
            if (slot < 0 || slot >= SlotCount) return;
            // Overwrites the slot outright, so a Stun replaces a running Numb. At Time.time 10
            // with age 4, the slot runs until 14.
            slots[slot] = new Active { Type = type, Until = Time.time + age, Age = age, Var1 = var1, Var2 = var2 };
            if (Changed != null) Changed();
        }

        /// <summary>The type on slot i while its clock runs, otherwise None.</summary>
        public static int SlotType(int i)
        {
            if (i < 0 || i >= SlotCount) return None;
            Active a = slots[i];
            // Expired slots are not cleared. They only read as None once Time.time reaches Until.
            return a.Type != None && Time.time < a.Until ? a.Type : None;
        }

        /// <summary>What is left of slot i's own clock, never negative.</summary>
        public static float SlotSecondsLeft(int i)
        {
            return SlotType(i) != None ? Mathf.Max(0f, slots[i].Until - Time.time) : 0f;
        }

        /// <summary>Slot i's remaining clock as 0..1 of the whole blow.</summary>
        public static float SlotPercent(int i)
        {
            if (SlotType(i) == None) return 0f;
            float age = slots[i].Age;
            // Apply rejects an age of 0 or less, so the fallback of 1 only covers such data. With
            // age 4 and 1 s left, this gives 0.25.
            return age > 0f ? Mathf.Clamp01((slots[i].Until - Time.time) / age) : 1f;
        }

        /// <summary>The type's name as it shows over the character.</summary>
        public static string ShortName(int type)
        {
            switch (type)
            {
                // Each name goes through Tr.T before it is shown.
                case Numb: return Tr.T("ชา");
                case Stun: return Tr.T("มึน");
                case Stone: return Tr.T("หิน");
                case Burn: return Tr.T("ไฟ");
                case Frozen: return Tr.T("น้ำแข็ง");
                case Mad: return Tr.T("คลั่ง");
                case Poison: return Tr.T("พิษ");
                case Curse: return Tr.T("คำสาป");
                default: return string.Empty;
            }
        }

        /// <summary>The whole body's tint while a blow of the type is on; none for a stun.</summary>
        public static Color? TintOf(int type)
        {
            switch (type)
            {
                case Numb: return new Color(1f, 0.95f, 0.45f);
                case Stone: return new Color(0.62f, 0.62f, 0.62f);
                case Burn: return new Color(1f, 0.55f, 0.38f);
                case Frozen: return new Color(0.55f, 0.8f, 1f);
                case Mad: return new Color(1f, 0.5f, 0.72f);
                case Poison: return new Color(0.55f, 1f, 0.45f);
                case Curse: return new Color(0.72f, 0.5f, 0.95f);
                default: return null;
            }
        }

        /// <summary>Clears every slot.</summary>
        public static void Reset()
        {
            // A default Active has Type 0, which is None.
            for (int i = 0; i < SlotCount; i++) slots[i] = new Active();
            if (Changed != null) Changed();
        }

        /// <summary>The disorder bit a blow type carries, which decides what a cure wipes.</summary>
        public static int DisorderOf(int type)
        {
            switch (type)
            {
                case Numb: return DisNumb;
                case Stun: return DisStun;
                case Stone: return DisStone;
                case Burn: return DisBurn;
                case Frozen: return DisFrozen;
                case Mad: return DisMad;
                case Poison: return DisPoison;
                case Curse: return DisCurse;
                default: return None;
            }
        }

        /// <summary>A cure skill lands: every slot whose blow carries a disorder in `cureFlag` clears.</summary>
        public static void Cure(int cureFlag)
        {
            // Flags combine: DisNumb | DisPoison (65) clears slot 0 if it holds Numb and slot 2 if
            // it holds Poison.
            if (cureFlag == None) return;
            bool any = false;
            for (int i = 0; i < SlotCount; i++)
            {
                // Only the type is checked, not the clock, so a blow that has already expired is
                // also wiped and still counts toward firing Changed.
                if (slots[i].Type == None || (DisorderOf(slots[i].Type) & cureFlag) == 0) continue;
                slots[i] = new Active();
                any = true;
            }
            if (any && Changed != null) Changed();
        }

        public static bool AnyActive
        {
            get
            {
                for (int i = 0; i < SlotCount; i++)
                {
                    if (slots[i].Type != None && Time.time < slots[i].Until) return true;
                }
                return false;
            }
        }

        /// <summary>A living stun freezes the hero.</summary>
        public static bool Stunned
        {
            get
            {
                // Stun, Numb, Stone and Frozen can only sit on slot 0, so the hero checks below
                // read that slot alone.
                Active hero = slots[0];
                return hero.Type == Stun && Time.time < hero.Until;
            }
        }

        public static float StunSecondsLeft
        {
            get
            {
                Active hero = slots[0];
                // The clock is not checked here, but Max turns an expired stun into 0.
                return hero.Type == Stun ? Mathf.Max(0f, hero.Until - Time.time) : 0f;
            }
        }

        /// <summary>Heavy breathing: a stun looks like it, and so does madness.</summary>
        public static bool Panting
        {
            get
            {
                if (Stunned) return true;
                // Mad can only sit on slot 1.
                Active hero = slots[1];
                return hero.Type == Mad && Time.time < hero.Until;
            }
        }

        /// <summary>Numb slows the hero down by the slot's second value.</summary>
        public static float DelayRateAdd
        {
            get
            {
                Active hero = slots[0];
                // Var2 is handed back unscaled. It is 0 whenever the slot is not a running Numb.
                return hero.Type == Numb && Time.time < hero.Until ? hero.Var2 : 0f;
            }
        }

        /// <summary>Numb, Stone and Frozen slow the hero's movement by the slot's first value.</summary>
        public static float MoveRateAdd
        {
            get
            {
                Active hero = slots[0];
                bool slowing = hero.Type == Numb || hero.Type == Stone || hero.Type == Frozen;
                return slowing && Time.time < hero.Until ? hero.Var1 : 0f;
            }
        }

        /// <summary>
        /// Static and shared by the whole client. It is one hero's set until Reset clears it.
        /// </summary>
        static readonly Active[] slots = new Active[SlotCount];

        struct Active
        {
            public int Type;
            public float Until;
            /// <summary>The blow's own age at apply time, kept so its clock can be shown.</summary>
            public float Age;
            public float Var1, Var2;
        }
    }
}
