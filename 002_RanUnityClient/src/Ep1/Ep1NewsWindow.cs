/*
 * Shows a six-tab news window whose tab labels and page texts come from the game text tables, with
 * built-in text where a key is missing. Opening through the menu toggle creates the single
 * instance on first use and draws it. Each tab button stores its index and calls Rebuild, which
 * redraws the tab strip, the single text row and the close button.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// News window with six tabs. Tab names and tab texts are read from the
    /// game text tables (VOID_MAIN_NEWS_TEXT*, VOID_MAIN_NEWS_*), with built-in
    /// labels when a key is missing.
    /// </summary>
    public sealed class Ep1NewsWindow : Ep1ListWindow
    {
        private static Ep1NewsWindow instance;
        /// <summary>
        /// Index of the selected tab, 0 to 5; it lasts while the instance exists, so reopening
        /// shows the last tab.
        /// </summary>
        private int tab;

        protected override string Title { get { return RanGameText.GetOrNull("VOID_MAIN_NEWS_TEXT") ?? Tr.Pick("ข่าวสารเพิ่มเติม", "News"); } }
        protected override float Width { get { return 520f; } }
        protected override float Height { get { return 420f; } }
        protected override float HeaderH { get { return 44f; } }
        protected override float FooterH { get { return 46f; } }

        private static string TabName(int i)
        {
            // Tries the indexed word table first, then a text key with the 1-based number
            // appended; for tab 0 that is "VOID_MAIN_NEWS_TEXT1".
            string fromGame = RanGameWord.GetOrNull("VOID_MAIN_NEWS_TEXT", i + 1) ?? RanGameText.GetOrNull("VOID_MAIN_NEWS_TEXT" + (i + 1));
            if (!string.IsNullOrEmpty(fromGame)) { return fromGame; }
            // Built-in names are read by index, so i must be 0 to 5.
            return Tr.Pick(new[] { "ข่าวสาร", "คู่มือ", "ข้อมูลเซิร์ฟ", "RV", "สนับสนุน", "โค้ดของขวัญ" }[i],
                                new[] { "News", "Guide", "Server info", "RV", "Donation", "Gift code" }[i]);
        }

        public static void ToggleFromMenu()
        {
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            var w = Ensure(ref instance);
            if (w == null) { return; }
            w.Show();
            w.Rebuild();
        }

        private void Rebuild()
        {
            // wipe the old tab strip and footer before drawing them again
            for (int c = Body.childCount - 1; c >= 0; c--) { if (Body.GetChild(c).name.StartsWith("Btn_newstab")) { Destroy(Body.GetChild(c).gameObject); } }
            for (int c = Footer.childCount - 1; c >= 0; c--) { Destroy(Footer.GetChild(c).gameObject); }
            Header.text = string.Empty;
            float w = RowWidth;
            const int tabs = 6;
            // Each tab takes an equal share of the row width less 15 px of gaps; a 495 px row
            // gives (495 - 15) / 6 = 80 px tabs.
            float tw = (w - 15f) / tabs;
            // The copy i is captured so each button selects its own tab; the selected tab is drawn
            // blue.
            for (int ti = 0; ti < tabs; ti++) { int i = ti; Button(Body, "newstab" + ti, 8f + ti * (tw + 3f), 6f, tw, 30f, TabName(ti), ti == tab ? BtnBlue : BtnGrey, () => { tab = i; Rebuild(); }); }

            ClearRows();
            // Page text key is 1-based: tab 0 reads "VOID_MAIN_NEWS_1".
            string text = RanGameText.GetOrNull("VOID_MAIN_NEWS_" + (tab + 1)) ?? Tr.Pick("ยังไม่มีข่าวในหัวข้อนี้ - ติดตามประกาศจากทีมงาน GALDEZO", "No news in this section yet - watch for GALDEZO announcements");
            RectTransform box = AddRow(220f, out _);
            // Wrapping keeps long news text inside the 208 px tall label.
            Label(box, 10f, 6f, w - 20f, 208f, text, TextOn, 12, TextAnchor.UpperLeft).horizontalOverflow = HorizontalWrapMode.Wrap;

            // The close button is created again because the footer was emptied above.
            Button(Footer, "close", RowWidth - 100f, 2f, 100f, 34f, Tr.Pick("ปิด", "Close"), BtnGrey, Hide);
        }
    }
}
