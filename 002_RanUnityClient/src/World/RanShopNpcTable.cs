using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The world's shop NPCs, each with its crow id and ground position.
    /// </summary>
    public static class RanShopNpcTable
    {
        /// <summary>The shop nearest to <paramref name="from"/> on the ground plane; false when the table is empty.</summary>
        public static bool Nearest(Vector3 from, out Shop shop)
        {
            shop = default;
            float best = float.MaxValue;
            for (int i = 0; i < shops.Count; i++)
            {
                float dx = shops[i].X - from.x;
                float dz = shops[i].Z - from.z;
                float d = dx * dx + dz * dz;
                // Squared distances avoid a square root. Using >= keeps the earliest of equally
                // near shops.
                if (d >= best)
                    continue;
                best = d;
                shop = shops[i];
            }
            // If the table is empty, best stays at MaxValue.
            return best < float.MaxValue;
        }

        private static readonly List<Shop> shops = new List<Shop>();

        /// <summary>The crow ids of every table entry.</summary>
        public static readonly HashSet<int> CrowIds = new HashSet<int>();

        public static IReadOnlyList<Shop> Shops => shops;

        public static event Action Changed;

        /// <summary>Ignores a body that doesn't match its own count, keeping the last good table.</summary>
        public static void Read(byte[] payload)
        {
            if (payload == null || payload.Length < 4)
                return;
            int count = BitConverter.ToInt32(payload, 0);
            // Long arithmetic keeps a huge count from overflowing before the length check. Each
            // entry is 12 bytes (id, x, z) after the 4-byte count, so 3 entries need 40 bytes.
            if (count < 0 || 4L + count * 12L > payload.Length)
            {
                Debug.LogWarning($"[shop-npc] table says {count} entries but the body is " +
                                 $"{payload.Length} bytes; ignored.");
                return;
            }
            // Clearing only after validation means a rejected body leaves the previous table
            // intact.
            shops.Clear();
            CrowIds.Clear();
            for (int i = 0; i < count; i++)
            {
                int at = 4 + i * 12;
                int idx = BitConverter.ToInt32(payload, at);
                float x = BitConverter.ToSingle(payload, at + 4);
                float z = BitConverter.ToSingle(payload, at + 8);
                shops.Add(new Shop(idx, x, z));
                // A duplicate id gives two entries in shops but only one in CrowIds.
                CrowIds.Add(idx);
            }
            Changed?.Invoke();
        }

        /// <summary>Drops every shop and crow id.</summary>
        public static void Clear()
        {
            // An already empty table raises no Changed event.
            if (shops.Count == 0 && CrowIds.Count == 0)
                return;
            shops.Clear();
            CrowIds.Clear();
            Changed?.Invoke();
        }

        public readonly struct Shop
        {
            public readonly int CrowId;
            public readonly float X;
            public readonly float Z;

            public Shop(int crowId, float x, float z)
            {
                CrowId = crowId;
                X = x;
                Z = z;
            }

            public Vector3 Flat => new Vector3(X, 0f, Z);
        }
    }
}
