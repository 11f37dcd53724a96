using RanUnityClient.UI;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>The client guard: what the server's guard orders (NET_MSG_CLIENT_GUARD).</summary>
    public static class RanClientGuard
    {
        /// <summary>The server's guard stopped this client; the reason it gives is shown to the player.</summary>
        public static void ServerOrdered(string text)
        {
            Debug.LogWarning("[guard] " + text);
            RanLoginAlert.Show(Tr.Pick("ระบบป้องกันเกม", "Game guard"),
                string.IsNullOrEmpty(text) ? Tr.Pick("เซิร์ฟเวอร์หยุดการเชื่อมต่อของเครื่องนี้", "The server stopped this client") : Tr.Server(text));
        }
    }
}
