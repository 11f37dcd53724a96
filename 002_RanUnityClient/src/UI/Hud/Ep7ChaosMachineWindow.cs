/*
 * Runs the Chaos Machine window: the player puts one bag item in as the main item, the window
 * finds the first machine from the chaos_machine JSON resource that lists that item, shows its
 * cost, chance and materials, and Start sends the NPC id and the main item's guid. The machine
 * list is loaded once and cached for every window. Bag and money changes rebuild the open window,
 * and switching the feature off hides it. ShowSample draws the same layout from a fixed main item,
 * a large fixed balance and three of every material, and never sends.
 */
using System;
using System.Globalization;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;

namespace RanUnityClient.UI.Hud {
    /// <summary>
    /// Chaos Machine client window. It takes one main item from the bag,
    /// shows the matching machine's cost, chance and materials, and sends
    /// the main item's handle to the NPC.
    /// </summary>
    public sealed class Ep7ChaosMachineWindow : Ep7Window {
        static Ep7ChaosMachineWindow instance;
        /// <summary>
        /// Shared by the Show guard and the feature-change handler, so both follow the same switch.
        /// </summary>
        const string FeatureKey = "chaos_machine";
        static Machine[] machines;
        int gaeaId;
        long mainGuid;
        GameSession.OwnedItem sampleMain;
        bool sample;
        long sampleMoney;

        /// <summary>
        /// A static constructor subscribes once per type, not once per window, and only the
        /// switch-off of this key hides the window.
        /// </summary>
        static Ep7ChaosMachineWindow() {
            Ep7FeatureState.Changed += (k, on) => {
                if (on || k != FeatureKey || instance == null || !instance.IsOpen) return;
                instance.Hide();
            };
        }

        public override void Show() {
            if (!Ep7FeatureState.Guard(FeatureKey)) return;
            base.Show();
        }

        /// <summary>
        /// JsonUtility maps public fields by name, so these field names must match the keys in the
        /// JSON resource.
        /// </summary>
        [Serializable] sealed class Id { public int mainId; public int subId; }
        [Serializable] sealed class Mat { public int mainId; public int subId; public int count; }
        [Serializable] sealed class Machine {
            public int requireGroupId;
            public int resultGroupId;
            public long cost;
            public float chance;
            public Mat[] materials;
            public bool consumeMainItem;
            public Id[] resultItems;
            public Id[] mainItems;
        }
        /// <summary>
        /// Root object of the JSON; JsonUtility cannot read a bare top-level array.
        /// </summary>
        [Serializable] sealed class File { public Machine[] machines; }

        protected override string Title { get { return Word("CHAOS_MACHINE_WINDOW", 0, Tr.T("เครื่องเคออส")); } }
        protected override float Width { get { return 400f; } }
        protected override float Height { get { return 470f; } }

        /// <summary>
        /// Both handlers rebuild only while the window is open, so money and material counts stay
        /// current.
        /// </summary>
        protected override void BuildExtra() {
            FooterButtons(() => Word("CHAOS_MACHINE_WINDOW", 1, Tr.T("เริ่ม")), Start,
                          () => Word("CHAOS_MACHINE_WINDOW", 2, Tr.T("ยกเลิก")));
            GameSession.ItemsChanged += () => {
                if (instance != null && instance.IsOpen) instance.Rebuild();
            };
            GameSession.MoneyChanged += () => {
                if (instance != null && instance.IsOpen) instance.Rebuild();
            };
        }

        public static void Open(int npc, Transform canvas = null) {
            var w = Get<Ep7ChaosMachineWindow>(ref instance, canvas);
            if (w == null) return;
            w.gaeaId = npc;
            // A guid of 0 means no main item is placed.
            w.mainGuid = 0;
            w.sample = false;
            w.Rebuild();
            w.Show();
        }

        static Machine[] Machines {
            get {
                if (machines != null) return machines;
                // Set to an empty array before loading, so a missing asset or a parse error stays
                // cached as empty and is not retried.
                machines = Array.Empty<Machine>();
                try {
                    var asset = Resources.Load<TextAsset>("Data/chaos_machine");
                    if (asset != null) machines = JsonUtility.FromJson<File>(asset.text)?.machines
                                                  ?? Array.Empty<Machine>();
                } catch (Exception e) { Debug.LogWarning("[ep7] chaos_machine.json: " + e.Message); }
                return machines;
            }
        }

