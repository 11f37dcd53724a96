/*
 * Keeps a per-character wish list of item (mid, sid) pairs in PlayerPrefs under
 * "Ran_Wish_<ChaNum>", stored as "mid:sid;" tokens. Every public accessor first calls
 * EnsureLoaded, which reloads the list whenever GameSession.ChaNum differs from the character last
 * loaded. Toggle and Remove write the whole list back and raise Changed only when the list
 * actually changed.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The public market's wish list of (mid, sid) rows. Stored per character so two
    /// characters on one PC keep separate lists.
    /// </summary>
    public static class RanWishList
    {
        /// <summary>
        /// When the list is full, Toggle evicts the oldest row to make room for the new one.
        /// </summary>
        public const int Capacity = 60;

        /// <summary>
        /// Returns the live list, so callers see later changes without reading it again.
        /// </summary>
        public static IReadOnlyList<(int mid, int sid)> Rows
        {
            get
            {
                EnsureLoaded();
                return rows;
            }
        }

        private static readonly List<(int mid, int sid)> rows = new List<(int, int)>();
        /// <summary>
        /// -1 forces a load on first use.
        /// </summary>
        private static int loadedFor = -1;

        private static string Key => $"Ran_Wish_{GameSession.ChaNum}";

        private static void EnsureLoaded()
        {
            // Switching character is detected here, so the static list never mixes two characters'
            // rows.
            if (loadedFor == GameSession.ChaNum)
            {
                return;
            }

            loadedFor = GameSession.ChaNum;
            rows.Clear();
            // Malformed tokens (no colon, colon first, non-numeric parts) are skipped, so
            // "5:3;x;7:1" loads (5, 3) and (7, 1).
            foreach (string token in PlayerPrefs.GetString(Key, string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int split = token.IndexOf(':');
                if (split > 0
                    && int.TryParse(token.Substring(0, split), out int mid)
                    && int.TryParse(token.Substring(split + 1), out int sid))
                {
                    rows.Add((mid, sid));
                }
            }
        }

        private static void Save()
        {
            var sb = new System.Text.StringBuilder();
            foreach ((int mid, int sid) in rows)
            {
                sb.Append(mid).Append(':').Append(sid).Append(';');
            }

            PlayerPrefs.SetString(Key, sb.ToString());
            // Flushes to disk immediately instead of waiting for the application to quit.
            PlayerPrefs.Save();
        }

        public static bool Contains(int mid, int sid)
        {
            EnsureLoaded();
            return rows.Contains((mid, sid));
        }

        public static event Action Changed;

        /// <summary>Adds or removes (mid, sid). Returns the new state (added).</summary>
        public static bool Toggle(int mid, int sid)
        {
            EnsureLoaded();
            bool added;
            // Removing first means an existing row is toggled off, so Toggle never adds
            // duplicates.
            if (rows.Remove((mid, sid)))
            {
                added = false;
            }
            else
            {
                if (rows.Count >= Capacity)
                {
                    // Example: with 60 rows, adding a new pair drops row 0 and appends the new
                    // one, leaving 60.
                    rows.RemoveAt(0);
                }

                rows.Add((mid, sid));
                added = true;
            }

            Save();
            Changed?.Invoke();
            return added;
        }

        /// <summary>Removes (mid, sid) if present.</summary>
        public static void Remove(int mid, int sid)
        {
            EnsureLoaded();
            if (rows.Remove((mid, sid)))
            {
                Save();
                Changed?.Invoke();
            }
        }
    }
}
