/*
 * Maps dialogue keys to display text, loading a JSON resource on first use. Entries with several
 * lines are joined with newlines, then a locale table is layered on top and replaces matching
 * keys. A language change clears the dictionary and resets the loaded flag, so the next lookup
 * reloads under the new locale. Get checks the Fixes table before the loaded data and runs those
 * values through Tr.T. Sentence and Button build keys and then call Get.
 */
using System.Collections.Generic;
using UnityEngine;
#pragma warning disable 649   // [Serializable] DTOs are filled in by JsonUtility

namespace RanUnityClient.World {
/// Thai text for `npctalk.ntk` dialogue.
///
/// Key scheme:
///   sentence: <ntk-file>_<dialoguenid>_<case>
///   button:   <ntk-file>_<dialoguenid>_<case>_<talknid>
public static class RanNpcTalkText {
    /// <summary>
    /// Holds base text with the locale overlay applied on top, filled by EnsureLoaded.
    /// </summary>
    private static readonly Dictionary<string, string> ByKey = new Dictionary<string, string>();
    private static bool loaded;

    [System.Serializable]
    private sealed class TextFile { public Entry[] entries; }
    [System.Serializable]
    private sealed class Entry { public string key; public string[] lines; }

    /// <summary>
    /// An entry in Fixes wins even over loaded data. A null, empty or unknown key yields an empty
    /// string, never null.
    /// </summary>
    public static string Get(string key) {
        EnsureLoaded();
        string fixedKey;
        if (!string.IsNullOrEmpty(key) && Fixes.TryGetValue(key, out fixedKey))
            return Tr.T(fixedKey);
        string t;
        if (string.IsNullOrEmpty(key) || !ByKey.TryGetValue(key, out t)) return "";
        return t;
    }

    /// <summary>
    /// Looks only at loaded data, not Fixes, so Has can be false for a key that Get still answers.
    /// </summary>
    public static bool Has(string key) {
        EnsureLoaded();
        return !string.IsNullOrEmpty(key) && ByKey.ContainsKey(key);
    }

    /// <summary>
    /// SentenceKey("a.ntk", 5, 0) gives "a.ntk_5_0". ButtonKey with talkNid 12 gives
    /// "a.ntk_5_0_12".
    /// </summary>
    public static string SentenceKey(string ntkName, int dlgNid, int caseIdx) {
        return ntkName + "_" + dlgNid + "_" + caseIdx;
    }

    public static string ButtonKey(string ntkName, int dlgNid, int caseIdx, int talkNid) {
        return ntkName + "_" + dlgNid + "_" + caseIdx + "_" + talkNid;
    }

    public static string Sentence(string ntkName, int dlgNid, int caseIdx) {
        return Get(SentenceKey(ntkName, dlgNid, caseIdx));
    }

    public static string Button(string ntkName, int dlgNid, int caseIdx, int talkNid) {
        return Get(ButtonKey(ntkName, dlgNid, caseIdx, talkNid));
    }

    private static void EnsureLoaded() {
        if (loaded) return;
        // The flag is set first, so a missing asset or unparsable JSON is not retried until a
        // language change clears it.
        loaded = true;

        TextAsset app = Resources.Load<TextAsset>("Data/npctalk_text");
        if (app == null) {
            Debug.LogWarning("[RanNpcTalkText] Resources/Data/npctalk_text.json is missing - " +
                "run Tools/import_npctalk.py. NPC dialogue will be blank.");
            return;
        }

        TextFile f = JsonUtility.FromJson<TextFile>(RanTextEntities.DecodeJson(app.text));
        if (f == null || f.entries == null) return;
        foreach (Entry e in f.entries) {
            // Entries with no key or no lines are skipped. When a key repeats, the last entry
            // wins.
            if (e == null || string.IsNullOrEmpty(e.key) || e.lines == null || e.lines.Length == 0) continue;
            ByKey[e.key] = e.lines.Length == 1 ? e.lines[0] : string.Join("\n", e.lines);
        }
        // Locale overlay on top of the base text.
        Dictionary<string, string> locale = RanLocaleText.Table("npctalktext");
        // The overlay is applied after the base text, so locale values replace base values for
        // shared keys.
        if (locale != null) foreach (KeyValuePair<string, string> kv in locale) ByKey[kv.Key] = kv.Value;
        // The handler is subscribed only once, even though EnsureLoaded runs again after each
        // reset.
        if (!localeHooked) {
            localeHooked = true;
            RanLanguage.Changed += () => { loaded = false; ByKey.Clear(); };
        }
        Debug.Log("[RanNpcTalkText] " + ByKey.Count + " dialogue line(s) loaded" +
                  (locale != null ? " (+" + locale.Count + " overlay)." : "."));
    }

