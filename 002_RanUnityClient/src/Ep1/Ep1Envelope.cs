/*
 * Unpacks one envelope payload. The first two bytes are read as a ushort message id, and the rest
 * is offered to a chain of handlers until one returns true. Each handler gets a fresh reader
 * starting at offset 2. Ids 4684 to 4691 are offered first to Ep1Progress, then to war, club-war
 * and other Ep7 handlers, registered extra handlers, the remaining Ep1 handlers, and finally the
 * two ids handled here. Only the war and Ep7 network handlers, the extra handlers and the local
 * cases raise Changed. An id that no handler claims is logged once.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.Ep1
{
    // ep1 — ข้อความรวมในซองเดียว 2 ไบต์แรกของซองคือ ep1Msg อ่านก่อนเสมอ
    // แล้วไล่ส่งให้ตัวจัดการแต่ละชุดตามลำดับ
    public static class Ep1Envelope
    {
        /// <summary>
        /// Returns true when it consumed the message; the reader arrives positioned just after the
        /// id.
        /// </summary>
        public delegate bool Handler(ushort id, ref Ep1Wire.Reader r);

        public const ushort UpdateContributionPoint = 4623;
        public const ushort EventMoveMapFb          = 4627;   // ย้ายฉาก
        public const ushort ReviveFb                = 3582;

        /// <summary>
        /// Last total reported by UpdateContributionPoint; the announced gain is the difference
        /// from this value.
        /// </summary>
        public static long ContributionPoint;
        public static event Action Changed;

        /// <summary>
        /// Ids already warned about, so each unknown id is logged only the first time it arrives.
        /// </summary>
        private static readonly HashSet<ushort> loggedUnknown = new HashSet<ushort>();
        private static readonly List<Handler> extra = new List<Handler>();

        /// <summary>
        /// Null and duplicate handlers are ignored; extras run in registration order, after
        /// Ep7FeatureState.
        /// </summary>
        public static void AddHandler(Handler h) { if (h != null && !extra.Contains(h)) extra.Add(h); }

        /// <summary>
        /// Updated only when Ep1War claims a message.
        /// </summary>
        public static int TyrannyState;

        public static void Handle(byte[] payload)
        {
            // A payload shorter than the two-byte id is dropped silently.
            if (payload == null || payload.Length < 2) return;
            // BitConverter reads in the platform's byte order.
            ushort ep1Msg = BitConverter.ToUInt16(payload, 0);
            var r = new Ep1Wire.Reader(payload, 2);

            // When Ep1Progress declines an id in this range, the id continues down the chain and
            // is offered to Ep1Progress again later.
            if (ep1Msg >= 4684 && ep1Msg <= 4691 && Ep1Progress.HandleEnvelope(ep1Msg, ref r))
                return;

            // A handler may have advanced the reader before declining, so every attempt starts
            // from a new reader at offset 2.
            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1War.Handle(ep1Msg, ref r))
            {
                // States 1, 2 and 3 are kept, and any other value, e.g. 0 or 5, is stored as 4.
                TyrannyState = Ep1War.Tyranny.State == 1 ? 1
                    : Ep1War.Tyranny.State == 2 ? 2
                    : Ep1War.Tyranny.State == 3 ? 3 : 4;
                Changed?.Invoke();
                return;
            }

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep7ClubWarNet.Handle(ep1Msg, ref r)) { Changed?.Invoke(); return; }
            r = new Ep1Wire.Reader(payload, 2);
            if (Ep7CdmNet.Handle(ep1Msg, ref r)) { Changed?.Invoke(); return; }
            r = new Ep1Wire.Reader(payload, 2);
            if (Ep7WoePbg.Handle(ep1Msg, ref r)) { Changed?.Invoke(); return; }
            r = new Ep1Wire.Reader(payload, 2);
            if (Ep7PkNet.Handle(ep1Msg, ref r)) { Changed?.Invoke(); return; }
            r = new Ep1Wire.Reader(payload, 2);
            // Ep7FeatureState ends the chain without raising Changed.
            if (Ep7FeatureState.HandleEnvelope(ep1Msg, ref r)) return;

            // The extra handlers each get their own fresh reader, and the first one to return true
            // stops the loop.
            foreach (var h in extra)
            {
                r = new Ep1Wire.Reader(payload, 2);
                if (h(ep1Msg, ref r)) { Changed?.Invoke(); return; }
            }

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1Progress.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1Ranking.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1ItemShop.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1ItemCards.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1QuickSlots.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1GmEffects.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1UserPanel.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1Gaps1.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            if (Ep1OddEvenWindow.HandleEnvelope(ep1Msg, ref r)) return;

            r = new Ep1Wire.Reader(payload, 2);
            switch (ep1Msg)
            {
            case UpdateContributionPoint:
            {
                // The gain is computed before the stored total is replaced. For example, a stored
                // 1,000 and a new 1,250 with flash set prints a gain of 250 and a total of 1,250.
                // An equal or lower value updates the total silently.
                long now = r.U32(); bool flash = r.Bool();
                long gained = now - ContributionPoint; ContributionPoint = now;
                if (flash && gained > 0) Ep1Protocol.Line(Tr.F("ได้รับแต้มคุณงามความดี {0} (รวม {1})", gained.ToString("N0"), now.ToString("N0")));
                break;
            }
            case EventMoveMapFb:
            {
                int fb = r.I32();
                // Feedback 2 shows nothing; any other code is turned into text through
                // MoveMapKeys.
                if (fb != 2) Ep1Protocol.Say(Ep1Protocol.FbText(Ep1Protocol.MoveMapKeys, fb));
                break;
            }
            default:
                // The set's Add returns false for an id already seen, which keeps the warning to
                // one per id.
                if (loggedUnknown.Add(ep1Msg))
                    Debug.LogWarning($"[ep1] 9778 ep1Msg={ep1Msg} ที่ตัวเกมไม่รู้จัก len={payload.Length - 2}");
                // Unknown ids return before Changed, so listeners hear only about handled
                // messages.
                return;
            }
            Changed?.Invoke();
        }
    }
}
