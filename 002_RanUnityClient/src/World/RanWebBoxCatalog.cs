/*
 * Fills in ItemMall random-box rows (main id 2000) with data from the server. Resolve registers a
 * placeholder row and sends an info request. The answer arrives through Handle, and HandleInfoFb
 * parses it into the row's name, description, draw count, content list and icon before raising
 * InfoReceived. The same answer also records, per sub id, whether the product is a random box,
 * which IsRandomProduct reports. Requests are throttled per id to one per 8 seconds of unscaled
 * time, and Resolve and IsRandomProduct share that throttle.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// ItemMall random boxes (request 9880, answer 9881): the box's display name and
    /// contents list are asked from the server and merged into the item row when the
    /// answer arrives.
    /// </summary>
    public static class RanWebBoxCatalog
    {
        /// <summary>
        /// Main id sent in every request; answers with any other main id are ignored.
        /// </summary>
        public const int WebBoxMainId = 2000;

        private const uint MsgInfoReq = 9880;
        private const uint MsgInfoFb = 9881;

        /// <summary>Raised with the requested subid when a 9881 answer arrives.</summary>
        public static event Action<int> InfoReceived;

        /// <summary>
        /// Registers a placeholder row for a 2000/subId box and asks the server for its contents.
        /// </summary>
        internal static RanItemTable.Item Resolve(int mainId, int subId)
        {
            // Placeholder row: type RANDOMITEM (id 22), a count of 1 and a pile max of 1, kept
            // until an answer replaces the name and contents.
            var item = new RanItemTable.Item
            {
                MainId = mainId,
                SubId = subId,
                Name = Tr.T("กล่องสุ่ม (กำลังโหลด...)"),
                Description = Tr.T("กล่องสุ่มจากไอเทมมอลล์ - กดใช้เพื่อสุ่มรับไอเทม"),
                Type = "RANDOMITEM",
                TypeId = 22,
                RandomBoxCount = 1,
                PileMax = 1,
            };
            // Registered before asking, so that HandleInfoFb can find this row through
            // RanItemTable.Get(2000, subId) when the answer arrives.
            RanItemTable.Register(item);
            Ask(subId);
            return item;
        }

        /// <summary>
        /// Unscaled time of the last request per sub id; Ask reads it for throttling.
        /// </summary>
        private static readonly Dictionary<int, float> askedAt = new Dictionary<int, float>();
        /// <summary>
        /// Answer per sub id: true when the server marked the product valid. It is filled for every
        /// 2000 answer, even when no item row exists.
        /// </summary>
        private static readonly Dictionary<int, bool> productRandom = new Dictionary<int, bool>();

        /// <summary>Ask the server whether an ItemMall product is a random box. Returns the
        /// known answer, or null while the request is in flight (re-asked past a timeout).</summary>
        public static bool? IsRandomProduct(int productId)
        {
            // The product id is sent as the sub id; once an answer is recorded, no further
            // requests are made.
            if (productRandom.TryGetValue(productId, out bool known))
            {
                return known;
            }

            Ask(productId);
            return null;
        }

        private static void Ask(int subId)
        {
            // Example: a request at 10.0 s suppresses further requests for that id until 18.0 s.
            // The time is stored even when there is no network manager, so the retry also waits 8
            // s.
            if (askedAt.TryGetValue(subId, out float last) && Time.unscaledTime - last < 8f)
            {
                return;
            }
            askedAt[subId] = Time.unscaledTime;
            if (NetworkManager.Instance == null)
            {
                return;
            }
            // Eight bytes: main id then sub id as 32-bit ints in the machine's byte order, as
            // BitConverter writes them.
            byte[] payload = new byte[8];
            BitConverter.GetBytes(WebBoxMainId).CopyTo(payload, 0);  // MAINID
            BitConverter.GetBytes(subId).CopyTo(payload, 4);         // SUBID
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgInfoReq, payload));
        }

        /// <summary>
        /// Returns true only for the 9881 answer, telling the caller that the message was consumed.
        /// </summary>
        public static bool Handle(uint msgType, byte[] payload)
        {
            if (msgType != MsgInfoFb)
            {
                return false;
            }
            HandleInfoFb(payload);
            return true;
        }

        // MAINID, SUBID, BYTE valid
        // [, WORD name length, name, MAINID, SUBID (drawn item), DWORD drawCount,
        //  WORD count, DATA[count] {main, sub, count, random_rate}]
        private static void HandleInfoFb(byte[] p)
        {
            // Nine bytes are needed for the main id, sub id and valid flag.
            if (p == null || p.Length < 9)
            {
                return;
            }
            int mainId = BitConverter.ToInt32(p, 0);
            int subId = BitConverter.ToInt32(p, 4);
            byte valid = p[8];
            if (mainId != WebBoxMainId)
            {
                return;
            }
            // The answer is recorded before the row lookup, so IsRandomProduct works even for ids
            // never passed to Resolve.
            productRandom[subId] = valid != 0;
            RanItemTable.Item item = RanItemTable.Get(mainId, subId);
            if (item == null)
            {
                return;
            }
            // A product that is no longer valid only gets a new name and the event; its contents
            // are left as they were.
            if (valid == 0)
            {
                item.Name = Tr.T("กล่องสุ่ม (สินค้าเลิกขายแล้ว)");
                InfoReceived?.Invoke(subId);
                return;
            }
            // Each later field is bounds-checked. A truncated answer stops here without raising
            // InfoReceived, and the placeholder name stays.
            int at = 9;
            if (at + 2 > p.Length)
            {
                return;
            }
            int nameLen = BitConverter.ToUInt16(p, at);
            at += 2;
            if (at + nameLen > p.Length)
            {
                return;
            }
            // The name is nameLen bytes of UTF-8; a zero length gives an empty string, which the
            // code later replaces with the default name.
            string name = Encoding.UTF8.GetString(p, at, nameLen);
            at += nameLen;
            if (at + 8 > p.Length)
            {
                return;
            }
            int drawnMain = BitConverter.ToInt32(p, at);
            at += 4;
            int drawnSub = BitConverter.ToInt32(p, at);
            at += 4;
            // The contents block is optional and needs 6 bytes for the draw count and entry count.
            // Without it, the name, description and icon are still applied.
            if (at + 6 <= p.Length)
            {
                int drawCount = BitConverter.ToInt32(p, at);
                at += 4;
                int n = BitConverter.ToUInt16(p, at);
                at += 2;
                var entries = new List<RanItemTable.Item.RandomBoxEntry>(n);
                // Each entry takes 16 bytes. The loop stops after n entries or when fewer than 16
                // bytes remain, so n = 3 with 40 bytes left yields 2 entries.
                for (int i = 0; i < n && at + 16 <= p.Length; i++, at += 16)
                {
                    entries.Add(new RanItemTable.Item.RandomBoxEntry
                    {
                        MainId = BitConverter.ToInt32(p, at),
                        SubId = BitConverter.ToInt32(p, at + 4),
                        Count = BitConverter.ToInt32(p, at + 8),
                        Rate = BitConverter.ToSingle(p, at + 12),
                    });
                }
                // The draw count is forced to at least 1. An empty list leaves RandomBoxCount at
                // its previous value, while RandomBox becomes an empty array.
                item.DrawCount = Math.Max(1, drawCount);
                item.RandomBox = entries.ToArray();
                if (entries.Count > 0)
                {
                    item.RandomBoxCount = entries.Count;
                }
            }
            item.Name = string.IsNullOrEmpty(name) ? Tr.T("กล่องสุ่ม") : name;
            item.Description = Tr.F("กล่องสุ่มจากไอเทมมอลล์ \"{0}\" - กดใช้เพื่อสุ่มรับไอเทม", item.Name);
            // Borrows the drawn item's icon unless the drawn item is itself a web box, has no row,
            // or has no icon.
            RanItemTable.Item reward = drawnMain != WebBoxMainId ? RanItemTable.Get(drawnMain, drawnSub) : null;
            if (reward != null && !string.IsNullOrEmpty(reward.IconResource))
            {
                item.SetIconResource(reward.IconResource);
            }
            InfoReceived?.Invoke(subId);
        }
    }
}
