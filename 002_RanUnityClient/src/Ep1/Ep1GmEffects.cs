/*
 * Keeps client-side state for server-broadcast world effects and draws them. HandleEnvelope
 * decodes each message by id into static fields. The weather, big-head, big-hand and warning cases
 * also call EnsureDriver, which creates one persistent Driver object. Every LateUpdate, the Driver
 * reads those same static fields to scale character bones, blink a warning banner and animate a
 * weather particle layer, so the message handler never touches scene objects itself. Game time and
 * event bonuses are only stored and reported here, and GameHour derives the current hour on
 * demand.
 */
using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using static RanUnityClient.Network.GameSession;

namespace RanUnityClient.Ep1
{
    // Broadcast world effects.
    //
    // Period (3817): game clock; game time runs 12x real time from the last sync.
    // Weather (3818): bitmask of weather effects drawn as a screen overlay; 0 is off.
    // BigHead/BigHand: scale the head and hand bones of every visible character.
    // Warning: a blinking warning banner.
    // Fact (3445/3443/3444): event bonus flags and values for speed, attack speed and attack.
    public static class Ep1GmEffects
    {
        /// <summary>
        /// Message ids recognized by HandleEnvelope.
        /// </summary>
        public const ushort Period = 3817;
        public const ushort Weather = 3818;
        public const ushort EventFactInfo = 3445;
        public const ushort EventFactBrd = 3443;
        public const ushort EventFactEndBrd = 3444;
        public const ushort BigHeadBrd = 3858;
        public const ushort BigHandBrd = 3860;
        public const ushort WarningMsgBrd = 3887;

        /// <summary>
        /// Set by the first complete period message. Until then, GameHour runs from hour 0 at
        /// startup.
        /// </summary>
        public static bool HasPeriod;
        private static int periodHour;
        private static float periodSec;
        /// <summary>
        /// The realtimeSinceStartup stamp of the last period sync, used as the base for GameHour.
        /// </summary>
        private static float periodAt;
        public static float GameHour
        {
            get
            {
                // Game seconds since the sync are real seconds times 12, added to the seconds sent
                // with the sync. For example, hour 22 and 1800 s, then 600 real seconds later,
                // give 1800 + 7200 = 9000 s = 2.5 h, so 22 + 2.5 = 24.5, which wraps to 0.5.
                float sec = periodSec + (Time.realtimeSinceStartup - periodAt) * 12f;
                return Mathf.Repeat(periodHour + sec / 3600f, 24f);
            }
        }

        /// <summary>
        /// Bit values for WeatherFlags; several may be set at once.
        /// </summary>
        public const int WeatherRain = 1;
        public const int WeatherSnow = 2;
        public const int WeatherLeaves = 4;
        public const int WeatherSpore = 8;
        public static int WeatherFlags;
        public static bool BigHead;
        public static bool BigHand;
        public static bool Warning;

        /// <summary>
        /// Bit values for FactMask. The matching Fact*Value field holds each bonus, which FactText
        /// shows as a percentage.
        /// </summary>
        public const int FactSpeed = 1;
        public const int FactASpeed = 2;
        public const int FactAttack = 4;
        public static int FactMask;
        public static int FactSpeedValue;
        public static int FactASpeedValue;
        public static int FactAttackValue;

