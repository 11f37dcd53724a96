/*
 * Keeps the emote bar (6 slots) and the action bar (12 slots) as arrays of item bindings that the
 * server fills. A Set call only sends a request: the slot changes when the server answers with a
 * state envelope through HandleEnvelope. A Clear call sends its request and also empties the slot
 * locally at once. Using a slot looks up the bound main and sub id in the session bag and sends
 * the first usable copy's guid, either as an emoticon message or as an item use. Changed fires
 * after each local change to the arrays.
 */
using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// The emote bar and the action bar — server-restored slots, each bound to a bag item
    /// by main and sub id.
    /// </summary>
    public static class Ep1QuickSlots
    {
        public const ushort EmoteSet   = 6685, EmoteClear   = 6686, EmoteState   = 6687;
        public const ushort ActionSet  = 3331, ActionClear  = 3332, ActionState  = 3333;
        public const int EmoteSlots = 6, ActionSlots = 12;

        public struct Slot
        {
            public int Act, Mid, Sid;
            /// <summary>
            /// A slot counts as unbound when its kind is 0 or its main id holds the 0xFFFF sentinel
            /// that NewSlots and the clear calls write.
            /// </summary>
            public bool Empty => Act == 0 || Mid == 0xFFFF;
        }

        public static readonly Slot[] Emote  = NewSlots(EmoteSlots);
        public static readonly Slot[] Action = NewSlots(ActionSlots);

        public static event System.Action Changed;

        private static Slot[] NewSlots(int n)
        {
            var a = new Slot[n];
            // Every slot starts unbound: kind 0 and both ids 0xFFFF.
            for (int i = 0; i < n; i++) a[i] = new Slot { Act = 0, Mid = 0xFFFF, Sid = 0xFFFF };
            return a;
        }

        public static void Clear()
        {
            // Resets both bars locally without telling the server, then fires Changed once.
            for (int i = 0; i < EmoteSlots; i++) Emote[i] = new Slot { Act = 0, Mid = 0xFFFF, Sid = 0xFFFF };
            for (int i = 0; i < ActionSlots; i++) Action[i] = new Slot { Act = 0, Mid = 0xFFFF, Sid = 0xFFFF };
            Changed?.Invoke();
        }

        public const int ActNone = 0, ActDrug = 1;   // the kind of one-key binding

        /// <summary>Action-bar fit: item types 2, 4, 51 and 35.</summary>
        public static bool FitsAction(World.RanItemTable.Item d)
            => d != null && (d.TypeId == 2 || d.TypeId == 4 || d.TypeId == 51 || d.TypeId == 35);

        /// <summary>Emote fit: item type -1912.</summary>
        public static bool FitsEmote(World.RanItemTable.Item d)
            => d != null && d.TypeId == -1912;

        /// <summary>
        /// Sends the slot, the constant 1 and the item guid, but leaves Emote untouched; the
        /// binding appears only when an EmoteState envelope comes back.
        /// </summary>
        public static void SetEmote(int slot, GameSession.OwnedItem it)
        {
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(EmoteSet, w.U16(slot).U16(1).I64(it.Guid).Bytes());
        }

        public static void ClearEmote(int slot)
        {
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(EmoteClear, w.U16(slot).Bytes());
            // The slot is emptied without waiting for a reply; slot must be 0 to 5 or the array
            // index throws after the message has already been sent.
            Emote[slot] = new Slot { Act = 0, Mid = 0xFFFF, Sid = 0xFFFF };
            Changed?.Invoke();
        }

        /// <summary>
        /// Same layout as SetEmote under the action-bar id; Action updates only from a later
        /// ActionState envelope.
        /// </summary>
        public static void SetAction(int slot, GameSession.OwnedItem it)
        {
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(ActionSet, w.U16(slot).U16(1).I64(it.Guid).Bytes());
        }

        public static void ClearAction(int slot)
        {
            using (var w = Ep1Wire.W())
                Ep1Wire.SendEnvelope(ActionClear, w.U16(slot).Bytes());
            // Local reset as in ClearEmote; slot must be 0 to 11.
            Action[slot] = new Slot { Act = 0, Mid = 0xFFFF, Sid = 0xFFFF };
            Changed?.Invoke();
        }

        /// <summary>The first bag copy of an item (same mid+sid) that has a count and a guid.</summary>
        public static GameSession.OwnedItem FindInBag(int mid, int sid)
        {
            foreach (var it in GameSession.Bag)
                if (it.MainId == mid && it.SubId == sid && it.Count > 0 && it.Guid != 0)
                    return it;
            return default;
        }

        /// <summary>How many of this item the bag holds.</summary>
        public static int CountInBag(int mid, int sid)
        {
            int n = 0;
            foreach (var it in GameSession.Bag)
                if (it.MainId == mid && it.SubId == sid) n += Math.Max(0, it.Count);
            return n;
        }

        /// <summary>Fire an emote bar slot, carrying the held item's guid.</summary>
        public static void UseEmote(int slot)
        {
            // Out-of-range and unbound slots are ignored without a message.
            if (slot < 0 || slot >= EmoteSlots || Emote[slot].Empty) return;
            var it = FindInBag(Emote[slot].Mid, Emote[slot].Sid);
            // No copy with a count and a guid: the player gets a notice and nothing is sent.
            if (it.Guid == 0)
            {
                Ep1Protocol.Say(World.RanGameText.GetOrNull("EMREQ_EMOTICONSUMABLE_FB_NOITEM")
                                ?? Tr.Pick("ไม่มีอีโมจินี้ในกระเป๋า", "You have none of this emoticon"),
                                false);
                return;
            }
            using (var w = Ep1Wire.W())
                Ep1Wire.Send(Network.NetMsgType.NET_MSG_EP1_EMOTICON, w.I64(it.Guid).Bytes());
        }

        /// <summary>Use an action-bar slot: the held copy is used as an item.</summary>
        public static void UseAction(int slot)
        {
            if (slot < 0 || slot >= ActionSlots || Action[slot].Empty) return;
            var it = FindInBag(Action[slot].Mid, Action[slot].Sid);
            if (it.Guid == 0) { Ep1Protocol.Say(Tr.Pick("ไม่มีไอเทมนี้ในกระเป๋า", "You have none of this item"), false); return; }
            // If WorldNet has no instance, the null-conditional call sends nothing and no notice
            // is shown.
            World.WorldNet.Instance?.SendUseItem(it.MainId, it.SubId, it.Guid);
        }

        /// <summary>A slot binding restored by the server.</summary>
        internal static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            // Other ids return false so the caller can offer the envelope elsewhere; a matched id
            // returns true even when the body is short.
            if (id != ActionState && id != EmoteState) return false;
            // Five U16 fields in wire order: slot, kind, an unused field, main id, sub id.
            int slot = r.U16(), act = r.U16(), _ki = r.U16(), mid = r.U16(), sid = r.U16();
            if (r.Short) return true;
            var sa = id == EmoteState ? Emote : Action;
            // A slot index outside the chosen bar is dropped, but Changed still fires.
            if (slot >= 0 && slot < sa.Length)
                sa[slot] = new Slot { Act = act, Mid = mid, Sid = sid };
            Changed?.Invoke();
            return true;
        }

        // An emoticon another player fired: their name bubble shows it.
        internal static void OnEmoticonBrd(byte[] p)
        {
            var r = new Ep1Wire.Reader(p);
            // Wire order is character, item, flags, position x, y, z, then the emoticon id; a
            // short packet shows nothing.
            int cha = r.I32(), item = r.I32(), flags = r.I32();
            float x = r.F32(), y = r.F32(), z = r.F32();
            int emoticon = r.U16();
            if (r.Short) return;
            Ep1Overhead.ShowEmoticon(cha, item, flags, new Vector3(x, y, z), emoticon);
        }
    }
}
