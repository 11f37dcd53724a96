using System;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// The ep1 messages outside the world's own dispatch: routes the envelope (9778) and the ep1
    /// raw messages to their readers, sends the card requests, and says the results to the player.
    /// </summary>
    public static class Ep1Protocol
    {
        /// <summary>Game-text keys of the event move-map results, indexed by result code.</summary>
        public static readonly string[] MoveMapKeys = { };

        static PacketHandler hooked;

        /// <summary>Hooks the packet handler once; a new handler instance is hooked and the old
        /// one let go, so no message is read twice.</summary>
        public static void EnsureListening()
        {
            var ph = PacketHandler.Instance;
            if (ph == null || ph == hooked) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = ph;
            ph.OnPacketReceived += OnPacket;
        }

        public static void OnJoinedWorld() => EnsureListening();

        static void OnPacket(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_EP1_ENVELOPE_SC: Ep1Envelope.Handle(p); return;
                case NetMsgType.NET_MSG_EP1_CARD_STATE: Ep1CardState.Read(p); return;
                case NetMsgType.NET_MSG_EP1_LOOK_BRD: Ep1CardState.ReadLookBrd(p); Ep1Overhead.OnLookChanged(p); return;
                case NetMsgType.NET_MSG_EP1_COLOR_NAME_STATE: Ep1CardState.ReadColorState(p); return;
                case NetMsgType.NET_MSG_EP1_EMOTICON_BRD: Ep1QuickSlots.OnEmoticonBrd(p); return;
                case NetMsgType.NET_MSG_NPCSHOP_EX_LIST:
                case NetMsgType.NET_MSG_NPCSHOP_EX_PURCHASE_FB: Ep1NpcShopExWindow.Handle(msgType, p); return;
                case NetMsgType.NET_MSG_ITEM_EXCHANGE_LIST:
                case NetMsgType.NET_MSG_ITEM_EXCHANGE_TRADE_FB: Ep1ItemExchangeWindow.Handle(msgType, p); return;
                case NetMsgType.NET_MSG_PMARKET_ITEM_SEARCH_RESULT: Ep1ItemSearchWindow.Handle(p); return;
                // 9851/9853/9854: the item bank's list row, take result and taken slot.
                case NetMsgType.NET_MSG_TITLE_SELECT:
                case NetMsgType.NET_MSG_TITLE_CHANGE_BRD:
                case NetMsgType.NET_MSG_ITEMBANK_DEL: Ep1ItemBankWindow.Handle(msgType, p); return;
                case NetMsgType.NET_MSG_EP1_REBUILD_RESULT:
                case NetMsgType.NET_MSG_EP1_REBUILD_MOVE_ITEM:
                case NetMsgType.NET_MSG_EP1_REBUILD_COST_MONEY:
                case NetMsgType.NET_MSG_EP1_REBUILD_INPUT_MONEY:
                case NetMsgType.NET_MSG_EP1_REBUILD_MOVE_SEAL:
                case NetMsgType.NET_MSG_EP1_REMODEL_CARD_OPEN: Ep1RebuildWindow.Handle(msgType, p); return;
                default: Ep1Progress.HandleRaw(msgType, p); return;
            }
        }

        // ---- what the player is told ----

        /// <summary>A result: on screen and in chat, green when it went through, red when not.</summary>
        public static void Say(string text, bool ok = false)
        {
            if (string.IsNullOrEmpty(text)) return;
            var hud = RanHudMobile.Instance;
            if (hud == null) { Debug.Log("[ep1] " + text); return; }
            hud.AddChatLine("<color=" + (ok ? "#7CE08A" : "#FF7A6A") + ">" + text + "</color>", RanChatType.No);
            hud.ShowNotice(text);
        }

        /// <summary>A notice line in chat only.</summary>
        public static void Line(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (RanChatManager.Instance != null) RanChatManager.Instance.LocalSystem(text);
            else Debug.Log("[ep1] " + text);
        }

        /// <summary>The game text of a result code (keys[code]), else the general result line.</summary>
        public static string FbText(string[] keys, int code)
        {
            if (keys != null && code >= 0 && code < keys.Length && !string.IsNullOrEmpty(keys[code])
                && RanGameText.GetOrNull(keys[code]) is string text)
                return text;
            return Tr.Pick("ทำรายการไม่สำเร็จ (รหัส " + code + ")", "The request did not go through (code " + code + ")");
        }

        // ---- card requests: raw messages, field widths as the server's own reports carry them ----

        public static void SendChangeSchool(int school) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_CHANGE_SCHOOL, Ep1Wire.W().U16(school));
        public static void SendChangeScale(float scale) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_CHANGE_SCALE, Ep1Wire.W().F32(scale));
        public static void SendColorName(int color) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_COLOR_NAME, Ep1Wire.W().U16(color));
        public static void SendKillFeed(int style) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_KILL_FEED, Ep1Wire.W().U8(style));
        public static void SendLockEnable(string pin, string again) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_EQUIP_LOCK_ENABLE, Ep1Wire.W().Str32(pin).Str32(again));
        public static void SendLockInput(string pin) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_EQUIP_LOCK_INPUT, Ep1Wire.W().Str32(pin));
        public static void SendLockRecover() => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_EQUIP_LOCK_RECOVER, Array.Empty<byte>());
        public static void SendItemTransfer(long from, long to) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_ITEM_TRANSFER, Ep1Wire.W().I64(from).I64(to));
        public static void SendRvCard(long card, long target) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_RV_CARD, Ep1Wire.W().I64(card).I64(target));
        public static void SendNonDropCard(long card, long target) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_NONDROP_CARD, Ep1Wire.W().I64(card).I64(target));
        public static void SendMysteryUnlock(long card, long box) => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_MYSTERY_UNLOCK, Ep1Wire.W().I64(card).I64(box));
        public static void SendGacha() => Ep1Wire.Send(NetMsgType.NET_MSG_EP1_GACHA, Array.Empty<byte>());
        /// <summary>Trade requests refused (1) or accepted (0).</summary>
        public static void SendDisTrade(bool refuse) => Ep1Wire.Send(NetMsgType.NET_MSG_DISTRADE_REQ, Ep1Wire.W().I32(refuse ? 1 : 0));
    }
}
