/*
 * Shows the EP Codex book: a window that lists codex entries, lets the player register bag items
 * into an entry's slots, and sums the stat bonuses earned. Definitions are parsed once from the
 * codex.json resource into a sorted list and an id lookup, while progress rows, completed rows,
 * stats and feedback live in Ep1Progress.Codex. Every view change and every progress or bag event
 * goes through Rebuild, which redraws the header text and all rows from that shared state. A
 * sample mode fills the same state with generated rows and a fake stock table so the window can be
 * shown without a server.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Ep7: EP Codex collection book.
    ///
    /// The definition list comes from a data file.
    /// Progress and bonuses arrive from the server.
    /// </summary>
    public sealed class Ep7CodexWindow : Ep7Window
    {
        /// <summary>
        /// Single window shared by the static entry points and the event handlers; hooked makes
        /// sure the event subscriptions are added only once.
        /// </summary>
        private static Ep7CodexWindow instance;
        private static bool hooked;

        // tab order: 0 in progress, 1 complete, 2 bonus
        private const int TabProg = 0, TabDone = 1, TabStats = 2;

        // definition taken apart into parallel lists, because that is the shape the rows read
        public sealed class Def
        {
            /// <summary>
            /// Id and Type come from the JSON entry, with Type stored as the index of its type name
            /// in TypeNames.
            /// </summary>
            public uint Id;
            public string Title;
            public string TitleEn;
            public int Type;
            public uint Reward;
            /// <summary>
            /// Slot k of every array describes one item condition: Mid and Sid are 65535 when the
            /// slot has no item, Quantity is how many are needed, and Grade is the required grade.
            /// </summary>
            public int[] Mid = new int[5];
            public int[] Sid = new int[5];
            public int[] Quantity = new int[5];
            public int[] Grade = new int[5];
        }

        /// <summary>
        /// The position of each name is the numeric condition type used in Def.Type, in the filter
        /// and in StatName.
        /// </summary>
        static readonly string[] TypeNames =
        {
            "REACH_LEVEL", "KILL_MOB", "KILL_PLAYER", "REACH_MAP",
            "TAKE_ITEM", "USE_ITEM", "REACH_CODEX", "COMPLETE_QUEST", "CODEX_POINT",
            "QUESTION_BOX", "ETC"
        };

        /// <summary>Number of distinct condition types (0..Etc).</summary>
        public const int TypeSize = 11;

        // Resources/Data/codex.json: the kind is tagged on each entry and the
        // condition lists stay flat per kind.
        [Serializable] sealed class EnJson { public string title; }
        /// <summary>
        /// rewardPoint is clamped to zero or more when it is copied into Def.Reward.
        /// </summary>
        [Serializable] sealed class RowJson { public string title; public int rewardPoint; public EnJson en; public Ep7Json ep7; }
        [Serializable] sealed class FileJson { public RowJson[] codex; }
        [Serializable] sealed class Ep7Json
        {
            /// <summary>
            /// The default of -1 marks an entry with no ep7 id; such entries are skipped.
            /// </summary>
            public int id = -1;
            public string type;
            public int[] mobKill, mapKill, mapReach, itemGet, itemUse;
            public int[] itemGrades;
            public int progMobKill, progMapKill, progMapReach, progItemGet, progItemUse;
        }

        /// <summary>
        /// Marks an empty slot in Mid and Sid; SlotRow draws nothing for a slot with this value.
        /// </summary>
        const int NullId = 65535;

        static List<Def> defs;

        /// <summary>
        /// Builds the table on first access and caches it after that, even when the file is missing
        /// or fails to parse, in which case the cached list is empty or holds only the entries read
        /// before the failure.
        /// </summary>
        public static IReadOnlyList<Def> Defs
        {
            get
            {
                if ((object)defs != null) return defs;
                defs = new List<Def>();
                // an entry without an id or with an unknown type is left out of the list
                try
                {
                    var asset = Resources.Load<TextAsset>("Data/codex");
                    var file = asset != null ? JsonUtility.FromJson<FileJson>(asset.text) : null;
                    if (file?.codex != null)
                    {
                        foreach (var row in file.codex)
                        {
                            // Rows with no ep7 block or a negative id are dropped, and so are rows
                            // whose type text is not an exact match for a name in TypeNames.
                            if (row?.ep7 == null || row.ep7.id < 0) continue;
                            int t = Array.IndexOf(TypeNames, row.ep7.type);
                            if (t < 0) continue;

                            var d = new Def
                            {
                                Id = (uint)row.ep7.id,
                                Title = row.title ?? string.Empty,
                                TitleEn = row.en?.title ?? string.Empty,
                                Type = t,
                                Reward = (uint)Mathf.Max(0, row.rewardPoint)
                            };
                            // The five item lists are read in a fixed order (mob kill, map kill,
                            // map reach, item get, item use) and fill slots 0 to 4 in that order.
                            var lists = new int[][] { row.ep7.mobKill, row.ep7.mapKill, row.ep7.mapReach, row.ep7.itemGet, row.ep7.itemUse };
                            var prog = new[] { row.ep7.progMobKill, row.ep7.progMapKill, row.ep7.progMapReach, row.ep7.progItemGet, row.ep7.progItemUse };
                            for (int k = 0; k < 5; k++)
                            {
                                // A list is used only when it holds exactly two values, main id
                                // and sub id. Any other length leaves the slot at NullId, but the
                                // slot still takes its quantity and grade.
                                bool has = lists[k] != null && lists[k].Length == 2;
                                d.Mid[k] = has ? lists[k][0] : NullId;
                                d.Sid[k] = has ? lists[k][1] : NullId;
                                d.Quantity[k] = prog[k];
                                d.Grade[k] = row.ep7.itemGrades != null && k < row.ep7.itemGrades.Length ? row.ep7.itemGrades[k] : 0;
                            }
                            // When an id appears more than once, only the first entry is kept, so
                            // the list and the lookup always hold the same definitions.
                            if (!defById.ContainsKey(d.Id)) { defById[d.Id] = d; defs.Add(d); }
                        }
                    }
                }
                catch (Exception e) { Debug.LogWarning("[codex] codex.json: " + e.Message); }
                // Sorting runs even after an exception, so callers always get ascending ids.
                defs.Sort((a, b) => a.Id.CompareTo(b.Id));
                return defs;
            }
        }

        /// <summary>
        /// Filled only by the Defs getter, so DefOf has to touch Defs before reading it.
        /// </summary>
        static readonly Dictionary<uint, Def> defById = new Dictionary<uint, Def>();

        // table lookup, with null for ids the client has no definition of
        public static Def DefOf(uint id)
        {
            _ = Defs; // the table builds on first use
            return defById.TryGetValue(id, out var d) ? d : null;
        }

        // slot count: the lowest slot (from 1) with a zero quantity ends it
        static uint MaxOf(int[] q)
        {
            // Example: quantities {3,2,0,0,0} go from 5 to 4 (q[4]), then 3 (q[3]), then 2 (q[2]),
            // and q[1]=2 leaves it at 2. Slot 0 is never checked, so the result is always at least
            // 1.
            uint max = 5;
            if (q[4] == 0) max = 4;
            if (q[3] == 0) max = 3;
            if (q[2] == 0) max = 2;
            if (q[1] == 0) max = 1;
            return max;
        }

        // the def carries the title for the ids the client's table covers
        static string TitleOf(uint id)
        {
            var d = DefOf(id);
            if (d == null) return "Codex " + id;
            // Thai sessions always get the Thai title; other languages fall back to it when there
            // is no English title.
            return Tr.IsThai || string.IsNullOrEmpty(d.TitleEn) ? d.Title : d.TitleEn;
        }

        // index matches Codex.Stats
        public static string StatName(int type)
        {
            switch (type)
            {
                case 0: return "HP";
                case 1: return "MP";
                case 2: return "SP";
                case 3: return Tr.T("โจมตี");
                case 4: return Tr.T("ป้องกัน");
                case 5: return Tr.T("ยิง");
                case 6: return Tr.T("ประชิด");
                case 7: return Tr.T("พลังงาน");
                case 8: return Tr.T("ต้านทาน");
                case 9: return Tr.T("แม่นยำ");
                case 10: return Tr.T("หลบหลีก");
                default: return "-";
            }
        }

        /// <summary>
        /// Selected tab index, one of TabProg, TabDone or TabStats.
        /// </summary>
        int tab;
        /// <summary>
        /// Set only by ShowSample and cleared by Open; it blocks registering, refreshing and the
        /// feature-off close.
        /// </summary>
        bool sample;   // showing made-up data; registering is off

        // -1 = every type, otherwise filter by one CONDITION_TYPE
        int typeFilter = -1;

        // one row's slot panel is open at a time
        uint expanded = uint.MaxValue;

        /// <summary>
        /// Filled once in BuildExtra, in tab order, so list index equals tab index in Rebuild and
        /// RefreshStatics.
        /// </summary>
        readonly List<RanHudButton> tabs = new List<RanHudButton>();

        protected override string Title => Tr.T("สมุดสะสมไอเทม");
        protected override float Width => 600;
        protected override float Height => 660;
        protected override float HeaderH => 192; // tabs + filter + status

        public static void Open()
        {
            // The window opens only when the codex feature passes its guard, and Get may return no
            // window.
            if (!Ep7FeatureState.Guard("codex")) return;
            var w = Get(ref instance, null);
            if (w == null) return;
            // Leaving sample mode also drops the fake stock table, so Have counts the real bag
            // again.
            w.sample = false; sampleHave = null;
            w.Show();
            w.Rebuild();
            // A sync is requested after the first draw, so the window first shows cached data or
            // the definition list and then redraws when Ep1Progress.Changed fires.
            Ep1Progress.Codex.RequestSync();
        }

        public static void Toggle()
        {
            if (instance != null && instance.IsOpen) instance.Hide();
            else Open();
        }

        public override void Show()
        {
            // no feedback line left behind by an earlier action
            Ep1Progress.Codex.LastFb = -1;
            base.Show();
        }

        static void Hook()
        {
            // Subscriptions are static and kept for the whole session; the flag stops a second
            // BuildExtra from adding duplicate handlers.
            if (hooked) return;
            hooked = true;
            Ep1Progress.Changed += OnChanged;
            GameSession.ItemsChanged += OnChanged;    // the slots compare against the bag
            // switching the codex feature off closes the live window
            Ep7FeatureState.Changed += (key, on) =>
            {
                if (on || key != "codex") return;
                // Sample windows stay open when the feature is turned off.
                if (instance != null && instance.IsOpen && !instance.sample) instance.Hide();
            };
        }

        static void OnChanged()
        {
            // Events received while the window is closed are ignored; the next Open rebuilds
            // anyway.
            if (instance == null || !instance.IsOpen) return;
            // any change ends the wait for a pending register
            instance.pendingUntil = 0;
            instance.Rebuild();
        }

        protected override void BuildExtra()
        {
            // The header space is used by the tabs, filter and info label built below instead of
            // the base header text.
            Header.text = string.Empty;

            float content = RowWidth;
            float tabW = (content - 8) / 3;
            for (int i = 0; i < 3; i++)
            {
                // The loop index is copied so that each click handler keeps its own tab number.
                int t = i;
                tabs.Add(Button(Body, "cxtab" + i, 8 + i * (tabW + 4), 4, tabW, 46, string.Empty, Ep1ListWindow.BtnGrey, () =>
                {
                    if (tab == t) return;
                    tab = t; expanded = uint.MaxValue;
                    Rebuild();
                }));
            }

            // a rule where the tabs meet the filter bar
            Ep1Theme.TabRuleAt(Body, 8, 50, content, Scale);

            // The filter row is hidden on the stats tab; the arrows step through the types with
            // wrap-around.
            filterRow = Place(Body, "Filter", new Vector4(8, 58, content, 46));
            Button(filterRow, "cxprev", 0, 0, 56, 46, "◀", Ep1ListWindow.BtnGrey, () => StepType(-1));
            RectTransform box = Place(filterRow, "TypeBox", new Vector4(60, 0, content - 120, 46));
            var boxImg = box.gameObject.AddComponent<Image>();
            Ep1Theme.SkinPlate(boxImg, Ep1Theme.Well, Scale);
            boxImg.raycastTarget = false;
            typeLabel = Label(box, 6, 0, content - 132, 46, string.Empty, Ep1ListWindow.TextOn, 14, TextAnchor.MiddleCenter);
            Button(filterRow, "cxnext", content - 56, 0, 56, 46, "▶", Ep1ListWindow.BtnGrey, () => StepType(1));

            // The info label fills the rest of the header height below the filter row.
            info = Label(Body, 8, 110, content, HeaderH - 112, string.Empty, Ep1ListWindow.TextOn, 13, TextAnchor.UpperLeft);
            info.supportRichText = true;
            info.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Refresh asks the server for a sync only outside sample mode, and the result arrives
            // through the Changed event.
            FooterButtons(() => Tr.T("รีเฟรช"), () => { if (!sample) Ep1Progress.Codex.RequestSync(); },
                          () => Tr.T("ปิด"));
            Hook();
        }

        private Text typeLabel, info;
        private RectTransform filterRow;

        void StepType(int dir)
        {
            // The range is -1 (all) to TypeSize-1, with wrap-around: going back from -1 gives 10,
            // and going forward from 10 gives -1.
            typeFilter += dir;
            if (typeFilter < -1) typeFilter = TypeSize - 1;
            if (typeFilter >= TypeSize) typeFilter = -1;
            // Changing the filter closes any open slot panel.
            expanded = uint.MaxValue;
            Rebuild();
        }

        protected override void Redraw() => Rebuild();

        // tab captions follow the current language
        protected override void RefreshStatics()
        {
            base.RefreshStatics();
            string[] names = { Tr.T("กำลังสะสม"), Tr.T("สำเร็จ"), Tr.T("ค่าพลังรวม") };
            for (int i = 0; i < tabs.Count; i++)
                if (tabs[i] != null && tabs[i].Label != null) tabs[i].Label.text = names[i];
        }

        // ---------------------------------------------------------- rows

        // one page entry, whether it came off the wire or out of the table
        struct Entry
        {
            public uint Id; public int Type; public bool Done;
            public uint Now, Max;
            public int[] Mid, Sid, Quantity, Grade;
            public bool[] SlotDone;
        }

        /// <summary>
        /// Arrays the server left null are replaced with zero arrays of length 5, so slot indexing
        /// never hits a null.
        /// </summary>
        static Entry FromRow(Ep1Progress.Codex.Row r, bool done)
            => new Entry { Id = r.Id, Type = r.Type, Done = done, Now = r.Now, Max = r.Max,
                           Mid = r.ItemMid ?? new int[5], Sid = r.ItemSid ?? new int[5],
                           Quantity = r.Quantity ?? new int[5], Grade = r.Grade ?? new int[5],
                           SlotDone = r.Done ?? new bool[5] };

        /// <summary>
        /// Rows built from a definition start with no progress and no registered slots, and share
        /// the definition's arrays.
        /// </summary>
        static Entry FromDef(Def d)
            => new Entry { Id = d.Id, Type = d.Type, Done = false, Now = 0,
                           Max = MaxOf(d.Quantity), Mid = d.Mid, Sid = d.Sid,
                           Quantity = d.Quantity, Grade = d.Grade, SlotDone = new bool[5] };

        List<Entry> Entries(bool done)
        {
            var list = new List<Entry>();
            // The done tab lists only completed rows. The progress tab uses the server's progress
            // rows when there are any and otherwise all definitions, and both sources leave out
            // ids that are already completed.
            if (done) foreach (var r in Ep1Progress.Codex.Done.Values) list.Add(FromRow(r, true));
            else if (Ep1Progress.Codex.Prog.Count > 0)
            {
                foreach (var r in Ep1Progress.Codex.Prog.Values)
                    if (!Ep1Progress.Codex.Done.ContainsKey(r.Id)) list.Add(FromRow(r, false));
            }
            else
                // nothing from the server yet: the book browses by definition
                foreach (var d in Defs)
                    if (!Ep1Progress.Codex.Done.ContainsKey(d.Id)) list.Add(FromDef(d));

            // The type filter runs after the source is chosen, so it works the same for server
            // rows and definitions.
            if (typeFilter >= 0) list.RemoveAll(e => e.Type != typeFilter);
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            return list;
        }

        // how many entries exist at all, counted from the table, else from the server's rows
        static int CodexTotal()
        {
            int n = Defs.Count;
            // When no definitions loaded, the total is the sum of server progress and done rows.
            return n > 0 ? n : Ep1Progress.Codex.Prog.Count + Ep1Progress.Codex.Done.Count;
        }

        // sample stock by item, {(mid<<16)|sid: count}, used instead of the bag in sample mode
        static Dictionary<long, int> sampleHave;

        static int Have(int mid, int sid, int grade)
        {
            // In sample mode the fake stock decides slot eligibility, and a key that is missing
            // counts as zero.
            if (sampleHave != null)
                return sampleHave.TryGetValue(Key(mid, sid), out var n) ? n : 0;
            // the bag counts only items whose higher grade equals the slot's grade
            int have = 0;
            // Counts are summed over every bag stack of that item whose higher grade (attack or
            // defence) is exactly the slot's grade, so an item of a higher grade does not count.
            foreach (var it in GameSession.Bag)
                if (it.MainId == mid && it.SubId == sid && it.Count > 0
                    && Math.Max(it.GradeDamage, it.GradeDefense) == grade)
                    have += it.Count;
            return have;
        }

        /// <summary>
        /// Main id goes in the upper bits and sub id in the low 16: mid 12, sid 7 gives 12*65536+7
        /// = 786439.
        /// </summary>
        static long Key(int mid, int sid) => ((long)mid << 16) | (uint)sid;

        void Rebuild()
        {
            for (int i = 0; i < tabs.Count; i++)
            {
                var img = tabs[i].GetComponent<Image>();
                if (img != null) Ep1Theme.SkinTab(img, i == tab);
            }
            filterRow.gameObject.SetActive(tab != TabStats);
            typeLabel.text = Tr.F("ชนิด: {0}", typeFilter < 0 ? Tr.T("ทั้งหมด") : StatName(typeFilter));
            ClearRows();

            int total = CodexTotal();
            int done = Ep1Progress.Codex.Done.Count;
            // Without server progress rows the in-progress count is derived: 40 entries with 3
            // done shows 37.
            int prog = Ep1Progress.Codex.Prog.Count > 0 ? Ep1Progress.Codex.Prog.Count : Mathf.Max(0, total - done);

            var sb = Tr.F("สำเร็จ <b>{0}/{1}</b>   กำลังสะสม <b>{2}/{1}</b>", done, total, prog);
            int fb = Ep1Progress.Codex.LastFb;
            string bonus = tab == TabStats ? string.Empty : StatsLine();
            // A pending feedback code takes the place of the bonus summary; code 1 is drawn green,
            // any other code red.
            if (fb >= 0) sb += "\n<color=" + (fb == 1 ? "#80E585" : "#FF7A6B") + ">" + Ep1Progress.Codex.FbText(fb) + "</color>";
            else if (!string.IsNullOrEmpty(bonus)) sb += "\n" + Tr.F("ค่าพลังจาก Codex: {0}", bonus);
            info.text = sb;

            if (tab == TabStats) { DrawStats(); return; }

            var entries = Entries(tab == TabDone);
            if (entries.Count == 0)
            {
                InfoRow(tab == TabDone ? Tr.T("ยังไม่มี Codex ที่สำเร็จ") : Tr.T("ไม่มี Codex ในหมวดนี้"),
                        Ep1ListWindow.TextDim, 56, 13);
                return;
            }
            foreach (var e in entries)
            {
                EntryRow(e);
                // Slot rows appear only under the expanded entry and only for its first Max slots.
                if (e.Id == expanded)
                    for (int s = 0; s < 5 && s < e.Max; s++) SlotRow(e, s);
            }
        }

        static string StatsLine()
        {
            var parts = new List<string>();
            var s = Ep1Progress.Codex.Stats;
            // Only stats above zero are listed, comma-joined, and the loop stops at whichever is
            // shorter of the stats array and TypeSize.
            for (int i = 0; i < s.Length && i < TypeSize; i++)
                if (s[i] > 0) parts.Add(StatName(i) + " +" + s[i].ToString("N0"));
            return string.Join(", ", parts);
        }

        void EntryRow(Entry e)
        {
            float content = RowWidth;
            var row = AddRow(68, out var bg);
            bool open = e.Id == expanded;
            SetHot(bg, open);

            var title = Label(row, 12, 4, content - 150, 32, TitleOf(e.Id),
                              e.Done ? Ep1ListWindow.Good : Ep1ListWindow.TextOn, 14, TextAnchor.MiddleLeft);
            title.fontStyle = FontStyle.Bold;
            RanAtlasWindow.WrapInside(title, 1); // long titles stay inside the row

            // The reward comes from the local definition, so ids the client has no definition for
            // show +0.
            var def = DefOf(e.Id);
            uint reward = def != null ? def.Reward : 0;
            Label(row, 12, 36, content - 150, 30, StatName(e.Type) + " +" + reward.ToString("N0"),
                  Ep1Theme.Gold, 12, TextAnchor.MiddleLeft);

            string state = e.Done ? "✓ " + Tr.T("สำเร็จ") : e.Now + "/" + e.Max;
            Label(row, content - 140, 4, 104, 60, state,
                  e.Done ? Ep1ListWindow.Good : Ep1ListWindow.TextOn, 14, TextAnchor.MiddleRight);
            Label(row, content - 32, 4, 24, 60, open ? "▲" : "▼", Ep1ListWindow.TextDim, 12, TextAnchor.MiddleCenter);

            var b = row.gameObject.AddComponent<RanHudButton>();
            b.Id = "ep7_codex_row";
            b.Init(bg);
            uint id = e.Id;
            // Clicking the open row closes it; clicking another row moves the single open panel to
            // that row.
            b.Released += () => { expanded = expanded == id ? uint.MaxValue : id; Rebuild(); };
        }

        void SlotRow(Entry e, int i)
        {
            int mid = e.Mid[i], sid = e.Sid[i];
            int need = e.Quantity[i], grade = e.Grade[i];
            // Slots with no item id, whether from the JSON or from a null server array, draw
            // nothing.
            if (mid == NullId || sid == NullId) return;            // undefined slot
            float content = RowWidth;

            var row = AddRow(88, out var bg);
            bg.color = Ep1Theme.Deep;
            RectTransform cell = Place(row, "Slot", new Vector4(20, 8, 72, 72));
            var cellImg = cell.gameObject.AddComponent<Image>();
            Ep1Theme.SkinSlot(cellImg, false);
            cellImg.raycastTarget = false;
            ItemIcon(cell, 6, 6, 60, mid, sid);
            if (grade > 0)
            {
                var g = Label(cell, 0, 44, 70, 28, "+" + grade, new Color(1f, 0.86f, 0.36f), 12, TextAnchor.LowerRight);
                g.fontStyle = FontStyle.Bold;
            }

            // A slot counts as registered when the whole entry is done or the server marked that
            // slot done.
            bool have_ = e.Done || (e.SlotDone != null && e.SlotDone[i]);
            int stock = Have(mid, sid, grade);
            // A quantity of zero or less is shown and checked as 1.
            int needN = Mathf.Max(1, need);
            var (name, c_) = Ep7Window.ItemTitle(mid, sid, Ep1ListWindow.TextOn);
            RanAtlasWindow.WrapInside(Label(row, 102, 6, content - 280, 36,
                grade > 0 ? name + " +" + grade : name, c_, 13, TextAnchor.MiddleLeft), 1);

            if (have_)
                Label(row, 102, 44, content - 280, 36, Tr.F("ต้องใช้ {0} ชิ้น", needN), Ep1ListWindow.TextDim, 12, TextAnchor.MiddleLeft);
            else
                Label(row, 102, 44, content - 280, 36, Tr.F("มี {0} / ต้องใช้ {1}", stock, needN),
                      stock >= needN ? Ep1ListWindow.Good : Ep1ListWindow.Bad, 12, TextAnchor.MiddleLeft);

            if (have_)
            {
                // registered already: a confirmation, not a control
                Label(row, content - 172, 0, 160, 88, "✓ " + Tr.T("ลงทะเบียนแล้ว"),
                      Ep1ListWindow.Good, 13, TextAnchor.MiddleRight).fontStyle = FontStyle.Bold;
                return;
            }

            // Ineligible buttons are still clickable, but they only show the server's feedback
            // text for code 2 instead of asking to register.
            bool eligible = stock >= needN && !e.Done;
            float bw = 156;
            RanHudButton btn = Button(row, "cxreg" + i, content - 168, 18, bw, 52, Tr.T("ลงทะเบียน"),
                   eligible ? Ep1ListWindow.BtnGreen : Ep1ListWindow.BtnGrey, null);
            var gradient = btn.GetComponent<Image>();
            if (gradient != null) Ep1Theme.SkinButton(gradient, eligible ? Ep1Theme.Kind.Primary : Ep1Theme.Kind.Secondary, true);
            if (!eligible && btn.Label != null)
                btn.Label.color = Ep1ListWindow.TextDim;
            uint codexId = e.Id;
            btn.Released += () =>
            {
                if (!eligible) { Ep1Protocol.Say(Ep1Progress.Codex.FbText(2), false); return; }
                AskRegister(codexId, mid, sid, grade, needN, name);
            };
        }

        // register one item, after a confirm: the act takes the item out of the bag,
        // so it should not be a single stray click.
        float pendingUntil;

        /// <summary>
        /// Sample windows never register anything.
        /// </summary>
        void AskRegister(uint codexId, int mid, int sid, int grade, int quantity, string name)
        {
            if (sample) return;
            // ignore clicks while a register is in flight; any progress change clears the wait
            if (Time.unscaledTime < pendingUntil) return;
            string label = grade > 0 ? name + " +" + grade : name;
            RanConfirmDialog.Ask(Title,
                Tr.F("ลงทะเบียน \"{0}\" x{1} ใน Codex นี้หรือไม่?\nไอเทมจะถูกหักออกจากกระเป๋า", label, quantity),
                () =>
                {
                    // The feature guard is checked again at confirm time because the feature may
                    // have been turned off while the dialog was open.
                    if (!Ep7FeatureState.Guard("codex")) return;
                    // New clicks are blocked for 3 seconds of unscaled time, or until OnChanged
                    // resets pendingUntil, whichever comes first.
                    pendingUntil = Time.unscaledTime + 3f;
                    Ep1Progress.Codex.SendRegister(mid, sid, codexId, grade, quantity);
                });
        }

        // the summed bonus per stat
        void DrawStats()
        {
            float content = RowWidth;
            uint[] s = Ep1Progress.Codex.Stats;
            // Always eleven rows, one per stat index; when the stats array is shorter the missing
            // values show as +0.
            for (int i = 0; i < 11; i++)
            {
                uint v = i < s.Length ? s[i] : 0;
                var row = AddRow(42, out var bg);
                if (v > 0) SetHot(bg, true);
                Label(row, 12, 0, content * 0.6f, 42, StatName(i), Ep1ListWindow.TextOn, 14, TextAnchor.MiddleLeft);
                Label(row, content * 0.6f, 0, content * 0.4f - 14, 42, "+" + v.ToString("N0"),
                      v > 0 ? Ep1ListWindow.Good : Ep1ListWindow.TextDim, 14, TextAnchor.MiddleRight);
            }
            InfoRow(Tr.T("ค่าพลังได้จาก Codex ที่สะสมสำเร็จ รวมตามชนิด"), Ep1ListWindow.TextDim, 48, 12);
        }

        // ---------------------------------------------------------- sample

        public static void ShowSample(UnityEngine.Transform canvas, int state = 0)
        {
            var w = Get(ref instance, canvas);
            if (w == null) return;
            FillSample();
            w.sample = true;
            // state picks the tab: 0 is progress, 1 is done, 2 is stats, and values outside that
            // range are clamped.
            w.tab = Mathf.Clamp(state, 0, TabStats);
            w.typeFilter = -1;
            w.Show();
            // the progress view shows a success line, the others no feedback line
            Ep1Progress.Codex.LastFb = state == 0 ? 1 : -1;
            w.expanded = uint.MaxValue;
            if (state == 0)
                foreach (var kv in Ep1Progress.Codex.Prog) { w.expanded = kv.Key; break; }
            w.Rebuild();
        }

        static void FillSample()
        {
            // Sample data overwrites the shared progress state; Open then requests a fresh sync to
            // replace it.
            Ep1Progress.Codex.Prog.Clear();
            Ep1Progress.Codex.Done.Clear();
            Array.Clear(Ep1Progress.Codex.Stats, 0, Ep1Progress.Codex.Stats.Length);
            sampleHave = new Dictionary<long, int>();
            int n = 0;
            foreach (var d in Defs)
            {
                // Arrays are cloned so the sample rows never share storage with the cached
                // definitions.
                var row = new Ep1Progress.Codex.Row { Id = d.Id, Type = d.Type, Max = MaxOf(d.Quantity),
                    ItemMid = (int[])d.Mid.Clone(), ItemSid = (int[])d.Sid.Clone(),
                    Quantity = (int[])d.Quantity.Clone(), Grade = (int[])d.Grade.Clone(),
                    Done = new bool[5] };
                // In id order, the first three definitions become completed entries with every
                // slot registered, and each adds its reward to the stat at its type index.
                if (n < 3)
                {
                    row.Now = row.Max;
                    for (int i = 0; i < row.Max; i++) row.Done[i] = true;
                    Ep1Progress.Codex.Done[d.Id] = row;
                    if (d.Type >= 0 && d.Type < Ep1Progress.Codex.Stats.Length) Ep1Progress.Codex.Stats[d.Type] += d.Reward;
                }
                else
                {
                    if (n == 3) // one in progress with only part of it in stock
                    {
                        row.Done[0] = true;
                        row.Now = 1;
                        // In the fourth entry, slot 0 is registered. Slot 1 has two more items
                        // than needed, so its button is enabled, and slot 2 has zero in stock.
                        if (row.Max > 1) sampleHave[Key(d.Mid[1], d.Sid[1])] = d.Quantity[1] + 2;
                        if (row.Max > 2) sampleHave[Key(d.Mid[2], d.Sid[2])] = 0;   // none in stock: still greyed
                    }
                    Ep1Progress.Codex.Prog[d.Id] = row;
                }
                n++;
            }
        }
    }
}
