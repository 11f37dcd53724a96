// Engine stand-in (not Unity): bundles are engine data that cannot be read here, so opening one yields null (callers fall back).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        AssetBundle() { }

        static AssetBundle Open(string what)
        {
            Debug.LogError("Unable to read header from archive file: " + what);
            return null;
        }
        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0, 0);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0);
        /// <summary>
        /// crc and offset are ignored here, whereas Unity checks the CRC and starts reading at the
        /// offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            return Open(path);
        }
        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory(binary, 0);
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) => binary == null ? null : Open("memory");
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => LoadFromFileAsync(path, 0, 0);
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => LoadFromFileAsync(path, crc, 0);
        /// <summary>
        /// The request is already done when it is returned, with its completion raised in the
        /// constructor, whereas Unity finishes an async bundle load over later frames.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => new AssetBundleCreateRequest(LoadFromFile(path, crc, offset));
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => LoadFromMemoryAsync(binary, 0);
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary, uint crc) => new AssetBundleCreateRequest(LoadFromMemory(binary, crc));
        /// <summary>
        /// Always empty here, since nothing ever adds a bundle to s_loaded; Unity returns every
        /// bundle that is loaded.
        /// </summary>
        public static AssetBundle[] GetAllLoadedAssetBundles() => s_loaded.FindAll(b => b).ToArray();
        public static void UnloadAllAssetBundles(bool unloadAllObjects) { foreach (var b in s_loaded.ToArray()) b.Unload(unloadAllObjects); }

        public bool Contains(string name) => m_assets.ContainsKey(name);
        public string[] GetAllAssetNames() { var a = new string[m_assets.Count]; m_assets.Keys.CopyTo(a, 0); return a; }
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type) => name != null && m_assets.TryGetValue(name, out var o) && type.IsInstanceOfType(o) ? o : null;
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => LoadAssetAsync(name, typeof(T));
        /// <summary>
        /// Completes at once, unlike Unity's asynchronous asset load.
        /// </summary>
        public AssetBundleRequest LoadAssetAsync(string name, Type type) => new AssetBundleRequest(LoadAsset(name, type));
        public T[] LoadAllAssets<T>() where T : Object { var l = new List<T>(); foreach (var o in m_assets.Values) if (o is T t) l.Add(t); return l.ToArray(); }
        public Object[] LoadAllAssets() => LoadAllAssets<Object>();
        public void Unload(bool unloadAllLoadedObjects)
        {
            s_loaded.Remove(this);
            if (unloadAllLoadedObjects) foreach (var o in m_assets.Values) DestroyImmediate(o);
            m_assets.Clear();
            DestroyImmediate(this);
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle bundle) { assetBundle = bundle; isDone = true; RaiseCompleted(); }
        public AssetBundle assetBundle { get; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object asset) { this.asset = asset; isDone = true; RaiseCompleted(); }
        public Object asset { get; }
    }

    [Serializable]
    public struct Hash128 : IEquatable<Hash128>
    {
        ulong m_u64_0, m_u64_1;
        public Hash128(ulong u64_0, ulong u64_1) { m_u64_0 = u64_0; m_u64_1 = u64_1; }
        /// <summary>From 32 hex digits as ToString writes them (missing ones count as 0).</summary>
        public static Hash128 Parse(string hashString)
        {
            var s = (hashString ?? "").PadRight(32, '0');
            return new Hash128(ReadLE(s, 0), ReadLE(s, 16));
        }
        static ulong ReadLE(string s, int at)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v |= (ulong)Convert.ToByte(s.Substring(at + i * 2, 2), 16) << (i * 8);
            return v;
        }
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder(32);
            for (int i = 0; i < 8; i++) sb.Append(((m_u64_0 >> (i * 8)) & 0xFF).ToString("x2"));
            for (int i = 0; i < 8; i++) sb.Append(((m_u64_1 >> (i * 8)) & 0xFF).ToString("x2"));
            return sb.ToString();
        }
        public bool Equals(Hash128 o) => m_u64_0 == o.m_u64_0 && m_u64_1 == o.m_u64_1;
        public override bool Equals(object o) => o is Hash128 h && Equals(h);
        public override int GetHashCode() => HashCode.Combine(m_u64_0, m_u64_1);
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }

    public struct Cache
    {
        internal string m_path;
        public bool valid => m_path != null;
        public bool ready => valid;
        public long spaceOccupied
        {
            get
            {
                if (!Directory.Exists(m_path)) return 0;
                long n = 0;
                foreach (var f in Directory.GetFiles(m_path, "*", SearchOption.AllDirectories)) n += new FileInfo(f).Length;
                return n;
            }
        }
        public long maximumAvailableStorageSpace { get; set; }
    }

    /// <summary>The bundle list a manifest bundle carries; made only from such a bundle, which cannot be made here.</summary>
    public sealed class AssetBundleManifest : Object
    {
        readonly Dictionary<string, Hash128> m_hashes = new Dictionary<string, Hash128>();
        AssetBundleManifest() { }
        public string[] GetAllAssetBundles() { var a = new string[m_hashes.Count]; m_hashes.Keys.CopyTo(a, 0); return a; }
        public Hash128 GetAssetBundleHash(string assetBundleName) => assetBundleName != null && m_hashes.TryGetValue(assetBundleName, out var h) ? h : default;
    }

    public static class Caching
    {
        /// <summary>This version of the bundle at that address lies in the cache (as the bundle download keeps it).</summary>
        public static bool IsVersionCached(string url, Hash128 hash) =>
            !string.IsNullOrEmpty(url) && File.Exists(Path.Combine(currentCacheForWriting.m_path, Path.GetFileName(new Uri(url).AbsolutePath), hash.ToString(), "__data"));
        static Cache s_cache;
        public static Cache currentCacheForWriting
        {
            get
            {
                if (!s_cache.valid) s_cache = new Cache { m_path = Path.Combine(Application.persistentDataPath, "UnityCache"), maximumAvailableStorageSpace = long.MaxValue };
                return s_cache;
            }
            set => s_cache = value;
        }
    }
}
