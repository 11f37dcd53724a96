/*
 * Classifies chat text by script for a language filter, and recognises the word a player types to
 * pick a chat channel. Classify scans the message once, and Shows tests that result against a
 * filter mode. RanChatSymbols lowercases the typed word and matches it against three parallel
 * alias tables indexed by the Simbol constants, plus a localized word from RanGameWord. SimbolOf
 * maps a chat type back to its table slot.
 */
using System;
using UnityEngine;
namespace RanUnityClient.World {
public static class RanChatLangFilter {
    public const int ShowAll = 0, ThaiOnly = 1, LatinOnly = 2;
    /// <summary>
    /// Any character in the Thai block (U+0E00 to U+0E7F) decides Thai at once; otherwise an ASCII
    /// letter makes it Latin, and text of only digits, spaces or symbols stays Any; for example "ok
    /// 123" is Latin and "123!" is Any.
    /// </summary>
    public static RanChatLang Classify(string message) {
        if (string.IsNullOrEmpty(message)) return RanChatLang.Any;
        bool latin = false;
        for (int i = 0; i < message.Length; i++) {
            char ch = message[i];
            if (ch >= 0x0E00 && ch <= 0x0E7F) return RanChatLang.Thai;
            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z')) latin = true;
        }
        return latin ? RanChatLang.Latin : RanChatLang.Any;
    }
    /// <summary>
    /// Text classed as Any passes every mode, and a mode value other than ShowAll or ThaiOnly
    /// behaves as LatinOnly.
    /// </summary>
    public static bool Shows(RanChatLang lang, int mode) {
        if (mode == ShowAll || lang == RanChatLang.Any) return true;
        if (mode == ThaiOnly) return lang == RanChatLang.Thai;
        return lang == RanChatLang.Latin;
    }
}
public static class RanChatSymbols {
    /// <summary>
    /// Each table has SimbolSize entries, one per Simbol constant, and an empty string means that
    /// slot has no alias in that table.
    /// </summary>
    static readonly string[] Symbol   = { "/s", "/w", "/p", "/c", "/u", "", "/2", "/y", "/n", "/r", "/3" };
    static readonly string[] SymbolEx = { "/say", "/whisper", "/party", "/club", "/union", "", "/2", "/yell", "", "/reply", "/3" };
    static readonly string[] SymbolOld= { "", "@", "#", "%", "!", "^", "", "$", "&", "", "" };
    public const int SimbolNormal = 0, SimbolPrivate = 1, SimbolParty = 2, SimbolGuild = 3, SimbolAlliance = 4, SimbolArea = 5;
    public const int SimbolPartyRecruit = 6, SimbolToAll = 7, SimbolSystem = 8, SimbolReplay = 9, SimbolFaction = 10;
    public const int SimbolSize = 11;
    static string Local(int simbol) => RanGameWord.GetOrNull("CHAT_TYPE_SYMBOL_LOCAL", simbol);
    /// <summary>
    /// Only eight slots are recognised here. Party-recruit, reply and faction words return No, and
    /// the system word also returns No unless RanOuterState.UserLevel is at least 19.
    /// </summary>
    public static RanChatType Check(string word) {
        if (string.IsNullOrEmpty(word)) return RanChatType.No;
        word = word.ToLowerInvariant();
        if (Is(word, SimbolNormal)) return RanChatType.Normal;
        if (Is(word, SimbolPrivate)) return RanChatType.Private;
        if (Is(word, SimbolParty)) return RanChatType.Party;
        if (Is(word, SimbolGuild)) return RanChatType.Guild;
        if (Is(word, SimbolAlliance)) return RanChatType.Alliance;
        if (Is(word, SimbolArea)) return RanChatType.Area;
        if (Is(word, SimbolToAll)) return RanChatType.ToAll;
        if (Is(word, SimbolSystem) && RanOuterState.UserLevel >= 19) return RanChatType.System;
        return RanChatType.No;
    }
    public static bool IsReply(string word) {
        if (string.IsNullOrEmpty(word)) return false;
        return Is(word.ToLowerInvariant(), SimbolReplay);
    }
    /// <summary>
    /// Empty table entries are skipped so they never count as a match; the localized word is
    /// fetched from RanGameWord on every call.
    /// </summary>
    static bool Is(string word, int simbol) {
        if (Symbol[simbol].Length > 0 && word == Symbol[simbol]) return true;
        if (SymbolEx[simbol].Length > 0 && word == SymbolEx[simbol]) return true;
        if (SymbolOld[simbol].Length > 0 && word == SymbolOld[simbol]) return true;
        string loc = Local(simbol);
        return !string.IsNullOrEmpty(loc) && word == loc;
    }
    /// <summary>
    /// Returns the short form only; for Area this is an empty string because that slot has no short
    /// symbol.
    /// </summary>
    public static string For(RanChatType type) => Symbol[SimbolOf(type)];
    public static int SimbolOf(RanChatType type) {
        switch (type) {
            case RanChatType.Private: return SimbolPrivate;
            case RanChatType.Party: case RanChatType.Master: return SimbolParty;
            case RanChatType.Guild: return SimbolGuild;
            case RanChatType.Alliance: return SimbolAlliance;
            case RanChatType.Area: return SimbolArea;
            case RanChatType.PartyRecruit: return SimbolPartyRecruit;
            case RanChatType.ToAll: return SimbolToAll;
            case RanChatType.System: return SimbolSystem;
            case RanChatType.Faction: return SimbolFaction;
            default: return SimbolNormal;
        }
    }
}
}
