using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    // The multi-kill banner: when ONE character stacks consecutive kills inside a
    // short window it escalates -- Double / Triple / Quadra / Penta Kill -- and pops
    // big in the middle of the screen above the corner feed.
    //
    // A streak is PER KILLER: a character that gets killed loses its own streak, and
    // a gap longer than the window restarts the count. Changing map clears every
    // streak and re-arms the first-kill title.
    //
    //   First Kill      first kill on the map
    //   Double Kill     x2      Triple Kill     x3
    //   Quadra Kill     x4      Penta Kill      x5 and beyond
    public sealed class RanKillBannerHud : MonoBehaviour
    {
        static RanKillBannerHud instance;

        // Consecutive kills <= this window extend a streak; a longer gap restarts at 1.
        const float MultiWindow = 10f;

        const float ShowSeconds = 2.0f;
        const float PopSeconds = 0.18f;   // overshoot pop-in
        const float FadeSeconds = 0.35f;

        // Resting height of the card above the panel centre.
        const float CenterUp = 175f;

        // Banner card: a dark band with the killer's portrait breaking out over the
        // band's left edge and the victim's over its right edge. The rank title is
        // centered in the band and the killer's name sits under it in school color.
        const float BandWidth = 440f;
        const float BandHeight = 64f;

        // Round faces: the killer's bigger on the left, the victim's smaller on the right.
        const float KillerFace = 76f;
        const float VictimFace = 50f;

        const int TitlePx = 38;
        const int NamePx = 17;

        // "First Kill" is shown once per map.
        static bool firstKillSeen;

        static readonly Dictionary<int, Streak> streaks = new Dictionary<int, Streak>();
        static int trackedMap = int.MinValue;

        RectTransform body;
        RectTransform card;
        CanvasGroup group;
        float scale = 1f;
        float shownAt = -100f;
        Font font;

        sealed class Streak
        {
            public int Count;
            public float LastAt;
        }

        public static void Push(Transform parent, int killerChaNum, int victimChaNum,
                                int classKiller, int classKilled,
                                int schoolKiller, int schoolKilled,
                                string killerName, string victimName)
        {
            float now = Time.unscaledTime;

            // Map changes are only noticed here, on the next kill. Streaks are static, so they
            // outlive the component. int.MinValue makes the very first call reset.
            if (GameSession.MapId != trackedMap)
            {
                trackedMap = GameSession.MapId;
                streaks.Clear();
                firstKillSeen = false;
            }

            // The victim's own streak ends with its death.
            streaks.Remove(victimChaNum);

            Streak s;
            if (!streaks.TryGetValue(killerChaNum, out s))
            {
                s = new Streak();
                streaks[killerChaNum] = s;
            }
            // A new Streak has LastAt 0 and Count 0. The Count > 0 test stops a first kill within
            // 10 s of startup being counted as a second.
            s.Count = (now - s.LastAt) <= MultiWindow && s.Count > 0 ? s.Count + 1 : 1;
            s.LastAt = now;

            string title = TitleFor(s.Count);
            // TitleFor is null only for a count of 1, so a lone kill shows the first-kill title
            // once per map and nothing afterwards.
            if (title == null && !firstKillSeen) title = Tr.T("ฆ่าแรก");
            firstKillSeen = true;
            // The streak is still counted when nothing is shown. The HUD object is only created
            // once a title exists.
            if (title == null) return;

            // With no instance and a null parent, the kill is counted but no banner appears.
            RanKillBannerHud hud = EnsureAttached(parent);
            if (hud == null) return;
            hud.Show(title, TierColor(s.Count),
                     killerChaNum, victimChaNum, classKiller, classKilled, schoolKiller, schoolKilled, killerName, victimName);
        }

        static string TitleFor(int count)
        {
            if (count >= 5) return Tr.T("เพนตาคิล"); // Penta Kill
            switch (count)
            {
                case 2: return Tr.T("ดับเบิ้ลคิล");
                case 3: return Tr.T("ทริปเปิ้ลคิล");
                case 4: return Tr.T("ควอดร้าคิล");
                default: return null;
            }
        }

        // Streak rank colors -- warm red for the first kill, escalating through
        // gold/orange/red-orange to magenta at Penta.
        static Color TierColor(int count)
        {
            if (count >= 5) return new Color(1f, 0.42f, 0.95f);    // Penta+: magenta
            switch (count)
            {
                case 2: return new Color(1f, 0.86f, 0.36f);        // Double: gold
                case 3: return new Color(1f, 0.62f, 0.22f);        // Triple: orange
                case 4: return new Color(1f, 0.36f, 0.3f);         // Quadra: red-orange
                default: return new Color(1f, 0.3f, 0.26f);        // First: warm red
            }
        }

        /// <summary>
        /// Parent and scale are fixed by the first successful call. Later calls reuse the instance
        /// whatever parent they pass.
        /// </summary>
        static RanKillBannerHud EnsureAttached(Transform parent)
        {
            if (instance != null) return instance;
            if (parent == null) return null;
            var go = new GameObject("RanKillBannerHud", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            instance = go.AddComponent<RanKillBannerHud>();
            instance.Build();
            return instance;
        }

        void OnDestroy()
        {
            // Clearing the reference lets the next Push build a fresh banner after this one is
            // destroyed.
            if (instance == this) instance = null;
        }

        void Build()
        {
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", NamePx);
            // Size the whole card by the panel it is parented to; every metric is
            // authored at a panel height of 845 and multiplied by the live ratio.
            RectTransform panel = transform.parent as RectTransform;
            // Worked scale: a 1080-high panel gives 1080 / 845 ≈ 1.28. A height under 1 falls back
            // to scale 1 rather than a near-zero card.
            float panelH = panel != null ? panel.rect.height : 845f;
            if (panelH < 1f) panelH = 845f;
            scale = panelH / 845f;

            // The body is BandWidth 440 plus KillerFace 76, so 516 wide and one killer face tall
            // (all × scale).
            body = GetComponent<RectTransform>();
            body.anchorMin = body.anchorMax = new Vector2(0.5f, 0.5f);
            body.pivot = new Vector2(0.5f, 0.5f);
            body.anchoredPosition = new Vector2(0f, CenterUp * scale);
            // The band plus room for the faces breaking out over its edges.
            body.sizeDelta = new Vector2(516f * scale, KillerFace * scale);

            group = gameObject.AddComponent<CanvasGroup>();
            // The banner never takes clicks or focus from the HUD beneath it.
            group.blocksRaycasts = false;
            group.interactable = false;
            group.alpha = 0f;
        }

        void Show(string title, Color tier, int killerChaNum, int victimChaNum,
                  int classKiller, int classKilled, int schoolKiller, int schoolKilled,
                  string killerName, string victimName)
        {
            // Only one card exists at a time. A new kill replaces the showing card and restarts
            // the animation.
            if (card != null)
                Destroy(card.gameObject);
            // The big banner should top the corner feed it sits over.
            transform.SetAsLastSibling();

            float k = scale;

            var cardGo = new GameObject("Card", typeof(RectTransform));
            cardGo.transform.SetParent(body, false);
            card = (RectTransform)cardGo.transform;
            card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
            card.pivot = new Vector2(0.5f, 0.5f);
            card.sizeDelta = body.sizeDelta;

            // The local player's own kills get a gold rim.
            bool focused = killerChaNum == GameSession.ChaNum;
            // Used only for referencePixelsPerUnit when slicing the capsules. A null canvas falls
            // back to 100.
            Canvas rootCanvas = GetComponentInParent<Canvas>();

            float ex = BandWidth * k;
            float ey = BandHeight * k;
            float edgePx = Mathf.Max(1.5f, 2f * k);

            // A slightly larger capsule behind the dark band acts as its outline.
            RanKillFeedArt.Pill(card, "Edge", new Vector2(ex + edgePx * 2f, ey + edgePx * 2f),
                focused ? RanKillFeedArt.Gold : new Color(tier.r, tier.g, tier.b, 0.85f),
                rootCanvas);
            // Sibling order is draw order: edge, band, faces, then text on top.
            RanKillFeedArt.Pill(card, "Band", new Vector2(ex, ey), new Color(0.04f, 0.05f, 0.08f, 0.82f), rootCanvas);

            // Killer portrait over the band's LEFT edge -- the bigger face, leading.
            RectTransform killerFace = RanKillFeedArt.Portrait(card, "Killer", KillerFace * k,
                                                          classKiller, schoolKiller, false, font);
            // The killer's centre sits on the band's left end (x = -220 at scale 1), so half the
            // face hangs outside.
            killerFace.anchoredPosition = new Vector2(-ex * 0.5f, 0f);
            // Victim portrait over the RIGHT edge -- smaller, trailing, dead.
            RectTransform victimFace = RanKillFeedArt.Portrait(card, "Victim", VictimFace * k,
                                                          classKilled, schoolKilled, true, font);
            // Pulled in by 20% of its own diameter: 220 - 10 = 210 at scale 1.
            victimFace.anchoredPosition = new Vector2(ex * 0.5f - VictimFace * k * 0.2f, 0f);

            // At scale 1 this is 440 - 94 = 346 units for title and name.
            float textW = ex - 94f * k;   // keep both faces' overlaps clear of the text
            float textShift = -1f * k;
            Text titleText = RanKillFeedArt.Label(card, "Title", font, Mathf.RoundToInt(TitlePx * k),
                                              tier, TextAnchor.MiddleCenter);
            titleText.fontStyle = FontStyle.Bold;
            titleText.text = title;
            RectTransform titleRect = titleText.rectTransform;
            titleRect.sizeDelta = new Vector2(textW, ey * 0.62f);
            // The title rises 0.14 × 64 ≈ 9 units and the name drops 0.28 × 64 ≈ 18.
            titleRect.anchoredPosition = new Vector2(textShift, ey * 0.14f);
            var titleOutline = titleText.gameObject.AddComponent<Outline>();
            titleOutline.effectColor = new Color(0.25f, 0.05f, 0.02f, 0.95f);
            titleOutline.effectDistance = new Vector2(1.5f * k, -1.5f * k);

            // Killer name in school color, tucked under the title -- elided so a long
            // name never runs into the faces.
            Text nameText = RanKillFeedArt.Label(card, "Name", font, Mathf.RoundToInt(NamePx * k),
                                             RanCtfWarClient.SchoolColorOf(schoolKiller), TextAnchor.MiddleCenter);
            nameText.fontStyle = FontStyle.Bold;
            // The text is still empty here. Fit measures through this Text and restores it, so the
            // returned string is assigned afterwards.
            nameText.text = RanKillFeedArt.Fit(nameText, killerName, textW);
            RectTransform nameRect = nameText.rectTransform;
            nameRect.sizeDelta = new Vector2(textW, ey * 0.36f);
            nameRect.anchoredPosition = new Vector2(textShift, -ey * 0.28f);

            shownAt = Time.unscaledTime;
            group.alpha = 0f;
            // 1.8 must equal the Lerp start in Update, or the first frame jumps.
            card.localScale = Vector3.one * 1.8f;
            // Update disables itself when a card ends, so each Show must re-enable it.
            enabled = true;
        }

        void Update()
        {
            // Covers a card destroyed from elsewhere.
            if (card == null) { enabled = false; return; }
            float age = Time.unscaledTime - shownAt;
            if (age >= ShowSeconds)
            {
                Destroy(card.gameObject);
                card = null;
                group.alpha = 0f;
                enabled = false;
                return;
            }

            // Overshoot pop-in, a short settle back to 1.0, then a slight swell
            // while the card fades out.
            float sc;
            if (age < PopSeconds)
            {
                float t = age / PopSeconds;
                // Ease-out cubic: t = 0.5 gives 0.875, so most of the shrink happens early.
                t = 1f - (1f - t) * (1f - t) * (1f - t);
                sc = Mathf.Lerp(1.8f, 0.94f, t);
            }
            else if (age < 0.3f)
            {
                // The 0.12 is 0.3 - PopSeconds, so the settle lands exactly on 1.0 at 0.3 s.
                // Changing PopSeconds means changing both numbers.
                sc = Mathf.Lerp(0.94f, 1f, (age - PopSeconds) / 0.12f);
            }
            else
            {
                // fadeT stays 0 until 1.65 s, then reaches 1 at 2.0 s, ending at scale 1.06.
                float fadeT = Mathf.Clamp01((age - (ShowSeconds - FadeSeconds)) / FadeSeconds);
                sc = 1.0f + 0.06f * fadeT;
            }
            card.localScale = new Vector3(sc, sc, 1f);

            float fadeIn = Mathf.Clamp01(age / 0.126f);
            float fadeOut = Mathf.Clamp01((ShowSeconds - age) / FadeSeconds);
            // Alpha is full from 0.126 s and drops from 1.65 s. The min keeps whichever curve is
            // lower.
            group.alpha = Mathf.Min(fadeIn, fadeOut);
        }
    }
}
