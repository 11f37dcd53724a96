using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// <para>Client half of the cross-server group chat on the game's TCP wire - an add-in
    /// protocol, not arithmetic ported from the game source.</para>
    ///
    /// <para>The client holds every room it is a member of and promotes one to Active: the
    /// first room the server's member-sync arrives under. Every member's own cha name is kept
    /// so it can be listed right under the chat.</para>
    /// </summary>
    public static class RanGroupChatClient
    {
        /// <summary>
        /// Error codes arrive as one byte. Any value not listed here shows nothing.
        /// </summary>
        public const int CodeOk = 0;
        public const int CodeRoomNotConstruct = 1;
        public const int CodeRoomNotExist = 2;
        // Server-side per-player caps (cross-server add-in).
        public const int CodeMaxOpenChat = 3;
        public const int CodeMaxMembers = 4;
        public const int CodeOwnerLowLevel = 5;
        public const int CodeMemberLowLevel = 6;

        /// <summary>
        /// <para>Release switch: the server side of the feature is not deployed, so the group
        /// chat stays off.</para>
        /// </summary>
        public const bool Enabled = false;

        /// <summary>One member of a room. The name is the whole point of a room list.</summary>
        public sealed class Member
        {
            public int ChaNum;
            public string Name = string.Empty;
        }

        /// <summary>One joined group chat, everything a room can show without the server.</summary>
        public sealed class Room
        {
            /// <summary>
            /// Key 0 stands for "no active room", so a room keyed 0 is never Active.
            /// </summary>
            public int Key;

            /// <summary>True when the room's key is the local character's cha num.</summary>
            public bool IsOwner => Key == GameSession.ChaNum;
            public string OwnerName = string.Empty;
            public readonly List<Member> Members = new();

            /// <summary>Chat lines in arrival order, newest last.</summary>
            public readonly List<string> Lines = new();
        }

        /// <summary>Key of the room shown as active; 0 when there is none.</summary>
        public static int ActiveKey;
        /// <summary>
        /// Raised after roster and message changes. OnWorldAttached does not raise it.
        /// </summary>
        public static event Action Changed;
        public static event Action<int, string> Invited;  // room key, owner name

        public static readonly Dictionary<int, Room> Rooms = new();

        public static Room Active =>
            ActiveKey != 0 && Rooms.TryGetValue(ActiveKey, out var r) ? r : null;

        public static Room Get(int key) => Rooms.TryGetValue(key, out var r) ? r : null;

        /// <summary>Makes a room the active one; a key that is not a room changes nothing.</summary>
        public static void Select(int key)
        {
            if (!Rooms.ContainsKey(key)) return;
            ActiveKey = key;
            Changed?.Invoke();
        }

        /// <summary>
        /// <para>On every world (re)attach: forget all rooms.</para>
        /// </summary>
        public static void OnWorldAttached()
        {
            Rooms.Clear();
            ActiveKey = 0;
        }

        // ------------------------------------------------------------------ senders

        public static void Invite(int targetChaNum)
        {
        }

        public static void AnswerInvite(int roomKey, bool accept)
        {
            // Accept goes on the wire as byte 1 and decline as 0.
            Send(NetMsgType.NET_MSG_GCHAT_INVITE_ANS,
                new Writer().Int(roomKey).Byte(accept ? (byte)1 : (byte)0).ToArray());
        }

        public static void Quit(int roomKey) =>
            Send(NetMsgType.NET_MSG_GCHAT_QUIT, new Writer().Int(roomKey).ToArray());

        public static void Kick(int roomKey, int targetChaNum) =>
            Send(NetMsgType.NET_MSG_GCHAT_KICK, new Writer().Int(roomKey).Int(targetChaNum).ToArray());

        public static void Say(int roomKey, string text)
        {
            // Blank or whitespace-only text is never sent.
            if (string.IsNullOrWhiteSpace(text)) { return; }
            Send(NetMsgType.NET_MSG_GCHAT_MESSAGE, new Writer().Int(roomKey).Str(text).ToArray());
        }

        private static void Send(NetMsgType type, byte[] body)
        {
            // Without a network manager the message is dropped.
            if (NetworkManager.Instance == null) { return; }
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body));
        }

        // ------------------------------------------------------------------ dispatch

        public static bool Handle(uint msgType, byte[] payload)
        {
            // True means the type belongs to group chat and was consumed, even when its payload
            // was too short to use.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_GCHAT_INVITE_ASK: OnInviteAsk(payload); return true;
                case NetMsgType.NET_MSG_GCHAT_MEMBER_SYNC: OnMemberSync(payload); return true;
                case NetMsgType.NET_MSG_GCHAT_MEMBER_UPDATE: OnMemberUpdate(payload); return true;
                case NetMsgType.NET_MSG_GCHAT_MESSAGE: OnMessage(payload); return true;
                case NetMsgType.NET_MSG_GCHAT_ERROR: OnError(payload); return true;
                default: return false;
            }
        }

        private static void OnInviteAsk(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int room)) { return; }
            ReadStr(p, ref at, out string owner);
        }

        private static void OnMemberSync(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int room)) { return; }
            if (!ReadStr(p, ref at, out string owner)) { return; }
            if (!ReadInt(p, ref at, out int count)) { return; }

            // A sync for an unknown room creates it. For a known room it replaces the owner and
            // roster but keeps the lines.
            if (!Rooms.TryGetValue(room, out var r))
            {
                r = new Room { Key = room };
                Rooms[room] = r;
            }
            r.OwnerName = owner;
            r.Members.Clear();
            // A truncated list stops at the first short entry and keeps the members read so far. A
            // count of zero or less leaves the roster empty.
            for (int i = 0; i < count; i++)
            {
                if (!ReadInt(p, ref at, out int cha)) { break; }
                if (!ReadStr(p, ref at, out string name)) { break; }
                r.Members.Add(new Member { ChaNum = cha, Name = name });
            }

            // The first room synced while none is active becomes active.
            if (ActiveKey == 0) { ActiveKey = room; }
            Changed?.Invoke();
        }

        private static void OnMemberUpdate(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int room)) { return; }
            if (!ReadInt(p, ref at, out int cha)) { return; }
            if (!ReadStr(p, ref at, out string name)) { return; }
            if (!ReadByte(p, ref at, out byte joined)) { return; }
            // Updates for rooms not held are ignored.
            if (!Rooms.TryGetValue(room, out var r)) { return; }

            if (joined != 0)
            {
                bool exists = false;
                foreach (var m in r.Members) { if (m.ChaNum == cha) { exists = true; break; } }
                // A repeated join adds no second member but still logs the line.
                if (!exists) { r.Members.Add(new Member { ChaNum = cha, Name = name }); }
                r.Lines.Add(Tr.F("* {0} เข้าห้อง", name));
            }
            else
            {
                // Walks backwards so RemoveAt skips nothing. Every entry with that cha num goes.
                for (int i = r.Members.Count - 1; i >= 0; i--)
                {
                    if (r.Members[i].ChaNum == cha) { r.Members.RemoveAt(i); }
                }
                r.Lines.Add(Tr.F("* {0} ออกจากห้อง", name));

                // Gone from the roster is gone from the room.
                if (cha == GameSession.ChaNum)
                {
                    Rooms.Remove(room);
                    if (ActiveKey == room)
                    {
                        ActiveKey = 0;
                        // The next active room is whichever key the dictionary yields first, or 0
                        // when none are left.
                        foreach (int key in Rooms.Keys) { ActiveKey = key; break; }
                    }
                }
            }
            Changed?.Invoke();
        }

        private static void OnMessage(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int room)) { return; }
            if (!ReadInt(p, ref at, out _)) { return; }  // sender cha num
            if (!ReadStr(p, ref at, out string name)) { return; }
            if (!ReadStr(p, ref at, out string text)) { return; }
            if (!Rooms.TryGetValue(room, out var r)) { return; }

            // The name comes from the packet, not from the roster.
            r.Lines.Add(name + ": " + text);
            // Keep the newest 200 lines.
            if (r.Lines.Count > 200) { r.Lines.RemoveRange(0, r.Lines.Count - 200); }
            Changed?.Invoke();
        }

        private static void OnError(byte[] p)
        {
            int at = 0;
            if (!ReadInt(p, ref at, out int room)) { return; }
            if (!ReadByte(p, ref at, out byte code)) { return; }

            string text;
            switch (code)
            {
                case CodeRoomNotConstruct: text = Tr.T("ยังไม่ได้อยู่ในห้องนี้"); break;
                case CodeRoomNotExist: text = Tr.T("ไม่พบห้องแชท (อีกฝ่ายอาจออฟไลน์)"); break;
                case CodeMaxOpenChat: text = Tr.T("คุณเข้าร่วมห้องแชทครบ 10 ห้องแล้ว"); break;
                case CodeMaxMembers: text = Tr.T("สมาชิกในห้องเต็มแล้ว (สูงสุด 50 คน)"); break;
                case CodeOwnerLowLevel: text = Tr.T("เลเวลไม่พอจะเปิดห้อง"); break;
                case CodeMemberLowLevel: text = Tr.T("เลเวลอีกฝ่ายไม่พอ"); break;
                default: return;
            }
            RanHudMobile.Instance?.ShowNotice(text);
        }

        // Little-endian reads; a string is a ushort byte count followed by UTF-8 bytes.
        private static bool ReadInt(byte[] p, ref int at, out int v)
        {
            v = 0;
            // at moves only after a read fits, so a failed read leaves it unchanged.
            if (p == null || at + 4 > p.Length) { return false; }
            v = BitConverter.ToInt32(p, at);
            at += 4;
            return true;
        }

        private static bool ReadByte(byte[] p, ref int at, out byte v)
        {
            v = 0;
            if (p == null || at + 1 > p.Length) { return false; }
            v = p[at];
            at += 1;
            return true;
        }

        private static bool ReadStr(byte[] p, ref int at, out string v)
        {
            v = string.Empty;
            if (p == null || at + 2 > p.Length) { return false; }
            int n = BitConverter.ToUInt16(p, at);
            at += 2;
            // On a short body at has already passed the length field. Callers stop at the first
            // false.
            if (at + n > p.Length) { return false; }
            // A zero length gives an empty string.
            if (n > 0)
            {
                v = System.Text.Encoding.UTF8.GetString(p, at, n);
                at += n;
            }
            return true;
        }

        internal sealed class Writer
        {
            private readonly List<byte> bytes = new(32);

            /// <summary>
            /// BitConverter writes in the machine's byte order, the same order the readers above
            /// use.
            /// </summary>
            public Writer Int(int v) { bytes.AddRange(BitConverter.GetBytes(v)); return this; }
            public Writer Byte(byte v) { bytes.Add(v); return this; }
            public Writer Str(string s)
            {
                // Null is sent as a zero-length string.
                byte[] b = System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Capped at 65535 bytes so the length fits the ushort prefix.
                if (b.Length > ushort.MaxValue) { Array.Resize(ref b, ushort.MaxValue); }
                bytes.AddRange(BitConverter.GetBytes((ushort)b.Length));
                bytes.AddRange(b);
                return this;
            }
            public byte[] ToArray() => bytes.ToArray();
        }
    }
}
