/*
 * Keeps two stores of character titles: the local player's own list with its selected entry, and a
 * map from character number to the title id that other characters show. TextOf turns an id into
 * text through the game text table and falls back to locale data. Byte payloads are parsed into
 * these stores. After each change MyTitlesChanged or TitleChanged fires, and for a character's
 * title change the matching remote player and the local nameplate are refreshed. EnsureListening
 * attaches to the current PacketHandler and moves to a new one when that instance changes.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanTitleClient
    {
        public sealed class Title
        {
            public string Id = string.Empty;
            public int Class;
            public bool Selected;
        }

        public static event Action MyTitlesChanged;
        public static event Action<int> TitleChanged;

        private static readonly List<Title> mine = new List<Title>();
        /// <summary>
        /// Character number to title id. An empty id resolves to empty text.
        /// </summary>
        private static readonly Dictionary<int, string> remote = new Dictionary<int, string>();

        public static IReadOnlyList<Title> Mine { get { return mine; } }

        /// <summary>
        /// -1 means no own title is selected; otherwise it indexes Mine.
        /// </summary>
        public static int SelectedIndex { get; private set; }

        static RanTitleClient()
        {
            SelectedIndex = -1;
        }

        public static string TitleIdOf(int chaNum)
        {
            string id;
            return remote.TryGetValue(chaNum, out id) ? id : string.Empty;
        }

        public static string TextOf(string titleId)
        {
            if (string.IsNullOrEmpty(titleId))
            {
                return string.Empty;
            }
            string t = RanGameText.GetOrNull(titleId);
            return t != null ? t : RanLocaleText.Data(titleId);
        }

        public static string TitleTextOf(int chaNum)
        {
            return TextOf(TitleIdOf(chaNum));
        }

        public static string MyTitleText()
        {
            // When no own title is selected or the index is out of range, falls back to the remote
            // entry for the session's own character number.
            return (SelectedIndex >= 0 && SelectedIndex < mine.Count) ? TextOf(mine[SelectedIndex].Id) : TitleTextOf(RanUnityClient.Network.GameSession.ChaNum);
        }

        public static void SetRemote(int chaNum, string titleId)
        {
            // Null ids are stored as empty. ForgetRemote removes the entry, after which TitleIdOf
            // also returns empty.
            remote[chaNum] = titleId ?? string.Empty;
        }

        public static void ForgetRemote(int chaNum)
        {
            remote.Remove(chaNum);
        }

        /// <summary>
        /// Raises MyTitlesChanged but not TitleChanged, even though remote entries are dropped as
        /// well.
        /// </summary>
        public static void Clear()
        {
            mine.Clear();
            SelectedIndex = -1;
            remote.Clear();
            var h = MyTitlesChanged;
            if (h != null) h();
        }

        private static PacketHandler hooked;

        public static void EnsureListening()
        {
            var ph = PacketHandler.Instance;
            // A repeat call with the same handler does nothing. A new handler takes over the
            // subscription, so OnPacket stays attached to one handler at a time.
            if (ph == null || ph == hooked)
            {
                return;
            }
            if (hooked != null)
            {
                hooked.OnPacketReceived -= OnPacket;
            }
            hooked = ph;
            ph.OnPacketReceived += OnPacket;
        }

        private static void OnPacket(uint msgType, byte[] p)
        {
        }

        /// <summary>
        /// Stores the badge, notifies listeners, redraws the title of the remote player if one
        /// exists, and sets the local nameplate's title when the number is the session's own.
        /// </summary>
        public static void ApplyBadge(int chaNum, string badge)
        {
            remote[chaNum] = badge ?? string.Empty;
            var h = TitleChanged;
            if (h != null) h(chaNum);
            var rp = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(chaNum) : null;
            if (rp != null)
            {
                rp.RefreshTitle();
            }
            if (chaNum == RanUnityClient.Network.GameSession.ChaNum && PlayerNameplate.Local != null)
            {
                PlayerNameplate.Local.SetTitle(TextOf(badge));
            }
        }

        public static void SendSelect(int index)
        {
            var nm = RanUnityClient.Network.NetworkManager.Instance;
            if (nm == null)
            {
                return;
            }
            // The index goes out as four bytes in BitConverter's machine byte order. Mine and
            // SelectedIndex stay as they are until a selection reply is applied by OnSelectFb.
            nm.SendData(RanUnityClient.Network.PacketHandler.CreatePacket(9851u, BitConverter.GetBytes(index)));
        }

        /// <summary>
        /// Layout is count:int, then for each title a ushort-length UTF-8 id, class:int and
        /// selected:byte. A title "A" takes 2+1+4+1 = 8 bytes after the count. Parsing stops when
        /// fewer than 5 bytes remain after an id, and if several entries are flagged selected, the
        /// last one wins.
        /// </summary>
        private static void OnSync(byte[] p)
        {
            if (p == null || p.Length < 4)
            {
                return;
            }
            int at = 0;
            int count = BitConverter.ToInt32(p, at); at += 4;
            mine.Clear();
            SelectedIndex = -1;
            for (int i = 0; i < count; i++)
            {
                string id = ReadStr(p, ref at);
                if (at + 5 > p.Length) break;
                int cls = BitConverter.ToInt32(p, at); at += 4;
                bool sel = p[at] != 0; at += 1;
                mine.Add(new Title { Id = id, Class = cls, Selected = sel });
                if (sel) SelectedIndex = i;
            }
            var h = MyTitlesChanged;
            if (h != null) h();
        }

        private static void OnSelectFb(byte[] p)
        {
            // Layout is ok:byte, then the selected index:int at offset 1.
            if (p == null || p.Length < 5)
            {
                return;
            }
            if (p[0] == 0)
            {
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(Tr.T("เปลี่ยนฉายาไม่สำเร็จ (ไม่มีฉายานี้หรือยังใช้ไม่ได้)"));
                return;
            }
            int sel = BitConverter.ToInt32(p, 1);
            // An index past the list is ignored. A negative one clears every Selected flag and
            // sets SelectedIndex to -1.
            if (sel >= mine.Count)
            {
                return;
            }
            for (int i = 0; i < mine.Count; i++) mine[i].Selected = i == sel;
            SelectedIndex = sel >= 0 ? sel : -1;
            var h = MyTitlesChanged;
            if (h != null) h();
        }

        /// <summary>
        /// Layout is chaNum:int plus a ushort-length title id, so six bytes is the shortest form,
        /// one with an empty id.
        /// </summary>
        private static void OnChangeBrd(byte[] p)
        {
            if (p == null || p.Length < 6)
            {
                return;
            }
            int at = 0;
            int chaNum = BitConverter.ToInt32(p, at); at += 4;
            string title = ReadStr(p, ref at);
            remote[chaNum] = title;
            var h = TitleChanged;
            if (h != null) h(chaNum);
            var rp = RemotePlayerManager.Instance != null ? RemotePlayerManager.Instance.GetPlayer(chaNum) : null;
            if (rp != null)
            {
                rp.RefreshTitle();
            }
            if (chaNum == RanUnityClient.Network.GameSession.ChaNum)
            {
                // Finds the local nameplate through the object tagged Player, where ApplyBadge
                // uses PlayerNameplate.Local.
                var go = GameObject.FindGameObjectWithTag("Player");
                var nameplate = go != null ? go.GetComponent<PlayerNameplate>() : null;
                if (nameplate != null) nameplate.SetTitle(TextOf(title));
            }
        }

        private static string ReadStr(byte[] p, ref int at)
        {
            // Returns empty for a zero length or for a length past the buffer. In the second case
            // at has already moved past the two-byte prefix.
            if (at + 2 > p.Length) return string.Empty;
            int l = BitConverter.ToUInt16(p, at); at += 2;
            if (l == 0 || at + l > p.Length) return string.Empty;
            string s = System.Text.Encoding.UTF8.GetString(p, at, l);
            at += l;
            return s;
        }
    }
}
