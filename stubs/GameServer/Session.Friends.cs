// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Friends.cs: friend and block lists (FRIEND_*), as RanFriendClient reads the answers; each
// character's list is kept with the character.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>A row of a friend list: the other character and its flag (1 friend, -1 blocked).</summary>
    public sealed class FriendRow
    {
        public int ChaNum { get; set; }
        public string Name { get; set; } = "";
        public int Flag { get; set; }
    }

    public sealed partial class Character
    {
        public List<FriendRow> Friends { get; set; } = new List<FriendRow>();
    }

    public static partial class Store
    {
        /// <summary>The character of that name on any account, or null.</summary>
        public static Character FindCharacter(string name) =>
            data.Accounts.SelectMany(a => a.Characters).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed partial class Session
    {
        private const int FriendValid = 1, FriendBlock = -1;
        private const int AddFbOk = 1, AddFbRefuse = 2, AddFbAbsence = 3;

        private readonly HashSet<string> friendAsks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether this character has that one on its block list (its whispers are refused).</summary>
        private bool Blocks(Character c) => ch.Friends.Any(f => f.ChaNum == c.ChaNum && f.Flag == FriendBlock);

        private static Session InWorldByName(string name) =>
            Program.Sessions.FirstOrDefault(s => s.inWorld && s.ch != null && string.Equals(s.ch.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>9305: i32 count, then (chaNum, flag, u8 online, channel, str16 name) a row.</summary>
        private void FriendInfo(IReadOnlyCollection<FriendRow> rows, string note)
        {
            var w = new Pw().I32(rows.Count);
            foreach (var f in rows)
                w.I32(f.ChaNum).I32(f.Flag).U8(InWorldByChaNum(f.ChaNum) != null ? 1 : 0).I32(1).Str16(f.Name);
            Send(NetMsgType.NET_MSG_FRIEND_INFO, w, note);
        }

        /// <summary>9300 (the client's list request, sent as its world is built) → the whole list as 9305, then a GM move's
        /// lines (Session.Progress.cs).</summary>
        [Handles(NetMsgType.NET_MSG_FRIEND_LIST_REQ)]
        private void OnFriendList(byte[] p)
        {
            FriendInfo(ch.Friends, $"{ch.Friends.Count} friend row(s)");
            TellOnArrival();
        }

        /// <summary>Tells the players who list this character as a friend that it came online (9310: str16 name,
        /// i32 flag, u8 online, i32 channel).</summary>
        [OnEnterWorld]
        private void FriendsOnline()
        {
            foreach (var s in Program.Sessions.Where(s => s != this && s.inWorld && s.ch != null))
                foreach (var f in s.ch.Friends.Where(f => f.ChaNum == ch.ChaNum && f.Flag == FriendValid))
                    s.Send(NetMsgType.NET_MSG_FRIEND_STATE, new Pw().Str16(ch.Name).I32(f.Flag).U8(1).I32(1), $"'{ch.Name}' online");
        }

        /// <summary>9301 str16 name → 9306 (str16 asker) to that player; 9307 absence when not in the world.</summary>
        [Handles(NetMsgType.NET_MSG_FRIEND_ADD)]
        private void OnFriendAdd(byte[] p)
        {
            string name = new Pr(p).Str16();
            Session t = InWorldByName(name);
            if (t == null || t == this)
            {
                Send(NetMsgType.NET_MSG_FRIEND_ADD_FB, new Pw().I32(AddFbAbsence).Str16(name), $"friend '{name}' not in the world");
                return;
            }
            t.friendAsks.Add(ch.Name);
            t.Send(NetMsgType.NET_MSG_FRIEND_ADD_LURE, new Pw().Str16(ch.Name), $"friend ask from '{ch.Name}'");
        }

        /// <summary>9302 u8 yes, str16 asker: yes puts each on the other's list (a one-row 9305 to both), no
        /// answers the asker 9307 refuse.</summary>
        [Handles(NetMsgType.NET_MSG_FRIEND_ADD_ANS)]
        private void OnFriendAnswer(byte[] p)
        {
            var r = new Pr(p);
            bool yes = r.U8() != 0;
            string asker = r.Str16();
            if (!friendAsks.Remove(asker)) return;
            Session s = InWorldByName(asker);
            if (s == null) return;
            if (!yes)
            {
                s.Send(NetMsgType.NET_MSG_FRIEND_ADD_FB, new Pw().I32(AddFbRefuse).Str16(ch.Name), $"'{ch.Name}' said no");
                return;
            }
            FriendRow mine = SetFriend(ch, s.ch, FriendValid), theirs = SetFriend(s.ch, ch, FriendValid);
            Store.Save();
            FriendInfo(new[] { mine }, $"'{s.ch.Name}' added");
            s.FriendInfo(new[] { theirs }, $"'{ch.Name}' added");
        }

        private static FriendRow SetFriend(Character owner, Character other, int flag)
        {
            FriendRow row = owner.Friends.FirstOrDefault(f => f.ChaNum == other.ChaNum);
            if (row == null) owner.Friends.Add(row = new FriendRow { ChaNum = other.ChaNum, Name = other.Name });
            row.Flag = flag;
            return row;
        }

        /// <summary>9303 str16 name → 9308 (i32 1 done / 0 not listed, str16 name).</summary>
        [Handles(NetMsgType.NET_MSG_FRIEND_DEL)]
        private void OnFriendDelete(byte[] p)
        {
            string name = new Pr(p).Str16();
            int n = ch.Friends.RemoveAll(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            Store.Save();
            Send(NetMsgType.NET_MSG_FRIEND_DEL_FB, new Pw().I32(n > 0 ? AddFbOk : 0).Str16(name), $"friend '{name}' removed: {n}");
        }

        /// <summary>9304 u8 block, str16 name → block: 9309 (1, name) and the row as 9305 with flag -1; unblock:
        /// 9309 (2, name) and 9308 (1, name), the row gone; 9309 0 for a name no character has.</summary>
        [Handles(NetMsgType.NET_MSG_FRIEND_BLOCK)]
        private void OnFriendBlock(byte[] p)
        {
            var r = new Pr(p);
            bool block = r.U8() != 0;
            string name = r.Str16();
            Character other = Store.FindCharacter(name);
            if (other == null || other == ch)
            {
                Send(NetMsgType.NET_MSG_FRIEND_BLOCK_FB, new Pw().I32(0).Str16(name), $"block '{name}': no such character");
                return;
            }
            if (block)
            {
                FriendRow row = SetFriend(ch, other, FriendBlock);
                Store.Save();
                Send(NetMsgType.NET_MSG_FRIEND_BLOCK_FB, new Pw().I32(1).Str16(other.Name), $"'{other.Name}' blocked");
                FriendInfo(new[] { row }, "blocked row");
                return;
            }
            ch.Friends.RemoveAll(f => f.ChaNum == other.ChaNum && f.Flag == FriendBlock);
            Store.Save();
            Send(NetMsgType.NET_MSG_FRIEND_BLOCK_FB, new Pw().I32(2).Str16(other.Name), $"'{other.Name}' unblocked");
            Send(NetMsgType.NET_MSG_FRIEND_DEL_FB, new Pw().I32(AddFbOk).Str16(other.Name), "unblocked row gone");
        }
    }
}
