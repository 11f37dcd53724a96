/*
 * Shows the player's quests in a window with two tabs, one for quests in progress and one for
 * ended quests, a scrolling list of quest rows on the left and a detail pane on the right. Refresh
 * is the single redraw path: it checks that the selection still exists in the current tab, falls
 * back to the first quest when it does not, then rebuilds the list and the detail pane from
 * RanQuestState and RanQuestTable. While the window is shown, Refresh is hooked to
 * RanQuestState.Changed, and Hide unhooks it. The detail pane has two pages, chosen by stepPage: a
 * main page listing every step and a step page listing the current step's objectives. The gift
 * view and the give-up confirmation share one overlay field, so opening either first closes the
 * other.
 */
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanQuestWindow : RanAtlasWindow
    {
        /// <summary>
        /// Layout in design pixels of a 520 by 360 client. Vertical values are passed through Y()
        /// so they scale with the real client height; horizontal offsets are used as given, and the
        /// list and detail widths come from LW, DX and DW instead.
        /// </summary>
        private static class Design
        {
            public const float Width = 520f, Height = 360f, Pad = 6f;
            public const float ListX = 6f, ListW = 200f;
            public const float TabY = 4f, TabH = 30f;
            public const float ListY = 38f, ListH = 316f, RowH = 40f, RowGap = 3f;
            public const float DetailX = 212f, DetailW = 302f;
            public const float TitleY = 4f, TitleH = 24f, DescY = 30f, DescH = 96f;
            public const float CondY = 128f, CondH = 20f;
            public const float StepsY = 150f, StepsH = 100f, ItemsY = 252f, ItemsH = 24f;
            public const float ButtonY = 280f, ButtonH = 36f, ButtonW = 55f, ButtonGap = 5f;
            public const float Button2Y = 320f;
            public const float CheckSize = 16f;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowSelected = new Color(0.36f, 0.28f, 0.08f, 1f);
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TabOff = Ep1Theme.Panel;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;

        protected override string Title => RanGameWord.Get("QUEST_WINDOW_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.84f;
        protected override float FillScale => 1.7f;

        // Window-client-space pixels, proportionally scaled.
        private float W => Client.x > 1f ? Client.x : Design.Width;
        /// <summary>
        /// While Client is 1 pixel or less on an axis, W and H fall back to the design size, so
        /// layout maths run before the window is sized still works on a 520 by 360 area.
        /// </summary>
        private float H => Client.y > 1f ? Client.y : Design.Height;
        /// <summary>
        /// Ratio of the real height to the design height; for example H = 720 gives K = 2, so
        /// Y(Design.ListY) = 38 × 2 = 76.
        /// </summary>
        private float K => H / Design.Height;
        private float Y(float v) => v * K;
        /// <summary>
        /// List width is a third of the client width, rounded, but never under 200: W = 900 gives
        /// 297, and W = 520 gives round(171.6) = 172, which is raised to 200.
        /// </summary>
        private float LW => Mathf.Max(200f, Mathf.Round(W * 0.33f));
        /// <summary>
        /// The detail pane starts one Pad after the list. With W = 520 and LW = 200 this gives DX =
        /// 212 and DW = 520 - 212 - 6 = 302.
        /// </summary>
        private float DX => Design.Pad + LW + Design.Pad;
        private float DW => W - DX - Design.Pad;

        private Image tabProgFace, tabEndFace;
        /// <summary>
        /// True selects the ended tab (RanQuestState.End); false selects the in-progress tab
        /// (RanQuestState.Proc).
        /// </summary>
        private bool showEnded;
        /// <summary>
        /// -1 means nothing is selected. Refresh replaces it with the first key of the current
        /// tab's dictionary whenever the id is missing from that dictionary.
        /// </summary>
        private int selectedId = -1;
        /// <summary>
        /// False shows the main page with all steps; true shows only the current step's objectives.
        /// It is reset to false whenever the selection changes.
        /// </summary>
        private bool stepPage;
        private Text tabProgLabel, tabEndLabel;
        private RectTransform listContent, descContent, stepsContent;
        private ScrollRect listScroll, descScroll, stepsScroll;
        private Text titleText, descText, condText, itemsText, emptyText;
        private RectTransform btnLeft, btnMid, btnGift, btnTrack, btnGo;
        private Text btnLeftLabel, btnMidLabel, btnTrackLabel, btnGoLabel;
        /// <summary>
        /// The one open modal, either the gift view or the confirmation. CloseOverlay receives it
        /// by ref, so both modal builders close any previous modal before assigning a new one.
        /// </summary>
        private RectTransform overlay;

        /// <summary>
        /// Builds every widget once and ends with a Refresh. Every field that BuildDetail touches
        /// must be assigned before that final call, because BuildDetail activates and deactivates
        /// all five buttons on every refresh.
        /// </summary>
        protected override void BuildContent()
        {
            // Two tabs fill the list width with one Pad between them: LW = 200 gives (200 - 6) / 2
            // = 97 each, and the second tab starts at 6 + 97 + 6 = 109.
            float tabW = (LW - Design.Pad) * 0.5f;
            tabProgFace = RectButton(Body, "TabProg", new Vector4(Design.ListX, Y(Design.TabY), tabW, Y(Design.TabH)),
                RanGameWord.Get("QUEST_LIST_BUTTON", 0), out tabProgLabel, () => { showEnded = false; Refresh(); }).GetComponent<Image>();
            tabEndFace = RectButton(Body, "TabEnd", new Vector4(Design.ListX + tabW + Design.Pad, Y(Design.TabY), tabW, Y(Design.TabH)),
                RanGameWord.Get("QUEST_LIST_BUTTON", 1), out tabEndLabel, () => { showEnded = true; Refresh(); }).GetComponent<Image>();

            // The background panel is created before the scroll view, so it is drawn underneath.
            // The scroll view is inset 3 pixels on each side so the panel outline stays visible.
            Panel(Body, "ListBack", Design.ListX, Y(Design.ListY), LW, Y(Design.ListH));
            listScroll = MakeScroll(Body, "List", Design.ListX + 3f, Y(Design.ListY) + 3f, LW - 6f, Y(Design.ListH) - 6f, out listContent);
            // Rows stack top to bottom at their own preferred height. The ContentSizeFitter grows
            // the content to the total height of the rows, which gives the ScrollRect its scroll
            // range.
            var listLayout = listContent.gameObject.AddComponent<VerticalLayoutGroup>();
            listLayout.spacing = Design.RowGap * Scale;
            listLayout.childForceExpandHeight = false;
            listLayout.childForceExpandWidth = true;
            listLayout.childControlHeight = true;
            listLayout.childControlWidth = true;
            listContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            titleText = TextAt(Body, "Title", new Vector4(DX, Y(Design.TitleY), DW, Y(Design.TitleH)), string.Empty,
                TextAnchor.MiddleLeft, RanQuestState.ColorGold);
            // Every font size follows the same rule: the design size times Scale, rounded, but
            // never below MinFont.
            titleText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale));
            titleText.fontStyle = FontStyle.Bold;

            Panel(Body, "DescBack", DX, Y(Design.DescY), DW, Y(Design.DescH));
            // WrapText adds the only child of descContent, and it also gives that content its own
            // layout group and fitter.
            descScroll = MakeScroll(Body, "Desc", DX + 4f, Y(Design.DescY) + 4f, DW - 8f, Y(Design.DescH) - 8f, out descContent);
            descText = WrapText(descContent, 13f, TextOn);

            condText = TextAt(Body, "Cond", new Vector4(DX + 4f, Y(Design.CondY), DW - 8f, Y(Design.CondH)), string.Empty,
                TextAnchor.MiddleLeft, RanQuestState.ColorOrange);
            condText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            Panel(Body, "StepsBack", DX, Y(Design.StepsY), DW, Y(Design.StepsH));
            stepsScroll = MakeScroll(Body, "Steps", DX + 4f, Y(Design.StepsY) + 4f, DW - 8f, Y(Design.StepsH) - 8f, out stepsContent);
            var stepsLayout = stepsContent.gameObject.AddComponent<VerticalLayoutGroup>();
            stepsLayout.spacing = 2f * Scale;
            stepsLayout.childForceExpandHeight = false;
            stepsLayout.childForceExpandWidth = true;
            stepsLayout.childControlHeight = true;
            stepsLayout.childControlWidth = true;
            stepsContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            itemsText = TextAt(Body, "Items", new Vector4(DX + 4f, Y(Design.ItemsY), DW - 8f, Y(Design.ItemsH)), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            itemsText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            // Sits over the top of the steps area. It is set to "-" when there is nothing to show
            // and cleared otherwise.
            emptyText = TextAt(Body, "Empty", new Vector4(DX, Y(Design.StepsY), DW, 40f * K), string.Empty, TextAnchor.MiddleCenter, TextOff);
            emptyText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            // Row 1 (ButtonY): Left / Mid / Gift — three equal columns across DW.
            float rowBtnW = (DW - Design.ButtonGap * 2f) / 3f;
            // With DW = 302, the buttons in the first row are each (302 - 10) / 3 ≈ 97.3 wide, and
            // the two in the second row are each (302 - 5) / 2 = 148.5 wide.
            float rowBtn2W = (DW - Design.ButtonGap) * 0.5f;
            float bx = DX;
            btnLeft = RectButton(Body, "Left", new Vector4(bx, Y(Design.ButtonY), rowBtnW, Y(Design.ButtonH)),
                RanGameWord.Get("QUEST_MAIN_BUTTON", 0), out btnLeftLabel, OnLeftButton);
            bx += rowBtnW + Design.ButtonGap;
            // Flips between the main page and the step page; the refresh rebuilds the detail pane
            // for the new page.
            btnMid = RectButton(Body, "Mid", new Vector4(bx, Y(Design.ButtonY), rowBtnW, Y(Design.ButtonH)),
                RanGameWord.Get("QUEST_MAIN_BUTTON", 1), out btnMidLabel, () => { stepPage = !stepPage; Refresh(); });
            bx += rowBtnW + Design.ButtonGap;
            // The gift caption never changes, so its label reference is discarded.
            btnGift = RectButton(Body, "Gift", new Vector4(bx, Y(Design.ButtonY), rowBtnW, Y(Design.ButtonH)),
                RanGameWord.Get("QUEST_MAIN_BUTTON", 4), out var _, ShowGiftView);
            // Row 2 (Button2Y): Track / Go — two equal columns across DW.
            bx = DX;
            // Calls RanQuestState.Track with true for the selected quest, if there is one. It then
            // refreshes, so the " *" markers on this button and on the list row follow IsTracked
            // afterwards.
            btnTrack = RectButton(Body, "Track", new Vector4(bx, Y(Design.Button2Y), rowBtn2W, Y(Design.ButtonH)),
                RanGameWord.Get("QUEST_STEP_BUTTON", 2), out btnTrackLabel,
                () => { if (selectedId >= 0) RanQuestState.Track(selectedId, true); Refresh(); });
            bx += rowBtn2W + Design.ButtonGap;
            // The selected id is copied before Hide runs, so Toggle receives the quest that was
            // selected at the moment of the tap. Nothing happens when no quest is selected or when
            // there is no navigator instance.
            btnGo = RectButton(Body, "Go", new Vector4(bx, Y(Design.Button2Y), rowBtn2W, Y(Design.ButtonH)),
                Tr.T("ไปเลย"), out btnGoLabel, () =>
                {
                    if (selectedId < 0 || RanQuestNavigator.Instance == null) return;
                    int go = selectedId;
                    Hide();
                    RanQuestNavigator.Toggle(go);
                });

            Refresh();
        }

        /// <summary>
        /// Removing the handler before adding it leaves exactly one subscription, however many
        /// times Show is called. The refresh afterwards brings a window that was open or hidden up
        /// to date with the current state.
        /// </summary>
        public override void Show()
        {
            base.Show();
            RanQuestState.Changed -= Refresh;
            RanQuestState.Changed += Refresh;
            Refresh();
        }

        /// <summary>
        /// Unhooks first, so state changes while the window is hidden cause no rebuilds. Closes any
        /// modal, so it is not still there when the window is shown again.
        /// </summary>
        public override void Hide()
        {
            RanQuestState.Changed -= Refresh;
            CloseOverlay();
            base.Hide();
        }

        /// <summary>
        /// Opens the window on one quest. The ended tab is chosen only when the quest is missing
        /// from Proc and present in End, so a quest found in both shows on the in-progress tab. A
        /// quest found in neither leaves the in-progress tab active, and Refresh then swaps the id
        /// for the first quest in progress.
        /// </summary>
        public void ShowQuest(int questId)
        {
            selectedId = questId;
            showEnded = !RanQuestState.Proc.ContainsKey(questId) && RanQuestState.End.ContainsKey(questId);
            stepPage = false;
            if (!IsOpen) Show();
            else Refresh();
        }

        private void Refresh()
        {
            // Does nothing until BuildContent has created Body, because the list and detail
            // builders need the widgets made there.
            if (Body == null) return;
            Ep1Theme.SkinTab(tabProgFace, !showEnded);
            Ep1Theme.SkinTab(tabEndFace, showEnded);

            // A selection that is no longer in the current tab's dictionary is dropped. This
            // happens, for example, right after a tab button switches showEnded.
            if (selectedId >= 0)
            {
                bool stillThere = showEnded ? RanQuestState.End.ContainsKey(selectedId)
                                            : RanQuestState.Proc.ContainsKey(selectedId);
                if (!stillThere) selectedId = -1;
            }
            // Takes the first key in the dictionary's enumeration order; if the dictionary is
            // empty the selection stays at -1. stepPage is reset whenever the selection had to be
            // filled in.
            if (selectedId < 0)
            {
                if (!showEnded)
                {
                    foreach (int id in RanQuestState.Proc.Keys) { selectedId = id; break; }
                }
                else
                {
                    foreach (int id in RanQuestState.End.Keys) { selectedId = id; break; }
                }
                stepPage = false;
            }

            BuildList();
            BuildDetail();
        }

        private void BuildList()
        {
            // Clears every row and recreates the whole list, so the row order always follows the
            // order in which the dictionary enumerates its values.
            for (int index = listContent.childCount - 1; index >= 0; index--)
                Destroy(listContent.GetChild(index).gameObject);

            if (!showEnded)
            {
                foreach (RanQuestState.Prog p in RanQuestState.Proc.Values)
                {
                    // Each row's tap lambda captures its own copy of the id. Tapping selects that
                    // quest, returns to the main page and refreshes.
                    int id = p.Id;
                    bool tracked = RanQuestState.IsTracked(id);
                    // Tracked quests get a trailing " *". The Track button label uses the same
                    // marker.
                    string title = RanQuestTable.TitleOf(id) + (tracked ? " *" : string.Empty);
                    Color colour = id == selectedId ? RanQuestState.ColorOrange : Color.white;
                    ListRow(title, colour, id == selectedId, () => { selectedId = id; stepPage = false; Refresh(); });
                }
            }
            else
            {
                foreach (RanQuestState.EndRec e in RanQuestState.End.Values)
                {
                    int id = e.Id;
                    // Ended rows read as "title [complete word/try word:count]". The complete word
                    // is index 1 of QUEST_COMPLETE when the quest was completed and index 0
                    // otherwise.
                    string title = RanQuestTable.TitleOf(id) + " [" +
                        RanGameWord.Get("QUEST_COMPLETE", e.Complete ? 1 : 0) + "/" +
                        $"{RanGameWord.Get("QUEST_TRYCOUNT", 0)}:{e.Count}]";
                    // Completed quests show in green-yellow and the rest in the negative colour.
                    // The selected row overrides both with orange.
                    Color colour = e.Complete ? RanQuestState.ColorGreenYellow : RanQuestState.ColorNegative;
                    if (id == selectedId) colour = RanQuestState.ColorOrange;
                    ListRow(title, colour, id == selectedId, () => { selectedId = id; stepPage = false; Refresh(); });
                }
            }
        }

        /// <summary>
        /// Adds one list row. Its preferred and minimum heights are both RowH × Scale, so the
        /// layout group never shrinks it. The tap fires on the button's Pressed event, unlike
        /// RectButton, which acts on Released.
        /// </summary>
        private void ListRow(string words, Color colour, bool selected, System.Action onTap)
        {
            var go = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(listContent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            Image back = go.GetComponent<Image>();
            back.color = selected ? RowSelected : RowBack;
            back.raycastTarget = true;
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = Design.RowH * Scale;
            le.minHeight = Design.RowH * Scale;
            Outline(rt, RowEdge);

            Text label = TextAt(rt, "Label", new Vector4(6f, 0f, LW - 18f, Design.RowH), words, TextAnchor.MiddleLeft, colour);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12.5f * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;

            var button = go.AddComponent<RanHudButton>();
            button.Id = "quest_row";
            button.Init(back, null, label);
            button.Pressed += () => onTap?.Invoke();
        }

        /// <summary>
        /// Starts from a blank state: all five buttons hidden and the condition and items lines
        /// cleared. Each page then enables only what applies to it. The pane is filled only when
        /// the quest has a table entry and also has either a progress record or an end record.
        /// </summary>
        private void BuildDetail()
        {
            for (int index = stepsContent.childCount - 1; index >= 0; index--)
                Destroy(stepsContent.GetChild(index).gameObject);

            // A quest with a state record but no table entry falls into the empty branch and shows
            // "-".
            RanQuestTable.Quest quest = selectedId >= 0 ? RanQuestTable.Get(selectedId) : null;
            RanQuestState.Prog prog = selectedId >= 0 ? RanQuestState.FindProc(selectedId) : null;
            RanQuestState.EndRec end = selectedId >= 0 ? RanQuestState.FindEnd(selectedId) : null;
            bool detail = quest != null && (prog != null || end != null);

            btnLeft.gameObject.SetActive(false);
            btnMid.gameObject.SetActive(false);
            btnGift.gameObject.SetActive(false);
            btnTrack.gameObject.SetActive(false);
            btnGo.gameObject.SetActive(false);
            condText.text = string.Empty;
            itemsText.text = string.Empty;
            if (!detail)
            {
                titleText.text = string.Empty;
                descText.text = string.Empty;
                emptyText.text = "-";
                return;
            }
            emptyText.text = string.Empty;

            // Completed quests (RanQuestState.End) have neither step list nor active state.
            if (prog == null)
            {
                titleText.text = quest.title;
                descText.text = quest.desc;
                // Ended quests get only the title, the description and, when the quest has a
                // reward, the gift button; the steps area stays empty.
                btnGift.gameObject.SetActive(quest.HasReward);
                return;
            }

            btnGift.gameObject.SetActive(quest.HasReward);
            btnTrack.gameObject.SetActive(true);
            // The Track caption gains " *" when this quest is already tracked, the same marker the
            // list row uses.
            btnTrackLabel.text = RanGameWord.Get("QUEST_STEP_BUTTON", 2) + (RanQuestState.IsTracked(prog.Id) ? " *" : string.Empty);
            btnGo.gameObject.SetActive(RanQuestNavigator.Instance != null);
            // Shows one caption when the navigator's active quest is this quest and another
            // caption otherwise; both call the same Toggle.
            btnGoLabel.text = RanQuestNavigator.ActiveQuestId == prog.Id ? Tr.T("หยุดเดิน") : Tr.T("ไปเลย");

            // Both scroll views go back to the top (a normalized position of 1) after every
            // rebuild, including rebuilds started by Changed.
            if (!stepPage) BuildMainPage(quest, prog);
            else BuildStepPage(quest, prog);
            if (descScroll != null) descScroll.verticalNormalizedPosition = 1f;
            if (stepsScroll != null) stepsScroll.verticalNormalizedPosition = 1f;
        }

        private void BuildMainPage(RanQuestTable.Quest quest, RanQuestState.Prog prog)
        {
            titleText.text = quest.title;
            descText.text = quest.desc;

            if (quest.IsLimitTime)
            {
                // limitTime is split by 60 into two time units. For example, 135 gives "2<unit 0>
                // 15<unit 1>", while 45 gives only "45<unit 1>" because the hour part is zero.
                int hours = quest.limitTime / 60, mins = quest.limitTime % 60;
                string time = hours > 0
                    ? $"{hours}{RanGameWord.Get("QUEST_CONDITION_TIME_UNIT", 0)} {mins}{RanGameWord.Get("QUEST_CONDITION_TIME_UNIT", 1)}"
                    : $"{mins}{RanGameWord.Get("QUEST_CONDITION_TIME_UNIT", 1)}";
                condText.text = RanGameWord.Get("QUEST_CONDITION", 0) + " - " +
                    RanGameWord.Get("QUEST_MAIN_CONDITION", 0) + " : [" + time + "]";
            }

            // Steps before prog.Step are shown done in dark grey with a check, the current step in
            // gold, and later steps in white. With Step = 2, rows 0 and 1 are checked, row 2 is
            // gold and the rest are white. A step with no title shows its 1-based number.
            for (int index = 0; index < quest.StepCount; index++)
            {
                RanQuestTable.Step node = quest.steps[index];
                Color colour = Color.white;
                bool check = false;
                if (index < prog.Step)
                {
                    colour = RanQuestState.ColorDarkGray;
                    check = true;
                }
                else if (index == prog.Step)
                {
                    colour = RanQuestState.ColorGold;
                }
                string label = !string.IsNullOrEmpty(node.title) ? node.title : $"{index + 1}";
                // Tapping any step row opens the step page, and that page always shows prog.Step,
                // not the row that was tapped.
                CheckRow(label, colour, check, () => { stepPage = true; Refresh(); });
            }

            itemsText.text = ItemsLine(prog);

            btnMid.gameObject.SetActive(true);
            btnMidLabel.text = RanGameWord.Get("QUEST_MAIN_BUTTON", 1);
            // Completion takes priority over giving up. If the quest is neither completable nor
            // can be given up, the left button stays hidden. OnLeftButton makes the same check, so
            // the caption matches the action.
            if (prog.IsCompletable)
            {
                btnLeft.gameObject.SetActive(true);
                btnLeftLabel.text = RanGameWord.Get("QUEST_MAIN_BUTTON", 3);
            }
            else if (quest.IsGiveUp)
            {
                btnLeft.gameObject.SetActive(true);
                btnLeftLabel.text = RanGameWord.Get("QUEST_MAIN_BUTTON", 0);
            }
        }

        private void BuildStepPage(RanQuestTable.Quest quest, RanQuestState.Prog prog)
        {
            // GetStep may return null; the title then falls back to the quest title, the
            // description stays empty, and no objective rows are added.
            RanQuestTable.Step node = quest.GetStep(prog.Step);
            RanQuestState.StepProg step = prog.StepProg;
            titleText.text = node != null && !string.IsNullOrEmpty(node.title) ? node.title : quest.title;
            descText.text = node != null ? node.desc : string.Empty;

            if (node != null)
            {
                // Each objective row is checked and dark grey once its flag in StepProg is set.
                if (node.NeedsTalk)
                    CheckRow(Obj(node.objNpcTalk, node.npcName), step.Talk ? RanQuestState.ColorDarkGray : Color.white, step.Talk, null);
                if (node.NeedsQItem)
                {
                    // The header row uses objMobGen when it has text and the items line otherwise.
                    // Below it comes one indented row for each required item.
                    CheckRow(string.IsNullOrEmpty(node.objMobGen) ? ItemsLine(prog) : node.objMobGen,
                        step.QItem ? RanQuestState.ColorDarkGray : Color.white, step.QItem, null);
                    foreach (RanQuestTable.GenItem gen in node.mobGen)
                    {
                        string name = string.IsNullOrEmpty(gen.itemName)
                            ? (RanItemTable.Get((int)(gen.itemId & 0xFFFF), (int)(gen.itemId >> 16))?.Name ?? gen.itemId.ToString())
                            : gen.itemName;
                        int have = prog.CountItem(gen.itemId);
                        // A required count of zero or less is met by holding any of the item;
                        // otherwise the held count must reach num. With num = 5 and have = 3 the
                        // row reads "[3/5]" in gold.
                        bool done = gen.num <= 0 ? have > 0 : have >= gen.num;
                        CheckRow($"  {name} [{have}/{gen.num}]", done ? RanQuestState.ColorDarkGray : RanQuestState.ColorGold, done, null);
                    }
                }
                if (node.NeedsMobKill)
                    CheckRow($"{Obj(node.objMobKill, node.mobName)} [{step.NumMob}/{node.mobKillNum}]",
                        step.MobAll ? RanQuestState.ColorDarkGray : RanQuestState.ColorGold, step.MobAll, null);
                if (node.NeedsReach)
                    CheckRow(Obj(node.objReach, null), step.Reach ? RanQuestState.ColorDarkGray : Color.white, step.Reach, null);
                // With no objective text, the level row falls back to "Lv." followed by the
                // required level.
                if (node.NeedsLevel)
                    CheckRow(Obj(node.objLevelUp, $"Lv.{node.level}"), step.Level ? RanQuestState.ColorDarkGray : Color.white, step.Level, null);
            }

            itemsText.text = ItemsLine(prog);
            btnMid.gameObject.SetActive(true);
            btnMidLabel.text = RanGameWord.Get("QUEST_STEP_BUTTON", 1);
            if (prog.IsCompletable)
            {
                btnLeft.gameObject.SetActive(true);
                btnLeftLabel.text = RanGameWord.Get("QUEST_MAIN_BUTTON", 3);
            }
            else if (quest.IsGiveUp)
            {
                btnLeft.gameObject.SetActive(true);
                // The same left-button rule as the main page, except that the give-up caption
                // comes from the QUEST_STEP_BUTTON words.
                btnLeftLabel.text = RanGameWord.Get("QUEST_STEP_BUTTON", 0);
            }
        }

        /// <summary>
        /// Returns the objective text when it is non-empty, otherwise the fallback, and an empty
        /// string when the fallback is null.
        /// </summary>
        private static string Obj(string obj, string fallback) => string.IsNullOrEmpty(obj) ? (fallback ?? string.Empty) : obj;

        /// <summary>
        /// Returns an empty string when there are no quest items; otherwise the title followed by
        /// names such as "a, b x3", with the count shown only when it is above 1. An unknown item
        /// appears as "(mid,sid)".
        /// </summary>
        private static string ItemsLine(RanQuestState.Prog prog)
        {
            if (prog.Items.Count == 0) return string.Empty;
            var parts = new System.Collections.Generic.List<string>();
            foreach (RanQuestState.QuestItem item in prog.Items)
            {
                string name = RanItemTable.Get(item.Mid, item.Sid)?.Name ?? $"({item.Mid},{item.Sid})";
                parts.Add(item.Count > 1 ? $"{name} x{item.Count}" : name);
            }
            return RanGameWord.Get("QUEST_MAIN_ITEM_TITLE", 0) + " : " + string.Join(", ", parts);
        }

        /// <summary>
        /// Adds one step row with a fixed height of 22 × Scale. The check sprite's name depends on
        /// done. Only rows that have a tap action get the transparent Image and the button; the
        /// Image gives the row a raycast target over its whole rect.
        /// </summary>
        private void CheckRow(string words, Color colour, bool done, System.Action onTap)
        {
            var go = new GameObject("Check", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(stepsContent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            LayoutElement le = go.GetComponent<LayoutElement>();
            le.preferredHeight = 22f * Scale;
            le.minHeight = 22f * Scale;
            Image check = ArtAt(rt, "Check", done ? "QUEST_CHECK_F" : "QUEST_CHECK", new Vector4(2f, 3f, Design.CheckSize, Design.CheckSize));
            check.preserveAspect = true;
            // The label starts at 2 + 16 + 6 = 24 and is DW - 36 wide, leaving room for the check
            // icon and the 4-pixel insets of the scroll view.
            Text label = TextAt(rt, "Label", new Vector4(2f + Design.CheckSize + 6f, 0f, DW - 8f - Design.CheckSize - 12f, 22f),
                words, TextAnchor.MiddleLeft, colour);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            if (onTap != null)
            {
                var hit = go.AddComponent<Image>();
                hit.color = new Color(0, 0, 0, 0);
                hit.raycastTarget = true;
                var button = go.AddComponent<RanHudButton>();
                button.Id = "quest_step_row";
                button.Init(hit, null, label);
                button.Pressed += () => onTap();
            }
        }

        /// <summary>
        /// Acts only on a quest in progress. A completable quest is sent for completion
        /// immediately; otherwise giving up waits for the player to confirm. The button is only
        /// visible when one of these two applies.
        /// </summary>
        private void OnLeftButton()
        {
            RanQuestState.Prog prog = selectedId >= 0 ? RanQuestState.FindProc(selectedId) : null;
            if (prog == null) return;
            if (prog.IsCompletable)
            {
                RanQuestState.SendComplete(prog.Id);
                return;
            }
            // The id is captured now, so Yes gives up this quest even if the selection changes
            // while the confirmation is open.
            int questId = prog.Id;
            Confirm(RanGameText.Get("QUEST_GIVEUP_CONFIRM"), () => RanQuestState.SendGiveUp(questId));
        }

        /// <summary>
        /// Builds the gift view from the selected quest's table entry. The header line is always
        /// present, and each reward line is added only when its value is non-zero.
        /// </summary>
        private void ShowGiftView()
        {
            RanQuestTable.Quest quest = selectedId >= 0 ? RanQuestTable.Get(selectedId) : null;
            if (quest == null) return;

            var lines = new System.Collections.Generic.List<(string text, Color colour)>();
            lines.Add((RanGameWord.Get("QUEST_GIFT", 9), RanQuestState.ColorGreenYellow));
            if (quest.giftExp != 0) lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 0)} : {quest.giftExp}", Color.white));
            if (quest.giftMoney != 0) lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 1)} : {quest.giftMoney}", Color.white));
            if (quest.giftContributionPoints != 0)
                lines.Add(($"{RanGameWord.Get("QUEST_GIFT_EX", 0)} : {quest.giftContributionPoints}", Color.white));
            if (quest.giftElement != 0) lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 2)} : {quest.giftElement}", Color.white));
            if (quest.giftLifePoint != 0) lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 3)} : {quest.giftLifePoint}", Color.white));
            if (quest.giftDisPK != 0) lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 4)} : {quest.giftDisPK}", Color.white));
            if (quest.giftSkillPoint != 0) lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 5)} : {quest.giftSkillPoint}", Color.white));
            if (quest.giftStatsPoint != 0) lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 6)} : {quest.giftStatsPoint}", Color.white));
            if (quest.giftItems != null && quest.giftItems.Length > 0)
            {
                var names = new System.Collections.Generic.List<string>();
                foreach (RanQuestTable.ItemRef item in quest.giftItems)
                {
                    string name = !string.IsNullOrEmpty(item.name) ? item.name : RanItemTable.Get(item.mid, item.sid)?.Name;
                    // Items whose name cannot be found are left out. If none of them resolves, the
                    // items line still appears, with an empty list.
                    if (!string.IsNullOrEmpty(name)) names.Add(item.turnNum > 1 ? $"{name} x{item.turnNum}" : name);
                }
                lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 7)} : {string.Join(", ", names)}", Color.white));
            }
            if (quest.giftSkills != null && quest.giftSkills.Length > 0)
                lines.Add(($"{RanGameWord.Get("QUEST_GIFT", 8)} : {string.Join(", ", quest.giftSkills)}", Color.white));

            // The modal height fits the lines: 4 lines give 4 × 22 + 60 = 148. It is centred in
            // the client at ((W - 300) / 2, (H - 148) / 2).
            CloseOverlay();
            const float w = 300f, rowH = 22f;
            float h = lines.Count * rowH + 60f;
            overlay = Overlay("GiftView", (W - w) * 0.5f, (H - h) * 0.5f, w, h);
            RectTransform modal = overlay;
            for (int index = 0; index < lines.Count; index++)
            {
                Text label = TextAt(modal, $"L{index}", new Vector4(10f, 8f + index * rowH, w - 20f, rowH),
                    lines[index].text, TextAnchor.MiddleLeft, lines[index].colour);
                label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            }
            // The Ok button is centred near the bottom: x = 150 - 40 = 110 and y = h - 42.
            RectButton(modal, "Ok", new Vector4(w * 0.5f - 40f, h - 42f, 80f, 32f),
                RanGameWord.Get("MODAL_BUTTON", 0), out Text okLabel, CloseOverlay);
        }

        /// <summary>
        /// Yes closes the modal before running the action; No only closes it. No passes a
        /// light-grey tint, and because the tint is not null, RectButton also skips the bronze
        /// styling for that button.
        /// </summary>
        private void Confirm(string text, System.Action yes)
        {
            CloseOverlay();
            const float w = 320f, h = 130f;
            overlay = Overlay("Confirm", (W - w) * 0.5f, (H - h) * 0.5f, w, h);
            RectTransform modal = overlay;
            Text label = TextAt(modal, "Text", new Vector4(10f, 8f, w - 20f, h - 70f), text,
                TextAnchor.MiddleCenter, TextOn);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            const float bw = 100f, bh = 34f, by = h - bh - 10f;
            RectButton(modal, "Yes", new Vector4(w * 0.5f - bw - 6f, by, bw, bh),
                RanGameWord.Get("MODAL_BUTTON", 2), out Text yesLabel, () => { CloseOverlay(); yes?.Invoke(); });
            RectButton(modal, "No", new Vector4(w * 0.5f + 6f, by, bw, bh),
                RanGameWord.Get("MODAL_BUTTON", 3), out Text noLabel, CloseOverlay, new Color(0.85f, 0.85f, 0.85f));
        }

        /// <summary>
        /// The field is passed by ref so the helper can change the field itself.
        /// </summary>
        private void CloseOverlay() => CloseModalOverlay(ref overlay);

        /// <summary>
        /// Creates an auto-sizing, rich-text label inside content that ignores raycasts. It also
        /// gives content a vertical layout group and a fitter, so the content passed in should not
        /// have those components yet.
        /// </summary>
        private Text WrapText(RectTransform content, float designSize, Color colour)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(content, false);
            Text label = go.GetComponent<Text>();
            label.font = Font;
            label.color = colour;
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(designSize * Scale));
            label.alignment = TextAnchor.UpperLeft;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.supportRichText = true;
            label.raycastTarget = false;
            go.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return label;
        }

        /// <summary>
        /// The viewport clips its children with RectMask2D and gets a transparent Image so drags
        /// anywhere on it hit the scroll view. The content is anchored to the top edge, stretched
        /// across the width, with its pivot at the top, so it grows downward. Scrolling is vertical
        /// only and elastic.
        /// </summary>
        private ScrollRect MakeScroll(RectTransform parent, string name, float x, float y, float w, float h, out RectTransform content)
        {
            RectTransform viewport = Place(parent, name, new Vector4(x, y, w, h));
            viewport.gameObject.AddComponent<RectMask2D>();
            var hit = viewport.gameObject.AddComponent<Image>();
            hit.color = new Color(0, 0, 0, 0);
            hit.raycastTarget = true;
            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(viewport, false);
            content = contentGo.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            viewport.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.scrollSensitivity = 28f;
            return scroll;
        }

        /// <summary>
        /// A coloured backing rectangle with a 1-pixel outline. It ignores raycasts, so taps reach
        /// the widgets placed over it.
        /// </summary>
        private RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rect = Place(parent, name, new Vector4(x, y, w, h));
            var image = rect.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            image.raycastTarget = false;
            Outline(rect, PanelEdge);
            return rect;
        }

        private RectTransform Overlay(string name, float x, float y, float w, float h)
            => ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);

        private RectTransform RectButton(RectTransform parent, string name, Vector4 win, string caption,
            out Text label, System.Action onRelease, Color? tint = null)
        {
            // The sliced sprite's multiplier is the inverse of Scale, so the border art grows with
            // the UI: a Scale of 2 gives 0.5, which draws the border twice as large. The Max guard
            // keeps the division finite.
            RectTransform rect = Place(parent, name, win);
            var back = rect.gameObject.AddComponent<Image>();
            back.sprite = RanHudSkin.RectButton;
            back.type = Image.Type.Sliced;
            back.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            back.color = tint ?? Color.white;
            back.raycastTarget = true;
            // Only buttons without a tint get the bronze styling.
            if (tint == null) RanBotWidgets.Bronze(back, false, win.w * Scale);
            label = TextAt(rect, "Label", new Vector4(3f, 0f, win.z - 6f, win.w), caption, TextAnchor.MiddleCenter);
            label.fontSize = Mathf.Max(ButtonFont, Mathf.RoundToInt(12.5f * Scale));
            label.fontStyle = FontStyle.Bold;
            // Captions on buttons at least 90 design pixels wide stay on one line, so the 97-wide
            // tabs and the first row of buttons do not wrap, while the 80-wide Ok button does.
            label.horizontalOverflow = win.z >= 90f ? HorizontalWrapMode.Overflow : HorizontalWrapMode.Wrap;
            // Per-width: full phrase when it fits, word-wrapped inside the button otherwise.
            label.resizeTextForBestFit = true;
            // Best fit can only shrink the caption, from its normal size down to 7 × Scale, never
            // below MinFont.
            label.resizeTextMaxSize = label.fontSize;
            label.resizeTextMinSize = Mathf.Max(MinFont, Mathf.RoundToInt(7f * Scale));
            var button = rect.gameObject.AddComponent<RanHudButton>();
            // The button id is built from the object name, so "Track" becomes "quest_track". The
            // action runs on Released.
            button.Id = "quest_" + name.ToLowerInvariant();
            button.Init(back, null, label);
            button.Released += () => onRelease?.Invoke();
            return rect;
        }

        /// <summary>
        /// Draws a 1-pixel border inside target with four child images. Each image is anchored
        /// along one side and given a 1-pixel offset inward: the top edge, then bottom, left and
        /// right. The images are added as children at call time, so anything added to target
        /// afterwards draws on top of them.
        /// </summary>
        private void Outline(RectTransform target, Color colour)
        {
            (Vector2 amin, Vector2 amax, Vector2 omin, Vector2 omax)[] edges =
            {
                (new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -1), new Vector2(0, 0)),
                (new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1)),
                (new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0), new Vector2(1, 0)),
                (new Vector2(1, 0), new Vector2(1, 1), new Vector2(-1, 0), new Vector2(0, 0)),
            };
            // For the top edge, the anchors span y = 1 and offsetMin.y = -1, which gives a strip 1
            // pixel tall. The other three edges use the matching offset on their own axis.
            foreach ((Vector2 amin, Vector2 amax, Vector2 omin, Vector2 omax) in edges)
            {
                var go = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(target, false);
                RectTransform rect = go.GetComponent<RectTransform>();
                rect.anchorMin = amin;
                rect.anchorMax = amax;
                rect.offsetMin = omin;
                rect.offsetMax = omax;
                var image = go.GetComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
        }
    }
}
