// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Party.cs: parties (PARTY_*), as RanPartyClient reads the answers; the parties are shared
// by the server (Parties) and last while the server runs. Also the question-box option and joining from the finder.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>A party: its number, master, options and members (character numbers, master first).</summary>
    public sealed class Party
    {
        public int Id;
        public int Master;
        public int Item, Money, Private;
        public readonly List<int> Members = new List<int>();
    }

    public static class Parties
    {
        public static readonly List<Party> All = new List<Party>();
        public static int NextId = 1;
        public static Party Of(int chaNum) => All.FirstOrDefault(p => p.Members.Contains(chaNum));
    }

    public sealed partial class Session
    {
        private const int PartyInviteSeconds = 30;
        private const int LureOk = 0, LureRefuse = 1, LureFull = 2, LureOther = 3;
        private const int PartyMax = 8;
        private const uint FinderSearchFb = 10762, FinderResultDone = 10763;
        private const int FinderSearchStart = 4;

        /// <summary>The party invite waiting for this session's answer: its token, the master and the options.</summary>
        private (int token, int master, int item, int money, int priv)? partyInvite;
        private static int nextPartyToken = 1;

        /// <summary>The member record as ReadMember reads it: chaNum, class, school, level, map, hp, max hp,
        /// mp, max mp, str16 name.</summary>
        private static Pw PartyMember(Pw w, Character c) =>
            w.I32(c.ChaNum).I32(c.Class).I32(c.School).I32(c.Level).I32(c.MapId)
             .I32(c.Hp).I32(c.MaxHp).I32(c.Mp).I32(c.MaxMp).Str16(c.Name);

        private static IEnumerable<Session> PartySessions(Party party) =>
            party.Members.Select(InWorldByChaNum).Where(s => s != null);

        /// <summary>9183 to every member: party, master, item, money, private, count, members.</summary>
        private static void PartyNew(Party party)
        {
            var members = PartySessions(party).ToList();
            var w = new Pw().I32(party.Id).I32(party.Master).I32(party.Item).I32(party.Money).I32(party.Private).I32(members.Count);
            foreach (var s in members) PartyMember(w, s.ch);
            byte[] b = w.ToArray();
            foreach (var s in members) s.Send((uint)NetMsgType.NET_MSG_PARTY_NEW, b, $"party #{party.Id}: {members.Count} member(s)");
        }

        /// <summary>9190 to everyone in the world: chaNum, party (0 = none), master.</summary>
        private static void PartyTag(int chaNum, int party, int master)
        {
            ToWorld(NetMsgType.NET_MSG_PARTY_BRD, new Pw().I32(chaNum).I32(party).I32(master));
        }

        /// <summary>9170 i32 target, str16 name, i32 item, money, private → 9180 to the target: party, token, master,
        /// expire seconds, str16 master name, item, money, private; 9181 (flag, target, name) to the master on a refusal.</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_INVITE)]
        private void OnPartyInvite(byte[] p)
        {
            var r = new Pr(p);
            int target = r.I32();
            string name = r.Str16();
            int item = r.I32(), money = r.I32(), priv = r.I32();
            Session t = InWorldByChaNum(target);
            Party party = Parties.Of(ch.ChaNum);
            int flag = t == null || t == this ? LureRefuse
                     : Parties.Of(target) != null ? LureOther
                     : party != null && party.Members.Count >= PartyMax ? LureFull
                     : LureOk;
            if (flag != LureOk)
            {
                Send(NetMsgType.NET_MSG_PARTY_LURE_FB, new Pw().I32(flag).I32(target).Str16(t?.ch.Name ?? name), $"party invite refused ({flag})");
                return;
            }
            if (party != null) { item = party.Item; money = party.Money; priv = party.Private; }
            int token = nextPartyToken++;
            t.partyInvite = (token, ch.ChaNum, item, money, priv);
            t.Send(NetMsgType.NET_MSG_PARTY_INVITE_TAR, new Pw().I32(party?.Id ?? 0).I32(token).I32(ch.ChaNum).I32(PartyInviteSeconds)
                .Str16(ch.Name).I32(item).I32(money).I32(priv), $"party invite from '{ch.Name}'");
            Send(NetMsgType.NET_MSG_PARTY_LURE_FB, new Pw().I32(LureOk).I32(target).Str16(t.ch.Name), "party invite sent");
        }

        /// <summary>9171 token, master, answer (0 = yes), item, money, private: yes makes the party (or adds to
        /// it) and sends 9183 to the members; no answers the master 9181 refuse.</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_INVITE_ANSWER)]
        private void OnPartyInviteAnswer(byte[] p)
        {
            var r = new Pr(p);
            int token = r.I32(), master = r.I32(), answer = r.I32();
            var inv = partyInvite;
            if (inv == null || inv.Value.token != token || inv.Value.master != master) return;
            partyInvite = null;
            Session m = InWorldByChaNum(master);
            if (m == null) return;
            if (answer != 0)
            {
                m.Send(NetMsgType.NET_MSG_PARTY_LURE_FB, new Pw().I32(LureRefuse).I32(ch.ChaNum).Str16(ch.Name), $"'{ch.Name}' said no");
                return;
            }
            if (Parties.Of(ch.ChaNum) != null) return;
            Party party = Parties.Of(master);
            if (party == null)
            {
                party = new Party { Id = Parties.NextId++, Master = master, Item = inv.Value.item, Money = inv.Value.money, Private = inv.Value.priv };
                party.Members.Add(master);
                Parties.All.Add(party);
            }
            else if (party.Master != master || party.Members.Count >= PartyMax) return;
            party.Members.Add(ch.ChaNum);
            PartyNew(party);
            foreach (int c in party.Members) PartyTag(c, party.Id, party.Master);
        }

        /// <summary>9172 party, chaNum, action (1 kick by the master, 2 leave) → 9185 (party, chaNum, action) to the
        /// members and the one gone; a party left with one member is dissolved.</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_SECEDE)]
        private void OnPartySecede(byte[] p)
        {
            var r = new Pr(p);
            int id = r.I32(), chaNum = r.I32(), action = r.I32();
            Party party = Parties.Of(ch.ChaNum);
            if (party == null || party.Id != id || !party.Members.Contains(chaNum)) return;
            if (chaNum != ch.ChaNum && party.Master != ch.ChaNum) return;
            if (chaNum == party.Master) return;
            byte[] b = new Pw().I32(party.Id).I32(chaNum).I32(action).ToArray();
            foreach (var s in PartySessions(party).ToList()) s.Send((uint)NetMsgType.NET_MSG_PARTY_DEL, b, $"party #{party.Id}: {chaNum} out ({action})");
            party.Members.Remove(chaNum);
            PartyTag(chaNum, 0, 0);
            if (party.Members.Count < 2) PartyDissolve(party);
        }

        /// <summary>9173 party, chaNum → 9187 (party, new master, old master, str16 name) to the members.</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_AUTHORITY_REQ)]
        private void OnPartyAuthority(byte[] p)
        {
            var r = new Pr(p);
            int id = r.I32(), chaNum = r.I32();
            Party party = Parties.Of(ch.ChaNum);
            Session n = InWorldByChaNum(chaNum);
            if (party == null || party.Id != id || party.Master != ch.ChaNum || n == null || !party.Members.Contains(chaNum)) return;
            party.Master = chaNum;
            party.Members.Remove(chaNum);
            party.Members.Insert(0, chaNum);
            byte[] b = new Pw().I32(party.Id).I32(chaNum).I32(ch.ChaNum).Str16(n.ch.Name).ToArray();
            foreach (var s in PartySessions(party)) s.Send((uint)NetMsgType.NET_MSG_PARTY_AUTHORITY, b, $"party #{party.Id}: '{n.ch.Name}' leads");
            foreach (int c in party.Members) PartyTag(c, party.Id, party.Master);
        }

        /// <summary>9174 party → 9186 party to the members.</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_DISSOLVE_REQ)]
        private void OnPartyDissolve(byte[] p)
        {
            Party party = Parties.Of(ch.ChaNum);
            if (party == null || party.Id != new Pr(p).I32() || party.Master != ch.ChaNum) return;
            PartyDissolve(party);
        }

        private static void PartyDissolve(Party party)
        {
            byte[] b = new Pw().I32(party.Id).ToArray();
            foreach (var s in PartySessions(party)) s.Send((uint)NetMsgType.NET_MSG_PARTY_DISSOLVE, b, $"party #{party.Id} dissolved");
            Parties.All.Remove(party);
            foreach (int c in party.Members) PartyTag(c, 0, 0);
        }

        /// <summary>9175 party, item, money, private → 9191 (party, master, item, money, private) to the members.</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_CHANGE_OPTION)]
        private void OnPartyOption(byte[] p)
        {
            var r = new Pr(p);
            int id = r.I32(), item = r.I32(), money = r.I32(), priv = r.I32();
            Party party = Parties.Of(ch.ChaNum);
            if (party == null || party.Id != id || party.Master != ch.ChaNum) return;
            party.Item = item; party.Money = money; party.Private = priv;
            byte[] b = new Pw().I32(party.Id).I32(party.Master).I32(item).I32(money).I32(priv).ToArray();
            foreach (var s in PartySessions(party)) s.Send((uint)NetMsgType.NET_MSG_PARTY_OPTION_BRD, b, $"party #{party.Id} options {item}/{money}/{priv}");
        }

        /// <summary>9860 i32 area → 10762 start, 9861 rows (party, members, item, money, master, school, class,
        /// str16 master name, str16 map name) for the public parties, 10763 done.</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_FINDER_LIST_REQ)]
        private void OnPartyFinder(byte[] p)
        {
            Send(FinderSearchFb, new Pw().I32(FinderSearchStart).ToArray(), "finder search");
            var rows = Parties.All.Where(x => x.Private == 0).Select(x => (x, m: InWorldByChaNum(x.Master))).Where(x => x.m != null).ToList();
            var w = new Pw().I32(rows.Count);
            foreach (var (x, m) in rows)
                w.I32(x.Id).I32(x.Members.Count).I32(x.Item).I32(x.Money).I32(x.Master).I32(m.ch.School).I32(m.ch.Class).Str16(m.ch.Name).Str16(NpcWorld.MapNames.GetValueOrDefault(m.ch.MapId, ""));
            Send(NetMsgType.NET_MSG_PARTY_FINDER_LIST, w, $"finder: {rows.Count} part(ies)");
            Send(FinderResultDone, Array.Empty<byte>(), "finder done");
        }

        /// <summary>9193 party, u8 open (1) or closed (0): from the master, 9194 (the same) to the members.</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_QBOX_OPTION_REQ)]
        private void OnQBoxOption(byte[] p)
        {
            var r = new Pr(p);
            int id = r.I32(), open = r.U8();
            Party party = Parties.Of(ch.ChaNum);
            if (party == null || party.Id != id || party.Master != ch.ChaNum) return;
            byte[] b = new Pw().I32(party.Id).U8(open).ToArray();
            foreach (var s in PartySessions(party)) s.Send((uint)NetMsgType.NET_MSG_PARTY_QBOX_OPTION_BRD, b, $"party #{party.Id}: question boxes {(open != 0 ? "open" : "closed")}");
        }

        private const int JoinInvalidParty = 2, JoinPrivate = 4, JoinRequestSent = 5, JoinFull = 6, JoinInParty = 7, JoinDecline = 8;
        /// <summary>The join requests waiting for this master's answer: the asker's chaNum → the party asked.</summary>
        private readonly Dictionary<int, int> joinAsks = new Dictionary<int, int>();

        /// <summary>9862 i32 party, from one in no party → 9863 to its master (party, chaNum, school, class, level, str16 name)
        /// and 9865 i32 5 (sent) to the asker; refused with 9865 2 (no such party), 4 (private), 6 (full), 7 (in a party).</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_JOIN_ASK_REQ)]
        private void OnPartyJoinAsk(byte[] p)
        {
            int id = new Pr(p).I32();
            Party party = Parties.All.FirstOrDefault(x => x.Id == id);
            Session m = party == null ? null : InWorldByChaNum(party.Master);
            int fb = Parties.Of(ch.ChaNum) != null ? JoinInParty : m == null ? JoinInvalidParty : party.Private != 0 ? JoinPrivate
                   : party.Members.Count >= PartyMax ? JoinFull : JoinRequestSent;
            if (fb == JoinRequestSent)
            {
                m.joinAsks[ch.ChaNum] = party.Id;
                m.Send(NetMsgType.NET_MSG_PARTY_JOIN_ASK_TO_MASTER, new Pw().I32(party.Id).I32(ch.ChaNum).I32(ch.School).I32(ch.Class)
                    .I32(ch.Level).Str16(ch.Name), $"'{ch.Name}' asks to join party #{party.Id}");
            }
            Send(NetMsgType.NET_MSG_PARTY_JOIN_ASK_FB, new Pw().I32(fb), $"join ask: {fb}");
        }

        /// <summary>9864 party, asker, u8 accept, from the master asked: yes adds the asker (9183 to the members, the tags),
        /// as an invite's yes does; no (or a party now full, or the asker now in one) answers the asker 9865 8 (declined).</summary>
        [Handles(NetMsgType.NET_MSG_PARTY_JOIN_ASK_ANSWER)]
        private void OnPartyJoinAnswer(byte[] p)
        {
            var r = new Pr(p);
            int id = r.I32(), asker = r.I32();
            bool accept = r.U8() != 0;
            if (!joinAsks.Remove(asker, out int asked) || asked != id) return;
            Session a = InWorldByChaNum(asker);
            Party party = Parties.Of(ch.ChaNum);
            if (a == null) return;
            if (!accept || party == null || party.Id != id || party.Master != ch.ChaNum || party.Members.Count >= PartyMax || Parties.Of(asker) != null)
            {
                a.Send(NetMsgType.NET_MSG_PARTY_JOIN_ASK_FB, new Pw().I32(JoinDecline), $"join ask declined by '{ch.Name}'");
                return;
            }
            party.Members.Add(asker);
            PartyNew(party);
            foreach (int c in party.Members) PartyTag(c, party.Id, party.Master);
        }
    }
}
