using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI {
    /// <summary>
    /// Keeps a sliced image's borders in proportion when the panel is drawn
    /// at a different height than its art, by setting the image's
    /// pixelsPerUnitMultiplier from the sprite height, its pixels per unit
    /// and the rect height.
    ///
    /// Disable it per-instance if a panel ever depends on the stretch.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    public sealed class Ep1SliceFit : UIBehaviour {
        private Image image;

        protected override void OnEnable() {
            base.OnEnable();
            Fit();
        }

        // Fires on every RectTransform size change, which is the only way
        // to track a panel animating its height.
        protected override void OnRectTransformDimensionsChange() {
            Fit();
        }

        /// Recomputes the multiplier; writes it only when it changed, so
        /// this is safe to call often on panels that never resize.
        public void Fit() {
            if (image == null) image = GetComponent<Image>();
            if (image == null) return;

            var sprite = image.sprite;
            // Only sprites the theme marks for fitting; everything else
            // keeps its import scale.
            if (!Ep1Theme.IsFitSprite(sprite)) return;

            float rh = ((RectTransform)transform).rect.height;
            // Skips collapsed or zero-height rects, which would otherwise divide by zero or give a
            // huge multiplier.
            if (rh < 1f) return;

            // Ratio of the art's height in units (times 100) to the drawn height. A 64 px sprite
            // at 100 pixels per unit drawn 128 high gives 64*100/100/128 = 0.5, so the borders
            // scale with the panel.
            float multiplier = sprite.rect.height * 100f / sprite.pixelsPerUnit / rh;
            if (Mathf.Abs(image.pixelsPerUnitMultiplier - multiplier) > 0.0005f) {
                image.pixelsPerUnitMultiplier = multiplier;
            }
        }
    }

    [DisallowMultipleComponent]
    public sealed class Ep1TabMark : MonoBehaviour {
    }

    /// <summary>
    /// Paints the labels of one face with a single ink colour and keeps
    /// them that way when something else rewrites their colour.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Ep1Ink : MonoBehaviour {
        private readonly List<Text> owned = new List<Text>();
        private readonly HashSet<Text> seen = new HashSet<Text>();
        private readonly Dictionary<Text, FontStyle> baseStyle = new Dictionary<Text, FontStyle>();

        private Color ink;
        private bool haveInk;
        private bool ownAll;
        private bool rescan;
        private bool bold;

        /// <param name="ownAll">
        /// Also take over labels with saturated colours - used where the same
        /// face is painted twice, so the second choice must win.
        /// </param>
        public static void Paint(GameObject face, Color ink, bool bold = false,
                                 bool ownAll = false) {
            if (face == null) return;
            var tag = face.GetComponent<Ep1Ink>();
            if (tag == null) tag = face.AddComponent<Ep1Ink>();
            // Sticky: once any paint asks for ownAll, later paints without it never clear it.
            tag.ownAll |= ownAll;
            // Anything added since the last paint is adopted now as well as
            // on the next frame, so its colour cannot be shown for a frame.
            tag.Scan();
            tag.rescan = true;
            tag.ink = ink;
            tag.bold = bold;
            tag.haveInk = true;
            foreach (var t in tag.owned) if (t != null) tag.Ink(t);
        }

        // Adopts labels not seen before; each label is considered once.
        private void Scan() {
            foreach (var t in GetComponentsInChildren<Text>(true)) {
                // Labels skipped for being saturated also land in seen. They are never looked at
                // again, even if ownAll is turned on later or their colour changes.
                if (!seen.Add(t)) continue;
                Color.RGBToHSV(t.color, out _, out float s, out _);
                // Saturated colour is content and is left alone unless
                // the face asked to own all of its labels.
                if (!ownAll && s >= 0.3f) continue;
                owned.Add(t);
                // The style before any bold is applied.
                baseStyle[t] = t.fontStyle;
            }
        }

        private void LateUpdate() {
            if (!haveInk) return;
            // Picks up labels created after the last paint.
            if (rescan) {
                rescan = false;
                Scan();
            }
            // A write costs a vertex rebuild, so guard.
            for (int i = 0; i < owned.Count; i++) {
                var t = owned[i];
                if (t == null) continue;
                var c = t.color;
                // Alpha is not compared, so fades driven by other code are not fought. Only a
                // change in RGB triggers a repaint.
                if (c.r != ink.r || c.g != ink.g || c.b != ink.b) Ink(t);
            }
        }

        private void Ink(Text t) {
            t.color = new Color(ink.r, ink.g, ink.b, t.color.a);
            t.fontStyle = bold
                ? FontStyle.Bold
                : (baseStyle.TryGetValue(t, out var s) ? s : t.fontStyle);
            // A dark ink drops the label's shadow; a light ink keeps it at
            // no less than 0.6 alpha.
            var sh = t.GetComponent<Shadow>();
            if (sh == null) return;
            var e = sh.effectColor;
            // Grayscale below 0.3 counts as dark ink.
            e.a = ink.grayscale < 0.3f ? 0f : Mathf.Max(e.a, 0.6f);
            sh.effectColor = e;
        }
    }

    /// <summary>
    /// Marks a subtree whose text keeps its size when Ep1ReadableText
    /// floors font sizes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class Ep1SmallTextOk : MonoBehaviour {
    }

    /// <summary>
    /// Periodically raises text on every active root screen-space canvas to
    /// the minimum font size of the selected script.
    /// </summary>
    public sealed class Ep1ReadableText : MonoBehaviour {
        private static Ep1ReadableText instance;
        private static readonly List<Canvas> Roots = new List<Canvas>();
        private static readonly List<Text> Buffer = new List<Text>();
        private float nextPass;
        private float nextFind;
        private bool poked;

        /// <summary>
        /// Creates the persistent host while the game is playing.
        /// </summary>
        public static void Ensure() {
            // At most one host, and none outside play mode.
            if (instance != null || !Application.isPlaying) return;
            var host = new GameObject("Ep1ReadableText");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<Ep1ReadableText>();
        }

        public static void Poke() {
            Ensure();
            if (instance != null) instance.poked = true;
        }

        public static void FloorAll(Transform root, int min,
                                    bool includeInactive = false) {
            if (root == null || min <= 0) return;
            Buffer.Clear();
            root.GetComponentsInChildren(includeInactive, Buffer);
            for (int i = 0; i < Buffer.Count; i++) {
                var t = Buffer[i];
                if (t == null) continue;
                // Skips text already at the floor, unless best fit could still shrink it below the
                // floor.
                if (t.fontSize >= min && (!t.resizeTextForBestFit ||
                                          t.resizeTextMinSize >= min)) continue;
                // Text under an Ep1SmallTextOk marker keeps its size.
                if (t.GetComponentInParent<Ep1SmallTextOk>() != null) continue;
                Ep1Theme.FloorText(t, min);
            }
            // Cleared again so the shared buffer does not keep destroyed Text objects alive.
            Buffer.Clear();
        }

        private void LateUpdate() {
            float now = Time.unscaledTime;
            // Uses unscaled time, so discovery and passes continue while timeScale is 0.
            if (now >= nextFind) {
                nextFind = now + 2f;
                Discover();
            }
            // A poke forces a pass now, regardless of the 0.3 s interval.
            if (!poked && now < nextPass) return;
            poked = false;
            nextPass = now + 0.3f;
            // Walks backwards so RemoveAt of a destroyed canvas does not skip the next entry.
            for (int i = Roots.Count - 1; i >= 0; i--) {
                var c = Roots[i];
                if (c == null) {
                    Roots.RemoveAt(i);
                    continue;
                }
                if (!c.isActiveAndEnabled || c.renderMode == RenderMode.WorldSpace) continue;
                // One canvas throwing is logged and does not stop the others from being floored.
                try {
                    FloorAll(c.transform, Ep1Theme.MinFont(c.transform));
                } catch (Exception e) {
                    Debug.LogWarning("[Ep1ReadableText] " + e.Message);
                }
            }
        }

        private static void Discover() {
            foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) {
                if (c == null || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace
                    || Roots.Contains(c)) continue;
                Roots.Add(c);
            }
        }
    }
}
