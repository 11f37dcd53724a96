/*
 * Keeps server-announced event countdowns and the current quiz question, and shows them in a badge
 * at the top centre of the HUD. The static Handle parses both message types into static state and
 * raises Changed. Each badge built by Create subscribes Repaint to Changed, and it also repaints
 * every half second while any countdown exists. Repaint prunes expired entries, hides the badge
 * when nothing remains, and lays out the quiz row first followed by one row per event. Because the
 * state is static, messages handled before a badge exists still appear at its first paint.
 */
using System;
using System.Text;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Top-centre badge counting down server events (9890: name, start offset and
    /// duration in seconds; a duration of 0 cancels that name) and showing the current
    /// quiz question (9988). It shows only while something is running.</summary>
    public sealed class RanEventBadge : MonoBehaviour
    {
        public const uint MsgEventCountdown = 9890;

        // ---- Quiz Math (9988): server pushes current question + pay ----
        public const uint MsgQuizState = 9988;
        private static string quizQuestion = string.Empty;
        private static int quizPoints = 0;

        /// <summary>
        /// Times use realtimeSinceStartup, so countdowns keep running while Time.timeScale is zero.
        /// </summary>
        private sealed class Entry { public string Name; public float StartRealtime; public float EndRealtime; }
        private static readonly System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>();
        /// <summary>
        /// Static event: each badge must unsubscribe in OnDestroy or the event keeps it referenced.
        /// </summary>
        private static event Action Changed;

        /// <summary>
        /// Returns true for either handled type even when parsing fails, and false for any other
        /// type, so the caller can offer the message elsewhere.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            // Quiz Math state: push question and pay to the badge line.
            if (msgType == MsgQuizState)
            {
                try
                {
                    int o = 0;
                    // Layout: a UInt16 byte length, that many UTF-8 bytes of question, then an
                    // optional Int32 of points, read in the machine's byte order by BitConverter.
                    ushort qlen = BitConverter.ToUInt16(p, o); o += 2;
                    quizQuestion = Encoding.UTF8.GetString(p, o, qlen); o += qlen;
                    // Points are read only if four bytes remain: with qlen 5, at least 11 bytes
                    // are needed, and otherwise the value is 0.
                    quizPoints = (p.Length >= 2 + qlen + 4) ? BitConverter.ToInt32(p, o) : 0;
                }
                catch (Exception e) { quizQuestion = string.Empty; Debug.LogWarning("[eventbadge] bad 9988: " + e.Message); }
                Changed?.Invoke();
                return true;
            }
            if (msgType != MsgEventCountdown) return false;
            try
            {
                int o = 0;
                // Layout: a UInt16 name length, the UTF-8 name, an Int32 start offset, then an
                // Int32 duration, both in seconds.
                ushort len = BitConverter.ToUInt16(p, o); o += 2;
                string name = Encoding.UTF8.GetString(p, o, len); o += len;
                int offset = BitConverter.ToInt32(p, o); o += 4;
                int duration = BitConverter.ToInt32(p, o); o += 4;
                // A name that arrives again replaces its earlier entry, and a duration of zero or
                // less leaves it removed.
                entries.RemoveAll(e => e.Name == name);
                if (duration > 0)
                {
                    float now = Time.realtimeSinceStartup;
                    // Example: now 100, offset 30, duration 600 give start 130 and end 730, so the
                    // row counts down to the start and then shows the time left. A negative offset
                    // means the event has already started.
                    entries.Add(new Entry { Name = name, StartRealtime = now + offset, EndRealtime = now + offset + duration });
                }
                Changed?.Invoke();
            }
            catch (Exception e) { Debug.LogWarning("[eventbadge] bad 9890: " + e.Message); }
            return true;
        }

        private const float Width = 320f;
        private const float RowH = 26f;
        private const float Pad = 6f;

        private RectTransform root;
        private readonly System.Collections.Generic.List<Text> lines = new System.Collections.Generic.List<Text>();
        private Image back;
        private Font font;
        private static readonly Color PlateBack = Ep1Theme.A(Ep1Theme.Panel, 0.88f);
        private static readonly Color PlateEdge = Ep1Theme.Raised;
        private static readonly Color NameInk = new Color(1f, 0.84f, 0.42f);
        private static readonly Color TimeInk = new Color(0.88f, 0.92f, 0.97f);
        private static readonly Color LiveInk = new Color(0.98f, 0.45f, 0.40f);
        private float nextPaint;

        public static RanEventBadge Create(RectTransform parent)
        {
            GameObject go = new GameObject("RanEventBadge", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RanEventBadge badge = go.AddComponent<RanEventBadge>();
            badge.Build(go.GetComponent<RectTransform>());
            return badge;
        }

        private void Build(RectTransform rt)
        {
            root = rt;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -8f);
            rt.sizeDelta = new Vector2(Width, 38f);
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            GameObject bgGo = new GameObject("Back", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(rt, false);
            RectTransform brt = bgGo.GetComponent<RectTransform>();
            brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
            brt.offsetMin = Vector2.zero; brt.offsetMax = Vector2.zero;
            back = bgGo.GetComponent<Image>();
            back.color = PlateBack;
            back.raycastTarget = false;
            RanPartyWindowParts.Outline(brt, PlateEdge);

            root.gameObject.SetActive(false);   // shows only while a timer is running
            Changed += Repaint;
            // The first paint picks up any state that arrived before this badge was created.
            Repaint();
        }

        private void OnDestroy() { Changed -= Repaint; }

        private void Update()
        {
            // Only countdowns need ticking; quiz changes repaint through Changed.
            if (entries.Count == 0) return;
            if (Time.realtimeSinceStartup < nextPaint) return;
            // Throttles repaints to twice per second.
            nextPaint = Time.realtimeSinceStartup + 0.5f;
            Repaint();
        }

        private void Repaint()
        {
            if (root == null) return;
            float now = Time.realtimeSinceStartup;
            entries.RemoveAll(e => now >= e.EndRealtime);
            bool haveQuiz = !string.IsNullOrEmpty(quizQuestion);
            int rows = entries.Count + (haveQuiz ? 1 : 0);
            bool show = rows > 0;
            if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
            if (!show) return;

            // Lines are created on demand and never destroyed; surplus ones are hidden below.
            while (lines.Count < rows)
                lines.Add(MakeLine(lines.Count));

            for (int i = 0; i < lines.Count; i++)
            {
                bool on = i < rows;
                lines[i].gameObject.SetActive(on);
                if (!on) continue;
                // The quiz always takes row 0, so event entries shift down by one index.
                if (haveQuiz && i == 0)
                {
                    // Quiz Math row: question and point payout.
                    lines[i].text = "<color=#" + ColorUtility.ToHtmlStringRGB(NameInk) + ">" + Tr.T("คณิตคิดไว") + "</color>"
                        + "  " + quizQuestion + " = ?"
                        + (quizPoints > 0 ? Tr.F("  ({0:N0} พ้อย)", quizPoints) : string.Empty);
                    lines[i].color = TimeInk;
                    continue;
                }
                Entry e = entries[haveQuiz ? i - 1 : i];
                if (now < e.StartRealtime)
                {
                    // Seconds are truncated, so 125 seconds shows as 2:05.
                    int g = Mathf.Max(0, (int)(e.StartRealtime - now));
                    lines[i].text = "<color=#" + ColorUtility.ToHtmlStringRGB(NameInk) + ">" + Tr.Server(e.Name) + "</color>"
                        + Tr.F("  เริ่มใน {0}:{1:00}", g / 60, g % 60);
                    lines[i].color = TimeInk;
                }
                else
                {
                    int r = Mathf.Max(0, (int)(e.EndRealtime - now));
                    lines[i].text = "<color=#" + ColorUtility.ToHtmlStringRGB(LiveInk) + ">\u25cf</color>"
                        + " <color=#" + ColorUtility.ToHtmlStringRGB(NameInk) + ">" + Tr.Server(e.Name) + "</color>"
                        + Tr.F("  เหลือ {0}:{1:00}", r / 60, r % 60);
                    lines[i].color = TimeInk;
                }
            }

            // The badge widens by 11 per question character plus 40: a 40-character question gives
            // 480. The width is capped at 760.
            float width = haveQuiz ? Mathf.Max(Width, 40f + quizQuestion.Length * 11f) : Width;
            // Height is the row count × 26 plus 12 of padding, so two rows give 64.
            root.sizeDelta = new Vector2(Mathf.Min(width, 760f), rows * RowH + Pad * 2f);
            foreach (Text line in lines)
                ((RectTransform)line.transform).sizeDelta = new Vector2(root.sizeDelta.x - Pad * 2f, RowH);
        }

        private Text MakeLine(int index)
        {
            GameObject go = new GameObject("Line" + index, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(root, false);
            RectTransform lrt = (RectTransform)go.transform;
            lrt.anchorMin = lrt.anchorMax = new Vector2(0f, 1f);
            lrt.pivot = new Vector2(0f, 1f);
            // Each line keeps a fixed slot by index: row i sits at y −(6 + 26i) from the top.
            lrt.anchoredPosition = new Vector2(Pad, -(Pad + index * RowH));
            lrt.sizeDelta = new Vector2(Width - Pad * 2f, RowH);
            Text text = go.GetComponent<Text>();
            text.font = font;
            text.fontSize = 18;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = TimeInk;
            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            Shadow sh = go.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.9f);
            sh.effectDistance = new Vector2(1.2f, -1.2f);
            return text;
        }
    }
}
