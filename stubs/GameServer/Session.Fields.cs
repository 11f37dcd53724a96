// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Fields.cs: the war fields after registration. The land info of the map a character stands on (9947: which
// war's field it is); the Ep7 wars' fields (War of Emperium, Party Battlegrounds, Club Death Match: Ep7WoePbg, Ep7CdmNet)
// with their turns (registration, battle, reward, ended), the Club Death Match registration of a club, the registered
// moved onto the field when the battle runs, rejoin and exit; a blow on an enemy on the same field, the fall it ends in
// and the war revive the client asks for after it (all six wars); each field's board and ranking from the kills
// (Party Battlegrounds' score, War of Emperium's club and player rankings, Club Death Match's club ladder, Tyranny's
// ranking boards).
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>The Ep7 wars' fields: each on a map of its own, on the schedule's slot of its name.</summary>
    public static class Fields
    {
        public static readonly Wars.War Woe = new Wars.War { Name = "woe", Kind = 3, FieldMap = 230, FieldX = 0f, FieldZ = 20f };
        public static readonly Wars.War Pbg = new Wars.War { Name = "pbg", Kind = 4, FieldMap = 231, FieldX = 0f, FieldZ = 20f };
        public static readonly Wars.War Cdm = new Wars.War { Name = "cdm", Kind = 5, FieldMap = 232, FieldX = 0f, FieldZ = 20f };
        public static readonly Wars.War[] Ep7 = { Woe, Pbg, Cdm };

        /// <summary>The clubs registered for Club Death Match (club id).</summary>
        public static readonly HashSet<int> CdmClubs = new HashSet<int>();

        /// <summary>Capture the Flag's two flags (NPC crows 130 red, 131 blue) by each team's spot on its field (map 233), the
        /// carrier of each team's flag (0: at home) and each team's captures.</summary>
        public static readonly FightWorld.Mob[] CtfFlags = { Flag(5101, 130, "Red Flag", -30f, -15f), Flag(5102, 131, "Blue Flag", 30f, -15f) };
        public static readonly int[] CtfCarrier = new int[2], CtfCaptures = new int[2];
        /// <summary>How near the enemy flag a taker stands, and a carrier its own flag to score.</summary>
        public const float FlagReach = 20f;

        private static FightWorld.Mob Flag(int gaeaId, int crow, string name, float x, float z)
        {
            var kind = new FightWorld.Kind(crow, name, 3, 1, 100, 0, 0, 0f, 0, 0);
            var m = new FightWorld.Mob { GaeaId = gaeaId, Kind = kind, Map = 233, X = x, Z = z, Hp = kind.MaxHp };
            FightWorld.Mobs.Add(m);
            return m;
        }

        /// <summary>How long the reward turn lasts after an Ep7 war's battle, before it is over and its field emptied.</summary>
        public const double RewardSeconds = 60;
    }

    public sealed partial class Session
    {
        private const uint LandInfo = 9947;
        private const ushort WoeStateRegister = 7000, WoeStateBattle = 7001, WoeStateReward = 7002, WoeStateEnded = 7003;
        private const ushort WoeRejoinReq = 7009, WoeRejoinFb = 7010, WoeMapExitReq = 7011, WoeReviveReq = 7012;
        private const ushort WoeGuildRanking = 7018, WoeGuildMyRank = 7019, WoePlayerRanking = 7020, WoePlayerMyRank = 7021;
        private const ushort PbgStateRegister = 7100, PbgStateBattle = 7101, PbgStateReward = 7102, PbgStateEnded = 7103;
        private const ushort PbgRejoinReq = 7109, PbgRejoinFb = 7110, PbgMapExitReq = 7113, PbgScoreInfoReq = 7114, PbgScoreUpdate = 7115;
        private const ushort PbgReviveReq = 7116, PbgRankingUpdate = 7117, PbgRankingEnd = 7118;
        private const ushort CdmStateRegister = 5007, CdmStateBattle = 5008, CdmStateReward = 5009, CdmStateEnded = 5010;
        private const ushort CdmRegisterReq = 5016, CdmRegisterFb = 5017, CdmRejoinReq = 5019, CdmRejoinFb = 5020, CdmMapExitReq = 5021;
        private const ushort CdmReviveReq = 5023, CdmReviveFb = 5024, CdmRankUpdate = 5027, CdmRankEnd = 5028, CdmScoreUpdate = 5029;
        private const ushort CdmScoreInfoReq = 5030, CdmTopRankInfo = 5031;
        private const ushort TyReviveReq = 4662, SwReviveReq = 4769, CtfReviveReq = 4805, WarReviveFb = 3582;
        private const ushort TyClubRanking = 7200, TyClubMyRank = 7201, TyClubRankingReq = 7202, TyRanking = 7203, TyMyRank = 7204;
        private const ushort TyRankingReq = 7205, TyResuRanking = 7206, TyMyResuRank = 7207, TyResuRankingReq = 7208;

        /// <summary>An Ep7 war's state: 1 registration (before its slot), 2 battle, 3 reward (a while after), 0 over.</summary>
        private static int Ep7State(string slot) =>
            Schedule.Phase(slot) switch { 0 => 1, 1 => 2, _ => SinceEnd(slot) < Fields.RewardSeconds ? 3 : 0 };

        private static double SinceEnd(string slot) => (DateTime.UtcNow - Schedule.EndAt(slot)).TotalSeconds;

        /// <summary>Seconds left of the state: to the start, to the end, to the end of the reward.</summary>
        private static float Ep7Remain(string slot) =>
            Ep7State(slot) == 3 ? (float)(Fields.RewardSeconds - SinceEnd(slot)) : Schedule.Remain(slot);

        private bool OnFieldOf(Wars.War war) => war.Fighters.TryGetValue(ch.ChaNum, out var f) && f.OnField;

        /// <summary>
        /// 9947 as RanClubWarClient.OnLandInfo reads it: i32 club-war room (0: none here), u8 club map, u8 hall, f32 tax,
        /// i32 owner club, str16 owner, u8 battle, i32 guardian, f32 x, y, z, i32 mark version, then the PvP flags of the
        /// land (u8 Tyranny, School Wars, CTF: the field this character fights on) and the Ep7 ones (u8 CDM battle, CDM
        /// lobby, PBG battle, PBG lobby, WoE: the maps of those fields). On an Ep7 field its board follows; on the CTF field
        /// the flags' places and the teams of the fighters already there.
        /// </summary>
        [OnEnterWorld]
        private void FieldsOnEnter()
        {
            var w = new Pw().I32(0).U8(0).U8(0).F32(0f).I32(0).Str16("").U8(0).I32(0).F32(0f).F32(0f).F32(0f).I32(0)
                .U8(OnFieldOf(Wars.All[0]) ? 1 : 0).U8(OnFieldOf(Wars.All[1]) ? 1 : 0).U8(OnFieldOf(Wars.All[2]) ? 1 : 0)
                .U8(ch.MapId == Fields.Cdm.FieldMap ? 1 : 0).U8(0).U8(ch.MapId == Fields.Pbg.FieldMap ? 1 : 0).U8(0)
                .U8(ch.MapId == Fields.Woe.FieldMap ? 1 : 0);
            Send(LandInfo, w.ToArray(), $"land info: map {ch.MapId}");
            foreach (var war in Fields.Ep7) if (OnFieldOf(war)) Board(war);
            if (!OnFieldOf(Wars.All[2])) return;
            SendFlagPlaces();
            foreach (var f in Wars.All[2].Fighters.Where(f => f.Value.OnField && f.Key != ch.ChaNum))   // the teams of those already there
                SendEnv(CtfPlayerTeamBrd, new Pw().I32(f.Key).U16(f.Value.Team), $"{f.Key} on team {f.Value.Team}");
        }

        // ---- the Ep7 wars' turns -------------------------------------------------------------------

        private static readonly Dictionary<string, int> lastEp7State = new Dictionary<string, int>();

        /// <summary>Called by the schedule's tick: an Ep7 war that turns tells everyone in the world; at the battle its
        /// registered in the world are moved onto the field; at the reward the field gets its last board; once over, the
        /// field's fighters go back and the registrations are forgotten.</summary>
        private static void FieldsTick()
        {
            CtfTick();
            foreach (var war in Fields.Ep7)
            {
                int st = Ep7State(war.Name);
                bool known = lastEp7State.TryGetValue(war.Name, out int was);
                lastEp7State[war.Name] = st;
                if (!known || was == st) continue;
                foreach (var s in InWorld.ToList()) s.SendEp7State(war, st);
                if (st == 2)
                    foreach (var s in InWorld.Where(s => s.Ep7Registered(war)).ToList()) s.Rejoin(war, 0);
                if (st == 3)
                    foreach (var s in FieldSessions(war).Take(1)) s.Board(war, true);
                if (st != 0) continue;
                foreach (var s in FieldSessions(war)) s.LeaveField(war);
                war.Fighters.Clear();
                if (war == Fields.Cdm) Fields.CdmClubs.Clear();
            }
        }

        /// <summary>The state messages: WoE 7000-7003, PBG 7100-7103, CDM 5007-5010 (f32 seconds left; at the battle WoE's
        /// u16 fighters, CDM's u32 clubs).</summary>
        private void SendEp7State(Wars.War war, int st)
        {
            ushort[] ids = war == Fields.Woe ? new[] { WoeStateEnded, WoeStateRegister, WoeStateBattle, WoeStateReward }
                         : war == Fields.Pbg ? new[] { PbgStateEnded, PbgStateRegister, PbgStateBattle, PbgStateReward }
                         : new[] { CdmStateEnded, CdmStateRegister, CdmStateBattle, CdmStateReward };
            var w = new Pw();
            if (st != 0) w.F32(Ep7Remain(war.Name));
            if (st == 2 && war == Fields.Woe) w.U16(war.Fighters.Count);
            if (st == 2 && war == Fields.Cdm) w.I32(Fields.CdmClubs.Count);
            SendEnv(ids[st], w, $"{war.Name}: state {st}");
            if (st == 0 || st == 1) SendEp7WarInfo();
        }

        /// <summary>Registered for the war: WoE and PBG by the character, CDM by its club (its fighter row made here).</summary>
        private bool Ep7Registered(Wars.War war)
        {
            if (war == Fields.Cdm && MyClub is Club c && Fields.CdmClubs.Contains(c.Id)) war.Fighters.TryAdd(ch.ChaNum, new Wars.Fighter());
            return war.Fighters.TryGetValue(ch.ChaNum, out var f) && !f.OnField;
        }

        // ---- Club Death Match registration, rejoin and exit -------------------------------------------

        /// <summary>5016: i32 chaNum, u16 level, i32 register, str32 device. Reply 5017 i32 fb (RegisterKeys), u16 the club's
        /// members: 2 not possible (registration only), 5 in no club, 7 not its master, 8 already, 10 registered, 11 cancelled,
        /// 12 cancel failed.</summary>
        [Envelope(CdmRegisterReq)]
        private void OnCdmRegister(byte[] p)
        {
            var r = new Pr(p, 2);
            r.I32(); r.U16();
            bool register = r.I32() != 0;
            Club c = MyClub;
            bool had = c != null && Fields.CdmClubs.Contains(c.Id);
            int fb = Ep7State("cdm") != 1 ? 2 : c == null ? 5 : c.Master != ch.ChaNum ? 7
                   : register && had ? 8 : register ? 10 : had ? 11 : 12;
            if (fb == 10) Fields.CdmClubs.Add(c.Id);
            if (fb == 11) Fields.CdmClubs.Remove(c.Id);
            SendEnv(CdmRegisterFb, new Pw().I32(fb).U16(c?.Members.Count ?? 0), $"cdm register {(register ? "on" : "off")}: fb {fb}");
        }

        [Envelope(WoeRejoinReq)] private void OnWoeRejoin(byte[] p) => Rejoin(Fields.Woe, WoeRejoinFb);
        [Envelope(PbgRejoinReq)] private void OnPbgRejoin(byte[] p) => Rejoin(Fields.Pbg, PbgRejoinFb);
        [Envelope(CdmRejoinReq)] private void OnCdmRejoin(byte[] p) { Ep7Registered(Fields.Cdm); Rejoin(Fields.Cdm, CdmRejoinFb); }
        [Envelope(WoeMapExitReq)] private void OnWoeExit(byte[] p) => LeaveField(Fields.Woe);
        [Envelope(PbgMapExitReq)] private void OnPbgExit(byte[] p) => LeaveField(Fields.Pbg);
        [Envelope(CdmMapExitReq)] private void OnCdmExit(byte[] p) => LeaveField(Fields.Cdm);

        // ---- blows, falls and revives on a field -------------------------------------------------------

        /// <summary>Foes on that war's field: another school (Tyranny, School Wars), another team (CTF), another club (WoE,
        /// CDM), another party (PBG); no side on either end makes no foes.</summary>
        private static bool Foes(Wars.War war, Character a, Character b) => war.Kind switch
        {
            0 or 1 => a.School != b.School,
            2 => war.Fighters[a.ChaNum].Team != war.Fighters[b.ChaNum].Team,
            4 => Parties.Of(a.ChaNum) == null || Parties.Of(a.ChaNum) != Parties.Of(b.ChaNum),
            _ => Clubs.Of(a.ChaNum) != Clubs.Of(b.ChaNum),
        };

        /// <summary>A blow on a character (crow 0) that stands on the same running field as a foe: the hitter's hits count, PVP_DAMAGE to everyone, its
        /// HP to it; at 0 HP it falls (FallOnField) and the kill counts on the field (WarKill). False when no field holds both.</summary>
        private bool FieldHit(int target, int damage, bool critical)
        {
            Session o = InWorld.FirstOrDefault(s => s.ch.ChaNum == target);
            if (o == null || o.ch.Hp <= 0) return false;
            Wars.War war = Wars.All.Concat(Fields.Ep7).FirstOrDefault(w => w.State == 2 && OnFieldOf(w) && o.OnFieldOf(w));
            if (war == null || !Foes(war, ch, o.ch)) return false;
            Character v = o.ch;
            war.Fighters[ch.ChaNum].Hits++;
            damage = Math.Max(1, damage - v.Stats[Stm] / 2);
            v.Hp = Math.Max(0, v.Hp - damage);
            ToWorld(NetMsgType.NET_MSG_PVP_DAMAGE, new Pw().I32(ch.ChaNum).I32(v.ChaNum).I32(damage).I32(v.Hp).I32(v.MaxHp)
                .U8(critical ? 1 : 0).U8(0).I32(ch.School), $"'{ch.Name}' hits '{v.Name}' on the {war.Name} field for {damage}: {v.Hp}/{v.MaxHp}");
            o.Send(NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(v.ChaNum).I32(v.Hp).I32(v.MaxHp).I32(0), $"HP {v.Hp}/{v.MaxHp}");
            if (v.Hp == 0) { o.DropFlag(FlagCarrierDead); o.FallOnField(ch); WarKill(ch, v); }
            Store.Save();
            return true;
        }

        /// <summary>The fall on a field: PLAYER_VITALS (down 1) and ACTION_BRD (11 falling) to everyone on its map, and
        /// RESURRECT_INFO offering no revive in place (way 8), so the client counts down its war revive instead.</summary>
        private void FallOnField(Character killer)
        {
            ToMap(worldMap, NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(0).I32(ch.MaxHp).I32(1), $"'{ch.Name}' falls to '{killer.Name}'");
            ToMap(worldMap, NetMsgType.NET_MSG_ACTION_BRD, new Pw().I32(ch.ChaNum).I32(11).I32(0).I32(0), "falling");
            Send(NetMsgType.NET_MSG_RESURRECT_INFO, new Pw().I32(ch.ChaNum).I32(ReviveAtCheckpoint).F32(0f).F32(100f)
                .I64(0).I64(0).I64(0).I32(ch.MapId).I32(ch.GateId).I32(0), "revive offer: the war's own");
        }

        [Envelope(TyReviveReq)] private void OnTyRevive(byte[] p) => FieldRevive(Wars.All[0]);
        [Envelope(SwReviveReq)] private void OnSwRevive(byte[] p) => FieldRevive(Wars.All[1]);
        [Envelope(CtfReviveReq)] private void OnCtfRevive(byte[] p) => FieldRevive(Wars.All[2]);
        [Envelope(WoeReviveReq)] private void OnWoeRevive(byte[] p) => FieldRevive(Fields.Woe);
        [Envelope(PbgReviveReq)] private void OnPbgRevive(byte[] p) => FieldRevive(Fields.Pbg);
        [Envelope(CdmReviveReq)] private void OnCdmRevive(byte[] p) => FieldRevive(Fields.Cdm);

        /// <summary>A fallen fighter on the field stands up whole where it fell: PLAYER_VITALS (down 0) and ACTION_BRD (0 idle)
        /// to everyone on its map, its progress; then the war's answer: Tyranny, School Wars, CTF 3582 (u8, i32 1 revived,
        /// 0 not), CDM 5024 (u16, u16, f32 x, y, z, u16 × 3); WoE and PBG have none but the standing up. Not down or not
        /// on the field: 3582 with 0 (the Ep1 wars), nothing else.</summary>
        private void FieldRevive(Wars.War war)
        {
            bool ok = ch.Hp <= 0 && OnFieldOf(war);
            if (war.Kind < 3) SendEnv(WarReviveFb, new Pw().U8(1).I32(ok ? 1 : 0), $"{war.Name} revive: {(ok ? "up" : "refused")}");
            if (!ok) { Log($"   {war.Name} revive refused"); return; }
            ch.Hp = ch.MaxHp;
            ToMap(worldMap, NetMsgType.NET_MSG_PLAYER_VITALS, new Pw().I32(ch.ChaNum).I32(ch.Hp).I32(ch.MaxHp).I32(0), $"'{ch.Name}' stands up on the {war.Name} field");
            ToMap(worldMap, NetMsgType.NET_MSG_ACTION_BRD, new Pw().I32(ch.ChaNum).I32(0).I32(0).I32(0), "idle");
            SendProgress(false);
            if (war == Fields.Cdm) SendEnv(CdmReviveFb, new Pw().U16(0).U16(0).F32(ch.X).F32(ch.Y).F32(ch.Z).U16(0).U16(0).U16(0), "cdm revive: up");
            Store.Save();
        }

        // ---- boards ----------------------------------------------------------------------------------

        /// <summary>The field's board to everyone on it, by the war's kind (the Ep1 wars' is BoardToField).</summary>
        private void Board(Wars.War war, bool final = false)
        {
            if (war.Kind < 3) { BoardToField(war); return; }
            foreach (var s in FieldSessions(war))
            {
                if (war == Fields.Pbg) s.PbgBoard();
                else if (war == Fields.Woe) s.WoeBoard();
                else s.CdmBoard(final);
            }
        }

        /// <summary>The field's fighters best first (score, then fewer deaths), with their characters.</summary>
        private static List<(Character c, Wars.Fighter f)> Ranked(Wars.War war, bool onFieldOnly = true) =>
            war.Fighters.Where(f => !onFieldOnly || f.Value.OnField)
                .Select(f => (c: Program.Sessions.FirstOrDefault(s => s.ch?.ChaNum == f.Key)?.ch, f: f.Value))
                .Where(x => x.c != null).OrderByDescending(x => x.f.Score).ThenBy(x => x.f.Death).ToList();

        /// <summary>A PBG row as ReadPbgRow reads it: u32 chaNum, str32 name, u16 school, class, rank, kill, death, u32 heal,
        /// u16 resurrections, u32 total, u16 reward points.</summary>
        private static Pw PbgRow(Pw w, Character c, Wars.Fighter f, int rank) =>
            w.I32(c.ChaNum).Str32(c.Name).U16(c.School).U16(c.Class).U16(rank).U16(f.Kill).U16(f.Death).I32(0).U16(0)
             .I32(f.Score).U16(f.Kill + f.MobKill);

        /// <summary>PBG's live ranking: 7117 (u16 rows, the rows) and 7118 (u16 fighters on the field).</summary>
        private void PbgBoard()
        {
            var rows = Ranked(Fields.Pbg);
            var w = new Pw().U16(rows.Count);
            for (int i = 0; i < rows.Count; i++) PbgRow(w, rows[i].c, rows[i].f, i + 1);
            SendEnv(PbgRankingUpdate, w, $"pbg ranking, {rows.Count} row(s)");
            SendEnv(PbgRankingEnd, new Pw().U16(rows.Count), "pbg ranking end");
        }

        /// <summary>7114 (i32 chaNum) → 7115: this character's row (its rank on the field).</summary>
        [Envelope(PbgScoreInfoReq)]
        private void OnPbgScoreInfo(byte[] p)
        {
            var rows = Ranked(Fields.Pbg);
            int i = rows.FindIndex(x => x.c == ch);
            if (i < 0) { Log("   pbg score: not on the field"); return; }
            SendEnv(PbgScoreUpdate, PbgRow(new Pw(), ch, rows[i].f, i + 1), $"pbg score: rank {i + 1}");
        }

        /// <summary>WoE's rankings: 7018 clubs (u16 rows; i32 index, u32 club, u16 rank, str32 name, str32 leader, u16 kills,
        /// deaths, u32 mark), 7019 this one's club (u32 club, u16 rank, kills, deaths, u32 mark, str32 name, leader), 7020
        /// players (u16 rows; i32 index, u32 chaNum, u16 rank, str32 name, u16 kills, deaths, school, class, u32 hits),
        /// 7021 this one (u16 rank, kills, deaths, school, class, str32 name, u32 hits).</summary>
        private void WoeBoard()
        {
            var rows = Ranked(Fields.Woe);
            var clubs = ClubRows(rows);
            var w = new Pw().U16(clubs.Count);
            for (int i = 0; i < clubs.Count; i++)
                w.I32(i).I32(clubs[i].club.Id).U16(i + 1).Str32(clubs[i].club.Name).Str32(ClubMasterName(clubs[i].club))
                 .U16(clubs[i].kill).U16(clubs[i].death).I32(clubs[i].club.MarkVersion);
            SendEnv(WoeGuildRanking, w, $"woe clubs, {clubs.Count} row(s)");
            int mine = clubs.FindIndex(x => x.club == MyClub);
            if (mine >= 0)
                SendEnv(WoeGuildMyRank, new Pw().I32(clubs[mine].club.Id).U16(mine + 1).U16(clubs[mine].kill).U16(clubs[mine].death)
                    .I32(clubs[mine].club.MarkVersion).Str32(clubs[mine].club.Name).Str32(ClubMasterName(clubs[mine].club)), "woe my club");
            w = new Pw().U16(rows.Count);
            for (int i = 0; i < rows.Count; i++)
                w.I32(i).I32(rows[i].c.ChaNum).U16(i + 1).Str32(rows[i].c.Name).U16(rows[i].f.Kill).U16(rows[i].f.Death)
                 .U16(rows[i].c.School).U16(rows[i].c.Class).I32(rows[i].f.Hits);
            SendEnv(WoePlayerRanking, w, $"woe players, {rows.Count} row(s)");
            int me = rows.FindIndex(x => x.c == ch);
            if (me >= 0)
                SendEnv(WoePlayerMyRank, new Pw().U16(me + 1).U16(rows[me].f.Kill).U16(rows[me].f.Death).U16(ch.School).U16(ch.Class)
                    .Str32(ch.Name).I32(rows[me].f.Hits), "woe my rank");
        }

        /// <summary>The clubs of the ranked fighters, with their members' kills, deaths and score, best first.</summary>
        private static List<(Club club, int kill, int death, int score)> ClubRows(List<(Character c, Wars.Fighter f)> rows) =>
            rows.Select(x => (club: Clubs.Of(x.c.ChaNum), x.f)).Where(x => x.club != null).GroupBy(x => x.club)
                .Select(g => (club: g.Key, kill: g.Sum(x => x.f.Kill), death: g.Sum(x => x.f.Death), score: g.Sum(x => x.f.Score)))
                .OrderByDescending(x => x.score).ThenBy(x => x.death).ToList();

        private static string ClubMasterName(Club c) => c.Member(c.Master)?.Ch.Name ?? "";

        /// <summary>A CDM club row as ReadRank reads it: u32 club, str32 name, str32 master, u32 mark, u16 rank, points, kills,
        /// deaths, resurrections; an empty row (rank 65535) for none.</summary>
        private static Pw CdmRow(Pw w, (Club club, int kill, int death, int score)? row, int rank) => row is { } x
            ? w.I32(x.club.Id).Str32(x.club.Name).Str32(ClubMasterName(x.club)).I32(x.club.MarkVersion).U16(rank).U16(x.score).U16(x.kill).U16(x.death).U16(0)
            : w.I32(0).Str32("").Str32("").I32(0).U16(65535).U16(0).U16(0).U16(0).U16(0);

        /// <summary>CDM's ladder: 5027 (i32 clubs, u16 rows, the club rows), 5028 (u32 0, i32 final: at the reward, the
        /// final board), and 5029 (the first club's row, this one's club's row, i32 no double points).</summary>
        private void CdmBoard(bool final)
        {
            var clubs = ClubRows(Ranked(Fields.Cdm, false));
            var w = new Pw().I32(clubs.Count).U16(clubs.Count);
            for (int i = 0; i < clubs.Count; i++) CdmRow(w, clubs[i], i + 1);
            SendEnv(CdmRankUpdate, w, $"cdm ladder, {clubs.Count} club(s)");
            SendEnv(CdmRankEnd, new Pw().I32(0).I32(final ? 1 : 0), final ? "cdm final ladder" : "cdm ladder end");
            SendCdmScore(clubs);
        }

        private void SendCdmScore(List<(Club club, int kill, int death, int score)> clubs)
        {
            int mine = clubs.FindIndex(x => x.club == MyClub);
            var w = CdmRow(new Pw(), clubs.Count > 0 ? clubs[0] : null, 1);
            CdmRow(w, mine >= 0 ? clubs[mine] : null, mine + 1);
            SendEnv(CdmScoreUpdate, w.I32(0), $"cdm score: rank {mine + 1}");
        }

        /// <summary>5030 (i32 chaNum) → 5029 (first, mine) and 5031 (the top ten club rows, empty rows after).</summary>
        [Envelope(CdmScoreInfoReq)]
        private void OnCdmScoreInfo(byte[] p)
        {
            var clubs = ClubRows(Ranked(Fields.Cdm, false));
            SendCdmScore(clubs);
            var w = new Pw();
            for (int i = 0; i < 10; i++) CdmRow(w, i < clubs.Count ? clubs[i] : null, i + 1);
            SendEnv(CdmTopRankInfo, w, $"cdm top, {Math.Min(10, clubs.Count)} club(s)");
        }

        // ---- Capture the Flag's flags ---------------------------------------------------------------------

        private const ushort CtfWinner = 4818, CtfFlagActionCapture = 4819, CtfFlagHoldMsg = 4821, CtfPlayerFlagHoldBrd = 4822;
        private const ushort CtfFlagPosition = 4823, CtfCrowHide = 4827;
        private const int FlagTimeout = 1, FlagCarrierLeft = 2, FlagCarrierDead = 3, FlagTaken = 4, FlagScored = 5;

        /// <summary>4823 to a CTF fighter: each team's flag (i32 crow 1 an NPC, u32 gaeaId, f32 x, y, z).</summary>
        private void SendFlagPlaces()
        {
            var w = new Pw();
            foreach (var m in Fields.CtfFlags) w.I32(1).I32(m.GaeaId).F32(m.X).F32(m.Y).F32(m.Z);
            SendEnv(CtfFlagPosition, w, "ctf flags' places");
        }

        /// <summary>4819: u32 flag gaeaId, i32 chaNum. Taken when the battle runs, the taker fights on the field, the flag is
        /// the other team's, at home, within reach, and the taker's team carries none: the flag's carrier is told to the
        /// field (FlagNews, reason 4) and the flag hidden (4827 u32 crow, u8 hide) while it is carried.</summary>
        [Envelope(CtfFlagActionCapture)]
        private void OnCtfFlagCapture(byte[] p)
        {
            var war = Wars.All[2];
            int gaea = (int)new Pr(p, 2).U32();
            int flag = Array.FindIndex(Fields.CtfFlags, m => m.GaeaId == gaea);
            if (war.State != 2 || flag < 0 || !war.Fighters.TryGetValue(ch.ChaNum, out var me) || !me.OnField || me.Team == flag
                || Fields.CtfCarrier[me.Team] != 0 || Fields.CtfCarrier.Contains(ch.ChaNum)
                || Dist(Fields.CtfFlags[flag]) > Fields.FlagReach)
            { Log($"   ctf flag {gaea}: not taken"); return; }
            Fields.CtfCarrier[me.Team] = ch.ChaNum;
            FlagNews(FlagTaken, flag, true);
            foreach (var s in FieldSessions(war)) s.SendEnv(CtfCrowHide, new Pw().I32(gaea).U8(1), "the taken flag hidden");
        }

        private float Dist(FightWorld.Mob m) => (float)Math.Sqrt((ch.X - m.X) * (ch.X - m.X) + (ch.Z - m.Z) * (ch.Z - m.Z));

        /// <summary>To everyone on the CTF field: 4821 (i32 reason, u16 the flag's team, i32 × 2 each team's carrier, str32
        /// the carrier's name) and 4822 (u32 chaNum, u8 carries).</summary>
        private void FlagNews(int reason, int flag, bool carries)
        {
            foreach (var s in FieldSessions(Wars.All[2]))
            {
                s.SendEnv(CtfFlagHoldMsg, new Pw().I32(reason).U16(flag).I32(Fields.CtfCarrier[0]).I32(Fields.CtfCarrier[1]).Str32(ch.Name),
                    $"ctf flag news {reason}: '{ch.Name}'");
                s.SendEnv(CtfPlayerFlagHoldBrd, new Pw().I32(ch.ChaNum).U8(carries ? 1 : 0), $"'{ch.Name}' {(carries ? "carries" : "no longer carries")} a flag");
            }
        }

        /// <summary>The carrier lets the enemy flag go (fallen, off the field, the battle over, or home: scored): it goes
        /// back home and shows again.</summary>
        private void DropFlag(int reason)
        {
            int team = Array.IndexOf(Fields.CtfCarrier, ch.ChaNum);
            if (team < 0) return;
            Fields.CtfCarrier[team] = 0;
            FlagNews(reason, 1 - team, false);
            foreach (var s in FieldSessions(Wars.All[2])) s.SendEnv(CtfCrowHide, new Pw().I32(Fields.CtfFlags[1 - team].GaeaId).U8(0), "the flag home again");
        }

        /// <summary>Each second: a carrier within reach of its own flag brings the enemy flag home: its team's capture and its
        /// own count, the flag home (reason 5), the field's board.</summary>
        private static void CtfTick()
        {
            var war = Wars.All[2];
            for (int team = 0; team < 2; team++)
            {
                Session s = FieldSessions(war).FirstOrDefault(x => x.ch.ChaNum == Fields.CtfCarrier[team]);
                if (s == null || s.Dist(Fields.CtfFlags[team]) > Fields.FlagReach) continue;
                Fields.CtfCaptures[team]++;
                war.Fighters[s.ch.ChaNum].Flags++;
                s.DropFlag(FlagScored);
                s.BoardToField(war);
            }
        }

        /// <summary>At the end of CTF, to its field: 4818 (u16 the team with more captures, then kills, 2 none; i32 a full
        /// win: the other team brought none home), then the flags go home and the captures start again.</summary>
        private static void CtfEnd()
        {
            var war = Wars.All[2];
            var sides = FieldSessions(war).FirstOrDefault()?.SideScores(war);
            if (sides != null)
            {
                var by = sides.Select(t => (t.side, key: Fields.CtfCaptures[t.side] * 10000 + t.kill)).OrderByDescending(t => t.key).ToList();
                int winner = by[0].key == by[1].key ? 2 : by[0].side;
                bool full = winner < 2 && Fields.CtfCaptures[1 - winner] == 0 && Fields.CtfCaptures[winner] > 0;
                foreach (var s in FieldSessions(war)) s.SendEnv(CtfWinner, new Pw().U16(winner).I32(full ? 1 : 0), $"ctf winner {winner}");
                foreach (var s in FieldSessions(war)) s.DropFlag(FlagTimeout);
            }
            Array.Clear(Fields.CtfCarrier); Array.Clear(Fields.CtfCaptures);
        }

        // ---- Tyranny's ranking boards -------------------------------------------------------------------

        [Envelope(TyClubRankingReq)] private void OnTyClubRanking(byte[] p) => TyBoard(0);
        [Envelope(TyRankingReq)] private void OnTyRanking(byte[] p) => TyBoard(1);
        [Envelope(TyResuRankingReq)] private void OnTyResuRanking(byte[] p) => TyBoard(2);

        /// <summary>
        /// Tyranny's boards from its fighters (u32 map in the ask). 0 clubs: 7200 (u16 rows; i32 index, u32 club, u16 rank,
        /// str32 name, u16 kills, deaths, resurrections, club, mark) and 7201 this one's club (u32 club, u16 rank, kills,
        /// deaths, resurrections, club, mark, str32 name); 1 players: 7203 (u16 rows; i32 index, u32 chaNum, u16 rank, u8
        /// class, str32 name, u16 kills, deaths, resurrections, club, mark, school) and 7204 this one (u32 chaNum, u16 rank,
        /// u8 class, u16 kills, deaths, resurrections, club, mark, str32 name, u16 school); 2 resurrections: 7206 (as 7203 with
        /// u32 resurrections for the three) and 7207 (as 7204). No one here raises another, so resurrections are 0.
        /// </summary>
        private void TyBoard(int page)
        {
            var rows = Ranked(Wars.All[0], false);
            if (page == 0)
            {
                var clubs = ClubRows(rows);
                var w = new Pw().U16(clubs.Count);
                for (int i = 0; i < clubs.Count; i++)
                    w.I32(i).I32(clubs[i].club.Id).U16(i + 1).Str32(clubs[i].club.Name).U16(clubs[i].kill).U16(clubs[i].death).U16(0)
                     .U16(clubs[i].club.Id).U16(clubs[i].club.MarkVersion);
                SendEnv(TyClubRanking, w, $"tyranny clubs, {clubs.Count} row(s)");
                int mine = clubs.FindIndex(x => x.club == MyClub);
                if (mine >= 0)
                    SendEnv(TyClubMyRank, new Pw().I32(clubs[mine].club.Id).U16(mine + 1).U16(clubs[mine].kill).U16(clubs[mine].death).U16(0)
                        .U16(clubs[mine].club.Id).U16(clubs[mine].club.MarkVersion).Str32(clubs[mine].club.Name), "tyranny my club");
                return;
            }
            bool resu = page == 2;
            var b = new Pw().U16(rows.Count);
            for (int i = 0; i < rows.Count; i++)
            {
                var (c, f) = rows[i];
                Club club = Clubs.Of(c.ChaNum);
                b.I32(i).I32(c.ChaNum).U16(i + 1).U8(c.Class).Str32(c.Name);
                if (resu) b.I32(0); else b.U16(f.Kill).U16(f.Death).U16(0);
                b.U16(club?.Id ?? 0).U16(club?.MarkVersion ?? 0).U16(c.School);
            }
            SendEnv(resu ? TyResuRanking : TyRanking, b, $"tyranny {(resu ? "resurrections" : "players")}, {rows.Count} row(s)");
            int me = rows.FindIndex(x => x.c == ch);
            if (me < 0) return;
            Club myClub = MyClub;
            SendEnv(resu ? TyMyResuRank : TyMyRank, new Pw().I32(ch.ChaNum).U16(me + 1).U8(ch.Class).U16(rows[me].f.Kill).U16(rows[me].f.Death)
                .U16(0).U16(myClub?.Id ?? 0).U16(myClub?.MarkVersion ?? 0).Str32(ch.Name).U16(ch.School), "tyranny my rank");
        }
    }
}
