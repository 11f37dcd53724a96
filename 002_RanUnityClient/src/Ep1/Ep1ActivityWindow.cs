/*
 * Shows a three-tab panel over Ep1Progress data: activities with their progress, earned badges
 * with award titles, and MMR rank tiers. Hook subscribes static handlers to progress and
 * feature-switch events, and these act on the one instance kept in a static field. On a change
 * they redraw it, move it off a tab whose switch went off, or close it. Open and ToggleFromMenu
 * pick a tab, pass it through GuardTab, show the window and call Rebuild. Rebuild recolours the
 * tab buttons, clears the footer and rows, then draws the chosen tab using the buttons and info
 * label made in BuildExtra.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// EP-1 panel with three tabs: กิจกรรม (activities), ฉายา (badges and
    /// award titles) and MMR ranks.
    /// </summary>
    public sealed class Ep1ActivityWindow : Ep1ListWindow
    {
        /// <summary>
        /// The single shared window; the static event handlers touch it only while it exists and is
        /// open.
        /// </summary>
        static Ep1ActivityWindow instance;

        // 0 = กิจกรรม, 1 = ฉายา, 2 = MMR
        int tab;
        /// <summary>
        /// Summary line under the tab buttons, rewritten by each Draw method; rich text is enabled
        /// so the &lt;b&gt; tags render.
        /// </summary>
        Text info;
        /// <summary>
        /// Tab buttons in index order, so Rebuild can match list position to the tab number when
        /// colouring.
        /// </summary>
        readonly List<RanHudButton> tabs = new List<RanHudButton>();

        protected override string Title => Tr.Pick("กิจกรรม / ฉายา", "Activities / Badges");
        protected override float Width => 500f;
        protected override float Height => 540f;
        protected override float HeaderH => 84f;
        protected override float FooterH => 46f;

        public static void Hook()
        {
            // Removing before adding keeps one subscription per event even if Hook is called more
            // than once.
            Ep1Progress.Changed -= OnChanged;
            Ep1Progress.Changed += OnChanged;
            Ep7FeatureState.Changed -= OnFeature;
            Ep7FeatureState.Changed += OnFeature;
        }

        // The Badges tab needs either switch, the Activity tab needs its own
        static bool TabOn(int t)
        {
            // Example: with only "award_title" on, tab 0 is off but tab 1 is on, since badges can
            // still show award titles.
            switch (t)
            {
                case 0: return Ep7FeatureState.IsOn("activity");
                case 1: return Ep7FeatureState.IsOn("activity") || Ep7FeatureState.IsOn("award_title");
                default: return Ep7FeatureState.IsOn("mmr_rank");
            }
        }

        // Opening a tab that is switched off goes through the feature guard
        static bool GuardTab(int t)
        {
            // A tab whose switch is on passes without asking the guard. Otherwise Guard decides,
            // keyed "mmr_rank" for tab 2 and "activity" for tabs 0 and 1.
            return TabOn(t) || Ep7FeatureState.Guard(t == 2 ? "mmr_rank" : "activity");
        }

        // A feature went off: move the selection to a tab that is still on,
        // or close the window when none is left
        static void OnFeature(string key, bool on)
        {
            // Acts only when a switch was turned off and the tab now shown has become unavailable.
            if (on || instance == null || !instance.IsOpen || TabOn(instance.tab)) return;
            // Tabs are tried in order 0, 1, 2 and the first one still on becomes current.
            for (int i = 0; i < 3; i++)
            {
                if (TabOn(i)) { instance.tab = i; instance.Rebuild(); return; }
            }
            instance.Hide();
        }

        static void OnChanged()
        {
            // Progress data changed: redraw only if the panel is showing.
            if (instance != null && instance.IsOpen) instance.Rebuild();
        }

        public static void ToggleFromMenu()
        {
            // A second menu press closes an open panel.
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            int start = 0;
            // Finds the first enabled tab but stops at 2 even if MMR is off. Example: all switches
            // off gives start = 2, and Open then hands "mmr_rank" to the guard.
            for (; start < 2 && !TabOn(start); start++) { }
            Open(start);
        }

        /// <summary>Open the panel on a tab: 0 = กิจกรรม, 1 = ฉายา, 2 = MMR.</summary>
        public static void Open(int tab)
        {
            if (!GuardTab(tab)) return;
            // Ensure takes the static field by reference; a null result stops the open.
            Ep1ActivityWindow w = Ensure(ref instance);
            if (w == null) return;
            w.tab = tab;
            // Show comes before Rebuild, so the content is drawn into a visible window.
            w.Show();
            // Award titles are requested lazily, only for the badges tab, only if not yet loaded
            // and only with the award_title switch on; until then the badges tab shows a loading
            // row.
            if (tab == 1 && !Ep1Progress.AwardTitles.Loaded && Ep7FeatureState.IsOn("award_title"))
                Ep1Progress.AwardTitles.Request();
            w.Rebuild();
        }

        protected override void BuildExtra()
        {
            // The window header is left blank because the info label below the tabs carries the
            // summary.
            Header.text = string.Empty;
            string[] names = { Tr.Pick("กิจกรรม", "Activities"), Tr.Pick("ฉายา", "Badges"), "MMR" };
            float gap = 4f;
            // Three equal buttons fill the row less 8 on the left. Example: a RowWidth of 476
            // gives w = 156, placing buttons at x 8, 168 and 328.
            float w = (RowWidth - 8f) / 3f;
            for (int i = 0; i < 3; i++)
            {
                // Copying i gives each click handler its own tab number instead of the loop's
                // final value of 3.
                int t = i;
                // A click repeats Open's steps without Show: guard, select the tab, lazily request
                // award titles, redraw.
                tabs.Add(Button(Body, "actab" + i, 8f + i * (w + gap), 4f, w, 30f, names[i], BtnGrey,
                    () => { if (GuardTab(t)) { tab = t; if (t == 1 && !Ep1Progress.AwardTitles.Loaded && Ep7FeatureState.IsOn("award_title")) Ep1Progress.AwardTitles.Request(); Rebuild(); } }));
            }
            // The label sits at y 38, just below the 30-high buttons at y 4, and takes the rest of
            // the header: 84 − 40 = 44.
            info = Label(Body, 8f, 38f, RowWidth, HeaderH - 40f, string.Empty, TextOn, 12, TextAnchor.UpperLeft);
            info.supportRichText = true;
        }

        void Rebuild()
        {
            for (int i = 0; i < tabs.Count; i++)
            {
                Image im = tabs[i].GetComponent<Image>();
                // The selected tab is blue and the others grey.
                if (im != null) im.color = (i == tab) ? BtnBlue : BtnGrey;
            }
            // Footer buttons belong to one tab, so all old ones are destroyed before the new tab
            // adds its own.
            for (int i = Footer.childCount - 1; i >= 0; i--) Destroy(Footer.GetChild(i).gameObject);
            ClearRows();
            // Any tab value other than 0 or 1 draws the MMR tab.
            switch (tab)
            {
                case 0: DrawActivities(); break;
                case 1: DrawBadges(); break;
                default: DrawMmr(); break;
            }
            // The close button is added last on every rebuild, pinned 100 wide against the right
            // edge.
            Button(Footer, "close", RowWidth - 100f, 2f, 100f, 34f, Tr.Pick("ปิด", "Close"), BtnGrey, Hide);
        }

        // ---------------- กิจกรรม ----------------
        static string TypeName(string type)
        {
            // REACH_ACTIVITY and ACTIVITY_POINT share one label; an unknown type shows its raw
            // code and null shows empty.
            switch (type)
            {
                case "REACH_LEVEL": return Tr.Pick("ถึงเลเวล", "Reach level");
                case "KILL_MOB": return Tr.Pick("ล่ามอนสเตอร์", "Hunt monsters");
                case "KILL_PC": return Tr.Pick("สังหารผู้เล่น", "Defeat players");
                case "REACH_MAP": return Tr.Pick("เดินทางไปแผนที่", "Visit a map");
                case "TAKE_ITEM": return Tr.Pick("ได้รับไอเทม", "Obtain items");
                case "USE_ITEM": return Tr.Pick("ใช้ไอเทม", "Use items");
                case "REACH_ACTIVITY": return Tr.Pick("แต้มกิจกรรม", "Activity points");
                case "COMPLETE_QUEST": return Tr.Pick("ทำเควส", "Complete quests");
                case "ACTIVITY_POINT": return Tr.Pick("แต้มกิจกรรม", "Activity points");
                case "QBOX": return Tr.Pick("เก็บกล่อง ?", "Pick up ? boxes");
                default: return type ?? string.Empty;
            }
        }

        void DrawActivities()
        {
            // Rows are full width, with a 120-wide right-hand column for status and reward.
            float pad = RowWidth;
            info.text = Tr.Pick(
                $"แต้มกิจกรรม: <b>{Ep1Progress.Activity.Point:N0}</b>   สำเร็จ {Ep1Progress.Activity.Done.Count} รายการ",
                $"Activity points: <b>{Ep1Progress.Activity.Point:N0}</b>   Completed: {Ep1Progress.Activity.Done.Count}");

            foreach (Ep1Progress.Activity.Def a in Ep1Progress.Activity.Defs)
            {
                bool done = Ep1Progress.Activity.Done.TryGetValue(a.Id, out Ep1Progress.Activity.Row doneRow);
                Ep1Progress.Activity.Prog.TryGetValue(a.Id, out Ep1Progress.Activity.Row prog);
                RectTransform r = AddRow(56f, out Image img);
                // Completed activities get a dark green row background.
                if (done) img.color = new Color(0.14f, 0.20f, 0.15f, 1f);

                Label(r, 8f, 2f, pad - 130f, 22f, RanLocaleText.Data(a.Title), done ? Good : TextOn, 13, TextAnchor.MiddleLeft).fontStyle = FontStyle.Bold;
                // The Thai text shows the badge name as stored, while the English text passes it
                // through RanLocaleText.Data.
                string sub = TypeName(a.Type)
                    + (a.RewardBadge && !string.IsNullOrEmpty(a.Badge) ? Tr.Pick("   ฉายา: " + a.Badge, "   Badge: " + RanLocaleText.Data(a.Badge)) : string.Empty);
                Label(r, 8f, 26f, pad - 130f, 26f, sub, TextDim, 10, TextAnchor.MiddleLeft);

                // Right-hand status: "Done" when completed, "now / max" when a positive Max is
                // known, otherwise "-".
                string right = done ? Tr.Pick("สำเร็จ", "Done") : (prog.Max > 0 ? $"{prog.Now:N0} / {prog.Max:N0}" : "-");
                Label(r, pad - 120f, 2f, 114f, 24f, right, done ? Good : TextOn, 12, TextAnchor.MiddleRight);
                if (a.RewardPoint > 0)
                    Label(r, pad - 120f, 28f, 114f, 22f, Tr.Pick($"+{a.RewardPoint} แต้ม", $"+{a.RewardPoint} pts"), new Color(0.55f, 0.75f, 1f), 10, TextAnchor.MiddleRight);
            }
            // The placeholder appears only when no activity definitions exist at all.
            if (Ep1Progress.Activity.Defs.Count == 0)
            {
                Label(AddRow(40f, out _), 8f, 0f, pad - 16f, 40f, Tr.Pick("ไม่มีข้อมูลกิจกรรม", "No activity data"), TextDim, 12, TextAnchor.MiddleLeft);
            }

            // Refresh asks Ep1Progress to resend activity data; the redraw follows through
            // OnChanged.
            Button(Footer, "refresh", 0f, 2f, 120f, 34f, Tr.Pick("รีเฟรช", "Refresh"), BtnBlue, Ep1Progress.Activity.RequestResend);
        }

        // ---------------- ฉายา ----------------
        void DrawBadges()
        {
            float pad = RowWidth;

            // If no badge is reported, the title id of the current character is shown instead.
            string current = Ep1Progress.Activity.MyBadge;
            if (string.IsNullOrEmpty(current))
                current = RanTitleClient.TitleIdOf(GameSession.ChaNum);
            info.text = Tr.Pick(
                "ฉายาที่ใช้อยู่: <b>" + (string.IsNullOrEmpty(current) ? "-" : current) + "</b>\nฉายาได้จากกิจกรรมที่สำเร็จ - คนรอบตัวเห็นเหนือชื่อ",
                "Current badge: <b>" + (string.IsNullOrEmpty(current) ? "-" : RanLocaleText.Data(current)) + "</b>\nBadges come from completed activities and show above your name");

            int drawn = 0;
            foreach (Ep1Progress.Activity.Def a in Ep1Progress.Activity.Defs)
            {
                // Only completed activities that reward a non-empty badge are listed.
                if (!a.RewardBadge || string.IsNullOrEmpty(a.Badge)) continue;
                if (!Ep1Progress.Activity.Done.ContainsKey(a.Id)) continue;

                drawn++;
                // Copied so the click handler captures this row's definition.
                Ep1Progress.Activity.Def def = a;
                // Worn is decided by string equality with the current badge, so the fallback title
                // id can also mark a row.
                bool worn = def.Badge == current;
                RectTransform row = AddRow(44f, out Image img);
                if (worn) img.color = RowPicked;
                Label(row, 10f, 0f, pad - 130f, 44f, RanLocaleText.Data(def.Badge), worn ? new Color(0.6f, 0.9f, 1f) : TextOn, 13, TextAnchor.MiddleLeft).fontStyle = FontStyle.Bold;
                // Clicking the worn badge does nothing; any other sends its activity id.
                Button(row, "badge" + def.Id, pad - 110f, 6f, 102f, 32f,
                    worn ? Tr.Pick("ใช้อยู่", "Worn") : Tr.Pick("ใช้", "Wear"),
                    worn ? BtnGrey : BtnGreen,
                    () => { if (!worn) Ep1Progress.Activity.SendBadge(def.Id); });
            }
            if (drawn == 0)
                Label(AddRow(40f, out _), 8f, 0f, pad - 16f, 40f, Tr.Pick("ยังไม่มีฉายาที่ได้รับ", "No badge earned yet"), TextDim, 12, TextAnchor.MiddleLeft);

            // Award titles: only the player sees them.
            RectTransform al = AddRow(24f, out Image ah);
            // A header row for award titles is always drawn, followed by a loading or empty note
            // as needed.
            ah.color = GroundBack;
            Label(al, 4f, 0f, pad, 24f, Tr.Pick("ฉายารางวัล (เห็นเฉพาะตัวเอง)", "Award titles (only you see them)"), TextDim, 11, TextAnchor.MiddleLeft);
            if (!Ep1Progress.AwardTitles.Loaded)
                Label(AddRow(36f, out _), 8f, 0f, pad - 16f, 36f, Tr.Pick("กำลังโหลด...", "Loading..."), TextDim, 11, TextAnchor.MiddleLeft);
            else if (Ep1Progress.AwardTitles.List.Count == 0)
                Label(AddRow(36f, out _), 8f, 0f, pad - 16f, 36f, Tr.Pick("ไม่มีฉายารางวัล", "No award titles"), TextDim, 11, TextAnchor.MiddleLeft);

            // Selected is read once, so every row compares against the same value; 0 means none is
            // picked.
            uint picked = Ep1Progress.AwardTitles.Selected;
            foreach (Ep1Progress.AwardTitles.Title t in Ep1Progress.AwardTitles.List)
            {
                Ep1Progress.AwardTitles.Title t0 = t;
                bool on = picked == t0.Id;
                RectTransform row = AddRow(40f, out Image img);
                if (on) img.color = RowPicked;
                // Title colour by Type: 2 is gold, 1 is light blue, anything else uses the normal
                // text colour.
                Color c = t0.Type == 2 ? new Color(1f, 0.82f, 0.3f) : t0.Type == 1 ? new Color(0.7f, 0.85f, 1f) : TextOn;
                Label(row, 10f, 0f, pad - 130f, 40f, Tr.Server(RanLocaleText.Data(t0.Text)), c, 12, TextAnchor.MiddleLeft);
                // Clicking the picked title sets Selected to 0; clicking another sets it to that
                // title's Id.
                Button(row, "award" + t0.Id, pad - 110f, 4f, 102f, 32f,
                    on ? Tr.Pick("เลิกใช้", "Unset") : Tr.Pick("เลือก", "Select"), on ? BtnGrey : BtnBlue,
                    () => { Ep1Progress.AwardTitles.Selected = on ? 0u : t0.Id; });
            }

            // Remove sends uint.MaxValue in place of an activity id.
            Button(Footer, "unbadge", 0f, 2f, 140f, 34f, Tr.Pick("ถอดฉายา", "Remove badge"), BtnGrey,
                () => { Ep1Progress.Activity.SendBadge(uint.MaxValue); });
        }

        // The MMR tab: the live value, the rank tiers and the badge toggle.
        void DrawMmr()
        {
            float pad = RowWidth;
            uint mmr = Ep1Progress.Mmr.Value;
            // The tier index comes from Ep1Progress.Mmr.Rank and is used both for the summary and
            // to highlight a row.
            int rank = Ep1Progress.Mmr.Rank(mmr);
            info.text = Tr.F(
                "MMR: <b>{0}</b>   อันดับ: <b>{1}</b>\nศึก Tyranny / School Wars / ชิงธง ระหว่างรบ: สังหาร +4, ถูกสังหาร -5",
                mmr.ToString("N0"), Ep7PkData.MmrRankName(rank));

            // Tiers are listed from the highest index down, each with its starting MMR.
            for (int i = Ep7PkData.RankCount - 1; i >= 0; i--)
            {
                RectTransform r = AddRow(36f, out Image img);
                bool here = i == rank;
                if (here) img.color = RowPicked;
                Color c = here ? new Color(1f, 0.85f, 0.4f) : TextOn;
                Label(r, 10f, 0f, pad * 0.55f, 36f, Ep7PkData.MmrRankName(i), c, 13, TextAnchor.MiddleLeft);
                Label(r, pad * 0.55f, 0f, pad * 0.45f - 10f, 36f, Tr.F("MMR {0} ขึ้นไป", Ep7PkData.RankPoint(i).ToString("N0")), c, 13, TextAnchor.MiddleRight);
            }

            // Opens the fight statistics window, placed right of the 180-wide badge button.
            Button(Footer, "pkstats", 186f, 2f, 190f, 34f, Tr.T("สถิติการต่อสู้"), BtnBlue, Ep7PkStatsWindow.Open);

            // The button label and the value sent come from the state at draw time; a click
            // requests the opposite.
            bool on = Ep1Progress.Mmr.BadgeOn;
            Button(Footer, "mmrbadge", 0f, 2f, 180f, 34f,
                on ? Tr.Pick("ซ่อนป้าย MMR", "Hide MMR badge") : Tr.Pick("แสดงป้าย MMR", "Show MMR badge"),
                on ? BtnGrey : BtnGreen, () => Ep1Progress.Mmr.SendBadge(!on));
        }
    }
}
