using System;
using System.Collections.Generic;
using RanUnityClient;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Electricity cross-server team war - the in-war client state.
    ///
    /// State is event-driven: the server's state pushes carry the whole board (both
    /// teams' live player and pillar counts, each pillar's owner and HP%, the window
    /// clock), so this client holds last-known values and renders them. Only the
    /// scoreboard is pulled (one request, one reply).
    /// </summary>
    public static class RanXWarClient
    {
        /// <summary>
        /// Handle routes only the pushes from JoinFb to Roster. JoinReq, LeaveReq and StatsReq are
        /// only sent, and a Redirect body is read through ParseRedirect.
        /// </summary>
        public const uint MsgJoinReq = 9911u;
        public const uint MsgRedirect = 9912u;
        public const uint MsgJoinFb = 9913u;
        public const uint MsgState = 9914u;
        public const uint MsgLeaveReq = 9915u;
        public const uint MsgStats = 9916u;
        public const uint MsgStatsReq = 9917u;
        public const uint MsgResult = 9918u;
        public const uint MsgRoster = 9919u;

        public enum XState : byte { Stop = 0, Ready = 1, Start = 2, Done = 3 };

        public struct Redirect
        {
            public string Host; public int Port; public string Name; public string EventId;
        }
        public sealed class Side { public int World, Players, Pillars; }
        public sealed class Pillar
        {
            public float X, Z;
            public int Owner = -1;             // -1 none
            /// <summary>
            /// One entry per side (0 and 1), each filled from a single wire byte, so values run
            /// 0-255.
            /// </summary>
            public int[] HpPct = new[] { 100, 100 };
        }
        public sealed class StatRow
        {
            public int World, School, Class, Kills, Deaths;
            public string Name; public long Damage, Heal;
        }

        public static event Action Changed;
        public static event Action StatsChanged;

        public static XState State { get; private set; }
        public static long ReadyUnix, StartUnix, EndUnix;
        public static int MySide = -1;         // 0|1, -1 = not on a side
        public static readonly Side[] Sides = { new Side(), new Side() };
        public static readonly List<Pillar> Pillars = new List<Pillar>();
        public static readonly List<StatRow> Stats = new List<StatRow>();
        public static int WinnerWorld = -2;    // -2 none yet, -1 draw, else world id

        private static readonly Dictionary<int, int> rosterWorld = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> worldNames = new Dictionary<int, string>();

        /// <summary>Server ids as shown to players. Unnamed/unknown → the generic
        /// numbered form.</summary>
        public static string WorldName(int world)
        {
            // An empty stored name falls back to the numbered form, the same as a world never
            // named.
            return worldNames.TryGetValue(world, out var n) && n.Length > 0
                ? Tr.Server(n) : Tr.F("เซิร์ฟ {0}", world);
        }
        /// <summary>True while state pushes are still arriving. Drives mark visibility so a
        /// stale roster from a finished event never paints a badge.</summary>
        public static bool InWar
        {
            // Real time since startup, so a paused or slowed timeScale does not stretch the
            // 20-second window.
            get { return Time.realtimeSinceStartup - lastStateAt < 20f; }
        }
        /// <summary>
        /// Starting at -100 keeps InWar false until the first state push, even in the first seconds
        /// after startup.
        /// </summary>
        private static float lastStateAt = -100f;

        /// <summary>The world this player fights for, pushed in MSG_STATE; 0 when unknown.</summary>
        public static int MyWorld;
        public static void SendJoin() { Send(MsgJoinReq, Array.Empty<byte>()); }
        public static void SendLeave() { Send(MsgLeaveReq, Array.Empty<byte>()); }
        public static void RequestStats() { Send(MsgStatsReq, Array.Empty<byte>()); }

        private static void Send(uint type, byte[] body)
        {
            // With no network manager the request is dropped silently.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(type, body));
        }

        /// <summary>Handles the war messages the client receives; false for any other type.</summary>
        public static bool Handle(uint type, byte[] p)
        {
            switch (type)
            {
                case MsgJoinFb: OnJoinFb(p); return true;
                case MsgState: OnState(p); return true;
                case MsgStats: OnStats(p); return true;
                case MsgResult: OnResult(p); return true;
                case MsgRoster: OnRoster(p); return true;
            }
            return false;
        }

        public static Redirect ParseRedirect(byte[] p)
        {
            int at = 0;
            // The field order is host, port, name, event id. A short body leaves the missing
            // fields empty or zero.
            return new Redirect { Host = Str(p, ref at), Port = Int(p, ref at), Name = Str(p, ref at), EventId = Str(p, ref at) };
        }

        // ---------------- receivers ----------------

        private static void OnJoinFb(byte[] p)
        {
            // The leading int is read only to move the cursor past it. The text follows.
            int at = 0; Int(p, ref at);
            // Translated server text on both channels.
            var msg = Tr.Server(Str(p, ref at));
            // Empty text shows nothing on either channel.
            if (msg.Length == 0) return;
            RanChatManager.PrintSystem(msg);
            RanHudMobile.Instance?.ShowNotice(msg);
        }

        private static void OnState(byte[] p)
        {
            int at = 0;
            State = (XState)Byte(p, ref at);
            ReadyUnix = Long(p, ref at);
            StartUnix = Long(p, ref at);
            EndUnix = Long(p, ref at);
            MySide = Int(p, ref at);
            MyWorld = Int(p, ref at);
            {
                int n = Byte(p, ref at);
                // Only the first two side entries are read. The pillar count must follow directly,
                // so the server has to send at most two sides.
                for (int i = 0; i < n && i < Sides.Length; i++)
                {
                    Sides[i].World = Int(p, ref at);
                    Sides[i].Players = Int(p, ref at);
                    Sides[i].Pillars = Byte(p, ref at);
                }
            }
            {
                int n = Byte(p, ref at);
                // The list is rebuilt on every push, so a Pillar object held from an earlier push
                // no longer reflects the board.
                Pillars.Clear();
                for (int i = 0; i < n; i++)
                {
                    var pl = new Pillar();
                    int owner = Byte(p, ref at);
                    // On the wire, 0xFF means no owner. Here that is -1.
                    pl.Owner = owner == 0xFF ? -1 : owner;
                    pl.X = Float(p, ref at); pl.Z = Float(p, ref at);
                    pl.HpPct[0] = Byte(p, ref at);
                    pl.HpPct[1] = Byte(p, ref at);
                    Pillars.Add(pl);
                }
            }
            // Any state other than Done clears the last result, so the board never still
            // shows the previous winner over a new window.
            if (State != XState.Done) WinnerWorld = -2;
            // The stamp is taken after the whole body is parsed, so a Changed handler already sees
            // InWar as true.
            lastStateAt = Time.realtimeSinceStartup;
            RanXWarHud.Ensure();
            Changed?.Invoke();
        }

        private static void OnStats(byte[] p)
        {
            int at = 0;
            int n = Int(p, ref at);
            Stats.Clear();
            // Once a short read moves the cursor to the end, the loop stops. An oversized count
            // then yields only the rows present, and the last row may be partly zero.
            for (int i = 0; i < n && at < p.Length; i++)
                Stats.Add(new StatRow
                {
                    World = Int(p, ref at), School = Byte(p, ref at), Class = Byte(p, ref at),
                    Name = Str(p, ref at), Kills = Int(p, ref at), Deaths = Int(p, ref at),
                    Damage = Long(p, ref at), Heal = Long(p, ref at),
                });
            StatsChanged?.Invoke();
        }

        private static void OnResult(byte[] p)
        {
            int at = 0;
            WinnerWorld = Int(p, ref at);
            // Any negative winner, -2 included, reads as a draw.
            string msg = WinnerWorld < 0
                ? Tr.T("ไฟฟ้าข้ามเซิร์ฟจบแล้ว - เสมอ")
                : Tr.F("ไฟฟ้าข้ามเซิร์ฟจบแล้ว - {0} ชนะ!", WorldName(WinnerWorld));
            RanHudMobile.Instance?.ShowNotice(msg, 8f);
            Changed?.Invoke();
        }

        /// <summary>World names plus the live character → world map, then a repaint of
        /// every nameplate so the server suffixes follow.</summary>
        private static void OnRoster(byte[] p)
        {
            int at = 0;
            {
                int n = Byte(p, ref at);
                for (int i = 0; i < n; i++)
                {
                    int world = Int(p, ref at);
                    // Neither map is cleared here. Each roster adds or overwrites entries, and
                    // only InWar keeps stale entries from showing.
                    worldNames[world] = Str(p, ref at);
                }
            }
            {
                int n = Int(p, ref at);
                for (int i = 0; i < n && at < p.Length; i++)
                {
                    int cha = Int(p, ref at);
                    rosterWorld[cha] = Int(p, ref at);
                }
            }
            RefreshNameplates();
        }

        // ---------------- nameplate decoration ----------------

        /// <summary>Whether a roster member is on the other world. False when the war is
        /// over, my world is unknown or the character is not on the roster - the caller
        /// falls through to its normal colour path.</summary>
        public static bool TryIsEnemy(int chaNum, out bool enemy)
        {
            enemy = false;
            if (!InWar || MyWorld == 0) return false;
            if (!rosterWorld.TryGetValue(chaNum, out int w)) return false;
            // Enemy status is decided by world id, not by side index.
            enemy = w != MyWorld;
            return true;
        }

        public static string SuffixOf(int chaNum)
        {
            // Outside the war this is empty, so a repaint then clears every suffix.
            return InWar && rosterWorld.TryGetValue(chaNum, out int w)
                ? "@" + WorldName(w) : string.Empty;
        }

        /// <summary>One player's nameplate, for the spawn path: applies the stored
        /// roster's server suffix while the war is on.</summary>
        public static void DecorateNew(int chaNum, PlayerNameplate plate)
        {
            // Outside the war the plate is left untouched rather than cleared.
            if (plate != null && InWar) plate.SetServerSuffix(SuffixOf(chaNum));
        }

        /// <summary>Repaint every live avatar + my own plate from the stored roster.
        /// O(live players), and only ever reached from OnRoster - never per frame.</summary>
        private static void RefreshNameplates()
        {
            var rpm = RemotePlayerManager.Instance;
            if (rpm != null)
            {
                foreach (var kv in rpm.All)
                    if (kv.Value != null && kv.Value.Nameplate != null)
                        kv.Value.Nameplate.SetServerSuffix(SuffixOf(kv.Key));
            }
            PlayerNameplate.Local?.SetServerSuffix(SuffixOf(GameSession.ChaNum));
        }

        // ---------------- clock ----------------

        /// <summary>MM:SS until a unix target, on the server's unix clock.</summary>
        public static string Clock(long unixTarget)
        {
            // For example, 125 s left gives "02:05", a past target gives "00:00", and 6000 s gives
            // "100:00".
            long left = unixTarget - Ep1.Ep1ServerClock.UnixNow;
            if (left < 0) left = 0;
            return string.Format("{0:00}:{1:00}", left / 60, left % 60);
        }

        // ---------------- codec ----------------

        private static int Byte(byte[] p, ref int at)
        {
            // Reading past the end yields 0 without moving the cursor.
            return at < p.Length ? p[at++] : 0;
        }

        private static int Int(byte[] p, ref int at)
        {
            // A short read parks the cursor at the end, so every later field in this body reads as
            // zero or empty.
            if (at + 4 > p.Length) { at = p.Length; return 0; }
            // BitConverter reads in the host's byte order.
            int v = BitConverter.ToInt32(p, at);
            at += 4;
            return v;
        }

        private static long Long(byte[] p, ref int at)
        {
            if (at + 8 > p.Length) { at = p.Length; return 0; }
            long v = BitConverter.ToInt64(p, at);
            at += 8;
            return v;
        }

        private static float Float(byte[] p, ref int at)
        {
            if (at + 4 > p.Length) { at = p.Length; return 0f; }
            float v = BitConverter.ToSingle(p, at);
            at += 4;
            return v;
        }

        private static string Str(byte[] p, ref int at)
        {
            // The layout is a 2-byte length and then UTF-8 bytes, e.g. 03 00 'a' 'b' 'c' gives
            // "abc" and moves 5. A length running past the end returns empty with the cursor left
            // just after the prefix.
            if (at + 2 > p.Length) return string.Empty;
            int n = BitConverter.ToUInt16(p, at);
            at += 2;
            if (n == 0 || at + n > p.Length) return string.Empty;
            string s = System.Text.Encoding.UTF8.GetString(p, at, n);
            at += n;
            return s;
        }
    }
}
