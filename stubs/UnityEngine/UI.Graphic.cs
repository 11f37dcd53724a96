// Engine stand-in (not Unity): UI graphics (Graphic, Image, RawImage, Text), their meshes (VertexHelper, mesh effects), masks,
// the canvas scaler and the graphic raycaster. Meshes are built when dirty, before the frame would be drawn, and kept as counts.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        internal static readonly List<Graphic> All = new List<Graphic>();
        protected Color m_Color = Color.white;
        protected Material m_Material;

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual Material material { get => m_Material; set { m_Material = value; SetMaterialDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.isActiveAndEnabled) return c;
                return null;
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }
        public virtual void SetVerticesDirty() { if (IsActive() && !CanvasUpdate.DirtyGraphics.Contains(this)) CanvasUpdate.DirtyGraphics.Add(this); }
        /// <summary>
        /// This does nothing in this stub, whereas Unity queues the graphic for a material rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        /// <summary>
        /// Duration and ignoreTimeScale are ignored, and the colour is set on the canvas renderer
        /// at once, whereas Unity tweens it over the duration.
        /// </summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            var cr = canvasRenderer;
            if (cr == null || (!useRGB && !useAlpha)) return;
            var c = cr.GetColor();
            if (useRGB) { c.r = targetColor.r; c.g = targetColor.g; c.b = targetColor.b; }
            if (useAlpha) c.a = targetColor.a;
            cr.SetColor(c);
        }
        /// <summary>
        /// The alpha is set at once, whereas Unity fades it over the duration.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer?.SetAlpha(alpha);

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Builds the mesh as the engine would before drawing: OnPopulateMesh, then each mesh effect.</summary>
        internal void Rebuild()
        {
            try
            {
                var vh = new VertexHelper();
                OnPopulateMesh(vh);
                foreach (var e in GetComponents<BaseMeshEffect>()) if (e.isActiveAndEnabled) e.ModifyMesh(vh);
                canvasRenderer.vertexCount = vh.currentVertCount;
            }
            catch (Exception e) { Debug.LogException(e, this); }
        }

        protected override void OnEnable() { base.OnEnable(); All.Add(this); SetAllDirty(); }
        protected override void OnDisable() { All.Remove(this); LayoutRebuilder.MarkLayoutForRebuild(rectTransform); base.OnDisable(); }
        protected override void OnRectTransformDimensionsChange() { SetVerticesDirty(); SetLayoutDirty(); }

        internal virtual float PreferredSize(int axis) => 0f;
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// Image never overrides OnPopulateMesh here, so every type, fill setting and sprite yields the
    /// base quad with UVs from 0 to 1. Unity builds sliced, tiled and filled geometry from the
    /// sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        Sprite m_Sprite, m_OverrideSprite;
        float m_FillAmount = 1f;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite; set { m_OverrideSprite = value; SetAllDirty(); } }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        internal override float PreferredSize(int axis)
        {
            var s = overrideSprite;
            if (s == null) return 0f;
            // This divides by a fixed 100, whereas Unity divides the sprite's pixels per unit by
            // the canvas's referencePixelsPerUnit.
            float ppu = s.pixelsPerUnit / 100f * pixelsPerUnitMultiplier;
            return (axis == 0 ? s.rect.width : s.rect.height) / (ppu > 0f ? ppu : 1f);
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetAllDirty(); } }
        /// <summary>
        /// The value is only stored, and the mesh always spans UVs from 0 to 1, unlike Unity, which
        /// maps this rectangle onto the texture.
        /// </summary>
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        string m_Text = "";
        Font m_Font;
        int m_FontSize = 14;
        FontStyle m_FontStyle;
        TextAnchor m_Alignment;
        bool m_RichText = true;
        HorizontalWrapMode m_HorizontalOverflow;
        VerticalWrapMode m_VerticalOverflow;
        float m_LineSpacing = 1f;
        TextGenerator m_Generator, m_LayoutGenerator;

        public virtual string text { get => m_Text; set { value ??= ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetAllDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { if (m_FontStyle == value) return; m_FontStyle = value; SetAllDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { if (m_Alignment == value) return; m_Alignment = value; SetAllDirty(); } }
        public bool supportRichText { get => m_RichText; set { if (m_RichText == value) return; m_RichText = value; SetAllDirty(); } }
        public HorizontalWrapMode horizontalOverflow { get => m_HorizontalOverflow; set { if (m_HorizontalOverflow == value) return; m_HorizontalOverflow = value; SetAllDirty(); } }
        public VerticalWrapMode verticalOverflow { get => m_VerticalOverflow; set { if (m_VerticalOverflow == value) return; m_VerticalOverflow = value; SetAllDirty(); } }
        public float lineSpacing { get => m_LineSpacing; set { if (m_LineSpacing == value) return; m_LineSpacing = value; SetAllDirty(); } }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        /// <summary>
        /// Unity returns the canvas scale factor only for dynamic fonts and otherwise uses the
        /// ratio of the font's size to fontSize, but this stub always uses the canvas scale.
        /// </summary>
        public float pixelsPerUnit { get { var c = canvas; return c != null ? c.scaleFactor : 1f; } }

        /// <summary>The generator laid out for the current text and rectangle.</summary>
        public TextGenerator cachedTextGenerator
        {
            // The generator is repopulated on every read, whereas Unity's cachedTextGenerator
            // returns the cached generator without laying it out.
            get
            {
                m_Generator ??= new TextGenerator();
                m_Generator.Populate(m_Text, GetGenerationSettings(rectTransform.rect.size));
                return m_Generator;
            }
        }
        public TextGenerator cachedTextGeneratorForLayout => m_LayoutGenerator ??= new TextGenerator();

        /// <summary>
        /// verticalOverflow, best fit and its minimum and maximum sizes are left out of these
        /// settings, although Unity's Text fills them in.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            generationExtents = extents,
            font = m_Font,
            fontSize = m_FontSize,
            fontStyle = m_FontStyle,
            lineSpacing = m_LineSpacing,
            richText = m_RichText,
            scaleFactor = pixelsPerUnit,
            textAnchor = m_Alignment,
            horizontalOverflow = m_HorizontalOverflow,
            pivot = rectTransform.pivot,
        };

        public virtual float preferredWidth => cachedTextGeneratorForLayout.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero)) / pixelsPerUnit;
        public virtual float preferredHeight => cachedTextGeneratorForLayout.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform.rect.size.x, 0f))) / pixelsPerUnit;
        internal override float PreferredSize(int axis) => axis == 0 ? preferredWidth : preferredHeight;

        public void FontTextureChanged()
        {
            if (!this) return;
            m_Generator?.Invalidate();
            if (IsActive()) { SetVerticesDirty(); SetLayoutDirty(); }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (m_Font == null) return;
            var gen = cachedTextGenerator;
            float ppu = pixelsPerUnit;
            Color32 c = color;
            var lines = gen.lines;
            var chars = gen.characters;
            for (int l = 0; l < lines.Count; l++)
            {
                int end = l + 1 < lines.Count ? lines[l + 1].startCharIdx : chars.Count;
                float top = lines[l].topY / ppu, bottom = (lines[l].topY - lines[l].height) / ppu;
                for (int i = lines[l].startCharIdx; i < end; i++)
                {
                    if (chars[i].charWidth <= 0f || char.IsWhiteSpace(m_Text[i])) continue;
                    float x0 = chars[i].cursorPos.x / ppu, x1 = x0 + chars[i].charWidth / ppu;
                    int v = vh.currentVertCount;
                    // Glyph quads get UVs from 0 to 1 rather than the font atlas coordinates that
                    // Unity uses.
                    vh.AddVert(new Vector3(x0, bottom), c, Vector2.zero);
                    vh.AddVert(new Vector3(x0, top), c, Vector2.up);
                    vh.AddVert(new Vector3(x1, top), c, Vector2.one);
                    vh.AddVert(new Vector3(x1, bottom), c, Vector2.right);
                    vh.AddTriangle(v, v + 1, v + 2);
                    vh.AddTriangle(v + 2, v + 3, v);
                }
            }
        }
    }

    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Verts.Count;
        public int currentIndexCount => m_Indices.Count;
        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void Dispose() => Clear();
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;
        public void AddVert(UIVertex v) => m_Verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            m_Verts.Add(v);
        }
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = m_Verts.Count;
            for (int i = 0; i < 4; i++) m_Verts.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in m_Indices) stream.Add(m_Verts[i]);
        }
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            for (int i = 0; i + 2 < verts.Count; i += 3)
            {
                int start = m_Verts.Count;
                m_Verts.Add(verts[i]); m_Verts.Add(verts[i + 1]); m_Verts.Add(verts[i + 2]);
                AddTriangle(start, start + 1, start + 2);
            }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
        protected override void OnEnable() { base.OnEnable(); graphic?.SetVerticesDirty(); }
        protected override void OnDisable() { graphic?.SetVerticesDirty(); base.OnDisable(); }
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var stream = new List<UIVertex>();
            vh.GetUIVertexStream(stream);
            var result = new List<UIVertex>();
            foreach (var d in Offsets()) AddCopy(stream, result, d);
            result.AddRange(stream);
            vh.Clear();
            vh.AddUIVertexTriangleStream(result);
        }
        internal virtual IEnumerable<Vector2> Offsets() { yield return effectDistance; }
        void AddCopy(List<UIVertex> src, List<UIVertex> dst, Vector2 d)
        {
            foreach (var v in src)
            {
                var c = v;
                c.position += (Vector3)d;
                Color32 ec = effectColor;
                if (useGraphicAlpha) ec.a = (byte)(ec.a * v.color.a / 255);
                c.color = ec;
                dst.Add(c);
            }
        }
    }

    public class Outline : Shadow
    {
        internal override IEnumerable<Vector2> Offsets()
        {
            var d = effectDistance;
            yield return d;
            yield return new Vector2(d.x, -d.y);
            yield return new Vector2(-d.x, d.y);
            yield return -d;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;

        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected override void OnDisable() { var c = GetComponent<Canvas>(); if (c != null) c.scaleFactor = 1f; base.OnDisable(); }
        protected virtual void Update() => Handle();

        void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return;
            float s = scaleFactor;
            // ConstantPhysicalSize falls back to scaleFactor here, whereas Unity derives the scale
            // from Screen.dpi.
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize && referenceResolution.x > 0f && referenceResolution.y > 0f)
            {
                float w = Mathf.Log(Screen.width / referenceResolution.x, 2f), h = Mathf.Log(Screen.height / referenceResolution.y, 2f);
                float log = screenMatchMode == ScreenMatchMode.Expand ? Mathf.Min(w, h) : screenMatchMode == ScreenMatchMode.Shrink ? Mathf.Max(w, h) : Mathf.Lerp(w, h, matchWidthOrHeight);
                s = Mathf.Pow(2f, log);
            }
            if (canvas.scaleFactor != s) canvas.scaleFactor = s;
            canvas.referencePixelsPerUnit = referencePixelsPerUnit;
        }
    }

    /// <summary>Finds the graphics of its canvas under a screen position (raycast targets, inside their masks, in groups that block raycasts).</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
        internal static readonly List<GraphicRaycaster> All = new List<GraphicRaycaster>();

        public Camera eventCamera
        {
            get { var c = GetComponent<Canvas>(); return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; }
        }

        protected override void OnEnable() { base.OnEnable(); All.Add(this); }
        protected override void OnDisable() { All.Remove(this); base.OnDisable(); }

        internal void Raycast(PointerEventData eventData, List<RaycastResult> results)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            var order = new Dictionary<Transform, int>();
            Number(canvas.transform, order);
            var cam = eventCamera;
            // Hits are added unsorted, in Graphic.All order. Unity sorts them by depth and also
            // applies reversed-graphic checks, blocking-object checks and each graphic's raycast
            // filters.
            foreach (var g in Graphic.All.ToArray())
            {
                if (!g || !g.raycastTarget || !g.isActiveAndEnabled || !order.TryGetValue(g.transform, out int depth) || g.canvas != canvas) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam) || !Clipped(g, eventData.position, cam)) continue;
                if (!CanvasGroup.Allows(g, false)) continue;
                RectTransformUtility.ScreenPointToWorldPointInRectangle(g.rectTransform, eventData.position, cam, out var world);
                results.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, depth = depth, sortingOrder = canvas.isRootCanvas || canvas.overrideSorting ? canvas.sortingOrder : canvas.rootCanvas.sortingOrder,
                    screenPosition = eventData.position, worldPosition = world,
                });
            }
        }

        static void Number(Transform t, Dictionary<Transform, int> order)
        {
            // Depth here is each transform's pre-order position under this canvas, not the
            // renderer draw depth that Unity reports.
            order[t] = order.Count;
            for (int i = 0; i < t.childCount; i++) Number(t.GetChild(i), order);
        }

        static bool Clipped(Graphic g, Vector2 pos, Camera cam)
        {
            for (var t = g.transform.parent; t != null; t = t.parent)
            {
                var clip = t.GetComponent<RectMask2D>() as UIBehaviour ?? t.GetComponent<Mask>();
                if (clip != null && clip.isActiveAndEnabled && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, pos, cam)) return false;
            }
            return true;
        }
    }
}
