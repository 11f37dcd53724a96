/*
 * Keeps HUD position and scale overrides per element in PlayerPrefs as a small JSON-shaped string,
 * under one key for each cleaned-up account name and each PC or mobile mode. Every public member
 * calls Sync first, and Sync reloads the in-memory table whenever the account or the mode differs
 * from the last load. Set, Remove and Clear change only the memory table, and Save writes the key
 * or deletes it. ToJson and Parse are the matching writer and reader, and Parse uses regular
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Per-account HUD layout store.
    /// เก็บใน PlayerPrefs แยกตามบัญชี และแยกแบบ PC / มือถือ
    /// </summary>
    public static class RanHudUserLayout
    {
        private const string Root = "ran.hudlayout.";
        public struct Entry { public float X; public float Y; public float Scale; }

        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Starts as null so the first Sync always loads, even for an empty account, because an
        /// empty string is not equal to null.
        /// </summary>
        private static string loadedFor = null;
        private static bool loadedPc;
        private static string key = Root;

        private static string KeyFor(string account, bool pc)
            => Root + (pc ? "pc." : "m.") + (string.IsNullOrEmpty(account) ? "default" : account);

        private static string AccountKey()
        {
            string a = GameSession.Account;
            if (string.IsNullOrEmpty(a)) return string.Empty;
            var sb = new StringBuilder(a.Length);
            string low = a.ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char c = low[i];
                // Keeps only a-z, 0-9, '_', '-' and '.' after lowercasing, so "Ran User#1" becomes
                // "ranuser1". An empty result makes KeyFor use "default".
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.';
                if (ok) sb.Append(c);
            }
            return sb.ToString();
        }

        public static void Sync()
        {
            string a = AccountKey();
            bool isPc = RanPcSkillBar.UsesPcLayout;
            // Nothing is reloaded while the account and mode are unchanged, which keeps unsaved
            // edits in memory.
            if (a == loadedFor && isPc == loadedPc) return;
            loadedFor = a;
            loadedPc = isPc;
            key = KeyFor(a, isPc);
            entries.Clear();
            string json = PlayerPrefs.GetString(key, string.Empty);
            // When the account key is empty, it looks for a layout stored under the
            // character-number key for the same mode, copies it to the account key and deletes the
            // old key.
            if (string.IsNullOrEmpty(json))
            {
                int c = GameSession.ChaNum;
                if (c > 0)
                {
                    string old = Root + (isPc ? "pc." : "m.") + c.ToString(CultureInfo.InvariantCulture);
                    json = PlayerPrefs.GetString(old, string.Empty);
                    if (!string.IsNullOrEmpty(json))
                    {
                        PlayerPrefs.SetString(key, json);
                        PlayerPrefs.DeleteKey(old);
                        PlayerPrefs.Save();
                    }
                }
            }
            if (!string.IsNullOrEmpty(json)) Parse(json, entries);
        }

        /// <summary>อ่าน override ของ element id · true เมื่อมี</summary>
        public static bool TryGet(string id, out Entry e) { Sync(); return entries.TryGetValue(id, out e); }

        /// <summary>มี override สักอย่างไหม</summary>
        public static bool HasAny { get { Sync(); return entries.Count > 0; } }

        public static void Set(string id, Entry e) { Sync(); entries[id] = e; }

        public static void Remove(string id) { Sync(); entries.Remove(id); }

        /// <summary>ล้างทั้งชุด · ไม่ save ทันที</summary>
        public static void Clear() { Sync(); entries.Clear(); }

        /// <summary>เขียนลง PlayerPrefs ทันที หรือ ลบคีย์ถ้าว่าง</summary>
        public static void Save()
        {
            Sync();
            // An empty table deletes the key rather than storing "{}".
            if (entries.Count == 0) PlayerPrefs.DeleteKey(key);
            else PlayerPrefs.SetString(key, ToJson(entries));
            PlayerPrefs.Save();
        }

        public static string ToJson(Dictionary<string, Entry> table)
        {
            var sb = new StringBuilder(64 + table.Count * 48);
            sb.Append('{');
            bool first = true;
            foreach (var kv in table)
            {
                if (!first) sb.Append(',');
                first = false;
                // Double quotes are removed from ids, so an id containing quotes is saved without
                // them.
                sb.Append('"').Append(kv.Key.Replace("\"", string.Empty)).Append("\":{")
                  .Append("\"x\":").Append(Num(kv.Value.X))
                  .Append(",\"y\":").Append(Num(kv.Value.Y))
                  .Append(",\"scale\":").Append(Num(kv.Value.Scale))
                  .Append('}');
            }
            sb.Append('}');
            return sb.ToString();
        }

        // ตัวเลขแบบ invariant · ทศนิยมไม่เกิน 3 ตำแหน่ง · NaN/Infinity เป็น 0
        private static string Num(float v) => (float.IsNaN(v) || float.IsInfinity(v) ? 0f : v)
            .ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// ObjectRx matches each "id": { ... } that has no braces inside. FieldRx picks the numeric
        /// x, y and scale values out of that body.
        /// </summary>
        private static readonly Regex ObjectRx = new Regex(@"""([^""]+)""\s*:\s*\{([^{}]*)\}", RegexOptions.Compiled);
        private static readonly Regex FieldRx  = new Regex(@"""(x|y|scale)""\s*:\s*(-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)", RegexOptions.Compiled);

        public static void Parse(string json, Dictionary<string, Entry> into)
        {
            if (string.IsNullOrEmpty(json)) return;
            foreach (Match m in ObjectRx.Matches(json))
            {
                string id = m.Groups[1].Value;
                // A missing scale reads as 1, and a missing x or y reads as 0.
                var e = new Entry { Scale = 1f };
                bool any = false;
                foreach (Match f in FieldRx.Matches(m.Groups[2].Value))
                {
                    if (!float.TryParse(f.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) continue;
                    any = true;
                    switch (f.Groups[1].Value)
                    {
                        case "x":     e.X     = v; break;
                        case "y":     e.Y     = v; break;
                        case "scale": e.Scale = v; break;
                    }
                }
                // Objects with no readable field are skipped. A repeated id overwrites the earlier
                // one.
                if (any) into[id] = e;
            }
        }
    }
}
