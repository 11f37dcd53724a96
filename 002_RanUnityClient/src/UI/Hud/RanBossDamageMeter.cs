/*
 * Shows a single on-screen panel with a boss's HP and a damage ranking of up to five rows. Ensure
 * builds it once under a canvas, and Build lays it out hidden. Each Push goes to Redraw, which
 * shows the panel, fills the rows and moves the hide deadline forward. Update hides the panel when
 * that deadline passes and re-checks the fold state, kept in RanOverlayChrome under the
 * "bossmeter" key, every half second. Folding shrinks the panel to a pill whose title shows the
 * caller's rank in place of the boss name. FitName shortens long names and Compact shortens
 * numbers.
 */
using System;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{

    public sealed class RanBossDamageMeter : MonoBehaviour
    {
        /// <summary>
        /// One ranking row supplied by the caller. PartyId 0 marks an entry that IsMine matches by
        /// ChaNum alone, and a negative Dps leaves the DPS column blank.
        /// </summary>
        public struct Entry
        {
            public int    ChaNum;
            public string Name;
            public long   Damage;
            public int    PartyId;
            public int    Dps;
        }

        // Ink and status colours from the glass theme, gold from the Ep1 theme.
        static readonly Color Ink  = RanGlass.Ink;
        static readonly Color Dim  = RanGlass.Muted;
        static readonly Color Gold = Ep1Theme.Gold;
        static readonly Color Mine = RanGlass.Mint;

        /// <summary>
        /// The one live meter: Ensure builds nothing while it is set, Push does nothing while it is
        /// null, and OnDestroy clears it.
        /// </summary>
        static RanBossDamageMeter instance;

        public const int Rows = 5;
        const float Width   = 336f;
        const float HeadH   = 26f;  // subtitle row above the ranking rows
        const float BarH    = 30f;  // title row (glass radius = BarH / 2 when folded)
        const float Inset   = 4f;
        const float FoldSize = 26f;
        const float FoldW   = 214f;
        const float Radius  = 10f;
        const string DragKey = "bossmeter";
        const float RowH    = 28f;
        const float Pad     = 5f;
        /// <summary>
        /// Seconds of unscaled time after the last Push before Update hides the panel: IdleHide
        /// while the boss lives, DeadHold after a kill.
        /// </summary>
        const float IdleHide = 6f;
        const float DeadHold = 12f;
        const float TitleX  = 12f;
        const float NameX   = 24f;
        const float NameW   = 172f;
        const float AmountW = 58f;
        const float DpsW    = 64f;
        const float DpsX    = 260f;
        const float AmountX = 198f;  // 198+58 stops at 256 < 260

        readonly Text[] rank   = new Text[Rows];
        readonly Text[] who    = new Text[Rows];
        readonly Text[] amount = new Text[Rows];
        readonly Text[] dps    = new Text[Rows];
        readonly Image[] share  = new Image[Rows];
        readonly Image[] rowBg  = new Image[Rows];
        /// <summary>
        /// Cached so ApplyFold can swap the title between the two texts without fresh data from
        /// Push.
        /// </summary>
        string bossTitle = "", foldSummary = "";
        readonly string[] whoRaw = new string[Rows];  // ellipsised text must not become the new "full" name

        GameObject root;
        RectTransform body;
        Text title, subtitle, foldLabel;
        RectTransform hpFill;
        Image hpFillImage;

        /// <summary>
        /// With the constants above: 26 + 5 * 28 + 5 = 171, so the unfolded panel is 344 wide and
        /// 30 + 171 + 4 = 205 high.
        /// </summary>
        float BodyH => HeadH + Rows * RowH + Pad;
        float hideAt;

        // Polled so a fold state changed elsewhere is picked up even when no Push arrives.
        float nextFoldPoll;
        /// <summary>
        /// Null until the first ApplyFold, so the first comparison against the stored fold state
        /// always differs.
        /// </summary>
        bool? appliedFold;

        public static void Ensure(Transform canvas)
        {
            // Repeated calls are harmless, and a null canvas builds nothing.
            if (instance != null || canvas == null) return;
            var go = new GameObject("BossDamageMeter", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Stretched over the whole canvas so the panel's top-right anchor refers to the canvas
            // corner.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            instance = go.AddComponent<RanBossDamageMeter>();
            instance.Build();
        }

        void Build()
        {
            var font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 16);

            root = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            var prt = (RectTransform)root.transform;
            // Anchored and pivoted at the top-right, so the saved layout position is an offset
            // from that corner.
            prt.anchorMin = prt.anchorMax = new Vector2(1f, 1f);
            prt.pivot = new Vector2(1f, 1f);
            prt.anchoredPosition = RanHudLayout.Pos("bossMeter");
            prt.sizeDelta = new Vector2(Width + 2 * Inset, BarH + BodyH + Inset);
            RanGlass.Panel(root, Radius).raycastTarget = true;

            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(prt, false);
            this.body = (RectTransform)body.transform;
            this.body.anchorMin = this.body.anchorMax = new Vector2(0f, 1f);
            this.body.pivot = new Vector2(0f, 1f);
            // The body starts under the title bar, inset by 4 on the left. Folding hides this
            // whole subtree.
            this.body.anchoredPosition = new Vector2(Inset, -BarH);
            this.body.sizeDelta = new Vector2(Width, BodyH);

            RanOverlayChrome.TitleIndent(BarH);
            float titleIndent = TitleX;
            // Title width is 344 - 12 - 26 - 10 = 296, which leaves room for the fold chip and the
            // rounded corner.
            title = Text(prt, "Title", titleIndent, 6f, Width + 2 * Inset - titleIndent - FoldSize - Radius, 20, TextAnchor.MiddleLeft, Ink, 15, true);
            // The drag handle shares DragKey with the fold state.
            RanOverlayChrome.Handle(prt, BarH, BarH, DragKey);
            foldLabel = RanGlass.FoldChip(prt, BarH, FoldSize, font, ToggleFold);
            subtitle = Text(this.body, "Sub", Inset * 2f, 1f, Width - 4 * Inset, 15, TextAnchor.MiddleLeft, Dim, 13, false);

            // Boss HP at the top of the body, under the subtitle.
            hpFill = RanGlass.ThinBar(this.body, "BossHp", RanGlass.Hp, out hpFillImage);
            // ThinBar returns the fill, and its parent is the track, which is the object placed
            // here at y = -(26 - 7) = -19, 320 wide and 3 high.
            var hpRt = (RectTransform)hpFill.parent;
            hpRt.pivot = new Vector2(0f, 1f);
            hpRt.anchorMin = hpRt.anchorMax = new Vector2(0f, 1f);
            hpRt.anchoredPosition = new Vector2(Inset * 2f, -(HeadH - 7f));
            hpRt.sizeDelta = new Vector2(320, 3f);

            for (int i = 0; i < Rows; i++)
            {
                // Rows stack downward under the subtitle: row 0 starts at 26 and row 4 at 138. Row
                // 4 is 26 high, so it ends at 164, inside the body's 171.
                float y = HeadH + RowH * i;

                var rowObj = new GameObject("Row" + i, typeof(RectTransform), typeof(Image));
                rowObj.transform.SetParent(this.body, false);
                var rowRt = (RectTransform)rowObj.transform;
                rowRt.anchorMin = rowRt.anchorMax = new Vector2(0f, 1f);
                rowRt.pivot = new Vector2(0f, 1f);
                rowRt.anchoredPosition = new Vector2(Pad, -y);
                rowRt.sizeDelta = new Vector2(Width - 2 * Pad, RowH - 2f);
                rowBg[i] = rowObj.GetComponent<Image>();
                // A transparent background. In Redraw this object switches the whole row on and
                // off, since every cell is its child.
                rowBg[i].color = new Color(0, 0, 0, 0);
                rowBg[i].raycastTarget = false;

                var trackObj = new GameObject("ShareTrack", typeof(RectTransform), typeof(Image));
                trackObj.transform.SetParent(rowObj.transform, false);
                var track = (RectTransform)trackObj.transform;
                track.pivot = new Vector2(0, 0);
                track.anchorMin = track.anchorMax = new Vector2(0, 0);
                // A faint 2-high line along the bottom of the name column, 172 wide, that the
                // share fill grows inside.
                track.anchoredPosition = new Vector2(NameX, 2);
                track.sizeDelta = new Vector2(NameW, 2);
                var shareTrack = trackObj.GetComponent<Image>();
                shareTrack.color = new Color(1, 1, 1, .04f); shareTrack.raycastTarget = false;

                var shareObj = new GameObject("Share", typeof(RectTransform), typeof(Image));
                shareObj.transform.SetParent(trackObj.transform, false);
                var fill = (RectTransform)shareObj.transform;
                // Left pivot and zero start width, so Redraw can set the width and the fill grows
                // rightward from the name column's start.
                fill.pivot = new Vector2(0, .5f);
                fill.anchorMin = fill.anchorMax = new Vector2(0, .5f);
                fill.anchoredPosition = Vector2.zero;
                fill.sizeDelta = new Vector2(0, 2);
                share[i] = shareObj.GetComponent<Image>();
                share[i].color = RanGlass.Bar;
                share[i].raycastTarget = false;

                rank[i]   = Text(rowRt, "N", 4, 1, 20, 18, TextAnchor.MiddleLeft, Dim, 14);
                who[i]    = Text(rowRt, "Who", NameX, 1, NameW, 18, TextAnchor.MiddleLeft, Ink, 15);
                amount[i] = Text(rowRt, "Dmg", AmountX, 1, AmountW, 18, TextAnchor.MiddleRight, Ink, 15);
                dps[i]    = Text(rowRt, "Dps", DpsX,    1, DpsW,   18, TextAnchor.MiddleRight, Dim, 14);
            }

            // Applies the stored fold state before the panel is hidden, so the first Push already
            // shows the right size.
            ApplyFold();
            root.SetActive(false);

            // A local helper that captures the chosen font. Every y is measured down from the
            // parent's top edge.
            Text Text(Transform parent, string name, float x, float y, float w, float h,
                TextAnchor align, Color colour, int size, bool bold = false)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Text));
                go.transform.SetParent(parent, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);          // y is measured DOWN from the parent's top
                rt.anchoredPosition = new Vector2(x, -y);
                rt.sizeDelta = new Vector2(w, h);
                var t = go.GetComponent<Text>();
                t.font = font; t.fontSize = size; t.alignment = align;
                t.color = colour; t.raycastTarget = false;
                // Text overflows sideways instead of wrapping, so preferredWidth reports the full
                // single-line width that FitName measures.
                t.horizontalOverflow = HorizontalWrapMode.Overflow;
                t.verticalOverflow = VerticalWrapMode.Truncate;
                if (bold) t.fontStyle = FontStyle.Bold;
                RanGlass.Shade(t);
                return t;
            }
        }

        // Hide the entire Body when folded.
        void ApplyFold()
        {
            // Guards calls made before Build has created the panel.
            if (root == null || body == null) return;
            bool folded = RanOverlayChrome.GetFolded(DragKey);
            // Recording what was applied lets Update and Redraw notice when another caller changes
            // the stored state.
            appliedFold = folded;
            body.gameObject.SetActive(!folded);
            if (foldLabel != null) foldLabel.text = folded ? "+" : "−";
            // Folded: collapse to a glass pill.
            ((RectTransform)root.transform).sizeDelta
                = folded ? new Vector2(FoldW, BarH) : new Vector2(Width + 2 * Inset, BarH + BodyH + Inset);
            var bg = root.GetComponent<Image>();
            // Folded, the radius becomes 30 / 2 = 15, half the bar height, which turns the panel
            // into a pill.
            if (bg != null) RanGlass.Round(bg, folded ? BarH / 2f : Radius);
            if (title != null) title.text = folded ? foldSummary : bossTitle;
        }

        void OnDestroy() { if (instance == this) instance = null; }

        void Update()
        {
            // hideAt only matters while the panel is active, and every Redraw both activates the
            // panel and sets hideAt.
            if (root != null && root.activeSelf && Time.unscaledTime >= hideAt)
                root.SetActive(false);
            if (root != null && root.activeSelf && Time.unscaledTime >= nextFoldPoll)
            {
                // The fold state is polled at most twice a second, and only while the panel is
                // visible.
                nextFoldPoll = Time.unscaledTime + 0.5f;
                if (appliedFold != RanOverlayChrome.GetFolded(DragKey)) ApplyFold();
            }
        }

        // Mine = this character's row, or any row of the party the caller is in.
        static bool IsMine(in Entry e, int mine)
        {
            // Solo entry: it matches only when its ChaNum equals a non-zero mine. A party entry
            // matches when it has the same party id as the local client.
            if (e.PartyId == 0) return mine != 0 && e.ChaNum == mine;
            return RanPartyClient.PartyId == e.PartyId;
        }

        public static void Push(string bossName, int hp, int maxHp, long total, bool dead, int ownerChaNum, Entry[] top, int mine, int regenPerSecond = 0)
        {
            // Before Ensure, updates are dropped.
            if (instance == null) return;
            instance.Redraw(bossName, hp, maxHp, total, dead, ownerChaNum, top, mine, regenPerSecond);
        }

        void Redraw(string bossName, int hp, int maxHp, long total, bool dead, int ownerChaNum, Entry[] top, int mine, int regenPerSecond)
        {
            if (root == null) return;
            root.SetActive(true);
            // Each push restarts the countdown. A kill keeps the result up for 12 seconds,
            // otherwise the panel goes after 6 seconds without updates.
            hideAt = Time.unscaledTime + (dead ? DeadHold : IdleHide);

            // Clamps to at most five rows, and a null list shows none.
            int shown = top != null ? Mathf.Min(top.Length, Rows) : 0;

            if (dead)
            {
                string victor = null;
                // If the loot owner appears in the list, IsMine on its row replaces this default,
                // so a party member's win also counts as mine.
                bool victorIsMine = mine != 0 && ownerChaNum == mine;
                for (int i = 0; i < shown; i++)
                    if (top[i].ChaNum == ownerChaNum) { victor = top[i].Name; victorIsMine = IsMine(top[i], mine); break; }
                bossTitle = Tr.F("{0} — ล้มแล้ว", string.IsNullOrEmpty(bossName) ? Tr.T("บอส") : bossName);
                title.color = Gold;
                subtitle.text = victor != null ? Tr.F("ของตกเป็นของ {0} (ดาเมจสูงสุด)", victor) : Tr.T("ของตกเป็นของผู้ที่ทำดาเมจสูงสุด");
                subtitle.color = victorIsMine ? Mine : Dim;
            }
            else
            {
                bossTitle = string.IsNullOrEmpty(bossName) ? Tr.T("บอส") : bossName;
                title.color = Ink;
                // Example: hp 4567 of 10000 gives 45.67, which is floored to 45.6. Any hp above
                // zero shows at least 0.1, and full hp prints "100" with no decimal.
                float pct = maxHp > 0 ? Mathf.Clamp(hp * 100f / maxHp, 0f, 100f) : 0f;
                string hpPct = hp >= maxHp ? "100"
                    : (hp > 0 ? Mathf.Max(.1f, Mathf.Floor(pct * 10f) / 10f) : 0f).ToString("0.0");
                subtitle.text = regenPerSecond > 0
                    ? Tr.F("เลือด {0}% · ฟื้น {1}/วิ · รวม {2}", hpPct, Compact(regenPerSecond), Compact(total))
                    : Tr.F("เลือด {0}%  ·  ดาเมจรวม {1}", hpPct, Compact(total));
                subtitle.color = Dim;
            }
            // After a kill the bar is empty whatever hp was sent.
            RanGlass.SetBar(hpFill, hpFillImage, dead ? 0f : maxHp > 0 ? hp / (float)maxHp : 0f);

            int minePos = -1;
            for (int i = 0; i < shown; i++)
                if (IsMine(top[i], mine)) { minePos = i; break; }
            // Example: 2500 of 10000 total at row index 1 gives "#2 · 25%". With no row of mine,
            // or a zero total, the boss title is used.
            foldSummary = minePos >= 0 && total > 0
                ? Tr.F("ดาเมจ #{0} · {1}%", minePos + 1, Mathf.RoundToInt(top[minePos].Damage * 100f / total)) : bossTitle;

            bool folded = RanOverlayChrome.GetFolded(DragKey);
            if (appliedFold != folded) ApplyFold();
            // Set after ApplyFold so the newly built summary is shown, and coloured as mine when
            // folded with one of my rows in the list.
            title.text = folded ? foldSummary : bossTitle;
            if (folded && minePos >= 0) title.color = Mine;

            for (int i = 0; i < Rows; i++)
            {
                bool has = i < shown;
                rowBg[i].gameObject.SetActive(has);
                if (!has) continue;
                var e = top[i];
                bool mineRow = IsMine(e, mine);
                // Only after a kill is the loot owner's row picked out, and its gold wins over the
                // mine colour.
                bool ownerRow = dead && e.ChaNum == ownerChaNum;
                rank[i].text = (i + 1).ToString();
                rank[i].color = ownerRow ? Gold : Dim;
                // Only re-ellipsise when the SOURCE name changed — else FitName's own "…" comes back in
                // as the next name.
                string raw = e.Name ?? string.Empty;
                // Ordinal comparison against the raw name, so a fitted name is only remeasured
                // when the source text really changes.
                if (!string.Equals(whoRaw[i], raw, StringComparison.Ordinal))
                {
                    whoRaw[i] = raw;
                    FitName(who[i], raw, NameW);
                }
                who[i].color = ownerRow ? Gold : mineRow ? Mine : Ink;
                amount[i].text = Compact(e.Damage);
                amount[i].color = who[i].color;
                // A negative Dps blanks the column rather than showing zero.
                dps[i].text = e.Dps >= 0 ? Compact(e.Dps) + "/s" : string.Empty;
                dps[i].color = ownerRow || mineRow ? who[i].color : Dim;

                // Example: 2500 of 10000 total gives 172 * 0.25 = 43. Clamp01 caps the width at
                // the full column.
                float w = total > 0 ? NameW * Mathf.Clamp01(e.Damage / (float)total) : 0;
                share[i].rectTransform.sizeDelta = new Vector2(w, 2);
                share[i].color = ownerRow ? Gold : mineRow ? RanGlass.MintBar : new Color(1, 1, 1, .32f);
            }
        }

        // Ellipsize a name into maxWidth, keeping its start and any "(ปาร์ตี้)" tail;
        // each iteration re-measures (the glyphs aren't monospace, a count guess isn't enough).
        static void FitName(Text t, string name, float maxWidth)
        {
            t.text = name;
            if (t.preferredWidth <= maxWidth) return;
            const string tail = "(ปาร์ตี้)";
            string head = name;
            string keep = "";
            // A trailing tail marker is split off and re-added after each cut, so only the part
            // before it is shortened.
            if (name.EndsWith(tail, StringComparison.Ordinal)) { head = name.Substring(0, name.Length - tail.Length); keep = tail; }
            // Walks the cut point back one character at a time, keeping at least one character. If
            // even one character is too wide, the result is just the ellipsis and the tail.
            for (int i = head.Length - 1; i > 0; i--)
            {
                // Never split a surrogate pair — a lone \uD8xx renders as tofu.
                if (char.IsLowSurrogate(head[i])) continue;
                t.text = head.Substring(0, i) + "…" + keep;
                if (t.preferredWidth <= maxWidth) return;
            }
            t.text = "…" + keep;
        }

        /// <summary>
        /// Negative values show as 0. Digits after the point are cut off, not rounded: 999 → "999",
        /// 1234 → "1.2k", 1999 → "1.9k", 12000 → "12k", 123456 → "123k", 1500000 → "1.5M".
        /// </summary>
        static string Compact(long v)
        {
            if (v < 0) v = 0;
            if (v < 1000) return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            long div; string suf;
            if (v >= 1000000000L) { div = 1000000000L; suf = "B"; }
            else if (v >= 1000000L) { div = 1000000L; suf = "M"; }
            else { div = 1000L; suf = "k"; }
            long whole = v / div;
            // 3 significant figures.
            if (whole >= 100) return whole.ToString(System.Globalization.CultureInfo.InvariantCulture) + suf;
            // div / 10 isolates the first digit after the unit. For 1234, 1234 / 100 = 12, and 12
            // % 10 = 2.
            long frac = (v / (div / 10)) % 10;   // one decimal when whole < 100
            return frac == 0
                ? whole.ToString(System.Globalization.CultureInfo.InvariantCulture) + suf
                : whole.ToString(System.Globalization.CultureInfo.InvariantCulture) + "." + frac + suf;
        }

        void ToggleFold()
        {
            // Writes the shared state first, then applies it at once instead of waiting for the
            // half-second poll.
            RanOverlayChrome.SetFolded(DragKey, !RanOverlayChrome.GetFolded(DragKey));
            ApplyFold();
        }
    }
}
