/*
 * Builds and runs a full-map window. It has a fitted map image inside a clipping frame that can be
 * zoomed and dragged, and pins for gates, NPC services, zone names and monsters. It also shows
 * party and war markers, a rail of layer toggles, a monster list that can switch to a drop table,
 * and a detail card for a tapped pin. The HUD calls SetMap when the map changes, which loads the
 * marks sheet, rebuilds pins and the monster list, and resets the view; SetMapTexture,
 * SetPlayerUv, SetPlayerFacing, SetPartyUvs, SetWarUvs and SetCoords then keep it current. Every
 * marker is a child of one pan rect placed in unzoomed units, so ApplyView only has to scale and
 * offset that rect and counter-scale the markers. The shared state is the shown layer mask,
 * soloCrowId and dropCrowId, and each change to them is followed by RefreshChips, RefreshRows and
 * RefreshPins so the visuals match.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// แผนที่ขนาดใหญ่ — ภาพแผนที่ทั้งแมพ ซูม/ลาก ได้ พร้อมหมุดบอก "ที่ไหนเข้ายังไง"
    /// เหมือนแบบเกม RO / Lineage: จุดวาป, NPC, ร้าน, ไอคอนบริการ, มอนสเตอร์
    /// </summary>
    public sealed class RanLargeMapWindow : RanAtlasWindow
    {
        /// <summary>
        /// One marker on the map. Rect is a child of pan, positioned from Uv in unzoomed units, and
        /// Layer decides which chip shows it. CrowId is 0 for gate and zone-name pins and the crow
        /// id otherwise; it drives the monster filter and the Drops button. Title and Body fill the
        /// detail card.
        /// </summary>
        private sealed class Pin
        {
            public RectTransform Rect;
            /// <summary>
            /// Dot is null for zone-name pins, and ShowCard relies on that to colour the card title
            /// with ZoneColour.
            /// </summary>
            public Image Dot;
            public Text Label;
            /// <summary>
            /// Normalised map position, 0..1 on both axes with v growing downward (see UvToPan). It
            /// is kept so that pins can be re-placed when the texture size changes.
            /// </summary>
            public Vector2 Uv;
            public Layer Layer;
            public int CrowId;
            public string Title;
            public string Body;
            /// <summary>หมุดนี้ต้องนิ่ง ไม่ขยายตามภาพ</summary>
            public bool CounterScale;
        }

        // Layer ที่ต้องเลือกได้พร้อมกันหลายอัน — ใช้เป็น bit flag
        [Flags]
        private enum Layer
        {
            /// <summary>
            /// Each value is a single bit, so any mix can be held in `shown` and tested with
            /// `(shown &amp; layer) != 0`. Party has no Pin of its own; it only gates SetPartyUvs.
            /// </summary>
            None  = 0,
            Gate  = 1 << 0,
            Npc   = 1 << 1,
            Shop  = 1 << 2,
            Storage = 1 << 3,
            Bus   = 1 << 4,
            Quest = 1 << 5,
            Place = 1 << 6,
            Mob   = 1 << 7,
            Party = 1 << 8,
        }

        // ===== พิกัดวางจากมุมบนซ้ายของหน้าต่าง ==============================
        private static class Design
        {
            /// <summary>
            /// Width 800 is Pad 10 + MapW 546 + Pad 10 + RailW 224 + Pad 10. Height 470 is Pad 10 +
            /// MapH 420 + a 4 gap + BarH 26 + Pad 10. Changing one value means rebalancing these
            /// sums.
            /// </summary>
            public const float Width  = 800f;
            public const float Height = 470f;

            public const float Pad    = 10f;
            public const float RailW  = 224f;
            public const float BarH   = 26f;
            public const float MapW   = 546f;
            public const float MapH   = 420f;

            /// <summary>
            /// 566 = Pad + MapW + Pad, so the rail starts one pad to the right of the map frame.
            /// </summary>
            public const float RailX  = 566f;

            /// <summary>
            /// Chip grid for BuildRail: two columns of ChipW with ChipGap between them, and rows
            /// spaced ChipH + 4 apart.
            /// </summary>
            public const float ChipW  = 108f;
            public const float ChipH  = 30f;
            public const float ChipGap = 4f;

            /// <summary>
            /// Top of the scrolling list inside the rail. It sits below the chip grid (the last row
            /// ends at 192), the divider at 200 and the list header.
            /// </summary>
            public const float ListTop = 230f;
        }

        /// <summary>
        /// Zoom is a plain scale factor on pan: 1 shows the whole fitted image and 6 is the
        /// ceiling. Each button press multiplies or divides by 1.5, so the steps are 1 → 1.5 → 2.25
        /// → 3.375 → 5.0625 → 6, the last one clamped.
        /// </summary>
        private const float MinZoom = 1f;
        private const float MaxZoom = 6f;
        private const float ZoomStep = 1.5f;

        /// <summary>
        /// Title follows mapTitle, which starts as the generic translated caption and is replaced
        /// by the resolved map name in SetMap.
        /// </summary>
        protected override string Title => mapTitle;
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.94f;
        protected override float MaxScreenFraction => 0.97f;
        protected override bool IsDraggable => false;

        /// <summary>
        /// Raised with a normalised map UV, in the same convention as Pin.Uv. It fires when an
        /// empty spot is tapped or the card's walk button is pressed; subscribers decide what to do
        /// with it.
        /// </summary>
        public event Action<Vector2> MapClicked;

        /// <summary>
        /// Layers visible at start are gates, quests, zone names and party. Mob starts off, so the
        /// possibly large set of monster pins is only built once EnsureMobPins is asked for it.
        /// </summary>
        private Layer shown = Layer.Gate | Layer.Quest | Layer.Place | Layer.Party;
        private string mapTitle = Tr.T("แผนที่");
        /// <summary>
        /// -1 means no map yet, so the first SetMap with any other id takes the full rebuild path
        /// instead of the same-map early return.
        /// </summary>
        private int mapId = -1;

        // ===== สเตจ / เลเยอร์ ================================================
        private RanMapMarks.Sheet sheet;
        /// <summary>
        /// stage fills the clipping frame and receives input. pan is its child holding the map
        /// image and every marker, and it is the only rect that zoom and panOffset move.
        /// </summary>
        private RectTransform stage;
        private RectTransform pan;
        private RawImage mapImage;
        /// <summary>
        /// Size of pan at zoom 1, fitted by SetMapTexture. It stays zero until a texture arrives,
        /// which is why PanToUv guards its divisions.
        /// </summary>
        private Vector2 baseSize;
        private float zoom = 1f;
        /// <summary>
        /// pan's anchoredPosition relative to the stage centre, in stage units. ApplyView clamps it
        /// together with zoom before applying either.
        /// </summary>
        private Vector2 panOffset;

        /// <summary>
        /// Every gate, NPC, zone and (once built) monster pin of the current map. BuildPins
        /// destroys and clears it on each map change.
        /// </summary>
        private readonly List<Pin> pins = new List<Pin>();
        private RectTransform playerDot;
        /// <summary>
        /// partyDots is a pool that grows on demand and never shrinks; surplus entries are hidden
        /// rather than destroyed. warMarks follows the same pattern.
        /// </summary>
        private readonly List<(RectTransform Rect, Image Dot)> partyDots = new List<(RectTransform, Image)>();
        private Text coordText;
        private Text hintText;

        // ===== การ์ดรายละเอียด ====================================================
        private RectTransform card;
        private Text cardTitle;
        private Text cardBody;
        private RanHudButton cardGo;
        private RanHudButton cardDrops;
        /// <summary>
        /// The card remembers the pin it shows in cardUv and cardCrowId, and its Go and Drops
        /// buttons read these when pressed.
        /// </summary>
        private Vector2 cardUv;
        private int cardCrowId;

        // ===== รายชื่อมอนสเตอร์ =====================================================
        private RectTransform listContent;
        /// <summary>
        /// listContent and dropContent are two scroll lists occupying the same rect; listPanel and
        /// dropPanel are switched so that only one is active at a time.
        /// </summary>
        private RectTransform dropContent;
        private RectTransform listPanel;
        private RectTransform dropPanel;
        private Text listHead;
        private RanHudButton headBack;
        /// <summary>
        /// dropCrowId is non-zero while the drop list is open. soloCrowId is non-zero while one
        /// monster is singled out on the map and in the list. CloseDrops clears only the first, so
        /// leaving the drop view keeps the filter.
        /// </summary>
        private int dropCrowId;
        private int soloCrowId;
        /// <summary>
        /// One entry per monster row, pairing the crow id with the row background so RefreshRows
        /// can recolour the selected row.
        /// </summary>
        private readonly List<(int CrowId, Image Row)> rows = new List<(int, Image)>();

        // ===== ป้ายสงคราม ============================================
        private readonly List<(RectTransform Rect, Image Dot)> warMarks = new List<(RectTransform, Image)>();

        // ===== สี ==========================================================
        private static readonly Color Ink        = Ep1Theme.Light;
        private static readonly Color InkDim     = Ep1Theme.Muted;

        /// <summary>
        /// ChipOn and ChipOff also colour the selected and unselected monster rows, the drop rows,
        /// the Go button (on) and the Drops button (off).
        /// </summary>
        private static readonly Color Panel      = Ep1Theme.A(Ep1Theme.Panel, 0.92f);
        private static readonly Color PanelSoft  = Ep1Theme.A(Ep1Theme.Raised, 0.9f);
        private static readonly Color ChipOn     = Ep1Theme.A(Ep1Theme.Copper, 0.95f);
        private static readonly Color ChipOff    = Ep1Theme.A(Ep1Theme.Raised, 0.9f);

        // สีประจำประเภทหมุด
        private static readonly Color GateColour = new Color(0.25f, 0.85f, 1f);
        private static readonly Color NpcColour  = new Color(0.92f, 0.92f, 0.96f);
        private static readonly Color ShopColour = new Color(0.35f, 0.86f, 0.45f);
        private static readonly Color StoreColour = new Color(0.45f, 0.62f, 1f);
        private static readonly Color BusColour  = new Color(1f, 0.68f, 0.24f);
        private static readonly Color QuestColour= new Color(1f, 0.85f, 0.25f);
        private static readonly Color MobColour  = new Color(0.93f, 0.36f, 0.33f);
        private static readonly Color ZoneColour = new Color(1f, 0.93f, 0.72f);
        private static readonly Color PlayerCol  = new Color(0.35f, 1f, 0.45f);
        private static readonly Color MasterCol  = new Color(1f, 0.55f, 0.15f);
        private static readonly Color MateCol    = new Color(0.68f, 1f, 0.18f);

        // ==================================================================
        // สร้าง
        // ==================================================================

        protected override void BuildContent()
        {
            // Order matters: BuildCard looks up the MapFrame that BuildStage creates, and the card
            // is added after the stage so it draws above it. ApplyView runs last with baseSize
            // still zero, only to set the zoom scale and counter-scale before any map arrives.
            BuildStage();
            BuildBottomBar();
            BuildRail();
            BuildCard();
            ApplyView();
        }

        /// <summary>
        /// กรอบแผนที่ + สเตจที่ซูม/ลากได้ — หน้าต่างตรึงขนาดไว้ เลยเลื่อนภาพภายในกรอบแทน
        /// โดยกรอบคอยตัดภาพที่ล้นออก
        /// </summary>
        private void BuildStage()
        {
            // The frame is placed at (Pad, Pad) with size MapW × MapH. Its RectMask2D clips the
            // zoomed pan, so nothing draws outside the map area.
            RectTransform frame = Place(Body, "MapFrame",
                new Vector4(Design.Pad, Design.Pad, Design.MapW, Design.MapH));
            Image frameImage = frame.gameObject.AddComponent<Image>();
            frameImage.color = Ep1Theme.Deep;
            frameImage.raycastTarget = true;
            frame.gameObject.AddComponent<RectMask2D>();

            // Stage stretches over the whole frame with a centred pivot, so pan's anchoredPosition
            // (panOffset) is measured from the frame centre.
            GameObject stageObject = new GameObject("Stage", typeof(RectTransform), typeof(Image));
            stageObject.transform.SetParent(frame, false);
            stage = stageObject.GetComponent<RectTransform>();
            stage.anchorMin = Vector2.zero;
            stage.anchorMax = Vector2.one;
            stage.offsetMin = Vector2.zero;
            stage.offsetMax = Vector2.zero;
            stage.pivot = new Vector2(0.5f, 0.5f);

            Image stageImage = stageObject.GetComponent<Image>();
            // Fully transparent but still a raycast target, so taps and drags anywhere in the
            // frame reach the gesture handler, even where a narrow map image leaves empty space.
            stageImage.color = new Color(0f, 0f, 0f, 0f);
            stageImage.raycastTarget = true;

            // MapClickHandler splits input into taps, which go to HandleTap, and drag deltas,
            // which go to HandleDrag; TapSlop is given in UI-scaled units.
            MapClickHandler gesture = stageObject.AddComponent<MapClickHandler>();
            gesture.TapSlop = 12f * Scale;
            gesture.OnClick = HandleTap;
            gesture.OnDragDelta = HandleDrag;

            // Pan carries the map's RawImage and is the parent of every marker, so scaling it
            // zooms the image and the markers together.
            GameObject panObject = new GameObject("Pan", typeof(RectTransform), typeof(Canvas), typeof(RawImage));
            panObject.transform.SetParent(stage, false);
            pan = panObject.GetComponent<RectTransform>();
            pan.anchorMin = pan.anchorMax = pan.pivot = new Vector2(0.5f, 0.5f);
            Canvas overrideCanvas = panObject.GetComponent<Canvas>();
            overrideCanvas.overrideSorting = false;
            mapImage = panObject.GetComponent<RawImage>();
            mapImage.color = Ep1Theme.A(Ep1Theme.Panel, 0.9f);
            // Not a raycast target, so pointer events fall through to the stage's handler instead
            // of stopping on the image.
            mapImage.raycastTarget = false;

            // Player arrow, 15 units at Scale 1. SetPartyUvs and SetWarUvs move it to the last
            // sibling after adding marks, so it draws above them.
            GameObject dotObject = new GameObject("PlayerMark", typeof(RectTransform), typeof(Image));
            dotObject.transform.SetParent(pan, false);
            playerDot = dotObject.GetComponent<RectTransform>();
            playerDot.anchorMin = playerDot.anchorMax = playerDot.pivot = new Vector2(0.5f, 0.5f);
            playerDot.sizeDelta = new Vector2(15f * Scale, 15f * Scale);
            Image dot = dotObject.GetComponent<Image>();
            dot.sprite = RanHudSkin.Arrow;
            dot.color = PlayerCol;
            dot.raycastTarget = false;
            Outline arrowOutline = dotObject.AddComponent<Outline>();
            arrowOutline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            arrowOutline.effectDistance = new Vector2(1.2f, -1.2f);

            BuildZoomButtons(frame);
        }

        /// <summary>ปุ่มซูม — ซูมไปหาจุด "กลางกรอบแผนที่"</summary>
        private void BuildZoomButtons(RectTransform frame)
        {
            // The + and − buttons zoom around the stage centre, so the point in the middle of the
            // frame stays put. Offsets are measured from the frame's bottom-right corner and
            // stacked 46 units apart (40 high plus a 6 gap).
            RoundButton(frame, "zoomin", "+", new Vector2(-10f, 10f),
                () => ZoomBy(ZoomStep, StageCentreScreen()));
            RoundButton(frame, "zoomout", "−", new Vector2(-10f, 56f),
                () => ZoomBy(1f / ZoomStep, StageCentreScreen()));
            RoundButton(frame, "recentre", "◉", new Vector2(-10f, 102f), CentreOnPlayer);
        }

        /// <summary>
        /// Anchored and pivoted at the parent's bottom-right, so fromBottomRight (-10, 10) puts the
        /// button's corner 10 units left of and 10 units above that corner. Both values are
        /// multiplied by Scale.
        /// </summary>
        private void RoundButton(RectTransform parent, string id, string glyph, Vector2 fromBottomRight, Action onPress)
        {
            GameObject btnObject = new GameObject(id, typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            btnObject.transform.SetParent(parent, false);
            RectTransform rect = btnObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.sizeDelta = new Vector2(40f * Scale, 40f * Scale);
            rect.anchoredPosition = new Vector2(fromBottomRight.x * Scale, fromBottomRight.y * Scale);

            Image image = btnObject.GetComponent<Image>();
            image.sprite = RanHudSkin.Button;
            image.color = new Color(1f, 1f, 1f, 0.92f);
            image.raycastTarget = true;

            // TextAt places the glyph in a 40-unit design rect, and it is then stretched over the
            // whole button so it stays centred whatever the button's final size.
            Text text = TextAt(rect, "L", new Vector4(0, 0, 40f, 40f), glyph, TextAnchor.MiddleCenter,
                Color.white);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = Vector2.zero;
            text.rectTransform.offsetMax = Vector2.zero;
            // Font sizes here and below are the design size times Scale, rounded, and never below
            // MinFont.
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(20f * Scale));
            text.fontStyle = FontStyle.Bold;

            RanHudButton button = btnObject.GetComponent<RanHudButton>();
            button.Id = id;
            button.Init(image, null, text);
            button.Released += onPress;
        }

        private void BuildBottomBar()
        {
            // Sits 4 units under the map frame (y = Pad + MapH + 4 = 434) and spans the map width.
            RectTransform bar = Place(Body, "Bar",
                new Vector4(Design.Pad, Design.Pad + Design.MapH + 4f, Design.MapW, Design.BarH));
            Image barImage = bar.gameObject.AddComponent<Image>();
            barImage.color = PanelSoft;
            barImage.raycastTarget = false;

            // Shows the last values passed to SetCoords and starts as 0 / 0.
            coordText = TextAt(bar, "Coord", new Vector4(10f, 0f, 130f, Design.BarH),
                "0 / 0", TextAnchor.MiddleLeft, Ink);
            coordText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            coordText.fontStyle = FontStyle.Bold;

            // The hint occupies x 150 to 536, right-aligned, leaving the left 150 units for the
            // coordinates.
            hintText = TextAt(bar, "Hint", new Vector4(150f, 0f, Design.MapW - 160f, Design.BarH),
                Tr.T("ลากเพื่อเลื่อน • สองนิ้วซูม • แตะจุดเพื่อดูรายละเอียด"),
                TextAnchor.MiddleRight, InkDim);
            hintText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
        }

        /// <summary>ปุ่มเปิด/ปิดหมุดแต่ละชนิด + รายชื่อมอนสเตอร์ เหมือนรายการมอนสเตอร์ใน RO</summary>
        private void BuildRail()
        {
            // Full-height column to the right of the map: y starts at Pad and the height is Height
            // − 2·Pad = 450.
            RectTransform rail = Place(Body, "Rail",
                new Vector4(Design.RailX, Design.Pad, Design.RailW, Design.Height - Design.Pad * 2f));
            Image railImage = rail.gameObject.AddComponent<Image>();
            railImage.color = Panel;
            railImage.raycastTarget = true;

            Text railHead = TextAt(rail, "Head", new Vector4(10f, 2f, Design.RailW - 20f, 20f),
                Tr.T("แสดงบนแผนที่"), TextAnchor.MiddleLeft, InkDim);
            railHead.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            railHead.fontStyle = FontStyle.Bold;

            (Layer Flag, string Caption)[] layers =
            {
                (Layer.Gate, Tr.T("จุดวาป")), (Layer.Place, Tr.T("ชื่อพื้นที่")), (Layer.Npc, "NPC"),
                (Layer.Mob, Tr.T("มอนสเตอร์")), (Layer.Shop, Tr.T("ร้านค้า")), (Layer.Storage, Tr.T("ล็อกเกอร์")),
                (Layer.Bus, Tr.T("ป้ายรถเมล์")), (Layer.Quest, Tr.T("เควส")), (Layer.Party, Tr.T("ปาร์ตี้")),
            };
            // Lays out the nine chips two per row in array order. i % 2 picks the column (x 8 or
            // 120) and i / 2 the row (y 26, 60, 94, 128, 162). Reordering the array moves chips on
            // screen but not their behaviour.
            for (int i = 0; i < layers.Length; i++)
            {
                float x = 8f + (i % 2) * (Design.ChipW + Design.ChipGap);
                float y = 26f + (i / 2) * (Design.ChipH + 4f);
                BuildChip(rail, layers[i].Flag, layers[i].Caption, new Vector4(x, y, Design.ChipW, Design.ChipH));
            }

            // Vertical position of the divider; the list header sits 4 units below it, at 204.
            float listY = 200f;
            Image rule = Place(rail, "Rule", new Vector4(8f, listY, Design.RailW - 16f, 1f))
                .gameObject.AddComponent<Image>();
            rule.color = new Color(1f, 1f, 1f, 0.12f);
            rule.raycastTarget = false;

            // หัวรายชื่อ — ตอนดูของดรอป กดที่หัวเพื่อกลับ
            RectTransform headRect = Place(rail, "ListHead",
                new Vector4(6f, listY + 4f, Design.RailW - 12f, 22f));
            // Transparent but raycast-enabled so the header's button receives taps.
            Image headImage = headRect.gameObject.AddComponent<Image>();
            headImage.color = new Color(0f, 0f, 0f, 0f);
            headImage.raycastTarget = true;

            listHead = TextAt(headRect, "T", new Vector4(4f, 0f, Design.RailW - 20f, 22f),
                Tr.T("มอนสเตอร์ในแมพ"), TextAnchor.MiddleLeft, InkDim);
            listHead.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            listHead.fontStyle = FontStyle.Bold;
            // The header doubles as a back button. It is disabled while the monster list is
            // showing; ShowDrops enables it, and releasing it runs CloseDrops.
            headBack = headRect.gameObject.AddComponent<RanHudButton>();
            headBack.Id = "map_back";
            headBack.Init(headImage, null, listHead);
            headBack.Released += CloseDrops;
            headBack.enabled = false;

            // Both lists share one rect: x 6, y ListTop 230, width 212, and height 470 − 20 − 230
            // − 6 = 214.
            Vector4 listWin = new Vector4(6f, Design.ListTop, Design.RailW - 12f,
                Design.Height - Design.Pad * 2f - Design.ListTop - 6f);
            listContent = BuildScrollList(rail, "List", listWin, out listPanel);
            // The drop list starts hidden; ShowDrops and CloseDrops swap the two panels.
            dropContent = BuildScrollList(rail, "Drops", listWin, out dropPanel);
            dropPanel.gameObject.SetActive(false);
        }

        /// <summary>สร้างพื้นที่เลื่อนรายการ — คุมความสูงเนื้อหาเอง แล้วให้ ScrollRect เลื่อน</summary>
        private RectTransform BuildScrollList(RectTransform parent, string name, Vector4 win, out RectTransform viewport)
        {
            // The viewport clips through RectMask2D. The content is top-anchored, and its height
            // is driven by VerticalLayoutGroup plus ContentSizeFitter, so rows only need a
            // LayoutElement preferredHeight and the ScrollRect scrolls whatever overflows.
            viewport = Place(parent, name, win);
            Image background = viewport.gameObject.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.28f);
            background.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();

            GameObject contentObject = new GameObject("Content", typeof(RectTransform));
            contentObject.transform.SetParent(viewport, false);
            RectTransform content = contentObject.GetComponent<RectTransform>();
            // Anchored across the top with a top pivot, so the content grows downward as rows are
            // added.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;

            VerticalLayoutGroup group = contentObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 2f * Scale;
            group.padding = new RectOffset(3, 3, 3, 3);
            // Row widths are forced to the list width, while heights come from each row's
            // preferred height without stretching.
            group.childControlWidth = true;
            group.childForceExpandWidth = true;
            group.childControlHeight = true;
            group.childForceExpandHeight = false;
            ContentSizeFitter fitter = contentObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Vertical-only, clamped scrolling: the list stops at its ends instead of bouncing
            // past them.
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            // ให้ลากเลื่อนได้จากพื้นหลังของรายการด้วย
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            // แถบลาก — บอกชัดว่าเลื่อนดูรายการเพิ่มได้
            GameObject barObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            // A thin bar along the viewport's right edge, about 6 units wide at Scale 1 (from
            // −8·Scale to −2), inset 2 units top and bottom.
            barObject.transform.SetParent(viewport, false);
            RectTransform barRect = barObject.transform as RectTransform;
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.offsetMin = new Vector2(-8f * Scale, 2f);
            barRect.offsetMax = new Vector2(-2f, -2f);
            Image barTrack = barObject.GetComponent<Image>();
            barTrack.color = new Color(1f, 1f, 1f, 0.08f);

            GameObject areaObject = new GameObject("Sliding Area", typeof(RectTransform));
            areaObject.transform.SetParent(barRect, false);
            RectTransform area = areaObject.transform as RectTransform;
            area.anchorMin = Vector2.zero;
            area.anchorMax = Vector2.one;
            area.offsetMin = area.offsetMax = Vector2.zero;

            GameObject handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleObject.transform.SetParent(area, false);
            RectTransform handle = handleObject.transform as RectTransform;
            handle.offsetMin = handle.offsetMax = Vector2.zero;
            handleObject.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.35f);

            // BottomToTop makes the top of the track match the top of the list. AutoHide hides the
            // bar when the content fits the viewport.
            Scrollbar bar = barObject.GetComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handle;
            bar.targetGraphic = handleObject.GetComponent<Image>();
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            return content;
        }

        /// <summary>
        /// Creates one toggle chip for a layer. Its first colour reflects the starting `shown`
        /// mask, and it is recorded in `chips` so RefreshChips can recolour it later.
        /// </summary>
        private void BuildChip(RectTransform rail, Layer layer, string caption, Vector4 win)
        {
            RectTransform chip = Place(rail, "chip_" + layer, win);
            RectTransform chipRect = chip;
            Image chipImage = chip.gameObject.AddComponent<Image>();
            chipImage.sprite = RanHudSkin.RectButton;
            chipImage.type = Image.Type.Sliced;
            // The multiplier is the inverse of Scale, so a larger Scale draws proportionally
            // thicker sliced borders; Scale 2 gives 0.5. Max(0.01) prevents division by zero.
            chipImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            chipImage.color = (shown & layer) != 0 ? ChipOn : ChipOff;
            chipImage.raycastTarget = true;

            Text caption_ = TextAt(chipRect, "L", new Vector4(0, 0, win.z, win.w), caption,
                TextAnchor.MiddleCenter, Ink);
            caption_.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            caption_.fontStyle = FontStyle.Bold;

            RanHudButton button = chip.gameObject.AddComponent<RanHudButton>();
            button.Id = "chip_" + layer;
            button.Init(chipImage, null, caption_);
            button.Released += () =>
            {
                // XOR flips only this chip's bit. For example, the starting mask 353
                // (Gate|Quest|Place|Party) becomes 481 when Mob (128) is pressed, and returns to
                // 353 on the next press.
                shown = shown ^ layer;
                // Mob pins are built the first time the layer turns on; turning it off afterwards
                // only hides them through RefreshPins.
                if (layer == Layer.Mob && (shown & Layer.Mob) != 0)
                {
                    // หมุดมอนสเตอร์สร้างตอนเปิดสวิตช์ครั้งแรก
                    EnsureMobPins();
                }
                // Chip colours and pin visibility are both derived from `shown`, so both refreshes
                // follow every toggle.
                RefreshChips();
                RefreshPins();
            };
            chips.Add((layer, chipImage, caption_));
        }

        /// <summary>
        /// Recolours every chip, background and caption, from the current `shown` mask; the monster
        /// row handler also calls it when it forces the Mob layer on.
        /// </summary>
        private void RefreshChips()
        {
            foreach ((Layer layer, Image image, Text caption) in chips)
            {
                bool on = (shown & layer) != 0;
                image.color = on ? ChipOn : ChipOff;
                caption.color = on ? Ink : InkDim;
            }
        }

        private readonly List<(Layer Flag, Image Image, Text Caption)> chips = new List<(Layer, Image, Text)>();

        private void BuildCard()
        {
            // Finds MapFrame by name, so BuildStage must already have run. The card is a child of
            // the frame and appears over the map.
            RectTransform frame = Body.Find("MapFrame") as RectTransform;
            // At x 10, y 346 and 392 × 64, the card ends at y 410 inside the 420-high frame and at
            // x 402, clear of the zoom buttons at the frame's right edge.
            card = Place(frame, "Card", new Vector4(Design.Pad, 346f, 392f, 64f));
            card.anchorMin = card.anchorMax = new Vector2(0f, 1f);
            Image cardImage = card.gameObject.AddComponent<Image>();
            cardImage.sprite = RanHudSkin.RectButton;
            cardImage.type = Image.Type.Sliced;
            cardImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            cardImage.color = Ep1Theme.A(Ep1Theme.Panel, 0.96f);
            cardImage.raycastTarget = true;

            cardTitle = TextAt(card, "T", new Vector4(12f, 6f, 220f, 22f), string.Empty,
                TextAnchor.MiddleLeft, Ink);
            cardTitle.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale));
            cardTitle.fontStyle = FontStyle.Bold;

            cardBody = TextAt(card, "B", new Vector4(12f, 30f, 220f, 20f), string.Empty,
                TextAnchor.MiddleLeft, InkDim);
            cardBody.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            // Drops only acts for monster pins. ShowCard sets cardCrowId to 0 for any other pin
            // and hides this button, and the check here enforces the same rule.
            cardDrops = CardButton("map_drops", Tr.T("ดรอป"), 246f, () =>
            {
                if (cardCrowId != 0)
                {
                    ShowDrops(cardCrowId, cardTitle.text);
                }
            });

            // The Go button sits at x 318, right of Drops at 246 (66 wide plus a 6 gap), and uses
            // the highlighted colour.
            RectTransform goRect = Place(card, "go", new Vector4(318f, 14f, 66f, 36f));
            Image goImage = goRect.gameObject.AddComponent<Image>();
            goImage.sprite = RanHudSkin.RectButton;
            goImage.type = Image.Type.Sliced;
            goImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            goImage.color = ChipOn;
            Text goText = TextAt(goRect, "L", new Vector4(0, 0, 66f, 36f), Tr.T("เดินไป"),
                TextAnchor.MiddleCenter, Color.white);
            goText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            goText.fontStyle = FontStyle.Bold;

            cardGo = goRect.gameObject.AddComponent<RanHudButton>();
            cardGo.Id = "map_go";
            cardGo.Init(goImage, null, goText);
            // Walk-to reports the stored pin UV, not the tap position, and then closes the card.
            cardGo.Released += () =>
            {
                MapClicked?.Invoke(cardUv);
                HideCard();
            };
            // Hidden until ShowCard fills and shows it.
            card.gameObject.SetActive(false);
        }

        /// <summary>ปุ่มของการ์ดรายละเอียด</summary>
        private RanHudButton CardButton(string id, string caption, float x, Action onPress)
        {
            // Builds a 66 × 36 button on the card at the given x and y 14, styled like an
            // unselected chip.
            RectTransform btn = Place(card, id, new Vector4(x, 14f, 66f, 36f));
            Image image = btn.gameObject.AddComponent<Image>();
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            image.color = ChipOff;
            Text text = TextAt(btn, "L", new Vector4(0, 0, 66f, 36f), caption, TextAnchor.MiddleCenter, Ink);
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.fontStyle = FontStyle.Bold;

            RanHudButton rhb = btn.gameObject.AddComponent<RanHudButton>();
            rhb.Id = id;
            rhb.Init(image, null, text);
            rhb.Released += onPress;
            return rhb;
        }

        // ==================================================================
        // API ให้ HUD เรียก
        // ==================================================================

        /// <summary>เปลี่ยนแมพ — ภาพเป็น async อาจมาทีหลังได้ SetMapTexture</summary>
        public void SetMap(int newMapId, Texture2D texture)
        {
            // The texture is applied on every call, so the same map id can be sent again once its
            // image finishes loading. Everything after the early return runs only when the id
            // changes; otherwise zoom, pins and lists are left as they are.
            SetMapTexture(texture);
            if (newMapId == mapId)
            {
                return;
            }

            // Title and sheet must be set before BuildPins and BuildMonsterList, because both read
            // sheet and mapId.
            mapId = newMapId;
            mapTitle = RanMapNames.Resolve(newMapId);
            SetTitle(mapTitle);
            sheet = RanMapMarks.ForMap(newMapId);

            // The monster filter and the drops view belong to the old map, so they are cleared
            // before pins and rows are rebuilt.
            soloCrowId = 0;
            CloseDrops();
            BuildPins();
            // BuildPins resets mobPinsBuilt, so if the Mob layer is already on, the monster pins
            // are rebuilt here for the new map.
            if ((shown & Layer.Mob) != 0)
            {
                EnsureMobPins();
            }
            // New pins are created active, so RefreshPins must run to apply the layer mask to
            // them.
            RefreshPins();
            BuildMonsterList();
            RefreshRows();

            // Each new map starts fully zoomed out and centred, with any open card closed.
            zoom = 1f;
            panOffset = Vector2.zero;
            HideCard();
            ApplyView();
        }

        /// <summary>เปลี่ยนเฉพาะภาพ แล้วปรับขนาดให้พอดีกรอบ</summary>
        public void SetMapTexture(Texture2D texture)
        {
            // Returns before BuildStage has created the image, so the HUD can call this early
            // without effect.
            if (mapImage == null)
            {
                return;
            }

            mapImage.texture = texture;
            // A white tint shows the texture unchanged; without a texture the image falls back to
            // a tinted panel colour.
            mapImage.color = texture != null ? Color.white : Ep1Theme.A(Ep1Theme.Panel, 0.9f);

            Vector2 viewport = new Vector2(Design.MapW * Scale, Design.MapH * Scale);
            // aspect is width / height, falling back to 1 for a missing texture or zero height.
            float aspect = texture != null && texture.height > 0 ? (float)texture.width / texture.height : 1f;
            // ฟิตกรอบ ไม่ตัดภาพ — ฝั่งที่ภาพแคบกว่าจะเห็นว่างตรงมุม แต่ไม่หล่นตำแหน่ง
            float scale = Mathf.Min(viewport.x / aspect, viewport.y);
            // The fitted height is the smaller of the frame height and the height a full-width
            // image would need. At Scale 1 (a 546 × 420 frame), a 1024 × 1024 texture gives
            // min(546, 420) = 420, so 420 × 420. A 2048 × 1024 texture gives min(273, 420) = 273,
            // so 546 × 273.
            baseSize = new Vector2(scale * aspect, scale);
            if (pan != null)
            {
                pan.sizeDelta = baseSize;
            }
            // Pins store their UV, so they are re-placed for the new baseSize. The player arrow
            // and the party and war marks are not moved here; they keep their old positions until
            // their next Set call.
            foreach (Pin pin in pins)
            {
                if (pin.Rect != null)
                {
                    pin.Rect.anchoredPosition = UvToPan(pin.Uv);
                }
            }
        }

        /// <summary>สร้างหมุดวาป, NPC และชื่อพื้นที่ของแมพนี้</summary>
        private void BuildPins()
        {
            // Unity defers Destroy to the end of the frame, but the list is cleared immediately,
            // so nothing here touches the old pins again.
            foreach (Pin old in pins)
            {
                if (old.Rect != null)
                {
                    Destroy(old.Rect.gameObject);
                }
            }
            pins.Clear();
            // The mob pins went with the list, so EnsureMobPins must be allowed to build them
            // again.
            mobPinsBuilt = false;

            // Gate pins come from the gate table, not the marks sheet, so they are added even when
            // the map has no sheet.
            AddGatePins();

            if (sheet == null)
            {
                return;
            }

            foreach (RanMapMarks.Mark mark in sheet.Marks)
            {
                // Marks hold 2D world positions whose y is the world z axis, and they are
                // converted to minimap UV. Marks that fail the conversion are skipped.
                if (!RanMapAxis.TryMinimapUv(mapId,
                        new Vector3(mark.World.x, 0f, mark.World.y), out Vector2 uv))
                {
                    continue;
                }
                RanMapMarks.Crow crow = mark.Crow;
                // Only NPC and zone-name marks become pins in this loop; other kinds get no pin
                // here.
                switch (crow.Kind)
                {
                    case RanMapMarks.Kind.Npc:
                        AddNpcPin(uv, crow);
                        break;
                    case RanMapMarks.Kind.Mob:
                        // หมุดมอนสเตอร์มีจำนวนมาก — เลื่อนไปสร้างตอนเปิดสวิตช์ (EnsureMobPins)
                        break;
                    case RanMapMarks.Kind.ZoneName:
                        AddLabelPin(uv, crow.Name, Layer.Place);
                        break;
                }
            }
        }

        // ==================================================================
        // หมุดมอนสเตอร์
        // ==================================================================

        private bool mobPinsBuilt;

        /// <summary>
        /// Builds at most once per map. The flag is set before the loop, but a missing sheet
        /// returns before setting it, so a later call can still build.
        /// </summary>
        private void EnsureMobPins()
        {
            if (mobPinsBuilt || sheet == null)
            {
                return;
            }
            mobPinsBuilt = true;
            foreach (RanMapMarks.Mark mark in sheet.Marks)
            {
                if (mark.Crow.Kind != RanMapMarks.Kind.Mob)
                {
                    continue;
                }
                if (!RanMapAxis.TryMinimapUv(mapId,
                        new Vector3(mark.World.x, 0f, mark.World.y), out Vector2 uv))
                {
                    continue;
                }
                // Monster dots are 4 units, smaller than NPC (6) and gate (7) dots, and get no
                // label. Title and Body feed the detail card, and the crow id enables its Drops
                // button.
                AddDotPin(uv, Layer.Mob, MobColour, 4f, mark.Crow.Id,
                    mark.Crow.Name, Tr.F("มอนสเตอร์ • Lv.{0}", mark.Crow.Level));
            }
            // New pins are created at scale 1, so ApplyView counter-scales them to the current
            // zoom. Callers run RefreshPins afterwards to apply the layer and solo filters.
            ApplyView();
        }

        private void AddGatePins()
        {
            // Only exit gates whose spawn point converts to UV get a pin. The pin's title and
            // label name the map reached through the gate's first destination.
            foreach (RanGateTable.Gate gate in RanGateTable.ForMap(mapId))
            {
                if (!gate.IsExit || !RanMapAxis.TryMinimapUv(mapId, gate.Spawn, out Vector2 uv))
                {
                    continue;
                }
                string destination = RanMapNames.Resolve(gate.Destinations[0].Key);
                // Crow id 0, so gate pins are never hidden by the monster filter and never offer
                // drops.
                Pin pin = AddDotPin(uv, Layer.Gate, GateColour, 7f, 0, destination,
                    Tr.T("จุดวาป • แตะเดินไปเพื่อข้ามแมพ"));
                AttachLabel(pin, destination, GateColour);
            }
        }

        /// <summary>
        /// One pin per NPC even when it offers several services, since each matching check
        /// overwrites layer, colour and body. The effective priority is Quest, then Shop, Storage,
        /// Bus, and plain NPC. For example, an NPC flagged Shop and Bus becomes a green Shop pin
        /// that only shows while the Shop chip is on.
        /// </summary>
        private void AddNpcPin(Vector2 uv, RanMapMarks.Crow crow)
        {
            // ไอคอนบริการเหมือนแบบเกม — รวมเป็นหมุดเดียว บริการที่ตรวจทีหลังชนะ
            Layer layer = Layer.Npc;
            Color colour = NpcColour;
            string body = "NPC";
            if ((crow.Services & RanMapMarks.Service.Bus) != 0)
            {
                layer = Layer.Bus; colour = BusColour; body = Tr.T("ป้ายรถเมล์");
            }
            if ((crow.Services & RanMapMarks.Service.Storage) != 0)
            {
                layer = Layer.Storage; colour = StoreColour; body = Tr.T("ล็อกเกอร์");
            }
            if ((crow.Services & RanMapMarks.Service.Shop) != 0)
            {
                layer = Layer.Shop; colour = ShopColour; body = Tr.T("ร้านค้า");
            }
            if ((crow.Services & RanMapMarks.Service.Quest) != 0)
            {
                layer = Layer.Quest; colour = QuestColour; body = Tr.T("เควส");
            }

            Pin pin = AddDotPin(uv, layer, colour, 6f, crow.Id, crow.Name, body);
            AttachLabel(pin, crow.Name, colour);
        }

        /// <summary>
        /// Creates a round dot of `size` design units under pan at the UV's unzoomed position,
        /// registers it in pins, and returns it so a label can be attached. A new pin is active and
        /// at scale 1 until RefreshPins and ApplyView run.
        /// </summary>
        private Pin AddDotPin(Vector2 uv, Layer layer, Color colour, float size,
            int crowId, string title, string body)
        {
            GameObject dotObject = new GameObject("pin", typeof(RectTransform), typeof(Image));
            dotObject.transform.SetParent(pan, false);
            RectTransform rect = dotObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size * Scale, size * Scale);
            rect.anchoredPosition = UvToPan(uv);

            Image image = dotObject.GetComponent<Image>();
            image.sprite = RanHudSkin.CircleMask;
            image.color = colour;
            // Not a raycast target; HandleTap finds pins by distance instead of by raycast.
            image.raycastTarget = false;

            Pin pin = new Pin
            {
                Rect = rect,
                Dot = image,
                Uv = uv,
                Layer = layer,
                CrowId = crowId,
                Title = title,
                Body = body,
                CounterScale = true,
            };
            pins.Add(pin);
            return pin;
        }

        /// <summary>ชื่อใต้หมุด — เป็นลูก RectTransform ของหมุด</summary>
        private void AttachLabel(Pin pin, string text, Color colour)
        {
            // Child of the pin's rect, so it inherits the counter-scale and hides together with
            // the pin.
            GameObject labelObject = new GameObject("label", typeof(RectTransform), typeof(Text));
            labelObject.transform.SetParent(pin.Rect, false);
            RectTransform rect = labelObject.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // With a top pivot 5 units below the dot's centre, the text hangs under the dot. Zero
            // width plus overflow lets the centred name extend equally to both sides.
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0, 16f * Scale);
            rect.anchoredPosition = new Vector2(0, -5f * Scale);

            Text label = labelObject.GetComponent<Text>();
            label.font = Font;
            label.text = text;
            label.color = colour;
            label.alignment = TextAnchor.UpperCenter;
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            label.fontStyle = FontStyle.Bold;
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            Outline outline = labelObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1.4f, -1.4f);
            pin.Label = label;
        }

        /// <summary>
        /// A zero-sized holder with no Dot. The label is recentred on the point instead of hanging
        /// below it, and is larger (14 vs 12). The null Dot makes ShowCard use ZoneColour for the
        /// card title.
        /// </summary>
        private void AddLabelPin(Vector2 uv, string text, Layer layer)
        {
            // ไม่มีตัวจุด — เป็นป้ายชื่อพื้นที่อย่างเดียว
            GameObject holder = new GameObject("place", typeof(RectTransform));
            holder.transform.SetParent(pan, false);
            RectTransform rect = holder.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = UvToPan(uv);

            // Crow id 0, so zone labels ignore the monster filter and never offer drops.
            Pin pin = new Pin { Rect = rect, Uv = uv, Layer = layer, CrowId = 0,
                Title = text, Body = Tr.T("พื้นที่"), CounterScale = true };
            AttachLabel(pin, text, ZoneColour);
            pin.Label.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            pin.Label.rectTransform.anchoredPosition = Vector2.zero;
            pin.Label.alignment = TextAnchor.MiddleCenter;
            pin.Label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            pins.Add(pin);
        }

        // ==================================================================
        // รายชื่อมอนสเตอร์ — เหมือนหน้าแผนที่ RO
        // ==================================================================

        /// <summary>รายชื่อมอนสเตอร์ที่เกิดในแมพ — กดแถวเพื่อดูเฉพาะตัวนี้บนแผนที่ + ของดรอป</summary>
        private void BuildMonsterList()
        {
            // Rows are cleared and the old children destroyed by index from the end. Destroy is
            // deferred, so old rows linger until the end of the frame but are no longer in `rows`.
            rows.Clear();
            for (int i = listContent.childCount - 1; i >= 0; i--)
            {
                Destroy(listContent.GetChild(i).gameObject);
            }
            if (sheet == null)
            {
                return;
            }

            int count = 0;
            // One row per monster crow, in sheet.Crows order; the count feeds the header. A null
            // sheet leaves the list empty and the header unchanged.
            foreach (RanMapMarks.Crow crow in sheet.Crows)
            {
                if (crow.Kind != RanMapMarks.Kind.Mob)
                {
                    continue;
                }
                count++;
                BuildMonsterRow(crow);
            }

            listHead.text = count > 0 ? Tr.F("มอนสเตอร์ในแมพ ({0})", count) : Tr.T("แมพนี้ไม่มีมอนสเตอร์");
        }

        private void BuildMonsterRow(RanMapMarks.Crow crow)
        {
            // Each row is a 34-unit-high button. The list's layout group sets its width, and the
            // LayoutElement gives its height.
            GameObject rowObject = new GameObject("row", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            rowObject.transform.SetParent(listContent, false);
            RectTransform rect = rowObject.GetComponent<RectTransform>();
            LayoutElement layout = rowObject.AddComponent<LayoutElement>();
            layout.preferredHeight = 34f * Scale;

            Image image = rowObject.GetComponent<Image>();
            image.color = ChipOff;
            image.raycastTarget = true;

            Image dot = Place(rect, "S", new Vector4(8f, 11f, 12f, 12f)).gameObject.AddComponent<Image>();
            dot.sprite = RanHudSkin.CircleMask;
            dot.color = MobColour;
            dot.raycastTarget = false;

            Text name = TextAt(rect, "N", new Vector4(26f, 2f, 130f, 18f), crow.Name,
                TextAnchor.MiddleLeft, Ink);
            name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            // The second line shows the level and crow.Count, the number of spawn points listed
            // for that monster.
            Text sub = TextAt(rect, "L", new Vector4(26f, 18f, 130f, 14f),
                Tr.F("Lv.{0} • {1} จุด", crow.Level, crow.Count), TextAnchor.MiddleLeft, InkDim);
            sub.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));

            RanHudButton row = rowObject.GetComponent<RanHudButton>();
            row.Id = "mob_" + crow.Id;
            row.Init(image, null, name);
            // The id and name are copied into locals captured by the press handler.
            int crowId = crow.Id;
            string crowName = crow.Name;
            // Pressing a row toggles the solo filter: pressing the same monster again clears it,
            // and pressing another switches to it. Selecting forces the Mob layer on, building
            // pins if needed, then centres on the monster's first pin and opens its drops;
            // clearing returns to the monster list. The refreshes between these steps bring chips,
            // rows and pins in line with the new state.
            row.Pressed += () =>
            {
                soloCrowId = soloCrowId == crowId ? 0 : crowId;
                if (soloCrowId != 0)
                {
                    shown |= Layer.Mob;
                    EnsureMobPins();
                }
                RefreshChips();
                RefreshRows();
                RefreshPins();
                if (soloCrowId != 0)
                {
                    CentreOnCrow(soloCrowId);
                    ShowDrops(crowId, crowName);
                }
                else
                {
                    CloseDrops();
                }
            };
            rows.Add((crow.Id, image));
        }

        /// <summary>
        /// Highlights only the row whose crow id equals soloCrowId; with soloCrowId 0 every row is
        /// unselected.
        /// </summary>
        private void RefreshRows()
        {
            foreach ((int crowId, Image image) in rows)
            {
                image.color = crowId == soloCrowId ? ChipOn : ChipOff;
            }
        }

        /// <summary>รายการสิ่งของที่มอนสเตอร์ตัวนี้ดรอป พร้อมโอกาสดรอป</summary>
        private void ShowDrops(int crowId, string monsterName)
        {
            // Returns before the rail has been built.
            if (dropContent == null)
            {
                return;
            }

            // Recorded so CloseDrops knows a drop view is open; every caller passes a non-zero id.
            dropCrowId = crowId;
            for (int i = dropContent.childCount - 1; i >= 0; i--)
            {
                Destroy(dropContent.GetChild(i).gameObject);
            }

            // The caption row is added only when drops exist. An empty table leaves the list
            // blank, and the header says there are no drops.
            List<RanMobDrops.Drop> drops = RanMobDrops.ForCrow(crowId);
            if (drops.Count > 0)
            {
                GameObject aboutObject = new GameObject("cap", typeof(RectTransform));
                aboutObject.transform.SetParent(dropContent, false);
                RectTransform aboutRect = aboutObject.GetComponent<RectTransform>();
                aboutObject.AddComponent<LayoutElement>().preferredHeight = 18f * Scale;
                Text about = TextAt(aboutRect, "T", new Vector4(4f, 0f, Design.RailW - 20f, 18f),
                    Tr.T("โอกาสต่อการฆ่า 1 ตัว"),
                    TextAnchor.MiddleLeft, InkDim);
                about.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            }
            foreach (RanMobDrops.Drop drop in drops)
            {
                BuildDropRow(drop);
            }

            // For example, '◀ Name (3)' for three drops; the arrow marks the header as the way
            // back to the monster list.
            listHead.text = drops.Count > 0
                ? "◀ " + monsterName + " (" + drops.Count + ")"
                : Tr.F("◀ {0} - ไม่มีของดรอป", monsterName);
            listHead.color = Ink;
            // The back button is enabled and the header is brightened to Ink so it reads as
            // active; CloseDrops reverses both.
            headBack.enabled = true;

            // The drop list replaces the monster list in the same rect.
            listPanel.gameObject.SetActive(false);
            dropPanel.gameObject.SetActive(true);
        }

        /// <summary>กลับไปรายชื่อมอนสเตอร์ — ไม่ปิดการโชว์เฉพาะตัว ให้กลับมาแล้วหมุดยังอยู่</summary>
        private void CloseDrops()
        {
            // Does nothing when no drop list is open, so SetMap and the row handler can call it
            // unconditionally.
            if (dropCrowId == 0)
            {
                return;
            }
            dropCrowId = 0;
            listHead.color = InkDim;
            headBack.enabled = false;
            dropPanel.gameObject.SetActive(false);
            listPanel.gameObject.SetActive(true);
            // The header text was replaced by the monster's name, so it is rebuilt from the rows.
            RefreshListHead();
        }

        /// <summary>
        /// Looks up item metadata by main and sub id. A missing item or icon leaves a faint empty
        /// square, and a missing name shows the raw ids instead, such as '12 / 3'.
        /// </summary>
        private void BuildDropRow(RanMobDrops.Drop drop)
        {
            RanItemTable.Item item = RanItemTable.Get(drop.MainId, drop.SubId);
            GameObject rowObject = new GameObject("drop", typeof(RectTransform), typeof(Image));
            rowObject.transform.SetParent(dropContent, false);
            RectTransform rect = rowObject.GetComponent<RectTransform>();
            LayoutElement layout = rowObject.AddComponent<LayoutElement>();
            layout.preferredHeight = 30f * Scale;

            Image band = rowObject.GetComponent<Image>();
            band.color = ChipOff;
            band.raycastTarget = false;

            Image icon = Place(rect, "I", new Vector4(4f, 3f, 24f, 24f)).gameObject.AddComponent<Image>();
            icon.raycastTarget = false;
            Sprite sprite = item != null ? item.Icon : null;
            if (sprite != null)
            {
                icon.sprite = sprite;
                icon.preserveAspect = true;
            }
            else
            {
                icon.color = new Color(1f, 1f, 1f, 0.1f);
            }

            string caption = !string.IsNullOrEmpty(item?.Name)
                ? item.Name
                : drop.MainId + " / " + drop.SubId;
            Text name = TextAt(rect, "N", new Vector4(32f, 0f, 118f, 30f),
                caption, TextAnchor.MiddleLeft, Ink);
            name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            // Long item names wrap inside the 118-unit column instead of running into the rate
            // column.
            name.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The rate text is formatted by RanMobDrops and sits right-aligned in the last 56
            // units.
            Text rate = TextAt(rect, "R", new Vector4(150f, 0f, 56f, 30f),
                RanMobDrops.Format(drop), TextAnchor.MiddleRight, InkDim);
            rate.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
        }

        /// <summary>
        /// Counts rows with a non-zero crow id. This gives the same number BuildMonsterList wrote,
        /// unless a monster row has id 0.
        /// </summary>
        private void RefreshListHead()
        {
            int total = 0;
            foreach ((int crowId, Image image) in rows)
            {
                if (crowId != 0)
                {
                    total++;
                }
            }
            listHead.text = total > 0 ? Tr.F("มอนสเตอร์ในแมพ ({0})", total) : Tr.T("แมพนี้ไม่มีมอนสเตอร์");
        }

        /// <summary>พิกัดเมื่อยังไม่ซูม — ถูกต้องแม้กรอบแผนที่ไม่ใช่สี่เหลี่ยมจัตุรัส</summary>
        private Vector2 UvToPan(Vector2 uv)
        {
            // Maps UV to pan-local coordinates centred on the image, flipping v because UI y grows
            // upward. With baseSize 420 × 420, uv (0.75, 0.25) gives (105, 105) and uv (0, 0)
            // gives (−210, 210), the top-left corner. Zoom is not included here; pan's localScale
            // applies it.
            return new Vector2((uv.x - 0.5f) * baseSize.x, (0.5f - uv.y) * baseSize.y);
        }

        private Vector2 PanToUv(Vector2 local)
        {
            // Inverse of UvToPan. Max(1, …) avoids dividing by zero while baseSize is still zero
            // before any texture is set.
            return new Vector2(local.x / Mathf.Max(1f, baseSize.x) + 0.5f,
                               0.5f - local.y / Mathf.Max(1f, baseSize.y));
        }

        // ==================================================================
        // ซูม / ลาก
        // ==================================================================

        private void ApplyView()
        {
            // Returns before BuildStage has created pan.
            if (pan == null)
            {
                return;
            }

            // Clamped here as well, so any caller may set zoom freely before calling ApplyView.
            zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
            pan.localScale = new Vector3(zoom, zoom, 1f);

            // ห้ามลากจนขอบภาพโผล่เข้ากรอบ
            Vector2 viewport = new Vector2(Design.MapW * Scale, Design.MapH * Scale);
            // excess is how far the zoomed image overhangs the frame on each side. At Scale 1 with
            // a 420 × 420 base, zoom 1 gives (−63, 0), so the image cannot move. Zoom 2 gives (294
            // / 2, 420 / 2) = (147, 210), which become the panning limits.
            Vector2 excess = (baseSize * zoom - viewport) * 0.5f;
            // A negative excess collapses the range to 0, so an image smaller than the frame stays
            // centred on that axis.
            panOffset = new Vector2(
                Mathf.Clamp(panOffset.x, -Mathf.Max(0f, excess.x), Mathf.Max(0f, excess.x)),
                Mathf.Clamp(panOffset.y, -Mathf.Max(0f, excess.y), Mathf.Max(0f, excess.y)));
            pan.anchoredPosition = panOffset;

            // หมุดต้องหักสเกลกลับ มิฉะนั้นซูม 6 เท่าจะกลายเป็นหมุดยักษ์
            float counter = 1f / zoom;
            // Every counter-scaled pin, plus the player arrow and the party and war marks, gets
            // 1/zoom. At zoom 2 they are scaled 0.5 and keep their on-screen size, and labels
            // follow as children.
            foreach (Pin pin in pins)
            {
                if (pin.CounterScale && pin.Rect != null)
                {
                    pin.Rect.localScale = new Vector3(counter, counter, 1f);
                }
            }
            if (playerDot != null)
            {
                playerDot.localScale = new Vector3(counter, counter, 1f);
            }
            foreach ((RectTransform dot, Image _) in partyDots)
            {
                dot.localScale = new Vector3(counter, counter, 1f);
            }
            foreach ((RectTransform mark, Image _) in warMarks)
            {
                mark.localScale = new Vector3(counter, counter, 1f);
            }
        }

        /// <summary>
        /// Visibility is the layer bit, narrowed for monster pins by the solo filter. With
        /// soloCrowId set, only Mob pins with that CrowId stay visible, while gates, NPCs and zones
        /// follow their chips as usual. Party and war marks are not handled here.
        /// </summary>
        private void RefreshPins()
        {
            foreach (Pin pin in pins)
            {
                bool visible = (shown & pin.Layer) != 0;
                if (visible && soloCrowId != 0 && pin.Layer == Layer.Mob)
                {
                    visible = pin.CrowId == soloCrowId;
                }
                pin.Rect.gameObject.SetActive(visible);
            }
        }

        /// <summary>ซูมรอบจุดที่กำลังมอง — จุดนั้นอยู่ที่เดิมบนหน้าจอ</summary>
        private void ZoomBy(float factor, Vector2 screenFocus)
        {
            // graded is the clamped target zoom. When it equals the current zoom, as with a
            // further + press at 6, the call changes nothing.
            float graded = Mathf.Clamp(zoom * factor, MinZoom, MaxZoom);
            if (Mathf.Approximately(graded, zoom))
            {
                return;
            }

            Camera camera = StageCamera();
            // Both local points are read before zoom changes, so focusOnPan is the map point under
            // the focus at the old scale.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    pan, screenFocus, camera, out Vector2 focusOnPan)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    stage, screenFocus, camera, out Vector2 focusOnStage))
            {
                // Because pan is centred in stage, a pan-local point p sits at panOffset + p ×
                // zoom in stage space; solving for panOffset keeps p under the same screen point.
                // Example: focus at stage (100, 0) over pan point (50, 0), going from zoom 1 to 2,
                // gives panOffset = 100 − 50 × 2 = 0. ApplyView's clamp may still shift it near
                // edges.
                zoom = graded;
                // คงจุดที่ชี้อยู่ให้อยู่ที่เดิมบนหน้าจอ
                panOffset = focusOnStage - focusOnPan * zoom;
            }
            else
            {
                // If either conversion fails, the zoom still changes around the current offset.
                zoom = graded;
            }
            ApplyView();
        }

        /// <summary>ไปอยู่ตรงกลาง และซูมเข้าอย่างน้อย 2.5 เท่า</summary>
        private void CentreOnPlayer()
        {
            if (playerDot == null)
            {
                return;
            }
            // Zooms in to at least 2.5. Then panOffset = −position × zoom places the arrow at the
            // stage centre, by the same relation ZoomBy uses. Example: arrow at (40, −20) at zoom
            // 2.5 gives panOffset (−100, 50). Near map edges, ApplyView's clamp stops short of
            // centring.
            zoom = Mathf.Max(zoom, 2.5f);
            panOffset = -playerDot.anchoredPosition * zoom;
            ApplyView();
        }

        /// <summary>
        /// Centres on the first pin in the list carrying that id, at the current zoom. Nothing
        /// moves when no pin matches, for example if its monster pins were never built.
        /// </summary>
        private void CentreOnCrow(int crowId)
        {
            foreach (Pin pin in pins)
            {
                if (pin.CrowId == crowId)
                {
                    panOffset = -pin.Rect.anchoredPosition * zoom;
                    ApplyView();
                    return;
                }
            }
        }

        /// <summary>
        /// RectTransformUtility expects a null camera for a Screen Space Overlay canvas and the
        /// canvas camera otherwise. A missing parent canvas also yields null.
        /// </summary>
        private Camera StageCamera()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }
            return canvas.worldCamera;
        }

        /// <summary>
        /// Screen position of the stage centre, used as the zoom focus by the + and − buttons; it
        /// is Vector2.zero before the stage exists.
        /// </summary>
        private Vector2 StageCentreScreen()
        {
            if (stage == null)
            {
                return Vector2.zero;
            }
            return RectTransformUtility.WorldToScreenPoint(StageCamera(), stage.position);
        }

        private void HandleDrag(PointerEventData eventData)
        {
            // หยุดลากทันทีที่เป็นสองนิ้ว ไม่งั้นภาพจะเลื่อนค้างเวลาปล่อยนิ้วข้างหนึ่ง
            if (MapPinch.Active)
            {
                return;
            }
            // The pointer's frame delta is added directly to panOffset, and ApplyView then clamps
            // it to the limits it computes.
            panOffset += eventData.delta;
            ApplyView();
        }

        private void HandleTap(PointerEventData eventData)
        {
            // Taps that cannot be converted to pan-local coordinates are ignored.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    pan, eventData.position, StageCamera(), out Vector2 onPan))
            {
                return;
            }

            // หมุดแน่น แตะที เจอไม่ถูกตัว เลยหา "ตัวที่ใกล้ที่สุด" ไม่ใช่ตัวแรกที่ชน
            float radius = 26f * Scale / zoom;
            // radius is in pan-local units. Dividing by zoom keeps the touch area at about 26 UI
            // units on screen: at Scale 1 and zoom 2 it is 13 local units, compared as a squared
            // distance (169) to avoid square roots.
            Pin hit = null;
            float best = radius * radius;
            foreach (Pin pin in pins)
            {
                // Hidden pins, whether from a chip or the monster filter, cannot be picked.
                if (!pin.Rect.gameObject.activeSelf)
                {
                    continue;
                }
                float d = (pin.Rect.anchoredPosition - onPan).sqrMagnitude;
                // With <=, a later pin at an equal distance replaces an earlier one.
                if (d <= best)
                {
                    best = d;
                    hit = pin;
                }
            }

            if (hit != null)
            {
                ShowCard(hit);
            }
            else
            {
                // An empty tap closes any card and reports the tapped map UV. Taps beside a narrow
                // image give UVs outside 0..1.
                HideCard();
                MapClicked?.Invoke(PanToUv(onPan));
            }
        }

        /// <summary>
        /// Stores the pin's UV and, for monster pins only, its crow id; the Drops button shows only
        /// in that case. The title takes the dot's colour, or ZoneColour for label-only pins.
        /// </summary>
        private void ShowCard(Pin pin)
        {
            cardUv = pin.Uv;
            cardCrowId = pin.Layer == Layer.Mob ? pin.CrowId : 0;
            cardTitle.text = pin.Title;
            cardBody.text = pin.Body;
            cardTitle.color = pin.Dot != null ? pin.Dot.color : ZoneColour;
            cardDrops.gameObject.SetActive(cardCrowId != 0);
            card.gameObject.SetActive(true);
        }

        private void HideCard()
        {
            if (card != null)
            {
                card.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// -1 means no pinch is in progress; any positive value is the finger distance seen on the
        /// previous frame.
        /// </summary>
        private float lastPinchDistance = -1f;

        private void Update()
        {
            // When no pinch is read, the baseline resets, so the next pinch starts fresh instead
            // of jumping by the ratio to an old distance.
            if (!MapPinch.Read(out float distance, out Vector2 anchor))
            {
                lastPinchDistance = -1f;
                return;
            }

            // ข้ามการเปลี่ยนระยะนิ้วที่เล็กมาก
            if (lastPinchDistance > 0f && Mathf.Abs(distance - lastPinchDistance) > 0.5f)
            {
                // The zoom factor is the ratio of distances: fingers going from 200 to 220 apart
                // give 1.1, around the pinch anchor. Changes of 0.5 or less are skipped, but the
                // baseline still moves to the new distance every frame.
                ZoomBy(distance / lastPinchDistance, anchor);
            }
            lastPinchDistance = distance;
        }

        // ==================================================================
        // ผู้เล่น + ช่องพิกัด
        // ==================================================================

        public void SetPlayerUv(Vector2 uv)
        {
            if (playerDot == null)
            {
                return;
            }
            // Placed in unzoomed pan units, so the arrow moves and zooms with the map. It uses the
            // current baseSize, so it needs another call after a texture change.
            playerDot.anchoredPosition = UvToPan(uv);
        }

        public void SetPlayerFacing(float yawDegrees)
        {
            if (playerDot != null)
            {
                // Yaw is negated because a positive z rotation turns UI elements
                // counter-clockwise; this way an increasing yaw turns the arrow clockwise.
                playerDot.localRotation = Quaternion.Euler(0f, 0f, -yawDegrees);
            }
        }

        public void SetPartyUvs(List<(Vector2 Uv, bool Master)> dots)
        {
            if (pan == null)
            {
                return;
            }

            // needed drops to 0 when the Party chip is off or the list is null, which hides every
            // dot. The chip is only read here, so toggling it takes effect on the next call.
            int needed = (shown & Layer.Party) != 0 && dots != null ? dots.Count : 0;
            while (partyDots.Count < needed)
            {
                GameObject dotObject = new GameObject("PartyDot", typeof(RectTransform), typeof(Image));
                dotObject.transform.SetParent(pan, false);
                RectTransform rect = dotObject.GetComponent<RectTransform>();
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(8f * Scale, 8f * Scale);
                // Counter-scaled at creation, because ApplyView only runs when the view changes.
                rect.localScale = new Vector3(1f / zoom, 1f / zoom, 1f);
                Image image = dotObject.GetComponent<Image>();
                image.sprite = RanHudSkin.CircleMask;
                image.raycastTarget = false;
                partyDots.Add((rect, image));
                // ลูกของ pan วาดตามลำดับ sibling — ให้ลูกศรผู้เล่นอยู่บนสุดเสมอ
                if (playerDot != null)
                {
                    playerDot.SetAsLastSibling();
                }
            }

            // Entries past needed are hidden but kept for reuse. Active entries are positioned
            // from the matching list item, and Master picks the leader colour.
            for (int i = 0; i < partyDots.Count; i++)
            {
                bool active = i < needed;
                partyDots[i].Rect.gameObject.SetActive(active);
                if (active)
                {
                    partyDots[i].Rect.anchoredPosition = UvToPan(dots[i].Uv);
                    partyDots[i].Dot.color = dots[i].Master ? MasterCol : MateCol;
                }
            }
        }

        /// <summary>ป้ายสงคราม — วาดเป็นเพชรให้ต่างจากหมุด NPC/มอนสเตอร์</summary>
        public void SetWarUvs(List<(Vector2 Uv, Color Colour)> marks)
        {
            // Same pooling as SetPartyUvs but with no layer chip, so every supplied mark is shown.
            if (pan == null)
            {
                return;
            }
            int needed = marks != null ? marks.Count : 0;
            while (warMarks.Count < needed)
            {
                GameObject object_ = new GameObject("WarMark", typeof(RectTransform), typeof(Image));
                object_.transform.SetParent(pan, false);
                RectTransform rect = object_.GetComponent<RectTransform>();
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(18f * Scale, 18f * Scale);
                // Counter-scaled at creation, because ApplyView only runs when the view changes.
                rect.localScale = new Vector3(1f / zoom, 1f / zoom, 1f);
                // No sprite is set, so the Image draws a plain square; rotating it 45° turns it
                // into a diamond.
                rect.localRotation = Quaternion.Euler(0f, 0f, 45f);   // หมุนเป็นเพชร
                Image image = object_.GetComponent<Image>();
                image.raycastTarget = false;
                Outline outline = object_.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
                outline.effectDistance = new Vector2(2f, -2f);
                warMarks.Add((rect, image));
                if (playerDot != null)
                {
                    playerDot.SetAsLastSibling();
                }
            }
            // Marks past the supplied count are hidden but kept; active ones take their position
            // and colour from the list.
            for (int i = 0; i < warMarks.Count; i++)
            {
                bool active = i < needed;
                warMarks[i].Rect.gameObject.SetActive(active);
                if (active)
                {
                    warMarks[i].Rect.anchoredPosition = UvToPan(marks[i].Uv);
                    warMarks[i].Dot.color = marks[i].Colour;
                }
            }
        }

        public void SetCoords(int x, int y)
        {
            if (coordText != null)
            {
                // Shows the integers as 'x / y', for example '152 / 87'. Nothing happens before
                // the bottom bar exists.
                coordText.text = x + " / " + y;
            }
        }
    }
}
