/*
 * Carries game bytes over a System.Net.WebSockets client and reports results through events that
 * can fire on background threads, not the caller's. Connect starts a task that opens the socket,
 * raises ConnectSucceeded and then runs the receive loop. Send chains writes so only one frame is
 * in flight. Close cancels and aborts the current socket. Each async path captures its own socket
 * and token and checks that the socket field still refers to it before raising an event, so a
 * socket replaced or closed by a later Connect or Close never reports.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace RanUnityClient.Network
{
    public sealed class ManagedWebSocketTransport : IRanTransport
    {
        public event Action ConnectSucceeded;
        public event Action<string> ConnectFailed;
        public event Action<byte[], int> DataReceived;
        public event Action<string> Faulted;
        public event Action DisconnectRequested;

        ClientWebSocket socket;
        CancellationTokenSource cts;
        // Serializes outbound frames: sends are chained so order is preserved with one in flight.
        Task sendChain = Task.CompletedTask;
        readonly object sendGate = new object();

        public bool Connected => socket != null && socket.State == WebSocketState.Open;

        public void Connect(string host, int port)
        {
            // Closing first discards any previous socket, whose late callbacks then fail the
            // socket == ws checks.
            Close();
            // Build the URL from host + port.
            bool sslRequested = host.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);
            string hostNoScheme = host.Replace("wss://", "", StringComparison.OrdinalIgnoreCase)
                .Replace("ws://", "", StringComparison.OrdinalIgnoreCase)
                .TrimEnd('/');
            string url = RanWebGlConfig.ResolveUrl(hostNoScheme, port, hostNoScheme, sslRequested);
            var ws = new ClientWebSocket();
            var cancel = new CancellationTokenSource();
            // The fields are set before the task starts so that a Close racing the connect attempt
            // can cancel it and mark it as stale.
            socket = ws;
            cts = cancel;
            _ = Task.Run(async () =>
            {
                try { await ws.ConnectAsync(new Uri(url), cancel.Token); }
                catch (Exception e)
                {
                    if (!cancel.IsCancellationRequested && socket == ws) ConnectFailed?.Invoke("WebSocket connect failed (" + url + "): " + e.Message);
                    return;
                }
                // A Close that lands just as ConnectAsync completes still suppresses
                // ConnectSucceeded and the receive loop.
                if (cancel.IsCancellationRequested || socket != ws) return;
                ConnectSucceeded?.Invoke();
                await ReceiveLoopAsync(ws, cancel.Token);
            });
        }

        async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // A new 16 KB array is needed for every read because DataReceived hands out
                    // the array itself and NetworkManager queues it for a later frame; reusing it
                    // would overwrite unread bytes. Larger messages arrive in several chunks, and
                    // PacketHandler reassembles them from the stream.
                    var buffer = new byte[16 * 1024];
                    var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    if (result.Count > 0) DataReceived?.Invoke(buffer, result.Count);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                if (token.IsCancellationRequested || socket != ws) return;
                Faulted?.Invoke("WebSocket receive error: " + e.Message);
            }
            // Reached after a server Close frame, after the socket leaves Open, or after a
            // reported fault, so a fault raises both Faulted and DisconnectRequested unless this
            // socket was closed or replaced.
            if (!token.IsCancellationRequested && socket == ws) DisconnectRequested?.Invoke();
        }

        public void Send(byte[] data)
        {
            // The fields are snapshotted so a concurrent Close cannot null them mid-call. The data
            // array is sent later by reference, so callers must not modify it after Send.
            var ws = socket;
            var cancel = cts;
            if (ws == null || cancel == null || data == null) return;
            lock (sendGate)
            {
                // Single in-flight SendAsync, in order.
                sendChain = sendChain.ContinueWith(async _ =>
                {
                    try
                    {
                        // Frames queued before a Close are skipped without error once the socket
                        // is no longer Open.
                        if (ws.State == WebSocketState.Open)
                            await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, cancel.Token);
                    }
                    catch (Exception e)
                    {
                        if (!cancel.IsCancellationRequested && socket == ws) Faulted?.Invoke("WebSocket send error: " + e.Message);
                    }
                }, TaskContinuationOptions.DenyChildAttach).Unwrap();
            }
        }

        public void Close()
        {
            var c = cts;
            var ws = socket;
            cts = null;
            socket = null;
            // Cancelling first stops the receive loop and pending sends before the socket is
            // aborted. Exceptions from either step are ignored so that Close always finishes.
            if (c != null) { try { c.Cancel(); } catch { } c.Dispose(); }
            if (ws != null) { try { ws.Abort(); } catch { } ws.Dispose(); }
        }

        /// <summary>
        /// Nothing to pump each frame; this transport does all its work on background tasks.
        /// </summary>
        public void Tick() { }
    }
}
