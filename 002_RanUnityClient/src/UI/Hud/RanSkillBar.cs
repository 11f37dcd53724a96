using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// The ten number buttons of the skill bar, paged four ways. A visible button stands for
    /// bar index <c>PageSize * CurrentPage + slot</c>.
    ///
    /// Which skills go on which slot is the player's to decide. Until something is placed,
    /// the known active skills fill the bar in learned order and the remaining slots stay
    /// empty. Placed slots come from the character's saved bar.
    ///
    /// A press is checked locally (target, range, resources, cooldown) before the cast is
    /// handed on through <see cref="SkillCast"/>; a press made while another cast is still
    /// running is queued and fires when that cast allows it.
    /// </summary>
    public sealed class RanSkillBar : MonoBehaviour
    {
        /// <summary>
        /// Static, so the peace-zone throttle is shared by all bars.
        /// </summary>
        private static float nextPeaceZoneNotice;
        private readonly List<RanUnityClient.World.RanSkillTable.Skill> reservedSkills = new List<RanUnityClient.World.RanSkillTable.Skill>();
        private RanHudMobile hud;

        // ---- Slot-button press tracking ----------------------------------------
        const float LongPressTime = 0.4f;
        const float AimHoldDetailTime = 1.5f;
        float[] pressTime;                                  // -1 = not pressed
        bool[] longPressed;

        // ---- Ally-target forcing ---------------------------------------------
        // The ally a helping skill was aimed at when it was pressed; Fire sends it with the
        // cast and clears it.
        int allyTarget;

        // ---- Per-slot button aim feed ----------------------------------------
        // One RanSkillAimPointer per bar button, created at Attach (not for the PC layout).
        // An aim started from a button starts from that button's own screen centre.
        RanSkillAimPointer[] aimPointers;

        /// <summary>Buttons per bar page.</summary>
        public const int PageSize = 10;
        /// <summary>Pages stored per character.</summary>
        public const int PageCount = 6;
        /// <summary>Pages the page switches cycle through.</summary>
        public const int VisiblePageCount = 4;
        /// <summary>Slots per page of the older bar layout.</summary>
        const int LegacyPageSize = 8;
        const int LegacyPageCount = 2;
        /// <summary>PlayerPrefs key prefix that marks a character's bar as already checked for migration.</summary>
        const string LegacyBarPrefKey = "ran.skillbar10.";
        /// <summary>Bars are no longer migrated after this date.</summary>
        static readonly DateTime LegacyBarWindowEnd = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        static readonly Color PageOnFace = new Color(1f, 0.82f, 0.3f, 1f);
        static readonly Color WrongWeaponTint = new Color(0.42f, 0.42f, 0.42f, 0.75f);

        // ImpactTarget / ImpactSide values of a skill row, as this bar tests them.
        const int TargetSelf = 0;
        const int TargetZone = 3;
        const int TargetLand = 4;
        const int SideEnemy = 1;
        const int SideAlly = 2;

        // ---- Skill aim instead of picking a target ---------------------------
        /// <summary>Which on-screen button is feeding the aim; -1 when none.</summary>
        int aimingSlot = -1;
        /// <summary>
        /// Non-zero only during CastReviveOn.
        /// </summary>
        int forcedAllyTarget;

        /// <summary>
        /// The point an aimed ground skill was aimed at, plus which skill it was for. The
        /// point only travels with a cast of that same skill, and only once.
        /// </summary>
        RanUnityClient.World.RanSkillTable.Skill landAimedSkill;
        Vector3 landAimedPoint;
        /// <summary>
        /// Set by targeting in PressSkill and consumed once by Fire.
        /// </summary>
        Vector3? firingLandPoint;
        /// <summary>
        /// The cast Fire sent, kept until CastAccepted, or until Fire finds the cast did not start.
        /// </summary>
        RanUnityClient.World.RanSkillTable.Skill pendingSkill;
        int pendingLevel;

        /// <summary>
        /// Forward a cast to the seam that owns the animate-then-effect pipeline.
        /// Args are (skillMainId, skillSubId, level, targetGaeaId, allyCast).
        /// <c>allyCast</c> is true when the cast is aimed at a chosen ally, null otherwise;
        /// a target of 0 means the cast has no target of its own.
        /// </summary>
        public event Action<int, int, int, int, bool?> SkillCast;

        /// <summary>The bar page the ten visible buttons currently belong to.</summary>
        public static int CurrentPage { get; private set; }

        /// <summary>The slot-list index behind a visible button on the current page.</summary>
        public static int BarIndexOf(int wheelSlot) => CurrentPage * PageSize + wheelSlot;

        public static RanSkillBar Attach(RanHudMobile hud)
        {
            var bar = hud.gameObject.AddComponent<RanSkillBar>();
            bar.hud = hud;
            // CurrentPage is static, so a newly attached bar always starts on page 0.
            CurrentPage = 0;

            bar.pressTime = new float[hud.SkillButtons.Count];
            bar.longPressed = new bool[hud.SkillButtons.Count];
            // -1 marks a button as not held.
            for (int i = 0; i < bar.pressTime.Length; i++) bar.pressTime[i] = -1f;

            hud.SkillPageToggled += bar.TogglePage;
            hud.PagePressed += bar.TogglePage;
            hud.PageSelected += bar.SelectPage;

            bar.aimPointers = new RanSkillAimPointer[hud.SkillButtons.Count];
            // With the PC layout the pointers stay null, and a button press casts straight away.
            bool usesPcLayout = RanPcSkillBar.UsesPcLayout;
            for (int i = 0; i < hud.SkillButtons.Count; i++)
            {
                // A per-iteration copy. Otherwise every lambda would share the loop variable and
                // see its final value.
                int slot = i;
                if (!usesPcLayout)
                {
                    GameObject b = hud.SkillButtons[i].gameObject;
                    bar.aimPointers[i] = b.GetComponent<RanSkillAimPointer>();
                    if (bar.aimPointers[i] == null) bar.aimPointers[i] = b.AddComponent<RanSkillAimPointer>();
                }
                hud.SkillButtons[i].Pressed += () => bar.OnSlotDown(slot);
                hud.SkillButtons[i].Released += () => bar.OnSlotUp(slot);
                // A slot can be pressed while it is cooling down; the press still reaches the bar.
                hud.SkillButtons[i].NotifyPressWhileCooling = true;
            }

            GameSession.SkillsChanged += bar.Refresh;
            GameSession.ItemsChanged += bar.Refresh;   // a weapon change dims non-matching skills
            RanSkillCooldowns.Started += bar.OnCooldownStarted;
            bar.Refresh();
            return bar;
        }

        void OnDestroy()
        {
            // GameSession and RanSkillCooldowns events are static and keep a reference to this
            // component, so they must be removed here.
            GameSession.SkillsChanged -= Refresh;
            GameSession.ItemsChanged -= Refresh;
            RanSkillCooldowns.Started -= OnCooldownStarted;
            if (hud != null)
            {
                hud.SkillPageToggled -= TogglePage;
                hud.PagePressed -= TogglePage;
                hud.PageSelected -= SelectPage;
            }
        }

        void TogglePage()
        {
            // Any aim running on the old page is aborted, and press timing is reset so no hold
            // carries over.
            RanSkillAim.Abort();
            aimingSlot = -1;
            // Cycles pages 0-3: page 3 goes back to 0. Stored pages 4 and 5 are never shown here.
            CurrentPage = (CurrentPage + 1) % VisiblePageCount;
            for (int i = 0; i < pressTime.Length; i++)
            {
                pressTime[i] = -1f;
                longPressed[i] = false;
            }
            Refresh();
        }

        void SelectPage(int page)
        {
            // An out-of-range page or the current page changes nothing, not even a repaint.
            if (page < 0 || page >= VisiblePageCount || page == CurrentPage) return;
            RanSkillAim.Abort();
            aimingSlot = -1;
            CurrentPage = page;
            for (int i = 0; i < pressTime.Length; i++)
            {
                pressTime[i] = -1f;
                longPressed[i] = false;
            }
            Refresh();
        }

        // -------------------------------------------------------------------
        // Page indicator
        // -------------------------------------------------------------------

        /// <summary>Repaints the whole bar: page markers, then which skill sits on each button.</summary>
        public void Refresh()
        {
            if (hud == null) return;
            if (!GameSession.SkillsReceived) return;   // keep the HUD's placeholder page marker

            // Refresh is the first point where skills are known. After the first check, later
            // calls return at once.
            MigrateLegacyBarOnce();

            if (hud.SkillPageText != null)
                hud.SkillPageText.text = $"{CurrentPage + 1}/{VisiblePageCount}";

            // Highlight the page button of the current page; diamond-styled buttons use their own skin.
            for (int i = 0; i < hud.PageButtons.Count; i++)
            {
                var page = hud.PageButtons[i];
                bool current = i == CurrentPage;

                if (Ep1Theme.IsDiamond(page.Face))
                {
                    Ep1Theme.SkinHud(page.Face, current);
                    page.SetFaceColor(RanUiTheme.ButtonColor(Color.white));
                    if (page.Label != null) page.Label.color = current ? Ep1Theme.Light : Ep1Theme.Gold;
                }
                else
                {
                    page.SetFaceColor(current ? PageOnFace : RanUiTheme.ButtonColor(Color.white));
                    if (page.Label != null)
                        page.Label.color = current ? new Color(0.12f, 0.08f, 0.02f, 1f) : Color.white;
                }
            }

            for (int slot = 0; slot < hud.SkillButtons.Count; slot++)
            {
                var button = hud.SkillButtons[slot];
                var skill = SkillAt(slot);

                // An empty slot gets zero remaining time and zero sweep length.
                button.ShowCooldown(
                    skill == null ? 0f : RanSkillCooldowns.Remaining(skill.MainId, skill.SubId),
                    skill == null ? 0f : RanSkillCooldowns.SweepLengthOf(skill, Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId))));

                if (skill == null)
                {
                    button.RestorePlaceholder();
                    button.Interactable = false;
                    continue;
                }
                button.Interactable = true;

                // A skill for the wrong weapon stays pressable. The press is refused by the check
                // with NotItem.
                bool wrongWeapon = RanSkillWeaponRule.CheckLocal(skill) != RanSkillWeaponRule.Hand.None;

                if (button.Icon != null)
                {
                    if (skill.Icon != null)
                    {
                        button.Icon.sprite = skill.Icon;
                        button.Icon.color = wrongWeapon ? WrongWeaponTint : Color.white;
                        button.Icon.enabled = true;
                        button.FillIcon(true);
                    }
                    else
                    {
                        // This build carries no sprite for the skill: keep the button's
                        // placeholder artwork and say so, or missing art reads as a broken bar.
                        button.RestorePlaceholder();
                        Debug.Log($"[skills] '{skill.Name}' has no icon in this build ({skill.IconResource ?? "no icon field"}) - keeping the placeholder. "
                                  + "If EVERY skill says this, run RAN Mobile > UI > Reimport Mobile HUD Sprites.");
                    }
                }
            }
        }

        /// <summary>Skill row behind a visible button; null for an empty slot.</summary>
        public RanSkillTable.Skill SkillAt(int slot) => slot < 0 ? null : SkillAtBarIndex(BarIndexOf(slot));

        /// <summary>Skill row behind an absolute bar index.</summary>
        public RanSkillTable.Skill SkillAtBarIndex(int barSlot)
        {
            if (barSlot < 0) return null;

            // A slot the character has placed wins over the fallback order.
            var bar = GameSession.SkillBar;
            // A placed slot wins over the learned-order fallback.
            if (bar != null && barSlot < bar.Count && !bar[barSlot].IsEmpty)
            {
                var placed = RanSkillTable.Get(bar[barSlot].MainId, bar[barSlot].SubId);
                if (placed != null) return placed;
            }

            // Once anything has been placed, every other slot is as the player left it:
            // an empty slot stays empty instead of being filled from the learned order.
            if (bar != null)
                foreach (var kept in bar)
                    if (!kept.IsEmpty) return null;

            var skills = GameSession.Skills;
            if (skills == null || skills.Count == 0) return null;

            int seen = 0;
            foreach (var known in skills)
            {
                var skill = RanSkillTable.Get(known.MainId, known.SubId);
                // A passive has no cast button, so it never takes a slot away from an active skill.
                if (skill == null || skill.Role == "PASSIVE") continue;
                // Only active skills are counted. With learned order [A, passive P, B], slot 0
                // shows A and slot 1 shows B.
                if (seen == barSlot) return skill;
                seen++;
            }

            return null;
        }

        // ---- The older bar layout, moved once ------------------------------
        // Runs once per session and at most once per character (marked in PlayerPrefs).
        // A bar qualifies only when it is at least two old pages long, nothing is placed
        // from slot 16 on, and slot 8 or 9 holds a skill. Old slots 0-7 stay where they
        // are, old slots 8-15 move onto 10-17; skills no longer learned are dropped.
        // Only slots that change are sent to the server.
        void MigrateLegacyBarOnce()
        {
            if (GameSession.SkillBarMigrationChecked) return;

            // An early Refresh can run before the bar has arrived. Leave the check open in
            // that case, or one premature repaint would skip the migration for the session.
            var bar = GameSession.SkillBar;
            var world = WorldNet.Instance;
            int chaNum = GameSession.ChaNum;
            if (bar == null || world == null || chaNum <= 0) return;
            // Marked only once the bar, the connection and the character number are all known;
            // until then every Refresh tries again.
            GameSession.SkillBarMigrationChecked = true;

            // The PC layout has its own slots; there is nothing to move.
            if (RanPcSkillBar.UsesPcLayout) return;

            const int legacySlots = LegacyPageCount * LegacyPageSize;
            if (bar.Count < legacySlots) return;

            string key = LegacyBarPrefKey + chaNum;
            // The marker is written before the date and content checks, so a character whose bar
            // does not qualify is never looked at again, even when its bar changes later.
            if (PlayerPrefs.GetInt(key, 0) != 0) return;   // marker first - evaluate once, quietly thereafter
            PlayerPrefs.SetInt(key, 1);
            PlayerPrefs.Save();

            if (DateTime.UtcNow > LegacyBarWindowEnd) return;

            // The old layout left every slot from 16 on empty...
            for (int i = legacySlots; i < bar.Count; i++)
                if (!bar[i].IsEmpty) return;

            // ...and with nothing in slots 8 and 9 there is nothing to move.
            if (bar[LegacyPageSize].IsEmpty && bar[LegacyPageSize + 1].IsEmpty) return;

            // The rebuilt bar has at least two new pages. A 16-slot bar gives 20 slots, so old
            // slots 8-15 have room on 10-17.
            int size = Mathf.Max(bar.Count, 2 * PageSize);
            var placed = new GameSession.KnownSkill[size];
            for (int i = 0; i < size; i++) placed[i] = new GameSession.KnownSkill(-1, -1, 0);

            for (int oldSlot = 0; oldSlot < legacySlots; oldSlot++)
            {
                var old = bar[oldSlot];
                if (old.IsEmpty) continue;

                // A skill no longer learned (reset, level 0) must not land on the new bar.
                if (GameSession.SkillLevel(old.MainId, old.SubId) <= 0)
                {
                    Debug.Log($"[skills] bar migration: dropping unlearned {old.MainId}/{old.SubId} from old slot {oldSlot}.");
                    continue;
                }

                // Old slot 9 becomes 10 + (9 - 8) = 11, and old slot 15 becomes 17. Slots 8 and 9
                // of the new bar are left empty.
                int newSlot = oldSlot < LegacyPageSize ? oldSlot                                // page 1: 0-7 stay
                                                       : PageSize + (oldSlot - LegacyPageSize); // page 2: 8-15 -> 10-17
                placed[newSlot] = old;
            }

            int writes = 0;
            for (int i = 0; i < size; i++)
            {
                // Slots past the end of the current bar count as empty, so a slot that stays empty
                // costs no write.
                var kept = i < bar.Count ? bar[i] : new GameSession.KnownSkill(-1, -1, 0);
                var wanted = placed[i];

                // Already agrees, including "both empty" - costs nothing on the wire.
                if (kept.IsEmpty ? wanted.IsEmpty
                                 : !wanted.IsEmpty && kept.MainId == wanted.MainId && kept.SubId == wanted.SubId) continue;

                // -1/-1 is the empty sentinel: it clears the slot.
                world.SendSkillQuickSet(i, wanted.IsEmpty ? -1 : wanted.MainId, wanted.IsEmpty ? -1 : wanted.SubId);
                writes++;
            }

            Debug.Log($"[skills] bar migration 8x2 -> 10x4 for cha {chaNum}: {writes} slot write(s) sent.");
        }

        // -------------------------------------------------------------------
        // Casting
        // -------------------------------------------------------------------

        /// <summary>
        /// Every reason a skill might be refused, checked locally with RanSkillCheck.
        /// </summary>
        static RanSkillCheck.Result Evaluate(RanSkillTable.Skill skill, int level,
                                              bool targetIsValid = false, int overrideTarget = 0,
                                              bool overrideIsPlayer = false)
        {
            var combat = UnityEngine.Object.FindAnyObjectByType<CombatController>();
            var world = WorldNet.Instance;
            // An explicit target (the ally a helping skill was aimed at) wins over the
            // current selection, so the range check measures that target.
            int target = overrideTarget != 0 ? overrideTarget
                                             : combat != null ? combat.TargetGaeaId : 0;
            // overrideIsPlayer counts only when an override target is given.
            bool targetIsPlayer = overrideTarget != 0 ? overrideIsPlayer
                                                      : combat != null && combat.TargetIsPlayer;
            // The cast will carry my own id: a skill aimed at myself.
            bool aimingAtSelf = targetIsPlayer && target != 0 && target == GameSession.ChaNum;
            bool alive = false;
            Vector3? targetPosition = null;

            if (target != 0)
            {
                if (aimingAtSelf)
                {
                    alive = GameSession.Hp > 0;
                }
                else if (!targetIsPlayer)
                {
                    alive = world != null && world.IsMobAlive(target);
                    if (alive) targetPosition = world.MobPosition(target);
                }
                else
                {
                    // Another player or a summon. A party member's current HP, when known,
                    // tells whether they are down.
                    var remote = RanUnityClient.World.RemotePlayerManager.Instance?.GetPlayer(target);
                    if (remote != null)
                    {
                        var partyHp = RanPvpClient.RemoteHpOf(target);
                        // No known party HP means unknown: only IsDown decides.
                        alive = !remote.IsDown && (!partyHp.HasValue || partyHp.Value.Item1 > 0);
                        targetPosition = remote.transform.position;
                    }
                }
            }

            // The range check measures the target's horizontal distance from the caster.
            // A skill on myself is always in range; without a live target nothing is in reach.
            float targetDistance = aimingAtSelf ? 0f : float.MaxValue;
            // A resurrection skill is measured even though its target is down.
            if (!aimingAtSelf && (alive || skill.IsResurrect))
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                Transform caster = player != null ? player.transform
                                 : combat != null ? combat.transform : null;
                if (targetPosition.HasValue && caster != null)
                {
                    var gap = targetPosition.Value - caster.position;
                    gap.y = 0f; // measured horizontally
                    targetDistance = gap.magnitude;
                }
                else if (targetPosition.HasValue)
                {
                    // Without a caster transform, distance counts as 0 and range does not refuse.
                    targetDistance = 0f;
                }
            }

            // An aimed cast vouches for its target's existence.
            if (targetIsValid && target != 0) alive = true;

            return RanSkillCheck.Check(
                skill, level,
                GameSession.MapId,
                target,
                alive,
                targetDistance,
                4f,
                GameSession.Hp,
                GameSession.Mp,
                GameSession.Sp,
                GameSession.HasCp ? GameSession.Cp : int.MaxValue);
        }

        // ---- Slot-button press interpretation --------------------------------
        void OnSlotDown(int slot)
        {
            // Report the button press to the world server.
            WorldNet.SendHandInput(1, slot);

            if (slot >= 0 && slot < pressTime.Length) { pressTime[slot] = Time.time; longPressed[slot] = false; }

            // A skill that needs aiming starts RanSkillAim from the button's own centre;
            // the cast follows when the aim ends, or not at all when it is cancelled.
            if (slot >= 0 && aimPointers != null && slot < aimPointers.Length && aimPointers[slot] != null)
            {
                // Captured now, not read when the aim ends: by then the page may have changed.
                var aimPointer = aimPointers[slot];
                var skill = SkillAt(slot);
                bool aiming = false;
                if (skill != null)
                {
                    int level = Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId));
                    // The skill is read at press time. The aim callback casts that skill even if
                    // the page changes meanwhile.
                    aiming = RanSkillAim.Begin(skill, level, aimPointer.ScreenCentre,
                                               outcome => OnAimEnded(skill, outcome));
                }
                aimPointer.Feeding = aiming;
                // -1 when the skill needs no aim or Begin declined.
                aimingSlot = aiming ? slot : -1;
                if (aiming) return;                 // cast waits for the aim to end
            }

            // Nothing to aim - cast right away.
            Press(slot);
        }

        void OnAimEnded(RanSkillTable.Skill skill, RanSkillAim.Outcome outcome)
        {
            aimingSlot = -1;
            if (skill == null) return;
            if (outcome.Cancelled)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ยกเลิกการเล็งสกิล"));
                return;
            }
            // Recorded for PressSkill, which uses it only for a ground or zone skill of this same
            // row.
            if (outcome.HasPoint)
            {
                landAimedSkill = skill;
                landAimedPoint = outcome.Point;
            }
            PressSkill(skill);
        }

        void OnSlotUp(int slot)
        {
            if (slot >= 0 && slot < pressTime.Length) { pressTime[slot] = -1f; longPressed[slot] = false; }
        }

        bool TryReserve(RanSkillTable.Skill skill, bool quiet = false)
        {
            // A skill still cooling down is not queued. The player hears why, and the press counts
            // as handled.
            if (RanSkillCooldowns.Remaining(skill.MainId, skill.SubId) > 0f)
            {
                string key = RanGameText.Get("SKILL_DELAYTIME");
                RanHudMobile.Instance?.ShowNotice(key);
                // Every path returns true, so callers stop here. The refusal notice after the call
                // in PressSkill is reached only by ground skills, which never call this.
                return true;
            }

            // duplicate - never both copies, or the same skill goes out twice
            foreach (var queued in reservedSkills)
            {
                // Matched by ids, not by row, so two rows of the same skill are never both queued.
                if (queued.MainId == skill.MainId && queued.SubId == skill.SubId) return true;
            }

            reservedSkills.Add(skill);
            if (!quiet) RanHudMobile.Instance?.ShowNotice(Tr.F("จองสกิล {0} แล้ว - ออกต่อทันทีที่ท่าปัจจุบันจบ", new object[] { skill.Name }));
            return true;
        }

        void PumpReservedSkills()
        {
            if (reservedSkills.Count == 0) return;

            // Not while down, stunned or out of control - the queue is dropped instead, so
            // nothing fires the moment the effect ends. While a cast runs that cannot be
            // chained yet, the queue waits.
            if (GameSession.IsDown || RanBuffClient.IsStunned || RanBuffClient.ControlLost)
            {
                // The whole queue is dropped, not paused.
                reservedSkills.Clear();
                return;
            }

            var fx = RanUnityClient.World.RanSkillEffects.Instance;
            // A cast that cannot be chained yet keeps the queue waiting instead of dropping it.
            if (fx != null && fx.IsCasting && !fx.CanChainSkill) return;

            if (GameSession.SkillGlobalDelayLeft > 0f) return;

            // First in, first out, and at most one skill leaves per frame. PressSkill may queue it
            // again if the cast has not ended.
            var next = reservedSkills[0];
            reservedSkills.RemoveAt(0);
            PressSkill(next);
        }

        void Update()
        {
            PumpReservedSkills();
        }

        /// <summary>Opens the detail card of the skill on a visible button.</summary>
        void ShowDetail(int slot)
        {
            var skill = SkillAt(slot);
            if (skill == null) return;
            int level = Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId));
            RanSkillDetailWindow.Show(hud.transform.parent, skill, level);
        }

        /// <summary>
        /// Presses a bar slot by absolute index - the keyboard path. The key press is
        /// reported to the world server, then the skill on that slot goes through the
        /// same cast path as a button press.
        /// </summary>
        public void PressBarIndex(int barSlot)
        {
            // Keyboard presses are reported as 100 plus the bar index (bar index 23 sends 123),
            // apart from button presses, which send the visible slot.
            WorldNet.SendHandInput(1, 100 + barSlot);

            var skill = SkillAtBarIndex(barSlot);
            if (skill != null) PressSkill(skill);
        }

        /// <summary>
        /// Casts the first known resurrection skill on a specific character. Says whether
        /// a resurrection skill was known and a target given.
        /// </summary>
        public bool CastReviveOn(int chaNum)
        {
            var skill = FindKnownResurrect();
            if (skill == null || chaNum == 0) return false;

            // Set only around this one synchronous call. Any press made later sees 0.
            forcedAllyTarget = chaNum;
            PressSkill(skill);
            forcedAllyTarget = 0;
            return true;
        }

        /// <summary>A learned resurrection skill, or null when none are known.</summary>
        public static RanSkillTable.Skill FindKnownResurrect()
        {
            RanSkillTable.Skill found = null;
            foreach (var known in GameSession.Skills)
            {
                var skill = RanSkillTable.Get(known.MainId, known.SubId);
                // Keeps the first resurrection skill in learned order.
                if (skill != null && skill.IsResurrect && found == null) found = skill;
            }
            return found;
        }

        void Press(int slot)
        {
            var skill = SkillAt(slot);
            if (skill == null) return;
            PressSkill(skill);
        }

        void PressSkill(RanSkillTable.Skill skill)
        {
            // A press while a cast is still running that cannot be chained yet is queued
            // (ground skills excepted) and fires when the running cast allows it.
            var effects = RanSkillEffects.Instance;
            if (effects != null && effects.IsCasting && !effects.CanChainSkill)
            {
                // Ground skills are never queued, because they need a point picked now.
                if (skill.ImpactTarget != TargetLand
                    && TryReserve(skill))
                {
                    return;
                }

                Debug.Log($"[skills] '{skill.Name}' not cast: a cast is still running.");
                RanHudMobile.Instance?.ShowNotice(Tr.T("กำลังร่ายสกิลอยู่ รอท่าปัจจุบันจบก่อน"));
                return;
            }

            // A skill still waiting out the gap between two casts is queued quietly;
            // this is not a refusal, so nothing is said.
            if (GameSession.SkillGlobalDelayLeft > 0f)
            {
                if (skill.ImpactTarget != TargetLand
                    && TryReserve(skill, quiet: true))
                {
                    return;
                }

                Debug.Log($"[skills] '{skill.Name}' not cast: {GameSession.SkillGlobalDelayLeft:0.00}s left of the gap between skills.");
                return;
            }

            int level = Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId));
            Vector3? aimedLandPoint = null;

            // -------------------------------------------------------------
            // A ground skill names its own position: the client says where before it goes out.
            // -------------------------------------------------------------
            if (skill.ImpactTarget == TargetLand)
            {
                Vector3 under;
                // Cancel ends any reticle still running, so it cannot fire a second cast
                // afterwards.
                if (RanPcSkillBar.UsesPcLayout && RanLandAim.TryPointUnderCursor(out under))
                {
                    // With the PC layout the ground under the cursor is the point; there is
                    // no reticle to run.
                    RanLandAim.Cancel();
                    landAimedSkill = null;
                    aimedLandPoint = under;

                    // Clamp to the skill's own target range around the caster.
                    var caster = RanUnityClient.World.PlayerMovement.LocalPlayer;
                    if (caster != null)
                    {
                        var flat = under - caster.transform.position;
                        flat.y = 0f;
                        float reach = skill.TarRange;
                        // Example: cursor 12 units away on the ground, TarRange 8. The point moves
                        // to 8 units along the same horizontal direction and is set on the ground
                        // from the caster's height.
                        if (flat.magnitude > reach)
                            aimedLandPoint = RanLandAim.DropToGround(
                                caster.transform.position + flat.normalized * reach,
                                caster.transform.position.y);
                    }
                }
                else if (RanLandAim.IsAiming(skill))
                {
                    // Second press of the same button cancels the aim.
                    RanLandAim.Cancel();
                    return;
                }
                else if (!ReferenceEquals(landAimedSkill, skill))
                {
                    // First press: start the reticle; the cast follows once a point is picked.
                    var wanted = skill;
                    // If Begin declines, the press falls through and is cast without an aimed
                    // point.
                    if (RanLandAim.Begin(skill, level, at =>
                        {
                            // The reticle's callback calls PressSkill again with the point
                            // recorded. ReferenceEquals then skips a second reticle and hands the
                            // point to this cast.
                            landAimedSkill = wanted;
                            landAimedPoint = at;
                            PressSkill(wanted);
                        }))
                    {
                        return;
                    }
                }

                // A point aimed for this very skill travels with this cast, and only this one.
                if (ReferenceEquals(landAimedSkill, skill))
                {
                    aimedLandPoint = landAimedPoint;
                }
                // Cleared on every path, so an aimed point never outlives the press it was aimed
                // for.
                landAimedSkill = null;
            }
            else
            {
                // Only a zone skill uses a point from the button aim. Any other skill just drops
                // it.
                if (ReferenceEquals(landAimedSkill, skill) && skill.ImpactTarget == TargetZone)
                {
                    aimedLandPoint = landAimedPoint;
                }
                landAimedSkill = null;
            }

            var combat = UnityEngine.Object.FindAnyObjectByType<CombatController>();

            allyTarget = 0;
            // A forced ally is honoured only by a skill that is not hostile.
            if (forcedAllyTarget != 0 && skill.ImpactSide != SideEnemy)
                allyTarget = forcedAllyTarget;
            else if (combat != null && skill.IsResurrect)
                allyTarget = combat.AcquireReviveTarget(4f + skill.ApplyRangeOf(skill.At(level)) + 2f);
            else if (combat != null && !IsSelfCast(skill))
            {
                float skillTargetRange = 4f + skill.TarRange + 2f;
                if (skill.ImpactSide == SideEnemy)
                {
                    // A hostile skill picks a new target when auto-targeting is on or a dead
                    // target was just dropped.
                    bool droppedDead = combat.DropDeadTarget();
                    // DropDeadTarget runs before the option is read, so a dead selection is always
                    // cleared.
                    if (RanGameOptions.SkillAutoTarget || droppedDead)
                        combat.AcquireSkillTarget(skillTargetRange);
                }
                else
                {
                    allyTarget = combat.AcquireAllyTarget(skillTargetRange, skill.ImpactSide == SideAlly);
                }
            }

            int effectiveTarget = allyTarget != 0 ? allyTarget : combat != null ? combat.TargetGaeaId : 0;
            bool effectiveIsPlayer = allyTarget != 0 || (combat != null && combat.TargetIsPlayer);
            var playerPos = combat != null ? combat.transform.position : Vector3.zero;
            var playerGO = GameObject.FindGameObjectWithTag("Player");
            // The tagged Player object is preferred over the combat controller's position.
            if (playerGO != null) playerPos = playerGO.transform.position;

            var resolved = RanUnityClient.World.RanSkillTargeting.Select(
                skill, level, effectiveTarget, effectiveIsPlayer, playerPos, aimedLandPoint);
            // Stored even when the press is refused. The next PressSkill overwrites it before Fire
            // can read it.
            firingLandPoint = resolved.LandPoint;
            if (!resolved.Ok)
            {
                Debug.Log($"[skills] '{skill.Name}' not cast: {resolved.Refusal}");
                if (combat != null && !IsSelfCast(skill) && RanGameOptions.SkillAutoTarget)
                {
                    // Nothing usable is selected: pick the nearest target and reserve the
                    // cast until it is in reach.
                    int resolved2 = combat.AcquireSkillTarget(float.MaxValue);
                    bool autosel = resolved2 != 0 && combat.TargetIsPlayer;
                    // Captured here because Fire clears allyTarget before this callback can run.
                    int allyAgain = allyTarget;
                    if (resolved2 != 0)
                    {
                        combat.ReserveSkill(resolved2, 4f + skill.TarRange + 2f,
                            () =>
                            {
                                // Checked again when the reservation comes due; a range or sp
                                // shortfall still fires and is left to the server.
                                var verdict = Evaluate(skill, level, targetIsValid: true, overrideTarget: allyAgain, overrideIsPlayer: allyAgain != 0);
                                // Checked again when the reservation comes due. NotSp and
                                // TargetTooFar still fire; any other result drops the cast
                                // silently.
                                if (verdict == RanSkillCheck.Result.Ok || verdict == RanSkillCheck.Result.NotSp || verdict == RanSkillCheck.Result.TargetTooFar) Fire(skill, level);
                            },
                            autosel);
                        return;
                    }
                }

                // Write to the chat log too: the toast fades.
                string reason = combat != null ? combat.NoTargetReason() : RanGameText.Get("NOTARGET_SKILL");
                if (!RanGameOptions.SkillAutoTarget && skill.ImpactSide == SideEnemy && RanPvpClient.DuelPartner == 0)
                {
                    reason = Tr.T("เลือกเป้าหมายก่อนใช้สกิล (ปิดการหาเป้าอัตโนมัติไว้ในตั้งค่า)");
                }
                RanHudMobile.Instance?.AddChatLine(reason);
                RanHudMobile.Instance?.ShowNotice(reason);
                return;
            }

            // The target was just resolved by targeting, so it is vouched for.
            var verdictNow = Evaluate(skill, level, true, allyTarget, allyTarget != 0);
            if (verdictNow == RanSkillCheck.Result.TargetTooFar && combat != null)
            {
                // Out of range: reserve the cast until the target is in reach instead of
                // refusing it.
                int reservedAlly = allyTarget;
                combat.ReserveSkill(reservedAlly != 0 ? reservedAlly : combat.TargetGaeaId,
                    4f + skill.TarRange + 2f,
                    () =>
                    {
                        allyTarget = reservedAlly;
                        Fire(skill, level);
                    },
                    reservedAlly != 0 || combat.TargetIsPlayer);
                return;
            }

            switch (verdictNow)
            {
                case RanSkillCheck.Result.Ok:
                // An SP shortfall is not refused here and is sent anyway.
                case RanSkillCheck.Result.NotSp: // not refused locally
                    Fire(skill, level);
                    return;
            }

            if (verdictNow == RanSkillCheck.Result.Failed)
            {
                // Say why when the check knows; a peace-zone refusal is said at most every 3 seconds.
                if (!RanSkillCheck.LastFailWasPeaceZone && RanSkillCheck.LastFailReason.Length > 0)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.F("ใช้สกิลไม่ได้: {0}", new object[] { RanSkillCheck.LastFailReason }));
                }
                else if (RanSkillCheck.LastFailWasPeaceZone && Time.unscaledTime >= nextPeaceZoneNotice)
                {
                    nextPeaceZoneNotice = Time.unscaledTime + 3f;
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ใช้สกิลในเขตปลอดภัยไม่ได้"));
                }
            }

            // MessageKey is the single source of the refusal texts.
            string key = RanSkillCheck.MessageKey(verdictNow);
            // A result with no message key gives no notice, only the log line.
            if (key != null)
            {
                // A weapon refusal names the weapon the skill needs instead of the generic text.
                string text = verdictNow == RanSkillCheck.Result.NotItem ? RanSkillWeaponRule.RefusalMessage(skill) : RanGameText.Get(key);
                RanHudMobile.Instance?.AddChatLine(text);
                RanHudMobile.Instance?.ShowNotice(text);
            }
            Debug.Log($"[skills] '{skill.Name}' not cast: {verdictNow}.");
        }

        /// <summary>A skill aimed at the caster only.</summary>
        static bool IsSelfCast(RanSkillTable.Skill skill) =>
            skill.ImpactTarget == TargetSelf;

        /// <summary>Sends the cast and lets the animation pipeline carry it out.</summary>
        void Fire(RanSkillTable.Skill skill, int level)
        {
            // Checked again because a reservation callback can reach Fire long after the press.
            if (RanSkillCooldowns.Remaining(skill.MainId, skill.SubId) > 0f)
            {
                string key = RanGameText.Get("SKILL_DELAYTIME");
                RanHudMobile.Instance?.AddChatLine(key);
                RanHudMobile.Instance?.ShowNotice(key);
                return;
            }

            // One-shot: the point belongs to this cast and to no later one.
            RanLandAim.PendingPoint = firingLandPoint;
            firingLandPoint = null;
            pendingSkill = skill;
            pendingLevel = level;

            var combat = UnityEngine.Object.FindAnyObjectByType<CombatController>();

            // A non-hostile self or ground skill carries no target of its own.
            bool selfOrGround = IsSelfCast(skill) || skill.ImpactTarget == TargetLand;
            // Ally first. A non-hostile self or ground skill sends 0. Everything else takes the
            // current selection, or 0 without a combat controller.
            int target = allyTarget != 0 ? allyTarget
                : (selfOrGround && skill.ImpactSide != SideEnemy)
                    ? 0
                    : combat != null ? combat.TargetGaeaId : 0;
            // True only for a cast aimed at a chosen ally; otherwise null, as the SkillCast
            // contract says.
            bool? selfCast = allyTarget != 0 ? true : null;
            // Cleared before invoking, so a reentrant press starts without this ally.
            allyTarget = 0;
            SkillCast?.Invoke(skill.MainId, skill.SubId, level, target, selfCast);

            // A cast the effects pipeline did not start pays no cooldown and keeps no point.
            if (RanUnityClient.World.RanSkillEffects.Instance != null && !RanUnityClient.World.RanSkillEffects.Instance.IsCasting) { pendingSkill = null; RanLandAim.PendingPoint = null; return; }
            // The cooldown starts here. CastAccepted starts it only if it is still ready, so one
            // cast never starts it twice.
            RanSkillCooldowns.Begin(skill, level);
        }

        /// <summary>Called by the animation pipeline when a cast actually starts.</summary>
        public void CastAccepted()
        {
            if (pendingSkill == null) return;
            // Only when Fire has not already started the cooldown.
            if (RanSkillCooldowns.IsReady(pendingSkill.MainId, pendingSkill.SubId))
            {
                RanSkillCooldowns.Begin(pendingSkill, pendingLevel);
            }
            pendingSkill = null;
        }

        // ---- Cooldown feedback ---------------------------------------------

        void OnCooldownStarted(int mainId, int subId, float seconds)
        {
            if (hud == null) return;
            // Light up whichever visible button shows this skill right now.
            for (int slot = 0; slot < hud.SkillButtons.Count; slot++)
            {
                var skill = SkillAt(slot);
                if (skill != null && skill.MainId == mainId && skill.SubId == subId)
                {
                    hud.SkillButtons[slot].ShowCooldown(
                        RanSkillCooldowns.Remaining(mainId, subId),
                        RanSkillCooldowns.SweepLengthOf(skill, Mathf.Max(1, GameSession.SkillLevel(mainId, subId))));
                    // Stops at the first visible button showing this skill.
                    break;
                }
            }
        }
    }
}
