using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Shared draggable-window machinery for the standalone HUD windows. A handle dragged by the player moves its
    /// window, clamped to the screen, and the position is remembered per character in <see cref="PlayerPrefs"/>
    /// so closing and reopening the window puts it back where it was left. Also holds small UI building helpers
    /// and colours shared by those windows.
    /// </summary>
    public sealed class RanDraggableWindow : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public static readonly Color PanelColor = Ep1Theme.A(Ep1Theme.Panel, 0.82f);
        public static readonly Color TitleBarColor = Ep1Theme.A(Ep1Theme.Raised, 0.90f);
        public static readonly Color RowColor = new Color(1f, 1f, 1f, 0.05f);
        public static readonly Color RowSelectedColor = new Color(0.3647059f, 0.7921569f, 0.64705884f, 0.22f);
        public static readonly Color GoldText = Ep1Theme.Gold;

        RectTransform panel;
        RectTransform canvasRect;
        string prefsKey;
        Vector2 dragOffset;
        bool reclampPending;

        /// <summary>
        /// Makes <paramref name="window"/> draggable by <paramref name="handle"/>, measuring against the enclosing
        /// canvas, and restores any position saved for this window id and the current character.
        /// </summary>
        public static RanDraggableWindow Attach(RectTransform window, RectTransform handle, string id)
        {
            // The component lives on the handle, so only drags that start on the handle move the
            // window.
            RanDraggableWindow d = handle.gameObject.AddComponent<RanDraggableWindow>();
            d.panel = window;
            // With no enclosing canvas this is null, so drags do nothing and Clamp returns
            // positions unchanged.
            d.canvasRect = window.GetComponentInParent<Canvas>()?.transform as RectTransform;
            // The character number in the key gives each character its own saved place for each
            // window id.
            d.prefsKey = $"Ran_Win_{id}_{GameSession.ChaNum}";
            d.Restore();
            return d;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (panel == null || canvasRect == null) return;
            // Keep the grabbed point fixed relative to the panel (reads the same wherever the player grabs it),
            // then park the panel above every other HUD window's stacking.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, eventData.position, eventData.pressEventCamera, out Vector2 pointer);
            // Example: panel at (100, 50) and pointer at (120, 70) give an offset of (-20, -20).
            // The panel then follows the pointer without jumping to it.
            dragOffset = panel.anchoredPosition - pointer;
            panel.SetAsLastSibling();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (panel == null || canvasRect == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, eventData.position, eventData.pressEventCamera, out Vector2 pointer);
            panel.anchoredPosition = Clamp(pointer + dragOffset);
            // The position is written to PlayerPrefs on every drag event.
            Save();
        }

        /// <summary>
        /// Keep the panel inside the screen. <paramref name="wanted"/> is in the parent's own local space (the
        /// same space the anchored position lives in); the screen rect is the canvas rect, which
        /// <c>ScreenPointToLocalPointInRectangle</c> measures against. Different references, so the clamping is
        /// worked out in canvas space and converted back.
        ///
        /// <para>Height and width are clamped independently: the top edge always stays on screen, and a strip of
        /// the panel always stays reachable horizontally.</para>
        /// </summary>
        Vector2 Clamp(Vector2 wanted)
        {
            if (canvasRect == null) return wanted;
            Rect screen = canvasRect.rect;
            // While the canvas is under 100 units on a side, it is taken as not yet laid out and
            // no clamping happens.
            if (screen.width < 100f || screen.height < 100f) return wanted;

            Transform parent = panel.parent;
            if (parent == null) return wanted;

            // The anchored position is measured from the point between the panel's anchors inside the parent rect.
            Vector2 parentCentre = Vector2.zero;
            if (parent is RectTransform parentRt)
            {
                Rect pr = parentRt.rect;
                parentCentre = new Vector2(
                    Mathf.Lerp(pr.xMin, pr.xMax, (panel.anchorMin.x + panel.anchorMax.x) * 0.5f),
                    Mathf.Lerp(pr.yMin, pr.yMax, (panel.anchorMin.y + panel.anchorMax.y) * 0.5f));
            }
            // Convert the wanted pivot position from the parent's space into canvas space.
            Vector3 canvasLocal = canvasRect.InverseTransformPoint(parent.TransformPoint(parentCentre + wanted));
            // This is the fallback for a panel with no size: keep its pivot 40 units inside each
            // screen edge.
            float x = Mathf.Clamp(canvasLocal.x, screen.xMin + 40f, screen.xMax - 40f);
            float y = Mathf.Clamp(canvasLocal.y, screen.yMin + 40f, screen.yMax - 40f);

            if (panel.rect.height > 1f && panel.rect.width > 1f)
            {
                Vector3[] corners = new Vector3[4];
                panel.GetWorldCorners(corners);
                Vector3 centreLocal = canvasRect.InverseTransformPoint(panel.position);
                Vector3 btmLeft = canvasRect.InverseTransformPoint(corners[0]);
                Vector3 topRight = canvasRect.InverseTransformPoint(corners[2]);
                // These are measured from the panel's pivot, not its geometric centre.
                float halfHeight = topRight.y - centreLocal.y;
                float offsetLeft = centreLocal.x - btmLeft.x;
                float halfWidth = topRight.x - centreLocal.x;

                // Vertical: the top edge may not leave the screen, and at least 56 units of the panel's top stay
                // above the bottom of the screen.
                float maxCentreY = screen.yMax - halfHeight;
                // Min keeps the range valid when the panel is taller than the screen; then keeping
                // the top edge on screen wins. Example: bottom -540 and half-height 100 give -584,
                // which leaves the top edge 56 above the bottom.
                float minCentreY = Mathf.Min(maxCentreY, screen.yMin + 56f - halfHeight);
                y = Mathf.Clamp(canvasLocal.y, minCentreY, maxCentreY);

                // Horizontal: keep a strip of the window grabbable even when it is wider than the screen.
                float minCentreX = screen.xMin + 120f - halfWidth;
                // Either edge may leave the screen, but at least 120 units of the panel stay
                // visible. If the range is empty, the 40-unit pivot clamp above stands.
                float maxCentreX = screen.xMax - 120f + offsetLeft;
                if (minCentreX <= maxCentreX) x = Mathf.Clamp(canvasLocal.x, minCentreX, maxCentreX);
            }

            Vector3 back = parent.InverseTransformPoint(canvasRect.TransformPoint(new Vector3(x, y, canvasLocal.z)));
            // Subtract the anchor point again to get back an anchored position.
            return new Vector2(back.x, back.y) - parentCentre;
        }

        void Save()
        {
            if (panel == null || string.IsNullOrEmpty(prefsKey)) return;
            // The anchored position is stored, so a restore lands correctly only under the same
            // anchors.
            PlayerPrefs.SetFloat(prefsKey + "_x", panel.anchoredPosition.x);
            PlayerPrefs.SetFloat(prefsKey + "_y", panel.anchoredPosition.y);
            PlayerPrefs.Save();
        }

        void Restore()
        {
            // With nothing saved, the window keeps the position it was built with.
            if (panel == null || !PlayerPrefs.HasKey(prefsKey + "_x")) return;
            panel.anchoredPosition = Clamp(new Vector2(PlayerPrefs.GetFloat(prefsKey + "_x"), PlayerPrefs.GetFloat(prefsKey + "_y")));
            // Check again once layout has settled, since the canvas may not be sized yet.
            reclampPending = true;
        }

        void OnEnable()
        {
            // The screen rect may not be final on the frame of activation. Recheck once afterwards without moving
            // user-dragged panels every frame or requiring every opener to know about it.
            reclampPending = true;
        }

        void LateUpdate()
        {
            if (!reclampPending || panel == null || canvasRect == null) return;
            Rect screen = canvasRect.rect;
            if (screen.width < 100f || screen.height < 100f) return;
            // The flag clears only after a usable screen rect exists, so the recheck retries every
            // frame until then.
            reclampPending = false;
            Vector2 clamped = Clamp(panel.anchoredPosition);
            // Only moves over half a unit count, so float noise never rewrites the saved position.
            if ((clamped - panel.anchoredPosition).sqrMagnitude > 0.25f)
            {
                panel.anchoredPosition = clamped;
                Save();
            }
        }

        public static Font UiFont
        {
            get
            {
                return RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            }
        }

        public static Text Label(Transform parent, string name, string value, int size, TextAnchor anchor, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            text.font = UiFont;
            text.text = value;
            text.fontSize = size;
            text.alignment = anchor;
            text.color = color;
            text.raycastTarget = false;
            // Labels never wrap or cut off; text spills past its rect.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        public static Image Panel(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            return image;
        }

        public static void SetRect(RectTransform rect, Vector2 position, Vector2 size)
        {
            // The rect is anchored and pivoted at the parent's centre, so the position is measured
            // from there.
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        public static void Stretch(RectTransform rect, float padding = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(padding, padding);
            rect.offsetMax = new Vector2(-padding, -padding);
        }
    }
}
