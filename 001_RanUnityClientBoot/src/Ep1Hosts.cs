namespace RanUnityClient.Boot
{
    /// <summary>The portal's WebSocket gateways, one host per game server, numbered from 1.</summary>
    public static class Ep1Hosts
    {
        const string PortalDomain = "play-portal.example";

        /// <summary>Host of gateway n; numbers below 1 give gateway 1.</summary>
        public static string WsHost(int n) => "ws" + (n < 1 ? 1 : n) + "." + PortalDomain;
    }
}
