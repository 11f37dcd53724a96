// Engine stand-in (not Unity): web requests over HttpClient. A request runs on a task; it is done (and its
// operation's `completed` raised, on the main thread once a frame) when the response has been read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data => GetData();
        public string text => GetText();
        protected virtual byte[] GetData() => null;
        protected virtual string GetText()
        {
            var d = GetData();
            if (d == null) return null;
            using (var r = new StreamReader(new MemoryStream(d), Encoding.UTF8, true)) return r.ReadToEnd();
        }
        internal virtual void Receive(byte[] buffer, int count) { }
        /// <summary>Called once on the request's task when the transfer ends, with whether the whole body came.</summary>
        internal virtual void End(bool complete, UnityWebRequest request) { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream m_data = new MemoryStream();
        protected override byte[] GetData() => m_data.ToArray();
        internal override void Receive(byte[] buffer, int count) => m_data.Write(buffer, 0, count);
    }

    /// <summary>Writes the body straight to a file; its data and text are not kept.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_path;
        FileStream m_file;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { m_path = path; }
        internal override void Receive(byte[] buffer, int count)
        {
            if (m_file == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
                m_file = new FileStream(m_path, FileMode.Create, FileAccess.Write);
            }
            m_file.Write(buffer, 0, count);
        }
        internal override void End(bool complete, UnityWebRequest request)
        {
            if (m_file == null && complete) Receive(Array.Empty<byte>(), 0);
            m_file?.Dispose();
            m_file = null;
            if (!complete && removeFileOnAbort && File.Exists(m_path)) File.Delete(m_path);
        }
    }

    /// <summary>Keeps a downloaded bundle's bytes in the cache (Caching) under its name and hash.</summary>
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        /// <summary>The bundle received; bundles cannot be made here, so a received one fails to open (null).</summary>
        public static AssetBundle GetContent(UnityWebRequest www) =>
            www?.downloadHandler is DownloadHandlerAssetBundle h && h.m_data.Length > 0 ? AssetBundle.LoadFromMemory(h.m_data.ToArray()) : null;
        readonly MemoryStream m_data = new MemoryStream();
        readonly Hash128 m_hash;
        /// <summary>
        /// Unity's DownloadHandlerAssetBundle has public constructors that take a URL with a CRC or
        /// a hash. Here it is made only by UnityWebRequestAssetBundle.GetAssetBundle, from a hash
        /// alone.
        /// </summary>
        internal DownloadHandlerAssetBundle(Hash128 hash) { m_hash = hash; }
        internal override void Receive(byte[] buffer, int count) => m_data.Write(buffer, 0, count);
        internal override void End(bool complete, UnityWebRequest request)
        {
            // Without a version nothing is kept, as the engine keeps no unversioned bundle.
            if (!complete || request.responseCode >= 400 || m_hash == default) return;
            var name = Path.GetFileName(new Uri(request.url).AbsolutePath);
            var dir = Path.Combine(Caching.currentCacheForWriting.m_path, name, m_hash.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "__data"), m_data.ToArray());
        }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public override bool isDone => webRequest.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";

        static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> m_headers = new Dictionary<string, string>();
        readonly object m_lock = new object();
        CancellationTokenSource m_cts;
        long m_downloaded;
        volatile bool m_done;
        bool m_sent;

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds before the request is given up; 0 means no limit.</summary>
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => m_done;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_downloaded);

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        static readonly Dictionary<string, Uri> s_hosts = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Sends the requests for that host name to this base (the player's --web), as a hosts-file line would:
        /// the path and query stay; nothing else about the request changes.</summary>
        internal static void MapHost(string name, string baseUrl) => s_hosts[name] = new Uri(baseUrl);

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value)
        {
            if (m_sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            m_headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_sent) throw new InvalidOperationException("UnityWebRequest has already been sent. You cannot send it again.");
            m_sent = true;
            var op = new UnityWebRequestAsyncOperation(this);
            m_cts = new CancellationTokenSource();
            if (timeout > 0) m_cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            EngineHost.Track(op);
            Task.Run(() => Run(m_cts.Token));
            return op;
        }

        async Task Run(CancellationToken ct)
        {
            bool complete = false;
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !(uri.IsFile || uri.Scheme == "http" || uri.Scheme == "https"))
                {
                    Finish(Result.ConnectionError, "Cannot connect to destination host", 0);
                    return;
                }
                if (!uri.IsFile && s_hosts.TryGetValue(uri.Host, out var to))
                    uri = new UriBuilder(uri) { Scheme = to.Scheme, Host = to.Host, Port = to.Port }.Uri;
                if (uri.IsFile)
                {
                    var bytes = await File.ReadAllBytesAsync(uri.LocalPath, ct);
                    Received(bytes, bytes.Length);
                    complete = true;
                    downloadHandler?.End(true, this);
                    Finish(Result.Success, null, 0);
                    return;
                }
                using (var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), uri))
                {
                    if (uploadHandler != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                        if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                    }
                    foreach (var h in m_headers)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        {
                            msg.Content ??= new ByteArrayContent(Array.Empty<byte>());
                            msg.Content.Headers.Remove(h.Key);
                            msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    using (var resp = await s_client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct))
                    {
                        responseCode = (long)resp.StatusCode;
                        using (var body = await resp.Content.ReadAsStreamAsync(ct))
                        {
                            var buf = new byte[81920];
                            int n;
                            while ((n = await body.ReadAsync(buf, 0, buf.Length, ct)) > 0) Received(buf, n);
                        }
                        complete = true;
                        downloadHandler?.End(true, this);
                        int code = (int)resp.StatusCode;
                        if (code >= 400) Finish(Result.ProtocolError, "HTTP/1.1 " + code + " " + resp.ReasonPhrase, code);
                        else Finish(Result.Success, null, code);
                    }
                }
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, "Request timeout", 0); }
            catch (HttpRequestException e)
            {
                Finish(Result.ConnectionError, e.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host" : "Cannot connect to destination host", 0);
            }
            catch (Exception e) { Finish(Result.DataProcessingError, e.Message, responseCode); }
            finally
            {
                if (!complete) try { downloadHandler?.End(false, this); } catch (Exception) { }
                m_done = true;
            }
        }

        void Received(byte[] buffer, int count)
        {
            downloadHandler?.Receive(buffer, count);
            Interlocked.Add(ref m_downloaded, count);
        }

        /// <summary>Sets the outcome once: the first of the transfer's end, a timeout or Abort wins.</summary>
        void Finish(Result r, string err, long code)
        {
            lock (m_lock)
            {
                if (result != Result.InProgress) return;
                responseCode = code;
                error = err;
                result = r;
            }
        }

        /// <summary>Stops a request in progress: it ends at once as a connection error.</summary>
        public void Abort()
        {
            if (!m_sent || m_done) return;
            Finish(Result.ConnectionError, "Request aborted", 0);
            m_cts.Cancel();
            m_done = true;
        }

        /// <summary>
        /// Only aborts: the download and upload handlers are never disposed. Unity's Dispose also
        /// disposes them by default.
        /// </summary>
        public void Dispose() => Abort();
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => GetAssetBundle(uri, default(Hash128));
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerAssetBundle(hash) };
    }
}
