// Engine stand-in (not Unity): Canvas (a root canvas's rectangle covers the screen), CanvasGroup, CanvasRenderer, and the
// once-a-frame canvas update (layout, then meshes) that the engine runs before drawing. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        RenderMode m_renderMode;
        float m_scaleFactor = 1f;

        public RenderMode renderMode { get => m_renderMode; set { m_renderMode = value; DriveRoot(); } }
        public float scaleFactor { get => m_scaleFactor; set { m_scaleFactor = value > 0f ? value : 1f; DriveRoot(); } }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        public bool pixelPerfect { get; set; }
        public float planeDistance { get; set; } = 100f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Camera worldCamera { get; set; }
        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.isActiveAndEnabled) return false;
                return true;
            }
        }
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.isActiveAndEnabled) root = c;
                return root;
            }
        }

        public static void ForceUpdateCanvases() => CanvasUpdate.Run();

        void OnEnable() => CanvasUpdate.Canvases.Add(this);
        void OnDisable() => CanvasUpdate.Canvases.Remove(this);

        /// <summary>A root screen-space canvas covers the screen; this runs when its mode or scale is set and in the canvas update.</summary>
        internal void DriveRoot()
        {
            if (!isActiveAndEnabled || m_renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            (transform as RectTransform)?.DriveAsScreen(m_scaleFactor);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        /// <summary>Whether the groups above a component let it be used (interactable) or hit (blocksRaycasts).</summary>
        internal static bool Allows(Component c, bool interact)
        {
            for (var t = c.transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.isActiveAndEnabled) continue;
                    if (!(interact ? g.interactable : g.blocksRaycasts)) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    /// <summary>Holds what a graphic would draw: its colour and the vertex count of its last mesh.</summary>
    public sealed class CanvasRenderer : Component
    {
        Color m_color = Color.white;
        public int vertexCount { get; internal set; }
        public Color GetColor() => m_color;
        public void SetColor(Color color) => m_color = color;
        public void SetAlpha(float alpha) => m_color.a = alpha;
    }

    /// <summary>The engine's canvas update: root canvases follow the screen at the frame's start; dirty layouts, then dirty
    /// meshes, are rebuilt at its end, before drawing.</summary>
    internal static class CanvasUpdate
    {
        internal static readonly List<Canvas> Canvases = new List<Canvas>();
        internal static readonly List<RectTransform> DirtyLayouts = new List<RectTransform>();
        internal static readonly List<Graphic> DirtyGraphics = new List<Graphic>();
        internal static readonly List<LayoutGroup> Groups = new List<LayoutGroup>();
        static bool s_running;

        static CanvasUpdate()
        {
            EngineHost.FrameStarting += DriveRoots;
            EngineHost.FrameEnded += Run;
        }

        static void DriveRoots() { foreach (var c in Canvases.ToArray()) if (c) c.DriveRoot(); }

        internal static void Run()
        {
            if (s_running) return;
            s_running = true;
            try
            {
                DriveRoots();
                foreach (var g in Groups.ToArray()) if (g) g.CheckChildren();
                var roots = DirtyLayouts.ToArray();
                DirtyLayouts.Clear();
                foreach (var rt in roots) if (rt) LayoutRebuilder.Rebuild(rt);
                var graphics = DirtyGraphics.ToArray();
                DirtyGraphics.Clear();
                foreach (var g in graphics) if (g && g.isActiveAndEnabled) g.Rebuild();
            }
            finally { s_running = false; }
        }
    }
}
