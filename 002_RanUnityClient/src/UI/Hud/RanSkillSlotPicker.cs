using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using static RanUnityClient.World.RanSkillTable;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Pick which of the four skill-bar tabs gets a skill. The header is the
    /// skill's own icon and name, so the player sees which skill is about to
    /// be placed.
    ///
    /// The grid shows the ten slots of one tab at a time; the four tabs are
    /// switched purely client-side. A slot that already holds this skill is
    /// marked with a mint face and rim, and tapping it detaches the skill.
    ///
    /// Reads <see cref="GameSession.SkillBar"/>, so the marks follow the server.
    /// </summary>
    public sealed class RanSkillSlotPicker : RanAtlasWindow
    {
        /// <summary>
        /// The picker's reference-design box and grid cell metrics.
        /// </summary>
        private static class Design
        {
            public const float Width = 420f;
            public const float Height = 300f;
            public const float Cell = 70f;
            public const float Gap = 10f;
        }

        protected override string Title { get { return Tr.T("ตั้งสกิล"); } }
        protected override Vector2 ClientSize { get { return new Vector2(Design.Width, Design.Height); } }

        protected override float HeightFraction { get { return 0.62f; } }
        protected override bool JadeChrome { get { return true; } }
        protected override bool IsDraggable { get { return false; } }

        private static readonly Color TabOnBack = new Color(0.1725f, 0.1961f, 0.2275f, 1f);

        // Dark glass palette: the tab track, the cells, the cell already
        // holding the skill, and the window itself.
        private static readonly Color TrackBack = new Color(0.0588f, 0.0667f, 0.0824f, 1f);
        private static readonly Color SlotBack = new Color(0.1020f, 0.1176f, 0.1412f, 1f);
        private static readonly Color SlotHere = new Color(0.0941f, 0.1882f, 0.1804f, 1f);
        private static readonly Color WindowGlass = new Color(0.0471f, 0.0549f, 0.0706f, 0.94f);

        private static RanSkillSlotPicker instance;

        private Skill skill;
        private int page;

        private readonly Image[] tabFaces = new Image[4];
        private readonly Text[] tabLabels = new Text[4];
        private readonly Image[] slotFaces = new Image[10];
        private readonly RawImage[] slotIcons = new RawImage[10];
        private RawImage headIcon;
        private Text headName;
        private Text hint;

        /// <summary>
        /// Open the picker for a skill on the root canvas of the given
        /// transform, on top of its siblings. A null skill opens nothing.
        /// </summary>
        public static void Open(Transform anyUnderCanvas, Skill s)
        {
            if (s == null) return;
            Canvas hud = anyUnderCanvas != null ? anyUnderCanvas.GetComponentInParent<Canvas>() : null;
            Transform profileRoot = (hud != null) ? hud.rootCanvas.transform : null;
            // Without a canvas above the given transform, nothing opens.
            if (profileRoot == null) return;
            // One picker is shared: it is built on the first root canvas found and reused by later
            // opens.
            if (instance == null) instance = Create<RanSkillSlotPicker>(profileRoot);
            if (instance == null) return;
            instance.skill = s;
            // Clamping keeps the tab index valid and every bar slot within 0..39.
            instance.page = Mathf.Clamp(RanSkillBar.CurrentPage, 0, 3);
            instance.Show();
            // Last sibling draws above the other windows on the canvas.
            instance.transform.SetAsLastSibling();
            instance.Redraw();
        }

        private void OnDestroy()
        {
            // Clearing the static lets the next Open build a fresh picker after this one is
            // destroyed.
            if (instance == this) instance = null;
        }

        protected override void BuildContent()
        {
            StyleChrome();

            float width = ClientSize.x;

            // Header: the skill's own face and name.
            float headH = 44f;
            RectTransform face = Place(Body, "HeadIcon", new Vector4(0f, 0f, headH, headH));
            Image badge = face.gameObject.AddComponent<Image>();
            badge.color = SlotBack;
            RanGlass.Round(badge, 8f * Scale);
            badge.raycastTarget = false;

            RectTransform icon = Place(face, "I", new Vector4(4f, 4f, headH - 8f, headH - 8f));
            headIcon = icon.gameObject.AddComponent<RawImage>();
            headIcon.raycastTarget = false;

            headName = TextAt(Body, "HeadName", new Vector4(headH + 10f, 0f, width - headH - 10f, headH),
                              string.Empty, TextAnchor.MiddleLeft, RanGlass.Ink);
            // Font sizes scale with the window but never drop below MinFont.
            headName.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16f * Scale));
            headName.fontStyle = FontStyle.Bold;
            WrapInside(headName, 1);

            // Tab strip -- four equal segments over a dark track.
            float tabTop = 54f;
            float tabH = 36f;
            Image track = Place(Body, "Track", new Vector4(0f, tabTop, width, tabH))
                              .gameObject.AddComponent<Image>();
            track.color = TrackBack;
            RanGlass.Round(track, 10f * Scale);
            track.raycastTarget = false;

            float inner = 4f;
            // (420 - 2 * 4) / 4 gives tabs 103 wide, inset 4 from each side of the track.
            float tabW = (width - inner * 2f) / tabFaces.Length;
            for (int i = 0; i < tabFaces.Length; i++)
            {
                // The for variable is one variable shared by every pass; the copy gives each
                // delegate its own index.
                int captured = i;
                RectTransform seg = Place(Body, "Tab" + i, new Vector4(inner + i * tabW, tabTop + 3f,
                                                                       tabW, tabH - 6f));
                Image segImg = seg.gameObject.AddComponent<Image>();
                // The tab face is fully transparent but stays a raycast target, so the tab still
                // takes taps.
                segImg.color = new Color(0f, 0f, 0f, 0f);
                RanGlass.Round(segImg, 8f * Scale);
                segImg.raycastTarget = true;
                tabFaces[i] = segImg;

                Text lbl = TextAt(seg, "L", new Vector4(0f, 0f, tabW, tabH - 6f),
                                  Tr.F("แท็บ {0}", i + 1), TextAnchor.MiddleCenter, RanGlass.Muted);
                lbl.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
                tabLabels[i] = lbl;

                RanHudButton tabButton = seg.gameObject.AddComponent<RanHudButton>();
                tabButton.Id = "skillpick_tab" + i;
                tabButton.Init(segImg, null);
                tabButton.Released += delegate { page = captured; Redraw(); };
            }

            // 2 x 5 grid of the ten cells, read left to right, top row first.
            float gridTop = tabTop + tabH + 14f;
            // 5 cells of 70 plus 4 gaps of 10 give 390, so originX is (420 - 390) / 2 = 15.
            float gridW = Design.Cell * 5f + Design.Gap * 4f;
            float originX = (width - gridW) * 0.5f;
            for (int i = 0; i < slotFaces.Length; i++)
            {
                // Each cell's delegate needs its own copy of the index for the same reason.
                int captured = i;
                // row carries the horizontal index (i % 5) and col the vertical one (i / 5), so
                // cell 7 sits third from the left on the lower line.
                int row = i % 5;
                int col = i / 5;
                RectTransform cell = Place(Body, "Slot" + i,
                                           new Vector4(originX + row * (Design.Cell + Design.Gap),
                                                       gridTop + col * (Design.Cell + 10f),
                                                       Design.Cell, Design.Cell));
                Image back = cell.gameObject.AddComponent<Image>();
                back.color = SlotBack;
                RanGlass.Round(back, 10f * Scale);
                back.raycastTarget = true;
                slotFaces[i] = back;

                RectTransform iconRect = Place(cell, "I", new Vector4(9f, 9f, Design.Cell - 18f, Design.Cell - 18f));
                slotIcons[i] = iconRect.gameObject.AddComponent<RawImage>();
                slotIcons[i].raycastTarget = false;

                Text num = TextAt(cell, "N", new Vector4(4f, 2f, 24f, 18f),
                                  ((i + 1) % 10).ToString(), TextAnchor.UpperLeft, RanGlass.Faint);
                num.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));

                RanHudButton slotButton = cell.gameObject.AddComponent<RanHudButton>();
                slotButton.Id = "skillpick_slot" + i;
                slotButton.Init(back, null);
                slotButton.Released += delegate { Pick(captured); };
            }

            // The hint: tap a cell to place the skill; tapping the cell that
            // already holds it removes it.
            hint = TextAt(Body, "Hint", new Vector4(0f, 276f, width, 22f),
                          Tr.T("แตะช่องที่จะใส่ · แตะช่องที่มีสกิลนี้อยู่ = เอาออก"),
                          TextAnchor.MiddleCenter, RanGlass.Muted);
            hint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(11f * Scale));
            WrapInside(hint, 1);
        }

        /// <summary>
        /// Put the picked skill on the tapped cell of the current page. If the
        /// cell already holds this skill, the slot is cleared instead (sent as
        /// -1 / -1). The picker closes either way.
        /// </summary>
        private void Pick(int slot)
        {
            if (skill == null) return;
            // Bar slots run 0..39, ten per page: page 2, cell 3 gives slot 23.
            int barSlot = page * 10 + slot;
            Skill held = OnBar(barSlot);
            // Both ids must match for the cell to count as holding this skill; a match turns the
            // tap into a clear.
            bool here = held != null && held.MainId == skill.MainId && held.SubId == skill.SubId;

            // With no WorldNet instance nothing is sent, but the picker still hides below.
            WorldNet.Instance?.SendSkillQuickSet(barSlot, here ? -1 : skill.MainId, here ? -1 : skill.SubId);
            Hide();
        }

        /// <summary>The skill currently on a 0..39 bar slot, or null.</summary>
        private static Skill OnBar(int barSlot)
        {
            IReadOnlyList<GameSession.KnownSkill> bar = GameSession.SkillBar;
            if (bar == null || barSlot < 0 || barSlot >= bar.Count || bar[barSlot].IsEmpty) return null;
            return RanSkillTable.Get(bar[barSlot].MainId, bar[barSlot].SubId);
        }

        /// <summary>Set a RawImage from a sprite's backing texture + rect (null = hide).</summary>
        private static void SetIcon(RawImage img, Skill s)
        {
            Sprite sp = (s != null) ? s.Icon : null;
            bool has = sp != null && sp.texture != null;
            // With no sprite or texture the image is disabled, so the cell shows only its
            // background.
            img.enabled = has;
            if (!has) return;
            img.texture = sp.texture;
            Rect r = sp.textureRect;
            // The uvRect is the sprite's rect normalised to its texture: a 32-wide sprite at x 64
            // in a 256-wide texture gives x 0.25, width 0.125.
            img.uvRect = new Rect(r.x / sp.texture.width, r.y / sp.texture.height,
                                  r.width / sp.texture.width, r.height / sp.texture.height);
        }

        private void Redraw()
        {
            // Until the content is built (headName set), or with no skill, there is nothing to
            // draw.
            if (headName == null || skill == null) return;
            headName.text = skill.Name;
            SetIcon(headIcon, skill);

            for (int i = 0; i < tabFaces.Length; i++)
            {
                bool on = i == page;
                Image seg = tabFaces[i];
                RanHudButton hud = seg.GetComponent<RanHudButton>();
                if (hud != null) hud.SetFaceColor(on ? TabOnBack : new Color(0f, 0f, 0f, 0f));
                tabLabels[i].color = on ? RanGlass.Ink : RanGlass.Muted;
                tabLabels[i].fontStyle = on ? FontStyle.Bold : FontStyle.Normal;
            }

            // Occupants come from the server's copy of this character's bar
            // (<c>GameSession.SkillBar</c>).
            for (int i = 0; i < slotFaces.Length; i++)
            {
                Skill held = OnBar(page * 10 + i);
                SetIcon(slotIcons[i], held);
                bool here = held != null && held.MainId == skill.MainId && held.SubId == skill.SubId;

                RanHudButton hud = slotFaces[i].GetComponent<RanHudButton>();
                if (hud != null) hud.SetFaceColor(here ? SlotHere : SlotBack);

                // A cell already holding this skill also wears a mint rim.
                Outline rim = slotFaces[i].GetComponent<Outline>();
                if (rim == null) rim = slotFaces[i].gameObject.AddComponent<Outline>();
                rim.effectColor = RanGlass.MintBar;
                rim.effectDistance = new Vector2(1.5f, -1.5f) * Scale;
                rim.enabled = here;
            }
        }

        private void StyleChrome()
        {
            RectTransform frame = ChromeFrame;
            if (frame == null) return;

            Outline rim = frame.GetComponent<Outline>();
            // The frame's existing outline is removed so it does not show over the glass panel.
            if (rim != null) Destroy(rim);

            // The panel is a raycast target so taps on the window's glass stop here instead of
            // reaching what lies beneath.
            RanGlass.Panel(frame.gameObject, 16f * Scale, WindowGlass).raycastTarget = true;

            Transform handleRow = frame.Find("TitleBar");
            if (handleRow != null)
            {
                Image strip = handleRow.GetComponent<Image>();
                // The title strip is made transparent so the glass panel shows through it.
                if (strip != null) strip.color = new Color(0f, 0f, 0f, 0f);
            }

            Transform titleText = frame.Find("TitleDragHandle");
            Text title = (titleText != null) ? titleText.GetComponentInChildren<Text>(true) : null;
            if (title != null)
            {
                title.color = RanGlass.Ink;
                title.fontStyle = FontStyle.Normal;
            }
        }
    }
}
