using System;
using System.Text.RegularExpressions;
using UnityEngine;
using RanUnityClient.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// Game font + outlined 3D text. The outline is eight extra TextMeshes behind the face
    /// text, one per direction at a local offset, registered as children named "Outline".
    /// </summary>
    public static class RanWorldText
    {
        // Unit directions; the actual offset is multiplied by the requested outline thickness.
        private static readonly Vector2[] Offsets =
        {
            new Vector2(-0.7071f, -0.7071f), new Vector2(0f, -1f), new Vector2(0.7071f, -0.7071f),
            new Vector2(-1f, 0f), new Vector2(1f, 0f),
            new Vector2(-0.7071f, 0.7071f), new Vector2(0f, 1f), new Vector2(0.7071f, 0.7071f),
        };

        /// <summary>Global gain over the requested outline thickness.</summary>
        public const float OutlineBoost = 2.4f;

        /// <summary>If the game font is loaded, assigns it and its material to the mesh renderer.</summary>
        public static void ApplyGameFont(TextMesh tm)
        {
            var font = RanFont.Main;
            if (tm == null || font == null)
            {
                return;
            }

            tm.font = font;
            var renderer = tm.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = font.material;
            }
        }

        /// <summary>Adds a behind-the-text outline tinted <paramref name="outlineColor"/>, copying the font/
        /// anchor/alignment of <paramref name="face"/>. Offsets scale with thickness.</summary>
        public static void AddOutline(TextMesh face, float thickness, Color? outlineColor = null)
        {
            // A thickness of 0 or less adds nothing. Each call adds another eight children.
            if (face == null || thickness <= 0f)
            {
                return;
            }

            // For example, a thickness of 0.05 becomes 0.12 local units.
            thickness *= OutlineBoost;
            Color color = outlineColor ?? new Color(0f, 0f, 0f, 0.95f);
            foreach (Vector2 dir in Offsets)
            {
                var child = new GameObject("Outline");
                child.transform.SetParent(face.transform, false);
                // The z offset of half the thickness places each copy behind the face in local
                // space.
                child.transform.localPosition = new Vector3(dir.x * thickness, dir.y * thickness, thickness * 0.5f);

                var outline = child.AddComponent<TextMesh>();
                // Colour tags are copied as they are here. SetText and SyncOutline strip them
                // later.
                outline.text = face.text;
                outline.font = face.font;
                outline.fontSize = face.fontSize;
                outline.fontStyle = face.fontStyle;
                outline.characterSize = face.characterSize;
                outline.anchor = face.anchor;
                outline.alignment = face.alignment;
                outline.color = color;

                var outlineRenderer = child.GetComponent<MeshRenderer>();
                var faceRenderer = face.GetComponent<MeshRenderer>();
                if (faceRenderer != null)
                {
                    // Shares the face's material so the copies use the same font atlas. With no
                    // face renderer, the default material stays.
                    outlineRenderer.sharedMaterial = faceRenderer.sharedMaterial;
                }

                outlineRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                outlineRenderer.receiveShadows = false;
                // One sorting step below the face, so the face draws over its outline.
                outlineRenderer.sortingOrder = (faceRenderer != null ? faceRenderer.sortingOrder : 0) - 1;
            }
        }

        /// <summary>Sets the text on the face TextMesh and keeps the outline copies in sync.</summary>
        public static void SetText(TextMesh face, string text)
        {
            if (face == null)
            {
                return;
            }

            face.text = text;
            SyncOutline(face);
        }

        private static readonly Regex ColorTag = new Regex("</?color[^>]*>", RegexOptions.IgnoreCase);

        /// <summary>Copies the face text onto its outline children, without colour tags so
        /// the outline keeps its own tint.</summary>
        public static void SyncOutline(TextMesh face)
        {
            if (face == null)
            {
                return;
            }

            // Null text is treated as empty. Only children named "Outline" are updated.
            string plain = ColorTag.Replace(face.text ?? string.Empty, string.Empty);
            foreach (Transform child in face.transform)
            {
                if (child.name != "Outline")
                {
                    continue;
                }

                var outline = child.GetComponent<TextMesh>();
                // Writes only when the text differs, so repeated calls with the same text change
                // nothing.
                if (outline != null && outline.text != plain)
                {
                    outline.text = plain;
                }
            }
        }
    }
}
