/*
 * Draws a draggable party panel on the HUD, scaled by one factor. It shows one plate for each
 * other party member, with name, HP and MP bars and up to ten buff icons beside it, a goal plate
 * on top, and a tap-to-open plate when no other member is listed. Create sets root, which Redraw,
 * RefreshBuffs and the plate builders all depend on. Redraw runs on enable and on party changes,
 * reusing pooled rows and hiding extra ones. RefreshBuffs runs on buff changes, every half second
 * from Update and at the end of each Redraw. Each plate's HoldDrag separates a long-press drag,
 * which moves the bar and saves its position, from a click, which goes to OnRowClicked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanPartyHudBar : MonoBehaviour
    {
        /// <summary>
        /// Set by Create; OnDestroy clears it only while it still points at the instance being
        /// destroyed, so destroying an older bar can't wipe a newer bar's reference.
        /// </summary>
        public static RanPartyHudBar Instance { get; private set; }

        private static readonly Color PlateBack = Ep1Theme.A(Ep1Theme.Panel, 0.38f);
        private static readonly Color BarBack   = Ep1Theme.A(Ep1Theme.Deep, 0.9f);
        private static readonly Color HpCol     = new Color(0.8f, 0.17f, 0.17f);
        private static readonly Color MpCol     = new Color(0.22f, 0.42f, 0.85f);
        private static readonly Color NameCol    = new Color(0.95f, 0.95f, 0.97f);
        /// <summary>
        /// Name colours are chosen in Redraw in this order: offline, then dead, then same map
        /// (NameCol), else FarCol for a member on another map.
        /// </summary>
        private static readonly Color FarCol     = new Color(0.65f, 0.65f, 0.68f);
        private static readonly Color OfflineCol = new Color(0.45f, 0.46f, 0.5f);
        private static readonly Color DeadCol    = new Color(0.85f, 0.4f, 0.35f);

        /// <summary>
        /// Pooled plates: Redraw adds rows up to seven and never removes any, it only hides them.
        /// Row n always sits at slot n, which HoldDrag.Index relies on.
        /// </summary>
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Reused by RefreshBuffs for each row, so a sweep doesn't allocate a new list.
        /// </summary>
        private readonly List<BuffShown> buffScratch = new List<BuffShown>();

        private RectTransform root;
        private Font font;
        private float scale = 1f;
        /// <summary>
        /// Unscaled time of the next periodic buff sweep; it starts at 0, so the first Update
        /// sweeps at once.
        /// </summary>
        private float nextBuffSweep;

        /// <summary>
        /// ChaNum stays 0 until Redraw fills the row. Dead and SameMap cache the last Redraw's
        /// view, so clicks and buff sweeps don't query the party again.
        /// </summary>
        private sealed class Row
        {
            public GameObject Root;
            public Text Name;
            public GameObject HpTrack;
            public GameObject MpTrack;
            public Image HpFill;
            public Image MpFill;
            public int ChaNum;
            public bool Dead;
            public bool SameMap;
            public Image[] Buffs;
        }

        public static RanPartyHudBar Create(RectTransform parent, float hudScale)
        {
            GameObject o = new GameObject("RanPartyHudBar", typeof(RectTransform));
            o.transform.SetParent(parent, false);
            // Scale is set before Build because Build and every row builder multiply design units
            // by it.
            RanPartyHudBar hud = o.AddComponent<RanPartyHudBar>();
            hud.scale = hudScale;
            hud.Build(o.GetComponent<RectTransform>());
            Instance = hud;
            return hud;
        }

        private void Build(RectTransform rt)
        {
            root = rt;
            // Anchor and pivot share the layout point, so anchoredPosition is an offset from that
            // same corner of the parent.
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf("partyBar");
            rt.pivot     = rt.anchorMin;
            rt.anchoredPosition = RanHudLayout.Pos("partyBar") * scale;
            // Room for seven rows: (44 + 4) * 7 = 336 design units tall by 200 wide; at scale 1.5
            // that is 300 by 504.
            rt.sizeDelta = new Vector2(Design.Width, (Design.RowH + Design.RowGap) * 7f) * scale;

            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            // A separate Canvas with override sorting at order 100 draws the bar over sibling
            // canvases with a lower order. A nested canvas needs its own GraphicRaycaster for the
            // plates to get pointer events.
            Canvas hudCanvas = rt.gameObject.GetComponent<Canvas>();
            if (hudCanvas == null) hudCanvas = rt.gameObject.AddComponent<Canvas>();
            hudCanvas.overrideSorting = true;
            hudCanvas.sortingOrder = 100;
            if (rt.gameObject.GetComponent<GraphicRaycaster>() == null)
                rt.gameObject.AddComponent<GraphicRaycaster>();

            // A saved drag position overrides the layout position, but only when both keys exist.
            // It is stored as the final anchoredPosition, so the scale is not applied again.
            if (PlayerPrefs.HasKey(PrefX) && PlayerPrefs.HasKey(PrefY))
                rt.anchoredPosition = new Vector2(PlayerPrefs.GetFloat(PrefX), PlayerPrefs.GetFloat(PrefY));

            // AddComponent in Create runs OnEnable before root is set, so that Redraw returns
            // early; this call is the first real draw.
            Redraw();
        }

        public void SetShown(bool on)
        {
            // Hiding fires OnDisable, which drops both subscriptions. Showing again fires
            // OnEnable, which subscribes again and redraws.
            if (root != null && root.gameObject.activeSelf != on) root.gameObject.SetActive(on);
        }

        private void OnEnable()
        {
            RanUnityClient.World.RanPartyClient.Changed += Redraw;
            RanUnityClient.World.RanBuffClient.Changed += RefreshBuffs;
            Redraw();
        }

        private void OnDisable()
        {
            RanUnityClient.World.RanPartyClient.Changed -= Redraw;
            RanUnityClient.World.RanBuffClient.Changed -= RefreshBuffs;
        }

        private void Update()
        {
            // At most one sweep per 0.5 s of unscaled time, so the timers still dim and expire
            // icons when timeScale is 0.
            if (Time.unscaledTime < nextBuffSweep) return;
            nextBuffSweep = Time.unscaledTime + 0.5f;
            RefreshBuffs();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        // BUFF GEOMETRY
        // Design units (x scale). Each row carries its buffs beside it: two lines of five, 4 out/2 gap.
        private static float BuffX(int b, bool leftSide)
        {
            // Right side: icons start past the plate's right edge. Column 2 sits at 200 + 4 + 2 *
            // 22 = 248. Left side: the icon ends 4 units before the plate. Column 0 starts at -24,
            // column 2 at -4 - 60 - 4 = -68. An index past five wraps back to column b % 5.
            int col = b % Design.BuffPerLine;
            if (!leftSide) return Design.Width + Design.BuffOut + col * (Design.BuffIcon + Design.BuffGap);
            return -Design.BuffOut - (col + 1) * Design.BuffIcon - col * Design.BuffGap;
        }

        private static float BuffY(int b)
        {
            int line = b / Design.BuffPerLine;
            int lines = (Design.BuffMax + Design.BuffPerLine - 1) / Design.BuffPerLine;
            float total = lines * Design.BuffIcon + (lines - 1) * Design.BuffGap;
            return -((Design.RowH - total) * 0.5f + line * (Design.BuffIcon + Design.BuffGap));
        }

        private bool buffsOnLeft;  // last side used

        private void PlaceBuffs()
        {
            if (root == null) return;
            // The bar's world-space x is compared with half the screen width. Only the x of each
            // icon changes; its line, set by BuffY, stays as it is.
            bool left = root.position.x > Screen.width * 0.5f;  // past mid-screen the buffs flip to the left
            // Positions are only rewritten when the side changes. buffsOnLeft starts false,
            // and MakeRow builds new rows on the side buffsOnLeft names.
            if (left == buffsOnLeft) return;
            buffsOnLeft = left;
            foreach (Row r in rows)
            {
                if (r?.Buffs == null) continue;
                for (int b = 0; b < r.Buffs.Length; b++)
                {
                    if (r.Buffs[b] == null) continue;
                    RectTransform rt = r.Buffs[b].rectTransform;
                    rt.anchoredPosition = new Vector2(BuffX(b, left) * scale, rt.anchoredPosition.y);
                }
            }
        }

        /// <summary>
        /// Builds one hidden-buff plate for slot i. Redraw moves it down by the goal offset
        /// afterwards. Its ten icons start on the side buffsOnLeft currently names.
        /// </summary>
        private Row MakeRow(int i)
        {
            Row row = new Row();
            row.Root = new GameObject("member" + i, typeof(RectTransform));
            row.Root.transform.SetParent(root, false);
            RectTransform rt = (RectTransform)row.Root.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, -i * (Design.RowH + Design.RowGap) * scale);
            rt.sizeDelta = new Vector2(Design.Width, Design.RowH) * scale;
            Image plateImg = row.Root.AddComponent<Image>();
            plateImg.color = PlateBack;
            // The third argument is 1.2 divided by the scale, with the divisor floored at 0.01 so
            // a zero scale can't divide by zero; at scale 2 it is 0.6. A true result swaps the
            // dark glass for a light tint.
            if (RanHudSkin.SkinButton(plateImg, false, 1.2f / Mathf.Max(0.01f, scale)))
                plateImg.color = new Color(1f, 1f, 1f, 0.85f);  // carved frame, lighter glass inside
            plateImg.raycastTarget = true;

            // Hold-to-drag moves the bar; a plain click selects this member
            HoldDrag hold = row.Root.AddComponent<HoldDrag>();
            // Index is fixed here. It stays valid because rows are never reordered or removed.
            hold.Bar = this;
            hold.Index = i;

            // 6 units in, 10 narrower than the plate. Overflow lets a long name run past the box
            // instead of wrapping or clipping.
            row.Name = MakeText(rt, "Name", new Vector2(6f, 0f),
                new Vector2(Design.Width - 10f, Design.NameH), Design.NameFont);

            row.Buffs = new Image[Design.BuffMax];
            for (int b = 0; b < Design.BuffMax; b++)
            {
                GameObject bo = new GameObject("Buff" + b, typeof(RectTransform), typeof(Image));
                bo.transform.SetParent(rt, false);
                RectTransform brt = (RectTransform)bo.transform;
                brt.pivot = new Vector2(0f, 1f);
                brt.anchorMin = brt.anchorMax = new Vector2(0f, 1f);
                brt.anchoredPosition = new Vector2(BuffX(b, buffsOnLeft) * scale, BuffY(b) * scale);
                brt.sizeDelta = new Vector2(Design.BuffIcon, Design.BuffIcon) * scale;
                Image icon = bo.GetComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                bo.SetActive(false);
                row.Buffs[b] = icon;
            }

            // HP bar top at 26 + 2 = 28, bottom at 33. MP bar at 35 to 40, which leaves a 2-unit
            // gap and ends inside the 44-unit row.
            row.HpTrack = MakeBar(rt, "Hp", Design.NameH + 2f, HpCol, out row.HpFill);
            row.MpTrack = MakeBar(rt, "Mp", Design.NameH + 9f, MpCol, out row.MpFill);
            return row;
        }

        private Text MakeText(RectTransform parent, string name, Vector2 pos, Vector2 size, int fs)
        {
            GameObject o = new GameObject(name, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)o.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            // pos is given in design units measured downward, so y is negated for the top-left
            // anchor.
            rt.anchoredPosition = new Vector2(pos.x * scale, -pos.y * scale);
            rt.sizeDelta = size * scale;
            Text t = o.AddComponent<Text>();
            t.font = font;
            t.fontSize = fs;
            t.alignment = TextAnchor.MiddleLeft;
            t.color = NameCol;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        private GameObject MakeBar(RectTransform parent, string name, float y, Color color, out Image fill)
        {
            GameObject track = new GameObject(name + "Track", typeof(RectTransform));
            track.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)track.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(6f * scale, -y * scale);
            rt.sizeDelta = new Vector2(Design.Width - 12f, Design.BarH) * scale;
            Image trackImg = track.AddComponent<Image>();
            trackImg.color = BarBack;
            trackImg.raycastTarget = false;

            GameObject f = new GameObject("Fill", typeof(RectTransform));
            f.transform.SetParent(rt, false);
            RectTransform fr = (RectTransform)f.transform;
            // The fill spans the whole track with zero offsets. SetFrac narrows it later by moving
            // anchorMax.x, so a new bar shows as full until its first SetFrac.
            fr.anchorMin = new Vector2(0f, 0f);
            fr.anchorMax = new Vector2(1f, 1f);
            fr.pivot = new Vector2(0f, 0.5f);
            fr.offsetMin = Vector2.zero;
            fr.offsetMax = Vector2.zero;
            fill = f.AddComponent<Image>();
            fill.color = color;
            fill.raycastTarget = false;
            return track;
        }

        private GameObject emptyPlate;
        private Text emptyText;

        private void EnsureEmptyPlate()
        {
            // Built once, on the first Redraw. Its 230 by 79.2 size is fixed here and doesn't come
            // from Design.
            if (emptyPlate != null) return;
            emptyPlate = new GameObject("Empty", typeof(RectTransform), typeof(Image));
            emptyPlate.transform.SetParent(root, false);
            RectTransform rt = (RectTransform)emptyPlate.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(230f * scale, 79.2f * scale);
            Image img = emptyPlate.GetComponent<Image>();
            img.color = new Color(0.05f, 0.055f, 0.07f, 0.88f);
            img.raycastTarget = true;
            // When SkinFrame skins the image, a near-white tint lets the skin show. Otherwise the
            // dark fill gets a plain outline.
            bool skinned = RanHudSkin.SkinFrame(img, 1.5f / Mathf.Max(0.01f, scale));
            if (skinned) img.color = new Color(1f, 1f, 1f, 0.92f);
            else RanPartyWindowParts.Outline((RectTransform)emptyPlate.transform,
                new Color(0.55f, 0.57f, 0.62f, 1f));
            GameObject to = new GameObject("Text", typeof(RectTransform), typeof(Text));
            to.transform.SetParent(rt, false);
            RectTransform trt = (RectTransform)to.transform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            // A skinned frame is thicker, so the text sits further in.
            float ins = skinned ? 14f : 8f;
            trt.offsetMin = new Vector2(ins * scale, 2f * scale);
            trt.offsetMax = new Vector2(-ins * scale, -2f * scale);
            emptyText = to.GetComponent<Text>();
            emptyText.font = font;
            emptyText.fontSize = 16;
            emptyText.alignment = TextAnchor.MiddleLeft;
            emptyText.color = NameCol;
            emptyText.horizontalOverflow = HorizontalWrapMode.Wrap;
            emptyText.raycastTarget = false;
            Button btn = emptyPlate.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // A tap opens or closes the party window under the first Canvas found from this object
            // upward; if no Canvas is found, nothing happens.
            btn.onClick.AddListener(() =>
            {
                Canvas cv = GetComponentInParent<Canvas>();
                if (cv != null) RanPartyWindow.Toggle(cv.transform);
            });
        }

        private GameObject goalPlate;
        private Text goalText;

        private void EnsureGoalPlate()
        {
            // Built once, like the empty plate. It uses the blue button skin and is GoalH tall,
            // and a tap opens the same party window.
            if (goalPlate != null) return;
            goalPlate = new GameObject("Goal", typeof(RectTransform), typeof(Image));
            goalPlate.transform.SetParent(root, false);
            RectTransform rt = (RectTransform)goalPlate.transform;
            rt.pivot = new Vector2(0f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(Design.Width, Design.GoalH) * scale;
            Image img = goalPlate.GetComponent<Image>();
            img.color = new Color(0.05f, 0.09f, 0.14f, 0.88f);
            img.raycastTarget = true;
            if (RanHudSkin.SkinButton(img, true, 1.2f / Mathf.Max(0.01f, scale)))
                img.color = new Color(1f, 1f, 1f, 0.9f);
            else RanPartyWindowParts.Outline(rt, new Color(0.45f, 0.7f, 0.85f, 1f));

            GameObject to = new GameObject("Text", typeof(RectTransform), typeof(Text));
            to.transform.SetParent(rt, false);
            RectTransform trt = (RectTransform)to.transform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(6f * scale, 0f);
            trt.offsetMax = new Vector2(-6f * scale, 0f);
            goalText = to.GetComponent<Text>();
            goalText.font = font;
            goalText.fontSize = 16;
            goalText.alignment = TextAnchor.MiddleLeft;
            goalText.color = new Color(0.62f, 0.88f, 1f);
            goalText.horizontalOverflow = HorizontalWrapMode.Overflow;
            goalText.verticalOverflow = VerticalWrapMode.Overflow;
            goalText.raycastTarget = false;
            Button btn = goalPlate.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() =>
            {
                Canvas cv = GetComponentInParent<Canvas>();
                if (cv != null) RanPartyWindow.Toggle(cv.transform);
            });
        }

        private void Redraw()
        {
            // root is null until Build, which covers the OnEnable call made during AddComponent.
            if (root == null) return;
            EnsureGoalPlate();
            // Shown only in a party with a nonzero goal. While it shows, top pushes every row and
            // the empty plate down by 24 + 4 = 28 design units.
            bool goal = RanUnityClient.World.RanPartyClient.InParty && RanUnityClient.World.RanPartyClient.Goal != 0;
            goalPlate.SetActive(goal);
            if (goal)
                goalText.text = Tr.F("เป้าหมาย: {0}", RanUnityClient.World.RanPartyClient.GoalLine(
                    RanUnityClient.World.RanPartyClient.Goal, RanUnityClient.World.RanPartyClient.GoalNote));
            float top = goal ? Design.GoalH + 4f : 0f;

            int n = 0;
            if (RanUnityClient.World.RanPartyClient.InParty)
            {
                foreach (RanUnityClient.World.RanPartyClient.Member m in RanUnityClient.World.RanPartyClient.Members)
                {
                    // The local player is skipped by matching the session ChaNum. The cap of seven
                    // matches the height Build gave the root.
                    if (m.ChaNum == RanUnityClient.Network.GameSession.ChaNum) continue;
                    if (n >= 7) break;
                    if (n >= rows.Count) rows.Add(MakeRow(n));
                    Row row = rows[n];
                    row.Root.SetActive(true);
                    ((RectTransform)row.Root.transform).anchoredPosition =
                        new Vector2(0f, -(top + n * (Design.RowH + Design.RowGap)) * scale);
                    // An offline member never counts as on the same map. Dead requires the same
                    // map and a known MaxHp, so a member with MaxHp 0 isn't shown dead.
                    bool sameMap = !m.Offline && m.IsSameMap;
                    bool dead = sameMap && m.MaxHp > 0 && m.Hp <= 0;
                    row.ChaNum = m.ChaNum;
                    row.Dead = dead;
                    row.SameMap = sameMap;
                    row.Name.text = string.Format("Lv.{0} {1}", m.Level, RanUnityClient.World.RanCharName.Display(m.Name))
                        + (m.Offline ? Tr.T("  (ออฟไลน์)") : sameMap ? "" : Tr.T("  (คนละแมพ)"));
                    row.Name.color = m.Offline ? OfflineCol : dead ? DeadCol : sameMap ? NameCol : FarCol;
                    // Bars are hidden for offline or far members, since their HP and MP values
                    // aren't drawn.
                    row.HpTrack.SetActive(sameMap);
                    row.MpTrack.SetActive(sameMap);
                    if (sameMap)
                    {
                        // A zero maximum gives an empty bar instead of dividing by zero. SetFrac
                        // clamps a value above the maximum to full.
                        SetFrac(row.HpFill, m.MaxHp > 0 ? (float)m.Hp / m.MaxHp : 0f);
                        SetFrac(row.MpFill, m.MaxMp > 0 ? (float)m.Mp / m.MaxMp : 0f);
                    }
                    n++;
                }
            }
            // Rows past the last member are only hidden, so they can be reused; RefreshBuffs then
            // hides their icons too.
            for (int i = n; i < rows.Count; i++) rows[i].Root.SetActive(false);

            EnsureEmptyPlate();
            bool empty = n == 0;
            emptyPlate.SetActive(empty);
            // Run on every redraw, so new or hidden rows get correct icons right away instead of
            // up to half a second later.
            RefreshBuffs();
            if (empty)
            {
                ((RectTransform)emptyPlate.transform).anchoredPosition = new Vector2(0f, -top * scale);
                emptyText.text = RanUnityClient.World.RanPartyClient.InParty
                    ? Tr.T("อยู่ปาร์ตี้คนเดียว - แตะเพื่อเปิดหน้าปาร์ตี้แล้วชวนเพื่อน")
                    : Tr.T("ยังไม่มีปาร์ตี้ - แตะเพื่อเปิดหน้าปาร์ตี้");
            }
        }

        /* Fed by RanBuffClient.Changed and a half-second sweep from Update. */
        private void RefreshBuffs()
        {
            // Positions icons on the current side first. A row that is hidden, never filled, or
            // off map gets all its icons hidden.
            PlaceBuffs();
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                if (r.Buffs == null) continue;
                if (!r.Root.activeSelf || r.ChaNum == 0 || !r.SameMap)
                {
                    foreach (Image b in r.Buffs)
                        if (b.gameObject.activeSelf) b.gameObject.SetActive(false);
                    continue;
                }
                // Shortest time left first; buffs without a known icon drop out.
                buffScratch.Clear();
                foreach (KeyValuePair<int, RanUnityClient.World.RanBuffClient.Fact> kv
                         in RanUnityClient.World.RanBuffClient.RemoteFactsOf(r.ChaNum))
                {
                    RanUnityClient.World.RanBuffClient.Fact f = kv.Value;
                    // Facts that aren't set, or whose age has run out, are skipped before looking
                    // up the skill.
                    if (!f.IsSet) continue;
                    float left = f.AgeLeft;
                    if (left <= 0f) continue;  // a stale fact that outlived its age
                    RanUnityClient.World.RanSkillTable.Skill sk = RanUnityClient.World.RanSkillTable.Get(f.MainId, f.SubId);
                    if (sk == null || sk.Icon == null) continue;
                    buffScratch.Add(new BuffShown { Icon = sk.Icon, Left = left });
                }
                // Ascending by time left, and only as many as the row has icons. For example, with
                // twelve live buffs, the ten ending soonest show and the two longest are dropped.
                buffScratch.Sort((a, b) => a.Left.CompareTo(b.Left));
                for (int b = 0; b < r.Buffs.Length; b++)
                {
                    Image img = r.Buffs[b];
                    if (b >= buffScratch.Count)
                    {
                        if (img.gameObject.activeSelf) img.gameObject.SetActive(false);
                        continue;
                    }
                    BuffShown sh = buffScratch[b];
                    if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
                    if (img.sprite != sh.Icon) img.sprite = sh.Icon;
                    // Dimmed when ten seconds or less remain.
                    img.color = sh.Left <= 10f ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
                }
            }
        }

        private struct BuffShown { public Sprite Icon; public float Left; }

        private static void SetFrac(Image fill, float frac)
        {
            RectTransform rt = (RectTransform)fill.transform;
            // The width comes from anchorMax.x alone, with the offsets zeroed. For example, HP 300
            // of 1200 gives 0.25, a fill over the left quarter of the track.
            rt.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private void OnRowClicked(int index, bool rightButton)
        {
            // Also guards against a stale index from a plate whose member has since gone.
            if (index < 0 || index >= rows.Count) return;
            Row r = rows[index];
            if (!r.Root.activeSelf || r.ChaNum == 0) return;
            // A member on another map only gets a notice and isn't targeted.
            if (!r.SameMap) { RanHudMobile.Instance?.ShowNotice(Tr.T("สมาชิกคนนี้อยู่คนละแมพ")); return; }
            // Any click on a same-map member selects them. Only a right-click on a dead member
            // goes on to try a revive.
            RanUnityClient.World.CombatController.Instance?.SelectPlayerTarget(r.ChaNum);
            if (!rightButton || !r.Dead) return;
            RanSkillBar bar = RanHudMobile.Instance != null ? RanHudMobile.Instance.GetComponent<RanSkillBar>() : null;
            // The notice shows when there is no skill bar on the mobile HUD or CastReviveOn
            // reports failure.
            if (bar == null || !bar.CastReviveOn(r.ChaNum))
                RanHudMobile.Instance?.ShowNotice(Tr.T("ยังไม่มีสกิลชุบติดตัว"));
        }

        // Saved position of the bar.
        private const string PrefX = "Ran_PartyBar_X";
        private const string PrefY = "Ran_PartyBar_Y";

        /// <summary>Hold-to-drag: a plain click has no drag event, so the long press is what
        /// separates "move my bar" from "select this member". Save to PlayerPrefs on drop.</summary>
        private sealed class HoldDrag : MonoBehaviour,
            IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerUpHandler,
            IPointerClickHandler
        {
            public RanPartyHudBar Bar;
            public int Index;   // row index this plate carries
            /// <summary>
            /// -1 means no press is pending, so a drag without a recorded press never counts as a
            /// hold.
            /// </summary>
            private float downAt = -1f;
            private bool dragging, moved;
            private const float HoldSeconds = 0.45f;

            /// <summary>
            /// The press time starts the hold timer. moved is cleared, so a click after an earlier
            /// drag counts again.
            /// </summary>
            public void OnPointerDown(PointerEventData e) { downAt = Time.unscaledTime; moved = false; }
            /// <summary>
            /// A release with no drag clears the press. During a drag, OnEndDrag clears it instead.
            /// </summary>
            public void OnPointerUp(PointerEventData e) { if (!dragging) downAt = -1f; }

            public void OnBeginDrag(PointerEventData e)
            {
                // For example, a press at 10.0 s and a drag start at 10.5 s passes the 0.45 s
                // hold, so the bar moves. A drag starting at 10.3 s doesn't move the bar.
                dragging = downAt >= 0f && Time.unscaledTime - downAt >= HoldSeconds;
                if (dragging) moved = true;  // a deliberate drag is never selection
            }

            public void OnPointerClick(PointerEventData e)
            {
                if (moved) return;  // the post-drag click
                if (Bar != null) Bar.OnRowClicked(Index, e.button == PointerEventData.InputButton.Right);
            }

            public void OnDrag(PointerEventData e)
            {
                if (!dragging || Bar == null || Bar.root == null) return;
                // The pointer's frame delta is added straight onto the bar's anchoredPosition.
                Vector2 p = Bar.root.anchoredPosition + e.delta;
                // Kept on-screen: a bar dragged off has no drag handle left.
                RectTransform canvasRt = Bar.root.parent as RectTransform;
                if (canvasRt != null)
                {
                    float cw = canvasRt.rect.width, ch = canvasRt.rect.height;
                    // The range stops 60 units short of the parent's width and height. Max(0, …)
                    // keeps the range from inverting inside a parent smaller than 60. With a 1920
                    // by 1080 parent, x stays within 0..1860 and y within -1020..0.
                    p.x = Mathf.Clamp(p.x, 0f, Mathf.Max(0f, cw - 60f));
                    p.y = Mathf.Clamp(p.y, -Mathf.Max(0f, ch - 60f), 0f);
                }
                Bar.root.anchoredPosition = p;
            }
            public void OnEndDrag(PointerEventData e)
            {
                if (!dragging) return;
                dragging = false;
                downAt = -1f;
                if (Bar == null || Bar.root == null) return;
                // Stored as the final anchoredPosition, which Build reads back when both keys
                // exist.
                PlayerPrefs.SetFloat(PrefX, Bar.root.anchoredPosition.x);
                PlayerPrefs.SetFloat(PrefY, Bar.root.anchoredPosition.y);
                PlayerPrefs.Save();
            }
        }

        // Design units, multiplied by the HUD scale.
        private static class Design
        {
            public const float Width = 200f;
            /// <summary>
            /// 26 for the name plus the two 5-unit bars and their gaps fit within this height.
            /// </summary>
            public const float RowH = 44f;
            public const float RowGap = 4f;
            public const float BarH = 5f;
            public const float BuffIcon = 20f;   // square buff icon
            public const float BuffOut = 4f;     // gap between the plate and the first icon
            public const float BuffGap = 2f;
            public const int BuffMax = 10;       // two lines of five
            public const int BuffPerLine = 5;
            public const float NameH = 26f;
            public const float GoalH = 24f;
            public const int NameFont = 19;
            public const int BodyFont = 16;
        }
    }
}
