using System;
using System.Text;
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>
    /// RAN character-creation packets (CHA_NEW_REQ / CHA_NEW_FB).
    /// </summary>
    public static class CreateCharacterPackets
    {
        // chaid is a 33-byte GUID string.
        public const int ChrIdLength = 33;
        /// <summary>
        /// Holds at most 33 name bytes plus a trailing NUL. Offset 22 + 34 ends exactly at 56,
        /// where the CRC starts.
        /// </summary>
        public const int NameBufferSize = 34;

        // Login-phase packet: plaintext, 60 bytes, CRC at the end.
        public const int NewChaSize = 60;
        /// <summary>
        /// 60 - 4 = 56. The CRC covers bytes 0..55 and is stored at offset 56.
        /// </summary>
        public const int NewChaCrcSize = NewChaSize - sizeof(uint); // 56 - CRC is computed over all-but-last-4

        // Max 16 real characters in a character name.
        public const int NameInputLimit = 16;

        public const int MaxCharactersPerAccount = 3;

        /// <summary>
        /// Build a login-phase CHA_NEW_REQ payload (60 bytes, CRC included).
        ///
        ///   offset  0  DWORD dwSize   = 60
        ///   offset  4  DWORD dwType   = MSGPACK_CHA_NEW_REQ (0x011D)
        ///   offset  8  int   nClass
        ///   offset 12  WORD  wSchool
        ///   offset 14  WORD  wFace
        ///   offset 16  WORD  wHair
        ///   offset 18  WORD  wHairColor
        ///   offset 20  WORD  wSex     <-- 0 male / 1 female
        ///   offset 22  char  szName[34]
        ///   ---------------------- 56 bytes ----------------------
        ///   offset 56  DWORD dwCrc
        /// </summary>
        public static byte[] BuildCreateCharacter(int classIndex, ushort school,
                                                  ushort face, ushort hair,
                                                  ushort hairColor, ushort sex,
                                                  string characterName)
        {
            // A new array is all zero, so unwritten bytes and the name padding stay 0. The CRC is
            // computed over them too.
            var pkt = new byte[NewChaSize];

            WriteUInt32(pkt, 0, (uint)NewChaSize);            // dwSize
            WriteUInt32(pkt, 4, 0x011Du);                     // dwType
            WriteInt32(pkt, 8, classIndex);                   // nClass
            WriteUInt16(pkt, 12, school);                     // wSchool
            WriteUInt16(pkt, 14, face);                       // wFace
            WriteUInt16(pkt, 16, hair);                       // wHair
            WriteUInt16(pkt, 18, hairColor);                  // wHairColor
            WriteUInt16(pkt, 20, sex);                        // wSex
            // The name field is the last field before the CRC. A longer field would overwrite the
            // CRC slot.
            WriteFixedString(pkt, 22, characterName, NameBufferSize); // chaname[34]

            // CRC over the first (size - sizeof(dwCrc)) bytes of the packet.
            uint crc = RanCrc32.Compute(pkt, 0, NewChaCrcSize);
            // This must come after every field write, because any later change to bytes 0..55
            // would no longer match the CRC.
            WriteUInt32(pkt, NewChaCrcSize, crc);

            return pkt;
        }

        /// <summary>
        /// Parse a CHA_NEW_FB payload (bytes after dwType):
        /// offset 0 int nResult, 4 int nChaNum, 8 WORD wRemainChaSlot, 10 bool bCanCreateExtreme,
        /// 11 bool actor, 12 bool jumping, 13 byte reason, 14 WORD level.
        /// </summary>
        public static bool TryParseCreateCharacterResult(byte[] payload, out CreateCharacterResult result)
        {
            result = default;
            // Only nResult is required. A reply shorter than 4 bytes is rejected and `result`
            // stays default.
            if (payload == null || payload.Length < 4)
            {
                Debug.LogError($"[RAN Net] CHA_NEW_FB payload too short: {payload?.Length ?? 0}");
                return false;
            }

            result.Result = BitConverter.ToInt32(payload, 0);
            // Each later field is read only if the payload reaches its end; otherwise it keeps its
            // default of 0 or false. For example, a 10-byte reply fills Result, CharacterDbNumber
            // and RemainingSlots, and Reason stays 0.
            if (payload.Length >= 8)
                result.CharacterDbNumber = BitConverter.ToInt32(payload, 4);
            if (payload.Length >= 10)
                result.RemainingSlots = BitConverter.ToUInt16(payload, 8);
            if (payload.Length >= 11)
                result.CanCreateExtreme = payload[10] != 0;
            if (payload.Length >= 12)
                result.IsActor = payload[11] != 0;
            if (payload.Length >= 13)
                result.IsJumping = payload[12] != 0;
            if (payload.Length >= 14)
                result.Reason = payload[13];
            if (payload.Length >= 16)
                result.ReasonLevel = BitConverter.ToUInt16(payload, 14);
            return true;
        }

        // ---- small LE writers ----

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            // Least significant byte first. For example, 60 is written as 3C 00 00 00.
            buffer[offset + 0] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
            buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        private static void WriteInt32(byte[] buffer, int offset, int value)
        {
            // The unchecked cast keeps the two's-complement bits, so -1 is written as FF FF FF FF.
            WriteUInt32(buffer, offset, unchecked((uint)value));
        }

        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            buffer[offset + 0] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
        }

        private static void WriteFixedString(byte[] buffer, int offset, string value, int fieldSize)
        {
            // A null or empty name leaves all 34 bytes zero, which is an empty string on the wire.
            if (string.IsNullOrEmpty(value))
                return;

            byte[] raw = RanThaiText.GetBytes(value);
            // The limit is in encoded bytes, not characters. For example, a 40-byte encoding
            // copies 33 bytes, and byte 33 of the field stays 0.
            int copy = Math.Min(raw.Length, fieldSize - 1); // leave a trailing NUL
            Array.Copy(raw, 0, buffer, offset, copy);
            // rest is already 0 (array zero-initialised)
        }
    }

    /// <summary>
    /// Decoded CHA_NEW_FB result.
    /// </summary>
    public struct CreateCharacterResult
    {
        /// <summary>int nResult.</summary>
        public int Result;
        /// <summary>int nChaNum.</summary>
        public int CharacterDbNumber;
        /// <summary>WORD wRemainChaSlot.</summary>
        public ushort RemainingSlots;
        /// <summary>bool bCanCreateExtreme.</summary>
        public bool CanCreateExtreme;
        /// <summary>
        /// Reason code that refines a SlotsFull result
        /// (ReasonClassClosed or ReasonExtremeLocked).
        /// </summary>
        public int Reason;
        /// <summary>WORD wLevel - accompanies ReasonExtremeLocked.</summary>
        public int ReasonLevel;

        /// <summary>The requested class is not open for creation.</summary>
        public const int ReasonClassClosed = 3;
        /// <summary>Extreme-class creation is locked until a matching base-class character exists.</summary>
        public const int ReasonExtremeLocked = 4;

        /// <summary>Actor flag from the reply.</summary>
        public bool IsActor;
        /// <summary>Jumping-character flag from the reply.</summary>
        public bool IsJumping;

        /// <summary>
        /// Values with no enum member fall through to the default arm of DescribeResult, which
        /// shows the raw code.
        /// </summary>
        public CreateCharacterCode Code => (CreateCharacterCode)Result;
        public bool IsSuccess => Result == 1;

        /// <summary>
        /// SlotsFull is split by Reason. A reply too short to carry Reason leaves it 0, which gives
        /// the plain slots-full message.
        /// </summary>
        public string DescribeResult() => Code switch
        {
            CreateCharacterCode.Ok            => Tr.T("สร้างตัวละครสำเร็จ"),
            CreateCharacterCode.DuplicateName => Tr.T("มีชื่อนี้อยู่แล้ว"),
            CreateCharacterCode.BadLength     => Tr.T("ชื่อต้องยาว 4-16 ตัวอักษร และห้ามมีช่องว่าง"),
            CreateCharacterCode.SlotsFull =>
                Reason == ReasonExtremeLocked
                    ? Tr.T("ยังสร้างเอ็กซ์ตรีมไม่ได้ - ต้องมีตัวละครอาชีพพื้นฐาน (นักสู้ นักดาบ นักธนู หมอผี) เพศเดียวกันในไอดีนี้ก่อน ตัวพื้นฐาน 1 ตัว สร้างเอ็กซ์ตรีมได้ 1 ตัว")
                : Reason == ReasonClassClosed
                    ? Tr.Pick("อาชีพนี้ยังไม่เปิดให้สร้าง", "This class is not open yet")
                    : Tr.Pick("ช่องตัวละครเต็มแล้ว (ใช้บัตรเพิ่มช่องตัวละครเพื่อสร้างเพิ่ม)", "No character slot left (use a character slot card to add one)"),
            CreateCharacterCode.SystemError   => Tr.T("เกิดข้อผิดพลาดของระบบ หรือชื่อไม่ได้รับอนุญาต"),
            CreateCharacterCode.ThaiCharError => Tr.T("รูปแบบตัวอักษรภาษาไทยไม่ถูกต้อง"),
            CreateCharacterCode.VietnamCharError => Tr.T("รูปแบบตัวอักษรภาษาเวียดนามไม่ถูกต้อง"),
            CreateCharacterCode.BadName       => Tr.T("ชื่อนี้ใช้ไม่ได้ - ใช้ได้เฉพาะตัวอักษรไทย อังกฤษ และตัวเลขเท่านั้น"),
            CreateCharacterCode.BadScale      => Tr.T("ขนาดตัวละครไม่ถูกต้อง"),
            CreateCharacterCode.BadNameWb     => Tr.T("ชื่อนี้ไม่สามารถใช้ได้"),
            CreateCharacterCode.GmRestricted  => Tr.T("บัญชี GM ไม่สามารถสร้างตัวละครได้"),
            _                                 => Tr.F("ไม่ทราบสาเหตุ (code {0})", Result),
        };
    }
}