    /// <summary>
    /// Guards against adding the language-change handler more than once.
    /// </summary>
    private static bool localeHooked;

    // Thai text for npc_skillhelper_1.ntk buttons missing from the data;
    // passed through Tr.T as source text.
    private static readonly Dictionary<string, string> Fixes = new Dictionary<string, string> {
        { "npc_skillhelper_1.ntk_5_0_12", "กิจกรรมบริการของโรงเรียน 1" },
        { "npc_skillhelper_1.ntk_1_0_14", "ยืนยันภารกิจ กิจกรรมบริการของโรงเรียน 1" },
        { "npc_skillhelper_1.ntk_5_0_13", "กิจกรรมบริการของโรงเรียน 2" },
        { "npc_skillhelper_1.ntk_1_0_15", "ยืนยันภารกิจ กิจกรรมบริการของโรงเรียน 2" },
        { "npc_skillhelper_1.ntk_5_0_14", "กิจกรรมบริการของโรงเรียน 3" },
        { "npc_skillhelper_1.ntk_1_0_16", "ยืนยันภารกิจ กิจกรรมบริการของโรงเรียน 3" },
        { "npc_skillhelper_1.ntk_5_0_15", "รูปภาพปริศนา" },
        { "npc_skillhelper_1.ntk_1_0_17", "ยืนยันภารกิจ รูปภาพปริศนา" },
        { "npc_skillhelper_1.ntk_5_0_16", "ทำเครื่องประดับ 1" },
        { "npc_skillhelper_1.ntk_1_0_18", "ยืนยันภารกิจ ทำเครื่องประดับ 1" },
        { "npc_skillhelper_1.ntk_5_0_17", "กิจกรรมบริการของโรงเรียน 4" },
        { "npc_skillhelper_1.ntk_1_0_19", "ยืนยันภารกิจ กิจกรรมบริการของโรงเรียน 4" },
        { "npc_skillhelper_1.ntk_5_0_18", "ทำเครื่องประดับ 2" },
        { "npc_skillhelper_1.ntk_1_0_20", "ยืนยันภารกิจ ทำเครื่องประดับ 2" },
        { "npc_skillhelper_1.ntk_5_0_19", "อัพเกรดอาวุธ" },
        { "npc_skillhelper_1.ntk_1_0_21", "ยืนยันภารกิจ อัพเกรดอาวุธ" },
        { "npc_skillhelper_1.ntk_5_0_20", "ทำเครื่องประดับ 3" },
        { "npc_skillhelper_1.ntk_1_0_22", "ยืนยันภารกิจ ทำเครื่องประดับ 3" },
        { "npc_skillhelper_1.ntk_5_0_21", "การดูแลของโรงเรียน" },
        { "npc_skillhelper_1.ntk_1_0_23", "ยืนยันภารกิจ การดูแลของโรงเรียน" },
        { "npc_skillhelper_1.ntk_5_0_22", "การทดลองของชมรมวิทยาศาสตร์ 1" },
        { "npc_skillhelper_1.ntk_1_0_24", "ยืนยันภารกิจ การทดลองของชมรมวิทยาศาสตร์ 1" },
        { "npc_skillhelper_1.ntk_5_0_23", "การทดลองของชมรมวิทยาศาสตร์ 2" },
        { "npc_skillhelper_1.ntk_1_0_25", "ยืนยันภารกิจ การทดลองของชมรมวิทยาศาสตร์ 2" },
    };
}
}
