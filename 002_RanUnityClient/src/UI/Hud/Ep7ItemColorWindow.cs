/*
 * Lets the player recolour dyeable worn equipment. Each Rebuild collects the dyeable worn pieces,
 * either from the session or from a fixed sample set, and recreates every row of the window. Each
 * Refresh copies the shared editing state onto the widgets: `slot`, `primary`, `colour1` and
 * `colour2`. The piece cells, part tabs, palette swatches, sliders and +/- buttons only change
 * that state and then call Refresh. Save sends the chosen slot with both colours. Select must run
 * before Refresh so the colours shown belong to the selected piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using OwnedItem = RanUnityClient.Network.GameSession.OwnedItem;

namespace RanUnityClient.UI.Hud
{
    /// パーツカラー設定。RGB5bitピッカー。
    public sealed class Ep7ItemColorWindow : Ep7Window
    {
        /// <summary>
        /// The one shared window. The static event handlers registered in BuildExtra reach the
        /// window through this field, not through `this`.
        /// </summary>
        static Ep7ItemColorWindow instance;

        protected override string Title
        {
            get { return Word("RAN_ITEM_COLOR_WINDOW", 0, Tr.T("เปลี่ยนสีไอเทม")); }
        }

        protected override float Width
        {
            get { return 500f; }
        }

        protected override float Height
        {
            get { return 660f; }
        }

        protected override float HeaderH
        {
            get { return 34f; }
        }

        /// <summary>
        /// Dyeable worn pieces in ascending slot order. The list is refilled on every Rebuild, so
        /// cell indices are not stable across rebuilds.
        /// </summary>
        readonly List<OwnedItem> pieces = new List<OwnedItem>();
        /// <summary>
        /// A value of -1 means no piece is selected. In that state the save button is disabled
        /// unless the window is in sample mode.
        /// </summary>
        int slot = -1;
        /// <summary>
        /// When true, edits go to `colour1` (first tab); when false, they go to `colour2`.
        /// </summary>
        bool primary = true;
        ushort colour1 = 0x7FFF;
        ushort colour2 = 0x7FFF;
        /// <summary>
        /// Sample mode reads pieces from `samplePieces` and ignores inventory change events. It
        /// always uses default colours on Select, and its Save only closes the window.
        /// </summary>
        bool sample;
        OwnedItem[] samplePieces;

        /// <summary>
        /// Pairs each piece cell's face image with its slot so Refresh can highlight the selected
        /// cell without rebuilding.
        /// </summary>
        readonly List<(Image Face, int Slot)> pieceCells =
            new List<(Image Face, int Slot)>();
        readonly Slider[] sliders = new Slider[3];
        readonly Text[] sliderValues = new Text[3];
        Text pieceName;
        Image tab1;
        Image tab2;
        Image swatch1;
        Image swatch2;
        Image preview;
        Text tab1Label;
        Text tab2Label;
        Text previewText;
        RanHudButton saveButton;

        const float SwatchGap = 6f;
        const int PaletteCols = 8;

        /// <summary>
        /// Creates the footer save/cancel buttons and hooks two global events. Both handlers act
        /// only while the shared instance exists and is open.
        /// </summary>
        protected override void BuildExtra()
        {
            saveButton = FooterButtons(
                () => Word("RAN_ITEM_COLOR_WINDOW", 4, Tr.T("บันทึก")), Save,
                () => Word("RAN_ITEM_COLOR_WINDOW", 3, Tr.T("ยกเลิก")));
            // Turning the "item_color" feature off closes an open window.
            Ep7FeatureState.Changed += delegate(string key, bool on)
            {
                if (!on && key == "item_color" && instance != null && instance.IsOpen)
                    instance.Hide();
            };
            // Inventory changes rebuild the piece list, except in sample mode, where the pieces do
            // not come from the session.
            GameSession.ItemsChanged += delegate
            {
                if (instance != null && instance.IsOpen && !instance.sample)
                    instance.Rebuild();
            };
        }

        /// <summary>
        /// Leaves sample mode and sets `slot` to -1 so Rebuild selects the first piece and loads
        /// its stored colours. If nothing worn is dyeable, it shows a feedback message instead of
        /// opening. Nothing opens when the feature guard fails or no window instance can be
        /// obtained.
        /// </summary>
        public static void Open(OwnedItem card, Transform canvas = null)
        {
            if (!Ep7FeatureState.Guard("item_color"))
                return;
            Ep7ItemColorWindow window = Get(ref instance, canvas);
            if (window == null)
                return;
            window.sample = false;
            window.samplePieces = null;
            window.slot = -1;
            window.Rebuild();
            if (window.pieces.Count == 0)
            {
                Ep7Net.Say(Ep7ItemColorNet.FbText(2), false);
                return;
            }
            window.Show();
        }

        public static void CloseIfOpen()
        {
            if (instance != null && instance.IsOpen)
                instance.Hide();
        }

        protected override void Redraw()
        {
            Rebuild();
        }

        /// <summary>
        /// Picks the source of pieces: the fake sample array while in sample mode, otherwise the
        /// session's worn items.
        /// </summary>
        IEnumerable<OwnedItem> Worn()
        {
            if (sample && samplePieces != null)
                return samplePieces;
            return GameSession.Worn;
        }

        void CollectPieces()
        {
            pieces.Clear();
            foreach (OwnedItem worn in Worn())
            {
                // Skips empty stacks and slots outside 0–19. For example, an item with Count 0 or
                // Slot 20 never becomes a piece.
                if (worn.Count <= 0 || worn.Slot < 0 || worn.Slot >= 20)
                    continue;
                (int Main, int Sub) = Ep7ItemColorNet.LookOf(worn);
                if (Ep7ItemColorNet.IsDyeable(Main, Sub))
                    pieces.Add(worn);
            }
            // Sorting by slot keeps cells in a fixed order and makes `pieces[0]` the lowest slot,
            // which Rebuild falls back to.
            pieces.Sort(delegate(OwnedItem a, OwnedItem b)
            {
                return a.Slot.CompareTo(b.Slot);
            });
        }

        void Rebuild()
        {
            CollectPieces();
            // If the current slot is no longer among the pieces (including -1), selection moves to
            // the first piece and its colours are reloaded. If the slot is still present, Select
            // is skipped, so unsaved edits survive a rebuild.
            if (pieces.Count > 0 && pieces.Exists(delegate(OwnedItem p)
            {
                return p.Slot == slot;
            }) == false)
            {
                Select(pieces[0].Slot, false);
            }
            if (pieces.Count == 0)
                slot = -1;

            // Every row is destroyed and recreated, so all widget references below are reassigned
            // on each Rebuild.
            ClearRows();
            pieceCells.Clear();

            Header.text = Tr.T("เลือกชิ้นที่สวมอยู่แล้วเลือกสี");

            // Worn piece cells。
            const float cell = 76f;
            const float cellGap = 6f;
            float rowWidth = RowWidth;
            // Works out how many 76-wide cells with 6 gaps fit in a row. With a row width of 452,
            // (452+6)/(76+6) = 5.58 floors to 5 per row, and Max keeps at least 1.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((rowWidth + cellGap) / (cell + cellGap)));
            for (int index = 0; index < pieces.Count; index += perRow)
            {
                RectTransform row = AddRow(cell + 8f, out Image strip);
                strip.color = new Color(0, 0, 0, 0);
                for (int j = index; j < Mathf.Min(pieces.Count, index + perRow); j++)
                {
                    OwnedItem piece = pieces[j];
                    RectTransform cellRect = Place(row, "Piece" + piece.Slot,
                        new Vector4((j - index) * (cell + cellGap), 4f, cell, cell));
                    Image face = cellRect.gameObject.AddComponent<Image>();
                    face.raycastTarget = true;
                    (int Main, int Subtype) part = Ep7ItemColorNet.LookOf(piece);
                    int main = part.Main;
                    int sub = part.Subtype;
                    Image thumb = ItemIcon(cellRect, 6f, 6f, 64f, main, sub);
                    if (thumb != null)
                        thumb.raycastTarget = false;
                    RanHudButton button = cellRect.gameObject.AddComponent<RanHudButton>();
                    button.Id = "itemcolor_piece" + piece.Slot;
                    button.Init(face, null, null);
                    // Copies the slot into a local so each cell's click handler selects its own
                    // piece. Passing true keeps the current colour tab.
                    int chosen = piece.Slot;
                    button.Released += delegate
                    {
                        Select(chosen, true);
                        Refresh();
                    };
                    pieceCells.Add((face, piece.Slot));
                }
            }

            // The selected piece's name and tint are filled in later by Refresh.
            pieceName = InfoRow(string.Empty, Ep1ListWindow.TextOn, 40f, 13);

            // ── 部位切替 (1st / 2nd tab)。
            RectTransform tabRow = AddRow(54f, out Image tabStrip);
            tabStrip.color = new Color(0, 0, 0, 0);
            // Splits the row into two equal tabs with a 6-unit gap. With a row width of 452, each
            // tab is 223 wide and the second starts at 229.
            float half = (rowWidth - 6f) * 0.5f;
            BuildPartTab(tabRow, 0f, half, true, out tab1, out tab1Label, out swatch1);
            BuildPartTab(tabRow, half + 6f, half, false, out tab2, out tab2Label, out swatch2);
            Ep1Theme.TabRuleAt(tabRow, 0f, 52f, rowWidth, Scale);

            // ── プレビュー。
            RectTransform previewRow = AddRow(70f, out Image previewStrip);
            previewStrip.color = new Color(0, 0, 0, 0);
            RectTransform chip = Place(previewRow, "Preview", new Vector4(0f, 6f, 120f, 58f));
            preview = chip.gameObject.AddComponent<Image>();
            preview.raycastTarget = false;
            RanBagGrid.Outline(chip, Ep1Theme.CopperDeep);
            previewText = Label(previewRow, 132f, 6f, rowWidth - 132f, 58f, string.Empty,
                Ep1ListWindow.TextOn, 13, TextAnchor.MiddleLeft);

            // ── パレットグリッド。
            IReadOnlyList<ushort> palette = Ep7ItemColorNet.Palette;
            // Eight columns and seven gaps fill the row exactly. With a row width of 452, each
            // swatch is (452-42)/8 = 51.25.
            float swatchSize = (rowWidth - 7 * cellGap) / PaletteCols;
            for (int index = 0; index < palette.Count; index += PaletteCols)
            {
                RectTransform row = AddRow(swatchSize + cellGap, out Image strip);
                strip.color = new Color(0, 0, 0, 0);
                for (int j = index; j < Mathf.Min(palette.Count, index + PaletteCols); j++)
                {
                    // Declared inside the loop so each swatch's click handler captures its own
                    // palette code. Clicking replaces whichever colour tab is active.
                    ushort code = palette[j];
                    RectTransform cellRect = Place(row, "Swatch" + j,
                        new Vector4((j - index) * (swatchSize + cellGap), 3f,
                            swatchSize, swatchSize));
                    Image swatch = cellRect.gameObject.AddComponent<Image>();
                    swatch.color = Ep7ItemColorNet.ToColor(code);
                    swatch.raycastTarget = true;
                    RanBagGrid.Outline(cellRect, Ep1Theme.CopperDeep);
                    RanHudButton button = cellRect.gameObject.AddComponent<RanHudButton>();
                    button.Id = "itemcolor_swatch" + j;
                    button.Init(swatch, null, null);
                    button.Released += delegate
                    {
                        SetCurrent(code);
                        Refresh();
                    };
                }
            }

            // ── R/G/B スライダー (0-31)。
            string[] channelNames = { "R", "G", "B" };
            Color[] channelTint =
            {
                new Color(0.89f, 0.29f, 0.29f), new Color(0.27f, 0.72f, 0.35f),
                new Color(0.23f, 0.50f, 0.88f)
            };
            for (int i = 0; i < 3; i++)
            {
                // A per-iteration copy of the channel index for the slider and button closures.
                int channel = i;
                RectTransform row = AddRow(56f, out Image strip);
                strip.color = new Color(0, 0, 0, 0);
                Text label = Label(row, 0f, 0f, 30f, 56f, channelNames[i], channelTint[i], 14,
                    TextAnchor.MiddleCenter);
                label.fontStyle = FontStyle.Bold;
                Button(row, "minus" + i, 34f, 6f, 48f, 44f, "-", Ep1ListWindow.BtnGrey,
                    delegate { Nudge(channel, -1); });
                // The slider sits between the minus button (ending near 82) and the plus button.
                // The last 62 units are left for the numeric value label.
                sliders[i] = MakeSlider(row, 90f, 12f, rowWidth - 90f - 56f - 64f, 32f,
                    channelTint[i], delegate(int v) { SetChannel(channel, v); });
                Button(row, "plus" + i, rowWidth - 56f - 62f, 6f, 48f, 44f, "+",
                    Ep1ListWindow.BtnGrey, delegate { Nudge(channel, 1); });
                sliderValues[i] = Label(row, rowWidth - 62f, 0f, 62f, 56f, "0",
                    Ep1ListWindow.TextOn, 14, TextAnchor.MiddleCenter);
            }
            // Brings the freshly built widgets in line with the current state.
            Refresh();
        }

        /// <summary>
        /// Builds one colour tab with a label and a small swatch of that part's colour. Clicking
        /// the tab switches which colour the palette and sliders edit.
        /// </summary>
        void BuildPartTab(RectTransform row, float x, float width, bool first,
            out Image face, out Text label, out Image swatch)
        {
            RectTransform tabRect = Place(row, first ? "Part1" : "Part2",
                new Vector4(x, 4f, width, 48f));
            face = tabRect.gameObject.AddComponent<Image>();
            face.raycastTarget = true;
            label = Label(tabRect, 12f, 0f, width - 70f, 48f,
                first ? Word("RAN_ITEM_COLOR_WINDOW", 1, Tr.T("สีที่ 1"))
                    : Word("RAN_ITEM_COLOR_WINDOW", 2, Tr.T("สีที่ 2")), Ep1ListWindow.TextOn,
                13, TextAnchor.MiddleLeft);
            RectTransform swatchRect = Place(tabRect, "Swatch",
                new Vector4(width - 58f, 9f, 40f, 30f));
            swatch = swatchRect.gameObject.AddComponent<Image>();
            swatch.raycastTarget = false;
            RanBagGrid.Outline(swatchRect, Ep1Theme.Light);
            RanHudButton button = tabRect.gameObject.AddComponent<RanHudButton>();
            button.Id = first ? "itemcolor_part1" : "itemcolor_part2";
            button.Init(face, null, null);
            bool chosen = first;
            button.Released += delegate
            {
                primary = chosen;
                Refresh();
            };
        }

        /// 0-31 のスライダー。
        Slider MakeSlider(RectTransform parent, float x, float y, float w, float h,
            Color tint, Action<int> onChange)
        {
            RectTransform bgRect = Place(parent, "Slider",
                new Vector4(x, y, w, h));
            Image bg = bgRect.gameObject.AddComponent<Image>();
            bg.color = Ep1Theme.Deep;
            bg.raycastTarget = true;
            RanBagGrid.Outline(bgRect, Ep1Theme.CopperDeep);

            // Fill and handle areas stretch over the background. The Slider component then sizes
            // the fill and positions the handle inside them.
            RectTransform fillArea = Stretch(bgRect, "FillArea", 0f);
            RectTransform fillRect = Stretch(fillArea, "Fill", 0f);
            Image fill = fillRect.gameObject.AddComponent<Image>();
            fill.color = new Color(tint.r, tint.g, tint.b, 0.85f);
            fill.raycastTarget = false;

            RectTransform handleArea = Stretch(bgRect, "HandleArea", 0f);
            // Insets the handle track by 8 scaled units on each side, half the handle's 16-unit
            // width, so the handle stays within the track at 0 and 31.
            handleArea.offsetMin = new Vector2(8f * Scale, 0);
            handleArea.offsetMax = new Vector2(-8f * Scale, 0);
            RectTransform handle = Stretch(handleArea, "Handle", 0f);
            handle.sizeDelta = new Vector2(16f * Scale, 10f * Scale);
            Image handleGraphic = handle.gameObject.AddComponent<Image>();
            handleGraphic.color = Ep1Theme.Light;

            Slider slider = bgRect.gameObject.AddComponent<Slider>();
            slider.fillRect = fillRect;
            slider.handleRect = handle;
            slider.targetGraphic = handleGraphic;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = 0;
            slider.maxValue = 31;
            // Whole numbers with rounding in the listener make the callback receive only integers
            // 0–31, matching one channel of a packed colour.
            slider.wholeNumbers = true;
            slider.transition = Selectable.Transition.None;
            // Fires only on user changes, because Refresh sets values through
            // SetValueWithoutNotify and so does not re-enter SetChannel.
            slider.onValueChanged.AddListener(delegate(float v)
            {
                onChange(Mathf.RoundToInt(v));
            });
            return slider;
        }

        static RectTransform Stretch(RectTransform parent, string name, float inset)
        {
            GameObject gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
            return rect;
        }

        /// <summary>
        /// Makes `newSlot` current and, unless `keepPart` is set, returns editing to the first
        /// colour. It loads the colours stored for this character and slot. When no stored colours
        /// exist, or in sample mode, it uses the piece's default colours instead.
        /// </summary>
        void Select(int newSlot, bool keepPart)
        {
            slot = newSlot;
            if (!keepPart)
                primary = true;
            OwnedItem owned = pieces.Find(delegate(OwnedItem x)
            {
                return x.Slot == newSlot;
            });
            if (!Ep7ItemColorNet.TryGet(GameSession.ChaNum, newSlot,
                    out colour1, out colour2) || sample)
            {
                (int Main, int Subtype) part = Ep7ItemColorNet.LookOf(owned);
                int main = part.Main;
                int sub = part.Subtype;
                (colour1, colour2) = Ep7ItemColorNet.DefaultColours(main, sub);
            }
        }

        /// <summary>
        /// The colour being edited, chosen by the active tab.
        /// </summary>
        ushort Current
        {
            get { return primary ? colour1 : colour2; }
        }

        void SetCurrent(ushort c)
        {
            if (primary)
                colour1 = c;
            else
                colour2 = c;
        }

        /// <summary>
        /// Unpacks the current colour, replaces one channel (0 red, 1 green, otherwise blue) and
        /// repacks it. For example, R10 G20 B5 with SetChannel(1, 31) becomes Pack(10, 31, 5).
        /// </summary>
        void SetChannel(int ch, int v)
        {
            ushort current = Current;
            int r = Ep7ItemColorNet.R(current);
            int g = Ep7ItemColorNet.G(current);
            int b = Ep7ItemColorNet.B(current);
            if (ch == 0)
                r = v;
            else if (ch == 1)
                g = v;
            else
                b = v;
            SetCurrent(Ep7ItemColorNet.Pack(r, g, b));
            Refresh();
        }

        /// <summary>
        /// Steps one channel by `delta` and clamps the result to 0–31. A blue of 31 nudged by +1
        /// stays 31, and a red of 0 nudged by -1 stays 0.
        /// </summary>
        void Nudge(int ch, int delta)
        {
            ushort current = Current;
            int value = ch == 0 ? Ep7ItemColorNet.R(current)
                : ch == 1 ? Ep7ItemColorNet.G(current) : Ep7ItemColorNet.B(current);
            SetChannel(ch, Mathf.Clamp(value + delta, 0, 31));
        }

        /// <summary>
        /// Copies state onto the widgets without changing state. It can be called after every edit.
        /// </summary>
        void Refresh()
        {
            foreach ((Image face, int chosen) in pieceCells)
            {
                // Skips cell images that no longer exist.
                if (face == null)
                    continue;
                if (chosen == slot)
                {
                    Ep1Theme.SkinPlate(face, Ep1Theme.RowHotPlate, Scale);
                    face.color = Color.white;
                }
                else
                {
                    Ep1Theme.SkinSlot(face, false);
                }
            }

            OwnedItem owned = pieces.Find(delegate(OwnedItem x)
            {
                return x.Slot == slot;
            });
            if (pieceName != null)
            {
                // Clears the name when no piece is selected or no piece matches the slot.
                if (slot < 0 || owned.Count <= 0)
                {
                    pieceName.text = string.Empty;
                }
                else
                {
                    (int Main, int Subtype) part = Ep7ItemColorNet.LookOf(owned);
                    int main = part.Main;
                    int sub = part.Subtype;
                    (string display, Color tint) = ItemTitle(
                        main, sub, Ep1ListWindow.TextOn);
                    pieceName.text = display;
                    pieceName.color = tint;
                }
            }

            if (tab1 != null)
            {
                // The tab skins and ink colours mirror `primary`, so exactly one tab looks
                // selected.
                Ep1Theme.SkinTab(tab1, primary);
                tab1Label.color = Ep1Theme.TabInk(primary);
            }
            if (tab2 != null)
            {
                Ep1Theme.SkinTab(tab2, !primary);
                tab2Label.color = Ep1Theme.TabInk(!primary);
            }
            if (swatch1 != null)
                swatch1.color = Ep7ItemColorNet.ToColor(colour1);
            if (swatch2 != null)
                swatch2.color = Ep7ItemColorNet.ToColor(colour2);

            ushort current = Current;
            int r = Ep7ItemColorNet.R(current);
            int g = Ep7ItemColorNet.G(current);
            int b = Ep7ItemColorNet.B(current);
            if (preview != null)
                preview.color = Ep7ItemColorNet.ToColor(current);
            if (previewText != null)
            {
                previewText.text = (primary ? Word("RAN_ITEM_COLOR_WINDOW", 1, Tr.T("สีที่ 1")) : Word("RAN_ITEM_COLOR_WINDOW", 2, Tr.T("สีที่ 2")))
                    + string.Format("\nR {0}  G {1}  B {2}", r, g, b);
            }
            for (int i = 0; i < 3; i++)
            {
                // Moves the slider without firing its listener. This avoids a SetChannel → Refresh
                // loop.
                if (sliders[i] != null)
                    sliders[i].SetValueWithoutNotify(i == 0 ? r : i == 1 ? g : b);
                if (sliderValues[i] != null)
                    sliderValues[i].text = (i == 0 ? r : i == 1 ? g : b).ToString();
            }
            if (saveButton != null)
                saveButton.enabled = slot >= 0 || sample;
        }

        /// <summary>
        /// Outside sample mode it sends the slot with both colours. The window closes only when
        /// Send returns true; otherwise it stays open with the edits intact.
        /// </summary>
        void Save()
        {
            if (sample)
            {
                Hide();
                return;
            }
            if (Ep7ItemColorNet.Send(slot, colour1, colour2))
                Hide();
        }

        /// 装着品なしでサンプル表示する。
        public static void ShowSample(Transform canvas, bool secondPart = false)
        {
            Ep7ItemColorWindow window = Get(ref instance, canvas);
            if (window == null)
                return;
            window.sample = true;
            List<OwnedItem> fakes = new List<OwnedItem>();
            int[] slots = { 1, 2, 4 };
            (int, int)[] looks = { (430, 73), (430, 74), (430, 75) };
            for (int i = 0; i < looks.Length; i++)
                fakes.Add(new OwnedItem(slots[i], looks[i].Item1, looks[i].Item2, 1));
            window.samplePieces = fakes.ToArray();
            // Resetting the slot makes Rebuild select the first sample piece and load its default
            // colours.
            window.slot = -1;
            window.Rebuild();
            if (window.pieces.Count > 0)
                window.Select(window.pieces[0].Slot, false);
            // Set after Select, because Select without `keepPart` always returns editing to the
            // first colour.
            window.primary = !secondPart;
            if (secondPart)
                window.colour2 = Ep7ItemColorNet.FromRgb(0, 128, 255);
            // Shows the tab and colour overrides above, since Rebuild's own Refresh ran before
            // they were set.
            window.Refresh();
            window.Show();
        }
    }
}
