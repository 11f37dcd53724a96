/*
 * Keeps the player's chosen effect level and turns it into a particle density, saving it in
 * PlayerPrefs. Current loads lazily, and Set saves the new level, raises events and refreshes the
 * local player and all remote players. OwnerOf and AdmitChar decide whose effects may play at all,
 * using the separate RanSkillFxOption mode and TestBypass, which skips the level checks. Scale
 * attaches RanFxBaseline to an effect so density is always applied from the emission and particle
 * limits captured on its first Apply rather than compounding.
 */
using System;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>ระดับความอลังการของเอฟเฟกต์</summary>
    public static class RanFxLevel
    {
        public enum Level
        {
            /// <summary>ปิดเอฟเฟกต์ทั้งหมด</summary>
            Off,
            /// <summary>เบาสุด 20% - แนะนำให้ GPU อ่อน</summary>
            Low,
            /// <summary>ปานกลาง 45%</summary>
            Medium,
            /// <summary>เยอะ 70%</summary>
            High,
            /// <summary>เต็ม 100% - เท่าเดิม</summary>
            Max
        }

        /// <summary>ใครเป็นคนยิงเอฟเฟกต์ - ตัดสินจาก root</summary>
        public enum Owner
        {
            Preview,
            Local,
            Remote
        }

        const string Key = "Ran_FxLevel";
        /// <summary>
        /// Starts at Max, but the first read of Current replaces it with the saved value.
        /// </summary>
        static Level current = Level.Max;
        static bool loaded;

        /// <summary>fire เมื่อผู้เล่นเปลี่ยนระดับ</summary>
        public static event Action Changed;

        public static Level Current
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    // Read only once per session; a saved value out of range is clamped, so 7
                    // becomes Max and -3 becomes Off.
                    current = (Level)Mathf.Clamp(PlayerPrefs.GetInt(Key, (int)Level.Max), (int)Level.Off, (int)Level.Max);
                }
                return current;
            }
        }

        /// <summary>true ตอนผู้เล่น "ปิด" เอฟเฟกต์ทั้งหมด</summary>
        public static bool IsOff { get { return !RanSkillFxOption.TestBypass && Current == Level.Off; } }

        public static float Density
        {
            // TestBypass forces full density whatever the saved level.
            get { return RanSkillFxOption.TestBypass ? 1f : DensityOf(Current); }
        }

        /// <summary>ความหนาแน่นเป้าหมายของแต่ละระดับ - Off = 0</summary>
        public static float DensityOf(Level level)
        {
            switch (level)
            {
                case Level.Max: return 1f;
                case Level.High: return 0.7f;
                case Level.Medium: return 0.45f;
                case Level.Low: return 0.2f;
                default: return 0f;
            }
        }

        public static void Set(Level level)
        {
            // Reading Current first makes sure the saved value is loaded, so the comparison is
            // against the real previous level.
            Level before = Current;
            level = (Level)Mathf.Clamp((int)level, (int)Level.Off, (int)Level.Max);
            if (level == before) return;

            current = level;
            PlayerPrefs.SetInt(Key, (int)level);
            PlayerPrefs.Save();
            Debug.Log(string.Format("[FxLevel] ระดับเอฟเฟกต์ {0} -> {1}", before, level));

            Changed?.Invoke();
            // Skill-effect listeners are told only when the level crosses into or out of Off; a
            // change such as Low to High triggers Changed alone.
            if ((before == Level.Off) != (level == Level.Off))
            {
                RanSkillFxOption.RaiseChanged();
            }
            // Runs after the events so refreshed characters read the new level.
            RefreshWorld();
        }

        /// <summary>
        /// ย้ายค่า "เอฟเฟกต์สกิล: ไม่แสดงเลย" เดิม มาเป็น "ระดับเอฟเฟกต์ ปิด"
        /// </summary>
        internal static void MigrateOff()
        {
            // Setting loaded first stops the lazy read in Current from overwriting this value; no
            // events or world refresh are raised here.
            loaded = true;
            current = Level.Off;
            PlayerPrefs.SetInt(Key, (int)Level.Off);
            PlayerPrefs.Save();
            Debug.Log("[FxLevel] ย้ายค่า 'เอฟเฟกต์สกิล: ไม่แสดงเลย' เดิม -> ระดับเอฟเฟกต์ ปิด");
        }

        public static Owner OwnerOf(GameObject root)
        {
            // A null root, or any object that is neither tagged Player nor has RemotePlayer,
            // counts as Preview and is always admitted at full density.
            if (root == null) return Owner.Preview;
            if (root.CompareTag("Player")) return Owner.Local;
            if (root.GetComponent<RemotePlayer>() != null) return Owner.Remote;
            return Owner.Preview;
        }

        /// <summary>ตัวละครรายนี้มีสิทธิ์ยิงเอฟเฟกต์ไหม - Preview ผ่านเสมอ</summary>
        public static bool AdmitChar(Owner owner)
        {
            if (owner == Owner.Preview || RanSkillFxOption.TestBypass) return true;
            if (Current == Level.Off) return false;
            // When the skill-effect mode is Mine only the local player's effects pass; any other
            // mode lets remote players through too.
            return owner == Owner.Local || RanSkillFxOption.Current != RanSkillFxOption.Mode.Mine;
        }

        /// <summary>ความหนาแน่นที่ใช้กับตัวละครรายนี้</summary>
        public static float CharDensity(Owner owner)
        {
            return owner == Owner.Preview ? 1f : Density;
        }

        /// <summary>สกิลนี้เป็น "ออร่า" (mid 900 แถว 430-439)</summary>
        public static bool IsAura(int mid, int sid) { return mid == 900 && sid >= 430 && sid <= 439; }

        /// <summary>ออร่าของ "คนอื่น" ที่สิทธิ์ไม่อนุญาตให้แสดง</summary>
        public static bool HideRemoteAura(int mid, int sid) { return IsAura(mid, sid) && !AdmitChar(Owner.Remote); }

        public static void Scale(GameObject instance, float density)
        {
            if (instance == null) return;
            RanFxBaseline baseline = instance.GetComponent<RanFxBaseline>();
            if (baseline == null)
            {
                // เต็ม 100% ไม่ต้องเพิ่ม component
                if (density >= 0.999f) return;
                baseline = instance.AddComponent<RanFxBaseline>();
            }
            baseline.Apply(density);
        }

        public static void RefreshWorld()
        {
            GameObject local = GameObject.FindWithTag("Player");
            if (local != null) World.CharEffects.RanCharEffectChain.Refresh(local);

            RemotePlayerManager manager = RemotePlayerManager.Instance;
            if (manager == null) return;
            // Includes inactive children so hidden remote players pick up the new option when they
            // reappear.
            foreach (RemotePlayer remote in manager.GetComponentsInChildren<RemotePlayer>(true))
            {
                if (remote != null) remote.RefreshFxOption();
            }
        }
    }

    /// <summary>เก็บ rate/maxParticles ดั้งเดิมไว้ แล้วปรับจาก baseline ทุกครั้ง แทนที่จะ rescale ของเดิมซ้ำ</summary>
    public sealed class RanFxBaseline : MonoBehaviour
    {
        /// <summary>
        /// Filled from the children on the first Apply only; particle systems added to the object
        /// later are not scaled.
        /// </summary>
        ParticleSystem[] systems;
        float[] rate;
        float[] rateDist;
        int[] max;
        /// <summary>
        /// Starts at -1 so the first Apply always writes, even at density 0.
        /// </summary>
        float applied = -1f;

        public void Apply(float density)
        {
            if (systems == null)
            {
                systems = GetComponentsInChildren<ParticleSystem>(true);
                rate = new float[systems.Length];
                rateDist = new float[systems.Length];
                max = new int[systems.Length];
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem ps = systems[i];
                    if (ps == null) continue;
                    ParticleSystem.EmissionModule em = ps.emission;
                    rate[i] = em.rateOverTimeMultiplier;
                    rateDist[i] = em.rateOverDistanceMultiplier;
                    max[i] = ps.main.maxParticles;
                }
            }

            density = Mathf.Clamp01(density);
            // Densities within 0.001 of the last one applied are skipped, so repeated refreshes at
            // the same level cost nothing.
            if (Mathf.Abs(density - applied) < 0.001f) return;
            applied = density;

            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps == null) continue;
                ParticleSystem.EmissionModule em = ps.emission;
                em.rateOverTimeMultiplier = rate[i] * density;
                em.rateOverDistanceMultiplier = rateDist[i] * density;
                ParticleSystem.MainModule main = ps.main;
                // Rates scale linearly while the particle cap rounds up with a floor of 1: a cap
                // of 50 at 0.45 becomes 23, and at density 0 it becomes 1 while the rates drop to
                // 0.
                main.maxParticles = density >= 0.999f ? max[i] : Mathf.Max(1, Mathf.CeilToInt(max[i] * density));
            }
        }
    }
}
