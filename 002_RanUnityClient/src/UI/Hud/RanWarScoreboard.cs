/*
 * Builds a small draggable kill-ranking plate on the HUD. It merges the scoreboards of every war
 * reported by RanClubBattleClient into one list sorted by score, showing at most the top five
 * rows. Create builds the whole hierarchy once. Update polls every half second of unscaled time
 * and shows the plate only while in battle on a club battle zone map, repainting it when it turns
 * visible. Repaint also runs on RanClubBattleClient.Changed; it either collapses the plate to a
 * header carrying our side's rank or redraws the rows and resizes the plate.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>คะแนนแข่ง — อันดับสังหารในสนามวอร์</summary>
    public sealed class RanWarScoreboard : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes in UI units: the plate is Width plus one Inset on each side wide, and each
        /// rank row is RowH tall inside a body padded by Pad at top and bottom.
        /// </summary>
        const float Width = 240f, HeaderH = 30f, RowH = 22f, Pad = 6f;
        const float Inset = 3f, FoldSize = 26f;
        /// <summary>
        /// Key handed to RanDraggableWindow.Attach for this plate.
        /// </summary>
        const string DragKey = "warscoreboard";

        static readonly Color PlateBack = Ep1Theme.A(Ep1Theme.Panel, 0.88f);
        static readonly Color PlateEdge = Ep1Theme.Raised;
        static readonly Color HeaderInk = new Color(1.00f, 0.92f, 0.68f);
        static readonly Color MineInk = new Color(1.00f, 0.84f, 0.42f);
        static readonly Color EnemyInk = new Color(0.98f, 0.52f, 0.48f);

        RectTransform root, body;
        Text headerLabel;
        Text toggleLabel;
        readonly List<Text> lines = new List<Text>();
        Font font;
        /// <summary>
        /// Unscaled time before which Update skips its visibility check; it starts at zero, so the
        /// first frame always checks.
        /// </summary>
        float nextPoll;

        /// <summary>
        /// Ranks past this count are cut after sorting, in the unfolded view only.
        /// </summary>
        const int TopN = 5;

        /// <summary>หลายวอร์รวมเป็นตารางเดียว เรียงตามคะแนน
        /// พับได้ — สถานะพับและตำแหน่งจำไว้ใน PlayerPrefs</summary>
        const string PrefX = "Ran_WarBoard_X", PrefY = "Ran_WarBoard_Y", PrefHidden = "Ran_WarBoard_Hidden";

        /// <summary>
        /// Read from PlayerPrefs on every access, so the folded state survives restarts; a missing
        /// key reads as 0, so the board starts unfolded. The setter saves at once.
        /// </summary>
        static bool Hidden
        {
            get => PlayerPrefs.GetInt(PrefHidden, 0) != 0;
            set { PlayerPrefs.SetInt(PrefHidden, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Creates a host under parent and builds the plate inside it; the plate stays inactive
        /// until Update sees a battle.
        /// </summary>
        public static RanWarScoreboard Create(RectTransform parent)
        {
            var go = new GameObject("RanWarScoreboard", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var b = go.AddComponent<RanWarScoreboard>();
            b.Build(go.GetComponent<RectTransform>());
            return b;
        }

        void Build(RectTransform host)
        {
            // The host stretches over its parent, so the plate's top-right anchor refers to the
            // parent's top-right corner.
            host.anchorMin = Vector2.zero; host.anchorMax = Vector2.one;
            host.offsetMin = host.offsetMax = Vector2.zero;

            var plate = new GameObject("Board", typeof(RectTransform), typeof(Image));
            plate.transform.SetParent(host, false);
            var p = (RectTransform)plate.transform;
            root = p;
            RanGlass.Panel(plate, 10f).raycastTarget = true;
            // With anchor and pivot both at the top-right, the default (-12, -260) puts the
            // plate's corner 12 units left of and 260 below the parent's corner; the saved X/Y
            // replace it only when both keys exist.
            p.anchorMax = p.anchorMin = new Vector2(1, 1); p.pivot = new Vector2(1, 1);
            p.anchoredPosition = new Vector2(-12, -260);
            if (PlayerPrefs.HasKey(PrefX) && PlayerPrefs.HasKey(PrefY))
                p.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(PrefX), PlayerPrefs.GetFloat(PrefY));
            // Header height only for now; Repaint sets the real size.
            p.sizeDelta = new Vector2(Width + Inset * 2f, HeaderH);
            // Falls back to an OS Arial font when RanFont.Main is null.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            var header = new GameObject("Header", typeof(RectTransform), typeof(Image));
            header.transform.SetParent(p, false);
            var h = header.GetComponent<RectTransform>();
            h.anchorMin = new Vector2(0, 1); h.anchorMax = new Vector2(1, 1);
            h.pivot = new Vector2(0, 1);
            h.anchoredPosition = Vector2.zero;
            h.sizeDelta = new Vector2(0f, HeaderH);
            var hi = header.GetComponent<Image>();
            // Transparent but a raycast target, so the header strip catches the drag input.
            hi.color = new Color(0f, 0f, 0f, 0f);
            hi.raycastTarget = true;
            {
                RanDraggableWindow.Attach(p, h, DragKey);
                float tx = 12f;
                // Title width is the plate width minus the 12 left margin, the fold button and an
                // 8 gap: 246 - 12 - 26 - 8 = 200.
                headerLabel = MakeText(h, "Title", new Vector2(tx, 0), new Vector2(Width + Inset * 2f - tx - FoldSize - 8f, HeaderH),
                    14, RanGlass.Ink, TextAnchor.MiddleLeft, true);
                headerLabel.text = Tr.T("อันดับสังหาร");

                var togG = new GameObject("Toggle", typeof(RectTransform), typeof(Image));
                togG.transform.SetParent(h, false);
                var togR = togG.GetComponent<RectTransform>();
                togR.anchorMax = togR.anchorMin = new Vector2(1f, 0.5f);
                togR.pivot = new Vector2(1f, 0.5f);
                togR.anchoredPosition = new Vector2(-4f, 0f);
                togR.sizeDelta = new Vector2(FoldSize, FoldSize);
                var togImg = togG.GetComponent<Image>();
                togImg.color = new Color(0f, 0f, 0f, 0f);
                togImg.raycastTarget = true;
                toggleLabel = MakeText(togR, "T", Vector2.zero, new Vector2(FoldSize, FoldSize), 16, RanGlass.Muted, TextAnchor.MiddleCenter);
                var btn = togG.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                // Flips the stored flag, then redraws in the new folded or unfolded state.
                btn.onClick.AddListener(() => { Hidden = !Hidden; Repaint(); });
            }

            var body = new GameObject("Body", typeof(RectTransform), typeof(Image));
            body.transform.SetParent(p, false);
            this.body = body.GetComponent<RectTransform>();
            this.body.anchorMax = this.body.anchorMin = new Vector2(0, 1);
            this.body.pivot = new Vector2(0, 1);
            // The body sits directly under the header, inset by Inset from the left edge.
            this.body.anchoredPosition = new Vector2(Inset, -HeaderH);
            this.body.sizeDelta = new Vector2(Width, RowH + Pad * 2f);
            var bodyImg = body.GetComponent<Image>();
            bodyImg.color = new Color(0f, 0f, 0f, 0f);
            bodyImg.raycastTarget = true;

            // Starts hidden; Update activates it. This subscription is paired with the removal in
            // OnDestroy.
            root.gameObject.SetActive(false);
            RanClubBattleClient.Changed += Repaint;
        }

        void OnDestroy() => RanClubBattleClient.Changed -= Repaint;

        void Update()
        {
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.5f;
            // Visible only while in battle and on a map that counts as a club battle zone.
            bool show = RanClubBattleClient.InBattle && RanClubBattleClient.IsClubBattleZone(GameSession.MapId);
            if (root.gameObject.activeSelf != show)
            {
                root.gameObject.SetActive(show);
                // Repaint ignores calls while the plate is inactive, so turning it on needs an
                // explicit repaint to replace stale rows.
                if (show) Repaint();
            }
        }

        void Repaint()
        {
            // Change events that arrive while the plate is hidden are dropped here; the next
            // activation repaints.
            if (root == null || !root.gameObject.activeSelf) return;
            bool folded = Hidden;
            toggleLabel.text = folded ? "+" : "−";
            body.gameObject.SetActive(!folded);

            // รวมทุกวอร์ แล้วเรียงจากคะแนนสูงสุด — รหัสกิจกรรมไม่ได้แสดง เพราะคนเล่น
            // ไม่ได้จำไว้ว่าสนามไหนคืออะไร มันแค่ซ้ำ
            var all = new List<(string name, int score, bool mine)>();
            // Each war's Board holds (name, score, mine) tuples; all wars are pooled into one
            // list.
            foreach (var w in RanClubBattleClient.Wars) all.AddRange(w.Board);
            // Sorts in descending order of score. List.Sort is not stable, so entries with tied
            // scores may change order between repaints.
            all.Sort((a, b) => b.score.CompareTo(a.score));

            var plate = root.GetComponent<Image>();

            if (folded)
            {
                // พับแล้วไม่แสดงแถว — อันดับของฝ่ายเราโผล่ในหัวข้อแทน
                string title = Tr.T("อันดับสังหาร");
                // The rank is the position in the full merged list before any trimming. For
                // example, if our entry is third with 12 kills, the header shows rank 3 and 12; if
                // no entry is ours, the plain title stays.
                for (int i = 0; i < all.Count; i++)
                    if (all[i].mine) { title = Tr.F("วอร์ #{0} · {1} คิล", i + 1, all[i].score); break; }
                headerLabel.text = title;
                // Mint only when our rank has replaced the default title, detected by comparing
                // against the translated default text.
                headerLabel.color = title == Tr.T("อันดับสังหาร") ? RanGlass.Ink : RanGlass.Mint;
                // เหลือแค่แถบหัว จะได้ไม่บังภาพข้างล่าง
                root.sizeDelta = new Vector2(Mathf.Min(Width + Inset * 2, 210f), HeaderH);
                RanGlass.Round(plate, 15f);
                return;
            }
            headerLabel.text = Tr.T("อันดับสังหาร");
            headerLabel.color = RanGlass.Ink;
            RanGlass.Round(plate, 10f);

            if (all.Count > TopN) all.RemoveRange(TopN, all.Count - TopN);

            // สร้างแถวจนพอ — แถวคือ Text คนละชิ้น ไม่ใช่ตัวขึ้นบรรทัดใหม่ของชิ้นเดียว
            while (lines.Count < Mathf.Max(1, all.Count)) lines.Add(MakeLine(lines.Count));

            for (int i = 0; i < lines.Count; i++)
            {
                bool show = i < all.Count || (all.Count == 0 && i == 0);
                lines[i].gameObject.SetActive(show);
                if (!show) continue;
                if (all.Count == 0)
                {
                    lines[i].text = Tr.T("ยังไม่มีการสังหาร");
                    lines[i].color = RanGlass.Faint;
                    continue;
                }
                var d = all[i];
                // The rank number is greyed through rich text, which MakeLine enables.
                lines[i].text = $"<color=#8A9099>{i + 1}</color>  {d.name}   {d.score}";
                // Our side's rows are mint and everyone else's use the enemy colour.
                lines[i].color = d.mine ? RanGlass.Mint : RanGlass.Enemy;
            }

            // Example: 3 entries give a body 3*22 + 12 = 78 tall and a plate 30 + 66 + 12 + 3 =
            // 111 tall and 246 wide. With no entries, one row is still reserved for the notice.
            int rows = Mathf.Max(1, all.Count);
            body.sizeDelta = new Vector2(Width, rows * RowH + Pad * 2f);
            root.sizeDelta = new Vector2(Width + Inset * 2f, HeaderH + rows * RowH + Pad * 2f + Inset);
        }

        Text MakeLine(int index)
        {
            var t = MakeText(body, "Line" + index,
                new Vector2(Pad, Pad + index * RowH), new Vector2(Width - Pad * 2, RowH),
                14, Color.white, TextAnchor.MiddleLeft);
            t.supportRichText = true;
            return t;
        }

        /// <summary>
        /// Places a top-left-anchored label. pos.y counts downward and is negated here. Text
        /// overflows in both directions instead of clipping, and the label takes no raycasts, so
        /// clicks reach the header or button underneath.
        /// </summary>
        Text MakeText(RectTransform parent, string name, Vector2 pos, Vector2 size,
                      int fontSize, Color ink, TextAnchor align, bool bold = false)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.pivot = new Vector2(0, 1);
            r.anchorMax = r.anchorMin = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(pos.x, -pos.y);
            r.sizeDelta = size;
            var t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = fontSize;
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = align;
            t.color = ink;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.2f, -1.2f);
            return t;
        }
    }
}
