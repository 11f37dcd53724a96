/*
 * Builds parts of the mobile HUD out of plain UI objects: labelled vital bars, a bottom experience
 * strip, framed extra vital rows, ping and FPS readouts, a clock and coordinates, and a round
 * minimap with zoom and channel buttons. Each bar builder returns a Bar that bundles the fill
 * image, the value label and sometimes the RectTransform to resize, so later code can update the
 * bar without searching the hierarchy. The readout and minimap builders store what they create in
 * class fields such as pingText, clockText, MinimapImage and minimapRect. BuildTopRight runs the
 * minimap chain, and its channel button sets minimapRect, which ToggleChannelDropdown needs before
 * it can open the channel list.
 */
using System;
using RanUnityClient.Data;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>Label + track + overflow value.</summary>
        Bar BuildVitalRow(RectTransform panel, string key, Vector2 offset, Vector2 size, Color fillColor, int fontRef)
        {
            // The groove is a TopLeft node at the given offset and size; the tag, the track and
            // the value label are all children of it.
            var groove = Node(panel, key + "Groove", TopLeft, offset, size);

            var tag = Label(groove, key, 15, TextAnchor.MiddleLeft, RanGlass.Muted, Vector2.zero, new Vector2(36f, size.y),
                false, false, false, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));
            tag.gameObject.name = key + "Tag";
            // Keeps the tag at no less than four points under the panel's minimum font, so a small
            // fontRef cannot shrink it further.
            tag.fontSize = Mathf.Max(tag.fontSize, Ep1Theme.MinFont(panel) - 4);
            tag.gameObject.AddComponent<Ep1SmallTextOk>();

            var track = new GameObject(key + "Track", typeof(RectTransform), typeof(Image)).transform as RectTransform;
            track.SetParent(groove, false);
            track.anchorMin = new Vector2(0f, 0.5f);
            track.anchorMax = new Vector2(1f, 0.5f);
            track.pivot = new Vector2(0f, 0.5f);
            // The track stretches across the groove, 36 units in from the left to clear the tag
            // and 120 in from the right to leave room for the 112-wide value label. Vertically it
            // is centred and 7 units tall, spanning -3.5 to +3.5 before Px scaling.
            track.offsetMin = new Vector2(Px(36f), -Px(7f) * 0.5f);
            track.offsetMax = new Vector2(-Px(120f), Px(7f) * 0.5f);
            var trackImg = track.GetComponent<Image>();
            trackImg.color = new Color(1, 1, 1, 0.16f);
            trackImg.raycastTarget = false;
            // Passes half the track height, the same value the fill gets below, so the track and
            // fill share one rounding.
            RanGlass.Round(trackImg, Px(7f) * 0.5f);

            var barGo = new GameObject(key + "Bar", typeof(RectTransform), typeof(Image));
            barGo.transform.SetParent(track, false);
            var span = barGo.transform as RectTransform;
            span.anchorMin = Vector2.zero;
            span.anchorMax = Vector2.one;
            // The fill starts out covering the whole track, and its pivot is on the left edge, so
            // width changes made through the returned Span keep it pinned at the left.
            span.pivot = new Vector2(0f, 0.5f);
            span.offsetMin = span.offsetMax = Vector2.zero;
            var fill = barGo.GetComponent<Image>();
            fill.color = fillColor;
            fill.raycastTarget = false;
            RanGlass.Round(fill, Px(7f) * 0.5f);

            var value = Label(groove, string.Empty, fontRef, TextAnchor.MiddleRight, RanGlass.Ink,
                Vector2.zero, new Vector2(112f, size.y), false, false, false, new Vector2(1f, 0.5f), new Vector2(1f, 0.5f));
            // The value label starts empty and is held to at least the panel's minimum font size,
            // four points above the tag's floor.
            value.fontSize = Mathf.Max(value.fontSize, Ep1Theme.MinFont(panel));
            RanGlass.Shade(value);
            RanGlass.Shade(tag);
            // Normal records Ink, the value label's base colour, with the other parts.
            return new Bar { Fill = fill, Value = value, Span = span, Normal = RanGlass.Ink };
        }

        Bar BuildExpStrip(RectTransform root)
        {
            // The strip is Px(18) tall but never under 8 units; if Px(18) came to 6, the height
            // would be 8.
            float stripHeight = Mathf.Max(8f, Px(18f));
            var strip = new GameObject("ExpStrip", typeof(RectTransform), typeof(Image));
            strip.transform.SetParent(root, false);
            var stripRt = (RectTransform)strip.transform;
            // Anchored to the bottom edge of the root and stretched across its full width.
            stripRt.anchorMin = new Vector2(0f, 0f);
            stripRt.anchorMax = new Vector2(1f, 0f);
            stripRt.pivot = new Vector2(0.5f, 0f);
            stripRt.anchoredPosition = Vector2.zero;
            stripRt.sizeDelta = new Vector2(0f, stripHeight);
            var stripImg = strip.GetComponent<Image>();
            stripImg.color = Ep1Theme.BarTrack;
            stripImg.raycastTarget = false;

            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(stripRt, false);
            var fillSpan = (RectTransform)fillGo.transform;
            fillSpan.anchorMin = Vector2.zero;
            // anchorMax.x is 0, so the fill has no width until code works through the returned
            // Span. Its top offset of -1 keeps the fill under the one-unit edge line drawn along
            // the strip's top.
            fillSpan.anchorMax = new Vector2(0f, 1f);
            fillSpan.pivot = new Vector2(0f, 0.5f);
            fillSpan.offsetMin = Vector2.zero;
            fillSpan.offsetMax = new Vector2(0f, -1f);
            var fillImg = fillGo.GetComponent<Image>();
            fillImg.color = Palette.Exp;
            fillImg.raycastTarget = false;

            var edgeGo = new GameObject("Edge", typeof(RectTransform), typeof(Image));
            edgeGo.transform.SetParent(stripRt, false);
            var edgeRt = (RectTransform)edgeGo.transform;
            // A one-unit-high line pinned to the top edge of the strip, across its full width.
            edgeRt.anchorMin = new Vector2(0f, 1f);
            edgeRt.anchorMax = new Vector2(1f, 1f);
            edgeRt.pivot = new Vector2(0.5f, 1f);
            edgeRt.anchoredPosition = Vector2.zero;
            edgeRt.sizeDelta = new Vector2(0f, 1f);
            var edgeImg = edgeGo.GetComponent<Image>();
            edgeImg.color = Ep1Theme.HudLine;
            edgeImg.raycastTarget = false;

            var valueGo = new GameObject("ExpPercent", typeof(RectTransform), typeof(Text));
            valueGo.transform.SetParent(stripRt, false);
            // The font size is worked out only after the object has been parented, from its own
            // transform.
            var valueFont = Ep1Theme.FontPx(16, Ep1Theme.FontUnit(valueGo.transform));
            valueGo.AddComponent<Ep1SmallTextOk>();
            var valueRt = (RectTransform)valueGo.transform;
            valueRt.anchorMin = Vector2.zero;
            valueRt.anchorMax = Vector2.one;
            valueRt.pivot = new Vector2(0.5f, 0.5f);
            valueRt.offsetMin = Vector2.zero;
            valueRt.offsetMax = Vector2.zero;
            var valueText = valueGo.GetComponent<Text>();
            valueText.font = font;
            valueText.fontSize = valueFont;
            valueText.fontStyle = FontStyle.Bold;
            valueText.alignment = TextAnchor.MiddleCenter;
            valueText.color = Ep1Theme.Light;
            // Both overflow modes are set so the percentage is neither wrapped nor clipped by the
            // thin strip.
            valueText.horizontalOverflow = HorizontalWrapMode.Overflow;
            valueText.verticalOverflow = VerticalWrapMode.Overflow;
            valueText.raycastTarget = false;
            Shadowed(valueText);

            // Unlike the vital rows, no Normal colour is set here.
            return new Bar { Fill = fillImg, Value = valueText, Span = fillSpan };
        }

        Bar BuildExtraVitalRow(RectTransform root, string name, string caption, Color fillColor, Vector2 pos,
            out GameObject rowGo)
        {
            var size = new Vector2(Layout.VitalsWidth, Layout.VitalRowHeight);
            // rowGo hands the row's GameObject back to the caller alongside the Bar.
            var row = Node(root, name, TopLeft, pos, size);
            rowGo = row.gameObject;

            var frame = row.gameObject.AddComponent<Image>();
            frame.sprite = RanHudSkin.Plate;
            frame.type = Image.Type.Sliced;
            // The multiplier is the inverse of scale, with scale floored at 0.01 so zero never
            // divides: scale 2 gives 0.5, and scale 0 gives 100.
            frame.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            frame.color = new Color(1f, 1f, 1f, 0.9f);
            frame.raycastTarget = false;

            // The caption font is 62% of the row height, rounded; a 30-unit row gives 18.6,
            // rounded to 19.
            var captionText = Label(row, caption, Mathf.RoundToInt(Layout.VitalRowHeight * 0.62f), TextAnchor.MiddleLeft,
                Palette.Gold, new Vector2(8f, 0f), new Vector2(56f, Layout.VitalRowHeight),
                false, false, false, null, new Vector2(0f, 0.5f));
            captionText.fontStyle = FontStyle.Bold;
            Shadowed(captionText);

            // Puts the track's left edge at the same fraction of the row as the HP bar sits in the
            // PC vitals frame. With width 300, Hp.x 60 and Frame.x 240, the track starts 75 units
            // in.
            float trackL = Layout.VitalsWidth * (PcVitals.Hp.x / PcVitals.Frame.x);

            var track = new GameObject("Track", typeof(RectTransform), typeof(Image));
            track.transform.SetParent(row, false);
            var trackRt = track.GetComponent<RectTransform>();
            trackRt.anchorMin = Vector2.zero;
            trackRt.anchorMax = Vector2.one;
            // The track stretches over the row, inset by trackL on the left, 6 on the right and 4
            // at top and bottom.
            trackRt.offsetMin = new Vector2(Px(trackL), Px(4));
            trackRt.offsetMax = new Vector2(-Px(6), -Px(4));
            var trackImg = track.GetComponent<Image>();
            trackImg.color = Ep1Theme.BarTrack;
            trackImg.raycastTarget = false;

            var barGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            barGo.transform.SetParent(trackRt, false);
            var span = barGo.GetComponent<RectTransform>();
            span.anchorMin = Vector2.zero;
            span.anchorMax = Vector2.one;
            // The fill sits one unit inside the track on every side.
            span.offsetMin = new Vector2(Px(1), Px(1));
            span.offsetMax = new Vector2(-Px(1), -Px(1));
            var fill = barGo.GetComponent<Image>();
            var fillFrame = RanUiAtlas.SpriteFor("BASIC_INFO_VIEW_EXP_OVERIMAGE");
            // Uses the atlas sprite when it exists, and the "solid" skin sprite otherwise.
            fill.sprite = fillFrame != null ? fillFrame : RanHudSkin.Load("solid");
            // A left-to-right Filled image that starts at fillAmount 0, so the row shows empty
            // until its amount is set.
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = (int)Image.OriginHorizontal.Left;
            fill.color = fillColor;
            fill.fillAmount = 0f;
            fill.raycastTarget = false;

            // The value text font is 58% of the row height, and the text is right-aligned inside
            // the track.
            var value = Label(trackRt, string.Empty, Mathf.RoundToInt(Layout.VitalRowHeight * 0.58f), TextAnchor.MiddleRight,
                Color.white, Vector2.zero, Vector2.zero, true, false, false, null, null);
            value.fontStyle = FontStyle.Bold;
            Shadowed(value);

            // No Span is returned, because this row shows progress through Fill.fillAmount and not
            // by resizing.
            return new Bar { Fill = fill, Value = value };
        }

        void BuildNetworkReadouts(RectTransform root)
        {
            // A 600×40 container at the top-left, with each label placed at its own Layout
            // position.
            var net = Node(root, "NetReadouts", TopLeft, Vector2.zero, new Vector2(600f, 40f));
            pingText = Label(net, "109ms", 17, TextAnchor.MiddleLeft, Palette.PingGood,
                         Layout.PingPos, new Vector2(120f, 26f), TopLeft);
            Shadowed(pingText);
            HudReadoutFont(pingText);
            fpsText = Label(net, "60FPS", 17, TextAnchor.MiddleLeft, Color.white,
                         Layout.FpsPos, new Vector2(120f, 26f), TopLeft);
            Shadowed(fpsText);
            HudReadoutFont(fpsText);
            // The container goes to Isolate with WorldCanvasOrder, the same order the minimap
            // gets.
            Isolate(net, WorldCanvasOrder);
        }

        void BuildTopRight(RectTransform root)
        {
            clockText = Label(root, string.Empty, 17, TextAnchor.MiddleRight, Color.white,
                         Layout.ClockPos, Layout.ClockSize, TopRight);
            Shadowed(clockText);
            HudReadoutFont(clockText);
            // ClockArea exposes the clock label's rect outside the builder.
            ClockArea = clockText.rectTransform;

            coordText = Label(root, "0 / 0", 17, TextAnchor.MiddleRight, Color.white,
                         Layout.CoordPos, Layout.CoordSize, TopRight);
            Shadowed(coordText);
            HudReadoutFont(coordText);

            // The minimap root has a fully transparent Image with raycastTarget on, so its whole
            // area catches taps for the Button added below, even outside the round disc.
            var map = Node(root, "Minimap", TopRight, Layout.MinimapPos, Layout.MinimapSize);
            var pane = map.gameObject.AddComponent<Image>();
            pane.color = new Color(0f, 0f, 0f, 0f);
            pane.raycastTarget = true;
            MinimapArea = map;

            // The disc is anchored at the middle of the map's right edge. Its Mask clips the map
            // image and player mark to the circle sprite, and showMaskGraphic keeps the tinted
            // disc visible behind them.
            var disc = new GameObject("MapDisc", typeof(RectTransform), typeof(Image), typeof(Mask));
            disc.transform.SetParent(map, false);
            minimapDisc = disc.GetComponent<RectTransform>();
            minimapDisc.anchorMax = minimapDisc.anchorMin = new Vector2(1, 0.5f);
            minimapDisc.pivot = new Vector2(1, 0.5f);
            // The disc side is the smaller Layout dimension, scaled; a 200×160 minimap gives a
            // disc of Px(160).
            float discSize = Px(Mathf.Min(Layout.MinimapSize.x, Layout.MinimapSize.y));
            minimapDisc.sizeDelta = new Vector2(discSize, discSize);
            minimapDisc.anchoredPosition = Vector2.zero;
            var discImg = disc.GetComponent<Image>();
            discImg.sprite = RanHudSkin.CircleMask;
            discImg.color = Ep1Theme.A(Ep1Theme.Panel, 0.92f);
            discImg.raycastTarget = false;
            disc.GetComponent<Mask>().showMaskGraphic = true;

            var imgGo = new GameObject("MapImage", typeof(RectTransform), typeof(RawImage));
            imgGo.transform.SetParent(minimapDisc, false);
            MinimapImage = imgGo.GetComponent<RawImage>();
            var imgRt = MinimapImage.rectTransform;
            imgRt.anchorMin = Vector2.zero;
            imgRt.anchorMax = Vector2.one;
            imgRt.offsetMin = new Vector2(Px(4), Px(4));
            imgRt.offsetMax = new Vector2(-Px(4), -Px(4));
            MinimapImage.color = Ep1Theme.A(Ep1Theme.Panel, 0.9f);
            MinimapImage.raycastTarget = false;
            imgRt.offsetMax = imgRt.offsetMin = Vector2.zero;

            // The ring is parented to the map, not the disc, so the mask does not clip it. It is 6
            // units larger than the disc and moved 3 units right, so it overhangs the disc by 3 on
            // each side.
            var ringGo = new GameObject("MapRing", typeof(RectTransform), typeof(Image));
            ringGo.transform.SetParent(map, false);
            var ringRt = ringGo.GetComponent<RectTransform>();
            ringRt.anchorMin = ringRt.anchorMax = new Vector2(1, 0.5f);
            ringRt.pivot = new Vector2(1, 0.5f);
            ringRt.sizeDelta = new Vector2(discSize + Px(6), discSize + Px(6));
            ringRt.anchoredPosition = new Vector2(Px(3), 0f);
            var ring = ringGo.GetComponent<Image>();
            ring.sprite = MinimapRingSprite();
            ring.raycastTarget = false;

            var dotGo = new GameObject("PlayerMark", typeof(RectTransform), typeof(Image));
            dotGo.transform.SetParent(minimapDisc, false);
            MinimapPlayerDot = dotGo.GetComponent<RectTransform>();
            // The player mark is anchored at the disc's centre, inside the mask.
            MinimapPlayerDot.anchorMin = MinimapPlayerDot.anchorMax = new Vector2(0.5f, 0.5f);
            MinimapPlayerDot.sizeDelta = new Vector2(Px(14), Px(14));
            var dot = dotGo.GetComponent<Image>();
            dot.sprite = RanHudSkin.Arrow;
            dot.color = new Color(0.35f, 1.0f, 0.45f);
            dot.raycastTarget = false;
            // Adds a dark outline offset 1.1 units right and down.
            var dotOutline = dotGo.AddComponent<Outline>();
            dotOutline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            dotOutline.effectDistance = new Vector2(1.1f, -1.1f);

            // Transition None stops the map from tinting on press, and the null-conditional call
            // means a tap with no MinimapPressed subscriber does nothing.
            var btn = map.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() => MinimapPressed?.Invoke());

            // The zoom and channel buttons are created first, then ApplyMinimapView runs, and
            // Isolate is applied last.
            BuildMinimapZoomButtons(map);
            ApplyMinimapView();
            Isolate(map, WorldCanvasOrder);
        }

        void BuildMinimapZoomButtons(RectTransform map)
        {
            // Zoom out divides by MinimapZoomStep and zoom in multiplies, both through the
            // MinimapZoom property. With a step of 1.25 and a zoom of 2, out gives 1.6 and in
            // gives 2.5.
            MinimapZoomButton(map, "minimapzoomout", "-", new Vector2(4, -4)).Pressed += () => MinimapZoom = minimapZoom / MinimapZoomStep;
            MinimapZoomButton(map, "minimapzoomin", "+", new Vector2(54, -4)).Pressed += () => MinimapZoom = minimapZoom * MinimapZoomStep;
            BuildMinimapChannelButton(map);
        }

        void BuildMinimapChannelButton(RectTransform map)
        {
            // Stores the map rect for ToggleChannelDropdown, which does nothing until this has
            // run.
            minimapRect = map;
            const float buttonSize = 64f;
            const float buttonMargin = 4f;
            var go = new GameObject("Button_minimapchannel", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            go.transform.SetParent(map, false);
            var rt = go.GetComponent<RectTransform>();
            // A 64-unit square pinned to the map's bottom-right corner, 4 units in from each edge,
            // all scaled by Px.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(
                Px(-buttonMargin), Px(buttonMargin));
            rt.sizeDelta = new Vector2(Px(buttonSize), Px(buttonSize));
            var img = go.GetComponent<Image>();
            img.sprite = RanHudSkin.Button;
            img.color = new Color(1f, 1f, 1f, 0.85f);
            img.raycastTarget = true;
            // The label reads "CH" plus the channel number, never below 1, so ChannelNo 0 shows
            // "CH1". The font is 48 × 0.48 = 23.04, rounded to 23.
            channelButtonText = Label(rt, string.Format("CH{0}", Mathf.Max(1, GameSession.ChannelNo)), Mathf.RoundToInt(48f * 0.48f),
                TextAnchor.MiddleCenter, Color.white, Vector2.zero, Vector2.zero, true, false, false, null, null);
            channelButtonText.fontStyle = FontStyle.Bold;
            Shadowed(channelButtonText);

            var b = go.GetComponent<RanHudButton>();
            b.Id = "minimapchannel";
            b.Init(img, null, channelButtonText);
            // Registers the button under its id, replacing any earlier entry with the same key.
            buttons["minimapchannel"] = b;
            b.Pressed += ToggleChannelDropdown;
        }

        void ToggleChannelDropdown()
        {
            // A press while the dropdown is open closes it, so the button acts as a toggle.
            if (channelDropdown != null) { CloseChannelDropdown(); return; }
            // Without a stored minimap rect, or a RectTransform parent for it, the press does
            // nothing.
            if (minimapRect == null) return;
            var canvasRect = minimapRect.parent as RectTransform;
            if (canvasRect == null) return;
            // A full-screen blocker with alpha 0.001 is added as the last sibling so it draws on
            // top; a tap anywhere on it outside the panel closes the dropdown.
            var root = new GameObject("ChannelDropdown", typeof(RectTransform), typeof(Image), typeof(Button));
            root.transform.SetParent(canvasRect, false);
            root.transform.SetAsLastSibling();
            var rootRt = root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;
            var rootImg = root.GetComponent<Image>();
            rootImg.color = new Color(0, 0, 0, 0.001f);
            rootImg.raycastTarget = true;
            var rootBtn = root.GetComponent<Button>();
            rootBtn.transition = Selectable.Transition.None;
            rootBtn.onClick.AddListener(CloseChannelDropdown);
            channelDropdown = root;

            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[3]
            // is the minimap's bottom-right corner, converted into the canvas's local space.
            var corners = new Vector3[4];
            minimapRect.GetWorldCorners(corners);
            var bl = canvasRect.InverseTransformPoint(corners[3]);
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(root.transform, false);
            var prt = panel.GetComponent<RectTransform>();
            // Anchoring at the canvas pivot makes anchoredPosition match that local point. With a
            // top-right pivot, the 300×56 panel hangs 4 units below the minimap, right-aligned
            // with it.
            prt.anchorMin = prt.anchorMax = canvasRect.pivot;
            prt.pivot = new Vector2(1f, 1f);
            prt.anchoredPosition = new Vector2(bl.x, bl.y - Px(4));
            prt.sizeDelta = new Vector2(Px(300), Px(56));
            var img = panel.GetComponent<Image>();
            img.sprite = RanHudSkin.Plate;
            img.color = Ep1Theme.A(Ep1Theme.Panel, 0.96f);
            img.raycastTarget = true;
            var loading = Label(prt, Tr.T("กำลังโหลดรายการชาแนล..."), Mathf.RoundToInt(22f),
                TextAnchor.MiddleCenter, Ep1Theme.Light, Vector2.zero, Vector2.zero, true);

            // If RequestList returns false, the loading text is replaced at once with the second
            // translated message, and no list is filled.
            if (!RanChannelTransfer.RequestList(rows =>
            {
                // A response that arrives after the dropdown was closed or reopened finds a
                // different channelDropdown and is ignored, so it never touches destroyed objects.
                if (channelDropdown != root) return;
                Destroy(loading.gameObject);
                FillChannelDropdown(prt, rows);
            }))
                loading.text = Tr.T("ไม่ได้เชื่อมต่อเซิร์ฟเวอร์");
        }
    }
}