        /// <summary>
        /// The first machine whose mainItems contain the pair wins, so the order of the file
        /// decides when several list the same item.
        /// </summary>
        static Machine MachineFor(int mid, int sid) {
            foreach (var machine in Machines) {
                if (machine.mainItems == null) continue;
                foreach (var item in machine.mainItems) {
                    if (item.mainId == mid && item.subId == sid) return machine;
                }
            }
            return null;
        }

        bool TryMain(out GameSession.OwnedItem main) {
            if (sample) { main = sampleMain; return true; }
            // The guid is looked up in the bag on every call; if the item has gone, the guid is
            // cleared and the window falls back to its empty state.
            if (mainGuid != 0 && Ep7Net.TryFindBag(mainGuid, out main)) return true;
            mainGuid = 0; main = default;
            return false;
        }

        long Money { get { return sample ? sampleMoney : GameSession.Money; } }
        /// <summary>
        /// Sums every stack of the item, with negative counts treated as zero; stacks of 2 and 3
        /// give 5. Sample mode claims 3 of everything.
        /// </summary>
        int Have(int mid, int sid) {
            if (sample) return 3;
            int total = 0;
            foreach (var owned in GameSession.Bag) {
                if (owned.MainId == mid && owned.SubId == sid)
                    total += Math.Max(0, owned.Count);
            }
            return total;
        }

        protected override void Redraw() { Rebuild(); }

        void Rebuild() {
            ClearRows();
            float w = RowWidth;
            bool hasMain = TryMain(out var main);
            Header.text = Tr.F("เงิน {0:N0}", Money);

            var hero = AddRow(56f, out var back);
            if (hasMain) {
                ItemIcon(hero, 8f, 8f, 40f, main.MainId, main.SubId);
                var title = Ep7Window.ItemTitle(main.MainId, main.SubId, Ep1ListWindow.TextOn);
                var label = Label(hero, 56f, 0f, w - 180f, 56f, title.Item1, title.Item2, 13,
                                  TextAnchor.MiddleLeft);
                label.fontStyle = FontStyle.Bold;
            }
            else {
                Label(hero, 12f, 0f, w - 140f, 56f,
                      Word("CHAOS_MACHINE_WINDOW_INFO", 0, Tr.T("ใส่ไอเทมเพื่อเริ่ม")),
                      Ep1ListWindow.Bad, 12, TextAnchor.MiddleLeft);
            }
            Button(hero, "pick", w - 118f, 8f, 110f, 40f, hasMain ? Tr.T("เปลี่ยน") : Tr.T("ใส่ไอเทม"),
                   Ep1ListWindow.BtnBlue, PickMain);

            // Without a main item only the hero row and its pick button are shown.
            if (!hasMain) return;
            var machine = MachineFor(main.MainId, main.SubId);
            if (machine == null) {
                InfoRow(Word("CHAOS_MACHINE_WINDOW_INFO", 6, Tr.T("ไอเทมไม่ถูกต้อง")),
                        Ep1ListWindow.Bad, 34f);
                return;
            }
            InfoRow(Word("CHAOS_MACHINE_WINDOW_INFO",
                         machine.consumeMainItem ? 7 : 8,
                         machine.consumeMainItem ? Tr.T("ไอเทมจะถูกใช้หมด") : Tr.T("ไอเทมจะไม่ถูกใช้")),
                    Ep1ListWindow.TextDim, 34f);
            // Drawn red only when the cost is non-zero and the money is short, the same test Start
            // refuses on.
            InfoRow(Ep7Net.Printf(Word("CHAOS_MACHINE_WINDOW_INFO", 1, Tr.T("ค่าใช้จ่าย:%I64d")),
                                  machine.cost.ToString("N0")),
                    machine.cost != 0 && Money < machine.cost ? Ep1ListWindow.Bad : Ep1ListWindow.TextOn, 34f);
            // The chance is already formatted as a string, so the format's %g is turned into %s;
            // invariant culture with two decimals at most gives 12.5f as "12.5" and 33.333f as
            // "33.33".
            InfoRow(Ep7Net.Printf(
                        Word("CHAOS_MACHINE_WINDOW_INFO", 2,
                             Tr.T("โอกาส:%g %%")).Replace("%g", "%s"),
                    machine.chance.ToString("0.##", CultureInfo.InvariantCulture)), Ep1ListWindow.TextOn, 34f);
            // Materials without a table entry are skipped and do not affect this flag, so a
            // machine with no materials counts as complete.
            bool complete = true;
            string countFormat = Word("CHAOS_MACHINE_WINDOW_INFO", 3, "%d/%d");
            if (machine.materials != null) {
                foreach (var material in machine.materials) {
                    var def = RanItemTable.Get(material.mainId, material.subId);
                    if (def == null) continue;
                    int have = Have(material.mainId, material.subId);
                    bool ok = have >= material.count;
                    if (!ok) complete = false;
                    var r = AddRow(48f, out var tile);
                    ItemIcon(r, 8f, 6f, 36f, material.mainId, material.subId);
                    var title = Ep7Window.ItemTitle(material.mainId, material.subId, Ep1ListWindow.TextOn);
                    Label(r, 52f, 0f, w - 150f, 48f, title.Item1, title.Item2, 12,
                          TextAnchor.MiddleLeft);
                    // The count shown is capped at the requirement, so holding 5 of 3 shows 3/3.
                    Label(r, w - 96f, 0f, 88f,
                          48f, Ep7Net.Printf(countFormat, Math.Min(have, material.count),
                                             material.count),
                          ok ? Ep1ListWindow.Good : Ep1ListWindow.Bad, 13,
                          TextAnchor.MiddleRight);
                }
            }
            InfoRow(Word("CHAOS_MACHINE_WINDOW_INFO", complete ? 5 : 4,
                         complete ? Tr.T("วัตถุดิบครบแล้ว") : Tr.T("วัตถุดิบไม่ครบ")),
                    complete ? Ep1ListWindow.Good : Ep1ListWindow.Bad, 34f);
        }

