/*
 * Mirrors the server's dungeon stage-run state on the client. Handle sends each of five PVE
 * message types to a parser that reads the payload field by field with RdI and RdS, writes the
 * static properties, and raises Changed, plus Ended or PortalOpened where they apply. Most of
 * these handlers also show a HUD notice. Between server messages, Tick counts both timers down
 * locally. RequestInfo asks the server for the current state, which comes back as
 * NET_MSG_PVE_INFO, and OnWorldAttached zeroes everything.
 */
using System;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>Dungeon stage-run state on the client.</summary>
    public static class RanPveClient
    {
        /// <summary>
        /// Raised after every handled message, including a portal opening that changes no property;
        /// listeners should reread the properties rather than expect a payload.
        /// </summary>
        public static event Action Changed;
        /// <summary>Fires when a dungeon visit ends: cleared, or expired.</summary>
        public static event Action<bool, int> Ended;
        /// <summary>Fires when a portal opens: level, stage, count.</summary>
        public static event Action<int, int, int> PortalOpened;

        /// <summary>
        /// Resets every property but raises no event, so anything already drawn from the old values
        /// stays until the next message fires Changed.
        /// </summary>
        public static void OnWorldAttached()
        {
            InRun = false;
            Stage = 0;
            StageCount = 0;
            Kills = 0;
            ClearCount = 0;
            SecondsLeft = 0;
            OwnSecondsLeft = 0;
            MessageKey = string.Empty;
        }

        /// <summary>True while a stage run is in progress.</summary>
        public static bool InRun { get; private set; }
        public static int Stage { get; private set; }
        public static int StageCount { get; private set; }
        public static int Kills { get; private set; }
        public static int ClearCount { get; private set; }
        public static float SecondsLeft { get; private set; }
        /// <summary>This caller's own countdown.</summary>
        public static float OwnSecondsLeft { get; private set; }

        /// <summary>
        /// Runs only during a run, and each timer stops at zero rather than going negative:
        /// SecondsLeft 0.3 with dt 0.5 becomes 0, not -0.2. The next state or info message
        /// overwrites both values with the server's.
        /// </summary>
        public static void Tick(float dt)
        {
            if (!InRun) return;
            if (SecondsLeft > 0) SecondsLeft = Mathf.Max(0, SecondsLeft - dt);
            if (OwnSecondsLeft > 0) OwnSecondsLeft = Mathf.Max(0, OwnSecondsLeft - dt);
        }

        /// <summary>
        /// Does nothing without a NetworkManager instance; the request body is empty.
        /// </summary>
        public static void RequestInfo()
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_PVE_INFO_REQ, Array.Empty<byte>()));
        }

        public static void RequestExit()
        {
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket((uint)NetMsgType.NET_MSG_PVE_EXIT_REQ, Array.Empty<byte>()));
        }

        /// <summary>Message returned with the last stage info/update; localized by the caller.</summary>
        public static string MessageKey { get; private set; } = string.Empty;

        /// <summary>
        /// Returns true for any of the five PVE types, even when the payload turns out too short to
        /// apply. That lets a caller stop dispatching; any other type returns false and changes
        /// nothing.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_PVE_STAGE_START:
                    OnStageStart(p);
                    return true;
                case NetMsgType.NET_MSG_PVE_STAGE_STATE:
                    OnStageState(p);
                    return true;
                case NetMsgType.NET_MSG_PVE_PORTAL_OPEN:
                    OnPortalOpen(p);
                    return true;
                case NetMsgType.NET_MSG_PVE_STAGE_RESULT:
                    OnResult(p);
                    return true;
                case NetMsgType.NET_MSG_PVE_INFO:
                    OnInfo(p);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// On a short or null buffer this returns false with v = 0 and at unchanged; otherwise it
        /// reads four bytes and moves at past them.
        /// </summary>
        static bool RdI(byte[] p, ref int at, out int v)
        {
            v = 0; if (p == null || at + 4 > p.Length) return false;
            v = BitConverter.ToInt32(p, at); at += 4; return true;
        }
        /// <summary>
        /// A u16 byte count followed by that many UTF-8 bytes: a count of 3 and three ASCII bytes
        /// yields a three-character string and moves at by 5. If the count overruns the buffer, it
        /// returns false with v empty, but at has already passed the prefix.
        /// </summary>
        static bool RdS(byte[] p, ref int at, out string v)
        {
            v = string.Empty; if (p == null || at + 2 > p.Length) return false;
            var n = BitConverter.ToUInt16(p, at); at += 2;
            if (at + n > p.Length) return false;
            if (n > 0) { v = Encoding.UTF8.GetString(p, at, n); at += n; }
            return true;
        }

        static void OnStageStart(byte[] p)
        {
            // p: i32 stage, str msg, i32 clearCnt, i32 secLeft
            var at = 0;
            // Every field is read before any property is written, so a truncated packet leaves the
            // previous state untouched.
            if (!RdI(p, ref at, out var stage)) return;
            if (!RdS(p, ref at, out var msg)) return;
            if (!RdI(p, ref at, out var clearC)) return;
            if (!RdI(p, ref at, out var secL)) return;
            InRun = true;
            // A new stage resets Kills. StageCount and OwnSecondsLeft are not in this packet and
            // keep their old values.
            Stage = stage; ClearCount = clearC; Kills = 0; MessageKey = msg;
            SecondsLeft = secL;
            Changed?.Invoke();
            if (msg.Length > 0) RanHudMobile.Instance?.ShowNotice(RanGameText.Get(msg));
        }

        static void OnStageState(byte[] p)
        {
            // p: i32 stage, i32 kills, i32 clearCnt, i32 secLeft
            var at = 0;
            if (!RdI(p, ref at, out var stage)) return;
            if (!RdI(p, ref at, out var kills)) return;
            if (!RdI(p, ref at, out var clearC)) return;
            if (!RdI(p, ref at, out var secL)) return;
            InRun = true;
            Stage = stage; Kills = kills; ClearCount = clearC; SecondsLeft = secL;
            Changed?.Invoke();
        }

        static void OnPortalOpen(byte[] p)
        {
            var at = 0;
            if (!RdI(p, ref at, out var level)) return;
            if (!RdI(p, ref at, out var stage)) return;
            if (!RdI(p, ref at, out var count)) return;
            // The message is optional and its result is ignored. When it is absent, the notice
            // falls back to the default text.
            RdS(p, ref at, out var message);
            PortalOpened?.Invoke(level, stage, count);
            RanHudMobile.Instance?.ShowNotice(message.Length > 0 ? RanGameText.Get(message) : Tr.T("ประตูเปิดแล้ว"));
            Changed?.Invoke();
        }

        static void OnResult(byte[] p)
        {
            // The layout is one flag byte, then an i32 level at offset 1, so at least five bytes
            // are needed.
            if (p == null || p.Length < 1 + 4) return;
            var cleared = p[0] != 0;
            var level = BitConverter.ToInt32(p, 1);
            // Clear the counters so the result screen shows no stale values.
            InRun = false; Kills = 0; ClearCount = 0; SecondsLeft = 0; OwnSecondsLeft = 0;
            // The counters are zeroed first, so Ended handlers already see InRun false; Stage,
            // StageCount and MessageKey keep their last values.
            Ended?.Invoke(cleared, level);
            Changed?.Invoke();
            RanHudMobile.Instance?.ShowNotice(cleared ? Tr.F("ผ่านดันเจี้ยน! (ด่าน {0})", level) : Tr.F("หมดเวลา (ด่าน {0})", level));
        }

        static void OnInfo(byte[] p)
        {
            if (p == null || p.Length < 1) return;
            // A zero first byte means no active run. Only InRun is cleared, and the other
            // properties keep their values.
            if (p[0] == 0) { InRun = false; Changed?.Invoke(); return; }
            var at = 1;
            // No read result is checked here. Once a read fails, every later field stays at 0 or
            // empty and is still written, with InRun set true.
            RdS(p, ref at, out var key);
            RdI(p, ref at, out int stage);
            RdI(p, ref at, out int stageCount);
            RdI(p, ref at, out int kills);
            RdI(p, ref at, out int total);
            RdI(p, ref at, out int secL);
            RdI(p, ref at, out int own);
            RdS(p, ref at, out string msg);
            InRun = true;
            Stage = stage; StageCount = stageCount; Kills = kills; ClearCount = total; SecondsLeft = secL; OwnSecondsLeft = own;
            MessageKey = msg;
            Changed?.Invoke();
        }
    }
}
