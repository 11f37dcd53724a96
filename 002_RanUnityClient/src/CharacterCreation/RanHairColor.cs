using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Packed R5G5B5 hair colours: 5 bits per channel, R = bits 10–14,
    /// G = 5–9, B = 0–4. A value of zero means the hair is untinted.
    /// </summary>
    public static class RanHairColor
    {
        public const int MaxChannel = 31;
        /// <summary>
        /// About 8.226. ToColor multiplies by it and divides by 255, which gives channel/31: 31
        /// becomes 1.0 and 16 about 0.516.
        /// </summary>
        public const float ChannelRatio = 255f / MaxChannel;

        /// <summary>Packs three 0–31 channels, clamping each.</summary>
        public static ushort Pack(int r, int g, int b)
        {
            r = Mathf.Clamp(r, 0, MaxChannel);
            g = Mathf.Clamp(g, 0, MaxChannel);
            b = Mathf.Clamp(b, 0, MaxChannel);
            // Bit 15 is always clear after clamping.
            return (ushort)((r << 10) | (g << 5) | b);
        }

        /// <summary>
        /// A packed value whose low 15 bits are zero carries no tint, not black.
        /// </summary>
        public static bool IsUntinted(int packed) => (packed & 0x7fff) == 0;

        /// <summary>
        /// Expands each 5-bit channel to 0–1 by the 255/31 ratio.
        /// </summary>
        public static Color ToColor(int packed)
        {
            // The 31 mask also discards bit 15.
            int r = (packed >> 10) & MaxChannel;
            int g = (packed >>  5) & MaxChannel;
            int b =  packed        & MaxChannel;
            return new Color(r * ChannelRatio / 255f,
                             g * ChannelRatio / 255f,
                             b * ChannelRatio / 255f,
                             1f);
        }

        /// <summary>Default packed colour for a hair index, by sex.</summary>
        public static ushort DefaultPacked(int sex, int hairIndex)
        {
            var t = sex == 0 ? MaleDefaults : FemaleDefaults;
            // This keeps negative indices valid: -1 becomes 39, then entry 7. Because 40 is a
            // multiple of 8, the result equals ((hairIndex % 8) + 8) % 8.
            int i = ((hairIndex % 40) + 40) % 40;
            return t[i % 8];
        }

        /// <summary>The packed colour itself, or the hair's default when it is untinted.</summary>
        public static int Resolve(int packed, int sex, int hairIndex)
        {
            // Only the low 15 bits decide, so a value with just bit 15 set is untinted.
            if (!IsUntinted(packed)) return packed;
            return DefaultPacked(sex, hairIndex);
        }

        /// <summary>Index of the swatch with this packed colour; 0 (ORIG) when none matches.</summary>
        public static int IndexOf(int packed)
        {
            // ORIG packs to 0, so an untinted value also matches index 0. The ushort cast drops
            // bits above 16 before comparing.
            for (int i = 0; i < Swatches.Length; i++)
                if (Swatches[i].Packed == (ushort)packed) return i;
            return 0;
        }

        /// <summary>Colours offered by the swatch row (index 0 is ORIG).</summary>
        public static readonly Swatch[] Swatches =
        {
            new Swatch("ORIG",   0,  0,  0),
            new Swatch("Black",  5,  5,  6),
            new Swatch("Dark",  13,  8,  4),
            new Swatch("Brown", 19, 12,  6),
            new Swatch("Blonde",31, 26, 13),
            new Swatch("Silver",26, 27, 29),
            new Swatch("White", 31, 31, 31),
            new Swatch("Red",   28,  6,  7),
            new Swatch("Blue",   7, 12, 28),
            new Swatch("Purple",18,  8, 26),
            new Swatch("Green",  8, 22, 11),
            new Swatch("Pink",  31, 16, 22),
        };

        static readonly ushort[] MaleDefaults   = { 0x77ff, 0x598b, 0x7ee6, 0x5f7f, 0x7e02, 0x7f52, 0x7bff, 0x7fff };
        /// <summary>
        /// Entry 7 is zero, so Resolve returns an untinted value for female hair indices 7, 15, 23
        /// and so on.
        /// </summary>
        static readonly ushort[] FemaleDefaults = { 0x4658, 0x7646, 0x7b0f, 0x5dc4, 0x7ee8, 0x6a6d, 0x6ecc, 0x0000 };

        public struct Swatch
        {
            public readonly string Name;
            public readonly ushort Packed;

            /// <summary>
            /// Channels go through Pack, so out-of-range inputs are clamped rather than rejected.
            /// </summary>
            public Swatch(string name, int r, int g, int b)
            {
                Name = name;
                Packed = RanHairColor.Pack(r, g, b);
            }
        }
    }
}
