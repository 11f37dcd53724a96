/*
 * Keeps the client's static view of a club death match event and sends its requests. Server
 * packets enter through Handle, which dispatches on the message id, reads each field in wire
 * order, updates phase, countdown, schedule, requirements and rankings, and then raises Changed
 * for every id it owns. SetState and ReadBattleInfo both move the phase; the phase changes reset
 * the per-match data (Clubs, First, Mine, Top, Final, DoublePoint) and can open the registration
 * window. Outgoing requests go through Ep1Wire.SendEnvelope and start with the character number. A
 * timed rebirth is armed by TryWarRebirth and only advances while Tick is called repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Club Death Match client. Tracks the event phases, the next scheduled match and the live
    /// club ranking pushed by the server, and sends the registration, rejoin, map-exit, score
    /// and war-rebirth requests.
    /// </summary>
    public static class Ep7CdmNet
    {
        /// <summary>
        /// Incoming ids are matched in Handle's switch; the request ids are used as envelope ids
        /// when sending.
        /// </summary>
        public const ushort MsgStateRegister = 5007;
        public const ushort MsgStateBattle = 5008;
        public const ushort MsgStateReward = 5009;
        public const ushort MsgStateEnded = 5010;
        public const ushort MsgToBattleTime = 5011;
        public const ushort MsgNextSched = 5012;
        public const ushort MsgBattleInfoPc = 5014;
        public const ushort MsgPlayerNum = 5015;
        public const ushort MsgRegisterReq = 5016;
        public const ushort MsgRegisterFb = 5017;
        public const ushort MsgRejoinReq = 5019;
        public const ushort MsgRejoinFb = 5020;
        public const ushort MsgMapExitReq = 5021;
        public const ushort MsgReviveReq = 5023;
        public const ushort MsgReviveReqFb = 5024;
        public const ushort MsgRankUpdate = 5027;
        public const ushort MsgRankEnd = 5028;
        public const ushort MsgScoreUpdate = 5029;
        public const ushort MsgScoreInfoReq = 5030;
        public const ushort MsgTopRankInfo = 5031;
        public const ushort MsgDoublePointUpdate = 5032;

        // GLCLUBDEATHMATCH_MSG_STATE
        public const int StateEnded = 0, StateRegister = 1, StateBattle = 2, StateReward = 3;

        // ----- registration schedule: the next scheduled match -----

        /// <summary>One row of the schedule the server pushes.</summary>
        public struct SchedNext
        {
            /// <summary>
            /// ScheduleNone in Index means no match is scheduled; Valid reads only this field.
            /// </summary>
            public uint Index;
            public int Day;
            public int Hour, Minute;                // nearest start
            public bool CombatRecord;

            public int PrevStartHour, PrevStartMinute;
            public int PrevEndHour, PrevEndMinute;

            public int BattleStartHour, BattleStartMinute;
            public int BattleEndHour, BattleEndMinute;

            public bool Valid => Index != ScheduleNone;
        }

        /// <summary>
        /// Marks an unranked or empty ClubRank. The static constructor also puts it in the rank and
        /// gp slots of reward rows the server has not filled.
        /// </summary>
        public const int RankNone = 65535;
        /// <summary>
        /// Sizes Top and Rewards, and caps how many reward rows ReadBattleInfo reads.
        /// </summary>
        public const int RankTop = 10;
        public const uint ScheduleNone = uint.MaxValue;

        /// <summary>Interval of the war-rebirth request while the character is down.</summary>
        public const float ReviveSeconds = 10f;

        // RegisterMsg_FB.RetValue
        public const int FbRegistered = 10;
        /// <summary>
        /// OnRegisterFb also treats the value 12 as a cancel that failed.
        /// </summary>
        public const int FbCancelReg = 11;
        public const int FbCancelNotEnoughMembers = 13;
        /// <summary>
        /// Indexed by the register feedback value through FbText, so the order must follow the
        /// codes: index 10 is REGISTERED (FbRegistered), 11 is CANCEL_REG, 12 is CANCEL_FAIL and 13
        /// is CANCEL_NOT_ENOUGH_MEMBERS.
        /// </summary>
        private static readonly string[] RegisterKeys =
        {
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_FAILED",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_INVALID_CHARID",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_NOTPOSSIBLE",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_INVALID_CHANNEL",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_LEVEL_LOW",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_INVALID_CLUB",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_CLUB_LEVEL_LOW",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_REQUIRE_RIGHTS",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_ALREADY_REG",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_FULL",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_REGISTERED",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_CANCEL_REG",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_CANCEL_FAIL",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_CANCEL_NOT_ENOUGH_MEMBERS",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_DEVICE_INFO_ERROR",
            "PVP_CLUB_DEATH_MATCH_REGISTER_FB_DEVICE_REGISTERED",
        };
        /// <summary>
        /// Index 3 (INBATTLE) is the only rejoin result shown as a positive message, both in Handle
        /// and in DoRegister.
        /// </summary>
        private static readonly string[] RejoinKeys =
        {
            "PVP_CLUB_DEATH_MATCH_REJOIN_FB_FAILED",
            "PVP_CLUB_DEATH_MATCH_REJOIN_FB_NOTPOSSIBLE",
            "PVP_CLUB_DEATH_MATCH_REJOIN_FB_NOT_REGISTERED",
            "PVP_CLUB_DEATH_MATCH_REJOIN_FB_INBATTLE",
        };

        /// Seconds left of the current phase, counted down locally from the last state packet.
        public static float Remain => Mathf.Max(0f, remainAt - Time.unscaledTime);
        /// <summary>
        /// True once any CDM packet has arrived since the last reset, when battle info reported an
        /// active event, or when the phase is not ended. OnField depends on it.
        /// </summary>
        public static bool Seen => seenState || infoOn || State != StateEnded;
        /// <summary>
        /// Absolute unscaled time at which the phase ends. A packet giving 90 s at time 100 sets it
        /// to 190, so Remain reads 60 at time 130 and stops at 0 after 190.
        /// </summary>
        private static float remainAt;

        /// <summary>Schedule of the next match.</summary>
        public static SchedNext Next = new SchedNext();

        /// <summary>Character level and club level required for registration, and the club
        /// player limits.</summary>
        public static int LevelReq = 1, ClubLevelReq = 1, ClubPlayerMin = 1, ClubPlayerMax = 1;
        public static int BattleSeconds;               // battle time (seconds)
        /// <summary>Master-only registration when set.</summary>
        public static bool ClubPlayerReqRights = true;
        /// <summary>
        /// Set by register feedback and by battle info, and cleared when the phase ends.
        /// </summary>
        public static bool Registered;
        public static int ClubParticipants;
        public static int BattleClubNum;               // clubs in this match, off the battle state packet

        /// <summary>
        /// Changed through SetDouble, and cleared directly at battle start and at end.
        /// </summary>
        public static bool DoublePoint;
        /// <summary>
        /// Rows of (Rank, Gp, Pp). ReadBattleInfo overwrites only the rows present before the
        /// packet runs short; the other rows keep their earlier values.
        /// </summary>
        public static readonly (int Rank, int Gp, int Pp)[] Rewards = new (int, int, int)[RankTop];

        /// <summary>
        /// Replaced entry by entry by MsgTopRankInfo, and refilled with empty ranks at battle
        /// start.
        /// </summary>
        public static readonly ClubRank[] Top = new ClubRank[RankTop];
        /// <summary>
        /// First and Mine are replaced with new objects rather than changed in place, so a caller
        /// holding an old reference keeps the old data.
        /// </summary>
        public static ClubRank First = new ClubRank();
        public static ClubRank Mine = new ClubRank();
        /// <summary>
        /// Keyed by ClubId, so each club appears once, and a rank update overwrites the club's
        /// earlier entry. Cleared when registration opens and when the event ends.
        /// </summary>
        public static readonly Dictionary<uint, ClubRank> Clubs = new Dictionary<uint, ClubRank>();
        /// <summary>
        /// Sorted snapshot of Clubs, built when the server reports the end of the ranking.
        /// </summary>
        public static readonly List<ClubRank> Final = new List<ClubRank>();

        /// <summary>
        /// Raised after Handle has applied a packet it owns; it is not raised for ids Handle
        /// declines.
        /// </summary>
        public static event Action Changed;
        public static event Action FinalRanking;

        public static bool IsCdmMap(int map) => IsCdmLobby(map) || IsCdmBattle(map);

        /// <summary>
        /// &amp;&amp; evaluates LandFlagsFor(map) first; the lobby and battle flags are read only
        /// when it returns true.
        /// </summary>
        public static bool IsCdmLobby(int map)
            => RanClubWarClient.LandFlagsFor(map) && RanClubWarClient.LandCdmLobby;

        public static bool IsCdmBattle(int map)
            => RanClubWarClient.LandFlagsFor(map) && RanClubWarClient.LandCdmBattle;

        /// <summary>Inside the CDM fight itself — the rebirth overlay only arms here.</summary>
        public static bool OnField => Seen && (State == StateBattle || State == StateReward) && IsCdmMap(GameSession.MapId);
        /// <summary>
        /// Set only by SetState and ReadBattleInfo. ReadBattleInfo stores the server's integer as
        /// it arrives.
        /// </summary>
        public static int State { get; private set; } = StateEnded;
        private static bool seenState;               // a CDM packet arrived since the last reset

        /// <summary>
        /// Array slots start as null references and zero tuples, so each slot is filled here.
        /// Next.Index is set because a default Index of 0 would make Valid true before any schedule
        /// arrives.
        /// </summary>
        static Ep7CdmNet()
        {
            for (int i = 0; i < RankTop; i++)
            {
                Top[i] = new ClubRank();
                Rewards[i] = (RankNone, RankNone, 0);
            }
            Next.Index = ScheduleNone;
        }

        /// <summary>Handles CDM server packets; returns false for ids we don't own.</summary>
        internal static bool Handle(ushort id, ref Ep1Wire.Reader r)
        {
            // Each case must read its fields in the order the packet carries them, or every later
            // field is misread.
            switch (id)
            {
                case MsgStateRegister: SetState(StateRegister, r.F32()); break;
                // The remaining time is read before the club count, and SetState runs last, so
                // both values are stored before Changed fires.
                case MsgStateBattle: { float remain = r.F32(); BattleClubNum = (int)r.U32(); SetState(StateBattle, remain); break; }
                case MsgStateReward: SetState(StateReward, r.F32()); break;
                case MsgStateEnded: SetState(StateEnded, 0f); break;
                case MsgToBattleTime:
                    // Minutes until the battle starts.
                    seenState = true;
                    // A count above one picks the TOBATTLE key and a count of exactly one picks
                    // TOBATTLE2. A count of 0 shows nothing. With 5, the %d in the chosen text
                    // becomes "5".
                    int mRemain = r.U16();
                    if (mRemain > 0) Notice(Printf(Text(
                        mRemain > 1 ? "PVP_CLUB_DEATH_MATCH_TOBATTLE" : "PVP_CLUB_DEATH_MATCH_TOBATTLE2",
                        Tr.T("ศึกคลับเดธแมตช์จะเริ่มใน %d นาที")), mRemain));
                    break;
                case MsgNextSched:
                    seenState = true;
                    Next = ReadSched(ref r);
                    break;
                case MsgBattleInfoPc: ReadBattleInfo(ref r); break;
                case MsgPlayerNum: ClubParticipants = r.U16(); break;
                // C# evaluates arguments left to right, so the I32 feedback is read before the U16
                // participant count, which is the wire order.
                case MsgRegisterFb: OnRegisterFb(r.I32(), r.U16()); break;
                case MsgRejoinFb:
                {
                    int fb = r.I32();
                    Ep1Protocol.Say(Ep1Protocol.FbText(RejoinKeys, fb), fb == 3);
                    break;
                }
                case MsgReviveReqFb:
                    // The rebirth went through: the death overlay goes away.
                    r.U16(); r.U16(); r.F32(); r.F32(); r.F32(); r.U16(); r.U16(); r.U16();
                    reviveAt = 0f;
                    RanDeathOverlay.Hide();
                    break;
                case MsgRankUpdate: ReadRankUpdate(ref r); break;
                case MsgRankEnd:
                {
                    // The leading U32 is discarded; only a nonzero second field builds the final
                    // ranking.
                    r.U32(); if (r.I32() != 0) BuildFinal();
                    break;
                }
                case MsgScoreUpdate:
                    // First and Mine arrive in that order. The double-point flag is set quietly,
                    // so no notice appears, and then a new leader may be announced.
                    First = ReadRank(ref r); Mine = ReadRank(ref r);
                    SetDouble(r.I32() != 0, true);
                    CheckFirstClaimed();
                    break;
                case MsgTopRankInfo:
                    for (int i = 0; i < RankTop; i++) Top[i] = ReadRank(ref r);
                    break;
                case MsgDoublePointUpdate: SetDouble(r.I32() != 0, false); break;
                default: return false;
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Object initializers run in textual order, which here is the wire order; reordering these
        /// members would change what is parsed.
        /// </summary>
        private static SchedNext ReadSched(ref Ep1Wire.Reader r) => new SchedNext
        {
            Index = r.U32(), Day = r.U16(), Hour = r.U16(), Minute = r.U16(),
            CombatRecord = r.I32() != 0,
            PrevStartHour = r.U16(), PrevStartMinute = r.U16(),
            PrevEndHour = r.U16(), PrevEndMinute = r.U16(),
            BattleStartHour = r.U16(), BattleStartMinute = r.U16(),
            BattleEndHour = r.U16(), BattleEndMinute = r.U16(),
        };

        /// <summary>
        /// The field order matters here as well; Str32 reads the two names between the id and the
        /// mark version.
        /// </summary>
        private static ClubRank ReadRank(ref Ep1Wire.Reader r) => new ClubRank
        {
            ClubId = r.U32(), ClubName = r.Str32(), MasterName = r.Str32(), MarkVer = r.U32(),
            Rank = r.U16(), Points = r.U16(), Kills = r.U16(), Deaths = r.U16(), Resu = r.U16(),
        };

        /// <summary>
        /// A full snapshot that sets the phase directly instead of calling SetState. No phase
        /// notices are shown and Clubs is kept. Final is still cleared outside the reward phase,
        /// and the window can open on entering registration.
        /// </summary>
        private static void ReadBattleInfo(ref Ep1Wire.Reader r)
        {
            Next = ReadSched(ref r);
            int state = r.I32();
            float remain = r.F32();
            LevelReq = r.U16();
            ClubLevelReq = r.U16();
            ClubPlayerMin = r.U16();
            ClubPlayerMax = r.U16();
            ClubPlayerReqRights = r.Bool();
            BattleSeconds = r.U16();
            Registered = r.Bool();
            ClubParticipants = r.U16();
            // If the phase is ended, no schedule is valid and BattleSeconds is 0, infoOn becomes
            // false and seenState is cleared. Seen then drops to false.
            infoOn = state != StateEnded || Next.Valid || BattleSeconds > 0;
            if (!infoOn) seenState = false;
            // Stops at the first short read, so a truncated packet fills only the leading rows.
            for (int i = 0; i < RankTop && !r.Short; i++)
            {
                int rank = r.U16(), gp = r.U16(), pp = r.U16();
                Rewards[i] = (rank, gp, pp);
            }

            int was = State;
            State = state;
            // Negative remaining time is clamped to 0, which makes Remain read 0 at once.
            remainAt = Time.unscaledTime + Mathf.Max(0f, remain);
            if (state != StateReward) Final.Clear();
            if (state == StateRegister && was != StateRegister) RaiseRegisterOpened();
            AskScoreIfOnMap();
        }

        /// <summary>
        /// Merges ranking rows into Clubs and refreshes First and Mine from the same rows.
        /// </summary>
        private static void ReadRankUpdate(ref Ep1Wire.Reader r)
        {
            seenState = true;
            r.I32();                                   // ClubNum — the client makes no use of it
            int count = r.U16();
            // A negative club id clamps to 0, and 0 means no own club, so Mine is then left
            // unchanged.
            uint mine = (uint)Math.Max(0, RanClubClient.ClubId);
            for (int i = 0; i < count && !r.Short; i++)
            {
                ClubRank rank = ReadRank(ref r);
                // Skips rows cut off by a short packet and rows with club id 0, so neither reaches
                // Clubs.
                if (r.Short || rank.ClubId == 0) continue;
                Clubs[rank.ClubId] = rank;
                if (rank.Rank == 1) First = rank;
                if (mine != 0 && rank.ClubId == mine) Mine = rank;
            }
            CheckFirstClaimed();
        }

        /// <summary>
        /// FinalRanking subscribers see the sorted Final before the window shows it.
        /// </summary>
        private static void BuildFinal()
        {
            Final.Clear();
            Final.AddRange(Clubs.Values);
            Final.Sort(CompareRank);
            FinalRanking?.Invoke();
            Ep7CdmWindow.ShowFinal();
        }

        /// <summary>Client ranking order: rank ascending, ties by id.</summary>
        public static int CompareRank(ClubRank a, ClubRank b)
            => a.Rank == b.Rank ? a.ClubId.CompareTo(b.ClubId) : a.Rank.CompareTo(b.Rank);

        /// <summary>Live ladder, best first.</summary>
        public static List<ClubRank> LiveSorted()
        {
            // Returns a new list on each call, so callers may sort or modify it without touching
            // Clubs.
            var all = new List<ClubRank>(Clubs.Values);
            all.Sort(CompareRank);
            return all;
        }

        /// <summary>
        /// Id of the last announced leader. It is reset to 0 at battle start and at end, so the
        /// first leader of each battle is announced.
        /// </summary>
        private static uint lastTopClub;
        private static void CheckFirstClaimed()
        {
            // Announces only during battle, only for a valid leader, and only when the leader's id
            // changes. If club 42 was announced, later updates still led by 42 stay silent, and a
            // switch to 57 prints once.
            if (State != StateBattle || !First.Valid || First.ClubId == lastTopClub) return;
            lastTopClub = First.ClubId;
            Ep1Protocol.Line(Printf(Text("PVP_CLUB_DEATH_MATCH_MESSAGE_FIRST_POSITION_CLAIMED",
                Tr.T("คลับ '%s' ได้อันดับ 1")), First.ClubName));
        }

        /// <summary>
        /// Set by ReadBattleInfo when the server reports an active phase, a valid schedule or a
        /// nonzero battle time.
        /// </summary>
        private static bool infoOn;

        /// <summary>
        /// A notice appears only on a change from off to on, when not quiet, and while OnField
        /// holds. Score updates pass quiet as true.
        /// </summary>
        private static void SetDouble(bool on, bool quiet)
        {
            bool was = DoublePoint;
            DoublePoint = on;
            if (!quiet && on && !was && OnField)
                RanHudMobile.Instance?.ShowNotice(Tr.T("คะแนนคู่! ฆ่า/ตายนับแต้มเพิ่ม"));
        }

        private static void SetState(int st, float remain)
        {
            seenState = true;
            int was = State;
            State = st;
            // Negative remaining time is clamped to 0.
            remainAt = Time.unscaledTime + Mathf.Max(0f, remain);
            switch (st)
            {
                case StateRegister:
                    // A new registration round starts with an empty ladder.
                    Clubs.Clear();
                    Notice(Text("PVP_CLUB_DEATH_MATCH_REG", Tr.T("เปิดลงทะเบียนศึกคลับเดธแมตช์แล้ว")));
                    // The window is raised only on entering registration, not when the register
                    // state is sent again.
                    if (was != StateRegister) RaiseRegisterOpened();
                    break;
                case StateBattle:
                    // Clears the previous match's leader, own entry, top list, result and double
                    // points.
                    First = new ClubRank();
                    Mine = new ClubRank();
                    lastTopClub = 0;
                    Final.Clear();
                    for (int i = 0; i < RankTop; i++) Top[i] = new ClubRank();
                    DoublePoint = false;
                    Notice(Text("PVP_CLUB_DEATH_MATCH_BATTLE", Tr.T("ศึกคลับเดธแมตช์เริ่มแล้ว")));
                    break;
                case StateReward:
                    Notice(Text("PVP_CLUB_DEATH_MATCH_REWARD", Tr.T("ศึกคลับเดธแมตช์จบแล้ว กรุณารอผลอันดับและรางวัล")));
                    break;
                // Any value other than register, battle or reward lands here, including
                // StateEnded. The ended notice shows only when leaving another phase.
                default:
                    Registered = false;
                    First = new ClubRank();
                    Mine = new ClubRank();
                    lastTopClub = 0;
                    DoublePoint = false;
                    Clubs.Clear();
                    Final.Clear();
                    reviveAt = 0f;
                    if (was != StateEnded) Notice(Text("PVP_CLUB_DEATH_MATCH_ENDED", Tr.T("ขอบคุณที่ร่วมศึกคลับเดธแมตช์")));
                    break;
            }
        }

        private static void OnRegisterFb(int fb, int participants)
        {
            seenState = true;
            switch (fb)
            {
                case FbRegistered: Registered = true; ClubParticipants = participants; break;
                case FbCancelReg: Registered = false; ClubParticipants = participants; break;
                case FbCancelNotEnoughMembers: Registered = false; ClubParticipants = participants; break;
                // Only the participant count is updated; Registered keeps its value.
                case 12: ClubParticipants = participants; break; // cancel failed
            }
            // Only successful registration and cancellation are shown as positive messages; every
            // other value uses its key from RegisterKeys.
            Ep1Protocol.Say(Ep1Protocol.FbText(RegisterKeys, fb), fb == FbRegistered || fb == FbCancelReg);
        }

        /// <summary>
        /// Builds a new writer on each call that holds only the character number.
        /// </summary>
        private static Ep1Wire.Writer CharIdBody() => Ep1Wire.W().I32(GameSession.ChaNum);

        /// <summary>While the state is register this toggles the club's registration; during
        /// battle it is the rejoin button. Checks that fail locally send nothing.</summary>
        public static void DoRegister()
        {
            // Checks run in order and the first failure shows its key and returns, so no request
            // is sent.
            if (State != StateRegister && State != StateBattle)
            { SayKey("PVP_CLUB_DEATH_MATCH_REGISTER_FB_NOTPOSSIBLE"); return; }
            // Only channel 0 may register or rejoin.
            if (GameSession.ChannelNo != 0)
            { SayKey("PVP_CLUB_DEATH_MATCH_REGISTER_FB_INVALID_CHANNEL"); return; }
            if (State == StateBattle)
            {
                if (!Registered) { SayKey("PVP_CLUB_DEATH_MATCH_REGISTER_FB_NOTPOSSIBLE"); return; }
                // Already on a CDM map: the INBATTLE text is shown locally and no rejoin request
                // is sent.
                if (IsCdmMap(GameSession.MapId)) { Ep1Protocol.Say(Ep1Protocol.FbText(RejoinKeys, 3), true); return; }
                Ep1Wire.SendEnvelope(MsgRejoinReq, CharIdBody());
                return;
            }
            // Requirements are checked only when registering; a cancel skips them.
            if (!Registered)
            {
                if (RanClubClient.ClubId == 0) { SayKey("PVP_CLUB_DEATH_MATCH_REGISTER_FB_INVALID_CLUB"); return; }
                if (GameSession.Level < LevelReq) { SayKey("PVP_CLUB_DEATH_MATCH_REGISTER_FB_LEVEL_LOW"); return; }
                if (RanClubClient.Rank < ClubLevelReq) { SayKey("PVP_CLUB_DEATH_MATCH_REGISTER_FB_CLUB_LEVEL_LOW"); return; }
            }
            // Sends register when not registered and cancel when registered.
            SendRegister(!Registered);
        }

        /// <summary>
        /// Body order: character number, level, register flag (1 or 0), device hash.
        /// </summary>
        public static void SendRegister(bool register) =>
            Ep1Wire.SendEnvelope(MsgRegisterReq,
                Ep1Wire.W().I32(GameSession.ChaNum).U16(GameSession.Level).I32(register ? 1 : 0)
                    .Str32(DeviceHash()));

        /// <summary>Asks to leave the CDM map.</summary>
        public static void SendMapExit() => Ep1Wire.SendEnvelope(MsgMapExitReq, CharIdBody());

        /// <summary>Asks for the club's running point totals. Only sent on the lobby or battle map.</summary>
        public static void SendScoreInfo()
        {
            // Off the lobby and battle maps nothing is sent.
            if (!IsCdmMap(GameSession.MapId)) return;
            Ep1Wire.SendEnvelope(MsgScoreInfoReq, CharIdBody());
        }

        /// <summary>Asks for the score list once the battle info arrives while on the map.</summary>
        private static void AskScoreIfOnMap()
        {
            // Called at the end of ReadBattleInfo, so a snapshot received mid-match or during
            // rewards on the map also asks for scores.
            if ((State == StateBattle || State == StateReward) && IsCdmMap(GameSession.MapId))
                SendScoreInfo();
        }

        /// <summary>SHA-256 of the device id, lowercase hex; empty when hashing fails.</summary>
        private static string DeviceHash()
        {
            // The first result is cached, including an empty string after a failure, so hashing
            // runs at most once.
            if (hash != null) return hash;
            try
            {
                using (var sha = SHA256.Create())
                {
                    // A null device id is hashed as an empty string.
                    byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier ?? string.Empty));
                    var sb = new StringBuilder(b.Length * 2);
                    // SHA-256 gives 32 bytes, and "x2" turns each into two lowercase hex digits,
                    // 64 characters in all.
                    foreach (byte x in b) sb.Append(x.ToString("x2"));
                    hash = sb.ToString();
                }
            }
            catch (Exception) { hash = string.Empty; }
            return hash;
        }
        private static string hash;

        // ------- war rebirth: 10 s hold on the death screen -------

        private static float reviveAt;

        /// <summary>Seconds left until the next rebirth request, or 0 when none is armed.</summary>
        public static float ReviveRemain => reviveAt > 0 ? Mathf.Max(0f, reviveAt - Time.unscaledTime) : 0f;

        /// <summary>Arms the timed rebirth on death. False outside the CDM fight.</summary>
        public static bool TryWarRebirth()
        {
            // Outside the CDM fight the caller keeps its normal death handling.
            if (!OnField) return false;
            reviveAt = Time.unscaledTime + ReviveSeconds;
            // The overlay starts at the ceiling of the interval, here 10.
            RanDeathOverlay.Show(Mathf.CeilToInt(ReviveSeconds));
            return true;
        }

        /// <summary>Drives <see cref="reviveAt"/>: sends the rebirth request every interval while
        /// the character is down, and cancels once it is up again or the fight is over.</summary>
        internal static void Tick()
        {
            // A reviveAt of 0 means no rebirth is armed.
            if (reviveAt <= 0) return;
            // Once the character is up again the timer is dropped without a request.
            if (!GameSession.IsDown) { reviveAt = 0f; return; }
            if (Time.unscaledTime < reviveAt) return;
            // The timer is re-armed before sending, so a character still down repeats the request
            // each interval. Armed at 100, it sends at 110 and again at 120.
            reviveAt = Time.unscaledTime + ReviveSeconds;
            // If the phase left battle or reward, the timer and overlay are cleared instead of
            // sending.
            if (State == StateBattle || State == StateReward)
                Ep1Wire.SendEnvelope(MsgReviveReq, CharIdBody());
            else
            {
                reviveAt = 0f;
                RanDeathOverlay.Hide();
            }
        }

        // ---------------- board ----------------

        /// <summary>Opens the register window.</summary>
        public static void OpenWindow() => Ep7CdmWindow.Open(false);

        /// <summary>Parks the result board in the HUD.</summary>
        public static void EnsureHud(Transform parent) => Ep7CdmBoard.Ensure(parent);

        /// <summary>Opens the window when registration opens, for eligible characters and only when
        /// no other atlas window is open.</summary>
        private static void RaiseRegisterOpened()
        {
            // Skips low-level or clubless characters, and never covers another atlas window that
            // is already open.
            if (GameSession.Level < LevelReq || RanClubClient.ClubId == 0) return;
            if (RanAtlasWindow.AnyOpen) return;
            Ep7CdmWindow.Open(false);
        }

        /// <summary>Game text for a CDM key, falling back to the given text.</summary>
        public static string Text(string key, string fallback)
            => RanGameText.GetOrNull(key) ?? fallback;

        /// <summary>Named word from the word catalogue, falling back to the given text.</summary>
        public static string Word(string key, int index, string fallback)
            => RanGameWord.GetOrNull(key, index) ?? fallback;

        /// <summary>printf-style for the CDM line formats: each conversion takes the next
        /// argument in order.</summary>
        private static readonly Regex Spec = new Regex(@"%[-+ 0#]*[0-9]*(\.[0-9]+)?[dusfxlI]+");

        /// <summary>
        /// Substitutes arguments in order, as text, for each printf-style spec matched by Spec.
        /// "%%" is not matched and stays as it is.
        /// </summary>
        public static string Printf(string fmt, params object[] args)
        {
            if (string.IsNullOrEmpty(fmt)) return string.Empty;
            int seq = 0;
            // Once the arguments run out, later specs stay in the text: Printf("%d and %s", 5)
            // gives "5 and %s".
            return Spec.Replace(fmt, m => seq < args.Length
                ? Convert.ToString(args[seq++])
                : m.Value);   // leave the spec intact when arguments run out
        }

        private static void SayKey(string key)
        {
            // When the key has no game text, FbText's entry for value 0 is used.
            string text = RanGameText.GetOrNull(key)
                          ?? Ep1Protocol.FbText(null, 0);   // generic fail
            Ep1Protocol.Say(text, false);
        }

        /// <summary>
        /// Notices are always shown as positive messages.
        /// </summary>
        private static void Notice(string text) => Ep1Protocol.Say(text, true);

        /// <summary>
        /// A new ClubRank has Rank set to RankNone and ClubId 0, so Valid is false until filled
        /// from a packet.
        /// </summary>
        public sealed class ClubRank
        {
            public uint ClubId;
            public string ClubName = string.Empty;
            public string MasterName = string.Empty;
            public uint MarkVer;
            public int Rank = RankNone;
            public int Points, Kills, Deaths, Resu;

            public bool Valid => Rank != RankNone && ClubId != 0;
            /// <summary>
            /// MemberwiseClone copies every field; the fields are all numbers or strings, so the
            /// copy shares no mutable state.
            /// </summary>
            public ClubRank Copy() => (ClubRank)MemberwiseClone();
        }
    }
}
