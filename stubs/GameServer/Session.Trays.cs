// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Trays.cs: the HUD's potion tray (envelopes 3331 set, 3332 clear, 3333 a slot's state) and emote tray (6685,
// 6686, 6687), kept with the character and sent again on coming into the world, and the emoticon items played from
// the tray or the bag (9678 → 9679 to the character and those near).
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Character
    {
        public List<int[]> ActionTray { get; set; } = new List<int[]>();   // [slot, mid, sid]
        public List<int[]> EmoteTray { get; set; } = new List<int[]>();
    }

    public sealed partial class Session
    {
        private const ushort ActionSet = 3331, ActionClear = 3332, ActionState = 3333, EmoteSet = 6685, EmoteClear = 6686, EmoteState = 6687;
        private const int ActionSlots = 12, EmoteSlots = 6;

        /// <summary>What goes in a tray (Ep1QuickSlots.FitsAction / FitsEmote): drugs, recalls, waypoint and pet cards; emoticons.</summary>
        private static bool Fits(bool emote, int typeId) => emote ? typeId == TypeEmoticon : typeId is 2 or 4 or 51 or 35;

        /// <summary>A slot's state as HandleEnvelope reads it: u16 slot, act (1 bound), 0, mid, sid.</summary>
        private void SendTraySlot(bool emote, int[] s) =>
            Envelope(emote ? EmoteState : ActionState, new Pw().U16(s[0]).U16(1).U16(0).U16(s[1]).U16(s[2]), $"{(emote ? "emote" : "potion")} slot {s[0]}: {s[1]}/{s[2]}");

        [OnEnterWorld]
        private void TraysOnEnter()
        {
            foreach (var s in ch.ActionTray) SendTraySlot(false, s);
            foreach (var s in ch.EmoteTray) SendTraySlot(true, s);
        }

        /// <summary>3331 / 6685: u16 slot, u16 act, i64 guid. A bag item that fits the tray is bound to the slot by its
        /// ids and the slot's state goes back; anything else is not bound (no answer: the slot stays empty).</summary>
        [Envelope(ActionSet)]
        [Envelope(EmoteSet)]
        private void OnTraySet(byte[] p)
        {
            var r = new Pr(p);
            bool emote = r.U16() == EmoteSet;
            int slot = r.U16();
            r.U16();
            var it = BagItem(r.I64());
            var row = it == null ? null : ItemData.Get(it.Mid, it.Sid);
            var tray = emote ? ch.EmoteTray : ch.ActionTray;
            if (row == null || !Fits(emote, row.TypeId) || slot >= (emote ? EmoteSlots : ActionSlots))
            { Log($"   tray slot {slot}: nothing that fits"); return; }
            tray.RemoveAll(s => s[0] == slot);
            var bound = new[] { slot, row.MainId, row.SubId };
            tray.Add(bound);
            Store.Save();
            SendTraySlot(emote, bound);
        }

        /// <summary>3332 / 6686: u16 slot. The slot is emptied (the client clears it without an answer).</summary>
        [Envelope(ActionClear)]
        [Envelope(EmoteClear)]
        private void OnTrayClear(byte[] p)
        {
            var r = new Pr(p);
            bool emote = r.U16() == EmoteClear;
            int slot = r.U16();
            (emote ? ch.EmoteTray : ch.ActionTray).RemoveAll(s => s[0] == slot);
            Store.Save();
            Log($"   {(emote ? "emote" : "potion")} slot {slot} cleared");
        }

        /// <summary>9678: i64 guid of an emoticon item in the bag, played.</summary>
        [Handles(NetMsgType.NET_MSG_EP1_EMOTICON)]
        private void OnEmoticon(byte[] p)
        {
            var it = BagItem(new Pr(p).I64());
            if (it == null || ItemData.Get(it.Mid, it.Sid)?.TypeId != TypeEmoticon) { ItemAction(11, "no emoticon item"); return; }
            PlayEmoticon(it);
        }

        /// <summary>An emoticon item is used up: 9679 as OnEmoticonBrd reads it (i32 chaNum, i32 mid, i32 sid, f32 x, y, z,
        /// u16 0) to the character and those near, who show it over the character's head; then the bag.</summary>
        private void PlayEmoticon(HeldItem it)
        {
            int mid = it.Mid, sid = it.Sid;
            Spend(it);
            Store.Save();
            var brd = new Pw().I32(ch.ChaNum).I32(mid).I32(sid).F32(ch.X).F32(ch.Y).F32(ch.Z).U16(0);
            Send(NetMsgType.NET_MSG_EP1_EMOTICON_BRD, brd, $"emoticon {mid}/{sid}");
            foreach (var other in Others) other.Send(NetMsgType.NET_MSG_EP1_EMOTICON_BRD, brd, $"'{ch.Name}' shows emoticon {mid}/{sid}");
            SendItems("after the emoticon");
        }
    }
}
