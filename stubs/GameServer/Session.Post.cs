// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Post.cs: mail between characters (POST_*), as RanPostClient reads the answers; each
// character's letters are kept with the character.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    /// <summary>A letter in a character's box.</summary>
    public sealed class Letter
    {
        public long Id { get; set; }
        public int State { get; set; }                 // 0 unread, 1 read
        public int SenderChaNum { get; set; }
        public string SenderName { get; set; } = "";
        public long SentUnix { get; set; }
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        public long Money { get; set; }
        public bool MoneyTaken { get; set; }
        public HeldItem Item { get; set; }             // the attached item, or null
        public bool ItemTaken { get; set; }
    }

    public sealed partial class Character
    {
        public List<Letter> Letters { get; set; } = new List<Letter>();
    }

    public sealed partial class Session
    {
        private const int PostOk = 0, PostRecverNotExist = 1, PostNotEnoughMoney = 3, PostWrongAttach = 4, PostNotExist = 11,
                          PostNotEnoughInven = 14, PostEmptyTitle = 20;
        private const int PostReturnDays = 30;

        private int Unread(Character c) => c.Letters.Count(l => l.State == 0);

        /// <summary>9470 i32 gaea id, i64 card → 9471 i32 1 (open), i32 letters, i32 unread.</summary>
        [Handles(NetMsgType.NET_MSG_POST_BOX_OPEN)]
        private void OnPostOpen(byte[] p) =>
            Send(NetMsgType.NET_MSG_POST_BOX_OPEN_FB, new Pw().I32(1).I32(ch.Letters.Count).I32(Unread(ch)), $"mailbox: {ch.Letters.Count} letter(s)");

        [Handles(NetMsgType.NET_MSG_POST_BOX_CLOSE)]
        private void OnPostClose(byte[] p) { }

        /// <summary>9473 → 9474 u8 count, then a row a letter: i64 id, u8 state, type, class, i32 sender, str16 sender
        /// name, i64 sent, i64 return, i32 design, i64 charge, i64 money, u8 money taken, u8 item taken, str16 title,
        /// u8 has item (+ the item's record).</summary>
        [Handles(NetMsgType.NET_MSG_POST_LIST_REQ)]
        private void OnPostList(byte[] p)
        {
            var rows = ch.Letters.Take(255).ToList();
            var w = new Pw().U8(rows.Count);
            foreach (var l in rows)
            {
                w.I64(l.Id).U8(l.State).U8(l.Money > 0 ? 1 : 0).U8(0).I32(l.SenderChaNum).Str16(l.SenderName)
                 .I64(l.SentUnix).I64(l.SentUnix + PostReturnDays * 86400L).I32(0).I64(0).I64(l.Money)
                 .U8(l.MoneyTaken ? 1 : 0).U8(l.ItemTaken ? 1 : 0).Str16(l.Title).U8(l.Item != null ? 1 : 0);
                if (l.Item != null) Record(w, l.Item);
            }
            Send(NetMsgType.NET_MSG_POST_LIST, w, $"{rows.Count} letter(s)");
        }

        /// <summary>9475 i32 request, str16 name → 9476 i32 request, i32 chaNum (0 = no such character), i32 0.</summary>
        [Handles(NetMsgType.NET_MSG_POST_REQ_CHANUM)]
        private void OnPostName(byte[] p)
        {
            var r = new Pr(p);
            int req = r.I32();
            Character c = Store.FindCharacter(r.Str16());
            Send(NetMsgType.NET_MSG_POST_REQ_CHANUM_FB, new Pw().I32(req).I32(c?.ChaNum ?? 0).I32(0), $"mail name → {c?.ChaNum ?? 0}");
        }

        /// <summary>9477 i32 request, i32 chaNum, str16 name, str16 title, str16 content, i64 money, i64 0, i64 item
        /// guid, i32 count, i32 0 → 9478 i32 request, i32 result, i64 id; the sender pays the money and the postage (9128),
        /// the letter goes into the receiver's box.</summary>
        [Handles(NetMsgType.NET_MSG_POST_SEND)]
        private void OnPostSend(byte[] p)
        {
            var r = new Pr(p);
            int req = r.I32(), to = r.I32();
            r.Str16();
            string title = r.Str16(), content = r.Str16();
            long money = r.I64();
            r.I64();
            long guid = r.I64();
            int count = r.I32();
            HeldItem it = guid == 0 ? null : Find(guid);
            Character c = Store.FindCharacter(Store.NameOf(to));
            long postage = Postage(guid, money);
            int result = c == null || c == ch ? PostRecverNotExist
                       : title.Trim().Length == 0 ? PostEmptyTitle
                       : money < 0 || money + postage > ch.Money ? PostNotEnoughMoney
                       : guid != 0 && (it == null || it.Slot >= 0 || count < 1 || count > it.Count) ? PostWrongAttach
                       : PostOk;
            if (result != PostOk)
            {
                Send(NetMsgType.NET_MSG_POST_SEND_FB, new Pw().I32(req).I32(result).I64(0), $"mail refused ({result})");
                return;
            }
            ch.Money -= (int)(money + postage);
            if (it != null) { Spend(it, count); SendItems("after mail"); }
            Letter letter = Mail(c, ch.ChaNum, ch.Name, title, content, money,
                                 it == null ? null : new HeldItem { Guid = it.Guid, Mid = it.Mid, Sid = it.Sid, Count = count }, "new mail");
            SendMoney();
            Send(NetMsgType.NET_MSG_POST_SEND_FB, new Pw().I32(req).I32(PostOk).I64(letter.Id), $"mail {letter.Id} to '{c.Name}', postage {postage}");
        }

        /// <summary>The postage the compose page shows (RanPostBoxWindow): 1000, 1000 more with an item, and 0.2% of the money.</summary>
        private static long Postage(long guid, long money) => 1000 + (guid != 0 ? 1000 : 0) + (long)(money * 0.002);

        /// <summary>A letter into c's box, kept; c, when in the world, gets 9487 i32 unread.</summary>
        private Letter Mail(Character c, int senderChaNum, string senderName, string title, string content, long money, HeldItem item, string note)
        {
            var letter = new Letter
            {
                Id = Store.NextLetterId(), SenderChaNum = senderChaNum, SenderName = senderName, SentUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Title = title, Content = content, Money = money, Item = item,
            };
            c.Letters.Add(letter);
            Store.Save();
            InWorldByChaNum(c.ChaNum)?.Send(NetMsgType.NET_MSG_POST_NOTIFY, new Pw().I32(Unread(c)), $"{note} from '{senderName}'");
            return letter;
        }

        private Letter LetterOf(byte[] p) { long id = new Pr(p).I64(); return ch.Letters.FirstOrDefault(l => l.Id == id); }

        /// <summary>9479 i64 id → 9480 i64 id, i32 result, str16 content; the letter is read.</summary>
        [Handles(NetMsgType.NET_MSG_POST_READ)]
        private void OnPostRead(byte[] p)
        {
            Letter l = LetterOf(p);
            if (l == null) { Send(NetMsgType.NET_MSG_POST_READ_FB, new Pw().I64(new Pr(p).I64()).I32(PostNotExist).Str16(""), "no such letter"); return; }
            l.State = 1;
            Store.Save();
            Send(NetMsgType.NET_MSG_POST_READ_FB, new Pw().I64(l.Id).I32(PostOk).Str16(l.Content), $"letter {l.Id} read");
        }

        /// <summary>9481 i64 id, u8 money, u8 item → 9482 i64 id, i32 result, u8 money taken, u8 item taken; the money
        /// goes to the character (9128), the item into the bag (14 when it has no room).</summary>
        [Handles(NetMsgType.NET_MSG_POST_TAKE)]
        private void OnPostTake(byte[] p)
        {
            var r = new Pr(p);
            long id = r.I64();
            bool takeMoney = r.U8() != 0, takeItem = r.U8() != 0;
            Letter l = ch.Letters.FirstOrDefault(x => x.Id == id);
            if (l == null) { Send(NetMsgType.NET_MSG_POST_TAKE_FB, new Pw().I64(id).I32(PostNotExist).U8(0).U8(0), "no such letter"); return; }
            if (takeMoney && !l.MoneyTaken && l.Money > 0)
            {
                l.MoneyTaken = true;
                ch.Money += (int)l.Money;
                Store.Save();
                SendMoney();
            }
            int result = PostOk;
            if (takeItem && !l.ItemTaken && l.Item != null)
            {
                if (Give(l.Item.Mid, l.Item.Sid, l.Item.Count)) { l.ItemTaken = true; Store.Save(); SendItems("mail item taken"); }
                else result = PostNotEnoughInven;
            }
            Send(NetMsgType.NET_MSG_POST_TAKE_FB, new Pw().I64(id).I32(result).U8(l.MoneyTaken ? 1 : 0).U8(l.ItemTaken ? 1 : 0), $"letter {id} taken ({result})");
        }

        /// <summary>9483 i64 id → 9484 i64 id, i32 result; the letter goes back to its sender's box.</summary>
        [Handles(NetMsgType.NET_MSG_POST_RETURN)]
        private void OnPostReturn(byte[] p)
        {
            Letter l = LetterOf(p);
            Character sender = l == null ? null : Store.FindCharacter(Store.NameOf(l.SenderChaNum));
            if (l == null || sender == null) { Send(NetMsgType.NET_MSG_POST_RETURN_FB, new Pw().I64(l?.Id ?? new Pr(p).I64()).I32(PostNotExist), "cannot return"); return; }
            ch.Letters.Remove(l);
            Mail(sender, ch.ChaNum, ch.Name, l.Title, l.Content, l.MoneyTaken ? 0 : l.Money, l.ItemTaken ? null : l.Item, "letter back");
            Send(NetMsgType.NET_MSG_POST_RETURN_FB, new Pw().I64(l.Id).I32(PostOk), $"letter {l.Id} back to '{sender.Name}'");
        }

        /// <summary>9485 i64 id → 9486 i64 id, i32 result.</summary>
        [Handles(NetMsgType.NET_MSG_POST_DELETE)]
        private void OnPostDelete(byte[] p)
        {
            long id = new Pr(p).I64();
            int n = ch.Letters.RemoveAll(l => l.Id == id);
            Store.Save();
            Send(NetMsgType.NET_MSG_POST_DELETE_FB, new Pw().I64(id).I32(n > 0 ? PostOk : PostNotExist), $"letter {id} deleted: {n}");
        }
    }

    public static partial class Store
    {
        /// <summary>The name of the character with that number, or null.</summary>
        public static string NameOf(int chaNum) =>
            data.Accounts.SelectMany(a => a.Characters).FirstOrDefault(c => c.ChaNum == chaNum)?.Name;

        /// <summary>A letter number no letter has yet.</summary>
        public static long NextLetterId() =>
            data.Accounts.SelectMany(a => a.Characters).SelectMany(c => c.Letters).Select(l => l.Id).DefaultIfEmpty(0).Max() + 1;
    }
}
