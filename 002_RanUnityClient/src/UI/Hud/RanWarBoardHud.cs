/*
 * Shows an on-screen battle board only while the player is in a battle: a capture-the-flag round
 * on map 222 in its Start, Done or Reward state, or a club land battle. The board has three tabs:
 * a kill ranking, a damage ranking that exists only in capture-the-flag, and a live kill feed. The
 * static PushKill collects incoming kills into a feed shared by every instance and tags it with
 * the current battle key. Update polls every half second, shows or hides the panel, resets on a
 * battle change, and calls Repaint when the feed, capture-the-flag statistics or club board
 * version moves. Create must run first, because Build makes every UI object that Update, Layout
 * and Repaint use.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Ep1;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// บอร์ดสนามรบบนหน้าจอ — วางข้างบอร์ดทรราช
    /// มีได้สามหน้า: สังหารรายวัน, ดาเมจ CTF และฟีดฆ่าสด
    /// </summary>
    public sealed class RanWarBoardHud : MonoBehaviour
    {
        // ---------------- สถิติสด (ฟีดฆ่า) ----------------
        // เก็บคิลล่าสุดของสนามรบปัจจุบันไว้เรียงเอง.

        private struct Kill
        {
            /// <summary>
            /// Character numbers are compared with GameSession.ChaNum to tint the local player's
            /// own entries, and school values 0 to 2 pick a school colour in Name.
            /// </summary>
            public int KillerCha;
            public int VictimCha;
            public int SchoolKiller;
            public int SchoolVictim;
            public string Killer;
            public string Victim;
        }
        /// <summary>
        /// Newest kill first, capped at Rows entries; it is static, so it keeps collecting even
        /// before a board exists.
        /// </summary>
        private static readonly List<Kill> feed = new List<Kill>();
        /// <summary>
        /// Battle key the feed belongs to; any different key empties the feed before new kills are
        /// added.
        /// </summary>
        private static string feedContext;
        /// <summary>
        /// Incremented on every feed change; Update compares it with shownFeed to decide on a
        /// repaint.
        /// </summary>
        private static int feedVersion;

        /// <summary>
        /// Ten rows serve both the feed and the ranking, and also act as the cap for both lists.
        /// </summary>
        const int Rows = 10;
        const float ColW = 240f;
        const float ColGap = 0f;
        const float HeaderH = 30f;
        const float SubH = 26f;
        const float RowH = 20f;
        const float Pad = 8f;
        const float Inset = 0f;
        /// <summary>
        /// FoldSize is the square fold chip in the header; FoldW is the panel width while folded.
        /// </summary>
        const float FoldSize = 26f;
        const float FoldW = 210f;
        const float Radius = 10f;
        const int RowFont = 13;

        const string Gold = "#FFD86B";
        const string MintHex = "#7FE0D0";

        /// <summary>
        /// Colours are copied from RanGlass once, when the class is first used.
        /// </summary>
        static readonly Color HeaderInk = RanGlass.Ink;
        static readonly Color SubInk = RanGlass.Muted;
        static readonly Color DimInk = RanGlass.Faint;

        /// <summary>รับคิลจากเซิร์ฟเวอร์.</summary>
        public static void PushKill(int killerCha, int victimCha, int schoolKiller, int schoolVictim,
                                    string killer, string victim)
        {
            // A kill that arrives outside any battle is dropped rather than stored.
            string ctx = WarContext();
            if (ctx == null)
            {
                return;
            }
            // A kill from a new battle discards the previous battle's feed first.
            if (ctx != feedContext)
            {
                feed.Clear();
                feedContext = ctx;
            }
            // Inserting at index 0 keeps newest first, and null names are stored as "?".
            feed.Insert(0, new Kill
            {
                KillerCha = killerCha,
                VictimCha = victimCha,
                SchoolKiller = schoolKiller,
                SchoolVictim = schoolVictim,
                Killer = killer ?? "?",
                Victim = victim ?? "?",
            });
            // Trims the oldest entries; with 11 kills, one entry is removed starting at index 10.
            if (feed.Count > Rows)
            {
                feed.RemoveRange(Rows, feed.Count - Rows);
            }
            feedVersion++;
        }

        /// <summary>คีย์ของสนามรบปัจจุบัน — null เมื่อไม่ได้อยู่ในสนามรบ.</summary>
        static string WarContext()
        {
            // The capture-the-flag key includes StartUnix, so each round gets its own key and its
            // own feed. It is checked before the club case, so it wins if both conditions hold.
            if (GameSession.MapId == 222
                && (RanCtfWarClient.State == RanCtfWarClient.CtfState.Start
                    || RanCtfWarClient.State == RanCtfWarClient.CtfState.Done
                    || RanCtfWarClient.State == RanCtfWarClient.CtfState.Reward))
            {
                return "ctf:" + RanCtfWarClient.StartUnix;
            }
            if (RanClubWarClient.LandIsClubMap && RanClubWarClient.LandBattle)
            {
                return "club:" + RanClubWarClient.LandRoomId;
            }
            return null;
        }

        enum Tab { Kill, Damage, Feed }
        /// <summary>
        /// Stores the selected tab index across sessions; Build clamps it back into range.
        /// </summary>
        const string PrefTab = "Ran_WarBoard1014_Tab";

        Tab tab = Tab.Kill;
        /// <summary>
        /// Indexed by Tab value: 0 is kill, 1 is damage, 2 is feed.
        /// </summary>
        readonly Image[] segFace = new Image[3];
        readonly Text[] segText = new Text[3];
        RectTransform[] segRt = new RectTransform[3];
        /// <summary>
        /// Own-rank text shown in the header while folded; empty means the plain title is shown.
        /// </summary>
        string foldSummary = "";

        float PanelW => 256f;
        float BodyH => 238f;

        /// <summary>
        /// HUD scale applied to the root; Create sets it to at least 0.8.
        /// </summary>
        float S = 1f;

        public static RanWarBoardHud Create(RectTransform parent, float hudScale = 1f)
        {
            var go = new GameObject("RanWarBoardHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var boardHud = go.AddComponent<RanWarBoardHud>();
            // A hudScale of 0.5 becomes 0.8, and 1.2 stays 1.2.
            boardHud.S = Mathf.Max(0.8f, hudScale);
            var r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            // The host object fills the whole parent, so the board can be anchored to its
            // top-right corner.
            r.offsetMin = r.offsetMax = Vector2.zero;
            // Build runs before returning because Update reads root on its first frame.
            boardHud.Build(r);
            return boardHud;
        }

        const string DragKey = "warboard1014";

        RectTransform root;
        RectTransform body;
        Text titleText;
        Text toggleLabel;
        Text feedEmpty;
        Text rankEmpty;
        Text measure;
        readonly Text[] feedLines = new Text[Rows];
        readonly Text[] rankNames = new Text[Rows];
        readonly Text[] rankScores = new Text[Rows];

        const float FeedNameW = 111f;
        const float RankNameW = 144f;

        Font font;
        float nextPoll;
        string shownContext;
        int shownFeed = -1;
        int shownCtf = -1;
        int shownClub = -1;

        void Build(RectTransform host)
        {
            // Falls back to an OS Arial font when RanFont.Main is null.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            // A stored value outside 0 to 2 is clamped, so a bad preference cannot produce an
            // undefined tab.
            tab = (Tab)Mathf.Clamp(PlayerPrefs.GetInt(PrefTab, (int)Tab.Kill), 0, (int)Tab.Feed);

            // คอนเทนเนอร์ — ปักมุมขวาบน หัว 30px กว้าง 256
            var rootGo = new GameObject("Board", typeof(RectTransform), typeof(Image));
            rootGo.transform.SetParent(host, false);
            root = (RectTransform)rootGo.transform;
            RanGlass.Panel(rootGo, Radius);
            // บังคลิกทะลุ — ปุ่มข้างใต้จะไม่ถูกกดผ่านบอร์ด
            root.GetComponent<Image>().raycastTarget = true;
            // Pivot and anchor sit at the top-right corner, so anchoredPosition measures from the
            // host's top-right.
            root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(1f, 1f);
            root.localScale = Vector3.one * S;
            // Starts at the minimap-based spot. Update moves it beside the tyranny board once a
            // capture-the-flag battle shows it.
            root.anchoredPosition = DefaultPosition(false);
            // Only header height for now; Layout sets the real folded or open size.
            root.sizeDelta = new Vector2(PanelW, HeaderH);

            // หัว — ลากได้ผ่าน RanDraggableWindow
            var header = new GameObject("Header", typeof(RectTransform), typeof(Image));
            header.transform.SetParent(root, false);
            var hr = (RectTransform)header.transform;
            hr.anchorMin = new Vector2(0f, 1f);
            hr.anchorMax = new Vector2(1f, 1f);
            hr.pivot = new Vector2(0f, 1f);
            hr.offsetMin = new Vector2(0f, -HeaderH);
            // The drag area stops HeaderH short of the right edge, leaving that square free for
            // the fold chip so clicks on it do not start a drag.
            hr.offsetMax = new Vector2(-HeaderH, 0f);
            var headerImage = header.GetComponent<Image>();
            headerImage.color = new Color(0f, 0f, 0f, 0f);
            headerImage.raycastTarget = true;               // ต้องเป็นเป้าคลิกได้ ถึงจะลากได้
            // Update later checks a PlayerPrefs key built from DragKey and the character number to
            // avoid overwriting a position the player dragged to.
            RanDraggableWindow.Attach(root, hr, DragKey);

            titleText = MakeText(root, "Title", new Vector2(12f, 0f), new Vector2(PanelW - 12f - FoldSize - Pad, HeaderH), 14, HeaderInk, TextAnchor.MiddleLeft, true);
            titleText.text = Tr.T("สนามรบ");

            // ปุ่มหุบด้านขวาบน; หุบแล้วยังมองเห็นสรุปอันดับที่หัว
            toggleLabel = RanGlass.FoldChip(root, HeaderH, FoldSize, font, () =>
            {
                // Hidden is saved at once, and Layout applies the fold immediately.
                Hidden = !Hidden;
                Layout();
            });

            // ตัวบอร์ด
            var bodyGo = new GameObject("Body", typeof(RectTransform), typeof(Image));
            bodyGo.transform.SetParent(root, false);
            body = (RectTransform)bodyGo.transform;
            body.anchorMin = body.anchorMax = new Vector2(0f, 1f);
            body.pivot = new Vector2(0f, 1f);
            // The body hangs directly below the header.
            body.anchoredPosition = new Vector2(0f, -HeaderH);
            body.sizeDelta = new Vector2(PanelW - 0f, BodyH);
            var bImg = bodyGo.GetComponent<Image>();
            bImg.color = new Color(0f, 0f, 0f, 0f);
            bImg.raycastTarget = true;                      // กันคลิกทะลุ

            // แถบสลับหน้า
            var seg = new GameObject("Seg", typeof(RectTransform), typeof(Image));
            seg.transform.SetParent(body, false);
            var segR = (RectTransform)seg.transform;
            segR.anchorMin = segR.anchorMax = new Vector2(0f, 1f);
            segR.pivot = new Vector2(0f, 1f);
            segR.anchoredPosition = new Vector2(8f, 0f);
            // Two pixels shorter than SubH, which leaves a gap above the first row.
            segR.sizeDelta = new Vector2(ColW, SubH - 2f);
            RanGlass.Panel(seg, 6f, RanGlass.SegBack);
            string[] segNames = { Tr.T("ฆ่า"), Tr.T("ดาเมจ"), Tr.T("ล่าสุด") };
            for (int i = 0; i < 3; i++)
            {
                // Copies the loop index so each click handler keeps its own tab number.
                int idx = i;
                var go = new GameObject("Seg" + i, typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(seg.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                segRt[i] = rt;
                segFace[i] = RanGlass.Panel(go, 5f, RanGlass.SegOn);
                segFace[i].raycastTarget = true;
                var btn = go.GetComponent<Button>();
                btn.transition = Selectable.Transition.None;
                btn.onClick.AddListener(() =>
                {
                    // กดแท็บฆ่าซ้ำระหว่างวอร์ชมรม — เปิดหน้าต่างอันดับสด
                    if (idx == (int)Tab.Kill && tab == Tab.Kill && shownContext != null && shownContext.StartsWith("club:"))
                    {
                        Ep7ClubWarRankWindow.OpenLive(0);
                        return;
                    }
                    tab = (Tab)idx;
                    PlayerPrefs.SetInt(PrefTab, idx);
                    // Also forces the next Update to repaint, even though Repaint is called
                    // directly below.
                    shownFeed = -1;                         // บังคับวาดใหม่
                    Layout();
                    // With no battle, Repaint receives "" and shows an empty ranking.
                    Repaint(shownContext ?? WarContext() ?? "");
                });
                segText[i] = MakeText(rt, "T", Vector2.zero, Vector2.zero, 12, SubInk, TextAnchor.MiddleCenter, false);
                var tr = segText[i].rectTransform;
                tr.anchorMin = Vector2.zero;
                tr.anchorMax = Vector2.one;
                tr.offsetMax = tr.offsetMin = Vector2.zero;
                segText[i].text = segNames[i];
            }

            // y is a downward offset; MakeText turns it into a negative anchored y.
            float x = Pad;
            float y = HeaderH;

            // แถวฟีดฆ่าและอันดับ — 10 แถว
            for (int i = 0; i < Rows; i++)
            {
                // Feed lines and ranking rows share the same positions. Repaint turns on only the
                // set that belongs to the current tab.
                feedLines[i] = MakeText(body, "Feed" + i, new Vector2(x, y + i * RowH), new Vector2(ColW, RowH),
                    RowFont, RanGlass.Ink, TextAnchor.MiddleLeft, false);
                feedLines[i].supportRichText = true;

                rankNames[i] = MakeText(body, "RankName" + i, new Vector2(x, y + i * RowH), new Vector2(170f, RowH),
                    RowFont, RanGlass.Ink, TextAnchor.MiddleLeft, false);
                rankNames[i].supportRichText = true;
                // The score cell takes the right 70 pixels of the column, right-aligned.
                rankScores[i] = MakeText(body, "RankScore" + i, new Vector2(x + ColW - 70f, y + i * RowH), new Vector2(70f, RowH),
                    RowFont, RanGlass.Ink, TextAnchor.MiddleRight, false);
                rankScores[i].supportRichText = true;
            }
            feedEmpty = MakeText(body, "FeedEmpty", new Vector2(x, y), new Vector2(ColW, RowH), RowFont, DimInk, TextAnchor.MiddleLeft, false);
            feedEmpty.text = Tr.T("ยังไม่มีการฆ่า");
            rankEmpty = MakeText(body, "RankEmpty", new Vector2(x, y), new Vector2(ColW, RowH), RowFont, DimInk, TextAnchor.MiddleLeft, false);
            rankEmpty.text = Tr.T("ยังไม่มีการฆ่า");

            // A hidden text object used only by Fit to measure names.
            measure = MakeText(body, "Measure", Vector2.zero, new Vector2(ColW, RowH), RowFont, Color.clear, TextAnchor.MiddleLeft, true);
            measure.gameObject.SetActive(false);

            // Kept hidden until Update finds a battle key.
            root.gameObject.SetActive(false);
        }

        /// <summary>มีแท็บดาเมจหรือไม่ — มีเฉพาะ CTF.</summary>
        bool HasDamage => shownContext != null && shownContext.StartsWith("ctf:");

        /// <summary>ตำแหน่งเริ่มต้น — ทางซ้ายของแผนที่ย่อ ห่าง 8px
        /// ถอยไปทางซ้ายของบอร์ดทรราชเมื่อมี เพื่อไม่ให้ทับกัน.</summary>
        Vector2 DefaultPosition(bool besideTyranny)
        {
            // Minimap position and size are scaled by S. For example, a minimap at x = -10 with
            // width 200 at S = 1 gives x = -218.
            Vector2 map = RanHudLayout.Pos("minimap") * S;
            Vector2 msz = RanHudLayout.Size("minimap") * S;
            float x = map.x - msz.x - 8f;
            if (besideTyranny)
            {
                var board = FindTyrannyBoard();
                if (board != null && board.gameObject.activeInHierarchy)
                {
                    // Mathf.Min keeps whichever spot lies further left, so the board never
                    // overlaps the tyranny board.
                    x = Mathf.Min(x, board.anchoredPosition.x - board.rect.width * board.localScale.x - 8f);
                }
            }
            return new Vector2(x, map.y);
        }

        static RectTransform FindTyrannyBoard()
        {
            // Returns null if there is no tyranny HUD or it has no child named Board.
            var h = Object.FindFirstObjectByType<RanTyrannyHud>();
            return h != null ? h.transform.Find("Board") as RectTransform : null;
        }

        void Update()
        {
            // Uses unscaled time, so polling continues even when the time scale is zero.
            if (Time.unscaledTime < nextPoll)
            {
                return;
            }
            nextPoll = Time.unscaledTime + 0.5f;

            string ctx = WarContext();
            bool active = ctx != null;
            // Visibility changes only on a transition, so re-layout and repositioning happen once
            // per appearance.
            if (root.gameObject.activeSelf != active)
            {
                root.gameObject.SetActive(active);
                if (active)
                {
                    // ขึ้นเป็นอันบนสุด เมื่อซ้อนกับบอร์ดอื่น
                    transform.SetAsLastSibling();
                    // ผู้เล่นลากไปแล้ว ไม่ทับที่นั้น
                    if (!PlayerPrefs.HasKey(string.Format("Ran_Win_{0}_{1}_x", DragKey, GameSession.ChaNum)))
                    {
                        // The board sits beside the tyranny board only in capture-the-flag.
                        root.anchoredPosition = DefaultPosition(ctx.StartsWith("ctf:"));
                    }
                    // เปิดใหม่ — วาดใหม่ทั้งหมด
                    shownFeed = shownCtf = shownClub = -1;
                    Layout();
                }
            }
            if (!active)
            {
                return;
            }

            // Switching from one battle straight to another also resets the shown versions and
            // refreshes the tab strip.
            bool changed = ctx != shownContext;
            shownContext = ctx;
            if (changed)
            {
                shownFeed = shownCtf = shownClub = -1;
                Layout();
            }
            // Clears a stale feed from an earlier battle even when no new kill has arrived to
            // trigger the clear in PushKill.
            if (feedContext != ctx && feed.Count > 0)
            {
                feed.Clear();
                feedContext = ctx;
                feedVersion++;
            }
            // A change in any of the three sources repaints everything at once.
            if (feedVersion != shownFeed
                || RanCtfWarClient.StatisticsVersion != shownCtf
                || Ep7ClubWarNet.BoardVersion != shownClub)
            {
                shownFeed = feedVersion;
                shownCtf = RanCtfWarClient.StatisticsVersion;
                shownClub = Ep7ClubWarNet.BoardVersion;
                Repaint(ctx);
            }
        }

        /// <summary>หุบแนวตั้ง — เหลือเฉพาะหัว; สถานะจำไว้ใน PlayerPrefs.</summary>
        static bool Hidden
        {
            // The fold state is stored globally in PlayerPrefs and shared by every board instance.
            get => PlayerPrefs.GetInt(PrefHidden, 0) != 0;
            set
            {
                PlayerPrefs.SetInt(PrefHidden, value ? 1 : 0);
                // Saved immediately so the fold survives an abrupt exit.
                PlayerPrefs.Save();
            }
        }

        const string PrefHidden = "Ran_WarBoard1014_Hidden";

        void Layout()
        {
            bool hidden = Hidden;
            toggleLabel.text = hidden ? "+" : "−";
            body.gameObject.SetActive(!hidden);
            // Folded gives 210 × 30; open gives 256 × 268 (header plus body).
            root.sizeDelta = new Vector2(hidden ? FoldW : PanelW, hidden ? HeaderH : HeaderH + BodyH);
            RanGlass.Round(root.GetComponent<Image>(), hidden ? 15f : Radius); // หุบ = เม็ดยา
            titleText.text = hidden && foldSummary.Length > 0 ? foldSummary : Tr.T("สนามรบ");
            titleText.color = hidden && foldSummary.Length > 0 ? RanGlass.Mint : HeaderInk;
            // วอร์ชมรมไม่มีดาเมจ — ซ่อนแท็บดาเมจ
            if (tab == Tab.Damage && !HasDamage)
            {
                // Only the field falls back to Kill; the stored preference still says Damage, and
                // Build reads it again next time.
                tab = Tab.Kill;
            }
            // The 236 pixels are split between visible tabs: three tabs get about 78.7 each, two
            // tabs get 118 each, starting 2 pixels in.
            int visible = HasDamage ? 3 : 2;
            int shown = 0;
            float w = 236f / visible;
            for (int i = 0; i < 3; i++)
            {
                bool show = i != (int)Tab.Damage || HasDamage;
                segRt[i].gameObject.SetActive(show);
                if (!show)
                {
                    continue;
                }
                segRt[i].anchoredPosition = new Vector2(2f + shown * w, 0f);
                segRt[i].sizeDelta = new Vector2(w, RowH);
                shown++;
                bool on = i == (int)tab;
                segFace[i].color = on ? RanGlass.SegOn : new Color(0f, 0f, 0f, 0f);
                segText[i].color = on ? RanGlass.Ink : RanGlass.Muted;
            }
        }

        void Repaint(string ctx)
        {
            // A null session name becomes "", which never matches, because empty names are
            // excluded below.
            string me = GameSession.Name ?? "";
            ctx ??= "";
            bool feedTab = tab == Tab.Feed;
            feedEmpty.gameObject.SetActive(feedTab && feed.Count == 0);
            for (int i = 0; i < Rows; i++)
            {
                bool show = feedTab && i < feed.Count;
                feedLines[i].gameObject.SetActive(show);
                if (!show)
                {
                    continue;
                }
                var k = feed[i];
                // Each feed line reads killer » victim, with the victim dimmed and either side in
                // mint if it is the local character.
                feedLines[i].text = Name(Fit(k.Killer, FeedNameW), k.SchoolKiller, k.KillerCha == GameSession.ChaNum)
                    + " <color=#9AA3AE>»</color> "
                    + Name(Fit(k.Victim, FeedNameW), k.SchoolVictim, k.VictimCha == GameSession.ChaNum, true);
            }

            // อันดับ — เรียงตามฆ่า-ตาย หรือตามดาเมจ
            bool damageRank = tab == Tab.Damage && ctx.StartsWith("ctf:");
            // Each tuple holds a = kills, b = deaths, and value = damage (damage is 0 for club
            // rows).
            var rank = new List<(string name, int school, int a, int b, long value)>();
            if (ctx.StartsWith("ctf:"))
            {
                foreach (var r in RanCtfWarClient.Statistics)
                {
                    // Club entries in the capture-the-flag statistics are left out of the player
                    // ranking.
                    if (r.IsClub)
                    {
                        continue;
                    }
                    // Players with no damage (on the damage tab) or no kills (otherwise) are not
                    // listed.
                    if (damageRank ? r.Damage <= 0 : r.Kills <= 0)
                    {
                        continue;
                    }
                    rank.Add((r.Name, (int)r.School, r.Kills, r.Deaths, r.Damage));
                }
                if (damageRank)
                {
                    // Highest damage first.
                    rank.Sort((x, y) => y.value.CompareTo(x.value));
                }
                else
                {
                    // Most kills first; equal kills put fewer deaths first. So 5/2 ranks above
                    // 5/3, which ranks above 4/0.
                    rank.Sort((x, y) => x.a != y.a ? y.a.CompareTo(x.a) : x.b.CompareTo(y.b));
                }
            }
            else if (ctx.StartsWith("club:"))
            {
                // Club rows keep the order of board 0 as received, with no filter and no sort.
                foreach (var r in Ep7ClubWarNet.Boards[0])
                {
                    rank.Add((r.Name, r.School, r.Kill, r.Death, 0));
                }
            }

            // สรุปอันดับคิลของเราสำหรับหัวตอนหุบ
            foldSummary = "";
            // The fold summary always ranks by kills. On the damage tab the list is re-sorted by
            // kills so the position shown is the kill position.
            var names = new List<(string name, int value)>();
            foreach (var row in rank)
            {
                names.Add((row.name, row.a));
            }
            if (damageRank)
            {
                names.Sort((x, y) => y.value.CompareTo(x.value));
            }
            for (int i = 0; i < names.Count; i++)
            {
                // An empty name is skipped, so a blank session name cannot match a blank row.
                if (names[i].name.Length > 0 && names[i].name == me)
                {
                    // For example, third place with 7 kills gives the header "#3 · 7 kills" in the
                    // current language.
                    foldSummary = Tr.F("วอร์ #{0} · {1} คิล", i + 1, names[i].value);
                    break;
                }
            }
            // The header is refreshed here because Layout does not run on a plain data repaint.
            if (Hidden)
            {
                titleText.text = foldSummary.Length > 0 ? foldSummary : Tr.T("สนามรบ");
                titleText.color = foldSummary.Length > 0 ? RanGlass.Mint : HeaderInk;
            }

            // The summary was taken from the full list first, so your own rank still shows when
            // you are below the tenth row.
            if (rank.Count > Rows)
            {
                rank.RemoveRange(Rows, rank.Count - Rows);
            }
            rankEmpty.gameObject.SetActive(!feedTab && rank.Count == 0);
            for (int i = 0; i < Rows; i++)
            {
                bool show = !feedTab && i < rank.Count;
                rankNames[i].gameObject.SetActive(show);
                rankScores[i].gameObject.SetActive(show);
                if (!show)
                {
                    continue;
                }
                var r = rank[i];
                // Your own row is found by name, not by character number.
                bool mine = r.name.Length > 0 && r.name == me;
                string rankText = "<color=#8A9099>" + (i + 1) + "</color>";
                rankNames[i].text = rankText + "  " + Name(Fit(r.name, RankNameW), r.school, mine);
                // Damage is abbreviated by Short; kills show as "kills / deaths", with your own
                // row in mint.
                rankScores[i].text = damageRank
                    ? (mine ? "<color=#7FE0D0>" + Short(r.value) + "</color>" : Short(r.value))
                    : (mine
                        ? $"<color={MintHex}>{r.a} / {r.b}</color>"
                        : (r.a + " <color=#9AA3AE>/ " + r.b + "</color>"));
            }
        }

        /// <summary>ย่อดาเมจเป็น k / M / B ทศนิยมหนึ่งตำแหน่ง.</summary>
        static string Short(long v)
        {
            // 999 stays "999". 12345 becomes 123 / 10 = "12.3k". 1,250,000 becomes "1.2M". Integer
            // division truncates rather than rounds.
            if (v < 1000L)
            {
                return v.ToString(CultureInfo.InvariantCulture);
            }
            if (v < 1000000L)
            {
                return (v / 100L / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "k";
            }
            if (v < 1000000000L)
            {
                return (v / 100000L / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            }
            // 2,500,000,000 / 100,000,000 = 25, and 25 / 10 gives "2.5B".
            return (v / 100000000L / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "B";
        }

        /// <summary>ตัดชื่อให้พอดีความกว้างช่อง.</summary>
        string Fit(string name, float width)
        {
            // The measuring text is switched on only for this call and switched off again
            // afterwards.
            measure.gameObject.SetActive(true);
            string fit = RanKillFeedArt.Fit(measure, name, width);
            measure.gameObject.SetActive(false);
            return fit;
        }

        static string Name(string name, int school, bool mine, bool dim = false)
        {
            // Angle brackets are swapped for look-alike characters so a player name cannot open or
            // close rich-text tags.
            string safe = (name ?? "?").Replace("<", "‹").Replace(">", "›");
            if (mine)
            {
                return $"<color={MintHex}>{safe}</color>";
            }
            // Schools 0 to 2 get their capture-the-flag colour; any other value gets a neutral
            // near-white.
            var c = school >= 0 && school <= 2 ? RanCtfWarClient.SchoolColorOf(school) : new Color(0.92f, 0.93f, 0.95f);
            if (dim)
            {
                // Victims are blended 35% toward grey so the killer stands out.
                c = Color.Lerp(c, new Color(0.60f, 0.62f, 0.66f), 0.35f);
            }
            return "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + safe + "</color>";
        }

        /// <summary>
        /// pos is measured from the parent's top-left with y growing downward; the rect uses a
        /// top-left pivot.
        /// </summary>
        Text MakeText(RectTransform parent, string name, Vector2 pos, Vector2 size, int fontSize, Color ink, TextAnchor align, bool bold)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;

            var t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = fontSize;
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = align;
            t.color = ink;
            // Text may spill past its width and is never wrapped; shortening is left to Fit.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            t.raycastTarget = false;
            // A dark 1.2-pixel drop shadow keeps text readable over the translucent panel.
            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.2f, -1.2f);
            return t;
        }

    }
}
