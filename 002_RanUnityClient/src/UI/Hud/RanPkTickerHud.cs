/*
 * Keeps a corner kill feed limited to kills where the local character is the killer or the victim.
 * Push drops other events, creates the HUD on the topmost root canvas on first use, and calls
 * AddRow. AddRow builds one sized row from name widths and appends it, oldest first. AttachSkill
 * can later swap a row's swords for a skill icon. Update runs on unscaled time each frame: it
 * drops expired rows, eases every row toward its slot, and slides and fades it. The single
 * instance lives in a static field that OnDestroy clears.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// PK newsfeed: a scrolling column of slim kill rows in the top-right corner. Each row slides in,
    /// rests for a few seconds, fades, and lifts away while the rows below ease up into the freed slot —
    /// an animated queue, capped at ten rows.
    /// <para>
    /// Rows are drawn by <see cref="RanKillFeedArt"/>: a pill, a portrait of the killer, the killer's name,
    /// two swords, the victim's name and a portrait of the victim. Rows the wearer is in get a gold outline
    /// and a tinted pill.
    /// </para>
    /// </summary>
    public sealed class RanPkTickerHud : MonoBehaviour
    {
        /// <summary>
        /// The one live feed. Push and AttachSkill go through it, and EnsureAttached creates it.
        /// </summary>
        private static RanPkTickerHud instance;

        private const int MaxRows = 10;
        /// <summary>
        /// Time a row stays on screen, from its creation to its removal.
        /// </summary>
        private const float RowSeconds = 7f;
        private const float FadeSeconds = 0.6f;
        private const float SlideSeconds = 0.22f;
        private const float TopOffset = 34f;
        private const float RightMargin = 8f;
        private const float RowWidth = 340f;
        private const float RowHeight = 26f;
        private const float RowGap = 3f;
        private const float NameMax = 110f;
        private const float SwordSize = 17f;
        private const int FontPx = 15;

        /// <summary>
        /// Per-row state. Y is the current eased height; Placed is set once the row has been given
        /// its starting slot.
        /// </summary>
        private sealed class Row
        {
            public GameObject Root;
            public CanvasGroup Group;
            public float BornAt, DieAt;
            public float Y;                 // eased toward its slot
            public bool Placed;
            public int Killer, Victim;      // char nums, so a skill can be matched to the row
            public RectTransform Swords;
            public bool HasSkill;
        }

        /// <summary>
        /// Ordered oldest first: index 0 is the top slot and new rows are appended at the bottom.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        private RectTransform body;
        private Font font;
        /// <summary>
        /// Factor applied to all pixel sizes, set once in Build from the parent height.
        /// </summary>
        private float scale = 1f;

        // ---------------------------------------------------------------------
        // Public API
        // ---------------------------------------------------------------------

        /// <summary>A combat event reached us. Shown only when it concerns the wearer.</summary>
        public static void Push(int killerChaNum, int victimChaNum,
            int classKiller, int classKilled, int schoolKiller, int schoolKilled,
            string killerName, string victimName, int clubKiller = 0, int clubVictim = 0)
        {
            // A session number of 0 is treated as "no character", and nothing is shown.
            int me = GameSession.ChaNum;
            if (me == 0 || (killerChaNum != me && victimChaNum != me)) return;

            var hud = EnsureAttached(null);
            if (hud == null) return;
            hud.AddRow(killerChaNum, victimChaNum, classKiller, classKilled,
                schoolKiller, schoolKilled, killerName, victimName, clubKiller, clubVictim);
        }

        /// <summary>The kill came off a skill. The skill icon takes the sword slot of the newest
        /// matching row that has none yet.</summary>
        public static void AttachSkill(int killerChaNum, int victimChaNum, int skillMid, int skillSid)
        {
            if (instance == null) return;
            var skill = RanSkillTable.Get(skillMid, skillSid);
            if (skill?.Icon == null) return;

            // Searches from newest to oldest. Only the first matching row without a skill gets the
            // icon, so repeated kills between the same pair fill the latest row first.
            for (int i = instance.rows.Count - 1; i >= 0; i--)
            {
                var row = instance.rows[i];
                if (row.Killer != killerChaNum || row.Victim != victimChaNum) continue;
                if (row.HasSkill || row.Swords == null) continue;
                row.HasSkill = true;

                // The icon is 35% larger than the swords and takes their position. For example,
                // 17-pixel swords give an icon about 23 pixels wide.
                float icon = row.Swords.sizeDelta.x * 1.35f;
                var go = new GameObject("Skill", typeof(RectTransform), typeof(Image));
                go.transform.SetParent(row.Swords.parent, false);
                var rt = (RectTransform)go.transform;
                rt.sizeDelta = new Vector2(icon, icon);
                rt.anchoredPosition = row.Swords.anchoredPosition;
                var img = go.GetComponent<Image>();
                img.sprite = skill.Icon;
                img.preserveAspect = true;
                img.raycastTarget = false;
                // The swords are hidden, not destroyed. Row.Swords still points to them, so the
                // HasSkill flag is what blocks a second icon.
                row.Swords.gameObject.SetActive(false);
                return;
            }
        }

        public static RanPkTickerHud EnsureAttached(Canvas canvas)
        {
            if (instance != null) return instance;

            // With no canvas given, it falls back to the highest-sorting root canvas. It returns
            // null if there is none, and Push then shows nothing.
            var host = canvas != null ? canvas.transform : FindCanvas();
            if (host == null) return null;

            var go = new GameObject("RanPkTickerHud", typeof(RectTransform));
            go.transform.SetParent(host, false);
            instance = go.AddComponent<RanPkTickerHud>();
            instance.Build();
            return instance;
        }

        private static Transform FindCanvas()
        {
            // Take the root canvas drawn on top.
            var canvases = FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (var c in canvases)
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        // ---------------------------------------------------------------------
        // Build
        // ---------------------------------------------------------------------

        private void Build()
        {
            // The HUD is sized to the parent's height at creation time; a later resize does not
            // rescale it.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", FontPx);

            // Scale against the parent's height, 845 being the reference.
            var parentRt = transform.parent as RectTransform;
            // A missing or zero-height parent gives scale 1. For example, a 1080-pixel parent
            // gives a scale of about 1.28.
            float h = parentRt != null ? parentRt.rect.height : 845f;
            if (h < 1f) h = 845f;
            scale = h / 845f;

            body = GetComponent<RectTransform>();
            body.anchorMin = body.anchorMax = new Vector2(1f, 1f);
            body.pivot = new Vector2(1f, 1f);
            body.anchoredPosition = new Vector2(-RightMargin * scale, -TopOffset * scale);
            // Height is 10 × 29, which is MaxRows × (RowHeight + RowGap). The body is pinned to
            // the top-right corner.
            body.sizeDelta = new Vector2(RowWidth * scale, 10 * 29f * scale);
        }

        /// <summary>
        /// Builds the row under a CanvasGroup that starts invisible. The names are measured first,
        /// then the pill, frames, portraits, names and swords are laid out left to right. Finally
        /// the row is appended and given its starting slot.
        /// </summary>
        private void AddRow(int killerChaNum, int victimChaNum,
            int classKiller, int classKilled, int schoolKiller, int schoolKilled,
            string killerName, string victimName, int clubKiller = 0, int clubVictim = 0)
        {
            while (rows.Count >= MaxRows) DropRow(0);

            float s = scale;
            float pill = RowHeight * s;
            float bleed = 5f * s;                 // padding around the pill
            float gap = 4f * s;
            float sword = SwordSize * s;
            // Compares against the session number again: mine marks a kill by the wearer, onMe a
            // death of the wearer.
            bool mine = killerChaNum == GameSession.ChaNum;
            bool onMe = victimChaNum == GameSession.ChaNum;

            var canvas = GetComponentInParent<Canvas>();
            var root = new GameObject("Kill", typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(body, false);
            var rt = (RectTransform)root.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);

            var group = root.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            group.alpha = 0f;

            // Measure the two names first: the pill has to cover them and the swords between them.
            var killerTxt = RanKillFeedArt.Label(rt, "Killer", font, Mathf.RoundToInt(FontPx * s),
                RanCtfWarClient.SchoolColorOf(schoolKiller), TextAnchor.MiddleLeft);
            killerTxt.fontStyle = FontStyle.Bold;
            killerTxt.text = RanKillFeedArt.Fit(killerTxt, killerName, NameMax * s);

            var victimTxt = RanKillFeedArt.Label(rt, "Victim", font, Mathf.RoundToInt(FontPx * s),
                RanCtfWarClient.SchoolColorOf(schoolKilled), TextAnchor.MiddleRight);
            victimTxt.text = RanKillFeedArt.Fit(victimTxt, victimName, NameMax * s);

            float nameL = Mathf.Ceil(RanKillFeedArt.Width(killerTxt, killerTxt.text));
            float nameR = Mathf.Ceil(RanKillFeedArt.Width(victimTxt, victimTxt.text));

            // For example, at scale 1 with names 60 and 50 wide: 26+5+60+4+17+4+50+5+26 = 197. The
            // width is capped at 340 × scale.
            float width = pill + bleed + nameL + gap + sword + gap + nameR + bleed + pill;
            width = Mathf.Min(width, RowWidth * s);
            rt.sizeDelta = new Vector2(width, pill);

            // KillFeed_Gold rides outside the frame and lights only the rows the wearer is in.
            if (mine || onMe)
            {
                float g = Mathf.Max(1.5f, 1.6f * s);
                var gold = RanKillFeedArt.Pill(rt, "Gold", new Vector2(width + g * 2f, pill + g * 2f),
                    RanKillFeedArt.Gold, canvas);
                // The frames are moved to the front of the child list so they draw behind
                // everything else.
                gold.transform.SetAsFirstSibling();
            }

            // Style glow around the row, taken from the killer's look. One colour alternates with a
            // paler one. The glow sits behind the pill, so it shows as a ring.
            int style = mine ? RanUnityClient.Ep1.Ep1CardState.KillFeed
                : RanUnityClient.Ep1.Ep1CardState.TryGetLook(killerChaNum, out var killerLook) ? killerLook.KillFeed : 0;
            // Style 0 means no glow. The glow is wider than the gold outline, so it shows as a
            // ring outside it.
            if (style > 0)
            {
                float glow = Mathf.Max(2.5f, 2.8f * s);
                var frame = RanKillFeedArt.Pill(rt, "Style", new Vector2(width + glow * 2f, pill + glow * 2f),
                    StyleColor(style, false), canvas);
                frame.transform.SetAsFirstSibling();
                var blink = frame.gameObject.AddComponent<StyleBlink>();
                blink.A = StyleColor(style, false);
                blink.B = StyleColor(style, true);
            }

            var pillBody = RanKillFeedArt.Pill(rt, "Pill", new Vector2(width, pill),
                mine ? PillMyKill : onMe ? PillMyDeath : PillPlain, canvas);
            // The pill is placed just after the gold and style frames, so it draws over them. It
            // stays before the name labels created earlier, so the text draws on top.
            pillBody.transform.SetSiblingIndex((mine || onMe ? 1 : 0) + (style > 0 ? 1 : 0));

            // Portrait inset.
            float face = pill - 4f * s;
            // Positions treat the row's centre as zero, so the left edge is at -width/2. Each
            // portrait is centred in a square the height of the pill, at one end of the row.
            float left = -width * 0.5f;

            var killerFace = RanKillFeedArt.Portrait(rt, "KillerFace", face, classKiller, schoolKiller, false, font);
            killerFace.anchoredPosition = new Vector2(left + pill * 0.5f, 0f);

            var victimFace = RanKillFeedArt.Portrait(rt, "VictimFace", face, classKilled, schoolKilled, true, font);
            victimFace.anchoredPosition = new Vector2(width * 0.5f - pill * 0.5f, 0f);

            ClubBadge(killerFace, face, clubKiller);
            ClubBadge(victimFace, face, clubVictim);

            // The killer's name starts after the left portrait and padding. Each Place call puts
            // the left edge at x.
            float x = left + pill + bleed;
            Place(killerTxt.rectTransform, x, nameL, pill);
            x += nameL + gap;

            // Rows where the wearer died get reddish swords.
            var swords = RanKillFeedArt.Swords(rt, sword, onMe ? new Color(1f, 0.55f, 0.5f) : Blade);
            swords.anchoredPosition = new Vector2(x + sword * 0.5f, 0f);
            x += sword + gap;

            Place(victimTxt.rectTransform, x, nameR, pill);

            // All timing uses unscaled time, so pausing or changing Time.timeScale does not freeze
            // or speed up the feed.
            float now = Time.unscaledTime;
            rows.Add(new Row
            {
                Root = root,
                Group = group,
                BornAt = now,
                DieAt = now + RowSeconds,
                Killer = killerChaNum,
                Victim = victimChaNum,
                Swords = swords,
            });

            // Only the new row is snapped to its slot. Existing rows keep their eased Y.
            Relayout();
        }

        /// <summary>Style colours: 1 red, 2 blue, 3 green, 4 purple, 5 orange.
        /// Anything else is a pale yellow. The alternate hue is the colour blended toward white.</summary>
        private static Color StyleColor(int style, bool alt)
        {
            Color a;
            switch (style)
            {
                case 1: a = new Color(1f, 0.25f, 0.2f); break;
                case 2: a = new Color(0.30f, 0.60f, 1f); break;
                case 3: a = new Color(0.35f, 1f, 0.45f); break;
                case 4: a = new Color(0.85f, 0.40f, 1f); break;
                case 5: a = new Color(1f, 0.60f, 0.15f); break;
                default: a = new Color(1f, 0.90f, 0.30f); break;
            }
            // The alternate hue is 55% of the way to white. For example, red (1, 0.25, 0.2)
            // becomes about (1, 0.66, 0.64).
            return alt ? Color.Lerp(a, Color.white, 0.55f) : a;
        }

        /// <summary>The guild mark over a portrait's lower-right corner.</summary>
        private static void ClubBadge(RectTransform portrait, float face, int clubId)
        {
            // Club 0 means no club. An unknown mark texture also skips the badge.
            if (clubId == 0 || portrait == null) return;
            var mark = World.RanClubClient.MarkOf(clubId);
            if (mark == null) return;

            var go = new GameObject("ClubMark", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(portrait, false);
            var rt = (RectTransform)go.transform;
            // Pinned to the portrait's bottom-right corner and pushed 10% of the face size to the
            // right and 5% down, so it overhangs the edge.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(face * 0.55f, face * 0.38f);
            rt.anchoredPosition = new Vector2(face * 0.10f, -face * 0.05f);
            var img = go.GetComponent<RawImage>();
            img.texture = mark;
            img.raycastTarget = false;
        }

        private static void Place(RectTransform rt, float x, float width, float height)
        {
            // Two extra units of width keep the fitted text from wrapping or clipping at the
            // measured width.
            rt.sizeDelta = new Vector2(width + 2f, height);
            rt.anchoredPosition = new Vector2(x + width * 0.5f, 0f);
        }

        private void DropRow(int index)
        {
            // Out-of-range indices are ignored. The entry is removed even if its GameObject is
            // already gone.
            if (index < 0 || index >= rows.Count) return;
            if (rows[index].Root != null) Destroy(rows[index].Root);
            rows.RemoveAt(index);
        }

        // ---------------------------------------------------------------------
        // Motion
        // ---------------------------------------------------------------------

        private float TargetY(int index) => -index * (RowHeight + RowGap) * scale;

        /// <summary>
        /// Rows already placed keep their Y. When indices shift after a drop, Update eases them
        /// toward the new target.
        /// </summary>
        private void Relayout()
        {
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Placed) continue;
                rows[i].Y = TargetY(i);     // fresh rows appear at their slot and ease in from the right
                rows[i].Placed = true;
            }
        }

        private void Update()
        {
            float now = Time.unscaledTime;

            // Walks backwards so RemoveAt does not skip the next row. Rows whose objects were
            // destroyed elsewhere are pruned too.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                if (now >= rows[i].DieAt || rows[i].Root == null) DropRow(i);
            }

            // Exponential smoothing that does not depend on frame rate. At 60 fps, each frame
            // covers about 21% of the remaining distance.
            float ease = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                row.Y = Mathf.Lerp(row.Y, TargetY(i), ease);

                // Ease-out over 0.22 s. The row starts 60 × scale units to the right and reaches x
                // = 0 when born is 1.
                float born = Mathf.Clamp01((now - row.BornAt) / SlideSeconds);
                born = 1f - (1f - born) * (1f - born);
                float slideX = (1f - born) * 60f * scale;
                ((RectTransform)row.Root.transform).anchoredPosition = new Vector2(slideX, row.Y);

                float fadeIn = born;
                // Stays at 1 until 0.6 s before DieAt, so fading starts at 6.4 s. Taking the
                // minimum lets the fade-in and fade-out overlap cleanly.
                float fadeOut = Mathf.Clamp01((row.DieAt - now) / FadeSeconds);
                row.Group.alpha = Mathf.Min(fadeIn, fadeOut);
            }
        }

        private static readonly Color PillPlain  = new Color(0.04f, 0.05f, 0.08f, 0.70f);
        private static readonly Color PillMyKill = new Color(0.10f, 0.08f, 0.02f, 0.80f);
        private static readonly Color PillMyDeath = new Color(0.13f, 0.03f, 0.03f, 0.80f);
        private static readonly Color Blade = new Color(0.9f, 0.92f, 0.96f, 1f);

        /// <summary>Alternates the glow between two hues on a 0.2 s cycle.</summary>
        private sealed class StyleBlink : MonoBehaviour
        {
            public Color A, B;
            private Image img;

            private void Update()
            {
                if (img == null) img = GetComponent<Image>();
                if (img == null) return;
                // The first 0.1 s of each 0.2 s cycle shows A and the second half shows B. The
                // Image is looked up lazily on the first Update.
                bool alt = Mathf.Repeat(Time.unscaledTime, 0.2f) < 0.1f;
                img.color = alt ? A : B;
            }
        }
    }
}
