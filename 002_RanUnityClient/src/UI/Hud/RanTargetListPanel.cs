/*
 * Shows a HUD panel that lists nearby targets on two tabs, attackable remote players and live
 * visible mobs, and passes a tapped row to the combat controller as the new target. Create builds
 * the panel once: tabs, a close button, a clipped scroll viewport and an empty-list label. It also
 * sets the static Instance. Every half second of unscaled time, Update calls Refresh, which
 * gathers both lists, grows a pool of rows as needed, fills the rows for the selected tab and
 * resizes the panel. Between refreshes, only the selection highlight is checked, and it is
 * repainted only when the controller's target changed. Board textures and mob face sprites are
 * cached in static collections that every instance shares.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.UI;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanTargetListPanel : MonoBehaviour
    {
        /// <summary>
        /// Panel, row, tab and bar colours; several are theme colours with the alpha replaced.
        /// </summary>
        static readonly Color PanelBack = Ep1Theme.A(Ep1Theme.Deep, 0.72f);
        static readonly Color RowBack = Ep1Theme.A(Ep1Theme.Panel, 0.82f);
        static readonly Color RowSelected = new Color(0.42f, 0.30f, 0.06f, 0.92f);
        static readonly Color Accent = new Color(1f, 0.80f, 0.20f);
        static readonly Color TabOn = new Color(0.55f, 0.40f, 0.10f, 0.95f);
        static readonly Color TabOff = Ep1Theme.A(Ep1Theme.Panel, 0.90f);
        static readonly Color TextOn = Ep1Theme.Light;
        static readonly Color TextOff = Ep1Theme.Muted;
        static readonly Color Alert = new Color(1f, 0.45f, 0.40f);
        static readonly Color BarBack = Ep1Theme.A(Ep1Theme.Deep, 0.95f);
        static readonly Color HpCol = new Color(0.86f, 0.12f, 0.12f);
        static readonly Color MobName = new Color(0.95f, 0.95f, 0.97f);
        static readonly Color Muted = new Color(0.60f, 0.62f, 0.66f);

        // Board art stem per class group, as named under UI/CharacterCreation.
        static readonly string[] BoardStem =
            { "fight", "arms", "archer", "spirit", "extreme", "scientist", "assassin", "tricker", "etc", "drama" };
        // Top-centre crop of the board art, where the face is.
        static readonly Rect FaceUv = new Rect(0.20f, 0.70f, 0.60f, 0.30f);

        /// <summary>
        /// Board textures keyed by resource path; a failed load is stored as null too, so the
        /// lookup in BoardFor returns null without calling Resources.Load again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> boards = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Loaded mob face sprites keyed by crow id.
        /// </summary>
        static readonly Dictionary<int, Sprite> mobFaces = new Dictionary<int, Sprite>();
        /// <summary>
        /// Crow ids whose portrait came back null while not loading; MobFace skips these for good.
        /// </summary>
        static readonly HashSet<int> mobNoFace = new HashSet<int>();

        /// <summary>
        /// Layout sizes in design points; code turns them into real sizes by passing them through
        /// S, which multiplies by the HUD scale.
        /// </summary>
        static class Design
        {
            public const float Width = 300f;
            public const float Pad = 4f;
            public const float HeaderH = 40f;
            public const float CloseW = 36f;
            public const float RowH = 46f;
            public const float RowGap = 3f;
            public const float Portrait = 40f;
            public const float NameH = 24f;
            public const float BarH = 8f;
            public const float LevelW = 64f;
            public const int MaxVisiblePc = 8;
            public const int MaxVisibleTouch = 6;
            public const float ClearDockX = 20f;
            public const int NameFont = 16;
            public const int SmallFont = 15;
        }
        /// <summary>
        /// One pooled list row and its widgets. Id 0 marks an unused row, and Id together with
        /// IsPlayer is matched against the combat selection.
        /// </summary>
        sealed class Row
        {
            public GameObject Root;
            public Image Back;
            public Image Strip;
            public Image FaceBack;
            public RawImage Face;
            public Text Initial;
            public Text Name;
            public Text Level;
            public RectTransform HpFill;
            public int Id;
            public bool IsPlayer;
        }

        /// <summary>
        /// Set by Create and cleared in OnDestroy only while it still points at the destroyed
        /// panel, so a newer panel keeps its slot.
        /// </summary>
        public static RanTargetListPanel Instance { get; private set; }

        /// <summary>
        /// Seconds between full refreshes, measured in unscaled time so the list still updates
        /// while the game's time scale is zero.
        /// </summary>
        const float RefreshEvery = 0.5f;

        // Selected tab, remembered across sessions.
        const string TabKey = "Ran_TargetList_Tab";
        /// <summary>
        /// Any stored value other than Mob reads back as Player, so a stray stored 5 selects the
        /// Player tab; the setter saves prefs at once.
        /// </summary>
        int Tab
        {
            get { return PlayerPrefs.GetInt(TabKey, (int)TargetListTab.Player) == (int)TargetListTab.Mob ? (int)TargetListTab.Mob : (int)TargetListTab.Player; }
            set { PlayerPrefs.SetInt(TabKey, value); PlayerPrefs.Save(); }
        }

        // Tab is 0 Player / 1 Mob.
        RectTransform root;
        RectTransform viewport;
        RectTransform content;
        ScrollRect scroll;
        Image tabPlayerBack, tabMobBack;
        Text tabPlayerText, tabMobText;
        Text emptyText;
        Font font;
        float scale = 1f;
        /// <summary>
        /// Unscaled time of the next full refresh; OnEnable zeroes it so a freshly shown panel
        /// refreshes on its first Update.
        /// </summary>
        float nextRefresh;
        /// <summary>
        /// Row count that the current panel and content sizes were computed for; Refresh resizes
        /// only when this changes.
        /// </summary>
        int shownCount;
        /// <summary>
        /// Target last painted as lit; int.MinValue differs from any real id, so the first unforced
        /// paint still runs.
        /// </summary>
        int litId = int.MinValue;
        bool litIsPlayer;
        /// <summary>
        /// Row pool; Refresh only adds to it and hides rows beyond the current count instead of
        /// destroying them.
        /// </summary>
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Players kept with their squared flat distance so the list can be sorted nearest first.
        /// </summary>
        readonly List<(RemotePlayer actor, float distSq)> players = new List<(RemotePlayer, float)>();
        readonly List<WorldNet.MobListEntry> mobs = new List<WorldNet.MobListEntry>();

        // ---- construction ------------------------------------------------------------------

        // `parent` is a full-screen canvas. No baked layout position — everything lands through
        // RanHudLayout.
        public static RanTargetListPanel Create(RectTransform parent, float hudScale)
        {
            var go = new GameObject("RanTargetListPanel",
                typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            // Starts hidden; SetShown opens it.
            go.SetActive(false);
            // The GameObject is inactive here, so OnEnable first runs when SetShown(true)
            // activates it.
            var panel = go.AddComponent<RanTargetListPanel>();
            panel.scale = hudScale;
            // Build must run before Instance is published, since Refresh and PaintTabs rely on the
            // fields it sets.
            panel.Build((RectTransform)go.transform);
            Instance = panel;
            return panel;
        }

        public void SetShown(bool on)
        {
            // The root null check covers calls made before Build has run; the panel is toggled
            // only when its state differs from the request.
            if (root != null && root.gameObject.activeSelf != on) root.gameObject.SetActive(on);
        }

        float S(float v) { return v * scale; }

        /// <summary>
        /// Lays out the whole panel in design points and converts each size through S. The font is
        /// set first because MakeText reads it.
        /// </summary>
        void Build(RectTransform rt)
        {
            root = rt;
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            // Anchors and pivots on the quest tracker's layout slot, shifted right by ClearDockX
            // and scaled as a whole.
            var at = RanHudLayout.AnchorOf("questTracker");
            rt.anchorMin = rt.anchorMax = at;
            rt.pivot = at;
            rt.anchoredPosition = (RanHudLayout.Pos("questTracker") + new Vector2(Design.ClearDockX, 0)) * scale;
            // Starts one row high; Refresh grows it once targets appear.
            rt.sizeDelta = new Vector2(S(Design.Width), S(PanelHeight(1)));

            var back = GetComponent<Image>();
            back.color = PanelBack;
            back.raycastTarget = true;

            // Tab header: two tabs side by side, leaving room for the close button.
            float half = (Design.Width - 2 * Design.Pad - Design.CloseW - 8f) / 2f;
            // With the design values, each tab is (300 − 8 − 36 − 8) / 2 = 124 wide. The second
            // tab starts at 4 + 124 + 4 = 132 and ends at 256, leaving a gap before the close box
            // at 300 − 4 − 36 = 260.
            tabPlayerBack = MakeTab(Tr.T("ตัวละคร"), Design.Pad, half, (int)TargetListTab.Player, out tabPlayerText);
            tabMobBack = MakeTab(Tr.T("มอนสเตอร์"), Design.Pad + half + 4f, half, (int)TargetListTab.Mob, out tabMobText);

            // Close button on the tab bar, top right. Goes through the dock when there is one.
            var close = MakeBox(rt, "Close", new Vector2(Design.Width - Design.Pad - Design.CloseW, Design.Pad), new Vector2(Design.CloseW, Design.HeaderH), TabOff);
            close.raycastTarget = true;
            var closeLabel = MakeText((RectTransform)close.transform, "X", "X", Design.SmallFont + 1, TextAnchor.MiddleCenter, TextOff);
            Stretch(closeLabel.rectTransform, 0f);
            var closeBtn = close.gameObject.AddComponent<Button>();
            closeBtn.transition = Selectable.Transition.None;
            // With a panel dock present, closing folds the dock instead of hiding this panel
            // directly.
            closeBtn.onClick.AddListener(() => { if (RanHudPanelDock.Instance != null) RanHudPanelDock.Instance.SetMode(RanHudPanelDock.ModeFolded); else SetShown(false); });

            // The rows, clipped.
            var vp = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            vp.transform.SetParent(rt, false);
            viewport = (RectTransform)vp.transform;
            viewport.anchorMin = new Vector2(0, 0);
            viewport.anchorMax = new Vector2(1, 1);
            viewport.pivot = new Vector2(0, 1);
            viewport.offsetMin = new Vector2(S(Design.Pad), S(Design.Pad));
            // The top offset of 4 + 40 + 4 = 48 points puts the rows below the tab bar.
            viewport.offsetMax = new Vector2(-S(Design.Pad), -S(Design.Pad + Design.HeaderH + Design.Pad));
            var vpImg = vp.GetComponent<Image>();
            // Transparent but still a raycast target, so drags over gaps between rows reach the
            // ScrollRect on the panel root.
            vpImg.color = new Color(0, 0, 0, 0);
            vpImg.raycastTarget = true;

            var ct = new GameObject("Content", typeof(RectTransform));
            ct.transform.SetParent(viewport, false);
            content = (RectTransform)ct.transform;
            // Content hangs from the viewport's top edge and takes its width; Refresh sets its
            // height from the row count.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0, 1);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0, S(Design.RowH));

            scroll = gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Half a row per wheel click.
            scroll.scrollSensitivity = S(Design.RowH / 2);

            // The empty label takes the first row's slot and is shown by Refresh when the current
            // tab has no entries.
            emptyText = MakeText(viewport, "Empty", Tr.T("ไม่มีเป้าหมาย"), Design.NameFont, TextAnchor.MiddleCenter, Muted);
            var ert = emptyText.rectTransform;
            ert.anchorMin = new Vector2(0, 1);
            ert.anchorMax = new Vector2(1, 1);
            ert.pivot = new Vector2(0.5f, 1);
            ert.anchoredPosition = Vector2.zero;
            ert.sizeDelta = new Vector2(0, S(Design.RowH));

            // The tab objects exist by now; with zero counts the tabs show their plain captions.
            PaintTabs(0, 0);
        }

        // Header plus the given number of rows.
        static float PanelHeight(int visibleRows)
        {
            // Example: one row gives 4 + 40 + 4 + 49 − 3 + 4 = 98, and eight rows give 48 + 392 −
            // 3 + 4 = 441. The gap after the last row is taken back off.
            return Design.Pad + Design.HeaderH + Design.Pad + visibleRows * (Design.RowH + Design.RowGap) - Design.RowGap + Design.Pad;
        }

        Image MakeTab(string caption, float x, float w, int tab, out Text label)
        {
            var box = MakeBox(root, "Tab" + tab, new Vector2(x, Design.Pad), new Vector2(w, Design.HeaderH), TabOff);
            box.raycastTarget = true;
            label = MakeText((RectTransform)box.transform, "Label", caption, Design.NameFont, TextAnchor.MiddleCenter, TextOff);
            Stretch(label.rectTransform, 2f);
            var btn = box.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // The lambda captures this tab's number. A click on the active tab does nothing;
            // otherwise it stores the tab, scrolls back to the top and refreshes at once instead
            // of waiting for the timer.
            btn.onClick.AddListener(() =>
            {
                if (Tab == tab) return;
                Tab = tab;
                content.anchoredPosition = Vector2.zero;
                Refresh();
            });
            return box;
        }

        /// <summary>
        /// Places a box by its top-left corner in design points, with y measured downward and
        /// therefore negated. Hit testing is off by default, and callers turn it on for clickable
        /// boxes.
        /// </summary>
        Image MakeBox(RectTransform parent, string name, Vector2 topLeft, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(S(topLeft.x), -S(topLeft.y));
            rt.sizeDelta = new Vector2(S(size.x), S(size.y));
            var img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Builds a shadowed label with hit testing off, so taps pass to the enclosing button.
        /// </summary>
        Text MakeText(RectTransform parent, string name, string text, int size, TextAnchor align, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = RanUiTheme.Font(size);
            t.alignment = align;
            t.color = color;
            t.text = text;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, 0.8f);
            sh.effectDistance = new Vector2(1, -1);
            return t;
        }

        // Full-rectangle, with a horizontal inset.
        void Stretch(RectTransform rt, float inset)
        {
            // Stretches the rect to fill its parent, shrinking it only left and right by the
            // scaled inset.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(S(inset), 0);
            rt.offsetMax = new Vector2(-S(inset), 0);
        }

        // ---- rows ------------------------------------------------------------------------

        Row MakeRow(int i)
        {
            // Each new row is built at position zero; Refresh moves it into its slot on every
            // pass.
            var row = new Row();
            // Example: the row is 300 − 2 × 4 = 292 wide.
            float rowW = Design.Width - 2 * Design.Pad;
            var box = MakeBox(content, "Row" + i, Vector2.zero, new Vector2(rowW, Design.RowH), RowBack);
            row.Back = box;
            row.Root = box.gameObject;
            box.raycastTarget = true;
            var rt = (RectTransform)row.Root.transform;

            // A 4-point accent strip on the left edge, enabled only on the selected row.
            row.Strip = MakeBox(rt, "Lit", Vector2.zero, new Vector2(4, Design.RowH), Accent);
            row.Strip.enabled = false;

            // Face plate with the face inside it, 40pt at the row's 6pt inset.
            float faceTop = 3f;
            // A 40-point plate at top 3 centres vertically in the 46-point row (3 + 40 + 3); the
            // face inside is inset 2 points per side.
            row.FaceBack = MakeBox(rt, "FaceBack", new Vector2(6, faceTop), new Vector2(Design.Portrait, Design.Portrait), Muted);
            var faceGo = new GameObject("Face", typeof(RectTransform), typeof(RawImage));
            faceGo.transform.SetParent(row.FaceBack.transform, false);
            var fr = (RectTransform)faceGo.transform;
            fr.anchorMin = Vector2.zero;
            fr.anchorMax = Vector2.one;
            fr.offsetMin = new Vector2(S(2), S(2));
            fr.offsetMax = new Vector2(-S(2), -S(2));
            row.Face = faceGo.GetComponent<RawImage>();
            row.Face.raycastTarget = false;
            // The initial letter is drawn over the plate whenever there is no face texture.
            row.Initial = MakeText((RectTransform)row.FaceBack.transform, "Initial", "", Design.NameFont - 1, TextAnchor.MiddleCenter, Color.white);
            row.Initial.fontStyle = FontStyle.Bold;
            Stretch(row.Initial.rectTransform, 0f);

            // Example: the name starts at 52 (6 + 40 + 6) and nameW is 292 − 52 − 6 = 234. The
            // name gets 170 of that, and the level box runs from 222 to 286.
            float nameX = 52f;
            float nameW = rowW - nameX - 6;
            row.Name = MakeText(rt, "Name", "", Design.NameFont, TextAnchor.MiddleLeft, MobName);
            row.Name.horizontalOverflow = HorizontalWrapMode.Overflow;
            var nr = row.Name.rectTransform;
            nr.pivot = nr.anchorMin = nr.anchorMax = new Vector2(0, 1);
            nr.anchoredPosition = new Vector2(S(nameX), -S(2));
            nr.sizeDelta = new Vector2(S(nameW - 64), S(24)); // leave room for the level on the right

            row.Level = MakeText(rt, "Level", "", Design.NameFont - 1, TextAnchor.MiddleRight, TextOff);
            var lr = row.Level.rectTransform;
            lr.pivot = lr.anchorMin = lr.anchorMax = new Vector2(0, 1);
            lr.anchoredPosition = new Vector2(S(nameX + nameW - 64), -S(2));
            lr.sizeDelta = new Vector2(S(64), S(24));

            // HP bar, red fill, at top 30.
            var track = MakeBox(rt, "HpTrack", new Vector2(nameX, 30), new Vector2(nameW, Design.BarH), BarBack);
            // The fill stretches over the track, and SetHp narrows it by moving its right anchor
            // to the HP fraction.
            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(track.transform, false);
            row.HpFill = (RectTransform)fillGo.transform;
            row.HpFill.anchorMin = Vector2.zero;
            row.HpFill.anchorMax = Vector2.one;
            row.HpFill.offsetMin = row.HpFill.offsetMax = Vector2.zero;
            var hp = fillGo.GetComponent<Image>();
            hp.color = HpCol;
            hp.raycastTarget = false;

            var btn = row.Root.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // The listener captures the row object, so a tap reads whatever Id the pooled row
            // holds at that moment.
            btn.onClick.AddListener(() => OnRowTapped(row));
            return row;
        }

        // ---- timing ------------------------------------------------------------------------

        void OnEnable() { nextRefresh = 0f; }
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Off-cycle frames only check whether the combat target changed; the full rebuild runs at
        /// most every RefreshEvery seconds.
        /// </summary>
        void Update()
        {
            if (Time.unscaledTime < nextRefresh) { PaintSelection(false); return; }
            nextRefresh = Time.unscaledTime + RefreshEvery;
            Refresh();
        }

        // ---- taps ------------------------------------------------------------------------

        // Tap a row to target it.
        void OnRowTapped(Row row)
        {
            var combat = CombatController.Instance;
            // Id 0 belongs to a hidden row with no target, so the tap is ignored.
            if (combat == null || row.Id == 0) return;
            if (row.IsPlayer) combat.SelectPlayerTarget(row.Id);
            else combat.SelectTarget(row.Id);
            // Repaints the highlight at once rather than on the next Update.
            PaintSelection(true);
        }

        // ---- data --------------------------------------------------------------------------

        void Refresh()
        {
            // Rebuilds both lists, fills the rows for the active tab and resizes. Without a local
            // player both lists stay empty and the empty label shows.
            var combat = CombatController.Instance;
            var local = PlayerMovement.LocalPlayer;
            var cam = Camera.main;
            players.Clear();
            mobs.Clear();
            if (local != null)
            {
                var from = local.transform.position;
                // The scan radius is the controller's cycle range, or 150 when no combat
                // controller exists.
                float range = combat != null ? combat.CycleRange : 150f;
                CollectPlayers(from, range, cam);
                if (WorldNet.Instance != null)
                    // Visible enemies only.
                    WorldNet.Instance.CollectAliveMobsSorted(from, range, true, mobs);
            }

            int tab = Tab;
            // Both tab counts are painted even though only one tab's rows are filled.
            PaintTabs(players.Count, mobs.Count);

            int shown = tab == (int)TargetListTab.Player ? players.Count : mobs.Count;
            while (rows.Count < shown) rows.Add(MakeRow(rows.Count));

            // Across all rows of one refresh, at most one mob portrait not yet cached is
            // requested.
            int faceBudget = 1;
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                bool on = i < shown;
                if (row.Root.activeSelf != on) row.Root.SetActive(on);
                // Hidden rows get Id 0 so taps and PaintSelection skip them.
                if (!on) { row.Id = 0; continue; }
                ((RectTransform)row.Root.transform).anchoredPosition = new Vector2(0, -S(i * (Design.RowH + Design.RowGap)));
                // Row i shows list entry i; the loop runs only while i < shown, so the index stays
                // within the active list.
                if (tab == (int)TargetListTab.Player) FillPlayer(row, players[i].actor);
                else FillMob(row, mobs[i], ref faceBudget);
            }

            emptyText.gameObject.SetActive(shown == 0);
            // Resizing only on a count change avoids touching the layout every refresh.
            if (shown != shownCount)
            {
                shownCount = shown;
                int cap = RanPcSkillBar.UsesPcLayout ? Design.MaxVisiblePc : Design.MaxVisibleTouch;
                // Example: 12 targets on the PC layout clamp to 8 visible rows, so the panel is
                // 441 high and the content is 12 × 49 − 3 = 585 tall and scrolls. With 0 targets
                // the sizes stay at one row.
                int visible = Mathf.Clamp(shown, 1, cap);
                root.sizeDelta = new Vector2(S(Design.Width), S(PanelHeight(visible)));
                content.sizeDelta = new Vector2(0, S(Mathf.Max(1, shown) * (Design.RowH + Design.RowGap) - Design.RowGap));
            }
            // Forced because rows may now hold different targets than at the last paint.
            PaintSelection(true);
        }

        /// <summary>
        /// Keeps remote players that are active, attackable, not down and not at zero reported HP.
        /// Each must also be in front of the camera and inside the viewport, and within range on
        /// the flat plane, since height is ignored. The result is sorted nearest first.
        /// </summary>
        void CollectPlayers(Vector3 from, float range, Camera cam)
        {
            var remotes = RemotePlayerManager.Instance;
            if (remotes == null) return;
            float r2 = range * range;
            foreach (var kv in remotes.All)
            {
                var rp = kv.Value;
                if (rp == null || !rp.gameObject.activeInHierarchy) continue;
                if (!RanPvpClient.CanAttack(rp)) continue;     // the panel is an enemy list
                if (rp.IsDown) continue;
                var hp = RanPvpClient.RemoteHpOf(rp.ChaNum);
                if (hp.HasValue && hp.Value.hp <= 0) continue;
                var pos = rp.transform.position;
                if (cam != null)
                {
                    var vp = cam.WorldToViewportPoint(pos);
                    // A z of 0 or less means the point is behind the camera; x or y outside 0 to 1
                    // means it is off screen.
                    if (vp.z <= 0 || vp.x < 0 || vp.x > 1 || vp.y < 0 || vp.y > 1) continue;
                }
                var d = pos - from; d.y = 0; float d2 = d.sqrMagnitude;
                if (d2 > r2) continue;
                players.Add((rp, d2));
            }
            players.Sort((a, b) => a.distSq.CompareTo(b.distSq));
        }

        void FillPlayer(Row row, RemotePlayer rp)
        {
            // Player rows carry the character number as Id and are told apart from mobs by
            // IsPlayer.
            row.Id = rp.ChaNum;
            row.IsPlayer = true;
            var c = RanCtfWarClient.SchoolColorOf(rp.School);
            row.Name.text = rp.DisplayName ?? "?";
            row.Name.color = c;
            row.Level.text = rp.Level > 0 ? "Lv." + rp.Level : "";

            var hp = RanPvpClient.RemoteHpOf(rp.ChaNum);
            // PvP-reported HP comes first. Next is the player's own Hp and MaxHp when MaxHp is
            // positive. Otherwise cur and max are both 1, which draws a full bar.
            int cur = hp != null ? hp.Value.hp : (rp.MaxHp > 0 ? rp.Hp : 1);
            int max = hp != null ? hp.Value.max : (rp.MaxHp > 0 ? rp.MaxHp : 1);
            SetHp(row, cur, max);

            // Name text and face plate both take the school colour.
            row.FaceBack.color = c;
            int cls = rp.Appearance.ClassIndex;
            var tex = BoardFor(cls, rp.Sex);
            row.Face.texture = tex;
            row.Face.uvRect = FaceUv;
            row.Face.enabled = tex != null;
            // When no board art exists for the class group, the class abbreviation is shown
            // instead.
            row.Initial.text = tex != null ? "" : RanCharClassWord.Abbrev(cls);
        }

        void FillMob(Row row, WorldNet.MobListEntry e, ref int faceBudget)
        {
            // Mob rows use GaeaId as Id, which the combat controller's target id is compared
            // against.
            row.Id = e.GaeaId;
            row.IsPlayer = false;
            string name = string.IsNullOrEmpty(e.Name) ? "?" : e.Name;
            row.Name.text = name;
            row.Name.color = MobName;
            row.Level.text = e.Level > 0 ? "Lv." + e.Level : "";
            SetHp(row, e.Hp, e.MaxHp);

            row.FaceBack.color = Muted;
            var sprite = MobFace(e.CrowId, ref faceBudget);
            if (sprite != null)
            {
                var tex = sprite.texture;
                var r = sprite.textureRect;
                row.Face.texture = tex;
                // Turns the sprite's pixel rect into normalised UVs, so an atlas sprite shows only
                // its region. Example: a 64×64 sprite at (128, 0) in a 256×256 texture gives (0.5,
                // 0, 0.25, 0.25).
                row.Face.uvRect = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
                row.Face.enabled = true;
                row.Initial.text = "";
            }
            else
            {
                row.Face.texture = null;
                row.Face.enabled = false;
                // The name cannot be empty here because of the "?" fallback, so name[0] exists.
                row.Initial.text = char.IsLetterOrDigit(name[0]) ? name.Substring(0, 1) : "?";
            }
        }

        static void SetHp(Row row, int hp, int max)
        {
            // Example: 30 of 120 HP fills 0.25. HP above max clamps to 1, and a max of 0 or less
            // gives an empty bar.
            float f = max > 0 ? Mathf.Clamp01((float)hp / max) : 0f;
            row.HpFill.anchorMax = new Vector2(f, 1);
        }

        static Texture2D BoardFor(int classIndex, int sex)
        {
            // Group indexes outside BoardStem give null and no load is tried. A sex of 0 picks the
            // "m" art and any other value "w".
            int group = RanCharClassWord.GroupIndex(classIndex);
            if (group < 0 || group >= BoardStem.Length) return null;
            string path = "UI/CharacterCreation/" + (sex == 0 ? "m" : "w") + "_" + BoardStem[group] + "_board";
            if (!boards.TryGetValue(path, out var tex))
            {
                tex = Resources.Load<Texture2D>(path);
                boards[path] = tex;
            }
            return tex;
        }

        // At most one uncached portrait request per refresh. A miss that is not still loading is
        // remembered so it is not asked for again.
        static Sprite MobFace(int crowId, ref int budget)
        {
            // Cached sprites come first, then known misses. The budget is spent only when a new
            // request is made.
            if (mobFaces.TryGetValue(crowId, out var cached)) return cached;
            if (mobNoFace.Contains(crowId) || budget <= 0) return null;
            budget--;
            // A null while the portrait is still loading is not recorded, so a later refresh with
            // budget left asks again.
            var sprite = RanMobPortrait.ForCrow(crowId);
            if (sprite != null) mobFaces[crowId] = sprite;
            else if (!RanMobPortrait.IsLoading(crowId)) mobNoFace.Add(crowId);
            return sprite;
        }

        void PaintTabs(int playerCount, int mobCount)
        {
            int tab = Tab;
            tabPlayerBack.color = tab == (int)TargetListTab.Player ? TabOn : TabOff;
            tabMobBack.color = tab == (int)TargetListTab.Mob ? TabOn : TabOff;
            tabPlayerText.text = playerCount > 0 ? Tr.F("ตัวละคร ({0})", playerCount) : Tr.T("ตัวละคร");
            tabMobText.text = mobCount > 0 ? Tr.F("มอนสเตอร์ ({0})", mobCount) : Tr.T("มอนสเตอร์");
            // An inactive player tab turns the alert colour while players are listed; the mob tab
            // has no such state.
            tabPlayerText.color = tab == (int)TargetListTab.Player ? TextOn : (playerCount > 0 ? Alert : TextOff);
            tabMobText.color = tab == (int)TargetListTab.Mob ? TextOn : TextOff;
        }

        // The lit row is whoever the combat controller has selected.
        void PaintSelection(bool force)
        {
            // Lights the row whose Id and kind match the controller's target. Both checks are
            // needed, because a player Id and a mob Id can be the same number. Without force it
            // returns early when the target is unchanged.
            var combat = CombatController.Instance;
            int id = combat != null ? combat.TargetGaeaId : 0;
            bool isPlayer = combat != null && combat.TargetIsPlayer;
            if (!force && id == litId && isPlayer == litIsPlayer) return;
            litId = id;
            litIsPlayer = isPlayer;
            foreach (var row in rows)
            {
                bool on = row.Id != 0 && row.Id == id && row.IsPlayer == isPlayer;
                row.Back.color = on ? RowSelected : RowBack;
                row.Strip.enabled = on;
            }
        }
    }
}
