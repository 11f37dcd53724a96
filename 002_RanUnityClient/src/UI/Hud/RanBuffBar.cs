/*
 * Draws a HUD row of plates for active skill effects, lunch-box items, pet regen skills and
 * state-blow effects, each plate being an icon with a vertical time strip beside it. A Changed
 * event from the buff, pet, bonus-chip or state-blow source calls Redraw, which returns all plates
 * to a pool and re-places those whose source slot is set, in a fixed order. Update then only
 * refreshes the fill and remaining-time text on the plates already placed. Each plate is addressed
 * by one int slot: values from 0 up index RanBuffClient.Facts directly, while pet and state-blow
 * plates use reserved negative ranges. A press or mouse hover opens a shared tooltip that closes
 * on a timer, on a tap, or when its plate disappears, and holding a buff plate asks the HUD
 * windows to confirm its removal.
 */
using System.Collections.Generic;
using System.Text;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The row of active buffs/debuffs under the player card. Several families are
    /// shown together:
    ///
    ///   • SKILL BUFF / DEBUFF — icon + level + a fill that drains as the lifetime runs
    ///     out, plus the remaining time centred on the icon. Hold one to be asked
    ///     whether to remove it.
    ///   • LUNCH BOX — an item you chose to eat/drink, set off from the buffs by a gap.
    ///   • PET REGEN and STATE-BLOW plates, drawn in the same plate style after those.
    /// </summary>
    public sealed class RanBuffBar : MonoBehaviour
    {
        // Reserved negative slot ids, so pet and state-blow plates never collide with
        // the real buff slots.
        const int PetUnitBase  = -100; // -100-n for pet slot n
        const int BlowUnitBase = -200; // -200-n for state-blow slot n

        // ─── Pet and state-blow plates ───────────────────────────────────────────────
        // Pet active skills drawn in the SAME plate style alongside player buffs.

        static int PetUnitSlot(int petSlot)  => PetUnitBase - petSlot;
        /// <summary>
        /// Pet ids run from -100 down to -199 and blow ids from -200 downward, so the two tests
        /// never overlap and -1 (no tip) matches neither. For example, PetUnitSlot(1) = -101 and
        /// PetIndexOf(-101) = -100 - (-101) = 1.
        /// </summary>
        static bool IsPetUnit(int slot)      => slot <= PetUnitBase && slot > BlowUnitBase;
        static int BlowUnitSlot(int blowSlot) => BlowUnitBase - blowSlot;
        static bool IsBlowUnit(int slot)      => slot <= BlowUnitBase;
        /// <summary>
        /// This is the inverse of BlowUnitSlot: BlowIndexOf(-203) = -200 - (-203) = 3.
        /// </summary>
        static int BlowIndexOf(int slot)      => BlowUnitBase - slot;

        /// <summary>
        /// From a minute up it shows whole minutes with a unit suffix, otherwise whole seconds,
        /// both rounded up so a plate never shows 0 while time remains. For example, 125 s gives 3
        /// with the suffix (125 / 60 = 2.08, ceiled), 45.2 s gives 46, and 0 or less gives an empty
        /// string.
        /// </summary>
        static string BlowRemainText(float left)
        {
            if (left <= 0f) return string.Empty;
            if (left >= 60f) return Mathf.CeilToInt(left / 60f) + Tr.Pick("น", "m");
            return Mathf.CeilToInt(left).ToString();
        }

        static int PetIndexOf(int slot)       => PetUnitBase - slot;

        /// <summary>
        /// True only for pet slot 0 or 1 while a pet exists and that slot's fact is set with a
        /// positive value and one of the two regen types. Redraw, ShowPetTip and the tip check all
        /// use it, so a plate and its tooltip vanish together once any of these stops holding.
        /// </summary>
        static bool IsPetRegen(int petSlot)
        {
            if (petSlot < 0 || petSlot >= 2) return false;
            if (!RanPetClient.HasPet) return false;
            var f = RanPetClient.Facts[petSlot];
            // 24 = percent regen, 25 = flat regen.
            return f.IsSet && f.Var > 0f &&
                   (f.Type == 24 ||
                    f.Type == 25);
        }


        /// <summary>
        /// Create sets this to the newest bar, and OnDestroy clears it only if it still points at
        /// this one, so destroying an older bar does not null a newer instance.
        /// </summary>
        public static RanBuffBar Instance { get; private set; }

        /// <summary>The number centred on the icon — how long is left.</summary>
        static string RemainText(RanBuffClient.Fact f)
        {
            // Uses the same rounding as BlowRemainText, but an infinite fact shows no number at
            // all. For example, 59.1 s left gives 60, while 61 s gives 2 with the minute suffix.
            if (f.Infinite) return string.Empty;
            float left = f.AgeLeft;
            if (left <= 0f) return string.Empty;
            if (left >= 60f)
                return Mathf.CeilToInt(left / 60f) + Tr.Pick("น", "m");
            return Mathf.CeilToInt(left).ToString();
        }

        /// <summary>
        /// The HUD scale, multiplied into every size, offset and position; Create sets it before
        /// Build, and nothing here changes it afterwards.
        /// </summary>
        float scale = 1f;

        /// <summary>
        /// Each unit is a 44px icon plate with a 7px time strip beside it, laid out in
        /// rows running along the top of the bar.
        /// </summary>
        static class Design
        {
            public const float Icon   = 44f;   // the skill's icon plate
            public const float Strip  =  7f;   // the time bar beside it
            /// <summary>
            /// Unit is the plate plus a 1px gap plus the strip (44 + 1 + 7 = 52), and Step adds 6px
            /// between units. The bar's 464px width in Build is 8 × 58, one full row.
            /// </summary>
            public const float Unit   = 52f;
            public const float Step   = 58f;
            /// <summary>
            /// RowStep is the 44px plate height plus an 8px gap; the bar's 156px height fits three
            /// rows (3 × 52).
            /// </summary>
            public const float RowStep  = 52f;
            public const int   PerRow   = 8;
            public const float LunchGap = 14f; // the lunch box is told apart by a gap, not a border
            // Hold to ask.
            public const float HoldSeconds = 0.55f;
            public static readonly Vector2 Pos = new Vector2(12f, -195f);
        }

        /// <summary>
        /// The parent of every unit and of the tooltip. It stays null until Build, and Redraw
        /// returns early while it is null.
        /// </summary>
        RectTransform root;
        Sprite backSprite;
        Font font;
        /// <summary>
        /// units holds the plates shown now, in placement order. pool holds hidden plates, which
        /// Place reuses from its end before NewUnit makes a new one, so unit objects are never
        /// destroyed here.
        /// </summary>
        readonly List<Unit> units = new List<Unit>();
        readonly List<Unit> pool = new List<Unit>();

        RectTransform tip;
        Text tipText;
        /// <summary>
        /// tipSlot is the slot the tip shows, or -1 when hidden. tipMainId and tipSubId record
        /// which skill (or, for a state-blow, the type and -1) the tip was built for, and tipUntil
        /// is the unscaled time at which Update hides it.
        /// </summary>
        int tipSlot = -1, tipMainId = -1, tipSubId = -1;
        float tipUntil;

        public static RanBuffBar Create(RectTransform parent, float hudScale)
        {
            // Adding the component runs its OnEnable at once, before Build has set root, so that
            // first Redraw is a no-op; the Redraw inside Build draws the initial plates.
            var go = new GameObject("RanBuffBar", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var bar = go.AddComponent<RanBuffBar>();
            bar.scale = hudScale;
            bar.Build(go.GetComponent<RectTransform>());
            Instance = bar;
            return bar;
        }

        void Build(RectTransform rt)
        {
            root = rt;
            // Anchor and pivot both come from the layout entry, so the stored position is measured
            // from that same corner of the parent.
            rt.anchorMin = rt.anchorMax = RanHudLayout.AnchorOf("buffBar");
            rt.pivot = rt.anchorMin;
            rt.anchoredPosition = RanHudLayout.Pos("buffBar") * scale;
            rt.sizeDelta = new Vector2(464f, 156f) * scale;

            backSprite = RanUiAtlas.SpriteFor("SKILLTIME_BACK"); // 7 x 44
            // Falls back to the OS Arial font when RanFont.Main is null.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            BuildTip();

            Redraw(); // usually visible: chips and pet plates draw even with no skill buffs

            // This bar draws over the window widgets, so it cannot share their canvas.
            var canvas = rt.gameObject.GetComponent<Canvas>();
            if (canvas == null) canvas = rt.gameObject.AddComponent<Canvas>();
            // overrideSorting with order 100 lets this nested canvas draw above UI on lower
            // orders. A nested canvas that sorts on its own also needs its own GraphicRaycaster,
            // or its plates and tooltip would not receive pointer events.
            canvas.overrideSorting = true;
            canvas.sortingOrder = 100;
            if (root.gameObject.GetComponent<GraphicRaycaster>() == null)
                root.gameObject.AddComponent<GraphicRaycaster>();
        }

        void OnEnable()
        {
            // Subscribes to every source that can add or remove a plate, then redraws so a
            // re-enabled bar catches up on events it missed. OnDisable removes the same five
            // handlers, so the static events do not keep calling a disabled bar.
            RanBuffClient.Changed += Redraw;
            RanBuffClient.LunchBoxAnswered += OnLunchBoxFb;
            RanPetClient.Changed += Redraw;
            RanBonusChip.Changed += Redraw;
            RanStateBlow.Changed += Redraw;
            Redraw();
        }

        void OnDisable()
        {
            RanBuffClient.Changed -= Redraw;
            RanBuffClient.LunchBoxAnswered -= OnLunchBoxFb;
            RanPetClient.Changed -= Redraw;
            RanBonusChip.Changed -= Redraw;
            RanStateBlow.Changed -= Redraw;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        // ─── build ───────────────────────────────────────────────────────────────────

        void Redraw()
        {
            // This guards the OnEnable call that runs inside AddComponent before Build.
            if (root == null) return;

            // Every plate is hidden and goes back to the pool, and Place reactivates the ones
            // still needed, so a redraw allocates nothing once enough units exist.
            foreach (var u in units) { u.Root.gameObject.SetActive(false); pool.Add(u); }
            units.Clear();

            // When RanBonusChip.Refresh reports a chip drawn under the same root, the first
            // position is left to it and buff plates start at index 1.
            int order = RanBonusChip.Refresh(root, scale, font, Design.Icon) ? 1 : 0;
            // Buff slots 0–13 take consecutive positions in slot order with no holes, so a plate
            // moves when an earlier buff ends.
            for (int i = 0; i < 14; i++)
                if (RanBuffClient.Facts[i].IsSet) Place(i, order++, lunch: false);

            // Lunch boxes continue after the buffs, set off by a gap.
            int lunch = 0;
            // Lunch-box slots 14–22 continue from where the buffs ended. For example, with a chip
            // and three buffs, order is 4, so the first lunch box lands at index 4, column 4 of
            // row 0.
            for (int i = 14;
                 i < 23; i++)
                if (RanBuffClient.Facts[i].IsSet) Place(i, order + lunch++, lunch: true);

            // Pet regen plates follow the lunch boxes.
            int pet = 0;
            // Pet and state-blow plates also pass lunch: true, so they get the same extra gap as
            // the lunch boxes.
            for (int p = 0; p < 2; p++)
                if (IsPetRegen(p)) Place(PetUnitSlot(p), order + lunch + pet++, lunch: true);

            // State-blow plates share the row after pet plates.
            int blow = 0;
            for (int b = 0; b < 4; b++)
                if (RanStateBlow.SlotType(b) != 0)
                    Place(BlowUnitSlot(b), order + lunch + pet + blow++, lunch: true);

            // After rebuilding, an open tooltip is closed if its plate no longer exists. That
            // covers a state-blow slot now empty, a pet slot no longer holding a regen skill, or a
            // buff slot now empty or holding a different skill than the one the tip was built for.
            if (IsBlowUnit(tipSlot) && RanStateBlow.SlotType(BlowIndexOf(tipSlot)) == 0)
                HideTip();
            if (IsPetUnit(tipSlot) && !IsPetRegen(PetIndexOf(tipSlot)))
                HideTip();
            if (tipSlot >= 0)
            {
                var f = RanBuffClient.Facts[tipSlot];
                if (!f.IsSet || f.MainId != tipMainId || f.SubId != tipSubId) HideTip();
            }
        }

        /// <summary>
        /// Positions one unit at a flat index, then paints it from the source its slot selects. The
        /// buff path reads RanBuffClient.Facts[slot], so slot must be 0–22 there.
        /// </summary>
        void Place(int slot, int index, bool lunch)
        {
            // Takes the last pooled unit, else builds a new one. The Count check is repeated
            // because NewUnit does not add to the pool.
            var u = pool.Count > 0 ? pool[pool.Count - 1] : NewUnit();
            if (pool.Count > 0) pool.RemoveAt(pool.Count - 1);

            // A lunch box is told apart from a buff by an extra gap before it, not by a
            // border.
            int col = index % Design.PerRow, row = index / Design.PerRow;
            // For example, index 9 gives column 1 and row 1, so x = 58 (72 for a lunch-type plate)
            // and y = -52 before scaling. y is negative because units hang down from the top-left
            // anchor.
            float x = col * Design.Step + (lunch ? Design.LunchGap : 0f);
            float y = -row * Design.RowStep;
            u.Root.anchoredPosition = new Vector2(x, y) * scale;
            u.Root.gameObject.SetActive(true);
            // Both the unit and its touch handler carry the slot: UnitTouch reports presses by
            // slot, and Update reads it to pick the refresh path.
            u.Slot = slot;
            u.Touch.Slot = slot;

            // Pet and state-blow plates paint themselves and return before the buff path, which
            // would otherwise index Facts with a negative slot.
            if (IsPetUnit(slot))
            {
                PaintPet(u, PetIndexOf(slot));
                units.Add(u);
                return;
            }
            if (IsBlowUnit(slot))
            {
                PaintBlow(u, BlowIndexOf(slot));
                units.Add(u);
                return;
            }

            var f = RanBuffClient.Facts[slot];
            var skill = f.Skill;
            u.Icon.sprite = skill?.Icon;
            // Without an icon sprite, the image is tinted a dim grey so the empty plate still
            // reads as a slot.
            u.Icon.color = u.Icon.sprite != null ? Color.white : new Color(0.35f, 0.35f, 0.4f, 0.9f);

            // The number under the icon is the SKILL LEVEL, not the lifetime: a fact
            // carries both, the bar showing how long is left and the number the level.
            u.Level.text = (f.Level + 1).ToString(); // Level is 0-based
            // Percent drives the vertical fill, and recording it in LastPercent lets Update skip
            // rewriting the same amount. The Remain text keeps whatever the reused unit last
            // showed until Update finds it differs from the new RemainText.
            u.Fill.fillAmount = f.Percent;
            u.LastPercent = f.Percent;
            units.Add(u);
        }

        /// <summary>Pet regen plate: level = the regen percent, time bar full.</summary>
        void PaintPet(Unit u, int petSlot)
        {
            var f = RanPetClient.Facts[petSlot];
            var skill = RanSkillTable.Get(f.Mid, f.Sid);
            u.Icon.sprite = skill?.Icon;
            u.Icon.color = u.Icon.sprite != null ? Color.white : new Color(0.35f, 0.55f, 0.4f, 0.9f);
            // Var is scaled by 100 and rounded, so 0.05 shows 5%; a value that rounds to 0 leaves
            // the level blank.
            int pct = Mathf.RoundToInt(f.Var * 100f);
            u.Level.text = pct > 0 ? pct + "%" : string.Empty;
            // The strip stays full and Update skips pet plates, so these plates change only on a
            // redraw.
            u.Fill.fillAmount = 1f;
            u.LastPercent = 1f;
            // Clears any countdown that a reused unit still shows from its previous slot.
            if (u.Remain != null) { u.Remain.text = string.Empty; u.LastRemain = string.Empty; u.Remain.color = Color.white; }
        }

        /// <summary>Set-buff plate: tint = state-blow type, remain = time left.</summary>
        void PaintBlow(Unit u, int blowSlot)
        {
            int type = RanStateBlow.SlotType(blowSlot);
            // When TintOf returns no colour, a yellow is used instead. The tint is then darkened
            // to 75% and drawn as the icon colour, since a state-blow plate has no sprite.
            var tint = RanStateBlow.TintOf(type) ?? new Color(0.95f, 0.85f, 0.35f);
            u.Icon.sprite = null;
            u.Icon.color = new Color(tint.r * 0.75f, tint.g * 0.75f, tint.b * 0.75f, 0.95f);
            // The short type name goes where buff plates show their level.
            u.Level.text = RanStateBlow.ShortName(type);
            float pct = RanStateBlow.SlotPercent(blowSlot);
            u.Fill.fillAmount = pct;
            u.LastPercent = pct;
            if (u.Remain != null)
            {
                string rem = BlowRemainText(RanStateBlow.SlotSecondsLeft(blowSlot));
                u.Remain.text = rem; u.LastRemain = rem; u.Remain.color = Color.white;
            }
        }

        Unit NewUnit()
        {
            var u = new Unit();

            // Builds a transparent touch surface sized to plate plus strip, then the icon plate
            // with its icon, level and remaining-time texts, then the strip with its fill.
            var go = new GameObject("Unit", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            u.Root = go.GetComponent<RectTransform>();
            u.Root.anchorMin = u.Root.anchorMax = new Vector2(0f, 1f);
            u.Root.pivot = new Vector2(0f, 1f);
            u.Root.sizeDelta = new Vector2(Design.Unit, Design.Icon) * scale;
            var uImg = go.GetComponent<Image>();
            // Near-zero alpha keeps the root invisible while it covers the whole unit as the
            // single raycast target. Every child graphic turns raycastTarget off, so presses land
            // on UnitTouch.
            uImg.color = new Color(0f, 0f, 0f, 0.001f);
            uImg.raycastTarget = true;
            u.Touch = go.AddComponent<UnitTouch>();
            u.Touch.Owner = this;

            // The 44px plate with the skill's icon in it.
            var iconPlate = new GameObject("Plate", typeof(RectTransform), typeof(Image));
            iconPlate.transform.SetParent(u.Root, false);
            var plate = iconPlate.GetComponent<RectTransform>();
            plate.anchorMin = plate.anchorMax = new Vector2(0f, 1f);
            plate.pivot = new Vector2(0f, 1f);
            plate.sizeDelta = new Vector2(Design.Icon, Design.Icon) * scale;
            var plateImg = iconPlate.GetComponent<Image>();
            plateImg.color = new Color(0.05f, 0.05f, 0.07f, 0.85f);
            plateImg.raycastTarget = false;

            var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconGo.transform.SetParent(plate, false);
            var iconRt = iconGo.GetComponent<RectTransform>();
            iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
            // A 1px inset keeps the icon inside the dark plate's edge.
            iconRt.offsetMin = new Vector2(1f, 1f) * scale;
            iconRt.offsetMax = new Vector2(-1f, -1f) * scale;
            u.Icon = iconGo.GetComponent<Image>();
            u.Icon.raycastTarget = false;
            u.Icon.preserveAspect = true;

            // The time strip, to the right of the plate.
            var backGo = new GameObject("Back", typeof(RectTransform), typeof(Image));
            backGo.transform.SetParent(u.Root, false);
            var back = backGo.GetComponent<RectTransform>();
            back.anchorMin = back.anchorMax = new Vector2(0f, 1f);
            back.pivot = new Vector2(0f, 1f);
            back.anchoredPosition = new Vector2(Design.Icon + 1f, 0f) * scale;
            back.sizeDelta = new Vector2(Design.Strip, Design.Icon) * scale;
            u.Back = backGo.GetComponent<Image>();
            u.Back.raycastTarget = false;
            // Without the strip sprite, the back falls back to a dark solid colour.
            if (backSprite != null) u.Back.sprite = backSprite;
            else u.Back.color = new Color(0.12f, 0.12f, 0.14f, 0.9f);

            // The fill inside the strip.
            var fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(back, false);
            var fillRt = fillGo.GetComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = new Vector2(1f, 1f) * scale;
            fillRt.offsetMax = new Vector2(-1f, -1f) * scale;
            u.Fill = fillGo.GetComponent<Image>();
            u.Fill.color = new Color(0.95f, 0.78f, 0.22f, 0.95f); // the bar's yellow
            u.Fill.raycastTarget = false;
            // A plain solid colour.
            u.Fill.sprite = RanHudSkin.Load("solid");
            // Filled vertically from the bottom, so the yellow drains downward as fillAmount falls
            // from 1 toward 0.
            u.Fill.type = Image.Type.Filled;
            u.Fill.fillMethod = Image.FillMethod.Vertical;
            u.Fill.fillOrigin = (int)Image.OriginVertical.Bottom;
            u.Fill.fillAmount = 1f;
            u.LastPercent = 1f;

            var lvGo = new GameObject("Level", typeof(RectTransform), typeof(Text));
            lvGo.transform.SetParent(plate, false);
            var lvRt = lvGo.GetComponent<RectTransform>();
            lvRt.anchorMin = Vector2.zero; lvRt.anchorMax = Vector2.one;
            // Stretched over the plate with a small inset at the right and top, so with LowerRight
            // alignment the level sits in the plate's bottom-right corner.
            lvRt.offsetMin = Vector2.zero; lvRt.offsetMax = new Vector2(-2f, -1f) * scale;
            u.Level = lvGo.GetComponent<Text>();
            u.Level.font = font;
            // Font size follows the scale but never drops below 8.
            u.Level.fontSize = Mathf.Max(8, Mathf.RoundToInt(11f * scale));
            u.Level.alignment = TextAnchor.LowerRight;
            u.Level.color = new Color(1f, 0.92f, 0.6f);
            u.Level.raycastTarget = false;
            var lvShadow = lvGo.AddComponent<Shadow>();
            lvShadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            lvShadow.effectDistance = new Vector2(1f, -1f);

            // The remaining time over the icon.
            var remGo = new GameObject("Remain", typeof(RectTransform), typeof(Text));
            remGo.transform.SetParent(plate, false);
            var remRt = remGo.GetComponent<RectTransform>();
            // A 13px-high band stretched across the plate's top edge, so the countdown sits at the
            // top centre of the icon.
            remRt.anchorMin = new Vector2(0f, 1f); remRt.anchorMax = new Vector2(1f, 1f);
            remRt.pivot = new Vector2(0.5f, 1f);
            remRt.anchoredPosition = Vector2.zero;
            remRt.sizeDelta = new Vector2(0f, 13f * scale);
            u.Remain = remGo.GetComponent<Text>();
            u.Remain.font = font;
            u.Remain.fontSize = Mathf.Max(8, Mathf.RoundToInt(11f * scale));
            u.Remain.alignment = TextAnchor.UpperCenter;
            u.Remain.color = Color.white;
            u.Remain.raycastTarget = false;
            var remShadow = remGo.AddComponent<Shadow>();
            remShadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            remShadow.effectDistance = new Vector2(1f, -1f);
            return u;
        }

        void Update()
        {
            // Set when a state-blow plate finds its slot emptied. The redraw waits until after the
            // loop because Redraw clears units, which would break the foreach.
            bool blowExpired = false;
            foreach (var u in units)
            {
                if (IsPetUnit(u.Slot)) continue; // pet plates are static like chips
                if (IsBlowUnit(u.Slot))
                {
                    int bi = BlowIndexOf(u.Slot);
                    if (RanStateBlow.SlotType(bi) == 0) { blowExpired = true; continue; }
                    float pct = RanStateBlow.SlotPercent(bi);
                    // Fill and text are written only when they changed, so unchanged plates do not
                    // dirty their graphics every frame.
                    if (u.LastPercent != pct) { u.LastPercent = pct; u.Fill.fillAmount = pct; }
                    if (u.Remain != null)
                    {
                        string rem = BlowRemainText(RanStateBlow.SlotSecondsLeft(bi));
                        if (rem != u.LastRemain) { u.LastRemain = rem; u.Remain.text = rem; }
                    }
                    continue;
                }
                var f = RanBuffClient.Facts[u.Slot];
                // A buff slot emptied between redraws is skipped until its Changed event redraws
                // the bar.
                if (!f.IsSet) continue;

                if (u.LastPercent != f.Percent)
                {
                    u.LastPercent = f.Percent;
                    u.Fill.fillAmount = f.Percent;
                }

                if (u.Remain != null)
                {
                    string rem = RemainText(f);
                    if (rem != u.LastRemain)
                    {
                        u.LastRemain = rem;
                        u.Remain.text = rem;
                        // Colour is recomputed only when the text changes. For example, at 10.4 s
                        // the text becomes 11 and stays white, and it turns red on the change to
                        // 10.
                        u.Remain.color = !f.Infinite && f.AgeLeft <= 10f
                            ? new Color(1f, 0.45f, 0.42f) : Color.white;
                    }
                }
            }

            // Uses unscaled time, so the tooltip times out even while the game's time scale is 0.
            if (tip != null && tip.gameObject.activeSelf && Time.unscaledTime > tipUntil) HideTip();
            if (blowExpired) Redraw();
        }

        // ─── tooltip ─────────────────────────────────────────────────────────────────

        void BuildTip()
        {
            // The tooltip background takes raycasts so TipTap can close it on a tap, and the panel
            // starts hidden.
            var go = new GameObject("Tip", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            tip = go.GetComponent<RectTransform>();
            tip.anchorMin = tip.anchorMax = new Vector2(0f, 1f);
            tip.pivot = new Vector2(0f, 1f);
            var bg = go.GetComponent<Image>();
            bg.color = new Color(0.04f, 0.05f, 0.08f, 0.92f);
            bg.raycastTarget = true;
            go.AddComponent<TipTap>().Owner = this;

            var txGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            txGo.transform.SetParent(tip, false);
            var rt = txGo.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(8f, 6f) * scale;
            rt.offsetMax = new Vector2(-8f, -6f) * scale;
            tipText = txGo.GetComponent<Text>();
            tipText.font = font;
            tipText.fontSize = Mathf.Max(9, Mathf.RoundToInt(14f * scale));
            tipText.supportRichText = true;
            tipText.alignment = TextAnchor.UpperLeft;
            tipText.raycastTarget = false;
            tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Text wraps inside the fixed width and overflows vertically; each Show method then
            // sets the panel height from preferredHeight.
            tipText.verticalOverflow = VerticalWrapMode.Overflow;

            go.SetActive(false);
        }

        void ShowTip(int slot, RectTransform at)
        {
            // Sends pet and state-blow plates to their own tooltips and does nothing for an empty
            // slot. Otherwise it lists the name in green, the skill tooltip lines at the fact's
            // 1-based level, and the remaining lifetime.
            if (IsPetUnit(slot)) { ShowPetTip(slot, at); return; }
            if (IsBlowUnit(slot)) { ShowBlowTip(slot, at); return; }
            var f = RanBuffClient.Facts[slot];
            if (!f.IsSet) return;

            // The skill's info view, one source with the skill window's tooltip (RanSkillTooltip).
            var skill = f.Skill;
            // An unknown skill is named by its ids, as mainId/subId.
            string name = skill?.Name ?? $"{f.MainId}/{f.SubId}";
            var sb = new StringBuilder();
            sb.Append("<color=#ADFF2F>").Append(name).Append("</color>");
            if (skill != null)
                foreach (var line in RanSkillTooltip.Build(skill, f.Level + 1, false))
                {
                    // Skips empty lines and any line repeating the name, and stops adding skill
                    // lines once the text passes 400 characters. The check follows the append, so
                    // the last line may run past that, and the lifetime line is still added.
                    if (string.IsNullOrEmpty(line.Text) || line.Text == name) continue;
                    sb.Append('\n').Append(line.Text);
                    if (sb.Length > 400) break;
                }
            sb.Append('\n').Append(RanGameText.Get("SKILLFACT_LIFETIME")).Append(' ')
              .Append(RanBuffClient.FormatLifetime(f.AgeLeft, f.Infinite));
            tipText.text = sb.ToString();

            float w = 300f * scale;
            // Height is the wrapped text height plus 12px of padding, matching the 6px top and
            // bottom text offsets.
            float h = tipText.preferredHeight + 12f * scale;
            tip.sizeDelta = new Vector2(w, h);
            // Tip and units share root and the same top-left anchor, so the -48 offset puts the
            // tip's top 48px below the unit's top, just under its 44px plate.
            tip.anchoredPosition = at.anchoredPosition + new Vector2(0f, -48f * scale);
            // Moved to the last sibling so it draws above plates created after it.
            tip.SetAsLastSibling();
            tip.gameObject.SetActive(true);

            Debug.Log($"[buff] tip slot {slot} {name}");

            // Recording the ids lets Redraw close the tip if the slot is later refilled by a
            // different skill.
            tipSlot = slot;
            tipMainId = f.MainId; tipSubId = f.SubId;
            // Stays open for 6 s of unscaled time unless another press on the same plate extends
            // it.
            tipUntil = Time.unscaledTime + 6f;
        }

        /// <summary>The pet's skill and its effect.</summary>
        void ShowPetTip(int slot, RectTransform at)
        {
            int p = PetIndexOf(slot);
            // Rechecking IsPetRegen means a press on a plate whose pet skill has ended shows
            // nothing. The tip gives the skill name (or its ids), the effect text if any, and a
            // line with the pet's name and slot letter: A for slot 0, B for slot 1.
            if (!IsPetRegen(p)) return;
            var f = RanPetClient.Facts[p];
            var skill = RanSkillTable.Get(f.Mid, f.Sid);
            string name = skill?.Name;
            if (string.IsNullOrEmpty(name)) name = $"{f.Mid}/{f.Sid}";

            var sb = new StringBuilder();
            sb.Append("<color=#ADFF2F>").Append(name).Append("</color>");
            string effect = RanPetClient.FactEffectText(f);
            if (!string.IsNullOrEmpty(effect)) sb.Append('\n').Append(effect);

            sb.Append('\n').Append(Tr.F("จากสัตว์เลี้ยง {0} (ช่อง {1})",
                RanPetClient.Name, p == 0 ? "A" : "B"));

            tipText.text = sb.ToString();
            float w = 300f * scale;
            float h = tipText.preferredHeight + 12f * scale;
            tip.sizeDelta = new Vector2(w, h);
            tip.anchoredPosition = at.anchoredPosition + new Vector2(0f, -48f * scale);
            tip.SetAsLastSibling();
            tip.gameObject.SetActive(true);

            tipSlot = slot;
            // Redraw checks pet tips with IsPetRegen only, so these ids are not compared for them.
            tipMainId = f.Mid; tipSubId = f.Sid;
            tipUntil = Time.unscaledTime + 6f;
        }

        /// <summary>State-blow plate tooltip — type and remaining time.</summary>
        void ShowBlowTip(int slot, RectTransform at)
        {
            // Shows the type name and the whole seconds left, rounded up. This tip is narrower
            // (220px) and closes after 4 s instead of 6.
            int b = BlowIndexOf(slot);
            int type = RanStateBlow.SlotType(b);
            if (type == 0) return;
            var sb = new System.Text.StringBuilder();
            sb.Append("<color=#FF8C69>").Append(RanStateBlow.ShortName(type)).Append("</color>");
            sb.Append('\n').Append(Tr.F("เหลืออีก {0} วินาที",
                Mathf.CeilToInt(RanStateBlow.SlotSecondsLeft(b))));
            tipText.text = sb.ToString();

            float w = 220f * scale;
            float h = tipText.preferredHeight + 12f * scale;
            tip.sizeDelta = new Vector2(w, h);
            tip.anchoredPosition = at.anchoredPosition + new Vector2(0f, -48f * scale);
            tip.SetAsLastSibling();
            tip.gameObject.SetActive(true);
            tipSlot = slot;
            // tipMainId holds the blow type here, with tipSubId -1.
            tipMainId = type; tipSubId = -1;
            tipUntil = Time.unscaledTime + 4f;
        }

        void HideTip()
        {
            if (tip != null) tip.gameObject.SetActive(false);
            // A tipSlot of -1 matches neither negative range nor the buff check, so Redraw's tip
            // checks all pass over a hidden tip.
            tipSlot = -1;
            tipMainId = tipSubId = -1;
        }

        // ─── interaction ─────────────────────────────────────────────────────────────

        /// <summary>A press shows the tooltip, or keeps an already open one for the same
        /// slot up longer. Asking to remove is a separate gesture (hold).</summary>
        void PressedUnit(int slot, RectTransform at)
        {
            // A press on the plate whose tip is already open only pushes its timeout 6 s further
            // out, so repeated hovers or presses do not rebuild the text.
            if (tipSlot == slot && tip != null && tip.gameObject.activeSelf)
            {
                tipUntil = Time.unscaledTime + 6f;
                return;
            }
            ShowTip(slot, at);
        }

        /// <summary>Holding a buff asks whether to remove it. Only buff-type skills can be
        /// removed, and only when the feature gate allows it; pet and state-blow plates
        /// are look-only.</summary>
        void Held(int slot)
        {
            // The tip is closed first, so it closes even when the hold then asks nothing.
            HideTip();
            if (IsPetUnit(slot) || IsBlowUnit(slot)) return;
            var f = RanBuffClient.Facts[slot];
            if (!f.IsSet) return;
            var skill = f.Skill;
            if (skill == null) return;
            if (skill.ActionType != 1) return; // buff
            // Slots 14–17 are checked against the lunchbox_remove gate and every other slot
            // against buff_remove; a refused gate ends the hold here.
            if (!Ep1.Ep7FeatureState.Guard(slot >= 14 && slot <= 17 ? "lunchbox_remove" : "buff_remove"))
                return;

            // Looks for RanHudWindows on the mobile HUD first, then anywhere in the scene, and
            // only logs a warning if neither is found.
            var hud = RanHudMobile.Instance != null
                ? RanHudMobile.Instance.GetComponent<RanHudWindows>() : null;
            if (hud == null) hud = UnityEngine.Object.FindAnyObjectByType<RanHudWindows>();
            if (hud == null)
            {
                Debug.LogWarning("[buff] hold: no RanHudWindows on the HUD");
                return;
            }
            // The confirm prompt is the game text with the skill name substituted, passed along
            // with the slot it concerns.
            hud.BuffCancel.Ask(slot, RanItemCustom.Printf(RanGameText.Get("SKILLFACT_ASK_RESET"), skill.Name));
        }

        /// <summary>The reply to eating or drinking: a failure shows a notice, a success
        /// puts a line in the chat.</summary>
        void OnLunchBoxFb(int mainId, int subId, int level, int slot, int fb)
        {
            // Any non-zero reply code counts as a failure and shows a notice, naming the item when
            // its name is known.
            if (fb != 0)
            {
                var item = RanItemTable.Get(mainId, subId);
                string failName = item != null && !string.IsNullOrEmpty(item.Name)
                    ? Tr.F("ใช้อาหารไม่สำเร็จ ({0})", item.Name)
                    : Tr.T("ใช้อาหารไม่สำเร็จ");
                RanHudMobile.Instance?.ShowNotice(failName);
                return;
            }
            var useItem = RanItemTable.Get(mainId, subId);
            // The slot is read only when it is 0–22, the Facts range the bar itself uses; an unset
            // fact leaves the skill name and lifetime empty.
            var fact = slot >= 0 && slot < 23 ? RanBuffClient.Facts[slot] : null;
            var skill = fact != null && fact.IsSet ? fact.Skill : null;
            string line = RanItemCustom.Printf(RanGameText.Get("LUNCHBOX_USE"),
                useItem?.Name ?? $"{mainId}/{subId}", skill?.Name ?? string.Empty,
                fact != null && fact.IsSet ? RanBuffClient.FormatLifetime(fact.AgeLeft, fact.Infinite) : string.Empty);
            RanHudMobile.Instance?.AddChatLine(line);
        }

        // ─── types ───────────────────────────────────────────────────────────────────

        sealed class Unit
        {
            /// <summary>
            /// Uses the same encoding as Place: 0–22 for Facts, -100 to -199 for pets, and -200 and
            /// below for state-blows.
            /// </summary>
            public int Slot;
            public RectTransform Root;
            public Image Icon;
            public Text Remain;       // how long is left, over the icon
            /// <summary>
            /// LastRemain and LastPercent cache the values last written, so Update writes only on
            /// change.
            /// </summary>
            public string LastRemain;
            public Image Back;
            public Image Fill;
            public Text Level;
            public UnitTouch Touch;
            /// <summary>
            /// NaN compares unequal to every value, so a fresh unit's first comparison always
            /// counts as a change.
            /// </summary>
            public float LastPercent = float.NaN;
        }

        /// <summary>
        /// Sits on the tooltip background, so any click or tap on the open tip hides it at once.
        /// </summary>
        sealed class TipTap : MonoBehaviour, IPointerClickHandler
        {
            public RanBuffBar Owner;
            public void OnPointerClick(PointerEventData e) { Owner?.HideTip(); }
        }

        /// <summary>
        /// Turns pointer events on one unit into a press and, after HoldSeconds without moving
        /// away, a single hold.
        /// </summary>
        sealed class UnitTouch : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
                                 IPointerExitHandler, IPointerEnterHandler, IDragHandler
        {
            public RanBuffBar Owner;
            public int Slot;
            /// <summary>
            /// downAt is the unscaled press time, or -1 when no hold is pending. fired stops one
            /// press from calling Held more than once.
            /// </summary>
            float downAt = -1f;
            bool fired;

            public void OnPointerDown(PointerEventData e)
            {
                downAt = Time.unscaledTime; fired = false;
                Owner?.PressedUnit(Slot, (RectTransform)transform);
            }
            public void OnPointerEnter(PointerEventData e)
            {
                // Mouse hover events carry the left-button id, so moving the mouse over a plate
                // opens its tooltip just as a press does.
                if (e.pointerId == PointerInputModule.kMouseLeftId)
                    Owner?.PressedUnit(Slot, (RectTransform)transform);
            }
            public void OnDrag(PointerEventData e)
            {
                // Moving more than 6px in one drag event (36 = 6²) cancels the pending hold, so
                // dragging across a plate does not ask to remove it.
                if (e.delta.sqrMagnitude > 36f) downAt = -1f;
            }
            /// <summary>
            /// Leaving the plate or releasing it before the hold time cancels the hold.
            /// </summary>
            public void OnPointerExit(PointerEventData e) { downAt = -1f; }
            public void OnPointerUp(PointerEventData e) { downAt = -1f; }

            void Update()
            {
                if (downAt < 0f || fired) return;
                // For example, pressed at 10.00 s, Held fires once, on the first frame at or after
                // 10.55 s.
                if (Time.unscaledTime - downAt < Design.HoldSeconds) return;
                fired = true;
                Owner?.Held(Slot);
            }
        }
    }
}
