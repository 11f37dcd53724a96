/*
 * Lists every option type in RanAutoSellRules.Catalogue as a tappable row, filtered by a
 * case-insensitive substring search on its display name. Choosing a row raises Picked with the
 * type id, then hides the window and invokes ReturnToRules. Types already in
 * RanBotSettings.AutoSellWanted are drawn dimmed, labelled as chosen and given no button, so they
 * cannot be picked again here. BuildContent sets up the search field and scroll list. Every search
 * edit, and every Show (which clears the search), rebuilds the whole list.
 */
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // Picks an option type for a rule from the whole option catalogue.
    // A search box narrows it by the option's name.
    public sealed class RanAutoSellOptionWindow : RanAtlasWindow
    {
        /// <summary>
        /// Set by the opener; invoked after the window hides itself, once a pick has been made.
        /// </summary>
        public System.Action ReturnToRules;
        RectTransform content;
        InputField search;

        const float Pad = 8f, RowH = 40f, Gap = 4f, FilterH = 40f;

        protected override string Title => Tr.T("เลือกออปชัน");
        protected override bool JadeChrome => false;
        protected override Vector2 ClientSize => new Vector2(560, 320);
        protected override float HeightFraction => 0.86f;

        /// <summary>
        /// Carries the chosen option type id; it is raised before BackToRules runs.
        /// </summary>
        public event System.Action<int> Picked;

        void BackToRules()
        {
            Hide();
            ReturnToRules?.Invoke();
        }

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0, 0, ClientSize.x, ClientSize.y), Scale,
                                RanBotWidgets.Ground, withShadow: true);

            // The search box and the list are inset from the edges, so the list is
            // measured in full-width rows below (which inset themselves once).
            RectTransform searchRoot = Place(Body, "Search", new Vector4(Pad, Pad, ClientSize.x - 2 * Pad, FilterH));
            var box = searchRoot.gameObject.AddComponent<Image>();
            // Copper picks the skin: a white well sprite, or a rounded jade card with a 1-pixel
            // outline added below.
            bool copper = RanBotWidgets.Copper(searchRoot);
            box.sprite = copper ? Ep1Theme.Well : RanBotJade.Rounded;
            box.type = Image.Type.Sliced;
            // Clamped at 0.01 so a zero Scale cannot divide by zero; at Scale 2 the multiplier is
            // 0.5.
            box.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            box.color = copper ? Color.white : RanBotJade.Card;
            box.raycastTarget = true;
            if (!copper)
            {
                var sh = searchRoot.gameObject.AddComponent<Outline>();
                sh.effectColor = RanBotJade.Border;
                sh.effectDistance = new Vector2(1, -1);
            }
            Text text = TextAt(searchRoot, "Text", new Vector4(10, 0, ClientSize.x - 2 * Pad - 20, FilterH),
                               string.Empty, TextAnchor.MiddleLeft, RanBotWidgets.Ink);
            // Rich text is off so typed angle brackets appear literally instead of being parsed as
            // tags.
            text.supportRichText = false;
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            Text hint = TextAt(searchRoot, "Hint", new Vector4(10, 0, ClientSize.x - 2 * Pad - 20, FilterH),
                               Tr.T("พิมพ์เพื่อค้นหาชื่อออปชัน"), TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
            hint.fontSize = text.fontSize;
            search = searchRoot.gameObject.AddComponent<InputField>();
            search.textComponent = text;
            search.placeholder = hint;
            search.characterLimit = 24;
            search.lineType = InputField.LineType.SingleLine;
            // Every keystroke rebuilds the list from scratch.
            search.onValueChanged.AddListener(_ => Rebuild());

            // The list starts under the search box at 8 + 40 + 8 = 56 and is 320 − 56 − 8 = 256
            // tall.
            float top = Pad + FilterH + 8f;
            RectTransform scroll = Place(Body, "Scroll", new Vector4(Pad, top,
                                         ClientSize.x - 2 * Pad, ClientSize.y - top - Pad));
            scroll.gameObject.AddComponent<RectMask2D>();
            var c = new GameObject("Content", typeof(RectTransform));
            c.transform.SetParent(scroll, false);
            content = c.GetComponent<RectTransform>();
            content.anchorMin = content.anchorMax = new Vector2(0, 1);
            content.pivot = new Vector2(0, 1);

            var sr = scroll.gameObject.AddComponent<ScrollRect>();
            scroll.gameObject.AddComponent<RanScrollDragSurface>();
            sr.content = content;
            sr.viewport = scroll;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 26f;

            Rebuild();
        }

        public override void Show()
        {
            base.Show();
            if (search != null)
            {
                // Changing the text can itself fire onValueChanged and rebuild; the explicit call
                // below covers a field that was already empty.
                search.text = string.Empty;
            }
            Rebuild();
        }

        public void Rebuild()
        {
            if (content == null)
            {
                return;
            }
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                Destroy(content.GetChild(i).gameObject);
            }

            // Before the search field exists, an empty needle lets every option through.
            string needle = search != null ? search.text : string.Empty;
            float width = ClientSize.x - 2 * Pad;
            float y = 0f;
            int shown = 0;

            // Rebuilt on every call, so rules added or removed since the last rebuild are
            // reflected.
            var alreadyWanted = new HashSet<int>();
            foreach (RanAutoSellRules.Wanted w in RanBotSettings.AutoSellWanted)
            {
                alreadyWanted.Add(w.Type);
            }

            foreach (int type in RanAutoSellRules.Catalogue)
            {
                string name = RanAutoSellRules.OptionName(type);
                // An empty needle skips the filter; otherwise the display name must contain it,
                // ignoring case.
                if (!string.IsNullOrEmpty(needle) &&
                    name.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                bool taken = alreadyWanted.Contains(type);
                // Only a unit of exactly "%" counts as a percentage; every other unit is labelled
                // as an integer value.
                string kind = RanAutoSellRules.OptionUnit(type) == "%"
                    ? Tr.T("ค่าเป็นเปอร์เซ็นต์ (%)")
                    : Tr.T("ค่าเป็นจำนวนเต็ม");

                // Taken rows use the ground colour without a shadow so they read as inactive.
                Image box = RanBotWidgets.Plate(content, "Opt" + type, new Vector4(0, y, width, RowH), Scale,
                                                taken ? RanBotWidgets.Ground : RanBotWidgets.Row, withShadow: !taken);
                RanBotWidgets.Label(box.rectTransform, Font, "Name", new Vector4(10, 3, width - 20, 16),
                                    Scale, name, 11, TextAnchor.MiddleLeft,
                                    taken ? RanBotWidgets.InkSoft : RanBotWidgets.Ink)
                    .fontStyle = FontStyle.Bold;
                // Untaken rows show "#", the type id and its value kind; taken rows show only the
                // already-chosen note.
                RanBotWidgets.Label(box.rectTransform, Font, "Kind", new Vector4(10, 20, width - 20, 14), Scale,
                                    taken ? Tr.T("เลือกไว้แล้ว") : string.Format("#{0}  {1}", type, kind),
                                    8, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);

                if (!taken)
                {
                    var b = box.gameObject.AddComponent<RanHudButton>();
                    b.Id = "pickopt" + type;
                    b.Init(box, null, null);
                    // The per-row copy is what the press handler passes to Picked.
                    int captured = type;
                    b.Pressed += () =>
                    {
                        Picked?.Invoke(captured);
                        BackToRules();
                    };
                }
                y += RowH + Gap;
                shown++;
            }

            // Taken rows count as shown, so this message appears only when the filter excludes
            // everything or the catalogue is empty.
            if (shown == 0)
            {
                RanBotWidgets.Label(content, Font, "None", new Vector4(6, y, width - 6, RowH), Scale,
                                    Tr.T("ไม่พบออปชันที่ตรงกับคำค้น"), 10, TextAnchor.MiddleLeft, RanBotWidgets.InkSoft);
                y += RowH + Gap;
            }

            // Sized like the history list: final y plus bottom padding, multiplied by Scale, then
            // scrolled back to the top.
            content.sizeDelta = new Vector2(width * Scale, (y + Pad) * Scale);
            content.anchoredPosition = Vector2.zero;
        }
    }
}
