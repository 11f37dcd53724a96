/*
 * Plays a rider's movement sounds from a pipe-separated resource table keyed by sex, rig and mode.
 * Each frame, Update picks a mode from the boost state or the animator's Speed value. On a mode
 * change it stops the current looping sources, looks up that mode's entries and starts their
 * loops. Non-looping entries fire once per cycle of their Length, at Fraction of the way through.
 * The table is loaded once and shared by all instances.
 */
using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.Assets;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// เสียงของผู้ขี่ตามสภาพการเคลื่อนที่ - ตาราง `Resources/Data/rider-clip-sounds`
    /// (sex|rig|mode|wav|loop|fraction|length) + คุม loop sfx.
    ///
    /// เงื่อนไข mode:
    ///   booster = ผู้เล่นเองกำลังบูสต์
    ///   ไม่งั้นตามพารามิเตอร์ Speed ของ animator: stay / walk / run
    /// </summary>
    public sealed class RanRiderSound : MonoBehaviour
    {
        private struct Entry { public string Wav; public bool Loop; public float Fraction, Length; }
        private static Dictionary<string, List<Entry>> table;

        public string Sex = "m";
        public string Rig = "";

        private static readonly int SpeedParam = Animator.StringToHash("Speed");

        private Animator animator;
        private float cycleTimer;
        private string mode = "";
        private List<Entry> current;
        private readonly List<AudioSource> loopSources = new List<AudioSource>();

        private static void LoadTable()
        {
            if (table != null) return;
            table = new Dictionary<string, List<Entry>>();
            TextAsset tx = Resources.Load<TextAsset>("Data/rider-clip-sounds");
            // A missing asset leaves an empty table rather than null, so the table is not reloaded
            // and Update finds no entries.
            if (tx == null) return;
            foreach (string line in tx.text.Split('\n'))
            {
                string[] s = line.Trim().Split('|');
                // Blank lines and lines with fewer than seven fields are skipped. Entries with the
                // same sex|rig|mode key collect in one list.
                if (s.Length < 7) continue;
                string key = s[0] + "|" + s[1] + "|" + s[2];
                if (!table.TryGetValue(key, out List<Entry> list)) table[key] = list = new List<Entry>();
                list.Add(new Entry
                {
                    Wav = s[3],
                    Loop = s[4] == "1",
                    Fraction = float.TryParse(s[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f,
                    Length = float.TryParse(s[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float l) && l > 0.05f ? l : 1f,
                });
            }
        }

        private void Start()
        {
            LoadTable();
            animator = GetComponentInParent<Animator>();
        }

        private void OnDisable() { StopLoops(); }
        private void OnDestroy() { StopLoops(); }

        private void Update()
        {
            // Does nothing until Rig is set, and PickMode also needs Rig for booster mode.
            if (table == null || string.IsNullOrEmpty(Rig)) return;

            string m = PickMode();
            if (m != mode)
            {
                mode = m;
                // The timer restarts so the new mode's one-shots begin at the start of their
                // cycle.
                cycleTimer = 0f;
                StopLoops();
                current = null;
                table.TryGetValue(Sex + "|" + Rig + "|" + mode, out current);
                if (current != null) foreach (Entry e in current) if (e.Loop) StartLoop(e);
            }
            if (current == null) return;

            float prev = cycleTimer;
            cycleTimer += Time.deltaTime;
            foreach (Entry e in current)
            {
                if (e.Loop) continue;
                // The fire time within the cycle. With Fraction 0.5 and Length 1, t is 0.5 s, and
                // a frame moving from 0.48 to 0.52 crosses it and plays once.
                float t = e.Fraction * e.Length;
                float len = e.Length;
                float p0 = prev % len, p1 = cycleTimer % len;
                // When the cycle wraps within a frame, p1 is below p0. With t = 0.02, prev 0.99
                // and now 1.03 give p0 = 0.99 and p1 = 0.03, and t < p1 counts as a hit.
                bool hit = p0 <= p1 ? (p0 <= t && t < p1) : (t >= p0 || t < p1);
                if (hit) PlayOnce(e);
            }
        }

        private string PickMode()
        {
            // Booster applies only when this object's root carries the Player tag, so other riders
            // fall through to the speed modes.
            if (!string.IsNullOrEmpty(Rig)
                && RanVehicleClient.BoostState == 1
                && transform.root.CompareTag("Player")) return "booster";
            float speed = animator != null ? animator.GetFloat(SpeedParam) : 0f;

            // For example, Speed 0.5 gives walk, 0.75 or more gives run, and below 0.15 gives
            // stay. Without an animator, speed reads as 0.
            if (speed >= 0.75f) return "run";
            if (speed >= 0.15f) return "walk";
            return "stay";
        }

        private void StartLoop(Entry e)
        {
            AudioClip c = RanAudioManager.Instance != null ? RanAudioManager.Instance.LoadSfxClip(e.Wav) : null;
            if (c == null) return;
            // Each loop gets its own AudioSource on this object, so StopLoops can stop and destroy
            // exactly these sources.
            AudioSource src = gameObject.AddComponent<AudioSource>();
            src.clip = c;
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 200f;
            src.maxDistance = 2000f;
            // The volume is fixed when the loop starts, at 0.6 of the product of the SFX and
            // master volumes.
            src.volume = 0.6f * RanAudioManager.Instance.sfxVolume * RanAudioManager.Instance.masterVolume;
            src.Play();
            loopSources.Add(src);
        }

        private void PlayOnce(Entry e)
        {
            if (RanAudioManager.Instance == null) return;
            // One-shots play at the current position with volume 0.7 and the same 200 to 2000
            // distance range as the loops.
            RanAudioManager.Instance.PlaySFXAt(e.Wav, transform.position, 0.7f, 200f, 2000f);
        }

        private void StopLoops()
        {
            foreach (AudioSource s in loopSources)
                if (s != null) { s.Stop(); Destroy(s); }
            loopSources.Clear();
        }
    }
}
