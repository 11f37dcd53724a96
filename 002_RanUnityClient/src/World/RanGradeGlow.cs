using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World.CharEffects;
using UnityEngine;

namespace RanUnityClient.World
{
    // Item-grade enchant glow, driven from the grades a character already
    // carries — the suit it wears, the blade in its hand — so it needs
    // no packet of its own. The tables cost nothing while every grade is 0;
    // Remember holds a remote character's grades between two packets.
    public static class RanGradeGlow
    {
        // cha_num -> grades, kept only while some grade is on.
        static readonly Dictionary<int, GradePack> remembered =
            new Dictionary<int, GradePack>();

        /// <summary>
        /// One byte per grade. 0 means no glow for that part.
        /// </summary>
        public struct GradePack
        {
            public byte Weapon;
            public byte Upper, Lower, Hand, Foot;

            public bool Any => Weapon > 0 || Upper > 0 || Lower > 0
                || Hand > 0 || Foot > 0;

            /// <summary>The grades of the suit and blade on me now.</summary>
            public static GradePack FromGameSession()
            {
                return new GradePack
                {
                    Weapon = GradeOf(GameSession.HandSlot(5)),
                    Upper = GradeOf(1), Lower = GradeOf(2),
                    Hand = GradeOf(3), Foot = GradeOf(4),
                };
            }

            static byte GradeOf(int slot)
            {
                // An item in the fashion slot takes the place of the worn item's grade.
                if (GameSession.FashionAt(slot).Item1 > 0)
                    return (byte)Mathf.Clamp(GameSession.FashionGradeAt(slot), 0, 255);
                var worn = GameSession.WornAt(slot);
                if (worn.MainId <= 0) return 0;
                return (byte)Mathf.Clamp(RanItemCustom.GetGrade(worn, 0, null), 0, 255);
            }

            /// <summary>The weapon grade at byte <paramref name="at"/> of a
            /// character record; Upper/Lower/Hand/Foot sit at +1..+4.</summary>
            public static GradePack Read(byte[] payload, int at)
            {
                var g = new GradePack();
                // A null payload or negative offset yields all zeros, which means no glow.
                if (payload == null || at < 0) return g;
                // The weapon is read whenever its byte fits. The four suit grades are read only if
                // all four fit, and otherwise stay 0.
                if (payload.Length >= at + 1) g.Weapon = payload[at];
                if (payload.Length >= at + 5)
                {
                    g.Upper = payload[at + 1];
                    g.Lower = payload[at + 2];
                    g.Hand = payload[at + 3];
                    g.Foot = payload[at + 4];
                }
                return g;
            }
        }

        public static void Remember(int chaNum, GradePack g)
        {
            // All-zero grades remove the entry, so the table holds only characters with some glow.
            if (g.Any) remembered[chaNum] = g;
            else remembered.Remove(chaNum);
        }

        public static GradePack GradesOf(int chaNum)
        {
            // An unknown character reads as all zeros.
            return remembered.TryGetValue(chaNum, out var g) ? g : default;
        }

        public static void Forget(int chaNum) => remembered.Remove(chaNum);

        /// <summary>Turn `characterRoot`'s own state up to these grades — the
        /// suit onto CharEffectState.Upper, the blade onto Weapon.</summary>
        public static void Attach(GameObject characterRoot, GradePack grades)
        {
            if (characterRoot == null) return;
            Debug.Log($"[grade] attach root={characterRoot.name} weapon=+{grades.Weapon} " +
                $"upper=+{grades.Upper} lower=+{grades.Lower} hand=+{grades.Hand} foot=+{grades.Foot}");
            var s = RanCharEffectState.Of(characterRoot);
            s.Weapon = grades.Weapon;
            s.Upper = grades.Upper; s.Lower = grades.Lower;
            s.Hand = grades.Hand; s.Foot = grades.Foot;
            // Refresh runs once, after all five grades have been written.
            RanCharEffectChain.Refresh(characterRoot);
        }
    }
}
