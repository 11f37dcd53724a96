// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Hud.cs: the HUD's and the options' small requests: the bonus-time gauge (9582), the MMR badge (env 7028),
// the "refuse trade" option (9706), the idle/peace stance (env 3035), an item shown in chat (IREQ → ITEM chips, 9980),
// the arm swap of the Extreme classes (9986) and the recovery of the exp lost by a fall (9586-9588); with the GM's event
// rates (EVENT_RATE_INFO) the exp gained is scaled by.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Character
    {
        public bool MmrBadge { get; set; }
        public bool RefuseTrade { get; set; }
        public bool UseArmSub { get; set; }
        /// <summary>The exp the last fall took, that can be bought back.</summary>
        public long LostExp { get; set; }
    }

    public sealed partial class Session
    {
        // ---- bonus time --------------------------------------------------------------------------

        /// <summary>Each hour of play (the account's play time) earns ten minutes of buster: exp and items x1.5,
        /// for the levels 1-300.</summary>
        private const int BonusPlaySeconds = 3600, BonusBusterSeconds = 600, BonusMinLevel = 1, BonusMaxLevel = 300;
        private const float BonusGain = 1.5f;

        /// <summary>The account's play time in seconds, this stay in the world counted in.</summary>
        private long PlaySecondsNow => account.GameTimeMinutes * 60L + account.GameTimeSeconds
                                     + (inWorld ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - worldSince : 0);

        /// <summary>The bonus time now: state (0 none, 1 play counts toward the buster, 2 buster running) and the seconds
        /// left of that phase.</summary>
        private (int state, int remain) BonusNow()
        {
            if (ch.Level < BonusMinLevel || ch.Level > BonusMaxLevel) return (0, 0);
            int t = (int)(PlaySecondsNow % (BonusPlaySeconds + BonusBusterSeconds));
            return t < BonusPlaySeconds ? (1, BonusPlaySeconds - t) : (2, BonusPlaySeconds + BonusBusterSeconds - t);
        }

        /// <summary>9582 (empty) → 9581 as HandleBonus reads it: u8 state, i32 min level, max level, play seconds, buster
        /// seconds, f32 exp gain, item gain, i32 seconds left.</summary>
        [Handles(NetMsgType.NET_MSG_BONUS_TIME_REQ)]
        private void OnBonusTime(byte[] p)
        {
            var (state, remain) = BonusNow();
            Send(NetMsgType.NET_MSG_BONUS_TIME_INFO, new Pw().U8(state).I32(BonusMinLevel).I32(BonusMaxLevel).I32(BonusPlaySeconds)
                .I32(BonusBusterSeconds).F32(BonusGain).F32(BonusGain).I32(remain), $"bonus time: state {state}, {remain} s left");
        }

        // ---- event rates (the GM's /eventexp, /eventitem, /eventmoney, /eventoff) ----------------------

        public static float EventExp = 1f, EventItem = 1f, EventMoney = 1f;

        /// <summary>What the exp of a kill is multiplied by: the GM's event rate and, while it runs, the buster.</summary>
        private float ExpScale => EventExp * (BonusNow().state == 2 ? BonusGain : 1f);

        /// <summary>EVENT_RATE_INFO as HandleRates reads it: f32 exp, item, money, i32 seconds left (0: no end), i32 total,
        /// u8 name length, UTF-8 name.</summary>
        private static Pw EventRates()
        {
            byte[] name = Encoding.UTF8.GetBytes(EventExp == 1f && EventItem == 1f && EventMoney == 1f ? "" : "GM event");
            return new Pw().F32(EventExp).F32(EventItem).F32(EventMoney).I32(0).I32(0).U8(name.Length).Raw(name);
        }

        [OnEnterWorld]
        private void SendEventRates() => Send(NetMsgType.NET_MSG_EVENT_RATE_INFO, EventRates(), $"event rates x{EventExp}/x{EventItem}/x{EventMoney}");

        // ---- MMR badge ------------------------------------------------------------------------------

        /// <summary>Env 7028 i32 on → 7029 i32 on to the sender, 7030 (i32 chaNum, i32 on) to the others who see it.</summary>
        [Envelope(7028)]
        private void OnMmrBadge(byte[] p)
        {
            var r = new Pr(p, 2);
            ch.MmrBadge = r.I32() != 0;
            Store.Save();
            Envelope(7029, new Pw().I32(ch.MmrBadge ? 1 : 0), $"MMR badge {(ch.MmrBadge ? "shown" : "hidden")}");
            foreach (var s in Others)
                s.Envelope(7030, new Pw().I32(ch.ChaNum).I32(ch.MmrBadge ? 1 : 0), $"'{ch.Name}' MMR badge {(ch.MmrBadge ? "on" : "off")}");
        }

        [OnEnterWorld]
        private void MmrBadgeOnEnter()
        {
            if (ch.MmrBadge) Envelope(7029, new Pw().I32(1), "MMR badge shown");
            foreach (var s in Others)
            {
                if (s.ch.MmrBadge) Envelope(7030, new Pw().I32(s.ch.ChaNum).I32(1), $"'{s.ch.Name}' MMR badge on");
                if (ch.MmrBadge) s.Envelope(7030, new Pw().I32(ch.ChaNum).I32(1), $"'{ch.Name}' MMR badge on");
            }
        }

        // ---- refuse trade ---------------------------------------------------------------------------

        /// <summary>9706 i32 refuse (1) or allow (0): kept; a trade asked of it is refused at once (RefusesTrade).</summary>
        [Handles(NetMsgType.NET_MSG_DISTRADE_REQ)]
        private void OnDisTrade(byte[] p)
        {
            ch.RefuseTrade = new Pr(p).I32() != 0;
            Store.Save();
            Log($"   '{ch.Name}' {(ch.RefuseTrade ? "refuses" : "takes")} trades");
        }

        /// <summary>Called by OnTradeRequest: when the one asked refuses trades, the asker gets the refusal (9223 cancel)
        /// and the one asked is not asked.</summary>
        private bool RefusesTrade(Session t)
        {
            if (t == null || !t.ch.RefuseTrade) return false;
            Send(NetMsgType.NET_MSG_TRADE_FB, new Pw().I32(t.ch.ChaNum).I32(TradeCancel).Str16(t.ch.Name), $"trade: '{t.ch.Name}' refuses trades");
            return true;
        }

        // ---- idle and peace stance ------------------------------------------------------------------

        private uint actState;

        /// <summary>Env 3035 u32 state (4 peace, 0 none) → env 3037 (u32 chaNum, u32 state) to the others who see it;
        /// those who come later get it at their entry.</summary>
        [Envelope(3035)]
        private void OnActState(byte[] p)
        {
            actState = new Pr(p, 2).U32();
            foreach (var s in Others) s.Envelope(3037, new Pw().I32(ch.ChaNum).I32((int)actState), $"'{ch.Name}' stance {actState}");
        }

        [OnEnterWorld]
        private void ActStateOnEnter()
        {
            foreach (var s in Others.Where(s => s.actState != 0))
                Envelope(3037, new Pw().I32(s.ch.ChaNum).I32((int)s.actState), $"'{s.ch.Name}' stance {s.actState}");
        }

        // ---- an item shown in chat ------------------------------------------------------------------

        private const int ShareHours = 2;
        /// <summary>The items shown in chat: the share's number → its item record (as it was then) and when it was made.</summary>
        private static readonly Dictionary<int, (byte[] record, DateTime at)> Shares = new Dictionary<int, (byte[], DateTime)>();
        private static int nextShare = 1;

        /// <summary>Called by OnChat: each "\x01IREQ:guid\x01" of an item the speaker holds becomes "\x01ITEM:share:name\x01",
        /// its record kept for ShareHours; an IREQ of an item not held is dropped.</summary>
        private string LinkShares(string text)
        {
            var sb = new StringBuilder();
            int at = 0;
            for (int open; (open = text.IndexOf("\x01IREQ:", at, StringComparison.Ordinal)) >= 0;)
            {
                int close = text.IndexOf('\x01', open + 6);
                if (close < 0) break;
                sb.Append(text, at, open - at);
                at = close + 1;
                var it = long.TryParse(text.AsSpan(open + 6, close - open - 6), out long guid) ? Find(guid) : null;
                if (it == null) { Log($"   share of {text.Substring(open + 6, close - open - 6)}: no such item"); continue; }
                var w = new Pw();
                Record(w, it);
                int id = nextShare++;
                Shares[id] = (w.ToArray(), DateTime.UtcNow);
                sb.Append($"\x01ITEM:{id}:{ItemData.Get(it.Mid, it.Sid)?.Name ?? $"{it.Mid}/{it.Sid}"}\x01");
                Log($"   share {id}: '{ch.Name}''s {it.Mid}/{it.Sid}");
            }
            return sb.Append(text, at, text.Length - at).ToString();
        }

        /// <summary>9980 i32 share → 9981 i32 share + the item record; the id alone once the share is gone (older than ShareHours).</summary>
        [Handles(NetMsgType.NET_MSG_ITEM_SHARE_REQ)]
        private void OnItemShare(byte[] p)
        {
            int id = new Pr(p).I32();
            foreach (var old in Shares.Where(s => DateTime.UtcNow - s.Value.at > TimeSpan.FromHours(ShareHours)).ToList()) Shares.Remove(old.Key);
            var w = new Pw().I32(id);
            if (Shares.TryGetValue(id, out var s)) w.Raw(s.record);
            Send(NetMsgType.NET_MSG_ITEM_SHARE_SC, w, Shares.ContainsKey(id) ? $"share {id}" : $"share {id}: gone");
        }

        // ---- arm swap -----------------------------------------------------------------------------

        /// <summary>9986 (empty) → 9987 u8 the set in use (1 the second), u8 refusal (0 done, 1 not an Extreme class: 4, 5).</summary>
        [Handles(NetMsgType.NET_MSG_REQ_SLOT_CHANGE)]
        private void OnArmSwap(byte[] p)
        {
            bool extreme = ch.Class == 4 || ch.Class == 5;
            if (extreme) { ch.UseArmSub = !ch.UseArmSub; Store.Save(); }
            Send(NetMsgType.NET_MSG_PUTON_CHANGE, new Pw().U8(ch.UseArmSub ? 1 : 0).U8(extreme ? 0 : 1),
                 extreme ? $"arm set {(ch.UseArmSub ? 2 : 1)}" : "arm swap refused: not an Extreme class");
        }

        // ---- exp recovery ---------------------------------------------------------------------------

        /// <summary>A fall takes a tenth of the exp of the level; each point of it costs this much to buy back.</summary>
        private const int FallExpShare = 10, RecoveryCostPerExp = 10;
        private const int RecoveryOk = 0, RecoveryNoMoney = 1, RecoveryNoExp = 2;

        /// <summary>Called by GoDown: the fall takes its share of the exp (kept as LostExp; the progress goes out at the revive).</summary>
        private void LoseExpOnFall()
        {
            ch.LostExp = ch.Exp / FallExpShare;
            ch.Exp -= ch.LostExp;
        }

        /// <summary>Called by OnResurrect: with exp lost, 9586 (i64 exp, i64 cost, i32 NPC 0) offers it back.</summary>
        private void OfferExpRecovery()
        {
            if (ch.LostExp > 0)
                Send(NetMsgType.NET_MSG_EXP_RECOVERY_NPC_INFO, new Pw().I64(ch.LostExp).I64(ch.LostExp * RecoveryCostPerExp).I32(0),
                     $"exp recovery: {ch.LostExp} for {ch.LostExp * RecoveryCostPerExp}");
        }

        /// <summary>9587 i32 NPC → 9588 u8 fb, i64 exp: 0 the exp back for the money (the progress and the money sent), 1 the
        /// purse short, 2 nothing lost.</summary>
        [Handles(NetMsgType.NET_MSG_EXP_RECOVERY_NPC_REQ)]
        private void OnExpRecovery(byte[] p)
        {
            long exp = ch.LostExp, cost = exp * RecoveryCostPerExp;
            int fb = exp <= 0 ? RecoveryNoExp : ch.Money < cost ? RecoveryNoMoney : RecoveryOk;
            Send(NetMsgType.NET_MSG_EXP_RECOVERY_NPC_FB, new Pw().U8(fb).I64(fb == RecoveryOk ? exp : 0), $"exp recovery: {fb}");
            if (fb != RecoveryOk) return;
            ch.Money -= (int)cost;
            ch.LostExp = 0;
            SendMoney();
            GainExp((int)exp);
        }
    }
}
