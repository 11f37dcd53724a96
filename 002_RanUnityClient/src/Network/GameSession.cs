/*
 * Caches the player's own character on the client: who they are, vitals, attributes,
 * server-computed combat values, skills, worn and bagged items, fashion, weapon-set choice and
 * connection details. Each setter replaces its group of fields and then usually raises the
 * matching event, so listeners re-read the static properties instead of receiving payloads. On
 * joining, SetCharacter resets combat values and forgets the spawn point, then SetVitals resets
 * CP, the down state and a set of per-world subsystems in other classes. Lists are swapped
 * wholesale and searched by linear scans that return a default value on a miss. Clear empties
 * identity, vitals, combat, skill and item state, but keeps appearance ids, fashion, channel and
 * credentials.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Network
{
    public static class GameSession
    {
        /// <summary>
        /// Bag geometry: 6 cells per line and 10 lines per page.
        /// </summary>
        public const int BagCellsX = 6;
        public const int BagLinesPerPage = 10;
        public const int BagPages = 5;
        /// <summary>
        /// 6 * 10 gives 60 cells per page, and 60 * 5 pages gives 300 cells in total, which is the
        /// upper bound SetInvenLine clamps UsableCells to.
        /// </summary>
        public const int BagPageCells = BagCellsX * BagLinesPerPage;
        public const int BagTotalCells = BagPageCells * BagPages;

        /// <summary>
        /// Equipment slot indices: 5 and 6 are the main right and left hands, 11 and 12 the sub
        /// weapon set; LookAt and HandSlot depend on them.
        /// </summary>
        const int RightHandSlot = 5;
        const int LeftHandSlot = 6;
        const int SubRightHandSlot = 11;
        const int SubLeftHandSlot = 12;

        /// <summary>
        /// Set true only by SetCharacter and back to false only by Clear.
        /// </summary>
        public static bool HasCharacter { get; private set; }
        public static int ChaNum { get; private set; }
        /// <summary>
        /// Never null: every setter turns a null name into an empty string.
        /// </summary>
        public static string Name { get; private set; } = string.Empty;
        public static int ClassIndex { get; private set; }
        /// <summary>
        /// One bit per class index, for example ClassIndex 4 gives 1 &lt;&lt; 4 = 16; an index
        /// below 0 or from 20 up gives 0, so a mask test against it never matches.
        /// </summary>
        public static int CharClassBit => ClassIndex < 0 || ClassIndex >= 20 ? 0 : 1 << ClassIndex;
        public static int Sex { get; private set; }
        public static int Face { get; private set; }
        public static int Hair { get; private set; }
        public static int HairColor { get; private set; }
        public static int Level { get; private set; }
        public static int Hp { get; private set; }
        public static int MaxHp { get; private set; }
        public static int Mp { get; private set; }
        public static int MaxMp { get; private set; }
        public static int Sp { get; private set; }
        public static int MaxSp { get; private set; }
        public static int Cp { get; private set; }
        public static int MaxCp { get; private set; }
        public static bool HasCp { get; private set; }

        /// <summary>
        /// A non-positive maximum becomes 8000, for example SetCp(300, 0) stores 300 of 8000. No
        /// event is raised, and SetVitals later clears Cp and HasCp, so CP has to be pushed after
        /// joining.
        /// </summary>
        public static void SetCp(int cp, int maxCp)
        {
            Cp = cp;
            MaxCp = maxCp > 0 ? maxCp : 8000;
            HasCp = true;
        }
        /// <summary>
        /// Changes only through SetDown, which raises DownStateChanged only when the value actually
        /// flips.
        /// </summary>
        public static bool IsDown { get; private set; }
        public static event Action<bool> DownStateChanged;
        public static event Action ProgressChanged;
        public static int Str { get; private set; }
        public static int Sta { get; private set; }
        public static int Dex { get; private set; }
        public static int Intel { get; private set; }
        public static int Spirit { get; private set; }
        public static int Power { get; private set; }
        public static int StatPoint { get; private set; }
        public static int SkillPoint { get; private set; }
        /// <summary>
        /// ExpToNext is written only by UpdateProgress; SetVitals leaves it as it was.
        /// </summary>
        public static long Exp { get; private set; }
        public static long ExpToNext { get; private set; }
        public static long Money { get; private set; }
        public static int Bright { get; private set; }

        /// <summary>Server-authored derived combat values for the own character.</summary>
        public static bool HasCombatStats { get; private set; }
        public static int DamageLow { get; private set; }
        public static int DamageHigh { get; private set; }
        public static int Defense { get; private set; }
        public static int BodyDefense { get; private set; }
        public static int ItemDefense { get; private set; }
        public static int HitRate { get; private set; }
        public static int AvoidRate { get; private set; }
        public static int PowerMelee { get; private set; }
        public static int PowerRange { get; private set; }
        public static int PowerMagic { get; private set; }
        public static int ResistFire { get; private set; }
        public static int ResistIce { get; private set; }
        public static int ResistElectric { get; private set; }
        public static int ResistPoison { get; private set; }
        public static int ResistSpirit { get; private set; }
        public static event Action CombatStatsChanged;

        /// <summary>True once per-stat option totals have been pushed by the server.</summary>
        public static bool HasOptionStats { get; private set; }
        /// <summary>
        /// Copies min(rows.Length, 16) values, so extra rows are dropped and a shorter array leaves
        /// the rest of OptionStats at its earlier values. rows must not be null, because its Length
        /// is read first. This raises the same CombatStatsChanged event as SetCombatStats.
        /// </summary>
        public static void SetOptionStats(float[] rows)
        {
            int n = Math.Min(rows.Length, OptionStats.Length);
            for (int i = 0; i < n; i++) OptionStats[i] = rows[i];
            HasOptionStats = true;
            CombatStatsChanged?.Invoke();
        }

        public static bool HasAttackSpeed { get; private set; }

        /// <summary>Own-character attack speed rate (floored at 0.01).</summary>
        public static float AttackSpeed { get; private set; } = 1f;
        /// <summary>
        /// For example, a rate of 0 or -1 is stored as 0.01 and 1.25 stays 1.25; no event is
        /// raised.
        /// </summary>
        public static void SetAttackSpeed(float rate)
        {
            AttackSpeed = rate > 0.01f ? rate : 0.01f;
            HasAttackSpeed = true;
        }

        /// <summary>Own attack range; 0 = unknown.</summary>
        public static float RangePsyLong { get; private set; }
        /// <summary>
        /// Stored without checks and without an event; ResetCombatStats and Clear leave it alone.
        /// </summary>
        public static void SetRangePsyLong(float range) { RangePsyLong = range; }

        /// <summary>Summed skill range factors: targeting range and apply range. 0 = unknown.</summary>
        public static float SkillTarRangeAll { get; private set; }
        public static float SkillApplyRangeAll { get; private set; }
        /// <summary>
        /// Both sums are stored as given, with no event, and neither reset clears them.
        /// </summary>
        public static void SetSkillRangeSums(float tarRange, float applyRange)
        {
            SkillTarRangeAll = tarRange;
            SkillApplyRangeAll = applyRange;
        }

        /// <summary>Global skill cast delay in seconds, capped at 5s. 0 = no delay.</summary>
        public static float SkillGlobalDelay { get; private set; }
        public static void SetSkillGlobalDelay(float seconds)
        {
            // 7 becomes 5, 1.5 stays 1.5, and zero or a negative value becomes 0, which switches
            // the delay off.
            SkillGlobalDelay = seconds > 0f ? (seconds < 5f ? seconds : 5f) : 0f; // 5s cap
        }

        /// <summary>Remaining global cast-delay window (unscaled seconds) derived from the
        /// last skill send; 0 when none.</summary>
        static float lastSkillCastSentAt = -100f;
        /// <summary>
        /// Uses unscaled time, so a changed Time.timeScale neither stretches nor shrinks the
        /// window.
        /// </summary>
        public static void NoteSkillCastSent() { lastSkillCastSentAt = Time.unscaledTime; }
        public static float SkillGlobalDelayLeft
        {
            get
            {
                if (SkillGlobalDelay <= 0f) return 0f;
                // With a 1.5 s delay sent at 10.0, reading at 10.4 gives 1.1 s left, and reading
                // at 12.0 gives -0.5, which is reported as 0.
                float left = SkillGlobalDelay - (Time.unscaledTime - lastSkillCastSentAt);
                return left > 0f ? left : 0f;
            }
        }

        /// <summary>Per-stat option totals (16 stat types), server-authored.</summary>
        public static float[] OptionStats { get; } = new float[16];

        /// <summary>Per-stat option totals contributed by items (16 stat types).</summary>
        public static float[] OptionFromItems { get; } = new float[16];

        /// <summary>
        /// The Sum* and Item* attribute totals are filled only by SetCombatStats and are 0 whenever
        /// its caller omits them.
        /// </summary>
        public static int SumPow { get; private set; }

        public static int SumStr { get; private set; }

        public static int SumSpi { get; private set; }

        public static int SumDex { get; private set; }

        public static int SumInt { get; private set; }

        public static int SumSta { get; private set; }

        public static int ItemPow { get; private set; }

        public static int ItemStr { get; private set; }

        public static int ItemSpi { get; private set; }

        public static int ItemDex { get; private set; }

        public static int ItemInt { get; private set; }

        public static int ItemSta { get; private set; }

        /// <summary>
        /// Replaces every combat field at once. Note that bodyDefense and itemDefense come after
        /// the resists, not next to defense. Omitted optional sums overwrite earlier values with 0
        /// rather than keeping them, and the single CombatStatsChanged fires only after all fields
        /// are assigned.
        /// </summary>
        public static void SetCombatStats(int damageLow, int damageHigh, int defense, int hitRate,
            int avoidRate, int powerMelee, int powerRange, int powerMagic, int resistFire, int resistIce,
            int resistElectric, int resistPoison, int resistSpirit, int bodyDefense, int itemDefense,
            int sumPow = 0, int sumStr = 0, int sumSpi = 0, int sumDex = 0, int sumInt = 0, int sumSta = 0,
            int itemPow = 0, int itemStr = 0, int itemSpi = 0, int itemDex = 0, int itemInt = 0, int itemSta = 0)
        {
            HasCombatStats = true;
            SumPow = sumPow;
            SumStr = sumStr;
            SumSpi = sumSpi;
            SumDex = sumDex;
            SumInt = sumInt;
            SumSta = sumSta;
            ItemPow = itemPow;
            ItemStr = itemStr;
            ItemSpi = itemSpi;
            ItemDex = itemDex;
            ItemInt = itemInt;
            ItemSta = itemSta;
            DamageLow = damageLow;
            DamageHigh = damageHigh;
            Defense = defense;
            BodyDefense = bodyDefense;
            ItemDefense = itemDefense;
            HitRate = hitRate;
            AvoidRate = avoidRate;
            PowerMelee = powerMelee;
            PowerRange = powerRange;
            PowerMagic = powerMagic;
            ResistFire = resistFire;
            ResistIce = resistIce;
            ResistElectric = resistElectric;
            ResistPoison = resistPoison;
            ResistSpirit = resistSpirit;
            CombatStatsChanged?.Invoke();
        }

        /// <summary>
        /// Also zeroes SkillGlobalDelay but not OptionStats, AttackSpeed or the range sums. It
        /// raises CombatStatsChanged with HasCombatStats false, so listeners can blank their
        /// display.
        /// </summary>
        static void ResetCombatStats()
        {
            HasCombatStats = false;
            SumPow = SumStr = SumSpi = SumDex = SumInt = SumSta = 0;
            ItemPow = ItemStr = ItemSpi = ItemDex = ItemInt = ItemSta = 0;
            DamageLow = DamageHigh = 0;
            Defense = BodyDefense = ItemDefense = 0;
            HitRate = AvoidRate = 0;
            PowerMelee = PowerRange = PowerMagic = 0;
            ResistFire = ResistIce = ResistElectric = ResistPoison = ResistSpirit = 0;
            SkillGlobalDelay = 0f;
            CombatStatsChanged?.Invoke();
        }
        /// <summary>Money and point balance.</summary>
        public static long Point { get; private set; }
        public static event Action MoneyChanged;
        /// <summary>
        /// The only money path that raises MoneyChanged; SetVitals also writes Money but stays
        /// silent.
        /// </summary>
        public static void SetMoney(long money, long point)
        {
            Money = money;
            Point = point;
            MoneyChanged?.Invoke();
        }
        public static int MapId { get; private set; }
        public static int GateId { get; private set; }
        /// <summary>
        /// Only meaningful while HasSpawnPosition is true; SetCharacter and Clear reset both.
        /// </summary>
        public static Vector3 SpawnPosition { get; private set; }
        public static bool HasSpawnPosition { get; private set; }

        /// <summary>Equipped visual parts (-1 = empty/unknown).</summary>
        public static int HeadSid { get; private set; } = -1;
        public static int UpperSid { get; private set; } = -1;
        public static int LowerSid { get; private set; } = -1;
        public static int FootSid { get; private set; } = -1;
        public static int WeaponMid { get; private set; }
        public static int WeaponSid { get; private set; }
        public static int UpperMid { get; private set; }
        public static int LowerMid { get; private set; }
        public static int FootMid { get; private set; }
        public static int HeadMid { get; private set; }

        public static event Action AppearanceChanged;

        /// <summary>Applies equipped-item body parts.</summary>
        public static void SetWornAppearance(int upperMid, int lowerMid, int footMid, int weaponMid, int upperSid = -1, int lowerSid = -1, int footSid = -1, int weaponSid = -1, int headMid = 0, int headSid = -1)
        {
            // Every field is overwritten, including Sids with -1 defaults, except WeaponSid, which
            // changes only when weaponSid is 0 or more; a call without it keeps the old weapon Sid
            // while WeaponMid is replaced.
            HeadMid = headMid;
            HeadSid = headSid;
            UpperMid = upperMid;
            LowerMid = lowerMid;
            FootMid = footMid;
            WeaponMid = weaponMid;
            UpperSid = upperSid;
            LowerSid = lowerSid;
            FootSid = footSid;
            if (weaponSid >= 0) WeaponSid = weaponSid;
            AppearanceChanged?.Invoke();
        }

        public static void SetLook(int kind, int value)
        {
            // Kinds 0 and 1 both write Hair, 2 writes HairColor and 3 writes Face. Any other kind
            // returns early without raising AppearanceChanged.
            switch (kind)
            {
                case 0:
                case 1:
                    Hair = value;
                    break;
                case 2:
                    HairColor = value;
                    break;
                case 3:
                    Face = value;
                    break;
                default:
                    return;
            }
            AppearanceChanged?.Invoke();
        }

        /// <summary>Changes the character name only.</summary>
        public static void SetChaName(string name)
        {
            // Null becomes an empty string; AppearanceChanged is raised even though only the name
            // changed.
            Name = name ?? string.Empty;
            AppearanceChanged?.Invoke();
        }
        public static int School { get; private set; }
        public static int ChannelNo { get; private set; }
        public static bool ChannelPk { get; private set; }

        public static void SetChannel(int channelNo, bool pk, string serverName, int worldGroup = 0)
        {
            // Raises no event. The server name falls back to empty, and a worldGroup of 0 or less
            // keeps the current WorldGroup, which starts at 1.
            ChannelNo = channelNo;
            ChannelPk = pk;
            ServerName = serverName ?? string.Empty;
            if (worldGroup > 0) WorldGroup = worldGroup;
        }

        /// <summary>
        /// Mutable holder for a reconnection target. PendingTransfer keeps at most one, anyone may
        /// set it, and Clear leaves it in place.
        /// </summary>
        public sealed class ChannelTransfer
        {
            public string Host;
            public int Port;
            public int ChannelNo;
            public bool Pk;
            public string Name;
            public int ChaNum;
            public string EventId; // null = channel change
            public int WorldGroup = 1;
        }

        public static ChannelTransfer PendingTransfer { get; set; }
        public static string ServerName { get; private set; } = string.Empty;
        public static int WorldGroup { get; private set; } = 1;

        /// <summary>Pending event action for a zone move; null = channel change.</summary>
        public static string PendingEventAction { get; set; }
        /// <summary>
        /// Null inputs are stored as empty strings. Clear does not reset Account, Password or
        /// LastPin, so they outlive a character session.
        /// </summary>
        public static string Account { get; private set; } = string.Empty;
        public static string Password { get; private set; } = string.Empty;
        public static string LastPin { get; private set; } = string.Empty;

        public static void SetCredentials(string account, string password)
        {
            Account = account ?? string.Empty;
            Password = password ?? string.Empty;
        }

        public static void SetLastPin(string pin)
        {
            LastPin = pin ?? string.Empty;
        }

        public static void SetCharacter(int chaNum, string name, int classIndex, int sex, int face, int hair, int level,
            int weaponMid = 0, int weaponSid = 0, int upperMid = 0, int lowerMid = 0, int footMid = 0, int school = 0,
            int hairColor = 0, int upperSid = -1, int lowerSid = -1, int footSid = -1, int headMid = 0, int headSid = -1)
        {
            // Overwrites every appearance field, with WeaponSid defaulting to 0 here rather than
            // being kept as SetWornAppearance does. It marks the character present, forgets the
            // spawn point, loads bot settings and resets combat values, raising CombatStatsChanged
            // but not AppearanceChanged. Vitals are left for SetVitals.
            HeadMid = headMid;
            HeadSid = headSid;
            School = school;
            WeaponMid = weaponMid;
            WeaponSid = weaponSid;
            UpperMid = upperMid;
            LowerMid = lowerMid;
            FootMid = footMid;
            UpperSid = upperSid;
            LowerSid = lowerSid;
            FootSid = footSid;
            ChaNum = chaNum;
            Name = name ?? string.Empty;
            ClassIndex = classIndex;
            Sex = sex;
            Face = face;
            Hair = hair;
            HairColor = hairColor;
            Level = level;
            HasCharacter = true;
            HasSpawnPosition = false;
            SpawnPosition = Vector3.zero;
            RanBotSettings.Load();
            ResetCombatStats();
        }

        /// <summary>Stores the joined character's vitals and stats and resets the per-world subsystems.</summary>
        public static void SetVitals(int hp, int maxHp, int mp, int maxMp, int sp, int maxSp, int str, int sta, int dex,
            int intel, int spirit, int power, int statPoint, int skillPoint, long exp, long money, int bright)
        {
            Hp = hp;
            // A maximum of 0 or less falls back to the current value, for example hp 500 with
            // maxHp 0 stores MaxHp 500. Unlike UpdateProgress, the current values are not clamped.
            MaxHp = maxHp <= 0 ? hp : maxHp;
            Mp = mp;
            MaxMp = maxMp <= 0 ? mp : maxMp;
            Sp = sp;
            MaxSp = maxSp <= 0 ? sp : maxSp;
            Str = str;
            Sta = sta;
            Dex = dex;
            Intel = intel;
            Spirit = spirit;
            Power = power;
            StatPoint = statPoint;
            SkillPoint = skillPoint;
            Exp = exp;
            Money = money;
            Bright = bright;
            // CP is dropped on every join, so SetCp has to arrive afterwards for HasCp to be true
            // again.
            Cp = 0;
            HasCp = false;
            // Clears the down state regardless of hp, so joining with 0 HP is only marked down by
            // a later UpdateProgress or UpdateVitals.
            SetDown(false);
            // Per-world state in the other client modules is cleared and their listeners are
            // attached again on every join; no ProgressChanged or StatsChanged is raised here.
            RanBuffClient.Clear();
            RanSkillCooldowns.Clear();
            RanDeathClient.ClearPending();
            RanBuffClient.EnsureListening();
            Ep1Protocol.OnJoinedWorld();
            Ep7Net.OnJoinedWorld();
            Ep1Progress.Clear();
            Ep1ItemShop.Clear();
            Ep1QuickSlots.Clear();
            Ep1Overhead.EnsureDriver();
            Ep1Gaps1.OnJoinedWorld();
            RanTitleClient.Clear();
            RanRankTitleClient.Clear();
            RanTransformClient.Clear();
            RanPvpClient.ClearSession();
            RanTitleClient.EnsureListening();
            RanRankTitleClient.EnsureListening();
            RanTransformClient.EnsureListening();
        }

        /// <summary>Known skill read model: Skills = learned skills, SkillBar = skill bar slots.</summary>
        public readonly struct KnownSkill
        {
            public readonly int MainId;
            public readonly int SubId;
            public readonly int Level;
            public KnownSkill(int mainId, int subId, int level)
            {
                MainId = mainId;
                SubId = subId;
                Level = level;
            }

            /// <summary>
            /// A slot is empty when either id is negative or equals 65535, for example (65535, 0)
            /// or (12, -1).
            /// </summary>
            public bool IsEmpty => MainId < 0 || SubId < 0 || MainId == 65535 || SubId == 65535;
        }
        /// <summary>
        /// Replaced only by SetSkills, which stores the caller's lists themselves; lookups such as
        /// SkillLevel scan them in order.
        /// </summary>
        public static IReadOnlyList<KnownSkill> Skills { get; private set; } = new List<KnownSkill>();
        public static IReadOnlyList<KnownSkill> SkillBar { get; private set; } = new List<KnownSkill>();

        public static event Action SkillsChanged;
        public static bool SkillsReceived { get; private set; }
        /// <summary>
        /// Publicly settable and cleared only by Clear, so it holds for the whole character
        /// session.
        /// </summary>
        public static bool SkillBarMigrationChecked { get; set; }

        public static void SetSkills(List<KnownSkill> known, List<KnownSkill> bar)
        {
            // A null list becomes an empty one. SkillsReceived turns true even then, which tells
            // an empty skill set apart from one not yet received.
            Skills = known ?? new List<KnownSkill>();
            SkillBar = bar ?? new List<KnownSkill>();
            SkillsReceived = true;
            SkillsChanged?.Invoke();
        }

        /// <summary>An item option row: option type and value.</summary>
        public readonly struct ItemOption
        {
            public readonly byte Type;
            public readonly short Value;
            public ItemOption(byte type, short value)
            {
                Type = type;
                Value = value;
            }
        }

        /// <summary>An owned item: equipped (Slot) or in the bag (Cell, -1 = none).</summary>
        public readonly struct OwnedItem
        {
            /// <summary>
            /// Shared fallbacks so a constructed item never has null Resist or Options.
            /// default(OwnedItem), which WornAt and BagAt return on a miss, skips the constructor
            /// and does have null arrays.
            /// </summary>
            static readonly byte[] Empty5 = new byte[5];
            static readonly ItemOption[] NoOptions = new ItemOption[0];

            public readonly int Slot;
            public readonly int MainId;
            public readonly int SubId;
            public readonly int Count;
            public readonly long Guid;
            public readonly byte GenType;
            public readonly byte GradeDamage;
            public readonly byte GradeDefense;
            public readonly byte[] Resist;
            public readonly long BornTime;
            public readonly ItemOption[] Options;
            public readonly int Cell;
            public readonly bool Locked;
            public readonly bool Wrapped;
            public readonly int WrappedMid;
            public readonly int WrappedSid;
            public readonly long PeriodEx;
            public readonly int DisguiseMid;
            public readonly int DisguiseSid;
            public readonly ushort SetItemId;
            public readonly ushort ReformUseCount;

            public bool IsWrapped => Wrapped;
            /// <summary>
            /// Bound for GenType 6, 8, 13 or 18; IsGmGen is the 6 case alone.
            /// </summary>
            public bool IsBound => GenType == 6 || GenType == 8 || GenType == 13 || GenType == 18;
            public bool IsGmGen => GenType == 6;

            /// <summary>
            /// The shorter constructors chain down to the full one with Cell -1, not locked, not
            /// wrapped, and every extended field 0.
            /// </summary>
            public OwnedItem(int slot, int mainId, int subId, int count)
                : this(slot, mainId, subId, count, 0, 0, 0, 0, null, 0, null, -1)
            {
            }

            public OwnedItem(int slot, int mainId, int subId, int count, long guid, byte genType, byte gradeDamage,
                byte gradeDefense, byte[] resist, long bornTime, ItemOption[] options)
                : this(slot, mainId, subId, count, guid, genType, gradeDamage, gradeDefense, resist, bornTime, options, -1)
            {
            }

            public OwnedItem(int slot, int mainId, int subId, int count, long guid, byte genType, byte gradeDamage,
                byte gradeDefense, byte[] resist, long bornTime, ItemOption[] options, int cell)
                : this(slot, mainId, subId, count, guid, genType, gradeDamage, gradeDefense, resist, bornTime, options, cell,
                    false, false, 0, 0)
            {
            }

            public OwnedItem(int slot, int mainId, int subId, int count, long guid, byte genType, byte gradeDamage,
                byte gradeDefense, byte[] resist, long bornTime, ItemOption[] options, int cell, bool locked, bool wrapped,
                int wrappedMid, int wrappedSid, long periodEx = 0, int disguiseMid = 0, int disguiseSid = 0,
                ushort setItemId = 0, ushort reformUseCount = 0)
            {
                // Null resist and options arrays are swapped for the shared empty defaults; the
                // non-null arrays passed in are kept by reference.
                SetItemId = setItemId;
                ReformUseCount = reformUseCount;
                PeriodEx = periodEx;
                DisguiseMid = disguiseMid;
                DisguiseSid = disguiseSid;
                Slot = slot;
                MainId = mainId;
                SubId = subId;
                Count = count;
                Guid = guid;
                GenType = genType;
                GradeDamage = gradeDamage;
                GradeDefense = gradeDefense;
                Resist = resist ?? Empty5;
                BornTime = bornTime;
                Options = options ?? NoOptions;
                Cell = cell;
                Locked = locked;
                Wrapped = wrapped;
                WrappedMid = wrappedMid;
                WrappedSid = wrappedSid;
            }

            /// <summary>The id to draw: the disguise when present, else the item itself.</summary>
            public (int Mid, int Sid) AppearanceId => DisguiseMid <= 0 ? (MainId, SubId) : (DisguiseMid, DisguiseSid);

            /// <summary>
            /// Rebuilds the item with only Cell changed; Resist and Options arrays are passed on by
            /// reference, not cloned.
            /// </summary>
            public OwnedItem WithCell(int cell)
            {
                return new OwnedItem(Slot, MainId, SubId, Count, Guid, GenType, GradeDamage, GradeDefense, Resist, BornTime,
                    Options, cell, Locked, Wrapped, WrappedMid, WrappedSid, PeriodEx, DisguiseMid, DisguiseSid, SetItemId,
                    ReformUseCount);
            }

            /// <summary>
            /// Replaces every extended field. Optional arguments left out reset period, disguise,
            /// set id and reform count to 0 instead of keeping the current values.
            /// </summary>
            public OwnedItem WithExt(bool locked, bool wrapped, int wrappedMid, int wrappedSid, long periodEx = 0,
                int disguiseMid = 0, int disguiseSid = 0, ushort setItemId = 0, ushort reformUseCount = 0)
            {
                return new OwnedItem(Slot, MainId, SubId, Count, Guid, GenType, GradeDamage, GradeDefense, Resist, BornTime,
                    Options, Cell, locked, wrapped, wrappedMid, wrappedSid, periodEx, disguiseMid, disguiseSid, setItemId,
                    reformUseCount);
            }

            /// <summary>
            /// A Guid of 0, including on default(OwnedItem), counts as having none.
            /// </summary>
            public bool HasGuid => Guid != 0;

            /// <summary>Resist grade for grind types 3-7; 0 otherwise.</summary>
            public byte ResistOf(int grindType)
            {
                // Grind types 3 to 7 map to Resist indices 0 to 4, for example 5 reads Resist[2].
                // Other types, a null array (as on a default item) or one shorter than 5 give 0.
                if (grindType < 3 || grindType > 7 || Resist == null || Resist.Length < 5) return 0;
                return Resist[grindType - 3];
            }
        }

        /// <summary>Equipped-row and bag-cell read model.</summary>
        public static IReadOnlyList<OwnedItem> Worn { get; private set; } = new List<OwnedItem>();
        public static IReadOnlyList<OwnedItem> Bag { get; private set; } = new List<OwnedItem>();

        /// <summary>
        /// Returns the first item whose Cell matches. A miss returns default(OwnedItem), whose Cell
        /// and Count are 0, so callers can tell a miss by Count 0, as LookAt does for worn slots.
        /// </summary>
        public static OwnedItem BagAt(int cell)
        {
            foreach (OwnedItem item in Bag) if (item.Cell == cell) return item;
            return default;
        }

        /// <summary>
        /// Bag line values come only from SetInvenLine, and Clear restores them to their initial
        /// values.
        /// </summary>
        public static int InvenLine { get; private set; }
        /// <summary>
        /// Starts at 10 default lines, 40 maximum lines and 60 usable cells.
        /// </summary>
        public static int InvenDefaultLine { get; private set; } = BagLinesPerPage;
        public static int InvenMaxLine { get; private set; } = 40;
        public static int UsableCells { get; private set; } = BagPageCells;
        public static event Action InvenLineChanged;

        public static void SetInvenLine(int line, int defaultLine, int maxLine, int usableCells)
        {
            InvenLine = line;
            InvenDefaultLine = defaultLine;
            InvenMaxLine = maxLine;
            // The line numbers are stored unchecked, but usable cells are clamped to 0..300, for
            // example 420 becomes 300 and -5 becomes 0.
            UsableCells = Mathf.Clamp(usableCells, 0, BagTotalCells);
            InvenLineChanged?.Invoke();
        }

        public static bool ItemsReceived { get; private set; }
        public static event Action ItemsChanged;

        public static void SetItems(List<OwnedItem> worn, List<OwnedItem> bag)
        {
            // Lists are stored as given, with null replaced by an empty list. Unique slots or
            // cells are not enforced, so WornAt and BagAt see only the first match.
            Worn = worn ?? new List<OwnedItem>();
            Bag = bag ?? new List<OwnedItem>();
            ItemsReceived = true;
            ItemsChanged?.Invoke();
        }

        /// <summary>Fashion rows: (slot, mid, sid, grade).</summary>
        public static IReadOnlyList<(int Slot, int Mid, int Sid, int Grade)> Fashion { get; private set; } = new List<(int, int, int, int)>();
        /// <summary>
        /// Fashion is changed only by SetFashion; Clear leaves it in place.
        /// </summary>
        public static event Action FashionChanged;

        public static void SetFashion(List<(int Slot, int Mid, int Sid, int Grade)> rows)
        {
            // A null list becomes empty; FashionChanged is raised in both cases.
            Fashion = rows ?? new List<(int, int, int, int)>();
            FashionChanged?.Invoke();
        }

        public static (int Mid, int Sid) FashionAt(int slot)
        {
            // Returns (0, 0) when no row exists; use HasFashionAt to tell that apart from a row
            // whose ids are zero.
            foreach (var f in Fashion) if (f.Slot == slot) return (f.Mid, f.Sid);
            return (0, 0);
        }

        /// <summary>The id to DRAW for a slot: right-hand slots (main and sub) take the main right-hand
        /// fashion only when it matches the held weapon's attack type; every other slot prefers
        /// fashion over its own item.</summary>
        public static (int Mid, int Sid) LookAt(int slot)
        {
            // Both the main and the sub right hand consult the fashion row of slot 5 only. For
            // example, with the sub set held in slot 11, slot 5's fashion is drawn there when its
            // attack type matches the item in 11.
            if (slot == RightHandSlot || slot == SubRightHandSlot)
            {
                var own = WornAt(slot);
                // An empty hand (Count 0) never shows fashion and falls through to the default
                // item's id.
                if (HasFashionAt(RightHandSlot) && own.Count > 0)
                {
                    var f = FashionAt(RightHandSlot);
                    RanItemTable.Item mf = RanItemTable.Get(f.Mid, f.Sid), mo = RanItemTable.Get(own.MainId, own.SubId);
                    // Both ids must resolve in the item table and share an AttackType, and the
                    // fashion item must be a fashion item unless the gear pass is held.
                    if (mf != null && mo != null && mf.AttackType == mo.AttackType && (mf.IsFashion || RanItemTable.HasFashionGearPass())) return (f.Mid, f.Sid);
                }
                // Falls back to the held item's disguise if it has one, or else its own id.
                return WornAt(slot).AppearanceId;
            }
            if (HasFashionAt(slot))
            {
                var f = FashionAt(slot);
                var t = RanItemTable.Get(f.Mid, f.Sid);
                // Unlike the right-hand path, a fashion id missing from the item table is still
                // drawn here.
                if (t == null || t.IsFashion || RanItemTable.HasFashionGearPass()) return (f.Mid, f.Sid);
            }
            return WornAt(slot).AppearanceId;
        }

        public static bool HasFashionAt(int slot)
        {
            foreach (var f in Fashion) if (f.Slot == slot) return true;
            return false;
        }

        /// <summary>The fashion grade at a slot (0 = none).</summary>
        public static int FashionGradeAt(int slot)
        {
            // Reads the first matching row, like FashionAt and HasFashionAt.
            foreach (var f in Fashion) if (f.Slot == slot) return f.Grade;
            return 0;
        }

        public static OwnedItem WornAt(int slot)
        {
            // Returns the first item with a matching Slot, or default(OwnedItem) with Count 0 when
            // none is equipped.
            foreach (OwnedItem item in Worn) if (item.Slot == slot) return item;
            return default;
        }

        /// <summary>Whether the sub weapon set is in use (extreme classes only).</summary>
        public static bool UseArmSub { get; private set; }
        public static event Action ArmSetChanged;
        /// <summary>
        /// Only class indices 4 and 5 may use the sub weapon set.
        /// </summary>
        public static bool IsExtreme => ClassIndex == 4 || ClassIndex == 5;

        /// <summary>One-shot flag for a pending weapon-set swap request.</summary>
        public static bool ReqSwapArms { get; set; }

        public static void SetUseArmSub(bool sub)
        {
            // A request for the sub set is dropped for other classes. The event fires even when
            // the value did not change, and any pending swap flag is cleared.
            UseArmSub = sub && IsExtreme;
            ReqSwapArms = false; // absolute state: none pending
            ArmSetChanged?.Invoke();
        }

        /// <summary>
        /// Raises the weapon-set event without changing any state, so listeners can redraw from the
        /// current values.
        /// </summary>
        public static void NotifyArmSetChanged() { ArmSetChanged?.Invoke(); }

        /// <summary>Effective hand slots: main 5/6, sub 11/12 when the sub set is in use.</summary>
        public static int CurRHand => UseArmSub && IsExtreme ? SubRightHandSlot : RightHandSlot;
        public static int CurLHand => UseArmSub && IsExtreme ? SubLeftHandSlot : LeftHandSlot;

        /// <summary>Maps the main hand slots to the effective pair.</summary>
        public static int HandSlot(int slot)
        {
            // For example, an extreme class using the sub set maps 5 to 11 and 6 to 12. Any other
            // slot, including 11 and 12 themselves, passes through unchanged. CurRHand and
            // CurLHand check IsExtreme again because ClassIndex can change after SetUseArmSub
            // while UseArmSub stays set.
            if (slot == LeftHandSlot) return CurLHand;
            if (slot == RightHandSlot) return CurRHand;
            return slot;
        }

        /// <summary>The item effectively equipped in a hand slot.</summary>
        public static OwnedItem HeldAt(int slot) => WornAt(HandSlot(slot));

        public static int SkillLevel(int mainId, int subId)
        {
            // Returns the first matching level, or 0 for a skill not learned.
            foreach (KnownSkill skill in Skills) if (skill.MainId == mainId && skill.SubId == subId) return skill.Level;
            return 0;
        }

        /// <summary>Updates the own progress cache; vitals are clamped to their maxima.</summary>
        public static void UpdateProgress(long exp, long expToNext, int level, int statPoint, int skillPoint, int hp, int maxHp, int mp, int maxMp, int sp, int maxSp)
        {
            Exp = exp;
            ExpToNext = expToNext;
            Level = level;
            StatPoint = statPoint;
            SkillPoint = skillPoint;
            // Maxima fall back to the current value when they are 0 or less, then the current
            // values are clamped. For example, hp 700 with maxHp 600 gives 600, hp -20 gives 0,
            // and hp 350 with maxHp 0 gives 350 of 350.
            MaxHp = maxHp <= 0 ? hp : maxHp;
            MaxMp = maxMp <= 0 ? mp : maxMp;
            MaxSp = maxSp <= 0 ? sp : maxSp;
            Hp = Mathf.Clamp(hp, 0, MaxHp);
            Mp = Mathf.Clamp(mp, 0, MaxMp);
            Sp = Mathf.Clamp(sp, 0, MaxSp);
            // Down only at 0 HP with a known maximum; a MaxHp of 0 arises only when both hp and
            // maxHp are 0 or less, and it never marks down.
            SetDown(Hp <= 0 && MaxHp > 0);
            ProgressChanged?.Invoke();
        }

        public static event Action StatsChanged;

        /// <summary>Replaces the full own stat block, then announces it.</summary>
        public static void UpdateStats(int str, int sta, int dex, int intel, int spi, int pow, int statPoint)
        {
            // SkillPoint is left alone, and StatsChanged fires rather than ProgressChanged.
            Str = str;
            Sta = sta;
            Dex = dex;
            Intel = intel;
            Spirit = spi;
            Power = pow;
            StatPoint = statPoint;
            StatsChanged?.Invoke();
        }
        /// <summary>An incremental server vital update (without an experience block).</summary>
        public static void UpdateVitals(int hp, int mp, int sp, int maxHp = 0)
        {
            // Only the HP maximum can be updated here. Clamping uses the stored maxima, so before
            // SetVitals or UpdateProgress has set them (still 0), Hp, Mp and Sp all clamp to 0.
            if (maxHp > 0) MaxHp = maxHp;
            Hp = Mathf.Clamp(hp, 0, MaxHp);
            Mp = Mathf.Clamp(mp, 0, MaxMp);
            Sp = Mathf.Clamp(sp, 0, MaxSp);
            // The down state is checked only once MaxHp is known, and no ProgressChanged is raised
            // for this update.
            if (MaxHp > 0) SetDown(Hp <= 0);
        }

        public static void SetDown(bool down)
        {
            if (IsDown == down) return; // event on change only
            IsDown = down;
            DownStateChanged?.Invoke(down);
        }

        public static void SetDestination(int mapId, int gateId)
        {
            // Stored without checks or an event.
            MapId = mapId;
            GateId = gateId;
        }

        public static void SetSpawnPosition(Vector3 position)
        {
            // Stays valid until SetCharacter or Clear resets HasSpawnPosition.
            SpawnPosition = position;
            HasSpawnPosition = true;
        }

        public static void Clear()
        {
            // Apart from the CombatStatsChanged raised by ResetCombatStats, no events fire.
            // IsDown, UseArmSub, OptionStats, appearance ids, fashion, channel, credentials and
            // PendingTransfer keep their values.
            HasCharacter = false;
            HasSpawnPosition = false;
            ChaNum = 0;
            Name = string.Empty;
            Level = Hp = MaxHp = Mp = MaxMp = Sp = MaxSp = Str = Sta = Dex = Intel = Spirit = Power = SkillPoint = StatPoint = 0;
            Money = Exp = 0;
            ExpToNext = 0;
            HairColor = 0;
            Bright = 0;
            Hair = Face = Sex = ClassIndex = 0;
            MapId = GateId = 0;
            SpawnPosition = Vector3.zero;
            MaxCp = 0;
            Cp = 0;
            HasCp = false;
            // The combat reset raises its event before the skill and item lists below are emptied,
            // so a listener reading them then still sees the previous character's lists.
            ResetCombatStats();
            Skills = new List<KnownSkill>();
            SkillBar = new List<KnownSkill>();
            SkillsReceived = false;
            SkillBarMigrationChecked = false;
            Worn = new List<OwnedItem>();
            Bag = new List<OwnedItem>();
            ItemsReceived = false;
            InvenLine = 0;
            // Restores the same initial bag limits as the property initializers: 10 default lines,
            // 40 maximum lines and 60 usable cells.
            InvenDefaultLine = BagLinesPerPage;
            InvenMaxLine = 40;
            UsableCells = BagPageCells;
        }
    }
}
