using System;
using UnityEngine;
using UnityEngine.Profiling;

namespace RanUnityClient.World
{
    /// <summary>Policy knobs, fetched as <c>RanPage.GovCfgJson</c> and laid
    /// over the compiled defaults.
    /// <para>Index 0..3 = level. <c>feFrac</c> compares against the projected
    /// footprint from <c>MeasureNow()</c>; <c>heapFrac</c> against the heap
    /// high-water mark. A level engages when EITHER fraction is reached and
    /// releases with hysteresis.</para></summary>
    [Serializable]
    public sealed class RanGovCfg
    {
        /// <summary>
        /// The fields below are filled by JsonUtility by name, so renaming one silently drops that
        /// manifest key.
        /// </summary>
        public int v;
        public string cls;                  // A*,A,B,C,D
        public bool inApp;                  // Line WebView / Discord / FB
        /// <summary>Page generations that died since the last healthy session.</summary>
        public int crashes;
        public int start;                   // floor level for this case
        public int mip;                     // global texture mipmap drop
        /// <summary>Stricter pre-RunMain growth guard for a page that already
        /// died.</summary>
        public bool recovery;
        public int preGrowMB;
        public int ceil;
        public int jsMB;                    // projected JS heap when growth runs
        /// <summary>
        /// Three entries, for the thresholds of levels 1..3. Sanitize requires exactly three, each
        /// in (0, 4); otherwise the whole array reverts to the default.
        /// </summary>
        public float[] feFrac;
        public float[] heapFrac;
        public float heapGrowGuard;
        /// <summary>
        /// Per-level tables have four entries indexed by level 0..3. Entries below their floor are
        /// raised to it in place.
        /// </summary>
        public int[] full;                  // full outfits rendered as worn
        public int[] warFull;               // same, war-relevant maps only
        public int[] fx;
        public int[] warFx;
        public int[] gold;
        public int[] mob;
        public int[] clip;
        public bool clips;
        public int[] par;
        public int[] blockPrio;             // lowest priority still issued
        /// <summary>Period in seconds of the periodic purge.</summary>
        public int sweepPeriodicSec;
        /// <summary>Target for that eviction in MB.</summary>
        public int sweepEvictMB;
        /// <summary>A row loaded but not on-screen for this long becomes
        /// reclaimable. 0 = off.</summary>
        public int rowIdleSec;
        public string[] warMaps;

        /// <summary>Telemetry switch, per class. Off by default.</summary>
        public bool tele;

        /// <summary>Compiled policy (class B), used where the manifest supplies
        /// nothing usable.</summary>
        public static RanGovCfg CompiledDefaults()
        {
            RanGovCfg c = new RanGovCfg();
            c.v = 1; c.cls = "B"; c.inApp = false; c.crashes = 0;
            c.start = 1; c.mip = 0; c.recovery = false; c.preGrowMB = 700;
            c.ceil = 1150; c.jsMB = 400;
            c.feFrac = new float[] { .80f, .88f, .95f };
            c.heapFrac = new float[] { .62f, .68f, .74f };
            c.heapGrowGuard = 0.92f;
            c.full = new int[] { 6, 4, 2, 0 };
            c.warFull = new int[] { 3, 2, 1, 0 };
            c.fx = new int[] { 24, 16, 8, 4 };
            c.warFx = new int[] { 12, 8, 4, 2 };
            c.gold = new int[] { 24, 20, 16, 12 };
            c.mob = new int[] { 24, 18, 12, 12 };
            c.clip = new int[] { 16, 12, 8, 8 };
            c.clips = false;
            c.par = new int[] { 2, 1, 1, 1 };
            c.blockPrio = new int[] { 9, 9, 4, 3 };
            c.sweepPeriodicSec = 300;
            c.sweepEvictMB = 32;
            c.rowIdleSec = 180;
            c.warMaps = new string[] { "w_ctf_ground", "ctf2018", "cdm_indoor", "worldwar" };
            c.tele = false;
            return c;
        }

