/*
 * Checks a proposed character name on the client, sends a create-character packet, and turns the
 * server's reply into success or failure events. RequestCreateCharacter runs the static checks in
 * CharacterNameValidator first, and the trimmed name is what goes into the packet.
 * CreateCharacterClient keeps one live instance and hooks onto PacketHandler's packet event as
 * soon as that handler exists. Only one create request may be pending: the busy flag set on send
 * is cleared by the next create-feedback packet, whatever that packet holds.
 */
using System;
using UnityEngine;

namespace RanUnityClient.Network
{
    public static class CharacterNameValidator
    {
        /// <summary>
        /// Each value maps to a message in DescribeError; Validate never returns Filtered.
        /// </summary>
        public enum NameError
        {
            Ok,
            Empty,
            TooLong,
            TooShort,
            ForbiddenCharacter,
            IncompleteThai,
            Filtered
        }

        /// <summary>
        /// Any of these characters fails a name, the space included; Validate trims first, so only
        /// spaces inside the name reach this check.
        /// </summary>
        private const string ForbiddenCharacters = "~!@#$%^&*+|:?><,.;[]{}()\n\t\v\b\r\a\\?'\" ";

        /// <summary>
        /// The first failing check wins, so a 20-character name with a space reports TooLong.
        /// Length counts UTF-16 characters of the trimmed text, so each Thai vowel or tone mark
        /// counts toward the limit of 16.
        /// </summary>
        public static NameError Validate(string rawName, bool enforceThaiRules = false)
        {
            if (string.IsNullOrEmpty(rawName)) return NameError.Empty;
            // Example: "  Hero  " trims to "Hero", whose length of 4 equals MinLength and passes;
            // "Bob" gives TooShort.
            string trimmed = rawName.Trim();
            if (trimmed.Length == 0) return NameError.Empty;
            if (trimmed.Length > 16) return NameError.TooLong;
            if (trimmed.Length < MinLength) return NameError.TooShort;
            if (enforceThaiRules && ContainsThai(trimmed) && !IsCompleteThaiString(trimmed))
                return NameError.IncompleteThai;
            if (trimmed.IndexOfAny(ForbiddenCharacters.ToCharArray()) != -1)
                return NameError.ForbiddenCharacter;

            // A name can pass the forbidden list and still fail here. Only ASCII letters and
            // digits and Thai from U+0E01 to U+0E5B are allowed, so "ab_cd" gives
            // ForbiddenCharacter.
            foreach (char c in trimmed)
            {
                bool english = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                bool thai = c >= 0x0E01 && c <= 0x0E5B;
                if (!english && !thai) return NameError.ForbiddenCharacter;
            }
            return NameError.Ok;
        }

        public const int MinLength = 4;

        /// <summary>
        /// Returns the same trimmed text that Validate measured, so the name that is sent matches
        /// the one that was checked.
        /// </summary>
        public static string Normalize(string rawName)
        {
            return string.IsNullOrEmpty(rawName) ? string.Empty : rawName.Trim();
        }

        private static bool ContainsThai(string text)
        {
            foreach (char c in text)
                if (c >= 0x0E00 && c <= 0x0E7F) return true;
            return false;
        }

        /// <summary>
        /// Tracks the last Thai consonant and whether it already carries a tone mark or an
        /// above/below vowel. A mark needs a consonant before it, and each consonant takes at most
        /// one of each. So U+0E01, U+0E34, U+0E48 passes, while a leading tone mark or two tone
        /// marks in a row fails. Null or empty counts as complete.
        /// </summary>
        public static bool IsCompleteThaiString(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            char previousConsonant = '\0';
            bool tone = false;
            bool vowel = false;
            foreach (char current in text)
            {
                if (!IsThai(current))
                {
                    previousConsonant = '\0';
                    tone = false;
                    vowel = false;
                    continue;
                }
                bool toneMark = current >= 0x0E48 && current <= 0x0E4B;
                bool markVowel = current >= 0x0E34 && current <= 0x0E3A;
                bool otherMark = current == 0x0E47 || (current >= 0x0E4C && current <= 0x0E4E);
                if (toneMark || markVowel || otherMark)
                {
                    if (previousConsonant == '\0') return false;
                    if (toneMark && tone) return false;
                    if (markVowel && vowel) return false;
                    if (toneMark) tone = true;
                    if (markVowel) vowel = true;
                    continue;
                }
                if (IsThaiConsonant(current)) { previousConsonant = current; tone = false; vowel = false; continue; }
                // Any other Thai character, such as a vowel written on the line, ends the cluster,
                // so a mark placed right after it fails.
                previousConsonant = '\0';
                tone = false;
                vowel = false;
            }
            // A string ending in a leading vowel (U+0E40 to U+0E44), which is written before its
            // consonant, is incomplete.
            char last = text[text.Length - 1];
            return !(last >= 0x0E40 && last <= 0x0E44);
        }

        private static bool IsThai(char c) { return c >= 0x0E00 && c <= 0x0E7F; }
        private static bool IsThaiConsonant(char c) { return c >= 0x0E01 && c <= 0x0E2E; }

        public static string DescribeError(NameError error)
        {
            switch (error)
            {
                case NameError.Ok: return string.Empty;
                case NameError.Empty: return Tr.T("กรุณาตั้งชื่อตัวละคร");
                case NameError.TooLong: return Tr.F("ชื่อยาวเกิน {0} ตัวอักษร", 16);
                case NameError.TooShort: return Tr.Pick($"ชื่อต้องยาวอย่างน้อย {MinLength} ตัวอักษร", $"The name needs at least {MinLength} characters");
                case NameError.ForbiddenCharacter: return Tr.T("ชื่อมีอักขระที่ใช้ไม่ได้");
                case NameError.IncompleteThai: return Tr.T("รูปแบบตัวอักษรภาษาไทยไม่ถูกต้อง");
                case NameError.Filtered: return Tr.T("ชื่อนี้ไม่สามารถใช้ได้");
                default: return Tr.T("ชื่อไม่ถูกต้อง");
            }
        }
    }

