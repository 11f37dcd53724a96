/*
 * Copies every message Unity reports into a text file under persistentDataPath, in debug builds
 * only. Install runs before the first scene loads. It moves the last run's file aside, opens a
 * writer and writes a device header, then hooks OnLog to incoming messages and Close to quitting.
 * OnLog appends one timestamped line per message under a lock shared with the header write and
 * Close. It flushes at once on errors and otherwise every 40 lines.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace RanUnityClient
{
    /// <summary>
    /// บันทึก log ของเกมลงไฟล์ใน persistentDataPath เพื่อเปิดดูหลังจบเล่นได้ (เฉพาะ debug build)
    ///
    /// ใช้ logMessageReceived ไม่ใช่ log() แยก - ครอบได้ทั้งของเราและของ Unity
    ///
    /// ไฟล์:
    ///   ran-log.txt       - ของรอบปัจจุบัน
    ///   ran-log-prev.txt  - ของรอบก่อน
    /// </summary>
    public static class RanDeviceLog
    {
        const string FileName = "ran-log.txt";
        const string PreviousName = "ran-log-prev.txt";

        /// <summary>flush ทุก N บรรทัด - กัน log ค้างใน buffer ตอน crash แต่ไม่ flush ทุก log</summary>
        const int FlushEveryLines = 40;

        /// <summary>
        /// Null until Install opens the file and again after Close; OnLog and Close check it under
        /// Gate.
        /// </summary>
        static StreamWriter writer;
        static int sinceFlush;
        static readonly object Gate = new object();

        public static string LogPath { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (!Debug.isDebugBuild) return;

            // A second call while the file is open leaves it alone rather than rotating again.
            if (writer != null) return;

            try
            {
                var dir = Application.persistentDataPath;
                LogPath = Path.Combine(dir, FileName);

                var previous = Path.Combine(dir, PreviousName);
                // Rotation keeps one earlier run: the old previous file is deleted first because
                // File.Move fails when the target exists, then the current file takes its place.
                if (File.Exists(LogPath))
                {
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(LogPath, previous);
                }

                // false = เขียนทับของเดิม
                writer = new StreamWriter(LogPath, append: false, Encoding.UTF8) { AutoFlush = false };
            }
            catch (Exception e)
            {
                // If the file cannot be opened, nothing is subscribed, and the game runs with only
                // Unity's own log.
                Debug.LogWarning($"[RanDeviceLog] could not open the log file: {e.Message}");
                return;
            }

            // The header is written before OnLog is subscribed, so it lands first in the file, and
            // its own Debug.Log does not copy it in a second time.
            WriteHeader();

            Application.logMessageReceived += OnLog;
            Application.quitting += Close;

            Debug.Log($"[RanDeviceLog] writing to {LogPath}");
        }

        // ข้อมูลรุ่น/GPU อยู่ต้นไฟล์ - อ่าน log โดยยังไม่รู้รุ่นเครื่องก็วินิจฉัยไม่ได้
        static void WriteHeader()
        {
            var b = new StringBuilder();
            b.AppendLine("=== RAN Mobile device log ===");
            b.AppendLine($"unity          {Application.unityVersion}");
            b.AppendLine($"device         {SystemInfo.deviceModel} ({SystemInfo.operatingSystem})");
            b.AppendLine($"cpu/ram        {SystemInfo.processorType} / {SystemInfo.systemMemorySize} MB");
            b.AppendLine($"gpu            {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsDeviceVendor})");
            b.AppendLine($"graphics api   {SystemInfo.graphicsDeviceType} {SystemInfo.graphicsDeviceVersion}");
            b.AppendLine($"video memory   {SystemInfo.graphicsMemorySize} MB");
            b.AppendLine($"screen         {Screen.width}x{Screen.height} @ {Screen.dpi} dpi");
            b.AppendLine($"msaa supported {SystemInfo.supportsMultisampledTextures}");

            b.AppendLine("texture formats this GPU accepts:");
            AppendFormat(b, TextureFormat.DXT1);
            AppendFormat(b, TextureFormat.DXT5);
            AppendFormat(b, TextureFormat.ASTC_6x6);
            AppendFormat(b, TextureFormat.ETC2_RGBA8);
            AppendFormat(b, TextureFormat.RGBA32);
            b.AppendLine("=============================");

            var text = b.ToString();
            lock (Gate)
            {
                writer.Write(text);
                writer.Flush();
            }

            // ส่งเข้า Player.log ด้วย
            Debug.Log(text);
        }

        static void AppendFormat(StringBuilder b, TextureFormat format)
        {
            bool ok;
            // A query that throws is reported as unsupported instead of aborting the header.
            try { ok = SystemInfo.SupportsTextureFormat(format); }
            catch (Exception) { ok = false; }
            // Pads the format name to 12 characters, left-aligned, so the true/false column lines
            // up, e.g. "  DXT1         True".
            b.AppendLine($"  {format,-12} {ok}");
        }

        static void OnLog(string message, string stackTrace, LogType type)
        {
            lock (Gate)
            {
                // Messages arriving after Close find no writer and are dropped.
                if (writer == null) return;
                try
                {
                    // เวลา(วินาที)  ชนิด  ข้อความ
                    // เวลานับจากเริ่มเกม ไม่ใช่เวลาของโลก
                    writer.Write(Time.realtimeSinceStartup.ToString("0.00"));
                    writer.Write("  ");
                    writer.Write(type);
                    writer.Write("  ");
                    writer.WriteLine(message);

                    // error / assert / exception เอา stack ลงด้วย และ flush ทันที
                    if (type == LogType.Error || type == LogType.Assert || type == LogType.Exception)
                    {
                        if (!string.IsNullOrEmpty(stackTrace)) writer.WriteLine(stackTrace);

                        writer.Flush();
                        sinceFlush = 0;
                    }
                    else
                    {
                        // Counts only since the last flush: after 39 plain lines, an error flushes
                        // at once and resets the count, so the next flush comes 40 plain lines
                        // later.
                        if (++sinceFlush >= FlushEveryLines)
                        {
                            writer.Flush();
                            sinceFlush = 0;
                        }
                    }
                }
                catch (Exception)
                {
                    // ห้าม log ตอน log - ไม่งั้น error วน
                }
            }
        }

        static void Close()
        {
            lock (Gate)
            {
                if (writer == null) return;
                try
                {
                    writer.Flush();
                    writer.Dispose();
                }
                catch (Exception) { }
                // Cleared even when flush or dispose throws, so later OnLog calls stop writing.
                writer = null;
            }
        }
    }
}