        /// <summary>Check a manifest key by key: out-of-range values are
        /// clamped or fall back to the compiled default.</summary>
        internal void Sanitize()
        {
            // Fresh defaults on every call, so a fallback array is never shared with another
            // config instance.
            RanGovCfg d = CompiledDefaults();
            if (string.IsNullOrEmpty(cls)) cls = d.cls;
            start = Mathf.Clamp(start, 0, 3);
            mip = Mathf.Clamp(mip, 0, 3);
            crashes = Mathf.Max(0, crashes);
            preGrowMB = Mathf.Clamp(preGrowMB, 0, 4096);
            // A ceiling under 200 MB is treated as unusable and replaced with the compiled value
            // rather than clamped.
            if (ceil < 200) ceil = d.ceil;
            if (jsMB < 0) jsMB = d.jsMB;
            feFrac = Fix(feFrac, d.feFrac, 3);
            heapFrac = Fix(heapFrac, d.heapFrac, 3);
            // The negated test also rejects NaN, because every comparison with NaN is false. Valid
            // range is (0.5, 1].
            if (!(heapGrowGuard > 0.50f && heapGrowGuard <= 1f)) heapGrowGuard = d.heapGrowGuard;
            full = Fix(full, d.full, 4, 0);
            warFull = Fix(warFull, d.warFull, 4, 0);
            fx = Fix(fx, d.fx, 4, 0);
            warFx = Fix(warFx, d.warFx, 4, 0);
            gold = Fix(gold, d.gold, 4, 0);
            mob = Fix(mob, d.mob, 4, 0);
            clip = Fix(clip, d.clip, 4, 0);
            // The floor of 1 keeps a level from ever allowing zero parallel requests.
            par = Fix(par, d.par, 4, 1);
            blockPrio = Fix(blockPrio, d.blockPrio, 4, 0);
            sweepPeriodicSec = Mathf.Max(0, sweepPeriodicSec);
            sweepEvictMB = Mathf.Max(0, sweepEvictMB);
            rowIdleSec = Mathf.Max(0, rowIdleSec);
            if (warMaps == null) warMaps = d.warMaps;
        }

        private static float[] Fix(float[] a, float[] d, int len)
        {
            if (a == null || a.Length != len) return d;
            // One bad entry, including NaN, discards the whole array, so the thresholds always
            // come from a single source.
            for (int i = 0; i < len; i++) if (!(a[i] > 0f && a[i] < 4f)) return d;
            return a;
        }

        private static int[] Fix(int[] a, int[] d, int len, int min)
        {
            if (a == null || a.Length != len) return d;
            // Unlike the float overload, out-of-range entries are clamped in place and the
            // caller's array is kept.
            for (int i = 0; i < len; i++) if (a[i] < min) a[i] = min;
            return a;
        }
    }

    /// <summary>Page-level memory accountant. Every decision uses the same
    /// sample taken by <see cref="MeasureNow"/>.</summary>
    public static class RanMemoryGovernor
    {
        private const long MB = 1024L * 1024;
        /// <summary>
        /// Used when RanPage.GpuMB() reports a negative value.
        /// </summary>
        private const int GpuFallbackMB = 120;
        /// <summary>
        /// A level releases only after FE and the heap high-water mark both sit 150 MB below that
        /// level's thresholds for 90 s without a break.
        /// </summary>
        private const float StepDownMarginMB = 150f;
        private const float StepDownSec = 90f;
        private const float TickSec = 5f;

        // diagnostic override; -1 = automatic
        private static int forced = -1;
        private static RanGovCfg cfg;
        private static int level;
        private static int startLevel;
        private static int grantedHeapMB;
        private static int usedHW;
        private static int lastFE;
        private static int lastGpuRaw = -1;
        private static float belowSince = -1f;
        private static int lastHeapMB;   // gov.heapMB at the previous sample
        private static int guardHeapMB;
        private static bool preGrowSettled;
        private static Action<int> levelChanged;

        private const int MobCapFloorMB = 20;
        private const float DressPauseFrac = 0.85f;
        private const float DressResumeFrac = 0.78f;
        private static bool dressPaused;

        /// <summary>
        /// Constant false. Caps return their unlimited values, Level and StartLevel read 0, and
        /// LoadCfg never reads the manifest.
        /// </summary>
        public static bool Enabled { get { return false; } }
        /// <summary>
        /// Lazily built on first access.
        /// </summary>
        public static RanGovCfg Cfg { get { return cfg ?? (cfg = LoadCfg()); } }
        public static int Level { get { return Enabled ? level : 0; } }
        public static int StartLevel { get { return Enabled ? startLevel : 0; } }

