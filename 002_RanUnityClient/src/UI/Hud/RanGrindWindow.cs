using System.Collections.Generic;
using RanUnityClient.Assets;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Upgrade window, opened with the grinding stone that was used from the inventory.
    /// Candidates: every wearable carried item other than the stone itself. Rows that
    /// RanItemCustom.ConditionCheck rejects stay visible, dimmed, with the reason underneath.
    /// Tapping a row opens a confirm dialog with the odds and charm state; confirming sends the
    /// grind request and the server decides the outcome.
    /// Where the server uses a special table, the odds are shown as "?".
    /// </summary>
    public sealed class RanGrindWindow : RanAtlasWindow
    {
        protected override string Title => title;
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);

        private string title = "UPGRADE";

        protected override float BackdropAlpha => 0.35f;

        protected override float HeightFraction => 0.62f;

        protected override float MaxScreenFraction => 0.8f;

        private Image stoneIcon;
        private Text stoneName;
        private Text stoneCount;
        private Text empty;

        private Image guardBack;
        private Text guardLine;
        private RectTransform listContent;
        private readonly List<Row> rowPool = new List<Row>();

        private GameSession.OwnedItem stone;
        private bool waiting;
        private int lastGuards = -1;

        // Re-opening the confirm dialog after a charm was equipped from it.
        private static RanGrindWindow current;
        private bool hooked;
        private long reconfirmGuid;
        private float reconfirmAt;

        private const int AntiDisappearType = 43;
        private const int HighGrinder = 1;
        private const int TopGrinder = 2;
        private const int IncGrindingRateType = -1060;
        private const int AntiResetType = -1061;

        // Result bits of the grinding feedback.
        private const int ResultAntiDisappear = 0x0002;
        private const int ResultAntiReset = 0x0008;

        protected override void BuildContent()
        {
            var ground = Place(Body, "Ground", new Vector4(0f, 0f, Design.Width, Design.Height)).gameObject.AddComponent<Image>();
            ground.color = GroundBack;
            ground.raycastTarget = true;

            // Stone row - the stone being used
            var head = Place(Body, "Stone", new Vector4(Design.Pad, Design.Pad, Design.Width - Design.Pad * 2, Design.HeadH));
            var headBack = head.gameObject.AddComponent<Image>();
            headBack.color = RowBack;
            headBack.raycastTarget = false;
            Outline(head, RowEdge);

            var icon = Place(head, "Icon", new Vector4(5f, 5f, 36f, 36f));
            var cell = icon.gameObject.AddComponent<Image>();
            cell.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");
            cell.raycastTarget = false;
            if (cell.sprite == null) cell.color = new Color(0f, 0f, 0f, 0.5f);
            stoneIcon = ArtChild(icon);
            float textX = 48f;
            float textW = Design.Width - Design.Pad * 2 - textX - 6f;
            stoneName = TextAt(head, "Name", new Vector4(textX, 4f, textW, 20f), string.Empty,
                               TextAnchor.MiddleLeft, TextOn);
            stoneName.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
            stoneName.fontStyle = FontStyle.Bold;
            WrapInside(stoneName, 1);
            stoneCount = TextAt(head, "Count", new Vector4(textX, 24f, textW, 18f), string.Empty,
                                TextAnchor.MiddleLeft, TextDim);
            stoneCount.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11 * Scale));

            // Anti-disappear charm status line.
            var guard = Place(Body, "Guard", new Vector4(Design.Pad, 58f, Design.Width - Design.Pad * 2, Design.GuardH));
            guardBack = guard.gameObject.AddComponent<Image>();
            guardBack.raycastTarget = false;
            guardLine = TextAt(guard, "Text", new Vector4(6f, 0f, Design.Width - Design.Pad * 2 - 12f, Design.GuardH), string.Empty,
                               TextAnchor.MiddleLeft, TextOn);
            guardLine.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11 * Scale));
            guardLine.fontStyle = FontStyle.Bold;

            // Items list inside a scroll view.
            float top = 58f + Design.GuardH + 6f;
            float height = Design.Height - top - Design.Pad;
            var list = Place(Body, "List", new Vector4(Design.Pad, top, Design.Width - Design.Pad * 2, height));
            list.gameObject.AddComponent<RectMask2D>();
            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(list, false);
            listContent = contentGo.GetComponent<RectTransform>();
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.offsetMin = Vector2.zero;
            listContent.offsetMax = Vector2.zero;
            var vlg = contentGo.AddComponent<VerticalLayoutGroup>();
            vlg.childControlWidth = true;
            vlg.childControlHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.spacing = 3f * Scale;
            var fitter = contentGo.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = list.gameObject.AddComponent<ScrollRect>();
            list.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = listContent;
            scroll.viewport = list;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 20f;

            empty = TextAt(Body, "Empty",
                           new Vector4(Design.Pad, top + 20f, Design.Width - Design.Pad * 2, 24f),
                           World.RanGameText.Get("GRINDING_NOITEM"),
                           TextAnchor.MiddleCenter, TextDim);
            empty.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            empty.gameObject.SetActive(false);
        }

        /// <summary>
        /// Item art is an inset child, not the cell: the cell is the slot frame and it has to stay
        /// visible even when the item itself has no icon.
        /// </summary>
        private Image ArtChild(RectTransform icon)
        {
            var go = new GameObject("Art", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(icon, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(2f * Scale, 2f * Scale);
            rect.offsetMax = new Vector2(-2f * Scale, -2f * Scale);
            var image = go.GetComponent<Image>();
            image.preserveAspect = true;
            image.raycastTarget = false;
            image.enabled = false;
            return image;
        }

        /// <summary>Opens the window for the given grinding stone.</summary>
        public void Open(GameSession.OwnedItem heldStone)
        {
            current = this;
            stone = heldStone;
            waiting = false;
            lastGuards = AntiDisappearWorn();
            if (!hooked)
            {
                hooked = true;
                GameSession.ItemsChanged += OnItemsChanged;
            }
            Refresh();
            Show();
        }

        private void OnDestroy()
        {
            if (hooked) GameSession.ItemsChanged -= OnItemsChanged;
        }

        public override void Hide()
        {
            base.Hide();
            waiting = false;
        }

        private void OnItemsChanged()
        {
            if (!IsOpen) return;
            waiting = false;   // would otherwise eat taps forever

            bool alive = false;
            foreach (var owned in GameSession.Bag)
            {
                if (owned.Guid == stone.Guid && owned.Count > 0)
                {
                    stone = owned;
                    alive = true;
                    break;
                }
            }
            if (!alive)
            {
                // Fall back to another stack of the same stone.
                foreach (var owned in GameSession.Bag)
                {
                    if (owned.MainId != stone.MainId || owned.SubId != stone.SubId) continue;
                    if (owned.Count <= 0) continue;
                    stone = owned;
                    alive = true;
                    break;
                }
            }
            if (!alive)
            {
                Hide();
                return;
            }

            // Warn once when the last worn anti-disappear charm is gone.
            int guards = AntiDisappearWorn();
            if (lastGuards > 0 && guards == 0)
            {
                var hud = RanHudMobile.Instance;
                string warn = Tr.T("ยันต์กันของหายหมดแล้ว · ตีต่อจากนี้ของแตกแล้วหายถาวร");
                hud?.ShowNotice(warn);
                hud?.AddChatLine("<color=#FF8C85>" + warn + "</color>");
            }
            lastGuards = guards;

            Refresh();

            // After a charm was equipped from the confirm dialog, open the confirm for the same target again.
            if (reconfirmGuid != 0)
            {
                long guid = reconfirmGuid;
                bool sameRecord = Time.realtimeSinceStartup - reconfirmAt < 6f;
                reconfirmGuid = 0;
                if (sameRecord)
                    foreach (var row in rowPool)
                        if (row.Root.gameObject.activeSelf && row.Item.Guid == guid) { OnRowTapped(row); break; }
            }
        }

        /// <summary>
        /// Candidate list: every wearable inventory item except the stone; rows that cannot be
        /// grinded show the reason under them.
        /// </summary>
        private void Refresh()
        {
            var stoneDef = RanItemTable.Get(stone.MainId, stone.SubId);
            if (stoneDef == null)
            {
                Hide();
                return;
            }

            int type = stoneDef.GrindType;
            if (type == HighGrinder) title = World.RanGameWord.Get("ITEM_ADVANCED_INFO", 0);
            else if (type == TopGrinder) title = World.RanGameWord.Get("ITEM_ADVANCED_INFO", 1);
            else if (type >= 3 && type <= 7)
                title = World.RanGameWord.Get("CHARACTER_RESI_STATIC", type - 2);
            else title = World.RanGameWord.Get("ITEM_ADVANCED_INFO", 0);
            SetTitle(title);

            stoneIcon.sprite = stoneDef.Icon;
            stoneIcon.enabled = stoneDef.Icon != null;
            RanItemPeek.Set(stoneIcon, stone);
            stoneName.text = stoneDef.Name;
            stoneName.color = RanItemColors.Rank(stoneDef.Level);

            stoneCount.text = $"{World.RanGameWord.Get("ITEM_TURN_INFO", 0)} :{stone.Count}";

            int guards = AntiDisappearWorn();
            if (guards > 0)
            {
                guardBack.color = new Color(0.10f, 0.22f, 0.13f, 1f);
                guardLine.color = new Color(0.60f, 0.98f, 0.60f);
                guardLine.text = Tr.F("ใส่ยันต์กันของหายอยู่ {0} ชิ้น · กันได้ครั้งละ 1 ชิ้น", guards);
            }
            else
            {
                guardBack.color = new Color(0.28f, 0.10f, 0.10f, 1f);
                guardLine.color = new Color(1f, 0.55f, 0.52f);
                guardLine.text = Tr.T("ไม่ได้ใส่ยันต์กันของหาย · ของแตกแล้วหายถาวร");
            }

            // Gather wearable candidates.
            var candidates = new List<GameSession.OwnedItem>();
            foreach (var owned in GameSession.Bag)
            {
                if (owned.Count <= 0 || owned.Guid == stone.Guid) continue;
                var def = RanItemTable.Get(owned.MainId, owned.SubId);
                if (def == null) continue;
                if (!def.IsWearable || def.TypeId != 0) continue;
                candidates.Add(owned);
            }

            int used = 0;
            foreach (var owned in candidates)
            {
                var def = RanItemTable.Get(owned.MainId, owned.SubId);
                Row row = used < rowPool.Count ? rowPool[used] : MakeRow();
                used++;
                FillRow(row, owned, def, stoneDef);
            }
            for (int i = used; i < rowPool.Count; i++)
                rowPool[i].Root.gameObject.SetActive(false);

            empty.gameObject.SetActive(used == 0);
        }

        /// <summary>Total worn stack of anti-disappear charms in the slot where they take effect.</summary>
        private static int AntiDisappearWorn()
        {
            int count = 0;
            foreach (var owned in GameSession.Worn)
            {
                if (owned.Count <= 0) continue;
                var def = RanItemTable.Get(owned.MainId, owned.SubId);
                if (def != null && def.TypeId == AntiDisappearType && owned.Slot == 7)
                    count += owned.Count;
            }
            return count;
        }

        private Row MakeRow()
        {
            var row = new Row();
            const float rowHeight = Design.RowH;
            float width = Design.Width - Design.Pad * 2;
            var go = new GameObject("Row" + rowPool.Count, typeof(RectTransform));
            go.transform.SetParent(listContent, false);
            row.Root = go.GetComponent<RectTransform>();
            var element = go.AddComponent<LayoutElement>();
            element.preferredHeight = rowHeight * Scale;
            element.minHeight = rowHeight * Scale;
            row.Back = go.AddComponent<Image>();
            row.Back.color = RowBack;
            row.Back.raycastTarget = true;
            Outline(row.Root, RowEdge);

            var icon = Place(row.Root, "Icon", new Vector4(5f, 5f, 36f, 36f));
            var cell = icon.gameObject.AddComponent<Image>();
            cell.sprite = RanUiAtlas.SpriteFor("ITEM_IMAGE_BACK0");   // slot frame
            cell.raycastTarget = false;
            if (cell.sprite == null) cell.color = new Color(0f, 0f, 0f, 0.5f);
            row.Icon = ArtChild(icon);
            float textX = 48f;
            float textW = width - textX - 96f;
            row.Name = TextAt(row.Root, "Name", new Vector4(textX, 3f, textW, 20f), string.Empty,
                              TextAnchor.MiddleLeft, TextOn);
            row.Name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            row.Name.fontStyle = FontStyle.Bold;
            WrapInside(row.Name, 1);
            row.Reason = TextAt(row.Root, "Reason", new Vector4(textX, 24f, width - textX - 6f, 18f), string.Empty,
                                TextAnchor.MiddleLeft, Bad);
            row.Reason.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10 * Scale));
            row.Arrow = TextAt(row.Root, "Arrow", new Vector4(width - 96f, 3f, 90f, 20f), string.Empty,
                               TextAnchor.MiddleRight, Good);
            row.Arrow.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            row.Arrow.fontStyle = FontStyle.Bold;
            row.Stones = TextAt(row.Root, "Stones", new Vector4(textX, 24f, 70f, 18f), string.Empty,
                                TextAnchor.MiddleLeft, TextDim);
            row.Stones.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10 * Scale));
            row.Rate = TextAt(row.Root, "Rate", new Vector4(textX + 76f, 24f, width - textX - 76f - 6f, 18f), string.Empty,
                              TextAnchor.MiddleRight, Warn);
            row.Rate.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10 * Scale));

            row.Button = go.AddComponent<RanHudButton>();
            row.Button.Id = "grind_row" + rowPool.Count;
            row.Button.Init(row.Back);
            var captured = row;
            row.Button.Pressed += () => OnRowTapped(captured);
            rowPool.Add(row);
            return row;
        }

        private void FillRow(Row row, GameSession.OwnedItem owned, RanItemTable.Item def, RanItemTable.Item stoneDef)
        {
            row.Root.gameObject.SetActive(true);
            row.Item = owned;
            row.Icon.sprite = def.Icon;
            row.Icon.enabled = def.Icon != null;
            RanItemPeek.Set(row.Icon, owned);

            int type = stoneDef.GrindType;
            int grade = RanItemCustom.GetGrade(owned, type, def);
            row.Name.text = RanItemCustom.GradedName(def, owned);
            row.Name.color = RanItemColors.Rank(def.Level);
            RanGrindingCondition cond = RanItemCustom.ConditionCheck(owned, def, stoneDef, stone.Count);
            int need = RanItemCustom.ConsumeNum(owned, def, stoneDef);

            bool enabled = cond == RanGrindingCondition.Success || cond == RanGrindingCondition.AskServer;
            row.Enabled = enabled;

            row.Arrow.text = $"+{grade} → +{grade + 1}";
            row.Arrow.color = enabled ? Good : TextDim;
            row.Stones.text = need > 0 ? $"x{need} / {stone.Count}" : string.Empty;
            row.Stones.color = need > stone.Count ? Bad : TextDim;

            // Headline number. AskServer items go through a special table on the server,
            // so the row shows "?" instead of a guessed figure.
            float breakPct = RanItemCustom.BreakChance(def, grade, type);
            string rate = cond == RanGrindingCondition.AskServer
                ? "?"
                : $"{World.RanTextFormat.CutZero(RanItemCustom.SuccessRate(def, grade), 1)}%";
            if (breakPct > 0f) rate += Tr.F(" · แตก {0}%", World.RanTextFormat.CutZero(breakPct, 1));
            row.Rate.text = rate;
            row.Rate.color = !enabled ? TextDim
                           : breakPct > 0f && AntiDisappearWorn() == 0 ? Bad
                           : Warn;

            row.Reason.text = enabled ? string.Empty : DetailedReason(cond, need, type, stoneDef);
            row.Reason.gameObject.SetActive(!enabled);
            row.Stones.gameObject.SetActive(enabled);
            row.Rate.gameObject.SetActive(enabled);

            // Dimmed rows stay tappable: the reason under them is the whole point.
            row.Back.color = enabled ? RowBack : new Color(0.09f, 0.09f, 0.10f, 1f);
            row.Name.color = enabled ? RanItemColors.Rank(def.Level) : TextDim;
        }

        /// <summary>
        /// Reason shown under a rejected row:
        ///   NotBest → names the top-grade stones needed from +9
        ///   NotNum  → "needs N × that stone"
        ///   NotHigh → names the higher-grade stones needed from +4
        ///   Max     → the maximum grade
        /// Everything else uses the condition's own text.
        /// </summary>
        private string DetailedReason(RanGrindingCondition cond, int need, int axis, RanItemTable.Item stoneDef)
        {
            switch (cond)
            {
                case RanGrindingCondition.NotBest:
                    string top = StoneNames(axis, TopGrinder);
                    return string.IsNullOrEmpty(top)
                        ? Tr.F("ตั้งแต่ +{0} ต้องใช้หินขั้นสูงสุด ครั้งละ {1} ก้อน", 9, Mathf.Max(1, need))
                        : Tr.F("ตั้งแต่ +{0} ต้องใช้ {1} ครั้งละ {2} ก้อน", 9, top, Mathf.Max(1, need));

                case RanGrindingCondition.NotNum:
                    return Tr.F("ต้องใช้ {0} ครั้งละ {1} ก้อน (มี {2})",
                        stoneDef.Name, need, stone.Count);

                case RanGrindingCondition.NotHigh:
                    string high = StoneNames(axis, HighGrinder);
                    return string.IsNullOrEmpty(high)
                        ? RanItemCustom.ConditionText(cond, need)
                        : Tr.F("ตั้งแต่ +{0} ต้องใช้หินขั้นสูงขึ้นไป เช่น {1}", 4, high);

                case RanGrindingCondition.Max:
                    return Tr.F("ตีบวกเต็มแล้ว (สูงสุด +{0})",
                        World.RanItemLevel.Get(0).MaxGrade);

                default:
                    return RanItemCustom.ConditionText(cond, need);
            }
        }

        /// <summary>Names of the stones for one axis with at least the given grinder grade.</summary>
        private static string StoneNames(int axis, int minGrinder)
        {
            var names = new List<string>();
            foreach (var item in RanItemTable.All)
            {
                if (item == null || item.GrinderType < minGrinder) continue;
                if (item.GrindType != axis) continue;
                if (string.IsNullOrEmpty(item.Name) || item.TypeId != 6) continue; // 6 = SPECIAL
                // Skip placeholder and bundle rows.
                if (item.Name.StartsWith("IN_") || item.Name.Contains("[")) continue;
                if (!names.Contains(item.Name)) names.Add(item.Name);
            }
            return string.Join(" / ", names);
        }

        private void OnRowTapped(Row row)
        {
            if (!row.Enabled || waiting) return;
            var net = World.WorldNet.Instance;
            if (net == null) return;

            var def = RanItemTable.Get(row.Item.MainId, row.Item.SubId);
            var stoneDef = RanItemTable.Get(stone.MainId, stone.SubId);
            if (def == null || stoneDef == null) { Send(row.Item.Guid); return; }

            var target = row.Item;
            long targetGuid = target.Guid;
            int type = stoneDef.GrindType;
            int grade = RanItemCustom.GetGrade(target, type, def);
            int need = RanItemCustom.ConsumeNum(target, def, stoneDef);
            bool special = RanItemCustom.ConditionCheck(target, def, stoneDef, stone.Count) == RanGrindingCondition.AskServer;

            float success = RanItemCustom.SuccessRate(def, grade);
            float destroy = RanItemCustom.BreakChance(def, grade, type);
            float reset = ResetChance(def, grade);

            // Below +4 is risk-free; the rate and anti-reset charms only act from +4 to +8.
            bool riskyGrade = grade >= 4;
            bool usingAntiReset = grade >= 4 && grade < 9;
            bool risky = destroy > 0f;

            var antiDisappear = FindCharm(AntiDisappearType);
            var upgradeCharm = FindCharm(IncGrindingRateType);
            var antiReset = FindCharm(AntiResetType);

            var request = new RanConfirmDialog.Request
            {
                Title = Tr.T("ยืนยันตีบวก"),
                Item = target,
                ShowItem = true,
                Change = $"+{grade} → +{grade + 1}",
                ConfirmLabel = Tr.T("ตีบวก"),
                OnConfirm = () => Send(targetGuid),
            };
            string rateText = special ? "?" : $"{World.RanTextFormat.CutZero(success, 1)}%";
            request.Line(Tr.F("โอกาสสำเร็จ <b><color=#8CF2FF>{0}</color></b>   ·   ใช้ {1} x{2} (มี {3})",
                rateText, stoneDef.Name, need, stone.Count));
            if (!riskyGrade && !special)
            {
                request.Line(Tr.T("ต่ำกว่า +4 สำเร็จแน่นอน ไม่มีความเสี่ยง"));
                // Nothing to lose below +4, so the confirm can be skipped from here on.
                request.DontAskKey = "grind_safe";
                request.DontAskLabel = Tr.T("การตีบวกที่ไม่มีความเสี่ยง (+0 ถึง +3)");
            }
            else if (!special)
            {
                float failure = Mathf.Max(0f, 100f - success);
                float resetOnly = Mathf.Max(0f, failure - reset);
                var line = new System.Text.StringBuilder(Tr.T("ถ้าพลาด: "));
                line.Append(Tr.F("หินหาย ระดับคงเดิม {0}%", World.RanTextFormat.CutZero(resetOnly, 1)));
                if (reset > 0f)
                    line.Append("  ·  ").Append(Tr.F("<color=#FFB35C>รีเซ็ตเป็น +0 {0}%</color>",
                        World.RanTextFormat.CutZero(Mathf.Max(0f, reset - destroy), 1)));
                if (destroy > 0f)
                    line.Append("  ·  ").Append(Tr.F("<color=#FF6B5E>แตกหายถาวร {0}%</color>",
                        World.RanTextFormat.CutZero(destroy, 1)));
                request.Line(line.ToString());
            }
            else
            {
                // Special items/stones use a server-side table, so no local estimate is shown.
                request.Line(Tr.T("ไอเทม/หินนี้ใช้ตารางพิเศษ - อัตราจริงเซิร์ฟเป็นผู้ตัดสิน"));
            }
            if (risky || special)
            {
                if (antiDisappear.Worn > 0)
                    request.Ok(Tr.F("ยันต์กันของหาย: สวมอยู่ {0} ชิ้น (ถ้าแตกจะกันไว้ และใช้ไป 1 ชิ้น)", antiDisappear.Worn));
                else if (antiDisappear.InBag.Count > 0)
                    request.Missing(Tr.F("ยันต์กันของหาย: มีในกระเป๋า {0} ชิ้น แต่ยังไม่ได้สวม - ตอนนี้ไม่มีผล", antiDisappear.BagCount));
                else
                    request.Missing(Tr.T("ยันต์กันของหาย: ไม่มี"));
            }

            if (usingAntiReset)
            {
                if (antiReset.Worn > 0)
                    request.Ok(Tr.T("ยันต์กันรีเซ็ต: สวมอยู่ (พลาดแล้วลดระดับลงแทนการรีเซ็ต)"));
                else if (antiReset.InBag.Count > 0 && reset > 0f)
                    request.Missing(Tr.T("ยันต์กันรีเซ็ต: มีในกระเป๋า แต่ยังไม่ได้สวม"));

                if (upgradeCharm.Worn > 0)
                {
                    if (antiReset.Worn > 0)
                        request.Missing(Tr.T("ยันต์เพิ่มโอกาส: สวมอยู่ แต่ไม่ทำงานเมื่อสวมยันต์กันรีเซ็ตด้วย"));
                    else request.Ok(Tr.T("ยันต์เพิ่มโอกาส: สวมอยู่ (เพิ่มโอกาสสำเร็จ · ใช้ 1 ชิ้นทุกครั้งที่ตี)"));
                }
                else if (upgradeCharm.InBag.Count > 0)
                    request.Missing(Tr.T("ยันต์เพิ่มโอกาส: มีในกระเป๋า แต่ยังไม่ได้สวม"));
            }
            else if (upgradeCharm.Worn > 0 || antiReset.Worn > 0)
                request.Line("<color=#9EA3AB>" + Tr.T(
                    "ยันต์เพิ่มโอกาส/กันรีเซ็ต มีผลเฉพาะ +4 ถึง +8 - ครั้งนี้จะไม่ถูกใช้") + "</color>");

            if (risky && antiDisappear.Worn == 0)
            {
                request.Risk = Tr.T("ไม่ได้สวมยันต์กันของหาย - ถ้าแตก ไอเทมหายถาวร กู้คืนไม่ได้");
                request.Danger = true;
            }
            else if (reset > 0f)
            {
                if (!usingAntiReset || antiReset.Worn <= 0)
                    request.Risk = Tr.T("ถ้ารีเซ็ต ระดับตีบวกจะกลับเป็น +0");
            }

            // An unbound target becomes bound when a bound stone or a bound charm is used on it.
            bool boundUse = false;
            if (!target.IsBound)
            {
                var causes = new List<string>();
                if (stone.IsBound) causes.Add(Tr.F("หิน \"{0}\"", stoneDef.Name));
                if (risky || special) AddBoundCharm(causes, AntiDisappearType);
                if (usingAntiReset)
                   {
                       AddBoundCharm(causes, AntiResetType);
                       AddBoundCharm(causes, IncGrindingRateType);
                   }
                if (causes.Count > 0)
                {
                    bool fromStone = stone.IsBound;
                    request.Line("<color=#FF6B5E>" +
                        Tr.F(fromStone
                            ? "ตีแล้ว \"{0}\" จะกลายเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมาย ฝากคลังกิลด์ไม่ได้ ขาย NPC ได้)"
                            : "ถ้ายันต์ถูกใช้ในครั้งนี้ \"{0}\" จะกลายเป็นผูกติดตัว (เทรด ตั้งร้าน ฝากขาย ส่งจดหมายไม่ได้)",
                            def.Name) + "</color>");
                    request.Line("<color=#FFB35C>" +
                        Tr.F("เพราะ {0} เป็นของผูกติดตัว (ซื้อด้วยพ้อยล็อค หรือได้จากของแจก/กิจกรรม)",
                            string.Join(" + ", causes)) + "</color>");

                    // Point at an unbound stack of the same stone when there is one.
                    int unbound = 0;
                    foreach (var owned in GameSession.Bag)
                        if (owned.MainId == stone.MainId && owned.SubId == stone.SubId && !owned.IsBound) unbound += owned.Count;
                    request.Line("<color=#9EA3AB>" + (fromStone && unbound > 0
                        ? Tr.F("มีหินชนิดเดียวกันแบบไม่ผูกในกระเป๋า {0} ก้อน - เลือกกองนั้นแทนได้ ของจะไม่ผูก", unbound)
                        : Tr.T("หิน/ยันต์ที่ซื้อด้วยพ้อยเติมเงินไม่ผูก ใช้แล้วของไม่ผูก")) + "</color>");
                    boundUse = true;
                }
            }
            GameSession.OwnedItem? suggested = null;
            string suggestLabel = null;
            if ((risky || special) && antiDisappear.Worn == 0 && antiDisappear.InBag.Count > 0)
            {
                suggested = antiDisappear.InBag[0];
                suggestLabel = Tr.T("สวมยันต์กันหายเลย");
            }
            else if (usingAntiReset && reset > 0f && antiReset.Worn == 0 && antiReset.InBag.Count > 0)
            {
                suggested = antiReset.InBag[0];
                suggestLabel = Tr.T("สวมยันต์กันรีเซ็ตเลย");
            }
            else if (usingAntiReset && upgradeCharm.Worn == 0 && antiReset.Worn == 0 && upgradeCharm.InBag.Count > 0 && success < 100f)
            {
                suggested = upgradeCharm.InBag[0];
                suggestLabel = Tr.T("สวมยันต์เพิ่มโอกาสเลย");
            }
            if (suggested is GameSession.OwnedItem charm)
            {
                request.SuggestLabel = suggestLabel;
                request.OnSuggest = () => WearCharm(charm, targetGuid);
                string displaced = DisplacedBy(charm);
                request.Note = string.IsNullOrEmpty(displaced) ? Tr.T("กดปุ่มสวมแล้ว ระบบจะถามยืนยันตีบวกอีกครั้งพร้อมสถานะใหม่")
                                                              : Tr.F("สวมแล้ว \"{0}\" ที่ใส่อยู่ช่องเดียวกันจะถูกถอดเข้ากระเป๋า · ระบบจะถามยืนยันตีบวกอีกครั้ง", displaced);
                request.DontAskKey = null;   // the next screen is the one that needs the choice
            }
            if (boundUse) request.DontAskKey = null;   // a binding warning must never be skipped
            RanConfirmDialog.Show(request);
        }

        /// <summary>Adds the first worn charm of the given type to the causes when that charm is bound.</summary>
        private static void AddBoundCharm(List<string> causes, int typeId)
        {
            foreach (var owned in GameSession.Worn)
            {
                if (owned.Count <= 0) continue;
                var def = RanItemTable.Get(owned.MainId, owned.SubId);
                if (def == null || def.TypeId != typeId) continue;
                if (owned.IsBound) causes.Add(Tr.F("ยันต์ \"{0}\" ที่สวมอยู่", def.Name));
                return;
            }
        }

        /// <summary>Worn and usable carried stacks of one charm type.</summary>
        private static Charm FindCharm(int typeId)
        {
            var charm = new Charm { InBag = new List<GameSession.OwnedItem>() };
            foreach (var owned in GameSession.Worn)
            {
                if (owned.Count <= 0) continue;
                var def = RanItemTable.Get(owned.MainId, owned.SubId);
                if (def == null || def.TypeId != typeId) continue;
                // Anti-disappear charms only count in the slot where they take effect.
                if (typeId != AntiDisappearType || owned.Slot == 7)
                    charm.Worn += owned.Count;
            }
            foreach (var owned in GameSession.Bag)
            {
                if (owned.Count <= 0) continue;
                var def = RanItemTable.Get(owned.MainId, owned.SubId);
                if (def == null || def.TypeId != typeId) continue;
                if (def.ReqLevelMin != 0 && GameSession.Level < def.ReqLevelMin) continue;
                if (def.ReqLevelMax != 0 && GameSession.Level > def.ReqLevelMax) continue;
                charm.InBag.Add(owned);
                charm.BagCount += owned.Count;
            }
            return charm;
        }

        /// <summary>Name of the worn item that equipping the charm would take off, if every slot it uses is occupied.</summary>
        private static string DisplacedBy(GameSession.OwnedItem charm)
        {
            var def = RanItemTable.Get(charm.MainId, charm.SubId);
            if (def == null) return null;
            string name = null;
            foreach (int slot in RanItemTable.SlotsForSuit(def.SuitSlot))
            {
                var worn = GameSession.WornAt(slot);
                if (worn.Count <= 0) return null;   // a free slot takes the charm without removing anything
                if (name == null)
                {
                    var wornDef = RanItemTable.Get(worn.MainId, worn.SubId);
                    name = wornDef != null ? wornDef.Name : null;
                }
            }
            return name;
        }

        /// <summary>
        /// Equips the charm without closing the window; when the item update arrives,
        /// OnItemsChanged opens the confirm for the same target again with the new charm state.
        /// </summary>
        private void WearCharm(GameSession.OwnedItem charm, long targetGuid)
        {
            var net = World.WorldNet.Instance;
            if (net == null) return;

            net.SendEquipItem(charm.MainId, charm.SubId, -1, charm.Guid);
            reconfirmGuid = targetGuid;
            reconfirmAt = Time.realtimeSinceStartup;

            var def = RanItemTable.Get(charm.MainId, charm.SubId);
            RanHudMobile.Instance?.ShowNotice(Tr.F("กำลังสวม {0}...", def != null ? def.Name : string.Empty));
        }

        /// <summary>
        /// Chance of a reset to +0: the failure share times the level table's reset rate; 0 below +4.
        /// </summary>
        private static float ResetChance(RanItemTable.Item def, int grade)
        {
            if (def == null || grade < 4) return 0f;

            var info = RanItemLevel.Get(def.Level);
            if (grade >= info.ResetRateByGrade.Length
             || grade >= info.SuccessRateByGrade.Length) return 0f;

            float failure = 100f - Mathf.Min(100f, info.SuccessRateByGrade[grade]);
            if (failure <= 0f) return 0f;
            return failure * Mathf.Clamp(info.ResetRateByGrade[grade], 0f, 100f) / 100f;
        }

        /// <summary>
        /// Sends the grind request for the target if it is still in the bag; the server decides
        /// the outcome and answers with the feedback handled by PrintFb.
        /// </summary>
        private void Send(long targetGuid)
        {
            if (waiting || World.WorldNet.Instance == null || !IsOpen) return;
            bool found = false;
            foreach (var owned in GameSession.Bag)
                if (owned.Guid == targetGuid && owned.Count > 0) { found = true; break; }
            if (!found) return;

            waiting = true;
            World.WorldNet.Instance.SendGrindItem(targetGuid, stone.Guid);
        }
        /// <summary>
        /// Prints the parsed grinding feedback to chat and as a notice and plays the matching sound.
        /// </summary>
        public static void PrintFb(Fb fb)
        {
            var hud = RanHudMobile.Instance;
            var lines = new List<(string text, Color colour)>();
            var grey = new Color(0.70f, 0.70f, 0.70f);
            var green = new Color(0.60f, 0.98f, 0.60f);
            var blue = new Color(0.53f, 0.81f, 0.98f);

            if (fb.Condition != (int)RanGrindingCondition.Success)
            {
                string msg = RanItemCustom.ConditionText((RanGrindingCondition)fb.Condition, 0);
                if (!string.IsNullOrEmpty(msg)) lines.Add((msg, grey));
            }
            else if (fb.EmFb == 0)
            {
                lines.Add((RanGameText.Get("EMGRINDING_FAIL"), grey));
                if (fb.Terminate != 0)
                    lines.Add((RanGameText.Get("EMGRINDING_TERMINATE"), grey));
                else if (fb.Reset != 0)
                {
                    bool anti = (fb.Result & ResultAntiReset) != 0;
                    bool charm = (fb.Result & ResultAntiDisappear) != 0;
                    if (anti && charm)
                        lines.Add((RanGameText.Get("EMGRINDING_ANTIDISAPPER_AND_ANTIRESET"), green));
                    else if (charm)
                        lines.Add((RanGameText.Get("EMGRINDING_ANTIDISAPPEAR"), green));
                    if (charm)
                        lines.Add((Tr.T("ยันต์กันของหายถูกใช้ไป 1 ชิ้น"), green));
                    else if (anti)
                    {
                        int dropped = fb.GradeCurrent - fb.GradePrev;
                        lines.Add((RanItemCustom.Printf(RanGameText.Get("EMGRINDING_ANTIRESET"), dropped), green));
                    }
                    else
                        lines.Add((RanGameText.Get("EMGRINDING_RESET"), grey));
                }
            }
            else if (fb.GradePrev < fb.GradeCurrent)
                lines.Add((RanGameText.Get("EMGRINDING_SUCCEED"), blue));
            else if (fb.GradePrev == fb.GradeCurrent)
                lines.Add((RanItemCustom.Printf(RanGameText.Get("EMGRINDING_SUCCEED_SAME_GRADE"), (int)fb.GradeCurrent), blue));
            else
                lines.Add((RanItemCustom.Printf(RanGameText.Get("EMGRINDING_SUCCEED_DEC_GRADE"), (int)fb.GradePrev, (int)fb.GradeCurrent), blue));

            // The outcome decides the sound: success first, then a saved item, then broken, then reset.
            if (fb.Condition == (int)RanGrindingCondition.Success)
            {
                string effect = fb.EmFb != 0 ? "GRINDING_SUCCEED"
                    : (fb.Result & ResultAntiDisappear) != 0 ? "GRINDING_FAIL"
                    : fb.Terminate != 0 ? "GRINDING_BROKEN"
                    : fb.Reset != 0 ? "GRINDING_RESET"
                    : "GRINDING_FAIL";
                RanSoundTable.PlayNamed(effect, 1f);
            }

            foreach (var line in lines)
            {
                if (hud == null) Debug.Log("[grind] " + line.text);
                else hud.AddChatLine("<color=#" + ColorUtility.ToHtmlStringRGB(line.colour) + ">" + line.text + "</color>");
            }
            if (lines.Count > 0) hud?.ShowNotice(lines[lines.Count - 1].text);
            if (current != null) current.waiting = false;
        }

        private void Outline(RectTransform target, Color colour)
        {
            // Four 1‑px bars.
            var edges = new[]
            {
                (new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 0f)),
                (new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(0f, 1f)),
                (new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f)),
                (new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-1f, 0f), new Vector2(0f, 0f)),
            };
            foreach (var edge in edges)
            {
                var bar = new GameObject("Edge", typeof(RectTransform), typeof(Image));
                bar.transform.SetParent(target, false);
                var rect = bar.GetComponent<RectTransform>();
                rect.anchorMin = edge.Item1;
                rect.anchorMax = edge.Item2;
                rect.offsetMin = edge.Item3;
                rect.offsetMax = edge.Item4;
                var image = bar.GetComponent<Image>();
                image.color = colour;
                image.raycastTarget = false;
            }
        }

        // ── Palette ──
        private static readonly Color GroundBack = Ep1Theme.A(Ep1Theme.Panel, 0.98f);
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color Good = new Color(0.55f, 0.95f, 1f);
        private static readonly Color Warn = new Color(1f, 0.78f, 0.35f);
        private static readonly Color Bad = new Color(1f, 0.42f, 0.40f);

        // Layout metrics.
        private static class Design
        {
            public const float Width = 300f, Height = 386f, Pad = 8f, HeadH = 46f, GuardH = 20f, RowH = 46f;
            public const float Icon = 36f;
        }

        /// <summary>One pooled candidate row.</summary>
        private sealed class Row
        {
            public RectTransform Root;
            public Image Icon;
            public Image Back;
            public Text Name;
            public Text Arrow;
            public Text Stones;
            public Text Rate;
            public Text Reason;
            public RanHudButton Button;
            public GameSession.OwnedItem Item;
            public bool Enabled;
        }

        private struct Charm { public int Worn; public List<GameSession.OwnedItem> InBag; public int BagCount; }

        /// <summary>Decoded grinding feedback, one per packet the server sends back.</summary>
        public struct Fb
        {
            public int Condition;
            public int Result;          // ResultAntiDisappear / ResultAntiReset bits
            public byte EmFb, Reset, Terminate, GradePrev, GradeCurrent;
        }
    }
}
