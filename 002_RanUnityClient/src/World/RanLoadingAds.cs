/*
 * Fetches a JSON list of loading-screen images, caches the list and the images under persistent
 * data, and picks one image at random, weighted. Prefetch runs once per session and is skipped
 * during a lite recovery boot. Otherwise it creates a persistent hidden object whose Runner hosts
 * the Fetch coroutine. Fetch prefers the remote list and falls back to the cached copy. It reads
 * each image from cache or downloads it, decodes it into a texture, and finally deletes cached
 * files the list no longer names. TryPick reads the shared ads list, which fills one image per
 * frame, so a pick made during a fetch sees only the images decoded so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace RanUnityClient.World
{
    public static class RanLoadingAds
    {
        [Serializable] private class Manifest { public int version; public Item[] items; }
        [Serializable] private class Item { public int id; public string url; public int seconds; public int weight; }

        private sealed class Ad
        {
            public int Id;
            public string Url;
            public int Seconds;
            public int Weight;
            public Texture2D Texture;
        }

        private static readonly List<Ad> ads = new List<Ad>();
        private static Runner runner;
        private static bool started;

        private const string ManifestUrl = "https://loading.example/api/loading";
        private const string CacheFolder = "loading-ads";
        private const int TimeoutSeconds = 8;

        public static void Prefetch()
        {
            if (started) return;
            // The flag is set before the recovery check, so a skipped session never fetches later.
            started = true;
            if (RanPage.IsLite && RanPage.Recovery)
            {
                Debug.Log("[LoadingAds] recovery boot - remote loading images skipped, built-in art stays.");
                return;
            }
            if (runner == null)
            {
                var go = new GameObject("RanLoadingAds");
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            runner.StartCoroutine(runner.Fetch());
        }

        /// <summary>
        /// Only ads with a texture count, and each weight is at least 1. For example, weights 3, 0
        /// and 2 sum to 6, and a roll of 4 goes 4-3=1, then 1-1=0, then 0-2=-2, picking the third
        /// ad. The display time is clamped to 1 to 15 seconds.
        /// </summary>
        public static bool TryPick(out Texture2D texture, out float seconds)
        {
            texture = null;
            seconds = 0f;
            int sum = 0;
            foreach (var a in ads)
                if (a.Texture != null) sum += Mathf.Max(1, a.Weight);
            if (sum <= 0) return false;
            int roll = UnityEngine.Random.Range(0, sum);
            foreach (var a in ads)
            {
                if (a.Texture == null) continue;
                roll -= Mathf.Max(1, a.Weight);
                if (roll < 0)
                {
                    texture = a.Texture;
                    seconds = Mathf.Clamp(a.Seconds, 1, 15);
                    return true;
                }
            }
            return false;
        }

        private static string CacheDir => Path.Combine(Application.persistentDataPath, CacheFolder);
        private static string ManifestPath => Path.Combine(CacheDir, "manifest.json");

        /// <summary>
        /// Prefixing the id keeps names distinct. An extension longer than five characters
        /// (including the dot), or a URL that fails to parse, falls back to ".jpg". For example, id
        /// 7 with path "/img/Banner.PNG" gives "7-Banner.png".
        /// </summary>
        private static string FileNameOf(Item it)
        {
            string ext = ".jpg";
            try
            {
                string e = Path.GetExtension(new Uri(it.url).AbsolutePath);
                if (!string.IsNullOrEmpty(e) && e.Length <= 5) ext = e.ToLowerInvariant();
            }
            catch { }
            string name = "";
            try { name = Path.GetFileNameWithoutExtension(new Uri(it.url).AbsolutePath); } catch { }
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return $"{it.id}-{name}{ext}";
        }

        private sealed class Runner : MonoBehaviour
        {
            public IEnumerator Fetch()
            {
                Manifest man = null;
                using (var req = UnityWebRequest.Get(ManifestUrl))
                {
                    req.timeout = TimeoutSeconds;
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        // The manifest text is cached only when it parses with items, so a bad
                        // response never replaces a good cached copy.
                        man = Parse(req.downloadHandler.text);
                        if (man != null)
                        {
                            try
                            {
                                Directory.CreateDirectory(CacheDir);
                                File.WriteAllText(ManifestPath, req.downloadHandler.text);
                            }
                            catch (Exception e) { Debug.LogWarning("[LoadingAds] cache manifest: " + e.Message); }
                        }
                    }
                    else
                    {
                        Debug.LogWarning("[LoadingAds] manifest fetch failed: " + req.error + " - using the cached list.");
                    }
                }
                if (man == null)
                {
                    try
                    {
                        if (File.Exists(ManifestPath)) man = Parse(File.ReadAllText(ManifestPath));
                    }
                    catch (Exception e) { Debug.LogWarning("[LoadingAds] cached manifest: " + e.Message); }
                }
                // Returning here before ads.Clear leaves any earlier list in place.
                if (man == null || man.items == null || man.items.Length == 0)
                {
                    Debug.Log("[LoadingAds] no remote loading images - built-in art stays.");
                    yield break;
                }

                ads.Clear();
                var keep = new HashSet<string>();
                foreach (var it in man.items)
                {
                    if (it == null || string.IsNullOrEmpty(it.url)) continue;
                    string fname = FileNameOf(it);
                    keep.Add(fname);

                    var ad = new Ad { Id = it.id, Url = it.url, Seconds = it.seconds, Weight = it.weight };
                    ads.Add(ad);

                    string path = Path.Combine(CacheDir, fname);
                    byte[] data = null;
                    if (File.Exists(path))
                    {
                        try { data = File.ReadAllBytes(path); } catch { data = null; }
                    }
                    if (data == null)
                    {
                        using (var req = UnityWebRequest.Get(it.url))
                        {
                            req.timeout = 20;
                            yield return req.SendWebRequest();
                            if (req.result != UnityWebRequest.Result.Success)
                            {
                                Debug.LogWarning($"[LoadingAds] image {it.id} failed: {req.error}");
                                // A failed download leaves the ad in the list with no texture,
                                // which TryPick skips. This continue also skips the per-item frame
                                // yield.
                                continue;
                            }
                            data = req.downloadHandler.data;
                            try
                            {
                                Directory.CreateDirectory(CacheDir);
                                File.WriteAllBytes(path, data);
                            }
                            catch (Exception e) { Debug.LogWarning($"[LoadingAds] cache image {it.id}: {e.Message}"); }
                        }
                    }

                    var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    // Marking the image non-readable drops the CPU copy after upload.
                    if (data != null && tex.LoadImage(data, markNonReadable: true))
                    {
                        tex.wrapMode = TextureWrapMode.Clamp;
                        ad.Texture = tex;
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(tex);
                        // Deleting an undecodable cached file makes the next run download it
                        // again.
                        try { File.Delete(path); } catch { }
                    }
                    yield return null;
                }

                try
                {
                    // Removes cached images not named by the current manifest. Names of failed
                    // downloads stay in keep, and any IO error ends the sweep silently.
                    foreach (var f in Directory.GetFiles(CacheDir))
                    {
                        string n = Path.GetFileName(f);
                        if (n == "manifest.json") continue;
                        if (!keep.Contains(n)) File.Delete(f);
                    }
                }
                catch { }

                int ready = 0;
                foreach (var a in ads) if (a.Texture != null) ready++;
                Debug.Log($"[LoadingAds] {ready}/{ads.Count} loading image(s) ready.");
            }

            private static Manifest Parse(string json)
            {
                try
                {
                    var m = JsonUtility.FromJson<Manifest>(json);
                    // A manifest without items is treated like a parse failure, so callers only
                    // need to check for null.
                    return m != null && m.items != null ? m : null;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[LoadingAds] manifest parse: " + e.Message);
                    return null;
                }
            }
        }
    }
}
