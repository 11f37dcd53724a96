/*
 * Maps an equipped weapon's item-table row to an animation subtype, and maps subtypes to
 * animation-code strings, attack ranges and projectile effects. Resolve looks up the right-hand
 * item and turns its attack type into a subtype, using the two-hand and big flags and the
 * left-hand item's attack type. It overrides the result to Broom when hand-flag bit 4 is set.
 * ForRig then checks whether a locomotion animator controller exists for that sex and subtype; if
 * not, it steps down through LegacyFallback, or to None when neither has one. Rig presence is
 * cached in static state, and each missing rig is warned about once. The Local helpers read the
 * equipped items from GameSession hand slots 5 (right) and 6 (left).
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanWeaponSubtype
    {
        public const int BodyRadius = 4;

        /// <summary>
        /// Range returned by LocalAttackRange when the right hand is empty, or holds an item with
        /// no row or with attack type 0.
        /// </summary>
        public const int Ep1BareHandRange = 20;

        /// <summary>
        /// Most subtypes map to two-digit numbered sets, the code used in the a_{sex}_{code}_* set
        /// names that ForRig's warning prints, while mounts use named codes. Subtypes not listed
        /// here, such as EitherSword, EitherSaber, Mana, Broom and the Actor ones, get "00" from
        /// AnimCode.
        /// </summary>
        private static readonly Dictionary<RanAniSubType, string> AnimCodeBySubtype = new Dictionary<RanAniSubType, string>
        {
            [RanAniSubType.None] = "00",
            [RanAniSubType.Dagger] = "01", [RanAniSubType.Stick] = "02", [RanAniSubType.OneSaber] = "03", [RanAniSubType.OneHandSword] = "04",
            [RanAniSubType.TwoSaber] = "05", [RanAniSubType.TwoHandSword] = "06", [RanAniSubType.BigSaber] = "07", [RanAniSubType.BigSword] = "08",
            [RanAniSubType.Gwon] = "09", [RanAniSubType.Bow] = "10", [RanAniSubType.Spear] = "11", [RanAniSubType.Throw] = "wd",
            [RanAniSubType.Rifle] = "13", [RanAniSubType.Pistol] = "14",
            [RanAniSubType.HoverBoard] = "board", [RanAniSubType.BikeA] = "bt5_01", [RanAniSubType.BikeB] = "sc_bt7", [RanAniSubType.BikeC] = "bt9_01",
            [RanAniSubType.BikeD] = "eventbike_font", [RanAniSubType.CarA] = "ferra_01", [RanAniSubType.RearCarA] = "rearcar_b1",
            [RanAniSubType.ExtremeGlove] = "12", [RanAniSubType.ThrowingKnife] = "15", [RanAniSubType.Side] = "16", [RanAniSubType.DualSpear] = "17",
            [RanAniSubType.TrickStick] = "18", [RanAniSubType.TrickWhip] = "19", [RanAniSubType.TrickBox] = "20",
        };

        /// <summary>
        /// Keys like "m-sub{n}" mapped to whether the locomotion controller loaded; HasRig writes a
        /// false entry only once content is ready.
        /// </summary>
        private static readonly Dictionary<string, bool> RigPresent = new Dictionary<string, bool>();

        /// <summary>
        /// Ids of the form "sex:subtype" already warned about, so ForRig logs each missing rig only
        /// once per run.
        /// </summary>
        private static readonly HashSet<string> MissingRigLogged = new HashSet<string>();

        /// <summary>
        /// Reach per subtype. AttackRange returns 2 for subtypes not listed here, such as Throw,
        /// Mana, Broom and the mounts.
        /// </summary>
        private static readonly Dictionary<RanAniSubType, int> AttackRangeBySubtype = new Dictionary<RanAniSubType, int>
        {
            [RanAniSubType.None] = 2, [RanAniSubType.Gwon] = 1,
            [RanAniSubType.OneHandSword] = 5, [RanAniSubType.TwoHandSword] = 5, [RanAniSubType.EitherSword] = 5, [RanAniSubType.BigSword] = 5,
            [RanAniSubType.OneSaber] = 5, [RanAniSubType.TwoSaber] = 5, [RanAniSubType.BigSaber] = 5, [RanAniSubType.EitherSaber] = 5,
            [RanAniSubType.Dagger] = 1, [RanAniSubType.Spear] = 7, [RanAniSubType.Stick] = 5,
            [RanAniSubType.Bow] = 75, [RanAniSubType.Pistol] = 75, [RanAniSubType.Rifle] = 90,
            [RanAniSubType.Side] = 10, [RanAniSubType.DualSpear] = 5, [RanAniSubType.ThrowingKnife] = 20, [RanAniSubType.ExtremeGlove] = 2,
            [RanAniSubType.TrickStick] = 70, [RanAniSubType.TrickBox] = 60, [RanAniSubType.TrickWhip] = 60,
            [RanAniSubType.ActorShield] = 12, [RanAniSubType.ActorHammer] = 10, [RanAniSubType.ActorUmbrella] = 15,
        };

        /// <summary>
        /// Maps a subtype onto a more basic one, for use when the subtype has no rig. Sword, saber,
        /// dagger and several newer melee types go to OneHandSword, and gun and throw types go to
        /// Bow. Any subtype not listed returns itself, and ForRig treats that as having no
        /// fallback.
        /// </summary>
        public static RanAniSubType LegacyFallback(RanAniSubType subtype)
        {
            switch (subtype)
            {
                case RanAniSubType.TwoHandSword:
                case RanAniSubType.EitherSword:
                case RanAniSubType.Dagger:
                case RanAniSubType.BigSword:
                case RanAniSubType.OneSaber:
                case RanAniSubType.TwoSaber:
                case RanAniSubType.BigSaber:
                case RanAniSubType.EitherSaber:
                    return RanAniSubType.OneHandSword;
                case RanAniSubType.Throw:
                case RanAniSubType.Pistol:
                case RanAniSubType.Rifle:
                    return RanAniSubType.Bow;
                case RanAniSubType.Mana:
                case RanAniSubType.Broom:
                    return RanAniSubType.None;
                case RanAniSubType.Side:
                case RanAniSubType.ThrowingKnife:
                case RanAniSubType.ActorHammer:
                case RanAniSubType.ActorShield:
                    return RanAniSubType.OneHandSword;
                case RanAniSubType.DualSpear:
                    return RanAniSubType.Spear;
                case RanAniSubType.ExtremeGlove:
                    return RanAniSubType.Gwon;
                case RanAniSubType.TrickStick:
                case RanAniSubType.TrickWhip:
                case RanAniSubType.ActorUmbrella:
                    return RanAniSubType.Stick;
                case RanAniSubType.TrickBox:
                    return RanAniSubType.Bow;
                default:
                    return subtype;
            }
        }

        public static bool HasRig(int sex, RanAniSubType subtype)
        {
            // Sex 0 gives "m" and every other value gives "w", so sex 1 with subtype value n gives
            // the key "w-sub{n}".
            string key = $"{(sex == 0 ? "m" : "w")}-sub{(int)subtype}";
            if (!RigPresent.TryGetValue(key, out bool has))
            {
                // A non-null controller at "Animations/<key>-Locomotion" counts as the rig being
                // present.
                has = RanMapBundles.Load<RuntimeAnimatorController>("Animations/" + key + "-Locomotion") != null;
                // A hit is cached at once, but a miss is cached only once bundle content is ready.
                // A lookup made before bundles finish loading is therefore retried on the next
                // call instead of being stuck at false.
                if (has || RanMapBundles.ContentReady)
                {
                    RigPresent[key] = has;
                }
            }

            return has;
        }

        /// <summary>
        /// Returns the subtype itself if it has a rig. Otherwise it returns its legacy fallback
        /// when that differs and has a rig, or else None.
        /// </summary>
        public static RanAniSubType ForRig(int sex, RanAniSubType subtype)
        {
            if (HasRig(sex, subtype))
            {
                return subtype;
            }

            RanAniSubType fallback = LegacyFallback(subtype);
            string id = $"{sex}:{(int)subtype}";
            // HashSet.Add returns false for an id already present, which limits the warning to the
            // first miss.
            if (MissingRigLogged.Add(id))
            {
                string sexCode = sex == 0 ? "m" : "w";
                Debug.LogWarning($"[anim] No locomotion rig {sexCode}-sub{(int)subtype} for {subtype} " +
                                 $"(anim set a_{sexCode}_{AnimCode(subtype)}_*); using {fallback} ({sexCode}-sub{(int)fallback}) until RAN Mobile > Build Locomotion Clips bakes it.");
            }

            // The inequality check covers subtypes that LegacyFallback returns unchanged, so they
            // go straight to None rather than being looked up again.
            return fallback != subtype && HasRig(sex, fallback) ? fallback : RanAniSubType.None;
        }

        /// <summary>
        /// Passes an empty left hand (0, 0), which Resolve treats as no off-hand item.
        /// </summary>
        public static RanAniSubType Resolve(int weaponMid, int weaponSid)
        {
            return Resolve(weaponMid, weaponSid, 0, 0);
        }

        public static RanAniSubType Resolve(int weaponMid, int weaponSid, int leftMid, int leftSid, int classIndex = -1)
        {
            // A negative main id, or main id 0 with a sub id of 0 or less, means nothing is
            // equipped. Main id 0 with a positive sub id is looked up as a real item.
            if (weaponMid < 0 || (weaponMid == 0 && weaponSid <= 0))
            {
                return RanAniSubType.None;
            }

            RanItemTable.Item weapon = LookupWeapon(weaponMid, weaponSid);
            if (weapon == null)
            {
                return RanAniSubType.None;
            }

            // The left hand follows the same empty-slot rule. Its attack type is 0 when it is
            // absent or not found, and a left-hand attack type of 1 turns a one-handed sword or
            // saber into EitherSword or EitherSaber.
            RanItemTable.Item otherWeapon = (leftMid > 0 || (leftMid == 0 && leftSid > 0)) ? LookupWeapon(leftMid, leftSid) : null;
            RanAniSubType subtype = FromAttackType(weapon.AttackType, weapon, otherWeapon?.AttackType ?? 0);
            // Bit 4 of the hand flags wins over whatever the attack type produced.
            if ((weapon.HandFlags & 4) != 0)
            {
                subtype = RanAniSubType.Broom;
            }

            return subtype;
        }

        /// <summary>Equipped weapon from the session, with the left-hand item.</summary>
        public static RanAniSubType ResolveLocal()
        {
            // Slot 6 supplies the left-hand item ids.
            GameSession.OwnedItem offHand = GameSession.HeldAt(6);
            return Resolve(GameSession.WeaponMid, GameSession.WeaponSid, offHand.MainId, offHand.SubId, GameSession.ClassIndex);
        }

        /// <summary>
        /// Tries the exact sub id first, then sub id 1, then sub id 0, so a variant without its own
        /// row takes a base row. Returns null when none of the three exists.
        /// </summary>
        private static RanItemTable.Item LookupWeapon(int mid, int sid)
        {
            return RanItemTable.Get(mid, sid) ?? RanItemTable.Get(mid, 1) ?? RanItemTable.Get(mid, 0);
        }

        /// <summary>
        /// Switches on the item table's numeric attack type. Types 1 (swords) and 2 (sabers) are
        /// further split by the both-hand and big flags, and, when one-handed, by the left-hand
        /// attack type. Example: attack type 2, both-hand, not big gives TwoSaber. Types 10 and 11
        /// both give Rifle, and unlisted values such as 16 give None.
        /// </summary>
        private static RanAniSubType FromAttackType(int attackType, RanItemTable.Item item, int leftAttackType)
        {
            switch (attackType)
            {
                case 1:
                    if (item.IsBothHand)
                    {
                        return item.IsBig ? RanAniSubType.BigSword : RanAniSubType.TwoHandSword;
                    }

                    return leftAttackType == 1
                        ? RanAniSubType.EitherSword
                        : RanAniSubType.OneHandSword;
                case 9:
                    return RanAniSubType.Pistol;
                case 10:
                case 11:
                    return RanAniSubType.Rifle;
                case 3:
                    return RanAniSubType.Dagger;
                case 4:
                    return RanAniSubType.Spear;
                case 5:
                    return RanAniSubType.Stick;
                case 7:
                    return RanAniSubType.Bow;
                case 8:
                    return RanAniSubType.Throw;
                case 6:
                    return RanAniSubType.Gwon;
                case 2:
                    if (item.IsBothHand)
                    {
                        return item.IsBig ? RanAniSubType.BigSaber : RanAniSubType.TwoSaber;
                    }

                    return leftAttackType == 1
                        ? RanAniSubType.EitherSaber
                        : RanAniSubType.OneSaber;
                case 0:
                    return RanAniSubType.None;
                case 12:
                    return RanAniSubType.Side;
                case 13:
                    return RanAniSubType.DualSpear;
                case 14:
                    return RanAniSubType.ThrowingKnife;
                case 15:
                    return RanAniSubType.ExtremeGlove;
                case 17:
                    return RanAniSubType.TrickStick;
                case 18:
                    return RanAniSubType.TrickBox;
                case 19:
                    return RanAniSubType.TrickWhip;
                default:
                    return RanAniSubType.None;
            }
        }

        public static string AnimCode(RanAniSubType subtype)
        {
            // Unlisted subtypes fall back to "00", the same code None has.
            return AnimCodeBySubtype.TryGetValue(subtype, out string code) ? code : "00";
        }

        public static int AttackRange(RanAniSubType subtype)
        {
            // Unlisted subtypes get 2, the same range as None.
            return AttackRangeBySubtype.TryGetValue(subtype, out int range) ? range : 2;
        }

        /// <summary>
        /// Attack range of the right-hand item from the item table (ATT_RANGE).
        /// Bare hand is Ep1BareHandRange.
        /// </summary>
        public static int LocalAttackRange()
        {
            // Slot 5 is the right hand; a Count of 0 or less means it is empty.
            GameSession.OwnedItem weapon = GameSession.HeldAt(5);
            if (weapon.Count <= 0)
            {
                return Ep1BareHandRange;
            }

            RanItemTable.Item item = RanItemTable.Get(weapon.MainId, weapon.SubId);
            // Uses the item row's own AttRange, not the subtype table in AttackRange. A missing
            // row or attack type 0 gives the bare-hand range.
            return item != null && item.AttackType != 0
                ? item.AttRange
                : Ep1BareHandRange;
        }

        /// <summary>
        /// Only these three subtypes count. Throw, ThrowingKnife and the Trick subtypes do not,
        /// even though some have long ranges in the range table.
        /// </summary>
        public static bool IsLongRange(RanAniSubType subtype)
        {
            return subtype == RanAniSubType.Bow || subtype == RanAniSubType.Pistol || subtype == RanAniSubType.Rifle;
        }

        /// <summary>
        /// Default strike effects that ProjectileEffectFile returns when neither the ammo nor the
        /// weapon names a target effect.
        /// </summary>
        public const string StrikeArrowEffect = "ASN0004.egp";
        public const string StrikeBulletEffect = "gun_att_red.egp";

        /// <summary>Height above the actor's feet a ranged shot is aimed at.</summary>
        public const float ProjectileTargetHeight = 15f;

        /// <summary>
        /// A null item or an empty TargetEffect is skipped. The result is null for subtypes other
        /// than Bow, Pistol and Rifle when no item names an effect.
        /// </summary>
        public static string ProjectileEffectFile(RanItemTable.Item weapon, RanAniSubType subtype, RanItemTable.Item ammo = null)
        {
            // Ammo's effect over the weapon's, the arrow/bullet strike effect when neither names one.
            string chosen = ammo?.TargetEffect;
            if (!string.IsNullOrEmpty(chosen))
            {
                return chosen;
            }

            chosen = weapon?.TargetEffect;
            if (!string.IsNullOrEmpty(chosen))
            {
                return chosen;
            }

            switch (subtype)
            {
                case RanAniSubType.Bow:
                    return StrikeArrowEffect;
                case RanAniSubType.Pistol:
                case RanAniSubType.Rifle:
                    return StrikeBulletEffect;
                default:
                    return null;
            }
        }

        public static string ProjectilePrefab(RanItemTable.Item weapon, RanAniSubType subtype)
        {
            // No ammo is passed here, so only the weapon's effect or the subtype default is
            // considered.
            string effectFile = ProjectileEffectFile(weapon, subtype);
            if (string.IsNullOrEmpty(effectFile))
            {
                return null;
            }

            // Strips the last extension, so "ASN0004.egp" becomes "ASN0004". A name with no dot,
            // or whose only dot is at index 0, is returned unchanged.
            int dot = effectFile.LastIndexOf('.');
            return dot > 0 ? effectFile.Substring(0, dot) : effectFile;
        }

        /// <summary>The equipped ammunition in the left hand, or null when there is none.</summary>
        public static RanItemTable.Item EquippedAmmo()
        {
            // Slot 6 is the left hand, where ammunition is held.
            GameSession.OwnedItem ammo = GameSession.HeldAt(6);
            // The held item counts only when its Slot equals GameSession.HandSlot(6) and its Count
            // is positive.
            if (ammo.Count <= 0 || ammo.Slot != GameSession.HandSlot(6))
            {
                return null;
            }

            return RanItemTable.Get(ammo.MainId, ammo.SubId);
        }

        /// <summary>The equipped weapon's item row.</summary>
        public static RanItemTable.Item EquippedRangedWeapon()
        {
            // Uses the same sub-id fallback as Resolve, so this is the row the subtype was derived
            // from; it does not check that the weapon is ranged.
            return LookupWeapon(GameSession.WeaponMid, GameSession.WeaponSid);
        }
    }
}
