/*
 * Shows a chat line in a world-space canvas bubble that sits as a child of a character transform.
 * ShowBubble creates the bubble on first use, or reuses one found in the character's children. It
 * then re-anchors the bubble above the character's name plate if one is found, and calls Display.
 * Display writes colour-tagged text, sizes the rect to fit and restarts a coroutine that holds
 * full opacity for eight seconds, fades over 0.8 s and destroys the bubble, so a later message
 * builds a fresh one. Each LateUpdate scales the bubble by camera distance and copies the camera
 * rotation.
 */
using System.Collections;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.World
{
    /// <summary>
    /// Per-character chat bubble that follows the character's head in the world.
    /// One instance lives as a child of the character; it faces the camera,
    /// shows the line with the sender's name/color, and fades out on its own.
    /// Callers use <see cref="ShowBubble"/>.
    /// </summary>
    public class RanHeadChat : MonoBehaviour
    {
        /// <summary>
        /// Find the character's own billboard name plate: an "Overhead" object
        /// holding a "Name" TextMesh and a "NameBg" plate.
        /// </summary>
        private static bool FindNamePlate(Transform root, out TextMesh name, out Transform plate)
        {
            name = null;
            plate = null;
            // The search includes inactive children, so a hidden name plate is still found.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name != "Overhead") continue;
                Transform tm = t.Find("Name");
                Transform bg = t.Find("NameBg");
                if (tm == null || bg == null) continue;
                name = tm.GetComponent<TextMesh>();
                plate = bg;
                // Stops at the first Overhead that has both children. If its Name has no TextMesh
                // the result is false without trying later matches, though plate has already been
                // set.
                return name != null;
            }
            return false;
        }

        private void AnchorAboveNamePlate(Transform target)
        {
            Transform plate;
            if (!FindNamePlate(target, out _, out plate)) return;
            // Place the bubble a little above the top edge of the name plate,
            // in the character's local space.
            float plateHalfH = plate.lossyScale.y * 0.5f;
            float plateTopY = plate.position.y + plateHalfH;
            // Uses the target's own x and z so only the height changes. Example: plate centre y=30
            // with scale 4 gives a top of 32 and a point at 33.4; for an unscaled target at y=10
            // that is a local height of 23.4.
            float headY = target.InverseTransformPoint(new Vector3(
                target.position.x,
                plateTopY + plate.lossyScale.y * 0.35f,
                target.position.z)).y;
            // A local height of 1 or less is ignored, keeping the position set at creation.
            if (headY > 1f)
                transform.localPosition = new Vector3(0f, headY, 0f);
        }

        /// <summary>
        /// Show a chat line over the character's head, creating (or reusing)
        /// the bubble child the first time.
        /// </summary>
        public static void ShowBubble(Transform target, string speaker, Color nameColor, string message, Color messageColor)
        {
            if (target == null || string.IsNullOrEmpty(message)) return;
            // Inactive bubbles are included, so a hidden one is reused instead of a second being
            // added.
            var head = target.GetComponentInChildren<RanHeadChat>(true);
            if (head == null)
            {
                var go = new GameObject("HeadChatBubble");
                go.transform.SetParent(target, false);
                // Starts at 1.2 times the mesh height; with the fallback height of 20 that is 24.
                go.transform.localPosition = new Vector3(0f, HeadHeightOf(target) * 1.2f, 0f);
                head = go.AddComponent<RanHeadChat>();
                head.SetupUI();
            }

            head.AnchorAboveNamePlate(target);
            head.Display(speaker, nameColor, message, messageColor);
        }

        const float VisibleTime = 8f;
        const float FadeTime = 0.8f;

        static Font defaultFont;

        Text uiText;
        Image plate;
        RectTransform rect;
        RectTransform plateRect;
        Vector3 baseScale;
        Coroutine fadeRoutine;
        Camera cam;

        void Awake()
        {
            if (defaultFont == null)
                defaultFont = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
        }

        /// <summary>Highest renderer bounds top under root, measured from the
        /// root's position.</summary>
        static float HeadHeightOf(Transform root)
        {
            float top = 0f;
            foreach (var r in root.GetComponentsInChildren<Renderer>(false))
            {
                // Measures only active renderers, as world-space tops relative to the root's
                // pivot.
                float t = r.bounds.max.y - root.position.y;
                if (t > top) top = t;
            }
            // A top of 1 or below is treated as no mesh.
            return top > 1f ? top : 20f; // no mesh yet → fixed head height
        }

        void SetupUI()
        {
            float mh = HeadHeightOf(transform.parent != null ? transform.parent : transform);
            // Fallback size from mesh height; with mh=20 this is 64 × 0.18 × 0.1 × 1.15 ≈ 1.32.
            float targetH = 64f * (mh * 0.009f) * 0.1f * 1.15f;
            TextMesh nameMesh;
            Transform namePlate;
            if (FindNamePlate(transform.parent != null ? transform.parent : transform, out nameMesh, out namePlate))
                targetH = 64f * nameMesh.characterSize * 0.1f; // match the name text
            var canvasGo = gameObject;
            // Adding a Canvas swaps the plain Transform for a RectTransform, which is why the
            // GetComponent below finds one.
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 100;

            // SetAlpha fades the whole bubble through this group; it also keeps the bubble from
            // catching pointer raycasts.
            var group = canvasGo.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;

            rect = GetComponent<RectTransform>();
            // Bottom-centre pivot makes the bubble grow upward from its anchor point.
            rect.pivot = new Vector2(0.5f, 0f);
            // Divides by the 32-pixel font size so one text line is about targetH world units
            // tall; 1.28 / 32 gives a scale of 0.04.
            transform.localScale = Vector3.one * (targetH / 32f);
            baseScale = transform.localScale;

            var plateGo = new GameObject("Plate", typeof(RectTransform), typeof(Image));
            plateGo.transform.SetParent(rect, false);
            plateRect = (RectTransform)plateGo.transform;
            // The plate stretches over the whole bubble rect, so resizing the rect resizes the
            // plate.
            plateRect.anchorMin = Vector2.zero;
            plateRect.anchorMax = Vector2.one;
            plateRect.offsetMin = Vector2.zero;
            plateRect.offsetMax = Vector2.zero;
            plate = plateGo.GetComponent<Image>();
            plate.sprite = RanHudSkin.RectButton;
            plate.type = Image.Type.Sliced;
            plate.color = new Color(1f, 1f, 1f, 0.96f);
            plate.raycastTarget = false;

            var textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(plateRect, false);
            var tr = (RectTransform)textGo.transform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            // These 10/6 insets match the +20/+12 padding added in SizeBubble.
            tr.offsetMin = new Vector2(10f, 6f);
            tr.offsetMax = new Vector2(-10f, -6f);
            uiText = textGo.GetComponent<Text>();
            uiText.font = RanFont.Main;
            uiText.fontSize = 32;
            uiText.alignment = TextAnchor.MiddleCenter;
            // Overflow modes keep preferredWidth and preferredHeight equal to the full unwrapped
            // text, which SizeBubble relies on.
            uiText.horizontalOverflow = HorizontalWrapMode.Overflow;
            uiText.verticalOverflow = VerticalWrapMode.Overflow;
            uiText.supportRichText = true;
            uiText.raycastTarget = false;
            uiText.color = new Color(0.10f, 0.10f, 0.12f);
        }

        void SizeBubble()
        {
            if (uiText == null || rect == null) return;
            // For example, preferred text of 180 × 40 gives a 200 × 52 bubble.
            float width = uiText.preferredWidth + 20f;
            float height = uiText.preferredHeight + 12f;
            rect.sizeDelta = new Vector2(width, height);
        }

        // Refresh the bubble's text and restart its fade.
        void Display(string speaker, Color nameColor, string message, Color messageColor)
        {
            if (uiText != null)
            {
                string nameHex = ColorUtility.ToHtmlStringRGB(nameColor);
                string msgHex = ColorUtility.ToHtmlStringRGB(messageColor);
                // Neutralise rich-text markup in the inputs before the colour
                // tags are added.
                message = RanChatManager.NeutraliseRich(message);
                speaker = RanChatManager.NeutraliseRich(speaker);
                // An empty speaker gives a single message line; otherwise the name sits on its own
                // line above the message.
                uiText.text = string.IsNullOrEmpty(speaker)
                    ? "<color=#" + msgHex + ">" + message + "</color>"
                    : "<color=#" + nameHex + ">" + speaker + "</color>\n<color=#" + msgHex + ">" + message + "</color>";
            }
            SizeBubble();
            // Stopping the old coroutine lets each new message reset the eight-second timer
            // instead of the earlier one destroying the bubble.
            if (fadeRoutine != null) StopCoroutine(fadeRoutine);
            fadeRoutine = StartCoroutine(FadeSequence());
        }

        void SetAlpha(float a)
        {
            var group = GetComponent<CanvasGroup>();
            if (group != null) group.alpha = a;
        }

        IEnumerator FadeSequence()
        {
            SetAlpha(1f);
            yield return new WaitForSeconds(VisibleTime);
            float t = 0f;
            // t can pass FadeTime on the last frame; Lerp clamps, so alpha ends at 0.
            while (t < FadeTime)
            {
                t += Time.deltaTime;
                SetAlpha(Mathf.Lerp(1f, 0f, t / FadeTime));
                yield return null;
            }
            // Destroys the whole bubble, including its canvas and children.
            Destroy(gameObject);
        }

        void LateUpdate()
        {
            // Grow the bubble with camera distance (clamped) so it stays
            // readable when zoomed out.
            if (rect != null && baseScale.x > 0f)
            {
                // Scaling falls back to Camera.main even before cam has been cached below.
                var activeCam = cam != null ? cam : Camera.main;
                if (activeCam != null)
                {
                    float dist = Vector3.Distance(activeCam.transform.position, rect.position);
                    // At distance 110 the factor is 2. Below 55 it stays 1, and beyond 121 it is
                    // capped at 2.2.
                    float factor = Mathf.Clamp(dist / 55f, 1f, 2.2f);
                    rect.localScale = baseScale * factor;
                }
            }

            // Caches Camera.main; with no camera the bubble keeps its current rotation this frame.
            if (cam == null)
            {
                cam = Camera.main;
                if (cam == null) return;
            }
            // Face the camera.
            transform.rotation = cam.transform.rotation;
        }
    }
}
