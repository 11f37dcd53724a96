/*
 * Two runtime helpers for item icons. RanItemPeek is attached to an icon Image through On or Set.
 * It stores the item's main and sub ids, plus an optional OwnedItem, and on a left click that is
 * not a drag it opens the item info card through RanHudWindows. RanItemTooltip is a lazily built
 * overlay canvas that survives scene loads. Show fills it from the item table and the info
 * window's detail lines, Update keeps it next to the cursor, and Hide deactivates it. Each class
 * caches its own RanHudWindows lookup in a static field, filled on first use.
 */
#region

using System.Runtime.InteropServices;
using static RanUnityClient.Network.GameSession;
using RanUnityClient.World;
using RanUnityClient.World.CharEffects;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

#endregion

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    ///     Left-click an item icon (equipment / inventory) to open the item info card.
    /// </summary>
    public sealed class RanItemPeek : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        /// <summary>
        /// A value of -1 means no item is bound; OnPointerClick ignores clicks while either id is
        /// negative, which is why Clear resets both to -1.
        /// </summary>
        private int mid = -1, sid = -1;
        private OwnedItem owned;
        /// <summary>
        /// Picks which Display overload a click uses; owned is read only when this is true.
        /// </summary>
        private bool hasOwned;

        /// <summary>
        /// Shared by every peek component; it is looked up on the first click and retried on later
        /// clicks while it is still null.
        /// </summary>
        private static RanHudWindows windows;

        /// <summary>
        /// Repeated calls reuse the existing component instead of adding another. Without
        /// raycastTarget the Image would receive no pointer events. A null icon returns null.
        /// </summary>
        public static RanItemPeek On(Image icon)
        {
            if (icon == null)
                return null;
            icon.raycastTarget = true; // hover/click target
            var p = icon.GetComponent<RanItemPeek>();
            if (p == null)
                p = icon.gameObject.AddComponent<RanItemPeek>();
            return p;
        }

        public static void Set(Image icon, int mainId, int subId)
        {
            var p = On(icon);
            if (p == null)
                return;
            p.mid = mainId;
            p.sid = subId;
            // Resetting hasOwned stops a click from showing an OwnedItem left over from an earlier
            // binding.
            p.hasOwned = false; // plain item
        }

        /// <summary>Owned inventory item.</summary>
        public static void Set(Image icon, OwnedItem item)
        {
            var p = On(icon);
            if (p == null)
                return;
            p.owned = item;
            // An empty slot still stores its ids, so a click falls back to the plain id display if
            // the table knows that item.
            p.hasOwned = item.Count > 0; // Count==0 = empty slot
            p.mid = item.MainId;
            p.sid = item.SubId;
        }

        /// <summary>
        /// Never adds a component; an icon without one is left alone. The stale owned value is
        /// harmless because hasOwned is cleared.
        /// </summary>
        public static void Clear(Image icon)
        {
            var p = icon != null ? icon.GetComponent<RanItemPeek>() : null;
            if (p == null)
                return;
            p.mid = p.sid = -1;
            p.hasOwned = false;
        }

        /// <summary>
        /// Left empty on purpose: implementing the down handler makes this object take the press
        /// itself, so the pointer-down does not bubble up to a parent handler.
        /// </summary>
        public void OnPointerDown(PointerEventData e)
        {
        }

        public void OnPointerUp(PointerEventData e)
        {
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Bail early on a pan-drag.
            if (e.button != PointerEventData.InputButton.Left || e.dragging)
                return;
            // Ids are still -1 when nothing was ever set or after Clear.
            if (mid < 0 || sid < 0)
                return;
            // Unknown item: no popup.
            if (RanItemTable.Get(mid, sid) == null)
                return;
            // Singleton lookup.
            if (windows == null)
                windows = FindAnyObjectByType<RanHudWindows>();
            if (windows == null)
                return;
            // An owned binding shows the stack's own data; otherwise only the table entry for mid
            // and sid is displayed.
            if (hasOwned)
                windows.ItemInfo.Display(
                    owned,
                    false,
                    -1,
                    true
                );
            else
                windows.ItemInfo.Display(mid, sid, true);
        }
    }

    /// <summary>
    ///     Item hover tooltip: icon + grade-coloured name + detail lines. Built at runtime: a
    ///     top-level canvas (sorting 5000) shown near the cursor, following it.
    /// </summary>
    public sealed class RanItemTooltip : MonoBehaviour
    {
        /// <summary>
        /// Created once by Ensure and reused by every Show and Hide.
        /// </summary>
        private static RanItemTooltip instance;
        private static RanHudWindows windows;

        /// <summary>
        /// Used both for the panel's size and for the wrap width of the name text.
        /// </summary>
        private const float PanelWidth = 340f;

        private RectTransform panelRt;
        private Image iconImage;
        private Text nameText, bodyText;
        private Canvas canvas;

        /// <summary>Show the tooltip for an owned item (equipment or inventory entry).</summary>
        public static void Show(OwnedItem owned, bool worn = false)
        {
            var it = RanItemTable.Get(owned.MainId, owned.SubId);
            // With an unknown item nothing changes, so a tooltip that is already visible keeps its
            // old content.
            if (it == null)
                return;
            if (windows == null)
                windows = FindAnyObjectByType<RanHudWindows>();
            if (windows == null)
                return;
            // Ensure must run before any instance field is touched.
            Ensure();
            instance.iconImage.sprite = it.Icon;
            instance.iconImage.enabled = it.Icon != null;
            // The count suffix is added only for stacks above one; for example, Count 5 appends "
            // x5".
            instance.nameText.text =
                RanItemInfoWindow.NameOf(it, owned, out var nameColor)
                + (owned.Count > 1 ? $"  x{owned.Count}" : "");
            instance.nameText.color = nameColor;
            // Runs on every Show, so a rainbow grade sets the effect and any other grade passes
            // false for the reused name text.
            RanRainbowText.Apply(instance.nameText, RanPieceEffect.IsRainbowGrade(RanItemCustom.DisplayGrade(owned)));
            var lines = windows.ItemInfo.DetailLines(
                owned,
                false,
                RanInventoryBinder.WornCounterpart(owned, worn)
            );
            instance.bodyText.text = string.Join("\n", lines);
            // Hiding an empty body keeps the layout spacing from leaving a blank gap below the
            // header.
            instance.bodyText.gameObject.SetActive(lines.Count > 0);
            instance.gameObject.SetActive(true);
            // The rebuild updates panelRt.sizeDelta to the new content before Follow reads it;
            // without it, positioning would use the previous item's size.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(instance.panelRt);
            instance.Follow();
        }

        public static void Hide()
        {
            if (instance != null)
                instance.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a Canvas with a scaler, then a Panel with a vertical layout and fitter, then a
        /// Header row holding the icon and name, then the Body text.
        /// </summary>
        private static void Ensure()
        {
            if (instance != null)
                return;
            var go = new GameObject("RanItemTooltip", typeof(Canvas), typeof(CanvasScaler));
            DontDestroyOnLoad(go);
            var c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases that use a lower sorting order.
            c.sortingOrder = 5000;
            var sc = go.GetComponent<CanvasScaler>();
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The resulting scaleFactor is what Follow divides mouse pixels by.
            sc.referenceResolution = new Vector2(1280f, 720f);
            instance = go.AddComponent<RanItemTooltip>();
            instance.canvas = c;

            // Panel (top-left anchored; positioned at the cursor in Follow).
            var pgo = new GameObject("Panel", typeof(Image));
            pgo.transform.SetParent(go.transform, false);
            var bg = pgo.GetComponent<Image>();
            bg.color = Ep1Theme.A(Ep1Theme.Panel, 0.96f);
            // The panel does not block pointer events to the UI beneath it.
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(pgo.GetComponent<RectTransform>(), Ep1Theme.CopperDeep);
            instance.panelRt = pgo.GetComponent<RectTransform>();
            instance.panelRt.pivot = new Vector2(0f, 1f); // top-left = anchor (Follow)
            instance.panelRt.sizeDelta = new Vector2(PanelWidth, 120f);
            var vlg = pgo.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(10, 10, 8, 8);
            vlg.spacing = 6f;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            pgo.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize; // height hugs the held wrapped text

            // Falls back to Unity's built-in font when RanFont.Main is null.
            var textStyle = new TextStyle { font = RanFont.Main != null ? RanFont.Main : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") };

            // Header row: [icon] [grade-coloured name].
            var hdr = new GameObject("Header", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            hdr.transform.SetParent(pgo.transform, false);
            var hg = hdr.GetComponent<HorizontalLayoutGroup>();
            hg.spacing = 8f;
            hg.childAlignment = TextAnchor.MiddleLeft;
            hg.childControlWidth = true;
            hg.childControlHeight = true;
            hg.childForceExpandWidth = false;
            hg.childForceExpandHeight = false;
            var igo = new GameObject("Icon", typeof(Image), typeof(LayoutElement));
            igo.transform.SetParent(hdr.transform, false);
            instance.iconImage = igo.GetComponent<Image>();
            instance.iconImage.preserveAspect = true;
            instance.iconImage.raycastTarget = false;
            var ile = igo.GetComponent<LayoutElement>();
            ile.preferredWidth = ile.minWidth = 40f;
            ile.preferredHeight = ile.minHeight = 40f;
            instance.nameText = MakeText(hdr.transform, "Name", 19, Color.white, FontStyle.Bold, ref textStyle);
            var nle = instance.nameText.gameObject.AddComponent<LayoutElement>();
            nle.flexibleWidth = 1f;
            // 340 - 10 - 10 - 40 - 8 = 272: the panel width minus the left and right padding, the
            // icon width and the header spacing.
            nle.preferredWidth = PanelWidth - 10f - 10f - 40f - 8f; // wraps within the panel

            // Body: detail lines.
            instance.bodyText = MakeText(pgo.transform, "Body", 16, RanItemColors.Default, FontStyle.Normal, ref textStyle);
            instance.bodyText.lineSpacing = 1.05f;

            // Left inactive so that Update does not run until Show activates it.
            go.SetActive(false);
        }

        /// <summary>
        /// Runs only while the tooltip is active, so the panel tracks the cursor every frame.
        /// </summary>
        private void Update()
        {
            Follow();
        }

        /// <summary>Position near the cursor (ScreenSpaceOverlay; flipped to stay on-screen).</summary>
        private void Follow()
        {
            // Bail when the input system has no mouse device.
            if (Mouse.current == null)
                return;
            // Mouse.position is in pixels; the overlay canvas is scaled, so convert to
            // canvas units (÷ scaleFactor) or the panel sits off-position.
            var mouse = Mouse.current.position.ReadValue();
            var sf = canvas.scaleFactor;
            // With the pivot at the top-left, c is the panel's top-left corner. Example: mouse
            // (640,360) with sf 2 gives (320,180) + (18,-18) = (338,162).
            var c = mouse / sf + new Vector2(18f, -18f); // just below + right of the cursor
            var size = ((RectTransform)canvas.transform).rect.size;
            var pw = panelRt.sizeDelta;
            // Flips to the left of the cursor. Example: canvas width 1280, panel 340, c.x 1000;
            // 1340 > 1280, so c.x = mouse.x/sf - 346.
            if (c.x + pw.x > size.x)
                c.x = mouse.x / sf - pw.x - 6f;
            // Raises the top to the panel's height so its bottom edge rests at 0.
            if (c.y - pw.y < 0f)
                c.y = pw.y;
            if (c.y > size.y)
                c.y = size.y;
            // Bottom-left anchors put anchoredPosition in canvas units from the bottom-left, the
            // same origin as the mouse coordinates.
            panelRt.anchorMin = panelRt.anchorMax = Vector2.zero;
            panelRt.anchoredPosition = c;
        }

        /// <summary>
        /// Text wraps horizontally and overflows vertically, so its preferred height grows with the
        /// content for the layout and ContentSizeFitter to use.
        /// </summary>
        private static Text MakeText(Transform parent, string n, int fontSize, Color color, FontStyle style, ref TextStyle textStyle)
        {
            var go = new GameObject(n, typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = textStyle.font;
            t.fontSize = fontSize;
            t.color = color;
            t.fontStyle = style;
            t.raycastTarget = false;
            t.supportRichText = true;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        /// <summary>
        /// Holds the font resolved once in Ensure and is passed by ref to each MakeText call.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct TextStyle
        {
            public Font font;
        }
    }
}
