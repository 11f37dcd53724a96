/*
 * Shows a short animated banner for a player-kill combo. Show plays the combo sound, destroys any
 * banner already in progress and builds one text label per entry of its timing table on a
 * persistent overlay canvas, then records the start time. Each frame, the Driver's Update reads
 * the shared layers list to fade each label in and out over its window. It calls End to destroy
 * them all once 3.6 s have passed.
 */
using RanUnityClient.Assets;
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // Kill-combo banner: the combo name for the kill count plays with its sound.
    // The name is drawn as five stacked 2D labels, each visible over its own
    // window and at its own scale (0/0.2/2.4, 0.1/0.3/1.7, 0.2/3.2/1.0, 3.1/3.3/0.7, 3.2/3.4/0.5).
    public static class Ep1PkCombo
    {
        // Combo names by kill count; index 0 is unused.
        private static readonly string[] Names = new string[]
        {
            "", "FIRST BLOOD", "DOUBLE KILL", "TRIPLE KILL", "ULTRA KILL", "RAMPAGE",
            "KILLING SPREE", "DOMINATING", "MEGA KILL", "UNSTOPPABLE", "WICKED SICK",
            "MONSTER KILL", "GODLIKE", "HOLY SHIT", "OWNAGE"
        };

        // Sound by kill count; higher counts use the last entry.
        private static readonly string[] ComboSound = new string[]
        {
            null, "PKCOMBO_FIRSTBLOOD", "PKCOMBO_DOUBLE", "PKCOMBO_TRIPLE", "PKCOMBO_ULTRA",
            "PKCOMBO_KILLINGSPREE", "PKCOMBO_MEGAKILL", "PKCOMBO_DOMINATING", "PKCOMBO_GODLIKE",
            "PKCOMBO_MONSTERKILL", "PKCOMBO_UNSTOPPABLE", "PKCOMBO_OWNAGE", "PKCOMBO_RAMPAGE",
            "PKCOMBO_HOLYSHIT", "PKCOMBO_WHICKEDSICK", "PKCOMBO_COMBOWHORE"
        };

        public static void Show(int count)
        {
            // No banner or sound is shown for a non-positive count or while riding a vehicle.
            if (count <= 0 || RanUnityClient.World.RanVehicleClient.IsRiding)
            {
                return;
            }
            // Counts past the end of the table show the last name. For example, count 20 gives
            // index 14, OWNAGE, and the last sound at index 15.
            int idx = Mathf.Clamp(count, 1, Names.Length - 1);
            RanSoundTable.PlayNamed(ComboSound[Mathf.Clamp(count, 1, ComboSound.Length - 1)]);
            // Creates the canvas and its Driver on first use; the labels below are parented to
            // that canvas.
            Ensure();
            // A repeat restarts the burst instead of stacking duplicates.
            foreach (var prev in layers)
            {
                if (prev.rt != null)
                {
                    UnityEngine.Object.Destroy(prev.rt.gameObject);
                }
            }
            layers.Clear();

            var art = new (float start, float end, float grow)[5]
            {
                // (visible from, visible until, scale) per layer
                (0.00f, 0.20f, 2.4f), (0.10f, 0.30f, 1.7f), (0.20f, 3.20f, 1.0f),
                (3.10f, 3.30f, 0.7f), (3.20f, 3.40f, 0.5f)
            };
            foreach (var l in art)
            {
                GameObject go = new GameObject("Combo", typeof(RectTransform));
                go.transform.SetParent(canvas.transform, false);
                RectTransform rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.74f);
                rt.sizeDelta = new Vector2(900f, 120f);
                Text t = go.AddComponent<Text>();
                t.font = RanFont.Main;
                t.fontSize = 60;
                t.fontStyle = FontStyle.Bold;
                t.alignment = TextAnchor.MiddleCenter;
                // Every label starts fully transparent, and the Driver sets its alpha from the
                // elapsed time.
                t.color = new Color(1f, 0.82f, 0.2f, 0f);
                t.text = Names[idx];
                t.raycastTarget = false;
                Outline o = go.AddComponent<Outline>();
                o.effectColor = new Color(0.4f, 0f, 0f, 0.9f);
                o.effectDistance = new Vector2(3f, -3f);
                // Each entry keeps its label together with its window and scale, so the Driver can
                // animate it without the art table.
                layers.Add((rt, t, l.start, l.end, l.grow));
            }
            // Stamped after the labels are built, so time zero for every window is this call.
            startedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Destroys every label. The Driver calls it after 3.6 s, and it does nothing when no
        /// banner is showing.
        /// </summary>
        public static void End()
        {
            foreach (var l in layers)
            {
                if (l.rt != null)
                {
                    UnityEngine.Object.Destroy(l.rt.gameObject);
                }
            }
            layers.Clear();
        }
        /// <summary>
        /// Shared by Show, End and the Driver; an empty list means no banner is active.
        /// </summary>
        private static readonly System.Collections.Generic.List<(RectTransform rt, Text t, float start, float end, float grow)> layers
            = new System.Collections.Generic.List<(RectTransform rt, Text t, float start, float end, float grow)>();
        private static float startedAt = -10f;

        private sealed class Driver : MonoBehaviour
        {
            private void Update()
            {
                if (layers.Count == 0)
                {
                    return;
                }
                // Elapsed time uses unscaledTime, so the banner keeps running when the time scale
                // changes.
                float e = Time.unscaledTime - startedAt;
                // 3.6 s is past the last window's end at 3.4 s, so every label has already faded
                // out before removal.
                if (e > 3.6f)
                {
                    End();
                    return;
                }
                foreach (var l in layers)
                {
                    if (l.rt == null)
                    {
                        continue;
                    }
                    bool live = e >= l.start && e <= l.end;
                    // Alpha ramps over 0.08 s at both ends of the window. For the layer shown from
                    // 0.2 to 3.2, e = 0.24 gives min(0.04, 2.96) / 0.08 = 0.5.
                    float a = live ? Mathf.Clamp01(Mathf.Min(e - l.start, l.end - e) / 0.08f) : 0f;
                    l.t.color = new Color(1f, 0.82f, 0.2f, a);
                    // Scale stays fixed per label; the banner changes size only as later, smaller
                    // labels take over from earlier ones.
                    l.rt.localScale = Vector3.one * l.grow;
                }
            }
        }

        private static void Ensure()
        {
            if (canvas != null)
            {
                return;
            }
            GameObject go = new GameObject("Ep1PkCombo", typeof(RectTransform));
            // Persists across scene loads, so the canvas and Driver are created only once.
            UnityEngine.Object.DontDestroyOnLoad(go);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sort order 35 draws the banner above the world-effects overlay, which uses 30.
            canvas.sortingOrder = 35;
            CanvasScaler sc = go.AddComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1280f, 720f);
            go.AddComponent<Driver>();
        }
        private static Canvas canvas;
    }
}
