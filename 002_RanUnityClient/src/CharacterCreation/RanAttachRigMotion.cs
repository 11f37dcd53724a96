/*
 * Drives a legacy Animation on an attached rig (weapon or vehicle) from the nearest Animator on
 * this object or its ancestors. Each frame Pick chooses a clip (booster, run, walk or stay in
 * vehicle mode; attack or stay otherwise), and Apply runs only when the choice changes: it resets
 * every child transform to the pose captured in Awake, plays the clip and rebuilds its sound list.
 * One-shot sounds fire on a repeating timer; looping sounds are AudioSources added to this object
 * until the next clip change, disable or destroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RanUnityClient.Assets;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.CharacterCreation
{
    /// <summary>
    /// Plays an attachment's own Animation clips to match its wearer: stay or
    /// attack for weapons, stay/walk/run/boost for vehicles, plus the sounds
    /// listed for the current clip. A malformed timing value in the sound
    /// list does not stop the animation.
    /// </summary>
    [RequireComponent(typeof(Animation))]
    public sealed class RanAttachRigMotion : MonoBehaviour
    {
        [Tooltip("ชื่อคลิปตอนถืออาวุธแต่ไม่ได้ตี")]
        public string StayClip = "stay";

        [Tooltip("ชื่อคลิปตอนตี")]
        public string AttackClip = "att";

        [Tooltip("ชื่อคลิปตอนเก็บอาวุธ")]
        public string SafeClip = "safe";

        /// <summary>
        /// Setting this or WalkClip to a non-empty name puts Pick into vehicle mode, where
        /// AttackClip is ignored.
        /// </summary>
        [Tooltip("พาหนะ: คลิปตอนวิ่ง (ล้อหมุนเร็ว)")]
        public string RunClip = "";

        [Tooltip("พาหนะ: คลิปตอนเดิน (ล้อหมุนช้า)")]
        public string WalkClip = "";

        /// <summary>
        /// Used only for a wearer whose root object is tagged Player while
        /// RanVehicleClient.BoostState is 1, so other characters' vehicles never show it.
        /// </summary>
        [Tooltip("พาหนะ: คลิปตอนบูสต์")]
        public string BoosterClip = "";

        /// <summary>
        /// Entries are clip|sound|loop|position|duration; only those whose first field equals the
        /// clip being applied are used, and those with fewer than five fields are skipped.
        /// </summary>
        public string[] SoundSpec;
        private readonly List<AudioSource> soundLoops = new List<AudioSource>();
        /// <summary>
        /// One-shot sounds as (sound name, trigger time in seconds, cycle length in seconds),
        /// rebuilt on each clip change.
        /// </summary>
        private readonly List<(string, float, float)> soundShots = new List<(string, float, float)>();

        private static readonly int SpeedParam = Animator.StringToHash("Speed");

        private Animation anim;
        private RanWeaponCarry carry;
        private Animator wearer;
        /// <summary>
        /// Name of the last clip Apply accepted; null until then, and Pick may hand it back when no
        /// stay clip exists, in which case Apply does nothing.
        /// </summary>
        private string current;

        // ไม่ใช้ bindskin.x ของยาน จึงต้อง capture bind pose เอง
        private Transform[] bindBones;
        private Vector3[] bindPos;
        private Vector3[] bindScale;
        private Quaternion[] bindRot;

        // "ตี" คือ state Attack0..7 หรือ Skill ของ wearer
        private static int[] attackHashes;

        void Awake()
        {
            anim = GetComponent<Animation>();

            // Includes inactive children and this object's own transform, so RestoreBindPose
            // resets the rig root's local pose as well.
            bindBones = GetComponentsInChildren<Transform>(true);
            bindPos = new Vector3[bindBones.Length];
            bindRot = new Quaternion[bindBones.Length];
            bindScale = new Vector3[bindBones.Length];
            for (int i = 0; i < bindBones.Length; i++)
            {
                bindPos[i] = bindBones[i].localPosition;
                bindRot[i] = bindBones[i].localRotation;
                bindScale[i] = bindBones[i].localScale;
            }

            // Shared by all instances and built by the first Awake: entries 0–7 hash Attack0 to
            // Attack7, entry 8 hashes Skill.
            if (attackHashes == null)
            {
                attackHashes = new int[9];
                for (int i = 0; i < 8; i++)
                    attackHashes[i] = Animator.StringToHash("Attack" + i);
                attackHashes[8] = Animator.StringToHash("Skill");
            }
        }

        void Start()
        {
            carry = GetComponentInParent<RanWeaponCarry>();
            wearer = GetComponentInParent<Animator>();
            Apply(Pick(), true);
        }

        void Update()
        {
            string clip = Pick();
            if (clip != current)
                Apply(clip, false);
            UpdateSounds();
        }

        // ------------------------------------------------------------- state

        string Pick()
        {
            if (!string.IsNullOrEmpty(RunClip) || !string.IsNullOrEmpty(WalkClip))
            {
                if (!string.IsNullOrEmpty(BoosterClip) && Has(BoosterClip)
                    && RanVehicleClient.BoostState == 1
                    && wearer != null && wearer.transform.root.CompareTag("Player"))
                    return BoosterClip;
                // A missing wearer reads as speed 0; Speed 0.5 passes the 0.15 walk threshold but
                // not the 0.75 run one, so WalkClip plays if the rig has it.
                float s = wearer != null ? wearer.GetFloat(SpeedParam) : 0f;
                if (s >= 0.75f && Has(RunClip)) return RunClip;
                if (s >= 0.15f && Has(WalkClip)) return WalkClip;
                return Has(StayClip) ? StayClip : current;
            }

            if (wearer != null
                && wearer.runtimeAnimatorController != null
                && Has(AttackClip))
            {
                int hash = wearer.GetCurrentAnimatorStateInfo(0).shortNameHash;
                for (int i = 0; i < attackHashes.Length; i++)
                    if (hash == attackHashes[i]) return AttackClip;
            }
            return Has(StayClip) ? StayClip : current;
        }

        bool Has(string clip) => !string.IsNullOrEmpty(clip) && anim != null && anim[clip] != null;

        void Apply(string clip, bool instant)
        {
            if (anim == null || string.IsNullOrEmpty(clip) || anim[clip] == null)
                return;
            current = clip;

            // คืน bind pose ก่อน เพราะช่อง translation ของคลิปใหม่อาจว่าง
            RestoreBindPose();

            anim.Play(clip);
            ApplyClipSounds();
        }

        void RestoreBindPose()
        {
            if (bindBones == null) return;
            for (int i = 0; i < bindBones.Length; i++)
            {
                var t = bindBones[i];
                if (t == null) continue;
                t.localPosition = bindPos[i];
                t.localRotation = bindRot[i];
                t.localScale = bindScale[i];
            }
        }

        void OnDisable() => StopSoundLoops();

        void OnDestroy() => StopSoundLoops();

        void ApplyClipSounds()
        {
            StopSoundLoops();
            soundShots.Clear();
            soundTimer = 0f;
            if (SoundSpec == null) return;
            foreach (string raw in SoundSpec)
            {
                string[] p = raw.Split('|');
                if (p.Length < 5 || p[0] != current) continue;
                bool loop =  p[2] == "1";
                // A failed parse leaves pos at 0, so the sound fires at the start of each cycle
                // instead of throwing.
                float pos; float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out pos);
                float dur; float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out dur);
                // Durations below 0.05 s, including a failed parse, become 1 s so the cycle in
                // UpdateSounds always has a usable length.
                if (dur < 0.05f) dur = 1f;
                // Position is stored pre-multiplied by duration: pos 0.25 with dur 2 triggers 0.5
                // s into every 2 s cycle.
                if (loop) StartSoundLoop(p[1]);
                else soundShots.Add((p[1], pos * dur, dur));
            }
        }

        float soundTimer;
        void UpdateSounds()
        {
            if (soundShots.Count == 0) return;
            float prev = soundTimer;
            soundTimer += Time.deltaTime;
            foreach (var (wav, pos, dur) in soundShots)
            {
                // If a <= b the cycle did not wrap this frame and the shot fires when pos is in
                // [a, b); otherwise it fires when pos is at or after a or before b. With dur 1,
                // prev 0.95 and timer 1.02, a = 0.95 and b = 0.02, so pos 0.97 and pos 0.01 both
                // fire.
                float a = prev % dur, b = soundTimer % dur;
                bool hit = a <= b ? a <= pos && pos < b : (pos >= a || pos < b);
                if (hit && RanAudioManager.Instance != null)
                    RanAudioManager.Instance.PlaySFXAt(wav, transform.position, 0.7f, 200f, 2000f);
            }
        }

        void StartSoundLoop(string wav)
        {
            var mgr = RanAudioManager.Instance;
            var clip = mgr != null ? mgr.LoadSfxClip(wav) : null;
            if (clip == null) return;
            var src = gameObject.AddComponent<AudioSource>();
            src.clip = clip; src.loop = true; src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 200f; src.maxDistance = 2000f;
            // Volume is fixed from the manager's settings when the loop starts; later volume
            // changes don't reach a running loop.
            src.volume = 0.6f * mgr.sfxVolume * mgr.masterVolume;
            src.Play();
            soundLoops.Add(src);
        }

        void StopSoundLoops()
        {
            foreach (var s in soundLoops)
                if (s != null) { s.Stop(); Destroy(s); }
            soundLoops.Clear();
        }

    }
}
