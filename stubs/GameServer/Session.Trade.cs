// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Trade.cs: two players trading (TRADE_*), as RanTradeClient reads the answers.
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Session
    {
        private const int TradeOk = 0, TradeCancel = 1, TradeBusy = 3;

        /// <summary>One side of an open trade: the other session, the offered money, lock and agreement.</summary>
        private sealed class TradeSide
        {
            public Session Other;
            public long Money;
            public readonly long[] Items = new long[12];   // the offered bag items' guids a slot (0 = empty)
            public bool Lock, Agree;
        }

        private TradeSide trade;            // the open trade, or null
        private Session tradeAsker;         // whose ask waits for this session's answer

        /// <summary>The session of the character in the world with that number, or null.</summary>
        private static Session InWorldByChaNum(int chaNum) =>
            Program.Sessions.FirstOrDefault(s => s.inWorld && s.ch != null && s.ch.ChaNum == chaNum);

        /// <summary>That character when it is in the world on this session's channel (where this one sees it), or null.</summary>
        private Session Near(Session s) => s != null && s.channel == channel ? s : null;

        /// <summary>9220 i32 target → 9221 to the target: i32 asker, str16 name; refused at once (9223) when
        /// the target is not in the world on this channel or is trading.</summary>
        [Handles(NetMsgType.NET_MSG_TRADE_REQ)]
        private void OnTradeRequest(byte[] p)
        {
            int target = new Pr(p).I32();
            Session t = Near(InWorldByChaNum(target));
            if (t == null || t == this || trade != null)
            {
                Send(NetMsgType.NET_MSG_TRADE_FB, new Pw().I32(target).I32(TradeCancel).Str16(t?.ch.Name ?? ""), "trade: no such player");
                return;
            }
            if (t.trade != null)
            {
                Send(NetMsgType.NET_MSG_TRADE_FB, new Pw().I32(target).I32(TradeBusy).Str16(t.ch.Name), $"trade: '{t.ch.Name}' is trading");
                return;
            }
            if (RefusesTrade(t)) return;
            t.tradeAsker = this;
            t.Send(NetMsgType.NET_MSG_TRADE_TAR, new Pw().I32(ch.ChaNum).Str16(ch.Name), $"trade asked by '{ch.Name}'");
        }

        /// <summary>9222 i32 asker, i32 answer → 9223 to both (i32 the other, i32 result, str16 the other's
        /// name); a refusal goes to the asker alone.</summary>
        [Handles(NetMsgType.NET_MSG_TRADE_TAR_ANS)]
        private void OnTradeAnswer(byte[] p)
        {
            var r = new Pr(p);
            int master = r.I32(), answer = r.I32();
            Session m = tradeAsker != null && tradeAsker.ch != null && tradeAsker.ch.ChaNum == master && tradeAsker.inWorld ? tradeAsker : null;
            tradeAsker = null;
            if (m == null) return;
            if (answer != TradeOk || trade != null || m.trade != null)
            {
                m.Send(NetMsgType.NET_MSG_TRADE_FB, new Pw().I32(ch.ChaNum).I32(TradeCancel).Str16(ch.Name), $"trade refused by '{ch.Name}'");
                return;
            }
            trade = new TradeSide { Other = m };
            m.trade = new TradeSide { Other = this };
            m.Send(NetMsgType.NET_MSG_TRADE_FB, new Pw().I32(ch.ChaNum).I32(TradeOk).Str16(ch.Name), $"trade open with '{ch.Name}'");
            Send(NetMsgType.NET_MSG_TRADE_FB, new Pw().I32(m.ch.ChaNum).I32(TradeOk).Str16(m.ch.Name), $"trade open with '{m.ch.Name}'");
        }

        /// <summary>Sends a trade message to both sides.</summary>
        private void TradeBoth(NetMsgType type, Pw w, string note)
        {
            byte[] b = w.ToArray();
            Send((uint)type, b, note);
            trade.Other.Send((uint)type, b, note);
        }

        /// <summary>Any change of the offer clears both agreements, as the client does.</summary>
        private void TradeOfferChanged()
        {
            trade.Agree = false;
            trade.Other.trade.Agree = false;
        }

        /// <summary>9228 i64 money → 9229 to both: i32 chaNum, i64 money. More than the character holds is cut to it.</summary>
        [Handles(NetMsgType.NET_MSG_TRADE_MONEY)]
        private void OnTradeMoney(byte[] p)
        {
            long money = new Pr(p).I64();
            if (trade == null || trade.Lock || money < 0) return;
            trade.Money = Math.Min(money, ch.Money);
            TradeOfferChanged();
            TradeBoth(NetMsgType.NET_MSG_TRADE_MONEY_TAR, new Pw().I32(ch.ChaNum).I64(trade.Money), $"trade money {trade.Money}");
        }

        /// <summary>9224 i64 guid → 9225 to both: i32 chaNum, u8 slot, the item's record; a bag item not yet
        /// offered goes into the first empty slot.</summary>
        [Handles(NetMsgType.NET_MSG_TRADE_ITEM_REGIST)]
        private void OnTradeItemRegist(byte[] p)
        {
            long guid = new Pr(p).I64();
            HeldItem it = Find(guid);
            int slot = trade == null ? -1 : Array.IndexOf(trade.Items, 0L);
            if (trade == null || trade.Lock || it == null || it.Slot >= 0 || slot < 0 || trade.Items.Contains(guid)) return;
            trade.Items[slot] = guid;
            TradeOfferChanged();
            var w = new Pw().I32(ch.ChaNum).U8(slot);
            Record(w, it);
            TradeBoth(NetMsgType.NET_MSG_TRADE_ITEM_REGIST_TAR, w, $"trade item {it.Mid}/{it.Sid} in slot {slot}");
        }

        /// <summary>9226 i64 guid → 9227 to both: i32 chaNum, u8 slot.</summary>
        [Handles(NetMsgType.NET_MSG_TRADE_ITEM_REMOVE)]
        private void OnTradeItemRemove(byte[] p)
        {
            long guid = new Pr(p).I64();
            int slot = trade == null || guid == 0 ? -1 : Array.IndexOf(trade.Items, guid);
            if (slot < 0 || trade.Lock) return;
            trade.Items[slot] = 0;
            TradeOfferChanged();
            TradeBoth(NetMsgType.NET_MSG_TRADE_ITEM_REMOVE_TAR, new Pw().I32(ch.ChaNum).U8(slot), $"trade item out of slot {slot}");
        }

        /// <summary>9230 → 9231 to both: i32 chaNum.</summary>
        [Handles(NetMsgType.NET_MSG_TRADE_LOCK)]
        private void OnTradeLock(byte[] p)
        {
            if (trade == null || trade.Lock) return;
            trade.Lock = true;
            TradeBoth(NetMsgType.NET_MSG_TRADE_LOCK_TAR, new Pw().I32(ch.ChaNum), $"trade lock '{ch.Name}'");
        }

        /// <summary>9232 → 9233 to both: i32 chaNum, i32 0; both sides agreed → the money and the items change
        /// hands (each side's 9128 and bag), then 9234 to both.</summary>
        [Handles(NetMsgType.NET_MSG_TRADE_AGREE)]
        private void OnTradeAgree(byte[] p)
        {
            if (trade == null || !trade.Lock || !trade.Other.trade.Lock || trade.Agree) return;
            trade.Agree = true;
            TradeBoth(NetMsgType.NET_MSG_TRADE_AGREE_TAR, new Pw().I32(ch.ChaNum).I32(TradeOk), $"trade agree '{ch.Name}'");
            Session o = trade.Other;
            if (!o.trade.Agree) return;
            long mine = Math.Min(trade.Money, ch.Money), theirs = Math.Min(o.trade.Money, o.ch.Money);
            ch.Money += (int)(theirs - mine);
            o.ch.Money += (int)(mine - theirs);
            TradeItems(this, o);
            trade = null;
            o.trade = null;
            Store.Save();
            foreach (Session s in new[] { this, o })
            {
                s.SendMoney();
                s.Send(NetMsgType.NET_MSG_TRADE_COMPLETE_TAR, new Pw(), "trade done");
            }
        }

        /// <summary>9235 → 9236 i32 0 (normal) to this side, 1 (the other cancelled) to the other.</summary>
        [Handles(NetMsgType.NET_MSG_TRADE_CANCEL)]
        private void OnTradeCancel(byte[] p) => TradeCancelBoth("trade cancelled");

        private void TradeCancelBoth(string note)
        {
            if (trade == null) return;
            Session o = trade.Other;
            trade = null;
            o.trade = null;
            Send(NetMsgType.NET_MSG_TRADE_CANCEL_TAR, new Pw().I32(0), note);
            o.Send(NetMsgType.NET_MSG_TRADE_CANCEL_TAR, new Pw().I32(1), note);
        }

        /// <summary>Each side's offered items go into the other's bag (an item the other has no room for stays).</summary>
        private static void TradeItems(Session a, Session b)
        {
            foreach (var (from, to) in new[] { (a, b), (b, a) })
                foreach (long guid in from.trade.Items.Where(g => g != 0))
                {
                    HeldItem it = from.Find(guid);
                    if (it != null && to.Give(it.Mid, it.Sid, it.Count)) from.Spend(it, it.Count);
                }
            a.SendItems("after trade");
            b.SendItems("after trade");
        }
    }
}
