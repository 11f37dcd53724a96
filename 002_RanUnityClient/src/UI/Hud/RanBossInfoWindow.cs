/*
 * Runs a boss-information window with three panes: maps, the bosses on the selected map with live
 * countdowns, and a detail view with portrait, last killer and a paged drop table. ToggleFromMenu
 * creates one shared window and sends Request. Handle parses the server's reply into the static
 * rows list. Refresh then tears down and rebuilds every pane from rows and the current map, boss
 * and page selection. Update rewrites the countdown texts every frame and sends a new Request
 * every 30 seconds while the window is open.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// กำแพงข้อมูลบอส
    /// ออกแบบคร่าว ๆ
    ///
    /// หัวเข้าใจง่าย
    /// มีอี๋แมพ
    /// บอสหน้าปก
    /// เวลาบอสเกิด
    /// ชื่อคนฆ่าบอสล่าสุด
    /// ดรอบของบอส
    /// </summary>
    public sealed class RanBossInfoWindow : RanAtlasWindow
    {
        /// <summary>
        /// The one window, shared by the static entry points; OnDestroy clears it so a later toggle
        /// builds a fresh window.
        /// </summary>
        private static RanBossInfoWindow instance;

        /// <summary>
        /// Static so that Handle can fill it whether or not a window exists yet; shownBoss is an
        /// index into this list, so any rebuild of the list can leave that index pointing at a
        /// different boss.
        /// </summary>
        private static readonly List<BossRow> rows = new List<BossRow>();

        private static readonly Color Ink = new Color(0.95f, 0.92f, 0.86f);
        private static readonly Color InkDim = new Color(0.70f, 0.64f, 0.56f);
        private static readonly Color Gold = Ep1Theme.Gold;
        /// <summary>
        /// Countdown and status colour for a boss IsAlive reports as up; Wait is used for every
        /// other state.
        /// </summary>
        private static readonly Color Alive = new Color(0.50f, 0.90f, 0.52f);
        private static readonly Color Wait = new Color(0.98f, 0.80f, 0.36f);

        private static readonly Color RowOff = new Color(0.12f, 0.11f, 0.10f);
        private static readonly Color RowOn = new Color(0.30f, 0.22f, 0.12f);
        private static readonly Color Card = new Color(0f, 0f, 0f, 0.38f);
        private static readonly Color BronzeEdge = Ep1Theme.A(Ep1Theme.CopperDeep, 0.85f);

        protected override string Title => Tr.T("ข้อมูลบอส");
        // หน้าขนาด
        protected override Vector2 ClientSize => new Vector2(880f, 520f);
        // กำแพงสูงประมาณ
        protected override float HeightFraction => 0.86f;
        protected override float FillScale => 1.6f;

        /// <summary>
        /// Pane widths and row counts are defaults only: BuildContent recomputes the row counts
        /// from the client height and widens both panes on clients wider than 980.
        /// </summary>
        private float mapW = 200f;
        private float bossW = 310f;
        private int mapRows = 11;
        private int bossRows = 11;

        private RectTransform mapPane;
        private RectTransform bossPane;
        private RectTransform infoPane;

        private readonly List<int> mapIds = new List<int>();
        private readonly Dictionary<int, int> bossCountByMap = new Dictionary<int, int>();

        /// <summary>
        /// Selected map id and selected index into rows; -1 means nothing is picked, and Refresh
        /// then falls back to the first map and its first boss.
        /// </summary>
        private int shownMap = -1;
        private int shownBoss = -1;

        /// <summary>
        /// Page indices for the three lists; each build clamps its page to the current page count,
        /// so a stale page after the data shrinks lands on the last page.
        /// </summary>
        private int mapPage;
        private int bossPage;
        private int dropPage;

        /// <summary>
        /// Parallel lists: the clock at index i shows the boss at index i, and Update walks them
        /// together, so they must always be added and cleared as a pair.
        /// </summary>
        private readonly List<Text> countdownTexts = new List<Text>();
        private readonly List<BossRow> countdownRows = new List<BossRow>();
        /// <summary>
        /// Starts at zero, so the first Update after opening sends a Request at once.
        /// </summary>
        private float nextAutoRefresh;

        /// <summary>
        /// Status line under the portrait and the boss it describes; BuildInfo sets both, Refresh
        /// clears both, and Update refreshes that line only while both are set.
        /// </summary>
        private Text portraitClock;
        private BossRow portraitRow;
        // สเปคหน้ากระดาษก่อน
        // เพื่อง่ายต่อการคุม

        private static class Design
        {
            public const float Width = 880f;
            public const float Height = 520f;

            public const float Pad = 10f;
            public const float HeadH = 30f;

            public const float MapW = 200f;
            public const float BossW = 310f;

            public const float RowH = 36f;
            public const float RowGap = 3f;

            public const int MapRows = 11;
            public const int BossRows = 11;
            public const int DropRows = 5;

            public const float PortraitH = 232f;
            public const float DropRowH = 34f;
        }
        // เหตุผลที่ทำ static ไว้

        // กด toggle 1–2 ครั้ง ยังอยู่
        // และ Handle() เดียวจับ msgType 9831 ของโลก
        public const string FeatureKey = "boss_viewer";

        /// <summary>
        /// A toggle on an open window just closes it. Opening first passes the feature guard, then
        /// hooks the feature-change event once, so that switching the feature off closes the
        /// window. It then creates the window on the topmost root canvas if needed and asks the
        /// server for data whenever the toggle leaves the window open.
        /// </summary>
        public static void ToggleFromMenu()
        {
            if (instance != null && instance.IsOpen) { instance.Toggle(); return; }

            if (!Ep7FeatureState.Guard(FeatureKey)) return;

            if (!featureHooked)
            {
                // The static flag keeps repeated openings from adding the same closing handler
                // more than once.
                featureHooked = true;
                Ep7FeatureState.Changed += (key, on) =>
                {
                    if (!on && key == FeatureKey && instance != null && instance.IsOpen)
                        instance.Toggle();
                };
            }

            var canvas = FindCanvas();
            if (canvas == null) return;

            if (instance == null)
                instance = Create<RanBossInfoWindow>(canvas);
            // Create can fail, for example when no window could be built; without this check the
            // Toggle call below would throw.
            if (instance == null) return;

            instance.Toggle();
            if (instance.IsOpen) Request();
        }
        private static bool featureHooked;

        // static ตามเดิม
        // เผื่อเมนูโดดใช้งาน
        private static Transform FindCanvas()
        {
            // Once the window exists, it stays on the canvas it was first placed on, instead of
            // searching again.
            if (instance != null) return instance.transform.parent;

            // Picks the root canvas with the highest sortingOrder, so the window draws over the
            // other root canvases; nested canvases are skipped.
            var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (var c in canvases)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// Unhooks the portrait event so a destroyed window is not refreshed, and clears the static
        /// slot only if it still points at this object.
        /// </summary>
        private void OnDestroy()
        {
            RanMobPortrait.PortraitsChanged -= OnPortraitsChanged;
            if (instance == this) instance = null;
        }

        private void OnPortraitsChanged()
        {
            // Portraits can finish loading after the info pane was built; rebuilding swaps the
            // loading text for the image.
            if (IsOpen && infoPane != null) Refresh();
        }

        /// <summary>
        /// ขอให้เซิร์ฟเวอร์ 
        /// ส่งรายการบอส
        /// </summary>
        public static void Request()
        {
            // Sends a message with an empty body; the list comes back later through Handle as
            // message type 9831.
            if (NetworkManager.Instance == null) return;
            NetworkManager.Instance.SendData(
                PacketHandler.CreatePacket(9830u, new byte[0]));
        }

        /// <summary>
        /// จับแพ็กเก็ต
        /// รับลิสต์บอส
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            // Any other message type is left for other handlers by returning false.
            if (msgType != 9831u) return false;

            // Body layout: an Int32 count, then for each boss four Int32 fields (map, two crow
            // ids, level), one state byte, an Int32 respawn delay and a length-prefixed name. An
            // optional killer name and an optional Int64 kill time follow. Integers are read with
            // BitConverter, so they use the machine's byte order.
            rows.Clear();
            int at = 0;
            int n = ReadInt(p, ref at);
            // The at < p.Length check ends the loop early when the body holds fewer rows than the
            // count claims.
            for (int i = 0; i < n && at < p.Length; i++)
            {
                var r = new BossRow { MapId = ReadInt(p, ref at) };
                r.CrowMain    = ReadInt(p, ref at);
                r.CrowSub     = ReadInt(p, ref at);
                r.Level       = ReadInt(p, ref at);
                r.State       = p[at++];
                int respawnMin = ReadInt(p, ref at);
                // The delay is added to the local Time.time, so the countdown runs on the client
                // clock from the moment the packet arrives; StatusText reads the difference as
                // seconds.
                r.RespawnAtTime = Time.time + respawnMin;

                r.Name = Tr.Server(ReadStr(p, ref at));
                // Killer and kill time only exist if at least a length prefix remains, so shorter
                // rows keep an empty killer and a zero time.
                if (at + 2 <= p.Length)
                {
                    r.Killer = ReadStr(p, ref at);

                    if (at + 8 <= p.Length)
                    {
                        r.KilledAtUnix = BitConverter.ToInt64(p, at);
                        at += 8;
                    }
                    
                    // A time below zero or above 4102444800 is treated as no kill at all: both the
                    // time and the killer name are cleared, and the window then shows the
                    // no-killer text.
                    if (r.KilledAtUnix < 0 || r.KilledAtUnix > 4102444800L)
                    {
                        r.KilledAtUnix = 0;
                        r.Killer = string.Empty;
                    }
                }
                rows.Add(r);
            }

            // A closed or missing window is not rebuilt here; opening it later runs BuildContent,
            // which calls Refresh on the stored rows.
            if (instance != null && instance.IsOpen) instance.Refresh();
            return true;
        }

        private static int ReadInt(byte[] p, ref int at)
        {
            // With fewer than four bytes left it returns 0 and leaves the offset unchanged, so a
            // short body yields zeros and does not throw.
            if (at + 4 > p.Length) return 0;
            int v = BitConverter.ToInt32(p, at); at += 4; return v;
        }

        private static string ReadStr(byte[] p, ref int at)
        {
            // Reads a UInt16 byte length and then that many UTF-8 bytes. A zero length, or a
            // length running past the end, returns an empty string after skipping only the
            // two-byte prefix.
            if (at + 2 > p.Length) return "";
            int n = BitConverter.ToUInt16(p, at); at += 2;
            if (n <= 0 || at + n > p.Length) return "";
            var s = System.Text.Encoding.UTF8.GetString(p, at, n); at += n;
            return s;
        }

        private sealed class BossRow
        {
            public int MapId, CrowMain, CrowSub, Level;
            public byte State;
            public float RespawnAtTime;
            public string Name;
            /// <summary>
            /// State values: 1 is up, 2 to 4 have fixed texts in StatusText, and any other value
            /// falls through to the countdown.
            /// </summary>
            public bool Alive => State == 1;
            /// <summary>
            /// Packs the two crow ids into one key used for portrait and drop lookups: CrowMain 12
            /// with CrowSub 3 gives 3 * 65536 + 12 = 196620.
            /// </summary>
            public int CrowId => (CrowSub << 16) | (CrowMain & 0xFFFF);

            /// <summary>
            /// ฆาตกรตัวสุดท้าย
            /// ว่างคือ ยังไม่มีใครฆ่า
            /// </summary>
            public string Killer = string.Empty;

            /// <summary>
            /// หลีกเลี่ยงปัญหา Year 2038
            /// </summary>
            public long KilledAtUnix;
        }

        /// <summary>
        /// Lays out a header strip and three side-by-side panes, then subscribes to portrait
        /// changes and does the first Refresh. Row count example: with a 520 client height, avail =
        /// 520 - 20 - 30 = 470, and (470 - 30) / 39 floors to 11 rows; the extra 30 leaves space
        /// for a pager below them.
        /// </summary>
        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, Client.x, Client.y), Scale, RanBotWidgets.Ground, true);

            const float pad = 10f;
            float bodyY = 10f + 30f;
            float avail = Client.y - pad * 2f - 30f;
            int rows = Mathf.Max(4, Mathf.FloorToInt((avail - 30f) / (36f + 3f)));
            mapRows = bossRows = rows;

            // Wider clients get wider map and boss panes; the info pane always takes whatever
            // width remains.
            if (Client.x > 980f) { mapW = 230f; bossW = 340f; }

            float x = pad;
            Header(x, Tr.T("แมพ"), mapW);
            mapPane = Place(Body, "Maps", new Vector4(x, bodyY, mapW, avail));
            x += mapW + pad;

            Header(x, Tr.T("บอส / เวลาเกิด"), bossW);
            bossPane = Place(Body, "Bosses", new Vector4(x, bodyY, bossW, avail));
            x += bossW + pad;

            // With an 880 client: x = 10 + 200 + 10 + 310 + 10 = 540, so infoW = 880 - 540 - 10 =
            // 330.
            float infoW = Client.x - x - pad;
            Header(x, Tr.T("รายละเอียด"), infoW);
            infoPane = Place(Body, "Info", new Vector4(x, bodyY, infoW, avail));
            // Removing before adding keeps exactly one subscription if BuildContent runs more than
            // once.
            RanMobPortrait.PortraitsChanged -= OnPortraitsChanged;
            RanMobPortrait.PortraitsChanged += OnPortraitsChanged;
            Refresh();
        }

        private void Header(float x, string caption, float w)
        {
            // The caption is part of the object name, so each header text needs a distinct
            // caption.
            var t = TextAt(Body, "H_" + caption, new Vector4(x + 4f, 10f, w - 8f, 30f),
                           caption, TextAnchor.MiddleLeft, Gold);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(18 * Scale));
            t.fontStyle = FontStyle.Bold;
        }

        // นี่คือเข็มนาฬิกา 1 ตัว
        // คอยอัปเดตถอยหลังทุกเฟรม เรียกอีกทีก็ 30 วิ แล้ว
        private void Update()
        {
            // A closed window skips all work, including the 30-second polling.
            if (!IsOpen) return;
            for (int i = 0; i < countdownTexts.Count; i++)
            {
                // Clock texts from a torn-down pane may already be destroyed, and Unity's null
                // check skips them.
                if (countdownTexts[i] == null) continue;
                countdownTexts[i].text = StatusText(countdownRows[i]);
                countdownTexts[i].color = IsAlive(countdownRows[i]) ? Alive : Wait;
            }
            if (portraitClock != null && portraitRow != null)
            {
                portraitClock.text = PortraitStatus(portraitRow);
                portraitClock.color = IsAlive(portraitRow) ? Alive : Wait;
            }
            if (Time.time >= nextAutoRefresh)
            {
                nextAutoRefresh = Time.time + 30f;
                Request();
            }
        }

        /// <summary>
        /// เวลาติดลบ ถือว่า เกิด
        /// </summary>
        private static bool IsAlive(BossRow r)
        {
            // State 1 is always up. States 0 and 5 count as up once their respawn time has passed,
            // so a countdown flips to up without waiting for the next packet; any other state
            // never does.
            return r.State == 1 || ((r.State == 0 || r.State == 5) && r.RespawnAtTime - Time.time <= 0f);
        }

        private static string Ago(long unix)
        {
            // Uses the same range limits as Handle, and returns an empty string for zero or
            // out-of-range times.
            if (unix <= 0 || unix > 4102444800L) return string.Empty;
            var when = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().DateTime;
            var span = DateTime.Now - when;
            // Picks the finest unit that fits: under one minute a fixed phrase, under an hour
            // whole minutes, under a day whole hours plus the clock time, and otherwise a
            // day/month date with time.
            if (span.TotalMinutes < 1d) return Tr.T("เมื่อสักครู่");
            if (span.TotalHours < 1d)   return Tr.F("{0} นาทีที่แล้ว", (int)span.TotalMinutes);
            if (span.TotalDays < 1d)    return Tr.F("{0} ชม.ที่แล้ว ({1:HH:mm})", (int)span.TotalHours, when);
            return when.ToString("dd/MM HH:mm");
        }

        /// <summary>
        /// แปลง State + เวลา → ข้อความ
        /// </summary>
        private static string StatusText(BossRow r)
        {
            switch (r.State)
            {
                case 2:    return Tr.T("รอตี้เข้า");
                case 3:    return Tr.T("ไม่มีในแมพ");
                case 4:    return Tr.T("ล้มแล้ว");
                default:
                    if (IsAlive(r)) return Tr.T("เกิดแล้ว");
                    // Rounds up, so 0.2 seconds left shows 00:01 instead of 00:00.
                    int left = Mathf.CeilToInt(r.RespawnAtTime - Time.time);
                    // Under an hour it shows minutes and seconds, so 125 shows 02:05. From an hour
                    // up it adds hours, so 3725 shows 1:02:05.
                    return left < 3600
                        ? string.Format("{0:00}:{1:00}", left / 60, left % 60)
                        : string.Format("{0}:{1:00}:{2:00}", left / 3600, (left / 60) % 60, left % 60);
            }
        }

        private static string PortraitStatus(BossRow r)
        {
            switch (r.State)
            {
                case 2:
                    // Maps 245 and 247 get a different explanation for state 2 than other maps.
                    return r.MapId == 245 || r.MapId == 247
                        ? Tr.T("อยู่ในดันเจี้ยนของปาร์ตี้ · บอสเกิดเมื่อปาร์ตี้ผ่านถึงด่านของบอส")
                        : Tr.T("แมพส่วนตัวของปาร์ตี้ · บอสเกิดเมื่อปาร์ตี้เข้าแมพ (ครั้งเดียวต่อรอบ)");
                case 3:
                    return Tr.T("ไม่พบบอสตัวนี้ในแมพ - แจ้งทีมงาน");
                case 4:
                    return Tr.T("ปาร์ตี้ล้มไปแล้วในรอบนี้ · ออกจากแมพแล้วเข้าใหม่จึงจะเกิดอีก");
                case 5:
                    // State 5 is a per-player cooldown; its wording depends on whether the respawn
                    // time has passed.
                    return IsAlive(r)
                        ? Tr.T("คูลดาวน์ของคุณครบแล้ว · เข้าแมพใหม่จะเจอ")
                        : Tr.F("คุณติดคูลดาวน์ (เพิ่งล้มไป) · เจออีกครั้งใน {0}", StatusText(r));
                default:
                    return IsAlive(r) ? Tr.T("เกิดแล้ว · อยู่ในแมพตอนนี้") : Tr.F("เกิดใหม่ใน {0}", StatusText(r));
            }
        }

        /// <summary>
        /// Rebuilds the three panes from scratch on every change of data, selection or page. It
        /// also resets the clock lists and portrait refs so Update never writes to the old widgets.
        /// </summary>
        private void Refresh()
        {
            foreach (Transform c in mapPane) Destroy(c.gameObject);
            foreach (Transform c in bossPane) Destroy(c.gameObject);
            foreach (Transform c in infoPane) Destroy(c.gameObject);
            countdownTexts.Clear();
            countdownRows.Clear();
            portraitClock = null;
            portraitRow = null;

            mapIds.Clear();
            bossCountByMap.Clear();
            // Maps keep the order in which rows first mention them, and each map's count is the
            // number of rows for it.
            foreach (var r in rows)
            {
                if (!mapIds.Contains(r.MapId)) mapIds.Add(r.MapId);

                int count;
                bossCountByMap[r.MapId] = bossCountByMap.TryGetValue(r.MapId, out count) ? count + 1 : 1;
            }

            // No rows yet means the first reply has not arrived, so only a loading label is shown
            // and no selection is made.
            if (mapIds.Count == 0)
            {
                Label(bossPane, "Empty", new Vector4(0f, 10f, 300f, 24f), Tr.T("กำลังโหลด..."), InkDim, TextAnchor.MiddleLeft);
                return;
            }
            // Keeps the selected map across reloads while it is still listed; otherwise it falls
            // back to the first map.
            if (shownMap < 0 || !mapIds.Contains(shownMap)) shownMap = mapIds[0];

            BuildMapList();

            var bosses = BuildBossList();
            // The selection is invalid if it is unset, out of range after a reload, or belongs to
            // another map. In that case the first boss of the shown map is picked and the boss
            // pane is rebuilt, so the new selection is highlighted.
            if (shownBoss < 0 || shownBoss >= rows.Count || rows[shownBoss].MapId != shownMap)
            {
                shownBoss = bosses.Count > 0 ? rows.IndexOf(bosses[0]) : -1;
                dropPage = 0;
                if (shownBoss >= 0)
                {
                    // The first BuildBossList already added clocks with the old highlight;
                    // clearing the clock lists along with the widgets keeps them paired with the
                    // rebuilt rows.
                    foreach (Transform c in bossPane) Destroy(c.gameObject);
                    countdownTexts.Clear();
                    countdownRows.Clear();
                    BuildBossList();
                }
            }

            BuildInfo();
        }

        private void BuildMapList()
        {
            // Page count rounds up: 23 maps at 11 rows give 3 pages. Zero maps still count as one
            // page, so the clamp range stays valid.
            int pages = Mathf.Max(1, Mathf.CeilToInt(mapIds.Count / (float)mapRows));
            mapPage = Mathf.Clamp(mapPage, 0, pages - 1);

            for (int row = 0; row < mapRows; row++)
            {
                // Rows step down by 39 units, a 36-unit button plus a 3-unit gap.
                int i = mapPage * mapRows + row;
                if (i >= mapIds.Count) break;
                int mapId = mapIds[i];
                bool on = mapId == shownMap;

                // The handler captures this row's mapId; choosing a map clears the boss choice and
                // resets the boss and drop pages, so Refresh selects that map's first boss.
                var btn = RowButton(mapPane, "m" + row, new Vector4(0f, row * 39f, mapW, 36f),
                                    RanMapNames.Resolve(mapId), on,
                                    () => { shownMap = mapId; shownBoss = -1; bossPage = 0; dropPage = 0; Refresh(); });

                int n;
                var count = TextAt(btn, "N", new Vector4(mapW - 50f, 0f, 44f, 36f),
                                   bossCountByMap.TryGetValue(mapId, out n) ? n.ToString() : "", TextAnchor.MiddleRight, InkDim);
                count.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
            }
            if (pages > 1) Pager(mapPane, mapW, mapRows, mapPage, pages, p => { mapPage = p; Refresh(); });
        }

        private List<BossRow> BuildBossList()
        {
            var bosses = new List<BossRow>();
            // Filters the shared rows to the shown map and keeps their arrival order.
            foreach (var r in rows) if (r.MapId == shownMap) bosses.Add(r);

            int pages = Mathf.Max(1, Mathf.CeilToInt(bosses.Count / (float)bossRows));
            bossPage = Mathf.Clamp(bossPage, 0, pages - 1);

            for (int row = 0; row < bossRows; row++)
            {
                int i = bossPage * bossRows + row;
                if (i >= bosses.Count) break;
                var r = bosses[i];
                // The selection is stored as the index in the shared rows list, found by
                // reference, so it matches the check Refresh does against rows.
                int rowsIndex = rows.IndexOf(r);
                bool on = rowsIndex == shownBoss;

                var btn = RowButton(bossPane, "b" + row, new Vector4(0f, row * 39f, bossW, 36f),
                                    string.Format("{0}  <color=#b0a592>Lv.{1}</color>", r.Name, r.Level), on,
                                    () => { shownBoss = rowsIndex; dropPage = 0; Refresh(); });

                var chip = Place(btn, "Chip", new Vector4(bossW - 98f, 5f, 92f, 26f));
                var chipBg = chip.gameObject.AddComponent<Image>();
                chipBg.color = new Color(0f, 0f, 0f, 0.35f);
                chipBg.raycastTarget = false;

                var clock = TextAt(chip, "Clock", new Vector4(0f, 0f, 92f, 26f),
                                   StatusText(r), TextAnchor.MiddleCenter, IsAlive(r) ? Alive : Wait);
                clock.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
                clock.fontStyle = FontStyle.Bold;

                // Each clock and its boss are added together, so Update can walk both lists by the
                // same index.
                countdownTexts.Add(clock);
                countdownRows.Add(r);
            }
            if (pages > 1) Pager(bossPane, bossW, bossRows, bossPage, pages, p => { bossPage = p; Refresh(); });
            return bosses;
        }

        private void BuildInfo()
        {
            // h starts as the pane width in unscaled units; the Max guards against a zero Scale.
            // Later h is reused as the portrait column width.
            float h = infoPane.sizeDelta.x / Mathf.Max(0.01f, Scale);
            if (shownBoss < 0 || shownBoss >= rows.Count)
            {
                Label(infoPane, "Pick", new Vector4(0f, 10f, h, 24f), Tr.T("แตะชื่อบอสเพื่อดูรายละเอียด"), InkDim, TextAnchor.MiddleLeft);
                return;
            }
            var r = rows[shownBoss];
            portraitRow = r;

            // เงื่อนไขกำลังสำคัญ 
            // แปลงให้เป็น ระบบออโต้ responsive
            float infoH = infoPane.sizeDelta.y / Mathf.Max(0.01f, Scale);
            // A pane at least 460 wide puts the portrait card on the left and the drops on the
            // right. For h = 500: colW = 225, rightX = 233, and the drop column is 500 - 233 = 267
            // wide. Narrower panes stack the drops under a 232-high card.
            bool slide = h >= 460f;
            float colW = slide ? Mathf.Round(h * 0.45f) : h;
            float cardH = slide ? Mathf.Max(232f, infoH) : 232f;
            float rightX = slide ? colW + 8f : 0f;
            float rightW = h;

            // การ์ดแสดงหุ่น 
            var card = Place(infoPane, "Card", new Vector4(0f, 0f, colW, cardH));
            var cardBg = card.gameObject.AddComponent<Image>();
            cardBg.color = Card;
            cardBg.raycastTarget = false;
            var cardFrame = card.gameObject.AddComponent<Outline>();
            cardFrame.effectColor = BronzeEdge;
            cardFrame.effectDistance = new Vector2(1f, -1f);

            // Can be null while the model is loading or when none exists; a later PortraitsChanged
            // event triggers a Refresh that fills it in.
            var portrait = RanMobPortrait.ForCrow(r.CrowId);

            // The bottom 82 units of the card hold the name, status and killer lines, and the face
            // takes the rest.
            float faceAreaH = cardH - 82f;
            h = colW;
            float faceH = faceAreaH;

            var face = Place(card, "Img", new Vector4(6f, 6f, h - 12f, faceH));
            var faceImg = face.gameObject.AddComponent<Image>();
            if (portrait != null)
            {
                faceImg.sprite = portrait;
                faceImg.preserveAspect = true;
                faceImg.color = Color.white;
            }
            else
                faceImg.color = new Color(1f, 1f, 1f, 0.04f);
            faceImg.raycastTarget = false;

            if (portrait == null)
                Label(card, "NoFace", new Vector4(6f, 6f, h - 12f, faceH),
                      RanMobPortrait.IsLoading(r.CrowId) ? Tr.T("กำลังโหลด...") : Tr.T("ไม่มีโมเดลสำหรับบอสตัวนี้"),
                      InkDim, TextAnchor.MiddleCenter);

            // เรื่องชื่อ
            var name = TextAt(card, "Name", new Vector4(8f, faceAreaH + 4f, h - 16f, 26f),
                              string.Format("{0}  <color=#b0a592>Lv.{1}</color>", r.Name, r.Level),
                              TextAnchor.MiddleLeft, Ink);
            name.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(18 * Scale));
            name.fontStyle = FontStyle.Bold;
            name.verticalOverflow = VerticalWrapMode.Overflow;

            // Created empty; Update fills it every frame through PortraitStatus.
            portraitClock = TextAt(card, "Clock", new Vector4(8f, faceAreaH + 32f, h - 16f, 22f),
                                   string.Empty, TextAnchor.MiddleLeft, Wait);
            portraitClock.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
            portraitClock.verticalOverflow = VerticalWrapMode.Overflow;

            // แสดงผู้ฆ่าบอส
            var killer = TextAt(card, "Killer", new Vector4(8f, faceAreaH + 56f, h - 16f, 22f),
                                string.IsNullOrEmpty(r.Killer)
                                    ? Tr.T("ผู้ฆ่าล่าสุด: <color=#b0a592>ยังไม่มีใครฆ่า</color>")
                                    : Tr.F("ผู้ฆ่าล่าสุด: <color=#ffd25a>{0}</color> <color=#b0a592>· {1}</color>",
                                           r.Killer, Ago(r.KilledAtUnix)),
                                TextAnchor.MiddleLeft, Ink);
            killer.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
            killer.verticalOverflow = VerticalWrapMode.Overflow;

            // ตารางดรอป
            var drops = RanMobDrops.ForCrow(r.CrowId);
            // Drops start at the top beside the card, or 8 units below it when stacked.
            float headerY = slide ? 0f : cardH + 8f;
            float dropW = slide ? rightW - rightX : rightW;
            // Subtracts the drop header and pager heights and fits 34-unit rows, with at least 3.
            // Example: stacked, with a 470-high pane, (470 - 240 - 60) / 34 gives 5 rows.
            int dropRows = Mathf.Max(3, Mathf.FloorToInt((infoH - headerY - 30f - 30f) / 34f));

            var dropHead = TextAt(infoPane, "DropHead", new Vector4(rightX + 2f, headerY, dropW - 4f, 26f),
                drops == null || drops.Count == 0
                    ? Tr.T("ไอเท็มดรอป")
                    : Tr.F("ไอเท็มดรอป  <color=#b0a592>({0} รายการ)</color>", drops.Count),
                TextAnchor.MiddleLeft, Gold);
            dropHead.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));
            dropHead.fontStyle = FontStyle.Bold;

            float dropY = headerY + 30f;
            if (drops == null || drops.Count == 0)
            {
                Label(infoPane, "None", new Vector4(rightX + 2f, dropY, dropW - 4f, 26f),
                      Tr.T("ไม่มีข้อมูลดรอป"), InkDim, TextAnchor.MiddleLeft);
                return;
            }

            var sorted = new List<RanMobDrops.Drop>(drops);
            // Sorts highest chance first, on a copy so the list RanMobDrops returns is left
            // unchanged.
            sorted.Sort((a, b) => b.ChancePerMillion.CompareTo(a.ChancePerMillion));

            int pages = Mathf.Max(1, Mathf.CeilToInt(sorted.Count / (float)dropRows));
            dropPage = Mathf.Clamp(dropPage, 0, pages - 1);

            for (int row = 0; row < dropRows; row++)
            {
                int i = dropPage * dropRows + row;
                if (i >= sorted.Count) break;
                var d = sorted[i];
                var item = RanItemTable.Get(d.MainId, d.SubId);

                float rowY = dropY + row * 34f;
                var line = Place(infoPane, "d" + row, new Vector4(rightX, rowY, dropW, 32f));
                var lineBg = line.gameObject.AddComponent<Image>();
                // Every even row gets a faint band, so rows alternate.
                lineBg.color = (row & 1) == 0 ? new Color(1f, 1f, 1f, 0.03f) : new Color(0f, 0f, 0f, 0f);
                lineBg.raycastTarget = false;

                var icon = Place(line, "Icon", new Vector4(4f, 2f, 28f, 28f));
                var iconImg = icon.gameObject.AddComponent<Image>();
                var sprite = item != null ? item.Icon : null;
                if (sprite != null) { iconImg.sprite = sprite; iconImg.preserveAspect = true; }
                else                iconImg.color = new Color(1f, 1f, 1f, 0.08f);
                iconImg.raycastTarget = false;
                // The item lookup is attached only when the item table knows the item.
                if (item != null) RanItemPeek.Set(iconImg, d.MainId, d.SubId);

                // Falls back to a label with the main/sub ids when the item table has no name.
                string itemName = item != null && !string.IsNullOrEmpty(item.Name)
                    ? item.Name
                    : Tr.F("ไอเทม {0}/{1}", d.MainId, d.SubId);
                var nm = TextAt(line, "N", new Vector4(38f, 0f, dropW - 34f - 86f, 32f),
                                itemName, TextAnchor.MiddleLeft, Ink);
                nm.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
                nm.horizontalOverflow = HorizontalWrapMode.Wrap;
                nm.verticalOverflow = VerticalWrapMode.Overflow;

                // Capped at 100 for colouring. From 50% it uses the up colour, from 5% the waiting
                // colour, and dim below that; a cap of 100 prints as plain 100%.
                float pct = Mathf.Min(100f, d.Percent);
                var pc = TextAt(line, "P", new Vector4(dropW - 82f, 0f, 78f, 32f),
                    pct >= 100f ? "100%" : RanMobDrops.Format(d),
                    TextAnchor.MiddleRight, pct >= 50f ? Alive : pct >= 5f ? Wait : InkDim);
                pc.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
                pc.fontStyle = FontStyle.Bold;
            }
            if (pages > 1)
            {
                // The pager sits just below the last possible row, so its position stays fixed on
                // a short last page.
                float pagerY = dropY + dropRows * 34f + 2f;
                PagerAt(infoPane, dropW, pagerY, dropPage, pages,
                        p => { dropPage = p; Refresh(); }, rightX);
            }
        }

        private Text Label(RectTransform parent, string name, Vector4 win, string text, Color colour,
                           TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            // Shared 14-point style for the loading, hint and empty-state texts; vertical overflow
            // lets longer text spill past its box.
            var t = TextAt(parent, name, win, text, anchor, colour);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14 * Scale));
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        private RectTransform RowButton(RectTransform parent, string name, Vector4 win,
                                        string caption, bool selected, Action onPress)
        {
            var go = Place(parent, name, win);
            var img = go.gameObject.AddComponent<Image>();
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            // Scales the sliced sprite's borders against the UI scale, so the frame keeps the same
            // look at every scale.
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, Scale);
            img.color = selected ? RowOn : RowOff;
            RanBotWidgets.Bronze(img, selected, win.w * Scale);

            var label = TextAt(go, "Cap", new Vector4(8f, 0f, win.z - 16f, win.w),
                               caption, TextAnchor.MiddleLeft, Ink);
            label.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(16 * Scale));
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;

            var plate = go.gameObject.AddComponent<RanHudButton>();
            plate.Id = "boss_" + name;
            plate.Init(img, null, label);
            // Wrapping onPress in a lambda ties each button to the callback passed in at build
            // time; every callback here ends in Refresh.
            plate.Released += () => onPress();
            return go;
        }

        private void Pager(RectTransform pane, float paneW, int rowsPerPage, int page, int pages, Action<int> setPage)
        {
            // Places the pager under a full page of 39-unit rows: 11 rows put it at 11 * 39 + 2 =
            // 431.
            float top = rowsPerPage * (36f + 3f) + 2f;
            PagerAt(pane, paneW, top, page, pages, setPage);
        }

        private void PagerAt(RectTransform pane, float paneW, float y, int page, int pages,
                             Action<int> setPage, float x0 = 0f)
        {
            // Paging wraps around: with 3 pages, back from page 0 goes to page 2 and forward from
            // page 2 goes to page 0.
            RowButton(pane, "prev", new Vector4(x0, y, 40f, 24f), "<", false,
                      () => setPage((page + pages - 1) % pages));
            // Shows a one-based page number between the two 40-wide arrow buttons.
            var num = TextAt(pane, "pg", new Vector4(x0 + 44f, y, paneW - 92f, 24f),
                             string.Format("{0}/{1}", page + 1, pages), TextAnchor.MiddleCenter, InkDim);
            num.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
            RowButton(pane, "next", new Vector4(x0 + paneW - 40f, y, 40f, 24f), ">", false,
                      () => setPage((page + 1) % pages));
        }
    }
}
