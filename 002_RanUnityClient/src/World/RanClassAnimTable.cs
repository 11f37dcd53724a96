/*
 * Looks up per-class animation rows keyed by class index and a main/sub animation pair, loaded
 * once from a pipe-separated text resource. Every query first calls EnsureLoaded, which reads
 * Resources/Data/class_anim through Parse. Each row carries an animation file name and optional
 * strike timing. SharedFile and DiffersFromShared compare a class's file with the first class of
 * the same SexOfClass value that has the same animation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace RanUnityClient.World {
public static class RanClassAnimTable {
    public const string ResourcePath = "Data/class_anim";
    public const int ClassCount = 16;
    public sealed class Entry {
        public int ClassIndex;
        public int Main, Sub;
        public string File;
        public RanStrikeTimes.Pose Pose;
    }
    static Dictionary<long, Entry> rows;
    static bool loaded;
    public static bool Loaded { get { EnsureLoaded(); return loaded; } }
    public static int RowCount { get { EnsureLoaded(); return rows.Count; } }
    /// <summary>
    /// Returns 1 for the eight listed class indices and 0 for every other value, including
    /// out-of-range ones.
    /// </summary>
    public static int SexOfClass(int classIndex) {
        switch (classIndex) {
            case 2: case 3: case 5: case 6: case 7: case 11: case 13: case 15: return 1;
            default: return 0;
        }
    }
    /// <summary>
    /// Packs the class into bits 40 and up, the low 20 bits of main into bits 20-39 and the low 20
    /// bits of sub into bits 0-19; for example class 3, main 5, sub 2 gives
    /// (3&lt;&lt;40)|(5&lt;&lt;20)|2.
    /// </summary>
    static long Key(int cls, int main, int sub) =>
        ((long)cls << 40) | ((long)(main & 0xFFFFF) << 20) | (uint)(sub & 0xFFFFF);
    public static Entry Get(int classIndex, int main, int sub) {
        EnsureLoaded();
        Entry e;
        return rows.TryGetValue(Key(classIndex, main, sub), out e) ? e : null;
    }
    public static bool Has(int classIndex, int main, int sub) {
        EnsureLoaded();
        // Answers true when nothing loaded or the class is outside 0-15, so callers treat every
        // animation as available rather than missing.
        if (!loaded || classIndex < 0 || classIndex >= ClassCount) return true;
        return rows.ContainsKey(Key(classIndex, main, sub));
    }
    public static string SharedFile(int sex, int main, int sub) {
        EnsureLoaded();
        // Scans classes in ascending index order, so the lowest-numbered match wins.
        for (int c = 0; c < ClassCount; c++) {
            if (SexOfClass(c) != sex) continue;
            Entry e;
            if (rows.TryGetValue(Key(c, main, sub), out e)) return e.File;
        }
        return null;
    }
    public static bool DiffersFromShared(int classIndex, int main, int sub) {
        Entry e = Get(classIndex, main, sub);
        if (e == null) return false;
        // Because the scan includes this class, the row is compared with itself when this class is
        // the first match, and the result is then false.
        string shared = SharedFile(SexOfClass(classIndex), main, sub);
        return shared != null && !string.Equals(shared, e.File, StringComparison.OrdinalIgnoreCase);
    }
    public static IEnumerable<Entry> All() { EnsureLoaded(); return rows.Values; }
    static void EnsureLoaded() {
        // rows is created before the resource is read, so a missing asset is tried only once. For
        // the same reason, if Parse runs before any query, later calls skip the resource.
        if (rows != null) return;
        rows = new Dictionary<long, Entry>(4800);
        TextAsset asset = null;
        try { asset = Resources.Load<TextAsset>(ResourcePath); } catch (Exception) { asset = null; }
        if (asset == null) {
            Debug.LogWarning("[ClassAnim] no Resources/Data/class_anim - skill poses fall back to the per-sex set. Run python3 -I tools/assets/anim/export_class_anim.py");
            return;
        }
        Parse(asset.text);
        loaded = rows.Count > 0;
    }
    public static void Parse(string text) {
        if (rows == null) rows = new Dictionary<long, Entry>(4800);
        // Expected line: class|main_sub|file|start|end|frames, with frames separated by ';'. Blank
        // lines, lines starting with '#' and lines with fewer than six fields are skipped.
        foreach (string raw in text.Split('\n')) {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] f = line.Split('|');
            if (f.Length < 6) continue;
            int usIdx = f[1].IndexOf('_');
            int cls, main, sub; uint st, et;
            // An underscore that is missing or at position 0 leaves no main part, so the line is
            // dropped.
            if (usIdx <= 0) continue;
            if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out cls)) continue;
            if (!int.TryParse(f[1].Substring(0, usIdx), NumberStyles.Integer, CultureInfo.InvariantCulture, out main)) continue;
            if (!int.TryParse(f[1].Substring(usIdx + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out sub)) continue;
            if (!uint.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out st)) continue;
            if (!uint.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out et)) continue;
            List<uint> s = new List<uint>();
            // Unparsable frame entries are skipped one by one; if none parse, the row gets a null
            // Pose.
            foreach (string t in f[5].Split(';')) { uint v; if (uint.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) s.Add(v); }
            // A later line with the same key replaces the earlier row.
            rows[Key(cls, main, sub)] = new Entry {
                ClassIndex = cls, Main = main, Sub = sub, File = f[2],
                Pose = s.Count > 0 ? new RanStrikeTimes.Pose { StartTime = st, EndTime = et, StrikeFrames = s.ToArray() } : null
            };
        }
        loaded = rows.Count > 0;
    }
}
}
