/*
 * A crafting window that lists product recipes on the left and, on the right, shows the selected
 * recipe's result, its materials, fee, level requirement and a quantity stepper, then sends a
 * craft request to the server. One static instance is created lazily on a canvas through Toggle
 * and Ensure. BuildContent builds both panels, subscribes Refresh to bag and money changes, fills
 * the list and selects the first recipe whose result item is known. OnCraft checks the request and
 * may ask for confirmation when the result would become bound. SendCraft then sets a waiting flag,
 * which is cleared either by server feedback arriving through PrintFb or by a ten-second timeout
 * in Update.
 */
using System.Collections.Generic;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanProductWindow : RanAtlasWindow
    {
        /// <summary>
        /// Runs once when the type is first used and subscribes for the life of the program. If the
        /// "item_mix" feature is switched off while the single instance is open, the window hides
        /// itself immediately.
        /// </summary>
        static RanProductWindow()
        {
            Ep7FeatureState.Changed += delegate(string k, bool on)
            {
                if (!on && k == FeatureKey && instance != null && instance.IsOpen) instance.Hide();
            };
        }

        /// <summary>
        /// Opening is refused when the feature guard fails, so Toggle's later IsOpen check stays
        /// false and no Refresh runs.
        /// </summary>
        public override void Show()
        {
            if (!Ep7FeatureState.Guard(FeatureKey)) return;
            base.Show();
        }
        /// <summary>
        /// The only live window. Ensure sets it and OnDestroy clears it, and the static entry
        /// points (Toggle, FindCanvas, PrintFb) all go through it.
        /// </summary>
        private static RanProductWindow instance;
        private const string FeatureKey = "item_mix";

        /// <summary>
        /// Layout in design units. Width and Height are mutable and are assigned in BuildContent,
        /// so every derived property below must be read after that. At 580x400 they give ListW 258,
        /// DetX 278 and DetW 292.
        /// </summary>
        private static class Design
        {
            // 580x400 native composite.
            public const float BaseWidth = 580f;
            public const float BaseHeight = 400f;
            public const float Pad = 10f;
            public const float ListX = Pad;
            public const float ListY = Pad;

            /// <summary>
            /// The list takes 40% of the width, but never less than 258. At a width of 800 this is
            /// round(320) = 320; at 580 it is max(258, 232) = 258.
            /// </summary>
            public static float ListW => Mathf.Max(258f, Mathf.Round(Width * 0.40f));
            public static float ListH => Height - FeeH;

            public const float RowH = 46f;
            public const float RowIcon = 36f;

            /// <summary>
            /// The detail panel starts one Pad to the right of the list and ends one Pad before the
            /// right edge: 10 + 258 + 10 = 278, and 580 - 278 - 10 = 292.
            /// </summary>
            public static float DetX => ListX + ListW + Pad;
            public static float DetW => Width - DetX - Pad;

            public const float ResultIcon = 48f;
            public const float MatIcon = 24f;
            public const float MatRowH = 26f;
            public const float StepH = 40f;
            public const float StepBtn = 40f;
            public const float CraftH = 46f;
            public const float HintH = 18f;
            public const float FeeH = 20f;

            // Panel-local y positions, measured from the panel top.
            public const float MatY = 84f;
            /// <summary>
            /// The bottom block is stacked upward from the panel bottom. With a height of 400:
            /// PanelH 380, HintY 356, CraftY 304, StepY 256 and FeeY 232. The five material rows
            /// run from MatY 84 to 224, so they end just above the fee line.
            /// </summary>
            public static float PanelH => Height - FeeH;
            public static float HintY => PanelH - 6f - HintH;
            public static float CraftY => HintY - 6f - CraftH;
            public static float StepY => CraftY - 8f - StepH;
            public static float FeeY => StepY - 4f - FeeH;

            /// <summary>
            /// These are static, so they are shared by anything that reads Design. They hold the
            /// base size until BuildContent overwrites them.
            /// </summary>
            public static float Width = BaseWidth;
            public static float Height = BaseHeight;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color ListBack = new Color(0.055f, 0.060f, 0.070f, 1f);
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowSel = new Color(0.20f, 0.30f, 0.24f, 1f);
        private static readonly Color Edge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color Good = new Color(0.55f, 0.92f, 0.55f);
        private static readonly Color Bad = new Color(1.00f, 0.46f, 0.42f);
        private static readonly Color CraftGreen = new Color(0.22f, 0.55f, 0.30f, 1f);
        private static readonly Color CraftGrey = new Color(0.20f, 0.21f, 0.23f, 1f);

        /// <summary>
        /// The selected recipe, the quantity the stepper shows (SetCount keeps it at 1 or more),
        /// and whether a craft request is outstanding. The waiting flag blocks further sends and
        /// greys the craft button.
        /// </summary>
        private RanProductTable.Recipe selected;
        private int count = 1;
        private bool waiting;

        private UnityEngine.UI.Image resultIcon;
        private Text resultName;
        private Text matHeader;
        private Text feeText;
        private Text rateText;
        private Text levelText;
        private Text makeMaxText;
        private Text countText;
        private Text hint;
        private RanHudButton craftButton;
        private Image craftFace;
        private Text craftLabel;

        /// <summary>
        /// There are exactly five material slots. RedrawDetail loops over this array, so a recipe
        /// with more materials shows only its first five.
        /// </summary>
        private readonly MatRow[] matRows = new MatRow[5];
        /// <summary>
        /// Rows are created on demand up to the recipe count and are reused on later refreshes.
        /// Surplus rows are deactivated, not destroyed.
        /// </summary>
        private readonly List<ListRow> rows = new List<ListRow>();
        private RectTransform listContent;

        protected override string Title { get { return Tr.T("ผลิตไอเทม"); } }
        protected override Vector2 ClientSize { get { return new Vector2(580, 400); } }
        protected override float HeightFraction { get { return 0.80f; } }
        // The native product/item-mix dialog uses 580x400. The HUD suite theme slightly increases
        // header/body framework typography, but text must remain inside the native source widgets.
        protected override float FillScale { get { return 1.72f; } }
        protected override float BackdropAlpha { get { return 0.35f; } }

        /// <summary>Open result item window without switching product selection.</summary>
        private void OpenResultInfo()
        {
            if (selected == null) return;
            // The item window is fed the result's ids directly, so the list selection, count and
            // detail panel stay as they are.
            RanHudWindows.Instance?.ItemInfo?.Display(selected.Result.MainId, selected.Result.SubId, true);
        }

        /// <summary>Open recipe ingredient item window without changing MIX selection.</summary>
        private void OpenMatInfo(int index)
        {
            // Clicks on a material slot whose index is beyond the selected recipe's materials are
            // ignored. That covers hidden slots and having no selection.
            if (selected == null || index < 0 || index >= selected.Materials.Count) return;
            var mat = selected.Materials[index];
            RanHudWindows.Instance?.ItemInfo?.Display(mat.MainId, mat.SubId, true);
        }

        // --- static lifecycle ---

        public static void Toggle(Transform canvas)
        {
            // Creates the window on first use. After toggling, refreshing only when it is now open
            // pulls in the current bag and money before the user sees it.
            var window = Ensure(canvas);
            if (window == null) return;
            window.Toggle();
            if (window.IsOpen) window.Refresh();
        }

        public static void ToggleFromMenu()
        {
            var canvas = FindCanvas();
            if (canvas != null) Toggle(canvas);
        }

        private static Transform FindCanvas()
        {
            // Reuses the existing window's parent. Otherwise it picks the root canvas with the
            // highest sortingOrder; ties keep the first one found, and it returns null when there
            // is no root canvas.
            if (instance != null) return instance.transform.parent;
            var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (var c in canvases)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? (Transform)best.transform : null;
        }

        private static RanProductWindow Ensure(Transform canvas)
        {
            // Creates the window only when none exists and a canvas was given. Otherwise it
            // returns the existing instance, which may be null.
            if (instance == null && canvas != null) instance = Create<RanProductWindow>(canvas);
            return instance;
        }

        private void OnDestroy()
        {
            // Undoes the two subscriptions made in BuildContent. The static reference is cleared
            // only if it still points at this window, so a newer instance is never dropped.
            GameSession.ItemsChanged -= Refresh;
            GameSession.MoneyChanged -= Refresh;
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            // The design size follows the actual client area, falling back to the base size when a
            // dimension is not above one unit.
            Design.Width = Client.x > 1f ? Client.x : Design.BaseWidth;
            Design.Height = Client.y > 1f ? Mathf.Max(Client.y, 1f) : Design.BaseHeight;

            // Panel surface only (the dialog frame is RanAtlasWindow's).
            var back = Place(Body, "Back", new Vector4(0, 0, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = false;

            BuildList();
            BuildDetail();

            // Subscriptions are made after the widgets exist, because Refresh writes into them.
            // Refresh itself does nothing while the window is closed.
            GameSession.ItemsChanged += Refresh;
            GameSession.MoneyChanged += Refresh;
            PopulateList();
            SelectFirst();
        }

        // ---------------- Left: scrolling list of makeable products ----------------

        private void BuildList()
        {
            // The viewport's Image keeps raycastTarget on so drags on empty list space reach the
            // ScrollRect. RectMask2D clips rows to the viewport.
            var viewport = Place(Body, "List", new Vector4(Design.ListX, Design.ListY, Design.ListW, Design.ListH));
            var listBack = viewport.gameObject.AddComponent<Image>();
            listBack.color = ListBack;
            listBack.raycastTarget = true;
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewport, false);
            listContent = content.GetComponent<RectTransform>();
            // The content is anchored to the top edge with a top pivot, so as ContentSizeFitter
            // sets its height to the rows' preferred total, it grows downward from the top of the
            // viewport.
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;

            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 3f * Scale;
            layout.padding = new RectOffset(3, 3, 3, 3);
            // The layout group sizes the rows in both directions. Width is stretched to the
            // content, and height comes from each row's LayoutElement rather than being
            // force-expanded.
            layout.childControlWidth = true;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;
        }

        private ListRow BuildListRow()
        {
            // The button is a real element in the layout-controlled content, so a row cannot escape the
            // scroll view and its hitbox always equals its visible rectangle.
            var rowGo = new GameObject("Row", typeof(RectTransform));
            rowGo.transform.SetParent(listContent, false);
            var rootRect = rowGo.GetComponent<RectTransform>();
            var le = rowGo.AddComponent<LayoutElement>();
            // Height is multiplied by Scale, as the layout spacing is, because the layout group
            // sets this size directly instead of going through Place.
            le.preferredHeight = Design.RowH * Scale;

            var row = new ListRow { Root = rootRect };
            row.Back = rowGo.AddComponent<Image>();
            row.Back.color = RowBack;
            row.Back.raycastTarget = true;

            var icon = Place(rootRect, "Icon", new Vector4(5f, 5f, Design.RowIcon, Design.RowIcon));
            var iconImg = icon.gameObject.AddComponent<Image>();
            iconImg.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            iconImg.raycastTarget = false;
            // When the atlas has no slot sprite, the backdrop falls back to half-transparent black
            // so the slot is still visible.
            if (iconImg.sprite == null) iconImg.color = new Color(0f, 0f, 0f, 0.5f);
            row.Icon = ArtChild(icon);

            // The text column starts after the icon: 5 + 36 + 7 = 48. With a ListW of 258, both
            // text lines are 258 - 48 - 54 = 156 wide.
            float nameX = 5f + Design.RowIcon + 7f;
            row.Name = TextAt(rootRect, "Name", new Vector4(nameX, 4f, Design.ListW - nameX - 54f, 22f),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            row.Name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            row.Name.fontStyle = FontStyle.Bold;
            WrapInside(row.Name, 1);

            row.Make = TextAt(rootRect, "Make", new Vector4(nameX, 25f, Design.ListW - nameX - 54f, 18f),
                string.Empty, TextAnchor.MiddleLeft, TextDim);
            row.Make.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

            row.Button = rowGo.AddComponent<RanHudButton>();
            // rows.Count is read before this row is added, so the ids run product_row0,
            // product_row1 and so on, in creation order.
            row.Button.Id = "product_row" + rows.Count;
            row.Button.Init(row.Back);
            ListRow captured = row;
            // The handler reads the row's Recipe when it is released, not when it is built, so a
            // reused row selects whatever recipe PopulateList last bound to it.
            row.Button.Released += () => Select(captured.Recipe);
            return row;
        }

        /// <summary>
        /// Adds and returns an inset, aspect-true child of an item slot — the slot's resource-atlas
        /// backdrop keeps showing around it, matching the Attendance/dress icons.
        /// </summary>
        private Image ArtChild(RectTransform icon)
        {
            // Stretched to the slot with a 2*Scale inset on every side, leaving the backdrop
            // visible as a frame. The image starts disabled until a sprite is assigned.
            var art = new GameObject("Art", typeof(RectTransform), typeof(Image));
            art.transform.SetParent(icon, false);
            var rect = art.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(2f * Scale, 2f * Scale);
            rect.offsetMax = new Vector2(-2f * Scale, -2f * Scale);
            Image image = art.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.enabled = false;
            return image;
        }

        // ---------------- Right: post-craft detail ----------------

        private void BuildDetail()
        {
            // The detail panel is as tall as the design height minus a Pad at top and bottom: 380
            // at a height of 400.
            var det = Place(Body, "Detail", new Vector4(Design.DetX, Design.ListY, Design.DetW,
                Design.Height - Design.ListY - Design.ListY));
            var detBack = det.gameObject.AddComponent<Image>();
            detBack.color = ListBack;
            detBack.raycastTarget = false;

            // Resulting product header: icon (clickable — opens the result's own item window) + name +
            // success rate. The icon keeps raycastTarget on so the button behind it gets clicks.
            var ri = Place(det, "ResultIcon", new Vector4(8f, 8f, Design.ResultIcon, Design.ResultIcon));
            var riImg = ri.gameObject.AddComponent<Image>();
            riImg.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            riImg.raycastTarget = false;
            if (riImg.sprite == null) riImg.color = new Color(0f, 0f, 0f, 0.5f);
            resultIcon = ArtChild(ri);
            // Raycasting is turned back on after ArtChild, because this backdrop becomes the
            // graphic of the button added below.
            riImg.raycastTarget = true;
            var riButton = ri.gameObject.AddComponent<RanHudButton>();
            riButton.Id = "product_result";
            riButton.Init(riImg);
            riButton.Pressed += OpenResultInfo;

            // Text starts right of the 48-unit icon: 8 + 48 + 10 = 66.
            float textX = 8f + Design.ResultIcon + 10f;
            resultName = TextAt(det, "ResultName", new Vector4(textX, 10f, Design.DetW - textX - 8f, 26f),
                string.Empty, TextAnchor.MiddleLeft, TextOn);
            resultName.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(17f * Scale));
            resultName.fontStyle = FontStyle.Bold;
            WrapInside(resultName, 1);
            rateText = TextAt(det, "Rate", new Vector4(textX, 36f, Design.DetW - textX - 8f, 20f),
                string.Empty, TextAnchor.MiddleLeft, Gold);
            rateText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            matHeader = TextAt(det, "MatHead", new Vector4(10f, Design.MatY - 18f, Design.DetW - 20f, 20f),
                Tr.T("วัตถุดิบ"), TextAnchor.MiddleLeft, TextDim);
            matHeader.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            // Builds the five material slots top to bottom, each MatRowH + 2 = 28 units below the
            // last, starting at MatY 84.
            float y = Design.MatY;
            for (int i = 0; i < matRows.Length; i++)
            {
                var mat = new MatRow();
                mat.Root = Place(det, "Mat" + i, new Vector4(12f, y, Design.DetW - 24f, Design.MatRowH));
                var mIcon = Place(mat.Root, "Icon", new Vector4(0f, 2f, Design.MatIcon, Design.MatIcon));
                var mIconImg = mIcon.gameObject.AddComponent<Image>();
                mIconImg.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
                mIconImg.raycastTarget = false;
                if (mIconImg.sprite == null) mIconImg.color = new Color(0f, 0f, 0f, 0.5f);
                mat.Icon = ArtChild(mIcon);
                float mx = Design.MatIcon + 8f;
                // The name fills the space between the 24-unit icon and the 76-unit owned/required
                // column. At DetW 292 that is 292 - 24 - 32 - 78 = 158.
                mat.Name = TextAt(mat.Root, "Name", new Vector4(mx, 2f, Design.DetW - 24f - mx - 78f, Design.MatRowH - 2f),
                    string.Empty, TextAnchor.MiddleLeft, TextOn);
                mat.Name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                WrapInside(mat.Name, 1);
                mat.Have = TextAt(mat.Root, "Have", new Vector4(Design.DetW - 24f - 76f, 2f, 76f, Design.MatRowH - 2f),
                    string.Empty, TextAnchor.MiddleRight, TextDim);
                mat.Have.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
                // Clickable — opens that ingredient's own item window. An (almost) invisible background
                // image is needed so the root carries a raycast target.
                var matBack = mat.Root.gameObject.AddComponent<Image>();
                matBack.color = new Color(0f, 0f, 0f, 0.001f);
                matBack.raycastTarget = true;
                mat.Button = mat.Root.gameObject.AddComponent<RanHudButton>();
                mat.Button.Id = "product_mat" + i;
                mat.Button.Init(matBack);
                // A per-iteration copy, so each slot's handler keeps its own index instead of the
                // loop's final value.
                int matIndex = i;
                mat.Button.Pressed += () => OpenMatInfo(matIndex);
                matRows[i] = mat;
                y += Design.MatRowH + 2f;
            }

            feeText = TextAt(det, "Fee", new Vector4(12f, Design.FeeY, Design.DetW - 24f, Design.FeeH),
                string.Empty, TextAnchor.MiddleLeft, TextDim);
            feeText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            // This uses the same rectangle as the fee text. The fee is left-aligned and the level
            // warning right-aligned, so both share one line.
            levelText = TextAt(det, "Level", new Vector4(12f, Design.FeeY, Design.DetW - 24f, Design.FeeH),
                string.Empty, TextAnchor.MiddleRight, Bad);
            levelText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));

            float rowY = Design.StepY;
            var minus = StepButton(det, "minus", "−", new Vector4(12f, rowY, Design.StepBtn, Design.StepBtn));
            // Both step buttons go through SetCount, which clamps the result to between 1 and the
            // current makeable maximum.
            minus.Released += () => SetCount(count - 1);
            countText = TextAt(det, "Count", new Vector4(12f + Design.StepBtn, rowY, 64f, Design.StepBtn),
                "1", TextAnchor.MiddleCenter, TextOn);
            countText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(17f * Scale));
            countText.fontStyle = FontStyle.Bold;
            var plus = StepButton(det, "plus", "+", new Vector4(12f + Design.StepBtn + 64f, rowY, Design.StepBtn, Design.StepBtn));
            plus.Released += () => SetCount(count + 1);
            // The "max" label fills the rest of the step row after minus, count and plus: x = 12 +
            // 40 + 64 + 40 + 8 = 164, width DetW - 176, which is 116 at DetW 292.
            makeMaxText = TextAt(det, "MakeMax", new Vector4(12f + Design.StepBtn + 64f + Design.StepBtn + 8f,
                rowY, Design.DetW - (12f + Design.StepBtn + 64f + Design.StepBtn + 8f + 12f), Design.StepBtn),
                string.Empty, TextAnchor.MiddleRight, TextDim);
            makeMaxText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

            var craft = Place(det, "Craft", new Vector4(12f, Design.CraftY, Design.DetW - 24f, Design.CraftH));
            craftFace = craft.gameObject.AddComponent<Image>();
            craftFace.color = CraftGreen;
            craftFace.raycastTarget = true;
            craftLabel = TextAt(craft, "Label", new Vector4(0, 0, Design.DetW - 24f, Design.CraftH),
                Tr.T("คราฟต์"), TextAnchor.MiddleCenter, Color.white);
            craftLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(18f * Scale));
            craftLabel.fontStyle = FontStyle.Bold;
            craftButton = craft.gameObject.AddComponent<RanHudButton>();
            craftButton.Id = "product_craft";
            craftButton.Init(craftFace, null, craftLabel);
            craftButton.Pressed += OnCraft;

            hint = TextAt(det, "Hint", new Vector4(12f, Design.HintY, Design.DetW - 24f, Design.HintH),
                string.Empty, TextAnchor.MiddleCenter, Gold);
            hint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
        }

        private RanHudButton StepButton(RectTransform parent, string id, string glyph, Vector4 win)
        {
            var go = Place(parent, id, win);
            var img = go.gameObject.AddComponent<Image>();
            img.color = RowBack;
            img.raycastTarget = true;
            var label = TextAt(go, "Label", new Vector4(0, 0, win.z, win.w), glyph,
                TextAnchor.MiddleCenter, TextOn);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(22f * Scale));
            label.fontStyle = FontStyle.Bold;
            var button = go.gameObject.AddComponent<RanHudButton>();
            button.Id = "product_" + id;
            button.Init(img, null, label);
            return button;
        }

        // ---------------- Data binding ----------------

        private void PopulateList()
        {
            // Row i is always bound to recipe i. Rows beyond the recipe count, and recipes whose
            // result is missing from the item table, are hidden. A hidden row may keep an old
            // Recipe, which HighlightSelected avoids by skipping inactive rows.
            var recipes = RanProductTable.Recipes;
            while (rows.Count < recipes.Count) rows.Add(BuildListRow());
            for (int i = 0; i < rows.Count; i++)
            {
                ListRow row = rows[i];
                if (i >= recipes.Count) { row.Root.gameObject.SetActive(false); continue; }
                RanProductTable.Recipe recipe = recipes[i];
                RanItemTable.Item item = RanItemTable.Get(recipe.Result.MainId, recipe.Result.SubId);
                if (item == null) { row.Root.gameObject.SetActive(false); continue; } // need name+icon to show
                row.Root.gameObject.SetActive(true);
                row.Recipe = recipe;
                row.Icon.sprite = item.Icon;
                row.Icon.enabled = item.Icon != null;
                RanItemPeek.Set(row.Icon, recipe.Result.MainId, recipe.Result.SubId);
                // The output quantity is appended only when a recipe yields more than one unit,
                // for example "Name x3".
                row.Name.text = recipe.Result.Count > 1 ? item.Name + " x" + recipe.Result.Count : item.Name;
                row.Name.color = RanItemColors.Rank(item.Level);
                FillMakeCount(row, recipe);
            }
        }

        private void FillMakeCount(ListRow row, RanProductTable.Recipe r)
        {
            // The level requirement is checked first; a Level of 65535 skips that check. If the
            // level is met, a positive CanMake count is shown in green. Otherwise a dim shortage
            // line appears without saying which of materials or money is short.
            int makeable = RanProductTable.CanMake(r);
            if (r.Level != 65535 && GameSession.Level < r.Level)
            {
                row.Make.text = Tr.F("ต้องเลเวล {0}", r.Level);
                row.Make.color = Bad;
            }
            else if (makeable > 0)
            {
                row.Make.text = Tr.F("ทำได้ {0}", makeable);
                row.Make.color = Good;
            }
            else
            {
                row.Make.text = Tr.T("วัตถุดิบ/เงินไม่พอ");
                row.Make.color = TextDim;
            }
        }

        private void SelectFirst()
        {
            // Uses the same existence test as PopulateList, so the first visible row is selected.
            // If no result is known, selection stays null and RedrawDetail draws nothing.
            foreach (var r in RanProductTable.Recipes)
            {
                if (RanItemTable.Get(r.Result.MainId, r.Result.SubId) != null) { Select(r); return; }
            }
        }

        private void Select(RanProductTable.Recipe r)
        {
            // Changing recipe always resets the quantity to 1 before the detail panel is redrawn.
            selected = r;
            count = 1;
            HighlightSelected();
            RedrawDetail();
        }

        private void HighlightSelected()
        {
            for (int i = 0; i < rows.Count; i++)
                if (rows[i].Root.gameObject.activeSelf)
                    rows[i].Back.color = ReferenceEquals(rows[i].Recipe, selected) ? RowSel : RowBack;
        }

        private void SetCount(int c)
        {
            // The upper bound is the current makeable count, raised to at least 1. If three can be
            // made, pressing plus at 3 stays at 3; with nothing makeable, or no selection, the
            // count stays 1.
            int max = selected != null ? Mathf.Max(1, RanProductTable.CanMake(selected)) : 1;
            count = Mathf.Clamp(c, 1, Mathf.Max(1, max));
            countText.text = count.ToString();
        }

        private void Refresh()
        {
            // Bag and money events fire whether or not the window is visible, so a closed window
            // skips all rebuilding.
            if (!IsOpen) return;
            PopulateList();
            HighlightSelected();
            RedrawDetail();
        }

        private void RedrawDetail()
        {
            if (selected == null) return;
            RanProductTable.Recipe r = selected;
            RanItemTable.Item res = RanItemTable.Get(r.Result.MainId, r.Result.SubId);
            // A result missing from the item table still draws: the icon is hidden and the name
            // falls back to "(mainId,subId)" in the dim color.
            resultIcon.sprite = res?.Icon;
            resultIcon.enabled = res?.Icon != null;
            RanItemPeek.Set(resultIcon, r.Result.MainId, r.Result.SubId);
            resultName.text = res != null ? (r.Result.Count > 1 ? res.Name + " x" + r.Result.Count : res.Name)
                                          : "(" + r.Result.MainId + "," + r.Result.SubId + ")";
            resultName.color = res != null ? RanItemColors.Rank(res.Level) : TextDim;
            RanProductTable.TypeName(r.ProductType);
            rateText.text = Tr.F("โอกาสสำเร็จ {0}%", r.Rate) + (r.RandomOption ? Tr.T("  • สุ่มออปชัน") : "");

            // Slots past the recipe's material count are hidden. Each shown slot lists owned
            // versus required, in green when the owned amount covers one craft and red otherwise.
            for (int i = 0; i < matRows.Length; i++)
            {
                MatRow mat = matRows[i];
                if (i >= r.Materials.Count) { mat.Root.gameObject.SetActive(false); continue; }
                RanProductTable.Ingredient ing = r.Materials[i];
                RanItemTable.Item mi = RanItemTable.Get(ing.MainId, ing.SubId);
                mat.Root.gameObject.SetActive(true);
                mat.Icon.sprite = mi?.Icon;
                mat.Icon.enabled = mi?.Icon != null;
                RanItemPeek.Set(mat.Icon, ing.MainId, ing.SubId);
                mat.Name.text = mi != null ? mi.Name : "(" + ing.MainId + "," + ing.SubId + ")";
                int owned = RanProductTable.Owned(ing.MainId, ing.SubId);
                mat.Have.text = owned + " / " + ing.Count;
                mat.Have.color = owned >= ing.Count ? Good : Bad;
            }

            feeText.text = r.Price > 0 ? Tr.F("ค่าธรรมเนียม {0}", RanTextFormat.Plain(r.Price)) : Tr.T("ไม่มีค่าธรรมเนียม");
            bool levelShort = r.Level != 65535 && GameSession.Level < r.Level;
            levelText.text = levelShort ? Tr.F("ต้องเลเวล {0}", r.Level) : string.Empty;

            // SetCount(count) clamps the stepper again after bag or money changes, so a count
            // chosen earlier cannot exceed what is now makeable. canCraft changes only the
            // button's color; the button still responds, and OnCraft reports why it cannot craft.
            int makeMax = RanProductTable.CanMake(r);
            makeMaxText.text = Tr.F("สูงสุด {0}", makeMax);
            SetCount(count);
            bool canCraft = makeMax > 0 && !waiting;
            craftFace.color = canCraft ? CraftGreen : CraftGrey;
            craftLabel.text = waiting ? Tr.T("กำลังผลิต...") : Tr.T("คราฟต์");
            // Each redraw clears the hint, which is why callers that want a message write the hint
            // after calling this.
            hint.text = string.Empty;
        }

        private void Update()
        {
            // Times out against waitingSince, which SendCraft records in real time. After 10
            // seconds without feedback, waiting is cleared and the panel redrawn. The timeout
            // message is written after the redraw, because the redraw blanks the hint.
            if (waiting && Time.realtimeSinceStartup - waitingSince > 10f)
            {
                waiting = false;
                RedrawDetail();
                if (hint != null) { hint.text = Tr.T("เซิร์ฟเวอร์ไม่ตอบการผลิต กรุณาลองใหม่อีกครั้ง"); hint.color = Bad; }
                RanHudMobile.Instance?.ShowNotice(Tr.T("เซิร์ฟเวอร์ไม่ตอบการผลิต กรุณาลองใหม่อีกครั้ง"));
            }
        }

        private void OnCraft()
        {
            string error = null;
            // The first applicable reason wins: no selection, then a request already pending, and,
            // when nothing is makeable, level, then fee money, then materials.
            if (selected == null) error = Tr.T("เลือกสูตรที่จะผลิตก่อน");
            else if (waiting) error = Tr.T("กำลังผลิตอยู่ รอผลสักครู่");
            else if (RanProductTable.CanMake(selected) <= 0)
            {
                if (selected.Level != 65535 && GameSession.Level < selected.Level)
                    error = Tr.F("เลเวลไม่ถึง ต้องเลเวล {0}", selected.Level);
                else if (selected.Price > 0 && GameSession.Money < selected.Price)
                    error = Tr.T("เงินไม่พอจ่ายค่าธรรมเนียม");
                else
                    error = Tr.T("วัตถุดิบไม่พอ");
            }

            if (error != null)
            {
                // Errors go both to the in-window hint and to the mobile notice. No request is
                // sent.
                if (hint != null) { hint.text = error; hint.color = Bad; }
                RanHudMobile.Instance?.ShowNotice(error);
                return;
            }

            if (WorldNet.Instance == null) return;

            // This equals count here, because SetCount never lets count drop below 1.
            int request = Mathf.Max(1, count);

            // Server: count = floor over binding classes, bound before unbound; any bound unit marks
            // the whole result bound. Warn only when crafting can actually become bound.
            int unbound = int.MaxValue;
            var shortOfUnbound = new List<string>();
            foreach (var ing in selected.Materials)
            {
                if (ing.Count <= 0) continue;
                int u = 0, b = 0;
                foreach (var it in GameSession.Bag)
                {
                    if (it.MainId != ing.MainId || it.SubId != ing.SubId || it.Count <= 0) continue;
                    if (it.IsBound) b += it.Count;
                    else u += it.Count;
                }
                // Integer division gives whole crafts from unbound stock only. The minimum across
                // ingredients is how many results can come out unbound. Example: need 2 each, 5
                // unbound and 3 bound, request 3. Then 5 / 2 = 2 and 5 < 6, so a warning is due.
                unbound = Mathf.Min(unbound, u / ing.Count);
                if (b > 0 && u < ing.Count * request)
                    shortOfUnbound.Add((RanItemTable.Get(ing.MainId, ing.SubId)?.Name) ?? (ing.MainId + "/" + ing.SubId));
            }
            // The dialog appears only if the request exceeds the unbound capacity and some short
            // ingredient has bound stock. Ingredients with a count of 0 or less are skipped; if
            // every ingredient is skipped, unbound stays int.MaxValue and no warning is shown.
            if (unbound < request && shortOfUnbound.Count > 0)
            {
                var res = RanItemTable.Get(selected.Result.MainId, selected.Result.SubId);
                string resName = res?.Name ?? Tr.T("ของที่ผลิต");
                var req = new RanConfirmDialog.Request
                {
                    Title = Tr.T("ยืนยันผลิต - ของจะผูกติดตัว"),
                    Change = Tr.F("ผลิต {0} x{1}", resName, request),
                    ConfirmLabel = Tr.T("ผลิต"),
                    OnConfirm = SendCraft
                };
                // With no unbound capacity the whole result is described as bound. Otherwise the
                // split is given: for the example above, 2 unbound and 1 bound.
                req.Line("<color=#FF6B5E>" + (unbound <= 0
                    ? Tr.F("\"{0}\" ที่ได้จะเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมาย ฝากคลังกิลด์ไม่ได้ ขาย NPC ได้)", resName)
                    : Tr.F("{0} ชิ้นแรกไม่ผูก ที่เหลือ {1} ชิ้นจะเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมายไม่ได้)", unbound, request - unbound)) + "</color>");
                req.Line("<color=#FFB35C>" + Tr.F("เพราะวัตถุดิบ {0} ที่ต้องใช้เป็นของผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/กิจกรรม)",
                    string.Join(", ", shortOfUnbound)) + "</color>");
                req.Line("<color=#9EA3AB>" + Tr.T("ระบบใช้วัตถุดิบที่ไม่ผูกก่อนเสมอ - ถ้ามีวัตถุดิบที่ไม่ผูกพอ ของที่ได้จะไม่ผูก") + "</color>");
                // SendCraft runs only if the user confirms. Returning here means nothing is sent
                // yet.
                RanConfirmDialog.Show(req);
                return;
            }
            SendCraft();
        }

        private void SendCraft()
        {
            // The checks are repeated because this may run later from the confirm dialog, after
            // the selection, waiting state or network may have changed.
            if (selected == null || waiting || WorldNet.Instance == null) return;
            waiting = true;
            waitingSince = Time.realtimeSinceStartup;
            craftFace.color = CraftGrey;
            craftLabel.text = Tr.T("กำลังผลิต...");
            // The button is greyed and relabelled at once, instead of waiting for RedrawDetail,
            // and waiting stays true until OnFb or the Update timeout clears it.
            WorldNet.Instance.SendProductCraft(selected.Key, count);
        }

        /// <summary>Receive the server's parsed craft result (delivered through RanHudWindows).</summary>
        public static void PrintFb(Fb fb)
        {
            if (instance == null) return; // window gone; nothing to show the result on
            instance.OnFb(fb);
        }

        private float waitingSince;

        private void OnFb(Fb fb)
        {
            // Any feedback ends the waiting state. States 17 and 19 report made/requested in the
            // Good color. The listed failure states, and any unlisted value, use Bad.
            waiting = false;
            string msg;
            Color color = Gold;
            switch (fb.State)
            {
                case 0: msg = Tr.T("ไม่มีวัตถุดิบ"); color = Bad; break;
                case 1: msg = Tr.T("วัตถุดิบไม่ครบ"); color = Bad; break;
                case 5: msg = Tr.T("เงินไม่พอ"); color = Bad; break;
                case 6: msg = Tr.T("กระเป๋าเต็ม"); color = Bad; break;
                case 7: msg = Tr.T("ผลิตไม่สำเร็จสักชิ้น"); color = Bad; break;
                case 10: msg = Tr.T("เลเวลไม่ถึง"); color = Bad; break;
                case 12: msg = Tr.T("วัตถุดิบเป็นชุดปลอมตัว"); color = Bad; break;
                case 17:
                case 19: msg = Tr.F("ผลิตสำเร็จ {0}/{1} ชิ้น", fb.Made, fb.Requested); color = Good; break;
                default: msg = Tr.T("ผลิตล้มเหลว"); color = Bad; break;
            }
            RedrawDetail(); // pick up the server's recounted material counts
            // The hint is written after RedrawDetail, because the redraw clears it.
            hint.text = msg;
            hint.color = color;
        }

        /// <summary>
        /// The widgets of one reusable list row. PopulateList rebinds Recipe on each refresh, and
        /// the row's click handler reads it at click time.
        /// </summary>
        private sealed class ListRow
        {
            public RectTransform Root;
            public Image Back, Icon;
            public Text Name, Make;
            public RanHudButton Button;
            public RanProductTable.Recipe Recipe;
        }

        /// <summary>
        /// The widgets of one of the five fixed material slots. RedrawDetail rebinds them for the
        /// selected recipe.
        /// </summary>
        private sealed class MatRow
        {
            public RectTransform Root;
            public Image Icon;
            public Text Name, Have;
            public RanHudButton Button;
        }

        /// <summary>One S2C_PRODUCT_FB, server-parsed (no client recomputation).</summary>
        public struct Fb
        {
            public uint Key;
            public byte State;
            public int Requested;
            public int Made;
        }
    }
}
