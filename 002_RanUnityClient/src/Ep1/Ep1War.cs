/*
 * Keeps the client's copy of three server-run war modes and answers them. Handle sorts each
 * incoming message id by range into a per-mode handler. The handler reads the payload, updates one
 * of the three shared War records or the static score, tower, ranking and flag tables, and prints
 * a chat line. Changed is raised only after a message was consumed. Outbound requests are built
 * with Ep1Wire and most carry the character number. TickScores and TickRevive must be called from
 * outside, per frame or on a timer; they drive the double-point clock, CTF score polling and the
 * delayed revive request.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    // War-class PvP: Tyranny, School Wars and Capture the Flag.
    //
    // Server-driven: the client follows a state machine it does not decide. Every change
    // arrives as an event:
    //
    //   state 0 ENDED -> state 1 REGISTER   start(reg_time)             open / sched reminder
    //   state 1 REGISTER -> state 2 BATTLE  start(battle_time)          warp in
    //   state 2 BATTLE -> state 3 REWARD    start(reward_time, result)  the fight is decided
    //   state 3 REWARD -> state 0 ENDED     start(end_time)             reward pass over
    //
    // Which war is actually on-field is decided by the Land PvP flags or the war's own map.
    public static class Ep1War
    {
        // A battle is three passes. Shared by Tyranny, School Wars and CTF.
        public const int StateEnded = 0;
        /// <summary>
        /// The state values are compared against the int read from status snapshots and against
        /// War.State, so they must match the server's numbering exactly.
        /// </summary>
        public const int StateRegister = 1;
        public const int StateBattle = 2;
        public const int StateReward = 3;

        /// <summary>Tyranny's default war map, used until the server names the battle map.</summary>
        public const int TyrannyMap = 222;

        /// <summary>
        /// Sentinel for an empty 16-bit id slot on the wire; reward buffs, reward items, the battle
        /// map and the low half of a Crow id are compared against it.
        /// </summary>
        private const int NullId = 65535;

        // --- message ids
        public const ushort TyStateRegister = 4637, TyStateBattle = 4638, TyStateReward = 4639, TyStateEnded = 4640;
        /// <summary>
        /// Handle dispatches by numeric range, so the ids inside each mode's block must stay
        /// contiguous; an id that falls inside a range but has no case in the handler is returned
        /// as not consumed.
        /// </summary>
        public const ushort TyToBattleTime = 4641, TyNextSched = 4642, TyBattleInfoPc = 4644;
        public const ushort TyRegisterReq = 4645, TyRegisterFb = 4646, TyQueueMoved = 4647, TyQueueUpdate = 4648;
        public const ushort TyRejoinReq = 4650, TyRejoinFb = 4651, TyMapExitReq = 4652;
        public const ushort TyTowerCapture = 4656, TyTowerInfoReq = 4657, TyTowerInfo = 4658, TyTowerWinner = 4661;
        public const ushort TyReviveReq = 4662, TyRankingUpdate = 4663, TyRankingEnd = 4664, TyRankInfoPc = 4666;
        /// <summary>Tyranny obelisk owner / club damage progress.</summary>
        public const ushort TyCrowOwner = 4677, TyCrowDamage = 4678;
        /// <summary>Tyranny obelisk captured by a club.</summary>
        public const ushort TyClubCapture = 6298;
        public const ushort TyClubRanking = 7200, TyClubMyRank = 7201, TyClubRankingReq = 7202;
        public const ushort TyRanking = 7203, TyMyRank = 7204, TyRankingReq = 7205;
        public const ushort TyResuRanking = 7206, TyMyResuRank = 7207, TyResuRankingReq = 7208;
        public const ushort SwStateRegister = 4747, SwStateBattle = 4748, SwStateReward = 4749, SwStateEnded = 4750;
        public const ushort SwToBattleTime = 4751, SwNextSched = 4752, SwBattleInfoPc = 4754;
        public const ushort SwRegisterReq = 4755, SwRegisterFb = 4756, SwQueueMoved = 4757, SwQueueUpdate = 4758;
        public const ushort SwRejoinReq = 4759, SwRejoinFb = 4760, SwMapExitReq = 4762;
        public const ushort SwScoreInfoReq = 4764, SwScoreInfo = 4765, SwScoreUpdateMap = 4768, SwReviveReq = 4769;
        public const ushort SwRankInfoPc = 4770, SwScoreWinner = 4772, SwRankingUpdate = 4773, SwRankingEnd = 4774;
        public const ushort SwScoreUpdateClient = 4776, SwMobKillNotice = 4779;
        public const ushort CtfStateRegister = 4787, CtfStateBattle = 4788, CtfStateReward = 4789, CtfStateEnded = 4790;
        public const ushort CtfToBattleTime = 4791, CtfNextSched = 4792, CtfBattleInfoPc = 4794;
        public const ushort CtfRegisterReq = 4795, CtfRegisterFb = 4796, CtfPlayerNum = 4797;
        public const ushort CtfPlayerTeamBrd = 4799; public const ushort CtfRejoinReq = 4800, CtfRejoinFb = 4801, CtfMapExitReq = 4803, CtfReviveReq = 4805, CtfRankInfoPc = 4806;
        public const ushort CtfRankingUpdate = 4807, CtfRankingEnd = 4808, CtfScoreInfoReq = 4810, CtfScoreInfo = 4811;
        public const ushort CtfCaptureUpdate = 4816, CtfWinner = 4818, CtfFlagActionCapture = 4819;
        /// <summary>Server -> client: flag carrier changed - reason, team, held[2], name.</summary>
        public const ushort CtfFlagHoldMsg = 4821;
        public const ushort CtfPlayerFlagHoldBrd = 4822;
        /// <summary>Server -> client: true flag positions for both teams. Two slots:
        /// int crow; DWORD id; D3DXVECTOR3 pos.</summary>
        public const ushort CtfFlagPosition = 4823;
        public const ushort CtfCrowHide = 4827;
        /// <summary>Server -> client: answer to a war revive request.</summary>
        public const ushort ReviveFb = 3582;

        /// <summary>
        /// A Tyranny obelisk Crow id carries this value in its low 16 bits; TowerIndexOf uses it to
        /// recognise an obelisk.
        /// </summary>
        private const int TowerMid = 51;
        /// <summary>
        /// The high 16 bits of an obelisk Crow id minus this value give the obelisk index 0..2.
        /// </summary>
        private const int TowerSidFirst = 34;

        /// <summary>School Wars double-point phase, and when it flips next.</summary>
        public static bool SwDoublePoint;
        /// <summary>
        /// Absolute Time.unscaledTime at which the double-point phase flips next; 0 means no flip
        /// is pending.
        /// </summary>
        public static float SwDoubleAt;
        /// <summary>
        /// Length in seconds of each double-point phase, used both for the local flip timer and to
        /// turn the server's elapsed time into a remaining time.
        /// </summary>
        public const float SwDoublePointTime = 300f;

        /// <summary>
        /// Values of FlagTarget.Crow; only CrowNpc (1) makes the locator and capture code treat the
        /// flag as a world Crow object.
        /// </summary>
        public const int CrowPc = 0;
        public const int CrowNpc = 1;

        /// <summary>
        /// Indexes into TyRankBoards and TyRankMine, and the page argument of SendTyRankingReq.
        /// </summary>
        public const int RankPageClub = 0;
        public const int RankPagePlayer = 1;
        public const int RankPageResu = 2;

        /// <summary>
        /// reviveSent blocks a second revive request until the server answers; reviveAt is the
        /// unscaled time the countdown ends, 0 when no countdown runs.
        /// </summary>
        private static bool reviveSent;
        private static float reviveAt;
        public const float ReviveSeconds = 15f;

        /// <summary>
        /// Unscaled time before which TickScores does not ask again for CTF scores; it starts at 0,
        /// so the first tick in battle asks at once.
        /// </summary>
        private static float nextCtfScoreAsk;

        /// <summary>The war record of a kind.</summary>
        public static War Of(Kind k)
        {
            // Tyranny and School Wars are matched by name; any other value, including a cast int
            // outside the enum, falls to the CTF record.
            switch (k)
            {
                case Kind.SchoolWars:
                    return SchoolWars;
                case Kind.Tyranny:
                    return Tyranny;
                default:
                    return Ctf;
            }
        }

        /// <summary>CTF is the only PvP chase mode. The target is the enemy flag; nothing while
        /// you carry it yourself.</summary>
        public static bool CtfLocatorTarget(out Vector3 pos)
        {
            // Each early return leaves pos at its default zero vector, so callers should rely only
            // on the bool.
            pos = default;
            var war = Ctf;
            // Team above 1 means this client has no CTF team (2 is the unassigned value), so there
            // is no enemy flag to aim at.
            if (!war.Seen || war.State != StateBattle || !war.OnField || war.Team > 1)
                return false;
            // CtfHolders is filled only by the flag-hold broadcast, so this depends on that
            // broadcast having named our own character number.
            if (CtfHolders.Contains((uint)GameSession.ChaNum))
                return false;   // already carrying the enemy flag; you have reached the target

            // The enemy flag is the other slot: team 0 aims at CtfFlags[1], team 1 at CtfFlags[0].
            var t = CtfFlags[1 - war.Team];
            if (!t.Valid)
                return false;
            pos = t.Pos;
            // For an NPC flag the server position can be stale; when WorldNet knows the mob, its
            // live position replaces the one from the last CtfFlagPosition message.
            if (t.Crow == 1 && WorldNet.Instance != null)
                // Use the live Crow object when it is known.
                if (WorldNet.Instance.MobPosition((int)t.Id) is Vector3 live)
                    pos = live;
            return true;
        }

        /// <summary>Request to take the enemy NPC flag. Returns whether the target is a flag Crow.
        /// The server decides the range/ownership checks; this only avoids pointlessly sending
        /// for your own flag or while your team already holds one.</summary>
        public static bool TryCaptureFlag(int gaeaId)
        {
            // Finds which flag slot, if any, is an NPC flag Crow with this gaea id; if both slots
            // matched, the later one (index 1) would win.
            int targetFlag = -1;
            for (int i = 0; i < 2; i++)
                if (CtfFlags[i].Valid && CtfFlags[i].Crow == 1 && (int)CtfFlags[i].Id == gaeaId)
                    targetFlag = i;
            // Not a flag Crow at all: returns false so the caller can fall back to its normal
            // interaction for this target.
            if (targetFlag < 0)
                return false;

            var war = Ctf;
            // A flag Crow is still reported as handled (true) even when nothing is sent: outside
            // battle, without a team, clicking our own team's flag, or while our team's hold slot
            // in CtfFlagHold is non-zero.
            if (war.State != StateBattle || war.Team > 1 || targetFlag == war.Team ||
                CtfFlagHold[war.Team] != 0)
                return true;

            // The capture request carries the flag's gaea id as a 32-bit value followed by our
            // character number; the server checks the rest.
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(CtfFlagActionCapture,
                    w.U32((uint)gaeaId).I32(GameSession.ChaNum).Bytes());
            return true;
        }

        /// <summary>Leaving the match forgets both flags and shows every locally hidden Crow again.</summary>
        private static void ClearCtfFlags()
        {
            // Resetting Id to uint.MaxValue is what makes FlagTarget.Valid false, so the locator
            // stops aiming at an old flag.
            for (int i = 0; i < 2; i++)
                CtfFlags[i] = new FlagTarget { Id = uint.MaxValue };
            // Every Crow hidden by CtfCrowHide is shown again before the set is cleared; clearing
            // first would leave those objects inactive.
            foreach (uint id in CtfHiddenCrows)
                ShowCrow(id, true);
            CtfHiddenCrows.Clear();
        }

        /// <summary>Show or hide only the local Crow object; the server is not told.</summary>
        private static void ShowCrow(uint gaeaId, bool show)
        {
            // When WorldNet or the mob's root is not present, nothing happens; SetActive is only
            // called when the active flag actually differs.
            var root = WorldNet.Instance != null ? WorldNet.Instance.MobRoot((int)gaeaId) : null;
            if (root != null && root.gameObject.activeSelf != show)
                root.gameObject.SetActive(show);
        }

        /// <summary>Any field war's state changed.</summary>
        public static event Action Changed;

        /// <summary>A registration window opened.</summary>
        public static event Action<Kind> RegisterOpened;

        /// <summary>The war this client is standing in, or null outside one.</summary>
        public static War Field
        {
            // Checked in a fixed order, so if more than one war reports OnField the Tyranny record
            // wins, then School Wars, then CTF.
            get
            {
                if (Tyranny.Seen && Tyranny.OnField) return Tyranny;
                if (SchoolWars.Seen && SchoolWars.OnField) return SchoolWars;
                if (Ctf.Seen && Ctf.OnField) return Ctf;
                return null;
            }
        }

        /// <summary>Whether the map is a PvP field map: Tyranny's battle map, a Land PvP field,
        /// the School Wars / CTF map, an Ep7 CDM/WOE/PBG map, a club-war room or the CDM arena.</summary>
        public static bool IsWarMap(int map)
        {
            // Map ids of zero or below never count as war maps.
            if (map <= 0) return false;
            if (map == Tyranny.BattleMap && Tyranny.Seen) return true;
            // The Land PvP flags describe the map this client is on now, so they only make the
            // current map a war map, never another map id.
            if (map == GameSession.MapId && RanClubWarClient.LandPvpKnown &&
                (RanClubWarClient.LandPvpTyranny || RanClubWarClient.LandPvpSchoolWars ||
                 RanClubWarClient.LandPvpCtf))
                return true;
            // School Wars and Capture the Flag maps, by the map the server told us they are on.
            if (SchoolWars.fieldMap == map || Ctf.fieldMap == map) return true;
            // Ep7 modes are asked after the Ep1 wars, so an Ep1 match returns before these calls
            // are made.
            if (Ep7CdmNet.IsCdmMap(map) || Ep7WoePbg.IsWoeMap(map)
                || Ep7WoePbg.IsPbgLobby(map) || Ep7WoePbg.IsPbgBattle(map))
                return true;
            // Each club-war room's map counts as a war map.
            foreach (var r in RanClubWarClient.Rooms)
                if (r.ClubMap == map) return true;
            // When the CDM client is enabled its arena comparison is the final answer; otherwise
            // the map is not a war map.
            if (RanCdmClient.Enabled) return RanCdmClient.ArenaMap == map;
            return false;
        }

        // In CTF the enemy is the other team; in Tyranny with a known club it is any other club;
        // otherwise it is any other school.
        public static bool IsEnemyOnField(int otherSchool, uint otherChaNum, int otherClub = -1)
        {
            // Outside a war field, or once the field's war has ended, nobody is treated as an
            // enemy.
            var f = Field;
            if (f == null || f.State == StateEnded) return false;
            // In CTF, school and club are ignored; only the announced team in CtfTeamOf decides,
            // and a player never announced is not an enemy.
            if (f.Kind == Kind.Ctf)
            {
                if (!CtfTeamOf.TryGetValue(otherChaNum, out int t))
                    return false;   // not a CTF player
                // With our own team at 2 (none), nobody counts as an enemy, even players with a
                // known team.
                return t != f.Team && f.Team != 2;
            }
            // A negative club means the caller did not pass one, so Tyranny falls back to the
            // school comparison below.
            if (f.Kind == Kind.Tyranny && otherClub >= 0)
                return otherClub != RanClubClient.ClubId;
            return otherSchool != GameSession.School;
        }

        /// <summary>Server school label; falls back to the numeric id.</summary>
        public static string SchoolName(int school)
        {
            // A missing or empty label gives the school number as text, e.g. school 2 becomes "2".
            var label = RanGameExtText.GetOrNull("NEW_CHAR_SELECT_SCHOOL_NAME", school);
            return string.IsNullOrEmpty(label) ? school.ToString() : label;
        }

        /// <summary>CTF team name: "ทีมแดง"/"ทีมน้ำเงิน".</summary>
        public static string TeamName(int team)
        {
            string server = RanGameWord.GetOrNull("PVP_CAPTURE_THE_FLAG_TEAM_TEXT", team);
            // Team 0 is red and every other value is blue; the server word, when present, replaces
            // only the Thai text passed to Tr.Pick.
            return Tr.Pick(server ?? (team == 0 ? "ทีมแดง" : "ทีมน้ำเงิน"),
                team == 0 ? "Red team" : "Blue team");
        }

        /// <summary>"School Wars" / "Tyranny" / "Capture the Flag" - by kind.</summary>
        public static string Title(Kind k) => k switch
        {
            Kind.Tyranny => "Tyranny",
            Kind.SchoolWars => "School Wars",
            _ => Tr.Pick("ชิงธง (CTF)", "Capture The Flag"),
        };

        // Tyranny's three capturable obelisks, shown as position 1/2/3.
        public static string TowerName(int idx) => Tr.F("เสา {0}", idx + 1);

        // ---------------------------------------------------------------- decode

        /// <summary>true if <paramref name="id"/> belongs to a war - the client consumes it then.</summary>
        internal static bool Handle(ushort id, ref Ep1Wire.Reader r)
        {
            // The order of the arms matters only for readability here: the id ranges do not
            // overlap, and the lone club-capture id sits outside the Tyranny range, so it is
            // listed on its own.
            bool h = id switch
            {
                (>= TyStateRegister and <= TyCrowDamage) or TyClubCapture => HandleTyranny(id, ref r),
                >= TyClubRanking and <= TyResuRankingReq => HandleTyRanking(id, ref r),
                ReviveFb => HandleRevive(ref r),
                >= SwStateRegister and <= SwMobKillNotice => HandleSchoolWars(id, ref r),
                >= CtfStateRegister and <= CtfCrowHide => HandleCtf(id, ref r),
                _ => false,
            };
            // Listeners are told only about messages a handler consumed; an unknown id leaves
            // Changed silent and returns false to the caller.
            if (h) Changed?.Invoke();
            return h;
        }

        /// <summary>
        /// Wire layout: a 32-bit season field, day/hour/minute, four 16-bit fields that are
        /// skipped, then start hour/minute and end hour/minute.
        /// </summary>
        private static Sched ReadSched(ref Ep1Wire.Reader r)
        {
            var s = default(Sched);
            // The season field is read only to decide Valid below.
            uint unused = r.U32();                 // season_id - never shown
            s.Day = r.U16(); s.Hour = r.U16(); s.Minute = r.U16();
            r.U16(); r.U16(); r.U16(); r.U16();    // start/end week/hour/minute - never shown
            s.StartHour = r.U16(); s.StartMinute = r.U16();
            s.EndHour = r.U16(); s.EndMinute = r.U16();
            // A season field of uint.MaxValue marks an empty schedule, so Valid is false and the
            // record's other fields should be ignored.
            s.Valid = unused != uint.MaxValue;
            return s;
        }

        /// <summary>Schedule with the combat-record flag between minute and the skipped fields.</summary>
        private static Sched ReadSchedEp7(ref Ep1Wire.Reader r)
        {
            // Same layout as ReadSched except for one extra 32-bit combat-record flag after the
            // minute; School Wars and CTF use this form, Tyranny the other.
            var s = default(Sched);
            uint unused = r.U32();                 // season_id
            s.Day = r.U16(); s.Hour = r.U16(); s.Minute = r.U16();
            // Any non-zero value counts as true.
            s.CombatRecord = r.I32() != 0;
            r.U16(); r.U16(); r.U16(); r.U16();    // start/end week/hour/minute
            s.StartHour = r.U16(); s.StartMinute = r.U16();
            s.EndHour = r.U16(); s.EndMinute = r.U16();
            s.Valid = unused != uint.MaxValue;
            return s;
        }

        /// <summary>Tyranny schedule: sched + reward buffs + rebirth block + map + combat flag.
        /// Only the reward buffs, the battle map and the combat flag are kept.</summary>
        private static void ReadTyNext(ref Ep1Wire.Reader r, War w)
        {
            // The Tyranny form reads the short schedule and then the combat flag at the very end
            // of the message instead of after the minute.
            w.Next = ReadSched(ref r);
            // The reward flag gates the buffs: with it off, all five buff slots are still read so
            // the reader stays aligned, but none is kept.
            bool haveReward = r.I32() != 0;
            r.I32();                               // reward_point - never shown
            w.RewardBuffs.Clear();
            // Five fixed slots of three 16-bit values each; clearing the list first means a repeat
            // message replaces the buffs instead of appending.
            for (int i = 0; i < 5; i++)            // reward buff: id, time, limit
            {
                int id = r.U16(), time = r.U16();
                r.U16();
                // A slot is dropped when the message ran short or its id equals NullId, so an
                // empty slot in the middle does not stop later slots from being kept.
                if (haveReward && !r.Short && id != NullId)
                    w.RewardBuffs.Add((id, time));
            }
            // Four groups of 2 + 10 16-bit values, 48 in all, are read and discarded; the rebirth
            // times used by ReviveDelay come from the battle-info message instead.
            for (int i = 0; i < 4; i++)            // rebirth block - skipped
            {
                r.U16(); r.U16();
                for (int j = 0; j < 10; j++) r.U16();
            }
            // The battle map is kept only when it was read in full, is not NullId and is positive;
            // otherwise BattleMap keeps its previous value, at first TyrannyMap.
            int map = r.U16(); r.U16();            // battle map, pad
            if (!r.Short && map != NullId && map > 0) w.BattleMap = map;
            w.Next.CombatRecord = r.I32() != 0;
        }

        /// <summary>
        /// The row layout depends on the war kind, so the same reader call must be given the war's
        /// Kind or every later field is misaligned.
        /// </summary>
        private static PlayerRow ReadPlayer(ref Ep1Wire.Reader r, Kind k)
        {
            var p = new PlayerRow
            {
                ChaNum = r.U32(), Name = r.Str32(), School = r.U16(), Class = r.U16(),
            };
            // CTF rows insert a team after the class and a flag count after the two ranks.
            if (k == Kind.Ctf) p.Team = r.U16();
            p.RankAll = r.U16(); p.RankSide = r.U16();
            if (k == Kind.Ctf) p.Flag = r.U16();
            p.Kill = r.U16(); p.Death = r.U16();
            if (k != Kind.SchoolWars) p.Damage = r.U32();   // School Wars does not record damage
            p.Heal = r.U32(); p.Resu = r.U16(); p.Total = r.U32(); p.RewardPoint = r.U16();
            if (k == Kind.SchoolWars) p.MobKill = r.U16();
            return p;
        }

        /// <summary>
        /// At most ten rows are read; the top list is rebuilt from scratch every time.
        /// </summary>
        private static void ReadTop(ref Ep1Wire.Reader r, War w)
        {
            w.Top.Clear();
            // Stops early once the reader has run short.
            for (int i = 0; i < 10 && !r.Short; i++)
            {
                var p = ReadPlayer(ref r, w.Kind);
                // A row is kept only if it was read in full, has a real character number (not
                // uint.MaxValue) and a non-empty name.
                if (!r.Short && p.ChaNum != uint.MaxValue && !string.IsNullOrEmpty(p.Name))
                    w.Top.Add(p);
            }
        }

        /// <summary>A live-scoreboard chunk; rows collect until the ranking-end message.</summary>
        private static void ReadLiveChunk(ref Ep1Wire.Reader r, War w)
        {
            // Each chunk begins with its row count; rows are added to the war's incoming list, not
            // to Live, so the shown board does not flicker while chunks arrive.
            int n = r.U16();
            for (int i = 0; i < n && !r.Short; i++)
            {
                var p = ReadPlayer(ref r, w.Kind);
                if (!r.Short && p.ChaNum != uint.MaxValue) w.incoming.Add(p);
            }
        }
        /// <summary>
        /// Called on the ranking-end message; Live is replaced in one step, and incoming is emptied
        /// so the next round starts clean.
        /// </summary>
        private static void FinishLive(War w)
        {
            w.Live.Clear();
            w.Live.AddRange(w.incoming);
            w.incoming.Clear();
            // Sorted by overall rank ascending; List.Sort is not stable, so rows with equal
            // RankAll may swap order.
            w.Live.Sort((a, b) => a.RankAll.CompareTo(b.RankAll));
        }

        /// <summary>Reward items for win/lost and their limits.</summary>
        private static void ReadRewardInfo(ref Ep1Wire.Reader r, War w)
        {
            // Four 16-bit ids read in this order: win main, win sub, lost main, lost sub, then the
            // two limits.
            int wMain = r.U16(), wSub = r.U16(), lMain = r.U16(), lSub = r.U16();
            w.RewardItemWin = (wMain, wSub);
            w.RewardItemLost = (lMain, lSub);
            w.RewardWinLimit = r.U16();
            w.RewardLostLimit = r.U16();
        }

        /// <summary>
        /// Turns a remaining-seconds value into an absolute deadline on the unscaled clock, so
        /// War.Remain keeps counting down while Time.timeScale changes.
        /// </summary>
        private static void SetState(War w, int state, float remain)
        {
            w.Seen = true;
            int prev = w.State;
            w.State = state;
            // A negative remain from the server is clamped to 0, so the deadline is never in the
            // past when set.
            w.RemainAt = Time.unscaledTime + Mathf.Max(0f, remain);
            // Only the first register message of a window resets the record; a repeated register
            // message with the war already in register state keeps registration, queue and winner
            // as they are.
            if (state == StateRegister && prev != StateRegister)
            {
                w.Registered = false;      // a fresh registration window
                w.Queued = false;
                w.QueueNum = 0;
                w.Winner = -1;
                w.FullWin = false;
                w.Live.Clear();
                RegisterOpened?.Invoke(w.Kind);
            }
            // ToBattleMinutes -1 marks the countdown notice as used, so a UI no longer shows the
            // minutes left.
            if (state == StateBattle) w.ToBattleMinutes = -1;   // battle started - the notice is spent
        }

        /// <summary>Server text for the key, else the translated fallback; each % placeholder takes
        /// the next argument.</summary>
        private static void Say(string key, string fallback, params object[] args)
        {
            // Server text wins over the translated fallback; the fallback goes through Tr.T only
            // when the server has no text for the key.
            string msg = RanGameText.GetOrNull(key) ?? Tr.T(fallback);
            foreach (var a in args)
            {
                // Each % and the one character after it are replaced by the next argument, e.g.
                // "in %d min" with 5 becomes "in 5 min"; surplus arguments are ignored.
                int p = msg.IndexOf('%');
                if (p < 0 || p + 1 >= msg.Length) break;
                // A % as the very last character stops substitution, since there is no following
                // character to drop.
                msg = msg.Substring(0, p) + a + msg.Substring(p + 2);
            }
            Ep1Protocol.Line(msg);
        }

        /// <summary>Register feedback for Tyranny and School Wars: 8 queued, 9 registered,
        /// 10 cancelled.</summary>
        private static void ApplyRegisterFb(War w, int fb, int queue, string[] keys)
        {
            // Codes 8, 9 and 10 are the QUEUED, REGISTERED and CANCEL_REG positions of both
            // register key tables; every other code leaves the registration flags unchanged and
            // only prints its text.
            if (fb == 8)
            { w.Queued = true; w.Registered = false; w.QueueNum = queue; }
            else if (fb == 9)
            { w.Registered = true; w.Queued = false; w.QueueNum = 0; }
            else if (fb == 10)
            { w.Registered = w.Queued = false; w.QueueNum = 0; }

            // No extra client texts are passed, so unknown keys fall straight to the generic
            // feedback text.
            string line = FbLine(keys, fb, null);
            // For a queued result with a place number, the server's queue-number text is appended
            // with %d replaced, e.g. place 4 gives "... - ...4...".
            if (fb == 8 && queue > 0)
            {
                string qn = RanGameText.GetOrNull(w.Kind == Kind.Tyranny
                    ? "TYRANNY_REGISTER_FB_QUEUED_NUM"
                    : "SCHOOLWARS_REGISTER_FB_QUEUED_NUM");
                if (qn != null)
                    line += " - " + qn.Replace("%d", queue.ToString());
            }
            Ep1Protocol.Say(line, fb >= 8 && fb <= 10);
        }

        /// <summary>Feedback text: the server's text for the key, else an extra client text,
        /// else the generic feedback text.</summary>
        private static string FbLine(string[] keys, int fb,
            IReadOnlyDictionary<int, string> extra)
        {
            // The feedback code indexes the key table directly, so the tables must list keys in
            // the server's code order; a negative or too-large code skips the table.
            if (keys != null && fb >= 0 && fb < keys.Length && keys[fb] != null &&
                RanGameText.GetOrNull(keys[fb]) is string mine)
                return mine;
            // Extra texts sit between the server text and the generic one, so they apply only when
            // the server has no text for that key.
            return extra != null && extra.TryGetValue(fb, out string e) ? e : Ep1Protocol.FbText(null, fb);
        }

        /// <summary>Client texts for the Tyranny rejoin results 5, 6 and 7.</summary>
        private static Dictionary<int, string> TyRejoinExtra
        {
            // Builds a new dictionary on every read; the keys 5, 6 and 7 match the
            // DEVICE_REGISTERED, DEVICE_INFO_ERROR and INVALID_CLUB positions of TyRejoinKeys.
            get
            {
                var d = new Dictionary<int, string>();
                d.Add(5, Tr.T("อุปกรณ์นี้ลงทะเบียนแล้ว"));          // DEVICE_REGISTERED
                d.Add(6, Tr.T("ข้อมูลอุปกรณ์ผิดพลาด"));              // DEVICE_INFO_ERROR
                d.Add(7, Tr.T("ต้องอยู่ในคลับจึงจะกลับเข้าศึกได้"));   // INVALID_CLUB
                return d;
            }
        }

        /// <summary>
        /// Every case reads its payload fields in wire order even when it does not keep them;
        /// skipping a read would shift every field after it.
        /// </summary>
        private static bool HandleTyranny(ushort id, ref Ep1Wire.Reader r)
        {
            var w = Tyranny;
            switch (id)
            {
                case TyStateRegister:
                    SetState(w, StateRegister, r.F32());
                    Say("PVP_TYRANNY_REG", "Tyranny: เปิดลงทะเบียน");
                    return true;
                case TyStateBattle:
                {
                    // The remaining time and the three per-school player counts are read before
                    // SetState, because the state change itself reads nothing from the wire.
                    float t = r.F32();
                    for (int i = 0; i < 3; i++) w.Players[i] = r.U16();
                    SetState(w, StateBattle, t);
                    // Obelisk owners and the ranking boards start over with the battle.
                    for (int i = 0; i < 3; i++) { TowerOwner[i] = 3; TowerGvgPct[i] = 0f; TowerClub[i] = 0; TowerClubName[i] = string.Empty; }
                    // Obelisks reset to owner 3 (none), zero damage and no club; the three ranking
                    // boards and our own rows are emptied for the new battle.
                    for (int i = 0; i < 3; i++) { TyRankBoards[i].Clear(); TyRankMine[i] = null; }
                    Say("PVP_TYRANNY_BATTLE", "Tyranny: เริ่มการต่อสู้");
                    return true;
                }
                case TyStateReward:
                {
                    float t = r.F32();
                    int winner = r.U16();
                    SetState(w, StateReward, t);
                    // A winner of 3 or more is stored as -1, meaning no winning school.
                    w.Winner = winner < 3 ? winner : -1;
                    Say("PVP_TYRANNY_REWARD", "Tyranny: จบการต่อสู้ รอรางวัล");
                    return true;
                }
                case TyStateEnded:
                    SetState(w, StateEnded, 0f);
                    // SetState does not touch registration when moving to the ended state, so it
                    // is cleared here.
                    w.Registered = w.Queued = false;
                    Say("PVP_TYRANNY_ENDED", "Tyranny: จบแล้ว");
                    return true;
                case TyToBattleTime:
                    w.Seen = true;
                    w.ToBattleMinutes = r.U16();
                    Say("PVP_TYRANNY_TOBATTLE", "Tyranny จะเริ่มใน %d นาที", w.ToBattleMinutes);
                    return true;
                case TyNextSched:
                    w.Seen = true;
                    ReadTyNext(ref r, w);
                    return true;
                case TyBattleInfoPc:
                {
                    // The status snapshot starts with the same block as the next-schedule message,
                    // so the battle map and reward buffs are refreshed too.
                    ReadTyNext(ref r, w);          // also carries the current sched + map
                    int state = r.I32();
                    float remain = r.F32();
                    w.LevelReq = r.U16(); w.PlayerLimit = r.U16();
                    w.Registered = r.Bool(); w.Queued = r.Bool();
                    w.QueueNum = r.U16();
                    ReadRewardInfo(ref r, w);
                    for (int i = 0; i < 3; i++) w.RebirthTime[i] = r.U16();
                    w.PointMultiplier = r.F32();
                    // set directly: no state-change side effects for a status snapshot
                    w.State = state;
                    w.RemainAt = Time.unscaledTime + remain;
                    // The record counts as seen only if there is something to show: a running war,
                    // a valid next schedule or an existing registration.
                    w.Seen = state != StateEnded || w.Next.Valid || w.Registered;
                    return true;
                }
                case TyRegisterFb:
                {
                    int fb = r.I32();
                    int queue = r.U16();
                    ApplyRegisterFb(w, fb, queue, TyRegKeys);
                    return true;
                }
                // No payload is read: the message itself means the waitlist place turned into a
                // registered slot.
                case TyQueueMoved:                 // stepped off the waitlist into the list
                    w.Queued = false; w.Registered = true; w.QueueNum = 0;
                    Ep1Protocol.Say(RanGameText.GetOrNull("TYRANNY_REGISTER_FB_REGISTERED") ?? Tr.Pick("ได้ที่ลงศึกแล้ว", "You are registered"), true);
                    return true;
                // Only the place number changes; no line is printed.
                case TyQueueUpdate:                // your place in line moved; this is not a new notice
                    w.QueueNum = r.U16();
                    return true;
                case TyRejoinFb:
                {
                    // The rejoin result gets the client-side texts for codes 5 to 7 when the
                    // server has no text for those keys.
                    Ep1Protocol.Say(FbLine(TyRejoinKeys, r.I32(), TyRejoinExtra), false);
                    return true;
                }
                case TyTowerCapture:
                {
                    // The school is read before the obelisk index, and four further fields are
                    // read only to stay aligned.
                    int school = r.U16(), idx = r.U16();
                    r.U16(); r.U32(); r.U32(); r.I32();   // not shown
                    // An index of 3 or more is ignored for the owner table but is still used in
                    // the printed obelisk name.
                    if (idx < 3) TowerOwner[idx] = school;
                    Say("TYRANNY_CAPTURE_INFO", "จุดควบคุม %s ถูกสถาบัน %s ยึดแล้ว", TowerName(idx), SchoolName(school));
                    return true;
                }
                case TyClubCapture:   // club_id, enter time, obelisk index, name
                {
                    uint club = r.U32();
                    r.U32(); // enter time - not shown
                    int idx = r.I32();
                    string name = r.Str32();
                    // The club and its name are stored only for indexes 0..2; an empty name
                    // updates the table but prints nothing.
                    if (idx >= 0 && idx < 3) { TowerClub[idx] = club; TowerClubName[idx] = name; }
                    w.Seen = true;
                    if (!string.IsNullOrEmpty(name)) Say("TYRANNY_CAPTURE_CLUB_INFO", "จุดควบคุม %s ถูกคลับ %s ยึดแล้ว", TowerName(idx), name);
                    return true;
                }
                case TyTowerInfo:
                {
                    // The payload gives three owners, a winner value, three clubs, three unshown
                    // 32-bit values and three names, in that order.
                    for (int i = 0; i < 3; i++) TowerOwner[i] = r.U16();
                    int info = r.U16();
                    // During battle the winner value is ignored, so an in-progress tower snapshot
                    // cannot set a winner early.
                    if (w.State != StateBattle) w.Winner = info < 3 ? info : -1;
                    for (int i = 0; i < 3; i++) TowerClub[i] = r.U32();      // occupying club
                    for (int i = 0; i < 3; i++) r.U32();                     // never shown
                    // A name is stored only when it was read in full; a short message keeps the
                    // name already known.
                    for (int i = 0; i < 3; i++) { string nm = r.Str32(); if (!r.Short) TowerClubName[i] = nm; }
                    w.Seen = true;
                    return true;
                }
                case TyTowerWinner:
                {
                    // The full-capture flag picks the text for a win with all three obelisks; a
                    // school of 3 or more prints the no-winner text.
                    int school = r.U16();
                    w.FullWin = r.I32() != 0;
                    w.Winner = school < 3 ? school : -1;
                    if (w.Winner < 0)
                        Say("TYRANNY_WINNER_INFO_FAILED", "การต่อสู้จบลงโดยไม่มีผู้ชนะ จะไม่มีการแจกรางวัล");
                    else if (w.FullWin) Say("TYRANNY_WINNER_INFO_FULL_CAPTURE", "สถาบัน %s ชนะ ยึดครบ 3 เสา", SchoolName(school));
                    else Say("TYRANNY_WINNER_INFO", "สถาบัน %s ชนะ", SchoolName(school));
                    return true;
                }
                case TyRankingUpdate:
                    ReadLiveChunk(ref r, w);
                    return true;
                case TyRankingEnd:
                    // The per-school totals arrive with the end marker and are read before the
                    // collected chunks are published.
                    for (int i = 0; i < 3; i++) w.Players[i] = r.U16();   // per-school totals
                    FinishLive(w);
                    return true;
                case TyRankInfoPc:
                {
                    int school = r.U16();
                    // The school field is the winner only outside battle; the top rows follow
                    // either way.
                    if (w.State != StateBattle) w.Winner = school < 3 ? school : -1;
                    ReadTop(ref r, w);
                    if (w.Top.Count > 0) w.Seen = true;
                    return true;
                }
                case TyCrowOwner:      // crow id, school
                {
                    uint crow = r.U32();
                    int school = r.U16();
                    // The payload names the Crow by gaea id, so its obelisk slot has to be looked
                    // up first; unknown Crows are ignored.
                    int idx = TowerIndexOf(crow);
                    if (idx >= 0) TowerOwner[idx] = school;
                    return true;
                }
                case TyCrowDamage:
                {
                    uint crow = r.U32();
                    r.F32(); r.F32(); r.F32();   // not shown
                    // The percentage follows three unused floats; the club and a second 32-bit
                    // value come after it.
                    float pct = r.F32();
                    uint club = r.U32(), gvg = r.U32();
                    int idx = TowerIndexOf(crow);
                    if (idx >= 0)
                    {
                        TowerGvgPct[idx] = pct;
                        // A new club id replaces the stored one; when the club becomes 0, the
                        // stale club name is cleared as well.
                        if (TowerClub[idx] != club) { TowerClub[idx] = club; if (club == 0) TowerClubName[idx] = string.Empty; }
                    }
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>Obelisk index of a Crow: from its crow id (mid 51, sid 34..36) when known,
        /// else the next free slot. The result is remembered per Crow.</summary>
        private static int TowerIndexOf(uint gaea)
        {
            // A gaea id already seen keeps the slot it got first, even if the Crow scan would now
            // give another.
            if (towerIndex.TryGetValue(gaea, out int k)) return k;
            k = -1;
            int id = RanCrowScan.CrowIdOf((int)gaea);
            // Example: Crow id (35 << 16) | 51 has low half 51, so k = 35 - 34 = 1, the second
            // obelisk.
            if (id != 0 && (id & NullId) == TowerMid) k = (id >> 16) - TowerSidFirst;
            // If the id is unknown or out of 0..2, the Crow takes the next slot by arrival order;
            // once three Crows are mapped, further unknown ones get -1 and are not stored.
            if (k < 0 || k > 2) k = towerIndex.Count < 3 ? towerIndex.Count : -1;
            if (k >= 0) towerIndex[gaea] = k;
            return k;
        }

        /// <summary>Answer to a war revive: 1 revived, otherwise the gate revive failed.</summary>
        private static bool HandleRevive(ref Ep1Wire.Reader r)
        {
            // The leading flag is read only to reach the result.
            r.Bool();
            int result = r.I32();
            // The sent flag is cleared on any answer, so TickRevive is no longer blocked.
            reviveSent = false;
            if (result == 1)
                RanDeathOverlay.Hide();
            else if (GameSession.IsDown)
                Ep1Protocol.Say(Tr.Pick("ฟื้นที่ประตูสถาบันไม่ได้ - ใช้หน้าต่างฟื้นปกติ", "Cannot revive at the gate - use the normal revive"), false);
            return true;
        }

        private static bool HandleTyRanking(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
                case TyClubRanking:
                {
                    // Club rows: index, id, rank, name, kills, deaths, then resurrections, club
                    // number and mark version; a row is kept only if the reader did not run short.
                    var board = TyRankBoards[RankPageClub];
                    board.Clear();
                    int n = r.U16();
                    for (int i = 0; i < n && !r.Short; i++)
                    {
                        var row = new RankRow
                        {
                            Index = r.I32(), Id = r.U32(), Rank = r.U16(), Name = r.Str32(),
                            Kill = r.U16(), Death = r.U16(),
                        };
                        // These three fields are read after the initializer so that they follow
                        // the kill and death counts on the wire.
                        row.Resu = r.U16();
                        row.GuNum = r.U16();
                        row.GuMarkVer = r.U16();
                        if (!r.Short) board.Add(row);
                    }
                    SortRank(board);
                    break;
                }
                case TyClubMyRank:
                {
                    var row = new RankRow { Id = r.U32(), Rank = r.U16(), Kill = r.U16(), Death = r.U16() };
                    row.Resu = r.U16();
                    row.GuNum = r.U16();
                    row.GuMarkVer = r.U16();
                    row.Name = r.Str32();
                    TyRankMine[RankPageClub] = r.Short ? null : row;
                    break;
                }
                case TyRanking:
                case TyResuRanking:
                {
                    // The resurrection board and the player board share one layout except for the
                    // score block read below.
                    bool resu = id == TyResuRanking;
                    var board = TyRankBoards[resu ? RankPageResu : RankPagePlayer];
                    board.Clear();
                    int n = r.U16();
                    for (int i = 0; i < n && !r.Short; i++)
                    {
                        var row = new RankRow
                        {
                            Index = r.I32(), Id = r.U32(), Rank = r.U16(), Class = r.U8(), Name = r.Str32(),
                        };
                        // The resurrection board carries one 32-bit count, while the player board
                        // carries three 16-bit values; mixing them up would misread every later
                        // field.
                        if (resu)
                            row.Resu = r.U32();
                        else
                        {
                            row.Kill = r.U16();
                            row.Death = r.U16();
                            row.Resu = r.U16();
                        }
                        row.GuNum = r.U16();
                        row.GuMarkVer = r.U16();
                        row.School = r.U16();
                        if (!r.Short) board.Add(row);
                    }
                    SortRank(board);
                    break;
                }
                case TyMyRank:
                case TyMyResuRank:
                {
                    // Own-row layout differs from the board rows: no index, and name and school
                    // come last; a short message stores null.
                    var row = new RankRow { Id = r.U32(), Rank = r.U16(), Class = r.U8(), Kill = r.U16(), Death = r.U16() };
                    row.Resu = r.U16();
                    row.GuNum = r.U16();
                    row.GuMarkVer = r.U16();
                    row.Name = r.Str32();
                    row.School = r.U16();
                    TyRankMine[id == TyMyResuRank ? RankPageResu : RankPagePlayer] = r.Short ? null : row;
                    break;
                }
                default:
                    return false;
            }
            return true;
        }

        /// <summary>By rank, ties by the server's row index.</summary>
        private static void SortRank(List<RankRow> list)
        {
            // Ascending rank; equal ranks fall back to the server's row index, so the order is
            // fixed for equal ranks too.
            list.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : a.Index.CompareTo(b.Index));
        }

        /// <summary>
        /// True while standing on the Tyranny field or when any of the three boards has rows.
        /// </summary>
        public static bool HasTyRanking =>
            Tyranny.OnField || TyRankBoards[0].Count > 0 || TyRankBoards[1].Count > 0 || TyRankBoards[2].Count > 0;

        /// <summary>Three rows of school, kills, deaths.</summary>
        private static void ReadSchoolScores(ref Ep1Wire.Reader r)
        {
            // Three rows of school, kills and deaths are always read; a row with a school of 3 or
            // more is read and then ignored.
            for (int i = 0; i < 3; i++)
            {
                int school = r.U16();
                int kill = r.U16();
                int death = r.U16();
                if (school < 3)
                {
                    SwKills[school] = kill;
                    SwDeaths[school] = death;
                }
            }
        }

        private static bool HandleSchoolWars(ushort id, ref Ep1Wire.Reader r)
        {
            // School Wars reuses the Tyranny flow but uses the schedule form with the combat flag
            // and its own score tables.
            var w = SchoolWars;
            switch (id)
            {
                case SwStateRegister:
                    SetState(w, StateRegister, r.F32());
                    Say("PVP_SCHOOLWARS_REG", "School Wars: เปิดลงทะเบียน");
                    return true;
                case SwStateBattle:
                {
                    float t = r.F32();
                    for (int i = 0; i < 3; i++) w.Players[i] = r.U16();
                    SetState(w, StateBattle, t);
                    // Kill and death totals restart at zero with each battle.
                    Array.Clear(SwKills, 0, 3);
                    Array.Clear(SwDeaths, 0, 3);
                    SwDoublePoint = false;
                    // A battle starts outside the double-point phase, with the first flip planned
                    // 300 seconds later.
                    SwDoubleAt = Time.unscaledTime + SwDoublePointTime;
                    Say("PVP_SCHOOLWARS_BATTLE", "School Wars: เริ่มการต่อสู้");
                    return true;
                }
                case SwStateReward:
                {
                    float t = r.F32();
                    int winner = r.U16();
                    SetState(w, StateReward, t);
                    w.Winner = winner < 3 ? winner : -1;
                    // Zero stops TickScores from flipping the phase during the reward pass.
                    SwDoubleAt = 0f;
                    Say("PVP_SCHOOLWARS_REWARD", "School Wars: จบการต่อสู้");
                    return true;
                }
                case SwStateEnded:
                    SetState(w, StateEnded, 0f);
                    w.Registered = w.Queued = false;
                    // Forgetting the field map makes OnField false when the Land PvP flags are
                    // unknown.
                    w.fieldMap = 0;
                    SwDoubleAt = 0f;
                    SwDoublePoint = false;
                    Say("PVP_SCHOOLWARS_ENDED", "School Wars: จบแล้ว");
                    return true;
                case SwToBattleTime:
                    w.Seen = true;
                    w.ToBattleMinutes = r.U16();
                    Say("PVP_SCHOOLWARS_TOBATTLE", "School Wars จะเริ่มใน %d นาที", w.ToBattleMinutes);
                    return true;
                case SwNextSched:
                    w.Seen = true;
                    // Only the schedule is read; registration and state are left as they are.
                    w.Next = ReadSchedEp7(ref r);
                    return true;
                case SwBattleInfoPc:
                {
                    // The School Wars snapshot adds a contribution requirement, a score cap and
                    // the battle length, but has no rebirth times.
                    w.Next = ReadSchedEp7(ref r);
                    int state = r.I32();
                    float remain = r.F32();
                    w.LevelReq = r.U16(); w.ContriReq = r.U32();
                    w.PlayerLimit = r.U16(); w.MaxScore = r.U16(); w.BattleSec = r.U16();
                    w.Registered = r.Bool(); w.Queued = r.Bool();
                    w.QueueNum = r.U16();
                    ReadRewardInfo(ref r, w);
                    w.PointMultiplier = r.F32();
                    // Written directly, as in the Tyranny snapshot, so no register-window reset
                    // takes place.
                    w.State = state;
                    w.RemainAt = Time.unscaledTime + remain;
                    w.Seen = state != StateEnded || w.Next.Valid || w.Registered;
                    return true;
                }
                case SwRegisterFb:
                {
                    int fb = r.I32();
                    int queue = r.U16();
                    ApplyRegisterFb(w, fb, queue, SwRegKeys);
                    return true;
                }
                case SwQueueMoved:
                    w.Queued = false; w.Registered = true; w.QueueNum = 0;
                    return true;
                case SwQueueUpdate:
                    w.QueueNum = r.U16();
                    return true;
                case SwRejoinFb:
                    Ep1Protocol.Say(Ep1Protocol.FbText(SwRejoinKeys, r.I32()), false);
                    return true;
                case SwScoreInfo:
                {
                    ReadSchoolScores(ref r);
                    // After the three score rows: winner, elapsed time in the current phase, and
                    // whether double point is on.
                    int winner = r.U16();
                    float time = r.F32();
                    bool dbl = r.Bool();
                    if (w.State != StateBattle) w.Winner = winner < 3 ? winner : -1;
                    // A line is printed only when the phase changed during battle; the first
                    // snapshot after a reconnect matching the local phase stays quiet.
                    if (dbl != SwDoublePoint && w.State == StateBattle)
                        Say(dbl ? "PVP_SCHOOLWARS_DOUBLE_POINT_ON" : "PVP_SCHOOLWARS_DOUBLE_POINT_OFF",
                            dbl ? "Double Point!" : "Double Point off");
                    SwDoublePoint = dbl;
                    // Example: phase off with 120 s elapsed gives 300 - 120 = 180 s until the
                    // flip; with the phase on, the time value is used directly as seconds left.
                    float left = dbl ? time : SwDoublePointTime - time;
                    // Outside battle, or when no time is left, the local flip is turned off.
                    SwDoubleAt = w.State == StateBattle && left > 0f ? Time.unscaledTime + left : 0f;
                    return true;
                }
                case SwScoreUpdateMap:
                    // A score update for the map is taken as proof that this map is the School
                    // Wars field.
                    w.fieldMap = GameSession.MapId;
                    ReadSchoolScores(ref r);
                    return true;
                case SwScoreUpdateClient:
                    ReadSchoolScores(ref r);
                    return true;
                case SwRankInfoPc:
                {
                    int school = r.U16();
                    if (w.State != StateBattle) w.Winner = school < 3 ? school : -1;
                    ReadTop(ref r, w);
                    if (w.Top.Count > 0) w.Seen = true;
                    return true;
                }
                case SwScoreWinner:
                {
                    int school = r.U16();
                    w.FullWin = r.I32() != 0;
                    w.Winner = school < 3 ? school : -1;
                    if (w.Winner < 0)
                        Say("SCHOOLWARS_WINNER_INFO_FAILED", "การต่อสู้จบลงโดยไม่มีผู้ชนะ จะไม่มีการแจกรางวัล");
                    else
                        Say(w.FullWin ? "SCHOOLWARS_WINNER_INFO_FULL_CAPTURE" : "SCHOOLWARS_WINNER_INFO",
                            "สถาบัน %s ชนะ", SchoolName(school));
                    return true;
                }
                case SwRankingUpdate:
                    // Ranking chunks also set the field map, as they only reach players on the
                    // field.
                    w.fieldMap = GameSession.MapId;
                    ReadLiveChunk(ref r, w);
                    return true;
                case SwRankingEnd:
                    for (int i = 0; i < 3; i++) w.Players[i] = r.U16();
                    FinishLive(w);
                    return true;
                case SwMobKillNotice:
                {
                    // Fields in order: count, total, one unused 32-bit value, points,
                    // second-notice flag, school.
                    int count = r.U16();
                    int total = r.U16();
                    r.U32();
                    int point = r.U16();
                    bool second = r.I32() != 0;
                    int school = r.U16();
                    // The fallback has three placeholders: the school name, the points, then
                    // "count/total", e.g. 3 and 5 give "3/5".
                    Say(second ? "SCHOOLWARS_MOB_KILL2" : "SCHOOLWARS_MOB_KILL",
                        "สถาบัน %s ได้ %u คะแนนจากการชนะ %s",
                        SchoolName(school), point, string.Format("{0}/{1}", count, total));
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>One team's row: team, captures, kills, deaths.</summary>
        private static void ReadTeamScore(ref Ep1Wire.Reader r)
        {
            // Any team value of 2 or more is read and then dropped, keeping the reader aligned.
            int team = r.U16();
            int capture = r.U16();
            int kill = r.U16();
            int death = r.U16();
            if (team < 2)
            {
                CtfCapture[team] = capture;
                CtfKills[team] = kill;
                CtfDeaths[team] = death;
            }
        }

        /// <summary>
        /// CTF state is kept partly on the War record and partly in the static team, holder and
        /// flag tables, so both are reset here at battle start and at end.
        /// </summary>
        private static bool HandleCtf(ushort id, ref Ep1Wire.Reader r)
        {
            var w = Ctf;
            switch (id)
            {
                case CtfStateRegister:
                    SetState(w, StateRegister, r.F32());
                    Say("PVP_CAPTURE_THE_FLAG_REG", "CTF: เปิดลงทะเบียน");
                    return true;
                case CtfStateBattle:
                {
                    float t = r.F32();
                    w.Players[0] = r.U16();
                    w.Players[1] = r.U16();
                    SetState(w, StateBattle, t);
                    // Captures, kills, deaths, hold flags and holders start empty with each
                    // battle; team assignments are kept until the war ends.
                    Array.Clear(CtfCapture, 0, 2);
                    Array.Clear(CtfKills, 0, 2);
                    Array.Clear(CtfDeaths, 0, 2);
                    Array.Clear(CtfFlagHold, 0, 2);
                    CtfHolders.Clear();
                    Say("PVP_CAPTURE_THE_FLAG_BATTLE", "CTF: เริ่มการต่อสู้");
                    return true;
                }
                case CtfStateReward:
                {
                    float t = r.F32();
                    int winner = r.U16();
                    SetState(w, StateReward, t);
                    // CTF has two teams, so any winner of 2 or more is -1.
                    w.Winner = winner < 2 ? winner : -1;
                    Say("PVP_CAPTURE_THE_FLAG_REWARD", "CTF: จบการต่อสู้");
                    return true;
                }
                case CtfStateEnded:
                    SetState(w, StateEnded, 0f);
                    w.Registered = false;
                    // Team 2 means no team, which stops the locator, capture requests and enemy
                    // checks.
                    w.Team = 2;
                    w.fieldMap = 0;
                    // Clearing team and holder tables and the flags ends all CTF field state, and
                    // re-shows hidden Crows.
                    CtfTeamOf.Clear();
                    CtfHolders.Clear();
                    // Must run while WorldNet still has the Crows, or the hidden ones cannot be
                    // shown again.
                    ClearCtfFlags();
                    Say("PVP_CAPTURE_THE_FLAG_ENDED", "CTF: จบแล้ว");
                    return true;
                case CtfToBattleTime:
                    w.Seen = true;
                    w.ToBattleMinutes = r.U16();
                    Say("PVP_CAPTURE_THE_FLAG_TOBATTLE", "CTF จะเริ่มใน %d นาที", w.ToBattleMinutes);
                    return true;
                case CtfNextSched:
                    w.Seen = true;
                    w.Next = ReadSchedEp7(ref r);
                    return true;
                case CtfBattleInfoPc:
                {
                    w.Next = ReadSchedEp7(ref r);
                    int state = r.I32();
                    float remain = r.F32();
                    w.LevelReq = r.U16(); w.ContriReq = r.U32();
                    w.PlayerLimit = r.U16(); w.MaxScore = r.U16(); w.BattleSec = r.U16();
                    w.Registered = r.Bool();
                    w.Team = r.U16();
                    w.Players[0] = r.U16();
                    w.Players[1] = r.U16();
                    ReadRewardInfo(ref r, w);
                    w.PointMultiplier = r.F32();
                    w.State = state;
                    w.RemainAt = Time.unscaledTime + remain;
                    w.Seen = state != StateEnded || w.Next.Valid || w.Registered;
                    return true;
                }
                case CtfRegisterFb:
                {
                    int fb = r.I32();
                    int team = r.U16();
                    w.Players[0] = r.U16();
                    w.Players[1] = r.U16();
                    // Codes 11 and 12 set registration with the team sent back; code 15 clears it;
                    // the team counts are refreshed for any code.
                    if (fb == 11 || fb == 12)          // REGISTERED_A / REGISTERED_B
                    {
                        w.Registered = true;
                        w.Team = team;
                    }
                    else if (fb == 15)                 // CANCEL_REG
                    {
                        w.Registered = false;
                        w.Team = 2;
                    }
                    // The second argument is true only for the two registered results and the
                    // cancel result.
                    Ep1Protocol.Say(FbLine(CtfRegKeys, fb, null), fb == 11 || fb == 12 || fb == 15);
                    return true;
                }
                case CtfPlayerNum:
                    w.Players[0] = r.U16();
                    w.Players[1] = r.U16();
                    return true;
                case CtfPlayerTeamBrd:
                {
                    // Announces one player's team; the map is filled only when the whole value was
                    // read.
                    uint cha = r.U32();
                    int team = r.U16();
                    if (!r.Short) CtfTeamOf[cha] = team;
                    // Our own character's announcement sets the team this client plays for.
                    if ((int)cha == GameSession.ChaNum) w.Team = team;
                    // A real team assignment marks the current map as the CTF field.
                    if (team < 2) w.fieldMap = GameSession.MapId;
                    return true;
                }
                case CtfRejoinFb:
                    Ep1Protocol.Say(Ep1Protocol.FbText(CtfRejoinKeys, r.I32()), false);
                    return true;
                case CtfRankInfoPc:
                {
                    int team = r.U16();
                    if (w.State != StateBattle) w.Winner = team < 2 ? team : -1;
                    ReadTop(ref r, w);
                    if (w.Top.Count > 0) w.Seen = true;
                    return true;
                }
                case CtfRankingUpdate:
                    ReadLiveChunk(ref r, w);
                    return true;
                case CtfRankingEnd:
                    w.Players[0] = r.U16();
                    w.Players[1] = r.U16();
                    FinishLive(w);
                    return true;
                case CtfScoreInfo:
                {
                    // Payload order: winner, two team rows, then the two hold values.
                    int winner = r.U16();
                    ReadTeamScore(ref r);
                    ReadTeamScore(ref r);
                    CtfFlagHold[0] = r.I32();
                    CtfFlagHold[1] = r.I32();
                    // As in the other modes, the winner is taken only outside battle.
                    if (w.State != StateBattle) w.Winner = winner < 2 ? winner : -1;
                    return true;
                }
                case CtfCaptureUpdate:
                    w.fieldMap = GameSession.MapId;
                    ReadTeamScore(ref r);
                    ReadTeamScore(ref r);
                    // A trailing 16-bit value is read and dropped.
                    r.U16();
                    return true;
                case CtfWinner:
                {
                    int team = r.U16();
                    w.FullWin = r.I32() != 0;
                    w.Winner = team < 2 ? team : -1;
                    if (w.Winner < 0)
                        Say("CAPTURE_THE_FLAG_WINNER_INFO_FAILED", "การต่อสู้จบลงโดยไม่มีผู้ชนะ จะไม่มีการแจกรางวัล");
                    else
                        Say(w.FullWin ? "CAPTURE_THE_FLAG_WINNER_INFO_FULL_CAPTURE" : "CAPTURE_THE_FLAG_WINNER_INFO",
                            "%s ชนะ", TeamName(team));
                    return true;
                }
                case CtfFlagHoldMsg:
                {
                    // Reason 1..5 picks the notice text; any other reason updates the hold values
                    // but prints nothing.
                    int reason = r.I32();
                    int side = r.U16();
                    CtfFlagHold[0] = r.I32();
                    CtfFlagHold[1] = r.I32();
                    string name = r.Str32();
                    // Side 0 uses the A keys, any other side the B keys.
                    string suffix = side == 0 ? "A" : "B";
                    string key;
                    switch (reason)
                    {
                        case 1: key = "CAPTURE_THE_FLAG_FLAG_TIMEOUT_" + suffix; break;
                        case 2: key = "CAPTURE_THE_FLAG_FLAG_PLAYER_LEFT_" + suffix; break;
                        case 3: key = "CAPTURE_THE_FLAG_FLAG_PLAYER_DEAD_" + suffix; break;
                        case 4: key = "CAPTURE_THE_FLAG_FLAG_PLAYER_CAPTURE_" + suffix; break;
                        case 5: key = "CAPTURE_THE_FLAG_FLAG_PLAYER_SCORE_" + suffix; break;
                        default: key = null; break;
                    }
                    // The fallback "%s" prints just the player name.
                    if (key != null) Say(key, "%s", name);
                    return true;
                }
                case CtfPlayerFlagHoldBrd:
                {
                    // True adds the character to the holders, false removes it; removing one not
                    // present does nothing.
                    uint cha = r.U32();
                    if (r.Bool()) CtfHolders.Add(cha);
                    else CtfHolders.Remove(cha);
                    return true;
                }
                case CtfFlagPosition:
                {
                    // Both slots are read into a temporary array first, so a short message leaves
                    // the previous flag positions untouched.
                    var flags = new FlagTarget[2];
                    for (int i = 0; i < 2; i++)
                        flags[i] = new FlagTarget { Crow = r.I32(), Id = r.U32(), Pos = new Vector3(r.F32(), r.F32(), r.F32()) };
                    // Returning true still counts the message as consumed even though nothing was
                    // stored.
                    if (r.Short) return true;
                    w.fieldMap = GameSession.MapId;
                    CtfFlags[0] = flags[0];
                    CtfFlags[1] = flags[1];
                    return true;
                }
                case CtfCrowHide:
                {
                    // The hidden set must follow every hide and show, because ClearCtfFlags
                    // re-shows only the ids in it.
                    uint crow = r.U32();
                    bool hide = r.Bool();
                    if (r.Short) return true;
                    // Adding an id already present or removing an absent one has no effect on the
                    // set.
                    if (hide) CtfHiddenCrows.Add(crow);
                    else CtfHiddenCrows.Remove(crow);
                    // The Crow object itself is toggled now; if it is not loaded yet, only the set
                    // records the wish.
                    ShowCrow(crow, !hide);
                    return true;
                }
                default:
                    return false;
            }
        }

        // ---------------------------------------------------------------- wire out

        // Register request: { DWORD dwCHARID, WORD wLevel, [contribution], INT bRegister,
        // [team], char strServerName[32] }. The same request registers and cancels.

        /// <summary>Our own register/quit. School Wars and CTF also send the character's
        /// contribution, CTF the chosen team.</summary>
        public static void SendRegister(Kind k, bool register, int team = 2)
        {
            // All three requests start with character number and level, and end with an empty
            // 32-byte server name.
            using (var w = Ep1Wire.W())
            {
                // The contribution is clamped to 0..uint.MaxValue before the cast, so a negative
                // value is sent as 0.
                uint contri = (uint)Math.Max(0, Math.Min(Ep1Envelope.ContributionPoint, uint.MaxValue));
                switch (k)
                {
                    // Tyranny sends no contribution and no team.
                    case Kind.Tyranny:
                        w.I32(GameSession.ChaNum).U16(GameSession.Level)
                         .I32(register ? 1 : 0).Str32("");
                        Ep1Wire.SendEnvelope(TyRegisterReq, w.Bytes());
                        break;
                    case Kind.SchoolWars:
                        w.I32(GameSession.ChaNum).U16(GameSession.Level)
                         .U32(contri).I32(register ? 1 : 0).Str32("");
                        Ep1Wire.SendEnvelope(SwRegisterReq, w.Bytes());
                        break;
                    // The team argument defaults to 2, the no-team value; a register call for CTF
                    // should pass 0 or 1.
                    default:   // + the chosen team
                        w.I32(GameSession.ChaNum).U16(GameSession.Level)
                         .U32(contri).I32(register ? 1 : 0).U16(team).Str32("");
                        Ep1Wire.SendEnvelope(CtfRegisterReq, w.Bytes());
                        break;
                }
            }
        }

        /// <summary>
        /// Sends a request whose only payload is our character number as a 32-bit value.
        /// </summary>
        private static void SendSimple(ushort msg)
        {
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(msg, w.I32(GameSession.ChaNum).Bytes());
        }

        /// <summary>Ask for the Tyranny obelisk state.</summary>
        public static void SendTowerInfo()
        {
            SendSimple(TyTowerInfoReq);
        }

        /// <summary>
        /// Any kind other than School Wars and Tyranny goes to CTF.
        /// </summary>
        public static void SendRejoin(Kind k)
        {
            switch (k)
            {
                case Kind.SchoolWars: SendSimple(SwRejoinReq); break;
                case Kind.Tyranny: SendSimple(TyRejoinReq); break;
                default: SendSimple(CtfRejoinReq); break;
            }
        }

        /// <summary>
        /// Same dispatch as SendRejoin, with the map-exit ids.
        /// </summary>
        public static void SendMapExit(Kind k)
        {
            switch (k)
            {
                case Kind.SchoolWars: SendSimple(SwMapExitReq); break;
                case Kind.Tyranny: SendSimple(TyMapExitReq); break;
                default: SendSimple(CtfMapExitReq); break;
            }
        }

        /// <summary>The war revive at the school gate.</summary>
        public static void SendRevive(Kind k)
        {
            switch (k)
            {
                case Kind.SchoolWars: SendSimple(SwReviveReq); break;
                case Kind.Tyranny: SendSimple(TyReviveReq); break;
                default: SendSimple(CtfReviveReq); break;
            }
        }

        /// <summary>Ask for the School Wars / CTF score totals.</summary>
        public static void SendScoreInfo(Kind k)
        {
            if (k == Kind.SchoolWars) SendSimple(SwScoreInfoReq);
            else if (k == Kind.Ctf) SendSimple(CtfScoreInfoReq);
        }

        /// <summary>Ask for a Tyranny ranking board. page: 0 club, 1 player, 2 resurrection.</summary>
        public static void SendTyRankingReq(int page)
        {
            // Page 2 asks for the resurrection board, page 0 for the club board and any other
            // value for the player board.
            ushort msg = page == 2 ? TyResuRankingReq : page == 0 ? TyClubRankingReq : TyRankingReq;
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(msg, w.U32((uint)Mathf.Max(0, GameSession.MapId)).Bytes());
        }

        /// <summary>Fetch all three Tyranny boards.</summary>
        public static void SendTyRankingAll()
        {
            for (int p = 0; p < 3; p++) SendTyRankingReq(p);
        }

        // ---------------------------------------------------------------- revive and ticks

        /// <summary>Tyranny uses the school's rebirth time when the server sent one.</summary>
        private static float ReviveDelay(War f)
        {
            // Only Tyranny has per-school rebirth times; School Wars and CTF always wait
            // ReviveSeconds.
            if (f.Kind == Kind.Tyranny)
            {
                int school = GameSession.School;
                // Example: school 1 with RebirthTime[1] = 20 waits 20 s; a zero entry or a school
                // outside 0..2 waits 15 s.
                if (school >= 0 && school < 3 && f.RebirthTime[school] > 0)
                    return f.RebirthTime[school];
            }
            return ReviveSeconds;
        }

        /// <summary>Start the war revive countdown after death on a war field. false outside a fight.</summary>
        public static bool TryWarRebirth()
        {
            // The war revive applies only during battle or reward; after the war has ended the
            // caller must use its own revive.
            var f = Field;
            if (f == null || f.State != StateBattle && f.State != StateReward)
                return false;
            // A new death restarts the countdown and clears any earlier sent mark.
            float delay = ReviveDelay(f);
            reviveSent = false;
            reviveAt = Time.unscaledTime + delay;
            // The overlay gets whole seconds rounded up, e.g. 12.5 s shows 13.
            RanDeathOverlay.Show(Mathf.CeilToInt(delay));
            // TickRevive runs only if something ticks it, so the board is asked to keep ticking.
            Ep1WarBoard.EnsureTicking();
            return true;
        }

        /// <summary>Flips the School Wars double-point phase and asks for CTF scores every 5s.</summary>
        internal static void TickScores()
        {
            // Flips only during School Wars battle with a pending flip time that has passed.
            if (SchoolWars.State == StateBattle && SwDoubleAt > 0f && Time.unscaledTime >= SwDoubleAt)
            {
                SwDoubleAt = 0f;
                // The flip is local until the server answers the score request sent below, which
                // may correct both phase and time.
                SwDoublePoint = !SwDoublePoint;
                if (SchoolWars.OnField)
                    Say(SwDoublePoint ? "PVP_SCHOOLWARS_DOUBLE_POINT_ON" : "PVP_SCHOOLWARS_DOUBLE_POINT_OFF",
                        SwDoublePoint ? "Double Point!" : "Double Point off");
                // The next flip is planned a full phase later.
                SwDoubleAt = Time.unscaledTime + SwDoublePointTime;
                SendScoreInfo(Kind.SchoolWars);
            }
            // CTF scores are polled at most every 5 s, and only while this client stands on the
            // CTF field during battle.
            if (Ctf.Seen && Ctf.State == StateBattle && Ctf.OnField && Time.unscaledTime >= nextCtfScoreAsk)
            {
                nextCtfScoreAsk = Time.unscaledTime + 5f;
                SendScoreInfo(Kind.Ctf);
            }
        }

        /// <summary>Sends the revive once the countdown ran out while still down.</summary>
        internal static void TickRevive()
        {
            // Nothing to do without a countdown, or while waiting for the server's answer.
            if (reviveAt <= 0f || reviveSent) return;
            // If the character is no longer down, the countdown is dropped without sending
            // anything.
            if (!GameSession.IsDown)
            {
                reviveAt = 0f;
                return;
            }
            // Waits until the deadline set by TryWarRebirth.
            if (Time.unscaledTime < reviveAt) return;
            var f = Field;
            // The countdown is cleared before the field check, so one expiry sends at most one
            // request.
            reviveAt = 0f;
            if (f == null) return;
            // Marked as sent until HandleRevive clears it, which stops repeats while the answer is
            // pending.
            reviveSent = true;
            SendRevive(f.Kind);
        }

        internal static void RaiseChanged()
        {
            Changed?.Invoke();
        }

        // ---------------------------------------------------------------- state

        public static readonly War Tyranny = new War { Kind = Kind.Tyranny };
        /// <summary>
        /// One long-lived record per kind; the handlers update these objects in place, so
        /// references held elsewhere stay current.
        /// </summary>
        public static readonly War SchoolWars = new War { Kind = Kind.SchoolWars };
        public static readonly War Ctf = new War { Kind = Kind.Ctf };

        /// <summary>Tyranny obelisks: owning school (3 = none), club damage, club and club name.</summary>
        public static readonly int[] TowerOwner = { 3, 3, 3 };
        /// <summary>
        /// Indexed by obelisk 0..2, like TowerOwner, TowerClub and TowerClubName.
        /// </summary>
        public static readonly float[] TowerGvgPct = new float[3];
        public static readonly uint[] TowerClub = new uint[3];
        public static readonly string[] TowerClubName = { string.Empty, string.Empty, string.Empty };
        /// <summary>
        /// Maps a Crow gaea id to its obelisk slot; filled only by TowerIndexOf.
        /// </summary>
        private static readonly Dictionary<uint, int> towerIndex = new();

        public static readonly int[] SwKills = new int[3];
        public static readonly int[] SwDeaths = new int[3];

        /// <summary>Tyranny ranking boards and own rows: club, player, resurrection.</summary>
        public static readonly List<RankRow>[] TyRankBoards = { new List<RankRow>(), new List<RankRow>(), new List<RankRow>() };
        /// <summary>
        /// Own row per page, null when unknown or when the last message ran short.
        /// </summary>
        public static readonly RankRow[] TyRankMine = new RankRow[3];

        /// <summary>CTF per-team totals.</summary>
        public static readonly int[] CtfKills = new int[2], CtfDeaths = new int[2], CtfCapture = new int[2];
        /// <summary>
        /// Hold value per team; a non-zero value at our team's index blocks capture requests.
        /// </summary>
        public static readonly int[] CtfFlagHold = new int[2];

        /// <summary>CTF team of each player the server announced.</summary>
        public static readonly Dictionary<uint, int> CtfTeamOf = new();

        /// <summary>Players currently carrying a flag.</summary>
        public static readonly HashSet<uint> CtfHolders = new();

        /// <summary>World positions of both flags as the server sent them (Crow==1: an NPC Crow).</summary>
        public static readonly FlagTarget[] CtfFlags =
            { new FlagTarget { Id = uint.MaxValue }, new FlagTarget { Id = uint.MaxValue } };

        /// <summary>Crows the server asked this client to hide.</summary>
        public static readonly HashSet<uint> CtfHiddenCrows = new();

        /// <summary>One flag's position, ready for the locator to aim at.</summary>
        public struct FlagTarget
        {
            /// <summary>
            /// uint.MaxValue marks an unset flag; see Valid.
            /// </summary>
            public uint Id;
            public int Crow;
            public Vector3 Pos;
            /// <summary>
            /// A flag is valid once any id other than uint.MaxValue was stored.
            /// </summary>
            public bool Valid => Id != uint.MaxValue;
        }
        /// <summary>
        /// One Tyranny ranking row; Index is the server's row order, used only to break rank ties.
        /// </summary>
        public sealed class RankRow
        {
            public int Index, Rank, Class, Kill, Death, GuNum, GuMarkVer;
            public uint Id;
            public long Resu;
            public string Name = string.Empty;
            /// <summary>
            /// 3 stands for no school, as in TowerOwner.
            /// </summary>
            public int School = 3;
        }

        /// <summary>
        /// One scoreboard row; fields absent in a mode's layout keep their defaults, such as Damage
        /// in School Wars.
        /// </summary>
        public sealed class PlayerRow
        {
            public uint ChaNum;
            public int School, Class, RankAll, RankSide, Flag, Kill, Death, Resu, RewardPoint, MobKill;
            public long Damage, Heal, Total;
            public string Name = string.Empty;
            /// <summary>
            /// 2 stands for no CTF team.
            /// </summary>
            public int Team = 2;
        }

        /// <summary>
        /// Client-side record of one war mode, changed only by the handlers and sends above.
        /// </summary>
        public sealed class War
        {
            public Kind Kind;
            /// <summary>
            /// Whether the server has said anything that makes this war worth showing.
            /// </summary>
            public bool Seen;
            public int State;
            /// <summary>
            /// Absolute unscaled time at which the current state ends; Remain turns it into seconds
            /// left, never below 0.
            /// </summary>
            public float RemainAt;
            public Sched Next;
            public float NextRemainAt;
            public int LevelReq, PlayerLimit, MaxScore, BattleSec;
            public long ContriReq;
            public bool Registered, Queued;
            public int QueueNum;
            public bool FullWin;
            public int RewardWinLimit, RewardLostLimit;
            /// <summary>
            /// The map the server's field-only messages arrived on; 0 when unknown or after the war
            /// ended.
            /// </summary>
            internal int fieldMap;

            /// <summary>
            /// Clamped at 0, so an expired deadline reads as 0 rather than a negative time.
            /// </summary>
            public float Remain => Mathf.Max(0f, RemainAt - Time.unscaledTime);
            public float NextRemain => Mathf.Max(0f, NextRemainAt - Time.unscaledTime);

            /// <summary>Whether this client stands on this war's field: the Land PvP flags when known,
            /// otherwise the war's map.</summary>
            public bool OnField
            {
                get
                {
                    // Without the Land PvP flags, School Wars and CTF compare the learned field
                    // map and Tyranny compares its battle map with the current map.
                    if (!RanClubWarClient.LandPvpKnown)
                    {
                        if (Kind != Kind.Tyranny)
                            return fieldMap != 0 && fieldMap == GameSession.MapId;
                        return GameSession.MapId == BattleMap;
                    }
                    if (Kind == Kind.Tyranny) return RanClubWarClient.LandPvpTyranny;
                    if (Kind == Kind.SchoolWars) return RanClubWarClient.LandPvpSchoolWars;
                    return RanClubWarClient.LandPvpCtf;
                }
            }

            /// <summary>
            /// 2 means no team; only CTF sets 0 or 1.
            /// </summary>
            public int Team = 2;
            /// <summary>
            /// Player counts by school for Tyranny and School Wars; CTF uses only the first two
            /// entries, one per team.
            /// </summary>
            public readonly int[] Players = new int[3];
            /// <summary>
            /// -1 means no winner known or no winner at all.
            /// </summary>
            public int Winner = -1;
            public readonly List<PlayerRow> Top = new();
            public readonly List<PlayerRow> Live = new();
            public readonly List<(int, int)> RewardBuffs = new();
            public (int, int) RewardItemWin = (NullId, NullId);
            public (int, int) RewardItemLost = (NullId, NullId);
            public float PointMultiplier = 1f;
            /// <summary>
            /// Starts at the default Tyranny map and is replaced by the schedule message when the
            /// server names one.
            /// </summary>
            public int BattleMap = TyrannyMap;
            public readonly int[] RebirthTime = new int[3];
            public int ToBattleMinutes = -1;
            /// <summary>
            /// Rows gathered from live ranking chunks until FinishLive publishes them into Live.
            /// </summary>
            internal readonly List<PlayerRow> incoming = new();
        }

        /// <summary>
        /// Numeric values are 0, 1 and 2; Of and the send methods treat any value that is not
        /// Tyranny or SchoolWars as CTF.
        /// </summary>
        public enum Kind
        {
            Tyranny = 0,
            SchoolWars = 1,
            Ctf = 2,
        }

        /// <summary>
        /// A decoded schedule; only the fields the client shows are kept.
        /// </summary>
        public struct Sched
        {
            /// <summary>
            /// False when the server sent the empty season marker.
            /// </summary>
            public bool Valid;
            public int Day, Hour, Minute;
            public int StartHour, StartMinute, EndHour, EndMinute;
            public bool CombatRecord;
        }

        /// <summary>
        /// Index equals the Tyranny register feedback code, e.g. 8 queued, 9 registered, 10
        /// cancelled as used by ApplyRegisterFb.
        /// </summary>
        private static readonly string[] TyRegKeys =
        {          // Tyranny register feedback order
            "TYRANNY_REGISTER_FB_FAILED",            // MSG_TYRANNY_REGISTER_FB_FAILED
            "TYRANNY_REGISTER_FB_NOTPOSSIBLE",       // MSG_TYRANNY_REGISTER_FB_NOTPOSSIBLE
            "TYRANNY_REGISTER_FB_INVALID_CHANNEL",   // MSG_TYRANNY_REGISTER_FB_INVALID_CHANNEL
            "TYRANNY_REGISTER_FB_INVALID_CHARID",    // MSG_TYRANNY_REGISTER_FB_INVALID_CHARID
            "TYRANNY_REGISTER_FB_INVALID_SCHOOL",    // MSG_TYRANNY_REGISTER_FB_INVALID_SCHOOL
            "TYRANNY_REGISTER_FB_LEVEL_LOW",         // MSG_TYRANNY_REGISTER_FB_LEVEL_LOW
            "TYRANNY_REGISTER_FB_ALREADY_REG",       // MSG_TYRANNY_REGISTER_FB_ALREADY_REG
            "TYRANNY_REGISTER_FB_ALREADY_QUEUE",     // MSG_TYRANNY_REGISTER_FB_ALREADY_QUEUE
            "TYRANNY_REGISTER_FB_QUEUED",            // MSG_TYRANNY_REGISTER_FB_QUEUED
            "TYRANNY_REGISTER_FB_REGISTERED",        // MSG_TYRANNY_REGISTER_FB_REGISTERED
            "TYRANNY_REGISTER_FB_CANCEL_REG",        // MSG_TYRANNY_REGISTER_FB_CANCEL_REG
            "TYRANNY_REGISTER_FB_CANCEL_FAIL",       // MSG_TYRANNY_REGISTER_FB_CANCEL_FAIL
            "TYRANNY_REGISTER_FB_DEVICE_REGISTERED", // MSG_TYRANNY_REGISTER_FB_DEVICE_REGISTERED
            "TYRANNY_REGISTER_FB_DEVICE_INFO_ERROR", // MSG_TYRANNY_REGISTER_FB_DEVICE_INFO_ERROR
            "TYRANNY_REGISTER_FB_NO_CLUB",           // MSG_TYRANNY_REGISTER_FB_NO_CLUB
        };
        /// <summary>
        /// Index equals the Tyranny rejoin code; codes 5 to 7 also have client texts in
        /// TyRejoinExtra.
        /// </summary>
        private static readonly string[] TyRejoinKeys =
        {          // Tyranny rejoin feedback order
            "TYRANNY_REJOIN_FB_FAILED",            // MSG_TYRANNY_REJOIN_FB_FAILED
            "TYRANNY_REJOIN_FB_NOTPOSSIBLE",       // MSG_TYRANNY_REJOIN_FB_NOTPOSSIBLE
            "TYRANNY_REJOIN_FB_NOT_REGISTERED",    // MSG_TYRANNY_REJOIN_FB_NOT_REGISTERED
            "TYRANNY_REJOIN_FB_INVALID_CHARID",    // MSG_TYRANNY_REJOIN_FB_INVALID_CHARID
            "TYRANNY_REJOIN_FB_INBATTLE",          // MSG_TYRANNY_REJOIN_FB_INBATTLE
            "TYRANNY_REJOIN_FB_DEVICE_REGISTERED", // MSG_TYRANNY_REJOIN_FB_DEVICE_REGISTERED
            "TYRANNY_REJOIN_FB_DEVICE_INFO_ERROR", // MSG_TYRANNY_REJOIN_FB_DEVICE_INFO_ERROR
            "TYRANNY_REJOIN_FB_INVALID_CLUB",      // MSG_TYRANNY_REJOIN_FB_INVALID_CLUB
        };
        /// <summary>
        /// Index equals the School Wars register code; it shares positions 8, 9 and 10 with the
        /// Tyranny table, which ApplyRegisterFb relies on.
        /// </summary>
        private static readonly string[] SwRegKeys =
        {          // School Wars register feedback order
            "SCHOOLWARS_REGISTER_FB_FAILED",            // MSG_SCHOOLWARS_REGISTER_FB_FAILED
            "SCHOOLWARS_REGISTER_FB_NOTPOSSIBLE",       // MSG_SCHOOLWARS_REGISTER_FB_NOTPOSSIBLE
            "SCHOOLWARS_REGISTER_FB_INVALID_CHANNEL",   // MSG_SCHOOLWARS_REGISTER_FB_INVALID_CHANNEL
            "SCHOOLWARS_REGISTER_FB_INVALID_CHARID",    // MSG_SCHOOLWARS_REGISTER_FB_INVALID_CHARID
            "SCHOOLWARS_REGISTER_FB_INVALID_SCHOOL",    // MSG_SCHOOLWARS_REGISTER_FB_INVALID_SCHOOL
            "SCHOOLWARS_REGISTER_FB_LEVEL_LOW",         // MSG_SCHOOLWARS_REGISTER_FB_LEVEL_LOW
            "SCHOOLWARS_REGISTER_FB_ALREADY_REG",       // MSG_SCHOOLWARS_REGISTER_FB_ALREADY_REG
            "SCHOOLWARS_REGISTER_FB_ALREADY_QUEUE",     // MSG_SCHOOLWARS_REGISTER_FB_ALREADY_QUEUE
            "SCHOOLWARS_REGISTER_FB_QUEUED",            // MSG_SCHOOLWARS_REGISTER_FB_QUEUED
            "SCHOOLWARS_REGISTER_FB_REGISTERED",        // MSG_SCHOOLWARS_REGISTER_FB_REGISTERED
            "SCHOOLWARS_REGISTER_FB_CANCEL_REG",        // MSG_SCHOOLWARS_REGISTER_FB_CANCEL_REG
            "SCHOOLWARS_REGISTER_FB_CANCEL_FAIL",       // MSG_SCHOOLWARS_REGISTER_FB_CANCEL_FAIL
            "SCHOOLWARS_REGISTER_FB_CONTRI_LOW",        // MSG_SCHOOLWARS_REGISTER_FB_CONTRI_LOW
            "SCHOOLWARS_REGISTER_FB_DEVICE_REGISTERED", // MSG_SCHOOLWARS_REGISTER_FB_DEVICE_REGISTERED
            "SCHOOLWARS_REGISTER_FB_DEVICE_INFO_ERROR", // MSG_SCHOOLWARS_REGISTER_FB_DEVICE_INFO_ERROR
        };
        /// <summary>
        /// Passed to Ep1Protocol.FbText with the School Wars rejoin code.
        /// </summary>
        private static readonly string[] SwRejoinKeys =
        {          // School Wars rejoin feedback order
            "SCHOOLWARS_REJOIN_FB_FAILED",            // MSG_SCHOOLWARS_REJOIN_FB_FAILED
            "SCHOOLWARS_REJOIN_FB_NOTPOSSIBLE",       // MSG_SCHOOLWARS_REJOIN_FB_NOTPOSSIBLE
            "SCHOOLWARS_REJOIN_FB_NOT_REGISTERED",    // MSG_SCHOOLWARS_REJOIN_FB_NOT_REGISTERED
            "SCHOOLWARS_REJOIN_FB_INVALID_CHARID",    // MSG_SCHOOLWARS_REJOIN_FB_INVALID_CHARID
            "SCHOOLWARS_REJOIN_FB_INBATTLE",          // MSG_SCHOOLWARS_REJOIN_FB_INBATTLE
        };
        /// <summary>
        /// Index equals the CTF register code; 11 and 12 register a team and 15 cancels, as handled
        /// in HandleCtf.
        /// </summary>
        private static readonly string[] CtfRegKeys =
        {          // Capture the Flag register feedback order
            "CAPTURE_THE_FLAG_REGISTER_FB_FAILED",            // MSG_CAPTURETHEFLAG_REGISTER_FB_FAILED
            "CAPTURE_THE_FLAG_REGISTER_FB_NOTPOSSIBLE",       // MSG_CAPTURETHEFLAG_REGISTER_FB_NOTPOSSIBLE
            "CAPTURE_THE_FLAG_REGISTER_FB_INVALID_CHANNEL",   // MSG_CAPTURETHEFLAG_REGISTER_FB_INVALID_CHANNEL
            "CAPTURE_THE_FLAG_REGISTER_FB_INVALID_CHARID",    // MSG_CAPTURETHEFLAG_REGISTER_FB_INVALID_CHARID
            "CAPTURE_THE_FLAG_REGISTER_FB_INVALID_SCHOOL",    // MSG_CAPTURETHEFLAG_REGISTER_FB_INVALID_SCHOOL
            "CAPTURE_THE_FLAG_REGISTER_FB_INVALID_TEAM",      // MSG_CAPTURETHEFLAG_REGISTER_FB_INVALID_TEAM
            "CAPTURE_THE_FLAG_REGISTER_FB_LEVEL_LOW",         // MSG_CAPTURETHEFLAG_REGISTER_FB_LEVEL_LOW
            "CAPTURE_THE_FLAG_REGISTER_FB_ALREADY_REG",       // MSG_CAPTURETHEFLAG_REGISTER_FB_ALREADY_REG
            "CAPTURE_THE_FLAG_REGISTER_FB_OTHER_TEAM",        // MSG_CAPTURETHEFLAG_REGISTER_FB_OTHER_TEAM
            "CAPTURE_THE_FLAG_REGISTER_FB_TEAM_A_FULL",       // MSG_CAPTURETHEFLAG_REGISTER_FB_TEAM_A_FULL
            "CAPTURE_THE_FLAG_REGISTER_FB_TEAM_B_FULL",       // MSG_CAPTURETHEFLAG_REGISTER_FB_TEAM_B_FULL
            "CAPTURE_THE_FLAG_REGISTER_FB_REGISTERED_A",      // MSG_CAPTURETHEFLAG_REGISTER_FB_REGISTERED_A
            "CAPTURE_THE_FLAG_REGISTER_FB_REGISTERED_B",      // MSG_CAPTURETHEFLAG_REGISTER_FB_REGISTERED_B
            "CAPTURE_THE_FLAG_REGISTER_FB_TEAM_A_BALANCE",    // MSG_CAPTURETHEFLAG_REGISTER_FB_TEAM_A_BALANCE
            "CAPTURE_THE_FLAG_REGISTER_FB_TEAM_B_BALANCE",    // MSG_CAPTURETHEFLAG_REGISTER_FB_TEAM_B_BALANCE
            "CAPTURE_THE_FLAG_REGISTER_FB_CANCEL_REG",        // MSG_CAPTURETHEFLAG_REGISTER_FB_CANCEL_REG
            "CAPTURE_THE_FLAG_REGISTER_FB_CANCEL_FAIL",       // MSG_CAPTURETHEFLAG_REGISTER_FB_CANCEL_FAIL
            "CAPTURE_THE_FLAG_REGISTER_FB_CONTRI_LOW",        // MSG_CAPTURETHEFLAG_REGISTER_FB_CONTRI_LOW
            "CAPTURE_THE_FLAG_REGISTER_FB_DEVICE_INFO_ERROR", // MSG_CAPTURETHEFLAG_REGISTER_FB_DEVICE_INFO_ERROR
            "CAPTURE_THE_FLAG_REGISTER_FB_DEVICE_REGISTERED", // MSG_CAPTURETHEFLAG_REGISTER_FB_DEVICE_REGISTERED
        };
        /// <summary>
        /// Passed to Ep1Protocol.FbText with the CTF rejoin code.
        /// </summary>
        private static readonly string[] CtfRejoinKeys =
        {          // Capture the Flag rejoin feedback order
            "CAPTURE_THE_FLAG_REJOIN_FB_FAILED",            // MSG_CAPTURETHEFLAG_REJOIN_FB_FAILED
            "CAPTURE_THE_FLAG_REJOIN_FB_NOTPOSSIBLE",       // MSG_CAPTURETHEFLAG_REJOIN_FB_NOTPOSSIBLE
            "CAPTURE_THE_FLAG_REJOIN_FB_NOT_REGISTERED",    // MSG_CAPTURETHEFLAG_REJOIN_FB_NOT_REGISTERED
            "CAPTURE_THE_FLAG_REJOIN_FB_INVALID_CHARID",    // MSG_CAPTURETHEFLAG_REJOIN_FB_INVALID_CHARID
            "CAPTURE_THE_FLAG_REJOIN_FB_INBATTLE",          // MSG_CAPTURETHEFLAG_REJOIN_FB_INBATTLE
            "CAPTURE_THE_FLAG_REJOIN_FB_INVALID_TEAM",      // MSG_CAPTURETHEFLAG_REJOIN_FB_INVALID_TEAM
        };
    }
}
