namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The roulette status window's share of the world messages. The client's message list
    /// (NetMsgType) holds no roulette message, so it claims none and every message passes on.
    /// </summary>
    public static class RanRouletteStatusWindow
    {
        public static bool Handle(uint msgType, byte[] payload) => false;
    }
}
