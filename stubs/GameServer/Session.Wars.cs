// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Wars.cs: the wars, run by the plain schedule (Schedule.cs): each registers before its start,
// fights while it runs, and is over after. The PvP hub's three (Tyranny, School Wars, Capture the Flag;
// Ep1War, 9777/9778 envelope) with register, field, board and kills; the Ep7 wars' status (Ep7CdmNet,
// Ep7WoePbg) and the registration of War of Emperium and Party Battlegrounds; the club war room (RanClubWarClient), the Club Death
// Match lobby (RanCdmClient) and the event window's pillar School War (RanCtfWarClient); the turns told as
// they come, the lucky draw with its settings (the GM's RanWarLuckyWindow) and the last result (RanWarLuckyBanner,
// RanWarResultWindow). The fields after registration are in Session.Fields.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>Who registered for each war, who stands on its field, and their scores.</summary>
    public static class Wars
    {
        public sealed class Fighter
        {
            public int Team = 2;
            public bool OnField;
            public int BackMap;
            public float BackX, BackY, BackZ;
            public int Kill, Death, MobKill, Flags, Hits;
            public int Score => Kill * Wars.KillPoints + MobKill * Wars.MobPoints + Flags * Wars.FlagPoints;
        }

        public sealed class War
        {
            public string Name;
            public int Kind;                       // Ep1War.Kind: 0 Tyranny, 1 School Wars, 2 CTF
            public int FieldMap;                   // 0: the map the character is on
            public float FieldX, FieldZ;           // the field's spot
            public readonly Dictionary<int, Fighter> Fighters = new Dictionary<int, Fighter>();

            /// <summary>Ep1War's states: 1 registration (before the start), 2 battle, 0 over.</summary>
            public int State => Schedule.Phase(Name) switch { 0 => 1, 1 => 2, _ => 0 };
        }

        public static readonly War[] All =
        {
            new War { Name = "tyranny", Kind = 0, FieldMap = 222, FieldX = 0f, FieldZ = 0f },   // the client's Tyranny map
            new War { Name = "schoolwars", Kind = 1, FieldX = 30f, FieldZ = 30f },
            new War { Name = "ctf", Kind = 2, FieldMap = 233, FieldX = -30f, FieldZ = 0f },        // blue stands opposite
        };

        /// <summary>Points a kill of a player, of a mob, and a flag brought home (CTF) are worth on the board.</summary>
        public const int KillPoints = 10, MobPoints = 2, FlagPoints = 30;
    }

    public sealed partial class Session
    {
        // Envelope ids (Ep1War's names).
        private const ushort TyBattleInfoPc = 4644, TyRegisterReq = 4645, TyRegisterFb = 4646, TyRejoinReq = 4650, TyRejoinFb = 4651, TyMapExitReq = 4652;
        private const ushort TyRankingUpdate = 4663, TyRankingEnd = 4664;
        private const ushort SwBattleInfoPc = 4754, SwRegisterReq = 4755, SwRegisterFb = 4756, SwRejoinReq = 4759, SwRejoinFb = 4760, SwMapExitReq = 4762;
        private const ushort SwScoreInfoReq = 4764, SwScoreInfo = 4765, SwScoreUpdateMap = 4768, SwRankingUpdate = 4773, SwRankingEnd = 4774;
        private const ushort CtfBattleInfoPc = 4794, CtfRegisterReq = 4795, CtfRegisterFb = 4796, CtfPlayerTeamBrd = 4799;
        private const ushort CtfRejoinReq = 4800, CtfRejoinFb = 4801, CtfMapExitReq = 4803, CtfRankingUpdate = 4807, CtfRankingEnd = 4808;
        private const ushort CtfScoreInfoReq = 4810, CtfScoreInfo = 4811, CtfCaptureUpdate = 4816;
        private const int NoItem = 65535;

        private void SendEnv(ushort inner, Pw body, string note) =>
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_SC, new Pw().U16(inner).Raw(body.ToArray()), note);

        private static Pw Str32(Pw w, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s ?? "");
            return w.I32(b.Length).Raw(b);
        }

        /// <summary>Each war's state, schedule and this character's registration, as it comes into the world; on a field,
        /// the field's board (CTF: the team first).</summary>
        [OnEnterWorld]
        private void WarsOnEnter()
        {
            foreach (var war in Wars.All)
            {
                SendWarInfo(war);
                if (!war.Fighters.TryGetValue(ch.ChaNum, out var me) || !me.OnField) continue;
                if (war.Kind == 2)
                    foreach (var s in FieldSessions(war))
                        s.SendEnv(CtfPlayerTeamBrd, new Pw().I32(ch.ChaNum).U16(me.Team), $"'{ch.Name}' on team {me.Team}");
                BoardToField(war);
            }
            SendEp7WarInfo();
        }

        // The Ep7 wars' status snapshots (Ep7CdmNet, Ep7WoePbg): Club Death Match, War of Emperium, Party Battlegrounds.
        private const ushort CdmBattleInfoPc = 5014, WoeBattleInfoPc = 7006, PbgBattleInfoPc = 7106;
        private const ushort PbgRegisterReq = 7107, PbgRegisterFb = 7108, WoeTowerInfoReq = 7013, WoeTowerInfo = 7014;
        private const ushort WoeRegisterReq = 7007, WoeRegisterFb = 7008;

        /// <summary>7013 (i32 chaNum) → 7014: u16 tower, u32 holding club (0: none yet), u32 mark, str32 club, str32 leader.</summary>
        [Envelope(WoeTowerInfoReq)]
        private void OnWoeTowerInfo(byte[] p) =>
            SendEnv(WoeTowerInfo, Str32(Str32(new Pw().U16(0).I32(0).I32(0), ""), ""), "woe emperium: no holder");

        /// <summary>9951 (empty) → 9950 as RanCdmClient reads it: u8 host channel, u8 on, u8 state (1 before the "cdm" slot,
        /// 2 while it runs, 4 after), i32 seconds left, i64 next start (unix), str16 name, i32 arena map, i32 hall map
        /// (0: not on a map of this stand-in).</summary>
        [Handles(NetMsgType.NET_MSG_CDM_STATE_REQ)]
        private void OnCdmState(byte[] p)
        {
            int phase = Schedule.Phase("cdm");
            long next = phase == 0 ? new DateTimeOffset(Schedule.StartAt("cdm")).ToUnixTimeSeconds() : 0;
            Send(NetMsgType.NET_MSG_CDM_STATE, new Pw().U8(1).U8(1).U8(phase == 0 ? 1 : phase == 1 ? 2 : 4)
                .I32((int)Schedule.Remain("cdm")).I64(next).Str16("Club Death Match").I32(0).I32(0), $"cdm lobby state {phase}");
        }

        /// <summary>5014, 7006, 7106 as ReadBattleInfo and the WoE/PBG readers read them: the schedule, i32 state,
        /// f32 seconds left, then each war's requirements and this character's registration.</summary>
        private void SendEp7WarInfo()
        {
            var w = new Pw();
            Sched(w, "cdm", true);
            Club club = MyClub;
            w.I32(Ep7State("cdm")).F32(Ep7Remain("cdm")).U16(1).U16(1).U16(1).U16(10).U8(1)
             .U16((int)Schedule.Of("cdm").Length).U8(club != null && Fields.CdmClubs.Contains(club.Id) ? 1 : 0).U16(club?.Members.Count ?? 0);
            for (int i = 0; i < 10; i++) w.U16(i < 3 ? i + 1 : 65535).U16(i < 3 ? 3 - i : 0).U16(0);   // ranks 1-3 rewarded
            SendEnv(CdmBattleInfoPc, w, $"cdm state {Ep7State("cdm")}");

            w = new Pw();
            Sched(w, "woe", false);
            w.I32(Ep7State("woe")).F32(Ep7Remain("woe")).U16(1).U16(50).U8(Fields.Woe.Fighters.ContainsKey(ch.ChaNum) ? 1 : 0);
            SendEnv(WoeBattleInfoPc, w, $"woe state {Ep7State("woe")}");

            SendPbgInfo();
        }

        private void SendPbgInfo()
        {
            var w = new Pw();
            Sched(w, "pbg", true);
            w.I32(Ep7State("pbg")).F32(Ep7Remain("pbg")).U16(1).I32(0).U16(20).U16((int)Schedule.Of("pbg").Length)
             .I32(Fields.Pbg.Fighters.ContainsKey(ch.ChaNum) ? 1 : 0).I32(0).U16(0);
            SendEnv(PbgBattleInfoPc, w, $"pbg state {Ep7State("pbg")}");
        }

        /// <summary>7107: i32 chaNum, u16 level, u32 contribution, i32 register, str32 device. Reply 7108 i32 fb, u16 queue:
        /// 1 not possible (only while registration is open), 6 already registered, 9 registered, 10 cancelled, 11 cancel failed.</summary>
        [Envelope(PbgRegisterReq)]
        private void OnPbgRegister(byte[] p)
        {
            var r = new Pr(p, 2);
            r.I32(); r.U16(); r.U32();
            bool register = r.I32() != 0, had = Fields.Pbg.Fighters.ContainsKey(ch.ChaNum);
            int fb = register && Ep7State("pbg") != 1 ? 1 : register && had ? 6 : register ? 9 : had ? 10 : 11;
            if (fb == 9) Fields.Pbg.Fighters[ch.ChaNum] = new Wars.Fighter();
            if (fb == 10) Fields.Pbg.Fighters.Remove(ch.ChaNum);
            SendEnv(PbgRegisterFb, new Pw().I32(fb).U16(0), $"pbg register {(register ? "on" : "off")}: fb {fb}");
        }

        /// <summary>7007: i32 chaNum, u16 level, i32 register. Reply 7008 i32 fb: 1 not possible (only before or while it
        /// runs), 4 in no club (a war of clubs), 9 registered (again: still 9), 10 cancelled, 11 cancel failed.</summary>
        [Envelope(WoeRegisterReq)]
        private void OnWoeRegister(byte[] p)
        {
            var r = new Pr(p, 2);
            r.I32(); r.U16();
            bool register = r.I32() != 0, had = Fields.Woe.Fighters.ContainsKey(ch.ChaNum);
            int fb = register && Ep7State("woe") is 0 or 3 ? 1 : register && MyClub == null ? 4 : register ? 9 : had ? 10 : 11;
            if (fb == 9) Fields.Woe.Fighters.TryAdd(ch.ChaNum, new Wars.Fighter());
            if (fb == 10 && !OnFieldOf(Fields.Woe)) Fields.Woe.Fighters.Remove(ch.ChaNum);
            SendEnv(WoeRegisterFb, new Pw().I32(fb), $"woe register {(register ? "on" : "off")}: fb {fb}");
        }

        /// <summary>The schedule block as ReadSched reads it (the Ep7 form adds the combat-record flag after the minute).</summary>
        private static void Sched(Pw w, string slot, bool ep7)
        {
            DateTime s = Schedule.StartAt(slot), e = Schedule.EndAt(slot);
            w.I32(1).U16((int)s.DayOfWeek + 1).U16(s.Hour).U16(s.Minute);     // season, day (1 = Sunday), hour, minute
            if (ep7) w.I32(0);                                                 // no combat record
            w.U16(0).U16(0).U16(0).U16(0)                                      // start/end week, hour, minute: unread
             .U16(s.Hour).U16(s.Minute).U16(e.Hour).U16(e.Minute);
        }

        private static Pw NoReward(Pw w) => w.U16(NoItem).U16(NoItem).U16(NoItem).U16(NoItem).U16(0).U16(0);

        private int[] PerSide(Wars.War war, bool onField) =>
            Enumerable.Range(0, war.Kind == 2 ? 2 : 3).Select(side => war.Fighters.Count(f =>
                (!onField || f.Value.OnField) && (war.Kind == 2 ? f.Value.Team : SchoolOf(f.Key)) == side)).ToArray();

        private static int SchoolOf(int chaNum) => Program.Sessions.FirstOrDefault(s => s.ch?.ChaNum == chaNum)?.ch.School ?? 0;

        private void SendWarInfo(Wars.War war)
        {
            int state = war.State;
            float remain = Schedule.Remain(war.Name);
            war.Fighters.TryGetValue(ch.ChaNum, out var me);
            var w = new Pw();
            switch (war.Kind)
            {
                case 0:
                    Sched(w, war.Name, false);
                    w.I32(0).I32(0);                                                   // no reward, reward point
                    for (int i = 0; i < 5; i++) w.U16(NoItem).U16(0).U16(0);           // reward buffs: none
                    for (int i = 0; i < 4 * 12; i++) w.U16(0);                         // rebirth block
                    w.U16(war.FieldMap).U16(0).I32(0);                                 // battle map, pad, combat record
                    w.I32(state).F32(remain).U16(1).U16(50)                            // level 1+, 50 a side
                     .U8(me != null ? 1 : 0).U8(0).U16(0);
                    NoReward(w).U16(0).U16(0).U16(0).F32(1f);                          // rebirth times, multiplier
                    SendEnv(TyBattleInfoPc, w, $"tyranny state {state}");
                    break;
                case 1:
                    Sched(w, war.Name, true);
                    w.I32(state).F32(remain).U16(1).I32(0).U16(50).U16(0).U16((int)Schedule.Of(war.Name).Length)   // no score ends it
                     .U8(me != null ? 1 : 0).U8(0).U16(0);
                    NoReward(w).F32(1f);
                    SendEnv(SwBattleInfoPc, w, $"school wars state {state}");
                    break;
                default:
                    int[] n = PerSide(war, false);
                    Sched(w, war.Name, true);
                    w.I32(state).F32(remain).U16(1).I32(0).U16(50).U16(0).U16((int)Schedule.Of(war.Name).Length)
                     .U8(me != null ? 1 : 0).U16(me?.Team ?? 2).U16(n[0]).U16(n[1]);
                    NoReward(w).F32(1f);
                    SendEnv(CtfBattleInfoPc, w, $"ctf state {state}");
                    break;
            }
        }

        // ---- register / cancel --------------------------------------------------------------------

        /// <summary>4645: i32 chaNum, u16 level, i32 register, str32 server. Reply 4646 i32 fb, u16 queue:
        /// 1 not possible (over), 6 already registered, 9 registered, 10 cancelled, 11 cancel failed.</summary>
        [Envelope(TyRegisterReq)]
        private void OnTyRegister(byte[] p)
        {
            var r = new Pr(p, 2);
            r.I32(); r.U16();
            RegisterReply(Wars.All[0], r.I32() != 0, 2, TyRegisterFb);
        }

        /// <summary>4755: i32 chaNum, u16 level, u32 contribution, i32 register, str32 server; reply 4756 as Tyranny's.</summary>
        [Envelope(SwRegisterReq)]
        private void OnSwRegister(byte[] p)
        {
            var r = new Pr(p, 2);
            r.I32(); r.U16(); r.U32();
            RegisterReply(Wars.All[1], r.I32() != 0, 2, SwRegisterFb);
        }

        /// <summary>4795: as School Wars' with u16 team after the flag. Reply 4796 i32 fb, u16 team, u16 red, u16 blue:
        /// 1 not possible (over), 5 bad team, 7 already registered, 11/12 registered red/blue, 15 cancelled, 16 cancel failed.</summary>
        [Envelope(CtfRegisterReq)]
        private void OnCtfRegister(byte[] p)
        {
            var r = new Pr(p, 2);
            r.I32(); r.U16(); r.U32();
            bool register = r.I32() != 0;
            RegisterReply(Wars.All[2], register, r.U16(), CtfRegisterFb);
        }

        private void RegisterReply(Wars.War war, bool register, int team, ushort fbId)
        {
            bool ctf = war.Kind == 2;
            bool had = war.Fighters.TryGetValue(ch.ChaNum, out var me);
            int fb;
            if (war.State == 0) fb = 1;
            else if (register && had) fb = ctf ? 7 : 6;
            else if (register && ctf && team > 1) fb = 5;
            else if (register)
            {
                war.Fighters[ch.ChaNum] = me = new Wars.Fighter { Team = ctf ? team : 2 };
                fb = ctf ? 11 + team : 9;
            }
            else if (had && !me.OnField) { war.Fighters.Remove(ch.ChaNum); fb = ctf ? 15 : 10; me = null; }
            else fb = ctf ? 16 : 11;
            var w = new Pw().I32(fb);
            if (ctf)
            {
                int[] n = PerSide(war, false);
                w.U16(me?.Team ?? 2).U16(n[0]).U16(n[1]);
            }
            else w.U16(0);
            SendEnv(fbId, w, $"{war.Name} register {(register ? "on" : "off")}: fb {fb}");
        }

        // ---- rejoin (enter the field) and leave ----------------------------------------------------

        [Envelope(TyRejoinReq)] private void OnTyRejoin(byte[] p) => Rejoin(Wars.All[0], TyRejoinFb);
        [Envelope(SwRejoinReq)] private void OnSwRejoin(byte[] p) => Rejoin(Wars.All[1], SwRejoinFb);
        [Envelope(CtfRejoinReq)] private void OnCtfRejoin(byte[] p) => Rejoin(Wars.All[2], CtfRejoinFb);

        /// <summary>Puts a registered character on the running war's field: a map change (9106) to the field's spot;
        /// the field's board follows with the world. Refused (rejoin fb, i32): 1 not possible (not in battle),
        /// 2 not registered, 4 already on the field.</summary>
        private void Rejoin(Wars.War war, ushort fbId)
        {
            war.Fighters.TryGetValue(ch.ChaNum, out var me);
            int fb = war.State != 2 ? 1 : me == null ? 2 : me.OnField ? 4 : 0;
            if (fb != 0) { SendEnv(fbId, new Pw().I32(fb), $"{war.Name} rejoin refused: fb {fb}"); return; }
            me.OnField = true;
            me.BackMap = ch.MapId; me.BackX = ch.X; me.BackY = ch.Y; me.BackZ = ch.Z;
            float side = war.Kind == 2 && me.Team == 1 ? -1f : 1f;
            if (war.FieldMap != 0) ch.MapId = war.FieldMap;
            MoveTo(war.FieldX * side, ch.Y, war.FieldZ * side, $"onto the {war.Name} field");
        }

        [Envelope(TyMapExitReq)] private void OnTyExit(byte[] p) => LeaveField(Wars.All[0]);
        [Envelope(SwMapExitReq)] private void OnSwExit(byte[] p) => LeaveField(Wars.All[1]);
        [Envelope(CtfMapExitReq)] private void OnCtfExit(byte[] p) => LeaveField(Wars.All[2]);

        /// <summary>Back to where the character stood before it entered.</summary>
        private void LeaveField(Wars.War war)
        {
            if (!war.Fighters.TryGetValue(ch.ChaNum, out var me) || !me.OnField) return;
            if (war.Kind == 2) DropFlag(FlagCarrierLeft);
            me.OnField = false;
            ch.MapId = me.BackMap;
            if (ch.Hp <= 0) ch.Hp = ch.MaxHp;                              // a fall on the field is not carried off it
            MoveTo(me.BackX, me.BackY, me.BackZ, $"off the {war.Name} field");
            Board(war);
        }

        /// <summary>9106 as WorldGate reads it: i32 map, i32 gate, f32 x, y, z, dir. The client builds its world anew for
        /// the move and asks again, so the world (mobs, players, states) is sent again on its first request, as at the join.</summary>
        private void MoveTo(float x, float y, float z, string note)
        {
            ch.X = x; ch.Y = y; ch.Z = z;
            Send(NetMsgType.NET_MSG_MAP_CHANGE, new Pw().I32(ch.MapId).I32(ch.GateId).F32(x).F32(y).F32(z).F32(0f), note);
            LeaveMap();
        }

        private static List<Session> FieldSessions(Wars.War war) =>
            Program.Sessions.Where(s => s.ch != null && war.Fighters.TryGetValue(s.ch.ChaNum, out var f) && f.OnField).ToList();

        // ---- scores and boards -------------------------------------------------------------------

        /// <summary>A kill on a war's field, for the fighting area to call when one falls: of a player (the victim, who
        /// must stand on the same field) or of a mob (victim null). The killer's row and side gain, the victim's death
        /// counts (a player's kill in both combat records too), and the field gets the new board. False when the killer fights on no running field.</summary>
        public static bool WarKill(Character killer, Character victim)
        {
            foreach (var war in Wars.All.Concat(Fields.Ep7))
            {
                if (war.State != 2 || !war.Fighters.TryGetValue(killer.ChaNum, out var k) || !k.OnField) continue;
                Wars.Fighter v = null;
                if (victim != null && (!war.Fighters.TryGetValue(victim.ChaNum, out v) || !v.OnField)) continue;
                if (v == null) k.MobKill++;
                else { k.Kill++; v.Death++; PvpCount(killer, victim, war.Kind switch { 0 => 1, 1 => 4, 2 => 3, _ => 0 }); }
                Program.Sessions.FirstOrDefault(s => s.ch == killer)?.Board(war);
                return true;
            }
            return false;
        }

        /// <summary>A player's kill in the combat records (all, and the war's row; row 0: all only) of the killer and the victim, sent to both.</summary>
        private static void PvpCount(Character killer, Character victim, int row)
        {
            foreach (int i in row == 0 ? new[] { 0 } : new[] { 0, row * 3 }) { killer.PvpRecord[i]++; victim.PvpRecord[i + 1]++; }
            foreach (var s in Program.Sessions.Where(s => s.ch == killer || s.ch == victim)) s.SendCombatRecord(UpdateCombatRecord);
        }

        /// <summary>Each side's kills and deaths: (side, kill, death).</summary>
        private List<(int side, int kill, int death)> SideScores(Wars.War war) =>
            Enumerable.Range(0, war.Kind == 2 ? 2 : 3).Select(side =>
            {
                var of = war.Fighters.Where(f => (war.Kind == 2 ? f.Value.Team : SchoolOf(f.Key)) == side).Select(f => f.Value).ToList();
                return (side, of.Sum(f => f.Kill), of.Sum(f => f.Death));
            }).ToList();

        /// <summary>The field's board to everyone on it: side scores, then the live ranking (chunk + end).</summary>
        private void BoardToField(Wars.War war)
        {
            var scores = SideScores(war);
            var rows = war.Fighters.Where(f => f.Value.OnField)
                .Select(f => (cha: f.Key, f: f.Value, s: Program.Sessions.FirstOrDefault(s => s.ch?.ChaNum == f.Key)?.ch))
                .Where(x => x.s != null).OrderByDescending(x => x.f.Score).ThenBy(x => x.f.Death).ToList();
            int[] onField = PerSide(war, true);
            foreach (var s in FieldSessions(war))
            {
                var sc = new Pw();
                if (war.Kind == 2)
                {
                    foreach (var t in scores) sc.U16(t.side).U16(Fields.CtfCaptures[t.side]).U16(t.kill).U16(t.death);
                    s.SendEnv(CtfCaptureUpdate, sc.U16(0), "ctf scores");
                }
                else if (war.Kind == 1)
                {
                    foreach (var t in scores) sc.U16(t.side).U16(t.kill).U16(t.death);
                    s.SendEnv(SwScoreUpdateMap, sc, "school wars scores");
                }
                var chunk = new Pw().U16(rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    var (cha, f, c) = rows[i];
                    Str32(chunk.I32(cha), c.Name).U16(c.School).U16(c.Class);
                    if (war.Kind == 2) chunk.U16(f.Team);
                    chunk.U16(i + 1).U16(i + 1);                                     // rank overall, on the side
                    if (war.Kind == 2) chunk.U16(f.Flags);                           // flags brought home
                    chunk.U16(f.Kill).U16(f.Death);
                    if (war.Kind != 1) chunk.I32(0);                                 // damage
                    chunk.I32(0).U16(0).I32(f.Score).U16(f.Kill + f.MobKill);        // heal, resurrections, total, reward points
                    if (war.Kind == 1) chunk.U16(f.MobKill);                         // mob kills
                }
                ushort upd = war.Kind == 0 ? TyRankingUpdate : war.Kind == 1 ? SwRankingUpdate : CtfRankingUpdate;
                ushort end = war.Kind == 0 ? TyRankingEnd : war.Kind == 1 ? SwRankingEnd : CtfRankingEnd;
                s.SendEnv(upd, chunk, $"{war.Name} ranking, {rows.Count} row(s)");
                var e = new Pw();
                foreach (int n in onField) e.U16(n);
                s.SendEnv(end, e, $"{war.Name} ranking end");
            }
        }

        /// <summary>4764 → 4765: the school scores, u16 winner (3 none while it runs), f32 phase time, u8 double point (off).</summary>
        [Envelope(SwScoreInfoReq)]
        private void OnSwScoreInfo(byte[] p)
        {
            var war = Wars.All[1];
            var w = new Pw();
            foreach (var t in SideScores(war)) w.U16(t.side).U16(t.kill).U16(t.death);
            SendEnv(SwScoreInfo, w.U16(3).F32(0f).U8(0), "school wars score info");
        }

        /// <summary>4810 → 4811: u16 winner (2 none), the two team rows (captures from Fields), i32 each team's flag carrier (0 none).</summary>
        [Envelope(CtfScoreInfoReq)]
        private void OnCtfScoreInfo(byte[] p)
        {
            var w = new Pw().U16(2);
            foreach (var t in SideScores(Wars.All[2])) w.U16(t.side).U16(Fields.CtfCaptures[t.side]).U16(t.kill).U16(t.death);
            SendEnv(CtfScoreInfo, w.I32(Fields.CtfCarrier[0]).I32(Fields.CtfCarrier[1]), "ctf score info");
        }

        // ---- club war rooms (RanClubWarClient) ------------------------------------------------------

        // The club that holds the room's area (0: none, as no war of this stand-in hands it to a club) and the tax its master set (OnClubWarCommission).
        private const int ClubWarOwner = 0;
        private static float ClubWarTax;

        /// <summary>
        /// 9941 (empty) → 9940: u8 host channel, u8 any battle, u8 rooms, a room (i32 id, str16 name, i32 club map,
        /// i32 hall map, i32 owner club, str16 owner, f32 tax, u8 battle, i32 seconds left, i64 next start (unix),
        /// u8 tax change pending, f32 its rate), then (i32 mark version, u8 tax maps) a room. One room, fought while
        /// the "clubwar" slot runs; it stands on no map of this stand-in (maps 0), so no map counts as its field.
        /// </summary>
        [Handles(NetMsgType.NET_MSG_CLUBWAR_STATE_REQ)]
        private void OnClubWarState(byte[] p)
        {
            int phase = Schedule.Phase("clubwar");
            long next = phase == 0 ? new DateTimeOffset(Schedule.StartAt("clubwar")).ToUnixTimeSeconds() : 0;
            var w = new Pw().U8(1).U8(phase == 1 ? 1 : 0).U8(1).I32(1).Str16("Old Library").I32(0).I32(0).I32(ClubWarOwner).Str16("")
                .F32(ClubWarTax).U8(phase == 1 ? 1 : 0).I32(phase == 1 ? (int)Schedule.Remain("clubwar") : 0).I64(next).U8(0).F32(0f)
                .I32(0).U8(0);
            Send(NetMsgType.NET_MSG_CLUBWAR_STATE, w, $"club war: {(phase == 1 ? "battle" : "no battle")}");
        }

        // ---- the pillar School War of the event window (RanCtfWarClient), on the "schoolwars" slot --------

        // RanCtfWarClient's ids (MsgReady …): 9900 ready, 9901 join, 9902 join result, 9904 start, 9905 stop,
        // 9906 pillar state, 9907 quit.
        private const int PillarWarMap = 222;
        /// <summary>Who joined the pillar war: chaNum → where they stood before the field (map, x, y, z), or null.</summary>
        private static readonly Dictionary<int, float[]> PillarJoined = new Dictionary<int, float[]>();

        [OnEnterWorld]
        private void PillarWarOnEnter() => SendPillarWar();

        /// <summary>Before the slot 9900 (u8 open, i32 minutes left, u8 no blocked school, i64 start, i32 level,
        /// duration minutes, a school's most); while it runs 9904 (i64 start, stop) and 9906 (u8 state 2, i32 seconds
        /// left, 3 × i32 players a school, 3 pillars of u8 owner (255 none) + 3 × u8 share); after it 9905 (u8 no
        /// winner, u8, i64 next start).</summary>
        private void SendPillarWar()
        {
            const string slot = "schoolwars";
            long start = new DateTimeOffset(Schedule.StartAt(slot)).ToUnixTimeSeconds(), stop = new DateTimeOffset(Schedule.EndAt(slot)).ToUnixTimeSeconds();
            switch (Schedule.Phase(slot))
            {
                case 0:
                    Send((NetMsgType)9900, new Pw().U8(1).I32((int)Math.Ceiling(Schedule.Remain(slot) / 60)).U8(255).I64(start)
                        .I32(1).I32((int)(Schedule.Of(slot).Length / 60)).I32(50), "pillar war: registration");
                    break;
                case 1:
                    Send((NetMsgType)9904, new Pw().I64(start).I64(stop), "pillar war: running");
                    var w = new Pw().U8(2).I32((int)Schedule.Remain(slot));
                    for (int s = 0; s < 3; s++) w.I32(PillarJoined.Keys.Count(c => SchoolOf(c) == s));
                    for (int i = 0; i < 3; i++) w.U8(255).U8(0).U8(0).U8(0);
                    Send((NetMsgType)9906, w, "pillar war: pillars");
                    break;
                default:
                    Send((NetMsgType)9905, new Pw().U8(255).U8(0).I64(0), "pillar war: over");
                    break;
            }
        }

        /// <summary>9901 u8 join → 9902: u8 joined, i32 place (0 called in), u8 result (0 done, 5 not open). Joining while
        /// it runs puts the character on the field (map 222); a cancel takes it back.</summary>
        [Handles((NetMsgType)9901)]
        private void OnPillarJoin(byte[] p)
        {
            bool join = p.Length > 0 && p[0] != 0;
            int phase = Schedule.Phase("schoolwars");
            if (join && phase == 2) { Send((NetMsgType)9902, new Pw().U8(0).I32(-2).U8(5), "pillar war: not open"); return; }
            if (!join) { PillarLeave(); Send((NetMsgType)9902, new Pw().U8(0).I32(-2).U8(0), "pillar war: cancelled"); return; }
            PillarJoined.TryAdd(ch.ChaNum, null);
            Send((NetMsgType)9902, new Pw().U8(1).I32(0).U8(0), "pillar war: joined");
            if (phase == 1 && PillarJoined[ch.ChaNum] == null)
            {
                PillarJoined[ch.ChaNum] = new[] { ch.MapId, ch.X, ch.Y, ch.Z };
                ch.MapId = PillarWarMap;
                MoveTo(0f, ch.Y, 0f, "onto the pillar war field");
                SendPillarWar();
            }
        }

        /// <summary>9907 (empty): off the field, back where the character stood.</summary>
        [Handles((NetMsgType)9907)]
        private void OnPillarQuit(byte[] p) => PillarLeave();

        private void PillarLeave()
        {
            if (!PillarJoined.Remove(ch.ChaNum, out var back) || back == null) return;
            ch.MapId = (int)back[0];
            MoveTo(back[1], back[2], back[3], "off the pillar war field");
        }

        // ---- the schedule's turns, told as they come -------------------------------------------------

        private const ushort TyStateRegister = 4637, TyStateBattle = 4638, TyStateEnded = 4640;
        private const ushort SwStateRegister = 4747, SwStateBattle = 4748, SwStateEnded = 4750;
        private const ushort CtfStateRegister = 4787, CtfStateBattle = 4788, CtfStateEnded = 4790;
        private const uint LuckyBanner = 9886;

        private static System.Threading.Timer ticker;
        private static readonly Dictionary<string, int> lastPhase = new Dictionary<string, int>();
        private static bool luckyDrawn;

        /// <summary>Starts the once-a-second look at the schedule with the first character in the world.</summary>
        [OnEnterWorld]
        private void StartScheduleTicker()
        {
            if (ticker != null) return;
            foreach (var war in Wars.All) lastPhase[war.Name] = Schedule.Phase(war.Name);
            luckyDrawn = Schedule.Phase("lucky") == 2;
            ticker = new System.Threading.Timer(_ =>
            {
                lock (Store.Lock)
                    try { ScheduleTick(); }
                    catch (Exception e) { Console.WriteLine($"schedule tick: {e.GetType().Name}: {e.Message}"); }
            }, null, 1000, 1000);
        }

        /// <summary>A war that turns tells everyone in the world (its state message: f32 seconds left, and at the battle
        /// the players a side); at the battle its registered in the world are moved onto its field; a war that ends takes
        /// its field's fighters back and forgets its registrations; then the Ep7 wars' turns (FieldsTick). The lucky
        /// draw runs once while its slot runs, as soon as someone is in the world.</summary>
        private static void ScheduleTick()
        {
            foreach (var war in Wars.All)
            {
                int phase = Schedule.Phase(war.Name);
                if (lastPhase[war.Name] == phase) continue;
                lastPhase[war.Name] = phase;
                ushort[] ids = war.Kind == 0 ? new[] { TyStateRegister, TyStateBattle, TyStateEnded }
                             : war.Kind == 1 ? new[] { SwStateRegister, SwStateBattle, SwStateEnded }
                             : new[] { CtfStateRegister, CtfStateBattle, CtfStateEnded };
                if (phase == 2 && war.Kind == 2) CtfEnd();
                if (phase == 2)
                    foreach (var s in InWorld.Where(s => war.Fighters.TryGetValue(s.ch.ChaNum, out var f) && f.OnField).ToList())
                        s.LeaveField(war);
                foreach (var s in InWorld)
                {
                    var w = new Pw();
                    if (phase != 2) w.F32(Schedule.Remain(war.Name));
                    if (phase == 1) foreach (int n in s.PerSide(war, false)) w.U16(n);
                    s.SendEnv(ids[phase], w, $"{war.Name}: {(phase == 0 ? "registration" : phase == 1 ? "battle" : "ended")}");
                }
                if (phase == 1)
                    foreach (var s in InWorld.Where(s => war.Fighters.TryGetValue(s.ch.ChaNum, out var f) && !f.OnField).ToList()) s.Rejoin(war, 0);
                if (phase == 2 && war.Kind == 1) KeepSchoolWarsResult(war);
                if (phase == 2) war.Fighters.Clear();
                if (war.Name != "schoolwars") continue;
                if (phase == 2)
                    foreach (var s in InWorld.Where(s => PillarJoined.ContainsKey(s.ch.ChaNum)).ToList()) s.PillarLeave();
                foreach (var s in InWorld) s.SendPillarWar();
            }
            FieldsTick();
            if (!luckyDrawn && Schedule.Running("lucky") && InWorld.Any()) { luckyDrawn = true; LuckyDraw(); }
        }

        /// <summary>
        /// The lucky draw: as many characters of each school as the settings say (one at first) among those in the world,
        /// drawn plainly, announced to everyone by the banner (9886: u16 seconds shown, str16 title, str16 names, u8 kind 1
        /// School War); none while the settings have the draw or its School War part off.
        /// </summary>
        private static void LuckyDraw()
        {
            if (!Lucky.All || !Lucky.School) return;
            var drawn = InWorld.GroupBy(s => s.ch.School)
                .SelectMany(g => g.OrderBy(_ => Random.Shared.Next()).Take(Lucky.SchoolCount).Select(s => s.ch)).OrderBy(c => c.School).ToList();
            if (drawn.Count == 0) return;
            lastLucky = drawn.Select(c => $"{c.Name}\tschool {c.School + 1}").ToList();
            string names = string.Join("\n", drawn.Select(c => $"{c.Name} (school {c.School + 1})"));
            foreach (var s in InWorld)
                s.Send(LuckyBanner, new Pw().U16(Lucky.Announce).Str16("Lucky draw").Str16(names).U8(1).ToArray(), $"lucky draw: {drawn.Count} drawn");
        }

        /// <summary>The lucky draw's settings as the GM's war-lucky window (RanWarLuckyWindow) edits them: the draw on, its
        /// School War part on and how many a school, that war's round times, the Club War part on and how many, the least
        /// minutes on the field, the banner's seconds; who saved them last, and when (unix).</summary>
        private static class Lucky
        {
            public static bool All = true, School = true, Club;
            public static int SchoolCount = 1, ClubCount = 1, Minutes = -1, Announce = 120;
            public static string Times = "", By = "";
            public static long At;
        }

        private const uint WarLuckyConfig = 9884, WarLuckySave = 9885;

        /// <summary>9884 to a GM (its chat command /warlucky opens the window): u8 on, u8 School War on, i32 how many, str16
        /// times, u8 Club War on, i32 how many, i32 minutes, i32 banner seconds, str16 saved by, i64 saved at.</summary>
        private void SendWarLucky(string note) =>
            Send(WarLuckyConfig, new Pw().U8(Lucky.All ? 1 : 0).U8(Lucky.School ? 1 : 0).I32(Lucky.SchoolCount).Str16(Lucky.Times)
                .U8(Lucky.Club ? 1 : 0).I32(Lucky.ClubCount).I32(Lucky.Minutes).I32(Lucky.Announce).Str16(Lucky.By).I64(Lucky.At).ToArray(), note);

        /// <summary>9885 from the window's save (9884's fields up to the banner seconds): kept, with the GM's name and the
        /// time, and answered with 9884. Not a GM: refused, nothing kept.</summary>
        [Handles((NetMsgType)WarLuckySave)]
        private void OnWarLuckySave(byte[] p)
        {
            if (!IsGm) { Log("   war-lucky save: not a GM"); return; }
            var r = new Pr(p);
            bool all = r.U8() != 0, school = r.U8() != 0;
            int count = r.I32();
            string times = r.Str16();
            bool club = r.U8() != 0;
            int clubCount = r.I32(), minutes = r.I32(), announce = r.I32();
            (Lucky.All, Lucky.School, Lucky.SchoolCount, Lucky.Times) = (all, school, Math.Max(0, count), times);
            (Lucky.Club, Lucky.ClubCount, Lucky.Minutes, Lucky.Announce) = (club, Math.Max(0, clubCount), minutes, Math.Clamp(announce, 1, 65535));
            (Lucky.By, Lucky.At) = (ch.Name, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            SendWarLucky($"war-lucky saved by '{ch.Name}': {(all ? "on" : "off")}, {Lucky.SchoolCount} a school, banner {Lucky.Announce} s");
        }

        // ---- the last result (RanWarResultWindow) ----------------------------------------------------

        private const uint WarResultReq = 9882, WarResult = 9883;
        private static List<string> lastLucky;
        private static List<string> lastSchoolWars;

        /// <summary>The ended School Wars round's rows (name, school, kills, deaths, score), best first.</summary>
        private static void KeepSchoolWarsResult(Wars.War war) =>
            lastSchoolWars = war.Fighters.Select(f => (c: Program.Sessions.FirstOrDefault(s => s.ch?.ChaNum == f.Key)?.ch, f: f.Value))
                .Where(x => x.c != null).OrderByDescending(x => x.f.Score)
                .Select(x => $"{x.c.Name}\tschool {x.c.School + 1}\t{x.f.Kill}\t{x.f.Death}\t{x.f.Score}").ToList();

        /// <summary>9882 u8 kind (1 School War, 2 Club War) → 9883: u8 kind, u8 has, str16 name, i64 start, end (unix),
        /// u8 tabs, a tab (str16 name, str16 column widths, u16 rows, a row: u8 style (3 column titles), str16 tab-separated
        /// text). School War: the last lucky draw and the last School Wars round, when there are; Club War: none kept.</summary>
        [Handles((NetMsgType)WarResultReq)]
        private void OnWarResult(byte[] p)
        {
            byte kind = p.Length > 0 ? p[0] : (byte)1;
            var tabs = new List<(string name, string widths, List<(int style, string text)> rows)>();
            if (kind == 1 && lastLucky != null)
                tabs.Add(("Lucky draw", "0.6,0.4", new[] { (3, "Name\tSchool") }.Concat(lastLucky.Select(l => (0, l))).ToList()));
            if (kind == 1 && lastSchoolWars != null)
                tabs.Add(("School Wars", "0.36,0.22,0.12,0.12,0.18",
                          new[] { (3, "Name\tSchool\tKills\tDeaths\tScore") }.Concat(lastSchoolWars.Select(l => (0, l))).ToList()));
            var w = new Pw().U8(kind).U8(tabs.Count > 0 ? 1 : 0).Str16("School Wars")
                .I64(new DateTimeOffset(Schedule.StartAt("schoolwars")).ToUnixTimeSeconds())
                .I64(new DateTimeOffset(Schedule.EndAt("schoolwars")).ToUnixTimeSeconds()).U8(tabs.Count);
            foreach (var (name, widths, rows) in tabs)
            {
                w.Str16(name).Str16(widths).U16(rows.Count);
                foreach (var (style, text) in rows) w.U8(style).Str16(text);
            }
            Send(WarResult, w.ToArray(), $"war result {kind}: {tabs.Count} tab(s)");
        }
    }
}
