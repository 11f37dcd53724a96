using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Client connection to the game server over TCP or WebSocket.
    /// ConnectToServer, SendData, OnPacketReceived.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Instance { get; private set; }
        /// <summary>
        /// Snapshot of the queue length taken at the start of each Update, before draining.
        /// </summary>
        public static int MainThreadQueueDepth { get; private set; }

        [Header("Connection Settings")]
        public string serverIp = "127.0.0.1";
        public int serverPort = 29001;

        private IRanTransport transport;
        private readonly ConcurrentQueue<Action> mainThreadActions = new ConcurrentQueue<Action>();
        private const float ConnectTimeoutSeconds = 8f;
        private bool isConnecting;
        private float connectStartedAt;
        /// <summary>
        /// Records which transport kind exists so CreateTransport can keep it instead of rebuilding
        /// it.
        /// </summary>
        private bool transportIsManagedWs;

        public bool IsConnected => transport != null && transport.Connected;

        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action<string> OnConnectionFailed;
        
        public event Action<byte[], int> OnPacketReceived;

        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                // DontDestroyOnLoad works only on root objects, so for a child the whole root
                // hierarchy is kept.
                if (transform.parent == null)
                    DontDestroyOnLoad(gameObject);
                else
                    DontDestroyOnLoad(transform.root.gameObject);
                // A TCP transport exists from Awake onward, so IsConnected and Disconnect work
                // before any ConnectToServer call.
                CreateTransport();
            }
            else
            {
                // A second instance destroys its entire GameObject, including any other components
                // on it.
                Destroy(gameObject);
            }
        }

        void CreateTransport()
        {
            CreateTransport(false);
        }

        void CreateTransport(bool wantManagedWebSocket)
        {
            // Keeping a transport of the same kind avoids attaching its event handlers a second
            // time.
            if (transport != null && transportIsManagedWs == wantManagedWebSocket) return;
            transport?.Close();
            transport = wantManagedWebSocket ? (IRanTransport)new ManagedWebSocketTransport() : new TcpRanTransport();
            transportIsManagedWs = wantManagedWebSocket;
            transport.ConnectSucceeded += () => EnqueueMainThread(() =>
            {
                isConnecting = false;
                Debug.Log("Connected to server successfully.");
                OnConnected?.Invoke();
            });
            transport.ConnectFailed += (message) => EnqueueMainThread(() =>
            {
                isConnecting = false;
                Debug.LogError(message);
                OnConnectionFailed?.Invoke(message);
            });
            transport.DataReceived += (data, length) => EnqueueMainThread(() =>
            {
                OnPacketReceived?.Invoke(data, length);
            });
            transport.Faulted += (message) => EnqueueMainThread(() => Debug.LogError(message));
            // This handler runs directly on the transport's thread. Disconnect then queues the
            // OnDisconnected notification back to the main thread.
            transport.DisconnectRequested += Disconnect;
        }

        void Update()
        {
            transport?.Tick();
            MainThreadQueueDepth = mainThreadActions.Count;
            // Actions queued by a handler during this loop run in the same drain.
            while (mainThreadActions.TryDequeue(out Action action))
            {
                // An exception in one action is logged and the remaining actions still run.
                try { action?.Invoke(); }
                catch (Exception e) { Debug.LogError("Error running network event on main thread: " + e.Message); }
            }
            // The flag is cleared after every drain. Packets handled between its being set and
            // this line are filtered, and none after.
            if (PacketHandler.Instance != null && PacketHandler.Instance.DropTrailingFieldPackets)
                PacketHandler.Instance.DropTrailingFieldPackets = false;
            // Real time is unaffected by timeScale. A success or failure drained above has already
            // cleared isConnecting, so it wins over a timeout in the same frame. Example: start at
            // 10.0 s, still connecting at 18.1 s gives a timeout.
            if (isConnecting && Time.realtimeSinceStartup - connectStartedAt > ConnectTimeoutSeconds)
            {
                isConnecting = false;
                transport?.Close();
                string message = $"Connection timed out: {serverIp}:{serverPort}";
                Debug.LogError(message);
                OnConnectionFailed?.Invoke(message);
            }
        }

        public void ConnectToServer() { ConnectToServer(serverIp, serverPort); }

        public void ConnectToServer(string ip, int port)
        {
            try
            {
                serverIp = ip;
                serverPort = port;
                // A null or empty address falls back to TCP.
                bool wantManagedWebSocket = !string.IsNullOrEmpty(ip) && (ip.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) || ip.StartsWith("wss://", StringComparison.OrdinalIgnoreCase));
                CreateTransport(wantManagedWebSocket);
                isConnecting = true;
                connectStartedAt = Time.realtimeSinceStartup;
                // The full address, scheme included, is passed on; the WebSocket transport strips
                // the scheme itself.
                transport.Connect(serverIp, serverPort);
                Debug.Log($"Connecting to server {serverIp}:{serverPort}...");
            }
            catch (Exception e)
            {
                isConnecting = false;
                transport?.Close();
                string message = "Connection failed to start: " + e.Message;
                Debug.LogError(message);
                OnConnectionFailed?.Invoke(message);
            }
        }

        /// <summary>
        /// Client → server packet: [4B size][4B type][payload].
        /// </summary>
        public void SendData(byte[] data)
        {
            // Nothing is buffered while disconnected; the bytes are simply dropped.
            if (data == null || data.Length == 0) return;
            
            if (!IsConnected) return;
            transport.Send(data);
        }

        public void Disconnect()
        {
            try
            {
                isConnecting = false;
                transport?.Close();
                // OnDisconnected is always deferred to the next drain and fires on every call,
                // even when no connection existed, as on quit. PacketHandler clears its buffer on
                // this event.
                EnqueueMainThread(() => { Debug.Log("Disconnected from server."); OnDisconnected?.Invoke(); });
            }
            catch (Exception ex) { EnqueueMainThread(() => Debug.LogError("Error disconnecting: " + ex.Message)); }
        }

        private void EnqueueMainThread(Action action)
        {
            mainThreadActions.Enqueue(action);
        }

        void OnApplicationQuit()
        {
            Disconnect();
        }
    }
}
