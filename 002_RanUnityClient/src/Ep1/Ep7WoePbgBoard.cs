/*
 * Shows a top-right war HUD for the WoE or PBG field, visible only while Ep7WoePbg.Field is
 * non-null. Ensure creates one board under the canvas, and Build lays out the title bar, clock,
 * fold button, body text and two side buttons. Update runs the revive and score ticks every frame.
 * It redraws when the map changes and on a half-second unscaled timer, and Ep7WoePbg.Changed also
 * triggers Redraw between those ticks. The fold flag and drag handle are stored in
 * RanOverlayChrome under one shared key.
 */
using System;
using System.Text;
using RanUnityClient.Network;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1 {
    // The WoE / PBG hud: match state + the local player's own numbers.
    // The rank list opens its own window. Anchored top-right.
    // Recomputed at ~2 Hz, never per frame.
    public sealed class Ep7WoePbgBoard : MonoBehaviour {
        /// <summary>
        /// The single live board. Ensure sets it, and OnDestroy clears it only while it still
        /// points at this component.
        /// </summary>
        private static Ep7WoePbgBoard instance;
        /// <summary>
        /// Layout sizes in unscaled units, which get multiplied by scale on use. Unscaled, the
        /// frame is W + 2*Inset = 446 wide, and BarH = 34 tall when folded or 34 + 214 + 3 = 251
        /// when open.
        /// </summary>
        private const float W = 440, BarH = 34, Inset = 3, FoldSize = 30, ClockW = 80, BodyH = 214;
        /// <summary>
        /// One key serves both the drag handle and the fold flag, so both are stored under the same
        /// name.
        /// </summary>
        private const string DragKey = "ep7woepbgboard";
        private GameObject root;
        private RectTransform body;
        private Text titleLine, clock, bodyText, foldLabel;
        private Font font;
        /// <summary>
        /// The unscaled time before which Update skips the half-second refresh.
        /// </summary>
        private float nextRefresh;

        /// <summary>
        /// Returns without doing anything for a null canvas or while a board already exists.
        /// </summary>
        public static void Ensure(Transform canvas) {
            if (instance != null || canvas == null) return;
            var host = new GameObject("Ep7WoePbgBoard");
            host.transform.SetParent(canvas, false);
            instance = host.AddComponent<Ep7WoePbgBoard>();
            instance.Build(canvas);
        }

        private void Build(Transform canvas) {
            var canvasRect = canvas as RectTransform;
            // Falls back to a width of 1920 when the canvas is not a RectTransform. scale and
            // minFont must be set here, before any Node or Label call, because both read them.
            scale = RanUiScale.HudScale(canvasRect != null ? canvasRect.rect.width : 1920);
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            minFont = Ep1Theme.MinFont(canvas);

            root = new GameObject("Board", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            var rootRect = (RectTransform)root.transform;
            rootRect.anchorMin = rootRect.anchorMax = new Vector2(1, 1);
            rootRect.pivot = new Vector2(1, 1);
            // Top-right anchor and pivot, so this offset moves the frame left and down from the
            // canvas corner, scaled.
            rootRect.anchoredPosition = new Vector2(-220f, -150f) * scale;
            var frame = root.GetComponent<Image>();
            RanOverlayChrome.SkinFrame(frame, scale, 0.88f);
            frame.raycastTarget = true;
            RanOverlayChrome.TitleBar(rootRect, BarH * scale);
            // One band: the fold button first, then the title, then the clock.
            float left = RanOverlayChrome.TitleIndent(BarH * scale) / scale, right = 328f;
            // left is divided by scale because Node multiplies by scale again. The title spans
            // from left to 328 and the clock from 328 to 408.
            titleLine = Label(Node(rootRect, "Title", new Vector2(left, -4), new Vector2(right - left, 26)), string.Empty, 16, TextAnchor.MiddleLeft, Ep1Theme.Gold);
            clock = Label(Node(rootRect, "Clock", new Vector2(right, -4), new Vector2(ClockW, 26)), string.Empty, 17, TextAnchor.MiddleRight, Ep1Theme.Light);
            RanOverlayChrome.Handle(rootRect, BarH * scale, 38 * scale, DragKey);

            // Flips the stored fold flag, then reapplies the layout from it.
            foldLabel = RanOverlayChrome.FoldButton(rootRect, BarH * scale, FoldSize * scale, font, () => {
                RanOverlayChrome.SetFolded(DragKey, !RanOverlayChrome.GetFolded(DragKey)); ApplyFold();
            });

            // The body sits directly under the title bar, and its Label stretches to fill it.
            body = Node(rootRect, "Body", new Vector2(Inset, -BarH), new Vector2(W, BodyH));
            bodyText = Label(body, string.Empty, 14, TextAnchor.UpperLeft, Ep1Theme.Light);
            bodyText.supportRichText = true;
            bodyText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // The two actions in the corner: rank list and leave the field.
            SideButton(rootRect, "Rank", 0, Tr.T("อันดับ"), Ep1Theme.Raised, () => {
                var war = Ep7WoePbg.Field; if (war == null) return;
                Ep7WoePbgWindow.Open(war.Kind, true);
            });
            SideButton(rootRect, "Leave", 50f, Tr.T("ออก"), Ep1Theme.Danger, () => {
                var war = Ep7WoePbg.Field; if (war == null) return;
                // Leaving is refused during battle: a chat message is shown instead of the confirm
                // dialog.
                if (war.State == Ep7WoePbg.StateBattle) {
                    Ep1Protocol.Say(Tr.T("ออกจากสนามได้หลังจบการต่อสู้"), false); return;
                }
                RanConfirmDialog.Ask(Ep7WoePbg.Title(war.Kind), Tr.T("ออกจากสนามศึก?"),
                    () => Ep7WoePbg.SendMapExit(war.Kind), true);
            });
            // Applies the stored fold flag before the board is first shown.
            ApplyFold();

            Ep7WoePbg.Changed += Redraw;
            // Starts hidden; Redraw shows it once a field exists.
            root.SetActive(false);
        }

        /// <summary>
        /// The anchor is the frame's top-left and the pivot is the button's right edge, so the
        /// button hangs outside the frame to its left. Its right edge is 6 scaled units from the
        /// frame's left edge.
        /// </summary>
        private void SideButton(RectTransform frame, string id, float y, string caption, Color face, Action onPress) {
            var node = new GameObject(id, typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            node.transform.SetParent(frame, false);
            var rect = (RectTransform)node.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(1, 1);
            rect.anchoredPosition = new Vector2(-6f * scale, -y * scale);
            rect.sizeDelta = new Vector2(84, 44) * scale;
            var skinImage = node.GetComponent<Image>();
            skinImage.sprite = RanHudSkin.RectButton;
            skinImage.type = Image.Type.Sliced;
            // Scales the sliced border with the HUD; Max keeps the divisor at or above 0.01.
            skinImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            skinImage.color = face;
            var text = Label(rect, caption, 16, TextAnchor.MiddleCenter, Ep1Theme.Light);
            text.fontStyle = FontStyle.Bold;
            var button = node.GetComponent<RanHudButton>();
            button.Id = "ep7woepbg_" + id;
            button.Init(skinImage, null, text);
            button.Pressed += onPress;
        }

        /// <summary>
        /// Returns early if the board has not been built.
        /// </summary>
        private void ApplyFold() {
            if (root == null || body == null) return;
            bool folded = RanOverlayChrome.GetFolded(DragKey);
            body.gameObject.SetActive(!folded);
            // Shows "+" when folded and "−" when open.
            if (foldLabel != null) foldLabel.text = folded ? "+" : "−";
            ((RectTransform)root.transform).sizeDelta = new Vector2(W + Inset * 2,
                folded ? BarH : BarH + BodyH + Inset) * scale;
        }

        /// <summary>
        /// Unsubscribes from the static event so it stops calling this destroyed board.
        /// </summary>
        private void OnDestroy() {
            Ep7WoePbg.Changed -= Redraw;
            if (instance == this) instance = null;
        }

        private void Update() {
            // These ticks run every frame, even while the board is hidden, because they come
            // before the throttle.
            Ep7WoePbg.TickRevive();
            Ep7WoePbg.TickScores();
            // Entering PBG / any map change: re-check field membership now.
            if (GameSession.MapId != shownMap) { shownMap = GameSession.MapId; Redraw(); }
            if (root == null || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.5f;
            // If field presence and visibility disagree, Redraw shows or hides the board. When the
            // board is active, the clock and body then refresh every 0.5 s.
            if ((Ep7WoePbg.Field != null) != root.activeSelf) Redraw();
            if (root.activeSelf) {
                var war = Ep7WoePbg.Field;
                // Rounds up, for example Remain 65.2 becomes 66 and shows as "1:06".
                int secs = Mathf.CeilToInt(war.Remain);
                // Every state but none shows the countdown.
                clock.text = war.State == Ep7WoePbg.StateEnded ? string.Empty
                           : string.Format("{0}:{1:00}", secs / 60, secs % 60);
                Redraw();
            }
        }

        /// <summary>
        /// Any value other than the three named states, including StateEnded, falls through to the
        /// default word.
        /// </summary>
        private static string StateWord(int s) {
            switch (s) {
                case Ep7WoePbg.StateRegister: return Tr.T("ลงทะเบียน");
                case Ep7WoePbg.StateBattle: return Tr.T("กำลังรบ");
                case Ep7WoePbg.StateReward: return Tr.T("แจกรางวัล");
                default: return Tr.T("จบแล้ว");
            }
        }

        /// <summary>
        /// Called from Changed, from map changes and from the timer. It hides the board and stops
        /// when there is no field.
        /// </summary>
        private void Redraw() {
            if (root == null) return;
            var war = Ep7WoePbg.Field;
            bool shown = war != null;
            root.SetActive(shown);
            if (!shown) return;
            titleLine.text = (war.Kind == Ep7WoePbg.Kind.Woe ? "WOE" : "PBG") + " · " + StateWord(war.State);
            var text = new StringBuilder();
            if (war.Kind == Ep7WoePbg.Kind.Woe) {
                text.Append(Tr.T("เอ็มเพอเรียม: "))
                    .Append(Ep7WoePbg.EmperiumClub != 0
                        ? "<color=#F7C1C1>" + Ep7WoePbg.EmperiumName + "</color>"
                        : Tr.T("ยังไม่มีผู้ยึด")).Append('\n');
                // Without a club the player's kills count for no club: say so.
                var my = Ep7WoePbg.WoeMyGuild;
                // Shows the club line if there is a club entry. If there is none, the warning
                // appears only when not in a club; a club member with no entry gets no line.
                if (my != null)
                    text.Append(Tr.F("คลับเรา: อันดับ {0}  ฆ่า {1}  ตาย {2}", my.Rank, my.Kill, my.Death)).Append('\n');
                else if (!RanClubClient.InClub)
                    text.Append(Tr.T("<color=#ff8080>ไม่มีคลับ - ไม่นับคะแนนคลับ</color>")).Append('\n');
                var me = Ep7WoePbg.WoeMyPlayer;
                if (me != null)
                    text.Append(Tr.F("ของคุณ: อันดับ {0}  ตีโดน {1}  ฆ่า {2}  ตาย {3}", me.Rank, me.Hit, me.Kill, me.Death)).Append('\n');
                var resu = Ep7WoePbg.WoeMyResu;
                if (resu != null)
                    text.Append(Tr.F("ชุบ: อันดับ {0}  ชุบ {1}", resu.Rank, resu.Resu)).Append('\n');
                // Leader: the top club's standing line.
                if (Ep7WoePbg.WoeGuilds.Count > 0) {
                    // Index 0 is treated as the leader, so this relies on the order of WoeGuilds
                    // as Ep7WoePbg fills it.
                    var top = Ep7WoePbg.WoeGuilds[0];
                    text.Append(Tr.F("คลับอันดับ 1: {0} (ฆ่า {1})", top.Name, top.Kill)).Append('\n');
                }
            } else {
                var mine = Ep7WoePbg.PbgMine;
                if (mine != null) {
                    text.Append(Tr.F("ฆ่า {0}  ตาย {1}  ชุบ {2}", mine.Kill, mine.Death, mine.Resu)).Append('\n');
                    // "N0" prints the heal with group separators and no decimals in the current
                    // culture, for example 12345 as "12,345" in English cultures.
                    text.Append(Tr.F("ฮีล {0}", mine.Heal.ToString("N0"))).Append('\n');
                    // The total and rank line appears only once either value is positive.
                    if (mine.Total > 0 || mine.Rank > 0)
                        text.Append(Tr.F("คะแนนรวม {0}  อันดับ {1}  แต้ม +{2}", mine.Total.ToString("N0"), mine.Rank, mine.RewardPoint)).Append('\n');
                } else text.Append(Tr.T("ยังไม่มีคะแนน")).Append('\n');
                // Lobby: the gate leads to the battlefield.
                if (Ep7WoePbg.IsPbgLobby(GameSession.MapId) && war.State == Ep7WoePbg.StateBattle) {
                    text.Append(Tr.T("อยู่ล็อบบี้ - เดินเข้าประตูไปสนามรบ")).Append('\n');
                }
                // Not in a party on the battlefield: the PC is sent back to the lobby.
                if (!RanPartyClient.InParty && war.State == Ep7WoePbg.StateBattle)
                    text.Append(Tr.T("<color=#ff8080>ไม่มีปาร์ตี้ - บนสนามจะถูกส่งกลับล็อบบี้</color>")).Append('\n');
            }
            // Revive countdown: the board states when the respawn lands.
            float rev = Ep7WoePbg.ReviveRemain;
            // A negative value means no revive is pending, while 0 still shows. For example, 2.1
            // seconds is displayed as 3.
            if (rev >= 0f)
                text.Append(Tr.F("<color=#ffd24a>ฟื้นที่จุดเกิดในอีก {0} วินาที</color>", Mathf.CeilToInt(rev))).Append('\n');
            // TrimEnd drops the trailing newline left by the last appended line.
            bodyText.text = text.ToString().TrimEnd();
        }

        /// <summary>
        /// Creates a child anchored at the parent's top-left. pos and size are given unscaled, and
        /// a negative y moves it down.
        /// </summary>
        private RectTransform Node(RectTransform parent, string name, Vector2 pos, Vector2 size) {
            var node = new GameObject(name, typeof(RectTransform));
            node.transform.SetParent(parent, false);
            var rect = (RectTransform)node.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = pos * scale;
            rect.sizeDelta = size * scale;
            return rect;
        }

        /// <summary>
        /// Stretches to fill the parent with 6 by 2 scaled padding. The font size is scaled but
        /// never below minFont: size 14 at scale 1 with minFont 18 gives 18.
        /// </summary>
        private Text Label(RectTransform parent, string content, int size, TextAnchor align, Color colour) {
            var node = new GameObject("Text", typeof(RectTransform), typeof(Text));
            node.transform.SetParent(parent, false);
            var rect = (RectTransform)node.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(6f * scale, 2f * scale);
            rect.offsetMax = new Vector2(-6f * scale, -2f * scale);
            var text = node.GetComponent<Text>();
            text.font = font; text.text = content; text.fontSize = Mathf.Max(minFont, Mathf.RoundToInt(size * scale));
            text.alignment = align; text.color = colour; text.raycastTarget = false;
            var shadow = node.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.9f); shadow.effectDistance = new Vector2(1.2f, -1.2f);
            return text;
        }

        /// <summary>
        /// These defaults hold until Build assigns the canvas-based values.
        /// </summary>
        private float scale = 1f;
        private int minFont = 18;
        private int shownMap = -1;
    }
}
