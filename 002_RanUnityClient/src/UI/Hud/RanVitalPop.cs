/*
 * Shows floating signed stat changes over world positions on a full-screen layer. The layer is
 * placed under the root canvas with the highest sorting order when the first Pop arrives. Each Pop
 * reuses an entry from the idle stack, or builds a new text object, and adds it to the live list.
 * Every LateUpdate ages each live entry, projects its world anchor through Camera.main into the
 * layer's local space, raises it and fades it. An entry goes back to the idle stack once it has
 * faded, falls behind the camera, or can no longer be mapped. ClearAll retires every live entry at
 * once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Floating numbers over a character: when hp/mp/sp change, a signed figure
    /// with the stat's name rises from the character and fades out — hp in the
    /// middle, mp to the left, sp to the right.
    /// </summary>
    public sealed class RanVitalPop : MonoBehaviour
    {
        /// <summary>
        /// The pool picks the colour, the name suffix and the horizontal lane of a pop.
        /// </summary>
        public enum Pool
        {
            Hp = 0,
            Mp = 1,
            Sp = 2,
        }

        // ── timing ────────────────────────────────────────────────────────

        private const float MovingDelay = 0.5f;
        /// <summary>
        /// An entry holds still for 0.5 seconds, then rises starting at 20 units/s and gaining 30
        /// units/s each second. It fades linearly over 1.4 seconds, so at age 0.7 the alpha is 0.5.
        /// Rise is measured against a 600-high reference and scaled to the layer's real height.
        /// </summary>
        private const float Velocity = 20f;
        private const float Accel = 30f;
        private const float FadeTime = 1.4f;
        private const float ReferenceHeight = 600f;

        private static readonly Color HpColor = new Color(1f, 0.42f, 0.38f);
        private static readonly Color MpColor = new Color(0.46f, 0.66f, 1f);
        private static readonly Color SpColor = new Color(0.5f, 0.95f, 0.5f);

        private static RanVitalPop instance;

        private RectTransform root;
        private Camera view;
        /// <summary>
        /// Entries move between these two collections and are never destroyed, so their text
        /// objects get reused.
        /// </summary>
        private readonly List<Entry> live = new List<Entry>();
        private readonly Stack<Entry> idle = new Stack<Entry>();

        private sealed class Entry
        {
            public RectTransform Rt;
            public Text Label;
            public Outline Edge;
            /// <summary>
            /// Anchor is the world point fixed at push time. Length is the rise so far in reference
            /// units, and LaneX is the pool's sideways offset.
            /// </summary>
            public Vector3 Anchor;
            public float Age;
            public float Length;
            public float Speed;
            public float LaneX;
            public Color Tint;
        }

        private static Color ColorOf(Pool pool)
        {
            switch (pool)
            {
                case Pool.Hp: return HpColor;
                case Pool.Mp: return MpColor;
                default: return SpColor;
            }
        }

        private static string NameOf(Pool pool)
        {
            switch (pool)
            {
                case Pool.Hp: return "HP";
                case Pool.Mp: return "MP";
                default: return "SP";
            }
        }

        // ── entry points ──────────────────────────────────────────────────

        public static void Pop(Pool pool, int delta, Vector3 worldPos)
        {
            // A zero change shows nothing.
            if (delta == 0) return;
            if (instance == null)
            {
                instance = Create();
                // With no root canvas the pop is dropped and instance stays null, so the next call
                // tries again.
                if (instance == null) return;
            }
            instance.Push(pool, delta, worldPos);
        }

        public static void ClearAll()
        {
            if (instance == null) return;
            for (int i = instance.live.Count - 1; i >= 0; i--) instance.Retire(instance.live[i]);
            instance.live.Clear();
        }

        // Hung under the top-most root canvas, behind its other children.
        private static RanVitalPop Create()
        {
            Canvas best = null;
            foreach (Canvas c in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (c == null || !c.isRootCanvas) continue;
                // Among canvases with equal sorting order, the first one found wins.
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            if (best == null) return null;

            GameObject go = new GameObject("VitalPops", typeof(RectTransform));
            go.transform.SetParent(best.transform, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // As the first sibling, the layer renders beneath the canvas's other children.
            rt.SetAsFirstSibling();

            RanVitalPop pop = go.AddComponent<RanVitalPop>();
            pop.root = rt;
            return pop;
        }

        // ── presentation: rise from the character, fade ──────────────────

        private void Push(Pool pool, int delta, Vector3 worldPos)
        {
            Entry e = idle.Count > 0 ? idle.Pop() : null;
            // A pooled entry whose RectTransform has been destroyed is replaced by a freshly built
            // one.
            if (e == null || e.Rt == null) e = Build();
            if (e == null) return;

            float scale = RanUiScale.HudScale(Screen.width);
            e.Anchor = worldPos;
            e.Age = 0f;
            e.Length = 0f;
            e.Speed = Velocity;
            // SP goes 52 units right, MP 52 units left and HP stays centred, each scaled by the
            // HUD scale.
            e.LaneX = (pool == Pool.Sp ? 52f : pool == Pool.Mp ? -52f : 0f) * scale;
            e.Tint = ColorOf(pool);
            // Positive values get an explicit plus. Negative values already carry their minus, so
            // -35 on MP reads "-35 MP".
            e.Label.text = delta > 0
                ? string.Format("+{0} {1}", delta, NameOf(pool))
                : string.Format("{0} {1}", delta, NameOf(pool));
            e.Label.fontSize = Mathf.Max(10, Mathf.RoundToInt(15f * scale));
            e.Label.color = e.Tint;
            e.Rt.gameObject.SetActive(true);
            live.Add(e);
        }

        private Entry Build()
        {
            if (root == null) return null;

            GameObject go = new GameObject("pop", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(root, false);
            RectTransform rt = (RectTransform)go.transform;
            // Centre anchors line up with the layer's default centre pivot, so the local point
            // from the screen conversion can be used directly as anchoredPosition.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(220f, 26f);

            Text label = go.GetComponent<Text>();
            label.font = RanFont.Main;
            label.alignment = TextAnchor.MiddleCenter;
            label.raycastTarget = false;
            label.supportRichText = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;

            Outline edge = go.AddComponent<Outline>();
            edge.effectColor = new Color(0f, 0f, 0f, 0.95f);
            edge.effectDistance = new Vector2(1.4f, -1.4f);

            return new Entry { Rt = rt, Label = label, Edge = edge };
        }

        private void Retire(Entry e)
        {
            // Retire only hides and pools the entry. Callers remove it from live themselves.
            if (e.Rt != null) e.Rt.gameObject.SetActive(false);
            idle.Push(e);
        }

        private void LateUpdate()
        {
            if (live.Count == 0) return;
            if (view == null) view = Camera.main;
            if (view == null)
            {
                // Without a main camera nothing can be projected, so every live pop is retired.
                ClearAll();
                return;
            }

            float height = root.rect.height;
            // On a 1200-high layer the unit is 2, so 10 reference units of rise move the label 20.
            float unit = height > 1f ? height / ReferenceHeight : 1f;
            float dt = Time.deltaTime;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases must pass a null camera to the conversion.
            Camera uiCam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;

            for (int i = live.Count - 1; i >= 0; i--)
            {
                Entry e = live[i];
                e.Age += dt;
                // By age 1.0 the speed has grown from 20 to 35, giving roughly 0.5 × (20 + 35) / 2
                // ≈ 13.75 units of rise.
                if (e.Age > MovingDelay)
                {
                    e.Speed += Accel * dt;
                    e.Length += e.Speed * dt;
                }

                Vector3 screen = view.WorldToScreenPoint(e.Anchor);
                // A screen z of 0 or less means the anchor is behind the camera, where the
                // projection is meaningless.
                bool behind = screen.z <= 0f;
                float alpha = 1f - Mathf.Clamp01(e.Age / FadeTime);
                if (behind || alpha <= 0f)
                {
                    live.RemoveAt(i);
                    Retire(e);
                    continue;
                }

                Vector2 local;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screen, uiCam, out local))
                {
                    live.RemoveAt(i);
                    Retire(e);
                    continue;
                }

                e.Rt.anchoredPosition = new Vector2(local.x + e.LaneX, local.y + e.Length * unit);
                Color tint = e.Tint;
                tint.a = alpha;
                e.Label.color = tint;
                // The outline's alpha follows the label's so the two fade together.
                Color edgeColor = e.Edge.effectColor;
                edgeColor.a = 0.95f * alpha;
                e.Edge.effectColor = edgeColor;
            }
        }
    }
}
