/*
 * Lists the entries of a box item as selectable rows and, on the take button, checks the box type,
 * the picked entry and bag space before passing the box guid, picked index and entry ids to
 * Ep7Net.SendBoxSpecific. Open refuses boxes with no entries, then Fill rebuilds the rows and
 * clears the pick. Redraw rebuilds the rows but keeps the pick. ShowSample fills the window from a
 * fixed table entry in sample mode, which runs the same refusals but never sends and ignores bag
 * changes.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud {
    /// <summary>
    /// Box Specific Selection Window. It lists up to ten entries of a box
    /// item, lets one be picked and sends the box and the picked entry to
    /// the server.
    /// </summary>
    public sealed class Ep7BoxSpecificWindow : Ep7Window {
        static Ep7BoxSpecificWindow instance;
        /// <summary>
        /// Caps both the rows Fill draws and the index Take accepts, so box entries past the tenth
        /// can be neither seen nor picked.
        /// </summary>
        const int SboxItemSize = 10;

        RanItemTable.Item.BoxEntry[] entries = Array.Empty<RanItemTable.Item.BoxEntry>();
        GameSession.OwnedItem box;
        /// <summary>
        /// -1 means no entry is picked, which Take refuses.
        /// </summary>
        int picked = -1;
        /// <summary>
        /// Set by ShowSample and cleared by Open; it skips the bag-space check, the send and the
        /// ItemsChanged refresh.
        /// </summary>
        bool sample;
        /// <summary>
        /// Row backgrounds in entry order, so a list position equals the entry index that Pick
        /// highlights.
        /// </summary>
        readonly List<UnityEngine.UI.Image> backs = new List<UnityEngine.UI.Image>();

        protected override string Title {
            get { return Word("ITEM_BOX_SPECIFIC_SELECTION_WINDOW", 0, Tr.T("เลือกไอเทม")); }
        }
        protected override float Width { get { return 380f; } }
        protected override float Height { get { return 440f; } }

        protected override void BuildExtra() {
            FooterButtons(
                () => Word("ITEM_BOX_SPECIFIC_SELECTION_WINDOW", 1, Tr.T("รับ")), Take,
                () => Word("ITEM_BOX_SPECIFIC_SELECTION_WINDOW", 2, Tr.T("ปิด")));
            // Works through the static instance: it re-reads the box by guid so Take sends current
            // data, and hides the window once the box has left the bag.
            GameSession.ItemsChanged += () => {
                if (instance == null || !instance.IsOpen || instance.sample) return;
                GameSession.OwnedItem refreshed;
                if (!Ep7Net.TryFindBag(instance.box.Guid, out refreshed)) instance.Hide();
                else instance.box = refreshed;
            };
        }

        public static void Open(GameSession.OwnedItem owned, Transform canvas = null) {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null || def.Box == null || def.Box.Length == 0) {
                Ep7Net.Say(Ep7Net.Text("EMREQ_ITEM_BOX_SPECIFIC_BAD_BOX", Tr.T("กล่องว่างเปล่า")));
                return;
            }
            var w = Get<Ep7BoxSpecificWindow>(ref instance, canvas);
            if (w == null) return;
            w.sample = false;
            w.Fill(owned, def);
        }

        void Fill(GameSession.OwnedItem owned, RanItemTable.Item def) {
            box = owned;
            entries = def.Box;
            picked = -1;
            SetTitle(Title);
            Header.text = def.Name;
            ClearRows();
            backs.Clear();

            float w = RowWidth;
            for (int i = 0; i < entries.Length && i < SboxItemSize; i++) {
                // Copied per iteration so each row's Released handler picks its own index and not
                // the loop's final value.
                int index = i;
                var e = entries[i];
                var row = AddRow(54f, out var back);
                backs.Add(back);
                ItemIcon(row, 8f, 8f, 38f, e.MainId, e.SubId);
                var def2 = Ep7Window.ItemTitle(e.MainId, e.SubId, Ep1ListWindow.TextOn);
                var name = Label(row, 54f, 3f, w - 62f, 26f, def2.Item1, def2.Item2,
                                 13, TextAnchor.MiddleLeft);
                name.fontStyle = FontStyle.Bold;
                Label(row, 54f, 28f, w - 62f, 22f, string.Format("x{0}", e.Count),
                      Ep1ListWindow.TextDim, 11, TextAnchor.MiddleLeft);
                var rh = row.gameObject.AddComponent<RanHudButton>();
                rh.Id = "ep7_boxsel" + i.ToString();
                rh.Init(back);
                rh.Released += () => Pick(index);
            }
            Show();
        }

        protected override void Redraw() {
            var def = RanItemTable.Get(box.MainId, box.SubId);
            // Fill resets picked to -1, so the pick is saved first and restored afterwards; a pick
            // of 3 survives a redraw.
            int selected = picked;
            if (def != null) {
                Fill(box, def);
                Pick(selected);
            }
        }

        void Pick(int index) {
            picked = index;
            for (int i = 0; i < backs.Count; i++) SetHot(backs[i], i == index);
        }

        void Take() {
            var def = RanItemTable.Get(box.MainId, box.SubId);
            // Open only checked that the box has entries; the item type is checked here before
            // anything is sent.
            if (def == null || def.TypeId != RanItemTable.TypeBoxSpecific) {
                Refuse("EMREQ_ITEM_BOX_SPECIFIC_BAD_ITEM", Tr.T("กล่องไอเทมไม่ถูกต้อง"));
                return;
            }
            if (picked < 0 || picked >= entries.Length || picked >= SboxItemSize) {
                Refuse("EMREQ_ITEM_BOX_SPECIFIC_BAD_SELECTED", Tr.T("ไอเทมที่เลือกไม่ถูกต้อง"));
                return;
            }
            var e = entries[picked];
            if (RanItemTable.Get(e.MainId, e.SubId) == null) {
                Refuse("EMREQ_ITEM_BOX_SPECIFIC_BAD_SELECTED", Tr.T("ไอเทมที่เลือกไม่ถูกต้อง"));
                return;
            }
            // A bag counts as full when the item count reaches the usable cells, so 40 items in 40
            // cells is refused.
            if (!sample && GameSession.Bag.Count >= GameSession.UsableCells) {
                Refuse("EMREQ_ITEM_BOX_SPECIFIC_NO_INVEN_SPACE", Tr.T("กระเป๋าเต็ม"));
                return;
            }
            if (sample) return;
            Ep7Net.SendBoxSpecific(box.Guid, picked, e.MainId, e.SubId);
        }

        static void Refuse(string key, string fallback) { Ep7Net.Say(Ep7Net.Text(key, fallback)); }

        public static void ShowSample(Transform canvas) {
            var w = Get<Ep7BoxSpecificWindow>(ref instance, canvas);
            if (w == null) return;
            // If this table entry has no box contents, the window is left as it was and nothing is
            // shown.
            var def = RanItemTable.Get(21, 6);
            if (def == null || def.Box == null || def.Box.Length == 0) return;
            w.sample = true;
            w.Fill(new GameSession.OwnedItem(-1, def.MainId, def.SubId, 1), def);
            // Highlights the second row so the preview shows a selected entry.
            w.Pick(1);
        }
    }
}
