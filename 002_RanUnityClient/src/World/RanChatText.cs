/*
 * Translates between the client's chat types and the rest of the game: captions and mode hints
 * from the game word and text tables, the channel numbers exchanged with the server, and which
 * types appear above heads. ToNet and FromNet are not inverses. Several client types collapse onto
 * one network channel, and FromNet also strips a GM flag carried as an offset of 256.
 */
using System;
namespace RanUnityClient.World {
public static class RanChatText {
    public const long RegionalChatCost = 60000;
    /// <summary>
    /// Index into the CHAT_TYPE word list; Master reuses Party's 2, index 9 is never produced, and
    /// Faction uses 10.
    /// </summary>
    public static int WordIndex(RanChatType type) {
        switch (type) {
            case RanChatType.Normal: return 0;
            case RanChatType.Private: return 1;
            case RanChatType.Party:
            case RanChatType.Master: return 2;
            case RanChatType.Guild: return 3;
            case RanChatType.Alliance: return 4;
            case RanChatType.Area: return 5;
            case RanChatType.PartyRecruit: return 6;
            case RanChatType.ToAll: return 7;
            case RanChatType.System: return 8;
            case RanChatType.Faction: return 10;
            default: return 0;
        }
    }
    /// <summary>
    /// ToAll and Area captions come from translated literals through Tr.T rather than from the
    /// CHAT_TYPE list.
    /// </summary>
    public static string Caption(RanChatType type) {
        switch (type) {
            case RanChatType.ToAll: return Tr.T("ตะโกน");
            case RanChatType.Area:  return Tr.T("พื้นที่");
            default: return RanGameWord.Get("CHAT_TYPE", WordIndex(type));
        }
    }
    /// <summary>
    /// Fills the %1% placeholder of the private-chat caption with the other player's name; a null
    /// name leaves the slot blank.
    /// </summary>
    public static string WhisperCaption(string otherName) =>
        RanGameWord.Get("CHAT_TYPE", 1).Replace("%1%", otherName ?? string.Empty);
    /// <summary>
    /// System, Master and any other unlisted type have no mode hint and give an empty string.
    /// </summary>
    public static string ModeLine(RanChatType type) {
        switch (type) {
            case RanChatType.Normal:       return Mode("CHAT_NORMAL_MODE");
            case RanChatType.Private:      return Mode("CHAT_PRIVATE_MODE");
            case RanChatType.Party:        return Mode("CHAT_PARTY_MODE");
            case RanChatType.Guild:        return Mode("CHAT_GUILD_MODE");
            case RanChatType.Alliance:     return Mode("CHAT_ALLIANCE_MODE");
            case RanChatType.Area:         return RegionalModeLine();
            case RanChatType.PartyRecruit: return Mode("CHAT_PARTY_RECRUIT_MODE");
            case RanChatType.ToAll:
                return Tr.T("ตะโกน: ใช้ไอเทมตะโกน 1 ชิ้น ทุกคนทั้งเซิร์ฟเห็น");
            case RanChatType.Faction:      return Mode("CHAT_FACTION_MODE");
            default: return string.Empty;
        }
    }
    public static string RegionalModeLine() =>
        Tr.T("แชทพื้นที่: คนที่อยู่ในหน้าจอเดียวกันเห็น");
    /// <summary>
    /// Prefers the extended key, for example CHAT_PARTY_MODE_EX, then the plain key, so a missing
    /// entry yields empty text rather than null.
    /// </summary>
    static string Mode(string key) =>
        RanGameText.GetOrNull(key + "_EX") ?? RanGameText.GetOrNull(key) ?? string.Empty;
    /// <summary>
    /// Master is sent as Party and Faction as Alliance, while PartyRecruit reaches Normal through
    /// the default.
    /// </summary>
    public static RanChatNet ToNet(RanChatType type) {
        switch (type) {
            case RanChatType.Normal: return RanChatNet.Normal;
            case RanChatType.Private: return RanChatNet.Private;
            case RanChatType.Party: case RanChatType.Master: return RanChatNet.Party;
            case RanChatType.Guild: return RanChatNet.Guild;
            case RanChatType.Alliance: case RanChatType.Faction: return RanChatNet.Alliance;
            case RanChatType.ToAll: return RanChatNet.LoudSpeaker;
            case RanChatType.System: return RanChatNet.Global;
            case RanChatType.Area: return RanChatNet.Regional;
            default: return RanChatNet.Normal;
        }
    }
    /// <summary>
    /// True for six types: System, Guild, Alliance, Faction, ToAll and Area.
    /// </summary>
    public static bool ServerEchoes(RanChatType type) {
        return type == RanChatType.System || type == RanChatType.Guild || type == RanChatType.Alliance
            || type == RanChatType.Faction || type == RanChatType.ToAll || type == RanChatType.Area;
    }
    /// <summary>
    /// Values of 256 and above carry the GM flag; for example 256 plus the Party channel sets isGm
    /// and decodes as Party. All three global channels become System, and unknown channels become
    /// Normal.
    /// </summary>
    public static RanChatType FromNet(int netType, out bool isGm) {
        isGm = netType >= 256;
        if (isGm) netType -= 256;
        switch ((RanChatNet)netType) {
            case RanChatNet.Normal: return RanChatType.Normal;
            case RanChatNet.Private: return RanChatType.Private;
            case RanChatNet.Party: return RanChatType.Party;
            case RanChatNet.Guild: return RanChatType.Guild;
            case RanChatNet.Alliance: return RanChatType.Alliance;
            case RanChatNet.Regional: return RanChatType.Area;
            case RanChatNet.LoudSpeaker: return RanChatType.ToAll;
            case RanChatNet.Global:
            case RanChatNet.CtrlGlobal:
            case RanChatNet.CtrlGlobal2: return RanChatType.System;
            default: return RanChatType.Normal;
        }
    }
    /// <summary>
    /// Drops the same 256 GM offset before testing, so 1 and 257 both pick ADMIN_NAME and any other
    /// value picks NOTIFY_NAME.
    /// </summary>
    public static string SystemSenderName(int netType) {
        if (netType >= 256) netType -= 256;
        return netType == 1 ? RanGameWord.Get("ADMIN_NAME", 0) : RanGameWord.Get("NOTIFY_NAME", 0);
    }
    /// <summary>
    /// Private, ToAll, System, PartyRecruit, Master and other unlisted types return false.
    /// </summary>
    public static bool ShowsHeadChat(RanChatType type) {
        switch (type) {
            case RanChatType.Normal: case RanChatType.Party: case RanChatType.Guild:
            case RanChatType.Alliance: case RanChatType.Faction: case RanChatType.Area: return true;
            default: return false;
        }
    }
}
}