        void PickMain() {
            if (sample) return;
            // Offers only bag items that some machine accepts; the chosen item's guid becomes the
            // main item and the window rebuilds.
            Ep7ItemUse.PickBag(Title, Word("CHAOS_MACHINE_WINDOW_INFO", 0,
                    Tr.T("ใส่ไอเทมเพื่อเริ่ม")),
                d => MachineFor(d.MainId, d.SubId) != null, 0,
                item => { mainGuid = item.Guid; Rebuild(); });
        }

        void Start() {
            GameSession.OwnedItem main;
            if (!TryMain(out main)) {
                Ep7Net.Say(Ep7Net.Text("EMFB_CHAOS_MACHINE_INVALID_ITEM", Tr.T("ไอเทมไม่ถูกต้อง")));
                return;
            }
            var machine = MachineFor(main.MainId, main.SubId);
            if (machine == null) { Ep7Net.Say(Ep7Net.Text("EMFB_CHAOS_MACHINE_INVALID_ITEM", Tr.T("ไอเทมไม่ถูกต้อง"))); return; }
            // Items of NPC generation are refused before the money check.
            if (main.GenType == RanItemProtocol.ItemGeneration.Npc) {
                Ep7Net.Say(Ep7Net.Text("EMFB_CHAOS_MACHINE_NON_DROP", Tr.T("ไอเทมผูกกับบัญชี")));
                return;
            }
            if (machine.cost != 0 && Money < machine.cost) {
                Ep7Net.Say(Ep7Net.Text("EMFB_CHAOS_MACHINE_COST", Tr.T("เงินไม่พอ")));
                return;
            }
            // Sample mode runs the same refusals but stops before sending.
            if (sample) return;
            Ep7Net.SendChaosMachine(gaeaId, main.Guid);
        }

        public static void ShowSample(Transform canvas) {
            var w = Get<Ep7ChaosMachineWindow>(ref instance, canvas);
            if (w == null) return;
            // Uses the first machine's first main item so the preview matches real data, and falls
            // back to fixed ids when there is none.
            var machine = Machines.Length > 0 ? Machines[0] : null;
            var main = machine != null && machine.mainItems != null && machine.mainItems.Length > 0
                       ? machine.mainItems[0]
                       : new Id { mainId = 304, subId = 2 };
            w.sample = true;
            // A balance this large lets the sample pass the cost check for any cost the preview is
            // likely to show.
            w.sampleMoney = 1000000000L;
            w.sampleMain = new GameSession.OwnedItem(-1, main.mainId, main.subId, 1);
            w.mainGuid = 0;
            w.gaeaId = 0;
            w.Rebuild();
            w.Show();
        }
    }
}
