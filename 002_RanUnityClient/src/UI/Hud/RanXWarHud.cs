/*
 * Builds and updates an on-screen card for the cross-server war, reading all of its data from
 * RanXWarClient's static state. Ensure creates the single instance under the front-most root
 * canvas and hooks DrawStats to RanXWarClient.StatsChanged; OnDestroy undoes both. Every frame,
 * Update shows or hides the card to follow RanXWarClient.InWar, and while the card is shown it
 * rebuilds the text twice a second. The rankings popup is filled only when StatsChanged fires,
 * after the stats button has requested data.
 */
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// "ไฟฟ้าข้ามเซิร์ฟ" status card, built in code like the other hud
    /// pieces, showing only while a war is running: state, the clock, both
    /// sides, each pillar's owner and the rankings button.
    public sealed class RanXWarHud : MonoBehaviour
    {
        /// <summary>
        /// Ensure checks this to avoid building a second card, and OnDestroy clears it so a later
        /// Ensure can rebuild.
        /// </summary>
        static RanXWarHud instance;
        RectTransform panel;
        RectTransform statsPanel;
        Text info;
        Text statsText;
        float nextDraw;

        /// <summary>
        /// Safe to call repeatedly. It returns at once if a card exists, and does nothing while
        /// there is no root canvas, so a later call can still succeed.
        /// </summary>
        public static void Ensure()
        {
            if (instance != null) return;
            Canvas canvas = null;
            // Picks the root canvas with the highest sortingOrder so the card draws above the
            // others; on a tie, the first one found is kept.
            foreach (var c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (c != null && c.isRootCanvas && (canvas == null || c.sortingOrder > canvas.sortingOrder)) canvas = c;
            if (canvas == null) return;
            var go = new GameObject("XWarHud", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            instance = go.AddComponent<RanXWarHud>();
            instance.Build();
            RanXWarClient.StatsChanged += instance.DrawStats;
        }

        void OnDestroy()
        {
            RanXWarClient.StatsChanged -= DrawStats;
            if (instance == this) instance = null;
        }

        void Build()
        {
            // Every size and offset is multiplied by hs, so the card scales with screen width.
            float hs = RanUiScale.HudScale(Screen.width);
            var rt = (RectTransform)transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Anchored and pivoted at top centre, so the card hangs 34 scaled units below the top
            // edge.
            rt.anchoredPosition = new Vector2(0f, -34f * hs);
            rt.sizeDelta = new Vector2(560f * hs, 96f * hs);
            panel = rt;
            var bg = gameObject.AddComponent<Image>();
            bg.color = Ep1Theme.A(Ep1Theme.Deep, 0.78f);
            bg.raycastTarget = false;

            info = MakeText(rt, "Info", 15, TextAnchor.UpperCenter, hs);
            var ir = info.rectTransform;
            ir.anchorMin = new Vector2(0f, 0f);
            ir.anchorMax = new Vector2(1f, 1f);
            // The 30-unit bottom inset leaves room for the buttons, which are 26 units tall and
            // sit 4 units up.
            ir.offsetMin = new Vector2(8f, 30f) * hs;
            ir.offsetMax = new Vector2(-8f, -4f) * hs;

            // Buttons are 128 wide and centred at ±70, so at hs 1 they span -134 to -6 and 6 to
            // 134.
            MakeButton(rt, Tr.T("สถิติ"), new Vector2(-70f, 4f) * hs, hs, Ep1Theme.Copper, ToggleStats);
            MakeButton(rt, Tr.T("ออกจากสงคราม"), new Vector2(70f, 4f) * hs, hs, new Color(0.62f, 0.26f, 0.24f), AskLeave);

            // rankings popup: opened by the stats button, closed by its own
            // button or when the war is over.
            var go = new GameObject("XWarStats", typeof(RectTransform), typeof(Image));
            // Parented to the canvas rather than the card, so Update's loop over the card's
            // children skips it and the popup must be closed separately.
            go.transform.SetParent(rt.parent, false);
            statsPanel = (RectTransform)go.transform;
            statsPanel.anchorMin = statsPanel.anchorMax = new Vector2(0.5f, 0.5f);
            statsPanel.sizeDelta = new Vector2(620f, 420f) * hs;
            go.GetComponent<Image>().color = Ep1Theme.A(Ep1Theme.Deep, 0.94f);
            statsText = MakeText(statsPanel, "Rows", 14, TextAnchor.UpperLeft, hs);
            statsText.rectTransform.anchorMin = Vector2.zero;
            statsText.rectTransform.anchorMax = Vector2.one;
            statsText.rectTransform.offsetMin = new Vector2(12f, 40f) * hs;
            statsText.rectTransform.offsetMax = new Vector2(-12f, -10f) * hs;
            MakeButton(statsPanel, Tr.T("ปิด"), new Vector2(0f, 6f) * hs, hs, Ep1Theme.Raised,
                () => statsPanel.gameObject.SetActive(false));
            statsPanel.gameObject.SetActive(false);
        }

        void Update()
        {
            // The background Image's enabled state records whether the card is shown, so children
            // are switched only when InWar changes.
            bool show = RanXWarClient.InWar;
            var bg = panel.GetComponent<Image>();
            if (bg.enabled != show)
            {
                foreach (Transform child in panel) child.gameObject.SetActive(show);
                bg.enabled = show;
                if (!show && statsPanel != null) statsPanel.gameObject.SetActive(false);
            }
            // Unscaled time keeps the half-second refresh running even when timeScale is zero.
            if (!show || Time.unscaledTime < nextDraw) return;
            nextDraw = Time.unscaledTime + 0.5f;
            Draw();
        }

        void Draw()
        {
            var sb = new StringBuilder();
            sb.Append("<color=#FFDC5C><b>").Append(Tr.T("ไฟฟ้าข้ามเซิร์ฟ")).Append("</b></color>  ");
            switch (RanXWarClient.State)
            {
                case RanXWarClient.XState.Ready:
                    sb.Append(Tr.F("เริ่มใน {0}", RanXWarClient.Clock(RanXWarClient.StartUnix))); break;
                case RanXWarClient.XState.Start:
                    sb.Append(Tr.F("เหลือ {0}", RanXWarClient.Clock(RanXWarClient.EndUnix))); break;
                // A WinnerWorld of 0 or more names the winner, -1 shows a draw, and any other
                // negative value shows the war as over.
                case RanXWarClient.XState.Done:
                    sb.Append(RanXWarClient.WinnerWorld >= 0
                        ? Tr.F("{0} ชนะ!", RanXWarClient.WorldName(RanXWarClient.WinnerWorld))
                        : RanXWarClient.WinnerWorld == -1 ? Tr.T("เสมอ") : Tr.T("จบแล้ว")); break;
                default:
                    sb.Append(Tr.T("รอเริ่ม")); break;
            }
            sb.Append('\n');
            // Only two sides are drawn. The side matching MySide is green, so if MySide is
            // neither, both are red.
            for (int i = 0; i < 2; i++)
            {
                var side = RanXWarClient.Sides[i];
                var colour = i == RanXWarClient.MySide ? "#7CFC7C" : "#FF8A80";
                if (i == 1) sb.Append("   vs   ");
                sb.Append("<color=").Append(colour).Append('>').Append(RanXWarClient.WorldName(side.World))
                  .Append("</color> ").Append(Tr.F("{0} คน · เสา {1}", side.Players, side.Pillars));
            }
            sb.Append('\n');
            // each pillar's owner and its hp % for my side (100 when I have no side)
            for (int i = 0; i < RanXWarClient.Pillars.Count; i++)
            {
                var p = RanXWarClient.Pillars[i];
                // A negative Owner shows "-"; otherwise Owner indexes Sides, so it must be 0 or 1.
                // Pillar numbers shown to the player start at 1.
                var ownerName = p.Owner < 0 ? "-" : RanXWarClient.WorldName(RanXWarClient.Sides[p.Owner].World);
                int mine = RanXWarClient.MySide is 0 or 1 ? p.HpPct[RanXWarClient.MySide] : 100;
                sb.Append(Tr.F("เสา{0}: {1} ({2}%)", i + 1, ownerName, mine))
                  .Append(i < RanXWarClient.Pillars.Count - 1 ? "   " : "");
            }
            info.text = sb.ToString();
        }

        /// <summary>
        /// Opening brings the popup to the front, shows a loading line and requests stats, which
        /// DrawStats writes in when they arrive; closing sends nothing.
        /// </summary>
        void ToggleStats()
        {
            bool open = !statsPanel.gameObject.activeSelf;
            statsPanel.gameObject.SetActive(open);
            if (open)
            {
                statsPanel.SetAsLastSibling();
                statsText.text = Tr.T("กำลังโหลด...");
                RanXWarClient.RequestStats();
            }
        }

        /// <summary>
        /// Runs on every StatsChanged, whether or not the popup is open.
        /// </summary>
        void DrawStats()
        {
            if (statsText == null) return;
            var sb = new StringBuilder();
            sb.Append("<b>").Append(Tr.T("อันดับ  ชื่อ@เซิร์ฟ  ฆ่า/ตาย  ดาเมจ")).Append("</b>\n");
            int i = 0;
            foreach (var row in RanXWarClient.Stats)
            {
                // The counter rises before the test, so the 26th row stops the loop; i stays 0
                // only for an empty list.
                if (++i > 25) break;
                sb.Append(i).Append(". ").Append(row.Name).Append('@').Append(RanXWarClient.WorldName(row.World))
                  .Append("  ").Append(row.Kills).Append('/').Append(row.Deaths)
                  .Append("  ").Append(row.Damage.ToString("N0")).Append('\n');
            }
            if (i == 0) sb.Append(Tr.T("ยังไม่มีข้อมูล"));
            statsText.text = sb.ToString();
        }

        // a confirmed leave, because coming back into this round is refused
        static void AskLeave()
        {
            RanConfirmDialog.Ask(Tr.T("ออกจากสงคราม"), Tr.T("ออกแล้วกลับเข้ารอบนี้ไม่ได้ และจะไม่ได้รับไอเทมรางวัลตอนจบ\nยืนยันออกจากไฟฟ้าข้ามเซิร์ฟ?"), RanXWarClient.SendLeave);
        }

        // --- widget builders ------------------

        static Text MakeText(RectTransform parent, string name, int size, TextAnchor anchor, float hs)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = RanFont.Main;
            // Example: size 13 at hs 0.7 gives 9.1, which rounds to 9 and is then raised to the
            // floor of 10.
            t.fontSize = Mathf.Max(10, Mathf.RoundToInt(size * hs));
            t.alignment = anchor;
            t.color = Color.white;
            t.supportRichText = true;
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            return t;
        }

        static void MakeButton(RectTransform parent, string label, Vector2 pos, float hs, Color colour, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject("Btn", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // With anchor and pivot at bottom centre, pos.x is the offset from the centre and
            // pos.y is the gap above the bottom edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(128f, 26f) * hs;
            go.GetComponent<Image>().color = colour;
            go.GetComponent<Button>().onClick.AddListener(onClick);
            var t = MakeText(rt, "Text", 13, TextAnchor.MiddleCenter, hs);
            t.text = label;
            t.rectTransform.anchorMin = Vector2.zero;
            t.rectTransform.anchorMax = Vector2.one;
            t.rectTransform.offsetMin = t.rectTransform.offsetMax = Vector2.zero;
        }
    }
}
