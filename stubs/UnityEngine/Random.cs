// Engine stand-in (not Unity): the engine's random numbers (xorshift128), seeded from the clock.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static uint s_x, s_y, s_z, s_w;
        static readonly object s_lock = new object();

        static Random() { InitState(Environment.TickCount); }

        public static void InitState(int seed)
        {
            lock (s_lock)
            {
                s_x = (uint)seed;
                s_y = s_x * 1812433253u + 1;
                s_z = s_y * 1812433253u + 1;
                s_w = s_z * 1812433253u + 1;
            }
        }

        static uint Next()
        {
            lock (s_lock)
            {
                uint t = s_x ^ (s_x << 11);
                s_x = s_y; s_y = s_z; s_z = s_w;
                return s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
            }
        }

        /// <summary>A number in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>An int in [min, max): the upper bound is excluded; min when they are equal.</summary>
        public static int Range(int min, int max)
        {
            if (min == max) return min;
            return max > min ? min + (int)(Next() % (uint)(max - min)) : min - (int)(Next() % (uint)(min - max));
        }
    }
}
