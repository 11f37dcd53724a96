// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Club.cs: clubs (CLUB_*), as RanClubClient reads the answers: made at the club clerk's
// service (a name already taken refused), the club's info and members, members invited from the
// player card (the other's ask window), the members' sub-master rights, notice, nickname, the
// master's hand-over, leave, kick and dissolve, the club locker's money, the club mark (9791-9794), the
// rank raised at the clerk (9268) and the alliance of clubs (9280-9284: asked of the other master, ended).
// The clubs are shared by the server (Clubs) and last while the server runs.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>A member of a club: the character, its sub-master bits and its nickname.</summary>
    public sealed class ClubMember
    {
        public Character Ch;
        public int Grade;
        public string Nick = "";
    }

    /// <summary>A club: name, master, the holder of the join right (the deputy), rank, the alliance's chief club (0: none),
    /// notice, mark, locker money, members.</summary>
    public sealed class Club
    {
        public int Id, Master, Deputy, MarkVersion, Rank, AllianceChief;
        public string Name = "", Notice = "", NoticeBy = "";
        public long Organized, NoticeUnix, StorageMoney;
        public byte[] Mark;
        public readonly List<ClubMember> Members = new List<ClubMember>();
        public ClubMember Member(int chaNum) => Members.FirstOrDefault(m => m.Ch.ChaNum == chaNum);
    }

    public static class Clubs
    {
        /// <summary>The talk services that RanHudWindows.OnTalkAction opens: the make window, the rank-up prompt and the club locker.</summary>
        public const int BasicMake = 7, BasicRankUp = 8, BasicStorage = 11;
        public static readonly List<Club> All = new List<Club>();
        public static int NextId = 1;
        public static Club Of(int chaNum) => All.FirstOrDefault(c => c.Member(chaNum) != null);
        /// <summary>The clubs of the club's alliance, its chief first (none when it is in no alliance).</summary>
        public static List<Club> Alliance(Club c) =>
            c.AllianceChief == 0 ? new List<Club>() : All.Where(x => x.AllianceChief == c.AllianceChief).OrderBy(x => x.Id != c.AllianceChief).ToList();
    }

    public sealed partial class Session
    {
        // RanClubClient's feedback kinds, ask kinds and rights.
        private const int ClubKindNew = 0, ClubKindDis = 1, ClubKindMemberReq = 2, ClubKindMemberDel = 3, ClubKindSecede = 4,
                          ClubKindAuthority = 5, ClubKindRank = 6, ClubKindNick = 7, ClubKindNotice = 8, ClubKindSubMaster = 15,
                          ClubKindAllianceReq = 10, ClubKindAllianceDel = 11, ClubKindAllianceSec = 12, ClubKindAllianceDis = 13;
        private const int ClubAskJoin = 0, ClubAskAuthority = 1, ClubAskAlliance = 2;
        private const int ClubAuthJoin = 1, ClubAuthKick = 2, ClubAuthNotice = 4, ClubAuthMark = 16, ClubSubMasterAll = 63;
        private const int ClubMaxMembers = 15, ClubMarkBytes = 16 * 11 * 4;
        /// <summary>Each rank holds this many members more and costs the master this much money a rank (the next rank's
        /// number times it); the highest rank (CLUB_GRADE's last); the clubs an alliance takes besides its chief
        /// (RanClubClient.AllianceMaxClubs).</summary>
        private const int ClubRankMembers = 5, ClubRankPay = 1000, ClubRankMax = 9, ClubAllianceMax = 2;
        private const uint ClubMarkChange = 9791, ClubMarkChangeFb = 9792, ClubMarkInfoReq = 9793, ClubMarkInfoFb = 9794;

        /// <summary>The club ask waiting for this session's answer: its kind, the club and who asked.</summary>
        private (int kind, int club, int from)? clubAsk;

        private Club MyClub => Clubs.Of(ch.ChaNum);

        private static bool ClubHas(Club c, int chaNum, int right) =>
            c.Master == chaNum || ((c.Member(chaNum)?.Grade ?? 0) & right) != 0;

        private static int ClubMax(Club c) => ClubMaxMembers + ClubRankMembers * c.Rank;

        private static IEnumerable<Session> ClubSessions(Club c) =>
            c.Members.Select(m => InWorldByChaNum(m.Ch.ChaNum)).Where(s => s != null);

        private static void ClubToAll(Club c, NetMsgType type, Pw w, string note)
        {
            byte[] b = w.ToArray();
            foreach (var s in ClubSessions(c)) s.Send((uint)type, b, note);
        }

        /// <summary>9291 as HandleFb reads it: kind, code, i64 value, str16 text.</summary>
        private void ClubFb(int kind, int code, long value = 0, string text = "") =>
            Send(NetMsgType.NET_MSG_CLUB_FB, new Pw().I32(kind).I32(code).I64(value).Str16(text), $"club fb {kind}/{code}");

        /// <summary>9297 to everyone in the world: chaNum, club (0 = none), str16 club name, str16 nickname.</summary>
        private static void ClubTag(Character c, Club club, string nick)
        {
            ToWorld(NetMsgType.NET_MSG_CLUB_BRD, new Pw().I32(c.ChaNum).I32(club?.Id ?? 0).Str16(club?.Name ?? "").Str16(nick ?? ""));
        }

        /// <summary>The member record as ReadMember reads it: chaNum, class, level, grade, map, u8 online, i64 last
        /// play, str16 name, str16 nickname.</summary>
        private static Pw ClubMemberRecord(Pw w, ClubMember m) =>
            w.I32(m.Ch.ChaNum).I32(m.Ch.Class).I32(m.Ch.Level).I32(m.Grade).I32(m.Ch.MapId)
             .U8(InWorldByChaNum(m.Ch.ChaNum) != null ? 1 : 0).I64(0).Str16(m.Ch.Name).Str16(m.Nick);

        private static int ClubChannel(ClubMember m) => InWorldByChaNum(m.Ch.ChaNum)?.channel ?? 0;

        /// <summary>9285 as HandleInfo reads it (id 0 = no club), then 9286 the members in one batch (batch, count,
        /// members, u8 last, the channel of each).</summary>
        private void SendClub()
        {
            Club c = MyClub;
            if (c == null) { Send(NetMsgType.NET_MSG_CLUB_INFO, new Pw().I32(0), "no club"); return; }
            Character master = c.Member(c.Master).Ch;
            ClubMember me = c.Member(ch.ChaNum);
            var info = new Pw().I32(c.Id).Str16(c.Name).I32(c.Master).Str16(master.Name).I32(master.Level)
                .I32(c.Deputy).I32(c.Rank).I32(c.MarkVersion)                   // deputy, rank, mark version
                .I64(c.Organized).I64(0).I64(0).I32(0).I32(ClubMax(c)).I32(0)   // organized, dissolution, authority, -, max, -
                .I64(c.NoticeUnix).Str16(c.Notice).Str16(c.NoticeBy).Str16("")
                .I32(me.Grade).Str16(me.Nick);                                  // grade, nickname
            var alliance = Clubs.Alliance(c);                                   // the alliance: chief, count, (club, name, master)
            info.I32(c.AllianceChief).I32(alliance.Count);
            foreach (var a in alliance) info.I32(a.Id).Str16(a.Name).Str16(a.Member(a.Master).Ch.Name);
            Send(NetMsgType.NET_MSG_CLUB_INFO, info.I32(0).I32(0).I32(0), $"club '{c.Name}'");   // battles won, drawn, lost
            var w = new Pw().I32(0).I32(c.Members.Count);
            foreach (var m in c.Members) ClubMemberRecord(w, m);
            w.U8(1);
            foreach (var m in c.Members) w.I32(ClubChannel(m));
            Send(NetMsgType.NET_MSG_CLUB_MEMBERS, w, $"club '{c.Name}': {c.Members.Count} member(s)");
        }

        /// <summary>On entering the world: the club and its members; the club mates see it online (9289), and the tags of
        /// the players in the world go both ways (9297).</summary>
        [OnEnterWorld]
        private void EnterWorldClub()
        {
            Club c = MyClub;
            if (c != null)
            {
                SendClub();
                foreach (var s in ClubSessions(c).Where(s => s != this))
                    s.Send(NetMsgType.NET_MSG_CLUB_MEMBER_STATE, new Pw().I32(ch.ChaNum).U8(1).I32(ch.MapId).I32(ch.Level).I32(channel), $"'{ch.Name}' online");
                ClubTag(ch, c, c.Member(ch.ChaNum).Nick);
            }
            foreach (var s in Program.Sessions.Where(s => s != this && s.inWorld && s.ch != null && Clubs.Of(s.ch.ChaNum) != null))
            {
                Club o = Clubs.Of(s.ch.ChaNum);
                Send(NetMsgType.NET_MSG_CLUB_BRD, new Pw().I32(s.ch.ChaNum).I32(o.Id).Str16(o.Name).Str16(o.Member(s.ch.ChaNum).Nick));
            }
        }

        /// <summary>9274 → the club and its members (9285, 9286).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_INFO_REQ)]
        private void OnClubInfoReq(byte[] p) => SendClub();

        /// <summary>9260 i32 npc, str16 name: at the clerk, a character in no club makes a club of that name (9291 kind 0:
        /// 1 made, 2 already in a club, 10 the name taken), then the club (9285, 9286) and its tag.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_NEW)]
        private void OnClubNew(byte[] p)
        {
            var r = new Pr(p);
            var npc = NpcWorld.ByGaea(r.I32());
            string name = r.Str16().Trim();
            bool clerk = ClubClerk(npc, Clubs.BasicMake);
            if (!clerk || name.Length == 0) { ClubFb(ClubKindNew, 0); return; }
            if (MyClub != null) { ClubFb(ClubKindNew, 2); return; }
            if (Clubs.All.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))) { ClubFb(ClubKindNew, 10, 0, name); return; }
            var club = new Club { Id = Clubs.NextId++, Name = name, Master = ch.ChaNum, Organized = Now };
            club.Members.Add(new ClubMember { Ch = ch });
            Clubs.All.Add(club);
            ClubFb(ClubKindNew, 1, 0, name);
            SendClub();
            ClubTag(ch, club, "");
        }

        /// <summary>9262 i32 chaNum, str16 name: one with the join right asks a player in no club (9292 kind 0 to it:
        /// the asker, str16 asker's name, str16 club name); 9291 kind 2 refusals to the asker (3 already in a club,
        /// 4 the club full, 0 not possible).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_MEMBER_REQ)]
        private void OnClubMemberReq(byte[] p)
        {
            var r = new Pr(p);
            int target = r.I32();
            string name = r.Str16();
            Club c = MyClub;
            Session t = InWorldByChaNum(target);
            if (c == null || t == null || t == this || !ClubHas(c, ch.ChaNum, ClubAuthJoin)) { ClubFb(ClubKindMemberReq, 0, 0, name); return; }
            if (Clubs.Of(target) != null) { ClubFb(ClubKindMemberReq, 3, 0, t.ch.Name); return; }
            if (c.Members.Count >= ClubMax(c)) { ClubFb(ClubKindMemberReq, 4); return; }
            t.clubAsk = (ClubAskJoin, c.Id, ch.ChaNum);
            t.Send(NetMsgType.NET_MSG_CLUB_ASK, new Pw().I32(ClubAskJoin).I32(ch.ChaNum).Str16(ch.Name).Str16(c.Name), $"club '{c.Name}' asks '{t.ch.Name}'");
        }

        /// <summary>9263 i32 asker, u8 yes: yes adds the member (9287 record + channel to the members, the club to it, its
        /// tag), and 9291 kind 2 (1 joined, 2 refused, with the name) to the asker.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_MEMBER_ANS)]
        private void OnClubMemberAns(byte[] p)
        {
            var r = new Pr(p);
            int from = r.I32();
            bool yes = r.U8() != 0;
            var ask = clubAsk;
            if (ask == null || ask.Value.kind != ClubAskJoin || ask.Value.from != from) return;
            clubAsk = null;
            Club c = Clubs.All.FirstOrDefault(x => x.Id == ask.Value.club);
            Session asker = InWorldByChaNum(from);
            if (!yes || c == null || MyClub != null || c.Members.Count >= ClubMax(c))
            {
                asker?.ClubFb(ClubKindMemberReq, yes ? 0 : 2, 0, ch.Name);
                return;
            }
            var m = new ClubMember { Ch = ch };
            ClubToAll(c, NetMsgType.NET_MSG_CLUB_MEMBER_ADD, ClubMemberRecord(new Pw(), m).I32(channel), $"'{ch.Name}' joins '{c.Name}'");
            c.Members.Add(m);
            SendClub();
            ClubTag(ch, c, "");
            asker?.ClubFb(ClubKindMemberReq, 1, 0, ch.Name);
        }

        /// <summary>Takes a member out: 9288 (chaNum, u8 forced, str16 club name) to the members, its tag cleared.</summary>
        private static void ClubRemove(Club c, ClubMember m, bool forced)
        {
            ClubToAll(c, NetMsgType.NET_MSG_CLUB_MEMBER_DEL_BRD, new Pw().I32(m.Ch.ChaNum).U8(forced ? 1 : 0).Str16(c.Name), $"'{m.Ch.Name}' out of '{c.Name}'");
            c.Members.Remove(m);
            if (c.Deputy == m.Ch.ChaNum) c.Deputy = 0;
            ClubTag(m.Ch, null, "");
        }

        /// <summary>9264 i32 chaNum: one with the kick right (a sub-master only by the master) puts a member out; it gets
        /// 9296, the kicker 9291 kind 3.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_MEMBER_DEL)]
        private void OnClubMemberDel(byte[] p)
        {
            int target = new Pr(p).I32();
            Club c = MyClub;
            ClubMember m = c?.Member(target);
            if (m == null || target == c.Master || !ClubHas(c, ch.ChaNum, ClubAuthKick)
                || c.Master != ch.ChaNum && (m.Grade & ClubSubMasterAll) != 0) { ClubFb(ClubKindMemberDel, 0); return; }
            ClubRemove(c, m, true);
            InWorldByChaNum(target)?.Send(NetMsgType.NET_MSG_CLUB_DEL, new Pw(), $"'{m.Ch.Name}' put out");
            ClubFb(ClubKindMemberDel, 1);
        }

        /// <summary>9265: a member (not the master) leaves: 9291 kind 4, then 9285 club 0 to it.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_SECEDE)]
        private void OnClubSecede(byte[] p)
        {
            Club c = MyClub;
            if (c == null || c.Master == ch.ChaNum) { ClubFb(ClubKindSecede, 0); return; }
            ClubRemove(c, c.Member(ch.ChaNum), false);
            ClubFb(ClubKindSecede, 1);
            SendClub();
        }

        /// <summary>9261 u8 cancel: the master dissolves the club: out of its alliance, 9291 kind 1 to it, 9296 to the
        /// members, the tags cleared. The client offers no cancel, and the club ends at once.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_DISSOLVE_REQ)]
        private void OnClubDissolve(byte[] p)
        {
            Club c = MyClub;
            if (c == null || c.Master != ch.ChaNum) { ClubFb(ClubKindDis, 0); return; }
            AllianceLeave(c);
            ClubFb(ClubKindDis, 1);
            ClubToAll(c, NetMsgType.NET_MSG_CLUB_DEL, new Pw(), $"club '{c.Name}' dissolved");
            Clubs.All.Remove(c);
            foreach (var m in c.Members) ClubTag(m.Ch, null, "");
        }

        /// <summary>9270 str16 notice: one with the notice right sets it: 9293 (i64 when, str16 notice, str16 by) to the
        /// members, 9291 kind 8 (1 set, 2 no right).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_NOTICE_REQ)]
        private void OnClubNotice(byte[] p)
        {
            string text = new Pr(p).Str16();
            Club c = MyClub;
            if (c == null || !ClubHas(c, ch.ChaNum, ClubAuthNotice)) { ClubFb(ClubKindNotice, 2); return; }
            c.Notice = text; c.NoticeBy = ch.Name; c.NoticeUnix = Now;
            ClubToAll(c, NetMsgType.NET_MSG_CLUB_NOTICE, new Pw().I64(c.NoticeUnix).Str16(c.Notice).Str16(c.NoticeBy), $"club '{c.Name}' notice");
            ClubFb(ClubKindNotice, 1);
        }

        /// <summary>9269 str16 nickname: the member's own: its tag, then 9287 its record to the members (the tag sets the
        /// client's own nickname, the record redraws the window), 9291 kind 7.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_NICK)]
        private void OnClubNick(byte[] p)
        {
            string nick = new Pr(p).Str16().Trim();
            Club c = MyClub;
            if (c == null) { ClubFb(ClubKindNick, 0); return; }
            ClubMember m = c.Member(ch.ChaNum);
            m.Nick = nick;
            ClubTag(ch, c, nick);
            ClubToAll(c, NetMsgType.NET_MSG_CLUB_MEMBER_ADD, ClubMemberRecord(new Pw(), m).I32(channel), $"'{ch.Name}' is '{nick}'");
            ClubFb(ClubKindNick, 1);
        }

        /// <summary>9271 i32 chaNum, i32 bits: the master sets a member's sub-master bits (the join bit is one member's: it
        /// moves); 9295 (chaNum, grade, deputy) to the members for each changed, 9291 kind 15 (1 set, 3 all cleared,
        /// 2 not the master) with the member.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_MEMBER_GRADE)]
        private void OnClubMemberGrade(byte[] p)
        {
            var r = new Pr(p);
            int target = r.I32(), bits = r.I32() & ClubSubMasterAll;
            Club c = MyClub;
            ClubMember m = c?.Member(target);
            if (c == null || c.Master != ch.ChaNum) { ClubFb(ClubKindSubMaster, 2); return; }
            if (m == null || target == c.Master) { ClubFb(ClubKindSubMaster, 0); return; }
            var changed = new List<ClubMember> { m };
            if ((bits & ClubAuthJoin) != 0 && c.Member(c.Deputy) is ClubMember old && old != m)
            {
                old.Grade &= ~ClubAuthJoin;
                changed.Add(old);
            }
            m.Grade = bits;
            c.Deputy = (bits & ClubAuthJoin) != 0 ? target : c.Deputy == target ? 0 : c.Deputy;
            foreach (var x in changed)
                ClubToAll(c, NetMsgType.NET_MSG_CLUB_MEMBER_GRADE_BRD, new Pw().I32(x.Ch.ChaNum).I32(x.Grade).I32(c.Deputy), $"'{x.Ch.Name}' rights {x.Grade}");
            ClubFb(ClubKindSubMaster, bits == 0 ? 3 : 1, target);
        }

        /// <summary>9266 i32 chaNum: the master offers the club to a member online (9292 kind 1 to it); 9291 kind 5
        /// refusals (3 not the master, 4 not online).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_AUTHORITY_REQ)]
        private void OnClubAuthorityReq(byte[] p)
        {
            int target = new Pr(p).I32();
            Club c = MyClub;
            Session t = InWorldByChaNum(target);
            if (c == null || c.Master != ch.ChaNum) { ClubFb(ClubKindAuthority, 3); return; }
            if (t == null || t == this || c.Member(target) == null) { ClubFb(ClubKindAuthority, 4); return; }
            t.clubAsk = (ClubAskAuthority, c.Id, ch.ChaNum);
            t.Send(NetMsgType.NET_MSG_CLUB_ASK, new Pw().I32(ClubAskAuthority).I32(ch.ChaNum).Str16(ch.Name).Str16(c.Name), $"'{t.ch.Name}' offered '{c.Name}'");
        }

        /// <summary>9267 u8 yes: yes makes this member the master (9294: master, level, str16 name, and 9291 kind 5 code 1
        /// with it, to the members); no answers the master 9291 kind 5 code 2.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_AUTHORITY_ANS)]
        private void OnClubAuthorityAns(byte[] p)
        {
            bool yes = new Pr(p).U8() != 0;
            var ask = clubAsk;
            if (ask == null || ask.Value.kind != ClubAskAuthority) return;
            clubAsk = null;
            Club c = MyClub;
            if (c == null || c.Id != ask.Value.club || c.Master != ask.Value.from) return;
            if (!yes) { InWorldByChaNum(c.Master)?.ClubFb(ClubKindAuthority, 2); return; }
            c.Member(c.Master).Grade = 0;
            c.Member(ch.ChaNum).Grade = 0;
            if (c.Deputy == ch.ChaNum) c.Deputy = 0;
            c.Master = ch.ChaNum;
            ClubToAll(c, NetMsgType.NET_MSG_CLUB_MASTER_CHANGE, new Pw().I32(ch.ChaNum).I32(ch.Level).Str16(ch.Name), $"'{ch.Name}' leads '{c.Name}'");
            foreach (var s in ClubSessions(c)) s.ClubFb(ClubKindAuthority, 1, ch.ChaNum);
        }

        /// <summary>9275 i32 npc: the master at the clerk gets the locker: 9298 (i64 money, i64 income, i32 channels,
        /// i32 items a channel, item records): the money, one channel.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_STORAGE_REQ)]
        private void OnClubStorageReq(byte[] p)
        {
            var npc = NpcWorld.ByGaea(new Pr(p).I32());
            Club c = MyClub;
            if (c == null || c.Master != ch.ChaNum || !ClubClerk(npc, Clubs.BasicStorage)) return;
            var w = new Pw().I64(c.StorageMoney).I64(0).I32(1).I32(ClubItems(c).Count);   // its items: Session.NpcServices.cs
            foreach (var it in ClubItems(c)) Record(w, it);
            Send(NetMsgType.NET_MSG_CLUB_STORAGE, w, $"club locker: {c.StorageMoney}, {ClubItems(c).Count} item(s)");
        }

        /// <summary>9278 i64 money into the club locker, 9279 out of it (the master): the purse (9128) and 9299 kind 2
        /// (i32 kind, i32 channel, i64 money, i64 income).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_STORAGE_SAVE_MONEY)]
        private void OnClubSaveMoney(byte[] p) => ClubMoney(new Pr(p).I64(), true);

        [Handles(NetMsgType.NET_MSG_CLUB_STORAGE_DRAW_MONEY)]
        private void OnClubDrawMoney(byte[] p) => ClubMoney(new Pr(p).I64(), false);

        private void ClubMoney(long amount, bool save)
        {
            Club c = MyClub;
            if (c == null || c.Master != ch.ChaNum || amount <= 0 || amount > (save ? ch.Money : c.StorageMoney)) return;
            ch.Money -= (int)(save ? amount : -amount);
            c.StorageMoney += save ? amount : -amount;
            Store.Save();
            SendMoney();
            Send(NetMsgType.NET_MSG_CLUB_STORAGE_UPDATE, new Pw().I32(2).I32(0).I64(c.StorageMoney).I64(0), $"club locker money {c.StorageMoney}");
        }

        /// <summary>9791: the 16x11 mark (704 bytes) from one with the mark right: 9792 u8 1 (0 refused); the members get
        /// the club again, whose mark version makes them ask for it.</summary>
        [Handles((NetMsgType)ClubMarkChange)]
        private void OnClubMarkChange(byte[] p)
        {
            Club c = MyClub;
            bool ok = c != null && p.Length == ClubMarkBytes && ClubHas(c, ch.ChaNum, ClubAuthMark);
            Send(ClubMarkChangeFb, new Pw().U8(ok ? 1 : 0).ToArray(), ok ? "club mark set" : "club mark refused");
            if (!ok) return;
            c.Mark = p;
            c.MarkVersion++;
            foreach (var s in ClubSessions(c)) s.SendClub();
        }

        /// <summary>9793 i32 club → 9794: u8 1, club, version, the 704 bytes; u8 0, club, 0 for a club without a mark.</summary>
        [Handles((NetMsgType)ClubMarkInfoReq)]
        private void OnClubMarkInfo(byte[] p)
        {
            int id = new Pr(p).I32();
            Club c = Clubs.All.FirstOrDefault(x => x.Id == id);
            var w = c?.Mark == null ? new Pw().U8(0).I32(id).I32(0) : new Pw().U8(1).I32(id).I32(c.MarkVersion).Raw(c.Mark);
            Send(ClubMarkInfoFb, w.ToArray(), $"club {id} mark");
        }

        /// <summary>Whether the NPC's talk offers that club service.</summary>
        private static bool ClubClerk(NpcWorld.Npc npc, int service) =>
            npc != null && npc.Pages.Values.Any(rows => rows.Any(x => x.Action == NpcWorld.ActBasic && x.No == service));

        /// <summary>9268 i32 npc: the master at the clerk raises the club a rank for ClubRankPay times the next rank, from its
        /// purse (9128); 9291 kind 6: 1 raised (the club again to the members), 2 at the highest, 5 short of money (the
        /// price), 0 not the master.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_RANK_UP)]
        private void OnClubRankUp(byte[] p)
        {
            var npc = NpcWorld.ByGaea(new Pr(p).I32());
            Club c = MyClub;
            if (c == null || c.Master != ch.ChaNum || !ClubClerk(npc, Clubs.BasicRankUp)) { ClubFb(ClubKindRank, 0); return; }
            if (c.Rank >= ClubRankMax) { ClubFb(ClubKindRank, 2); return; }
            long price = (long)ClubRankPay * (c.Rank + 1);
            if (ch.Money < price) { ClubFb(ClubKindRank, 5, price); return; }
            ch.Money -= (int)price;
            c.Rank++;
            Store.Save();
            SendMoney();
            ClubFb(ClubKindRank, 1);
            foreach (var s in ClubSessions(c)) s.SendClub();
        }

        /// <summary>9280 i32 chaNum: a club master (its club the alliance's chief, or in none) asks the master of a club in no
        /// alliance (9292 kind 2 to it: the asker, str16 asker's name, str16 club name); 9291 kind 10 refusals: 2 not a
        /// master, 3 not the chief, 4 the other no master, 5 the other in an alliance, 6 the alliance full.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_ALLIANCE_REQ)]
        private void OnClubAllianceReq(byte[] p)
        {
            int target = new Pr(p).I32();
            Club c = MyClub, o = Clubs.Of(target);
            Session t = InWorldByChaNum(target);
            if (c == null || c.Master != ch.ChaNum) { ClubFb(ClubKindAllianceReq, 2); return; }
            if (c.AllianceChief != 0 && c.AllianceChief != c.Id) { ClubFb(ClubKindAllianceReq, 3); return; }
            if (o == null || o == c || o.Master != target || t == null) { ClubFb(ClubKindAllianceReq, 4); return; }
            if (o.AllianceChief != 0) { ClubFb(ClubKindAllianceReq, 5); return; }
            if (Clubs.Alliance(c).Count > ClubAllianceMax) { ClubFb(ClubKindAllianceReq, 6); return; }
            t.clubAsk = (ClubAskAlliance, c.Id, ch.ChaNum);
            t.Send(NetMsgType.NET_MSG_CLUB_ASK, new Pw().I32(ClubAskAlliance).I32(ch.ChaNum).Str16(ch.Name).Str16(c.Name), $"'{c.Name}' asks '{o.Name}' to ally");
        }

        /// <summary>9281 i32 asker, u8 yes: yes allies the two clubs, the asker's the chief (the club again to the members of
        /// the alliance, 9291 kind 10 code 1 to both masters); no answers the asker 9291 kind 10 code 7.</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_ALLIANCE_ANS)]
        private void OnClubAllianceAns(byte[] p)
        {
            var r = new Pr(p);
            int from = r.I32();
            bool yes = r.U8() != 0;
            var ask = clubAsk;
            if (ask == null || ask.Value.kind != ClubAskAlliance || ask.Value.from != from) return;
            clubAsk = null;
            Club c = Clubs.All.FirstOrDefault(x => x.Id == ask.Value.club), mine = MyClub;
            Session asker = InWorldByChaNum(from);
            if (!yes) { asker?.ClubFb(ClubKindAllianceReq, 7); return; }
            if (c == null || c.Master != from || c.AllianceChief != 0 && c.AllianceChief != c.Id || Clubs.Alliance(c).Count > ClubAllianceMax
                || mine == null || mine.Master != ch.ChaNum || mine.AllianceChief != 0) { asker?.ClubFb(ClubKindAllianceReq, 0); return; }
            c.AllianceChief = mine.AllianceChief = c.Id;
            AllianceOut(c, new List<Club>());
            asker?.ClubFb(ClubKindAllianceReq, 1);
            ClubFb(ClubKindAllianceReq, 1);
        }

        /// <summary>Takes clubs out of the chief's alliance (which ends when the chief is left alone), then sends the club
        /// again to the members of every club the alliance held.</summary>
        private static void AllianceOut(Club chief, List<Club> leaving)
        {
            var held = Clubs.Alliance(chief);
            foreach (var x in leaving) x.AllianceChief = 0;
            if (Clubs.Alliance(chief).Count == 1) chief.AllianceChief = 0;
            foreach (var x in held) foreach (var s in ClubSessions(x)) s.SendClub();
        }

        /// <summary>The club out of its alliance: the chief's ends the alliance, another's leaves it.</summary>
        private static void AllianceLeave(Club c)
        {
            Club chief = Clubs.All.FirstOrDefault(x => x.Id == c.AllianceChief);
            if (chief != null) AllianceOut(chief, chief == c ? Clubs.Alliance(c) : new List<Club> { c });
        }

        /// <summary>9282 i32 club: the chief's master takes a club out of the alliance; 9291 kind 11 (1 out, 2 not a master,
        /// 3 not the chief, 0 no such ally).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_ALLIANCE_DEL_REQ)]
        private void OnClubAllianceDel(byte[] p)
        {
            int id = new Pr(p).I32();
            Club c = MyClub;
            Club o = c == null ? null : Clubs.Alliance(c).FirstOrDefault(x => x.Id == id && x != c);
            if (c == null || c.Master != ch.ChaNum) { ClubFb(ClubKindAllianceDel, 2); return; }
            if (c.AllianceChief != c.Id) { ClubFb(ClubKindAllianceDel, 3); return; }
            if (o == null) { ClubFb(ClubKindAllianceDel, 0); return; }
            AllianceOut(c, new List<Club> { o });
            ClubFb(ClubKindAllianceDel, 1);
        }

        /// <summary>9283: the master of an allied club (not the chief's) leaves the alliance; 9291 kind 12 (1 left, 2 not a
        /// master, 3 the chief's, 0 in no alliance).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_ALLIANCE_SEC_REQ)]
        private void OnClubAllianceSec(byte[] p)
        {
            Club c = MyClub;
            if (c == null || c.Master != ch.ChaNum) { ClubFb(ClubKindAllianceSec, 2); return; }
            if (c.AllianceChief == c.Id) { ClubFb(ClubKindAllianceSec, 3); return; }
            if (c.AllianceChief == 0) { ClubFb(ClubKindAllianceSec, 0); return; }
            AllianceLeave(c);
            ClubFb(ClubKindAllianceSec, 1);
        }

        /// <summary>9284: the chief's master ends the alliance; 9291 kind 13 (1 ended, 2 not a master, 3 not the chief).</summary>
        [Handles(NetMsgType.NET_MSG_CLUB_ALLIANCE_DIS_REQ)]
        private void OnClubAllianceDis(byte[] p)
        {
            Club c = MyClub;
            if (c == null || c.Master != ch.ChaNum) { ClubFb(ClubKindAllianceDis, 2); return; }
            if (c.AllianceChief != c.Id) { ClubFb(ClubKindAllianceDis, 3); return; }
            AllianceLeave(c);
            ClubFb(ClubKindAllianceDis, 1);
        }
    }
}
