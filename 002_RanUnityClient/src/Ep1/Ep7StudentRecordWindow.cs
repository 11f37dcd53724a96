/*
 * Shows a student record window with a play-statistics page and an activity page, switched by two
 * tabs built once in BuildExtra. One static instance is reused. Open and ShowSample set the page
 * and the sample flag, then call Show before Rebuild. Rebuild re-checks whether the activity page
 * is allowed, re-skins the tabs, clears the rows and then draws either activity rows from
 * Ep1Progress.Activity or the play stats, which Ep7PkStatsWindow writes back through the
 * IEp7PlayStatsSink members. Hook subscribes to change events only once, so an open window redraws
 * itself when data changes. Sample mode writes fixed values into the shared progress and PK
 * statics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Ep1;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;

namespace RanUnityClient.Ep1 {

// Student record window: a play-statistics page and a separate activity page.
public sealed class Ep7StudentRecordWindow: Ep7Window, IEp7PlayStatsSink {
    /// <summary>
    /// The single reused window, filled in through Get and read by Toggle and the event handlers.
    /// </summary>
    static Ep7StudentRecordWindow instance;
    /// <summary>
    /// Keeps Hook from subscribing the handlers a second time when BuildExtra runs again.
    /// </summary>
    static bool hooked;
    const int PagePlayStats = 0, PageActivity = 1;
    int page;
    /// <summary>
    /// True while the window shows sample data. It lifts the activity feature gate and makes the
    /// window ignore feature-change events.
    /// </summary>
    bool sample;
    Text info;
    readonly List<RanHudButton> tabs = new List<RanHudButton>();
    RanHudButton openActivity;
    protected override string Title
        { get { return Word ("RAN_STUDENTRECORD_WINDOW_TITLE", 0,
            Tr.T ("สมุดนักเรียน")); } }
    protected override float Width { get { return 560f; } }
    protected override float Height { get { return 620f; } }
    protected override float HeaderH { get { return 142f; } }
    static bool ActivityOn { get { return Ep7FeatureState.IsOn ("activity"); } }

    public static void Open () { Open (PagePlayStats); }

    public static void Open (int page) {
        if (!Ep7FeatureState.Guard ("student_record")) return;
        Ep7StudentRecordWindow w = Get<Ep7StudentRecordWindow> (ref instance, null);
        if (w == null) return;
        w.sample = false;
        // Any page other than a permitted activity page falls back to play stats. For example,
        // Open(5), or Open(1) with activity turned off, gives page 0.
        w.page = page == PageActivity && ActivityOn ? PageActivity : PagePlayStats;
        w.Show ();
        w.Rebuild ();
    }

    public static void Toggle () {
        if (instance != null && instance.IsOpen) instance.Hide ();
        else Open ();
    }

    static void Hook () {
        if (hooked) return;
        hooked = true;
        Ep7PkNet.Changed += OnChanged;
        Ep1Progress.Changed += OnChanged;
        Ep7FeatureState.Changed += delegate (string key, bool on) {
            // Sample windows ignore feature toggles, so a sample display is never hidden or
            // rebuilt by them.
            if (instance == null || !instance.IsOpen || instance.sample) return;
            // A disabled student record closes the window; an activity toggle only rebuilds it.
            if (key == "student_record" && !on) instance.Hide ();
            else if (key == "activity") instance.Rebuild ();
        };
    }

    /// <summary>
    /// Unlike the feature handler, this does not check sample, so any open window is rebuilt.
    /// </summary>
    static void OnChanged () {
        if (instance != null && instance.IsOpen) instance.Rebuild ();
    }

    protected override void BuildExtra () {
        Header.text = "";
        float w = RowWidth;
        // Two tabs split the row width with a 4px gap. With RowWidth 540, tw is 268 and the second
        // tab starts at x = 8 + 272 = 280.
        float tw = (w - 4f) / 2f;
        for (int i = 0; i < 2; i++) {
            // Copies the loop index so each click delegate keeps its own page number.
            int k = i;
            tabs.Add (Button (Body, "srtab" + i, 8f + i * (tw + 4f), 4f, tw, 46f, "",
                Ep1ListWindow.BtnGrey, delegate () {
                    // Calls Guard on the disabled activity tab and leaves the page unchanged.
                    if (k == PageActivity && !ActivityOn && !sample) { Ep7FeatureState.Guard ("activity"); return; }
                    page = k; Rebuild ();
                }));
        }
        Ep1Theme.TabRuleAt (Body, 8f, 50f, w, Scale);
        // The summary label fills the header strip below the tab rule, which is HeaderH - 60 =
        // 82px high.
        info = Label (Body, 8f, 58f, w, HeaderH - 60f, "", Ep1ListWindow.TextOn, 13, TextAnchor.UpperLeft);
        info.supportRichText = true;
        info.horizontalOverflow = HorizontalWrapMode.Wrap;
        // The returned button opens the activity window. Rebuild shows it only on the activity
        // page.
        openActivity = FooterButtons (delegate () { return Tr.T ("เปิดหน้าต่างกิจกรรม"); },
            OpenActivityWindow, delegate () { return Tr.T ("ปิด"); });
        Hook ();
    }

    protected override void RefreshStatics () {
        base.RefreshStatics ();
        // Relabels the tabs through PageName after the base refresh, skipping missing buttons or
        // labels.
        for (int i = 0; i < tabs.Count; i++)
            if (tabs[i] != null && tabs[i].Label != null)
                tabs[i].Label.text = PageName (i);
    }

    static string PageName (int i) {
        return Word ("RAN_STUDENTRECORD_WINDOW_PAGES", i,
            i == PageActivity ? Tr.T ("กิจกรรม") : Tr.T ("สถิติการเล่น"));
    }
    protected override void Redraw () { Rebuild (); }

    void OpenActivityWindow () {
        // A sample window never opens the real activity window. Otherwise this one is hidden
        // before the other opens.
        if (sample) return;
        if (!Ep7FeatureState.Guard ("activity")) return;
        Hide (); Ep1ActivityWindow.Open (0);
    }
    void Rebuild () {
        // Sample mode makes the activity page available whatever the feature state is.
        bool activity = ActivityOn || sample;
        // If activity is turned off while its page is showing, the window drops back to play
        // stats.
        if (page == PageActivity && !activity) page = PagePlayStats;
        for (int i = 0; i < tabs.Count; i++) {
            // Tab 0 stays visible. Tab 1 is hidden when activity is unavailable.
            tabs[i].gameObject.SetActive (i != PageActivity || activity);
            Image img = tabs[i].GetComponent<Image> ();
            if (img != null) Ep1Theme.SkinTab (img, i == page);
        }
        if (openActivity != null) openActivity.gameObject.SetActive (page == PageActivity);
        // Rows are cleared before either page draws, so rebuilding never stacks duplicates.
        ClearRows ();
        if (page == PageActivity) { DrawActivity (); return; }
        info.text = Ep7PkStatsWindow.SummaryText ();
        Ep7PkStatsWindow.BuildRows (this);
    }
    /// <summary>
    /// These sink members forward to the window's own row and label helpers, so the shared stats
    /// builder draws into this body.
    /// </summary>
    float IEp7PlayStatsSink.StatsRowWidth { get { return RowWidth; } }
    RectTransform IEp7PlayStatsSink.StatsRow (float h, out Image back) { return AddRow (h, out back); }
    Text IEp7PlayStatsSink.StatsLabel (RectTransform parent, float x, float y,
        float w, float h, string text, Color colour, int size, TextAnchor align)
        { return Label (parent, x, y, w, h, text, colour, size, align); }

    void DrawActivity () {
        float w = RowWidth;
        IReadOnlyList<Ep1Progress.Activity.Def> defs = Ep1Progress.Activity.Defs;
        // When no definitions are loaded, the total is estimated as in-progress plus completed
        // rows.
        int total = defs.Count > 0 ? defs.Count
            : Ep1Progress.Activity.Prog.Count + Ep1Progress.Activity.Done.Count;
        int done = Ep1Progress.Activity.Done.Count;
        // The trailing colon is trimmed because the format below adds its own ": ".
        string first = Word ("PLAY_STATS_PAGE_ACHIEVEMENTS_INFO_STATIC", 1, Tr.T ("แต้มกิจกรรม")).Trim ().TrimEnd (':');
        string medal = Ep1Progress.Activity.MyBadge;
        info.text = string.Format ("{0}: <b>{1:N0}</b>\n", first, Ep1Progress.Activity.Point) +
            Tr.F ("สำเร็จ {0}/{1}   ฉายาที่ใช้อยู่: {2}", done, total,
                string.IsNullOrEmpty (medal) ? "-" : RanLocaleText.Data (medal));
        Section (Tr.T ("ใกล้สำเร็จ"));
        List<Ep1Progress.Activity.Row> act = new List<Ep1Progress.Activity.Row> (Ep1Progress.Activity.Prog.Values);
        // Drops rows with Max 0, which would divide by zero in the sort, and rows already
        // completed.
        act.RemoveAll (delegate (Ep1Progress.Activity.Row r)
            { return r.Max == 0 || Ep1Progress.Activity.Done.ContainsKey (r.Id); });
        // Sorts by completion fraction, highest first. For example, 9/10 (0.9) comes before 3/4
        // (0.75).
        act.Sort (delegate (Ep1Progress.Activity.Row a, Ep1Progress.Activity.Row b)
            { return ((double) b.Now / b.Max).CompareTo ((double) a.Now / a.Max); });
        if (act.Count == 0) InfoRow (Tr.T ("ยังไม่มีกิจกรรมที่กำลังทำ"), Ep1ListWindow.TextDim, 48f, 13);
        // Shows at most 8 rows that are nearest to completion.
        for (int i = 0; i < act.Count && i < 8; i++) {
            Ep1Progress.Activity.Row r = act[i];
            // With no definition for the row, its raw id is shown as the title.
            Ep1Progress.Activity.Def d = Ep1Progress.Activity.DefOf (r.Id);
            RectTransform row = AddRow (52f, out _);
            RanAtlasWindow.WrapInside (Label (row, 12f, 0f, w - 170f, 52f,
                d != null ? RanLocaleText.Data (d.Title) : r.Id.ToString (),
                Ep1ListWindow.TextOn, 13, TextAnchor.MiddleLeft), 1);
            Label (row, w - 156f, 0f, 144f, 52f, string.Format ("{0:N0} / {1:N0}", r.Now, r.Max),
                Ep1Theme.Gold, 13, TextAnchor.MiddleRight);
        }
        Section (Tr.T ("สำเร็จล่าสุด"));
        if (done == 0) InfoRow (Tr.T ("ยังไม่มีกิจกรรมที่สำเร็จ"), Ep1ListWindow.TextDim, 48f, 13);
        int n = 0;
        foreach (Ep1Progress.Activity.Row r in Ep1Progress.Activity.Done.Values) {
            // Takes the first 8 completed rows in the collection's enumeration order. The ninth
            // row fails the check and ends the loop.
            if (n++ >= 8) break;
            Ep1Progress.Activity.Def d = Ep1Progress.Activity.DefOf (r.Id);
            RectTransform row = AddRow (46f, out _);
            RanAtlasWindow.WrapInside (Label (row, 12f, 0f, w - 140f, 46f,
                d != null ? RanLocaleText.Data (d.Title) : r.Id.ToString (),
                Ep1ListWindow.Good, 13, TextAnchor.MiddleLeft), 1);
            Label (row, w - 126f, 0f, 114f, 46f, "✓ " + Tr.T ("สำเร็จ"), Ep1ListWindow.Good, 13,
                TextAnchor.MiddleRight);
        }
    }
    void Section (string title) {
        // The section header is a raised-colour row with a bold gold title.
        RectTransform r = AddRow (38f, out Image img);
        img.color = Ep1Theme.Raised;
        Label (r, 10f, 0f, RowWidth - 20f, 38f, title, Ep1Theme.Gold, 13, TextAnchor.MiddleLeft)
            .fontStyle = FontStyle.Bold;
    }

    // Shows the window filled with sample data.
    public static void ShowSample (Transform canvas, int page = PagePlayStats) {
        // Passes the given canvas to Get, where Open passes null.
        Ep7StudentRecordWindow w = Get<Ep7StudentRecordWindow> (ref instance, canvas);
        if (w == null) return;
        FillSample ();
        w.sample = true;
        // The sample page is not checked against the activity feature.
        w.page = page == PageActivity ? PageActivity : PagePlayStats;
        w.Show ();
        w.Rebuild ();
    }
    /// <summary>
    /// Overwrites the live shared MMR, PK and activity statics with fixed demonstration values.
    /// </summary>
    static void FillSample () {
        Ep1Progress.Mmr.Value = 1250;
        Ep7PkNet.PkScore = 184; Ep7PkNet.PkDeath = 97; Ep7PkNet.Record.Known = true;
        uint[,] rows = { {184,97,41}, {62,30,12}, {48,25,9}, {33,18,8},
            {20,11,6}, {15,9,4}, {6,4,2} };
        // Copies the 7x3 table into Record.Pvp.
        for (int a = 0; a < 7; a++)
            for (int f = 0; f < 3; f++) Ep7PkNet.Record.Pvp[a, f] = rows[a, f];
        uint[] combo = { 14, 7, 4, 2, 1, 1, 0, 0 };
        // The loop is bounded by both array lengths, so a shorter ComboCounts keeps only its
        // leading entries.
        for (int c = 0; c < Ep7PkNet.ComboCounts.Length && c < combo.Length; c++)
            Ep7PkNet.ComboCounts[c] = combo[c];
        Ep1Progress.Activity.Prog.Clear (); Ep1Progress.Activity.Done.Clear ();
        Ep1Progress.Activity.Point = 3450;
        int i = 0;
        // Uses at most the first 12 definitions. The first 4 become completed at 10/10, and the
        // rest are in progress at i % 10 out of 10, so the definition at index 5 shows 5/10.
        foreach (Ep1Progress.Activity.Def d in Ep1Progress.Activity.Defs) {
            if (i >= 12) break;
            Ep1Progress.Activity.Row r = new Ep1Progress.Activity.Row { Id = d.Id, Max = 10, Now = (uint) (i % 10) };
            if (i < 4) { r.Now = r.Max; Ep1Progress.Activity.Done[d.Id] = r; }
            else Ep1Progress.Activity.Prog[d.Id] = r;
            i++;
        }
    }
}
}
