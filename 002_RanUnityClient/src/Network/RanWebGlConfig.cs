/*
 * Builds the WebSocket URL for a server given as a TCP host and port. It uses a configurable
 * template, then a hostname rule, and otherwise a ws/wss URL on the port shifted by PortOffset.
 */
using RanUnityClient.Boot;

namespace RanUnityClient.Network
{
    public static class RanWebGlConfig
    {
        public static string UrlTemplate;

        public static int PortOffset = 100;

        public static string ResolveUrl(string tcpHost, int tcpPort, string pageHostname, bool pageIsSecure)
        {
            // With the default offset, TCP port 5000 becomes 5100. The page's hostname wins over
            // the TCP host when it is present.
            int port = tcpPort + PortOffset;
            string host = string.IsNullOrEmpty(pageHostname) ? tcpHost : pageHostname;

            // A template overrides every other rule. {host}, {tcphost}, {port} and {tcpport} are
            // replaced as plain text.
            if (!string.IsNullOrEmpty(UrlTemplate))
                return UrlTemplate
                    .Replace("{host}", host)
                    .Replace("{tcphost}", tcpHost)
                    .Replace("{port}", port.ToString())
                    .Replace("{tcpport}", tcpPort.ToString());

            if (!string.IsNullOrEmpty(host) && host.EndsWith("play-portal.example", System.StringComparison.OrdinalIgnoreCase))
            {
                // For a matching hostname, TCP ports 29011–29099 pick host index port − 29010, so
                // 29013 gives 3. Any other port falls back to index 1.
                if (tcpPort < 29011 || tcpPort > 29099)
                    return "wss://" + Ep1Hosts.WsHost(1);
                return "wss://" + Ep1Hosts.WsHost(tcpPort - 29010);
            }

            // Otherwise the scheme follows the page: wss when the page was loaded securely, ws
            // when not.
            string scheme = pageIsSecure ? "wss" : "ws";
            return $"{scheme}://{host}:{port}";
        }
    }
}
