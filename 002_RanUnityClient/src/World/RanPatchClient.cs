/*
 * Loads a patch manifest over HTTP and keeps its build string, total byte count and per-file sizes
 * as static state. Fetch runs as a coroutine and requests the manifest from BundleDir. When Apply
 * accepts the response, Fetch also writes the raw text to a local cache; if the request fails, it
 * parses the cached copy instead. Apply is the only place that replaces Build, TotalBytes and the
 * size table. Ready marks that one fetch attempt has finished, whatever its outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace RanUnityClient.World
{
    /// <summary>ตัวโหลด <b>patch manifest ของเกม</b> จาก CDN (bundles-pc)
    /// <para>อ่าน build, ขนาดรวม และขนาดแต่ละไฟล์จาก patch-manifest.json
    /// แล้วเก็บลงเครื่องไว้ใช้ตอนโหลดจากเว็บไม่ได้</para></summary>
    public static class RanPatchClient
    {
        public const string DefaultBundleDir = "https://cdn.game-patch.example/pc/bundles-pc/";
        public const string PrefsBundleBase   = "ep9.bundleBasePc";
        const string ManifestLeaf = "patch-manifest.json";

        // ── manifest สำหรับแสดงผล (สมบูรณ์/%) ─────────────────────────
        // รูปแบบ server: { "totalBytes": B, "build": "…", "files": [ {"n","s"}, … ] }
        [Serializable] sealed class Manifest { public string build=""; public List<Row> files = new(); public long totalBytes; }
        /// <summary>
        /// The field names n and s must match the manifest's JSON keys for JsonUtility to fill
        /// them.
        /// </summary>
        [Serializable] sealed class Row      { public string n=""; public long s; }

        public static string Build { get; private set; } = string.Empty;
        public static bool   Ready { get; private set; }
        public static long   TotalBytes { get; private set; }

        /// <summary>
        /// Keyed by each row's n value and rebuilt on every successful Apply.
        /// </summary>
        static readonly Dictionary<string, long> sizeOf = new();

        public static string BundleDir
        {
            get
            {
                var b = PlayerPrefs.GetString(PrefsBundleBase, string.Empty).Trim();
                if (string.IsNullOrEmpty(b)) b = DefaultBundleDir;
                return b.EndsWith("/") ? b : b + "/";
            }
        }

        static string CacheDir  => Path.Combine(Application.persistentDataPath, "patch");
        static string CachePath => Path.Combine(CacheDir, ManifestLeaf);

        /// <summary>
        /// Returns 0 for unknown names and for any call made before a manifest is applied.
        /// </summary>
        public static long SizeOf(string name) => sizeOf.TryGetValue(name, out var s) ? s : 0;

        public static IEnumerator Fetch()
        {
            if (Ready) yield break;    // โหลดแล้ว ไม่ต้องโหลดซ้ำ

            // The seconds timestamp makes each request URL differ, so an intermediate HTTP cache
            // does not serve an old manifest.
            var url = BundleDir + ManifestLeaf + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 8;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success && Apply(req.downloadHandler.text, "เว็บ"))
                {
                    // If writing the cache fails, the failure is only logged and the freshly
                    // applied manifest is still used.
                    try { Directory.CreateDirectory(CacheDir); File.WriteAllText(CachePath, req.downloadHandler.text); }
                    catch (Exception e) { Debug.LogWarning("[patch] เก็บ manifest ลงเครื่องไม่ได้: " + e.Message); }
                    Ready = true;
                    yield break;
                }
                Debug.LogWarning($"[patch] โหลด {ManifestLeaf} ไม่ได้ ({req.result} {req.error}) - ลองใช้ตัวที่แคชไว้");
            }

            // โหลดใหม่ไม่ได้ (ไม่มีเว็บ/timeout) ใช้ตัวที่เคยโหลดไว้ก่อน
            try { if (File.Exists(CachePath)) Apply(File.ReadAllText(CachePath), "แคช"); }
            catch (Exception e) { Debug.LogWarning("[patch] อ่าน manifest แคชไม่ได้: " + e.Message); }
            // Ready becomes true even when both the web request and the cache fail, which leaves
            // Build empty and every size at 0.
            Ready = true;       // ลอง 1 ครั้งต่อรอบ ไม่ต้องรอ timeout 8 วิ ซ้ำทุกครั้ง
        }

        static bool Apply(string json, string source)
        {
            try
            {
                var m = JsonUtility.FromJson<Manifest>(json);
                // A missing or empty build rejects the manifest and leaves earlier values
                // untouched; malformed JSON throws and is caught below as false.
                if (m == null || string.IsNullOrEmpty(m.build)) return false;
                Build = m.build.Trim();
                TotalBytes = m.totalBytes;
                sizeOf.Clear();
                // Rows with an empty name are skipped, and a repeated name keeps the last size.
                if (m.files != null) foreach (var f in m.files) if (!string.IsNullOrEmpty(f.n)) sizeOf[f.n] = f.s;
                // Dividing by 1048576 converts bytes to MiB, so 524288000 bytes logs as 500 MB.
                Debug.Log($"[patch] manifest ({source}) build={Build} รวม {TotalBytes / 1048576f:N0} MB จาก {BundleDir}");
                return true;
            }
            catch { return false; }
        }
    }
}
