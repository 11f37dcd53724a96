/*
 * Holds the local player's pet state and the scene views of every pet nearby. Handle routes each
 * inbound pet message by type to a parser. The parser walks the payload with the Read* helpers and
 * a shared cursor, and drops the message if any read runs short. Successful parses update the
 * static properties, the Facts and Accessories arrays and the views dictionary, then raise Changed
 * or a reply-specific event for dialogs. Outbound methods encode requests with
 * RanVehicleClient.Writer and pass them to Send. OnWorldAttached, Reset and ClearViews decide
 * which state survives a world re-attach or a character switch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Client-side state and network messages for the player's pet and the pets seen nearby.</summary>
    public static class RanPetClient
    {
        /// <summary>
        /// Set from the info record, and replaced by a successful rename whose id matches
        /// PetGaeaId; Reset returns it to empty.
        /// </summary>
        public static string Name { get; private set; } = string.Empty;
        /// <summary>
        /// HandleInfo falls back to 15 when the record carries zero or a negative speed, so a pet
        /// view never gets a non-moving speed.
        /// </summary>
        public static float WalkSpeed { get; private set; } = 15f;
        /// <summary>
        /// The same fallback applies here: a non-positive run speed in the record becomes 35.
        /// </summary>
        public static float RunSpeed { get; private set; } = 35f;
        /// <summary>
        /// A non-positive max fullness from the server becomes 1000, so UI code can divide by this
        /// value.
        /// </summary>
        public static int MaxFull { get; private set; } = 1000;
        /// <summary>
        /// Number of open active-skill slots, always clamped to 1..MaxSkillSlots; CheckSkillChange
        /// rejects any slot index at or above it.
        /// </summary>
        public static int MaxSkillSlot { get; private set; } = 1;
        /// <summary>
        /// Equipped skill per active slot, with (-1, -1) meaning empty; both entries are
        /// overwritten together by each info record and read by the duplicate check in
        /// CheckSkillChange.
        /// </summary>
        public static readonly (int mid, int sid)[]        Active  = { (-1, -1), (-1, -1) };
        /// <summary>
        /// Learned skills with their chance value; HandleInfo clears the list and refills it from
        /// the record, so it always mirrors the latest info message.
        /// </summary>
        public static readonly List<(int mid, int sid, short chance)> Learned = new List<(int, int, short)>();
        /// <summary>
        /// Live effect of each active slot, written by index from NET_MSG_PET_SKILL_FACT; pickup
        /// flags and regen rates are computed from these two entries.
        /// </summary>
        public static readonly SkillFact[]                 Facts   = { new SkillFact(), new SkillFact() };

        /// <summary>
        /// The mob the pet is dressed as while a skin pack runs; -1 when none, as set by
        /// SetSkinState.
        /// </summary>
        public static int    SkinMobMid { get; private set; } = -1;
        public static int    SkinMobSid { get; private set; } = -1;
        /// <summary>
        /// Model scale for the skin; values at or below zero become 1.
        /// </summary>
        public static float  SkinScale  { get; private set; } = 1f;

        /// <summary>Name of the active skin pack.</summary>
        public static string SkinName   { get; private set; } = string.Empty;

        /// <summary>Accessories in the worn slots, or null when empty.</summary>
        public static readonly Network.GameSession.OwnedItem?[] Accessories = new Network.GameSession.OwnedItem?[AccSlots];
        /// <summary>
        /// Card-content cache keyed by card guid, filled only by HandleCardInfoFb and emptied on
        /// each own-pet info record and on Reset.
        /// </summary>
        private static readonly Dictionary<long, CardInfo> cardInfos = new Dictionary<long, CardInfo>();

        /// <summary>One fact slot: the skill (mid/sid, -1 if unset) and what it does.</summary>
        public sealed class SkillFact
        {
            /// <summary>
            /// Mid below zero marks the slot unset; Type is compared against the For* effect
            /// constants, and Var is the effect amount read by MaxOf and FactEffectText.
            /// </summary>
            public int   Mid = -1, Sid = -1, Type;
            public float Var, Age;
            public bool  IsSet    => Mid >= 0;

            /// <summary>True for a pickup skill type.</summary>
            public bool  IsPickup => IsSet && (Type >= ForGetAllItems && Type <= ForGetStone
                                               || Type == ForGetQBox || Type == ForGetMaterials);

            /// <summary>Pickup filter bit for a pickup skill type, else 0.</summary>
            public int   PickupFlag
            {
                // Maps each pickup type to its own Pick* bit; for example Type 22 (ForGetMoney)
                // gives PickMoney, 8, and any non-pickup type gives 0.
                get
                {
                    // An unset slot contributes nothing, whatever stale Type it still holds.
                    if (!IsSet) return 0;
                    switch (Type)
                    {
                        case ForGetAllItems:  return PickAll;
                        case ForGetRareItems: return PickRare;
                        case ForGetPotions:   return PickPotion;
                        case ForGetMoney:     return PickMoney;
                        case ForGetStone:     return PickStone;
                        case ForGetQBox:      return PickQBox;
                        case ForGetMaterials: return PickMaterial;
                        default:              return 0;
                    }
                }
            }
        }

        /// <summary>A pet card's contents, cached per guid.</summary>
        public sealed class CardInfo
        {
            /// <summary>
            /// Taken from the first eight bytes of the reply, before any other field is read.
            /// </summary>
            public long   Guid;
            /// <summary>
            /// The server's success byte; the record is still cached when this is false.
            /// </summary>
            public bool   Ok;
            public int    PetDbNum, PetType, Full, MaxFull, MaxSlot;
            public string Name = string.Empty;
            public readonly List<(int mid, int sid)> Learned = new List<(int, int)>();
            public readonly (int mid, int sid)[]     Active  = { (-1, -1), (-1, -1) };
            public short  Style, Color;
            /// <summary>
            /// Raw remaining seconds as received, not converted to an end time the way the own
            /// pet's skin is.
            /// </summary>
            public int    SkinMid = -1, SkinSid = -1, SkinSecondsLeft;
        }

        /// <summary>
        /// Raised after the cache entry is stored, so a handler can read the data straight away
        /// through CardInfoOf(guid).
        /// </summary>
        public static event Action<long> CardInfoReceived;

        /// <summary>
        /// Character number the pet state was last loaded for; OnWorldAttached compares it with the
        /// session to decide on a full Reset.
        /// </summary>
        private static int ownerChaNum;

        /// <summary>True for a successful style or colour change.</summary>
        public static bool IsLookOk(int fb) => fb == LookFbOk || fb == LookFbColorOk;

        /// <summary>Suit → accessory slot, or -1.</summary>
        public static int AccSlotOfSuit(int suit)
        {
            // Suits map onto slots by offset from SuitPetA: suit 9 gives slot 0, suit 10 gives
            // slot 1, and suits 8 or 11 give -1.
            int s = suit - SuitPetA;
            return s >= 0 && s < AccSlots ? s : -1;
        }

        /// <summary>The accessory currently worn in a suit slot, or null.</summary>
        public static Network.GameSession.OwnedItem? AccessoryInSuit(int suit)
        {
            // An unknown suit returns null, the same as an empty slot.
            int slot = AccSlotOfSuit(suit);
            return slot >= 0 ? Accessories[slot] : null;
        }

        /// <summary>Last NET_MSG_PET_CARD_INFO_FB for that card guid, or null if not asked / failed.</summary>
        public static CardInfo CardInfoOf(long cardGuid)
            => cardInfos.TryGetValue(cardGuid, out var c) ? c : null;

        /// <summary>
        /// Database number of the own pet; HandleFoodFb only applies fullness when the reply's
        /// number matches this.
        /// </summary>
        public static int    PetDbNum  { get; private set; }
        /// <summary>
        /// Zero when no pet is out; HasPet and every outbound move or emote request key off this
        /// id.
        /// </summary>
        public static int    PetGaeaId { get; private set; }
        public static int    PetType   { get; private set; }
        public static int    CrowMid   { get; private set; }
        public static int    CrowSid   { get; private set; }
        /// <summary>
        /// Style and colour are replaced by the info record and by a successful change-look reply.
        /// </summary>
        public static short  Style     { get; private set; }
        public static short  Color     { get; private set; }

        /// <summary>
        /// Current fullness; set by info, NET_MSG_PET_FULL and a successful feed, and compared with
        /// MinFull for hunger.
        /// </summary>
        public static int    Full      { get; private set; }
        /// <summary>
        /// Stored on every UseCard call, zero included, and used by the single-argument
        /// UseDualSkillCard.
        /// </summary>
        public static long   CardGuid     { get; private set; }  // remembered summon card for re-summon
        /// <summary>Card of the last summon, kept after unsummon.</summary>
        public static long   LastCardGuid { get; private set; }
        /// <summary>
        /// The server's sad flag only; the view's sad look also turns on when the pet is hungry.
        /// </summary>
        public static bool   Sad        { get; private set; }
        /// <summary>Time.time when the active skin pack ends, 0 = none.</summary>
        public static float  SkinEndsAt { get; private set; }

        /// <summary>
        /// Taken from a byte in the optional trailing block of the info record; 0 when that block
        /// is missing.
        /// </summary>
        public static int StyleNum { get; private set; }
        public static bool ChangeableColor { get; private set; }
        /// <summary>
        /// A record with gaea id 0 means the pet was put away, so this turns false.
        /// </summary>
        public static bool HasPet => PetGaeaId > 0;
        /// <summary>
        /// Strictly below MinFull: Full 9 is hungry, Full 10 is not.
        /// </summary>
        public static bool IsHungry => Full < MinFull;

        /// <summary>Raised whenever the pet state changes.</summary>
        public static event Action Changed;

        // The card/food/rename dialogs subscribe to these; fb/state is a byte.
        public static event Action<int> CardFb;
        /// <summary>
        /// Arguments are result and the fullness value from the reply.
        /// </summary>
        public static event Action<int, int> FoodFb;
        /// <summary>
        /// Arguments are result, pet database number and skill id, passed on unchanged.
        /// </summary>
        public static event Action<int, int, int> LearnFb;
        /// <summary>
        /// Raised only when the reply's id matches PetGaeaId.
        /// </summary>
        public static event Action<int, string> RenameFb;
        /// <summary>
        /// Arguments are result and the suit byte from the reply.
        /// </summary>
        public static event Action<int, int> AccFb;
        /// <summary>
        /// Arguments are result and the pet name after RanLocaleText.CrowName has localised it.
        /// </summary>
        public static event Action<int, string> SkinFb;
        /// <summary>
        /// Arguments are result and the second byte of the reply.
        /// </summary>
        public static event Action<int, int> LookFb;

        // Card-use failures.
        public const int CardFbOk             = 0;
        /// <summary>
        /// CardFbText maps each of these to a text key; the negative codes and Fail fall through to
        /// its default key.
        /// </summary>
        public const int CardFbFail           = 1;
        public const int CardFbInvalidCard    = 2;
        public const int CardFbNoItem         = 3;
        public const int CardFbNotEnoughFull  = 4;
        public const int CardFbInvalidZone    = 5;
        public const int CardFbNoData         = 6;
        public const int CardFbActionLimit    = 7;
        public const int CardFbTimeDelay      = 8;
        /// <summary>Summon refused because of an activity in progress.</summary>
        public const int CardFbErrActivity    = -2;
        /// <summary>Summon refused for lack of contribution.</summary>
        public const int CardFbErrContribution= -3;

        // Food-feed failures.
        public const int FoodFbOk          = 0;
        /// <summary>
        /// Only FoodFbOk lets HandleFoodFb update Full; every other code is just passed on through
        /// FoodFb.
        /// </summary>
        public const int FoodFbFail        = 1;
        public const int FoodFbInvalidFood = 2;
        public const int FoodFbInvalidCard = 3;
        public const int FoodFbDbOk        = 4;
        public const int FoodFbDbFail      = 5;

        // Learn-skill outcomes.
        public const int LearnFbFail    = 0;
        public const int LearnFbOk      = 1;
        public const int LearnFbNoItem  = 2;
        public const int LearnFbBadItem = 3;
        public const int LearnFbAlready = 4;

        // Nickname outcomes.
        public const int RenameFbFail      = 0;
        public const int RenameFbOk        = 1;
        public const int RenameFbNoItem    = 2;
        public const int RenameFbBadItem   = 3;
        public const int RenameFbLength    = 4;
        public const int RenameFbDuplicate = 6;
        public const int RenameFbThaiChar  = 7;
        public const int RenameFbBadName   = 9;

        // Pet skill effect types.
        public const int ForGetAllItems = 19;
        public const int ForGetRareItems = 20;
        public const int ForGetPotions = 21;
        public const int ForGetMoney = 22;
        public const int ForGetStone = 23;
        public const int ForHeal = 24;
        public const int ForSupport = 25;
        public const int ForBackupAtk = 26;
        public const int ForBackupDef = 27;
        public const int ForAutoMedison = 28;
        public const int ForProtectItems = 29;
        /// <summary>Mystery boxes.</summary>
        public const int ForGetQBox = 33;
        /// <summary>Crafting material drops.</summary>
        public const int ForGetMaterials = 34;

        // State bits.
        public const int ActRun = 0x0001;
        public const int ActRunPickupItem = 0x0002;
        public const int ActRunClosely = 0x0004;

        // Skill-slot expansion outcomes (request/reply two-byte payload).
        public const int MaxSkillSlots = 2;
        public const int SlotFbOk         = 0;
        public const int SlotFbFail       = 1;
        public const int SlotFbBadItem    = 2;
        public const int SlotFbInvalidCard = 3;
        public const int SlotFbNoItem     = 3;
        public const int SlotFbAlready    = 4;
        public const int SlotFbNotActive  = 5;
        public const int SlotFbNoPet      = 5;

        // Pet outfit — request/reply two-byte payload.
        public const int SkinFbFail     = 0;
        /// <summary>
        /// SkinFbOk and SkinFbEnd are the two codes that change skin state in HandleSkinFb.
        /// </summary>
        public const int SkinFbPetCardFail = 1;
        public const int SkinFbOk       = 2;
        public const int SkinFbEnd      = 3;
        public const int SkinFbNoPet    = 100;

        // Change-look request/reply.
        public const int LookFbFail      = 0;
        /// <summary>
        /// IsLookOk accepts this value and LookFbColorOk; every other code leaves style and colour
        /// untouched.
        /// </summary>
        public const int LookFbOk        = 1;
        public const int LookFbColorOk   = 2;
        public const int LookFbNoItem    = 3;
        public const int LookFbBadItem   = 4;
        public const int LookFbUnchangeable = 5;
        public const int LookFbCoolTime  = 6;
        public const int LookFbSkinPack  = 7;
        public const int LookFbNoPet     = 100;

        // Worn-accessory request/reply.
        public const int AccFbFail      = 0;
        public const int AccFbOk        = 1;
        public const int AccFbNoMatch   = 2;   // suit does not match the pet type
        public const int AccFbInvalidItem = 3; // not a pet suit
        public const int AccFbNoPet     = 100;

        // A pet's suit kinds.
        public const int SuitPetA = 9;
        public const int SuitPetB = 10;
        /// <summary>
        /// Sets the size of Accessories and of the per-slot loops, so the valid suits are SuitPetA
        /// up to SuitPetA + AccSlots - 1.
        /// </summary>
        public const int AccSlots = 2;

        // Equip-skill outcomes.
        public const int SkillChangeFbOk        = 0;
        public const int SkillChangeFbNoPet     = 1;
        public const int SkillChangeFbSlotClosed= 2;
        public const int SkillChangeFbNotLearned= 3;
        public const int SkillChangeFbDuplicated= 4;

        // Follow distances.
        public const float RunArea = 60f;
        public const float WalkArea = 40f;
        public const float OwnerDistance = 20f;
        // Below this fullness the pet counts as hungry.
        public const int MinFull = 10;

        // Pickup filter bits, one per pickup skill type.
        public const int PickAll    = 1 << 0;
        public const int PickRare   = 1 << 1;
        public const int PickPotion = 1 << 2;
        public const int PickMoney  = 1 << 3;
        public const int PickStone  = 1 << 4;
        public const int PickQBox     = 1 << 5;
        public const int PickMaterial = 1 << 6;

        /// <summary>
        /// Parent of every pet GameObject; the Root getter creates it when first needed.
        /// </summary>
        private static Transform root;
        /// <summary>
        /// Views keyed by pet gaea id; an entry can outlive its destroyed object, which is why
        /// ViewOf also checks for null.
        /// </summary>
        private static readonly Dictionary<int, RanPetView> views = new Dictionary<int, RanPetView>();

        /// <summary>The view of a pet, or null.</summary>
        public static RanPetView ViewOf(int petGaeaId)
            => views.TryGetValue(petGaeaId, out var view) && view != null ? view : null;

        /// <summary>Your own pet's view, once it is out.</summary>
        public static RanPetView MyView => HasPet ? ViewOf(PetGaeaId) : null;

        /// <summary>
        /// True when at least one of the two slots holds a pickup skill; unset slots never count.
        /// </summary>
        public static bool AnyPickupSkill =>
            Facts[0].IsPickup || Facts[1].IsPickup;

        /// <summary>Pickup bits of every equipped pickup skill (dual-slot aggregate).</summary>
        public static int PickupFlags => Facts[0].PickupFlag | Facts[1].PickupFlag;

        /// <summary>
        /// HP regen is the larger Var of any heal or support fact; heal 0.02 and support 0.01 give
        /// 0.02.
        /// </summary>
        public static float RegenRateHp => MaxOf(ForHeal, ForSupport);
        /// <summary>
        /// MP and SP regen come only from support facts, so a heal-only pet gives 0 here.
        /// </summary>
        public static float RegenRateMp => MaxOf(ForSupport, -1);
        public static float RegenRateSp => MaxOf(ForSupport, -1);
        /// <summary>
        /// False unless some matching fact has a positive Var.
        /// </summary>
        public static bool AnyRegenSkill => RegenRateHp > 0f || RegenRateMp > 0f || RegenRateSp > 0f;

        /// <summary>
        /// Starts from 0, so negative Vars are ignored and no match returns 0; a typeB below zero
        /// turns the second match off.
        /// </summary>
        private static float MaxOf(int typeA, int typeB = -1)
        {
            float best = 0f;
            foreach (var f in Facts)
                if (f.IsSet && (f.Type == typeA || (typeB >= 0 && f.Type == typeB)) && f.Var > best)
                    best = f.Var;
            return best;
        }

        /// <summary>Plain-text effect of one fact.</summary>
        public static string FactEffectText(SkillFact f)
        {
            // Null or unset facts give an empty string, so callers can show the result without
            // checking.
            if (f == null || !f.IsSet) return string.Empty;
            switch (f.Type)
            {
                // Regen types show Var as a percentage through Pct, while attack and defence
                // bonuses show Var directly through Num.
                case ForHeal:        return Tr.F("ฟื้นฟู HP {0}% ต่อวินาที", Pct(f.Var));
                case ForSupport:     return Tr.F("ฟื้นฟู HP/MP/SP {0}% ต่อวินาที", Pct(f.Var));
                case ForBackupAtk:   return Tr.F("พลังโจมตี +{0}%", Num(f.Var));
                case ForBackupDef:   return Tr.F("พลังป้องกัน +{0}%", Num(f.Var));
                case ForAutoMedison: return Tr.T("กินยาให้อัตโนมัติเมื่อเลือดต่ำ");
                case ForProtectItems:return Tr.T("กันของหล่นตอนตาย");
                case ForGetAllItems: return Tr.T("เก็บของที่ตกทุกอย่างให้");
                case ForGetRareItems:return Tr.T("เก็บของหายากให้");
                case ForGetPotions:  return Tr.T("เก็บยาให้");
                case ForGetMoney:    return Tr.T("เก็บเงินให้");
                case ForGetStone:    return Tr.T("เก็บหินให้");
                case ForGetQBox:     return Tr.T("เก็บกล่องปริศนาให้");
                case ForGetMaterials:return Tr.T("เก็บวัตถุดิบให้");
                default:             return string.Empty;
            }
        }

        /// <summary>Short label for the menu.</summary>
        public static string ShortEffectText(int basicType)
        {
            // Works from a bare type, so it can label a skill that is not equipped; unknown types
            // give an empty string.
            switch (basicType)
            {
                case ForHeal:        return Tr.T("ฟื้นฟู HP");
                case ForSupport:     return Tr.T("ฟื้นฟู HP/MP/SP");
                case ForBackupAtk:   return Tr.T("เสริมพลังโจมตี");
                case ForBackupDef:   return Tr.T("เสริมพลังป้องกัน");
                case ForAutoMedison: return Tr.T("กินยาเอง");
                case ForProtectItems:return Tr.T("กันของหล่น");
                case ForGetAllItems: return Tr.T("เก็บของตก");
                case ForGetRareItems:return Tr.T("เก็บของหายาก");
                case ForGetPotions:  return Tr.T("เก็บยาฟื้นพลัง");
                case ForGetMoney:    return Tr.T("เก็บเงินที่ตก");
                case ForGetStone:    return Tr.T("เก็บหิน");
                case ForGetQBox:     return Tr.T("เก็บกล่องปริศนา");
                case ForGetMaterials:return Tr.T("เก็บวัตถุดิบ");
                default:             return string.Empty;
            }
        }

        /// <summary>
        /// Scales a fraction to a percentage: 0.05 gives "5" and 0.025 gives "2.5".
        /// </summary>
        private static string Pct(float rate) => Num(rate * 100f);

        /// <summary>
        /// Whole values print without decimals and other values with up to two; 3.0 gives "3" and
        /// 1.5 gives "1.5".
        /// </summary>
        private static string Num(float v)
        {
            return Mathf.Approximately(v, Mathf.Round(v))
                ? Mathf.RoundToInt(v).ToString()
                : v.ToString("0.##");
        }

        /// <summary>
        /// Created on first use and created again if the old object was destroyed, since Unity's
        /// null check covers destroyed objects.
        /// </summary>
        private static Transform Root
        {
            get
            {
                if (root == null)
                {
                    var go = new GameObject("Pets");
                    // Placed under the world network object when one exists, otherwise at scene
                    // root; false keeps local coordinates.
                    if (WorldNet.Instance != null) go.transform.SetParent(WorldNet.Instance.transform, false);
                    root = go.transform;
                }
                return root;
            }
        }

        // ---- inbound: message routing ----

        /// <summary>
        /// Handles a pet NET_MSG_PET_* message; returns false when the type is not a pet message.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            // Returns true for every pet message type, even when the payload is too short to use,
            // so the caller stops looking; false lets it try other handlers.
            switch (msgType)
            {
                case (uint)NetMsgType.NET_MSG_PET_CARD_USE_FB:   // {result:1}
                    // A reply with no bytes is consumed without raising CardFb.
                    if (payload != null && payload.Length >= 1) CardFb?.Invoke(payload[0]);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_INFO:          // {PetInfoEntry record}
                    HandleInfo(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_SPAWN_BRD:     // {pet gaeaId, ownerNum, record}
                    HandleSpawn(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_DESPAWN_BRD:   // {pet gaeaId}
                    HandleDespawn(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_MOVE_BRD:      // {petGaeaId, state:0 stop|1 run, cur xyz, tar xyz, stateFlags:4}
                    HandleMoveBrd(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_FULL:          // {newFull int}
                    // Applied to the own pet whether or not one is out; RefreshSad then updates
                    // the view if it exists.
                    if (payload != null && payload.Length >= 4)
                    {
                        Full = BitConverter.ToInt32(payload, 0);
                        RefreshSad();
                        Changed?.Invoke();
                    }
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_GIVE_FOOD_FB:  // {result:1, petDBNum int, full int}
                    HandleFoodFb(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_LEARN_SKILL_FB:// {result:1, petDBNum int, skill id int}
                    HandleLearnFb(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_SKILL_FACT:    // {idx:2, mid int, sid int, type:1, var float, age float}
                    HandleSkillFact(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_RENAME_FB:     // {result:1, pet id int, name:str}
                    HandleRenameFb(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_COLOR_STYLE_BRD:// {petGaeaId int, style:2, color:2}
                    HandleLookBrd(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_SAD:           // {petGaeaId, isSad:1}
                    HandleSad(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_FUNNY_BRD:     // {petGaeaId int, funny:2}
                    HandleFunnyBrd(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_JUMP:          // {petGaeaId int, xyz float}  teleport, not a move
                    HandleJump(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_SKILL_SLOT_EXPANSION_FB: // {result:1, values:1}
                    HandleSlotFb(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_SKIN_PACK_FB:  // {petGaeaId, result:1, mid, sid, scale, time, name}
                    HandleSkinFb(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_CARD_INFO_FB:  // {guid:8, ok:1, record:PetInfoEntry}
                    HandleCardInfoFb(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_COLOR_STYLE_FB:// {result:1, stateMove:1, style:2, color:2}
                    HandleLookFb(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_ACC_FB:        // {result:1, suit:1, applied:1, item?}
                    HandleAccFb(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_ACC_BRD:       // {petGaeaId:4, suit:1, itemMid:4, itemSid:4}
                    HandleAccBrd(payload);
                    return true;

                case (uint)NetMsgType.NET_MSG_PET_CHANGE_ACTIVE_SKILL_FB: // {result:1, slot:1, mid int, sid int}
                    HandleSkillChangeFb(payload);
                    return true;

                default:
                    return false;
            }
        }

        // ---- inbound ----

        private static void HandleInfo(byte[] p)
        {
            // Fields are read in wire order with one cursor; if any field in this fixed header is
            // short, the method returns before changing any state.
            int at = 0;
            if (!ReadInt(p, ref at, out var petDbNum)
                || !ReadInt(p, ref at, out var petGaeaId)
                || !ReadInt(p, ref at, out var ownerNum)
                || !ReadStr(p, ref at, out var petName)
                || !ReadByte(p, ref at, out var petType)
                || !ReadInt(p, ref at, out var crowMid)
                || !ReadInt(p, ref at, out var crowSid)
                || !ReadShort(p, ref at, out var style)
                || !ReadShort(p, ref at, out var color)
                || !ReadFloat(p, ref at, out var walkSpeed)
                || !ReadFloat(p, ref at, out var runSpeed)
                || !ReadInt(p, ref at, out var full)
                || !ReadInt(p, ref at, out var maxFull)
                || !ReadByte(p, ref at, out var maxSkillSlot))
            {
                return;
            }

            // One (mid, sid) pair per slot; a short read leaves Active unchanged.
            var active = new (int, int)[MaxSkillSlots];
            for (int i = 0; i < MaxSkillSlots; ++i)
            {
                if (!ReadInt(p, ref at, out var am) || !ReadInt(p, ref at, out var asid)) return;
                active[i] = (am, asid);
            }

            // The count is a single byte, so at most 255 learned entries follow, each 10 bytes.
            if (!ReadByte(p, ref at, out var learnedCount)) return;
            var learned = new List<(int, int, short)>();
            for (int i = 0; i < learnedCount; ++i)
            {
                if (!ReadInt(p, ref at, out var lm) || !ReadInt(p, ref at, out var lsid) || !ReadShort(p, ref at, out var ch))
                    return;
                learned.Add((lm, lsid, ch));
            }

            // Spawn position for the own view; a missing coordinate aborts the whole update.
            if (!ReadFloat(p, ref at, out var x) || !ReadFloat(p, ref at, out var y) || !ReadFloat(p, ref at, out var z))
                return;
            // The sad and skin block is optional: if any read in it fails, every field is reset to
            // its default, so a record that ends after the position still applies, with no skin
            // and not sad.
            bool sad = false;
            int sMid = -1, sSid = -1, sLeft = 0;
            float sScale = 1f;
            byte sWish = 0, sChg = 0;
            if (!ReadByte(p, ref at, out var sadByte) || !ReadInt(p, ref at, out sMid) || !ReadInt(p, ref at, out sSid)
                || !ReadFloat(p, ref at, out sScale) || !ReadInt(p, ref at, out sLeft)
                || !ReadByte(p, ref at, out sWish) || !ReadByte(p, ref at, out sChg))
            {
                sMid = sSid = -1; sScale = 1f; sLeft = 0; sWish = 0; sChg = 0; sadByte = 0;
            }
            sad = sadByte != 0;
            // Each slot is a presence byte followed, when set, by an item record; any failure
            // clears accsOk, and Accessories then keeps its previous contents.
            var accs = new Network.GameSession.OwnedItem?[AccSlots];
            bool accsOk = true;
            for (int i = 0; i < AccSlots && accsOk; ++i)
            {
                if (!ReadByte(p, ref at, out var has)) { accsOk = false; break; }
                if (has == 0) { accs[i] = null; continue; }
                if (WorldNet.TryReadItemRecord(p, ref at, -1, out var acc)) accs[i] = acc;
                else accsOk = false;
            }

            // Saved before the overwrite, so the view of a pet that was just put away can still be
            // found and removed.
            int prevGaeaId = PetGaeaId;

            PetDbNum = petDbNum;
            PetGaeaId = petGaeaId;
            Name = petName;
            PetType = petType;
            CrowMid = crowMid;
            CrowSid = crowSid;
            Style = style;
            Color = color;
            WalkSpeed = walkSpeed > 0 ? walkSpeed : 15f;
            RunSpeed = runSpeed > 0 ? runSpeed : 35f;
            Full = full;
            MaxFull = maxFull > 0 ? maxFull : 1000;
            // A slot count of 0 becomes 1 and 5 becomes 2.
            MaxSkillSlot = Mathf.Clamp(maxSkillSlot, 1, MaxSkillSlots);
            Active[0] = active[0];
            Active[1] = active[1];
            Learned.Clear();
            Learned.AddRange(learned);
            // Card contents may have changed with the new record, so the cache is dropped and
            // later requests fill it again.
            cardInfos.Clear(); // owner contents for the new card; peeks rebuild them on demand

            Sad = sad;
            StyleNum = sWish;
            ChangeableColor = sChg != 0;
            // Skin timing is set before the no-pet branch, so it is refreshed even when the pet is
            // put away.
            SetSkinState(sMid, sSid, sScale, sLeft);

            // Gaea id 0 means no pet: the old view is destroyed, facts and accessories are
            // cleared, and no view is created.
            if (petGaeaId == 0)
            {
                if (prevGaeaId > 0) RemoveView(prevGaeaId);
                foreach (var f in Facts) { f.Mid = f.Sid = -1; f.Type = 0; }
                for (int i = 0; i < Accessories.Length; ++i) Accessories[i] = null;
                Changed?.Invoke();
                return;
            }

            // Accessories are replaced only when every slot parsed.
            if (accsOk) for (int i = 0; i < AccSlots; ++i) Accessories[i] = accs[i];

            // The own view is keyed by the session's character number and looks sad when the pet
            // is hungry or the server says sad.
            var view = EnsureView(petGaeaId, Network.GameSession.ChaNum, petName, crowMid, crowSid, new Vector3(x, y, z), IsHungry || sad);
            if (view != null)
            {
                view.WalkSpeed = WalkSpeed;
                view.RunSpeed = RunSpeed;
                view.SetSkin(sMid, sSid, sScale);
                view.SetLook(style, color);
                // An empty slot is sent to the view as -1/-1 so the view can remove any model it
                // shows there.
                if (accsOk) for (int i = 0; i < AccSlots; ++i)
                {
                    var ac = Accessories[i];
                    view.SetAccessory(i, ac.HasValue ? ac.Value.MainId : -1, ac.HasValue ? ac.Value.SubId : -1);
                }
                // Checked first so a repeated info record never stacks a second controller on the
                // same view.
                if (view.GetComponent<RanPetController>() == null)
                    view.gameObject.AddComponent<RanPetController>();
            }

            Changed?.Invoke();
        }

        /// <summary>
        /// Handles a spawn broadcast for any pet; the core fields are required, while the skin and
        /// accessory fields that follow are optional.
        /// </summary>
        private static void HandleSpawn(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out var petGaeaId)
                || !ReadInt(p, ref at, out var ownerNum)
                || !ReadStr(p, ref at, out var name)
                || !ReadInt(p, ref at, out var crowMid)
                || !ReadInt(p, ref at, out var crowSid)
                || !ReadShort(p, ref at, out var style)
                || !ReadShort(p, ref at, out var color)
                || !ReadFloat(p, ref at, out var x)
                || !ReadFloat(p, ref at, out var y)
                || !ReadFloat(p, ref at, out var z)
                || !ReadByte(p, ref at, out var sad))
            {
                return;
            }

            var view = EnsureView(petGaeaId, ownerNum, name, crowMid, crowSid, new Vector3(x, y, z), sad != 0);
            if (view == null) return;
            view.SetLook(style, color);
            // The skin applies only when all four skin fields are present; the remaining-time
            // value is read past but not stored.
            if (ReadInt(p, ref at, out var skinMid) && ReadInt(p, ref at, out var skinSid) && ReadFloat(p, ref at, out var skinScale)
                && ReadInt(p, ref at, out var skinRem))
                view.SetSkin(skinMid, skinSid, skinScale);

            // Reads one (mid, sid) pair per slot and stops at the first short pair. For the own
            // pet, a broadcast can only clear an owned accessory, since it carries no item record
            // to fill one in.
            for (int i = 0; i < AccSlots; ++i)
            {
                if (!ReadInt(p, ref at, out var accMid) || !ReadInt(p, ref at, out var accSid)) break;
                view.SetAccessory(i, accMid, accSid);
                if (petGaeaId == PetGaeaId && accMid < 0) Accessories[i] = null;
            }
        }

        private static void HandleDespawn(byte[] p)
        {
            // A payload shorter than an int is ignored; an unknown id only removes a missing key.
            if (p == null || p.Length < 4) return;
            RemoveView(BitConverter.ToInt32(p, 0));
        }

        private static void HandleMoveBrd(byte[] p)
        {
            // The flags are read before the owner check so a short payload is dropped the same way
            // for every pet.
            int at = 0;
            if (!ReadInt(p, ref at, out var petGaeaId)
                || !ReadByte(p, ref at, out var state)
                || !ReadFloat(p, ref at, out var curX)
                || !ReadFloat(p, ref at, out var curY)
                || !ReadFloat(p, ref at, out var curZ)
                || !ReadFloat(p, ref at, out var tarX)
                || !ReadFloat(p, ref at, out var tarY)
                || !ReadFloat(p, ref at, out var tarZ)
                || !ReadInt(p, ref at, out var stateFlags))
            {
                return;
            }

            var view = ViewOf(petGaeaId);
            if (view == null || view.IsOwner) return; // own pet is driven locally
            // A state of 0 means stop; the view gets the current and target positions together
            // with the flags.
            view.ApplyRemote(state == 0, new Vector3(curX, curY, curZ), new Vector3(tarX, tarY, tarZ), stateFlags);
        }

        private static void HandleFoodFb(byte[] p)
        {
            int at = 0;
            if (!ReadByte(p, ref at, out var result)
                || !ReadInt(p, ref at, out var petDbNum)
                || !ReadInt(p, ref at, out var full))
            {
                return;
            }

            // Fullness changes only on success for the pet that is out now; the event still
            // carries the server's value for every result.
            if (result == FoodFbOk && petDbNum == PetDbNum && HasPet)
            {
                Full = full;
                RefreshSad();
            }
            FoodFb?.Invoke(result, full);
            Changed?.Invoke();
        }

        private static void HandleLearnFb(byte[] p)
        {
            int at = 0;
            if (!ReadByte(p, ref at, out var result)
                || !ReadInt(p, ref at, out var petDbNum)
                || !ReadInt(p, ref at, out var skillId))
            {
                return;
            }

            // Nothing local changes here; subscribers get the raw result, pet number and skill id.
            LearnFb?.Invoke(result, petDbNum, skillId);
        }

        private static void HandleSkillFact(byte[] p)
        {
            int at = 0;
            // The slot index comes as a short; indices outside 0..MaxSkillSlots-1 are dropped
            // after parsing.
            if (!ReadShort(p, ref at, out var slot)
                || !ReadInt(p, ref at, out var mid)
                || !ReadInt(p, ref at, out var sid)
                || !ReadByte(p, ref at, out var type)
                || !ReadFloat(p, ref at, out var var)
                || !ReadFloat(p, ref at, out var age))
            {
                return;
            }
            if (slot < 0 || slot >= MaxSkillSlots) return;

            // Every field of the fact is overwritten, so a reply with mid -1 turns the slot's
            // pickup and regen effects off.
            var f = Facts[slot];
            f.Mid = mid;
            f.Sid = sid;
            f.Type = type;
            f.Var = var;
            f.Age = age;
            Changed?.Invoke();
        }

        private static void HandleRenameFb(byte[] p)
        {
            int at = 0;
            if (!ReadByte(p, ref at, out var result)
                || !ReadInt(p, ref at, out var petDbNum)
                || !ReadStr(p, ref at, out var name))
            {
                return;
            }

            // Only a successful reply renames; the view with the same id is renamed as well, so
            // nearby pets update too.
            if (result == RenameFbOk)
            {
                if (petDbNum == PetGaeaId) Name = name;
                var view = ViewOf(petDbNum);
                if (view != null) view.SetName(name);
            }
            // The dialog hears about every result, success or not, but only for the matching id.
            if (petDbNum == PetGaeaId) RenameFb?.Invoke(result, name);
            Changed?.Invoke();
        }

        private static void SetSkinState(int mid, int sid, float scale, int secondsLeft)
        {
            // A negative or 65535 mid, or no time left, clears the skin and restores scale 1.
            if (mid < 0 || mid == 65535 || secondsLeft <= 0)
            {
                SkinMobSid = SkinMobMid = -1;
                SkinScale = 1f;
                SkinEndsAt = 0f;
                return;
            }
            SkinMobMid = mid;
            SkinMobSid = sid;
            SkinScale = scale > 0f ? scale : 1f;
            // Stores an end time rather than a countdown; 600 seconds left at Time.time 100 gives
            // SkinEndsAt 700.
            SkinEndsAt = Time.time + secondsLeft;
        }

        public static int SkinSecondsLeft
        {
            get
            {
                if (!HasSkin) return 0;
                // Rounds up, so 12.3 seconds left shows as 13; an expired or missing skin gives 0.
                return Mathf.CeilToInt(SkinEndsAt - Time.time);
            }
        }

        /// <summary>
        /// Turns false once Time.time passes the end, even if no skin-end message arrives.
        /// </summary>
        public static bool HasSkin => SkinMobMid >= 0 && Time.time < SkinEndsAt;

        private static void HandleSad(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out var petGaeaId) || !ReadByte(p, ref at, out var sad)) return;

            // Only the own pet's flag is stored; other pets change only their view.
            if (petGaeaId == PetGaeaId) Sad = sad != 0;
            var view = ViewOf(petGaeaId);
            // The own view stays sad while the pet is hungry, even if the server clears the flag.
            if (view != null) view.SetSad(sad != 0 || (view.IsOwner && IsHungry));
            Changed?.Invoke();
        }

        private static void HandleFunnyBrd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out var petGaeaId) || !ReadShort(p, ref at, out var funny)) return;
            // Emotes for pets without a view are ignored.
            ViewOf(petGaeaId)?.PlayFunny(funny);
        }

        private static void HandleJump(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out var petGaeaId)
                || !ReadFloat(p, ref at, out var x)
                || !ReadFloat(p, ref at, out var y)
                || !ReadFloat(p, ref at, out var z))
            {
                return;
            }

            // Moves the view straight to the point rather than walking it there.
            ViewOf(petGaeaId)?.Teleport(new Vector3(x, y, z));
        }

        private static void HandleSlotFb(byte[] p)
        {
            // The reply is two raw bytes, result and slot count; anything shorter is ignored.
            if (p == null || p.Length < 2) return;
            int result = p[0];
            int values = p[1];
            // Only success changes the slot count, clamped as in HandleInfo, so 2 opens the second
            // slot.
            if (result == SlotFbOk) MaxSkillSlot = Mathf.Clamp(values, 1, MaxSkillSlots);
            SlotFb?.Invoke(result, values);
            Changed?.Invoke();
        }

        private static void HandleSkinFb(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out var petGaeaId)
                || !ReadByte(p, ref at, out var result)
                || !ReadInt(p, ref at, out var mid)
                || !ReadInt(p, ref at, out var sid)
                || !ReadFloat(p, ref at, out var scale)
                || !ReadInt(p, ref at, out var secondsLeft)
                || !ReadStr(p, ref at, out var petName))
            {
                return;
            }
            // The name is localised before the rest of the reply is used, so state and event both
            // see the localised form.
            petName = RanLocaleText.CrowName(petName);

            // Ok and End both pass mid, sid and scale to the view, which lets the end reply
            // restore the normal look.
            if (result == SkinFbOk || result == SkinFbEnd)
            {
                ViewOf(petGaeaId)?.SetSkin(mid, sid, scale);
                if (petGaeaId == PetGaeaId)
                {
                    SetSkinState(mid, sid, scale, secondsLeft);
                    // An end reply clears the pack name; a success reply stores it.
                    SkinName = result == SkinFbOk ? petName : string.Empty;
                }
            }
            // The dialog also hears replies with pet id 0, not only replies for the own pet.
            if (petGaeaId == PetGaeaId || petGaeaId == 0) SkinFb?.Invoke(result, petName);
            Changed?.Invoke();
        }

        private static void HandleLookFb(byte[] p)
        {
            int at = 0;
            if (!ReadByte(p, ref at, out var result)
                || !ReadByte(p, ref at, out var state)
                || !ReadShort(p, ref at, out var style)
                || !ReadShort(p, ref at, out var color))
            {
                return;
            }

            // Both a style success and a colour success copy both values from the reply into state
            // and the own view.
            if (IsLookOk(result))
            {
                Style = style;
                Color = color;
                MyView?.SetLook(style, color);
            }
            LookFb?.Invoke(result, state);
            Changed?.Invoke();
        }

        private static void HandleAccFb(byte[] p)
        {
            int at = 0;
            if (!ReadByte(p, ref at, out var result)
                || !ReadByte(p, ref at, out var suit)
                || !ReadByte(p, ref at, out var applied))
            {
                return;
            }
            Network.GameSession.OwnedItem? wn = null;
            // An item record follows only when applied is nonzero; otherwise wn stays null.
            if (applied != 0 && WorldNet.TryReadItemRecord(p, ref at, -1, out var aco)) wn = aco;
            int slot = AccSlotOfSuit(suit);
            // On success the slot takes the new item, or null when nothing was applied; an unknown
            // suit changes nothing but still raises AccFb.
            if (slot >= 0 && result == AccFbOk) Accessories[slot] = wn;
            AccFb?.Invoke(result, suit);
            Changed?.Invoke();
        }

        private static void HandleAccBrd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out var petGaeaId)
                || !ReadByte(p, ref at, out var suit)
                || !ReadInt(p, ref at, out var mid)
                || !ReadInt(p, ref at, out var sid))
            {
                return;
            }
            int slot = AccSlotOfSuit(suit);
            // Suits outside the accessory range are dropped before any view is touched.
            if (slot < 0) return;
            ViewOf(petGaeaId)?.SetAccessory(slot, mid, sid);
            // Other pets stop after the view update, so Changed fires only for the own pet.
            if (petGaeaId != PetGaeaId) return;
            if (mid < 0) Accessories[slot] = null;
            Changed?.Invoke();
        }

        private static void HandleSkillChangeFb(byte[] p)
        {
            int at = 0;
            if (!ReadByte(p, ref at, out var result) || !ReadByte(p, ref at, out var slot)) return;
            // Missing skill ids default to -1, so a short reply still reaches the dialog.
            if (!ReadInt(p, ref at, out var mid)) mid = -1;
            if (!ReadInt(p, ref at, out var sid)) sid = -1;
            SkillChangeFb?.Invoke(result, slot, mid, sid);
        }

        private static void HandleLookBrd(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out var petGaeaId) || !ReadShort(p, ref at, out var style) || !ReadShort(p, ref at, out var color))
                return;
            ViewOf(petGaeaId)?.SetLook(style, color);
        }

        /// <summary>Caches the contents of a pet card and raises CardInfoReceived.</summary>
        private static void HandleCardInfoFb(byte[] p)
        {
            int at = 0;
            // Nine bytes is the eight-byte guid plus the ok byte; anything shorter cannot be
            // parsed.
            if (p == null || p.Length < 9) return;
            long guid = BitConverter.ToInt64(p, 0);
            at = 8;
            var info = new CardInfo { Guid = guid };
            // Any short field up to the colour returns without caching or raising the event, so a
            // stale entry stays in place.
            if (!ReadByte(p, ref at, out var ok)
                || !ReadInt(p, ref at, out info.PetDbNum)
                || !ReadStr(p, ref at, out info.Name)
                || !ReadByte(p, ref at, out var petType)
                || !ReadInt(p, ref at, out info.Full)
                || !ReadInt(p, ref at, out info.MaxFull)
                || !ReadByte(p, ref at, out var slot)
                || !ReadByte(p, ref at, out var learnedCount))
            {
                return;
            }
            info.Ok = ok != 0;
            info.PetType = petType;
            info.MaxSlot = slot;
            for (int i = 0; i < learnedCount; ++i)
            {
                // Learned entries here are mid/sid pairs with no chance value, unlike the own
                // pet's list.
                if (!ReadInt(p, ref at, out var mid) || !ReadInt(p, ref at, out var sids)) return;
                info.Learned.Add((mid, sids));
            }
            for (int i = 0; i < MaxSkillSlots; ++i)
            {
                if (!ReadInt(p, ref at, out var amid) || !ReadInt(p, ref at, out var asid)) return;
                info.Active[i] = (amid, asid);
            }
            if (!ReadShort(p, ref at, out info.Style) || !ReadShort(p, ref at, out info.Color)) return;
            // Records without skin fields leave the skin unset.
            if (!ReadInt(p, ref at, out info.SkinMid) || !ReadInt(p, ref at, out info.SkinSid)
                || !ReadInt(p, ref at, out info.SkinSecondsLeft))
            {
                info.SkinMid = info.SkinSid = -1;
                info.SkinSecondsLeft = 0;
            }
            // Replaces any earlier entry for the same card.
            cardInfos[guid] = info;
            CardInfoReceived?.Invoke(guid);
        }

        /// <summary>
        /// Reuses an existing view by renaming it and snapping it to the new position; otherwise it
        /// creates a named GameObject under Root and registers it. The sad look is applied in both
        /// cases.
        /// </summary>
        private static RanPetView EnsureView(int gaeaId, int ownerChaNum, string name, int crowMid, int crowSid, Vector3 pos, bool sad)
        {
            var view = ViewOf(gaeaId);
            if (view == null)
            {
                var go = new GameObject($"Pet_{gaeaId}_{name}");
                go.transform.SetParent(Root, false);
                view = go.AddComponent<RanPetView>();
                view.Init(gaeaId, ownerChaNum, name, crowMid, crowSid, pos);
                views[gaeaId] = view;
            }
            else
            {
                view.SetName(name);
                view.Teleport(pos);
            }

            view.SetSad(sad);
            return view;
        }

        private static void RefreshSad()
        {
            // Touches only the own view; other pets' sad state comes only from broadcasts.
            var view = MyView;
            if (view != null) view.SetSad(IsHungry || Sad);
        }

        private static void RemoveView(int gaeaId)
        {
            // The key is removed even when its object was already destroyed, so the dictionary
            // does not keep dead entries.
            if (views.TryGetValue(gaeaId, out var pet) && pet != null) UnityEngine.Object.Destroy(pet.gameObject);
            views.Remove(gaeaId);
        }

        /// <summary>Resets the pet state when another character enters the world, and always drops the views.</summary>
        public static void OnWorldAttached()
        {
            // The same character re-entering keeps its pet state, and a different character starts
            // from Reset; views are dropped in both cases.
            if (ownerChaNum != Network.GameSession.ChaNum)
            {
                Reset();
                ownerChaNum = Network.GameSession.ChaNum;
            }
            ClearViews();
        }

        /// <summary>Empties views only, called on world re-attach.</summary>
        public static void ClearViews()
        {
            // Destroys every pet object and then empties the dictionary, so ViewOf returns null
            // until spawns or info records create views again.
            foreach (var view in views.Values)
            {
                if (view != null) UnityEngine.Object.Destroy(view.gameObject);
            }
            views.Clear();
        }

        public static void Reset()
        {
            // LastCardGuid is not cleared here, so the last summoned card is still known after a
            // reset.
            PetDbNum = PetGaeaId = 0;
            Name = string.Empty;
            Full = 0;
            MaxFull = 1000;
            MaxSkillSlot = 1;
            Active[0] = Active[1] = (-1, -1);
            Learned.Clear();
            CardGuid = 0;
            Sad = false;
            SkinMobSid = SkinMobMid = -1;
            SkinScale = 1f;
            SkinEndsAt = 0f;
            SkinName = string.Empty;
            StyleNum = 0;
            ChangeableColor = false;
            cardInfos.Clear();
            for (int i = 0; i < Accessories.Length; ++i) Accessories[i] = null;
            // Facts are fully cleared, so pickup flags and regen rates go to zero.
            foreach (var f in Facts) { f.Mid = f.Sid = -1; f.Type = 0; f.Var = f.Age = 0f; }

            // Changed fires after the views are gone, so listeners see the empty state.
            ClearViews();
            Changed?.Invoke();
        }

        // ---- outbound ----

        /// <summary>Summons the pet on a card; refused inside the battlefield.</summary>
        public static void UseCard(long cardGuid)
        {
            // Inside the battlefield the request is never sent, and a notice appears when the
            // mobile HUD exists.
            if (RanCtfWarClient.InBattleField)
            {
                if (UI.Hud.RanHudMobile.Instance != null) UI.Hud.RanHudMobile.Instance.ShowNotice(
                    Tr.T("School War: ในสนามรบห้ามเรียกสัตว์เลี้ยง"));
                return;
            }
            // CardGuid follows every call, but LastCardGuid changes only for a nonzero card.
            CardGuid = cardGuid;
            if (cardGuid != 0) LastCardGuid = cardGuid;
            Send(NetMsgType.NET_MSG_PET_CARD_USE, new RanVehicleClient.Writer().Long(cardGuid).ToArray());
        }

        public static void Unuse()
        {
            if (!HasPet) return;
            // Sends the gaea id and then the database number; nothing is sent without a pet.
            Send(NetMsgType.NET_MSG_PET_UNUSE, new RanVehicleClient.Writer().Int(PetGaeaId).Int(PetDbNum).ToArray());
        }

        public static void SendGoto(Vector3 cur, Vector3 tar, int flags)
        {
            if (!HasPet) return;
            // Layout: pet id, current xyz, target xyz, then the flags int.
            var b = new RanVehicleClient.Writer()
                .Int(PetGaeaId)
                .Float(cur.x).Float(cur.y).Float(cur.z)
                .Float(tar.x).Float(tar.y).Float(tar.z)
                .Int(flags)
                .ToArray();
            Send(NetMsgType.NET_MSG_PET_GOTO, b);
        }

        public static void SendStop(Vector3 pos, int flags)
        {
            if (!HasPet) return;
            // Layout: pet id, position xyz, then flags.
            var b = new RanVehicleClient.Writer().Int(PetGaeaId).Float(pos.x).Float(pos.y).Float(pos.z).Int(flags).ToArray();
            Send(NetMsgType.NET_MSG_PET_STOP, b);
        }

        /// <summary>Raised with the skill-slot expansion reply (result, slot count).</summary>
        public static event Action<int, int> SlotFb;

        /// <summary>Feed one food item to the summoned pet (server rejects unless it's out).</summary>
        public static void GiveFood(long cardGuid, long foodGuid)
        {
            // Card guid first, then food guid, both as 8-byte longs.
            var b = new RanVehicleClient.Writer()
                .Long(cardGuid)
                .Long(foodGuid)
                .ToArray();
            Send(NetMsgType.NET_MSG_PET_GIVE_FOOD, b);
        }

        /// <summary>Use a pet skill book.</summary>
        public static void LearnSkill(long bookGuid)
        {
            var b = new RanVehicleClient.Writer().Long(bookGuid).ToArray();
            Send(NetMsgType.NET_MSG_PET_LEARN_SKILL, b);
        }

        /// <summary>Puts a learned skill in an active slot; checked locally first.</summary>
        public static void ChangeActiveSkill(int slot, int mid, int sid)
        {
            // A local refusal raises the same SkillChangeFb event as a server reply, so dialogs
            // handle both the same way.
            int why = CheckSkillChange(slot, mid, sid);
            if (why != SkillChangeFbOk)
            {
                SkillChangeFb?.Invoke(why, slot, mid, sid);
                return;
            }
            // The slot goes on the wire as a short, followed by mid and sid.
            var b = new RanVehicleClient.Writer().Short((short)slot).Int(mid).Int(sid).ToArray();
            Send(NetMsgType.NET_MSG_PET_CHANGE_ACTIVE_SKILL, b);
        }

        /// <summary>Fb=0 ok, 1 no pet, 2 slot not open, 3 not learned, 4 duplicated.</summary>
        public static event Action<int, int, int, int> SkillChangeFb;

        /// <summary>
        /// The client-side check before an active-skill change, so the player is told why it is refused.
        /// </summary>
        public static int CheckSkillChange(int slot, int mid, int sid)
        {
            // Checks run in a fixed order, and the first failure wins: no pet, closed slot, not
            // learned, then duplicate.
            if (!HasPet) return SkillChangeFbNoPet;
            if (slot < 0 || slot >= MaxSkillSlot) return SkillChangeFbSlotClosed;
            // A negative mid or sid asks to empty the slot and skips the learned and duplicate
            // checks.
            if (mid < 0 || sid < 0) return SkillChangeFbOk; // empty the slot
            bool learned = false;
            foreach (var (m, s, _) in Learned)
                if (m == mid && s == sid) { learned = true; break; }
            if (!learned) return SkillChangeFbNotLearned;
            // Equipping the same skill again in its own slot passes; only a match in another slot
            // is refused.
            for (int i = 0; i < MaxSkillSlots; ++i)
                if (i != slot && Active[i].mid == mid && Active[i].sid == sid)
                    return SkillChangeFbDuplicated;
            return SkillChangeFbOk;
        }

        /// <summary>Wear a pet accessory from the inventory in a suit slot.</summary>
        public static void PutOnAccessory(long itemGuid, int suit)
        {
            // Item guid, then the suit as a single byte.
            var b = new RanVehicleClient.Writer().Long(itemGuid).Byte((byte)suit).ToArray();
            Send(NetMsgType.NET_MSG_PET_ACC_TO_SLOT, b);
        }

        public static void TakeOffAccessory(int suit)
        {
            var b = new RanVehicleClient.Writer().Byte((byte)suit).ToArray();
            // Only the suit byte is sent; the server decides where the item goes.
            Send(NetMsgType.NET_MSG_PET_ACC_SLOT_TO_INVEN, b);
        }

        /// <summary>Rename the pet with a rename item.</summary>
        public static void Rename(long itemGuid, string name)
        {
            // Item guid followed by the name in the writer's string format.
            var b = new RanVehicleClient.Writer().Long(itemGuid).Str(name).ToArray();
            Send(NetMsgType.NET_MSG_PET_RENAME, b);
        }

        /// <summary>Ask the summoned pet to play an emote.</summary>
        public static void SendFunny(int funny)
        {
            if (!HasPet) return;
            var b = new RanVehicleClient.Writer().Int(PetGaeaId).Short((short)funny).ToArray();
            Send(NetMsgType.NET_MSG_PET_FUNNY, b);
        }

        public static void UseDualSkillCard(long itemGuid, long petCardGuid)
        {
            var writer = new RanVehicleClient.Writer().Long(itemGuid);
            // The pet card guid is added only when nonzero, so a zero card gives an item-only
            // payload.
            if (petCardGuid != 0) writer.Long(petCardGuid);
            Send(NetMsgType.NET_MSG_PET_SKILL_SLOT_EXPANSION, writer.ToArray());
        }

        public static void UseDualSkillCard(long itemGuid)
            => UseDualSkillCard(itemGuid, CardGuid);

        public static string SlotFbText(int fb, int maxSlot)
        {
            switch (fb)
            {
                // The success text is formatted with the own pet's current Name; unknown codes use
                // the failure text.
                case SlotFbOk:     return RanItemCustom.Printf(RanGameText.Get("EMPET_REQ_ENABLE_DUAL_SKILL_FB_OK"), Name);
                case SlotFbAlready:return RanGameText.Get("EMPET_REQ_ENABLE_DUAL_SKILL_ALREADY_ENABLED");
                case SlotFbBadItem:return RanGameText.Get("EMPET_REQ_ENABLE_DUAL_SKILL_INVALID_ITEM");
                case SlotFbInvalidCard: return RanGameText.Get("EMPET_REQ_ENABLE_DUAL_SKILL_INVALID_CARD");
                case SlotFbNotActive: return Tr.T("ต้องเรียกสัตว์เลี้ยงของการ์ดนี้ออกมาก่อน");
                default:           return RanGameText.Get("EMPET_REQ_ENABLE_DUAL_SKILL_FB_FAIL");
            }
        }

        public static void OpenSkinPack(long itemGuid)
        {
            var b = new RanVehicleClient.Writer().Long(itemGuid).ToArray();
            Send(NetMsgType.NET_MSG_PET_SKIN_PACK_OPEN, b);
        }

        /// <summary>Change the colour, given as packed 5:5:5.</summary>
        public static void ChangeColor(long itemGuid, int packed555)
        {
            // Mode byte 0 selects colour; the packed value is sent as a short.
            var b = new RanVehicleClient.Writer().Long(itemGuid).Byte(0).Short((short)packed555).ToArray();
            Send(NetMsgType.NET_MSG_PET_CHANGE_COLOR_STYLE, b);
        }

        public static void ChangeStyle(long itemGuid, int style)
        {
            // Mode byte 1 selects style, sent in the same short field.
            var b = new RanVehicleClient.Writer().Long(itemGuid).Byte(1).Short((short)style).ToArray();
            Send(NetMsgType.NET_MSG_PET_CHANGE_COLOR_STYLE, b);
        }

        /// <summary>
        /// Ask for a pet card's contents; the reply raises CardInfoReceived.
        /// </summary>
        public static void RequestCardInfo(long cardGuid)
        {
            var b = new RanVehicleClient.Writer().Long(cardGuid).ToArray();
            Send(NetMsgType.NET_MSG_PET_CARD_INFO_REQ, b);
        }

        public static int Pack555(UnityEngine.Color c)
        {
            // Each channel is scaled to 0..31 and clamped, so components outside 0..1 still fit in
            // five bits.
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 31f), 0, 31);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 31f), 0, 31);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 31f), 0, 31);
            // Red takes the top five bits; Color(1, 0.5, 0) packs to 31<<10 | 16<<5 | 0 = 32256.
            return (r << 10) | (g << 5) | b;
        }

        public static UnityEngine.Color Unpack555(int w)
            => new UnityEngine.Color(((w >> 10) & 31) / 31f, ((w >> 5) & 31) / 31f, (w & 31) / 31f, 1f);

        private static void Send(NetMsgType type, byte[] body)
        {
            // Without a network manager the request is dropped silently.
            if (Network.NetworkManager.Instance == null) return;
            Network.NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        public static string CardFbText(int fb)
        {
            string key;
            switch (fb)
            {
                case CardFbOk:            key = "EMPET_USECARD_FB_OK"; break;
                case CardFbInvalidCard:   key = "EMPET_USECARD_FB_INVALIDCARD"; break;
                case CardFbNoItem:        key = "EMPET_USECARD_FB_NOITEM"; break;
                case CardFbNotEnoughFull: key = "EMPET_USECARD_FB_NOTENOUGHFULL"; break;
                case CardFbInvalidZone:   key = "EMPET_USECARD_FB_INVALIDZONE"; break;
                case CardFbActionLimit:   key = "EMPET_USECARD_FB_ACTIONLIMIT"; break;
                case CardFbNoData:        key = "EMPET_USECARD_FB_NODATA"; break;
                case CardFbTimeDelay:     key = "EMPET_USECARD_FB_USE_DELAY"; break;
                default:                  key = "EMPET_USECARD_FB_FAIL"; break;
            }
            return RanGameText.Get(key);
        }

        /// <summary>
        /// Message for a put-on / take-off accessory reply.
        /// </summary>
        public static string AccFbText(int fb, bool takeOff)
        {
            // Only the invalid-item and wrong-type codes have their own text; other codes get the
            // no-pet text or a generic failure that depends on takeOff.
            switch (fb)
            {
                case AccFbInvalidItem: return Tr.T("ไอเทมนี้ไม่ใช่ชุดสัตว์เลี้ยง");
                case AccFbNoMatch:     return Tr.T("ชุดนี้ไม่ตรงกับชนิดของสัตว์เลี้ยงตัวนี้");
            }
            if (fb == AccFbNoPet)
                return Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน");
            return takeOff ? Tr.T("ถอดชุดสัตว์เลี้ยงไม่สำเร็จ") : Tr.T("ใส่ชุดให้สัตว์เลี้ยงไม่สำเร็จ");
        }

        /// <summary>SkillChangeFb outcome text.</summary>
        public static string SkillChangeFbText(int fb)
        {
            switch (fb)
            {
                case SkillChangeFbNoPet:       return Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อนถึงจะเลือกสกิลได้");
                case SkillChangeFbSlotClosed:  return Tr.T("ช่องสกิลนี้ยังไม่เปิด - ต้องใช้บัตรสกิลคู่ก่อน");
                case SkillChangeFbNotLearned:  return Tr.T("สัตว์เลี้ยงยังไม่ได้เรียนสกิลนี้ - ใช้คัมภีร์สกิลสัตว์เลี้ยงจากกระเป๋าก่อน");
                case SkillChangeFbDuplicated:  return Tr.T("สกิลนี้ใส่อยู่อีกช่องแล้ว - ใส่ซ้ำสองช่องไม่ได้");
                default:                       return Tr.T("เลือกสกิลสัตว์เลี้ยงไม่สำเร็จ");
            }
        }

        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            // On a short buffer it returns false with v = 0 and leaves the cursor where it was.
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        private static bool ReadShort(byte[] p, ref int at, out short v)
        {
            v = 0;
            if (p == null || at + 2 > p.Length) return false;
            v = BitConverter.ToInt16(p, at);
            at += 2;
            return true;
        }

        private static bool ReadFloat(byte[] p, ref int at, out float v)
        {
            v = 0f;
            if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToSingle(p, at);
            at += 4;
            return true;
        }

        private static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) return false;
            v = p[at];
            at += 1;
            return true;
        }

        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) return false;
            // A two-byte length prefix is followed by that many UTF-8 bytes; length 0 gives an
            // empty string and still succeeds.
            int len = BitConverter.ToUInt16(p, at);
            at += 2;
            // If the length runs past the buffer this returns false after the prefix has already
            // moved the cursor; callers abort the message anyway.
            if (at + len > p.Length) return false;
            if (len > 0)
            {
                v = Encoding.UTF8.GetString(p, at, len);
                at += len;
            }
            return true;
        }
    }
}
