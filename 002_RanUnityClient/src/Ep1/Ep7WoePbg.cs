/*
 * Client-side state for two scheduled PvP events, War of Emperium and Party Battlegrounds.
 * `Handle` routes each incoming packet id to `HandleWoe` or `HandlePbg`. These update the shared
 * `Woe`/`Pbg` records, the Emperium holder and the ranking lists, post chat text, and then raise
 * `Changed` so UI can redraw. The map and state predicates (`OnWoeField`, `OnPbgField`,
 * `OnPbgBattleMap`, `Field`) combine server state with land flags and with field maps learned from
 * ranking packets, and they drive enemy checks and revive timing. The `Send*` methods build
 * request envelopes, while `TickRevive` and `TickScores` are polled to run the revive countdown
 * and the score polling.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    // War of Emperium (WOE) + Party Battlegrounds (PBG).
    public static class Ep7WoePbg
    {
        /// <summary>
        /// Selects which of the two war records, titles and packet ids an operation uses; `Of` maps
        /// it to `Woe` or `Pbg`.
        /// </summary>
        public enum Kind
        {
            Woe,
            Pbg,
        }

        /// <summary>
        /// War phase values as they arrive on the wire in the state-info packets; `SetState` also
        /// uses them for its transition side effects.
        /// </summary>
        public const int StateEnded = 0,
            StateRegister = 1,
            StateBattle = 2,
            StateReward = 3;
        /// <summary>
        /// Countdown lengths used by `TryWarRebirth`, in unscaled seconds; the overlay shows them
        /// rounded up with `CeilToInt`.
        /// </summary>
        public const float WoeReviveSeconds = 10f, PbgReviveSeconds = 15f;

        // WOE packets
        public const ushort WoeStateRegister = 7000, WoeStateBattle = 7001, WoeStateReward = 7002,
            WoeStateEnded = 7003, WoeToBattleTime = 7004, WoeNextSched = 7005, WoeBattleInfoPc = 7006,
            WoeRegisterReq = 7007, WoeRegisterFb = 7008, WoeRejoinReq = 7009, WoeRejoinFb = 7010,
            WoeMapExitReq = 7011, WoeReviveReq = 7012, WoeTowerInfoReq = 7013, WoeTowerInfo = 7014,
            WoeTowerCapture = 7015, WoeTowerWinner = 7016, WoeRankInfoPc = 7017, WoeGuildRanking = 7018,
            WoeGuildMyRank = 7019, WoePlayerRanking = 7020, WoePlayerMyRank = 7021, WoeResuRanking = 7022,
            WoeResuMyRank = 7023;

        // PBG packets
        public const ushort PbgStateRegister = 7100, PbgStateBattle = 7101, PbgStateReward = 7102,
            PbgStateEnded = 7103, PbgToBattleTime = 7104, PbgNextSched = 7105, PbgBattleInfoPc = 7106,
            PbgRegisterReq = 7107, PbgRegisterFb = 7108, PbgRejoinReq = 7109, PbgRejoinFb = 7110,
            PbgQueueMoved = 7111, PbgQueueUpdate = 7112, PbgMapExitReq = 7113, PbgScoreInfoReq = 7114,
            PbgScoreUpdate = 7115, PbgReviveReq = 7116, PbgRankingUpdate = 7117, PbgRankingEnd = 7118,
            PbgRankInfoPc = 7119;

        /// <summary>
        /// Register feedback codes that change local flags; 9 and 10 mean registered and cancelled
        /// for both wars, and 8 means queued for PBG only.
        /// </summary>
        private const int WoeFbInvalidSchool = 4, WoeFbRegistered = 9, WoeFbCancelReg = 10;
        private const int PbgFbQueued = 8, PbgFbRegistered = 9, PbgFbCancelReg = 10;

        /// <summary>
        /// Mutable per-war record; exactly two instances exist (`Woe`, `Pbg`), and packet handlers
        /// overwrite their fields in place.
        /// </summary>
        public sealed class War
        {
            public Kind Kind;
            /// <summary>
            /// Set by any state, schedule or info packet for this war; every field predicate
            /// requires it, so a war never reported by the server is never treated as active.
            /// </summary>
            public bool Seen;
            public int State;          // Ep7WoePbg.StateRegister/StateBattle/StateReward/StateEnded
            /// <summary>
            /// Absolute expiry on the unscaled clock, so pausing or time scaling does not stretch
            /// the countdown; it is 0 after the war ends.
            /// </summary>
            public float RemainAt;     // unscaled Time.unscaledTime expiry
            public Sched Next;
            /// <summary>
            /// Minutes until battle from the to-battle packet; -1 means no countdown known, and
            /// entering `StateBattle` resets it to -1.
            /// </summary>
            public int ToBattleMinutes = -1;
            public int LevelReq, PlayerLimit, BattleSec;
            public int Players;
            public long ContriReq;
            /// <summary>
            /// For PBG these two flags are kept mutually exclusive by every handler that writes
            /// them; `QueueNum` is only meaningful while `Queued`.
            /// </summary>
            public bool Registered, Queued;
            public int QueueNum;
            /// <summary>
            /// Derived each read: with `RemainAt` 100 and the clock at 97.5 it returns 2.5; once
            /// the clock passes 100 it stays 0 instead of going negative.
            /// </summary>
            public float Remain { get { return Mathf.Max(0f, RemainAt - Time.unscaledTime); } }
        }

        /// <summary>
        /// One club row of the WOE guild ranking, or the player's own club row; `Index` is the
        /// server ordering key the list is sorted by.
        /// </summary>
        public sealed class WoeGuildRow
        {
            public int Index;
            public uint ClubId, MarkVer;
            public int Rank;
            public string Name = string.Empty, Leader = string.Empty;
            public int Kill, Death;
        }

        /// <summary>
        /// Shared by the kill ranking and the resurrection ranking; kill rows fill `Kill`, `Death`
        /// and `Hit`, resurrection rows fill `Resu`, and the other fields stay 0.
        /// </summary>
        public sealed class WoePlayerRow
        {
            public int Index;
            public uint ChaNum, Hit;
            public int Rank;
            public string Name = string.Empty;
            public int Kill, Death, School, Class, Resu;
        }

        /// <summary>
        /// One PBG score row, read by `ReadPbgRow` in fixed wire order for the own score, the live
        /// ranking and the last top list.
        /// </summary>
        public sealed class PbgRow
        {
            public uint ChaNum;
            public string Name = string.Empty;
            public int School, Class, Rank, Kill, Death, Resu, RewardPoint;
            public uint Heal, Total;
        }

        /// <summary>
        /// Next scheduled war as read by `ReadSched`; `Valid` is false when the server sends
        /// `uint.MaxValue` in the month field.
        /// </summary>
        public struct Sched
        {
            public bool Valid, CombatRecord;
            public int Day, Hour, Minute;
            public int BattleStartHour, BattleStartMinute, BattleEndHour, BattleEndMinute;
        }

        /// <summary>
        /// Singleton records returned by `Of`; readonly only fixes the reference, and handlers
        /// mutate the contents.
        /// </summary>
        public static readonly War Woe = new War { Kind = Kind.Woe };
        public static readonly War Pbg = new War { Kind = Kind.Pbg };

        /// <summary>
        /// Raised after every packet `Handle` accepts, and on demand through `RaiseChanged`;
        /// subscribers re-read the static state.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// Raised by `SetState` only on a transition into `StateRegister`; `EnsureHud` subscribes
        /// `OnRegisterOpened` to it.
        /// </summary>
        public static event Action<Kind> RegisterOpened;

        /// <summary>
        /// Current Emperium holder; `ClearWoeScores` resets it to 0 and empty strings when a WOE
        /// battle starts.
        /// </summary>
        public static uint EmperiumClub, EmperiumMarkVer;
        public static string EmperiumName = string.Empty, EmperiumLeader = string.Empty;
        public static readonly List<WoeGuildRow> WoeGuilds = new List<WoeGuildRow>();
        public static readonly List<WoePlayerRow> WoePlayers = new List<WoePlayerRow>();
        public static readonly List<WoePlayerRow> WoeResus = new List<WoePlayerRow>();
        public static WoeGuildRow WoeMyGuild;
        public static WoePlayerRow WoeMyPlayer, WoeMyResu;

        public static readonly List<PbgRow> PbgRanking = new List<PbgRow>();
        /// <summary>
        /// Staging buffer filled by `PbgRankingUpdate` packets and moved into `PbgRanking` on
        /// `PbgRankingEnd`, so readers never see a half-received ranking.
        /// </summary>
        private static readonly List<PbgRow> pbgIncoming = new List<PbgRow>();
        /// <summary>
        /// Top rows from the previous PBG, at most 10, excluding rows whose character number is
        /// `uint.MaxValue` or whose rank is 0.
        /// </summary>
        public static readonly List<PbgRow> PbgLastTop = new List<PbgRow>();
        public static PbgRow PbgMine;
        /// <summary>
        /// Participant total reported by the ranking-end packet; it can exceed the number of rows
        /// received.
        /// </summary>
        public static int PbgRankingTotal;

        /// <summary>
        /// Maps learned at runtime: the current map is stored when WOE capture or ranking packets,
        /// or non-lobby PBG ranking packets, arrive. This lets the field checks recognise maps
        /// whose land flags do not mark them; 0 means none learned.
        /// </summary>
        private static int woeFieldMap, pbgFieldMap;
        private static string deviceHash;
        /// <summary>
        /// Revive countdown state shared by `TryWarRebirth`, `ReviveRemain` and `TickRevive`; a
        /// `reviveAt` of 0 or less means no countdown is running.
        /// </summary>
        private static float reviveAt;
        private static bool reviveSent, wasDown;
        /// <summary>
        /// Unscaled time before which `TickScores` will not ask for the own PBG score again.
        /// </summary>
        private static float nextScoreAsk;

        public static War Of(Kind k) { return k == Kind.Woe ? Woe : Pbg; }
        public static bool WoeSeen { get { return Woe.Seen; } }
        public static bool PbgSeen { get { return Pbg.Seen; } }

        /// <summary>
        /// True if the land flags mark the map as WOE (`LandWoe` is read only when `LandFlagsFor`
        /// returns true), or if the map equals a learned WOE field map.
        /// </summary>
        public static bool IsWoeMap(int map)
        {
            return RanClubWarClient.LandFlagsFor(map) && RanClubWarClient.LandWoe
                || woeFieldMap != 0 && map == woeFieldMap;
        }

        public static bool IsPbgLobby(int map)
        {
            return RanClubWarClient.LandFlagsFor(map) && RanClubWarClient.LandPbgLobby;
        }

        public static bool IsPbgBattle(int map)
        {
            return RanClubWarClient.LandFlagsFor(map) && RanClubWarClient.LandPbgBattle;
        }

        public static bool OnWoeField
        {
            // Requires a seen WOE in battle or reward state on a WOE map; registration and ended
            // states never count as being on the field.
            get { return Woe.Seen && (Woe.State == StateBattle || Woe.State == StateReward) && IsWoeMap(GameSession.MapId); }
        }

        public static bool OnPbgField
        {
            get
            {
                // Requires a seen PBG in battle or reward state while on a lobby map, a battle
                // map, or the learned PBG field map.
                return Pbg.Seen && (Pbg.State == StateBattle || Pbg.State == StateReward)
                    && (IsPbgLobby(GameSession.MapId) || IsPbgBattle(GameSession.MapId)
                        || pbgFieldMap != 0 && GameSession.MapId == pbgFieldMap);
            }
        }

        public static bool OnPbgBattleMap
        {
            get
            {
                // Narrows `OnPbgField` to fighting maps: a flagged battle map, or the learned
                // field map when it is not flagged as a lobby.
                return OnPbgField && (IsPbgBattle(GameSession.MapId)
                    || pbgFieldMap != 0 && GameSession.MapId == pbgFieldMap && !IsPbgLobby(GameSession.MapId));
            }
        }

        /// <summary>
        /// WOE wins if both predicates somehow hold; null means the player is on neither war's
        /// field.
        /// </summary>
        public static War Field { get { return OnWoeField ? Woe : (OnPbgField ? Pbg : null); } }
        public static string Title(Kind k) { return k == Kind.Woe ? "War of Emperium" : "Party Battlegrounds"; }

        // During a WOE battle club mates are friendly; during a PBG battle party mates are.
        public static bool TryIsEnemy(int chaNum, out bool enemy)
        {
            // Returns false when neither war applies, leaving `enemy` false so the caller can use
            // its normal rules; in the reward phase both branches are skipped.
            enemy = false;
            if (OnWoeField && Woe.State == StateBattle)
            {
                enemy = !RanClubClient.IsClubMate(chaNum);
                return true;
            }
            if (OnPbgBattleMap && Pbg.State == StateBattle)
            {
                enemy = !RanPartyClient.IsPartyMate(chaNum);
                return true;
            }
            return false;
        }

        internal static bool Handle(ushort id, ref Ep1Wire.Reader r)
        {
            // WOE ids are 7000–7023 and PBG ids 7100–7119. An id in neither range short-circuits
            // to false without calling `HandlePbg`, and request ids inside a range fall to the
            // handlers' default false.
            bool hit = (id >= WoeStateRegister && id <= WoeResuMyRank)
                ? HandleWoe(id, ref r)
                : (id >= PbgStateRegister && id <= PbgRankInfoPc && HandlePbg(id, ref r));
            // `Changed` fires only for packets a handler accepted, so unknown ids cause no redraw.
            if (hit && Changed != null) Changed();
            return hit;
        }

        /// <summary>
        /// Reads fields strictly in wire order: month, day, hour and minute, an optional
        /// combat-record int (PBG only), four skipped u16 values, then the battle start and end
        /// times. A wrong `combatRecord` flag would shift every later field.
        /// </summary>
        private static Sched ReadSched(ref Ep1Wire.Reader r, bool combatRecord)
        {
            var s = new Sched();
            uint month = r.U32();
            s.Day = r.U16(); s.Hour = r.U16(); s.Minute = r.U16();
            if (combatRecord) s.CombatRecord = r.I32() != 0;
            r.U16(); r.U16(); r.U16(); r.U16();
            s.BattleStartHour = r.U16(); s.BattleStartMinute = r.U16();
            s.BattleEndHour = r.U16(); s.BattleEndMinute = r.U16();
            // `uint.MaxValue` in the month field is treated as no schedule, while the other fields
            // are still filled from the packet.
            s.Valid = month != uint.MaxValue;
            return s;
        }

        /// <summary>
        /// The only path that raises `RegisterOpened`; the battle-info packets write `State`
        /// directly and so never trigger it or the resets below.
        /// </summary>
        private static void SetState(War w, int state, float remain)
        {
            w.Seen = true;
            int old = w.State;
            w.State = state;
            // Negative durations are clamped, so a remain of -3 gives an expiry equal to now and
            // `Remain` reads 0.
            w.RemainAt = Time.unscaledTime + Mathf.Max(0f, remain);
            if (state == StateBattle) w.ToBattleMinutes = -1;
            // Fires once per registration window: a repeated register-state packet sees `old ==
            // StateRegister` and does nothing. Only PBG clears its registration here; WOE keeps
            // `Registered` until the war ends or feedback changes it.
            if (state == StateRegister && old != StateRegister)
            {
                if (w.Kind == Kind.Pbg)
                {
                    w.Registered = false;
                    w.Queued = false;
                    w.QueueNum = 0;
                }
                if (RegisterOpened != null) RegisterOpened(w.Kind);
            }
            // Ending clears both registration flags and the timer for either war, so the next
            // cycle starts unregistered.
            if (state == StateEnded)
            {
                w.Registered = false;
                w.Queued = false;
                w.QueueNum = 0;
                w.RemainAt = 0f;
            }
        }

        /// <summary>
        /// Prefers the localized game text for `key`; when it is missing, the fallback is formatted
        /// by `Tr` with `{0}`-style placeholders.
        /// </summary>
        private static string Text(string key, string fallbackThai, params object[] args)
        {
            string value = RanGameText.GetOrNull(key);
            if (value == null) return args != null && args.Length > 0 ? Tr.F(fallbackThai, args) : Tr.T(fallbackThai);
            // Localized text uses `%` placeholders; each argument replaces one `%` and the
            // character after it, in order. For example "in %d min" with 3 becomes "in 3 min".
            if (args != null)
            {
                foreach (object arg in args)
                {
                    int i = value.IndexOf('%');
                    // Stops substituting when no `%` is left or when `%` is the last character, so
                    // extra arguments are ignored and a trailing `%` is kept.
                    if (i < 0 || i + 1 >= value.Length) break;
                    value = value.Substring(0, i) + (arg == null ? null : arg.ToString()) + value.Substring(i + 2);
                }
            }
            return value;
        }

        /// <summary>
        /// Reads each WOE packet body in wire order, updates `Woe` and the ranking state, and
        /// reports whether the id was a WOE notification; any id without a case returns false.
        /// </summary>
        private static bool HandleWoe(ushort id, ref Ep1Wire.Reader r)
        {
            var w = Woe;
            switch (id)
            {
                case WoeStateRegister:
                    SetState(w, StateRegister, r.F32());
                    Ep1Protocol.Say(Tr.T("War of Emperium: เปิดลงทะเบียนแล้ว"), true);
                    return true;
                case WoeStateBattle:
                    {
                        // The remaining time is read before the player count because that is the
                        // wire order; `SetState` runs afterwards with the saved value.
                        float remain = r.F32();
                        w.Players = r.U16();
                        SetState(w, StateBattle, remain);
                        // A new battle wipes the previous holder and all rankings before new tower
                        // and ranking packets arrive.
                        ClearWoeScores();
                        Ep1Protocol.Say(Tr.T("War of Emperium: เริ่มการต่อสู้"), true);
                        return true;
                    }
                case WoeStateReward:
                    SetState(w, StateReward, r.F32());
                    Ep1Protocol.Say(Tr.T("War of Emperium: จบการต่อสู้ รอรางวัล"), true);
                    return true;
                case WoeStateEnded:
                    SetState(w, StateEnded, 0f);
                    Ep1Protocol.Line(Tr.T("War of Emperium: จบแล้ว ขอบคุณที่ร่วมศึก"));
                    return true;
                case WoeToBattleTime:
                    w.Seen = true;
                    // A value of 0 updates the field silently; only positive minutes post a chat
                    // line.
                    w.ToBattleMinutes = r.U16();
                    if (w.ToBattleMinutes > 0) Ep1Protocol.Line(Tr.F("War of Emperium จะเริ่มในอีก {0} นาที", w.ToBattleMinutes));
                    return true;
                case WoeNextSched:
                    w.Seen = true;
                    w.Next = ReadSched(ref r, false);
                    return true;
                case WoeBattleInfoPc:
                    w.Seen = true;
                    // Full snapshot sent on demand: the schedule, then state, remain, level
                    // requirement, player limit and registration flag.
                    w.Next = ReadSched(ref r, false);
                    {
                        int state = r.I32();
                        float remain = r.F32();
                        w.LevelReq = r.U16(); w.PlayerLimit = r.U16();
                        w.Registered = r.Bool();
                        // Assigned directly rather than through `SetState`, so a snapshot taken
                        // during registration does not reopen the window or clear flags.
                        w.State = state;
                        w.RemainAt = Time.unscaledTime + Mathf.Max(0f, remain);
                        // When the snapshot shows a running or finishing battle, tower ownership
                        // is requested immediately so the holder is known.
                        if (state == StateBattle || state == StateReward) SendSimple(WoeTowerInfoReq);
                    }
                    return true;
                case WoeRegisterFb:
                    {
                        int fb = r.I32();
                        // Other feedback codes leave `Registered` unchanged and only post their
                        // message.
                        if (fb == WoeFbRegistered) w.Registered = true;
                        else if (fb == WoeFbCancelReg) w.Registered = false;
                        Ep1Protocol.Say(WoeRegisterText(fb), fb == WoeFbRegistered || fb == WoeFbCancelReg);
                        return true;
                    }
                case WoeRejoinFb:
                    Ep1Protocol.Say(RejoinText(Kind.Woe, r.I32()));
                    return true;
                case WoeTowerInfo:
                    {
                        r.U16(); // tower id
                        uint bp = r.U32();
                        uint mark = r.U32();
                        string bpName = r.Str32();
                        string leader = r.Str32();
                        // A holder id of 0 means no club owns the tower; it is ignored and the
                        // previous holder stays.
                        if (bp != 0) SetEmperium(bp, mark, bpName, leader);
                        return true;
                    }
                case WoeTowerCapture:
                    {
                        // The capture packet carries no leader name, so the stored leader is kept;
                        // the trailing int is read only to consume it.
                        uint bp = r.U32(), mark = r.U32();
                        string bpName = r.Str32();
                        r.I32();
                        // A capture means the player is standing on the WOE field, so the current
                        // map is remembered for `IsWoeMap`.
                        woeFieldMap = GameSession.MapId;
                        SetEmperium(bp, mark, bpName, EmperiumLeader);
                        Ep1Protocol.Say(Tr.F("คลับ {0} ยึดเอ็มเพอเรียมได้!", bpName), true);
                        return true;
                    }
                case WoeTowerWinner:
                    {
                        int result = r.I32();
                        string winner = r.Str32();
                        string owner = r.Str32();
                        // Result 1 names the holding club, and result 2 formats the owner and
                        // winner names in that order; any other value reports that no club took
                        // the Emperium.
                        string text = result == 1 ? Tr.F("War of Emperium: คลับ {0} ครองเอ็มเพอเรียม", winner)
                            : result == 2 ? Tr.F("War of Emperium: คลับ {0} แย่งเอ็มเพอเรียมจากคลับ {1}", owner, winner)
                            : Tr.T("War of Emperium: ไม่มีคลับใดยึดเอ็มเพอเรียมได้");
                        Ep1Protocol.Say(text, true);
                        return true;
                    }
                case WoeRankInfoPc:
                    w.Seen = true;
                    {
                        uint bp = r.U32(), mark = r.U32();
                        string bpName = r.Str32(), leader = r.Str32();
                        // Unlike the tower-info packet, this sets the holder even when the club id
                        // is 0.
                        SetEmperium(bp, mark, bpName, leader);
                    }
                    return true;
                case WoeGuildRanking:
                    woeFieldMap = GameSession.MapId;
                    WoeGuilds.Clear();
                    int gc = r.U16();
                    // Loops while data remains; a row cut short by the end of the buffer is
                    // detected after reading and dropped, so `WoeGuilds` holds only complete rows.
                    for (int i = 0; i < gc && !r.Short; i++)
                    {
                        var g = new WoeGuildRow { Index = r.I32(), ClubId = r.U32(), Rank = r.U16(), Name = r.Str32(), Leader = r.Str32() };
                        g.Kill = r.U16(); g.Death = r.U16(); g.MarkVer = r.U32();
                        if (!r.Short) WoeGuilds.Add(g);
                    }
                    // Ordered by the server-sent `Index`, not by arrival order or `Rank`.
                    WoeGuilds.Sort(delegate(WoeGuildRow a, WoeGuildRow b) { return a.Index.CompareTo(b.Index); });
                    return true;
                case WoeGuildMyRank:
                    // The own-rank packet carries no index; object-initializer fields are read in
                    // the order written, which matches the wire order here.
                    WoeMyGuild = new WoeGuildRow { ClubId = r.U32(), Rank = r.U16(), Kill = r.U16(), Death = r.U16(), MarkVer = r.U32(), Name = r.Str32(), Leader = r.Str32() };
                    return true;
                case WoePlayerRanking:
                    woeFieldMap = GameSession.MapId;
                    WoePlayers.Clear();
                    int pc = r.U16();
                    for (int i = 0; i < pc && !r.Short; i++)
                    {
                        var p = new WoePlayerRow { Index = r.I32(), ChaNum = r.U32(), Rank = r.U16(), Name = r.Str32() };
                        p.Kill = r.U16(); p.Death = r.U16(); p.School = r.U16(); p.Class = r.U16(); p.Hit = r.U32();
                        if (!r.Short) WoePlayers.Add(p);
                    }
                    WoePlayers.Sort(delegate(WoePlayerRow a, WoePlayerRow b) { return a.Index.CompareTo(b.Index); });
                    return true;
                case WoePlayerMyRank:
                    // The character number is not in the packet and is filled from the session.
                    WoeMyPlayer = new WoePlayerRow { ChaNum = (uint)GameSession.ChaNum, Rank = r.U16(), Kill = r.U16(), Death = r.U16(), School = r.U16(), Class = r.U16(), Name = r.Str32(), Hit = r.U32() };
                    return true;
                case WoeResuRanking:
                    // The resurrection ranking uses the same row type but reads `Resu`, `Class`
                    // and `School` instead of kill data.
                    woeFieldMap = GameSession.MapId;
                    WoeResus.Clear();
                    int rc = r.U16();
                    for (int i = 0; i < rc && !r.Short; i++)
                    {
                        var p = new WoePlayerRow { Index = r.I32(), ChaNum = r.U32(), Rank = r.U16(), Name = r.Str32() };
                        p.Resu = r.U16(); p.Class = r.U16(); p.School = r.U16();
                        if (!r.Short) WoeResus.Add(p);
                    }
                    WoeResus.Sort(delegate(WoePlayerRow a, WoePlayerRow b) { return a.Index.CompareTo(b.Index); });
                    return true;
                case WoeResuMyRank:
                    // Wire order here is rank, resu, class, school, then name, which differs from
                    // the kill-rank order.
                    WoeMyResu = new WoePlayerRow { ChaNum = (uint)GameSession.ChaNum, Rank = r.U16(), Resu = r.U16(), Class = r.U16(), School = r.U16(), Name = r.Str32() };
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null names are stored as empty strings, so UI readers never see null.
        /// </summary>
        private static void SetEmperium(uint club, uint mark, string name, string leader)
        {
            EmperiumClub = club;
            EmperiumMarkVer = mark;
            EmperiumName = name ?? string.Empty;
            EmperiumLeader = leader ?? string.Empty;
        }

        /// <summary>
        /// Also nulls the three own-rank rows, so the UI shows nothing until fresh rank packets
        /// arrive.
        /// </summary>
        private static void ClearWoeScores()
        {
            SetEmperium(0, 0, string.Empty, string.Empty);
            WoeGuilds.Clear(); WoePlayers.Clear(); WoeResus.Clear();
            WoeMyGuild = null; WoeMyPlayer = null; WoeMyResu = null;
        }

        /// <summary>
        /// Maps a WOE register feedback code to chat text; code 5 shows `Woe.LevelReq` from the
        /// last battle-info snapshot, which is 0 if none has arrived.
        /// </summary>
        private static string WoeRegisterText(int fb)
        {
            switch (fb)
            {
                case 1: return Tr.T("ตอนนี้ลงทะเบียน War of Emperium ไม่ได้");
                case 2: return Tr.T("ลงทะเบียนได้เฉพาะช่อง 0");
                case 3: return Tr.T("รหัสตัวละครไม่ถูกต้อง");
                case 4: return Tr.T("ต้องมีคลับจึงลงทะเบียน War of Emperium ได้");
                case 5: return Tr.F("เลเวลไม่ถึง (ต้อง {0} ขึ้นไป)", Woe.LevelReq);
                case 9: return Tr.T("ลงทะเบียน War of Emperium แล้ว");
                case 10: return Tr.T("ยกเลิกการลงทะเบียนแล้ว");
                case 11: return Tr.T("ยกเลิกการลงทะเบียนไม่สำเร็จ");
                default: return Tr.T("ลงทะเบียนไม่สำเร็จ");
            }
        }

        /// <summary>
        /// PBG rejoin feedback is looked up as localized game text under the `PVP_PBG_REJOIN_FB_`
        /// prefix; WOE uses the `Tr` fallback text directly.
        /// </summary>
        private static string RejoinText(Kind k, int fb)
        {
            string prefix = k == Kind.Pbg ? "PVP_PBG_REJOIN_FB_" : null;
            switch (fb)
            {
                case 1:
                    return prefix != null ? Text(prefix + "NOTPOSSIBLE", "ตอนนี้กลับเข้าศึกไม่ได้") : Tr.T("ตอนนี้กลับเข้าศึกไม่ได้");
                case 2:
                    return prefix != null ? Text(prefix + "NOT_REGISTERED", "คุณไม่ได้ลงทะเบียนศึกนี้") : Tr.T("คุณไม่ได้ลงทะเบียนศึกนี้");
                case 3:
                    return prefix != null ? Text(prefix + "INVALID_CHARID", "รหัสตัวละครไม่ถูกต้อง") : Tr.T("รหัสตัวละครไม่ถูกต้อง");
                case 4:
                    return prefix != null ? Text(prefix + "INBATTLE", "คุณอยู่ในสนามศึกแล้ว") : Tr.T("คุณอยู่ในสนามศึกแล้ว");
                default:
                    return prefix != null ? Text(prefix + "FAILED", "กลับเข้าศึกไม่สำเร็จ") : Tr.T("กลับเข้าศึกไม่สำเร็จ");
            }
        }

        /// <summary>
        /// Fixed field order shared by the own-score, ranking and last-top packets; any change must
        /// be made for all three.
        /// </summary>
        private static PbgRow ReadPbgRow(ref Ep1Wire.Reader r)
        {
            var p = new PbgRow();
            p.ChaNum = r.U32();
            p.Name = r.Str32();
            p.School = r.U16(); p.Class = r.U16(); p.Rank = r.U16();
            p.Kill = r.U16(); p.Death = r.U16();
            p.Heal = r.U32(); p.Resu = r.U16(); p.Total = r.U32(); p.RewardPoint = r.U16();
            return p;
        }

        /// <summary>
        /// PBG counterpart of `HandleWoe`, which also handles the queue, the live score and
        /// two-step ranking delivery; any id without a case returns false.
        /// </summary>
        private static bool HandlePbg(ushort id, ref Ep1Wire.Reader r)
        {
            var w = Pbg;
            switch (id)
            {
                case PbgStateRegister:
                    SetState(w, StateRegister, r.F32());
                    Ep1Protocol.Say(Text("PVP_PBG_REG", "Party Battlegrounds: เปิดลงทะเบียนแล้ว"), true);
                    return true;
                case PbgStateBattle:
                    SetState(w, StateBattle, r.F32());
                    // Clears the own score and both ranking lists so stale data from the previous
                    // battle is never shown.
                    PbgMine = null;
                    PbgRanking.Clear();
                    pbgIncoming.Clear();
                    PbgRankingTotal = 0;
                    Ep1Protocol.Say(Text("PVP_PBG_BATTLE", "Party Battlegrounds: เริ่มการต่อสู้"), true);
                    return true;
                case PbgStateReward:
                    SetState(w, StateReward, r.F32());
                    Ep1Protocol.Say(Text("PVP_PBG_REWARD", "Party Battlegrounds: จบการต่อสู้ รอผลอันดับและรางวัล"), true);
                    return true;
                case PbgStateEnded:
                    SetState(w, StateEnded, 0f);
                    Ep1Protocol.Line(Tr.T("Party Battlegrounds: จบแล้ว ขอบคุณที่ร่วมศึก"));
                    return true;
                case PbgToBattleTime:
                    w.Seen = true;
                    w.ToBattleMinutes = r.U16();
                    // Chooses the localized key `PVP_PBG_TOBATTLE2` when exactly one minute
                    // remains, otherwise `PVP_PBG_TOBATTLE`; the fallback text is the same for
                    // both.
                    if (w.ToBattleMinutes > 0) Ep1Protocol.Line(Text(w.ToBattleMinutes == 1 ? "PVP_PBG_TOBATTLE2" : "PVP_PBG_TOBATTLE", "Party Battlegrounds จะเริ่มในอีก {0} นาที", w.ToBattleMinutes));
                    return true;
                case PbgNextSched:
                    w.Seen = true;
                    w.Next = ReadSched(ref r, true);
                    return true;
                case PbgBattleInfoPc:
                    w.Seen = true;
                    // PBG schedules include the combat-record int, so `true` is passed to keep the
                    // following fields aligned.
                    w.Next = ReadSched(ref r, true);
                    {
                        int state = r.I32();
                        float remain = r.F32();
                        w.LevelReq = r.U16(); w.ContriReq = r.U32();
                        w.PlayerLimit = r.U16(); w.BattleSec = r.U16();
                        w.Registered = r.I32() != 0;
                        w.Queued = r.I32() != 0;
                        w.QueueNum = r.U16();
                        // Queued and registered are exclusive.
                        if (w.Queued) w.Registered = false;
                        // Written directly, like the WOE snapshot, so no `RegisterOpened` event
                        // and no flag reset happen here.
                        w.State = state;
                        w.RemainAt = Time.unscaledTime + Mathf.Max(0f, remain);
                    }
                    return true;
                case PbgRegisterFb:
                    {
                        int fb = r.I32();
                        int qnum = r.U16();
                        // Queued, registered and cancelled feedback each set the flags and queue
                        // number together; other codes change nothing and only post a message.
                        if (fb == PbgFbQueued) { w.Queued = true; w.Registered = false; w.QueueNum = qnum; }
                        else if (fb == PbgFbRegistered) { w.Registered = true; w.Queued = false; w.QueueNum = 0; }
                        else if (fb == PbgFbCancelReg) { w.Registered = w.Queued = false; w.QueueNum = 0; }
                        string text = PbgRegisterText(fb);
                        // The queue position is appended only when the feedback is queued and the
                        // position is positive.
                        if (fb == PbgFbQueued && qnum > 0)
                            text += " - " + Text("PVP_PBG_REGISTER_FB_QUEUED_NUM", "ลำดับคิว {0}", qnum);
                        Ep1Protocol.Say(text, fb == PbgFbQueued || fb == PbgFbRegistered || fb == PbgFbCancelReg);
                        return true;
                    }
                case PbgRejoinFb:
                    Ep1Protocol.Say(RejoinText(Kind.Pbg, r.I32()));
                    return true;
                // The server moved the player from the queue into a free slot, so they are now
                // registered.
                case PbgQueueMoved:
                    w.Queued = false;
                    w.Registered = true;
                    w.QueueNum = 0;
                    Ep1Protocol.Say(Text("PVP_PBG_REGISTER_FB_REGISTERED", "ได้ที่ลงศึก Party Battlegrounds แล้ว"), true);
                    return true;
                case PbgQueueUpdate:
                    w.QueueNum = r.U16();
                    return true;
                case PbgScoreUpdate:
                    PbgMine = ReadPbgRow(ref r);
                    return true;
                case PbgRankingUpdate:
                    // Lobby maps are never learned as the field map; on any other map the current
                    // map becomes `pbgFieldMap`.
                    pbgFieldMap = IsPbgLobby(GameSession.MapId) ? pbgFieldMap : GameSession.MapId;
                    int c = r.U16();
                    // Rows are appended to the staging buffer across several update packets; a
                    // truncated last row is dropped.
                    for (int i = 0; i < c && !r.Short; i++)
                    {
                        var row = ReadPbgRow(ref r);
                        if (!r.Short) pbgIncoming.Add(row);
                    }
                    return true;
                case PbgRankingEnd:
                    // Publishes the staged rows in one step and then empties the buffer for the
                    // next ranking.
                    PbgRankingTotal = r.U16();
                    PbgRanking.Clear();
                    PbgRanking.AddRange(pbgIncoming);
                    pbgIncoming.Clear();
                    // Sorted by `Rank`; then the row whose character number equals the session's
                    // becomes `PbgMine`, the last match if there are several, and `PbgMine` is
                    // unchanged when none matches.
                    PbgRanking.Sort(delegate(PbgRow a, PbgRow b) { return a.Rank.CompareTo(b.Rank); });
                    foreach (var row in PbgRanking)
                        if ((int)row.ChaNum == GameSession.ChaNum) PbgMine = row;
                    return true;
                case PbgRankInfoPc:
                    w.Seen = true;
                    PbgLastTop.Clear();
                    // Reads at most 10 rows; empty slots (character number `uint.MaxValue` or rank
                    // 0) are skipped, so the list can be shorter.
                    for (int i = 0; i < 10 && !r.Short; i++)
                    {
                        var row = ReadPbgRow(ref r);
                        if (!r.Short && row.ChaNum != uint.MaxValue && row.Rank > 0) PbgLastTop.Add(row);
                    }
                    PbgLastTop.Sort(delegate(PbgRow a, PbgRow b) { return a.Rank.CompareTo(b.Rank); });
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps PBG register feedback to localized text; unknown codes use a fixed `Tr` fallback
        /// with no game-text key.
        /// </summary>
        private static string PbgRegisterText(int fb)
        {
            switch (fb)
            {
                case 1: return Text("PVP_PBG_REGISTER_FB_NOTPOSSIBLE", "ลงทะเบียนได้เฉพาะช่วงเปิดลงทะเบียน");
                case 2: return Text("PVP_PBG_REGISTER_FB_INVALID_CHANNEL", "ลงทะเบียนได้เฉพาะช่อง 0");
                case 3: return Text("PVP_PBG_REGISTER_FB_INVALID_CHARID", "รหัสตัวละครไม่ถูกต้อง");
                case 4: return Text("PVP_PBG_REGISTER_FB_LEVEL_LOW", "เลเวลต่ำกว่าที่ศึกกำหนด");
                case 5: return Text("PVP_PBG_REGISTER_FB_CONTRI_LOW", "แต้มคุณงามความดีไม่ถึงที่ศึกกำหนด");
                case 6: return Text("PVP_PBG_REGISTER_FB_ALREADY_REG", "ลงทะเบียนไว้แล้ว");
                case 7: return Text("PVP_PBG_REGISTER_FB_ALREADY_QUEUE", "อยู่ในคิวแล้ว");
                case PbgFbQueued: return Text("PVP_PBG_REGISTER_FB_QUEUED", "เต็มแล้ว - เข้าคิวรอ");
                case PbgFbRegistered: return Text("PVP_PBG_REGISTER_FB_REGISTERED", "ลงทะเบียน Party Battlegrounds แล้ว");
                case PbgFbCancelReg: return Text("PVP_PBG_REGISTER_FB_CANCEL_REG", "ยกเลิกการลงทะเบียนแล้ว");
                case 11: return Text("PVP_PBG_REGISTER_FB_CANCEL_FAIL", "ยกเลิกการลงทะเบียนไม่สำเร็จ");
                case 12: return Text("PVP_PBG_REGISTER_FB_DEVICE_REGISTERED", "เครื่องนี้ลงทะเบียนไปแล้ว");
                case 13: return Text("PVP_PBG_REGISTER_FB_DEVICE_INFO_ERROR", "อ่านข้อมูลเครื่องไม่ได้");
                default: return Tr.T("ลงทะเบียนไม่สำเร็จ");
            }
        }

        /// <summary>
        /// Requests whose only payload is the character number as an int32: rejoin, map exit,
        /// revive, tower info and score info.
        /// </summary>
        private static void SendSimple(ushort msg)
        {
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(msg, w.I32(GameSession.ChaNum).Bytes());
        }

        /// <summary>
        /// Sends a register or cancel request; cancel is always sent, while register is checked
        /// locally against the war state first.
        /// </summary>
        public static void SendRegister(Kind k, bool register)
        {
            var w = Of(k);
            // Registering is allowed in the register state, and for WOE also during battle;
            // otherwise the code-1 feedback text is shown and nothing is sent.
            if (w.State != StateRegister && (k != Kind.Woe || w.State != StateBattle) && register)
            {
                Ep1Protocol.Say(k == Kind.Woe ? WoeRegisterText(1) : PbgRegisterText(1));
                return;
            }
            using (var b = Ep1Wire.W())
            {
                if (k == Kind.Woe)
                {
                    // WOE body: character number, level as u16, then 1 to register or 0 to cancel.
                    b.I32(GameSession.ChaNum).U16((ushort)GameSession.Level).I32(register ? 1 : 0);
                    Ep1Wire.SendEnvelope(WoeRegisterReq, b.Bytes());
                }
                else
                {
                    // Contribution points are clamped to the u32 range before the cast, so -5 is
                    // sent as 0 and large values stop at `uint.MaxValue`.
                    long cp = Math.Max(0, Math.Min(uint.MaxValue, Ep1Envelope.ContributionPoint));
                    // PBG body adds contribution points before the flag and ends with the device
                    // hash string.
                    b.I32(GameSession.ChaNum).U16((ushort)GameSession.Level).U32((uint)cp).I32(register ? 1 : 0).Str32(DeviceHash());
                    Ep1Wire.SendEnvelope(PbgRegisterReq, b.Bytes());
                }
            }
        }

        /// <summary>
        /// Thin wrappers selecting the per-war packet id for the simple character-number request.
        /// </summary>
        public static void SendRejoin(Kind k) { SendSimple(k == Kind.Woe ? WoeRejoinReq : PbgRejoinReq); }
        public static void SendMapExit(Kind k) { SendSimple(k == Kind.Woe ? WoeMapExitReq : PbgMapExitReq); }
        public static void SendPbgScoreInfo() { SendSimple(PbgScoreInfoReq); }

        /// <summary>
        /// Computed at most once and cached; after a failure the empty string is cached, so later
        /// calls return it without retrying.
        /// </summary>
        private static string DeviceHash()
        {
            if (deviceHash != null) return deviceHash;
            try
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    // MD5 of the UTF-8 device identifier, written as 32 lowercase hex characters,
                    // two per byte.
                    byte[] h = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier ?? string.Empty));
                    var sb = new System.Text.StringBuilder(32);
                    foreach (byte x in h) sb.Append(x.ToString("x2"));
                    deviceHash = sb.ToString();
                }
            }
            catch (Exception)
            {
                deviceHash = string.Empty;
            }
            return deviceHash;
        }

        public static void OpenWoe() { Ep7WoePbgWindow.Open(Kind.Woe); }
        public static void OpenPbg() { Ep7WoePbgWindow.Open(Kind.Pbg); }

        /// <summary>
        /// Safe to call repeatedly: the handler is removed before it is added, so it is never
        /// subscribed twice.
        /// </summary>
        public static void EnsureHud(Transform parent)
        {
            Ep7WoePbgBoard.Ensure(parent);
            RegisterOpened -= OnRegisterOpened;
            RegisterOpened += OnRegisterOpened;
        }

        /// <summary>
        /// Opens the war window automatically when registration opens, unless the player is under
        /// the known level requirement or any atlas window is already open.
        /// </summary>
        private static void OnRegisterOpened(Kind k)
        {
            War war = Of(k);
            // A `LevelReq` of 0 (not yet received) skips the level check and allows the window to
            // open.
            if (war.LevelReq > 0 && GameSession.Level < war.LevelReq) return;
            if (RanAtlasWindow.AnyOpen) return; // never interrupt a tab/window the player chose
            Ep7WoePbgWindow.Open(k);
        }

        // Starts the field revive countdown (WOE 10 s, PBG 15 s) after HP reaches zero.
        public static bool TryWarRebirth()
        {
            // Only a war the player is on the field of, in battle or reward state, starts a
            // countdown; PBG also requires a fighting map, not the lobby.
            War war = Field;
            if (war == null || war.State != StateBattle && war.State != StateReward) return false;
            if (war.Kind == Kind.Pbg && !OnPbgBattleMap) return false;
            float wait = war.Kind == Kind.Woe ? WoeReviveSeconds : PbgReviveSeconds;
            // Clearing `reviveSent` re-arms `TickRevive` to send one request for this new
            // countdown.
            reviveSent = false;
            reviveAt = Time.unscaledTime + wait;
            // Example: PBG waits 15 s, so the overlay starts at 15 and the request goes out 15
            // unscaled seconds later.
            RanDeathOverlay.Show(Mathf.CeilToInt(wait));
            return true;
        }

        public static float ReviveRemain
        {
            // Returns -1 when no countdown is running or once the revive request has been sent;
            // otherwise the seconds left, never below 0.
            get { return reviveAt > 0f && !reviveSent ? Mathf.Max(0f, reviveAt - Time.unscaledTime) : -1f; }
        }

        /// <summary>
        /// Polled per frame. A transition into the down state starts a countdown if none is
        /// running; standing up cancels it; at expiry one revive request is sent if the war is
        /// still in battle or reward.
        /// </summary>
        internal static void TickRevive()
        {
            bool down = GameSession.IsDown;
            // Only the edge from up to down triggers, so remaining down does not restart the
            // countdown each tick.
            if (down && !wasDown && reviveAt <= 0f) TryWarRebirth();
            wasDown = down;
            if (reviveAt <= 0f || reviveSent) return;
            // Being revived by other means drops the pending countdown without sending anything.
            if (!down) { reviveAt = 0f; return; }
            if (Time.unscaledTime < reviveAt) return;
            War war = Field;
            // Cleared before the state check, so a war that left battle during the wait ends the
            // countdown without a request.
            reviveAt = 0f;
            if (war == null || war.State != StateBattle && war.State != StateReward) return;
            // Set before sending so later ticks return early; the next down edge then starts a
            // fresh countdown through `TryWarRebirth`.
            reviveSent = true;
            SendSimple(war.Kind == Kind.Woe ? WoeReviveReq : PbgReviveReq);
        }

        internal static void TickScores()
        {
            // Ask for the own score at most every 5 s while it is missing.
            if (!OnPbgField || Pbg.State != StateBattle || Time.unscaledTime < nextScoreAsk) return;
            // The throttle advances on every eligible tick even when the score is already known,
            // so a missing score is requested at most once every 5 s.
            nextScoreAsk = Time.unscaledTime + 5f;
            if (PbgMine == null) SendPbgScoreInfo();
        }

        /// <summary>
        /// Lets other code force a UI refresh without a packet, using the same `Changed`
        /// subscribers.
        /// </summary>
        internal static void RaiseChanged() { if (Changed != null) Changed(); }
    }
}
