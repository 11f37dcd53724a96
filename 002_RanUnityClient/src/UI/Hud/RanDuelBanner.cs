/*
 * Shows a duel's HUD: a countdown to FIGHT!, the opponent and match clock, the result, a
 * school-match score line, and a red ring on the ground that marks the bound. Attach creates the
 * component under a canvas, and Build makes the child texts and subscribes to the RanPvpClient
 * duel events. Those events switch the banner on, set the big text, and build or remove the ring.
 * Update polls RanPvpClient each frame for the countdown and clock, and hides the banner once no
 * match runs and the big text has expired. OnDestroy unsubscribes and destroys the ring, which is
 * not parented under the banner.
 */
using RanUnityClient.Assets;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The big on-screen banner for a duel: the countdown to FIGHT!, the
    /// opponent and the match clock, the result, the school count, plus the
    /// red bound circle on the ground.
    /// Driven by RanPvpClient, and hides itself out of a duel.
    /// </summary>
    public sealed class RanDuelBanner : MonoBehaviour
    {
        private Text bigText;   // middle, counts then FIGHT!/result
        private Text clockText; // the opponent, then the opponent and the match clock

        private Text schoolText; // below clockText: school names and team counts
        private float schoolFlash; // alpha of the school line, easing down after a change
        private GameObject surrenderGo; // the surrender control
        private LineRenderer circle; // the duel bound on the ground

        private float bigUntil;       // when the FIGHT!/result big text goes away
        private bool running;         // a match is on, whatever its phase
        private string lastPartner;   // the opponent name last shown

        /// <summary>
        /// Anchored to the top centre of the canvas at the position RanHudLayout gives for
        /// "duelBanner". Build runs after AddComponent, so every child it makes is parented to this
        /// new object.
        /// </summary>
        public static RanDuelBanner Attach(Transform canvas)
        {
            var go = new GameObject("DuelBanner", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = RanHudLayout.Pos("duelBanner");
            rt.sizeDelta = new Vector2(520f, 150f);

            var b = go.AddComponent<RanDuelBanner>();
            b.Build();
            return b;
        }

        private void Build()
        {
            // The rows stack down from the top edge: the big text spans -8 to -72, the clock line
            // starts at -74 and the school line at -104.
            bigText   = MakeText("Big",   new Vector2(0f, -8f),   new Vector2(520f, 64f), 40, new Color(1f, 0.85f, 0.25f));
            clockText  = MakeText("Clock", new Vector2(0f, -74f), new Vector2(520f, 30f), 18, new Color(0.95f, 0.95f, 0.97f));
            schoolText = MakeText("School", new Vector2(0f, -104f), new Vector2(520f, 30f), 20, new Color(0.55f, 0.85f, 1f));
            // Hidden until OnTeamChanged finds a school match with at least one member on either
            // side.
            schoolText.gameObject.SetActive(false);

            surrenderGo = new GameObject("Surrender", typeof(RectTransform), typeof(Image), typeof(Button));
            surrenderGo.transform.SetParent(transform, false);
            var srt = (RectTransform)surrenderGo.transform;
            srt.anchorMin = srt.anchorMax = new Vector2(0.5f, 1f);
            srt.pivot = new Vector2(0.5f, 1f);
            srt.anchoredPosition = new Vector2(0f, -108f);
            srt.sizeDelta = new Vector2(120f, 36f);
            var sIcon = surrenderGo.GetComponent<Image>();
            sIcon.sprite = RanHudSkin.RectButton;
            sIcon.type = Image.Type.Sliced;        // 9-slice, so the corners keep their shape
            sIcon.color = new Color(0.85f, 0.35f, 0.32f);
            surrenderGo.GetComponent<Button>().onClick.AddListener(RanPvpClient.SendGiveUp);
            var sLabel = MakeText("Label", Vector2.zero, srt.sizeDelta, 15, Color.white);
            sLabel.transform.SetParent(surrenderGo.transform, false);
            sLabel.text = Tr.T("ยอมแพ้");

            // The banner starts hidden. The events are static, so they still reach it while it is
            // inactive, and they switch it back on.
            gameObject.SetActive(false);

            RanPvpClient.DuelStarted       += OnStarted;
            RanPvpClient.DuelFightBegun    += OnFight;
            RanPvpClient.DuelEnded         += OnEnded;
            RanPvpClient.TeamChanged       += OnTeamChanged;

            // Born mid-match? Show it.
            if (RanPvpClient.DuelPartner != 0)
            {
                // DuelPartner being non-zero is taken as a duel already running, so both handlers
                // are replayed to catch the banner up.
                OnStarted();
                if (RanPvpClient.DuelFighting) OnFight();
            }
        }

        private void OnDestroy()
        {
            RanPvpClient.DuelStarted       -= OnStarted;
            RanPvpClient.DuelFightBegun    -= OnFight;
            RanPvpClient.DuelEnded         -= OnEnded;
            RanPvpClient.TeamChanged       -= OnTeamChanged;
            // The ring is a root object, so destroying the banner would leave it behind without
            // this line.
            if (circle != null) Destroy(circle.gameObject);
        }

        private Text MakeText(string name, Vector2 pos, Vector2 size, int fontSize, Color colour)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;

            var t = go.AddComponent<Text>();
            t.font = RanDraggableWindow.UiFont;
            t.fontSize = fontSize;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = colour;
            t.raycastTarget = false;

            var sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
            return t;
        }

        // ── Events ──────────────────────────────────────────────────────

        private void OnStarted()
        {
            running = true;
            // int.MinValue matches no real countdown or second, so the first Update writes both
            // lines.
            lastCountdown = lastClockSecond = int.MinValue;
            lastPartner = null;
            gameObject.SetActive(true);
            surrenderGo.SetActive(false);
            BuildCircle();
        }

        private void OnFight()
        {
            ShowBig("FIGHT!", 1.6f);
            surrenderGo.SetActive(false);
            // Plays nothing if there is no audio manager instance.
            RanAudioManager.Instance?.PlayUISound(720, 0.9f);
        }

        private void OnEnded(int end)
        {
            running = false;
            surrenderGo.SetActive(false);
            // The ring goes on any end code, even one that shows no result.
            if (circle != null) { Destroy(circle.gameObject); circle = null; }

            // Codes other than 1, 2, 3, 5 and 6 give an empty result. For example, code 4 hides
            // the banner at once.
            string result = end switch
            {
                1 or 5 => "WIN",
                2 or 6 => "LOSE",
                3 => "DRAW",
                _ => string.Empty,
            };
            if (result.Length > 0)
            {
                // With running now false, Update hides the banner once these 3.5 s pass.
                ShowBig(result, 3.5f);
                clockText.text = string.Empty;
            }
            else
                gameObject.SetActive(false);
        }

        /// <summary>
        /// Any school value other than 0 or 1 reads as Phoenix.
        /// </summary>
        private static string SchoolTitle(int school)
        {
            return school switch
            {
                0 => "Sacred Gate",
                1 => "Mystic Peak",
                _ => "Phoenix",
            };
        }

        private void OnTeamChanged()
        {
            if (schoolText == null) return;
            if (!RanPvpClient.SchoolMatch
                || RanPvpClient.TeamMine.Count + RanPvpClient.TeamEnemy.Count == 0)
            {
                schoolText.gameObject.SetActive(false);
                return;
            }
            schoolText.gameObject.SetActive(true);
            // For example, school 0 against school 2 with 3 and 2 members reads "Sacred Gate  3  :
            // 2  Phoenix".
            schoolText.text = $"{SchoolTitle(RanPvpClient.MySchool)}  {RanPvpClient.TeamMine.Count}  :  {RanPvpClient.TeamEnemy.Count}  {SchoolTitle(RanPvpClient.EnemySchool)}";
            // Full alpha again, and Update eases it back down.
            schoolFlash = 1f;
            // This can show the banner outside a duel. If bigUntil has already passed, Update
            // hides it again on the next frame.
            gameObject.SetActive(true);
        }

        private void ShowBig(string text, float seconds)
        {
            bigText.text = text;
            bigUntil = Time.time + seconds;
            gameObject.SetActive(true);
        }

        private void Update()
        {
            // The school line flashes in and eases back to a steady 0.4 alpha.
            if (schoolText != null && schoolText.gameObject.activeSelf)
            {
                // Alpha drops by one per second, so it goes from 1 to the 0.4 floor in 0.6 s.
                schoolFlash = Mathf.Max(0.4f, schoolFlash - Time.deltaTime);
                Color c = schoolText.color; c.a = schoolFlash; schoolText.color = c;
            }

            if (!running)
            {
                if (Time.time >= bigUntil) gameObject.SetActive(false);
                return;
            }

            if (!RanPvpClient.DuelFighting)
            {
                // The countdown to the fight, with the opponent on the clock line.
                int c = Mathf.CeilToInt(RanPvpClient.DuelFightAt - Time.time);
                if (c != lastCountdown)
                {
                    lastCountdown = c;
                    bigText.text = c > 0 ? c.ToString() : string.Empty;
                }
                if (RanPvpClient.DuelPartnerName != lastPartner)
                {
                    lastPartner = RanPvpClient.DuelPartnerName;
                    clockText.text = lastPartner;
                }
                // Reset so the first fighting frame writes the clock line.
                lastClockSecond = int.MinValue;
                return;
            }

            // This clears FIGHT! once its 1.6 s are up.
            if (Time.time >= bigUntil) bigText.text = string.Empty;

            // The cast truncates, so 125.7 s gives 125, which shows as "02:05". The clamp keeps
            // the clock at 00:00 once the end time passes.
            int left = (int)Mathf.Max(0f, RanPvpClient.DuelEndAt - Time.time);
            if (left != lastClockSecond || RanPvpClient.DuelPartnerName != lastPartner)
            {
                lastClockSecond = left;
                lastPartner = RanPvpClient.DuelPartnerName;
                clockText.text = $"{lastPartner}  {left / 60:00}:{left % 60:00}";
            }
        }

        /// <summary>
        /// Sentinels for the last countdown and clock second written by Update.
        /// </summary>
        private int lastCountdown = int.MinValue;
        private int lastClockSecond = int.MinValue;

        // ── The circle on the ground ───────

        private void BuildCircle()
        {
            // No ring is drawn unless the duel has a bound.
            if (!RanPvpClient.DuelBound) return;
            // A second start replaces the ring rather than stacking another.
            if (circle != null) Destroy(circle.gameObject);

            const int Steps = 96;
            var go = new GameObject("DuelBound");
            circle = go.AddComponent<LineRenderer>();
            circle.loop = true;
            circle.useWorldSpace = true;
            circle.widthMultiplier = 1.6f;
            // Sprites/Default draws unlit with the line's vertex colours.
            circle.material = new Material(Shader.Find("Sprites/Default"));
            circle.startColor = circle.endColor = new Color(1f, 0.35f, 0.25f, 0.85f);
            circle.positionCount = Steps;

            Vector3 c = RanPvpClient.DuelCenter;
            float r = RanPvpClient.DuelRadius;
            for (int i = 0; i < Steps; i++)
            {
                float a = i * Mathf.PI * 2f / Steps;
                // There are 96 points, each 3.75 degrees apart, at radius r around the centre and
                // 1.5 units above its height. Loop joins the last point back to the first.
                circle.SetPosition(i, new Vector3(c.x + Mathf.Cos(a) * r, c.y + 1.5f, c.z + Mathf.Sin(a) * r));
            }
        }
    }
}
