/*
 * Packs and unpacks message bodies and sends them to the server through NetworkManager. Writer
 * builds a body with a chain of calls, and Send turns it into a packet. SendEnvelope puts a 2-byte
 * sub-message id in front of a body and sends it as NET_MSG_EP1_ENVELOPE_CS. Reader walks a
 * received payload. When data runs out it sets Short and returns zero or empty values instead of
 * throwing.
 */
using System;
using System.IO;
using System.Text;
using RanUnityClient.Network;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Binary writer + reader for the server's wire types (little-endian, packed).
    /// Strings are prefixed by their length.
    /// </summary>
    public static class Ep1Wire
    {
        /// <summary>A fresh writer.</summary>
        public static Writer W() => new();

        /// <summary>
        /// With no NetworkManager instance the message is dropped silently; a null body is sent as
        /// empty.
        /// </summary>
        public static void Send(NetMsgType type, byte[] body = null)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)type, body ?? Array.Empty<byte>()));
        }
        public static void Send(uint type, byte[] body)
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body ?? Array.Empty<byte>()));
        }
        public static void Send(NetMsgType type, Writer w)
        {
            // Disposes the writer after taking its bytes, so it cannot be used again afterwards.
            using (w) Send(type, w.Bytes());
        }

        /// <summary>An epMsg1 message id + body inside NET_MSG_EP1_ENVELOPE_CS.</summary>
        public static void SendEnvelope(ushort ep1Msg, Writer w)
        {
            using (w) SendEnvelope(ep1Msg, w.Bytes());
        }
        public static void SendEnvelope(ushort ep1Msg, byte[] body = null)
        {
            if (body == null) body = Array.Empty<byte>();
            // The id takes the first 2 bytes in the machine's byte order (BitConverter); a 5-byte
            // body gives a 7-byte inner buffer.
            var inner = new byte[2 + body.Length];
            BitConverter.GetBytes(ep1Msg).CopyTo(inner, 0);
            Buffer.BlockCopy(body, 0, inner, 2, body.Length);
            Send(NetMsgType.NET_MSG_EP1_ENVELOPE_CS, inner);
        }

        // ---------------------------------------------------------------------
        public struct Reader
        {
            /// <summary>
            /// Reader is a struct, so a copy has its own At and Short; callers must pass it by ref
            /// to keep their position.
            /// </summary>
            private readonly byte[] p;
            public int At;
            public bool Short;
            public Reader(byte[] payload, int start = 0)
            {
                p = payload ?? Array.Empty<byte>();
                At = start;
                Short = false;
            }
            public int Left => p.Length - At;
            public bool Has(int n) => At + n <= p.Length;

            /// <summary>
            /// On overrun it marks Short and moves At to the end, so every later read also fails
            /// and returns a default value.
            /// </summary>
            private bool Need(int n)
            {
                if (At + n <= p.Length) return true;
                Short = true;
                At = p.Length;
                return false;
            }

            public byte U8() { if (!Need(1)) return 0; return p[At++]; }
            public bool Bool() => U8() != 0;
            public ushort U16() { if (!Need(2)) return 0; var v = BitConverter.ToUInt16(p, At); At += 2; return v; }
            public short I16() { if (!Need(2)) return 0; var v = BitConverter.ToInt16(p, At); At += 2; return v; }
            public int I32() { if (!Need(4)) return 0; var v = BitConverter.ToInt32(p, At); At += 4; return v; }
            public uint U32() { if (!Need(4)) return 0; var v = BitConverter.ToUInt32(p, At); At += 4; return v; }
            public long I64() { if (!Need(8)) return 0; var v = BitConverter.ToInt64(p, At); At += 8; return v; }
            public float F32() { if (!Need(4)) return 0; var v = BitConverter.ToSingle(p, At); At += 4; return v; }

            /// <summary>Length-prefixed (2 bytes) then UTF-8.</summary>
            public string Str16()
            {
                int len = U16();
                // A length that overruns the data returns empty and sets Short.
                if (len == 0 || !Need(len)) return string.Empty;
                var s = Encoding.UTF8.GetString(p, At, len);
                At += len;
                return s;
            }
            public string Str32()
            {
                int len = I32();
                // A negative or zero length returns empty without setting Short.
                if (len <= 0 || !Need(len)) return string.Empty;
                var s = Encoding.UTF8.GetString(p, At, len);
                At += len;
                return s;
            }
            /// <summary>1-byte length, then ASCII — names and titles.</summary>
            public string Str8()
            {
                int len = U8();
                if (len == 0 || !Need(len)) return string.Empty;
                var s = Encoding.ASCII.GetString(p, At, len);
                At += len;
                return s;
            }
        }

        public sealed class Writer : IDisposable
        {
            /// <summary>
            /// BinaryWriter writes little-endian, which matches what Reader expects.
            /// </summary>
            private readonly MemoryStream ms = new();
            private readonly BinaryWriter w;
            public Writer() => w = new BinaryWriter(ms);

            public Writer U8(int v) { w.Write((byte)v); return this; }
            public Writer U16(int v) { w.Write((ushort)v); return this; }
            public Writer I16(int v) { w.Write((short)v); return this; }
            public Writer I32(int v) { w.Write(v); return this; }
            public Writer I64(long v) { w.Write(v); return this; }
            public Writer F32(float v) { w.Write(v); return this; }
            /// <summary>1-byte length, then ASCII (at most 255 bytes).</summary>
            public Writer Str8(string s)
            {
                var b = Encoding.ASCII.GetBytes(s ?? string.Empty);
                // Text longer than 255 bytes is cut at 255 bytes, so the length byte always
                // matches what is written.
                int n = Math.Min(255, b.Length);
                w.Write((byte)n);
                w.Write(b, 0, n);
                return this;
            }
            /// <summary>2-byte length prefix + UTF-8.</summary>
            public Writer Str16(string s)
            {
                var b = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // The cut is in bytes, so it can split a multi-byte UTF-8 character.
                int n = Math.Min(65535, b.Length);
                w.Write((ushort)n);
                w.Write(b, 0, n);
                return this;
            }
            /// <summary>4-byte length prefix + UTF-8.</summary>
            public Writer Str32(string s)
            {
                var b = Encoding.UTF8.GetBytes(s ?? string.Empty);
                // No limit here; the full byte count goes into a 4-byte length.
                w.Write(b.Length);
                w.Write(b);
                return this;
            }
            public Writer U32(uint v) { w.Write(v); return this; }
            public byte[] Bytes()
            {
                // Flush before ToArray so buffered writes are included. It can be called
                // repeatedly, and each call returns the bytes written so far.
                w.Flush();
                return ms.ToArray();
            }
            public void Dispose() { w.Dispose(); ms.Dispose(); }
        }
    }
}