        /// <summary>
        /// Returns true for every id it recognizes, including messages too short to read, and false
        /// for any other id. In the cases that check r.Short, a truncated message leaves the old
        /// state untouched.
        /// </summary>
        internal static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
                case Period:
                {
                    // The first two words are read only to move the reader on to the hour and
                    // seconds.
                    uint dbNum_ = r.U32();
                    uint serverGroup_ = r.U32();
                    int hour = (int)r.U32();
                    float sec = r.F32();
                    if (r.Short)
                    {
                        return true;
                    }
                    periodHour = hour;
                    periodSec = sec;
                    // The sync moment is stamped so that GameHour can extrapolate from it.
                    periodAt = Time.realtimeSinceStartup;
                    HasPeriod = true;
                    return true;
                }
                case Weather:
                {
                    int flags = (int)r.U32();
                    if (r.Short)
                    {
                        return true;
                    }
                    // Stored as sent; the Driver picks the layer to show on its next LateUpdate.
                    WeatherFlags = flags;
                    EnsureDriver();
                    return true;
                }
                case BigHeadBrd:
                {
                    // Any nonzero byte turns the effect on and zero turns it off. The Driver
                    // scales or restores the bones on its next frame.
                    BigHead = r.U8() != 0;
                    EnsureDriver();
                    return true;
                }
                case BigHandBrd:
                {
                    BigHand = r.U8() != 0;
                    EnsureDriver();
                    return true;
                }
                case WarningMsgBrd:
                {
                    // Zero hides the banner on the Driver's next frame; nonzero shows it blinking.
                    Warning = r.U8() != 0;
                    EnsureDriver();
                    return true;
                }
                case EventFactInfo:
                {
                    int flag = r.I32();
                    int speed = r.U16();
                    int aspeed = r.U16();
                    int attack = r.U16();
                    if (r.Short)
                    {
                        return true;
                    }
                    // The info message replaces the whole mask and all three values at once.
                    FactMask = flag;
                    FactSpeedValue = speed;
                    FactASpeedValue = aspeed;
                    FactAttackValue = attack;
                    return true;
                }
                case EventFactBrd:
                {
                    int chaNum = (int)r.U32();
                    int type = r.I32();
                    int value = r.U16();
                    // Bonus broadcasts apply only when chaNum equals the session's ChaNum.
                    if (r.Short || chaNum != ChaNum)
                    {
                        return true;
                    }
                    // The bit is added to the mask. A value is stored only when type is exactly
                    // one flag, so a combined type such as 3 sets both bits but updates no value.
                    FactMask |= type;
                    if (type == FactSpeed) { FactSpeedValue = value; }
                    else if (type == FactASpeed) { FactASpeedValue = value; }
                    else if (type == FactAttack) { FactAttackValue = value; }
                    // The notice is posted even when type matches none of the three flags;
                    // FactText then words it as the attack bonus.
                    Ep1Protocol.Line(FactText(type, value, false));
                    return true;
                }
                case EventFactEndBrd:
                {
                    int chaNum = (int)r.U32();
                    int type = r.I32();
                    if (r.Short || chaNum != ChaNum)
                    {
                        return true;
                    }
                    // Clears only the bits in type and leaves the stored values as they were.
                    FactMask &= ~type;
                    Ep1Protocol.Line(FactText(type, 0, true));
                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds the start or end notice for one bonus type. Any type other than speed or attack
        /// speed is worded as attack.
        /// </summary>
        private static string FactText(int type, int v, bool end)
        {
            string key = type == FactSpeed ? "EMEVENTFACT_SPEED" : type == FactASpeed ? "EMEVENTFACT_ASPEED" : "EMEVENTFACT_ATTACK";
            if (end)
            {
                key += "_END";
            }
            // Text from the game table wins and is formatted with the value. For example, type 2
            // with v 20 looks up EMEVENTFACT_ASPEED.
            string line = RanGameText.GetOrNull(key);
            if (line != null)
            {
                return Ep1Progress.Fmt(line, v);
            }
            // When the key is missing, a built-in Thai or English line is chosen by Tr.Pick, such
            // as "Attack speed event +20%".
            string th = type == FactSpeed ? "ความเร็วเคลื่อนที่" : type == FactASpeed ? "ความเร็วโจมตี" : "พลังโจมตี";
            string en = type == FactSpeed ? "Movement speed" : type == FactASpeed ? "Attack speed" : "Attack";
            return end ? Tr.Pick("อีเวนต์ " + th + " สิ้นสุดแล้ว", en + " event ended") : Tr.Pick("อีเวนต์ " + th + " +" + v + "%", en + " event +" + v + "%");
        }

        /// <summary>
        /// Only zeroes the flags. The Driver then sees kind 0 on its next LateUpdate and destroys
        /// the particles.
        /// </summary>
        public static void ClearWorldWeather()
        {
            WeatherFlags = 0;
        }

        /// <summary>
        /// A single persistent instance, created by EnsureDriver, renders every effect from the
        /// static fields each frame.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// LateUpdate runs after animation has updated the bones for the frame, so animation
            /// does not overwrite the scales before rendering.
            /// </summary>
            private void LateUpdate()
            {
                UpdateBones();
                UpdateWarning();
                UpdateWeather();
            }

            // Head and hands only; each bone's original scale is kept so it can be restored.
            private const float HeadScale = 4f;
            private const float HandScale = 2f;
            /// <summary>
            /// Keyed by bone transform. Entries survive rig rescans, so a bone's base scale is
            /// recorded once and kept until both effects are switched off.
            /// </summary>
            private readonly Dictionary<Transform, Vector3> bones = new Dictionary<Transform, Vector3>();
            /// <summary>
            /// Maps each character root to its head, right-hand and left-hand bones; cleared every
            /// 5 s by UpdateBones.
            /// </summary>
            private readonly Dictionary<GameObject, Transform[]> rigCache = new Dictionary<GameObject, Transform[]>();
            /// <summary>
            /// True once any bone has been scaled, so the restore happens only once after both
            /// effects turn off.
            /// </summary>
            private bool scaled;
            /// <summary>
            /// The unscaledTime at which rigCache is next cleared.
            /// </summary>
            private float nextScan;

            private Transform[] RigOf(GameObject root)
            {
                Transform[] rig;
                if (rigCache.TryGetValue(root, out rig) && rig != null)
                {
                    return rig;
                }
                // [0]=head [1]=right hand [2]=left hand
                rig = new Transform[3];
                // Includes inactive children. Bone names are matched in both underscore and space
                // spellings. A bone that is not found leaves its slot null, which Scale ignores.
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                foreach (Transform t in all)
                {
                    switch (t.name)
                    {
                        case "Bip01_Head": case "Bip01 Head": rig[0] = t; break;
                        case "Bip01_R_Hand": case "Bip01 R Hand": rig[1] = t; break;
                        case "Bip01_L_Hand": case "Bip01 L Hand": rig[2] = t; break;
                    }
                }
                rigCache[root] = rig;
                return rig;
            }

            /// <summary>
            /// The factor always multiplies the recorded base, not the current scale, so calling
            /// this every frame does not compound. With base 1 and head factor 4, the head stays at
            /// 4 rather than growing to 16, and factor 1 puts it back to its base.
            /// </summary>
            private void Scale(Transform t, float factor)
            {
                if (t == null)
                {
                    return;
                }
                Vector3 baseScale;
                if (!bones.TryGetValue(t, out baseScale))
                {
                    baseScale = t.localScale;
                    bones[t] = baseScale;
                }
                t.localScale = baseScale * factor;
            }

            private void UpdateBones()
            {
                // With both effects off, each recorded bone that still exists is returned to its
                // base and the record is dropped. Destroyed transforms compare equal to null and
                // are skipped.
                if (!BigHead && !BigHand)
                {
                    if (scaled)
                    {
                        foreach (KeyValuePair<Transform, Vector3> pair in bones)
                        {
                            if (pair.Key != null)
                            {
                                pair.Key.localScale = pair.Value;
                            }
                        }
                        bones.Clear();
                        scaled = false;
                    }
                    return;
                }
                scaled = true;
                // Re-resolve the rigs every 5 s so swapped or destroyed characters are picked up.
                if (Time.unscaledTime > nextScan)
                {
                    nextScan = Time.unscaledTime + 5f;
                    rigCache.Clear();
                }
                // The targets are PlayerNameplate.Local's object and every remote player in
                // RemotePlayerManager, rebuilt each frame.
                List<GameObject> targets = new List<GameObject>();
                if (PlayerNameplate.Local != null)
                {
                    targets.Add(PlayerNameplate.Local.gameObject);
                }
                RemotePlayerManager manager = RemotePlayerManager.Instance;
                if (manager != null)
                {
                    foreach (KeyValuePair<int, RemotePlayer> pair in manager.All)
                    {
                        if (pair.Value != null)
                        {
                            targets.Add(pair.Value.gameObject);
                        }
                    }
                }
                foreach (GameObject target in targets)
                {
                    Transform[] bonesOf = RigOf(target);
                    // head / right hand are [0],[1]; left hand is [2]
                    Scale(bonesOf[0], BigHead ? HeadScale : 1f);
                    // With only BigHead on, the hands still get factor 1, which keeps them at
                    // their base.
                    Scale(bonesOf[1], BigHand ? HandScale : 1f);
                    Scale(bonesOf[2], BigHand ? HandScale : 1f);
                }
            }

            /// <summary>
            /// Overlay canvas shared by the warning banner and the weather layer, created lazily by
            /// EnsureCanvas.
            /// </summary>
            private Canvas canvas;
            private Text warning;

            private void EnsureCanvas()
            {
                if (canvas != null)
                {
                    return;
                }
                // Parented under the driver object, so it persists with it across scene loads.
                GameObject go = new GameObject("Ep1GmOverlay", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The combo banner's overlay canvas uses sort order 35, so it draws above this
                // one.
                canvas.sortingOrder = 30;
                CanvasScaler scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Layout works in a 1280x720 reference space, and the drop positions below (x
                // about ±640, y about ±360) depend on it.
                scaler.referenceResolution = new Vector2(1280f, 720f);
            }

            private void UpdateWarning()
            {
                // The banner is hidden rather than destroyed, so it is reused next time.
                if (!Warning)
                {
                    if (warning != null)
                    {
                        warning.enabled = false;
                    }
                    return;
                }
                EnsureCanvas();
                // Built once; its text is read from the table at creation and never refreshed.
                if (warning == null)
                {
                    GameObject go = new GameObject("Warning", typeof(RectTransform));
                    go.transform.SetParent(canvas.transform, false);
                    RectTransform rt = go.GetComponent<RectTransform>();
                    rt.anchorMin = new Vector2(0.5f, 0.72f);
                    rt.anchorMax = new Vector2(0.5f, 0.72f);
                    rt.sizeDelta = new Vector2(900f, 90f);
                    warning = go.AddComponent<Text>();
                    warning.font = RanFont.Main;
                    warning.fontSize = 56;
                    warning.fontStyle = FontStyle.Bold;
                    warning.alignment = TextAnchor.MiddleCenter;
                    warning.color = new Color(1f, 0.2f, 0.15f);
                    warning.raycastTarget = false;
                    // Falls back to the literal WARNING when the table has no WARNING_MSG.
                    string key = RanGameText.GetOrNull("WARNING_MSG");
                    warning.text = key ?? "WARNING";
                    Outline outline = go.AddComponent<Outline>();
                    outline.effectColor = Color.black;
                    outline.effectDistance = new Vector2(2f, -2f);
                }
                // Blinks: shown for 1.5 s of every 2 s.
                warning.enabled = Mathf.Repeat(Time.unscaledTime, 2f) < 1.5f;
            }

            // 1=rain 2=snow 4=leaves 8=spore, drawn as a 2D particle layer over the screen.
            private readonly List<RectTransform> drops = new List<RectTransform>();
            /// <summary>
            /// Velocity per drop, in reference pixels per second, at the same index as drops. The
            /// two lists are always added to and cleared together.
            /// </summary>
            private readonly List<Vector2> dropVel = new List<Vector2>();
            /// <summary>
            /// The layer currently built. -1 matches no kind, so the first call always takes the
            /// rebuild branch.
            /// </summary>
            private int dropKind = -1;

            private void UpdateWeather()
            {
                // Only one layer shows when several bits are set, chosen in the order rain, snow,
                // leaves, spore. For example, flags 6 (snow and leaves) give kind 2, snow.
                int kind = (WeatherFlags & Ep1GmEffects.WeatherRain) != 0 ? 1
                    : (WeatherFlags & Ep1GmEffects.WeatherSnow) != 0 ? 2
                    : (WeatherFlags & Ep1GmEffects.WeatherLeaves) != 0 ? 3
                    : (WeatherFlags & Ep1GmEffects.WeatherSpore) != 0 ? 4 : 0;
                // The effects-off setting forces kind 0, which tears down any running layer.
                if (RanFxLevel.IsOff)
                {
                    kind = 0;
                }
                // A change of layer destroys every drop and spawns a fresh set scattered over the
                // screen: 90 for rain, 70 for snow, and 30 for leaves or spore.
                if (kind != dropKind)
                {
                    foreach (RectTransform d in drops)
                    {
                        if (d != null) { UnityEngine.Object.Destroy(d.gameObject); }
                    }
                    drops.Clear();
                    dropVel.Clear();
                    dropKind = kind;
                    if (kind != 0)
                    {
                        EnsureCanvas();
                        int count = kind == 1 ? 90 : kind == 2 ? 70 : 30;
                        for (int i = 0; i < count; i++)
                        {
                            SpawnDrop(kind, true);
                        }
                    }
                }
                if (kind == 0)
                {
                    return;
                }
                // The step is capped at 0.1 s so a long frame does not throw drops across the
                // screen.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                int n = drops.Count;
                for (int i = 0; i < n && i < drops.Count; i++)
                {
                    RectTransform rt = drops[i];
                    // Destroyed drops stay in the list and are skipped.
                    if (rt == null)
                    {
                        continue;
                    }
                    Vector2 p = rt.anchoredPosition + dropVel[i] * dt;
                    // Leaves also spin at 90 degrees per second.
                    if (kind == 3)
                    {
                        rt.localRotation = Quaternion.Euler(0f, 0f, rt.localEulerAngles.z + 90f * dt);
                    }
                    // wrap off either horizontal edge too: drops spread over the full width
                    if (p.y < -380f || p.y > 380f || p.x < -680f || p.x > 680f)
                    {
                        // A drop that leaves the area respawns at a random x on the top edge, or
                        // on the bottom edge for spores, which rise. It keeps its velocity.
                        p = new Vector2(UnityEngine.Random.value * 1280f - 640f, kind == 4 ? -370f : 370f);
                    }
                    rt.anchoredPosition = p;
                }
            }

            /// <summary>
            /// anywhere scatters the drop over the whole screen; otherwise it starts at the edge it
            /// enters from.
            /// </summary>
            private void SpawnDrop(int kind, bool anywhere)
            {
                GameObject go = new GameObject("Drop", typeof(RectTransform));
                go.transform.SetParent(canvas.transform, false);
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                Image img = go.AddComponent<Image>();
                img.raycastTarget = false;
                Vector2 vel;
                switch (kind)
                {
                    case 1: // rain: thin streak sliding down-left
                        rt.sizeDelta = new Vector2(2f, 26f);
                        rt.localRotation = Quaternion.Euler(0f, 0f, -12f);
                        img.color = new Color(0.75f, 0.82f, 0.95f, 0.45f);
                        // Rain falls at 900 to 1200 per second, with a fixed leftward drift of
                        // 140.
                        vel = new Vector2(-140f, -900f - UnityEngine.Random.value * 300f);
                        break;
                    case 2: // snow: round flakes drifting down
                        float s = 3f + UnityEngine.Random.value * 4f;
                        rt.sizeDelta = new Vector2(s, s);
                        img.color = new Color(1f, 1f, 1f, 0.85f);
                        vel = new Vector2(-30f + UnityEngine.Random.value * 60f, -80f - UnityEngine.Random.value * 70f);
                        break;
                    case 3: // leaves: tumbling coloured squares
                        rt.sizeDelta = new Vector2(10f, 6f);
                        img.color = UnityEngine.Random.value < 0.5f
                            ? new Color(0.85f, 0.55f, 0.15f, 0.9f)
                            : new Color(0.45f, 0.65f, 0.2f, 0.9f);
                        vel = new Vector2(-60f + UnityEngine.Random.value * 40f, -90f - UnityEngine.Random.value * 60f);
                        break;
                    default: // spore: small drifting motes, mostly upward
                        float m = 3f + UnityEngine.Random.value * 3f;
                        rt.sizeDelta = new Vector2(m, m);
                        img.color = new Color(0.85f, 1f, 0.6f, 0.7f);
                        vel = new Vector2(-20f + UnityEngine.Random.value * 40f, 30f + UnityEngine.Random.value * 40f);
                        break;
                }
                // x is uniform across the 1280 width. y is either uniform across 720 or fixed at
                // ±370, just outside the ±360 half-height and inside the ±380 wrap bound.
                float x = UnityEngine.Random.value * 1280f - 640f;
                float y = anywhere ? UnityEngine.Random.value * 720f - 360f : (kind == 4 ? -370f : 370f);
                rt.anchoredPosition = new Vector2(x, y);
                drops.Add(rt);
                dropVel.Add(vel);
            }
        }

        /// <summary>
        /// Creates the single Driver object on first use; later calls return at once.
        /// DontDestroyOnLoad keeps the effects running across scene changes.
        /// </summary>
        public static void EnsureDriver()
        {
            if (driver != null)
            {
                return;
            }
            GameObject go = new GameObject("Ep1GmEffects");
            UnityEngine.Object.DontDestroyOnLoad(go);
            driver = go.AddComponent<Driver>();
        }
        /// <summary>
        /// Static, so every handler call sees the same driver. A destroyed driver compares equal to
        /// null and is created again.
        /// </summary>
        private static Driver driver;
    }
}
