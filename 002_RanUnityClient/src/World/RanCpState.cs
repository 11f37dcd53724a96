using System;
using RanUnityClient.Network;

namespace RanUnityClient.World
{
    /// <summary>
    /// NET_MSG_GCTRL_UPDATE_CP: the current and maximum CP, stored in the session.
    /// </summary>
    public static class RanCpState
    {
        public static event Action Changed;

        /// <summary>Returns true when handled.</summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            // The body is two 4-byte ints passed to SetCp in order. Short bodies are consumed
            // without an update.
            if (msgType != 9610u) return false;
            if (p == null || p.Length < 8) return true;
            GameSession.SetCp(BitConverter.ToInt32(p, 0), BitConverter.ToInt32(p, 4));
            Changed?.Invoke();
            return true;
        }
    }
}
