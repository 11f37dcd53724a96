/*
 * Lists the local party and offers the actions the local player may take on it. Toggle creates one
 * shared window on first use and refreshes it whenever it opens; while enabled, the window also
 * refreshes on every RanPartyClient.Changed. BuildContent lays out one fixed row per possible
 * member, once. Refresh then fills, shows or hides those rows from RanPartyClient.Members, keeps
 * the picked member valid and shows the master-only buttons. Tapping a row sets picked, the
 * character number that kick and lead act on.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The party window: the members with level, class and health, the party's share rules, and
    /// the party actions - leave for anyone, and for the master kick, hand over the lead and
    /// dissolve, on the member picked in the list.
    /// </summary>
    public sealed class RanPartyWindow : RanAtlasWindow
    {
        /// <summary>
        /// The single shared window, created lazily by Toggle.
        /// </summary>
        private static RanPartyWindow instance;

        private static class Design
        {
            public const float Width = 420f;
            public const float Height = 400f;
            public const float Pad = 10f;
            public const float RuleY = 6f;
            public const float RowsY = 36f;
            public const float RowH = 36f;
            /// <summary>
            /// RowPitch is 2 more than RowH, which leaves a gap between rows: row 2 starts at 36 +
            /// 2 × 38 = 112.
            /// </summary>
            public const float RowPitch = 38f;
            public const float ButtonY = 348f;
            public const float ButtonH = 40f;
        }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowBack = Ep1Theme.Panel;
        private static readonly Color RowPicked = Ep1Theme.A(Ep1Theme.Gold, 0.35f);
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        private static readonly Color HpFill = new Color(0.80f, 0.22f, 0.20f, 1f);
        private static readonly Color Danger = new Color(0.85f, 0.30f, 0.26f, 1f);

        private sealed class Row
        {
            public RectTransform Root;
            public Image Back;
            public Text Name;
            public Text Info;
            public RectTransform Hp;
            public int ChaNum;
        }

        private readonly List<Row> rows = new List<Row>();
        private Text rules;
        private Text empty;
        private RectTransform kick, lead, dissolve, loot;
        /// <summary>
        /// Character number of the picked member; 0 means none.
        /// </summary>
        private int picked;

        protected override string Title => RanGameWord.Get("PARTY_NAME_STATIC", 0);
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);

        public static void Toggle(Transform canvas)
        {
            if (canvas == null) return;
            if (instance == null) instance = Create<RanPartyWindow>(canvas);
            instance.Toggle();
            // Refreshes right after opening, so the list is current without waiting for a Changed.
            if (instance.IsOpen) instance.Refresh();
        }

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            Image bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            // Inner width of 400: 420 less two pads of 10.
            float w = Design.Width - 2f * Design.Pad;
            // Rules, loot and finder share the top line, with 8 between them: rules span 10 to
            // 210, loot 218 to 310 and finder 318 to 410. The loot button steps the item rule by
            // one modulo ItemNSize, wrapping the last rule to 0 and keeping money and filter.
            rules = TextAt(Body, "Rules", new Vector4(Design.Pad, Design.RuleY, w - 2f * 92f - 16f, 26f), string.Empty, TextAnchor.MiddleLeft, TextOff);
            // The master turns the item share to the next rule; anyone opens the party finder.
            loot = RanPartyWindowParts.RectButton(Place, Scale, (p, n, v, c) => TextAt(p, n, v, c), Body, "Loot",
                new Vector4(Design.Pad + w - 2f * 92f - 8f, Design.RuleY, 92f, 26f), RanGameWord.Get("PARTY_MODAL_CONDITION", 0), Color.white,
                () => { RanPartyOption o = RanPartyClient.Option; RanPartyClient.ChangeOption(new RanPartyOption((o.Item + 1) % RanPartyOption.ItemNSize, o.Money, o.Filter)); });
            // The caption falls back to a built-in text when the game word is missing, and the
            // finder opens under the same parent as this window.
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, v, c) => TextAt(p, n, v, c), Body, "Finder",
                new Vector4(Design.Pad + w - 92f, Design.RuleY, 92f, 26f), RanGameWord.GetOrNull("PARTY_FINDER_WINDOW", 0) ?? Tr.T("ค้นหาปาร์ตี้"), Color.white,
                () => RanPartyFinderWindow.Toggle(transform.parent));
            empty = TextAt(Body, "Empty", new Vector4(Design.Pad, Design.RowsY, w, Design.RowH * 2f),
                Tr.T("ยังไม่ได้อยู่ในปาร์ตี้"), TextAnchor.MiddleCenter, TextOff);
            // Rows are built once for RanPartyClient.MaxMembers; Refresh only hides and fills
            // them.
            for (int i = 0; i < RanPartyClient.MaxMembers; i++) rows.Add(BuildRow(i, w));

            // Four buttons of 92 with 8 between them fill the 400-wide inner row.
            float bw = (w - 3f * 8f) / 4f;
            Button("Leave", 0, bw, Tr.T("ออกจากปาร์ตี้"), Color.white, RanPartyClient.Leave);
            // Both act only on a picked member, and Refresh also disables them while picked is 0.
            kick = Button("Kick", 1, bw, Tr.T("เตะออก"), Danger, () => { if (picked != 0) RanPartyClient.Kick(picked); });
            lead = Button("Lead", 2, bw, Tr.T("โอนหัวหน้า"), Color.white, () => { if (picked != 0) RanPartyClient.GiveLead(picked); });
            dissolve = Button("Dissolve", 3, bw, Tr.T("ยุบปาร์ตี้"), Danger, RanPartyClient.Dissolve);
        }

        private RectTransform Button(string name, int slot, float bw, string caption, Color face, System.Action onRelease)
        {
            // Slot n starts at Pad + n × (bw + 8) on the bottom line.
            return RanPartyWindowParts.RectButton(Place, Scale, (p, n, v, c) => TextAt(p, n, v, c), Body, name,
                new Vector4(Design.Pad + slot * (bw + 8f), Design.ButtonY, bw, Design.ButtonH), caption, face, onRelease);
        }

        private Row BuildRow(int index, float w)
        {
            // The row's top is at RowsY + index × RowPitch within Body.
            var row = new Row { Root = Place(Body, "Member" + index, new Vector4(Design.Pad, Design.RowsY + index * Design.RowPitch, w, Design.RowH)) };
            row.Back = row.Root.gameObject.AddComponent<Image>();
            row.Back.color = RowBack;
            // The row back takes touches, so the whole row works as its button.
            row.Back.raycastTarget = true;
            RanPartyWindowParts.Outline(row.Root, RowEdge);
            row.Name = TextAt(row.Root, "Name", new Vector4(8f, 0f, w * 0.45f, Design.RowH - 6f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            row.Info = TextAt(row.Root, "Info", new Vector4(8f + w * 0.45f, 0f, w * 0.55f - 16f, Design.RowH - 6f), string.Empty, TextAnchor.MiddleRight, TextOff);
            // A 3-unit health strip along the row's bottom; Refresh sets its width.
            row.Hp = Place(row.Root, "Hp", new Vector4(8f, Design.RowH - 6f, w - 16f, 3f));
            Image hp = row.Hp.gameObject.AddComponent<Image>();
            hp.color = HpFill;
            hp.raycastTarget = false;
            RanHudButton button = row.Root.gameObject.AddComponent<RanHudButton>();
            button.Id = "party_member" + index;
            button.Init(row.Back, null, null);
            // Tapping the picked row again clears the pick. ChaNum is read at tap time, so the tap
            // acts on whoever Refresh last put in the row.
            button.Released += () => { picked = picked == row.ChaNum ? 0 : row.ChaNum; Refresh(); };
            return row;
        }

        /// <summary>
        /// Subscribed only while enabled, so a hidden window does not redraw on party changes.
        /// </summary>
        private void OnEnable() { RanPartyClient.Changed += Refresh; }
        private void OnDisable() { RanPartyClient.Changed -= Refresh; }

        private void Refresh()
        {
            // There is nothing to fill before BuildContent has made the texts.
            if (rules == null) return;
            bool inParty = RanPartyClient.InParty;
            // Drops a pick that has left the party or is the local character, so kick and lead
            // turn off for them.
            if (RanPartyClient.Find(picked) == null || picked == GameSession.ChaNum) picked = 0;
            RanPartyOption opt = RanPartyClient.Option;
            rules.text = inParty
                ? RanGameWord.Get("PARTY_MODAL_CONDITION", 0) + ": " + opt.ItemWord + "   "
                  + RanGameWord.Get("PARTY_MODAL_CONDITION", 1) + ": " + opt.MoneyWord
                  + (opt.Private ? "   [" + RanPartyOption.PrivateWord + "]" : string.Empty)
                : string.Empty;
            empty.gameObject.SetActive(!inParty);

            var members = RanPartyClient.Members;
            // 384 design units, the health strip's full width (inner 400 less 16). sizeDelta is in
            // canvas units, so it is multiplied by Scale: half health gives 192 × Scale.
            float w = Design.Width - 2f * Design.Pad - 16f;
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                bool show = inParty && i < members.Count;
                row.Root.gameObject.SetActive(show);
                // Hidden rows hold ChaNum 0.
                if (!show) { row.ChaNum = 0; continue; }
                RanPartyClient.Member m = members[i];
                row.ChaNum = m.ChaNum;
                bool master = m.ChaNum == RanPartyClient.MasterChaNum;
                row.Name.text = (master ? "★ " : string.Empty) + RanCharName.Display(m.Name);
                row.Name.color = m.Offline ? TextOff : TextOn;
                row.Info.text = m.Offline ? Tr.T("ออฟไลน์") : "Lv." + m.Level + "  " + RanCharClassWord.Full(m.ClassIndex);
                // A MaxHp of 0 shows an empty bar rather than dividing by zero, and the ratio is
                // clamped to 0..1.
                float hp = m.MaxHp > 0 ? Mathf.Clamp01((float)m.Hp / m.MaxHp) : 0f;
                row.Hp.sizeDelta = new Vector2(w * hp * Scale, row.Hp.sizeDelta.y);
                row.Root.GetComponent<RanHudButton>().SetFaceColor(m.ChaNum == picked ? RowPicked : RowBack);
            }

            // Leave always stays visible; the other three actions and the loot button show only to
            // the master.
            bool isMaster = RanPartyClient.IsMaster;
            kick.gameObject.SetActive(isMaster);
            lead.gameObject.SetActive(isMaster);
            dissolve.gameObject.SetActive(isMaster);
            loot.gameObject.SetActive(isMaster);
            kick.GetComponent<RanHudButton>().Interactable = picked != 0;
            lead.GetComponent<RanHudButton>().Interactable = picked != 0;
        }
    }
}
