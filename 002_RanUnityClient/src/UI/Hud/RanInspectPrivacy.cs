/*
 * Stores whether others may view this character's equipment in PlayerPrefs, where 0 means allowed,
 * and sends it to the server each time it is set. Server replies to an equipment-view request show
 * a HUD notice for private or logged-out results.
 */
namespace RanUnityClient.UI.Hud
{
    using PlayerPrefs = UnityEngine.PlayerPrefs;
    using Object = UnityEngine.Object;
    using NetworkManager = Network.NetworkManager;
    using GameSession = Network.GameSession;
    using PacketHandler = Network.PacketHandler;

    using System;

    /// <summary>
    /// Server-backed privacy preference for examining this character's equipment.
    /// </summary>
    public static class RanInspectPrivacy
    {
        public const string Pref = "Ran_Opt_CharInfoPrivate";
        public const byte ResultSuccess = 0;
        public const byte ResultLogout = 1;
        public const byte ResultPrivate = 2;

        public static bool AllowInspect
        {
            // A missing key reads as 0, so viewing is allowed by default.
            get => PlayerPrefs.GetInt(Pref, 0) == 0;
            set
            {
                PlayerPrefs.SetInt(Pref, value ? 0 : 1);
                PlayerPrefs.Save();
                // The getter is read again here, so the sent byte matches the value just saved.
                SendToServer();
            }
        }

        public static void SendToServer()
        {
            NetworkManager net = NetworkManager.Instance;
            // With no connection or character nothing is sent, but the saved flag remains.
            if (net == null || !net.IsConnected || !GameSession.HasCharacter)
                return;

            net.SendData(PacketHandler.CreatePacket(
                9704u,
                new byte[] { (byte)(AllowInspect ? 1 : 0) }));
        }

        public static void HandleReferCharFb(byte[] payload)
        {
            if (payload == null || payload.Length < 5)
                return;

            // Byte 4 holds the result; success and unknown codes show nothing.
            switch (payload[4])
            {
                case ResultPrivate:
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ผู้เล่นปิดการดูอุปกรณ์"));
                    break;
                case ResultLogout:
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ผู้เล่นคนนั้นไม่อยู่ในเกมแล้ว"));
                    break;
            }
        }
    }
}
