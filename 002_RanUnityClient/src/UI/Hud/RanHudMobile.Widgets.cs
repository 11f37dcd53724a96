/*
 * Builds the touch HUD's widgets in code and keeps their state. Every node, label and button is
 * sized in design units and turned into canvas units by multiplying with scale, so one layout
 * serves every screen width. All buttons pass through Hook, which registers them by id in the
 * buttons dictionary, and later lookups such as SetMailBadge depend on that. The Build methods
 * wire each button's Pressed, Released or LongPressed to the HUD's own events or to client calls.
 * Public setters like SetItemCount, SetArmSwap and SetMailBadge repaint those parts afterwards.
 * Chat sending runs through SubmitChat, which both the Enter key and the send button reach, and
 * which is throttled by nextChatSendAt.
 */
using System.Collections.Generic;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        /// <summary>
        /// Design-to-canvas factor that Px applies; at 1 a design unit is one canvas unit, and
        /// anything built earlier keeps the factor it was built with.
        /// </summary>
        private float scale = 1f;
        private Rect appliedSafeArea;
        /// <summary>
        /// Every button made through Hook, keyed by its id; a repeated id replaces the earlier
        /// entry.
        /// </summary>
        private readonly Dictionary<string, RanHudButton> buttons = new Dictionary<string, RanHudButton>();
        private readonly List<RanHudButton> skillButtons = new(), itemButtons = new(), cardButtons = new(), pageButtons = new();
        /// <summary>
        /// Count texts kept in the same order as itemButtons and cardButtons, so one slot index
        /// addresses both lists.
        /// </summary>
        private readonly List<Text> itemCounts = new(), cardCounts = new();
        private readonly List<GameObject> eventDoors = new();
        /// <summary>
        /// Read-only view of the skill-page buttons, one per visible page, in page order.
        /// </summary>
        public IReadOnlyList<RanHudButton> PageButtons => pageButtons;
        public string MapName { get; set; }
        private bool AutoFps = true, AutoClock = true;
        private int clockStamp = -1, clockChannel = -1;
        private Vector2 minimapUv;
        private float minimapFacing, minimapZoom = DefaultMinimapZoom;
        private readonly List<(Vector2 uv, Color color)> warUvs = new();
        private readonly List<(Vector2 uv, bool master)> partyUvs = new();
        private readonly List<(RectTransform rect, Image dot)> warDots = new(), partyDots = new();
        private readonly List<ChatLine> chatLines = new();
        private readonly StringBuilder chatBuilder = new(), chatPlainBuilder = new();
        private readonly List<RanChatRichLayer.Span> chatSpans = new();
        private readonly List<(int, int)> chatEmoji = new();
        private readonly RanHudButton[] chatTabButtons = new RanHudButton[ChatTabs.Length];
        private readonly float[] chatTabWidths = new float[ChatTabs.Length];
        private readonly int[] chatPeekIdx = new int[ChatPeekLines];
        private bool chatStickToBottom = true;
        private int chatComposeFrame;
        private float chatSideT, chatSideLaidW = -1f;
        private string shownName = string.Empty;
        private int shownLevel = 1, identityMaxFont, identityMinFont;
        private int targetPctShown = int.MinValue;

        // Design units (the 1920-wide reference) to canvas units.
        private float Px(float v) => v * scale;
        private Vector2 Px(Vector2 v) => v * scale;

        /// <summary>A child placed from the anchor corner, which is also its pivot.</summary>
        private RectTransform Node(RectTransform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            // Anchors and pivot share one corner, so pos runs from that corner of the parent to
            // the same corner of the child; with an anchor at (1, 1), positions inside the parent
            // have negative x and y.
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = Px(pos);
            rt.sizeDelta = Px(size);
            return rt;
        }

        /// <summary>A child covering win (x, y, width, height, measured from the top-left) of a frame of the given size.</summary>
        private static RectTransform FractionNode(RectTransform parent, string name, Vector2 frame, Vector4 win)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            // win counts down from the top, so the y anchors are flipped: frame (320, 180) and win
            // (10, 8, 300, 96) give anchorMin (0.031, 0.422) and anchorMax (0.969, 0.956).
            rt.anchorMin = new Vector2(win.x / frame.x, 1f - (win.y + win.w) / frame.y);
            rt.anchorMax = new Vector2((win.x + win.z) / frame.x, 1f - win.y / frame.y);
            // Zero offsets make the child follow the fractions exactly as the parent resizes;
            // scale plays no part, which is why the method can be static.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// Short form for a placed label: the pivot defaults to the anchor, and stretch, bold and
        /// wrap are all off.
        /// </summary>
        private Text Label(RectTransform parent, string text, int size, TextAnchor align, Color color, Vector2 pos, Vector2 box,
            Vector2 anchor, Vector2? pivot = null)
            => Label(parent, text, size, align, color, pos, box, false, false, false, pivot ?? anchor, anchor);

        /// <summary>A text in design units: stretched over the parent, or placed from anchor (top-left by default)
        /// with pivot (the anchor by default).</summary>
        private Text Label(RectTransform parent, string text, int size, TextAnchor align, Color color, Vector2 pos, Vector2 box,
            bool stretch, bool bold = false, bool wrap = false, Vector2? pivot = null, Vector2? anchor = null)
        {
            var t = new GameObject("Label", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            var rt = t.rectTransform;
            rt.SetParent(parent, false);
            // A stretched label ignores pos, box, pivot and anchor.
            if (stretch) { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero; }
            else
            {
                rt.anchorMin = rt.anchorMax = anchor ?? TopLeft;
                rt.pivot = pivot ?? rt.anchorMin;
                rt.anchoredPosition = Px(pos);
                rt.sizeDelta = Px(box);
            }
            t.font = font;
            t.text = text;
            // The size scales with the HUD but is never below 8 before the theme adjusts it: size
            // 16 at scale 0.4 gives 6.4, rounds to 6, and is raised to 8.
            t.fontSize = RanUiTheme.Font(Mathf.Max(8, Mathf.RoundToInt(size * scale)));
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = align;
            t.color = color;
            // Without wrap, long text runs past the box instead of breaking onto a new line.
            t.horizontalOverflow = wrap ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            // Labels never take touches, so taps reach the button or panel under them.
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Fills the parent, inset by the given design-unit margins.</summary>
        private void Stretch(RectTransform rt, float left, float bottom, float right, float top)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // offsetMax is negated so positive right and top margins pull the edges inward;
            // margins of 10 at scale 1 leave the child 20 units narrower and 20 shorter than the
            // parent.
            rt.offsetMin = Px(new Vector2(left, bottom));
            rt.offsetMax = -Px(new Vector2(right, top));
        }

        private static void Shadowed(Text t)
        {
            // A near-opaque black outline offset one unit right and down, so small text stays
            // readable over the world.
            var o = t.gameObject.AddComponent<Outline>();
            o.effectColor = new Color(0f, 0f, 0f, 0.95f);
            o.effectDistance = new Vector2(1f, -1f);
        }

        // Readouts stay at their small HUD size; button captions are kept legible.
        private static void HudReadoutFont(Text t) => t.gameObject.AddComponent<Ep1SmallTextOk>();
        /// <summary>
        /// Raises a caption to the theme's minimum for its transform and never shrinks it; a null
        /// text is skipped.
        /// </summary>
        private static void HudButtonFont(Text t) { if (t != null) t.fontSize = Mathf.Max(t.fontSize, Ep1Theme.MinFont(t.transform)); }
        private static void SkinChatButton(RanHudButton b) => RanHudSkin.SkinButton(b.GetComponent<Image>());

        /// <summary>Draws the part in its own sorting order, above the world canvas.</summary>
        private static void Isolate(RectTransform rt, int order)
        {
            // A nested canvas with overrideSorting draws at its own order, whatever its parent's
            // order is.
            var c = rt.gameObject.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = order;
            // The overriding canvas needs its own GraphicRaycaster, or the buttons under it would
            // not receive touches.
            rt.gameObject.AddComponent<GraphicRaycaster>();
        }

        private RanHudButton Hook(RectTransform rt, string id, Image face, Image icon, Text label)
        {
            // After Init receives the face, icon and label, the button is registered under id,
            // overwriting any earlier button with that id.
            var b = rt.gameObject.AddComponent<RanHudButton>();
            b.Id = id;
            b.Init(face, icon, label);
            buttons[id] = b;
            return b;
        }

        /// <summary>A diamond button centred at pos: art in a roundel, else a glyph, else text.</summary>
        private RanHudButton RoundButton(RectTransform parent, string id, Vector2 anchor, Vector2 pos, float d, Sprite glyph,
            string text = null, Sprite art = null)
        {
            var rt = Node(parent, "Button_" + id, anchor, pos, new Vector2(d, d));
            // Node placed the square from the anchor corner; moving the pivot to the centre keeps
            // anchoredPosition, so pos becomes the button's centre.
            rt.pivot = new Vector2(0.5f, 0.5f);
            var face = rt.gameObject.AddComponent<Image>();
            var icon = Ep1Theme.DiamondArt(face, art != null ? art : glyph, art != null);
            // The caption is sized at 0.42 of the diameter, so a 100-unit button gets size 42
            // before scaling.
            var label = text == null ? null : Label(rt, text, Mathf.RoundToInt(d * 0.42f), TextAnchor.MiddleCenter, Ep1Theme.Gold,
                Vector2.zero, Vector2.zero, true, true);
            return Hook(rt, id, face, icon, label);
        }

        private RanHudButton PlateButton(RectTransform parent, string id, string caption, Vector2 anchor, Vector2 pos, Vector2 size, bool on)
        {
            var rt = Node(parent, "Button_" + id, anchor, pos, size);
            var face = rt.gameObject.AddComponent<Image>();
            face.sprite = RanHudSkin.Plate;
            face.type = Image.Type.Sliced;
            // Keeps the sliced border in step with the layout: at scale 0.5 the multiplier is 2
            // and the border is drawn half as thick. The 0.01 floor keeps a zero scale from
            // dividing by zero.
            face.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            // on tints the plate gold; the channel dropdown uses it for the current channel.
            face.color = on ? Ep1Theme.Gold : Color.white;
            var label = Label(rt, caption, Mathf.RoundToInt(size.y * 0.42f), TextAnchor.MiddleCenter, Ep1Theme.Light,
                Vector2.zero, Vector2.zero, true);
            return Hook(rt, id, face, null, label);
        }

        private RanHudButton AtlasIconButton(RectTransform parent, string id, string caption, Vector2 anchor, Vector2 pos, Vector2 size, string icon)
        {
            var rt = Node(parent, "Button_" + id, anchor, pos, size);
            var face = rt.gameObject.AddComponent<Image>();
            face.sprite = RanMenuIcons.Get(icon);
            face.preserveAspect = true;
            // The icon keeps its aspect inside size. A null caption leaves the button with no text
            // at all, as the menu bar uses it; otherwise the caption has a fixed size of 16.
            var label = caption == null ? null : Label(rt, caption, 16, TextAnchor.LowerCenter, Ep1Theme.Light, Vector2.zero, Vector2.zero, true);
            return Hook(rt, id, face, null, label);
        }

        // pos is the button's top-left corner inside the minimap.
        private RanHudButton MinimapZoomButton(RectTransform map, string id, string glyph, Vector2 pos)
            => RoundButton(map, id, TopLeft, pos + new Vector2(MinimapZoomSize, -MinimapZoomSize) * 0.5f, MinimapZoomSize, null, glyph);

        /// <summary>The top-right menu bar and the PK and ride buttons; each raises its event.</summary>
        private void BuildSystemButtons(RectTransform root)
        {
            // Uses the atlas icon with no caption when one exists for the id, and otherwise a
            // plain plate carrying the caption.
            RanHudButton MenuButton(string id, string caption, Vector2 pos, Vector2 size) => RanMenuIcons.Get(id) != null
                ? AtlasIconButton(root, id, null, TopRight, pos, size, id) : PlateButton(root, id, caption, TopRight, pos, size, false);
            MenuButton("menu", Tr.T("เมนู"), Layout.MenuPos, Layout.MenuSize).Pressed += () => MenuPressed?.Invoke();
            MenuButton("quest", Tr.T("เควส"), Layout.QuestPos, Layout.QuestSize).Pressed += () => QuestPressed?.Invoke();
            MenuButton("bag", Tr.T("กระเป๋า"), Layout.BagPos, Layout.BagSize).Pressed += () => BagPressed?.Invoke();
            pkButton = RoundButton(root, "pk", TopRight, Layout.ClubPos, Layout.SocialSize.x, null, "PK");
            // The press only asks for the opposite mode. The label colour changes through PaintPk
            // when PkModeChanged arrives, not on the press itself.
            pkButton.Pressed += () => RanPvpClient.SendPkMode(!RanPvpClient.PkMode);
            RanPvpClient.PkModeChanged += PaintPk;
            // Sets visibility for the current map and paints the colour once, before any mode
            // change arrives.
            RefreshPkButtonForMap();
            // Ride gives the position in x and y and the diameter in z.
            vehicleButton = RoundButton(root, "vehicle", BottomLeft, new Vector2(Layout.Ride.x, Layout.Ride.y), Layout.Ride.z, null, Tr.T("ขี่"));
            vehicleButton.Pressed += () => VehiclePressed?.Invoke();
            RanVehicleClient.Changed += RefreshVehicleButton;
            // Paints the initial state, since Changed fires only later.
            RefreshVehicleButton();
        }

        /// <summary>The launcher that opens the menu of every other window.</summary>
        private void BuildQuickSlotOpener(RectTransform root)
        {
            gridButton = RoundButton(root, "quickslots", TopRight, Layout.QuickPos, Layout.QuickSize, RanHudSkin.Grid);
            gridButton.Pressed += () => QuickSlotsPressed?.Invoke();
        }

        private void BuildSkillWheel(RectTransform root)
        {
            var a = Layout.Attack;
            // Each layout entry gives the position in x and y and the diameter in z, all anchored
            // bottom-right.
            AttackButton = RoundButton(root, "attack", BottomRight, new Vector2(a.x, a.y), a.z, RanHudSkin.Star);
            AttackButton.Pressed += () => AttackPressed?.Invoke();
            var skills = Layout.Skills;
            for (int i = 0; i < skills.Length; i++)
            {
                // A per-iteration copy is needed: a lambda capturing i would see the shared loop
                // variable and report the value i has after the loop.
                int slot = i;
                var b = RoundButton(root, "skill" + i, BottomRight, new Vector2(skills[i].x, skills[i].y), skills[i].z, RanHudSkin.Swirl);
                b.Pressed += () => SkillPressed?.Invoke(slot);
                skillButtons.Add(b);
            }
            var items = Layout.Items;
            for (int i = 0; i < items.Length; i++)
            {
                int slot = i;
                var b = RoundButton(root, "item" + i, BottomRight, new Vector2(items[i].x, items[i].y), items[i].z,
                    RanHudSkin.Potion(i) ?? RanHudSkin.Bolt);
                // ItemSlotColors is indexed by slot, so it needs an entry for every slot in
                // Layout.Items.
                if (b.Icon != null) b.Icon.color = Ep1Theme.GlyphTint(b.Icon.sprite, ItemSlotColors[i]);
                b.Pressed += () => ItemPressed?.Invoke(slot);
                itemButtons.Add(b);
                // Added in the same order as itemButtons, so ShowCount can use the slot index.
                itemCounts.Add(CountLabel(b));
            }
            var cards = Layout.Cards;
            for (int i = 0; i < cards.Length; i++)
            {
                int slot = i;
                var b = RoundButton(root, "card" + i, BottomRight, new Vector2(cards[i].x, cards[i].y), cards[i].z, RanHudSkin.Card);
                if (b.Icon != null) b.Icon.color = Ep1Theme.GlyphTint(b.Icon.sprite, CardSlotGlyph);
                // A hold of LongPressSeconds picks the card instead of using it.
                b.LongPressSeconds = LongPressSeconds;
                b.LongPressed += () => CardLongPressed?.Invoke(slot);
                b.Released += () => CardPressed?.Invoke(slot);
                cardButtons.Add(b);
                cardCounts.Add(CountLabel(b));
            }
            for (int i = 0; i < RanSkillBar.VisiblePageCount; i++)
            {
                int page = i;
                var p = Layout.Page(i);
                // Button ids and captions count from 1, while PageSelected receives the 0-based
                // page.
                var b = RoundButton(root, "page" + (i + 1), BottomRight, new Vector2(p.x, p.y), p.z, null, (i + 1).ToString());
                b.Pressed += () => PageSelected?.Invoke(page);
                pageButtons.Add(b);
            }
            var s = Layout.ArmSwap;
            armSwapButton = RoundButton(root, "armSwap", BottomRight, new Vector2(s.x, s.y), s.z, null, "A");
            armSwapButton.Pressed += () => ArmSwapPressed?.Invoke();
            // Stays hidden until SetArmSwap reports a class with a second set.
            armSwapButton.gameObject.SetActive(false);
        }

        private Text CountLabel(RanHudButton b)
        {
            // Anchored and pivoted at the button's bottom-right corner (1, 0), and inset 4 units
            // left and up.
            var t = Label((RectTransform)b.transform, string.Empty, 16, TextAnchor.LowerRight, Color.white,
                new Vector2(-4f, 4f), new Vector2(60f, 24f), new Vector2(1f, 0f));
            Shadowed(t);
            return t;
        }

        private static void ShowCount(List<Text> counts, int slot, int count)
        {
            // Out-of-range slots are ignored, and a zero or negative count clears the text instead
            // of showing 0.
            if (slot >= 0 && slot < counts.Count) counts[slot].text = count > 0 ? count.ToString() : string.Empty;
        }

        public void SetItemCount(int slot, int count) => ShowCount(itemCounts, slot, count);
        public void SetCardCount(int slot, int count) => ShowCount(cardCounts, slot, count);

        /// <summary>The A/B set button shows only for the classes that have a second set; it waits while a swap is pending.</summary>
        public void SetArmSwap(bool extreme, bool useSub, bool pending)
        {
            if (armSwapButton == null) return;
            // Only extreme decides visibility; the label and interactability are updated even
            // while the button is hidden.
            armSwapButton.gameObject.SetActive(extreme);
            if (armSwapButton.Label != null) armSwapButton.Label.text = useSub ? "B" : "A";
            // While a swap is pending, the button stays visible but cannot be pressed.
            armSwapButton.Interactable = !pending;
        }

        /// <summary>The PK toggle shows only on maps where PK is possible.</summary>
        public void RefreshPkButtonForMap()
        {
            if (pkButton == null) return;
            // Call again after a map change: visibility follows RanPvpClient.IsPkZone for
            // GameSession.MapId.
            pkButton.gameObject.SetActive(RanPvpClient.IsPkZone(GameSession.MapId));
            PaintPk();
        }

        private void PaintPk()
        {
            // The label uses the enemy colour while PK mode is on and gold otherwise.
            if (pkButton != null && pkButton.Label != null)
                pkButton.Label.color = RanPvpClient.PkMode ? RanGlass.Enemy : Ep1Theme.Gold;
        }

        public void SetMailBadge(int unread)
        {
            // The badge is made lazily, on the first call after a button with id macro exists, at
            // that button's top-right corner; until then calls do nothing.
            if (mailBadge == null && buttons.TryGetValue("macro", out var mail) && mail != null)
            {
                mailBadge = Label((RectTransform)mail.transform, string.Empty, 15, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.3f),
                    new Vector2(6f, 6f), new Vector2(26f, 26f), new Vector2(1f, 1f));
                mailBadge.fontStyle = FontStyle.Bold;
                Shadowed(mailBadge);
            }
            if (mailBadge == null) return;
            // Counts above 99 read 99+ (120 shows 99+), and zero or less hides the badge.
            mailBadge.text = unread > 99 ? "99+" : unread.ToString();
            mailBadge.gameObject.SetActive(unread > 0);
        }

        /// <summary>The compose row: chat type, the input and its send button. Enter or send raises ChatSubmitted.</summary>
        private void BuildChatInput(RectTransform row)
        {
            float h = Layout.ChatInputHeight, pad = Layout.ChatPad;
            // The type label takes the first ChatTypeWidth of the row, set in by pad from the
            // bottom-left corner.
            chatTypeLabel = Label(row, string.Empty, 20, TextAnchor.MiddleLeft, Color.white,
                new Vector2(pad, pad), new Vector2(Layout.ChatTypeWidth, h), BottomLeft);
            var box = Node(row, "ChatInput", BottomLeft, Vector2.zero, Vector2.zero);
            // Anchored along the bottom edge and stretched across. The left offset clears the type
            // label, the right offset leaves the send width plus two pads, and the height runs
            // from pad to pad + h.
            box.anchorMax = new Vector2(1f, 0f);
            box.offsetMin = Px(new Vector2(pad + Layout.ChatTypeWidth, pad));
            box.offsetMax = Px(new Vector2(-(2 * pad + Layout.ChatSendWidth), pad + h));
            box.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.45f);
            chatInput = box.gameObject.AddComponent<InputField>();
            // The input text and the placeholder both stretch over the dark box.
            chatInput.textComponent = Label(box, string.Empty, 23, TextAnchor.MiddleLeft, Color.white, Vector2.zero, Vector2.zero, true);
            chatInput.placeholder = Label(box, Tr.T("พิมพ์ข้อความ"), 23, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.45f),
                Vector2.zero, Vector2.zero, true);
            chatInput.lineType = InputField.LineType.SingleLine;
            // onEndEdit fires on Enter and on losing focus; the send button then finds the field empty.
            chatInput.onEndEdit.AddListener(_ => SubmitChat());
            var send = PlateButton(row, "chatsend", Tr.T("ส่ง"), BottomRight, new Vector2(-pad, pad), new Vector2(Layout.ChatSendWidth, h), false);
            SkinChatButton(send);
            // Like Enter, the button goes through SubmitChat, so both paths share the empty check
            // and the cooldown.
            send.Released += SubmitChat;
        }

        private void SubmitChat()
        {
            // A missing field counts as empty, so nothing is sent.
            string line = chatInput != null ? chatInput.text : null;
            // A line typed within the cooldown stays in the field for the next try.
            if (string.IsNullOrEmpty(line) || Time.unscaledTime < nextChatSendAt) return;
            // The cooldown uses unscaled time, so a changed time scale neither shortens nor
            // lengthens it.
            nextChatSendAt = Time.unscaledTime + ChatSendCooldown;
            // Cleared before ChatSubmitted is raised, so handlers already see an empty field.
            chatInput.text = string.Empty;
            // On touch screens the compose row closes after a send, one tick later.
            chatComposeOffPending = !RanPcSkillBar.UsesPcLayout;
            ChatSubmitted?.Invoke(line);
        }

        private void FocusChatInput()
        {
            if (chatInput != null) chatInput.ActivateInputField();
        }

        private void CloseChannelDropdown()
        {
            // Destroy takes effect at the end of the frame; the field is cleared at once so later
            // calls do not reach the dying object.
            if (channelDropdown != null) Destroy(channelDropdown);
            channelDropdown = null;
        }

        /// <summary>One row a channel; picking another open channel moves there.</summary>
        private void FillChannelDropdown(RectTransform panel, List<RanChannelTransfer.ChannelInfo> rows)
        {
            const float rowH = 52f;
            // One 52-unit row per channel plus 4, with at least one row: three channels give 160
            // design units, converted to canvas units because sizeDelta is set directly here.
            panel.sizeDelta = new Vector2(Px(300f), Px(rowH * Mathf.Max(1, rows.Count) + 4f));
            for (int i = 0; i < rows.Count; i++)
            {
                var ch = rows[i];
                // An unnamed channel shows CH and its number, and the online count reads
                // online/max only when max is positive.
                string caption = (string.IsNullOrEmpty(ch.Name) ? "CH" + ch.No : ch.Name) + (ch.Pk ? " PK" : "")
                    + (ch.Max > 0 ? $"  {ch.Online}/{ch.Max}" : $"  {ch.Online}");
                var b = PlateButton(panel, "channel" + ch.No, caption, TopLeft, new Vector2(2f, -2f - i * rowH), new Vector2(296f, rowH - 4f), ch.Current);
                // The current channel, a channel in maintenance and a full channel cannot be
                // picked.
                b.Interactable = !ch.Current && !ch.Maintenance && !ch.Full;
                // Copied so each lambda keeps its own channel number.
                int no = ch.No;
                // The dropdown closes before the transfer request is sent.
                b.Pressed += () => { CloseChannelDropdown(); RanChannelTransfer.SwitchTo(no); };
            }
        }
    }
}
