/*
 * Shows a scrollable grid of buttons, one per entry in RanEmoticonTable.All, and each button calls
 * RanGestureClient.Trigger with that entry's id. Toggle checks the emoticon feature flag before
 * opening. When it first creates the window, it subscribes to feature changes, so turning the
 * feature off closes an open window.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The window behind the HUD gesture dock slot: one button per emoticon in RanEmoticonTable,
    /// laid out as a grid. Pressing one asks RanGestureClient to play that motion.
    /// </summary>
    public sealed class RanEmoteWindow : RanAtlasWindow
    {
        static readonly Color PanelBack = Ep1Theme.Deep;
        static readonly Color PanelEdge = Ep1Theme.Raised;
        static readonly Color TextOn = Ep1Theme.Light;

        static RanEmoteWindow instance;
        public static void Toggle(Transform canvas)
        {
            // The guard runs only when the window is about to open, so closing it is never
            // blocked.
            if (instance == null || !instance.IsOpen)
                if (!RanUnityClient.Ep1.Ep7FeatureState.Guard(FeatureKey)) return;
            // The subscription is added only when a new window is created, not on every toggle.
            if (instance == null) { instance = Create<RanEmoteWindow>(canvas); RanUnityClient.Ep1.Ep7FeatureState.Changed += OnFeatureChanged; }
            instance.Toggle();
        }
        const string FeatureKey = "emoticon";
        static void OnFeatureChanged(string key, bool on)
        {
            // Reacts only to this feature being turned off while the window is open.
            if (!on && key == FeatureKey && instance != null && instance.IsOpen) instance.Hide();
        }

        protected override string Title { get { return Tr.T("อีโมท"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }
        protected override float HeightFraction { get { return 0.72f; } }

        static class Design
        {
            public const float Width = 420f, Height = 360f, Pad = 8f;
            // A 4-wide grid of fixed-size cells.
            public const int Cols = 4;
            public const float CellW = 98f, CellH = 40f, CellGap = 4f;
        }

        protected override void BuildContent()
        {
            // One explicit frame for the list area, colour only.
            RectTransform backing = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image back = backing.gameObject.AddComponent<Image>();
            back.color = PanelBack; back.raycastTarget = false;
            RanPartyWindowParts.Outline(backing, PanelEdge);

            RectTransform view = Place(Body, "Viewport",
                new Vector4(Design.Pad, Design.Pad,
                    Design.Width - 2f * Design.Pad, Design.Height - 2f * Design.Pad));
            Image vimg = view.gameObject.AddComponent<Image>();
            vimg.color = new Color(0f, 0f, 0f, 0.25f); vimg.raycastTarget = true;
            view.gameObject.AddComponent<RectMask2D>();
            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            view.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 20f;

            IReadOnlyList<RanEmoticonTable.Emoticon> all = RanEmoticonTable.All;
            // Ceiling division: 10 emoticons in 4 columns give (10 + 3) / 4 = 3 rows.
            int rows = (all.Count + Design.Cols - 1) / Design.Cols;
            // Each row takes its height plus one gap, with one extra gap at the end: 3 × 44 + 4 =
            // 136.
            float contentH = rows * (Design.CellH + Design.CellGap) + Design.CellGap;
            RectTransform content = Place(view, "Content",
                new Vector4(0f, 0f, Design.Width - 2f * Design.Pad, contentH));
            // Pinned top-left, so the content grows downward and scrolling starts at the first
            // row.
            content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 1f);
            scroll.content = content;
            // Without an explicit viewport the last row could stay clipped behind the mask.
            scroll.viewport = view;

            for (int i = 0; i < all.Count; i++)
            {
                RanEmoticonTable.Emoticon em = all[i];
                int col = i % Design.Cols, row = i / Design.Cols;
                // For example, column 2 starts at 4 + 2 × 102 = 208.
                float x = Design.CellGap + col * (Design.CellW + Design.CellGap);
                float y = Design.CellGap + row * (Design.CellH + Design.CellGap);
                // The label falls back to the numeric id when the entry has no motion name.
                string label = string.IsNullOrEmpty(em.Motion) ? em.Id.ToString() : em.Motion;
                // The id is copied so each button's handler triggers its own emoticon.
                int id = em.Id;
                RanPartyWindowParts.RectButton(Place, Scale,
                    (parent, name, win, caption) => TextAt(parent, name, win, caption, TextAnchor.MiddleLeft, null),
                    content, "Emote" + id,
                    new Vector4(x, y, Design.CellW, Design.CellH), label, Color.white,
                    () =>
                    {
                        RanGestureClient.Trigger(id);
                    });
            }
        }
    }
}
