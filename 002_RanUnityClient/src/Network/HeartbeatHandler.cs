/*
 * Answers heartbeat requests that PacketHandler dispatches by building a framed reply with
 * PacketHandler.CreatePacket and sending it through NetworkManager. It subscribes in Start and
 * unsubscribes in OnDestroy, so PacketHandler.Instance must exist by the time Start runs; if it
 * doesn't, the handler only logs an error and never replies.
 */
using UnityEngine;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Replies to server heartbeat packets (NET_MSG_HEARTBEAT_REQUEST = 160) with
    /// NET_MSG_HEARTBEAT_ANSWER (161) of 13 bytes (zeros).
    /// Subscribes to PacketHandler.OnPacketReceived.
    /// </summary>
    public class HeartbeatHandler : MonoBehaviour
    {
        private const int EncryptKeyBufferSize = 13;

        void Start()
        {
            if (PacketHandler.Instance == null)
            {
                Debug.LogError("[HeartbeatHandler] PacketHandler.Instance is missing.");
                return;
            }
            PacketHandler.Instance.OnPacketReceived += HandlePacket;
        }

        void OnDestroy()
        {
            if (PacketHandler.Instance != null)
                PacketHandler.Instance.OnPacketReceived -= HandlePacket;
        }

        /// <summary>
        /// Handles only heartbeat; other packets are ignored.
        /// </summary>
        private void HandlePacket(uint msgType, byte[] payload)
        {
            if (msgType != 160) return; // NET_MSG_HEARTBEAT_REQUEST

            // Without a live connection the request is dropped, not queued, so no late reply is
            // sent after reconnecting.
            if (NetworkManager.Instance == null || !NetworkManager.Instance.IsConnected) return;

            // The payload is a fresh 13-byte array, so with the 8-byte header CreatePacket returns
            // a 21-byte packet.
            byte[] encryptKey = new byte[EncryptKeyBufferSize];

            // NET_MSG_HEARTBEAT_ANSWER = 161
            byte[] answerPacket = PacketHandler.CreatePacket(161, encryptKey);
            NetworkManager.Instance.SendData(answerPacket);

            Debug.Log("[Heartbeat] Answer sent.");
        }
    }
}
