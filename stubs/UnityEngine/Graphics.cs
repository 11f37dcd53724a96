// Engine stand-in (not Unity): copies between textures and render targets are done for real (ReadPixels reads them); meshes are not drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>The material's shader cannot run here, so the source is copied as it is.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture.active = dest;
            dest?.CopyFrom(source, scale, offset);
        }

        /// <summary>Draws the texture over RenderTexture.active, alpha-blended, through the pixel matrix that GL set
        /// (the texture's top row at the rectangle's yMin, as on a GUI rectangle).</summary>
        public static void DrawTexture(Rect screenRect, Texture texture) => DrawTexture(screenRect, texture, null);
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat)
        {
            var rt = RenderTexture.active;
            if (rt == null || texture == null || texture.width == 0 || texture.height == 0 || screenRect.width == 0 || screenRect.height == 0) return;
            var (l, r, b, t) = GL.PixelMatrix ?? (0f, rt.width, rt.height, 0f);
            rt.Draw((col, row) =>
            {
                float x = l + (col + 0.5f) / rt.width * (r - l), y = b + (row + 0.5f) / rt.height * (t - b);
                float u = (x - screenRect.x) / screenRect.width, v = 1f - (y - screenRect.y) / screenRect.height;
                if (u < 0f || u >= 1f || v < 0f || v >= 1f) return null;
                return texture.Sample((int)(u * texture.width), (int)(v * texture.height));
            });
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true) { }
    }

    public static class GL
    {
        /// <summary>The 2D pixel mapping LoadPixelMatrix set (left, right, bottom, top), or none.</summary>
        internal static (float, float, float, float)? PixelMatrix;
        static readonly System.Collections.Generic.Stack<(float, float, float, float)?> s_stack = new System.Collections.Generic.Stack<(float, float, float, float)?>();

        public static void PushMatrix() => s_stack.Push(PixelMatrix);
        public static void PopMatrix() => PixelMatrix = s_stack.Count > 0 ? s_stack.Pop() : null;
        public static void LoadPixelMatrix() { var rt = RenderTexture.active; PixelMatrix = (0f, rt != null ? rt.width : Screen.width, 0f, rt != null ? rt.height : Screen.height); }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) => PixelMatrix = (left, right, bottom, top);
        /// <summary>Clears RenderTexture.active to the colour (depth is not kept here).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            if (clearColor) RenderTexture.active?.Fill(backgroundColor);
        }
    }
}
