/*
 * Maps three quick-slot indices to card ids (mid, sid), stored as "mid:sid" strings in
 * PlayerPrefs. Each key is built from the current GameSession.Account on every call, so a change
 * of account switches to another slot set without any reload. Get parses a slot, with an empty or
 * malformed entry read as (0,0). Set first removes the same card from other slots and then writes
 * it. Both Set and Clear save PlayerPrefs and raise Changed once.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// ช่องการ์ดลัด 3 ช่อง — แต่ละช่องจำการ์ด (mid:sid) ไว้ใน PlayerPrefs แยกรายบัญชี
    /// ตั้งการ์ดตัวเดิมที่ช่องใหม่ ช่องเดิมจะว่าง
    /// </summary>
    public static class RanCardQuickSlots
    {
        public const int SlotCount = 3;

        private const string Root = "ran.cardslot.";

        /// <summary>แจ้งเมื่อช่องการ์ดลัดเปลี่ยน</summary>
        public static event Action Changed;

        // จำแยกรายบัญชี — การ์ดลัด/รูปการ์ดเป็นของตัวละครของบัญชีนั้น ใน PlayerPrefs ก้อนเดียว
        // ใช้ร่วมกันจะโชว์การ์ดของบัญชีก่อนค้างในจอบัญชีใหม่
        private static string AccountKey()
        {
            // Lowercases the account name and keeps only a-z, 0-9, '_', '-' and '.', e.g. "Foo
            // Bar!" gives "foobar". A name with nothing left falls back to "default", as does an
            // empty one.
            string a = GameSession.Account;
            if (string.IsNullOrEmpty(a))
            {
                return "default";
            }
            StringBuilder sb = new StringBuilder(a.Length);
            string s = a.ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.')
                {
                    sb.Append(c);
                }
            }
            return sb.Length > 0 ? sb.ToString() : "default";
        }

        private static string Key(int slot)
        {
            // Example: account "Foo", slot 2 gives "ran.cardslot.foo.2".
            return Root + AccountKey() + "." + slot.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>(0,0) = ช่องนี้ว่าง</summary>
        public static (int mid, int sid) Get(int slot)
        {
            // An out-of-range index reads as empty instead of throwing.
            if (slot < 0 || slot >= SlotCount)
            {
                return (0, 0);
            }
            string raw = PlayerPrefs.GetString(Key(slot), string.Empty);
            if (string.IsNullOrEmpty(raw))
            {
                return (0, 0);
            }
            string[] p = raw.Split(':');
            // Anything but exactly two integer parts reads as empty, e.g. "12" or "a:3" returns
            // (0,0).
            return p.Length == 2 && int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mid)
                && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sid)
                ? (mid, sid)
                : (0, 0);
        }

        public static void Set(int slot, int mid, int sid)
        {
            if (slot < 0 || slot >= SlotCount)
            {
                return;
            }
            // Setting (0,0) is treated as clearing the slot, since (0,0) is what an empty slot
            // reads as.
            if (mid == 0 && sid == 0)
            {
                Clear(slot);
                return;
            }
            // การ์ดตัวนี้ (ทั้ง ID) เคยตั้งช่องอื่นแล้ว —> ย้ายมาช่องนี้ (ช่องเดิมจะว่าง)
            for (int i = 0; i < SlotCount; i++)
            {
                // Deleting every other slot that holds the same pair keeps each card in at most
                // one slot. These deletions raise no event of their own; the single Changed below
                // covers them.
                if (i != slot)
                {
                    (int m, int s) = Get(i);
                    if (m == mid && s == sid)
                    {
                        PlayerPrefs.DeleteKey(Key(i));
                    }
                }
            }
            PlayerPrefs.SetString(Key(slot), $"{mid}:{sid}");
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        public static void Clear(int slot)
        {
            if (slot < 0 || slot >= SlotCount)
            {
                return;
            }
            PlayerPrefs.DeleteKey(Key(slot));
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>ช่องที่ผูกกับการ์ดตัวนี้อยู่แล้ว (-1 ถ้าไม่มี)</summary>
        public static int SlotOf(int mid, int sid)
        {
            // Returns the lowest matching index. Passing (0,0) therefore finds the first empty
            // slot.
            for (int i = 0; i < SlotCount; i++)
            {
                (int m, int s) = Get(i);
                if (m == mid && s == sid)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
