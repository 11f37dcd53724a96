using System;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    public static class RanGestureClient
    {
        public static void Trigger(int gestureId)
        {
            // An invalid id or a disabled feature stops both the animation and the packet.
            if (!RanEmoticonTable.IsValidId(gestureId)) return;
            if (!Ep7FeatureState.Guard("emoticon")) return;

            // Animation first, locally, before touching the network.
            var player = PlayerMovement.LocalPlayer != null
                ? PlayerMovement.LocalPlayer.gameObject
                : GameObject.FindWithTag("Player") ?? GameObject.Find("PlayerCharacter") ?? GameObject.Find("Player");
            // When there is no LocalPlayer, the lookup order is the "Player" tag, then
            // "PlayerCharacter", then "Player" by name.
            if (player != null) RanGestureAnimation.Play(player, GameSession.Sex, gestureId);

            // Sent even when this rig has no clip for the gesture.
            if (NetworkManager.Instance == null) return;
            // The id goes out as 4 bytes in the platform's native byte order.
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(9320u, BitConverter.GetBytes(gestureId)));
        }

        // Typing a gesture's name in chat fires the gesture.
        public static bool TryTriggerFromChat(string line)
        {
            // When off, this returns false and leaves the line for the caller.
            if (!Ep7FeatureState.IsOn("emoticon")) return false;
            var emoticon = RanEmoticonTable.FindByTerm(line);
            if (emoticon == null) return false;
            Trigger(emoticon.Id);
            return true;
        }

        public static bool TryMotionCommand(string motionName)
        {
            // /em 신남 — match the motion command first, then the display name.
            var emoticon = RanEmoticonTable.FindByMotion(motionName) ?? RanEmoticonTable.FindByTerm(motionName);
            // True means a gesture matched, not that Trigger played or sent it.
            if (emoticon == null) return false;
            Trigger(emoticon.Id);
            return true;
        }
    }
}
