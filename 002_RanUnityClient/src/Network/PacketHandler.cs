/*
 * Turns the byte chunks NetworkManager delivers into whole packets and hands each one's type and
 * payload to OnPacketReceived subscribers. Bytes accumulate in receiveBuffer. Every frame starts
 * with a 4-byte little-endian total size and a 4-byte little-endian type, and only complete frames
 * are dispatched; a partial tail waits for the next chunk. The buffer is cleared when
 * NetworkManager reports a disconnect, so a new connection starts on a frame boundary.
 * CreatePacket writes the same layout for outgoing data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Reassembles framed packets from the byte stream and dispatches each to OnPacketReceived.
    /// </summary>
    public class PacketHandler : MonoBehaviour
    {
        public static PacketHandler Instance { get; private set; }

        private const uint ProjectLocalFirst = 9100u;

        /// <summary>
        /// Also serves as the lock object for ClearBuffer and HandleRawData.
        /// </summary>
        private List<byte> receiveBuffer = new List<byte>();

        public event Action<uint, byte[]> OnPacketReceived;

        /// <summary>
        /// Subscribing or unsubscribing replaces the event's delegate, so comparing references
        /// tells when the cached invocation list must be rebuilt. Otherwise the list is reused for
        /// every packet without allocating.
        /// </summary>
        Delegate cachedSubscribers;
        Delegate[] cachedHandlers = Array.Empty<Delegate>();

        void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                if (transform.parent == null)
                    DontDestroyOnLoad(gameObject);
                else
                    DontDestroyOnLoad(transform.root.gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Subscription happens only if NetworkManager already exists at Start; it is not retried
        /// later.
        /// </summary>
        void Start()
        {
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnPacketReceived += HandleRawData;
                NetworkManager.Instance.OnDisconnected += ClearBuffer;
            }
        }

        void OnDestroy()
        {
            if (NetworkManager.Instance != null)
            {
                NetworkManager.Instance.OnPacketReceived -= HandleRawData;
                NetworkManager.Instance.OnDisconnected -= ClearBuffer;
            }
        }

        /// <summary>
        /// When set, packets with a msgType from 400 up to (not including) ProjectLocalFirst are
        /// dropped instead of dispatched.
        /// </summary>
        public bool DropTrailingFieldPackets { get; set; }

        public void ClearBuffer()
        {
            lock (receiveBuffer)
            {
                receiveBuffer.Clear();
            }
        }

        private void HandleRawData(byte[] data, int length)
        {
            lock (receiveBuffer)
            {
                // The length is clamped to the range 0 to data.Length, so a negative length adds
                // nothing.
                int count = Math.Min(Math.Max(length, 0), data.Length);
                for (int i = 0; i < count; i++)
                    receiveBuffer.Add(data[i]);

                int processedBytes = 0;

                // At least the 8 header bytes must be present before a size can be read.
                while (receiveBuffer.Count - processedBytes >= 8) 
                {
                    uint msgSize = (uint)(
                        receiveBuffer[processedBytes] | 
                        (receiveBuffer[processedBytes + 1] << 8) | 
                        (receiveBuffer[processedBytes + 2] << 16) | 
                        (receiveBuffer[processedBytes + 3] << 24)
                    );

                    // Junk or first packet size parsing failure -> drop entire buffer.
                    if (msgSize < 8)
                    {
                        // Anything under 8 cannot hold its own header. Clearing also discards any
                        // following bytes, so parsing resumes only if a later chunk starts a
                        // frame.
                        Debug.LogError($"[PacketHandler] Received invalid packet size: {msgSize}. Dropping buffer.");
                        receiveBuffer.Clear();
                        processedBytes = 0;
                        break;
                    }

                    // Example: with 20 bytes buffered and a size of 12, the first 12 bytes are
                    // dispatched and 8 remain; if the next header says 30, the loop breaks and
                    // those 8 bytes are kept.
                    if (receiveBuffer.Count - processedBytes >= msgSize)
                    {
                        // msgSize = [4B size][4B type][payload].
                        uint msgType = (uint)(
                            receiveBuffer[processedBytes + 4] | 
                            (receiveBuffer[processedBytes + 5] << 8) | 
                            (receiveBuffer[processedBytes + 6] << 16) | 
                            (receiveBuffer[processedBytes + 7] << 24)
                        );

                        // Size 21 gives a 13-byte payload copied from offset 8.
                        int payloadLen = (int)msgSize - 8;
                        byte[] payload;
                        if (payloadLen > 0)
                        {
                            payload = new byte[payloadLen];
                            receiveBuffer.CopyTo(processedBytes + 8, payload, 0, payloadLen);
                        }
                        else
                        {
                            // A header-only packet gets an empty array, so handlers never receive
                            // null.
                            payload = Array.Empty<byte>();
                        }

                        // Skip packets in [400, ProjectLocalFirst) while dropping is enabled.
                        if (DropTrailingFieldPackets && msgType >= 400 && msgType < ProjectLocalFirst)
                        {
                            processedBytes += (int)msgSize;
                            continue;
                        }

                        if (OnPacketReceived != null)
                        {
                            var subscribers = OnPacketReceived;
                            if (!ReferenceEquals(subscribers, cachedSubscribers))
                            {
                                cachedSubscribers = subscribers;
                                // All handlers receive the same payload array, so changes made by
                                // one are seen by the handlers after it.
                                cachedHandlers = subscribers.GetInvocationList();
                            }

                            // Handlers run while the buffer lock is held. An exception in one is
                            // logged, and the remaining handlers and packets still run.
                            foreach (var handler in cachedHandlers)
                            {
                                try
                                {
                                    // A handler whose MonoBehaviour target was destroyed compares
                                    // equal to null under Unity's overload and is skipped rather
                                    // than invoked.
                                    if (handler.Target is UnityEngine.Object unityObject && unityObject == null)
                                        continue;

                                    ((Action<uint, byte[]>)handler)(msgType, payload);
                                }
                                catch (Exception innerEx)
                                {
                                    Debug.LogError($"Error handling packet {msgType}: {innerEx.Message}");
                                }
                            }
                        }

                        processedBytes += (int)msgSize;
                    }
                    else
                    {
                        // Wait for the rest of the data.
                        break;
                    }
                }

                if (processedBytes > 0)
                {
                    // Consumed bytes are removed once per call rather than after each packet.
                    receiveBuffer.RemoveRange(0, processedBytes);
                }
            }
        }

        /// <summary>
        /// Framed packet for SendData: [4B size][4B type][payload], size = 8+payload.
        /// </summary>
        public static byte[] CreatePacket(uint msgType, byte[] payload = null)
        {
            int payloadLen = payload != null ? payload.Length : 0;
            uint size = (uint)(8 + payloadLen);
            
            // A null payload gives an 8-byte header-only packet. A 13-byte payload gives size 21,
            // written as 21, 0, 0, 0; type 161 follows as 161, 0, 0, 0.
            byte[] packet = new byte[size];
            packet[0] = (byte)size;
            packet[1] = (byte)(size >> 8);
            packet[2] = (byte)(size >> 16);
            packet[3] = (byte)(size >> 24);
            
            packet[4] = (byte)(msgType);
            packet[5] = (byte)(msgType >> 8);
            packet[6] = (byte)(msgType >> 16);
            packet[7] = (byte)(msgType >> 24);
            
            if (payloadLen > 0)
            {
                Array.Copy(payload, 0, packet, 8, payloadLen);
            }
            
            return packet;
        }
    }
}
