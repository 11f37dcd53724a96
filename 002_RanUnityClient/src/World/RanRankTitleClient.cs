/*
 * Keeps the client's table of rank-title holders. The whole table is replaced whenever a message
 * of type 9979 arrives through PacketHandler. EnsureListening must be called to subscribe
 * OnPacket, and it moves the subscription when the handler instance changes. After each update,
 * every character that held or now holds a title gets its remote-player title refreshed; the local
 * character's nameplate is refreshed too.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// ทำเนียบ Rank Title ฝั่ง client.
    ///
    /// เซิร์ฟเวอร์ส่งข้อความ 9979 เป็นรายชื่อผู้ถือทั้งหมด - ตัวละครที่ไม่อยู่ในรายการคือ "ไม่มี title".
    /// format: i32 count, แล้วต่อคน [i32 chaNum][u8 type][u16 len][utf8].
    /// </summary>
    public static class RanRankTitleClient
    {
        private static readonly Dictionary<int, (byte type, string text)> holders = new();

        /// <summary>
        /// Types 2, 3 and 4 have their own colours. Any other value, including 0 for no title, gets
        /// the default colour.
        /// </summary>
        public static string ColorTagOf(byte type) => type switch
        {
            2 => "#7DFFB8",
            3 => "#FF9A3C", // RankDuel
            4 => "#FF5A4E", // RankRevenge
            _ => "#FFD84A", // SP default
        };

        /// <summary>
        /// A character missing from the table reads as type 0 with empty text.
        /// </summary>
        public static byte TypeOf(int chaNum) => holders.TryGetValue(chaNum, out var h) ? h.type : (byte)0;
        public static string TextOf(int chaNum) => holders.TryGetValue(chaNum, out var h) ? h.text : string.Empty;

        /// <summary>ล้างตารางผู้ถือ title (เช่นตอน login ใหม่).</summary>
        public static void Clear()
        {
            holders.Clear();
        }

        private static PacketHandler hooked;

        public static void EnsureListening()
        {
            PacketHandler h = PacketHandler.Instance;
            // Calling again with the same handler does nothing, so OnPacket is never subscribed
            // twice to one handler.
            if (h == null || (object)h == (object)hooked) return;
            if (hooked != null) hooked.OnPacketReceived -= OnPacket;
            hooked = h;
            h.OnPacketReceived += OnPacket;
        }

        /// <summary>[4 byte count LE] แล้วต่อคน [4 byte chaNum LE][1 type][2 len LE][utf8 text].</summary>
        private static void OnPacket(uint msgType, byte[] p)
        {
            if (msgType != 9979u) return;
            if (p == null || p.Length < 4) return;

            // จำผู้ถือเดิมไว้ เพื่อ refresh คนที่หลุดจากรายการด้วย
            HashSet<int> seen = new HashSet<int>(holders.Keys);
            // The message carries the full list, so clearing first drops anyone the server no
            // longer lists.
            holders.Clear();

            int off = 0;
            int n = BitConverter.ToInt32(p, off); off += 4;
            // Each entry needs at least 7 header bytes: 4 for the id, 1 for the type and 2 for the
            // length. A message holding id 5, type 3 and 4 bytes of text is 4 + 7 + 4 = 15 bytes
            // long.
            for (int i = 0; i < n && off + 7 <= p.Length; i++)
            {
                int cha = BitConverter.ToInt32(p, off); off += 4;
                byte type = p[off]; off += 1;
                int len = BitConverter.ToUInt16(p, off); off += 2;
                // A length that runs past the buffer stops parsing, and the entries already read
                // are kept.
                if (len < 0 || off + len > p.Length) break;
                string text = len > 0 ? Encoding.UTF8.GetString(p, off, len) : string.Empty;
                off += len;
                // An id of zero or below, or an empty text, is not stored, so that character reads
                // as untitled.
                if (cha > 0 && text.Length > 0)
                {
                    holders[cha] = (type, text);
                    seen.Add(cha);
                }
            }

            foreach (int cha in seen)
            {
                RemotePlayerManager.Instance?.GetPlayer(cha)?.RefreshRankTitle();
                if (cha == GameSession.ChaNum)
                {
                    // The local character's nameplate is found through the Player tag; remote
                    // players refresh through RemotePlayerManager instead.
                    GameObject local = GameObject.FindGameObjectWithTag("Player");
                    var np = local != null ? local.GetComponent<PlayerNameplate>() : null;
                    if (np != null) np.SetRankTitle(TypeOf(cha), TextOf(cha));
                }
            }
        }
    }
}
