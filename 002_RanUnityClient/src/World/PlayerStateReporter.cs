using System;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>ส่ง position+map ของตัวเองให้ server ทุกระยะ เพื่อให้คนอื่นเห็นเรา</summary>
    public sealed class PlayerStateReporter : MonoBehaviour
    {
        /// <summary>
        /// Reports go out at most once per Interval; only a successful SendReport pushes nextSendAt
        /// forward.
        /// </summary>
        const float Interval = 0.2f;      // 200ms
        /// <summary>
        /// Compared as a square against the squared distance, so 0.5 m of movement becomes a
        /// threshold of 0.25.
        /// </summary>
        const float MinDelta = 0.5f;

        float nextSendAt;
        Vector3 lastSent;
        bool everSent;

        /// <summary>True once the position has been saved while standing still; cleared when the player moves
        /// and a report goes out again.</summary>
        bool parked;

        // PlayerPrefs keys ต่อ ChaNum
        int keyedChaNum;
        string keyMap, keyGate, keyPosX, keyPosY, keyPosZ;

        // Horizontal speed of this character (world units / second), smoothed; sent with every report.
        float ownSpeed;
        Vector3 prevFramePos;
        bool prevFramePosValid;

        /// <summary>
        /// Set by the most recently enabled reporter and read by FlushBeforeAttack.
        /// </summary>
        static PlayerStateReporter current;

        /// <summary>Sends the current position at once, so an attack is judged where the attacker
        /// actually stands rather than at the last periodic report.</summary>
        public static void FlushBeforeAttack()
        {
            var reporter = current;
            // lastSent has no meaning until one report has gone out, so nothing is flushed before
            // that.
            if (reporter == null || !reporter.isActiveAndEnabled || !reporter.everSent) return;

            Vector3 p = reporter.transform.position;
            // Skip when nothing changed - the common case while standing still.
            if ((p - reporter.lastSent).sqrMagnitude < 0.25f * 0.25f) return;
            // Don't send again within FlushMinGap of the last report.
            if (Time.time - reporter.lastSentAt < FlushMinGap) return;

            // Cleared so that the next stop saves the position again.
            reporter.parked = false;
            reporter.SendReport(p);
        }

        // x, y, z, map, speed, running flag
        readonly byte[] moveStateBody = new byte[21];

        void Update()
        {
            // Horizontal speed, smoothed over frames.
            Vector3 posNow = transform.position;
            // Frames with no measurable time are skipped to avoid dividing by nearly zero.
            if (prevFramePosValid && Time.deltaTime > 0.0001f)
            {
                var step = posNow - prevFramePos;
                // Height changes such as falls or lifts do not count toward speed.
                step.y = 0f;
                float instant = step.magnitude / Time.deltaTime;
                // A step of 2000 units/s or more is treated as a jump in position and leaves the
                // smoothed speed as it was.
                if (instant < 2000f)
                    ownSpeed = Mathf.Lerp(ownSpeed, instant, Mathf.Clamp01(Time.deltaTime * 12f));
            }
            prevFramePos = posNow;
            prevFramePosValid = true;

            if (Time.time < nextSendAt) return;

            Vector3 p = transform.position;
            float dist = (p - lastSent).sqrMagnitude;
            // Standing still: save the spot once, then stay quiet until the player moves again.
            if (everSent && dist < MinDelta * MinDelta)
            {
                if (!parked) { parked = true; SavePositionToPrefs(); }
                return;  // don't spam
            }

            parked = false;
            // Saving happens before the connection check in SendReport. While disconnected,
            // nextSendAt does not advance, so this runs every frame.
            SavePositionToPrefs();

            SendReport(p);
        }

        const float FlushMinDelta = 0.25f;      // m
        const float FlushMinGap = 0.045f;       // s

        float lastSentAt = -999f;

        void OnEnable() { current = this; }

        /// <summary>
        /// Low byte first: 0x01020304 is written as 04 03 02 01.
        /// </summary>
        static void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        void EnsureKeys(int chaNum)
        {
            // keyedChaNum starts at 0 and callers only pass ChaNum > 0, so the first call always
            // builds the keys.
            if (keyedChaNum == chaNum) return;
            keyedChaNum = chaNum;
            keyMap  = $"Ran_LastMap_{chaNum}";
            keyGate = $"Ran_LastGate_{chaNum}";
            keyPosX = $"Ran_LastPosX_{chaNum}";
            keyPosY = $"Ran_LastPosY_{chaNum}";
            keyPosZ = $"Ran_LastPosZ_{chaNum}";
        }

        /// <summary>บันทึกตำแหน่งล่าสุดของ player ลง PlayerPrefs (ต่อ ChaNum) — refresh/reconnect ใน world เดียวกันไม่เทเลพอร์ต.</summary>
        void SavePositionToPrefs()
        {
            // Don't save position until the server has confirmed our char selection (ChaNum > 0).
            if (GameSession.ChaNum <= 0) return;
            Vector3 p = transform.position;
            // Anything within 0.1 m of the origin (0.01 squared) counts as not yet placed.
            if (p.sqrMagnitude < 0.01f) return;  // ไม่เซฟ uninitialized (0,0,0)
            EnsureKeys(GameSession.ChaNum);
            PlayerPrefs.SetInt(keyMap, GameSession.MapId);
            PlayerPrefs.SetInt(keyGate, GameSession.GateId);
            PlayerPrefs.SetFloat(keyPosX, p.x);
            PlayerPrefs.SetFloat(keyPosY, p.y);
            PlayerPrefs.SetFloat(keyPosZ, p.z);
        }

        void SendReport(Vector3 p)
        {
            var nm = NetworkManager.Instance;
            // When not connected, no state changes, so everSent stays false and the next Update
            // tries again.
            if (nm == null || !nm.IsConnected) return;
            nextSendAt = Time.time + Interval;
            lastSentAt = Time.time;
            lastSent = p;
            everSent = true;

            // Floats are sent as their raw IEEE 754 bits.
            WriteInt32(moveStateBody, 0, BitConverter.SingleToInt32Bits(p.x));
            WriteInt32(moveStateBody, 4, BitConverter.SingleToInt32Bits(p.y));
            WriteInt32(moveStateBody, 8, BitConverter.SingleToInt32Bits(p.z));
            WriteInt32(moveStateBody, 12, GameSession.MapId);
            WriteInt32(moveStateBody, 16, BitConverter.SingleToInt32Bits(ownSpeed));
            moveStateBody[20] = PlayerMovement.ReportedRunning ? (byte)1 : (byte)0;
            nm.SendData(PacketHandler.CreatePacket(412u, moveStateBody));
        }

        void OnDisable()
        {
            // ล่าสุด state ก่อน disable (เช่น scene unload, app quit)
            SavePositionToPrefs();
            // Writes the pending PlayerPrefs values to disk now rather than waiting for Unity to
            // do it.
            PlayerPrefs.Save();
        }

        void OnApplicationQuit()
        {
            SavePositionToPrefs();
            PlayerPrefs.Save();
        }
    }
}
