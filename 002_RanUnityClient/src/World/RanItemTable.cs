/*
 * Builds and serves the client's item catalog. Item rows are read from JSON text assets under
 * Resources, turned into Item objects and stored in one dictionary keyed by a packed (main id, sub
 * id) integer. Get, All, Count, Register and Preload each call EnsureLoaded first. EnsureLoaded
 * loads the base file, then optional custom files whose rows overwrite earlier rows with the same
 * key, then applies locale text and a chain of steps that clone template items into new ids or
 * patch existing ones. A language change empties the dictionary, so the next access rebuilds it in
 * the new language. Item exposes derived type tests that callers use to decide how an item is
 * used, worn, stacked and traded, and static helpers map suit kinds to equipment slots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RanUnityClient.Ep1;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Static catalog with no instance state; the first call to any public accessor triggers the
    /// full load, so callers never need to call Preload, though it lets the load happen at a chosen
    /// moment.
    /// </summary>
    public static class RanItemTable
    {
        /// <summary>
        /// Equipment slot indices 0 to 20 with SlotCount 21; SlotsForSuit and SuitOfSlot convert
        /// between these and the Suit* kinds below.
        /// </summary>
        public const int SlotHeadgear = 0; public const int SlotUpper = 1; public const int SlotLower = 2;
        public const int SlotHand = 3; public const int SlotFoot = 4; public const int SlotRHand = 5;
        public const int SlotLHand = 6; public const int SlotNeck = 7; public const int SlotWrist = 8;
        public const int SlotRFinger = 9; public const int SlotLFinger = 10; public const int SlotRHandS = 11;
        public const int SlotLHandS = 12; public const int SlotVehicle = 13; public const int SlotBelt = 14;
        public const int SlotEarring = 15; public const int SlotAccessoryR = 16; public const int SlotAccessoryL = 17;
        public const int SlotDecoration = 18; public const int SlotWing = 19; public const int SlotHold = 20;
        public const int SlotCount = 21; public const int SlotWaistband = 19;
        /// <summary>
        /// Suit kinds describe what sort of piece an item is and are what Item.SuitSlot holds,
        /// despite that field's name; they are not slot indices. No named suit kind uses 12 through
        /// 18, and the pet kinds 9 and 10 have no slot in SlotsForSuit.
        /// </summary>
        public const int SuitHeadgear = 0; public const int SuitUpper = 1; public const int SuitLower = 2;
        public const int SuitHand = 3; public const int SuitFoot = 4; public const int SuitHandheld = 5;
        public const int SuitNeck = 6; public const int SuitWrist = 7; public const int SuitFinger = 8;
        public const int SuitPetA = 9; public const int SuitPetB = 10; public const int SuitVehicle = 11;
        public const int SuitBelt = 19; public const int SuitEarring = 20; public const int SuitAccessory = 21;
        public const int SuitDecoration = 22; public const int SuitWing = 23; public const int SuitSize = 24;
        /// <summary>
        /// Attack type codes compared against Item.AttackType; AttNear has the same value as
        /// AttGaunt (6), so a test against either matches the same items.
        /// </summary>
        public const int AttNothing = 0; public const int AttSword = 1; public const int AttBlade = 2;
        public const int AttDagger = 3; public const int AttSpear = 4; public const int AttStick = 5;
        public const int AttGaunt = 6; public const int AttBow = 7; public const int AttThrow = 8;
        public const int AttGun = 9; public const int AttRailGun = 10; public const int AttPortalGun = 11;
        public const int AttScythe = 12; public const int AttDualSpear = 13; public const int AttShuriken = 14;
        public const int AttExtremeGlove = 15; public const int AttNoCare = 16; public const int AttNear = 6;
        public const int AttWand = 17; public const int AttCube = 18; public const int AttRope = 19;

        public const int SkillAttExtremeFist = 18;
        public const int SkillAttNoCare = 25;
        /// <summary>
        /// Values for Item.ReqBright; ReadReqBright writes them, and BrightBoth is the default when
        /// the JSON names neither side.
        /// </summary>
        public const int BrightLight = 0; public const int BrightDark = 1; public const int BrightBoth = 2;
        /// <summary>
        /// Item grade levels 0 to 4 with LevelCount 5; RegisterFaintGauntlets writes Level 3
        /// directly.
        /// </summary>
        public const int LevelNormal = 0; public const int LevelRare = 1; public const int LevelUnique = 2;
        public const int LevelInfinity = 3; public const int LevelFervor = 4; public const int LevelCount = 5;
        /// <summary>
        /// Bit masks tested against Item.TradeFlags; they combine with |, and the Can* and Is*
        /// properties of Item test single bits.
        /// </summary>
        public const int FlagSale = 0x0001; public const int FlagExchange = 0x0002; public const int FlagThrow = 0x0004;
        public const int FlagEventSgl = 0x0008; public const int FlagDisguise = 0x0010; public const int FlagTimeLimit = 0x0020;
        public const int FlagChannelAll = 0x0040; public const int FlagGarbage = 0x0080; public const int FlagColorChange = 0x0100;
        public const int FlagBoxWrapping = 0x0200; public const int FlagDismantle = 0x0400; public const int FlagLocker = 0x0800;
        public const int FlagPetWrapping = 0x1000; public const int FlagClubLocker = 0x10000;
        /// <summary>
        /// Union of Sale, Exchange, Throw, Locker and ClubLocker: 0x1 + 0x2 + 0x4 + 0x800 + 0x10000
        /// = 0x10807.
        /// </summary>
        public const int FlagTradeAll = 0x10807;
        /// <summary>
        /// DrugCp is the drug id RestoresCp tests; DrugSize and AddonSize are one past the last
        /// named id in each list.
        /// </summary>
        public const int DrugCp = 15; public const int DrugStagePass = 16; public const int DrugDungeonReload = 17; public const int DrugSize = 18;
        public const int AddonMaxCp = 17; public const int AddonStatPowDexInt = 18; public const int AddonStatHpMpSp = 19;
        public const int AddonSize = 20;
        /// <summary>
        /// Type ids compared against Item.TypeId. TypeSelectBox and TypeBoxSpecific share 87, and
        /// TypeSize (100) is the bound IsUnknownType uses.
        /// </summary>
        public const int TypeSuit = 0; public const int TypeArrow = 1; public const int TypeCure = 2;
        public const int TypeSkillBook = 3; public const int TypeRecall = 4; public const int TypeKey = 5;
        public const int TypeGrinding = 6; public const int TypeCharm = 7; public const int TypeTicket = 8;
        public const int TypeBox = 12; public const int TypeRandomItem = 22; public const int TypeQItem = 26;
        public const int TypeRemodel = 44; public const int TypeVehicle = 45; public const int TypeBullet = 57;
        public const int TypeFood = 58;
        public const int TypeWrapper = 76; public const int TypeWrappedBox = 77;
        public const int TypeChangeSchool = 78; public const int TypePersonalLockEnable = 79; public const int TypePersonalLockReset = 80;
        public const int TypeTransferCard = 81; public const int TypeCarColorCard = 82; public const int TypeVehicleBoostCard = 83;
        public const int TypeRepairToolsLinkCard = 84; public const int TypeSealedCard = 85; public const int TypeRandomOptionRebuild = 86;
        public const int TypeBoxSpecific = 87; public const int TypeSelectBox = 87; public const int TypePersonalLockChangePin = 88;
        public const int TypePersonalLockRecoverPin = 89;
        public const int TypeSetOptionInsert = 90; public const int TypeSetOptionReroll = 91; public const int TypeRebordCardA = 92;
        public const int TypeRebordCardB = 93; public const int TypeExchangeItem = 94; public const int TypeExchangeItemPoint = 95;
        public const int TypeCostumeExtender = 96;
        public const int TypeGachaCoupon = 97;
        public const int TypeContributionCard = 98;
        public const int TypeTyrannyCard = 99;
        public const int TypeSize = 100;
        public const int Ep1OnlyBase = -2000;

        /// <summary>
        /// One catalog entry. ParseRows fills the fields from a JSON row, and the registration
        /// steps in this class may later overwrite them or clone the whole object under a new id.
        /// The many Is* properties are pure functions of these fields, so changing TypeId,
        /// SuitSlot, DrugId or TradeFlags changes how the rest of the client treats the item.
        /// </summary>
        public sealed class Item
        {
            public int MainId, SubId;
            public string Name, Description;
            public string Type;
            public int TypeId;
            public int Level;
            public int ReqCharClass, ReqSchool, ReqLevelMin, ReqLevelMax;
            public int ReqPow, ReqStr, ReqSpi, ReqDex, ReqInt, ReqSta;
            public int ReqActivityType, ReqActPointMin, ReqActPointMax, ReqContribution;
            public int CoolTime;
            public float SkillOccurRate;
            public int TradeFlags;
            public int DamageMin, DamageMax, Defense, HitRate, AvoidRate;
            public int AttackType, HandFlags, ReqSp, SuitState;
            public int ResistFire, ResistIce, ResistElectric, ResistPoison, ResistSpirit;
            /// <summary>
            /// StateBlow, SpecialRate and SpecialVolume stay null unless the suit JSON gave them a
            /// nonzero type, so readers must test for null.
            /// </summary>
            public Blow StateBlow;
            public Variate SpecialRate;
            public Variate SpecialVolume;
            public int DrugId;
            public string Drug;
            public int CureVolume;
            public bool Ratio;
            public long TimeLimitSec;
            public string IconResource;
            public string FieldFile;
            public string[] WearingFiles, WearingFilesEx;
            public string PetWearingFile;

            /// <summary>
            /// Inside Item these constants hide the outer RanItemTable constants of the same name.
            /// IsEp1Card therefore compares TypeSealedCard against -1916, not the outer 85.
            /// TypeChangeSchool, TypeTransferCard, TypeTyrannyCard and TypeGachaCoupon happen to
            /// have the same value in both places.
            /// </summary>
            public const int TypeRemodelCard = TypeRemodel;
            public const int TypeFoodUnlock = 67;
            public const int TypeRvCard = 71;
            public const int TypeNonDropCard = 72;
            public const int TypeStoreSearchCard = 74;
            public const int TypeScaleCard = 75;
            public const int TypeChangeSchool = 78;
            public const int TypeEquipLockEnable = -1921;
            public const int TypeEquipLockRecover = -1920;
            public const int TypeTransferCard = 81;
            public const int TypeSealedCard = -1916;
            public const int TypeEpCard = -1915;
            public const int TypeResetStats = -1913;
            public const int TypeEmoticon = -1912;
            public const int TypeColorNameCard = -1911;
            public const int TypeKillFeedCard = -1910;
            public const int TypeTyrannyCard = 99;
            public const int TypeMysteryBox = -1908;
            public const int TypeMysteryKey = -1907;
            public const int TypeBpPremiumCard = -1906;
            public const int TypeBpLevelUpCard = -1905;
            public const int TypeGachaCoupon = 97;
            public const int TypeBuffCard = -1903;

            /// <summary>
            /// UseRebuild and UseRvCard come from ItemJson fields whose initializers default to
            /// true, so a row that omits the keys leaves them enabled.
            /// </summary>
            public bool BlockWrapper, UseRebuild, UseRvCard;
            public int MaxItemReform;

            public string TargetEffect, SelfBodyEffect, TargBodyEffect;
            public int TeleportPosX, TeleportPosY;
            public bool ItemColorOn;
            public int SkillBookLevel;
            public int BoxCount, RandomBoxCount;
            public int GradeAttack, GradeDefense;
            public int ReModel;
            public bool UnableRemodelCard;
            public int GrinderType, GrindType, GrindClass;
            /// <summary>
            /// MemberwiseClone copies reference fields as references, so a clone shares Box,
            /// Addons, WearingFiles, StateBlow and the cached icon with its source until a field is
            /// reassigned. The registration steps below assign fresh arrays or objects before
            /// changing anything that must differ from the template.
            /// </summary>
            internal Item CloneShallow() { return (Item)MemberwiseClone(); }

            /// <summary>
            /// HandFlags is a bit field: bit 1 marks a two-handed item and bit 2 a big one, so
            /// HandFlags 3 makes both properties true.
            /// </summary>
            public bool IsBothHand { get { return (HandFlags & 1) != 0; } }
            public bool IsBig { get { return (HandFlags & 2) != 0; } }
            public bool IsUniqueSuit { get { return (SuitState & 2) != 0; } }
            public bool HasResist { get { return ResistFire != 0 || ResistIce != 0 || ResistElectric != 0 || ResistPoison != 0 || ResistSpirit != 0; } }
            public bool IsTimeLimit { get { return (TradeFlags & FlagTimeLimit) != 0; } }
            public bool IsDisguise { get { return (TradeFlags & FlagDisguise) != 0; } }
            /// <summary>
            /// A fashion item must be wearable and carry FlagDisguise. It must also be a
            /// headgear-to-foot piece (suit kinds 0 to 4), a wing costume, or a fashion weapon.
            /// </summary>
            public bool IsFashion
            {
                get
                {
                    return IsWearable && IsDisguise && ((SuitSlot >= 0 && SuitSlot <= 4) || IsWingCostume || IsFashionWeapon);
                }
            }
            /// <summary>
            /// Fashion weapons are recognized only by id range 900/500–589 plus the handheld suit
            /// kind; RegisterFashionWeapons1013 creates its clones at 900/500–574, inside that
            /// range.
            /// </summary>
            public bool IsFashionWeapon
            {
                get
                {
                    return MainId == 900 && SubId >= 500 && SubId < 590 && SuitSlot == SuitHandheld;
                }
            }
            public bool IsWingCostume
            {
                get
                {
                    // Beyond a name match on a Thai substring or on "wing" ignoring case, fixed
                    // ids count as wings. 900/365, 375 and 385 are the wing clones
                    // RegisterCostume1006 creates at 360 + duration index * 10 + 5, and
                    // 900/430–439 covers the 430–432 clones from RegisterCostume1013.
                    return IsWearable && IsDisguise && SuitSlot == SuitWing
                        && ((Name ?? "").Contains("ปีก")
                            || (Name ?? "").IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0
                            || (MainId == 900 && (SubId == 365 || SubId == 375 || SubId == 385))
                            || (MainId == 900 && SubId >= 430 && SubId <= 439));
                }
            }

            /// <summary>
            /// Any nonzero DrugId makes an item a drug. The restore tests overlap, so DrugId 6
            /// restores HP, MP and SP, and DrugId 13 does all three and also cures.
            /// </summary>
            public bool IsDrug { get { return DrugId != 0; } }
            public bool RestoresHp { get { return DrugId == 1 || DrugId == 4 || DrugId == 6 || DrugId == 12 || DrugId == 13; } }
            public bool RestoresMp { get { return DrugId == 2 || DrugId == 4 || DrugId == 5 || DrugId == 6 || DrugId == 13; } }
            public bool RestoresSp { get { return DrugId == 3 || DrugId == 5 || DrugId == 6 || DrugId == 13; } }
            public bool IsCureDrug { get { return DrugId == 7 || DrugId == 12 || DrugId == 13; } }
            public bool RestoresCp { get { return DrugId == DrugCp; } }

            /// <summary>
            /// Sprite cache for Icon; iconLoaded separates "not yet tried" from "tried and got
            /// nothing".
            /// </summary>
            private Sprite icon;
            private bool iconLoaded;
            public Sprite Icon
            {
                get
                {
                    // The flag is set before the load, so a missing resource is attempted once and
                    // then Icon keeps returning null without calling Resources.Load again.
                    if (!iconLoaded)
                    {
                        iconLoaded = true;
                        if (!string.IsNullOrEmpty(IconResource)) icon = Resources.Load<Sprite>(IconResource);
                    }
                    return icon;
                }
            }
            /// <summary>
            /// The registration steps call this after CloneShallow, because a clone inherits the
            /// source's cached sprite and loaded flag and would otherwise keep showing the source's
            /// icon.
            /// </summary>
            public void SetIconResource(string resource)
            {
                IconResource = resource;
                icon = null;
                iconLoaded = false;
            }

            /// <summary>
            /// A suit kind must be set (SuitSlot &gt;= 0) and the type must be one of seven
            /// wearable type ids; an item with a suit kind but another type id is not wearable.
            /// </summary>
            public bool IsWearable
            {
                get
                {
                    return SuitSlot >= 0 && (TypeId == TypeSuit || TypeId == TypeArrow || TypeId == 7 || TypeId == TypeBullet || TypeId == TypeVehicle || TypeId == 43 || TypeId == 34);
                }
            }

            /// <summary>
            /// PileMax 1 means no stacking. A drug row's pileMax, StackBoxes or ApplyEp9OwnerRules
            /// can raise it, and ApplyEp1PileRule can lower it back.
            /// </summary>
            public int PileMax = 1;
            public bool Instant = true;
            public int ReqBright = BrightBoth;

            /// <summary>
            /// -1 marks "no wrapped content"; ParseRows sets these only for wrapper rows whose
            /// wrapperBox main id is not 65535, and IsWrapper depends on SubItemMid.
            /// </summary>
            public int SubItemMid = -1, SubItemSid = -1;
            /// <summary>
            /// IsBox needs BoxCount above zero. BoxCount is the JSON box length, so code that
            /// replaces Box must keep BoxCount in step, as RegisterR75Items does.
            /// </summary>
            public bool IsBox { get { return (TypeId == TypeBox && BoxCount > 0); } }
            public bool IsRandomBox { get { return TypeId == TypeRandomItem && RandomBoxCount > 0; } }
            public struct BoxEntry { public int MainId, SubId, Count; }
            public int DrawCount = 1;
            public BoxEntry[] Box = Array.Empty<BoxEntry>();
            public struct RandomBoxEntry { public int MainId, SubId, Count; public float Rate; }
            public RandomBoxEntry[] RandomBox = Array.Empty<RandomBoxEntry>();

            public bool IsQuestionItem { get { return TypeId == TypeQItem; } }
            public bool IsAmmunition { get { return TypeId == TypeArrow || TypeId == TypeCharm || TypeId == TypeBullet; } }
            /// <summary>
            /// OR of every usable-item test; an item is usable when any single test matches, and
            /// tests that always return false contribute nothing.
            /// </summary>
            public bool IsUsable { get { return IsDrug || IsBox || IsRandomBox || IsLunchBox || IsStorageCard || IsStorageConnect || IsInvenCard || IsEp1Card || Ep7ItemUse.IsUsable(TypeId) || IsQuestionItem || IsPetCard || IsTeleportCard || IsRecall || IsTaxiCard || IsPrivateMarketLicense || IsPMarketSearchCard || IsPostBoxCard || IsSkillBook || IsResetA || IsResetB || IsSelectBox || IsLockBox || IsWrapper || IsWrappedBox
                    || IsHairCard || IsHairStyleCard || IsHairColorCard || IsFaceStyleCard || IsRenameCard || IsGenderCard || IsSchoolCard || IsClassChangeCard || IsLoudSpeaker || IsFireCracker || IsGarbageCard
                    || IsPetFood || IsPetRename || IsPetColorCard || IsPetStyleCard || IsPetSkillBook || IsPetSkinPack || IsPetDualSkill
                    || IsVehicleOil || IsBikeBoostCard || IsVehicleColorCard
                    || IsFriendCard || IsTempEnchant || IsExpCapsule
                    || IsExpCompressor
                    || IsCleanser
                    || IsStampCard
                    || IsEnterNumCharge
                    || Ep7ItemUse.IsUsable(TypeId); } }
            public bool IsTempEnchant { get { return false; } }
            public bool IsExpCapsule { get { return false; } }
            public bool IsExpCompressor { get { return false; } }
            public bool IsCleanser { get { return TypeId == 13; } }
            public bool IsStampCard { get { return false; } }
            public bool IsEnterNumCharge { get { return false; } }
            /// <summary>
            /// True for the listed Item-level type constants, several of them negative, or for any
            /// type id Ep1ItemCards.IsCard accepts.
            /// </summary>
            public bool IsEp1Card
            {
                get
                {
                    return TypeId == TypeRemodel || TypeId == TypeFoodUnlock || TypeId == TypeRvCard || TypeId == TypeNonDropCard
                        || TypeId == TypeScaleCard || TypeId == TypeChangeSchool || TypeId == TypeEquipLockEnable
                        || TypeId == TypeEquipLockRecover
                        || TypeId == TypeTransferCard || TypeId == TypeEpCard || TypeId == TypeResetStats || TypeId == TypeEmoticon
                        || TypeId == TypeColorNameCard || TypeId == TypeKillFeedCard || TypeId == TypeTyrannyCard || TypeId == TypeMysteryBox
                        || TypeId == TypeMysteryKey || TypeId == TypeBpPremiumCard || TypeId == TypeBpLevelUpCard
                        || TypeId == TypeGachaCoupon || TypeId == TypeBuffCard || Ep1ItemCards.IsCard(TypeId);
                }
            }
            /// <summary>
            /// These two split the usable items: items that restore HP, MP or SP go to the potion
            /// row unless they are pet food, and every other usable item goes to the card slot.
            /// </summary>
            public bool IsCardSlotItem { get { return IsUsable && !IsPotionRowItem; } }
            public bool IsPotionRowItem { get { return (RestoresHp || RestoresMp || RestoresSp) && !IsPetFood; } }
            public bool IsSkillBook { get { return TypeId == TypeSkillBook && SkillBookMid >= 0; } }
            public bool IsResetA { get { return TypeId == 11; } }
            public bool IsResetB { get { return false; } }
            /// <summary>
            /// Unlike IsBox, this tests the Box array itself rather than BoxCount.
            /// </summary>
            public bool IsSelectBox { get { return TypeId == TypeSelectBox && Box != null && Box.Length > 0; } }
            public bool IsLockBox { get { return false; } }
            public bool IsLockBoxKey { get { return false; } }
            public bool IsWrapper { get { return TypeId == TypeWrapper && SubItemMid >= 0; } }
            public bool IsWrappedBox { get { return TypeId == TypeWrappedBox; } }
            /// <summary>
            /// Every rule must pass: no event or disguise flag, no time limit with a nonzero
            /// duration, suit type with no wrapper block, and no activity or contribution
            /// requirement. For example, a suit with FlagTimeLimit and TimeLimitSec 604800 is
            /// refused, while the same suit with TimeLimitSec 0 passes that check.
            /// </summary>
            public bool IsBoxWrappable
            {
                get
                {
                    if ((TradeFlags & (FlagEventSgl | FlagDisguise)) != 0) return false;
                    if ((TradeFlags & FlagTimeLimit) != 0 && TimeLimitSec != 0) return false;
                    if (MainId == TypeWrapper || TypeId != TypeSuit || BlockWrapper) return false;
                    if (ReqActPointMin != 0 || ReqActPointMax != 0 || ReqContribution != 0) return false;
                    // Only headgear to foot, handheld, vehicle and belt suit kinds can be wrapped;
                    // rings, necklaces, wings and other kinds fail even when every earlier check
                    // passes.
                    return (SuitSlot >= SuitHeadgear && SuitSlot <= SuitFoot) || SuitSlot == SuitHandheld
                        || SuitSlot == SuitVehicle || SuitSlot == SuitBelt;
                }
            }
            public bool IsHairCard { get { return TypeId == 24; } }
            public bool IsHairStyleCard { get { return TypeId == 32; } }
            public bool IsHairColorCard { get { return TypeId == 33; } }
            public bool IsFaceStyleCard { get { return TypeId == 53; } }
            public bool IsRenameCard { get { return TypeId == 31; } }
            public bool IsGenderCard { get { return TypeId == 49; } }
            public bool IsClassChangeCard { get { return TypeId == ClassChangeCardTypeId; } }
            public bool IsSchoolCard { get { return false; } }
            public int SchoolOfCard { get { return -1; } }
            public bool IsLoudSpeaker { get { return TypeId == 14; } }
            /// <summary>
            /// A firecracker also needs a target effect name; type 15 with no effect is not treated
            /// as a firecracker.
            /// </summary>
            public bool IsFireCracker { get { return TypeId == 15 && !string.IsNullOrEmpty(TargetEffect); } }
            public bool IsGarbageCard { get { return TypeId == 50; } }
            public bool IsPrivateMarketLicense { get { return TypeId == 21; } }
            public bool IsPMarketSearchCard { get { return false; } }
            public bool IsPostBoxCard { get { return false; } }

            public bool IsVehicle { get { return TypeId == TypeVehicle; } }
            /// <summary>
            /// A board is a vehicle whose VehicleType is 0; rows without vehicle data keep -1 and
            /// never qualify.
            /// </summary>
            public bool IsBoard { get { return IsVehicle && VehicleType == 0; } }
            public bool IsVehicleOil { get { return TypeId == 46; } }
            /// <summary>
            /// Each vehicle card test accepts one older type id and one named constant.
            /// </summary>
            public bool IsBikeBoostCard { get { return TypeId == 63 || TypeId == TypeVehicleBoostCard; } }
            public bool IsVehicleColorCard { get { return TypeId == 62 || TypeId == TypeCarColorCard; } }

            public bool IsPetCard { get { return TypeId == 35; } }
            public bool IsPetFood { get { return TypeId == 36; } }
            public bool IsPetSkillBook { get { return TypeId == 40 && SkillBookMid >= 0; } }
            public bool IsPetRename { get { return TypeId == 37; } }
            public bool IsPetColorCard { get { return TypeId == 38; } }
            public bool IsPetStyleCard { get { return TypeId == 39; } }
            public bool IsPetSkinPack { get { return TypeId == 52; } }
            public bool IsPetDualSkill { get { return TypeId == 59; } }

            /// <summary>
            /// A teleport card needs both type 51 and drug id 14; ParseRows also fills
            /// TeleportMapId only for type 51.
            /// </summary>
            public bool IsTeleportCard { get { return TypeId == 51 && DrugId == 14; } }
            public bool IsRecall { get { return TypeId == TypeRecall; } }
            public bool IsBusTicket { get { return TypeId == TypeTicket; } }
            public bool IsFriendCard { get { return TypeId == 28; } }
            public bool IsTaxiCard { get { return TypeId == 54; } }
            public bool IsInvenCard { get { return TypeId == 17; } }
            public bool IsGarbage { get { return (TradeFlags & FlagGarbage) != 0; } }
            public bool IsStorageCard { get { return TypeId == 18; } }
            public bool IsStorageConnect { get { return TypeId == 19; } }

            /// <summary>
            /// Selling and exchanging follow the trade flags. CanLocker always returns true, so
            /// LimitLocker is always false.
            /// </summary>
            public bool CanSell { get { return (TradeFlags & FlagSale) != 0; } }
            public bool CanExchange { get { return (TradeFlags & FlagExchange) != 0; } }
            /// <summary>
            /// Wrapped boxes can be exchanged and stored whatever their trade flags say.
            /// </summary>
            public bool CanExchangeEp1 { get { return CanExchange || TypeId == TypeWrappedBox; } }
            public bool CanLocker { get { return true; } }
            public bool CanClubLocker { get { return (TradeFlags & FlagClubLocker) != 0; } }
            public bool LimitLocker { get { return !CanLocker; } }
            public bool CanStoreLocker { get { return CanLocker || TypeId == TypeWrappedBox; } }
            public bool CanStoreClubLocker { get { return CanClubLocker || TypeId == TypeWrappedBox; } }

            public bool IsLunchBox { get { return TypeId == TypeFood && SkillBookMid >= 0; } }
            /// <summary>
            /// A random option table counts only when remodel cards are allowed and the option file
            /// name has at least 4 characters; the default "" never qualifies.
            /// </summary>
            public bool HasRandomOptionTable { get { return !UnableRemodelCard && RandomOptName != null && RandomOptName.Length >= 4; } }
            public bool IsGrindingStone { get { return TypeId == TypeGrinding; } }
            /// <summary>
            /// Defaults for rows that leave fields unset. The 65535 skill ids match the "absent"
            /// value ItemSkillJson.present rejects, and AttRange 4 matches SuitJson's default.
            /// </summary>
            public long BuyPrice = 1, SellPrice = 1;
            public float ExpMultiple = 1f;
            public int SkillMainId = 65535, SkillSubId = 65535, SkillTarget = -1;
            public int SuitSlot = -1;
            public int AttRange = 4;
            public Addon[] Addons = Array.Empty<Addon>();
            public int VehicleType = -1, VehiclePartsType = -1;
            public int PetType = -1, PetCrowMid = -1, PetCrowSid = -1;
            public int TeleportMapId = -1;
            /// <summary>
            /// 32767 is the colour value used when a row has no itemColor block; ParseRows writes
            /// it explicitly in that case.
            /// </summary>
            public ushort ItemColor1 = 32767, ItemColor2 = 32767;
            public int SkillBookMid = -1, SkillBookSid = -1;
            public string RandomOptName = "";
            public string GrindOptionFile = "";
            /// <summary>
            /// Returns null for a missing array, an index outside it, or an empty entry, so callers
            /// test only for null. RegisterFashionWeapons1013 uses this to copy only the classes
            /// the template supports.
            /// </summary>
            public string WearingFile(int classIndex)
            {
                if (WearingFiles == null || classIndex < 0 || classIndex >= WearingFiles.Length) return null;
                string s = WearingFiles[classIndex];
                return string.IsNullOrEmpty(s) ? null : s;
            }
            public string WearingFileEx(int classIndex)
            {
                if (WearingFilesEx == null || classIndex < 0 || classIndex >= WearingFilesEx.Length) return null;
                string s = WearingFilesEx[classIndex];
                return string.IsNullOrEmpty(s) ? null : s;
            }

            /// <summary>
            /// Plain data holders for a status effect, a special variate and one addon; Addon is a
            /// struct, so array elements can be edited in place.
            /// </summary>
            public sealed class Blow { public int Type; public float Rate, Life, Var1, Var2; }
            public sealed class Variate { public int Type; public float Value; }
            public struct Addon { public int Type; public float Value; }
        }

        /// <summary>
        /// Root of the items JSON, an object whose "items" array JsonUtility maps into ItemJson
        /// rows.
        /// </summary>
        [Serializable] private class ItemFile { public ItemJson[] items; }

        /// <summary>
        /// 65535 marks an absent wrapper target; ParseRows ignores wrapperBox when mainId still
        /// equals it.
        /// </summary>
        [Serializable] private class WrapperBoxJson { public int mainId = 65535, subId = 65535; }
        [Serializable] private class RandomOptJson { public string name; public bool unableRemodelCard; }
        [Serializable] private class VehicleJson { public int type = -1, partsType = -1; }
        [Serializable] private class PetJson { public int accType; public int petType = -1, crowMid = -1, crowSid = -1; }

        /// <summary>
        /// Mirror of one JSON row for JsonUtility. Fields absent from the JSON keep their
        /// initializer values, such as subMainId 65535 and useRebuild true, so those defaults are
        /// part of the file format.
        /// </summary>
        [Serializable] private class ItemJson
        {
            public int mainId, subId;
            public int subMainId = 65535, subSubId = 65535;
            public bool useRebuild = true, useRvCard = true;
            public string name, displayName;
            public string description, displayNameEn, descriptionEn;
            public string type;
            public int typeId;
            public int level;
            public int gradeAttack, gradeDefense;
            public GrindingJson grinding;
            public ItemColorJson itemColor;
            public long buyPrice, sellPrice;
            public int reqCharClass, reqSchool;
            public int reqLevelMin, reqLevelMax;
            public int coolTime;
            public int tradeFlags;
            /// <summary>
            /// reqActivityPoint is an alternative key, read into ReqActPointMin only when
            /// reqActPointMin is 0.
            /// </summary>
            public int reqActivityType, reqActPointMin, reqActPointMax, reqContribution, reqActivityPoint;
            public float expMultiple;
            public StatsJson reqStats;
            public SuitJson suit;
            public DrugJson drug;
            public ItemSkillJson itemSkill;
            public SkillBookJson skillBook;
            public BoxJson[] box;
            public RandomBoxJson[] randomBox;
            public string icon;
            public string inventoryFile;
            public int iconMainId, iconSubId;
            public string fieldFile;
            public string effectTarget, effectSelfBody, effectTargBody;
            public string[] wearingFiles, wearingFilesEx;
            public string petWearingFile;
            public VehicleJson vehicle;
            public PetJson pet;
            public RandomOptJson randomOpt;
            public int posX, posY;
            public WrapperBoxJson wrapperBox;
            public bool blockWrapper;
            public int maxItemReform;
        }
        [Serializable] private class BoxJson { public int mainId, subId, count; }
        [Serializable] private class SkillBookJson { public int level; public int mainId = -1, subId = -1; }
        [Serializable] private class RandomBoxJson { public int mainId, subId; public float rate; }
        [Serializable] private class StatsJson { public int pow, str, spi, dex, sta, @int; }
        [Serializable] private class SuitJson
        {
            /// <summary>
            /// The block counts as present only when the slot name string is nonempty; slotId is
            /// the numeric suit kind copied into Item.SuitSlot.
            /// </summary>
            public string slot; public int slotId; public int handFlags;
            public int damageMin, damageMax, defense, hitRate, avoidRate;
            public int attackType, attRange = 4; public int reqSp, suitState, reModel;
            public ResistJson resist; public AddonJson[] addons;
            public BlowJson blow; public VariateJson variate; public VariateJson volume;
            public bool present { get { return !string.IsNullOrEmpty(slot); } }
        }
        [Serializable] private class ItemSkillJson
        {
            public int target; public float occurRate;
            public int skillMainId, skillSubId, skillLevel, linkIndex;
            /// <summary>
            /// 0 and 65535 both mean "no skill", so the item keeps its default skill ids.
            /// </summary>
            public bool present { get { return skillMainId != 0 && skillMainId != 65535; } }
        }
        [Serializable] private class ResistJson { public int fire, ice, electric, poison, spirit; }
        [Serializable] private class ItemColorJson { public bool on; public int color1 = 32767, color2 = 32767; }
        [Serializable] private class GrindingJson
        {
            public int grinderType, type, @class;
            public string optionFile;
            /// <summary>
            /// Present when any grinding field is set, including only an option file name.
            /// </summary>
            public bool present { get { return grinderType != 0 || type != 0 || @class != 0 || !string.IsNullOrEmpty(optionFile); } }
        }
        [Serializable] private class AddonJson { public int type; public float value; }
        [Serializable] private class BlowJson { public int type; public float rate, life, var1, var2; }
        [Serializable] private class VariateJson { public int type; public float value; }
        [Serializable] private class DrugJson
        {
            public string drug; public int drugId, cureVolume, pileMax;
            public long timeLimitSec; public bool ratio, instant = true;
            /// <summary>
            /// Drug fields are copied only when the drug name string is nonempty, so a drugId with
            /// an empty name leaves the item as a non-drug.
            /// </summary>
            public bool present { get { return !string.IsNullOrEmpty(drug); } }
        }

        /// <summary>
        /// Shared arrays returned by SlotsForSuit; writing into a returned array would change every
        /// later result for that suit kind.
        /// </summary>
        private static readonly int[] NoSlots = Array.Empty<int>();
        private static readonly int[] HandSlots = { SlotRHand, SlotLHand };
        private static readonly int[] FingerSlots = { SlotRFinger, SlotLFinger };
        private static readonly int[] AccessorySlots = { SlotAccessoryR, SlotAccessoryL };

        /// <summary>
        /// Example: SuitFinger gives {9, 10} and SuitHeadgear gives {0}. Single-slot kinds get a
        /// new array on each call, multi-slot kinds get one of the shared arrays, and unknown
        /// kinds, including the pet kinds, get an empty array.
        /// </summary>
        public static int[] SlotsForSuit(int suit)
        {
            switch (suit)
            {
                case SuitHeadgear: return new[] { SlotHeadgear };
                case SuitUpper: return new[] { SlotUpper };
                case SuitLower: return new[] { SlotLower };
                case SuitHand: return new[] { SlotHand };
                case SuitFoot: return new[] { SlotFoot };
                case SuitHandheld: return HandSlots;
                case SuitNeck: return new[] { SlotNeck };
                case SuitWrist: return new[] { SlotWrist };
                case SuitFinger: return FingerSlots;
                case SuitVehicle: return new[] { SlotVehicle };
                case SuitBelt: return new[] { SlotBelt };
                case SuitEarring: return new[] { SlotEarring };
                case SuitAccessory: return AccessorySlots;
                case SuitDecoration: return new[] { SlotDecoration };
                case SuitWing: return new[] { SlotWing };
                default: return NoSlots;
            }
        }

        /// <summary>
        /// Not an exact inverse of SlotsForSuit: the S hand slots 11 and 12 map to SuitHandheld,
        /// yet SlotsForSuit(SuitHandheld) returns only 5 and 6. SlotHold and any value outside the
        /// table give -1.
        /// </summary>
        public static int SuitOfSlot(int slot)
        {
            switch (slot)
            {
                case SlotHeadgear: return SuitHeadgear;
                case SlotUpper: return SuitUpper;
                case SlotLower: return SuitLower;
                case SlotHand: return SuitHand;
                case SlotFoot: return SuitFoot;
                case SlotRHand: case SlotLHand: case SlotRHandS: case SlotLHandS:
                    return SuitHandheld;
                case SlotNeck: return SuitNeck;
                case SlotWrist: return SuitWrist;
                case SlotRFinger: case SlotLFinger: return SuitFinger;
                case SlotVehicle: return SuitVehicle;
                case SlotBelt: return SuitBelt;
                case SlotEarring: return SuitEarring;
                case SlotAccessoryR: case SlotAccessoryL: return SuitAccessory;
                case SlotDecoration: return SuitDecoration;
                case SlotWing: return SuitWing;
                default: return -1;
            }
        }

        /// <summary>
        /// Type ids of 100 and above count as unknown, including the synthetic 201 fashion pass and
        /// 202 class change card; negative type ids do not.
        /// </summary>
        public static bool IsUnknownType(int typeId) { return typeId >= TypeSize; }

        /// <summary>
        /// Derives an icon resource path from an atlas file name. Example: folder "UI/ItemIcons/",
        /// atlas "Icon\Item_01.dds", main 3, sub 7 trims to "Item_01", lowercases it and appends
        /// "_7_3", giving "UI/ItemIcons/item_01_7_3". Returns null for an empty atlas name or one
        /// that is only an extension.
        /// </summary>
        public static string IconPath(string folder, string atlasFile, int mainId, int subId)
        {
            if (string.IsNullOrEmpty(atlasFile)) return null;
            string name = atlasFile.Trim().Replace('\\', '/');
            int slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            int dot = name.LastIndexOf('.');
            // dot > 0 keeps a name that starts with a dot whole instead of emptying it.
            if (dot > 0) name = name.Substring(0, dot);
            if (name.Length == 0) return null;
            var sb = new System.Text.StringBuilder(folder.Length + name.Length + 12);
            sb.Append(folder);
            // Lowercases ASCII A to Z only; other characters pass through unchanged.
            foreach (char ch in name) sb.Append(ch >= 'A' && ch <= 'Z' ? (char)(ch + 32) : ch);
            // The sub id comes before the main id in the path.
            sb.Append('_').Append(subId).Append('_').Append(mainId);
            return sb.ToString();
        }

        /// <summary>
        /// One flag per addon type, 20 entries matching AddonSize; every entry is true.
        /// </summary>
        public static readonly bool[] AddonValueIsInteger =
        {
            true, true, true, true, true, true, true, true, true, true,
            true, true, true, true, true, true, true, true, true, true,
        };

        /// <summary>
        /// The whole catalog, keyed by Key(mainId, subId). Parse, Register and every registration
        /// step write here, and a language change clears it.
        /// </summary>
        private static readonly Dictionary<int, Item> ById = new Dictionary<int, Item>();
        /// <summary>
        /// Set at the start of EnsureLoaded and cleared by the language-change handler.
        /// </summary>
        private static bool loaded;

        /// <summary>
        /// Keys of boxes whose PileMax ApplyEp9OwnerRules sets to 99. Example: Key(404, 8) = 404 *
        /// 65536 + 8 = 26476552.
        /// </summary>
        private static readonly int[] StackedQuestionBoxes =
        {
            Key(404, 8), Key(404, 9), Key(404, 10), Key(404, 65), Key(404, 66), Key(404, 67),
            Key(404, 127), Key(404, 129), Key(404, 130), Key(404, 131), Key(404, 132),
            Key(404, 133), Key(404, 134), Key(704, 349), Key(704, 364),
            Key(404, 11), Key(404, 12), Key(404, 13), Key(404, 68), Key(404, 69), Key(404, 70), Key(404, 128),
            Key(111, 27), Key(111, 24),
        };
        /// <summary>
        /// Sub ids under main 302 cloned by RegisterTeacherShop15Day. C# has no octal literals, so
        /// 067 is sixty-seven. The 22 + 26 = 48 entries become subs 200–247.
        /// </summary>
        private static readonly int[] TeacherShop15DaySource =
        {
            001, 002, 003, 004, 005, 006, 007, 008, 009, 010, 011, 012, 013, 014, 015, 016, 017, 018, 019, 020, 021, 022,
            067, 068, 069, 070, 071, 072, 073, 074, 075, 076, 077, 078, 079, 080, 081, 082, 083, 084, 085, 086, 087, 088, 089, 090, 091, 092,
        };
        /// <summary>
        /// Rows for RegisterDarkTier2, which deconstructs them by position: the first element is
        /// the 304 sub id to copy, the second is the new sub id, the third and fourth are added to
        /// DamageMin and DamageMax, and the last names the random option file.
        /// </summary>
        internal static readonly (int Add, int FromSid, int DmgAdd, int DexAdd, uint HashFireEnd, uint HashIceStart,
                                 string RandomOpt)[] DarkTier2 =
{
    (145, 210,  21, 21, 104u, 174u, "randomoption_lv230_epic.bin"), (146, 211, 21, 21, 105u, 175u, "randomoption_lv230_epic.bin"),
    (147, 212,  16, 16, 106u, 176u, "randomoption_lv230_epic.bin"), (148, 213, 16, 16, 107u, 177u, "randomoption_lv230_epic.bin"),
    (149, 214,  21, 21, 108u, 178u, "randomoption_lv230_epic.bin"), (150, 215, 21, 21, 109u, 179u, "randomoption_lv230_epic.bin"),
    (151, 216,  16, 16, 110u, 180u, "randomoption_lv230_epic.bin"), (152, 217, 16, 16, 111u, 181u, "randomoption_lv230_epic.bin"),
    (153, 218,  21, 21, 112u, 182u, "randomoption_lv230_epic.bin"), (154, 219, 21, 21, 113u, 183u, "randomoption_lv230_epic.bin"),
    (155, 220,  16, 16, 114u, 184u, "randomoption_lv230_epic.bin"), (156, 221, 16, 16, 115u, 185u, "randomoption_lv230_epic.bin"),
    (157, 222,  16, 16, 116u, 186u, "randomoption_lv230_epic.bin"), (158, 223, 16, 16, 117u, 187u, "randomoption_lv230_epic.bin"),
    (159, 224,  21, 21, 118u, 188u, "randomoption_lv230_epic.bin"), (160, 225, 21, 21, 119u, 189u, "randomoption_lv230_epic.bin"),
    (161, 226,  16, 16, 120u, 190u, "randomoption_lv230_epic.bin"), (162, 227, 21, 21, 121u, 191u, "randomoption_lv230_epic.bin"),
    (163, 228,  21, 21, 122u, 192u, "randomoption_lv230_epic.bin"), (164, 229, 16, 16, 123u, 193u, "randomoption_lv230_epic.bin"),
    (167, 230,  21, 21, 165u, 194u, "randomoption_lv230_epic.bin"), (168, 231, 21, 21, 157u, 195u, "randomoption_lv230_epic.bin"),
    (169, 232,  21, 21, 158u, 196u, "randomoption_lv230_epic.bin"), (170, 233, 21, 21, 159u, 197u, "randomoption_lv230_epic.bin"),
    (179, 234,  21, 21, 167u, 198u, "randomoption_lv230_epic.bin"), (204, 235, 21, 21, 169u, 199u, "randomoption_lv230_epic.bin"),
    (205, 236,  21, 21, 171u, 200u, "randomoption_lv230_epic.bin"), (206, 237, 16, 16, 173u, 201u, "randomoption_lv230_epic.bin"),
};

        /// <summary>
        /// Counting forces a load; after a language change it reports the rebuilt table.
        /// </summary>
        public static int Count { get { EnsureLoaded(); return ById.Count; } }

        /// <summary>
        /// Looks up the packed key. A miss with main id 2000 is handed to RanWebBoxCatalog.Resolve,
        /// and any other miss returns null.
        /// </summary>
        public static Item Get(int mainId, int subId)
        {
            EnsureLoaded();
            Item item;
            if (ById.TryGetValue(Key(mainId, subId), out item)) return item;
            return mainId == 2000 ? RanWebBoxCatalog.Resolve(mainId, subId) : null;
        }

        private static Sprite unknownIcon;
        /// <summary>
        /// Builds a 48x48 placeholder sprite on first use and caches it; the cache is not cleared
        /// on language change.
        /// </summary>
        public static Sprite UnknownIcon
        {
            get
            {
                if (unknownIcon != null) return unknownIcon;
                const int S = 48;
                var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
                Color32 bg = new Color32(52, 56, 66, 255), border = new Color32(96, 102, 116, 255), mark = new Color32(235, 220, 130, 255);
                var px = new Color32[S * S];
                for (int i = 0; i < px.Length; i++) px[i] = bg;
                // Each pass paints one pixel of the bottom row, the top row, the left column and
                // the right column.
                for (int i = 0; i < S; i++) { px[i] = border; px[(S - 1) * S + i] = border; px[i * S] = border; px[i * S + S - 1] = border; }
                string[] glyph = { ".####.", "#....#", "#....#", "....#.", "...#..", "...#..", "......", "...#..", "...#.." };
                // The 6x9 glyph is scaled 4 times to 24x36 and centred: x0 = (48 - 24) / 2 = 12
                // and y0 = (48 - 36) / 2 = 6.
                int gw = glyph[0].Length * 4, gh = glyph.Length * 4, x0 = (S - gw) / 2, y0 = (S - gh) / 2;
                for (int gy = 0; gy < glyph.Length; gy++)
                    for (int gx = 0; gx < glyph[gy].Length; gx++)
                        if (glyph[gy][gx] == '#')
                            for (int sy = 0; sy < 4; sy++)
                                for (int sx = 0; sx < 4; sx++)
                                {
                                    int px0 = x0 + gx * 4 + sx;
                                    // Texture row 0 is the bottom, so the glyph's top row is
                                    // written near the top by subtracting from S - 1.
                                    int py0 = (S - 1) - (y0 + gy * 4 + sy);
                                    px[py0 * S + px0] = mark;
                                }
                // Apply(false, true) skips mipmaps and drops the CPU-side pixel copy, so this
                // texture cannot be read or written afterwards.
                tex.SetPixels32(px); tex.Apply(false, true);
                unknownIcon = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
                unknownIcon.name = "item_unknown";
                return unknownIcon;
            }
        }

        /// <summary>
        /// Adds or replaces an entry at its key after forcing the load. A later language change
        /// clears the table and rebuilds it from files, which removes entries added here.
        /// </summary>
        internal static void Register(Item item)
        {
            EnsureLoaded();
            ById[Key(item.MainId, item.SubId)] = item;
        }

        /// <summary>
        /// Returns the live dictionary value view, so calling Register or Get during enumeration,
        /// either of which can load or write, invalidates the enumerator.
        /// </summary>
        public static IEnumerable<Item> All { get { EnsureLoaded(); return ById.Values; } }

        static bool localeHooked;
        /// <summary>
        /// Packs the main id into the high 16 bits and the low 16 bits of the sub id into the low
        /// bits; sub ids above 65535 wrap onto smaller ones.
        /// </summary>
        private static int Key(int mainId, int subId) { return (mainId << 16) | (subId & 0xFFFF); }

        public static void Preload() { EnsureLoaded(); }

        /// <summary>
        /// Loads the base file, then the custom file and the ep1 custom file; rows with a key
        /// already seen replace the earlier Item. Locale text is applied next, then either the
        /// custom-data rules or the pile rule, and finally the skill book names and extra items.
        /// Each late step runs inside Safe, so one failing step is logged and the rest still run.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded) return;
            // Setting the flag first makes calls to Get or Register from inside the load steps
            // return immediately instead of starting another load. It also means a missing items
            // asset leaves the table empty until a language change resets the flag.
            loaded = true;
            if (!localeHooked)
            {
                localeHooked = true;
                // Subscribed only once; the handler does not reload itself but leaves the next
                // accessor call to rebuild in the new language.
                RanLanguage.Changed += () => { loaded = false; ById.Clear(); };
            }
            var asset = Resources.Load<TextAsset>("Data/items");
            if (asset == null)
            { Debug.LogWarning("[RanItemTable] Resources/Data/items.json is missing - run Tools/import_items.py."); return; }
            Parse(asset.text);
            // In lite mode each text asset is unloaded after parsing.
            if (RanPage.IsLite) Resources.UnloadAsset(asset);
            var custom = Resources.Load<TextAsset>("Data/items_custom");
            // Only custom files record their English name and description in customEn, which
            // ApplyLocaleOverlay uses for non-Thai languages.
            if (custom != null) Parse(custom.text, true);
            if (custom != null && RanPage.IsLite) Resources.UnloadAsset(custom);
            var ep1 = Resources.Load<TextAsset>("Data/items_ep1custom");
            if (ep1 != null) Parse(ep1.text, isCustom: true);
            if (ep1 != null && RanPage.IsLite) Resources.UnloadAsset(ep1);
            Safe(ApplyLocaleOverlay, "locale");
            // The presence of items_custom alone decides between the long rule set and the single
            // pile rule; the ep1 file plays no part in this choice.
            if (custom != null) ApplyEp9OwnerRules(); else ApplyEp1PileRule();
            Safe(NameSkillBooksThai, "skillbook-names");
            Safe(RegisterR75Items, "r75-items");
            Debug.Log("[RanItemTable] " + ById.Count + " items loaded.");
        }

        /// <summary>
        /// Probes for items_custom once and caches the answer; it does not load the catalog.
        /// </summary>
        public static bool HasEp9CustomItems
        {
            get
            {
                if (ep9Custom.HasValue) return ep9Custom.Value;
                bool value = Resources.Load<TextAsset>("Data/items_custom") != null;
                ep9Custom = value;
                return value;
            }
        }

        static bool? ep9Custom;

        /// <summary>
        /// Runs in a fixed order, and later steps rely on earlier ones. ApplyFashionStats1014
        /// replaces the empty Addons that RegisterCostume1013 and RegisterFashionWeapons1013 set.
        /// The type-31 addon edits come after the costume clones, which by then hold their own
        /// empty Addons arrays. The price cap comes last so that every clone is capped too.
        /// </summary>
        private static void ApplyEp9OwnerRules()
        {
            Safe(RegisterFaintGauntlets, "faint-gauntlets");
            Safe(RegisterTeacherShop15Day, "teacher-15d");
            Safe(RegisterBrightPotions, "bright-potions");
            Safe(RegisterCostume1006, "costume1006");
            Safe(RegisterCostume1013, "costume1013");
            Safe(RegisterFashionWeapons1013, "fashion-weapons1013");
            Safe(ApplyFashionStats1014, "fashion-stats1014");
            Safe(RegisterDarkTier2, "dark-tier2");
            // Clones item 420/40 into 900/131 with new text and no sell value; all other fields,
            // trade flags included, come from the template.
            Item eventUnbind;
            if (ById.TryGetValue(Key(420, 40), out eventUnbind))
            {
                var card = eventUnbind.CloneShallow();
                card.MainId = 900; card.SubId = 131;
                card.Name = RanLanguage.IsThai ? "บัตรปลดไอเทมผูกติดตัว" : "Unbind Card";
                card.Description = RanLanguage.IsThai ? "ใช้กับไอเทมที่ผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือโดนของล็อคทับ) ให้กลับมาซื้อขาย/แลกได้\nบัตรต้องซื้อด้วยพ้อยเติมเงิน - ของเริ่มต้นและของที่ทีมงานแจกปลดไม่ได้" : "Removes the bound state from an item bound by locked points so it can be traded again.\nThe card must be bought with real top-up points. Starter and staff-given items cannot be unbound.";
                card.SellPrice = 0;
                ById[Key(card.MainId, card.SubId)] = card;
            }
            // Clones 118/33 into the fashion gear pass at 900/130 with type 201 and a 10-day
            // limit, 864000 = 10 * 86400 seconds. HasFashionGearPass looks for this id in the bag.
            Item fashionPass;
            if (ById.TryGetValue(Key(118, 33), out fashionPass))
            {
                var pass = fashionPass.CloneShallow();
                pass.MainId = 900; pass.SubId = FashionGearPassSubId;
                pass.Name = RanLanguage.IsThai ? "บัตรแต่งอาวุธ/ชุดในช่องแฟชั่น (10 วัน)" : "Gear Look Pass (10 days)";
                pass.Description = RanLanguage.IsThai ? "มีบัตรนี้ในกระเป๋า = ใส่อาวุธ/ชุดปกติในช่องแฟชั่นได้ (โชว์หน้าตาอย่างเดียว ไม่มีค่าพลังและออปชัน)\nต้องซื้อด้วยพ้อยเติมเงินจริง - แลก/ขายไม่ได้" : "While this pass is in your bag, normal weapons/armor can go in fashion slots (looks only, no stats or options).\nMust be bought with real top-up points - cannot be traded or sold.";
                pass.Type = "FASHION_PASS"; pass.TypeId = 201;
                pass.TradeFlags = FlagTimeLimit; pass.TimeLimitSec = 864000;
                pass.PileMax = 1; pass.SellPrice = 0;
                ById[Key(pass.MainId, pass.SubId)] = pass;
            }
            // Changes 2/42 in place to a 24-hour limit, 86400 seconds.
            Item potion;
            if (ById.TryGetValue(Key(2, 42), out potion))
            {
                potion.TimeLimitSec = 86400;
                potion.Name = RanLanguage.IsThai ? "น้ำยาเสริมพลังแบบสุดยอด (24 ชม.)" : "Supreme Power Potion (24 hrs)";
                potion.Description = RanLanguage.IsThai ? "ฟื้นฟู HP+SP+MP ได้ครั้งละ 50% กดใช้ได้ไม่จำกัดจนกว่าจะหมดอายุใน 24 ชั่วโมง" : "Restores 50% HP+SP+MP per use. Unlimited uses until it expires in 24 hours.";
            }
            // The 2-day copy, 172800 seconds, is cloned from the already-changed 2/42 and
            // overrides its limit and text. It is skipped when 900/423 already exists, for example
            // from a custom file.
            Item potion2;
            if (ById.TryGetValue(Key(2, 42), out potion2) && !ById.ContainsKey(Key(900, 423)))
            {
                var two = potion2.CloneShallow();
                two.MainId = 900; two.SubId = 423;
                two.TimeLimitSec = 172800;
                two.Name = RanLanguage.IsThai ? "น้ำยาเสริมพลังแบบสุดยอด (2 วัน)" : "Supreme Power Potion (2 days)";
                two.Description = RanLanguage.IsThai ? "ฟื้นฟู HP+SP+MP ได้ครั้งละ 50% กดใช้ได้ไม่จำกัดจนกว่าจะหมดอายุใน 2 วัน" : "Restores 50% HP+SP+MP per use. Unlimited uses until it expires in 2 days.";
                ById[Key(two.MainId, two.SubId)] = two;
            }
            // Clones 320/1 into a tradeable card at 900/424 that stacks to 100; skipped when that
            // id already exists.
            Item pointCard;
            if (ById.TryGetValue(Key(320, 1), out pointCard) && !ById.ContainsKey(Key(900, PointCardSubId)))
            {
                var nl = pointCard.CloneShallow();
                nl.MainId = 900; nl.SubId = PointCardSubId;
                nl.TradeFlags = FlagSale | FlagExchange | FlagThrow;
                nl.SellPrice = 1;
                nl.PileMax = 100;
                nl.Name = RanLanguage.IsThai ? "บัตรพ้อยไม่ล็อค (100 พ้อย)" : "Point Card (100 points)";
                nl.Description = RanLanguage.IsThai ? "นำไปแลกเป็นพ้อยไม่ล็อคใบละ 100 พ้อย ที่ NPC แลกเงินเป็นพ้อย (ตลาด) - เทรด/ขายต่อได้" : "Exchange for 100 points each at the money-to-points NPC in the market. Tradeable.";
                ById[Key(nl.MainId, nl.SubId)] = nl;
            }
            // Sets every addon of type 31 on 177/24 to 8; Addon is a struct, so indexing the array
            // writes the stored element itself.
            Item giantLarge;
            if (ById.TryGetValue(Key(177, 24), out giantLarge))
                for (int i = 0; i < giantLarge.Addons.Length; i++)
                    if (giantLarge.Addons[i].Type == 31) giantLarge.Addons[i].Value = 8f;
            // The same edit with value 3 for 183/272 through 183/274.
            for (int gs = 272; gs <= 274; gs++)
            {
                Item w;
                if (ById.TryGetValue(Key(183, gs), out w))
                    for (int i = 0; i < w.Addons.Length; i++)
                        if (w.Addons[i].Type == 31) w.Addons[i].Value = 3f;
            }
            // Ids that are missing are skipped, so the list may name items a given data set lacks.
            foreach (int key in StackedQuestionBoxes)
            {
                Item box;
                if (ById.TryGetValue(key, out box)) box.PileMax = 99;
            }
            // Boxes and QITEM items that are not time-limited and do not stack yet get PileMax 99.
            StackBoxes();
            Item mobileMercenaryCard;
            // A ReqLevelMax of 0 is written for 260/251.
            if (ById.TryGetValue(Key(260, 251), out mobileMercenaryCard))
                mobileMercenaryCard.ReqLevelMax = 0;
            Item recall;
            // 703/196 changes only when its SkillBookMid equals TypeQItem (26); its SkillBookSid
            // then becomes 8.
            if (ById.TryGetValue(Key(703, 196), out recall) && recall.SkillBookMid == TypeQItem) recall.SkillBookSid = 8;
            Item extremeGunTpl;
            // Both lookups use main id FlagGarbage, whose value is 128: sub 148 takes sub 146's
            // damage range, dex requirement and addons.
            if (ById.TryGetValue(Key(FlagGarbage, 148), out extremeGunTpl)
                && ById.TryGetValue(Key(FlagGarbage, 146), out var extremePrimTpl))
            {
                extremeGunTpl.DamageMin = extremePrimTpl.DamageMin;
                extremeGunTpl.DamageMax = extremePrimTpl.DamageMax;
                extremeGunTpl.ReqDex = extremePrimTpl.ReqDex;
                // The addon array is cloned so later edits to one item do not show up on the
                // other.
                extremeGunTpl.Addons = (Item.Addon[])extremePrimTpl.Addons.Clone();
            }
            // For 127/275 through 127/304, the option file name "randomoption_lv230_epic.bin" (any
            // letter case) becomes "randomoption_dynamic_sky.bin"; other names stay.
            for (int rs = 275; rs <= 304; rs++)
            {
                Item r;
                if (ById.TryGetValue(Key(127, rs), out r)
                    && string.Equals(r.RandomOptName, "randomoption_lv230_epic.bin", StringComparison.OrdinalIgnoreCase))
                    r.RandomOptName = "randomoption_dynamic_sky.bin";
            }
            // Caps every sell price at PriceCap; for example 250000 becomes 100000, while 100000
            // and below stay.
            foreach (var item in ById.Values)
                if (item.SellPrice > PriceCap) item.SellPrice = PriceCap;
        }

        /// <summary>
        /// Fixed ids for the items this class creates under main 900; the ranges used are 100–114,
        /// 130, 131, 135, 200–247, 250–252, 300–385, 400–408, 420–424, 430–432 and 500–574.
        /// </summary>
        public const int PointCardMainId = 900, PointCardSubId = 424;
        public const long PriceCap = 100000;
        public const int FashionGearPassMainId = 900, FashionGearPassSubId = 130;
        public const int ClassChangeCardMainId = 900, ClassChangeCardSubId = 135, ClassChangeCardTypeId = 202;
        public const int FaintGauntletMainId = 900, FaintGauntletFirstSub = 100, FaintGauntletCount = 15, FaintGauntletGrade = 10;
        public const int TeacherShop15DayMainId = 900, TeacherShop15DayFirstSub = 200;

        /// <summary>
        /// Runs on both load paths. Adds one entry for item 1/90 to box 163/1 when that item exists
        /// and the box lacks it, and creates the class change card.
        /// </summary>
        private static void RegisterR75Items()
        {
            Item boxA;
            if (ById.TryGetValue(Key(163, 1), out boxA) && ById.ContainsKey(Key(1, TypeSetOptionInsert)))
            {
                if (Array.FindIndex(boxA.Box, b => b.MainId == 1 && b.SubId == TypeSetOptionInsert) < 0)
                {
                    var l = new List<Item.BoxEntry>(boxA.Box);
                    l.Add(new Item.BoxEntry { MainId = 1, SubId = TypeSetOptionInsert, Count = 1 });
                    // BoxCount is reset to the new length so IsBox keeps matching the array.
                    boxA.Box = l.ToArray(); boxA.BoxCount = boxA.Box.Length;
                }
            }

            // The card at 900/135 is made only when no file defined it, cloned from 184/3 or,
            // failing that, 133/100. Its type id 202 is what IsClassChangeCard tests.
            if (!ById.ContainsKey(Key(ClassChangeCardMainId, ClassChangeCardSubId)))
            {
                Item shrink;
                if (ById.TryGetValue(Key(184, 3), out shrink)
                     || ById.TryGetValue(Key(133, 100), out shrink))
                {
                    var card = shrink.CloneShallow();
                    card.MainId = ClassChangeCardMainId; card.SubId = ClassChangeCardSubId;
                    card.Name = RanLanguage.IsThai ? "บัตรเปลี่ยนอาชีพ" : "Class Change Card";
                    card.Description = RanLanguage.IsThai
                        ? "เปลี่ยนเป็นอาชีพอื่นที่เพศเดียวกัน (นักสู้ นักดาบ นักธนู หมอผี) สกิลเดิมหายทั้งหมด คืนแต้มสเตตัส/สกิลให้ลงใหม่\nของที่อาชีพใหม่ใส่ไม่ได้จะถูกถอดลงกระเป๋า\nใช้ได้ในศูนย์การศึกษา แล้วกลับสู่หน้าเลือกตัวละคร"
                        : "Change to another class of the same gender. All old skills are removed and stat/skill points are returned.\nGear the new class cannot wear goes to the bag.\nUse in a school center; you return to character select.";
                    card.Type = "CLASS_CHANGE";
                    card.TypeId = ClassChangeCardTypeId;
                    card.TradeFlags = FlagSale | FlagExchange | FlagThrow;
                    card.PileMax = 1;
                    card.SellPrice = 0;
                    ById[Key(card.MainId, card.SubId)] = card;
                }
            }
        }

        /// <summary>
        /// Only in Thai. Skill books whose name has no Thai characters are renamed to the localized
        /// skill book type name plus the skill name from RanSkillTable. The step stops when the
        /// type name is empty or equals the translated unknown-type text.
        /// </summary>
        private static void NameSkillBooksThai()
        {
            if (!RanLanguage.IsThai) return;
            string typeName = RanItemWords.TypeName(TypeSkillBook);
            if (string.IsNullOrEmpty(typeName) || typeName == Tr.T("ไม่ทราบชนิด")) return;
            int named = 0;
            foreach (var it in ById.Values)
            {
                if (it == null || !it.IsSkillBook || HasThaiText(it.Name)) continue;
                RanSkillTable.Skill sk = RanSkillTable.Get(it.SkillBookMid, it.SkillBookSid);
                if (sk == null || string.IsNullOrEmpty(sk.Name)) continue;
                it.Name = typeName + " " + sk.Name;
                named++;
            }
            Debug.Log("[RanItemTable] skill books named from the skill table: " + named);
        }

        /// <summary>
        /// Tests for any character in the Unicode Thai block, U+0E00 to U+0E7F.
        /// </summary>
        private static bool HasThaiText(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c >= '\u0E00' && c <= '\u0E7F') return true;
            return false;
        }

        /// <summary>
        /// Used when no items_custom file exists: every drug that is not instant stops stacking,
        /// for example PileMax 50 with Instant false becomes 1.
        /// </summary>
        private static void ApplyEp1PileRule()
        {
            foreach (var it in ById.Values)
                if (!it.Instant && it.PileMax > 1)
                    it.PileMax = 1;
        }

        /// <summary>
        /// English name and description from the custom files keyed like ById; ParseRows fills it
        /// and ApplyLocaleOverlay reads it for non-Thai languages. Entries may be null or empty,
        /// and such entries are ignored.
        /// </summary>
        private static readonly Dictionary<int, (string name, string desc)> customEn = new Dictionary<int, (string, string)>();

        /// <summary>
        /// Raises only items that do not stack yet, so the 99 set from StackedQuestionBoxes and
        /// larger drug stacks are left alone.
        /// </summary>
        private static void StackBoxes()
        {
            foreach (var it in ById.Values)
                if (it.TypeId == TypeBox || it.Type == "QITEM")
                    if (!it.IsTimeLimit && it.TimeLimitSec <= 0 && it.PileMax <= 1)
                        it.PileMax = 99;
        }

        /// <summary>
        /// Clones each listed 302 item into 900/200 + index, keeping the source name; for example
        /// index 22 (source 067) becomes 900/222. Missing sources leave a gap in the sub id range.
        /// </summary>
        private static void RegisterTeacherShop15Day()
        {
            for (int i = 0; i < TeacherShop15DaySource.Length; ++i)
            {
                Item src;
                if (!ById.TryGetValue(Key(302, TeacherShop15DaySource[i]), out src)) continue;
                var clone = src.CloneShallow();
                clone.MainId = TeacherShop15DayMainId;
                clone.SubId = TeacherShop15DayFirstSub + i;
                clone.Name = src.Name;
                ById[Key(clone.MainId, clone.SubId)] = clone;
            }
        }

        /// <summary>
        /// Creates 900/430, 431 and 432 as 7, 15 and 30-day copies of 183/273. Their stats are
        /// cleared here and later set by ApplyFashionStats1014. Nothing is made if the template is
        /// missing.
        /// </summary>
        private static void RegisterCostume1013()
        {
            Item draco;
            if (!ById.TryGetValue(Key(183, 273), out draco)) return;
            int[] HP_RF = { 0, 1, 4, 8, 9, 10, 12, 14, 16, 18 };
            var durations = new[] { (7, 604800L), (15, 1296000L), (30, 2592000L) };
            bool thai = RanLanguage.IsThai;
            var defs = new[] { (430, "มังกรศิลา", "Stone Dragon", "m_ryg_stl.abl", "w_ryg_stl.abl", "c1013_dragon_stone") };
            foreach (var (baseSub, th, en, fm, ff, img) in defs)
                for (int di = 0; di < durations.Length; ++di)
                {
                    var it = draco.CloneShallow();
                    it.MainId = TeacherShop15DayMainId; it.SubId = baseSub + di;
                    it.Name = thai ? th + " (" + durations[di].Item1 + " วัน)" : en + " (" + durations[di].Item1 + " days)";
                    it.Description = thai ? "แฟชั่นมังกรลอยรอบตัว " + th + " - ใส่ได้ทั้งตัวละครชายและหญิง ไม่มีค่าสถานะ" : en + " fashion aura - fits male and female characters, no stats.";
                    it.TimeLimitSec = durations[di].Item2;
                    it.Addons = Array.Empty<Item.Addon>();
                    it.ReqCharClass = 851967;
                    var files = new string[20];
                    // Class indices found in HP_RF get the first wear file and all other indices
                    // the second; all 20 entries are filled.
                    for (int c = 0; c < 20; c++) files[c] = Array.IndexOf(HP_RF, c) >= 0 ? fm : ff;
                    it.WearingFiles = files;
                    it.WearingFilesEx = new string[20];
                    // A custom icon under UI/ItemIcons is used when Resources can load it;
                    // otherwise the template's icon path is used.
                    it.SetIconResource(Resources.Load<Sprite>("UI/ItemIcons/" + img) != null ? "UI/ItemIcons/" + img : draco.IconResource);
                    ById[Key(it.MainId, it.SubId)] = it;
                }
        }

        /// <summary>
        /// Gives three addons of value 20 (types 8, 11 and 10) and a fixed random option file to
        /// 900/430–432 and 900/500–574. Sub ids that were not registered are skipped.
        /// </summary>
        private static void ApplyFashionStats1014()
        {
            string[] rs = { "randomoption_fashion1014.bin" };
            void ApplyAttrs(int sub)
            {
                Item it;
                if (!ById.TryGetValue(Key(TeacherShop15DayMainId, sub), out it)) return;
                it.Addons = new[]
                {
                    new Item.Addon { Type = 8, Value = 20 },
                    new Item.Addon { Type = 11, Value = 20 },
                    new Item.Addon { Type = 10, Value = 20 },
                };
                it.RandomOptName = rs[0];
            }
            for (int s = 430; s <= 432; ++s) ApplyAttrs(s);
            for (int s = 500; s <= 574; ++s) ApplyAttrs(s);
        }

        /// <summary>
        /// For each entry, clones sub TplSid of main 127 into three time-limited fashion weapons at
        /// BaseSid, BaseSid + 1 and BaseSid + 2. With 25 entries spaced by 3 this fills
        /// 900/500–574. Entries whose template is missing are skipped.
        /// </summary>
        private static void RegisterFashionWeapons1013()
        {
            string IconOr(string custom, string fallback)
                => Resources.Load<Sprite>("UI/ItemIcons/" + custom) != null ? "UI/ItemIcons/" + custom : fallback;
            int[] HP_RF = { 0, 1, 4, 8, 9, 10, 12, 14, 16, 18 };
            var durations = new[] { (7, 604800L), (15, 1296000L), (30, 2592000L) };
            bool thai = RanLanguage.IsThai;
            var weapons = new[]
            {
                new FashionWeapon(500, "blaze_sword", "ดาบอัคคีนรก", "Blaze Inferno Sword", 280,
                    "m_ks_highrank_01_1.cps", "w_ks_highrank_01_1.cps"),
                new FashionWeapon(503, "blaze_sabre", "เซเบอร์อัคคีนรก", "Blaze Inferno Sabre", 283,
                    "m_ks_highrank_02_1.cps", "w_ks_highrank_02_1.cps"),
                new FashionWeapon(506, "blaze_bow", "ธนูอัคคีนรก", "Blaze Inferno Bow", 284,
                    "m_as_highrank_01_1_bow.cps", "w_as_highrank_01_1_bow.cps"),
                new FashionWeapon(509, "blaze_bow2", "ธนูพาวอัคคีนรก", "Blaze Inferno Power Bow", 286,
                    "m_as_highrank_02_1_bow.cps", "w_as_highrank_02_1_bow.cps"),
                new FashionWeapon(512, "blaze_staff", "ไม้เท้าอัคคีนรก", "Blaze Inferno Staff", 290,
                    "m_ss_highrank_01_staff01.cps", "w_ss_highrank_01_staff02.cps"),
                new FashionWeapon(515, "blaze_staff2", "หลาวอัคคีนรก", "Blaze Inferno Pike", 291,
                    "m_ss_highrank_01_staff02.cps", "w_ss_highrank_01_staff01.cps"),
                new FashionWeapon(518, "blaze_fist", "สนับหมัดอัคคีนรก", "Blaze Inferno Knuckles", 275,
                    "m_fs_highrank_gl_01.cps", "w_fs_highrank_gl_01.cps",
                    "m_kk_highrank_gl_01.cps", "w_kk_highrank_gl_01.cps"),
                new FashionWeapon(521, "blaze_extreme", "สนับ Extreme อัคคีนรก", "Blaze Inferno Gauntlet", 298,
                    null, null, "m_kk_highrank_gl_01.cps", "w_kk_highrank_gl_01.cps"),
                new FashionWeapon(524, "blaze_dualgun", "ปืนคู่อัคคีนรก", "Blaze Inferno Dual Guns", 292,
                    "m_sc_highrank_01_1_dualgun_R.abl", "w_sc_highrank_01_1_dualgun_R.abl",
                    "m_sc_highrank_01_1_dualgun_l.abl", "w_sc_highrank_01_1_dualgun_l.abl"),
                new FashionWeapon(527, "blaze_rifle", "ไรเฟิลอัคคีนรก", "Blaze Inferno Rifle", 293,
                    "m_sc_highrank_02_1_rifle.abl", "w_sc_highrank_02_1_rifle.abl"),
                new FashionWeapon(530, "blaze_rifle", "ปืนไฟฟ้าอัคคีนรก", "Blaze Inferno Shock Gun", 294,
                    "m_sc_highrank_02_1_rifle.abl", "w_sc_highrank_02_1_rifle.abl"),
                new FashionWeapon(533, "blaze_dualspear", "หอกคู่อัคคีนรก", "Blaze Inferno Twin Spears", 295,
                    "m_DW_highrank_1_dualspear_r.cps", "w_DW_highrank_1_dualspear_r.cps",
                    "m_DW_highrank_1_dualspear_l.cps", "w_DW_highrank_1_dualspear_l.cps"),
                new FashionWeapon(536, "blaze_sickle", "เคียวอัคคีนรก", "Blaze Inferno Scythe", 296,
                    "m_DW_highrank_1_sickle.cps", "w_DW_highrank_1_sickle.cps",
                    "m_DW_highrank_1_sickle.cps", "w_DW_highrank_1_sickle.cps"),
                new FashionWeapon(539, "blaze_circleknife", "กงจักรอัคคีนรก", "Blaze Inferno Chakram", 297,
                    "m_DW_highrank_1_circleknife.cps", "w_DW_highrank_1_circleknife.cps",
                    "m_DW_highrank_1_circleknife.cps", "w_DW_highrank_1_circleknife.cps"),
                new FashionWeapon(542, "blaze_box", "กล่องกลอัคคีนรก", "Blaze Inferno Cube", 302,
                    "m_TC_highrank_1_box.cps", "w_TC_highrank_1_box.cps"),
                new FashionWeapon(545, "blaze_stick", "ไม้กลอัคคีนรก", "Blaze Inferno Wand", 304,
                    "m_TC_highrank_1_stick.cps", "w_TC_highrank_1_stick.cps"),
                new FashionWeapon(548, "blaze_whip", "แส้อัคคีนรก", "Blaze Inferno Whip", 303,
                    "m_TC_highrank_1_whip.cps", "w_TC_highrank_1_whip.cps"),
                new FashionWeapon(551, "arena_sword", "ดาบอารีน่าทองคำ", "Golden Arena Sword", 280,
                    "s_m_sbx_cos_aion_idarena03_sword.cps", "s_w_sbx_cos_aion_idarena03_sword.cps"),
                new FashionWeapon(554, "arena_bow", "ธนูอารีน่าทองคำ", "Golden Arena Bow", 284,
                    "s_m_sbx_cos_aion_idarena03_bow.cps", "s_w_sbx_cos_aion_idarena03_bow.cps"),
                new FashionWeapon(557, "arena_staff", "ไม้เท้าอารีน่าทองคำ", "Golden Arena Staff", 290,
                    "s_m_sbx_cos_aion_idarena03_staff.cps", "s_w_sbx_cos_aion_idarena03_staff.cps"),
                new FashionWeapon(560, "arena_fist", "สนับหมัดอารีน่าทองคำ", "Golden Arena Knuckles", 275,
                    "s_m_sbx_cos_aion_idarena03_fist.cps", "s_w_sbx_cos_aion_idarena03_fist.cps"),
                new FashionWeapon(563, "arena_gaunt", "สนับ Extreme อารีน่าทองคำ", "Golden Arena Gauntlet", 298,
                    null, null, "s_m_sbx_cos_aion_idarena03_gaunt.cps", "s_w_sbx_cos_aion_idarena03_gaunt.cps"),
                new FashionWeapon(566, "arena_gun", "ปืนคู่อารีน่าทองคำ", "Golden Arena Dual Guns", 292,
                    "m_sbx_cos_aion_idarena03_gun_r.abl", "w_sbx_cos_aion_idarena03_gun_r.abl",
                    "m_sbx_cos_aion_idarena03_gun_l.abl", "w_sbx_cos_aion_idarena03_gun_l.abl"),
                new FashionWeapon(569, "arena_rifle", "ไรเฟิลอารีน่าทองคำ", "Golden Arena Rifle", 293,
                    "m_sbx_cos_aion_idarena03_rifle.abl", "w_sbx_cos_aion_idarena03_rifle.abl"),
                new FashionWeapon(572, "arena_rifle", "ปืนไฟฟ้าอารีน่าทองคำ", "Golden Arena Shock Gun", 294,
                    "m_sbx_cos_aion_idarena03_rifle.abl", "w_sbx_cos_aion_idarena03_rifle.abl"),
            };
            foreach (var fw in weapons)
            {
                Item tpl;
                if (!ById.TryGetValue(Key(127, fw.TplSid), out tpl)) continue;
                // m receives the normal wear files and w the Ex files; a class gets a file only
                // where the template has one, so an entry whose Ex names are null leaves w all
                // null.
                var m = new string[20]; var w = new string[20];
                for (int c = 0; c < 20; c++)
                {
                    bool hasNormal = tpl.WearingFile(c) != null;
                    bool hasEx = tpl.WearingFileEx(c) != null;
                    bool isM = Array.IndexOf(HP_RF, c) >= 0;
                    if (hasNormal) { m[c] = isM ? fw.M : fw.W; }
                    if (hasEx) { w[c] = isM ? fw.ExM : fw.ExW; }
                }
                // One icon path per weapon, shared by its three durations.
                string img = IconOr("c1013_" + fw.Key, tpl.IconResource);
                for (int di = 0; di < durations.Length; ++di)
                {
                    var it = tpl.CloneShallow();
                    it.MainId = TeacherShop15DayMainId; it.SubId = fw.BaseSid + di;
                    it.Name = thai ? fw.Th + " (" + durations[di].Item1 + " วัน)" : fw.En + " (" + durations[di].Item1 + " days)";
                    it.Description = thai ? "อาวุธแฟชั่น - ใส่ช่องแฟชั่นมือขวา เปลี่ยนหน้าตาอาวุธชนิดเดียวกันที่ถืออยู่ ไม่มีค่าสถานะ" : "Fashion weapon - wear it in the right-hand fashion slot to restyle a held weapon of the same type. No stats.";
                    // Sale, disguise, time-limit and garbage flags; the disguise flag together
                    // with the handheld suit kind makes IsFashion and IsFashionWeapon true.
                    it.TradeFlags = FlagSale | FlagDisguise | FlagTimeLimit | FlagGarbage;
                    it.TimeLimitSec = durations[di].Item2;
                    it.Level = 0; it.BuyPrice = 1; it.SellPrice = 1; it.PileMax = 1;
                    // Combat values, requirements and resists are zeroed so the clone only changes
                    // looks; Addons is a new empty array, not the template's.
                    it.DamageMin = it.DamageMax = it.Defense = it.HitRate = it.AvoidRate = 0;
                    it.ReqSp = 0; it.ReqLevelMin = it.ReqLevelMax = 0;
                    it.ReqPow = it.ReqStr = it.ReqSpi = it.ReqDex = it.ReqInt = it.ReqSta = 0;
                    it.ResistFire = it.ResistIce = it.ResistElectric = it.ResistPoison = it.ResistSpirit = 0;
                    it.Addons = Array.Empty<Item.Addon>();
                    it.StateBlow = null; it.SpecialRate = null; it.SpecialVolume = null;
                    it.GradeAttack = 0; it.GradeDefense = 0; it.ReModel = 0;
                    it.GrinderType = 0;
                    it.RandomOptName = "";
                    it.WearingFiles = m; it.WearingFilesEx = w;
                    it.SetIconResource(img);
                    ById[Key(it.MainId, it.SubId)] = it;
                }
            }
        }

        /// <summary>
        /// Builds three five-piece costume sets in three durations, a wing for the swim set, a box
        /// per set and duration, three bike durations, and level edits on 700/43 and 700/44. Piece
        /// templates come from 713/442–446 and the box template from 713/441.
        /// </summary>
        private static void RegisterCostume1006()
        {
            string IconOr(string custom, string fallback)
                => Resources.Load<Sprite>("UI/ItemIcons/" + custom) != null ? "UI/ItemIcons/" + custom : fallback;
            int[] HP_RF = { 0, 1, 4, 8, 9, 10, 12, 14, 16, 18 };
            // The order matches pieceKeys and swimIcons, so p indexes all three arrays; template
            // 446 is the hand piece and 445 the foot piece.
            var pieces = new[] { (713, 442), (713, 443), (713, 444), (713, 446), (713, 445) };
            string[] pieceKeys = { "head", "upper", "lower", "hand", "foot" };
            string[] swimIcons = { "event_gui_6_2_4", "event_gui_6_2_0", "event_gui_6_2_1", "event_gui_6_2_2", "event_gui_6_2_3" };
            var sets = new[]
            {
                new CostumeSet("tambay", "Tambay", "Tambay",
                    new[] { "หมวกบักเก็ต Tambay", "เสื้อกล้าม Tambay", "กางเกงขาสั้น Tambay", "ถุงมือ Tambay", "รองเท้า Crocs Tambay" },
                    new[] { "Bucket Hat", "Tank Top", "Shorts", "Gloves", "Crocs" },
                    new[] { "m_ajl_cos_boss_tambay_hair.cps", "m_ajl_cos_boss_tambay_body.cps", "m_ajl_cos_boss_tambay_leg.cps", "m_ajl_cos_boss_tambay_hand.cps", "m_ajl_cos_boss_tambay_foot_crocs.cps" },
                    new[] { "w_ajl_cos_boss_tambay_hair.cps", "w_ajl_cos_boss_tambay_body.cps", "w_ajl_cos_boss_tambay_leg.cps", "w_ajl_cos_boss_tambay_hand.cps", "w_ajl_cos_boss_tambay_foot_crocs.cps" }),
                new CostumeSet("surf", "Summer Surf", "Summer Surf",
                    new[] { "ผม Summer Surf", "เสื้อ Summer Surf", "กางเกง Summer Surf", "ถุงมือ Summer Surf", "รองเท้า Summer Surf" },
                    new[] { "Hair", "Top", "Bottom", "Gloves", "Shoes" },
                    new[] { "m_ryg_xrcl_hair.cps", "m_ryg_xrcl_body.cps", "m_ryg_xrcl_leg.cps", "m_ryg_xrcl_hand.cps", "m_ryg_xrcl_foot.cps" },
                    new[] { "w_ryg_xrcl_hair.cps", "w_ryg_xrcl_body.cps", "w_ryg_xrcl_leg.cps", "w_ryg_xrcl_hand.cps", "w_ryg_xrcl_foot.cps" }),
                new CostumeSet("swim", "Swim 2025", "Swim 2025",
                    new[] { "หมวก Swim 2025", "เสื้อ Swim 2025", "กางเกง Swim 2025", "ถุงมือ Swim 2025", "รองเท้ากระต่าย Swim 2025" },
                    new[] { "Hat", "Top", "Bottom", "Gloves", "Bunny Shoes" },
                    new[] { "m_cos_swim2025_head.cps", "m_cos_swim2025_body.cps", "m_cos_swim2025_pants.cps", "m_cos_swim2025_hand.cps", "m_cos_swim2025_shoes.cps" },
                    new[] { "w_cos_swim2025_head.cps", "w_cos_swim2025_body.cps", "w_cos_swim2025_pants.cps", "w_cos_swim2025_hand.cps", "w_cos_swim2025_shoes.cps" }),
            };
            var durations = new[] { (7, 604800L), (15, 1296000L), (30, 2592000L) };
            bool thai = RanLanguage.IsThai;
            for (int si = 0; si < sets.Length; ++si)
            {
                var set = sets[si];
                for (int di = 0; di < durations.Length; ++di)
                {
                    int days = durations[di].Item1;
                    var content = new Item.BoxEntry[5];
                    for (int p = 0; p < 5; ++p)
                    {
                        Item tpl;
                        // A missing piece template returns from the whole method, so no later set,
                        // box, bike or level edit runs; items already registered stay.
                        if (!ById.TryGetValue(Key(pieces[p].Item1, pieces[p].Item2), out tpl)) return;
                        var it = tpl.CloneShallow();
                        it.MainId = TeacherShop15DayMainId;
                        // Example: swim set (si 2), 15 days (di 1), hand piece (p 3) gives 300 +
                        // 60 + 10 + 3 = 373.
                        it.SubId = 300 + si * 30 + di * 10 + p;
                        it.Name = thai ? set.PieceTh[p] + " (" + days + " วัน)" : set.En + " " + set.PieceEn[p] + " (" + days + " days)";
                        it.Description = thai ? "ชุดแฟชั่น " + set.Th + " - ชิ้นเดียวใส่ได้ทั้งตัวละครชายและหญิง" : set.En + " costume piece - fits male and female characters.";
                        it.TimeLimitSec = durations[di].Item2;
                        it.Addons = Array.Empty<Item.Addon>();
                        it.ReqCharClass = 851967;
                        var files = new string[20];
                        for (int c = 0; c < 20; c++) files[c] = Array.IndexOf(HP_RF, c) >= 0 ? set.Male[p] : set.Female[p];
                        it.WearingFiles = files;
                        it.WearingFilesEx = new string[20];
                        string fallback = set.Key == "swim" ? "UI/ItemIcons/" + swimIcons[p] : tpl.IconResource;
                        it.SetIconResource(IconOr("c1006_" + set.Key + "_" + pieceKeys[p], fallback));
                        ById[Key(it.MainId, it.SubId)] = it;
                        content[p] = new Item.BoxEntry { MainId = TeacherShop15DayMainId, SubId = it.SubId, Count = 1 };
                    }
                    Item wingTpl;
                    // Only the swim set gets a wing, at 365, 375 or 385 by duration, cloned from
                    // 183/273.
                    if (set.Key == "swim" && ById.TryGetValue(Key(183, 273), out wingTpl))
                    {
                        var wing = wingTpl.CloneShallow();
                        wing.MainId = TeacherShop15DayMainId;
                        wing.SubId = 360 + di * 10 + 5;
                        wing.Name = thai ? "ปีกผีเสื้อ Swim 2025 (" + days + " วัน)" : "Swim 2025 Butterfly Wings (" + days + " days)";
                        wing.Description = thai ? "ปีกของชุด Swim 2025 - ใส่ได้ทั้งตัวละครชายและหญิง" : "Wings of the Swim 2025 set - fits male and female characters.";
                        wing.TimeLimitSec = durations[di].Item2;
                        wing.Addons = Array.Empty<Item.Addon>();
                        wing.ReqCharClass = 851967;
                        var wingFiles = new string[20];
                        for (int c = 0; c < 20; c++) wingFiles[c] = Array.IndexOf(HP_RF, c) >= 0 ? "m_m&m_wing_13.abl" : "w_m&m_wing_13.abl";
                        wing.WearingFiles = wingFiles;
                        wing.WearingFilesEx = new string[20];
                        wing.SetIconResource(IconOr("c1006_swim_wing", wingTpl.IconResource));
                        ById[Key(wing.MainId, wing.SubId)] = wing;
                        // The box content grows from five to six entries so the wing opens with
                        // the set.
                        Array.Resize(ref content, 6);
                        content[5] = new Item.BoxEntry { MainId = TeacherShop15DayMainId, SubId = wing.SubId, Count = 1 };
                    }
                    Item boxTpl;
                    // A missing box template also returns from the whole method.
                    if (!ById.TryGetValue(Key(713, 441), out boxTpl)) return;
                    var box = boxTpl.CloneShallow();
                    box.MainId = TeacherShop15DayMainId;
                    // Box sub ids run 400 to 408: si * 3 + di, for example swim at 30 days is 400
                    // + 6 + 2 = 408.
                    box.SubId = 400 + si * 3 + di;
                    box.Name = thai ? "กล่องชุด " + set.Th + " (" + days + " วัน)" : set.En + " Costume Box (" + days + " days)";
                    box.Description = thai
                        ? "เปิดได้ชุด " + set.Th + " ครบ " + content.Length + " ชิ้น (อายุ " + days + " วัน) ใส่ได้ทั้งชายและหญิง"
                        : "Opens the full " + content.Length + "-piece " + set.En + " set (" + days + " days).";
                    // Box is set but BoxCount stays the template's value, so IsBox depends on the
                    // 713/441 row.
                    box.Box = content;
                    box.ReqCharClass = 851967;
                    box.SetIconResource(IconOr("c1006_" + set.Key + "_box", boxTpl.IconResource));
                    ById[Key(box.MainId, box.SubId)] = box;
                }
            }
            // Three Hell Bike durations at 900/420–422, cloned from 161/75 with the time-limit
            // flag added to its own flags; every class uses the same vehicle file.
            Item bike;
            if (ById.TryGetValue(Key(161, 75), out bike))
            {
                for (int di = 0; di < durations.Length; ++di)
                {
                    var it = bike.CloneShallow();
                    it.MainId = TeacherShop15DayMainId;
                    it.SubId = 420 + di;
                    it.Name = thai ? "Hell Bike แดง (" + durations[di].Item1 + " วัน)" : "Hell Bike Red (" + durations[di].Item1 + " days)";
                    it.Description = thai ? "มอเตอร์ไซค์ Hell Bike สีแดงเรืองแสง ความเร็วเท่ามอเตอร์ไซด์ EVO ขี่ได้ทุกเลเวล" : "Glowing red Hell Bike. Same speed as the EVO motorcycle, any level.";
                    it.TradeFlags |= FlagTimeLimit;
                    it.TimeLimitSec = durations[di].Item2;
                    it.PileMax = 1;
                    it.ReqLevelMin = 1;
                    var files = new string[20];
                    for (int c = 0; c < 20; c++) files[c] = "mrm_yz2_hellbike_red.vcf";
                    it.WearingFiles = files;
                    it.SetIconResource(IconOr("c1006_hellbike", bike.IconResource));
                    ById[Key(it.MainId, it.SubId)] = it;
                }
            }
            // Clears both level limits on 700/43 and 700/44 and removes the literal " (30~130)"
            // from their names.
            foreach (int sub in new[] { 43, 44 })
            {
                Item lvl;
                if (!ById.TryGetValue(Key(700, sub), out lvl)) continue;
                lvl.ReqLevelMin = 0;
                lvl.ReqLevelMax = 0;
                if (lvl.Name != null) lvl.Name = lvl.Name.Replace(" (30~130)", "");
            }
        }

        /// <summary>
        /// Clones 320/3 into 900/250, 251 and 252 with CureVolume 100, 200 and 300; these sit after
        /// the 200–247 range of RegisterTeacherShop15Day.
        /// </summary>
        private static void RegisterBrightPotions()
        {
            Item light;
            if (!ById.TryGetValue(Key(320, 3), out light)) return;
            int[] vol = { 100, 200, 300 };
            for (int i = 0; i < vol.Length; ++i)
            {
                var it = light.CloneShallow();
                it.MainId = TeacherShop15DayMainId;
                it.SubId = TeacherShop15DayFirstSub + 50 + i;
                it.CureVolume = vol[i];
                it.Name = RanLanguage.IsThai ? "น้ำยาเพิ่มค่าความดี +" + vol[i] : "Goodness Potion +" + vol[i];
                it.Description = RanLanguage.IsThai ? "เพิ่มค่าความดี " + vol[i] + " แต้ม (ไม่เกินค่าสูงสุดของระบบ) - ค่าความดีเต็มแล้วใช้ไม่ได้ ไม่เสียของ" : "Adds " + vol[i] + " goodness points (up to the system maximum). Cannot be used at full goodness.";
                ById[Key(it.MainId, it.SubId)] = it;
            }
        }

        /// <summary>
        /// Clones stay under main 304 with a new sub id. Example: the first row copies 304/145 into
        /// 304/210 with DamageMin and DamageMax each raised by 21 and the epic option file set.
        /// </summary>
        private static void RegisterDarkTier2()
        {
            foreach (var (fromSub, addSub, dmgAdd, dexAdd, hashE, hashI, opt) in DarkTier2)
            {
                Item src;
                if (!ById.TryGetValue(Key(304, fromSub), out src)) continue;
                var it = src.CloneShallow();
                it.SubId = addSub;
                // "[Dark]" in the name becomes "[Dark II]"; names without it get " II" appended.
                it.Name = src.Name.Contains("[Dark]") ? src.Name.Replace("[Dark]", "[Dark II]") : src.Name + " II";
                it.DamageMin = src.DamageMin + dmgAdd;
                it.DamageMax = src.DamageMax + dexAdd;
                if (!string.IsNullOrEmpty(opt)) it.RandomOptName = opt;
                ById[Key(it.MainId, it.SubId)] = it;
            }
        }

        /// <summary>
        /// Clones 178/1–15 into 900/100–114 as 7-day items, 604800 seconds, with attack grade 10,
        /// level 3 and a status blow of type 2 at rate 20 lasting 2.
        /// </summary>
        private static void RegisterFaintGauntlets()
        {
            for (int i = 0; i < FaintGauntletCount; ++i)
            {
                Item src;
                if (!ById.TryGetValue(Key(178, 1 + i), out src)) continue;
                var glove = src.CloneShallow();
                glove.MainId = FaintGauntletMainId;
                glove.SubId = FaintGauntletFirstSub + i;
                glove.Name = RanLanguage.IsThai ? src.Name + " ธาตุ Faint (7 วัน)" : src.Name + " Faint (7 days)";
                glove.TradeFlags = src.TradeFlags | FlagTimeLimit;
                glove.TimeLimitSec = 604800;
                glove.GradeAttack = FaintGauntletGrade;
                glove.Level = 3;
                glove.StateBlow = new Item.Blow { Type = 2, Rate = 20f, Life = 2f, Var1 = 0f, Var2 = 0f };
                ById[Key(glove.MainId, glove.SubId)] = glove;
            }
        }

        /// <summary>
        /// Returns the suit kind a normal, non-fashion suit would restyle: 0 to 4 for body pieces,
        /// SuitHandheld for weapons, -1 otherwise, including null and non-wearable items.
        /// </summary>
        public static int LookSlotOf(Item item)
        {
            if (item == null || item.IsFashion || !item.IsWearable || item.TypeId != TypeSuit) return -1;
            if (item.SuitSlot >= SuitHeadgear && item.SuitSlot <= SuitFoot) return item.SuitSlot;
            if (item.SuitSlot == SuitHandheld) return SuitHandheld;
            return -1;
        }

        /// <summary>
        /// True when the bag holds at least one 900/130 pass with a positive count.
        /// </summary>
        public static bool HasFashionGearPass()
        {
            foreach (var o in GameSession.Bag)
                if (o.MainId == FashionGearPassMainId && o.SubId == FashionGearPassSubId && o.Count > 0) return true;
            return false;
        }
        /// <summary>
        /// Returns GradeAttack for items under main 900 that have a positive attack grade, such as
        /// the Faint gauntlets at grade 10, and 0 for everything else.
        /// </summary>
        public static int ShopBirthGrade(Item item)
        {
            if (item == null || item.MainId != FashionGearPassMainId || item.GradeAttack <= 0) return 0;
            return item.GradeAttack;
        }

        /// <summary>
        /// Runs one load step and logs any exception with the step name, so later steps still run
        /// and the load completes.
        /// </summary>
        private static void Safe(System.Action step, string name)
        {
            try { step(); }
            catch (Exception e) { UnityEngine.Debug.LogError("[RanItemTable] register '" + name + "' failed: " + e); }
        }

        /// <summary>
        /// For non-Thai languages, English text from the custom files is applied first. Then the
        /// "itemtext" locale table, when present, overrides names and descriptions. Empty table
        /// values leave the current text in place.
        /// </summary>
        private static void ApplyLocaleOverlay()
        {
            if (!RanLanguage.IsThai)
            {
                foreach (var kv in customEn)
                {
                    Item it;
                    if (ById.TryGetValue(kv.Key, out it))
                    {
                        if (!string.IsNullOrEmpty(kv.Value.name)) it.Name = kv.Value.name;
                        if (!string.IsNullOrEmpty(kv.Value.desc)) it.Description = kv.Value.desc;
                    }
                }
            }
            var tbl = RanLocaleText.Table("itemtext");
            if (tbl == null) return;
            int named = 0;
            foreach (var item in ById.Values)
            {
                // Ids are padded to at least three digits, so item 7/42 reads keys "IN_007_042"
                // and "ID_007_042"; a sub id of 1234 stays "1234".
                string suffix = string.Format("_{0:D3}_{1:D3}", item.MainId, item.SubId);
                string v;
                if (tbl.TryGetValue("IN" + suffix, out v) && !string.IsNullOrEmpty(v)) { item.Name = v; named++; }
                string d;
                if (tbl.TryGetValue("ID" + suffix, out d) && !string.IsNullOrEmpty(d)) item.Description = d;
            }
            Debug.Log("[RanItemTable] locale overlay applied to " + named + " item name(s).");
        }

        /// <summary>
        /// Matches an object that starts with "mainId" then "subId" and has a "reqBright" value
        /// later in the same flat object. A nested object or array between subId and reqBright
        /// stops the match.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex ReqBrightRx =
            new System.Text.RegularExpressions.Regex(@"\{""mainId"":(\d+),""subId"":(\d+),[^{}\[\]]*?""reqBright"":""?([A-Z]+|-?\d+)");

        /// <summary>
        /// reqBright is read from the raw text because ItemJson has no such field. Example:
        /// {"mainId":5,"subId":9,"reqBright":"DARK"} sets item 5/9 to BrightDark. "LIGHT" gives
        /// BrightLight, and any other word or number gives BrightBoth.
        /// </summary>
        private static void ReadReqBright(string json)
        {
            if (json.IndexOf("\"reqBright\"", StringComparison.Ordinal) < 0) return;
            foreach (System.Text.RegularExpressions.Match m in ReqBrightRx.Matches(json))
            {
                int mid = int.Parse(m.Groups[1].Value), sid = int.Parse(m.Groups[2].Value);
                Item it;
                if (!ById.TryGetValue(Key(mid, sid), out it)) continue;
                string v = m.Groups[3].Value;
                it.ReqBright = v == "LIGHT" ? BrightLight : v == "DARK" ? BrightDark : BrightBoth;
            }
        }

        /// <summary>
        /// A file that fails to parse or has no items array is logged and skipped, and earlier rows
        /// stay. ReadReqBright must run after ParseRows because it only updates items already in
        /// ById.
        /// </summary>
        private static void Parse(string json, bool isCustom = false)
        {
            var file = JsonUtility.FromJson<ItemFile>(json);
            if (file == null || file.items == null)
            { Debug.LogWarning("[RanItemTable] items.json did not parse - is it the file Tools/import_items.py writes?"); return; }
            ParseRows(file, isCustom);
            ReadReqBright(json);
        }

        /// <summary>
        /// Builds a fresh Item per row and stores it by key, replacing any earlier item with that
        /// key. Optional blocks are copied only when present, so absent ones keep the Item
        /// defaults.
        /// </summary>
        private static void ParseRows(ItemFile file, bool isCustom)
        {
            foreach (var j in file.items)
            {
                // Recorded for every custom row, even when both English values are empty.
                if (isCustom) customEn[Key(j.mainId, j.subId)] = (j.displayNameEn, j.descriptionEn);
                // The display name wins over the internal name, an empty type string becomes
                // "SUIT", and when no icon path is given it is derived from the inventory atlas
                // file via IconPath.
                var item = new Item
                {
                    MainId = j.mainId,
                    SubId = j.subId,
                    Name = !string.IsNullOrEmpty(j.displayName) ? j.displayName : j.name,
                    Description = j.description,
                    Type = string.IsNullOrEmpty(j.type) ? "SUIT" : j.type,
                    TypeId = j.typeId,
                    SkillBookMid = j.skillBook != null ? j.skillBook.mainId : -1,
                    SkillBookSid = j.skillBook != null ? j.skillBook.subId : -1,
                    SkillBookLevel = j.skillBook != null ? j.skillBook.level : 0,
                    BoxCount = j.box != null ? j.box.Length : 0,
                    RandomBoxCount = j.randomBox != null ? j.randomBox.Length : 0,
                    TargetEffect = j.effectTarget,
                    SelfBodyEffect = j.effectSelfBody,
                    TargBodyEffect = j.effectTargBody,
                    SubItemMid = j.typeId == TypeWrapper && j.wrapperBox != null && j.wrapperBox.mainId != 65535 ? j.wrapperBox.mainId : -1,
                    SubItemSid = j.typeId == TypeWrapper && j.wrapperBox != null && j.wrapperBox.mainId != 65535 ? j.wrapperBox.subId  : -1,
                    Level = j.level,
                    GradeAttack = j.gradeAttack,
                    GradeDefense = j.gradeDefense,
                    BuyPrice = j.buyPrice,
                    SellPrice = j.sellPrice,
                    ReqCharClass = j.reqCharClass,
                    ReqSchool = j.reqSchool,
                    ReqLevelMin = j.reqLevelMin,
                    ReqLevelMax = j.reqLevelMax,
                    CoolTime = j.coolTime,
                    TradeFlags = j.tradeFlags,
                    ReqActivityType = j.reqActivityType,
                    ReqActPointMin = j.reqActPointMin != 0 ? j.reqActPointMin : j.reqActivityPoint,
                    ReqActPointMax = j.reqActPointMax,
                    ReqContribution = j.reqContribution,
                    IconResource = !string.IsNullOrEmpty(j.icon) ? j.icon : IconPath("UI/ItemIcons/", j.inventoryFile, j.iconMainId, j.iconSubId),
                    FieldFile = j.fieldFile,
                    WearingFiles = j.wearingFiles,
                    WearingFilesEx = j.wearingFilesEx,
                    PetWearingFile = j.petWearingFile,
                    VehicleType = j.vehicle != null ? j.vehicle.type : -1,
                    VehiclePartsType = j.vehicle != null ? j.vehicle.partsType : -1,
                    PetType = j.pet != null ? j.pet.petType : -1,
                    PetCrowMid = j.pet != null ? j.pet.crowMid : -1,
                    PetCrowSid = j.pet != null ? j.pet.crowSid : -1,
                    TeleportMapId = j.typeId == 51 && j.subMainId != 65535 ? j.subMainId : -1,
                    ItemColorOn = j.itemColor != null && j.itemColor.on,
                    ItemColor1 = j.itemColor != null ? (ushort)j.itemColor.color1 : (ushort)32767,
                    ItemColor2 = j.itemColor != null ? (ushort)j.itemColor.color2 : (ushort)32767,
                    TeleportPosX = j.posX,
                    TeleportPosY = j.posY,
                    RandomOptName  = j.randomOpt != null && j.randomOpt.name != null ? j.randomOpt.name : "",
                    UnableRemodelCard = j.randomOpt != null && j.randomOpt.unableRemodelCard,
                    BlockWrapper = j.blockWrapper,
                    UseRebuild = j.useRebuild,
                    UseRvCard = j.useRvCard,
                    MaxItemReform = j.maxItemReform,
                };
                // Box counts below 1 are raised to 1, so an entry always gives at least one item.
                if (j.box != null && j.box.Length > 0)
                {
                    var list = new Item.BoxEntry[j.box.Length];
                    for (int i = 0; i < j.box.Length; i++)
                    {
                        list[i].MainId = j.box[i].mainId;
                        list[i].SubId = j.box[i].subId;
                        list[i].Count = Mathf.Max(1, j.box[i].count);
                    }
                    item.Box = list;
                }
                // Random box rates are copied as given; RandomBoxEntry.Count is left at 0.
                if (j.randomBox != null && j.randomBox.Length > 0)
                {
                    var list = new Item.RandomBoxEntry[j.randomBox.Length];
                    for (int i = 0; i < j.randomBox.Length; i++)
                    {
                        list[i].MainId = j.randomBox[i].mainId;
                        list[i].SubId = j.randomBox[i].subId;
                        list[i].Rate = j.randomBox[i].rate;
                    }
                    item.RandomBox = list;
                }
                if (j.reqStats != null)
                {
                    item.ReqPow = j.reqStats.pow;
                    item.ReqStr = j.reqStats.str;
                    item.ReqSpi = j.reqStats.spi;
                    item.ReqDex = j.reqStats.dex;
                    item.ReqInt = j.reqStats.@int;
                    item.ReqSta = j.reqStats.sta;
                }
                // An expMultiple of 0 is treated as unset and keeps the default 1.
                if (j.expMultiple != 0f) item.ExpMultiple = j.expMultiple;
                if (j.itemSkill != null && j.itemSkill.present)
                {
                    item.SkillMainId = j.itemSkill.skillMainId;
                    item.SkillSubId = j.itemSkill.skillSubId;
                    item.SkillTarget = j.itemSkill.target;
                    item.SkillOccurRate = j.itemSkill.occurRate;
                }
                // Only a present drug block sets PileMax, so non-drug rows keep PileMax 1 until a
                // later rule changes it; pileMax 0 becomes 1.
                if (j.drug != null && j.drug.present)
                {
                    item.DrugId = j.drug.drugId;
                    item.Drug = j.drug.drug;
                    item.CureVolume = j.drug.cureVolume;
                    item.Ratio = j.drug.ratio;
                    item.PileMax = Mathf.Max(1, j.drug.pileMax);
                    item.Instant = j.drug.instant;
                    item.TimeLimitSec = j.drug.timeLimitSec;
                }
                if (j.grinding != null && j.grinding.present)
                {
                    item.GrinderType = j.grinding.grinderType;
                    item.GrindType = j.grinding.type;
                    item.GrindClass = j.grinding.@class;
                    item.GrindOptionFile = j.grinding.optionFile ?? "";
                }
                // A type 5 row with suit slotId set to SuitHandheld becomes an arrow-type item
                // with the handheld suit kind, so IsWearable and IsAmmunition accept it even when
                // the suit block is not present.
                if (item.TypeId == 5 && j.suit != null && j.suit.slotId == SuitHandheld)
                {
                    item.TypeId = TypeArrow;
                    item.SuitSlot = SuitHandheld;
                }
                // A present suit block sets SuitSlot from slotId, replacing anything set by the
                // step above, and copies combat values; resists, addons and effects are copied
                // only where given.
                if (j.suit != null && j.suit.present)
                {
                    item.SuitSlot = j.suit.slotId;
                    item.ReModel = j.suit.reModel;
                    item.DamageMin = j.suit.damageMin;
                    item.DamageMax = j.suit.damageMax;
                    item.Defense = j.suit.defense;
                    item.HitRate = j.suit.hitRate;
                    item.AvoidRate = j.suit.avoidRate;
                    item.AttackType = j.suit.attackType;
                    item.AttRange = j.suit.attRange;
                    item.HandFlags = j.suit.handFlags;
                    item.ReqSp = j.suit.reqSp;
                    item.SuitState = j.suit.suitState;
                    if (j.suit.resist != null)
                    {
                        item.ResistFire = j.suit.resist.fire;
                        item.ResistIce = j.suit.resist.ice;
                        item.ResistElectric = j.suit.resist.electric;
                        item.ResistPoison = j.suit.resist.poison;
                        item.ResistSpirit = j.suit.resist.spirit;
                    }
                    if (j.suit.addons != null && j.suit.addons.Length > 0)
                    {
                        var addons = new Item.Addon[j.suit.addons.Length];
                        for (int i = 0; i < addons.Length; i++)
                        {
                            addons[i].Type = j.suit.addons[i].type;
                            addons[i].Value = j.suit.addons[i].value;
                        }
                        item.Addons = addons;
                    }
                    if (j.suit.blow != null && j.suit.blow.type != 0)
                        item.StateBlow = new Item.Blow { Type = j.suit.blow.type, Rate = j.suit.blow.rate, Life = j.suit.blow.life, Var1 = j.suit.blow.var1, Var2 = j.suit.blow.var2 };
                    if (j.suit.variate != null && j.suit.variate.type != 0)
                        item.SpecialRate = new Item.Variate { Type = j.suit.variate.type, Value = j.suit.variate.value };
                    if (j.suit.volume != null && j.suit.volume.type != 0)
                        item.SpecialVolume = new Item.Variate { Type = j.suit.volume.type, Value = j.suit.volume.value };
                }
                ById[Key(item.MainId, item.SubId)] = item;
            }
        }

        /// <summary>
        /// Text and wear files for one costume set; each piece array is indexed by piece 0 to 4 in
        /// the order head, upper, lower, hand, foot.
        /// </summary>
        private sealed class CostumeSet
        {
            public readonly string Key, Th, En;
            public readonly string[] PieceTh, PieceEn, Male, Female;
            public CostumeSet(string key, string th, string en, string[] pieceTh,
                string[] pieceEn, string[] male, string[] female)
            {
                Key = key; Th = th; En = en; PieceTh = pieceTh;
                PieceEn = pieceEn; Male = male; Female = female;
            }
        }
        /// <summary>
        /// One fashion weapon: BaseSid is the first of its three 900 sub ids, TplSid the 127
        /// template sub, M and W the two normal wear files, and ExM and ExW the optional Ex files.
        /// </summary>
        private sealed class FashionWeapon
        {
            public readonly int BaseSid, TplSid;
            public readonly string Key, Th, En, M, W, ExM, ExW;
            public FashionWeapon(int baseSid, string key, string th, string en, int tplSid,
                string m, string w, string exM = null, string exW = null)
            { BaseSid = baseSid; Key = key; Th = th; En = en; TplSid = tplSid; M = m; W = w; ExM = exM; ExW = exW; }
        }
    }
}
