/*
 * Builds and runs a club death match scoreboard overlay on the HUD. Ensure creates one board under
 * a canvas. Build lays out the frame, title bar, clock, fold button, body text and two side
 * buttons, then subscribes Redraw to Ep7CdmNet.Changed. Update ticks the network helper every
 * frame, requests fresh scores and redraws when the map id changes, and refreshes the countdown
 * clock every half second while the board is visible. Redraw shows the board only while
 * Ep7CdmNet.OnField is true and fills the body from the First and Mine records. The fold state is
 * stored by RanOverlayChrome under DragKey.
 */
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// กระดานคะแนน CDM ระหว่างอยู่ในสนาม.
    ///
    /// ตำแหน่ง (-220,-150) กว้าง 460 / หัว 34 / ตัว 150 · แถว:
    /// หัว = ความคืบหน้า ("ศึก") ก่อนจบ / ("รางวัล") หลังจบ ·
    /// อันดับ 1 · แถวคลับเรา · คะแนนคู่ · ปุ่ม "ออก" เฉพาะหลังจบ (State == 3)
    /// </summary>
    public sealed class Ep7CdmBoard : MonoBehaviour
    {
        /// <summary>
        /// The one board shared by every Ensure call. OnDestroy clears it so a later Ensure can
        /// build a new board.
        /// </summary>
        static Ep7CdmBoard instance;

        public static void Ensure(Transform canvas)
        {
            // Repeated calls build nothing new once a board exists. A null canvas builds nothing.
            if (instance != null || canvas == null)
            {
                return;
            }
            var go = new GameObject("Ep7CdmBoard");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<Ep7CdmBoard>();
            instance.Build(canvas);
        }

        /// <summary>
        /// Layout sizes are in unscaled units and are multiplied by scale where they are applied.
        /// </summary>
        const float W = 460f;
        const float BarH = 34f;
        const float Inset = 3f;
        const float FoldSize = 30f;
        const float ClockW = 84f;
        const float BodyH = 150f;
        /// <summary>
        /// Key that RanOverlayChrome uses for both the drag handle and the stored fold flag.
        /// </summary>
        const string DragKey = "ep7cdmboard";

        GameObject root;
        RectTransform body;
        Text titleLine;
        Text clock;
        Text bodyText;
        Text foldLabel;
        GameObject leaveButton;
        Font font;
        float scale = 1f;
        int minFont = 18;
        int bodyFont = 19;
        /// <summary>
        /// Unscaled time at which Update next rewrites the clock.
        /// </summary>
        float nextRefresh;

        void Build(Transform canvas)
        {
            var host = canvas as RectTransform;
            // The HUD scale comes from the canvas width. It falls back to 1920 when the canvas is
            // not a RectTransform.
            scale = RanUiScale.HudScale(host != null ? host.rect.width : 1920f);
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            float ratio = Ep1Theme.FontUnit(canvas);
            // Label clamps every size up to minFont, so no text on the board is smaller than
            // minFont.
            minFont = Ep1Theme.FontPx(23, ratio);
            bodyFont = Ep1Theme.FontPx(24, ratio);
            root = new GameObject("Board", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            var rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-220f, -150f) * scale;
            var frame = root.GetComponent<Image>();
            RanOverlayChrome.SkinFrame(frame, scale, 0.88f);
            frame.raycastTarget = true;
            RanOverlayChrome.TitleBar(rect, BarH * scale);
            // Divided by scale because Node multiplies positions by scale again.
            float indent = RanOverlayChrome.TitleIndent(BarH * scale) / scale;
            // The x where the clock starts: 460 - 30 - 84 - 2 = 344. The title runs from indent to
            // 344 and the clock from 344 to 428, which leaves the right end for the fold button.
            float fold = W - FoldSize - ClockW - 2f;
            titleLine = Label(Node(rect, "Title", new Vector2(indent, -4f),
                new Vector2(fold - indent, 26f)), string.Empty, bodyFont,
                TextAnchor.MiddleLeft, Ep1Theme.Gold);
            clock = Label(Node(rect, "Clock", new Vector2(fold, -4f),
                new Vector2(ClockW, 26f)), string.Empty, bodyFont,
                TextAnchor.MiddleRight, Ep1Theme.Light);
            RanOverlayChrome.Handle(rect, BarH * scale, 38f * scale, DragKey);
            foldLabel = RanOverlayChrome.FoldButton(rect, BarH * scale, FoldSize * scale
                , font, () =>
            {
                // Flips the stored flag first, then resizes the board to match it.
                RanOverlayChrome.SetFolded(DragKey, !RanOverlayChrome.GetFolded(DragKey));
                ApplyFold();
            });
            body = Node(rect, "Body", new Vector2(Inset, -BarH), new Vector2(W, BodyH));
            bodyText = Label(body, string.Empty, minFont, TextAnchor.UpperLeft,
                Ep1Theme.Light);
            bodyText.supportRichText = true;
            bodyText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Side buttons anchor at the frame's top-left with a right pivot, so they hang outside
            // the left edge. Rank sits at y 0 and Leave 46 units below it.
            SideButton(rect, "Rank", 0f, Tr.T("อันดับ"), Ep1Theme.Raised,
                () => Ep7CdmWindow.Open(true));
            // ปุ่ม "ออก" โชว์เฉพาะตอนจบ + กล่องคอนเฟิร์มก่อนออก
            leaveButton = SideButton(rect, "Leave", 36f + 10f,
                Word("PVP_CLUB_DEATH_MATCH_RANKING", 0, Tr.T("ออก")),
                Ep1Theme.Danger, () => RanConfirmDialog.Ask(Title(),
                Tr.T("ออกจากสนามศึกคลับเดธแมตช์?"), Ep7CdmNet.SendMapExit, true));
            // Sizes the frame to the stored fold state before the board is first shown.
            ApplyFold();
            // OnDestroy removes this handler again.
            Ep7CdmNet.Changed += Redraw;
            // Starts hidden; Redraw alone decides visibility from OnField.
            root.SetActive(false);
        }

        static string Word(string key, int i, string fallback)
        {
            return Ep7CdmNet.Word(key, i, fallback);
        }

        static string Title()
        {
            return Word("PVP_CLUB_DEATH_MATCH_PAGE_TEXT", 0, Tr.T("คลับเดธแมตช์ (CDM)"));
        }

        GameObject SideButton(RectTransform frame, string id, float y, string caption,
            Color face, System.Action onPress)
        {
            var go = new GameObject(id, typeof(RectTransform), typeof(Image),
                typeof(RanHudButton));
            go.transform.SetParent(frame, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-6f * scale, -y * scale);
            rect.sizeDelta = new Vector2(ClockW, 42f) * scale;
            var image = go.GetComponent<Image>();
            image.sprite = RanHudSkin.RectButton;
            image.type = Image.Type.Sliced;
            // The inverse of scale keeps the sliced border in step with the button size. The 0.01
            // floor avoids dividing by zero.
            image.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            image.color = face;
            var text = Label(rect, caption, bodyFont, TextAnchor.MiddleCenter,
                Ep1Theme.Light);
            text.fontStyle = FontStyle.Bold;
            var button = go.GetComponent<RanHudButton>();
            button.Id = "ep7cdm_" + id;
            button.Init(image, null, text);
            button.Pressed += onPress;
            return go;
        }

        /// <summary>
        /// Resizes root from the stored fold flag. At scale 1 a folded board is 466 by 34, and an
        /// open one is 466 by 187 (34 + 150 + 3).
        /// </summary>
        void ApplyFold()
        {
            if (root == null || body == null)
            {
                return;
            }
            bool folded = RanOverlayChrome.GetFolded(DragKey);
            body.gameObject.SetActive(!folded);
            if (foldLabel != null)
            {
                foldLabel.text = folded ? "+" : "−";
            }
            ((RectTransform)root.transform).sizeDelta = new Vector2
                (W + 2f * Inset, folded ? BarH : BarH + BodyH + Inset) * scale;
        }

        void OnDestroy()
        {
            Ep7CdmNet.Changed -= Redraw;
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Starts at -1 so the first Update counts as a map change and runs Redraw.
        /// </summary>
        int shownMap = -1;

        void Update()
        {
            // Runs every frame even while the board is hidden. Only the child root is deactivated,
            // so this component keeps updating.
            Ep7CdmNet.Tick();
            // แผนที่เปลี่ยน → ขอคะแนนใหม่ถ้าอยู่ในสนาม แล้ววาดใหม่
            if (GameSession.MapId != shownMap)
            {
                shownMap = GameSession.MapId;
                if (Ep7CdmNet.OnField)
                {
                    Ep7CdmNet.SendScoreInfo();
                }
                Redraw();
            }
            // Limits clock updates to every 0.5 seconds and skips them while the board is hidden.
            if (root == null || !root.activeSelf || Time.unscaledTime < nextRefresh)
            {
                return;
            }
            nextRefresh = Time.unscaledTime + 0.5f;
            // Rounds up, so 125.3 seconds left becomes 126 and shows 02:06. Under 300 seconds the
            // clock turns to the accent colour.
            int whole = Mathf.CeilToInt(Ep7CdmNet.Remain);
            clock.text = string.Format("{0:00}:{1:00}", whole / 60, whole % 60);
            clock.color = whole < 300 ? Ep1Theme.Accent : Ep1Theme.Light;
        }

        static string Hex(Color c)
        {
            return ColorUtility.ToHtmlStringRGB(c);
        }

        void Redraw()
        {
            if (root == null)
            {
                return;
            }
            bool show = Ep7CdmNet.OnField;
            // Leaving the field hides the board, and Update keeps running because root is a child
            // object.
            root.SetActive(show);
            if (!show)
            {
                return;
            }
            // State 3 is treated as the finished match. It switches the title wording, shows the
            // Leave button, hides the double-points line and adds the result line.
            bool end = Ep7CdmNet.State == 3;
            titleLine.text = Title() + " · " + (end ? Word("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_PROGRESS_TEXT", 2, Tr.T("ความคืบหน้ารางวัล")) : Word("COMPETITION_PVP_CLUB_DEATH_MATCH_BATTLE_PROGRESS_TEXT", 1, Tr.T("ความคืบหน้าศึก")));
            if (leaveButton != null)
            {
                leaveButton.SetActive(end);
            }
            string kUnit = Word("RN_CDM_POINT_TEXT", 0, Tr.T("แต้ม"));
            string kRank = Word("RN_CDM_RANKING_TEXT", 0, Tr.T("อันดับ"));
            var sb = new StringBuilder();
            var first = Ep7CdmNet.First;
            sb.Append("<color=#").Append(Hex(Ep1Theme.Gold)).Append('>')
                .Append(Word("RN_CMD_RANK_RANKING_1", 0, Tr.T("อันดับ 1"))).Append("</color>  ");
            // Shows "-" when no leading club is known.
            sb.Append(first.Valid
                ? $"{first.ClubName}  <b>{first.Points}</b> {kUnit}" : "-").Append('\n');
            var mine = Ep7CdmNet.Mine;
            // Without a valid record for the player's club, a single line replaces both the rank
            // line and the kill, death and revive line.
            if (mine.Valid)
            {
                sb.Append(Tr.T("คลับเรา")).Append("  ")
                    .Append(mine.ClubName).Append("  ")
                    .Append($"{kRank} <b>{mine.Rank}</b>  <b>{mine.Points}</b> {kUnit}")
                    .Append('\n');
                sb.Append(Tr.F("ฆ่า {0}  ตาย {1}  ชุบ {2}",
                    mine.Kills, mine.Deaths, mine.Resu)).Append('\n');
            }
            else
            {
                sb.Append(Tr.T("คลับเราไม่ได้อยู่ในศึกนี้")).Append('\n');
            }
            if (Ep7CdmNet.DoublePoint && !end)
            {
                sb.Append("<color=#").Append(Hex(Ep1Theme.Accent)).Append("><b>")
                    .Append(Tr.T("คะแนนคู่!")).Append("</b></color>\n");
            }
            if (end)
            {
                sb.Append(Word("PVP_CLUB_DEATH_MATCH_RESULT_TEXT", 0, Tr.T("เวลารับรางวัล / บังคับออก"))).Append('\n');
            }
            // TrimEnd removes the trailing newline left by the last appended line.
            bodyText.text = sb.ToString().TrimEnd();
        }

        RectTransform Node(RectTransform parent, string name, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Node anchors at the parent's top-left with a top-left pivot. Position and size are
            // both multiplied by scale, so callers pass unscaled units.
            rect.anchoredPosition = pos * scale;
            rect.sizeDelta = size * scale;
            return rect;
        }

        Text Label(RectTransform parent, string content, int size, TextAnchor align, Color colour)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // The label stretches over its parent, inset by 6 scaled units on each side and 2
            // scaled units at the top and bottom.
            rect.offsetMin = new Vector2(6f * scale, 2f * scale);
            rect.offsetMax = new Vector2(-6f * scale, -2f * scale);
            var text = go.GetComponent<Text>();
            text.font = font;
            text.text = content;
            // Clamps the size to at least minFont, whatever the caller asks for.
            text.fontSize = Mathf.Max(minFont, size);
            text.alignment = align;
            text.color = colour;
            text.raycastTarget = false;
            // Vertical overflow lets text run below a short label rather than being cut off.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1.2f, -1.2f);
            return text;
        }
    }
}
