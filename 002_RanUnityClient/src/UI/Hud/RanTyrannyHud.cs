/*
 * Builds and drives a School War overlay under a given UI parent. It has three parts: a draggable,
 * foldable status board; a consent dialog for joining; and an end-of-war result dialog. All of
 * them read static state from RanCtfWarClient. Create is the entry point. It sizes a full-stretch
 * holder, builds both panels and subscribes to the client's Changed and ReadyOpened events;
 * OnDestroy drops those subscriptions. Update polls twice a second to show the board only on map
 * 222 in the Start, Done or Reward state. Repaint fills pooled status and ranking lines.
 * RefreshResult rebuilds the result table only when the statistics version or the sort key
 * changes. LateUpdate ticks the result countdown and the join text every frame.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// School War HUD: a top-right status panel polled from RanCtfWarClient, with the sign-up dialog
    /// and the end-of-war result dialog.
    /// </summary>
    public sealed class RanTyrannyHud : MonoBehaviour
    {
        /// <summary>
        /// Width of the body area. The board itself is drawn 436 wide, which is this 430 plus Inset
        /// on both sides (430 + 2 × 3).
        /// </summary>
        private const float PanelW = 430f;
        private const float HeaderH = 34f;
        private const float RowH = 27f;
        private const float Pad = 8f;
        /// <summary>
        /// Offset of the body from the board's left edge, and the extra bottom margin added to the
        /// board height in Repaint.
        /// </summary>
        private const float Inset = 3f;
        private const float FoldSize = 30f;
        /// <summary>
        /// Shared colour tokens. The plate colours are used by the join and result dialogs; the
        /// quit colours are swapped by OnQuitPressed and Update.
        /// </summary>
        private static readonly Color PlateBack = Ep1Theme.A(Ep1Theme.Panel, 0.88f);
        private static readonly Color BoardBack = Ep1Theme.A(Ep1Theme.Deep, 0.55f);
        private static readonly Color PlateEdge = Ep1Theme.Raised;
        private static readonly Color HeaderInk = Ep1Theme.Light;
        private static readonly Color QuitIdle = new Color(0.45f, 0.14f, 0.12f, 0.85f);
        private static readonly Color QuitArmed = new Color(0.85f, 0.2f, 0.15f, 0.95f);

        /// <summary>Saved top-right corner of the board.</summary>
        private const string PrefX = "Ran_Tyranny_TR_X";
        /// <summary>
        /// Read together in BuildBoard; a saved corner is used only when both the X and Y keys
        /// exist, otherwise the minimap-relative default applies.
        /// </summary>
        private const string PrefY = "Ran_Tyranny_TR_Y";
        /// <summary>
        /// Backs the static Hidden property as an int, 0 or 1. Because it is a PlayerPrefs key, the
        /// folded state survives restarts and is shared by every instance.
        /// </summary>
        private const string PrefHidden = "Ran_Tyranny_Hidden";
        /// <summary>Key under which the draggable header remembers its position.</summary>
        private const string DragKey = "tyrannyboard";
        /// <summary>
        /// Fixed font sizes. Unlike panel geometry, they are not multiplied by the HUD scale S.
        /// </summary>
        private const int TitleFont = 19;
        private const int BodyFont = 18;
        private Canvas canvas;
        private RectTransform root;
        private RectTransform board;
        /// <summary>
        /// Pool of status-line Text objects under body. It only grows; Repaint hides entries past
        /// the current row count instead of destroying them. lineIcons is kept at the same length
        /// and index.
        /// </summary>
        private readonly List<Text> lines = new List<Text>();
        /// <summary>School emblem shown at the left of each line.</summary>
        private readonly List<Image> lineIcons = new List<Image>();
        /// <summary>HUD scale; scales the panel geometry only.</summary>
        private float S = 1f;
        /// <summary>
        /// Holds the status lines, the rank tab bar and the rank view. Repaint deactivates it while
        /// the board is folded.
        /// </summary>
        private RectTransform body;
        /// <summary>
        /// Centered consent dialog. It is built hidden and shown by OpenJoinPanel when
        /// RanCtfWarClient raises ReadyOpened.
        /// </summary>
        private RectTransform joinPanel;
        private Text headerLabel;
        private Text toggleLabel;
        private Text joinInfo;
        private Text joinQueue;
        private Text joinButtonLabel;
        private Text quitLabel;
        private Image quitBack;
        /// <summary>Two-click quit arm deadline (Time.unscaledTime), 0 = disarmed - exit is irreversible.</summary>
        private float quitArmedUntil;
        /// <summary>
        /// Quit button width. BuildResultPanel also reuses it, multiplied by S, as the height
        /// reserved under the result table for the countdown and close strip.
        /// </summary>
        private const float QuitW = 84f;
        /// <summary>
        /// School logo height. Inside a 27-high row it is centered with a top offset of (27 − 22) /
        /// 2 = 2.5.
        /// </summary>
        private const float IconH = 22f;
        private const float IconGap = 4f;
        /// <summary>
        /// Winner logo in the result dialog, set again on every RefreshResult through
        /// RanSchoolLogo.Apply.
        /// </summary>
        private Image resultLogo;
        /// <summary>Session ranking polled from RanCtfWarClient.Statistics - top damage rows, live in battle.</summary>
        private const int RankVisibleRows = 7;
        /// <summary>
        /// At most 20 ranking rows are listed, and 7 are visible at once: the viewport is 7 × 27 =
        /// 189 high and the rest scrolls.
        /// </summary>
        private const int RankMaxRows = 20;
        private readonly List<Text> rankLines = new List<Text>();
        private readonly List<Image> rankIcons = new List<Image>();
        private RectTransform rankView;
        private RectTransform rankContent;
        private ScrollRect rankScroll;
        /// <summary>
        /// Tab ids stored in rankTab. The default 0 is the damage tab, which lists player rows in
        /// the order the client delivers them.
        /// </summary>
        private const int TabDamage = 0;
        private const int TabKills = 1;
        private const int TabClubs = 2;
        /// <summary>
        /// Current ranking tab. Changing it resets the scroll to the top and triggers a Repaint.
        /// </summary>
        private int rankTab;
        private RectTransform rankTabBar;
        private Text tabPlayersLabel;
        private Text tabKillsLabel;
        private Text tabClubsLabel;
        /// <summary>Result-dialog sort toggle: damage (default) or kill count (the scoring category).</summary>
        private bool resultByKills;
        /// <summary>
        /// Returns a new list holding only player rows, so RanCtfWarClient.Statistics keeps its own
        /// order. Rows are sorted by kills descending, then deaths ascending, then damage
        /// descending. For example, A with 5 kills and 2 deaths ranks below B with 5 kills and 1
        /// death.
        /// </summary>
        private static List<RanCtfWarClient.StatRow> PlayersByKills()
        {
            var all = new List<RanCtfWarClient.StatRow>();
            foreach (var r in RanCtfWarClient.Statistics)
                if (!r.IsClub)
                    all.Add(r);
            // Each comparison falls through to the next key only on a tie. Rows equal on all three
            // keys have no defined relative order, because List.Sort is not stable.
            all.Sort((a, b) => a.Kills != b.Kills ? b.Kills.CompareTo(a.Kills)
                : (a.Deaths != b.Deaths ? a.Deaths.CompareTo(b.Deaths) : b.Damage.CompareTo(a.Damage)));
            return all;
        }
        /// <summary>
        /// Caption texts of the two sort buttons. RefreshResult recolours them gold or muted to
        /// mark the active key.
        /// </summary>
        private Text resultSortDamageLabel;
        private Text resultSortKillsLabel;
        private RectTransform resultPanel;
        private RectTransform resultRows;
        private ScrollRect resultScroll;
        private Text resultWinner;
        private Text resultMine;
        /// <summary>
        /// Filled every frame by LateUpdate while the result dialog is open.
        /// </summary>
        private Text resultCountdown;
        private Font font;
        /// <summary>
        /// Unscaled-time deadline for the next half-second poll in Update.
        /// </summary>
        private float nextPoll;

        /// <summary>
        /// Creates the HUD object under parent, stretched to fill it. The scale is floored at 0.8,
        /// so a hudScale of 0.5 builds at 0.8. S is set before Build because the minimap offset and
        /// the dialog sizes read it.
        /// </summary>
        public static RanTyrannyHud Create(RectTransform parent, float hudScale = 1f)
        {
            var holder = new GameObject("RanTyrannyHud", typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            var hud = holder.AddComponent<RanTyrannyHud>();
            hud.S = Mathf.Max(0.8f, hudScale);
            // Stored from the nearest Canvas above the parent.
            hud.canvas = parent.GetComponentInParent<Canvas>();
            var rt = holder.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Zero offsets with anchors 0..1 make the holder cover the parent exactly. The dialogs
            // are centered in it, and BuildResultPanel sizes itself from its rect.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            hud.Build(rt);
            return hud;
        }

        /// <summary>
        /// Stores root, picks a font, builds the board and the join dialog, then subscribes. The
        /// trailing Repaint returns at once because BuildBoard leaves the board inactive; Update
        /// shows it later.
        /// </summary>
        private void Build(RectTransform rt)
        {
            root = rt;
            // When RanFont.Main is null, a dynamic OS Arial font is created instead.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            BuildBoard();
            BuildJoinPanel();
            // The events are static, so these handlers keep this component referenced until
            // OnDestroy removes them.
            RanCtfWarClient.Changed += OnWarChanged;
            RanCtfWarClient.ReadyOpened += OpenJoinPanel;
            Repaint();
        }

        private void OnDestroy()
        {
            RanCtfWarClient.Changed -= OnWarChanged;
            RanCtfWarClient.ReadyOpened -= OpenJoinPanel;
        }

        /// <summary>
        /// Builds the board: a transparent header that carries the drag handle, the title, the quit
        /// button and the fold toggle, and a body that holds the status lines and the rank list. It
        /// ends inactive.
        /// </summary>
        private void BuildBoard()
        {
            var go = new GameObject("Board", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            board = go.GetComponent<RectTransform>();
            // The board's panel graphic takes raycasts, so pointer events over the board hit it
            // rather than anything underneath.
            RanGlass.Panel(go, 10f).raycastTarget = true;
            // Anchor and pivot are both top-right, so anchoredPosition places the board's
            // top-right corner relative to the parent's top-right.
            board.anchorMin = board.anchorMax = new Vector2(1f, 1f);
            board.pivot = new Vector2(1f, 1f);
            // Default: left of the minimap, level with its top; a saved drag position wins.
            var fallback = RanHudLayout.Pos("minimap") * S;
            var minimapSize = RanHudLayout.Size("minimap") * S;
            // Default corner: the minimap's scaled x minus its width minus 8, at the same y. For
            // example, a minimap position of (−10, −10) with size (200, 200) at S = 1 gives (−218,
            // −10).
            board.anchoredPosition = new Vector2(fallback.x - minimapSize.x - 8f, fallback.y);
            if (PlayerPrefs.HasKey(PrefX) && PlayerPrefs.HasKey(PrefY))
                board.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(PrefX), PlayerPrefs.GetFloat(PrefY));
            // Only the header height at first; Repaint sets the real height each time it runs.
            board.sizeDelta = new Vector2(436f, HeaderH);

            var head = new GameObject("Header", typeof(RectTransform), typeof(Image));
            head.transform.SetParent(board, false);
            var headRT = head.GetComponent<RectTransform>();
            headRT.anchorMin = headRT.anchorMax = new Vector2(0f, 1f);
            headRT.pivot = new Vector2(0f, 1f);
            headRT.sizeDelta = new Vector2(436f, HeaderH);
            var caption = head.GetComponent<Image>();
            // The header image is fully transparent but stays a raycast target, so the whole
            // header strip catches the drag.
            caption.color = new Color(0f, 0f, 0f, 0f);
            caption.raycastTarget = true;
            RanDraggableWindow.Attach(board, headRT, DragKey);

            // The title indent is never less than Pad, whatever RanOverlayChrome reports.
            var indent = Mathf.Max(Pad, RanOverlayChrome.TitleIndent(HeaderH));
            // The title width leaves room for the fold toggle and the quit button on the right:
            // 436 − indent − 30 − 6 − 84 − 6. With an indent of 8 that is 302.
            headerLabel = MakeText(headRT, "Title", new Vector2(indent, 0f), new Vector2(436f - indent - FoldSize - 6f - QuitW - 6f, HeaderH), TitleFont, HeaderInk, TextAnchor.MiddleLeft, true);
            headerLabel.text = "School War";

            var foldGo = new GameObject("Toggle", typeof(RectTransform), typeof(Image));
            foldGo.transform.SetParent(headRT, false);
            var foldRT = foldGo.GetComponent<RectTransform>();
            foldRT.anchorMin = foldRT.anchorMax = new Vector2(1f, 0.5f);
            foldRT.pivot = new Vector2(1f, 0.5f);
            // The fold toggle sits 4 from the right edge. The quit button is placed at −(4 + 30 +
            // 6) = −40, which leaves a 6-wide gap between them.
            foldRT.anchoredPosition = new Vector2(-4f, 0f);
            foldRT.sizeDelta = new Vector2(FoldSize, FoldSize);
            var foldImage = foldGo.GetComponent<Image>();
            foldImage.color = new Color(0f, 0f, 0f, 0f);
            toggleLabel = MakeText(foldRT, "T", Vector2.zero, new Vector2(FoldSize, FoldSize), BodyFont, RanGlass.Muted, TextAnchor.MiddleCenter, false);
            var foldBtn = foldGo.AddComponent<Button>();
            foldBtn.transition = Selectable.Transition.None;
            // Flips the saved fold flag and repaints at once, without waiting for the next poll.
            foldBtn.onClick.AddListener(() => { Hidden = !Hidden; Repaint(); });

            var quitGo = new GameObject("Quit", typeof(RectTransform), typeof(Image));
            quitGo.transform.SetParent(headRT, false);
            var quitRT = quitGo.GetComponent<RectTransform>();
            quitRT.anchorMin = quitRT.anchorMax = new Vector2(1f, 0.5f);
            quitRT.pivot = new Vector2(1f, 0.5f);
            quitRT.anchoredPosition = new Vector2(-(4f + FoldSize + 6f), 0f);
            quitRT.sizeDelta = new Vector2(QuitW, HeaderH - 6f);
            quitBack = quitGo.GetComponent<Image>();
            quitBack.color = QuitIdle;
            // The label and the colour are reset to the idle state both after a confirmed quit and
            // when Update disarms an expired confirm.
            quitLabel = MakeText(quitRT, "Q", Vector2.zero, new Vector2(QuitW, HeaderH - 6f), 16, Color.white, TextAnchor.MiddleCenter, true);
            quitLabel.text = Tr.T("ออกศึก");
            var quitBtn = quitGo.AddComponent<Button>();
            quitBtn.transition = Selectable.Transition.None;
            quitBtn.onClick.AddListener(OnQuitPressed);

            var bodyGo = new GameObject("Body", typeof(RectTransform), typeof(Image));
            bodyGo.transform.SetParent(board, false);
            body = bodyGo.GetComponent<RectTransform>();
            body.anchorMin = body.anchorMax = new Vector2(0f, 1f);
            body.pivot = new Vector2(0f, 1f);
            // The body starts directly under the header, inset 3 from the board's left edge.
            body.anchoredPosition = new Vector2(Inset, -HeaderH);
            // Placeholder height for five rows; Repaint recomputes it from the actual rows.
            body.sizeDelta = new Vector2(PanelW, 5 * RowH + 16f);
            var bodyImage = bodyGo.GetComponent<Image>();
            bodyImage.color = new Color(0f, 0f, 0f, 0f);
            bodyImage.raycastTarget = true;

            BuildRankList();

            // Kept hidden so that Repaint does nothing until Update decides the board should show.
            board.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the three ranking tabs and a masked, vertically scrolling view. Both stay
        /// inactive until PaintRankList finds statistics to show.
        /// </summary>
        private void BuildRankList()
        {
            var tabBarGo = new GameObject("RankTabs", typeof(RectTransform));
            tabBarGo.transform.SetParent(body, false);
            rankTabBar = (RectTransform)tabBarGo.transform;
            rankTabBar.anchorMin = rankTabBar.anchorMax = new Vector2(0f, 1f);
            rankTabBar.pivot = new Vector2(0f, 1f);
            rankTabBar.sizeDelta = new Vector2(PanelW - Pad * 2f, RowH);
            // Tabs sit at x = 0, 114 and 228. Each is 108 wide, which leaves a 6 gap between them.
            tabPlayersLabel = Tab("TabPlayers", Tr.T("รายคน"), 0f, TabDamage);
            tabKillsLabel = Tab("TabKills", Tr.T("อันดับฆ่า"), 114f, TabKills);
            tabClubsLabel = Tab("TabClubs", Tr.T("กิลรวม"), 228f, TabClubs);
            rankTabBar.gameObject.SetActive(false);
            // Local factory. The tab id is a parameter, so each click lambda keeps its own value.
            Text Tab(string name, string caption, float x, int tab)
            {
                var tabGo = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
                tabGo.transform.SetParent(rankTabBar, false);
                var rt = (RectTransform)tabGo.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, 0f);
                rt.sizeDelta = new Vector2(108f, 24f);
                tabGo.GetComponent<Image>().color = new Color(1, 1, 1, 0.06f);
                var tabBtn = tabGo.GetComponent<Button>();
                tabBtn.transition = Selectable.Transition.None;
                tabBtn.onClick.AddListener(() =>
                {
                    // Clicking the tab that is already active does nothing. Switching tabs scrolls
                    // back to the first row and repaints.
                    if (rankTab == tab)
                        return;
                    rankTab = tab;
                    if (rankScroll != null)
                        rankScroll.verticalNormalizedPosition = 1f;
                    Repaint();
                });
                var lbl = MakeText(rt, "T", Vector2.zero, new Vector2(108f, 24f), BodyFont, Color.white, TextAnchor.MiddleCenter, false);
                lbl.text = caption;
                return lbl;
            }

            var rankViewGo = new GameObject("RankView", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect));
            rankViewGo.transform.SetParent(body, false);
            rankView = (RectTransform)rankViewGo.transform;
            rankView.anchorMin = rankView.anchorMax = new Vector2(0f, 1f);
            rankView.pivot = new Vector2(0f, 1f);
            rankView.sizeDelta = new Vector2(PanelW - Pad * 2f, RankVisibleRows * RowH);
            var rankImage = rankViewGo.GetComponent<Image>();
            rankImage.color = new Color(1, 1, 1, 0.035f);
            rankImage.raycastTarget = true;
            // The mask graphic stays visible, so the faint tint marks the scroll area.
            rankViewGo.GetComponent<Mask>().showMaskGraphic = true;

            var rankContentGo = new GameObject("Content", typeof(RectTransform));
            rankContentGo.transform.SetParent(rankView, false);
            rankContent = (RectTransform)rankContentGo.transform;
            rankContent.anchorMin = rankContent.anchorMax = new Vector2(0f, 1f);
            rankContent.pivot = new Vector2(0f, 1f);
            // Content width is 414 = 430 − 2 × Pad. PaintRankList sets its height to rows × RowH.
            rankContent.sizeDelta = new Vector2(414f, 0f);

            rankScroll = rankViewGo.GetComponent<ScrollRect>();
            rankScroll.horizontal = false;
            rankScroll.vertical = true;
            rankScroll.movementType = ScrollRect.MovementType.Clamped;
            // One wheel step scrolls about one row height.
            rankScroll.scrollSensitivity = RowH;
            rankScroll.viewport = rankView;
            rankScroll.content = rankContent;
            rankView.gameObject.SetActive(false);
        }

        /// <summary>Arm on first press (label turns confirm-red for 3s), quit on the second - never one stray click.</summary>
        private void OnQuitPressed()
        {
            // Any press after the deadline arms a new confirm; this includes the disarmed value 0.
            // For example, a press at t = 10 arms until 13. A second press at 12 sends the quit,
            // while a press at 14 only arms again.
            if (Time.unscaledTime > quitArmedUntil)
            {
                quitArmedUntil = Time.unscaledTime + 3f;
                quitLabel.text = Tr.T("ยืนยัน?");
                quitBack.color = QuitArmed;
                return;
            }
            quitArmedUntil = 0f;
            quitLabel.text = Tr.T("ออกศึก");
            quitBack.color = QuitIdle;
            // The label is reset first. If there is no WorldNet instance, no quit message is sent.
            WorldNet.Instance?.SendCtfQuit();
        }

        /// <summary>
        /// Static and read straight from PlayerPrefs every time. Every set writes the value to disk
        /// at once through PlayerPrefs.Save.
        /// </summary>
        private static bool Hidden
        {
            get => PlayerPrefs.GetInt(PrefHidden, 0) != 0;
            set { PlayerPrefs.SetInt(PrefHidden, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Runs every frame to expire the quit confirm. Visibility, repaint and door work run only
        /// on a 0.5 s unscaled-time poll, so they keep working when timeScale is 0.
        /// </summary>
        private void Update()
        {
            // Disarm a forgotten confirm so the next plain click can never end the run by accident.
            if (quitArmedUntil > 0f && Time.unscaledTime > quitArmedUntil && quitLabel != null)
            {
                // Clears the arm only after its deadline has passed; the next plain press then
                // arms again instead of quitting.
                quitArmedUntil = 0f;
                quitLabel.text = Tr.T("ออกศึก");
                quitBack.color = QuitIdle;
            }
            if (Time.unscaledTime < nextPoll)
                return;
            nextPoll = Time.unscaledTime + 0.5f;
            // The board shows only on map id 222 and only in the Start, Done or Reward state.
            var show = GameSession.MapId == 222
                && (RanCtfWarClient.State == RanCtfWarClient.CtfState.Start || RanCtfWarClient.State == RanCtfWarClient.CtfState.Done || RanCtfWarClient.State == RanCtfWarClient.CtfState.Reward);
            // Shows or hides the board only when the visibility changes. On becoming visible, the
            // whole HUD holder is moved to the last sibling so it draws above its siblings, and it
            // is fully repainted.
            if (board.gameObject.activeSelf != show)
            {
                board.gameObject.SetActive(show);
                if (show)
                {
                    root.SetAsLastSibling();
                    Repaint();
                }
            }
            else if (show)
                RepaintTimerOnly(); // cheap: clock ticks at 1 Hz through the 0.5 s poll, structure untouched
            // The event doors are hidden while the board shows or while RanCtiClient reports a
            // battle. SetEventDoorsVisible is called only when that flag changes. doorsHidden
            // starts false, so the first true triggers a call.
            var hideDoors = show || RanCtiClient.InBattle;
            if (hideDoors != doorsHidden)
            {
                doorsHidden = hideDoors;
                RanHudMobile.Instance?.SetEventDoorsVisible(!hideDoors);
            }
        }

        private bool doorsHidden;

        /// <summary>
        /// Despite its name, this runs a full Repaint. It does so only in the Start state and once
        /// status lines exist, so the clock and the pillar bearings refresh; the Done and Reward
        /// views change only through the Changed event.
        /// </summary>
        private void RepaintTimerOnly()
        {
            if (RanCtfWarClient.State != RanCtfWarClient.CtfState.Start || lines.Count == 0)
                return;
            Repaint();
        }

        /// <summary>
        /// Rebuilds the board contents and resizes it. It does nothing while the board is absent or
        /// inactive.
        /// </summary>
        private void Repaint()
        {
            if (board == null || !board.gameObject.activeSelf)
                return;
            var folded = Hidden;
            // The fold glyph shows what a click will do: "+" when folded, "−" when open.
            toggleLabel.text = folded ? "+" : "−";
            body.gameObject.SetActive(!folded);
            if (folded)
            {
                // Folded: only the header height is kept, and no status or rank lines are touched.
                board.sizeDelta = new Vector2(436f, HeaderH);
                return;
            }
            // Each row carries a text, a colour and a school index for RanSchoolLogo.Apply, which
            // reports whether a logo is shown.
            var rows = new List<(string text, Color ink, int school)>();
            // The player's school is clamped to 0..2, so it can safely index PoolPct.
            var mine = Mathf.Clamp(GameSession.School, 0, 2);
            // After the battle, a single row names the winner in its school colour, or shows a
            // white draw line when WinnerSchool is negative.
            if (RanCtfWarClient.State == RanCtfWarClient.CtfState.Reward || RanCtfWarClient.State == RanCtfWarClient.CtfState.Done)
            {
                var w = RanCtfWarClient.WinnerSchool;
                rows.Add((w >= 0 ? Tr.F("ผู้ชนะ: สถาบัน{0}", RanCtfWarClient.SchoolNameOf(w)) : Tr.T("เสมอ - ไม่มีสถาบันใดยึดครอง"), w >= 0 ? RanCtfWarClient.SchoolColorOf(w) : Color.white, w));
            }
            else
            {
                // Formats minutes and seconds with two digits. For example, 125 gives 125 / 60 = 2
                // and 125 % 60 = 5, shown as 02:05.
                var remain = RanCtfWarClient.BattleRemainSec;
                rows.Add((Tr.F("เหลือเวลา {0:D2}:{1:D2}   ", remain / 60, remain % 60) +
                          Tr.F("ผู้เล่น {0}/{1}/{2}", RanCtfWarClient.PlayerCounts[0], RanCtfWarClient.PlayerCounts[1], RanCtfWarClient.PlayerCounts[2]), Color.white, -1));
                // Pillar captions are indexed by pillar number, and the loop below reads exactly
                // three pillars.
                var labels = new[] { Tr.T("กำลังยิง"), Tr.T("สิ่งก่อสร้าง"), Tr.T("ปรมาณู") };
                for (var i = 0; i < 3; i++)
                {
                    var pillar = RanCtfWarClient.Pillars[i];
                    var name = pillar.Owner >= 0 ? RanCtfWarClient.SchoolNameOf(pillar.Owner) : Tr.T("ว่าง");
                    // Each pillar row shows the owner's name (or the empty caption), the player's
                    // own school's PoolPct and the Bearing suffix. An unowned pillar uses the
                    // muted colour.
                    rows.Add((Tr.F("เสา{0}: {1} ({2}%){3}", labels[i], name, pillar.PoolPct[mine], Bearing(i)),
                        pillar.Owner >= 0 ? RanCtfWarClient.SchoolColorOf(pillar.Owner) : Ep1Theme.Muted, pillar.Owner));
                }
                rows.Add((Tr.T("ลากหัวแผงเพื่อย้าย  |  ปุ่ม − เพื่อย่อ"), Ep1Theme.Muted, -1));
            }
            // Grows the pools in step: the logo and the line for index n are both placed at y =
            // Pad + n × 27, with the logo centered in the row.
            while (lines.Count < rows.Count)
            {
                lineIcons.Add(RanSchoolLogo.Create(body, "LineLogo" + lines.Count,
                    new Vector2(Pad, Pad + lines.Count * RowH + (RowH - IconH) * 0.5f), IconH));
                lines.Add(MakeLine(lines.Count));
            }
            for (var i = 0; i < lines.Count; i++)
            {
                var show = i < rows.Count;
                lines[i].gameObject.SetActive(show);
                lineIcons[i].gameObject.SetActive(show);
                if (!show)
                    continue;
                lines[i].text = rows[i].text;
                lines[i].color = rows[i].ink;
                var shown = RanSchoolLogo.Apply(lineIcons[i], rows[i].school);
                // Shifts the text past the logo only when Apply reported that a logo is visible.
                IndentLine(lines[i], Pad, PanelW - Pad * 2f, shown);
            }
            // The rank list is positioned from the status row count, and its height, including the
            // tab bar, is added to the body.
            var rankRows = PaintRankList(rows.Count);
            // Example: 5 status rows with a scrolling list give 5 × 27 + (189 + 27) + 16 = 367 for
            // the body, and 34 + 367 + 3 = 404 for the board.
            body.sizeDelta = new Vector2(PanelW, rows.Count * RowH + rankRows + Pad * 2f);
            board.sizeDelta = new Vector2(436f, HeaderH + body.sizeDelta.y + Inset);
        }

        /// <summary>
        /// Fills the ranking for the current tab and places it under statusRows status lines. It
        /// returns the height it uses: 0 when there are no statistics, otherwise the visible rows
        /// plus one tab-bar row.
        /// </summary>
        private float PaintRankList(int statusRows)
        {
            var rows = new List<(string text, Color ink, int school)>();
            var any = false;
            var shownRows = 0;
            // Becomes true when any statistics exist, whatever the tab. This decides between
            // hiding the list and showing a placeholder.
            any = RanCtfWarClient.Statistics.Count > 0;
            // The clubs tab keeps only club rows; the damage and kills tabs keep only player rows.
            var want = rankTab == TabClubs;
            // The kills tab uses the re-sorted player copy. The damage tab keeps Statistics in the
            // order it is received.
            var source = rankTab == TabKills ? PlayersByKills() : RanCtfWarClient.Statistics;
            foreach (var row in source)
            {
                if (row.IsClub != want)
                    continue;
                // Numbering follows shownRows + 1 and stops after 20 entries.
                if (shownRows >= RankMaxRows)
                    break;
                // The kills tab puts kills first; the other tabs put compact damage first, then
                // kills and deaths.
                rows.Add((Tr.F("{0}. {1}", shownRows + 1, row.Name) + (rankTab == TabKills
                        ? Tr.F("   ฆ่า {0}  ตาย {1}  {2}", row.Kills, row.Deaths, Compact(row.Damage))
                        : Tr.F("   {0}  ฆ่า {1}  ตาย {2}", Compact(row.Damage), row.Kills, row.Deaths)),
                    RanCtfWarClient.SchoolColorOf(row.School), row.School));
                shownRows++;
            }
            // Statistics exist but none match this tab, for example no club rows on the clubs tab,
            // so one muted placeholder line is shown instead.
            if (any && rows.Count == 0)
                rows.Add((Tr.T("ยังไม่มีข้อมูลฝั่งนี้"), Ep1Theme.Muted, -1));
            // With no statistics at all, both the tab bar and the view are hidden and no height is
            // reserved.
            if (!any)
            {
                rankView.gameObject.SetActive(false);
                rankTabBar.gameObject.SetActive(false);
                return 0f;
            }
            var gold = Ep1Theme.Gold;
            var muted = Ep1Theme.Muted;
            tabPlayersLabel.color = rankTab == TabDamage ? gold : muted;
            tabKillsLabel.color = rankTab == TabKills ? gold : muted;
            tabClubsLabel.color = rankTab == TabClubs ? gold : muted;
            // The rank pool only grows. Rows are placed at positive y, which MakeText and the icon
            // factory turn into downward offsets inside rankContent.
            while (rankLines.Count < rows.Count)
            {
                rankIcons.Add(RanSchoolLogo.Create(rankContent, "RankLogo" + rankLines.Count,
                    new Vector2(4f, rankLines.Count * RowH + (RowH - IconH) * 0.5f), IconH));
                var line = MakeText(rankContent, "Rank" + rankLines.Count, new Vector2(4f, rankLines.Count * RowH),
                    new Vector2(406f, RowH), BodyFont, Color.white, TextAnchor.MiddleLeft, false);
                // Long names are cut at the row height instead of spilling into the next row.
                line.verticalOverflow = VerticalWrapMode.Truncate;
                rankLines.Add(line);
            }
            for (var i = 0; i < rankLines.Count; i++)
            {
                var show = i < rows.Count;
                rankLines[i].gameObject.SetActive(show);
                rankIcons[i].gameObject.SetActive(show);
                if (!show)
                    continue;
                rankLines[i].text = rows[i].text;
                rankLines[i].color = rows[i].ink;
                var shown = RanSchoolLogo.Apply(rankIcons[i], rows[i].school);
                IndentLine(rankLines[i], 4f, 406f, shown);
            }
            // The viewport shows at most seven rows. For example, 12 rows give a 189-high view
            // over 324 of content, which then scrolls.
            var visible = Mathf.Min(rows.Count, RankVisibleRows) * RowH;
            // Ranking panel header is a fixed position under the status box; sits at the left padding.
            var statusTop = Pad + statusRows * RowH;
            // The tab bar sits at the left padding, directly under the last status line.
            rankTabBar.anchoredPosition = new Vector2(8f, -statusTop);
            rankTabBar.gameObject.SetActive(true);
            rankContent.sizeDelta = new Vector2(414f, rows.Count * RowH);
            rankView.sizeDelta = new Vector2(414f, visible);
            // The scroll view starts one row lower, under the tab bar.
            rankView.anchoredPosition = new Vector2(8f, -(statusTop + RowH));
            rankView.gameObject.SetActive(true);
            // Adds RowH for the tab bar, so Repaint sizes the body to include it.
            return visible + RowH;
        }

        /// <summary>
        /// A logo-led line starts the text past the icon; the width follows so ellipsis still lands on the right edge.
        /// </summary>
        private static void IndentLine(Text t, float x, float width, bool logo)
        {
            var rt = t.rectTransform;
            // The 26 shift is the 22 logo plus a 4 gap. For example, x = 8 and width = 414 with a
            // logo give x = 34 and width = 388, so the right edge stays at 422.
            var shift = logo ? 26f : 0f;
            rt.anchoredPosition = new Vector2(x + shift, rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(width - shift, rt.sizeDelta.y);
        }

        /// <summary>
        /// Status line n sits at y = Pad + n × 27 and spans the body width minus the padding on
        /// both sides.
        /// </summary>
        private Text MakeLine(int index)
        {
            return MakeText(body, "Line" + index, new Vector2(Pad, Pad + index * RowH), new Vector2(PanelW - Pad * 2f, RowH), BodyFont, Color.white, TextAnchor.MiddleLeft, false);
        }

        /// <summary>Bearing phrase for pillar <paramref name="i"/>: one of eight directions in 45-degree steps, then the distance.</summary>
        private static string Bearing(int i)
        {
            // Returns empty when pillar positions are unknown or there is no local player, so the
            // pillar row has no suffix.
            if (!RanCtfWarClient.HasPillarPositions)
                return string.Empty;
            var me = PlayerMovement.LocalPlayer;
            if (me == null)
                return string.Empty;
            var mine = me.transform.position;
            var pillarWorld = RanCtfWarClient.PillarPositions[i];
            // Distance is measured on the ground plane, using world x and z against the pillar's
            // 2D position, and then divided by 100.
            var dt = Vector2.Distance(new Vector2(mine.x, mine.z), pillarWorld) / 100f;
            string dir = string.Empty;
            // Direction comes from minimap UV coordinates. If either point cannot be mapped, only
            // the distance is shown, with an empty direction.
            if (RanMapAxis.TryMinimapUv(GameSession.MapId, mine, out var self) &&
                RanMapAxis.TryMinimapUv(GameSession.MapId, new Vector3(pillarWorld.x, 0f, pillarWorld.y), out var target))
            {
                var du = target.x - self.x;
                var dv = -(target.y - self.y); // screen-up is -v
                // Skips the direction when the two UV points coincide, which avoids taking an
                // angle of a zero vector.
                if ((du * du + dv * dv) > 1e-8f)
                {
                    // 0 deg along +X, 90 deg along screen-up (-v).
                    var phrases = new[] { Tr.T("ขวา"), Tr.T("ขวาบน"), Tr.T("บน"), Tr.T("ซ้ายบน"), Tr.T("ซ้าย"), Tr.T("ซ้ายล่าง"), Tr.T("ล่าง"), Tr.T("ขวาล่าง") };
                    // The angle is rounded to the nearest 45° step, and & 7 wraps negative bins.
                    // For example, −90° gives −2, and −2 & 7 = 6, the entry for straight down.
                    // Both +180° and −180° land on 4.
                    var bin = Mathf.RoundToInt(Mathf.Atan2(dv, du) * Mathf.Rad2Deg / 45f) & 7;
                    dir = phrases[bin];
                }
            }
            // Values of 1000 or more are divided by 1000 and shown with one decimal and a
            // different unit suffix; smaller values are rounded to a whole number.
            var dist = dt >= 1000f ? Tr.F("{0:0.0} กม.", dt / 1000f) : Tr.F("{0} ม.", Mathf.RoundToInt(dt));
            // The leading separator is included only when there is something to append.
            return " · " + dir + " " + dist;
        }

        /// <summary>
        /// Examples: 999 shows as "999", 1500 as "1.5K", and 2340000 as "2.3M".
        /// </summary>
        private static string Compact(long v)
        {
            if (v >= 1000000)
                return (v / 1000000f).ToString("F1") + "M";
            return v >= 1000 ? (v / 1000f).ToString("F1") + "K" : v.ToString();
        }

        /// <summary>Consent box only, never an automatic transfer.</summary>
        private void BuildJoinPanel()
        {
            // Centered dialog, 460 × 300 scaled by S. It stays hidden until OpenJoinPanel runs,
            // and clicking its modal backdrop closes it.
            var go = new GameObject("JoinPanel", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            joinPanel = go.GetComponent<RectTransform>();
            joinPanel.anchorMin = joinPanel.anchorMax = new Vector2(0.5f, 0.5f);
            joinPanel.pivot = new Vector2(0.5f, 0.5f);
            var w = 460f * S;
            var h = 300f * S;
            joinPanel.sizeDelta = new Vector2(w, h);
            go.GetComponent<Image>().color = PlateBack;
            RanPartyWindowParts.Outline(joinPanel, PlateEdge);
            MakeText(joinPanel, "Title", new Vector2(Pad, 6f * S), new Vector2(w - Pad * 2f, FoldSize * S), 20, HeaderInk, TextAnchor.MiddleCenter, true).text = Tr.T("School War (สงครามสถาบัน)");
            joinInfo = MakeText(joinPanel, "Info", new Vector2(16f * S, 44f * S), new Vector2(w - 32f * S, 120f * S), 16, Color.white, TextAnchor.UpperLeft, false);
            joinInfo.verticalOverflow = VerticalWrapMode.Truncate;
            // The info text shrinks between 16 and 10 to fit its fixed 120-high box before
            // truncating.
            joinInfo.resizeTextForBestFit = true;
            joinInfo.resizeTextMinSize = 10;
            joinInfo.resizeTextMaxSize = 16;
            joinQueue = MakeText(joinPanel, "Queue", new Vector2(16f * S, 168f * S), new Vector2(w - 32f * S, 28f * S), 17, new Color(0.65f, 0.95f, 0.65f), TextAnchor.MiddleCenter, true);
            // Buttons sit 76 × S above the bottom. Positions passed to MakeButton and MakeText
            // count downward from the top.
            var btnY = h - 76f * S;
            joinButtonLabel = MakeButton(joinPanel, "Join", new Vector2(24f * S, btnY), new Vector2(190f * S, 56f * S), Tr.T("สมัครเข้าร่วม"), new Color(0.3f, 0.42f, 0.28f), () =>
            {
                // Sends the opposite of the client's current Joined flag and does not change the
                // label here. RepaintJoin updates it from the client state on the next frame.
                var toggled = !RanCtfWarClient.Joined;
                WorldNet.Instance?.SendCtfJoin(toggled);
            });
            // The close button mirrors the join button with the same 24 × S margin from the right
            // edge.
            MakeButton(joinPanel, "Close", new Vector2(w - 190f * S - 24f * S, btnY), new Vector2(190f * S, 56f * S), Tr.T("ปิดหน้าต่าง"), new Color(0.35f, 0.3f, 0.3f), () => joinPanel.gameObject.SetActive(false));
            joinPanel.gameObject.SetActive(false);
            RanModalBackdrop.Attach(joinPanel, 0.55f, () => joinPanel.gameObject.SetActive(false));
        }

        /// <summary>
        /// A single Changed notification refreshes both the board and the result dialog.
        /// </summary>
        private void OnWarChanged()
        {
            Repaint();
            RefreshResult();
        }

        /// <summary>
        /// Starts at −1 so the first RefreshResult always builds rows. The sort buttons set it back
        /// to −1 to force a rebuild in the new order.
        /// </summary>
        private int resultStatsVersion = -1;

        /// <summary>
        /// Shows, fills or hides the result dialog.
        /// </summary>
        private void RefreshResult()
        {
            // The dialog shows only in the Reward state on map 222; in any other state it is
            // hidden if it already exists.
            var finished = RanCtfWarClient.State == RanCtfWarClient.CtfState.Reward && GameSession.MapId == 222;
            if (!finished)
            {
                if (resultPanel != null)
                    resultPanel.gameObject.SetActive(false);
                return;
            }
            // Built lazily the first time a result is shown, then reused.
            if (resultPanel == null)
                BuildResultPanel();
            // Brought to the front inside the HUD and claimed as the active window layer each time
            // it refreshes.
            resultPanel.SetAsLastSibling();
            resultPanel.gameObject.SetActive(true);
            RanAtlasWindow.ClaimWindowLayer(resultPanel.gameObject);

            var school = RanCtfWarClient.WinnerSchool;
            // A negative WinnerSchool shows a white draw line, and Apply receives that negative
            // index too.
            resultWinner.text = school >= 0 ? Tr.F("สถาบัน{0} ชนะ!", RanCtfWarClient.SchoolNameOf(school)) : Tr.T("เสมอ - ไม่มีสถาบันใดยึดครองครบ");
            resultWinner.color = school >= 0 ? RanCtfWarClient.SchoolColorOf(school) : Color.white;
            RanSchoolLogo.Apply(resultLogo, school);

            var my = RanCtfWarClient.MyReward;
            // Players who were not in the war get a single line instead of a reward.
            if (!my.InWar)
            {
                resultMine.text = Tr.T("คุณไม่ได้เข้าร่วมศึกรอบนี้");
            }
            else
            {
                // When the item table has no entry, the name falls back to the raw mid/sid pair.
                var itemName = RanItemTable.Get(my.ItemMid, my.ItemSid)?.Name ?? Tr.F("ไอเทม {0}/{1}", my.ItemMid, my.ItemSid);
                var itemLine = Tr.F("รางวัลของคุณ: {0} x{1}", itemName, my.ItemCount) +
                    (my.Given == 2 ? Tr.T("  <color=#ff9a6a>(เป้เต็ม - จะเข้ากระเป๋าเมื่อมีที่ว่าง)</color>") : "");
                // A contribution line is appended only when the value is positive.
                if (my.Contribution > 0)
                    itemLine += "  ·  contribution +" + my.Contribution;
                // Buff names come from RanSkillTable, falling back to "a/b". With no buffs, a line
                // is shown only when there is a winner; a draw leaves it empty.
                var buffLine = my.Buffs.Count > 0
                    ? Tr.T("บัฟชัยชนะถึงรอบหน้า: ") + string.Join(", ", my.Buffs.ConvertAll(b => RanSkillTable.Get(b.Item1, b.Item2)?.Name ?? (b.Item1 + "/" + b.Item2)))
                    : (school >= 0 ? Tr.T("ฝ่ายแพ้ไม่ได้บัฟ - รอบหน้าเอาคืน") : "");
                resultMine.text = itemLine + "\n" + buffLine;
            }

            // Rows are rebuilt only when the statistics version ticks or the sort key changes.
            if (resultStatsVersion == RanCtfWarClient.StatisticsVersion && resultRows.childCount > 0)
                return;
            // After any build, resultRows holds at least one child, a row or the "None" text, so
            // repeated Changed events skip the rebuild until the version moves.
            resultStatsVersion = RanCtfWarClient.StatisticsVersion;
            for (var i = resultRows.childCount - 1; i >= 0; i--)
                Destroy(resultRows.GetChild(i).gameObject);
            // Rows are FoldSize × S high, so 30 tall at S = 1.
            var rowH = FoldSize * S;
            var y = 0f;
            var w = resultRows.sizeDelta.x;
            var players = 0;
            var rank = 1;
            var clubs = 0;
            // Only the player section follows the sort key; the club section below always reads
            // Statistics in its given order.
            var source = resultByKills ? PlayersByKills() : RanCtfWarClient.Statistics;
            if (resultSortDamageLabel != null)
            {
                var gold = Ep1Theme.Gold;
                var muted = Ep1Theme.Muted;
                resultSortDamageLabel.color = resultByKills ? muted : gold;
                resultSortKillsLabel.color = resultByKills ? gold : muted;
            }
            foreach (var row in source)
            {
                if (row.IsClub)
                    continue;
                ResultRow(y, w, rowH, rank.ToString(), row);
                y += rowH;
                rank++;
                players++;
            }
            foreach (var row in RanCtfWarClient.Statistics)
            {
                if (!row.IsClub)
                    continue;
                // A bold heading is inserted once, just before the first club row.
                if (clubs == 0)
                {
                    MakeText(resultRows, "ClubHead", new Vector2(6f * S, y), new Vector2(w, rowH), BodyFont, HeaderInk, TextAnchor.MiddleLeft, true).text = Tr.T("อันดับกิล");
                    y += rowH;
                }
                ResultRow(y, w, rowH, (clubs + 1).ToString(), row);
                y += rowH;
                clubs++;
            }
            // With neither players nor clubs, one placeholder line is shown instead of an empty
            // table.
            if (players == 0 && clubs == 0)
                MakeText(resultRows, "None", new Vector2(0f, 0f), new Vector2(w, rowH), 15, Color.white, TextAnchor.MiddleLeft, false).text = Tr.T("ยังไม่มีสถิติ");
            // The content is at least as tall as the viewport, so a short table stays pinned to
            // the top.
            resultRows.sizeDelta = new Vector2(w, Mathf.Max(y, resultScroll.viewport.rect.height));
            resultScroll.verticalNormalizedPosition = 1f;
        }

        // Column fractions mirror the header row (rank | school | name | damage | heal | kills | deaths).
        private static readonly float[] Col = { 0f, 0.065f, 0.265f, 0.575f, 0.715f, 0.84f, 0.92f };

        /// <summary>One fixed-height row; columns proportional to the header row so nothing clips.</summary>
        private void ResultRow(float y, float w, float rowH, string rank, RanCtfWarClient.StatRow row)
        {
            // Builds one result row at downward offset y. Each cell starts at a Col fraction of w
            // and ends 8 × S before the next start, so the cells match the header columns.
            var ink = RanCtfWarClient.SchoolColorOf(row.School);
            var go = new GameObject("Row", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(resultRows, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, -y);
            rt.sizeDelta = new Vector2(w, rowH - 2f);
            var img = go.GetComponent<Image>();
            img.color = new Color(1, 1, 1, 0.04f);
            img.raycastTarget = false;

            var pad = 8f * S;
            // Example with w = 1000 at S = 1: the name cell runs from 265 to 575 − 8, which is 302
            // wide. The deaths cell runs from 920 to 1000 − 8.
            var rankW = Col[1] * w;
            var schoolW = Col[2] * w;
            var nameW = Col[3] * w;
            var dmgW = Col[4] * w;
            var healW = Col[5] * w;
            var killsW = Col[6] * w;
            Cell(rt, "R", new Vector2(6f * S, 0f), new Vector2(rankW, rowH), BodyFont, ink, TextAnchor.MiddleLeft, true).text = rank;
            var riconSize = rowH - 6f * S;
            var logoOn = RanSchoolLogo.Apply(RanSchoolLogo.Create(rt, "Logo",
                new Vector2(rankW, (rowH - riconSize) * 0.5f), riconSize), row.School);
            // The school name moves right past the logo only when one is actually shown.
            var logoW = logoOn ? riconSize + 4f * S : 0f;
            Cell(rt, "S", new Vector2(rankW + logoW, 0f), new Vector2(schoolW - rankW - pad - logoW, rowH), BodyFont, ink, TextAnchor.MiddleLeft, false).text = RanCtfWarClient.SchoolNameOf(row.School);
            // Club rows get a bracketed prefix before the name.
            Cell(rt, "N", new Vector2(schoolW, 0f), new Vector2(nameW - schoolW - pad, rowH), BodyFont, ink, TextAnchor.MiddleLeft, true).text = (row.IsClub ? Tr.T("[กิล] ") : "") + row.Name;
            Cell(rt, "D", new Vector2(nameW, 0f), new Vector2(dmgW - nameW - pad, rowH), BodyFont, Color.white, TextAnchor.MiddleRight, false).text = Compact(row.Damage);
            Cell(rt, "H", new Vector2(dmgW, 0f), new Vector2(healW - dmgW - pad, rowH), BodyFont, Color.white, TextAnchor.MiddleRight, false).text = Compact(row.Heal);
            Cell(rt, "K", new Vector2(healW, 0f), new Vector2(killsW - healW - pad, rowH), BodyFont, Color.white, TextAnchor.MiddleRight, false).text = row.Kills.ToString();
            Cell(rt, "X", new Vector2(killsW, 0f), new Vector2(w - killsW - pad, rowH), BodyFont, Color.white, TextAnchor.MiddleRight, false).text = row.Deaths.ToString();
        }

        /// <summary>
        /// Same as MakeText, but truncates vertically so text in a table cell never spills into the
        /// next row.
        /// </summary>
        private Text Cell(RectTransform parent, string name, Vector2 pos, Vector2 size, int fontSize, Color ink, TextAnchor align, bool bold)
        {
            var text = MakeText(parent, name, pos, size, fontSize, ink, align, bold);
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        /// <summary>Centered, modal, same tokens as the join panel.</summary>
        private void BuildResultPanel()
        {
            // The dialog takes 88% of the HUD width and 86% of its height, clamped to [660, 1180]
            // × S and [560, 800] × S. If the root rect has not been laid out yet, 1280 × 720 is
            // assumed. For example, a 1920-wide root at S = 1 gives 1689.6, clamped to 1180.
            var canvas = root != null && root.rect.width > 1f ? root.rect.width : 1280f;
            var parentH = root != null && root.rect.height > 1f ? root.rect.height : 720f;
            var w = Mathf.Clamp(canvas * 0.88f, 660f * S, 1180f * S);
            var h = Mathf.Clamp(parentH * 0.86f, 560f * S, 800f * S);
            var go = new GameObject("ResultPanel", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            resultPanel = go.GetComponent<RectTransform>();
            resultPanel.anchorMin = resultPanel.anchorMax = new Vector2(0.5f, 0.5f);
            resultPanel.pivot = new Vector2(0.5f, 0.5f);
            resultPanel.sizeDelta = new Vector2(w, h);
            go.GetComponent<Image>().color = PlateBack;
            RanPartyWindowParts.Outline(resultPanel, PlateEdge);

            var pad = 20f * S;
            var textW = w - pad * 2f;
            MakeText(resultPanel, "Title", new Vector2(pad, 8f * S), new Vector2(textW, HeaderH * S), 24, HeaderInk, TextAnchor.MiddleCenter, true).text = Tr.T("ผล School War");
            resultWinner = MakeText(resultPanel, "Winner", new Vector2(pad, 46f * S), new Vector2(textW, 36f * S), 28, Color.white, TextAnchor.MiddleCenter, true);
            // The winning school's logo sits at the panel's left edge.
            var logoS = 132f * S;
            // A 132 × S logo at the top-left. The personal reward text starts 12 × S to its right.
            resultLogo = RanSchoolLogo.Create(resultPanel, "WinnerLogo", new Vector2(pad, 10f * S), logoS);
            var mineX = pad + logoS + 12f * S; // text to the right of the mark
            var gap = 8f * S;
            float fw = 128f * S, fh = HeaderH * S, theadH = 28f * S;
            var sortY = 112f * S;
            // The two 128-wide sort buttons plus an 8 gap are right-aligned inside the padding.
            var sortX = w - pad - fw * 2f - gap;
            // The reward text fills the space between the logo and the sort buttons, but is never
            // narrower than 120 × S.
            resultMine = MakeText(resultPanel, "Mine", new Vector2(mineX, 46f * S + 40f * S), new Vector2(Mathf.Max(120f * S, sortX - 12f * S - mineX), 60f * S), BodyFont, Color.white, TextAnchor.UpperLeft, false);
            // Both sort keys: damage and kills.
            resultSortDamageLabel = MakeButton(resultPanel, "SortDamage", new Vector2(sortX, sortY), new Vector2(fw, fh), Tr.T("เรียงดาเมจ"), Ep1Theme.Raised, () =>
            {
                // Resetting the version forces RefreshResult to rebuild the rows in the new order.
                resultByKills = false;
                resultStatsVersion = -1;
                RefreshResult();
            });
            resultSortKillsLabel = MakeButton(resultPanel, "SortKills", new Vector2(sortX + fw + 8f * S, sortY), new Vector2(fw, fh), Tr.T("เรียงฆ่า"), Ep1Theme.Raised, () =>
            {
                resultByKills = true;
                resultStatsVersion = -1;
                RefreshResult();
            });
            var headTop = 152f * S;
            var headerH = theadH;

            var headGo = new GameObject("Head", typeof(RectTransform));
            headGo.transform.SetParent(resultPanel, false);
            var head = (RectTransform)headGo.transform;
            head.anchorMin = head.anchorMax = new Vector2(0f, 1f);
            head.pivot = new Vector2(0f, 1f);
            head.anchoredPosition = new Vector2(pad, -headTop);
            head.sizeDelta = new Vector2(w - pad * 2f, headerH);
            var hw = w - pad * 2f;
            var hpad = 8f * S;
            // Header cells use the same Col fractions as ResultRow, so the column starts line up
            // with the data.
            Cell(head, "h0", new Vector2(6f * S, 0f), new Vector2(Col[1] * hw, headerH), 17, HeaderInk, TextAnchor.MiddleLeft, true).text = Tr.Pick("อันดับ", "#");
            Cell(head, "h1", new Vector2(Col[1] * hw, 0f), new Vector2(Col[2] * hw - Col[1] * hw - hpad, headerH), 17, HeaderInk, TextAnchor.MiddleLeft, true).text = Tr.T("สถาบัน");
            Cell(head, "h2", new Vector2(Col[2] * hw, 0f), new Vector2(Col[3] * hw - Col[2] * hw - hpad, headerH), 17, HeaderInk, TextAnchor.MiddleLeft, true).text = Tr.T("ชื่อ");
            Cell(head, "h3", new Vector2(Col[3] * hw, 0f), new Vector2(Col[4] * hw - Col[3] * hw - hpad, headerH), 17, HeaderInk, TextAnchor.MiddleRight, true).text = Tr.T("ดาเมจ");
            Cell(head, "h4", new Vector2(Col[4] * hw, 0f), new Vector2(Col[5] * hw - Col[4] * hw - hpad, headerH), 17, HeaderInk, TextAnchor.MiddleRight, true).text = Tr.T("ฮีล");
            Cell(head, "h5", new Vector2(Col[5] * hw, 0f), new Vector2(Col[6] * hw - Col[5] * hw - hpad, headerH), 17, HeaderInk, TextAnchor.MiddleRight, true).text = Tr.Pick("ฆ่า", "K");
            Cell(head, "h6", new Vector2(Col[6] * hw, 0f), new Vector2(hw - Col[6] * hw - hpad, headerH), 17, HeaderInk, TextAnchor.MiddleRight, true).text = Tr.Pick("ตาย", "D");

            var rowsY = headTop + headerH + 4f * S;
            var viewGo = new GameObject("RowsView", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect));
            viewGo.transform.SetParent(resultPanel, false);
            var viewRT = (RectTransform)viewGo.transform;
            viewRT.anchorMin = viewRT.anchorMax = new Vector2(0f, 1f);
            viewRT.pivot = new Vector2(0f, 1f);
            viewRT.anchoredPosition = new Vector2(pad, -rowsY);
            // The scroll view fills the space from under the header down to a reserved strip of
            // QuitW × S. For example, h = 619.2 at S = 1 gives 619.2 − 152 − 28 − 4 − 84 = 351.2.
            viewRT.sizeDelta = new Vector2(w - pad * 2f, h - headTop - headerH - 4f * S - QuitW * S);
            var viewImage = viewGo.GetComponent<Image>();
            viewImage.color = new Color(1, 1, 1, 0.02f);
            viewImage.raycastTarget = true;
            viewGo.GetComponent<Mask>().showMaskGraphic = true;

            var rows = new GameObject("Rows", typeof(RectTransform));
            rows.transform.SetParent(viewGo.transform, false);
            resultRows = (RectTransform)rows.transform;
            resultRows.anchorMin = resultRows.anchorMax = new Vector2(0f, 1f);
            resultRows.pivot = new Vector2(0f, 1f);
            // Initial content height equals the view; RefreshResult resizes it to fit the rows.
            resultRows.sizeDelta = new Vector2(w - pad * 2f, viewRT.sizeDelta.y);
            resultScroll = viewGo.GetComponent<ScrollRect>();
            resultScroll.horizontal = false;
            resultScroll.vertical = true;
            resultScroll.movementType = ScrollRect.MovementType.Clamped;
            resultScroll.scrollSensitivity = FoldSize * S;
            resultScroll.viewport = viewRT;
            resultScroll.content = resultRows;

            var btnY = h - 74f * S;
            var btnW = 210f * S;
            // Countdown text to the left of the close button, rewritten every frame by LateUpdate.
            resultCountdown = MakeText(resultPanel, "Clock", new Vector2(pad, btnY), new Vector2(textW - btnW - 16f * S, 56f * S), 20, new Color(0.65f, 0.95f, 0.65f), TextAnchor.MiddleLeft, true);
            MakeButton(resultPanel, "Close", new Vector2(w - pad - btnW, btnY), new Vector2(btnW, 56f * S), Tr.T("ปิดหน้าต่าง"), new Color(0.35f, 0.3f, 0.3f), () => resultPanel.gameObject.SetActive(false));
            // Clicking the backdrop hides the dialog the same way the close button does. A later
            // Changed event in the Reward state shows it again.
            RanModalBackdrop.Attach(resultPanel, 0.55f, () => resultPanel.gameObject.SetActive(false));
        }

        /// <summary>
        /// Handler for ReadyOpened. It does nothing before the dialog is built.
        /// </summary>
        private void OpenJoinPanel()
        {
            if (joinPanel == null)
                return;
            joinPanel.SetAsLastSibling();
            joinPanel.gameObject.SetActive(true);
            RanAtlasWindow.ClaimWindowLayer(joinPanel.gameObject);
            RepaintJoin();
        }

        /// <summary>
        /// Fills the dialog from the client's current values, and only while the dialog is open.
        /// LateUpdate calls it every frame, so queue and join changes appear without an event.
        /// </summary>
        private void RepaintJoin()
        {
            if (joinPanel == null || !joinPanel.gameObject.activeSelf)
                return;
            var mine = Mathf.Clamp(GameSession.School, 0, 2);
            // An extra warning line is shown when the server's blocked school equals the player's
            // own school, clamped to 0..2.
            var blocked = RanCtfWarClient.BlockedSchool == mine
                ? Tr.T("\n<color=#ff8080>สถาบันของคุณชนะติดต่อกัน - รอบนี้สมัครไม่ได้ (กฎแชมป์ติดต่อ)</color>") : "";
            // Server settings of zero or less fall back to shown defaults: 45 for the duration,
            // 200 for the level and 100 for the per-school limit.
            joinInfo.text = Tr.T("ศึกยึดเครื่องควบคุม 3 จุดบนสมรภูมิ School War\n")
                          + Tr.F("เริ่มในอีก {0} นาที | ศึกยาว {1} นาที\n", RanCtfWarClient.ReadyRemainMinutes, RanCtfWarClient.ServerDurationMin > 0 ? RanCtfWarClient.ServerDurationMin : 45)
                          + Tr.F("เงื่อนไข: เลเวล {0} ขึ้นไป | สถาบันละไม่เกิน {1} คน\n", RanCtfWarClient.ServerLevel > 0 ? RanCtfWarClient.ServerLevel : 200, RanCtfWarClient.ServerMaxPerSchool > 0 ? RanCtfWarClient.ServerMaxPerSchool : 100)
                          + Tr.T("ผู้ชนะ: ยึดครบ 3 จุด หรือถือ 2 จุดขึ้นไปเมื่อหมดเวลา\n")
                          + Tr.T("รางวัล: ไอเทม + บัฟชัยชนะทั้งสถาบันถึงรอบถัดไป") + blocked;
            // The queue line is empty when not joined, shows plain confirmation when Queued is 0
            // or less, and otherwise shows the queue position.
            joinQueue.text = !RanCtfWarClient.Joined ? ""
                : (RanCtfWarClient.Queued <= 0 ? Tr.T("สมัครแล้ว - รอเข้าสนามเมื่อศึกเริ่ม")
                    : Tr.F("สมัครแล้ว - คิวลำดับที่ {0} (ที่จะว่างระหว่างศึก)", RanCtfWarClient.Queued));
            joinButtonLabel.text = RanCtfWarClient.Joined ? Tr.T("ยกเลิกการสมัคร") : Tr.T("สมัครเข้าร่วม");
        }

        /// <summary>
        /// Creates a button with a top-left anchor and returns its caption Text, so callers can
        /// relabel or recolour it later.
        /// </summary>
        private Text MakeButton(RectTransform parent, string name, Vector2 pos, Vector2 size, string caption, Color back, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // Callers pass y as a downward distance, so it is negated for the top-left anchor.
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;
            go.GetComponent<Image>().color = back;
            RanPartyWindowParts.Outline(rt, PlateEdge);
            go.GetComponent<Button>().onClick.AddListener(onClick);
            return MakeText(rt, "L", Vector2.zero, size, TitleFont, Color.white, TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// Standard label: anchored top-left with y counted downward. Text wraps horizontally and
        /// overflows vertically unless the caller truncates it. Rich text is on. It does not take
        /// raycasts, so clicks reach the button or image underneath. It has a dark one-pixel drop
        /// shadow.
        /// </summary>
        private Text MakeText(RectTransform parent, string name, Vector2 pos, Vector2 size, int fontSize, Color ink, TextAnchor align, bool bold)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(pos.x, -pos.y);
            rt.sizeDelta = size;
            var text = go.GetComponent<Text>();
            text.font = font;
            text.fontSize = fontSize;
            text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            text.alignment = align;
            text.color = ink;
            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return text;
        }

        /// <summary>
        /// Runs after Update every frame. The countdown uses scaled Time.time, unlike the unscaled
        /// poll, and rounds up. For example, 4.2 seconds left shows 5, and a passed deadline shows
        /// 0.
        /// </summary>
        private void LateUpdate()
        {
            if (resultPanel != null && resultPanel.gameObject.activeSelf && resultCountdown != null)
            {
                var remain = RanCtfWarClient.MyReward.ExitAtTime - Time.time;
                // An ExitAtTime of 0 or less shows a generic line instead of a number.
                resultCountdown.text = RanCtfWarClient.MyReward.ExitAtTime > 0f
                    ? Tr.F("ส่งกลับสถาบันใน {0} วินาที", Mathf.Max(0, Mathf.CeilToInt(remain)))
                    : Tr.T("กำลังจะถูกส่งกลับสถาบัน");
            }
            // The open join dialog is refreshed every frame and closes itself once the war state
            // returns to Stop.
            if (joinPanel != null && joinPanel.gameObject.activeSelf)
            {
                RepaintJoin();
                if (RanCtfWarClient.State == RanCtfWarClient.CtfState.Stop)
                    joinPanel.gameObject.SetActive(false);
            }
        }
    }
}
