/*
 * Supplies timing for attack and skill animations from two text resources loaded through Unity
 * Resources. For returns, for each swing variant, the fraction of the clip where the strike lands,
 * falling back to the middle. The Pose lookups return key-frame data for skill animations, and
 * prefer the per-class animation table when a class index is given and that table is loaded. Each
 * text table is parsed once on first use and then kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace RanUnityClient.World
{
    public static class RanStrikeTimes
    {
        private const string ResourcePath = "Effects/strike-times";
        private static Dictionary<string, float> table;
        /// <summary>
        /// Keys look like "m-sub3:0": m for sex 0 and w otherwise, then the subtype number, then
        /// the variant. Example: sex 1, subtype 3 and two variants read "w-sub3:0" and "w-sub3:1".
        /// At least one entry is returned, and any missing key gives 0.5.
        /// </summary>
        public static float[] For(int sex, RanAniSubType subtype, int variantCount)
        {
            EnsureLoaded();
            string actionKey = string.Format("{0}-sub{1}", sex == 0 ? "m" : "w", (int)subtype);
            var times = new float[Mathf.Max(1, variantCount)];
            for (int v = 0; v < times.Length; v++)
            {
                times[v] = table.TryGetValue(string.Format("{0}:{1}", actionKey, v), out float fraction) ? fraction : 0.5f;
            }
            return times;
        }
        /// <summary>
        /// The table is assigned before loading, so a missing asset is not retried and every lookup
        /// then gets 0.5. Lines are key=value. Lines with no '=' or an empty key, and values that
        /// don't parse, are skipped; a repeated key keeps the last value.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (table != null)
            {
                return;
            }
            table = new Dictionary<string, float>();
            TextAsset asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null)
            {
                Debug.LogWarning("[RAN Strike] No " + ResourcePath + " - run 'RAN Mobile > Build Locomotion Clips'. Shots will leave at the middle of the swing.");
                return;
            }
            foreach (string raw in asset.text.Split('\n'))
            {
                int equals = raw.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                string value = raw.Substring(equals + 1).Trim();
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float fraction))
                {
                    table[raw.Substring(0, equals).Trim()] = fraction;
                }
            }
        }
        private const string PosePath = "Effects/skill-strikes";
        private static Dictionary<string, Pose> poses;
        /// <summary>
        /// Start, end and strike frames are in animation key units, 4800 per second, and seconds
        /// count from StartTime. Example: StartTime 4800 with a strike at 12000 gives 1.5 seconds.
        /// A key before the start, or an index out of range, gives 0.
        /// </summary>
        public sealed class Pose
        {
            public uint StartTime, EndTime;
            public uint[] StrikeFrames = Array.Empty<uint>();
            public const float UnitAniKeyPerSec = 4800f;
            public float SecondsOf(int index) { if (index < 0 || index >= StrikeFrames.Length) return 0f; uint k = StrikeFrames[index]; return (k > StartTime ? k - StartTime : 0u) / UnitAniKeyPerSec; }
            public int Count { get { return StrikeFrames.Length; } }
            public float EndSeconds { get { return (EndTime > StartTime ? EndTime - StartTime : 0u) / UnitAniKeyPerSec; } }
        }
        /// <summary>
        /// Lines are key=start,end,frame;frame;... Lines missing a field or a valid start or end
        /// are skipped, and unparsable frames are dropped one by one. A line left with no frames is
        /// skipped. A missing asset leaves the table empty, so every lookup returns null.
        /// </summary>
        private static void EnsurePosesLoaded()
        {
            if (poses != null) { return; }
            poses = new Dictionary<string, Pose>();
            TextAsset asset = Resources.Load<TextAsset>(PosePath);
            if (asset == null)
            {
                Debug.LogWarning("[RAN Strike] No " + PosePath + " - run 'python -X utf8 anim_strike.py' in RanMobileServer/glogic. Casts will release on their first frame.");
                return;
            }
            foreach (string raw in asset.text.Split('\n'))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (eq <= 0) { continue; }
                string[] p = line.Substring(eq + 1).Split(',');
                uint start, end;
                if (p.Length < 3) { continue; }
                if (!uint.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out start)) { continue; }
                if (!uint.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out end)) { continue; }
                string[] keys = p[2].Split(';');
                var frames = new List<uint>(keys.Length);
                foreach (string k in keys) { uint v; if (uint.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) { frames.Add(v); } }
                if (frames.Count == 0) { continue; }
                poses[line.Substring(0, eq).Trim()] = new Pose { StartTime = start, EndTime = end, StrikeFrames = frames.ToArray() };
            }
        }
        /// <summary>
        /// For class indexes 0 to 15 with the class table loaded, that table decides alone: a
        /// missing entry returns null without trying the sex-based table.
        /// </summary>
        public static Pose ForSkillPose(int sex, int mainType, int subTypeAni, int classIndex)
        {
            if (classIndex >= 0 && classIndex < 16 && RanClassAnimTable.Loaded)
            {
                RanClassAnimTable.Entry skill = RanClassAnimTable.Get(classIndex, mainType, subTypeAni);
                if (skill == null)
                {
                    return null;
                }
                return skill.Pose;
            }
            return ForSkillPose(sex, mainType, subTypeAni);
        }
        /// <summary>
        /// The key is the sex as 0 or 1, then mainType_subTypeAni. Example: sex 2, mainType 4 and
        /// subTypeAni 1 read "1:4_1".
        /// </summary>
        public static Pose ForSkillPose(int sex, int mainType, int subTypeAni)
        {
            EnsurePosesLoaded();
            string key = (sex != 0 ? 1 : 0) + ":" + mainType + "_" + subTypeAni;
            Pose pose;
            return poses.TryGetValue(key, out pose) ? pose : null;
        }
    }
}
