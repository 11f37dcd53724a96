/*
 * Builds and drives the bot settings window: a behaviour panel on the left, a target panel on the
 * right, and a START/STOP bar along the bottom. Every checkbox and slider writes straight into
 * RanBotSettings, saves, and then rebuilds the panel it affects, so the rows always show the
 * stored flags. Opening the window syncs the settings before rebuilding, and the run bar starts or
 * stops RanAutoBot and the range ring. Update polls the visible mob names once a second and
 * rebuilds only the right panel when that list changes, but never while the panel is being dragged
 * or flung.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// RanBot window: top-DOWN launcher chrome, dark runstone header, AUTO
    /// tabs for the settings dialogs, pill START, dark runstone pads.
    /// </summary>
    public sealed class RanBotWindow : RanAtlasWindow
    {
        /// <summary>
        /// Scroll contents created in BuildContent. Each rebuild destroys and repopulates their
        /// children, and until BuildContent has run they stay null, which is what the rebuild
        /// guards check for.
        /// </summary>
        private RectTransform leftContent;
        private RectTransform rightContent;
        /// <summary>
        /// Only Update reads these two, to hold back the periodic mob-list refresh while the right
        /// panel is touched or still scrolling.
        /// </summary>
        private ScrollRect rightScroll;
        private RanScrollHeld rightHeld;
        private Text runLabel;
        private Image runFace;
        /// <summary>
        /// Mirrors, in order, the mob names that RebuildRight last turned into rows. Update
        /// compares against it to decide whether a rebuild is needed.
        /// </summary>
        private readonly List<string> listed = new List<string>();
        /// <summary>
        /// Time.time before which Update skips the next mob scan.
        /// </summary>
        private float nextMobScan;

        // 560 x 330 dark runstone dialog, Top-DOWN launcher chrome.
        private const float ClientW = 560f;
        private const float ClientH = 330f;
        private const float Pad = 10f;
        private const float Gap = 10f;
        private const float RunH = 46f;
        private const float RowH = 42f;
        private const float RowGap = 5f;
        private const float PanelY = 10f;
        private const float PanelH = 254f;
        /// <summary>
        /// Panels span y 10 to 264 (PanelY + PanelH), which leaves 10 units above the run bar at
        /// 274. Across, the left panel covers 10 to 310 and the right 320 to 550, so with the
        /// 10-unit pad they fill the 560 width.
        /// </summary>
        private const float RunY = ClientH - 10f - RunH;     // 274
        private const float LeftW = 300f;
        private const float RightW = 230f;

        protected override string Title { get { return RanBotJade.Title; } }
        protected override Vector2 ClientSize { get { return RanBotJade.ClientSize; } }
        protected override float HeightFraction { get { return 0.86f; } }
        protected override bool JadeChrome { get { return false; } }
        /// <summary>
        /// The tab strip reuses the run bar height, 46 units.
        /// </summary>
        protected override float ChromeTabsHeight { get { return RunH; } }
        protected override void BuildChromeTabs(RectTransform strip)
        {
            // The last argument is the index of the tab drawn as selected.
            RanBotJade.Tabs(strip, Font, Scale, 0); // BEHAVIOR selected
        }

        protected override void BuildContent()
        {
            // Created before every other child so the later panels and the bar draw over it, since
            // later UI siblings render on top.
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0f, 0f, ClientSize.x, ClientSize.y),
                Scale, RanBotWidgets.Ground, true);

            BuildRunBar();

            // The left panel's scroll parts are discarded because only the right panel is
            // refreshed automatically.
            leftContent = RanBotWidgets.ScrollPanel(Body, Font, new Vector4(Pad, PanelY, LeftW, PanelH),
                Scale, Tr.T("พฤติกรรม"), out _, out _);
            rightContent = RanBotWidgets.ScrollPanel(Body, Font,
                new Vector4(Pad + LeftW + Gap, PanelY, RightW, PanelH),
                Scale, Tr.T("เป้าหมาย"), out rightScroll, out rightHeld);

            // Runs only once both content rects exist; before that, each half of Rebuild returns
            // early.
            Rebuild();
        }

        public override void Show()
        {
            base.Show();
            // Sync runs before Rebuild so the rows read current values rather than those from the
            // last time the window was open.
            RanBotSettings.Sync(); // pick up flags edited while closed
            Rebuild();
            PaintRunBar();
            // The ring is shown only when a radius applies; whole-map mode has nothing to draw.
            if (!RanBotSettings.WholeMap)
            {
                RanBotRangeVisualizer.Instance?.Show(RanBotSettings.Range, -1f);
            }
        }

        public override void Hide()
        {
            base.Hide();
            // Unlike the whole-map toggle, which calls Hide outright, closing leaves the decision
            // to the visualizer's own running check.
            RanBotRangeVisualizer.Instance?.HideIfNotRunning();
        }

        private void BuildRunBar()
        {
            // Pill START/STOP. The widget returns its parts, so repaint
            // has no child-order knowledge.
            RanHudButton run = RanBotWidgets.Button(Body, Font, new Vector4(Pad, RunY, ClientW - 2f * Pad, RunH),
                Scale, "START", RanBotJade.Primary, () =>
            {
                // Running is flipped first, so PaintRunBar and the branch below both see the new
                // state.
                RanBotSettings.Running = !RanBotSettings.Running;
                PaintRunBar();
                if (RanBotSettings.Running)
                {
                    RanAutoBot.Instance?.Begin();
                    if (!RanBotSettings.WholeMap)
                    {
                        RanBotRangeVisualizer.Instance?.Show(RanBotSettings.Range, 4f);
                    }
                }
                else
                {
                    RanAutoBot.Instance?.Stop();
                    RanBotRangeVisualizer.Instance?.HideIfNotRunning();
                }
                // Repaints the mobile HUD's auto indicator after the state change, then calls
                // Touch on the settings.
                RanHudMobile.Instance?.PaintAuto();
                RanBotSettings.Touch();
            });
            // The button's parts are kept so PaintRunBar can restyle them without walking the
            // child order.
            runFace = run.Face;
            runLabel = run.Label;
            PaintRunBar();
        }

        private void PaintRunBar()
        {
            // Returns quietly if BuildRunBar has not stored the parts yet.
            if (runFace == null || runLabel == null)
            {
                return;
            }
            bool running = RanBotSettings.Running;
            runLabel.text = running ? Tr.Pick("หยุดล่า", "Stop") : Tr.Pick("เริ่มล่า", "Start");
            // When Copper reports true for the face, the theme skins it (Danger while running,
            // Primary when idle). Otherwise flat RanBotJade colours are used, with HeaderBg while
            // running.
            if (RanBotWidgets.Copper(runFace.transform))
            {
                Ep1Theme.Kind kind = running ? Ep1Theme.Kind.Danger : Ep1Theme.Kind.Primary;
                Ep1Theme.SkinButton(runFace, kind);
                runLabel.color = Ep1Theme.Ink(kind);
            }
            else
            {
                runFace.color = running ? RanBotJade.HeaderBg : RanBotJade.Primary;
                runLabel.color = RanBotJade.PrimaryInk;
            }
            // The size scales with the window but has a floor: at Scale 0.6, 15 × 0.6 rounds to 9,
            // and MinFont applies if it is larger.
            runLabel.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(15f * Scale));
        }

        /// <summary>Rebuilds both panel contents (settings + mob list).</summary>
        public void Rebuild()
        {
            RebuildLeft();
            RebuildRight();
        }

        private void RebuildLeft()
        {
            if (leftContent == null)
            {
                return;
            }

            // The content's y offset is the scroll position. It is read before the children are
            // destroyed and restored at the end.
            float scroll = leftContent.anchoredPosition.y; // preserve scroll across repaint
            // Runs in reverse so the loop's indices stay valid as it goes.
            for (int i = leftContent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(leftContent.GetChild(i).gameObject);
            }

            float inner = RanBotWidgets.PanelInner(LeftW);
            float y = 0f;
            // Check returns the height it used; adding RowGap places the next row under it.
            y += RanBotWidgets.Check(leftContent, Font, new Vector4(0f, y, inner, RowH), Scale,
                Tr.T("ยืนโจมตีกับที่"), () => RanBotSettings.StandStill, v =>
                {
                    RanBotSettings.StandStill = v;
                    RanBotSettings.Save();
                },
                Tr.T("ไม่เดินไล่ รอมอนเข้ามาเอง"), smallLabel: true) + RowGap;
            y += RanBotWidgets.Check(leftContent, Font, new Vector4(0f, y, inner, RowH), Scale,
                Tr.T("เก็บของออโต้"), () => RanBotSettings.AutoPickup, v =>
                {
                    RanBotSettings.AutoPickup = v;
                    RanBotSettings.Save();
                },
                Tr.T("เดินไปเก็บของที่ตกในระยะ"), smallLabel: true) + RowGap;
            y += RanBotWidgets.Check(leftContent, Font, new Vector4(0f, y, inner, RowH), Scale,
                Tr.T("ใช้สร้อยคืนชีพออโต้"), () => RanBotSettings.AutoReviveNecklace, v =>
                {
                    RanBotSettings.AutoReviveNecklace = v;
                    RanBotSettings.Save();
                },
                Tr.T("ตายตอนบอททำงาน → ใช้สร้อยที่สวมอยู่ทันที ไม่เสีย EXP"), smallLabel: true) + RowGap;

            // Adds 6 units before the section header and 22 after it, so the header and its
            // spacing take up 28 units.
            y += 6f;
            RanBotWidgets.Section(leftContent, Font, new Vector4(0f, y, inner, 16f), Scale,
                Tr.T("ขอบเขตการโจมตี"));
            y += 22f;

            // This Check's return is ignored, and y advances by a fixed 47 below.
            RanBotWidgets.Check(leftContent, Font, new Vector4(0f, y, inner, RowH), Scale,
                Tr.T("ทั้งหมด (ทั้งแมพ)"), () => RanBotSettings.WholeMap, v =>
                {
                    // Radius and whole-map are explicit choices here.
                    RanBotSettings.WholeMap = v;
                    RanBotSettings.Save();
                    if (v)
                    {
                        RanBotRangeVisualizer.Instance?.Hide();
                    }
                    else
                    {
                        RanBotRangeVisualizer.Instance?.Show(RanBotSettings.Range, -1f);
                    }
                    // Rebuilds both panels: the radius slider appears or disappears on the left,
                    // and the right panel's summary names the range mode.
                    Rebuild();
                });
            y += 47f;
            if (!RanBotSettings.WholeMap)
            {
                // The slider is limited to 50–2000, and its value label is rounded to a whole
                // number.
                RanBotWidgets.Range(leftContent, Font, new Vector4(0f, y, inner, 40f), Scale,
                    Tr.T("ระยะจากจุดยืน"), 50f, 2000f, RanBotSettings.Range, v =>
                    {
                        RanBotSettings.Range = v;
                        RanBotSettings.Save();
                        RanBotRangeVisualizer.Instance?.Show(v, -1f);
                    },
                    v => string.Format("{0}", Mathf.RoundToInt(v)));
                y += 45f;
            }

            // Layout is done in unscaled units and multiplied by Scale here, with a 10-unit bottom
            // margin so the last row is not flush with the edge.
            leftContent.sizeDelta = new Vector2(inner * Scale, (y + 10f) * Scale);
            leftContent.anchoredPosition = new Vector2(0f, scroll);
        }

        private void RebuildRight()
        {
            if (rightContent == null)
            {
                return;
            }

            float scroll = rightContent.anchoredPosition.y;
            for (int i = rightContent.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(rightContent.GetChild(i).gameObject);
            }

            float inner = RanBotWidgets.PanelInner(RightW);
            float y = 0f;

            // Current selection summary at the top, always visible.
            Image summary = RanBotWidgets.Plate(rightContent, "TargetSummary",
                new Vector4(0f, y, inner, 30f), Scale, RanBotWidgets.RowHot, false);
            RanBotWidgets.Label(summary.rectTransform, Font, "Caption",
                new Vector4(10f, 0f, inner * 0.45f, 30f), Scale, Tr.Pick("ล่า", "Hunting"),
                pixels: 11, align: TextAnchor.MiddleLeft, colour: RanBotWidgets.InkSoft);
            // The value is right-aligned and ends 10 units short of the plate's right edge (0.35 +
            // 0.65 of the inner width, minus 10).
            Text val = RanBotWidgets.Label(summary.rectTransform, Font, "Value",
                new Vector4(inner * 0.35f, 0f, inner * 0.65f - 10f, 30f), Scale, TargetSummary(),
                pixels: 11, align: TextAnchor.MiddleRight, colour: RanBotWidgets.Accent);
            val.fontStyle = FontStyle.Bold;
            y += 35f;

            // Rebuilds the right panel so each mob row picks up the new enabled state and the
            // summary updates.
            y += RanBotWidgets.Check(rightContent, Font, new Vector4(0f, y, inner, RowH), Scale,
                Tr.T("มอนสเตอร์ทั้งหมด"), () => RanBotSettings.AllMonsters, v =>
                {
                    RanBotSettings.AllMonsters = v;
                    RanBotSettings.Save();
                    RebuildRight();
                }, Tr.T("ไม่สนใจรายชื่อด้านล่าง"), smallLabel: true) + RowGap;

            // List exactly what is on screen right now; toggling one
            // name never disturbs the rest.
            listed.Clear();
            // listed is filled in the same order as the rows, which keeps Update's index-by-index
            // comparison meaningful.
            foreach (string mobName in VisibleMobNames())
            {
                listed.Add(mobName);
                string captured = mobName;
                y += RanBotWidgets.Check(rightContent, Font, new Vector4(6f, y, inner - 6f, RowH), Scale,
                    captured,
                    () => RanBotSettings.AllowedMobs.Contains(captured),
                    v =>
                    {
                        // AllowedMobs is keyed by display name, so each row adds or removes only
                        // its own name. The rebuild refreshes the count shown in the summary.
                        if (v)
                        {
                            RanBotSettings.AllowedMobs.Add(captured);
                        }
                        else
                        {
                            RanBotSettings.AllowedMobs.Remove(captured);
                        }
                        RanBotSettings.Save();
                        RebuildRight();
                    },
                    enabled: !RanBotSettings.AllMonsters, smallLabel: true) + RowGap;
            }
            // With no visible mobs, a hint label takes the place of the list and reserves one row
            // plus a gap.
            if (listed.Count == 0)
            {
                RanBotWidgets.Label(rightContent, Font, "Empty", new Vector4(6f, y, inner - 6f, RowH), Scale,
                    Tr.T("ไม่มีมอนสเตอร์ในระยะที่มองเห็น"), pixels: 10,
                    align: TextAnchor.MiddleLeft, colour: RanBotWidgets.InkSoft);
                y += 47f;
            }

            rightContent.sizeDelta = new Vector2(inner * Scale, (y + 10f) * Scale);
            rightContent.anchoredPosition = new Vector2(0f, scroll);
        }

        /// <summary>
        /// Distinct names of the mob types currently on screen, in
        /// the order the world reports them.
        /// </summary>
        private List<string> VisibleMobNames()
        {
            List<string> names = new List<string>();
            WorldNet worldNet = WorldNet.Instance;
            if (worldNet == null)
            {
                return names;
            }
            // Keeps only the first occurrence of each name, so several mobs of one type give a
            // single row in first-seen order.
            foreach (string raw in worldNet.VisibleCrowNames())
            {
                if (!names.Contains(raw))
                {
                    names.Add(raw);
                }
            }
            return names;
        }

        private static string TargetSummary()
        {
            // Example: AllMonsters off, three allowed names, WholeMap off, Range 512.4 give the
            // English text "3 selected · radius 512".
            string mobs = RanBotSettings.AllMonsters
                ? Tr.Pick("มอนสเตอร์ทั้งหมด", "All monsters")
                : RanBotSettings.AllowedMobs.Count == 0
                    ? Tr.Pick("ยังไม่ได้เลือก", "None selected")
                    : Tr.Pick("เลือกไว้ " + RanBotSettings.AllowedMobs.Count + " ชนิด",
                              RanBotSettings.AllowedMobs.Count + " selected");
            string range = RanBotSettings.WholeMap
                ? Tr.Pick("ทั้งแมพ", "whole map")
                : Tr.Pick("รัศมี " + Mathf.RoundToInt(RanBotSettings.Range),
                          "radius " + Mathf.RoundToInt(RanBotSettings.Range));
            return mobs + " · " + range;
        }

        /// <summary>
        /// Single-row auto-sell switch. Enable needs a live AutoSellPass
        /// (else a notice is shown); disable always works so an expired
        /// pass can't trap a stale flag. Returns next row Y.
        /// </summary>
        public static float AutoSellPassRow(RectTransform parent, Font font, float y, float width,
            float rowH, float scale, Action rebuild)
        {
            // The pass state is read once when the row is built, so the row reflects that moment
            // until rebuild runs again.
            long remaining = RanAutoSellPass.RemainingSeconds();
            bool premium = remaining > 0L;
            // The box shows checked only if the flag is set and a pass is live, so a stored flag
            // without a pass displays as off.
            RanBotWidgets.Check(parent, font, new Vector4(0f, y, width, rowH), scale,
                Tr.T("ขายของออโต้ (VIP)"),
                () => RanBotSettings.AutoSell && premium,
                v =>
                {
                    // Without a live pass, any toggle only shows a notice and calls rebuild; the
                    // flag is left unchanged.
                    if (!premium)
                    {
                        RanHudMobile.Instance?.ShowNotice(Tr.T("ขายของออโต้: ต้องมีบัตรบอทขายออโต้ในกระเป๋า"));
                        rebuild?.Invoke();
                        return;
                    }
                    RanBotSettings.AutoSell = v;
                    if (!v)
                    {
                        // Switching off also cancels any auto-sell already in progress.
                        RanAutoSell.Instance?.Cancel();
                    }
                    RanBotSettings.Save();
                    rebuild?.Invoke();
                },
                premium
                    ? Tr.F("บัตร{0} · กระเป๋าเต็ม → ขายทันที", RanAutoSellPass.RemainingText(remaining))
                    : Tr.T("ต้องใช้บัตรบอทขายออโต้ (7/15/30 วัน)"),
                enabled: premium);
            // The next row's y comes from rowH alone; the height returned by Check is not used.
            return y + rowH;
        }

        private void Update()
        {
            // Skips work while closed and limits scans to once a second of game time.
            if (!IsOpen || Time.time < nextMobScan)
            {
                return;
            }
            nextMobScan = Time.time + 1f;
            // Rebuilding would replace the rows under an active drag or fling, so it is put off
            // until the next scan.
            if (rightHeld != null && rightHeld.Held
                || rightScroll != null && rightScroll.velocity.sqrMagnitude > 1f)
            {
                return; // never rebuild under a finger or a fling
            }
            List<string> now = VisibleMobNames();
            // The comparison is order-sensitive: the same names in a new order also count as a
            // change and trigger a rebuild.
            bool changed = now.Count != listed.Count;
            for (int i = 0; !changed && i < now.Count; i++)
            {
                if (now[i] != listed[i])
                {
                    changed = true;
                }
            }
            if (changed)
            {
                RebuildRight();
            }
        }
    }
}
