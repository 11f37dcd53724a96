using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace RanUnityClient.World
{
    /// <summary>
    /// The game's content bundles: the list the bundle manifest gives (the manifest bundle named
    /// after the bundle folder, at the same base as the data patch), their download into the
    /// engine's bundle cache, the bundles open now, and the loads the game makes from them:
    /// models, animations, effects, audio, map prefabs and the navigation mesh. An asset no open
    /// bundle holds is looked for in Resources; else it loads as null, and the caller goes on
    /// without it.
    /// </summary>
    public static class RanMapBundles
    {
        const string ManifestAsset = "AssetBundleManifest";
        const string ListLeaf = "bundles.txt";
        const int Attempts = 3;
        const float StallSeconds = 30f;

        /// <summary>Raised with a bundle's name once it is open.</summary>
        public static event Action<string> BundleOpened;

        static string[] names = Array.Empty<string>();
        static readonly Dictionary<string, Hash128> hashOf = new Dictionary<string, Hash128>(StringComparer.Ordinal);
        static readonly Dictionary<string, AssetBundle> open = new Dictionary<string, AssetBundle>(StringComparer.Ordinal);
        static readonly HashSet<string> failed = new HashSet<string>(StringComparer.Ordinal);
        static readonly Dictionary<string, long> fetching = new Dictionary<string, long>(StringComparer.Ordinal);
        static int jobs;

        static string ListPath => Path.Combine(Application.persistentDataPath, "patch", ListLeaf);
        static string Url(string name) => RanPatchClient.BundleDir + name;
        // Bundle names are lower case, as the engine writes them.
        static string Key(string name) => string.IsNullOrEmpty(name) ? string.Empty : name.ToLowerInvariant();

        /// <summary>A manifest fetch or a bundle download is under way.</summary>
        public static bool Busy => jobs > 0;
        /// <summary>Bytes received so far by the downloads under way.</summary>
        public static long InflightBytes { get { long n = 0; foreach (var b in fetching.Values) n += b; return n; } }
        public static float Progress => ContentProgress;

        // ---------------- patch gate ----------------

        /// <summary>The manifest came from the server this run.</summary>
        public static bool GateManifestReady { get; private set; }
        public static string[] GateBundleNames => names;

        /// <summary>
        /// Fetches the bundle manifest and keeps its list. When the server cannot be reached the
        /// list saved by the last good fetch is used, so the cached bundles still open; the gate
        /// itself offers the retry.
        /// </summary>
        public static IEnumerator GateEnsureManifest()
        {
            if (GateManifestReady) yield break;
            jobs++;
            try
            {
                string url = RanPatchClient.BundleDir + RanPage.ManifestName + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                using (var req = UnityWebRequestAssetBundle.GetAssetBundle(url))
                {
                    req.timeout = 8;
                    yield return req.SendWebRequest();
                    AssetBundle bundle = req.result == UnityWebRequest.Result.Success ? DownloadHandlerAssetBundle.GetContent(req) : null;
                    AssetBundleManifest manifest = bundle != null ? bundle.LoadAsset<AssetBundleManifest>(ManifestAsset) : null;
                    if (manifest != null)
                    {
                        var list = new List<(string, Hash128)>();
                        foreach (string n in manifest.GetAllAssetBundles()) list.Add((n, manifest.GetAssetBundleHash(n)));
                        SetList(list);
                        SaveList();
                        GateManifestReady = true;
                        Debug.Log($"[bundles] manifest {names.Length} ก้อน จาก {RanPatchClient.BundleDir}");
                    }
                    else Debug.LogWarning($"[bundles] โหลด manifest ไม่ได้ ({req.result} {req.error})");
                    if (bundle != null) bundle.Unload(true);
                }
                if (!GateManifestReady && names.Length == 0) LoadList();
            }
            finally { jobs--; }
        }

        /// <summary>This version of the bundle is already in the engine's cache.</summary>
        public static bool GateIsCached(string name)
            => hashOf.TryGetValue(Key(name), out Hash128 hash) && Caching.IsVersionCached(Url(Key(name)), hash);

        /// <summary>Where the bundle downloads from and the version the cache keeps; false when the
        /// manifest does not list it.</summary>
        public static bool GateDownloadInfo(string name, out string url, out Hash128 hash)
        {
            url = null;
            if (!hashOf.TryGetValue(Key(name), out hash)) return false;
            url = Url(Key(name));
            return true;
        }

        static void SetList(List<(string name, Hash128 hash)> list)
        {
            hashOf.Clear();
            foreach (var (n, h) in list) if (!string.IsNullOrEmpty(n)) hashOf[Key(n)] = h;
            names = new string[hashOf.Count];
            hashOf.Keys.CopyTo(names, 0);
        }

        static void SaveList()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ListPath));
                var lines = new List<string>(names.Length);
                foreach (string n in names) lines.Add(n + "\t" + hashOf[n]);
                File.WriteAllLines(ListPath, lines);
            }
            catch (Exception e) { Debug.LogWarning("[bundles] เก็บรายการลงเครื่องไม่ได้: " + e.Message); }
        }

        static void LoadList()
        {
            try
            {
                if (!File.Exists(ListPath)) return;
                var list = new List<(string, Hash128)>();
                foreach (string line in File.ReadAllLines(ListPath))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) list.Add((line.Substring(0, tab), Hash128.Parse(line.Substring(tab + 1))));
                }
                SetList(list);
            }
            catch (Exception e) { Debug.LogWarning("[bundles] อ่านรายการในเครื่องไม่ได้: " + e.Message); }
        }

        // ---------------- what must be open ----------------

        /// <summary>Every bundle the manifest lists; nothing when there is no list.</summary>
        public static IReadOnlyList<string> ContentBundles => names;
        public static bool ContentReady => FirstMissing(names) == null;
        public static float ContentProgress => ProgressOf(names);
        public static IEnumerator EnsureContent() => EnsureMany(names);

        // A stage is the whole content set: only the lite page splits it.
        public static IReadOnlyList<string> StageRequired(bool lobby) => ContentBundles;
        public static bool StageReady(bool lobby) => ContentReady;
        public static float StageProgress(bool lobby) => ContentProgress;
        public static IEnumerator EnsureStage(bool lobby) => EnsureContent();

        /// <summary>Music sits in the content set.</summary>
        public static IEnumerator EnsureBgm(string track) => EnsureContent();

        /// <summary>A map's own bundle carries the map's name.</summary>
        public static IEnumerator Ensure(string bundle) => EnsureMany(new[] { bundle });
        public static bool Ready(string bundle) => open.ContainsKey(Key(bundle));

        public static string MobBundleOf(string modelId) => RanBundleHash.MobBundleOf(modelId);
        public static bool MobReady(string modelId) => Ready(MobBundleOf(modelId));

        /// <summary>Opens a mob's model bucket and its animation bucket, in the background.</summary>
        public static void RequestMob(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return;
            RanLoadingScreen.StartExtra(EnsureMany(new[] { MobBundleOf(modelId), RanBundleHash.MobAnimBundleOfModel(modelId) }));
        }

        /// <summary>The first listed bundle that is not open; names the manifest does not list
        /// cannot be fetched and do not count.</summary>
        public static string FirstMissing(IEnumerable<string> bundles)
        {
            if (bundles == null) return null;
            foreach (string b in bundles)
            {
                string k = Key(b);
                if (hashOf.ContainsKey(k) && !open.ContainsKey(k)) return b;
            }
            return null;
        }

        public static string FirstFailed(IEnumerable<string> bundles)
        {
            if (bundles == null) return null;
            foreach (string b in bundles) if (failed.Contains(Key(b))) return b;
            return null;
        }

        /// <summary>Lets the next ensure try these again.</summary>
        public static void ClearFailures(IEnumerable<string> bundles)
        {
            if (bundles == null) return;
            foreach (string b in bundles) failed.Remove(Key(b));
        }

        /// <summary>Share of the listed bundles open, a download under way counting by its bytes
        /// against the patch list's size; 1 when none is listed.</summary>
        public static float ProgressOf(IEnumerable<string> bundles)
        {
            if (bundles == null) return 1f;
            float done = 0f;
            int count = 0;
            foreach (string b in bundles)
            {
                string k = Key(b);
                if (!hashOf.ContainsKey(k)) continue;
                count++;
                if (open.ContainsKey(k)) done += 1f;
                else if (fetching.TryGetValue(k, out long got))
                {
                    long size = RanPatchClient.SizeOf(k);
                    if (size > 0) done += Mathf.Clamp01((float)got / size);
                }
            }
            return count == 0 ? 1f : done / count;
        }

        /// <summary>Opens each listed bundle that is not open, one at a time, from the cache or
        /// the server. A bundle that fails is left for the caller's retry (ClearFailures).</summary>
        public static IEnumerator EnsureMany(IEnumerable<string> bundles)
        {
            if (bundles == null) yield break;
            var want = new List<string>();
            foreach (string b in bundles)
            {
                string k = Key(b);
                if (hashOf.ContainsKey(k) && !want.Contains(k)) want.Add(k);
            }
            jobs++;
            try
            {
                foreach (string k in want)
                {
                    // Another ensure already fetching this one: wait for it.
                    while (fetching.ContainsKey(k)) yield return null;
                    if (open.ContainsKey(k) || failed.Contains(k)) continue;
                    yield return Fetch(k);
                }
            }
            finally { jobs--; }
        }

        static IEnumerator Fetch(string name)
        {
            fetching[name] = 0;
            try
            {
                for (int attempt = 1; attempt <= Attempts; attempt++)
                {
                    AssetBundle bundle = null;
                    string error;
                    using (var req = UnityWebRequestAssetBundle.GetAssetBundle(Url(name), hashOf[name]))
                    {
                        var op = req.SendWebRequest();
                        // Only 30 s without a byte ends an attempt; a slow download goes on.
                        float stall = 0f;
                        ulong last = 0;
                        while (!op.isDone)
                        {
                            if (req.downloadedBytes != last) { last = req.downloadedBytes; stall = 0f; }
                            else stall += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
                            if (stall > StallSeconds) { req.Abort(); break; }
                            fetching[name] = (long)req.downloadedBytes;
                            yield return null;
                        }
                        if (req.result == UnityWebRequest.Result.Success) bundle = DownloadHandlerAssetBundle.GetContent(req);
                        error = req.error;
                    }
                    if (bundle != null) { Opened(name, bundle); yield break; }
                    RanRuntimeCounters.Inc(RanCounter.BundleFail, name);
                    Debug.LogWarning($"[bundles] เปิด {name} ไม่ได้ (รอบ {attempt}): {error}");
                    if (attempt < Attempts)
                    {
                        RanRuntimeCounters.Inc(RanCounter.BundleRetry, name);
                        yield return new WaitForSecondsRealtime(1.5f * attempt);
                    }
                }
                RanRuntimeCounters.Inc(RanCounter.BundleStall, name);
                failed.Add(name);
            }
            finally { fetching.Remove(name); }
        }

        static void Opened(string name, AssetBundle bundle)
        {
            open[name] = bundle;
            failed.Remove(name);
            if (name == RanBundleHash.GoldBase) RanLazyContent.OnGoldBaseOpened(bundle);
            BundleOpened?.Invoke(name);
        }

        // ---------------- loads ----------------

        /// <summary>
        /// The asset at a resource path (e.g. "Effects/world_gate"), looked for by its file name:
        /// first in the bundle the path routes to (mob buckets, split families, effects), then in
        /// every open bundle, then among the assets built into the player (Resources), as the
        /// character skeletons are. Null when none holds it.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            foreach (AssetBundle b in Candidates(path, out string leaf))
            {
                T asset = b.LoadAsset<T>(leaf);
                if (asset != null) return asset;
            }
            return Resources.Load<T>(path);
        }

        public static GameObject LoadPrefab(string path) => Load<GameObject>(path);

        /// <summary>
        /// A binary asset whose bytes open with <paramref name="magic"/>: other text assets of the
        /// same file name (a map's name is the name of several of its assets) are passed over.
        /// </summary>
        public static TextAsset LoadTextAssetWithMagic(string path, byte[] magic)
        {
            foreach (AssetBundle b in Candidates(path, out string leaf))
            {
                TextAsset asset = b.LoadAsset<TextAsset>(leaf);
                if (asset != null && StartsWith(asset.bytes, magic)) return asset;
            }
            return null;
        }

        static IEnumerable<AssetBundle> Candidates(string path, out string leaf)
        {
            leaf = string.IsNullOrEmpty(path) ? string.Empty : Path.GetFileName(path.Replace('\\', '/'));
            var list = new List<AssetBundle>();
            if (leaf.Length == 0 || open.Count == 0) return list;
            string route = RanBundleHash.RouteMobAsset(path) ?? RanBundleHash.RouteSplitOverride(path, RanLazyContent.GoldenBucketOfLeaf);
            if (route != null && open.TryGetValue(route, out AssetBundle routed)) list.Add(routed);
            foreach (var kv in open) if (kv.Key != route) list.Add(kv.Value);
            return list;
        }

        static bool StartsWith(byte[] data, byte[] magic)
        {
            if (data == null || magic == null || data.Length < magic.Length) return false;
            for (int i = 0; i < magic.Length; i++) if (data[i] != magic[i]) return false;
            return true;
        }
    }
}