    /// <summary>
    /// Its events tell the UI how a create request ended and when the lobby character list is
    /// finished.
    /// </summary>
    public class CreateCharacterClient : MonoBehaviour
    {
        public static CreateCharacterClient Instance { get; private set; }

        public event Action<CreateCharacterResult> OnCreateSucceeded;
        public event Action<string> OnCreateFailed;
        public event Action OnCharacterListComplete;

        private bool awaitingCreateResponse;
        private bool subscribed;

        public bool IsBusy { get { return awaitingCreateResponse; } }

        /// <summary>
        /// A duplicate removes only its own component and leaves the first instance in place.
        /// </summary>
        private void Awake()
        {
            if (Instance == null) Instance = this;
            else Destroy(this);
        }

        private void Start() => TrySubscribe();

        /// <summary>
        /// PacketHandler may not exist yet at Start, so the subscription is retried every frame;
        /// the flag keeps the handler from being added twice.
        /// </summary>
        private void Update()
        {
            if (!subscribed) TrySubscribe();
        }

        private void TrySubscribe()
        {
            if (subscribed || PacketHandler.Instance == null) return;
            PacketHandler.Instance.OnPacketReceived += HandlePacket;
            subscribed = true;
            Debug.Log("[RAN Net] CreateCharacterClient subscribed to PacketHandler.");
        }

        /// <summary>
        /// Unhooks only if it had hooked, so the packet event keeps no reference to a destroyed
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            if (subscribed && PacketHandler.Instance != null)
            {
                PacketHandler.Instance.OnPacketReceived -= HandlePacket;
                subscribed = false;
            }
        }

        /// <summary>
        /// Returns true only when a packet was sent. When the request is refused because one is
        /// already pending, there is no connection, or the name is bad, it raises OnCreateFailed
        /// and leaves the busy flag unchanged.
        /// </summary>
        public bool RequestCreateCharacter(
            int classIndex,
            ushort school,
            ushort face,
            ushort hair,
            ushort hairColor,
            ushort sex,
            string characterName)
        {
            if (awaitingCreateResponse)
            {
                OnCreateFailed?.Invoke(Tr.T("กำลังรอผลจากเซิร์ฟเวอร์อยู่"));
                return false;
            }
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected)
            {
                OnCreateFailed?.Invoke(Tr.T("ยังไม่ได้เชื่อมต่อเซิร์ฟเวอร์"));
                return false;
            }

            CharacterNameValidator.NameError nameError = CharacterNameValidator.Validate(characterName);
            if (nameError != CharacterNameValidator.NameError.Ok)
            {
                OnCreateFailed?.Invoke(CharacterNameValidator.DescribeError(nameError));
                return false;
            }
            string normalized = CharacterNameValidator.Normalize(characterName);

            byte[] packet = CreateCharacterPackets.BuildCreateCharacter(
                classIndex, school, face, hair, hairColor, sex, normalized);

            // Set before sending, so further calls are refused until HandleCreateResult clears the
            // flag.
            awaitingCreateResponse = true;
            NetworkManager.Instance.SendData(packet);
            Debug.Log($"[RAN Net] CHA_NEW sent: name='{normalized}' class={classIndex} " +
                $"school={school} sex={sex} face={face} hair={hair} color={hairColor}");
            return true;
        }

        private void HandlePacket(uint msgType, byte[] payload)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CHA_NEW_FB:
                    HandleCreateResult(payload);
                    break;
                case NetMsgType.NET_MSG_LOBBY_CHARINFO_AC:
                    HandleLobbyCharacterInfo(payload);
                    break;
                case NetMsgType.NET_MSG_LOBBY_CHARINFO_AC_END:
                    Debug.Log("[RAN Net] CHARINFO_AC_END - character list complete.");
                    OnCharacterListComplete?.Invoke();
                    break;
            }
        }

        private void HandleCreateResult(byte[] payload)
        {
            // Cleared first, so even a reply that fails to parse lets the player try again.
            awaitingCreateResponse = false;
            Debug.Log($"[RAN Net] CHA_NEW_FB raw ({(payload != null ? payload.Length : 0)} bytes): " +
                (payload != null ? BitConverter.ToString(payload).Replace("-", "") : "null"));

            CreateCharacterResult result;
            if (!CreateCharacterPackets.TryParseCreateCharacterResult(payload, out result))
            {
                OnCreateFailed?.Invoke(Tr.T("ข้อมูลตอบกลับจากเซิร์ฟเวอร์ไม่ถูกต้อง"));
                return;
            }

            Debug.Log($"[RAN Net] CHA_NEW_FB: result={result.Result} ({result.Code}) " +
                $"chaNum={result.CharacterDbNumber} remain={result.RemainingSlots} " +
                $"extreme={result.CanCreateExtreme}");

            if (result.IsSuccess) OnCreateSucceeded?.Invoke(result);
            else OnCreateFailed?.Invoke(result.DescribeResult());
        }

        private void HandleLobbyCharacterInfo(byte[] payload)
        {
            // Only logs the payload size; the character data is not read.
            Debug.Log($"[RAN Net] CHARINFO_AC received, {payload.Length} bytes (MessagePack - decoder pending).");
        }
    }
}
