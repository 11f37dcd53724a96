using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>Live battlefield board at the top-right corner of the screen.
    /// One panel for all three games: the leading line for the mode, then the scoreboard,
    /// then your own row. Everything comes from packets; the timer is estimated locally.</summary>
    public sealed class Ep1WarBoard : MonoBehaviour
    {
        static Ep1WarBoard instance;

        public static void Ensure(Transform canvas)
        {
            // A null canvas creates nothing and leaves the slot empty, so a later call can still
            // build the board.
            if (instance != null || canvas == null) return;
            var go = new GameObject("Ep1WarBoard");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<Ep1WarBoard>();
            instance.Build(canvas);
        }

        /// <summary>Make sure the ticker exists as soon as the HUD does, so estimated server events can
        /// settle on a battlefield map entered directly rather than through the board button.</summary>
        public static void EnsureTicking()
        {
            if (instance != null) return;
            // If the HUD has no canvas yet, nothing is built, and a later call can try again.
            Ensure(RanHudWindows.Instance != null ? RanHudWindows.Instance.Canvas : null);
        }

        RectTransform body;
        Text titleLine;
        Text clock;
        Text bodyText;
        Text foldLabel;
        GameObject root;
        Font font;
        float nextRefresh;
        float scale = 1f;
        int shownMap = -1;

        const float W = 470f;
        // Row height only sets how tall one line is; the type is already floored to the legible minimum
        // inside the widget, so a taller bar gives the same text more air rather than making it bigger.
        const float BarH = 34f;
        const float Inset = 3f;
        const float FoldSize = 30f;
        const float ClockW = 80f;
        const float BodyH = 236f;
        const string DragKey = "ep1warboard";

        void Build(Transform canvas)
        {
            var canvasRect = canvas as RectTransform;
            // Falls back to a 1920-wide reference when the canvas has no RectTransform.
            scale = RanUiScale.HudScale(canvasRect != null ? canvasRect.rect.width : 1920f);
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            root = new GameObject("Board", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            var rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            // Shifted down by one row: the title bar now carries the fold and move handles.
            rect.anchoredPosition = new Vector2(-220f, -150f) * scale;

            var image = root.GetComponent<Image>();
            RanOverlayChrome.SkinFrame(image, scale, 0.88f);
            // The frame takes raycasts, so pointer input over the panel lands on it.
            image.raycastTarget = true;
            RanOverlayChrome.TitleBar(rect, BarH * scale);

            // TitleIndent works in screen units, so it is divided by scale here because Node
            // multiplies positions by scale again; otherwise the indent would be scaled twice.
            float indent = RanOverlayChrome.TitleIndent(BarH * scale) / scale;
            float clockX = 358f;
            titleLine = Label(Node(rect, "Title", new Vector2(indent, -7f), new Vector2(clockX - indent, 20f)),
                string.Empty, 15, TextAnchor.MiddleLeft, new Color(1f, 0.85f, 0.4f));
            clock = Label(Node(rect, "Clock", new Vector2(clockX, -7f), new Vector2(ClockW, 20f)),
                string.Empty, 16, TextAnchor.MiddleRight, Color.white);

            RanOverlayChrome.Handle(rect, BarH * scale, 38f * scale, DragKey);
            foldLabel = RanOverlayChrome.FoldButton(rect, BarH * scale, FoldSize * scale, font,
                () =>
                {
                    RanOverlayChrome.SetFolded(DragKey, !RanOverlayChrome.GetFolded(DragKey));
                    ApplyFold();
                });

            body = Node(rect, "Body",
                new Vector2(Inset, -BarH),
                new Vector2(W, BodyH));
            bodyText = Label(body, string.Empty, 13, TextAnchor.UpperLeft, new Color(0.92f, 0.92f, 0.94f));
            // Rich text so a clan's standing can be told apart by colour; three fixed school hues and the
            // percentage conveys nothing on their own.
            bodyText.supportRichText = true;
            bodyText.horizontalOverflow = HorizontalWrapMode.Wrap;

            SideButton(rect, "Rank", 0f, Tr.Pick("อันดับ", "Rank"), new Color(0.22f, 0.42f, 0.66f, 0.95f), () =>
            {
                var war = Ep1War.Field;
                if (war == null) return;
                // Tyranny has no personal placing (the awarded ranks are clan-wide), so its board opens
                // the three clan lists instead of the per-player one.
                if (war.Kind == Ep1War.Kind.Tyranny && war.State == 2)
                {
                    Ep1War.SendTyRankingAll();
                    Ep1WarWindow.OpenTyrannyRanking();
                    return;
                }
                Ep1WarWindow.Open(war.Kind, true);
            });

            SideButton(rect, "Leave", 50f, Tr.Pick("ออก", "Leave"), new Color(0.55f, 0.16f, 0.14f, 0.95f), () =>
            {
                var war = Ep1War.Field;
                if (war == null) return;
                RanConfirmDialog.Ask(Ep1War.Title(war.Kind),
                    Tr.Pick("ออกจากสนามศึก?", "Leave the battlefield?"),
                    () => Ep1War.SendMapExit(war.Kind), true, null, null);
            });

            // Sizes the panel from the stored fold state before the first redraw, so it starts at
            // the same size it was left at.
            ApplyFold();
            Ep1War.Changed += Redraw;
            // Starts hidden. Redraw shows it only once a war exists and has been seen.
            root.SetActive(false);
        }

        void SideButton(RectTransform parent, string id, float y, string caption, Color face, System.Action onPress)
        {
            var go = new GameObject(id, typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(1f, 1f);
            // The pivot is top-right and the anchor is the panel's top-left, so the buttons hang
            // outside the panel's left edge. With y 0 and 50 and a height of 44, they stack with a
            // 6-unit gap.
            r.anchoredPosition = new Vector2(-6f * scale, -y * scale);
            r.sizeDelta = new Vector2(76f, 44f) * scale;
            var img = go.GetComponent<Image>();
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            // Same guard as the window buttons: the sprite kept its own literal border at whatever size
            // the panel was, and these side buttons were 76x44 -- a comb.
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            img.color = face;
            var text = Label(r, caption, 14, TextAnchor.MiddleCenter, Color.white);
            var button = go.GetComponent<RanHudButton>();
            button.Id = "ep1war_" + id;
            button.Init(img, null, text);
            button.Pressed += onPress;
        }

        /// <summary>Fold keeps just the title bar -- mode, clock, the two handles -- so the panel shrinks
        /// to a line that still ticks and still unfolds.</summary>
        void ApplyFold()
        {
            if (root == null || body == null) return;
            bool folded = RanOverlayChrome.GetFolded(DragKey);
            body.gameObject.SetActive(!folded);
            if (foldLabel != null) foldLabel.text = folded ? "+" : "−";
            ((RectTransform)root.transform).sizeDelta = new Vector2(W + Inset * 2f, folded ? BarH : BarH + BodyH + Inset) * scale;
        }

        void OnDestroy()
        {
            Ep1War.Changed -= Redraw;
            // Only the registered board clears the slot, so destroying any other copy leaves the
            // live one reachable.
            if (instance == this) instance = null;
        }

        void Update()
        {
            // Owned here, not by the window: the client only emits ESTIMATED ended / gambling lines when
            // this runs while the room changes, so it must tick whether or not the window is open.
            Ep1War.TickRevive();
            Ep1War.TickScores();

            // Redraw whenever the map changes, so a scoreboard keyed on a map that was left through a
            // transport does not stay up; the board itself still pools, because hiding it would lose
            // the running clock.
            if (GameSession.MapId != shownMap) { shownMap = GameSession.MapId; Redraw(); }
            // Refreshes at most every half second. Unscaled time keeps the clock moving when the
            // time scale is changed or zero.
            if (root == null || !root.activeSelf || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.5f;
            var war = Ep1War.Field;
            if (war == null) return;
            // Rounded up so the last fraction of a second still reads 0:01 rather than 0:00; for
            // example 125.3 seconds becomes 126 and shows "2:06".
            int left = Mathf.CeilToInt(war.Remain);
            // State 0 blanks the clock instead of showing a countdown.
            clock.text = war.State == 0 ? string.Empty : string.Format("{0}:{1:00}", left / 60, left % 60);
            Redraw();
        }

        static string StateWord(int s)
        {
            switch (s)
            {
                case 1: return Tr.Pick("ลงทะเบียน", "Registration");
                case 2: return Tr.Pick("กำลังรบ", "Battle");
                case 3: return Tr.Pick("แจกรางวัล", "Rewards");
                // State 0 and any unknown value both read as ended.
                default: return Tr.Pick("จบแล้ว", "Ended");
            }
        }

        /// <summary>Colour as the hex the rich-text tag wants, reusing the schools' own identities.</summary>
        static string Hex(Color c)
        {
            // Alpha is dropped, giving six hex digits for the color tag.
            return ColorUtility.ToHtmlStringRGB(c);
        }

        void Redraw()
        {
            if (root == null) return;
            var war = Ep1War.Field;
            // Both a current war and its Seen flag are required. Anything else hides the whole
            // panel, including the clock.
            bool open = war != null && war.Seen;
            root.SetActive(open);
            if (!open) return;

            titleLine.text = Ep1War.Title(war.Kind) + " · " + StateWord(war.State);

            var sb = new StringBuilder();
            switch (war.Kind)
            {
                case Ep1War.Kind.Tyranny:
                {
                    // Each tower by the school holding it and the clan wearing it. A tower's guild name
                    // alone says little, so the clan shows only where one is actually holding it.
                    for (int i = 0; i < 3; i++)
                    {
                        int owner = Ep1War.TowerOwner[i];
                        // Any owner index of 3 or above shows as "-" (no holding school).
                        string who = owner < 3
                            ? "<color=#" + Hex(RanCtfWarClient.SchoolColorOf(owner)) + ">" +
                              Ep1War.SchoolName(owner) + "</color>"
                            : "-";
                        sb.Append(Ep1War.TowerName(i)).Append(": ").Append(who);
                        if (!string.IsNullOrEmpty(Ep1War.TowerClubName[i])) sb.Append(" [").Append(Ep1War.TowerClubName[i]).Append(']');
                        // Percentage is only meaningful while it is being taken; a finished tower reports 0.
                        if (Ep1War.TowerGvgPct[i] > 0f) sb.Append(string.Format("  {0:0}%", Ep1War.TowerGvgPct[i]));
                        sb.Append('\n');
                    }
                    sb.Append(Tr.T("ผู้เล่น ")).Append(PerSchool(war.Players)).Append('\n');
                    // Personal and clan standing, shown once the battle has actually been scored.
                    var rank = Ep1War.TyRankMine[1];
                    if (rank != null && war.State == 2)
                        sb.Append(Tr.F("อันดับสังหารของคุณ: {0} (ฆ่า {1} ตาย {2})", rank.Rank, rank.Kill, rank.Death)).Append('\n');
                    var guild = Ep1War.TyRankMine[0];
                    if (guild != null && war.State == 2)
                        sb.Append(Tr.F("อันดับคลับ: {0} (ฆ่า {1} ตาย {2})", guild.Rank, guild.Kill, guild.Death)).Append('\n');
                    break;
                }
                case Ep1War.Kind.SchoolWars:
                {
                    for (int s = 0; s < 3; s++)
                        sb.Append("<color=#" + Hex(RanCtfWarClient.SchoolColorOf(s)) + ">" +
                                  Ep1War.SchoolName(s) + "</color>  ")
                          .Append(Tr.Pick(string.Format("ฆ่า {0}  ตาย {1}", Ep1War.SwKills[s], Ep1War.SwDeaths[s]),
                                  string.Format("Kills {0}  Deaths {1}", Ep1War.SwKills[s], Ep1War.SwDeaths[s]))).Append('\n');
                    // A MaxScore of zero or less hides the target line.
                    if (war.MaxScore > 0)
                        sb.Append(Tr.Pick(string.Format("ฆ่าครบ {0} = ชนะ", war.MaxScore),
                            string.Format("First to {0} kills wins", war.MaxScore))).Append('\n');
                    if (Ep1War.SwDoublePoint) sb.Append("<color=#ffd24a>Double Point!</color>\n");
                    break;
                }
                default:
                {
                    for (int i = 0; i < 2; i++)
                        sb.Append(Ep1War.TeamName(i)).Append("  ")
                          .Append(Tr.Pick(string.Format("ธง {0}  ฆ่า {1}  ตาย {2}", Ep1War.CtfCapture[i], Ep1War.CtfKills[i], Ep1War.CtfDeaths[i]),
                              string.Format("Flags {0}  Kills {1}  Deaths {2}", Ep1War.CtfCapture[i], Ep1War.CtfKills[i], Ep1War.CtfDeaths[i]))).Append('\n');
                    if (war.MaxScore > 0)
                        sb.Append(Tr.Pick(string.Format("ชิงธงครบ {0} ธง = ชนะ", war.MaxScore),
                            string.Format("First to {0} flags wins", war.MaxScore))).Append('\n');
                    break;
                }
            }

            Ep1War.PlayerRow mine = null;
            foreach (var row in war.Live)
                if ((int)row.ChaNum == GameSession.ChaNum) { mine = row; break; }
            if (mine != null)
            {
                sb.Append(Tr.Pick(
                    string.Format("ของคุณ: อันดับ {0}  ฆ่า {1}  ตาย {2}  คะแนน {3:N0}", mine.RankAll, mine.Kill, mine.Death, mine.Total),
                    string.Format("You: rank {0}  K {1}  D {2}  score {3:N0}", mine.RankAll, mine.Kill, mine.Death, mine.Total))).Append('\n');
            }
            // The winner shows only outside the battle state and only when the index is
            // non-negative. CTF names a team; the other modes name a school.
            if (war.Winner >= 0 && war.State != 2)
                sb.Append(Tr.Pick("ผู้ชนะ: ", "Winner: ")).Append(war.Kind == Ep1War.Kind.Ctf ? Ep1War.TeamName(war.Winner) : Ep1War.SchoolName(war.Winner)).Append('\n');

            // Trimming drops the trailing newline, so the text has no empty last line.
            bodyText.text = sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Reads exactly three entries, so the array must hold at least three.
        /// </summary>
        static string PerSchool(int[] n)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 3; i++)
                sb.Append("<color=#" + Hex(RanCtfWarClient.SchoolColorOf(i)) + ">" +
                          Ep1War.SchoolName(i) + " " + n[i] + "</color>  ");
            return sb.ToString();
        }

        RectTransform Node(RectTransform parent, string name, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Callers pass unscaled layout units. Both position and size are scaled here.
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
            // The label fills its parent minus 6 units of padding on the sides and 2 on the top
            // and bottom, all scaled.
            rect.offsetMin = new Vector2(6f * scale, 2f * scale);
            rect.offsetMax = new Vector2(-6f * scale, -2f * scale);
            var text = go.GetComponent<Text>();
            text.font = font;
            text.text = content;
            // The scaled size never drops below the theme minimum. For example 13 at scale 0.8
            // rounds to 10, then is raised if MinFont is larger.
            text.fontSize = Mathf.Max(Ep1Theme.MinFont(parent), Mathf.RoundToInt(size * scale));
            text.alignment = align;
            text.color = colour;
            // Text does not take raycasts, so clicks reach the image or button underneath.
            text.raycastTarget = false;
            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1.2f, -1.2f);
            return text;
        }
    }
}
