/*
 * Holds the local character's card state in static fields, plus a cache of other characters' looks
 * keyed by character number, all filled by three server packet readers. Read replaces every field
 * from a full status block and empties the look cache. ReadLookBrd caches one character's look and
 * copies it into the own fields when the number matches the session's character. ReadColorState
 * touches only the colour fields. Each reader decodes all fields before assigning any, so a
 * truncated packet leaves the state as it was, and each successful read raises Changed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Character card state: name colour, scale, kill feed, food slots, locks and gacha
    /// promise, plus the looks of other characters.
    /// </summary>
    public static class Ep1CardState
    {
        public static bool ColorOn;
        public static int Color;
        public static long ColorUntilUnix;
        public static float Scale = 1f;
        public static int KillFeed;
        public static bool LockEnabled;
        public static bool LockStatus;
        public static int GachaPromise;
        /// <summary>
        /// One bit per food slot, starting at slot 14 for bit 0, so the default 3 opens slots 14
        /// and 15.
        /// </summary>
        public static int FoodMask = 3;

        public static event Action Changed;

        internal static void RaiseChanged() => Changed?.Invoke();

        public static bool TryGetLook(int chaNum, out Look look)
            => looks.TryGetValue(chaNum, out look);

        /// <summary>
        /// Only a food slot is tested against the mask: slot 15 checks bit 1, and with FoodMask 3
        /// that gives 3 &amp; 2 = 2, so the slot is open.
        /// </summary>
        public static bool IsFoodSlotOpen(int slot)
            => World.RanBuffClient.IsFoodSlot(slot) && (FoodMask & (1 << (slot - 14))) != 0;

        // 9660 — status block.
        internal static void Read(byte[] p)
        {
            var r = new Ep1Wire.Reader(p);
            float scale = r.F32();
            bool on = r.Bool();
            int color = r.U16();
            long until = r.I64();
            int feed = r.U8();
            int food = r.U8();
            bool lockOn = r.Bool();
            bool lockSt = r.Bool();
            int gacha = r.U16();
            // All fields are decoded first, so a short packet is logged and leaves every field
            // unchanged.
            if (r.Short)
            {
                Debug.LogWarning($"[ep1] 9660 สั้นเกิน len={p?.Length ?? 0}");
                return;
            }
            Scale = scale;
            ColorOn = on;
            Color = color;
            ColorUntilUnix = until;
            KillFeed = feed;
            FoodMask = food;
            LockEnabled = lockOn;
            LockStatus = lockSt;
            GachaPromise = gacha;
            // A full status block drops every cached look, so other characters' looks are rebuilt
            // only from later look broadcasts.
            looks.Clear();
            RaiseChanged();
        }

        /// <summary>
        /// Immutable snapshot of one character's scale, colour and kill feed, as stored in the look
        /// cache.
        /// </summary>
        public readonly struct Look
        {
            public readonly float Scale;
            public readonly int Color;
            public readonly int KillFeed;
            public Look(float scale, int color, int killFeed)
            { Scale = scale; Color = color; KillFeed = killFeed; }
        }

        private static readonly Dictionary<int, Look> looks = new Dictionary<int, Look>();

        // A character's look changed.
        internal static void ReadLookBrd(byte[] p)
        {
            var r = new Ep1Wire.Reader(p);
            int cha = r.I32();
            float scale = r.F32();
            int color = r.U16();
            int feed = r.U8();
            if (r.Short) return;
            looks[cha] = new Look(scale, color, feed);
            // For the own character the colour switch is derived from the colour, so colour 0
            // turns it off, unlike Read, which takes an explicit flag.
            if (cha == Network.GameSession.ChaNum)
            {
                Scale = scale;
                Color = color;
                ColorOn = color != 0;
                KillFeed = feed;
            }
            RaiseChanged();
        }

        // Name colour state; switched off means it expired.
        internal static void ReadColorState(byte[] p)
        {
            var r = new Ep1Wire.Reader(p);
            bool on = r.Bool();
            int color = r.U16();
            long until = r.I64();
            if (r.Short) return;
            ColorOn = on;
            Color = color;
            ColorUntilUnix = until;
            // When the colour is switched off, an expiry line is printed from game text, with a
            // built-in fallback if that key is missing.
            if (!on)
                Ep1Protocol.Line(World.RanGameText.GetOrNull("EMFB_CHANGE_COLOR_NAME_END")
                                 ?? Tr.Pick("สีชื่อหมดอายุแล้ว", "Name colour expired"));
            RaiseChanged();
        }
    }
}
