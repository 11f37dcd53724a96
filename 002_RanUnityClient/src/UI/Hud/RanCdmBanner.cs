/*
 * Builds and drives a single overlay panel, anchored at the top centre, that is visible only while
 * RanCdmClient reports the player on the arena. Ensure creates it once under the canvas. Build
 * lays out a title bar with a clock, a body with the player's own line, a club scoreboard and a
 * safe-time line, plus a leave button outside the frame. It then subscribes Redraw to
 * RanCdmClient.Changed and starts hidden. Redraw shows or hides the panel and rewrites its text,
 * while Update polls the clock and safe countdown four times a second. All sizes are design units
 * multiplied by a scale taken from the canvas width.
 */
using System.Text;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;
using Gw = RanUnityClient.World.RanGameWord;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// แถบ CDM เฉพาะตอนอยู่ในสนาม – ชื่อและช่วงของสนาม, นาฬิกานับถอยหลัง,
    /// อันดับ/คิล/ตายของเรา, ตารางคะแนนชมรม และปุ่มออก
    /// </summary>
    public sealed class RanCdmBanner : MonoBehaviour
    {
        /// <summary>
        /// These sizes are in design units; Node and the sizeDelta assignments multiply them by
        /// scale.
        /// </summary>
        const float W = 430f;
        const float BarH = 30f;
        const float Inset = 3f;
        const float FoldSize = 26f;
        const float ClockW = 64f;
        const float BodyH = 180f;
        /// <summary>
        /// Key shared by the drag handle and the stored fold state.
        /// </summary>
        const string DragKey = "cdmbanner";
        static RanCdmBanner instance;

        /// <summary>สร้างครั้งเดียว</summary>
        public static void Ensure(Transform canvas)
        {
            // Returns early once a banner exists, so repeated calls create no duplicates.
            if (instance != null || canvas == null)
                return;
            GameObject go = new GameObject("CdmBanner");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanCdmBanner>();
            instance.Build(canvas);
        }

        GameObject root;
        RectTransform body;
        Text titleLine, clock, myLine, boardText, safeLine, foldLabel;
        Font font;
        // ตัวคูณขนาดตามความกว้าง canvas
        float scale = 1f;
        float nextRefresh;

        void Build(Transform canvas)
        {
            RectTransform canvasRect = canvas as RectTransform;
            // When the canvas has no RectTransform, a width of 1920 is assumed for scaling.
            scale = RanUiScale.HudScale(canvasRect != null ? canvasRect.rect.width : 1920f);
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            root = new GameObject("Strip", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            RectTransform rootRect = (RectTransform)root.transform;
            rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 1f);
            rootRect.pivot = new Vector2(0.5f, 1f);
            // กว้าง 436 = W + กรอบสองข้าง
            rootRect.anchoredPosition = new Vector2(0f, -64f) * scale;
            // The height is 30 + 180 + 3 = 213 design units when unfolded; ApplyFold later shrinks
            // it to the 30-unit bar.
            rootRect.sizeDelta = new Vector2(W + 2 * Inset, BarH + BodyH + Inset) * scale;
            Image frame = root.GetComponent<Image>();
            RanOverlayChrome.SkinFrame(frame, scale, 0.88f);
            frame.raycastTarget = true; // ลากแถบบน ไม่ทะลุไปกด World

            RanOverlayChrome.TitleBar(rootRect, BarH * scale);
            float frameW = W;
            // TitleIndent returns scaled pixels, and dividing by scale turns them back into design
            // units because Node multiplies by scale again.
            float my = RanOverlayChrome.TitleIndent(BarH * scale) / scale; // พ้นมุมมน
            float titleW = 338f; // ชื่อกินถึง 338 ที่เหลือเป็นนาฬิกา
            titleLine = Label(Node(rootRect, "Title", new Vector2(my, -5f), new Vector2(titleW - my, 20f)),
                "Club Death Match", 15, TextAnchor.MiddleLeft, new Color(1f, 0.85f, 0.4f));
            // The clock starts at x = 338 and is 64 wide, so it ends at 402 inside the 430-wide
            // frame.
            clock = Label(Node(rootRect, "Clock", new Vector2(titleW, -5f), new Vector2(ClockW, 20f)),
                string.Empty, 16, TextAnchor.MiddleRight, Color.white);
            RanOverlayChrome.Handle(rootRect, BarH * scale, 34f * scale, DragKey);
            // Flips the stored fold flag first, so ApplyFold reads the new value.
            foldLabel = RanOverlayChrome.FoldButton(rootRect, BarH * scale, FoldSize * scale, font, () =>
            {
                RanOverlayChrome.SetFolded(DragKey, !RanOverlayChrome.GetFolded(DragKey));
                ApplyFold();
            });

            body = Node(rootRect, "Body", new Vector2(Inset, -BarH), new Vector2(frameW, BodyH));
            myLine = Label(Node(body, "Mine", new Vector2(8f, -4f), new Vector2(frameW - 16f, 18f)),
                string.Empty, 13, TextAnchor.MiddleLeft, new Color(0.6f, 0.85f, 1f));
            // The board is 220 wide and the safe line starts at 224, so the two sit side by side
            // with a 4-unit gap.
            RectTransform board = Node(body, "Board", new Vector2(0f, -26f), new Vector2(220f, BodyH - 30f));
            Image boardBg = board.gameObject.AddComponent<Image>();
            boardBg.color = new Color(0.05f, 0.06f, 0.08f, 0.7f);
            boardBg.raycastTarget = false;
            boardText = Label(board, string.Empty, 12, TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.92f));
            boardText.horizontalOverflow = HorizontalWrapMode.Overflow;
            safeLine = Label(Node(body, "Safe", new Vector2(224f, -26f), new Vector2(frameW - 224f, 20f)),
                string.Empty, 13, TextAnchor.MiddleLeft, new Color(1f, 0.6f, 0.4f));

            // ปุ่มออกจากสนาม ติดขอบขวานอกแถบ
            GameObject leave = new GameObject("Leave", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            leave.transform.SetParent(rootRect, false);
            RectTransform leaveRect = (RectTransform)leave.transform;
            leaveRect.anchorMin = leaveRect.anchorMax = new Vector2(1f, 1f);
            // A left pivot on a right anchor places the button outside the frame's right edge, 6
            // units away from it.
            leaveRect.pivot = new Vector2(0f, 1f);
            leaveRect.anchoredPosition = new Vector2(6f * scale, 0f);
            leaveRect.sizeDelta = new Vector2(56f, BarH) * scale;
            Image leaveBg = leave.GetComponent<Image>();
            leaveBg.sprite = RanHudSkin.RectButton;
            leaveBg.type = Image.Type.Sliced;
            // Scales the sliced border along with the panel; the 0.01 floor keeps the division
            // away from zero.
            leaveBg.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            leaveBg.color = new Color(0.55f, 0.16f, 0.14f, 0.95f);
            Text leaveLabel = Label(leaveRect, Tr.T("ออก"), 14, TextAnchor.MiddleCenter, Color.white);
            RanHudButton leaveButton = leave.GetComponent<RanHudButton>();
            leaveButton.Id = "cdm_leave";
            leaveButton.Init(leaveBg, null, leaveLabel);
            // Asks for confirmation before RanCdmClient.RequestLeave is called.
            leaveButton.Pressed += () => RanEventWindow.AskLeaveWar("Club Death Match", RanCdmClient.RequestLeave);

            // Applies the fold state saved earlier; the panel then stays hidden until Redraw sees
            // OnArena.
            ApplyFold();
            RanCdmClient.Changed += Redraw;
            root.SetActive(false);
        }

        void ApplyFold()
        {
            if (root == null || body == null)
                return;
            bool folded = RanOverlayChrome.GetFolded(DragKey);
            body.gameObject.SetActive(!folded);
            if (foldLabel != null)
                foldLabel.text = folded ? "+" : "−";
            // พับเหลือแค่แถบชื่อ
            ((RectTransform)root.transform).sizeDelta = new Vector2(W + 2 * Inset, folded ? BarH : BarH + BodyH + Inset) * scale;
        }

        /// <summary>
        /// Clearing instance lets a later Ensure build a new banner.
        /// </summary>
        void OnDestroy()
        {
            RanCdmClient.Changed -= Redraw;
            if (instance == this)
                instance = null;
        }

        /// <summary>
        /// Throttled to one update every 0.25 s of unscaled time, so changes to the time scale do
        /// not slow the countdowns.
        /// </summary>
        void Update()
        {
            if (root == null || !root.activeSelf)
                return;
            if (Time.unscaledTime < nextRefresh)
                return;
            nextRefresh = Time.unscaledTime + 0.25f;
            if (RanCdmClient.InBattle)
            {
                // For example, RemainNow 125.2 rounds up to 126, which shows as "2:06".
                int left = Mathf.CeilToInt(RanCdmClient.RemainNow);
                clock.text = string.Format("{0}:{1:00}", left / 60, left % 60);
            }
            else
                clock.text = string.Empty;
            float safeLeft = RanCdmClient.SafeSecondsLeft;
            // The safe line is emptied once the remaining time is not positive.
            safeLine.text = safeLeft > 0f ? Tr.F("{0} {1} วิ", Gw.Get("CDM_SAFE_TIME", 0), Mathf.CeilToInt(safeLeft)) : string.Empty;
        }

        /// <summary>เปิดเฉพาะตอนอยู่ในสนาม แล้ววาดช่วง/อันดับ/ตารางคะแนนใหม่</summary>
        void Redraw()
        {
            if (root == null)
                return;
            bool onArena = RanCdmClient.OnArena;
            root.SetActive(onArena);
            if (!onArena)
                return;
            // หัวแถบตามช่วงของสนาม
            string stage;
            // Values 1 to 4 select the stage text; any other value shows the closed text.
            switch (RanCdmClient.State)
            {
                case 1: stage = Tr.T("สนามเปิด รอเริ่ม"); break;
                case 2: stage = Gw.Get("RN_CDM_PROEGSS_TEXT", 0); break;
                case 3: stage = Tr.T("จบแล้ว กำลังแจกรางวัล"); break;
                case 4: stage = Tr.T("จบแล้ว กำลังเคลียร์สนาม"); break;
                default: stage = Tr.Pick("ปิด", "Closed"); break;
            }
            titleLine.text = RanCdmClient.Name + " · " + stage;
            string rankWord = Gw.Get("CDM_RANKING_DISPLAY", 0);
            string killWord = Gw.Get("CDM_RANKING_DISPLAY", 1);
            string deathWord = Gw.Get("CDM_RANKING_DISPLAY", 2);
            // A MyRank of 0 or less is treated as having no score yet.
            myLine.text = RanCdmClient.MyRank > 0
                ? string.Format("{0}{1} {2}:{3} {4}:{5}", RanCdmClient.MyRank, Gw.Get("RN_CDM_RANKING_TEXT", 0), killWord, RanCdmClient.MyKills, deathWord, RanCdmClient.MyDeaths)
                : Tr.F("{0}ของคุณยังไม่มีคะแนน", rankWord);
            // Each row pads its rank to two characters. The trailing newline is trimmed, and an
            // empty board shows a placeholder instead.
            StringBuilder rows = new StringBuilder();
            foreach (RanCdmClient.RankRow row in RanCdmClient.Board)
                rows.Append(string.Format("{0,2}{1} {2}  {3}:{4} {5}:{6}\n",
                    row.Rank, Gw.Get("RN_CDM_RANKING_TEXT", 0), row.Club, killWord, row.Kills, deathWord, row.Deaths));
            boardText.text = rows.Length == 0 ? Tr.T("ยังไม่มีคะแนน") : rows.ToString().TrimEnd();
            // ให้ Update วาดนาฬิกาทันที
            nextRefresh = 0f;
        }

        /// <summary>
        /// Anchors to the parent's top-left, so a negative y moves down; the position and size are
        /// given in design units.
        /// </summary>
        RectTransform Node(RectTransform parent, string name, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = pos * scale;
            r.sizeDelta = size * scale;
            return r;
        }

        /// <summary>
        /// The text fills its parent with 4-unit side padding, and its font size is scaled with a
        /// floor of 8. Raycasts are off so input reaches the frame.
        /// </summary>
        Text Label(RectTransform parent, string content, int size, TextAnchor align, Color colour)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(4f * scale, 0f);
            r.offsetMax = new Vector2(-4f * scale, 0f);
            Text t = go.GetComponent<Text>();
            t.font = font;
            t.text = content;
            t.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            t.alignment = align;
            t.color = colour;
            t.raycastTarget = false;
            Shadow shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1.2f, -1.2f);
            return t;
        }
    }
}
