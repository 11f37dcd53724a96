using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.Assets;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// Sounds keyed to animation clips, from <c>Resources/Data/clip-sounds</c>: one row per sound,
    /// <c>kind|k1|k2|k3|wav|seconds</c>, where the kind and keys name the clip (pose sex type
    /// subtype, swing sex rig select, shock sex rig, death sex, crow id reaction, clip name) and
    /// seconds is when in the clip, at speed 1, the sound plays. Rows of one clip play together.
    /// </summary>
    public static class RanClipSound
    {
        /// <summary>The sounds of one clip, in time order.</summary>
        public sealed class Clip
        {
            public readonly List<(float at, string wav)> Sounds = new List<(float, string)>();
        }

        static Dictionary<string, Clip> table;

        /// <summary>True when the table shipped; without it the callers play their table sounds instead.</summary>
        public static bool Available { get { Load(); return table.Count > 0; } }

        public static Clip ForPose(int sex, int animType, int animSubType) => Find("pose", sex, animType, animSubType);
        public static Clip ForSwing(int sex, int rig, int select) => Find("swing", sex, rig, select);
        public static Clip ForShock(int sex, int rig) => Find("shock", sex, rig);
        public static Clip ForDeath(int sex) => Find("death", sex);
        public static Clip ForCrowClip(string clipName) => Find("clip", clipName);

        public static Clip ForCrowReaction(int crowId, int reaction, out bool hasReaction)
        {
            Clip c = Find("crow", crowId, reaction);
            hasReaction = c != null;
            return c;
        }

        /// <summary>Plays the clip's sounds at <paramref name="who"/>, timed by the clip's speed; stops when who is gone.</summary>
        public static IEnumerator Play(Transform who, Clip clip, float speed, float volume)
        {
            if (clip == null) yield break;
            float rate = speed > 0.01f ? speed : 1f;
            float clock = 0f;
            foreach (var (at, wav) in clip.Sounds)
            {
                while (clock < at)
                {
                    yield return null;
                    clock += Time.deltaTime * rate;
                }
                if (who == null) yield break;
                RanAudioManager.Instance?.PlaySFXAt(wav, who.position, volume, 200f, 2000f);
            }
        }

        /// <summary>A hurt or death sound: runs on <paramref name="host"/>, which must be active.</summary>
        public static void PlayReaction(MonoBehaviour host, Transform who, Clip clip, float speed, float volume)
        {
            if (clip == null || host == null || who == null || !host.isActiveAndEnabled) return;
            host.StartCoroutine(Play(who, clip, speed, volume));
        }

        static Clip Find(string kind, params object[] keys)
        {
            Load();
            string key = kind;
            foreach (object k in keys) key += "|" + System.Convert.ToString(k, CultureInfo.InvariantCulture);
            return table.TryGetValue(key, out Clip c) ? c : null;
        }

        static void Load()
        {
            if (table != null) return;
            table = new Dictionary<string, Clip>();
            TextAsset tx = Resources.Load<TextAsset>("Data/clip-sounds");
            if (tx == null) return;
            foreach (string line in tx.text.Split('\n'))
            {
                string[] s = line.Trim().Split('|');
                // kind, up to three keys, wav, seconds: at least kind|key|wav|seconds.
                if (s.Length < 4 || s[0].StartsWith("#")) continue;
                if (!float.TryParse(s[s.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float at)) continue;
                string key = string.Join("|", s, 0, s.Length - 2);
                if (!table.TryGetValue(key, out Clip c)) table[key] = c = new Clip();
                c.Sounds.Add((Mathf.Max(0f, at), s[s.Length - 2]));
            }
            foreach (Clip c in table.Values) c.Sounds.Sort((a, b) => a.at.CompareTo(b.at));
        }
    }
}
