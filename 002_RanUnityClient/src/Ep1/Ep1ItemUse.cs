/*
 * Handles using an item from the inventory and provides the shared frame for the ep1 list windows.
 * Ep1ItemUse.TryUse tries the vehicle and card handlers first, then switches on the item's TypeId.
 * A case either sends a use at once, asks for confirmation, or opens a choice or PIN window whose
 * callback does the send later. Each picker keeps a list of choices and a matching list of values
 * or owned items, so the picked index maps back to what is sent. Ep1ListWindow builds the ground,
 * header, scrolling list and optional footer, then calls BuildExtra, and offers row, icon, label,
 * button and field helpers plus the Ensure singleton helper.
 */
namespace RanUnityClient.Ep1
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using RanUnityClient.Network;
    using RanUnityClient.UI;
    using RanUnityClient.UI.Hud;
    using RanUnityClient.World;

    /// <summary>
    /// The inventory use logic, behind the item menu.
    ///
    /// Vehicles are tried first, then the ep1 cards: the ones handled on their
    /// own, then the effect cards that send a use or open a picker.
    ///
    /// Returns true when it handled the use.
    /// </summary>
    public static class Ep1ItemUse
    {
        public static bool TryUse(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            // Vehicles first - the ep1 vehicle card is under the Ep1Card flag,
            // so without this it would fall into the effect-card cases below.
            if (Ep1Vehicle.TryUse(item, owned)) return true;

            // The null check comes after the vehicle call, so a null item reaches
            // Ep1Vehicle.TryUse first. Returning false here leaves non-card items to the caller.
            if (item == null || !item.IsEp1Card) return false;
            if (!Ep7ItemUse.GuardUse(item)) return true;  // unsafe use, held for confirmation
            // When the card handler takes the item, the TypeId switch below is never reached for
            // it.
            if (Ep1ItemCards.TryUse(item, owned)) return true;

            // Every case returns true. A TypeId with no case falls through to the final return
            // false.
            switch (item.TypeId)
            {
                // equipment lock - the code is asked twice
                case -1921: AskLockEnable(); return true;
                // The game text is used when the key exists. Otherwise the built-in text pair is
                // used. SendLockRecover runs only from the dialog's callback.
                case -1920:  // equipment lock recovery
                    RanConfirmDialog.Ask(item.Name, RanGameText.GetOrNull("RAN_EQUIPMENT_LOCK_RECOVER_INFO") ?? Tr.Pick("ขอดูรหัสล็อคอุปกรณ์?", "Show the equipment lock code?"),
                        Ep1Protocol.SendLockRecover, false);
                    return true;
                case 44:  // equipment remodel - 武器及防具強化器. wear it first, then use
                    // Only the owned item's guid is passed, and the remodel window takes over from
                    // there.
                    Ep1RebuildWindow.UseRemodelCard(owned.Guid);
                    return true;
                // These TypeIds send the use straight away with main id, sub id and guid. If
                // WorldNet.Instance is null, nothing is sent, but true is still returned.
                case -1915:
                case -1912:
                case -1906: case -1905: case -1903:
                case 67:
                case 99:
                    // plain card use
                    WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                    return true;
                case -1913:   // stat reset
                    // The lambda captures owned, so the use is sent only when the dialog confirms
                    // it.
                    RanConfirmDialog.Ask(item.Name, RanGameText.GetOrNull("MODAL_RESET_STATS") ?? Tr.Pick("รีเซ็ตค่าสเตตัสทั้งหมด?", "Reset all stats?"),
                        () => WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid), true);
                    return true;

                // This TypeId goes through SendOpenBox rather than SendUseItem.
                case -1908:   // mystery box - opened
                    WorldNet.Instance?.SendOpenBox(owned.MainId, owned.SubId, owned.Guid);
                    return true;

                // The picker cases return true as soon as the window opens. The send happens later
                // in the window's callback, or not at all if nothing is picked.
                case 75: PickScale(item); return true;
                // The gacha send carries no item ids or guid.
                case 97: Ep1Protocol.SendGacha(); return true;
                case 78: PickSchool(item); return true;
                case -1911: PickColor(item); return true;
                case -1910: PickKillFeed(item); return true;
                // This is a two-step pick. The target list is built with exclude set to the source
                // guid, so the same item cannot be both. For example, if source guid 500 is
                // picked, the second list skips guid 500.
                case 81: PickSuit(item, Tr.Pick("เลือกไอเทมต้นทาง (ย้ายค่าออก)", "Pick the source item"), src =>
                    PickSuit(item, Tr.Pick("เลือกไอเทมปลายทาง (รับค่า)", "Pick the target item"), dst => Ep1Protocol.SendItemTransfer(src.Guid, dst.Guid), exclude: src.Guid));
                    return true;
                // The card's own guid and the chosen item's guid are both sent, so the server gets
                // the card and its target together.
                case 71: PickSuit(item, Tr.Pick("เลือกชุดที่จะใช้บัตร", "Pick the item"), t => Ep1Protocol.SendRvCard(owned.Guid, t.Guid)); return true;
                case 72: PickSuit(item, Tr.Pick("เลือกชุดที่จะทำให้ไม่ดรอป", "Pick the item to make non-drop"), t => Ep1Protocol.SendNonDropCard(owned.Guid, t.Guid)); return true;
                // The filter keeps only items whose TypeId is -1908, the mystery box type handled
                // above. includeWorn stays false, so only the bag is listed.
                case -1907: PickBag(item.Name, Tr.Pick("เลือกกล่องลึกลับที่จะไข", "Pick the mystery box to unlock"),
                    d => d.TypeId == -1908,
                    box => Ep1Protocol.SendMysteryUnlock(owned.Guid, box.Guid));
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds three school entries, indexes 0 to 2. The picked index is sent unchanged as the
        /// school.
        /// </summary>
        static void PickSchool(RanItemTable.Item card)
        {
            List<Ep1ChoiceWindow.Choice> pick = new List<Ep1ChoiceWindow.Choice>();
            for (int i = 0; i < 3; i++)
            {
                // When the text table has no name for an index, the index digit itself becomes the
                // label.
                string name = RanGameExtText.GetOrNull("NEW_CHAR_SELECT_SCHOOL_NAME", i) ?? i.ToString();
                pick.Add(Ep1ChoiceWindow.Choice.Of(name, i == GameSession.School ? Tr.Pick("สถาบันปัจจุบัน", "Current school") : null));
            }
            Ep1ChoiceWindow.Show(card.Name, null, pick, i => Ep1Protocol.SendChangeSchool(i));
        }

        /// <summary>
        /// Offers 13 size steps. values is kept in the same order as pick, so the callback's index
        /// i maps to values[i].
        /// </summary>
        static void PickScale(RanItemTable.Item card)
        {
            List<Ep1ChoiceWindow.Choice> pick = new List<Ep1ChoiceWindow.Choice>();
            List<float> values = new List<float>();
            for (int i = 0; i <= 12; i++)
            {
                // Steps run from 0.88 up by 0.02. For example, i = 6 gives 1.00, shown as "100%",
                // and i = 12 gives 1.12, shown as "112%".
                float scale = 0.88f + i * 0.02f;
                values.Add(scale);
                pick.Add(Ep1ChoiceWindow.Choice.Of($"{scale * 100f:0}%",
                    Math.Abs(scale - Ep1CardState.Scale) < 0.005f ? Tr.Pick("ขนาดปัจจุบัน", "Current") : null));
            }
            Ep1ChoiceWindow.Show(card.Name, null, pick, i => Ep1Protocol.SendChangeScale(values[i]));
        }

        static void PickColor(RanItemTable.Item card)
        {
            List<Ep1ChoiceWindow.Choice> pick = new List<Ep1ChoiceWindow.Choice>();
            // Colours are numbered 1 to 20, but the window's index starts at 0.
            for (int i = 1; i <= 20; i++)
            {
                string name = RanGameWord.GetOrNull("CHANGE_COLOR_NAME", i) ?? Tr.Pick($"สี {i}", $"Colour {i}");
                // The current marker appears only when the colour matches and ColorOn is set.
                pick.Add(Ep1ChoiceWindow.Choice.Of(name, i == Ep1CardState.Color && Ep1CardState.ColorOn ? Tr.Pick("สีปัจจุบัน", "Current") : null));
            }
            // Adds 1 to turn the window's 0-based index back into the colour number. For example,
            // picking the third row (i = 2) sends 3.
            Ep1ChoiceWindow.Show(card.Name, RanGameText.GetOrNull("CHANGE_COLOR_NAME_INFORMATION"), pick, i => Ep1Protocol.SendColorName(i + 1));
        }

        static void PickKillFeed(RanItemTable.Item card)
        {
            List<Ep1ChoiceWindow.Choice> pick = new List<Ep1ChoiceWindow.Choice>();
            // Seven entries are built. Index 0 is the default with no style, and the index is sent
            // as is.
            for (int i = 0; i <= 6; i++)
                pick.Add(Ep1ChoiceWindow.Choice.Of(
                    i == 0 ? Tr.Pick("ค่าเริ่มต้น (ไม่มีสไตล์)", "Default (no style)") : Tr.Pick($"สไตล์ {i}", $"Style {i}"),
                    i == Ep1CardState.KillFeed ? Tr.Pick("ใช้อยู่", "Current") : null));
            // The selector info text is passed as the header line. It is null when the key is
            // missing.
            Ep1ChoiceWindow.Show(card.Name, RanGameText.GetOrNull("KILL_FEED_SELECTOR_INFO"), pick, i => Ep1Protocol.SendKillFeed(i));
        }

        // ---- equipment lock ----

        static void AskLockEnable()
        {
            // Lock_Enable asks for the code twice; both entries go in one send.
            Ep1PinWindow.OpenPin(Tr.Pick("ตั้งรหัสล็อคอุปกรณ์ (4 หลัก)", "Set the equipment lock code (4 digits)"),
                pin1 => Ep1PinWindow.OpenPin(Tr.Pick("ยืนยันรหัสอีกครั้ง", "Confirm the code"), pin2 => Ep1Protocol.SendLockEnable(pin1, pin2)));
        }

        /// <summary>
        /// The prompt follows LockStatus: unlock wording when it is true, lock wording when it is
        /// false. The same send is made in both cases.
        /// </summary>
        public static void AskLockInput()
        {
            Ep1PinWindow.OpenPin(Ep1CardState.LockStatus
                ? Tr.Pick("ใส่รหัสเพื่อปลดล็อคอุปกรณ์", "Enter the code to unlock")
                : Tr.Pick("ใส่รหัสเพื่อล็อคอุปกรณ์", "Enter the code to lock"),
                pin => Ep1Protocol.SendLockInput(pin));
        }

        /// <summary>
        /// Matches items with TypeId 0 and a SuitSlot of 0 or more. exclude is passed through
        /// unchanged.
        /// </summary>
        static void PickSuit(RanItemTable.Item card, string header, Action<GameSession.OwnedItem> then, long exclude = 0)
        {
            // list every suit, including the worn one - a change card is often
            // aimed at gear you already wear.
            PickBag(card.Name, header, d => d.TypeId == 0 && d.SuitSlot >= 0, then, exclude, includeWorn: true);
        }

        /// <summary>Pick an item the card works on, grouped worn then bag.</summary>
        static void PickBag(string title, string header, Func<RanItemTable.Item, bool> filter, Action<GameSession.OwnedItem> then, long exclude = 0, bool includeWorn = false)
        {
            // rows and list are filled together by Add, either both or neither, so window index i
            // always refers to rows[i].
            List<GameSession.OwnedItem> rows = new List<GameSession.OwnedItem>();
            List<Ep1ChoiceWindow.Choice> list = new List<Ep1ChoiceWindow.Choice>();
            void Add(GameSession.OwnedItem it, bool worn)
            {
                // Skips empty stacks, items with guid 0 and the excluded guid. Guid 0 is already
                // skipped, so the default exclude of 0 removes nothing extra.
                if (it.Count <= 0 || it.Guid == 0 || it.Guid == exclude) return;
                // Items with no table definition, or that fail the caller's filter, are left out.
                RanItemTable.Item d = RanItemTable.Get(it.MainId, it.SubId);
                if (d == null || !filter(d)) return;
                rows.Add(it);
                list.Add(Ep1ChoiceWindow.Choice.Item(it, worn ? Tr.Pick("สวมอยู่", "Worn") : null));
            }
            // Worn items are added before the bag, so they appear at the top of the list with a
            // worn tag.
            if (includeWorn) foreach (GameSession.OwnedItem it in GameSession.Worn) Add(it, true);
            foreach (GameSession.OwnedItem it in GameSession.Bag) Add(it, false);
            // The callback turns the picked index back into the owned item through rows.
            Ep1ChoiceWindow.Show(title, header, list, i => then(rows[i]), Tr.Pick("ไม่มีไอเทมที่ใช้กับบัตรนี้ได้", "No item fits this card"));
        }
    }

    /// <summary>Shared frame for the ep1 list windows: title bar, backdrop, close, a header line and a scrolling list.</summary>
    public abstract class Ep1ListWindow : RanAtlasWindow
    {
        protected const float Pad = 8f;
        /// <summary>
        /// Used as FillScale only when FillScreen is true.
        /// </summary>
        protected const float ListFillScale = 1.85f;
        protected static readonly Color GroundBack = Ep1Theme.A(Ep1Theme.Panel, 0.98f);
        protected static readonly Color RowBack = Ep1Theme.Panel;
        protected static readonly Color RowPicked = new Color(0.30f, 0.26f, 0.10f, 1f);
        protected static readonly Color RowEdge = Ep1Theme.Raised;
        protected static readonly Color TextOn = Ep1Theme.Light;
        protected static readonly Color TextDim = Ep1Theme.Muted;
        protected static readonly Color Good = new Color(0.50f, 0.90f, 0.52f);
        protected static readonly Color Bad = new Color(1.00f, 0.46f, 0.42f);
        protected static readonly Color BtnGreen = new Color(0.22f, 0.55f, 0.30f, 1f);
        protected static readonly Color BtnBlue = new Color(0.22f, 0.42f, 0.66f, 1f);
        protected static readonly Color BtnGrey = new Color(0.20f, 0.21f, 0.23f, 1f);

        protected Text Header;
        protected RectTransform Footer;
        protected RectTransform ListContent;
        /// <summary>
        /// Holds every row AddRow created, so ClearRows can remove exactly those rows.
        /// </summary>
        readonly List<GameObject> rows = new List<GameObject>();

        protected virtual float Width => 360f;
        protected virtual float Height => 420f;
        protected virtual float HeaderH => 28f;
        protected virtual float FooterH => 0f;
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float BackdropAlpha => 0.35f;
        protected override float HeightFraction => 0.7f;
        /// <summary>
        /// This is true at the default Height of 420, so a subclass that lowers Height gets a
        /// FillScale of 0.
        /// </summary>
        protected virtual bool FillScreen => Height >= 420f;
        /// <summary>
        /// Uses the client size once it is above 1, and falls back to the declared size before
        /// that.
        /// </summary>
        protected float LayoutW => Client.x > 1f ? Client.x : Width;
        protected float LayoutH => Client.y > 1f ? Client.y : Height;
        // a window that fills the screen scales its list tiles with it
        protected override float FillScale => FillScreen ? ListFillScale : 0f;

        protected override void BuildContent()
        {
            // the ground colour covers the whole client area
            Image ground = Place(Body, "Ground", new Vector4(0, 0, LayoutW, LayoutH)).gameObject.AddComponent<Image>();
            ground.color = GroundBack;
            // a click on a gap between rows or beside a button is the window's
            // own and does not pass through to the world
            ground.raycastTarget = true;

            // The header is inset 8 on each side and is always at least 1 unit tall.
            Header = TextAt(Body, "Header", new Vector4(8, 4, LayoutW - 16, Mathf.Max(1f, HeaderH - 4f)), string.Empty, TextAnchor.MiddleLeft, TextOn);
            Header.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));

            // With the defaults (LayoutH 420, HeaderH 28, FooterH 0), top is 30 and listH is 420 −
            // 30 − 0 − 8 = 382.
            float top = HeaderH + 2f;
            float listH = LayoutH - top - FooterH - 8f;
            RectTransform viewRt = Place(Body, "List", new Vector4(8 + ListLeft, top, LayoutW - 16 - ListLeft, listH));
            viewRt.gameObject.AddComponent<RectMask2D>();
            // RectMask2D only masks; ScrollRect needs an actual raycast target
            // on the viewport or no wheel/drag input reaches it. The colour is
            // nearly transparent but still hit-testable.
            Image viewImg = viewRt.gameObject.AddComponent<Image>();
            viewImg.color = new Color(0, 0, 0, 0.01f);
            viewImg.raycastTarget = true;

            GameObject content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(viewRt, false);
            ListContent = content.GetComponent<RectTransform>();
            // Anchored to the top edge and stretched across the viewport, with a top pivot, so the
            // content grows downward as rows are added.
            ListContent.anchorMin = new Vector2(0f, 1f);
            ListContent.anchorMax = new Vector2(1f, 1f);
            ListContent.pivot = new Vector2(0.5f, 1f);
            ListContent.offsetMin = Vector2.zero;
            ListContent.offsetMax = Vector2.zero;
            VerticalLayoutGroup group = content.AddComponent<VerticalLayoutGroup>();
            group.childControlWidth = true;
            // The layout group sizes each row from the LayoutElement heights set in AddRow. Height
            // is not force-expanded, so rows keep those heights.
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            group.spacing = 3f * Scale;
            ContentSizeFitter fit = content.AddComponent<ContentSizeFitter>();
            // The content's height follows the rows' preferred total, which gives the ScrollRect
            // its scroll range.
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = viewRt.gameObject.AddComponent<ScrollRect>();
            viewRt.gameObject.AddComponent<RanScrollDragSurface>();
            scroll.content = ListContent;
            scroll.viewport = viewRt;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the list from being dragged past its first or last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 20f;

            // Footer is built only when FooterH is positive and stays null otherwise. It ends 8
            // units above the bottom, level with the list's bottom, and starts 4 units below the
            // list's end.
            if (FooterH > 0f)
                Footer = Place(Body, "Footer", new Vector4(8, LayoutH - FooterH - 8 + 4, LayoutW - 16, FooterH - 4));

            // Runs last, so subclasses can rely on Header, ListContent and Footer already being
            // set.
            BuildExtra();
        }

        /// <summary>Child classes add their own widgets here.</summary>
        protected virtual void BuildExtra() { }

        /// <summary>Width a list row fills: the panel less <see cref="ListLeft"/>.</summary>
        protected float RowWidth => LayoutW - Pad * 2f - ListLeft;
        /// <summary>Where the list starts inside the panel.</summary>
        protected virtual float ListLeft => 0f;
        /// <summary>Width of the panel's own area, for widgets that should span it (the question text) rather than just the list.</summary>
        protected float FullWidth => LayoutW - Pad * 2f;

        protected void ClearRows()
        {
            // Object.Destroy removes the row objects at the end of the frame, but the list is
            // emptied right away.
            foreach (GameObject row in rows) Destroy(row);
            rows.Clear();
        }

        /// <summary>Adds a layout-managed row and returns it. Caller fills the children.</summary>
        protected RectTransform AddRow(float h, out Image back)
        {
            // The name uses the current count, so after ClearRows the names start again at Row0.
            GameObject row = new GameObject("Row" + rows.Count, typeof(RectTransform));
            row.transform.SetParent(ListContent, false);
            LayoutElement le = row.AddComponent<LayoutElement>();
            // Preferred and minimum heights are the same scaled value, so the layout neither
            // shrinks nor stretches the row.
            le.preferredHeight = h * Scale;
            le.minHeight = h * Scale;
            back = row.AddComponent<Image>();
            back.color = RowBack;
            back.raycastTarget = true;
            RanBagGrid.Outline(row.GetComponent<RectTransform>(), RowEdge);
            rows.Add(row);
            Ep1ReadableText.Poke();
            return row.GetComponent<RectTransform>();
        }

        /// <summary>Item thumbnail from the RanItemTable registry.</summary>
        protected Image ItemIcon(RectTransform parent, float x, float y, float size, int mid, int sid)
        {
            Image img = Place(parent, "Icon", new Vector4(x, y, size, size)).gameObject.AddComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            // The icon image is placed even without a sprite, but it stays disabled when the item
            // or its icon is missing.
            img.sprite = item?.Icon;
            img.enabled = img.sprite != null;
            // the large icon behind a hover tip
            if (item != null) RanItemPeek.Set(img, mid, sid);
            return img;
        }

        protected Text Label(RectTransform parent, float x, float y, float w, float h, string text, Color colour, int size = 12, TextAnchor align = TextAnchor.MiddleLeft)
        {
            Text t = TextAt(parent, "Text", new Vector4(x, y, w, h), text, align, colour);
            // The scaled font size never drops below MinFont.
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(size * Scale));
            return t;
        }

        protected RanHudButton Button(RectTransform parent, string id, float x, float y, float w, float h, string caption, Color face, Action onClick)
        {
            RectTransform rt = Place(parent, "Btn_" + id, new Vector4(x, y, w, h));
            Image img = rt.gameObject.AddComponent<Image>();
            img.color = face;
            img.raycastTarget = true;
            Text t = Label(rt, 0, 0, w, h, caption, Color.white, 12, TextAnchor.MiddleCenter);
            t.fontStyle = FontStyle.Bold;
            // shrink a caption that is wider than the button
            Ep1Theme.FitLabelWidth(t, Mathf.Max(ButtonFont, Mathf.RoundToInt(12 * Scale)), MinFont, (w - 6f) * Scale);
            RanHudButton btn = rt.gameObject.AddComponent<RanHudButton>();
            // Button ids get the "ep1_" prefix, so the caller passes only the short part.
            btn.Id = "ep1_" + id;
            btn.Init(img, null, t);
            // A null onClick builds a button with no handler.
            if (onClick != null) btn.Released += onClick;
            return btn;
        }

        protected InputField Field(RectTransform parent, float x, float y, float w, float h, string placeholder, int limit)
        {
            RectTransform rt = Place(parent, "Field", new Vector4(x, y, w, h));
            Image back = rt.gameObject.AddComponent<Image>();
            back.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            back.raycastTarget = true;
            RanBagGrid.Outline(rt, RowEdge);
            // The text width of w − 40 leaves room for the 26-wide clear button placed at w − 30.
            Text txt = Label(rt, 8, 0, w - 40, h, string.Empty, TextOn, 13);
            txt.supportRichText = false;
            // the field text keeps at least the body font size
            txt.fontSize = Mathf.Max(BodyFont, txt.fontSize);
            Text phText = Label(rt, 8, 0, w - 40, h, placeholder ?? string.Empty, TextDim, 13);
            phText.fontSize = Mathf.Max(BodyFont, phText.fontSize);
            InputField input = rt.gameObject.AddComponent<InputField>();
            input.textComponent = txt;
            input.placeholder = phText;
            input.targetGraphic = back;
            input.characterLimit = limit;
            input.lineType = InputField.LineType.SingleLine;
            // clear button
            Button(rt, "clear", w - 30, 2f, 26f, h - 4f, "×", BtnGrey, () =>
            {
                input.text = string.Empty;
                // Focus returns to the field after clearing, so typing can go on at once.
                input.ActivateInputField();
            });
            return input;
        }

        /// <summary>A grey button whose caption the caller sets; returns that caption.</summary>
        protected Text CycleButton(RectTransform parent, string id, float x, float y, float w, float h, Action onClick)
        {
            // Returns null when no Text is found under the button, and then no style change is
            // made.
            Text label = Button(parent, id, x, y, w, h, string.Empty, BtnGrey, onClick).GetComponentInChildren<Text>();
            if (label != null)
            {
                label.fontStyle = FontStyle.Normal;
                label.color = TextOn;
            }
            return label;
        }

        // ---- shortcut bars ----

        /// <summary>One slot at (x,y) on the parent, the item's icon fitted in it and its bag count at the corner.</summary>
        protected void QuickSlotCell(RectTransform parent, float x, float y, float size, int slot, bool emote)
        {
            // The emote flag chooses between the Emote and Action slot arrays for the same slot
            // index.
            Ep1QuickSlots.Slot it = emote ? Ep1QuickSlots.Emote[slot] : Ep1QuickSlots.Action[slot];
            RectTransform rt = Place(parent, "Q" + slot, new Vector4(x, y, size, size));
            Image back = rt.gameObject.AddComponent<Image>();
            back.color = RowBack;
            back.raycastTarget = true;
            RanBagGrid.Outline(rt, RowEdge);
            // Empty slots still get a background and a click handler, but no icon or count.
            if (!it.Empty)
            {
                ItemIcon(rt, 3, 3, size - 6, it.Mid, it.Sid);
                // The count comes from Ep1QuickSlots.CountInBag, not from this class's CountInBag.
                Label(rt, 0, size - 16, size - 3, 15, Ep1QuickSlots.CountInBag(it.Mid, it.Sid).ToString(), Color.white, 10, TextAnchor.LowerRight);
            }
            RanHudButton btn = rt.gameObject.AddComponent<RanHudButton>();
            btn.Id = "ep1_qcell" + slot;
            btn.Init(back, null, null);
            // The click hands the slot and the emote flag to Ep1HudExtras.Pick.
            btn.Released += () => Ep1HudExtras.Pick(slot, emote);
        }

        /// <summary>Human name of an item, or its ids when it has none.</summary>
        protected static string NameOf(int mid, int sid)
        {
            RanItemTable.Item item = RanItemTable.Get(mid, sid);
            // For example, an item with mid 5 and sid 12 that has no name, or no table entry,
            // shows as "(5/12)".
            return item == null || string.IsNullOrEmpty(item.Name) ? $"({mid}/{sid})" : item.Name;
        }

        /// <summary>Sum of the bag stacks holding the matching item.</summary>
        protected static int CountInBag(int mid, int sid)
        {
            int n = 0;
            foreach (GameSession.OwnedItem it in GameSession.Bag)
                if (it.MainId == mid && it.SubId == sid) n += Math.Max(0, it.Count);
            return n;
        }

        /// <summary>The shared singleton plumbing.</summary>
        protected static T Ensure<T>(ref T instance) where T : RanAtlasWindow
        {
            // An existing instance is returned unchanged, so only one window of each type is
            // created.
            if (instance != null) return instance;
            Transform parent = RanHudWindows.Instance != null ? RanHudWindows.Instance.Canvas : null;
            // Returns null without creating anything when the HUD windows or their canvas are
            // absent. instance stays null, so a later call tries again.
            if (parent == null) return null;
            instance = Create<T>(parent);
            return instance;
        }
    }

}
