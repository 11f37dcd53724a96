using System;
using UnityEngine;
using RanUnityClient.Network;

namespace RanUnityClient.World {

/// Server-derived account facts: premium state and GM level.
/// Plain static state behind a single Changed event. Reset() clears it
/// for a fresh session.
public static class RanOuterState {
    // Storage channel number — not a magic inventory size.
    public const int PremiumStorageChannel = 4;
    public static bool Premium { get; private set; }
    /// Local wall-clock expiry; [DateTime.MinValue] until the server
    /// sends one.
    public static DateTime PremiumUntil { get; private set; } = DateTime.MinValue;

    // Account user types.
    public const int UserMaster = 1000;
    public const int UserVip = 12;
    public const int UserStreamer = 11;
    public const int UserGm4 = 19, UserGm3 = 20, UserGm2 = 21, UserGm1 = 22;
    /// <summary>
    /// IsGm is a range test, so GM1 to GM4 and anything higher, including UserMaster, count as
    /// staff.
    /// </summary>
    public const int UserGm = UserGm4;   // any staff level from GM4 up

    /// The account's user type as reported by the server.
    public static int UserLevel { get; private set; }
    /// True for any staff level from GM4 up.
    public static bool IsGm => UserLevel >= UserGm;

    /// Whether the server reports the GM tag as on.
    public static bool GmVisible { get; private set; }

    /// Fires whenever a premium or GM state message has been applied.
    public static event Action Changed;

    /// <summary>
    /// Does not raise Changed.
    /// </summary>
    public static void Reset() {
        Premium = false;
        PremiumUntil = DateTime.MinValue;
        UserLevel = 0;
        GmVisible = false;
    }

    /// Applies premium and GM state messages pushed by the server.
    /// Returns false for any other message type.
    public static bool Handle(uint msgType, byte[] p) {
        switch ((NetMsgType)msgType) {
        case NetMsgType.NET_MSG_PC_PREMIUM_STATE: {
            // A short message is consumed without changing state or raising Changed.
            if (p == null || p.Length < 1) return true;
            Premium = p[0] != 0;
            // Byte 0 is the flag, and bytes 1 to 8 are Unix seconds read in machine byte order.
            // With fewer than 9 bytes there is no expiry.
            long ux = p.Length >= 9 ? BitConverter.ToInt64(p, 1) : 0;
            // Zero or negative seconds mean no expiry.
            PremiumUntil = ux > 0
                ? DateTimeOffset.FromUnixTimeSeconds(ux).ToLocalTime().DateTime
                : DateTime.MinValue;
            Debug.Log(Premium
                ? $"[premium] active until {PremiumUntil:yyyy-MM-dd HH:mm} "
                  + "(storage channel 4 + one inventory line)"
                : "[premium] not active.");
            Changed?.Invoke();
            return true;
        }
        case NetMsgType.NET_MSG_GM_STATE: {
            if (p == null || p.Length < 1) return true;
            // Byte 0 is the level and byte 1 the tag. With 6 or more bytes the Int32 at bytes 2 to
            // 5 replaces the level, so levels above 255 need that longer form.
            UserLevel = p[0];
            GmVisible = p.Length >= 2 && p[1] != 0;
            if (p.Length >= 6) UserLevel = BitConverter.ToInt32(p, 2);
            Debug.Log($"[gm] UserType {UserLevel}, tag {(GmVisible ? "on" : "off")}.");
            Changed?.Invoke();
            return true;
        }
        }
        return false;
    }
}
}
