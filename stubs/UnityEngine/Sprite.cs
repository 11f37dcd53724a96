// Engine stand-in (not Unity): a sprite is a rectangle of a texture with a pivot and a border.
using System;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) { Debug.LogError("Sprite.Create: texture is null"); return null; }
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            if (pixelsPerUnit <= 0) pixelsPerUnit = 100f;
            // extrude, meshType and generateFallbackPhysicsShape are dropped: no sprite mesh or
            // physics shape is built, unlike Unity, which uses them to generate both.
            return new Sprite { texture = texture, rect = rect, m_pivot01 = pivot, pixelsPerUnit = pixelsPerUnit, border = border };
        }

        Vector2 m_pivot01;
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>The pivot in pixels from the rectangle's bottom-left corner.</summary>
        public Vector2 pivot => new Vector2(m_pivot01.x * rect.width, m_pivot01.y * rect.height);
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds
        {
            get
            {
                // Always spans the full rectangle, whereas in Unity a Tight sprite's bounds can
                // shrink to its non-transparent pixels.
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((0.5f - m_pivot01.x) * size.x, (0.5f - m_pivot01.y) * size.y, 0f);
                return new Bounds(center, size);
            }
        }
        /// <summary>The texture coordinates of the rectangle's corners: bottom-left, bottom-right, top-left, top-right.</summary>
        public Vector2[] uv
        {
            get
            {
                float w = texture.width, h = texture.height;
                float u0 = rect.x / w, v0 = rect.y / h, u1 = (rect.x + rect.width) / w, v1 = (rect.y + rect.height) / h;
                return new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u0, v1), new Vector2(u1, v1) };
            }
        }
    }
}
