/*
 * Builds the uGUI pieces shared by the kill feed and the multi-kill banner: capsule images sliced
 * from the HUD circle mask, round class portraits, crossed-sword glyphs and drop-shadowed labels,
 * plus a routine that shortens names to a width. Each builder parents a new GameObject under the
 * given transform and centres its root with middle anchors and pivot. Every Image and Text it
 * creates has raycastTarget off, so none of them intercept pointer input. Board textures and the
 * capsule sprite are loaded on first need and kept in static fields, so later portraits reuse
 * them. Fit depends on Width, which briefly swaps a Text's string to read its preferred width.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    // Shared drawing helpers for the kill-alert surfaces (kill feed rows and the
    // multi-kill banner), so both draw a character, a symbol and a name the same way.
    //
    //   Portrait  - round school-colored ring around the character's lobby board
    //               texture, or a class-group tinted disc with the class abbreviation
    //               when no board exists.
    //   Swords    - crossed swords built from plain bars.
    //   Fit       - measure-and-elide ("…") so a long name stays inside its width.
    internal static class RanKillFeedArt
    {
        /// <summary>
        /// Used both as the banner outline color for the local player's own kills and as each
        /// sword's crossguard color.
        /// </summary>
        public static readonly Color Gold = Ep1Theme.A(Ep1Theme.Gold, 0.95f);

        // Board texture stems per class group (RanCharClassWord.GroupIndex).
        static readonly string[] BoardStem =
        {
            "fight", "arms", "archer", "spirit", "extreme",
            "scientist", "assassin", "tricker"
        };

        // Class-group fallback tints, used when a group has no board texture.
        static readonly Color[] GroupTint =
        {
            new Color(0.80f, 0.35f, 0.25f),
            new Color(0.30f, 0.50f, 0.85f),
            new Color(0.35f, 0.70f, 0.35f),
            new Color(0.60f, 0.40f, 0.85f),
            new Color(0.85f, 0.65f, 0.20f),
            new Color(0.25f, 0.70f, 0.75f),
            new Color(0.45f, 0.45f, 0.55f),
            new Color(0.85f, 0.40f, 0.65f),
            new Color(0.50f, 0.50f, 0.50f),
            new Color(0.50f, 0.50f, 0.50f)
        };

        // UV window onto the top of the board texture, where the face sits.
        static readonly Rect FaceUv = new Rect(0.28f, 0.779f, 0.44f, 0.221f);

        /// <summary>
        /// Picks the "w" or "m" prefix of the board path: the listed indices choose "w", and every
        /// other index, including negative or unknown ones, chooses "m".
        /// </summary>
        static bool IsFemale(int emCharIndex)
        {
            switch (emCharIndex)
            {
                case 2: case 3:
                case 5: case 6:
                case 7: case 11:
                case 13: case 15:
                case 17: case 19:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keyed by the full resource path, so indices that share a group and a prefix share one
        /// entry.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Boards = new Dictionary<string, Texture2D>();

        // The character's lobby board texture, cached per path (misses cached too).
        static Texture2D Board(int emCharIndex)
        {
            int g = RanCharClassWord.GroupIndex(emCharIndex);
            // A group outside BoardStem returns null before any load, and Portrait then draws the
            // tinted disc instead.
            if (g < 0 || g >= BoardStem.Length) return null;
            // Example: group 2 with a listed index builds UI/CharacterCreation/w_archer_board.
            string path = "UI/CharacterCreation/" + (IsFemale(emCharIndex) ? "w" : "m") +
                          "_" + BoardStem[g] + "_board";
            Texture2D tex;
            // TryGetValue succeeds even when the stored texture is null, so a failed load is not
            // retried.
            if (!Boards.TryGetValue(path, out tex))
            {
                tex = Resources.Load<Texture2D>(path);
                Boards[path] = tex;
            }
            return tex;
        }

        /// <summary>
        /// Built once and then reused by every capsule; it stays null while RanHudSkin.CircleMask
        /// is missing, so calls made before the mask exists try again later.
        /// </summary>
        static Sprite pill;

        // Stadium sprite cut from the circle mask.
        static Sprite PillSprite()
        {
            if (pill != null) return pill;
            Sprite circle = RanHudSkin.CircleMask;
            if (circle == null) return null;
            Rect r = circle.textureRect;
            // The border is half the shorter side minus one pixel; a 64x64 mask gives 31 on each
            // side, which leaves a thin centre strip for slicing to stretch while the corners keep
            // the round caps.
            float inset = Mathf.Floor(Mathf.Min(r.width, r.height) * 0.5f) - 1f;
            // Creates a new Sprite over the same texture region with the border set, leaving the
            // circle mask sprite itself unchanged.
            pill = Sprite.Create(circle.texture, r, new Vector2(0.5f, 0.5f),
                                 circle.pixelsPerUnit, 0, SpriteMeshType.FullRect,
                                 new Vector4(inset, inset, inset, inset));
            pill.name = "KillFeedPill";
            return pill;
        }

        // A centered capsule Image of the given size and color.
        public static Image Pill(Transform parent, string name, Vector2 size, Color color, Canvas canvas)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;

            var img = go.GetComponent<Image>();
            img.raycastTarget = false;
            img.color = color;
            // If no capsule sprite can be made, skinning is skipped and the Image stays a plain
            // colored rectangle.
            SkinPill(img, size.y, canvas);
            return img;
        }

        // Sprite-skin an existing Image as a sliced capsule whose rounded ends span
        // the full height.
        public static void SkinPill(Image img, float height, Canvas canvas)
        {
            Sprite spr = PillSprite();
            if (spr == null) return;
            // Without a canvas, 100 reference pixels per unit is assumed.
            float referencePixelsPerUnit = canvas != null ? canvas.referencePixelsPerUnit : 100f;
            float border = spr.border.x;
            img.sprite = spr;
            img.type = Image.Type.Sliced;
            img.fillCenter = true;
            // Scales the slicing so the two borders together span the full height: border 31,
            // reference 100, sprite 100 ppu and height 64 give 31*2*100/(100*64) ≈ 0.97, making
            // each cap half the band tall. Height is floored at 1 and the result at 0.01 so the
            // division and the borders stay finite.
            img.pixelsPerUnitMultiplier = Mathf.Max(0.01f,
                border * 2f * referencePixelsPerUnit /
                (spr.pixelsPerUnit * Mathf.Max(1f, height)));
        }

        // A round token: school ring with the board-derived face masked inside it.
        // No board texture? A class-group tinted disc with the abbreviation still
        // names the class.
        public static RectTransform Portrait(Transform parent, string name, float size,
                                             int emCharIndex, int school, bool dead, Font font)
        {
            // The circle mask may be null; the ring then draws as a plain square and the Mask step
            // below is skipped.
            Sprite circle = RanHudSkin.CircleMask;
            Color ring = RanCtfWarClient.SchoolColorOf(school);
            // A dead character's ring is pulled 55% toward grey, so the victim reads as faded next
            // to the killer.
            if (dead) ring = Color.Lerp(ring, new Color(0.35f, 0.35f, 0.35f), 0.55f);

            var ringGo = new GameObject(name, typeof(RectTransform), typeof(Image));
            ringGo.transform.SetParent(parent, false);
            var ringRt = (RectTransform)ringGo.transform;
            ringRt.anchorMin = ringRt.anchorMax = new Vector2(0.5f, 0.5f);
            ringRt.pivot = new Vector2(0.5f, 0.5f);
            ringRt.sizeDelta = new Vector2(size, size);
            var ringImg = ringGo.GetComponent<Image>();
            ringImg.sprite = circle;
            ringImg.color = ring;
            ringImg.raycastTarget = false;

            // Ring thickness is 9% of the token size, but at least 1.5 units; a 76-unit banner
            // face gets about 6.8.
            float inset = Mathf.Max(1.5f, size * 0.09f);
            var faceGo = new GameObject("Inner", typeof(RectTransform), typeof(Image));
            faceGo.transform.SetParent(ringRt, false);
            var faceRt = (RectTransform)faceGo.transform;
            // Stretches the inner disc over the ring, shrunk by the inset on every side.
            faceRt.anchorMin = Vector2.zero;
            faceRt.anchorMax = Vector2.one;
            faceRt.offsetMin = new Vector2(inset, inset);
            faceRt.offsetMax = new Vector2(-inset, -inset);
            var faceImg = faceGo.GetComponent<Image>();
            faceImg.sprite = circle;
            faceImg.raycastTarget = false;

            // Chooses between the two looks: the board face masked into the disc, or a tinted disc
            // carrying the class abbreviation.
            Texture2D board = Board(emCharIndex);
            if (board != null)
            {
                // The board's face region, clipped to the circle mask.
                faceImg.color = new Color(0.10f, 0.11f, 0.14f, 1f);
                // Clipping needs a sprite to mask with, so without the circle the face is not
                // clipped; showMaskGraphic keeps the dark disc visible behind the face.
                if (circle != null) faceGo.AddComponent<Mask>().showMaskGraphic = true;
                var bustGo = new GameObject("Face", typeof(RectTransform), typeof(RawImage));
                bustGo.transform.SetParent(faceRt, false);
                var bustRt = (RectTransform)bustGo.transform;
                bustRt.anchorMin = Vector2.zero;
                bustRt.anchorMax = Vector2.one;
                bustRt.offsetMin = bustRt.offsetMax = Vector2.zero;
                var busts = bustGo.GetComponent<RawImage>();
                busts.texture = board;
                // Only the FaceUv window of the board is shown, stretched over the whole inner
                // disc.
                busts.uvRect = FaceUv;
                // Dead characters get a greyed face instead of full white.
                busts.color = dead ? new Color(0.48f, 0.48f, 0.5f, 1f) : Color.white;
                busts.raycastTarget = false;
            }
            else
            {
                // No board texture: class-group colour + abbreviation.
                int g = RanCharClassWord.GroupIndex(emCharIndex);
                // Unknown groups fall back to neutral grey. GroupTint holds two more entries than
                // BoardStem, so groups 8 and 9 always reach this branch and take their own tint.
                Color tint = g >= 0 && g < GroupTint.Length ? GroupTint[g] : new Color(0.4f, 0.4f, 0.4f);
                faceImg.color = dead ? Color.Lerp(tint, new Color(0.25f, 0.25f, 0.25f), 0.6f) : tint;
                // The abbreviation is sized at 42% of the token with a floor of 7, though Label
                // raises anything below 8 to 8.
                Text ab = Label(faceRt, "Class", font, Mathf.Max(7, Mathf.RoundToInt(size * 0.42f)),
                                Color.white, TextAnchor.MiddleCenter);
                ab.fontStyle = FontStyle.Bold;
                ab.rectTransform.anchorMin = Vector2.zero;
                ab.rectTransform.anchorMax = Vector2.one;
                ab.rectTransform.offsetMin = ab.rectTransform.offsetMax = Vector2.zero;
                ab.text = RanCharClassWord.Abbrev(emCharIndex);
            }
            return ringRt;
        }

        // Crossed swords: two mirrored arms rotated ±42°, each a blade, a gold
        // crossguard and a brown handle.
        public static RectTransform Swords(Transform parent, float size, Color blade)
        {
            var go = new GameObject("Swords", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            // Each arm is a full-size square rotated about the shared centre, so the bars drawn
            // inside it cross in the middle of the token.
            for (int side = 0; side < 2; side++)
            {
                var arm = new GameObject(side == 0 ? "L" : "R", typeof(RectTransform));
                arm.transform.SetParent(rt, false);
                var ar = (RectTransform)arm.transform;
                ar.sizeDelta = new Vector2(size, size);
                // Opposite angles mirror the two arms into an X.
                ar.localRotation = Quaternion.Euler(0f, 0f, side == 0 ? 42f : -42f);
                // Blade + crossguard + handle.
                Bar(ar, new Vector2(0f, size * 0.12f), new Vector2(size * 0.13f, size * 0.95f), blade);
                // The guard sits a quarter of the size below centre and the handle lower at 40%,
                // so most of the blade rises above the guard.
                Bar(ar, new Vector2(0f, -size * 0.25f), new Vector2(size * 0.42f, size * 0.11f), Gold);
                Bar(ar, new Vector2(0f, -size * 0.4f), new Vector2(size * 0.11f, size * 0.22f),
                    new Color(0.45f, 0.28f, 0.14f, 1f));
            }
            return rt;
        }

        /// <summary>
        /// A solid colored Image with no sprite, placed by its centre relative to the parent's
        /// centre.
        /// </summary>
        static void Bar(Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            var go = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        public static Text Label(Transform parent, string name, Font font, int px, Color color,
                                 TextAnchor align)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            var t = go.GetComponent<Text>();
            t.font = font;
            // Font size is floored at 8, whatever size the caller scaled to.
            t.fontSize = Mathf.Max(8, px);
            t.alignment = align;
            t.color = color;
            t.raycastTarget = false;
            // Overflow on both axes means the text neither wraps nor clips, so callers must limit
            // the width themselves, as Fit does for names.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            // A one-unit black drop shadow; callers may stack more effects on top, as the banner
            // does with an Outline.
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return t;
        }

        // Elide with "…" so `maxWidth` (local units) is honoured.
        public static string Fit(Text text, string value, float maxWidth)
        {
            // Null or empty names show as a question mark.
            if (string.IsNullOrEmpty(value)) return "?";
            if (Width(text, value) <= maxWidth) return value;
            // Drops one character at a time from the end and returns the longest prefix plus
            // ellipsis that fits; the loop keeps at least two characters.
            for (int n = value.Length - 1; n > 1; n--)
            {
                // Never cut right before a combining mark, so it is not left
                // stranded from its base letter.
                if (char.GetUnicodeCategory(value[n]) ==
                    System.Globalization.UnicodeCategory.NonSpacingMark) continue;
                string cut = value.Substring(0, n) + "…";
                if (Width(text, cut) <= maxWidth) return cut;
            }
            // If even two characters plus the ellipsis overflow, one character plus the ellipsis
            // is returned whatever its width.
            return value.Substring(0, 1) + "…";
        }

        public static float Width(Text text, string value)
        {
            // Without a font, the width is estimated at 0.55 of the font size per character; 10
            // characters at size 17 give 93.5.
            if (text.font == null) return value.Length * text.fontSize * 0.55f;
            // The Text's own string is put back after measuring, so Fit can measure on a label
            // before its text has been set.
            string previous = text.text;
            text.text = value;
            float width = text.preferredWidth;
            text.text = previous;
            return width;
        }
    }
}
