/*
 * Holds the chat colour palette as Unity Color values built from 0-255 channel bytes, plus
 * matching six-digit hex strings for rich-text markup. Of maps a chat type to its Color, and HexOf
 * maps the same type to its hex string. The two switches must be edited together to stay
 * consistent. Both send unlisted types to the white Normal entry.
 */
using UnityEngine;
namespace RanUnityClient.World {
public static class RanChatColor {
    /// <summary>
    /// Scales each 0-255 channel into Unity's 0-1 range with alpha left at 1; for example Rgb(0xFF,
    /// 0xD7, 0x00) gives (1, 215/255 ≈ 0.843, 0).
    /// </summary>
    static Color Rgb(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);
    public static readonly Color Normal       = Color.white;
    public static readonly Color Private      = Rgb(0xFF, 0xD7, 0x00);
    public static readonly Color Party        = Rgb(0x7F, 0xFF, 0xD4);
    public static readonly Color Master       = Rgb(0xD3, 0xEB, 0x2E);
    public static readonly Color Guild        = Rgb(0xEE, 0x82, 0xEE);
    public static readonly Color Alliance     = Rgb(0xFF, 0x69, 0xB4);
    public static readonly Color Area         = Rgb(0x71, 0x78, 0xFF);
    public static readonly Color PartyRecruit = Rgb(0x00, 0xC4, 0xA1);
    public static readonly Color ToAll        = Rgb(0xFF, 0xA5, 0x00);
    public static readonly Color System       = Rgb(0x87, 0xCE, 0xFA);
    public static readonly Color Faction      = Color.white;
    /// <summary>
    /// CharName, Gm, IdColor, PartyMemberName and Refused are not reached through Of; callers read
    /// them directly.
    /// </summary>
    public static readonly Color CharName     = Rgb(0x00, 0xA8, 0xFF);
    public static readonly Color Gm           = Rgb(0xFF, 0xFF, 0x00);
    public static readonly Color IdColor            = Rgb(0x87, 0xCE, 0xFA);
    public static readonly Color PartyMemberName    = Rgb(0xAD, 0xFF, 0x2F);
    public static readonly Color Refused            = Rgb(0xFF, 0x00, 0x00);
    /// <summary>
    /// Master keeps its own colour here, although SimbolOf and ToNet fold it into Party; any type
    /// not listed, including RanChatType.No, falls back to white.
    /// </summary>
    public static Color Of(RanChatType type) {
        switch (type) {
            case RanChatType.Normal: return Normal;
            case RanChatType.Private: return Private;
            case RanChatType.Party: return Party;
            case RanChatType.Master: return Master;
            case RanChatType.Guild: return Guild;
            case RanChatType.Alliance: return Alliance;
            case RanChatType.Area: return Area;
            case RanChatType.PartyRecruit: return PartyRecruit;
            case RanChatType.ToAll: return ToAll;
            case RanChatType.System: return System;
            case RanChatType.Faction: return Faction;
            default: return Normal;
        }
    }
    public static string HexOf(RanChatType type) {
        switch (type) {
            case RanChatType.Normal: return "FFFFFF";
            case RanChatType.Private: return "FFD700";
            case RanChatType.Party: return "7FFFD4";
            case RanChatType.Master: return "D3EB2E";
            case RanChatType.Guild: return "EE82EE";
            case RanChatType.Alliance: return "FF69B4";
            case RanChatType.Area: return "7178FF";
            case RanChatType.PartyRecruit: return "00C4A1";
            case RanChatType.ToAll: return "FFA500";
            case RanChatType.System: return "87CEFA";
            case RanChatType.Faction: return "FFFFFF";
            default: return "FFFFFF";
        }
    }
    /// <summary>
    /// Text forms of CharName and Gm for markup; they are separate literals, so changing either
    /// colour means updating both the Color and the string.
    /// </summary>
    public const string CharNameHex = "00A8FF";
    public const string GmHex       = "FFFF00";
}
}
