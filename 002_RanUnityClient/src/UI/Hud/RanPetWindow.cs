/*
 * Builds and refreshes a single shared pet window from RanPetClient state, with three modal picker
 * sheets for color, style and skill. The static entry points create the window on first use, open
 * it, rebuild it and can then show a sheet for a given card. Refresh wipes the pane and lays out
 * two columns. The left column holds name, type, fullness bar, skin time, sad status and the
 * accessory slots; the right holds the two active skill slots, the learned list and the per-slot
 * effect lines. A row of four action buttons sits at the bottom. While the component is enabled,
 * every RanPetClient.Changed event rebuilds the whole window and closes any open sheet. The three
 * pickers share one sheet field, and each closes the previous sheet before opening its own.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // สัตว์เลี้ยง
    public sealed class RanPetWindow : RanAtlasWindow
    {
        /// <summary>
        /// Lazily created by whichever static entry point runs first, then reused by all later
        /// calls.
        /// </summary>
        static RanPetWindow instance;

        // 520 × 480. ฝั่งที่มีสัตว์เปิด 2 คอลัมน์เท่า ๆ กัน — ซ้าย สัตว์ / ขวา สกิล
        const float LabelW  = 120f;

        /// <summary>
        /// Column origin and width read by Row. Refresh sets them to the left column before its
        /// first Row call, so rows always land in the left column.
        /// </summary>
        float colX, colW;

        /// <summary>
        /// Parent of everything Refresh builds; its children are destroyed and recreated on every
        /// refresh.
        /// </summary>
        RectTransform pane;
        /// <summary>
        /// The currently open picker overlay, or null. All three pickers store their overlay here,
        /// so only one can be tracked at a time.
        /// </summary>
        RectTransform sheet;
        /// <summary>
        /// Shown instead of the pane when no pet is out.
        /// </summary>
        Text emptyText;

        /// <summary>
        /// Refreshes only when the toggle leaves the window open, because a hidden window does not
        /// need rebuilding.
        /// </summary>
        public static void Toggle(Transform canvas)
        {
            if (instance == null) instance = Create<RanPetWindow>(canvas);
            instance.Toggle();
            if (instance.IsOpen) instance.Refresh();
        }

        /// <summary>
        /// Toggles only when the window is closed, so an already open window is not hidden. Refresh
        /// must run before the picker: Refresh calls CloseSheet, so running it afterwards would
        /// remove the sheet that was just shown.
        /// </summary>
        public static void OpenColorPicker(Transform canvas, GameSession.OwnedItem card)
        {
            if (instance == null) instance = Create<RanPetWindow>(canvas);
            if (!instance.IsOpen) instance.Toggle();
            instance.Refresh();
            instance.ShowColorPicker(card);
        }

        /// <summary>
        /// Same order as the color picker: open if needed, rebuild, then show the style sheet for
        /// the card.
        /// </summary>
        public static void OpenStylePicker(Transform canvas, GameSession.OwnedItem card)
        {
            if (instance == null) instance = Create<RanPetWindow>(canvas);
            if (!instance.IsOpen) instance.Toggle();
            instance.Refresh();
            instance.ShowStylePicker(card);
        }

        /// <summary>
        /// Uses the summon window word when that lookup returns non-null, otherwise falls back to
        /// the pet name word.
        /// </summary>
        protected override string Title =>
            RanGameWord.GetOrNull("SUMMON_WINDOW_STATIC", 0)
            ?? RanGameWord.Get("PET_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(520f, 480f);
        protected override float HeightFraction => 0.84f;
        protected override float FillScale => 1.85f;

        static readonly UnityEngine.Color PanelBack = Ep1Theme.Deep;
        static readonly UnityEngine.Color PanelEdge = Ep1Theme.Raised;
        static readonly UnityEngine.Color RowEdge   = Ep1Theme.Raised;
        static readonly UnityEngine.Color TextOn    = Ep1Theme.Light;
        static readonly UnityEngine.Color TextOff   = Ep1Theme.Muted;
        static readonly UnityEngine.Color Gold      = Ep1Theme.Gold;
        static readonly UnityEngine.Color BarOk     = new UnityEngine.Color(0.36f, 0.80f, 0.38f, 0.95f);
        static readonly UnityEngine.Color BarLow    = new UnityEngine.Color(0.90f, 0.20f, 0.18f, 0.95f);

        /// <summary>
        /// Falls back to the design size while Client is not yet laid out (1 or less), so the
        /// layout math never divides or positions against zero.
        /// </summary>
        float W => Client.x > 1f ? Client.x : 520f;
        float H => Client.y > 1f ? Client.y : 480f;

        /// <summary>
        /// Builds the fixed parts once: background, empty text and pane. The pane keeps a 10-pixel
        /// margin on every side, so a 520-wide client gives a 500-wide pane.
        /// </summary>
        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, W, H));
            Image bg = back.gameObject.AddComponent<Image>(); bg.color = PanelBack; bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            emptyText = TextAt(Body, "Empty", new Vector4(10f, H * 0.5f - 12f, W - 20f, 24f), Tr.T("ไม่มีสัตว์เลี้ยงออกมา — ใช้บัตรสัตว์เลี้ยงจากกระเป๋า"), TextAnchor.MiddleCenter, TextOff);
            emptyText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            emptyText.horizontalOverflow = HorizontalWrapMode.Wrap;
            pane  = Place(Body, "Pane", new Vector4(10f, 10f, W - 20f, H - 20f));
            // Refresh returns early while pane is null, so this is the first call that actually
            // draws content.
            Refresh();
        }

        /// <summary>
        /// Subscribing on enable and unsubscribing on disable keeps the handler count balanced, so
        /// repeated show and hide cycles never stack duplicate Refresh calls.
        /// </summary>
        void OnEnable()  => RanPetClient.Changed += Refresh;
        void OnDisable() => RanPetClient.Changed -= Refresh;

        /// <summary>
        /// A negative mid marks an empty slot. An unknown skill or a blank name falls back to
        /// "mid/sid", so (3, 7) shows as "3/7".
        /// </summary>
        static string SkillName(int mid, int sid)
        {
            if (mid < 0) return Tr.T("ว่าง");
            RanSkillTable.Skill skill = RanSkillTable.Get(mid, sid);
            return skill != null && !string.IsNullOrEmpty(skill.Name) ? skill.Name : string.Format("{0}/{1}", mid, sid);
        }

        // ผลสกิลของระดับที่เรียนแล้ว
        static string EffectOfLearned(int mid, int sid)
        {
            RanSkillTable.Skill skill = RanSkillTable.Get(mid, sid);
            if (skill == null) return string.Empty;
            // idx stays 0 when the skill is absent from Learned, so level 1 data is used. Learned
            // levels are 0-based and At is given idx + 1; for example, Item3 = 2 reads level 3. A
            // missing level sends Var 0.
            short idx = 0;
            foreach (var learned in RanPetClient.Learned)
            {
                if (learned.Item1 == mid && learned.Item2 == sid) { idx = learned.Item3; break; }
            }
            RanSkillTable.LevelData level = skill.At(idx + 1);
            return RanPetClient.FactEffectText(new RanPetClient.SkillFact { Mid = mid, Sid = sid, Type = skill.BasicType, Var = level != null ? level.Value : 0f });
        }

        // รูปไอคอนสกิลของสัตว์
        RectTransform SkillIcon(RectTransform parent, string name, Vector4 win, int mid, int sid)
        {
            // Returns null without creating anything for empty slots or skills without an icon
            // texture. Callers use that null to decide the label offset.
            if (mid < 0) return null;
            Sprite icon = RanSkillTable.Get(mid, sid)?.Icon;
            if (icon == null || icon.texture == null) return null;
            RectTransform r = Place(parent, name, win);
            var raw = r.gameObject.AddComponent<RawImage>();
            raw.texture = icon.texture;
            raw.raycastTarget = false;
            Rect uv = icon.textureRect;
            // Converts the sprite's pixel rectangle into normalized UVs so the RawImage shows only
            // this sprite's region of the atlas texture. For example, x = 64 on a 256-wide texture
            // gives u = 0.25.
            raw.uvRect = new Rect(uv.x / icon.texture.width, uv.y / icon.texture.height, uv.width / icon.texture.width, uv.height / icon.texture.height);
            return r;
        }

        void Refresh()
        {
            // Changed can fire before BuildContent has created the pane; this guard skips those
            // calls.
            if (pane == null) return;
            bool has = RanPetClient.HasPet;
            emptyText.gameObject.SetActive(!has);
            pane.gameObject.SetActive(has);
            // The window is rebuilt from scratch each time. Any open sheet is closed as well,
            // since its choices were built from the old state.
            Clear(pane);
            CloseSheet();
            if (!has) return;

            float full = W - 20f;
            // ช่องละเท่ากัน
            float cw = (full - 24f) * 0.5f;
            float colRight = cw + 24f;
            float rightW = full - colRight;
            colX = 0f; colW = cw;
            float y = 0f;

            Row(y, RanGameWord.Get("PET_TEXT_STATIC", 0),
                string.IsNullOrEmpty(RanPetClient.Name) ? "-" : RanPetClient.Name, Gold);
            y += 28f;
            Label(pane, "RenameHint", new Vector4(LabelW, y - 4f, cw - LabelW, 28f), Tr.T("(ตั้งชื่อด้วยบัตรเปลี่ยนชื่อ)"), TextOff, TextAnchor.MiddleLeft);
            y += 28f;
            Row(y, RanGameWord.Get("PET_TEXT_STATIC", 1),
                WorldNet.CrowNameOf(RanPetClient.CrowMid | (RanPetClient.CrowSid << 16)) ?? "-", TextOn);
            y += 28f;

            // ป้อน
            int full_ = RanPetClient.Full, max = Mathf.Max(1, RanPetClient.MaxFull);
            Label(pane, "FullLabel", new Vector4(0f, y, LabelW, 28f), RanGameWord.Get("ITEM_PET_FULL", 0), TextOff, TextAnchor.MiddleLeft);
            RectTransform bar = Place(pane, "BarBack", new Vector4(LabelW, y + 6f, cw - LabelW, 16f));
            Image barBack = bar.gameObject.AddComponent<Image>(); barBack.color = new UnityEngine.Color(0.05f, 0.05f, 0.07f, 1f); barBack.raycastTarget = false;
            RanPartyWindowParts.Outline(bar, RowEdge);
            // The fill width is the inner bar width (one pixel of border on each side) times the
            // clamped fraction. With cw = 238 the bar is 118 wide and the inner width is 116, so
            // 30/60 gives a 58-pixel fill. The fill turns red when IsHungry.
            float frac = Mathf.Clamp01((float)full_ / max);
            RectTransform save = Place(bar, "Fill", new Vector4(1f, 1f, Mathf.Max(0f, (cw - LabelW - 2f) * frac), 14f));
            Image fill = save.gameObject.AddComponent<Image>(); fill.color = RanPetClient.IsHungry ? BarLow : BarOk; fill.raycastTarget = false;
            Label(bar, "FullValue", new Vector4(0f, 0f, cw - LabelW, 16f), string.Format("{0}/{1}", full_, max) + (RanPetClient.IsHungry ? Tr.T("  (หิว)") : string.Empty), TextOn, TextAnchor.MiddleCenter);
            y += 32f;

            // โฉม กับ เศร้า
            if (RanPetClient.HasSkin)
            {
                int left = RanPetClient.SkinSecondsLeft;
                string sname = string.IsNullOrEmpty(RanPetClient.SkinName)
                    ? string.Format("{0}/{1}", RanPetClient.SkinMobMid, RanPetClient.SkinMobSid)
                    : RanPetClient.SkinName;
                // Splits the remaining seconds into h:mm:ss; for example, 3725 shows as 1:02:05.
                Row(y, Tr.T("โฉม"), Tr.F("{0}  (เหลือ {1}:{2:00}:{3:00})", sname, left / 3600, left / 60 % 60, left % 60), TextOn);
                y += 28f;
            }
            if (RanPetClient.Sad)
            {
                Row(y, Tr.T("สถานะ"), Tr.T("เศร้า (เจ้าของล้ม)"), BarLow);
                y += 28f;
            }

            // Continues the left column below the optional rows. The returned y is only the left
            // column's end, because the right column restarts from the top.
            y = BuildAccessories(y, cw);

            // สกิลคอลัมน์ขวา
            y = 0f;
            // Right column starts again at y = 0, beside the pet details.
            Label(pane, "SkillTitle", new Vector4(colRight, y, rightW, 28f), RanGameWord.Get("PET_NAME_STATIC", 1), Gold, TextAnchor.MiddleLeft);
            y += 28f;
            // Two slot buttons share the right column with a 12-pixel gap: (238 - 12) / 2 = 113
            // each.
            float slotW = (rightW - 12f) * 0.5f;
            for (int i = 0; i < 2; i++)
            {
                // Copies the index so each button's lambda keeps its own slot. The for variable is
                // shared across iterations, so capturing i directly would give 2 in both lambdas.
                int captured = i;
                // Slots at or past MaxSkillSlot are drawn locked. A null action makes Button grey
                // them out and give them a no-op handler.
                bool on = i < RanPetClient.MaxSkillSlot;
                var slot = RanPetClient.Active[i];
                string label = (i == 0 ? "A: " : "B: ") + (on ? SkillName(slot.Item1, slot.Item2) : Tr.T("ยังไม่เปิด (บัตรสกิลคู่)"));
                float xx = colRight + i * (slotW + 12f);
                Button(pane, "Slot" + i, new Vector4(xx, y, slotW, 44f), label, on ? new System.Action(() => ShowSkillPicker(captured)) : null);
                float iconS = 32f;
                // Passing -1 for a locked slot makes SkillIcon draw nothing.
                SkillIcon(pane, "SlotIcon" + i, new Vector4(xx + 8f, y + 6f, iconS, iconS), on ? slot.Item1 : -1, slot.Item2);
            }
            y += 50f;

            // รายการสกิลที่เรียน + ผลของสกิลนั้น
            var knowledge = new System.Collections.Generic.List<string>();
            foreach (var learned in RanPetClient.Learned)
            {
                // An unknown skill passes basic type -1 to ShortEffectText.
                string effect = RanPetClient.ShortEffectText(RanSkillTable.Get(learned.Item1, learned.Item2)?.BasicType ?? -1);
                // Levels are stored 0-based and shown 1-based, so Item3 = 0 reads "Lv1".
                knowledge.Add(string.Format("{0} Lv{1}", SkillName(learned.Item1, learned.Item2), learned.Item3 + 1)
                    + (string.IsNullOrEmpty(effect) ? string.Empty : " (" + effect + ")"));
            }
            Label(pane, "LearnedTitle", new Vector4(colRight, y, LabelW, 28f), Tr.T("เรียนแล้ว"), TextOff, TextAnchor.MiddleLeft);
            Label(pane, "Learned", new Vector4(colRight + LabelW, y, rightW - LabelW, 44.8f), knowledge.Count == 0 ? "-" : string.Join(", ", knowledge.ToArray()), TextOn, TextAnchor.UpperLeft).horizontalOverflow = HorizontalWrapMode.Wrap;
            y += 44.8f;
            // Each fact line shows the skill name plus its effect when the fact is set. Otherwise
            // it falls back to the name of the active skill in that slot, if the slot is open and
            // filled, and to "-" when neither applies.
            for (int i = 0; i < RanPetClient.Facts.Length; i++)
            {
                var fact = RanPetClient.Facts[i];
                string text;
                if (fact.IsSet)
                {
                    string effect = RanPetClient.FactEffectText(fact);
                    text = SkillName(fact.Mid, fact.Sid) + (string.IsNullOrEmpty(effect) ? string.Empty : "  -  " + effect);
                }
                else if (i < RanPetClient.MaxSkillSlot && RanPetClient.Active[i].Item1 >= 0)
                    text = SkillName(RanPetClient.Active[i].Item1, RanPetClient.Active[i].Item2);
                else
                    text = "-";
                int iconMid = fact.IsSet ? fact.Mid : (i < RanPetClient.MaxSkillSlot ? RanPetClient.Active[i].Item1 : -1);
                int iconSid = fact.IsSet ? fact.Sid : RanPetClient.Active[i].Item2;
                // Shifts the value label 24 pixels right only when an icon was actually created.
                float iconW = SkillIcon(pane, "FactIcon" + i, new Vector4(colRight + LabelW, y + 4f, 20f, 20f), iconMid, iconSid) != null ? 24f : 0f;
                Label(pane, "FactL" + i, new Vector4(colRight, y, LabelW, 28f), i == 0 ? Tr.T("ผลสกิล A") : Tr.T("ผลสกิล B"), TextOff, TextAnchor.MiddleLeft);
                Label(pane, "FactV" + i, new Vector4(colRight + LabelW + iconW, y, rightW - LabelW - iconW, 28f), text, TextOn, TextAnchor.MiddleLeft);
                y += 28f;
            }

            // ปุ่มล่าง
            float by = H - 20f - 44f, gap = 8f, width = (full - gap * 3f) / 4f;
            Button(pane, "Unuse", new Vector4(0f,            by, width, 44f), Tr.T("เรียกกลับ"), () => RanPetClient.Unuse());
            Button(pane, "Feed",  new Vector4((width+gap), by, width, 44f), Tr.T("ให้อาหาร"), FeedFromBag);
            Button(pane, "Funny", new Vector4((width+gap)*2f, by, width, 44f), Tr.T("เล่นด้วย"),
                () => { int state = UnityEngine.Random.Range(1, 4); RanPetClient.MyView?.PlayFunny(state); RanPetClient.SendFunny(state); });
            Button(pane, "Close", new Vector4((width+gap)*3f, by, width, 44f), Tr.T("ปิด"), Hide);
        }

        // ชุดสัตว์เลี้ยง
        float BuildAccessories(float y, float w)
        {
            // Draws slots A and B side by side in the left column and returns y moved past them: 4
            // + 28 + 48 = 80 pixels in total.
            y += 4f;
            Label(pane, "AccTitle", new Vector4(0f, y, w, 28f), Tr.T("ชุดสัตว์เลี้ยง"), Gold, TextAnchor.MiddleLeft);
            y += 28f;
            float slotW = (w - 12f) * 0.5f;
            for (int i = 0; i < 2; i++)
            {
                // Slot index 0 and 1 map to suit numbers 9 and 10, which are what TakeOffAccessory
                // receives.
                int suit = 9 + i;
                GameSession.OwnedItem? stack = RanPetClient.Accessories[i];
                float xx = i * (slotW + 12f);
                RectTransform slot = Place(pane, "Acc" + i, new Vector4(xx, y, slotW, 44f));
                Image slotBack = slot.gameObject.AddComponent<Image>(); slotBack.color = new UnityEngine.Color(0.06f, 0.065f, 0.08f, 1f); slotBack.raycastTarget = false;
                RanPartyWindowParts.Outline(slot, RowEdge);
                Label(slot, "Cap", new Vector4(8f, 2f, slotW - 16f, 18f), i == 0 ? Tr.T("ช่อง A") : Tr.T("ช่อง B"), TextOff, TextAnchor.MiddleLeft);
                // Uses the item table name, or "main/sub" when the table has no entry, or the
                // empty-slot text when nothing is equipped.
                string name = stack != null ? (RanItemTable.Get(stack.Value.MainId, stack.Value.SubId)?.Name ?? stack.Value.MainId + "/" + stack.Value.SubId) : Tr.T("ว่าง");
                Text nm = Label(slot, "Name", new Vector4(8f, 22f, slotW - 78f, 20f), name, stack != null ? TextOn : TextOff, TextAnchor.MiddleLeft);
                nm.horizontalOverflow = HorizontalWrapMode.Overflow;
                // The take-off button exists only for occupied slots. It captures suit, which is
                // declared inside the loop, so each button keeps its own value.
                if (stack != null) Button(slot, "Off", new Vector4(slotW - 68f, 6f, 60f, 32f), Tr.T("ถอด"), () => RanPetClient.TakeOffAccessory(suit));
            }
            y += 48f;
            return y;
        }

        // อาหารสัตว์เลี้ยงชิ้นแรกในกระเป๋า
        public static long FirstFoodGuid()
        {
            // Returns the guid of the first bag stack that is pet food and has a nonzero guid. 0
            // means none found, and callers treat 0 as absent.
            foreach (var stack in GameSession.Bag)
            {
                RanItemTable.Item it = RanItemTable.Get(stack.MainId, stack.SubId);
                if (it != null && it.IsPetFood && stack.Guid != 0) return stack.Guid;
            }
            return 0;
        }

        // บัตรที่ใช้ล่าสุดก่อนถ้ายังอยู่ในกระเป๋า ไม่งั้นบัตรสัตว์เลี้ยงใบแรก
        public static long FirstCardGuid()
        {
            // The last used card wins only while a stack with that guid is still in the bag.
            // Otherwise the first pet card in bag order is used, and 0 is returned when there is
            // none.
            long cardGuid = RanPetClient.LastCardGuid;
            if (cardGuid != 0)
            {
                foreach (var stack in GameSession.Bag)
                    if (stack.Guid == cardGuid) return cardGuid;
            }
            foreach (var stack in GameSession.Bag)
            {
                RanItemTable.Item it = RanItemTable.Get(stack.MainId, stack.SubId);
                if (it != null && it.IsPetCard && stack.Guid != 0) return stack.Guid;
            }
            return 0;
        }

        void FeedFromBag()
        {
            long food = FirstFoodGuid();
            if (food == 0) { RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีอาหารสัตว์เลี้ยงในกระเป๋า")); return; }
            // Uses the current pet's card when a pet is out and its card guid is known, and
            // searches the bag otherwise. Either missing item shows a notice and sends nothing.
            long card = RanPetClient.HasPet && RanPetClient.CardGuid != 0 ? RanPetClient.CardGuid : FirstCardGuid();
            if (card == 0) { RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีบัตรสัตว์เลี้ยงในกระเป๋า")); return; }
            RanPetClient.GiveFood(card, food);
        }

        // เลือกสีสัตว์เลี้ยงด้วยบัตร
        void ShowColorPicker(GameSession.OwnedItem card)
        {
            // Drops any previous sheet first so the sheet field never loses track of an overlay
            // still on screen.
            CloseSheet();
            Color[] swatches =
            {
                Color.white, new Color(0.15f, 0.15f, 0.15f), new Color(0.9f, 0.15f, 0.15f), new Color(1f, 0.55f, 0.1f),
                new Color(1f, 0.9f, 0.2f), new Color(0.25f, 0.8f, 0.3f), new Color(0.2f, 0.85f, 0.9f), new Color(0.25f, 0.4f, 0.95f),
                new Color(0.6f, 0.3f, 0.9f), new Color(1f, 0.55f, 0.8f), new Color(0.55f, 0.35f, 0.15f), new Color(0.6f, 0.62f, 0.66f)
            };
            float w = 320f, pad = 8f, cell = 64f, gap = 8f;
            // Pets with a fixed color still see the grid, but every swatch is made
            // non-interactable and a hint is added above it.
            bool fixedColor = !RanPetClient.ChangeableColor;
            float hintH = fixedColor ? 40f : 0f;
            // Twelve swatches in four columns make three rows. For a changeable pet: 8 + 26 + 0 +
            // 3 × 72 + 42 + 8 = 300 pixels tall.
            float h = pad + 26f + hintH + 3 * (cell + gap) + 42f + pad;
            sheet = Overlay("Sheet", (W - w) * 0.5f, (H - h) * 0.5f, w, h);
            RectTransform p = sheet;
            TextAt(p, "Caption", new Vector4(0f, pad, w, 22f), Tr.T("เลือกสีสัตว์เลี้ยง"), TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            float y = pad + 26f;
            if (fixedColor)
            {
                TextAt(p, "Hint", new Vector4(pad, y, w - pad * 2f, hintH - 4f), Tr.T("สัตว์เลี้ยงชนิดนี้เปลี่ยนสีไม่ได้"), TextAnchor.MiddleCenter, TextOff).horizontalOverflow = HorizontalWrapMode.Wrap;
                y += hintH;
            }
            // Centers four 64-pixel cells with three 8-pixel gaps in the 320-wide sheet: (320 -
            // 256 - 24) / 2 = 20.
            float gridX = (w - 4 * cell - 3 * gap) * 0.5f;
            for (int i = 0; i < swatches.Length; i++)
            {
                Color c = swatches[i];
                // i % 4 is the column and i / 4 is the row, so swatch 5 lands in column 1 of row
                // 1.
                RectTransform s = Place(p, "Swatch" + i, new Vector4(gridX + (i % 4) * (cell + gap), y + (i / 4) * (cell + gap), cell, cell));
                Image img = s.gameObject.AddComponent<Image>(); img.color = c; img.raycastTarget = true;
                RanPartyWindowParts.Outline(s, RowEdge);
                Button b = s.gameObject.AddComponent<Button>();
                b.targetGraphic = img;
                if (fixedColor)
                {
                    b.interactable = false;
                }
                else
                {
                    // guid and c are per-iteration locals, so each listener sends its own swatch.
                    // The sheet is closed before the request is sent.
                    long guid = card.Guid;
                    b.onClick.AddListener(() => { CloseSheet(); RanPetClient.ChangeColor(guid, RanPetClient.Pack555(c)); });
                }
            }
            y += 3 * (cell + gap);
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), p, "Cancel",
                new Vector4(pad, y, w - pad * 2f, 38f), Ep7YesNo.Cancel, new Color(0.85f, 0.85f, 0.85f), CloseSheet);
        }

        // เลือกทรงสัตว์เลี้ยงด้วยบัตร
        void ShowStylePicker(GameSession.OwnedItem card)
        {
            CloseSheet();
            // The style count is clamped to 0–8 to keep the sheet bounded. With 0 the sheet shows
            // a hint and only the Cancel button.
            int count = Mathf.Clamp(RanPetClient.StyleNum, 0, 8);
            float w = 300f, cell = 42f, pad = 8f;
            float hintH = count == 0 ? 46f : 0f;
            // Height for count styles. For example, count 3 gives 8 + 26 + 3 × 47 + 42 + 8 = 225.
            float h = pad + 26f + hintH + count * (cell + 5f) + cell + pad;
            sheet = Overlay("Sheet", (W - w) * 0.5f, (H - h) * 0.5f, w, h);
            RectTransform p = sheet;
            TextAt(p, "Caption", new Vector4(0f, pad, w, 22f), Tr.T("เลือกทรงสัตว์เลี้ยง"), TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            float y = pad + 26f;
            if (count == 0)
            {
                TextAt(p, "Hint", new Vector4(pad, y, w - pad * 2f, hintH - 6f), Tr.T("สัตว์เลี้ยงชนิดนี้ไม่มีทรงให้เลือก"), TextAnchor.MiddleCenter, TextOff).horizontalOverflow = HorizontalWrapMode.Wrap;
                y += hintH;
            }
            for (int i = 0; i < count; i++)
            {
                int style = i;
                long guid = card.Guid;
                // Marks the style equal to RanPetClient.Style in gold with a "current" suffix. It
                // remains clickable.
                bool current = RanPetClient.Style == i;
                RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), p, "Style" + i, new Vector4(pad, y, w - pad * 2f, cell),
                    Tr.F("ทรงที่ {0}", i + 1) + (current ? Tr.T("  (ปัจจุบัน)") : string.Empty), current ? Gold : Color.white,
                    () => { CloseSheet(); RanPetClient.ChangeStyle(guid, style); });
                y += cell + 5f;
            }
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft), p, "Cancel",
                new Vector4(pad, y, w - pad * 2f, cell), Ep7YesNo.Cancel, new Color(0.85f, 0.85f, 0.85f), CloseSheet);
        }

        // เลือกสกิลสัตว์เลี้ยงลงช่อง
        void ShowSkillPicker(int slot)
        {
            CloseSheet();
            // Each entry carries its caption, the ids for its icon and its action, so the drawing
            // loop only lays them out.
            var items = new System.Collections.Generic.List<(string caption, int mid, int sid, System.Action act)>();
            foreach (var learned in RanPetClient.Learned)
            {
                int mid = learned.Item1, sid = learned.Item2;
                // A skill that CheckSkillChange reports as duplicated is still listed and
                // selectable; it only gets a label saying it is in the other slot.
                bool elsewhere = RanPetClient.CheckSkillChange(slot, mid, sid) == RanPetClient.SkillChangeFbDuplicated;
                string effect = EffectOfLearned(mid, sid);
                string shown = SkillName(mid, sid) + " Lv" + (learned.Item3 + 1) + (string.IsNullOrEmpty(effect) ? string.Empty : "  -  " + effect)
                    + (elsewhere ? Tr.T("  (อยู่อีกช่องแล้ว)") : string.Empty);
                items.Add((shown, mid, sid, () => RanPetClient.ChangeActiveSkill(slot, mid, sid)));
            }
            // The remove entry is added only when something is learned. It sends -1/-1, the same
            // empty marker SkillName and SkillIcon treat as no skill.
            if (RanPetClient.Learned.Count > 0)
                items.Add((Tr.T("ถอดสกิลออกจากช่องนี้"), -1, -1, () => RanPetClient.ChangeActiveSkill(slot, -1, -1)));

            bool hasNone = RanPetClient.Learned.Count == 0;
            float width = 300f;
            float itemH = 42f, gap = 5f, pad = 8f, header = 26f;
            float hintH = hasNone ? 60f : 0f;
            // Height counts at most six entries, matching the drawing loop, so entries past the
            // sixth are not shown.
            float height = pad + header + hintH + Mathf.Min(items.Count, 6) * (itemH + gap) + itemH + pad;
            sheet = Overlay("Sheet", (W - width) * 0.5f, (H - height) * 0.5f, width, height);
            RectTransform p = sheet;
            TextAt(p, "Caption", new Vector4(0f, pad, width, 22f), slot == 0 ? "Skill : A" : "Skill : B",
                TextAnchor.MiddleCenter, Gold).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            float y = pad + header;
            if (hasNone)
            {
                Text hint = TextAt(p, "Hint", new Vector4(pad, y, width - pad * 2f, hintH - 6f),
                    Tr.T("ยังไม่ได้เรียนสกิล\nใช้ \"หนังสือสกิลสัตว์เลี้ยง\" จากกระเป๋าตอนเรียกสัตว์ออกมา"),
                    TextAnchor.MiddleCenter, TextOff);
                hint.horizontalOverflow = HorizontalWrapMode.Wrap;
                hint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
                hint.resizeTextForBestFit = false;
                y += hintH;
            }
            for (int i = 0; i < Mathf.Min(items.Count, 6); i++)
            {
                // Copies the action into a local so the closure does not depend on the list or the
                // loop index.
                System.Action act = items[i].act;
                RectTransform r = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                    p, "Item" + i, new Vector4(pad, y, width - pad * 2f, itemH),
                    items[i].caption, Color.white, () => { CloseSheet(); act?.Invoke(); });
                SkillIcon(p, "ItemIcon" + i, new Vector4(pad + 8f, y + 5f, itemH - 10f, itemH - 10f),
                    items[i].mid, items[i].sid);
                y += itemH + gap;
            }
            RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft),
                p, "Cancel", new Vector4(pad, y, width - pad * 2f, itemH), Tr.T("ยกเลิก"), new Color(0.85f, 0.85f, 0.85f), CloseSheet);
        }

        void CloseSheet()
        {
            // Passes the field by reference so the shared helper can update the stored sheet.
            CloseModalOverlay(ref sheet);
        }

        RectTransform Overlay(string name, float x, float y, float w, float h)
        {
            // Every picker uses the panel colors and the same 0.45 overlay value.
            return ModalOverlay(name, x, y, w, h, PanelBack, PanelEdge, 0.45f);
        }

        void Row(float y, string caption, string value, Color valueColour)
        {
            // Names include y, so rows within one refresh get distinct object names.
            Label(pane, "L" + y, new Vector4(colX, y, LabelW, 28f), caption, TextOff, TextAnchor.MiddleLeft);
            Label(pane, "V" + y, new Vector4(colX + LabelW, y, colW - LabelW, 28f), value, valueColour, TextAnchor.MiddleLeft);
        }

        void Clear(RectTransform p)
        {
            // Walks the children backwards so each index stays valid while children are destroyed.
            for (int i = p.childCount - 1; i >= 0; i--) Destroy(p.GetChild(i).gameObject);
        }

        Text Label(RectTransform parent, string name, Vector4 win, string text, Color color, TextAnchor anchor)
        {
            Text t = TextAt(parent, name, win, text, anchor, color);
            // All labels use 12-point text scaled by Scale, never below MinFont.
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            return t;
        }

        /// <summary>
        /// A null action gives grey text and a no-op handler, so callers can pass null to show a
        /// disabled button.
        /// </summary>
        RectTransform Button(RectTransform parent, string name, Vector4 win, string caption, System.Action onRelease)
        {
            return RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c, TextAnchor.MiddleLeft),
                parent, name, win, caption, onRelease != null ? Color.white : new Color(0.5f, 0.5f, 0.5f), onRelease ?? (() => { }));
        }

        static class Design
        {
            public const float Width   = 520f;
            public const float Height  = 480f;
            public const float Pad     = 10f;
            public const float RowH    = 28f;
            public const float LabelW  = 100f;
            public const float SlotW   = 236f;
            public const float SlotH   = 44f;
            public const float ButtonW = 150f;
            public const float ButtonH = 44f;
        }
    }
}