        /// <summary>Current level clamped for use as an array index.</summary>
        private static int LevelIndex { get { return Mathf.Clamp(level, 0, 3); } }
        private static bool IsWarMap(string mapAsset)
        {
            if (string.IsNullOrEmpty(mapAsset)) return false;
            string[] maps = Cfg.warMaps;
            if (maps == null) return false;
            for (int i = 0; i < maps.Length; i++)
                if (string.Equals(maps[i], mapAsset, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        public static int FullOutfitCap(string mapAsset)
        {
            if (!Enabled) return int.MaxValue;
            RanGovCfg c = Cfg;
            // War maps use their own, smaller table for the same level.
            return (IsWarMap(mapAsset) ? c.warFull : c.full)[LevelIndex];
        }
        public static int OthersFxCap(string mapAsset)
        {
            if (!Enabled) return int.MaxValue;
            RanGovCfg c = Cfg;
            return (IsWarMap(mapAsset) ? c.warFx : c.fx)[LevelIndex];
        }



        public static long CapBytes(RanBundleHash.LazyFamily f)
        {
            if (!Enabled) return long.MaxValue;
            RanGovCfg c = Cfg;
            switch (f)
            {
                // MB is long, so the product is computed in long and cannot overflow int.
                case RanBundleHash.LazyFamily.Gold: return c.gold[LevelIndex] * MB;
                // The mob cache never drops below 20 MB. At default levels 2 and 3, mob = 12 gives
                // max(12, 20) = 20 MB, which is 20,971,520 bytes.
                case RanBundleHash.LazyFamily.Mob: return Mathf.Max(c.mob[LevelIndex], MobCapFloorMB) * MB;
                case RanBundleHash.LazyFamily.Clip: return c.clip[LevelIndex] * MB;
                default: return long.MaxValue; // shared atlas, never capped
            }
        }
        public static int RequestParallel
        {
            get
            {
                // With the policy off, a lite page gets 2 parallel requests and any other page
                // gets 4.
                if (!Enabled) return RanPage.IsLite ? 2 : 4;
                // Kept at 1 or more even when Cfg holds defaults that Sanitize never touched.
                return Mathf.Max(1, Cfg.par[LevelIndex]);
            }
        }
        public static int BlockPrioAtOrAbove
        {
            get
            {
                if (!Enabled) return int.MaxValue;
                // Priorities below 4 are structural; never refused.
                return Mathf.Max(Cfg.blockPrio[LevelIndex], 4);
            }
        }
        public static bool DressPaused { get { return Enabled && dressPaused; } }
        public static int GrantedHeapMB { get { return grantedHeapMB; } }
        public static int UsedHeapHWMB { get { return usedHW; } }
        public static int LastUsedMB { get { return lastUsed; } }
        public static bool IsForced { get { return Enabled && forced >= 0; } }

        /// <summary>Last FE measurement in MB, 0 until the first sample.</summary>
        public static int LastFE { get { return lastFE; } }

        /// <summary>forced = -1 clears the override and returns to automatic;
        /// 0..3 holds that level.</summary>
        public static void ForceLevel(int lvl)
        {
            if (!Enabled) return;
            if (lvl < 0)
            {
                // Clearing belowSince restarts the step-down delay from zero.
                forced = -1; belowSince = -1f;
                // Re-derive from the measured targets rather than holding the
                // forced value.
                int want = Mathf.Max(startLevel, TargetFor(Cfg, lastFE, usedHW));
                if (want != level) SetLevel(want);
                return;
            }
            // Values above 3 hold level 3.
            forced = Mathf.Clamp(lvl, 0, 3);
            if (forced != level) SetLevel(forced);
        }

        public static event Action<int> LevelChanged
        {
            // Handlers are only attached while the policy is enabled; removal is always allowed.
            add { if (Enabled) levelChanged += value; }
            remove { levelChanged -= value; }
        }
        /// <summary>
        /// While disabled this reports settled, so nothing waits on the pre-growth step.
        /// </summary>
        internal static bool PreGrowSettled { get { return !Enabled || preGrowSettled; } }
        private static int lastUsed = -1;
        /// <summary>Samples the page footprint and returns the projected
        /// footprint (FE) in MB.</summary>
        internal static int MeasureNow(out int usedMB, out int gpuRawMB)
        {
            usedMB = RanPage.UsedHeapMB();
            // Falls back to Unity's reserved total when the page reports no heap figure
            // (negative).
            if (usedMB < 0) usedMB = (int)(Profiler.GetTotalReservedMemoryLong() / MB);
            // High-water mark: it only ever rises.
            if (usedMB > usedHW) usedHW = usedMB;
            lastUsed = usedMB;
            gpuRawMB = RanPage.GpuMB();
            lastGpuRaw = gpuRawMB;
            int gpu = gpuRawMB < 0

                ? GpuFallbackMB : gpuRawMB;
            long inflight = RanMapBundles.InflightBytes;
            float inflightMB = inflight > 0 ? inflight / (1024f * 1024f) : 0f;
            // FE uses the high-water mark, not the current heap. With defaults, usedHW 500 and no
            // GPU figure give 525 + 400 + 120 + 0 = 1045 MB.
            lastFE = Mathf.RoundToInt(usedHW * 1.05f + Cfg.jsMB + gpu + inflightMB);
            if (Enabled)
            {
                // The dress pause uses the current heap, so it can lift once memory falls. With
                // ceil 1150 it pauses at 977.5 MB and resumes at 897 MB; the gap keeps it from
                // flapping.
                float projected = usedMB * 1.05f + Cfg.jsMB + gpu + inflightMB;
                float ceil = Cfg.ceil;
                if (!dressPaused && projected >= ceil * DressPauseFrac) dressPaused = true;
                else if (dressPaused && projected <= ceil * DressResumeFrac) dressPaused = false;
            }
            return lastFE;
        }



        // ------------------------------------------------------------------
        // Loading
        // ------------------------------------------------------------------

        private static RanGovCfg LoadCfg()
        {
            RanGovCfg c = RanGovCfg.CompiledDefaults();
            if (!Enabled) return c;
            string json = RanPage.GovCfgJson;
            // A literal "null" from the page counts as no manifest.
            if (string.IsNullOrEmpty(json) || json == "null") return c;
            try
            {
                // JsonUtility fills the keys present over the defaults.
                JsonUtility.FromJsonOverwrite(json, c);
                // Sanitize runs after the overlay, so keys present in the manifest are
                // range-checked as well.
                c.Sanitize();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[gov] GovCfgJson อ่านไม่ได้ ใช้ค่าคลาส B: " + e.Message);
                // On failure, start again from defaults, because the overwrite may have
                // half-filled c.
                c = RanGovCfg.CompiledDefaults();
            }
            return c;
        }

        // ------------------------------------------------------------------
        // Level machine
        // ------------------------------------------------------------------

        private static int TargetFor(RanGovCfg c, float fe, int hw)
        {
            // Picks the highest level whose FE or heap threshold is reached. With ceil 1150 the FE
            // thresholds are 920, 1012 and 1092.5, so FE 1020 gives level 2.
            int want = 0;
            for (int i = 1; i <= 3; i++)
                if (fe >= c.feFrac[i - 1] * c.ceil || hw >= c.heapFrac[i - 1] * c.ceil)
                    want = i;

            // Near the growth guard: go straight to the strictest level.
            if (guardHeapMB > 0 && hw >= c.heapGrowGuard * guardHeapMB) want = 3;

            return want;
        }

        private static bool Holds(RanGovCfg c, int lvl, float fe, int hw)
        {
            // Level 0 has nothing to release, so it never "holds".
            if (lvl <= 0) return false;
            // Example: level 2 keeps holding while FE is at least 1012 - 150 = 862 or the heap
            // high-water mark is at least 782 - 150 = 632.
            float feLow = c.feFrac[lvl - 1] * c.ceil - StepDownMarginMB;
            float hwLow = c.heapFrac[lvl - 1] * c.ceil - StepDownMarginMB;
            if (fe >= feLow || hw >= hwLow) return true;
            return lvl == 3 && guardHeapMB > 0 && hw >= c.heapGrowGuard * guardHeapMB - StepDownMarginMB;
        }

        private static void SetLevel(int newLevel)
        {
            level = Mathf.Clamp(newLevel, 0, 3);
            string mark = "gov:L" + level + " fe=" + lastFE + " h=" + usedHW + " g=" + lastGpuRaw;
            RanPage.Mark(mark);
            RanMemoryTelemetry.Event(mark);
            // Taken into a local so handlers added or removed during dispatch do not change this
            // pass.
            Action<int> h = levelChanged;
            if (h != null)
                foreach (Delegate d in h.GetInvocationList())
                {
                    // A thrown handler must not skip the handlers after it.
                    try { ((Action<int>)d)(level); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        private static void Tick(float now)
        {
            RanGovCfg c = Cfg;
            int usedMB, gpuRaw;
            MeasureNow(out usedMB, out gpuRaw);
            // Recorded before the forced check, so growth is also counted
            // while a level is forced.
            int h = RanPage.HeapMB;
            // The first sample only records the size. Growth is counted only against a known
            // earlier value.
            if (h != lastHeapMB)
            {
                if (lastHeapMB > 0 && h > lastHeapMB)
                {
                    RanRuntimeCounters.Inc(RanCounter.HeapGrowEvents, null);
                    RanMemoryTelemetry.Event("grow:" + h);
                }
                lastHeapMB = h;
            }
            // A forced level freezes automatic changes and keeps the step-down timer reset.
            if (forced >= 0) { belowSince = -1f; return; }
            // startLevel is a floor that automatic release never goes below.
            int target = Mathf.Max(startLevel, TargetFor(c, lastFE, usedHW));

            if (target > level)
            {
                // Promote at once.
                belowSince = -1f;
                SetLevel(target);
                return;
            }
            if (level > startLevel && !Holds(c, level, lastFE, usedHW))
            {
                // The tick that starts the timer returns. A later tick steps down once 90 s have
                // passed, and any tick that holds resets the timer.
                if (belowSince < 0f) { belowSince = now; return; }
                if (now - belowSince >= StepDownSec)
                {
                    // Step down one level at a time.
                    belowSince = -1f;
                    SetLevel(level - 1);
                }
            }
            else belowSince = -1f;
        }

    }
}
