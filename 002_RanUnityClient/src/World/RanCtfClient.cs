/*
 * Tracks the client's view of one capture-the-flag match in static state: queue status, own team,
 * phase, scores, remaining time, both flags and the two team rosters. ToggleQueue and RequestExit
 * send small requests, and the server's replies come back through Handle, which sends each message
 * type to one parser. Each parser reads fixed byte offsets, overwrites the shared state and raises
 * Changed so listeners can redraw. OnResult also raises Resulted with the parsed scoreboard.
 * OnWorldAttached resets the match state, and Tick runs the timer down between state packets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// Client state + packet handling for the Capture the Flag battleground.
    /// </summary>
    public static class RanCtfClient
    {
        /// <summary>
        /// OnState casts one raw byte to this enum, so a byte outside 0-2 becomes an unnamed value
        /// without any error.
        /// </summary>
        public enum FlagState : byte { Home = 0, Carried = 1, Dropped = 2 }

        public struct Flag
        {
            public FlagState State;
            public float X;
            public float Z;
        }

        public static bool InBattle { get; private set; }
        /// <summary>
        /// Starts at 2, the same value OnWorldAttached restores, until OnJoined stores the team
        /// byte the server sends.
        /// </summary>
        public static byte MyTeam { get; private set; } = 2;
        public static byte Phase { get; private set; }
        public static int RedScore { get; private set; }
        public static int BlueScore { get; private set; }
        public static float SecondsLeft { get; private set; }
        /// <summary>
        /// Keeps 3 until a full OnState packet supplies the value, and OnWorldAttached does not
        /// reset it.
        /// </summary>
        public static int WinPoint { get; private set; } = 3;
        /// <summary>
        /// Filled only by OnJoined and emptied by OnJoined and OnWorldAttached.
        /// </summary>
        public static readonly List<string> MyTeamRoster = new List<string>();
        public static readonly List<string> EnemyTeamRoster = new List<string>();
        /// <summary>
        /// OnState replaces these whole, and the default value is state Home at position 0,0.
        /// </summary>
        public static Flag RedFlag, BlueFlag;

        /// Phase 0 = live.
        public static bool MovementLocked => InBattle && Phase == 0;

        /// Join/cancel toggle for the queue.
        /// InQueue only ever becomes true from the CTF_QUEUE_FB echo.
        public static bool InQueue { get; private set; }
        public static int QueueCount { get; private set; }
        /// <summary>
        /// Both limits keep their defaults until a queue feedback packet of at least 17 bytes
        /// arrives, and OnWorldAttached leaves them untouched.
        /// </summary>
        public static int QueueMinPlayers { get; private set; } = 2;
        public static int QueueMaxPlayers { get; private set; } = 10;
        /// Seconds until a match starts; -1 = not counting down.
        public static int QueueSecondsToStart { get; private set; } = -1;

        /// <summary>
        /// Raised at the end of every handler that changes state, and by ToggleQueue when leaving
        /// the queue.
        /// </summary>
        public static event Action Changed;
        public static event Action<string> Noticed;                          // server event text
        public static event Action<byte, int, int, List<ResultRow>> Resulted; // winner, redScore, blueScore

        public struct ResultRow
        {
            public string Name;
            public byte Team;
            public int Score, FlagGain, FlagReturn, Kill, Death, Contribute, Medals;
        }

        /// <summary>
        /// Does not raise Changed itself, so OnState raises it right after calling this. WinPoint
        /// and the queue player limits survive the reset.
        /// </summary>
        public static void OnWorldAttached()
        {
            InBattle = false; MyTeam = 2; Phase = 0;
            RedScore = BlueScore = 0; SecondsLeft = 0; InQueue = false; QueueCount = 0;
            QueueSecondsToStart = -1;
            RedFlag = default; BlueFlag = default;
            MyTeamRoster.Clear();
            EnemyTeamRoster.Clear();
        }

        /// <summary>
        /// Gives the timer a smooth local countdown between server updates, clamped so it never
        /// goes negative. For example, 0.01 s left with dt 0.016 becomes 0, and 0 stays 0.
        /// </summary>
        public static void Tick(float dt)
        {
            if (SecondsLeft > 0) SecondsLeft = Mathf.Max(0, SecondsLeft - dt);
        }

        /// <summary>
        /// Sends a single byte, 1 to join or 0 to leave. Joining only shows a notice, because
        /// InQueue stays false until OnQueueFb echoes it. Leaving clears InQueue locally at once.
        /// Two taps before the echo arrives therefore send two join requests.
        /// </summary>
        public static void ToggleQueue()
        {
            if (NetworkManager.Instance == null) return;
            bool want = !InQueue;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9770u, new byte[] { (byte)(want ? 1 : 0) }));
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(want ? Tr.T("กำลังเข้าคิวชิงธง...") : Tr.T("ออกจากคิวชิงธง"));
            if (!want) { InQueue = false; Changed?.Invoke(); }
        }

        /// <summary>
        /// Sends an empty payload and changes no local state, which later packets are left to
        /// update.
        /// </summary>
        public static void RequestExit()
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9776u, Array.Empty<byte>()));
        }

        /// Returns true if handled.
        public static bool Handle(uint msgType, byte[] payload)
        {
            // Returns false for any other type so the caller can offer the message to other
            // handlers.
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_CTF_QUEUE_FB: OnQueueFb(payload); return true;
                case NetMsgType.NET_MSG_CTF_JOINED: OnJoined(payload); return true;
                case NetMsgType.NET_MSG_CTF_STATE: OnState(payload); return true;
                case NetMsgType.NET_MSG_CTF_EVENT: OnEvent(payload); return true;
                case NetMsgType.NET_MSG_CTF_RESULT: OnResult(payload); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Layout is in-queue byte at 0, player count at 1-4 and seconds-to-start at 5-8, with
        /// optional minimum and maximum player counts at 9-12 and 13-16. A notice appears only when
        /// the in-queue flag or the count changes. The lobby window is told only on the
        /// false-to-true transition.
        /// </summary>
        private static void OnQueueFb(byte[] p)
        {
            if (p.Length < 9) return; // min/max at 9..16 are optional
            bool wasIn = InQueue; int wasCount = QueueCount;
            InQueue = p[0] != 0;
            QueueCount = BitConverter.ToInt32(p, 1);
            QueueSecondsToStart = BitConverter.ToInt32(p, 5);
            if (p.Length >= 17) { QueueMinPlayers = BitConverter.ToInt32(p, 9); QueueMaxPlayers = BitConverter.ToInt32(p, 13); }
            if (InQueue != wasIn || QueueCount != wasCount)
                RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(QueueSecondsToStart >= 0
                    ? Tr.F("คิวชิงธง {0} คน - เริ่มใน {1} วินาที", QueueCount, QueueSecondsToStart)
                    : Tr.F("คิวชิงธง {0} คน (รอครบ {1} คนจึงนับถอยหลัง)", QueueCount, QueueMinPlayers));
            if (InQueue && !wasIn) RanUnityClient.UI.Hud.RanBattleLobbyWindow.NotifyCtfQueue();
            Changed?.Invoke();
        }

        /// <summary>
        /// Layout is the team byte, then seconds left as an int32 at 1-4, then optionally a count
        /// byte with that many names for each team in turn. Each loop also stops when bytes run
        /// out. A name whose length runs past the end is added as an empty string and ends parsing.
        /// </summary>
        private static void OnJoined(byte[] p)
        {
            if (p.Length < 5) return; // minimum: team(1)+timeLeft(4); roster extension may be absent
            MyTeam = p[0];
            InBattle = true; InQueue = false; QueueSecondsToStart = -1;
            Phase = 0; // fresh match
            SecondsLeft = BitConverter.ToInt32(p, 1);
            MyTeamRoster.Clear(); EnemyTeamRoster.Clear();
            int o = 5;
            if (o < p.Length)
            {
                int mine = p[o++];
                for (int i = 0; i < mine && o < p.Length; i++) MyTeamRoster.Add(ReadStr(p, o, out o));
                if (o < p.Length)
                {
                    int theirs = p[o++];
                    for (int i = 0; i < theirs && o < p.Length; i++) EnemyTeamRoster.Add(ReadStr(p, o, out o));
                }
            }
            RanUnityClient.UI.Hud.RanBattleLobbyWindow.NotifyCtfJoined();
            Changed?.Invoke();
        }

        /// <summary>
        /// A first byte of 0 ends the battle through a full reset. Otherwise 36 bytes are required:
        /// phase at 1, red and blue scores at 2-5 and 6-9, seconds at 10-13, red flag at 14-22,
        /// blue flag at 23-31 (state byte, X, Z) and win points at 32-35.
        /// </summary>
        private static void OnState(byte[] p)
        {
            if (p.Length < 1) return;
            if (p[0] == 0) { OnWorldAttached(); Changed?.Invoke(); return; }
            const int Need = 36;
            if (p.Length < Need) return;
            int o = 1;
            Phase = p[o++];
            RedScore = BitConverter.ToInt32(p, o); o += 4;
            BlueScore = BitConverter.ToInt32(p, o); o += 4;
            SecondsLeft = BitConverter.ToInt32(p, o); o += 4;
            // Initializers run in source order, so p[o++] consumes the state byte before X and Z
            // are read at o and o+4.
            RedFlag = new Flag { State = (FlagState)p[o++], X = BitConverter.ToSingle(p, o), Z = BitConverter.ToSingle(p, o + 4) }; o += 8;
            BlueFlag = new Flag { State = (FlagState)p[o++], X = BitConverter.ToSingle(p, o), Z = BitConverter.ToSingle(p, o + 4) }; o += 8;
            WinPoint = BitConverter.ToInt32(p, o);
            InBattle = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Reads one length-prefixed string at offset 0, so a payload too short for it produces an
        /// empty string and nothing is shown. The HUD gets the localized text, while Noticed
        /// receives the raw server text.
        /// </summary>
        private static void OnEvent(byte[] p)
        {
            int _; string msg = ReadStr(p, 0, out _);
            if (string.IsNullOrEmpty(msg)) return;
            string local = Tr.Server(msg);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.ShowNotice(local);
            RanUnityClient.UI.Hud.RanHudMobile.Instance?.AddChatLine(local);
            Noticed?.Invoke(msg);
        }

        /// <summary>
        /// Layout is a 13-byte header (winner byte, red score, blue score, row count), then per row
        /// a length-prefixed name, a team byte and seven int32 stats. Parsing ends at the declared
        /// count or when the bytes run out.
        /// </summary>
        private static void OnResult(byte[] p)
        {
            if (p.Length < 13) return;
            int o = 0;
            byte winner = p[o++];
            int red = BitConverter.ToInt32(p, o); o += 4;
            int blue = BitConverter.ToInt32(p, o); o += 4;
            int n = BitConverter.ToInt32(p, o); o += 4;
            var rows = new List<ResultRow>(n);
            for (int i = 0; i < n && o < p.Length; i++)
            {
                var r = new ResultRow { Name = ReadStr(p, o, out o) };
                // Each row needs 1 + 4 * 7 = 29 bytes after its name, and a row cut short is
                // dropped.
                if (o + 1 + 4 * 7 > p.Length) break;
                r.Team = p[o++];
                r.Score = BitConverter.ToInt32(p, o); o += 4;
                r.FlagGain = BitConverter.ToInt32(p, o); o += 4;
                r.FlagReturn = BitConverter.ToInt32(p, o); o += 4;
                r.Kill = BitConverter.ToInt32(p, o); o += 4;
                r.Death = BitConverter.ToInt32(p, o); o += 4;
                r.Contribute = BitConverter.ToInt32(p, o); o += 4;
                r.Medals = BitConverter.ToInt32(p, o); o += 4;
                rows.Add(r);
            }
            // Phase 2 marks the results screen and clears MovementLocked, while InBattle stays
            // true.
            Phase = 2;
            Resulted?.Invoke(winner, red, blue, rows);
            Changed?.Invoke();
        }

        /// <summary>
        /// Reads a uint16 length followed by that many UTF-8 bytes and sets next past them. For
        /// example, offset 5 holding 03 00 'a' 'b' 'c' returns "abc" with next 10. With under 2
        /// bytes left, next stays at offset. When the length overruns, next becomes p.Length so
        /// callers' bounds checks end their loops.
        /// </summary>
        private static string ReadStr(byte[] p, int offset, out int next)
        {
            next = offset;
            if (offset + 2 > p.Length) return string.Empty;
            int len = BitConverter.ToUInt16(p, offset);
            next = offset + 2 + len;
            if (offset + 2 + len > p.Length) { next = p.Length; return string.Empty; }
            return Encoding.UTF8.GetString(p, offset + 2, len);
        }
    }
}
