/*
 * Wraps a TcpClient with the Begin/End asynchronous pattern. Connect starts a connect, and its
 * callback opens the stream and starts a read loop that copies each chunk out, raises DataReceived
 * and reads again. Outgoing packets wait in a concurrent queue drained by one write at a time,
 * with sendInFlight as the claim flag. connectionLock guards socket and stream, and every callback
 * compares its async state with the current object, so callbacks from a closed or replaced
 * connection stay silent. Events can be raised from I/O callback threads.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Direct TCP transport: connect, queue packets, receive game packets
    /// and pass the received bytes on to the listener.
    /// </summary>
    public sealed class TcpRanTransport : IRanTransport
    {
        private TcpClient socket;
        private NetworkStream stream;
        private readonly ConcurrentQueue<byte[]> sendQueue = new ConcurrentQueue<byte[]>();
        private readonly object connectionLock = new object();
        /// <summary>
        /// One buffer is reused for every read, which is why each chunk is copied before it is
        /// passed on.
        /// </summary>
        private byte[] receiveBuffer;
        /// <summary>
        /// 0 when no write is outstanding, 1 while one is; changed only through Interlocked.
        /// </summary>
        private int sendInFlight;

        /// <summary>
        /// A single read returns at most 4096 bytes; TCP may split or merge packets across reads.
        /// </summary>
        private const int BufferSize = 4096;

        public bool Connected => socket != null && socket.Connected;

        public event Action ConnectSucceeded;
        public event Action<string> ConnectFailed;
        public event Action<byte[], int> DataReceived;
        public event Action<string> Faulted;
        public event Action DisconnectRequested;

        public void Connect(string host, int port)
        {
            // Closing first drops any previous connection and its pending sends.
            Close();
            lock (connectionLock)
            {
                // NoDelay turns off Nagle batching so small packets leave at once.
                socket = new TcpClient { NoDelay = true, SendBufferSize = 65536 };
                receiveBuffer = new byte[BufferSize];
            }
            // The client is passed as state so the callback can tell whether it is still the
            // current connection.
            socket.BeginConnect(host, port, ConnectCallback, socket);
        }

        private void ConnectCallback(IAsyncResult result)
        {
            try
            {
                TcpClient attempt = result.AsyncState as TcpClient;
                if (attempt == null) return;
                lock (connectionLock)
                {
                    // A callback for a replaced or closed attempt returns without raising any
                    // event.
                    if (!ReferenceEquals(attempt, socket)) return;
                }
                // EndConnect throws when the connect failed, and the catch below reports it
                // through ConnectFailed.
                attempt.EndConnect(result);
                if (!attempt.Connected)
                {
                    ConnectFailed?.Invoke("Failed to connect to the server.");
                    return;
                }
                lock (connectionLock)
                {
                    stream = attempt.GetStream();
                    // The first read starts under the lock so Close cannot null the stream in
                    // between.
                    stream.BeginRead(receiveBuffer, 0, BufferSize, ReceiveCallback, stream);
                }
                ConnectSucceeded?.Invoke();
            }
            catch (Exception ex)
            {
                ConnectFailed?.Invoke("Error on connect callback: " + ex.Message);
            }
        }

        private void ReceiveCallback(IAsyncResult result)
        {
            try
            {
                NetworkStream readerStream = result.AsyncState as NetworkStream;
                lock (connectionLock)
                {
                    // Reads from an old stream end quietly, which also ends that read loop.
                    if (readerStream == null || !ReferenceEquals(readerStream, stream)) return;
                }
                int bytesRead = readerStream.EndRead(result);
                if (bytesRead <= 0)
                {
                    // Treat a clean 0-byte FIN like a socket error: the
                    // connection is dead and the caller must surface it.
                    bool currentStream;
                    lock (connectionLock)
                    {
                        currentStream = ReferenceEquals(readerStream, stream);
                    }
                    if (currentStream)
                        DisconnectRequested?.Invoke();
                    return;
                }

                // Copy out before the next read reuses receiveBuffer.
                byte[] packetData = new byte[bytesRead];
                Array.Copy(receiveBuffer, packetData, bytesRead);
                DataReceived?.Invoke(packetData, bytesRead);

                lock (connectionLock)
                {
                    // The next read is armed only while a stream exists; after Close, stream is
                    // null and the loop stops.
                    if (stream != null) stream.BeginRead(receiveBuffer, 0, BufferSize, ReceiveCallback, stream);
                }
            }
            catch (Exception ex)
            {
                lock (connectionLock)
                {
                    // Errors after Close or from a replaced stream are dropped.
                    if (stream == null || socket == null ||
                        !ReferenceEquals(result.AsyncState as NetworkStream, stream))
                        return;
                }
                // A disposed stream or an interrupted socket ends the read quietly, with no fault.
                if (ex is ObjectDisposedException || ex.InnerException is SocketException se &&
                    se.ErrorCode == (int)SocketError.Interrupted)
                    return;
                Faulted?.Invoke("Error receiving data: " + ex.Message);
                DisconnectRequested?.Invoke();
            }
        }

        public void Send(byte[] data)
        {
            // Packets are queued even when not connected; the pump then discards them.
            sendQueue.Enqueue(data);
            PumpSendQueue();
        }

        private void PumpSendQueue()
        {
            // Only the caller that flips the flag from 0 to 1 writes; others leave their packet
            // for the running chain.
            if (Interlocked.CompareExchange(ref sendInFlight, 1, 0) != 0) return;
            if (!sendQueue.TryDequeue(out byte[] data))
            {
                // The flag is released, then the queue rechecked, so a packet queued after the
                // failed dequeue is not stranded.
                Interlocked.Exchange(ref sendInFlight, 0);
                if (!sendQueue.IsEmpty) PumpSendQueue();
                return;
            }

            NetworkStream writerStream;
            lock (connectionLock)
            {
                writerStream = stream;
            }
            if (writerStream == null)
            {
                // With no stream, the dequeued packet and everything still queued are dropped.
                Interlocked.Exchange(ref sendInFlight, 0);
                ClearSendQueue();
                return;
            }

            try
            {
                // Only one write is outstanding at a time; its callback
                // continues with the next queued packet, keeping the order.
                writerStream.BeginWrite(data, 0, data.Length, SendCallback, writerStream);
            }
            catch (Exception ex)
            {
                // The write did not start, so the flag is released before the failure is reported.
                Interlocked.Exchange(ref sendInFlight, 0);
                HandleSendFailure(ex);
            }
        }

        private void SendCallback(IAsyncResult result)
        {
            NetworkStream writerStream = (NetworkStream)result.AsyncState;
            Exception error = null;
            try
            {
                writerStream.EndWrite(result);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                // Released in finally so the next pump can claim the flag whether EndWrite
                // succeeded or threw.
                Interlocked.Exchange(ref sendInFlight, 0);
            }

            if (error == null)
            {
                PumpSendQueue();
                return;
            }
            bool currentStream;
            lock (connectionLock)
            {
                currentStream = ReferenceEquals(writerStream, stream);
            }
            // A failed write on an old stream is not reported; draining continues on the current
            // stream.
            if (!currentStream)
            {
                PumpSendQueue();
                return;
            }
            // These errors raise no fault on the send side. The queue is emptied whether
            // or not a fault is raised.
            if (!(error is ObjectDisposedException ||
                  (error.InnerException is SocketException se &&
                   (se.ErrorCode == (int)SocketError.Interrupted ||
                    se.ErrorCode == 10054))))
                HandleSendFailure(error);
            ClearSendQueue();
        }

        private void HandleSendFailure(Exception ex)
        {
            // Each send failure raises Faulted with the message and then asks for a disconnect.
            Faulted?.Invoke("Error sending data: " + ex.Message);
            DisconnectRequested?.Invoke();
        }

        private void ClearSendQueue()
        {
            while (sendQueue.TryDequeue(out _))
            {
            }
        }

        public void Close()
        {
            lock (connectionLock)
            {
                // Close failures are logged as warnings and never thrown, so both closes are
                // always attempted.
                try { stream?.Close(); } catch (Exception ex) { Debug.LogWarning("Error closing network stream: " + ex.Message); }
                try { socket?.Close(); } catch (Exception ex) { Debug.LogWarning("Error closing socket: " + ex.Message); }
                // Nulling both fields is what makes pending callbacks see themselves as stale.
                socket = null;
                stream = null;
            }
            ClearSendQueue();
        }

        /// <summary>
        /// Nothing is polled here; all work is driven by the socket callbacks.
        /// </summary>
        public void Tick()
        {
        }
    }
}
