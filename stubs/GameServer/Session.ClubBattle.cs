// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.ClubBattle.cs: the club battle, declared by a club master on another club from a player's card (9760), asked
// of the other master (9761) and answered (9762), begun on both clubs' screens (9764), ended by an armistice (9767-9769,
// 9780), a submission (9781/9782) or its time (9766), as RanClubBattleClient reads the answers; and the alliance battle
// between two alliances' chief clubs, the same steps in the 9777 envelope (3877-3886, begun 3861/3862, over 3864), as
// Ep7AllianceBattle reads them. The battles are shared by the server (ClubBattles) and last while the server runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>A club battle: the declaring club, the other, when it ends (unix seconds) and the kills of each side; an
    /// alliance battle is between two chief clubs and their allies.</summary>
    public sealed class ClubBattle
    {
        public int A, B;
        public bool Alliance;
        public long Ends;
        public int KillsA, KillsB;
        public bool Over;
        public bool Has(int club) => A == club || B == club;
        public int Other(int club) => A == club ? B : A;
    }

    public static class ClubBattles
    {
        public static readonly List<ClubBattle> All = new List<ClubBattle>();

        /// <summary>The battle (club or alliance) between the two clubs, both still there, or null.</summary>
        public static ClubBattle Between(int a, int b, bool alliance = false)
        {
            All.RemoveAll(x => x.Over || Clubs.All.All(c => c.Id != x.A) || Clubs.All.All(c => c.Id != x.B));
            return All.FirstOrDefault(x => x.Has(a) && x.Has(b) && x.Alliance == alliance);
        }
    }

    public sealed partial class Session
    {
        private const int BattleFail = 0, BattleOk = 1, BattleNotMaster = 2, BattleTarNotMaster = 3, BattleAlready = 5, BattleRefuse = 8,
                          BattleAlliance = 12, BattleTimeMin = 18, BattleTimeMax = 19;
        private const int ArmOk = 1, ArmNotMaster = 2, ArmOffMaster = 3, ArmRefuse = 4, ArmNoBattle = 6;
        private const int SubOk = 1, SubNotMaster = 2, SubNoBattle = 4;
        private const int OverDraw = 0, OverWin = 1, OverLose = 2, OverArmistice = 3, OverSubmitted = 4, OverTheySubmitted = 5;
        private const int BattleMinMinutes = 10, BattleMaxMinutes = 1440;

        /// <summary>The club battle or armistice asked of this master: the asking club and the minutes (0 for an armistice).</summary>
        private (int club, int minutes, bool truce)? battleAsk;

        private static Club ClubById(int id) => Clubs.All.FirstOrDefault(c => c.Id == id);

        /// <summary>The club's master when in the world, or null.</summary>
        private static Session MasterOf(Club c) => c == null ? null : InWorldByChaNum(c.Master);

        /// <summary>9760 i32 target club, i32 minutes, from a club master → 9761 (club, str16 name, minutes) to the other
        /// master; refused with 9763 u8: 2 not the master, 3 the other's master not in the world, 0 the own club,
        /// 12 allied, 5 already battling, 18/19 the minutes out of 10-1440.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_BATTLE_REQ)]
        private void OnClubBattleReq(byte[] p)
        {
            var r = new Pr(p);
            int target = r.I32(), minutes = r.I32();
            Club mine = MyClub, other = ClubById(target);
            Session m = MasterOf(other);
            int fb = mine == null || mine.Master != ch.ChaNum ? BattleNotMaster
                   : other == mine ? BattleFail
                   : m == null ? BattleTarNotMaster
                   : mine.AllianceChief != 0 && mine.AllianceChief == other.AllianceChief ? BattleAlliance
                   : ClubBattles.Between(mine.Id, other.Id) != null ? BattleAlready
                   : minutes < BattleMinMinutes ? BattleTimeMin
                   : minutes > BattleMaxMinutes ? BattleTimeMax
                   : BattleOk;
            if (fb != BattleOk) { Send(NetMsgType.NET_MSG_CLUB_BATTLE_FB, new Pw().U8(fb), $"club battle refused ({fb})"); return; }
            m.battleAsk = (mine.Id, minutes, false);
            m.Send(NetMsgType.NET_MSG_CLUB_BATTLE_ASK, new Pw().I32(mine.Id).Str16(mine.Name).I32(minutes), $"'{mine.Name}' asks '{other.Name}' to a club battle");
        }

        /// <summary>9762 i32 the asking club, u8 accept, from the master asked: no answers the asker 9763 8 (refused); yes begins
        /// the battle: 9764 (club, str16 name, other club, str16 name, i64 end) to both clubs, 9763 1 to the asker, and its
        /// end after the minutes (ClubBattleOver by the kills).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_BATTLE_ANS)]
        private void OnClubBattleAns(byte[] p)
        {
            var r = new Pr(p);
            int from = r.I32();
            bool yes = r.U8() != 0;
            var ask = battleAsk;
            Club mine = MyClub, asker = ClubById(from);
            if (ask == null || ask.Value.truce || ask.Value.club != from || mine == null || mine.Master != ch.ChaNum) return;
            battleAsk = null;
            Session m = MasterOf(asker);
            if (m == null) return;
            if (!yes || ClubBattles.Between(mine.Id, from) != null)
            {
                m.Send(NetMsgType.NET_MSG_CLUB_BATTLE_FB, new Pw().U8(BattleRefuse), $"club battle refused by '{mine.Name}'");
                return;
            }
            var b = new ClubBattle { A = asker.Id, B = mine.Id, Ends = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ask.Value.minutes * 60L };
            ClubBattles.All.Add(b);
            var begin = new Pw().I32(asker.Id).Str16(asker.Name).I32(mine.Id).Str16(mine.Name).I64(b.Ends);
            foreach (var s in ClubSessions(asker).Concat(ClubSessions(mine)))
                s.Send(NetMsgType.NET_MSG_CLUB_BATTLE_BEGIN, begin, $"club battle '{asker.Name}' vs '{mine.Name}'");
            m.Send(NetMsgType.NET_MSG_CLUB_BATTLE_FB, new Pw().U8(BattleOk), "club battle on");
            BattleTimer(b, ask.Value.minutes);
        }

        /// <summary>The battle's end after its minutes, won by the side with more kills.</summary>
        private static void BattleTimer(ClubBattle b, int minutes) =>
            Task.Delay(TimeSpan.FromSeconds(minutes * 60)).ContinueWith(_ =>
            {
                lock (Store.Lock)
                    if (!b.Over && ClubBattles.Between(b.A, b.B, b.Alliance) == b)
                        ClubBattleOver(b, b.KillsA > b.KillsB ? OverWin : b.KillsA < b.KillsB ? OverLose : OverDraw,
                                       b.KillsA > b.KillsB ? OverLose : b.KillsA < b.KillsB ? OverWin : OverDraw);
            });

        /// <summary>Ends the battle: 9766 (the other club, own kills, the other's kills, u8 result 1 won 0 lost 2 drawn, u8 reason)
        /// to the members of each club, with its reason (A's and B's).</summary>
        private static void ClubBattleOver(ClubBattle b, int reasonA, int reasonB)
        {
            b.Over = true;
            ClubBattles.All.Remove(b);
            if (b.Alliance) { AllianceBattleOver(b, reasonA, reasonB); return; }
            static int Result(int reason) => reason is OverWin or OverTheySubmitted ? 1 : reason is OverLose or OverSubmitted ? 0 : 2;
            foreach (var (club, other, kills, deaths, reason) in new[] { (b.A, b.B, b.KillsA, b.KillsB, reasonA), (b.B, b.A, b.KillsB, b.KillsA, reasonB) })
            {
                var c = ClubById(club);
                if (c == null) continue;
                foreach (var s in ClubSessions(c))
                    s.Send(NetMsgType.NET_MSG_CLUB_BATTLE_OVER, new Pw().I32(other).I32(kills).I32(deaths).U8(Result(reason)).U8(reason),
                           $"club battle of '{c.Name}' over ({reason})");
            }
        }

        /// <summary>9767 i32 the enemy club, from a master → 9768 (club, str16 name) to the enemy's master; refused with 9780 u8:
        /// 2 not the master, 6 no battle with it, 3 its master not in the world.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_REQ)]
        private void OnClubArmisticeReq(byte[] p)
        {
            int enemy = new Pr(p).I32();
            Club mine = MyClub;
            Session m = MasterOf(ClubById(enemy));
            int fb = mine == null || mine.Master != ch.ChaNum ? ArmNotMaster
                   : ClubBattles.Between(mine.Id, enemy) == null ? ArmNoBattle
                   : m == null ? ArmOffMaster : ArmOk;
            if (fb != ArmOk) { Send(NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_FB, new Pw().U8(fb), $"armistice refused ({fb})"); return; }
            m.battleAsk = (mine.Id, 0, true);
            m.Send(NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_ASK, new Pw().I32(mine.Id).Str16(mine.Name), $"'{mine.Name}' asks an armistice");
        }

        /// <summary>9769 i32 the asking club, u8 accept → 9780 to the asker (1 agreed, 4 refused); agreed ends the battle, reason 3 to both.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_ANS)]
        private void OnClubArmisticeAns(byte[] p)
        {
            var r = new Pr(p);
            int from = r.I32();
            bool yes = r.U8() != 0;
            var ask = battleAsk;
            Club mine = MyClub;
            if (ask == null || !ask.Value.truce || ask.Value.club != from || mine == null) return;
            battleAsk = null;
            var b = ClubBattles.Between(mine.Id, from);
            Session m = MasterOf(ClubById(from));
            m?.Send(NetMsgType.NET_MSG_CLUB_BATTLE_ARMISTICE_FB, new Pw().U8(yes && b != null ? ArmOk : ArmRefuse), yes ? "armistice agreed" : "armistice refused");
            if (yes && b != null) ClubBattleOver(b, OverArmistice, OverArmistice);
        }

        /// <summary>9781 i32 the enemy club, from a master → 9782 u8 (1 done, 2 not the master, 4 no battle); done ends the
        /// battle: reason 4 (submitted) to the own club, 5 to the enemy.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_BATTLE_SUBMIT_REQ)]
        private void OnClubSubmit(byte[] p)
        {
            int enemy = new Pr(p).I32();
            Club mine = MyClub;
            var b = mine == null ? null : ClubBattles.Between(mine.Id, enemy);
            int fb = mine == null || mine.Master != ch.ChaNum ? SubNotMaster : b == null ? SubNoBattle : SubOk;
            Send(NetMsgType.NET_MSG_CLUB_BATTLE_SUBMIT_FB, new Pw().U8(fb), fb == SubOk ? $"'{mine.Name}' submits" : $"submission refused ({fb})");
            if (fb == SubOk) ClubBattleOver(b, b.A == mine.Id ? OverSubmitted : OverTheySubmitted, b.A == mine.Id ? OverTheySubmitted : OverSubmitted);
        }

        /// <summary>On entering the world: the battles of its club (9764), so its screen shows them.</summary>
        [OnEnterWorld]
        private void ClubBattlesOnEnter()
        {
            Club mine = MyClub;
            if (mine == null) return;
            foreach (var b in ClubBattles.All.ToList().Where(x => !x.Alliance && x.Has(mine.Id) && ClubBattles.Between(x.A, x.B) == x))
            {
                Club a = ClubById(b.A), o = ClubById(b.B);
                Send(NetMsgType.NET_MSG_CLUB_BATTLE_BEGIN, new Pw().I32(a.Id).Str16(a.Name).I32(o.Id).Str16(o.Name).I64(b.Ends),
                     $"club battle '{a.Name}' vs '{o.Name}'");
            }
        }

        // ---- alliance battle (envelope) -------------------------------------------------------------

        /// <summary>The club's alliance chief club (itself when in no alliance).</summary>
        private static Club ChiefOf(Club c) => c == null ? null : c.AllianceChief != 0 ? ClubById(c.AllianceChief) ?? c : c;

        /// <summary>The clubs fighting on a chief club's side: its alliance, or itself alone.</summary>
        private static List<Club> SideOf(Club chief) { var a = Clubs.Alliance(chief); return a.Count > 0 ? a : new List<Club> { chief }; }

        private static IEnumerable<Session> SideSessions(Club chief) => SideOf(chief).SelectMany(ClubSessions);

        /// <summary>The alliance-battle ask waiting for this chief's answer: the asker's chaNum and the minutes.</summary>
        private (int cha, int minutes)? allianceAsk;
        private int allianceTruceFrom;

        /// <summary>Env 3877 u32 the target character, u32 minutes, from the master of an alliance's chief club → 3878 (u32 asker,
        /// str32 the club's name, u32 minutes) to the master of the target's chief club; refused with 3880 i32 as the club
        /// battle (2 not a chief, 3 the other chief not in the world, 0 no club, 12 the same alliance, 5 already, 18/19 time).</summary>
        [Envelope(3877)]
        private void OnAllianceBattleReq(byte[] p)
        {
            var r = new Pr(p, 2);
            Session t = InWorldByChaNum((int)r.U32());
            int minutes = (int)r.U32();
            Club mine = MyClub, other = ChiefOf(t == null ? null : Clubs.Of(t.ch.ChaNum));
            Session m = MasterOf(other);
            int fb = mine == null || mine.Master != ch.ChaNum || mine.AllianceChief != mine.Id ? BattleNotMaster
                   : other == null ? BattleFail
                   : other == mine ? BattleAlliance
                   : m == null ? BattleTarNotMaster
                   : ClubBattles.Between(mine.Id, other.Id, true) != null ? BattleAlready
                   : minutes < BattleMinMinutes ? BattleTimeMin
                   : minutes > BattleMaxMinutes ? BattleTimeMax
                   : BattleOk;
            if (fb != BattleOk) { Envelope(3880, new Pw().I32(fb), $"alliance battle refused ({fb})"); return; }
            m.allianceAsk = (ch.ChaNum, minutes);
            m.Envelope(3878, new Pw().I32(ch.ChaNum).Str32(mine.Name).I32(minutes), $"'{mine.Name}' asks '{other.Name}' to an alliance battle");
        }

        /// <summary>Env 3879 u32 the asker, u8 accept: no answers the asker 3880 8; yes begins the battle: 3861 (str32 the other
        /// side's name, bool alliance) and 3862 (u32 the other chief club, str32 its name, i64, i64 end, bool) to every member of
        /// both sides, 3880 1 to the asker.</summary>
        [Envelope(3879)]
        private void OnAllianceBattleAns(byte[] p)
        {
            var r = new Pr(p, 2);
            int from = (int)r.U32();
            bool yes = r.U8() != 0;
            var ask = allianceAsk;
            Session m = InWorldByChaNum(from);
            Club mine = ChiefOf(MyClub), asker = m == null ? null : ChiefOf(Clubs.Of(from));
            if (ask == null || ask.Value.cha != from || mine == null || mine.Master != ch.ChaNum || asker == null) return;
            allianceAsk = null;
            if (!yes || ClubBattles.Between(mine.Id, asker.Id, true) != null)
            {
                m.Envelope(3880, new Pw().I32(BattleRefuse), $"alliance battle refused by '{mine.Name}'");
                return;
            }
            var b = new ClubBattle { A = asker.Id, B = mine.Id, Alliance = true, Ends = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ask.Value.minutes * 60L };
            ClubBattles.All.Add(b);
            foreach (var (side, enemy) in new[] { (asker, mine), (mine, asker) })
                foreach (var s in SideSessions(side))
                {
                    s.Envelope(3861, new Pw().Str32(enemy.Name).U8(1), $"alliance battle with '{enemy.Name}' near");
                    s.Envelope(3862, new Pw().I32(enemy.Id).Str32(enemy.Name).I64(0).I64(b.Ends).U8(1), $"alliance battle with '{enemy.Name}'");
                }
            m.Envelope(3880, new Pw().I32(BattleOk), "alliance battle on");
            BattleTimer(b, ask.Value.minutes);
        }

        /// <summary>Ends an alliance battle: env 3864 (i32 reason, u32 the other chief club, u16 own kills, u16 the other's) to every
        /// member of each side.</summary>
        private static void AllianceBattleOver(ClubBattle b, int reasonA, int reasonB)
        {
            foreach (var (club, other, kills, deaths, reason) in new[] { (b.A, b.B, b.KillsA, b.KillsB, reasonA), (b.B, b.A, b.KillsB, b.KillsA, reasonB) })
            {
                var c = ClubById(club);
                if (c == null) continue;
                foreach (var s in SideSessions(c))
                    s.Envelope(3864, new Pw().I32(reason).I32(other).U16(kills).U16(deaths), $"alliance battle of '{c.Name}' over ({reason})");
            }
        }

        /// <summary>Env 3881 u32 the enemy chief club, from a chief's master → 3882 (u32 the asking chief club) to the enemy chief's
        /// master; refused with 3884 i32 2 (not a chief), 6 (no battle), 3 (its master not in the world).</summary>
        [Envelope(3881)]
        private void OnAllianceArmisticeReq(byte[] p)
        {
            int enemy = (int)new Pr(p, 2).U32();
            Club mine = MyClub;
            Session m = MasterOf(ClubById(enemy));
            int fb = mine == null || mine.Master != ch.ChaNum || ChiefOf(mine) != mine ? ArmNotMaster
                   : ClubBattles.Between(mine.Id, enemy, true) == null ? ArmNoBattle
                   : m == null ? ArmOffMaster : ArmOk;
            if (fb != ArmOk) { Envelope(3884, new Pw().I32(fb), $"alliance armistice refused ({fb})"); return; }
            m.allianceTruceFrom = mine.Id;
            m.Envelope(3882, new Pw().I32(mine.Id), $"'{mine.Name}' asks an alliance armistice");
        }

        /// <summary>Env 3883 u32 the asking chief club, u8 accept → 3884 i32 to the asker (1 agreed, 4 refused); agreed ends the
        /// battle, reason 3 to both sides.</summary>
        [Envelope(3883)]
        private void OnAllianceArmisticeAns(byte[] p)
        {
            var r = new Pr(p, 2);
            int from = (int)r.U32();
            bool yes = r.U8() != 0;
            Club mine = MyClub;
            if (allianceTruceFrom != from || mine == null) return;
            allianceTruceFrom = 0;
            var b = ClubBattles.Between(mine.Id, from, true);
            MasterOf(ClubById(from))?.Envelope(3884, new Pw().I32(yes && b != null ? ArmOk : ArmRefuse), yes ? "alliance armistice agreed" : "alliance armistice refused");
            if (yes && b != null) ClubBattleOver(b, OverArmistice, OverArmistice);
        }

        /// <summary>Env 3885 u32 the enemy chief club → 3886 i32 (1 done, 2 not a chief's master, 4 no battle); done ends the battle:
        /// reason 4 to the own side, 5 to the enemy's.</summary>
        [Envelope(3885)]
        private void OnAllianceSubmit(byte[] p)
        {
            int enemy = (int)new Pr(p, 2).U32();
            Club mine = MyClub;
            var b = mine == null ? null : ClubBattles.Between(mine.Id, enemy, true);
            int fb = mine == null || mine.Master != ch.ChaNum || ChiefOf(mine) != mine ? SubNotMaster : b == null ? SubNoBattle : SubOk;
            Envelope(3886, new Pw().I32(fb), fb == SubOk ? $"'{mine.Name}' submits the alliance battle" : $"alliance submission refused ({fb})");
            if (fb == SubOk) ClubBattleOver(b, b.A == mine.Id ? OverSubmitted : OverTheySubmitted, b.A == mine.Id ? OverTheySubmitted : OverSubmitted);
        }
    }
}
