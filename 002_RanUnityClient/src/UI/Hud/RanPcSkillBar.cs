/*
 * Builds and runs a vertical ten-slot skill bar in the HUD's top-left corner, and only on
 * platforms that are neither mobile nor touch. Attach creates the object, builds every slot,
 * restores the saved tab and hooks RefreshIcons to session events. Each slot on the visible tab
 * maps to an index on the shared RanSkillBar, so the six tabs cover bar indices 0 to 59. Clicking
 * a slot only arms it. Every frame, Update redraws the cooldown shades, then reads the tab keys
 * and slot keys, then the right mouse button. A slot key arms its slot and casts it. A right-click
 * first retargets under the cursor and then casts the armed slot of the current tab.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class RanPcSkillBar : MonoBehaviour
    {
        /// <summary>
        /// The per-slot arrays are indexed by slot 0 to 9 and filled once by BuildUi.
        /// </summary>
        private readonly RawImage[] icons = new RawImage[SlotCount];
        private readonly Image[] cooldownSweeps = new Image[SlotCount];
        private readonly GameObject[] slotObjects = new GameObject[SlotCount];
        /// <summary>
        /// Holds one armed slot per tab. The ints start at 0, so slot 0 is armed on every tab until
        /// the player picks another.
        /// </summary>
        private readonly int[] armedSlotOfTab = new int[TabCount];
        /// <summary>
        /// Set by Attach before the first refresh, and null-checked by every method that reads or
        /// casts skills.
        /// </summary>
        private RanSkillBar bar;
        /// <summary>
        /// Recoloured by PaintSelection to show which slot is armed.
        /// </summary>
        private Image[] slotFrames = new Image[SlotCount];
        private Outline[] slotOutlines = new Outline[SlotCount];
        /// <summary>
        /// These stay disabled until a slot's skill has cooldown time left.
        /// </summary>
        private readonly Text[] cooldownLabels = new Text[SlotCount];
        /// <summary>
        /// Shows "F" plus the one-based tab number and is rewritten on each RefreshIcons.
        /// </summary>
        private Text tabLabel;

        /// <summary>
        /// SlotBack and SlotEdge are the normal slot colours, and SelectBack and SelectEdge replace
        /// them on the armed slot.
        /// </summary>
        private static readonly Color SlotBack = Ep1Theme.A(Ep1Theme.Deep, 0.92f);
        private static readonly Color SlotEdge = Ep1Theme.A(Ep1Theme.SlotEdge, 0.65f);
        private static readonly Color TabOn = new Color(1f, 0.86f, 0.36f);
        private static readonly Color TabOff = Ep1Theme.Panel;
        /// <summary>
        /// A nearly transparent tint for slots with no skill or no icon texture.
        /// </summary>
        private static readonly Color EmptyTint = new Color(1f, 1f, 1f, 0.10f);
        private static readonly Color SweepTint = new Color(0f, 0f, 0f, 0.62f);
        private static readonly Color SelectEdge = new Color(1f, 0.84f, 0.3f, 1f);
        private static readonly Color SelectBack = new Color(0.24f, 0.19f, 0.06f, 0.95f);

        /// <summary>
        /// Static, so every piece of code that maps slots sees the same tab. It is kept in 0 to 5
        /// and saved under "Ran_PcSkillTab".
        /// </summary>
        public static int CurrentTab { get; private set; }

        /// <summary>
        /// Set by Attach and cleared by OnDestroy only when it still points at the bar being
        /// destroyed.
        /// </summary>
        public static RanPcSkillBar Instance { get; private set; }

        /// <summary>
        /// Sets the size of the per-slot arrays and the stride of the tab-to-bar-index mapping.
        /// </summary>
        public const int SlotCount = 10;

        // ---- Geometry ----
        private const float SlotW = 52f;
        private const float SlotH = 48f;
        private const float SlotGap = 2f;
        private const float TabH = 26f;
        /// <summary>
        /// BarLeft and BarTop set the bar's offset from the HUD's top-left corner.
        /// </summary>
        private const float BarLeft = 8f;
        private const float BarTop = 8f;

        // ============================================================
        // Gate
        // ============================================================

        public static bool UsesPcLayout
            => !Application.isMobilePlatform && !RanPage.IsTouchDevice && !EditorForcesHandheld;

        /// <summary>
        /// Returns false as written, so UsesPcLayout depends only on the mobile and touch checks.
        /// </summary>
        public static bool EditorForcesHandheld => false;

        /// <summary>
        /// With ten slots per tab, six tabs address bar indices 0 to 59.
        /// </summary>
        public const int TabCount = 6;
        public const string EditorLayoutPref = "Ran_Editor_ForceHudLayout";
        /// <summary>
        /// Reads and writes the entry for the current tab, so switching tabs brings back whatever
        /// slot was armed on that tab.
        /// </summary>
        private int ArmedSlot { get => armedSlotOfTab[CurrentTab]; set => armedSlotOfTab[CurrentTab] = value; }

        /// <summary>
        /// Does nothing when the PC layout is off, and Instance then stays null. The bar is
        /// assigned before RefreshIcons, because RefreshIcons returns early without it.
        /// </summary>
        public static void Attach(RanHudMobile hud, RanSkillBar skillBar)
        {
            if (!UsesPcLayout) return;

            GameObject go = new GameObject("RanPcSkillBar", typeof(RectTransform));
            go.transform.SetParent(hud.transform, false);
            // The anchors and pivot are both at the top-left, so position (8, -8) places the bar 8
            // px right of and 8 px below the HUD's corner.
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(BarLeft, -BarTop);

            RanPcSkillBar sb = go.AddComponent<RanPcSkillBar>();
            sb.bar = skillBar;
            sb.BuildUi(rt);
            Instance = sb;

            // The clamp keeps a bad saved value in range. For example, a stored 9 becomes tab 5
            // and a stored -1 becomes tab 0.
            CurrentTab = Mathf.Clamp(PlayerPrefs.GetInt("Ran_PcSkillTab", 0), 0, TabCount - 1);
            // Both handlers are removed in OnDestroy.
            GameSession.SkillsChanged += sb.RefreshIcons;
            GameSession.ItemsChanged += sb.RefreshIcons;
            // This first refresh replaces BuildUi's placeholder "F1" with the restored tab and
            // draws the icons.
            sb.RefreshIcons();
        }

        /// <summary>
        /// Clears Instance only if it is this bar, so a newer bar that has already registered keeps
        /// its reference.
        /// </summary>
        private void OnDestroy()
        {
            // the session outlives the bar: unhook its events
            GameSession.SkillsChanged -= RefreshIcons;
            GameSession.ItemsChanged -= RefreshIcons;
            if (Instance == this) Instance = null;
        }

        // ---- Mapping ------------------------------------------------------

        public static int BarIndexOfPc(int slot) => CurrentTab * SlotCount + slot;

        /// <summary>
        /// Fixed at 88 and not computed from the slot geometry constants.
        /// </summary>
        public static float ReservedWidth => 88f;

        // ============================================================
        // UI build
        // ============================================================

        private void BuildUi(RectTransform root)
        {
            // The slot pitch is 50 px, which is a 48 px slot plus a 2 px gap. That makes
            // containerH 10 × 50 + 2 + 26 = 528, and the root becomes 60 × 536 with 4 px of
            // padding on each side.
            const float containerH = SlotCount * 50 + SlotGap + TabH;
            root.sizeDelta = new Vector2(SlotW + 8f, containerH + 8);

            // translucent panel behind the slots
            GameObject back = new GameObject("Back", typeof(RectTransform), typeof(Image));
            // Stretched over the whole root with zero offsets. Raycasts are off so the panel never
            // takes clicks meant for the slots.
            back.transform.SetParent(root, false);
            RectTransform br = (RectTransform)back.transform;
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            br.offsetMin = Vector2.zero; br.offsetMax = Vector2.zero;
            back.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.28f);
            back.GetComponent<Image>().raycastTarget = false;

            for (int i = 0; i < SlotCount; i++)
            {
                int slot = i;
                GameObject go = new GameObject($"PcSlot{i}", typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(root, false);
                slotObjects[i] = go;
                RectTransform rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                // Slot i sits at y = -(4 + 50i), so slot 0 is at -4 and slot 9 at -454, each 48 px
                // tall.
                rt.anchoredPosition = new Vector2(4f, -(4f + i * 50f));
                rt.sizeDelta = new Vector2(SlotW, SlotH);

                Image frame = go.GetComponent<Image>();
                frame.color = SlotBack;

                // 1-px rim
                Outline outline = go.AddComponent<Outline>();
                outline.effectColor = SlotEdge;
                outline.effectDistance = new Vector2(1, -1);

                // The icon is inset 3 px inside the frame, and raycasts are off so clicks reach
                // the slot's Button.
                GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(RawImage));
                iconGo.transform.SetParent(rt, false);
                RectTransform iconRt = (RectTransform)iconGo.transform;
                iconRt.anchorMin = Vector2.zero;
                iconRt.anchorMax = Vector2.one;
                iconRt.offsetMin = new Vector2(3, 3);
                iconRt.offsetMax = new Vector2(-3, -3);
                icons[i] = iconGo.GetComponent<RawImage>();
                icons[i].raycastTarget = false;

                GameObject cover = new GameObject("Cooldown", typeof(RectTransform), typeof(Image));
                cover.transform.SetParent(rt, false);
                RectTransform cRt = (RectTransform)cover.transform;
                cRt.anchorMin = Vector2.zero;
                cRt.anchorMax = Vector2.one;
                cRt.offsetMin = Vector2.zero;
                cRt.offsetMax = Vector2.zero;
                Image cImg = cover.GetComponent<Image>();
                cImg.color = SweepTint;
                cImg.raycastTarget = false;
                // A vertical fill from the bottom. Update sets fillAmount to the fraction of
                // cooldown left, so the shade shrinks downward as the skill recovers.
                cImg.type = Image.Type.Filled;
                cImg.fillMethod = Image.FillMethod.Vertical;
                cImg.fillOrigin = (int)Image.OriginVertical.Bottom;
                cImg.fillAmount = 0f;
                cooldownSweeps[i] = cImg;

                // print the remaining seconds over the dying sweep: the shade alone
                // tells you a skill is cooling but never how long is left
                GameObject cdTextGo = new GameObject("CooldownText", typeof(RectTransform), typeof(Text));
                cdTextGo.transform.SetParent(rt, false);
                RectTransform ctRt = (RectTransform)cdTextGo.transform;
                ctRt.anchorMin = Vector2.zero;
                ctRt.anchorMax = Vector2.one;
                ctRt.offsetMin = Vector2.zero;
                ctRt.offsetMax = Vector2.zero;
                Text cdText = cdTextGo.GetComponent<Text>();
                cdText.font = RanFont.Main;
                cdText.fontSize = 15;
                cdText.fontStyle = FontStyle.Bold;
                cdText.alignment = TextAnchor.MiddleCenter;
                cdText.color = Color.white;
                cdText.raycastTarget = false;
                // Starts hidden and is shown by UpdateCooldownSweeps only while time remains.
                cdText.enabled = false;
                cooldownLabels[i] = cdText;

                slotFrames[i] = frame;
                slotOutlines[i] = outline;

                GameObject keyGo = new GameObject("Key", typeof(RectTransform), typeof(Text));
                keyGo.transform.SetParent(rt, false);
                RectTransform krt = (RectTransform)keyGo.transform;
                krt.anchorMin = Vector2.zero;
                krt.anchorMax = Vector2.one;
                krt.offsetMin = Vector2.zero;
                krt.offsetMax = new Vector2(-3, -1);
                Text key = keyGo.GetComponent<Text>();
                key.font = RanFont.Main;
                // The label comes from the action Skill0 + i and is set only here, so it shows the
                // binding as it was when the bar was built.
                key.text = RanKeyBindings.LabelOf(RanKeyBindings.Action.Skill0 + i);
                key.fontSize = 11;
                key.alignment = TextAnchor.LowerRight;
                key.color = new Color(1f, 1f, 1f, 0.75f);
                key.raycastTarget = false;

                // a click only arms the slot; casting goes through the keys
                // or the right mouse button
                int slotIndex = slot;
                // The lambda captures slotIndex, a copy made on each pass, because capturing the
                // loop variable would give every listener its final value of 10.
                go.GetComponent<Button>().onClick.AddListener(() => SelectSlot(slotIndex));
            }

            // Placed under the last slot at y = -(4 + 500 + 2) = -506, with the slots' width and a
            // height of 26.
            GameObject tabGo = new GameObject("TabButton", typeof(RectTransform), typeof(Image), typeof(Button));
            tabGo.transform.SetParent(root, false);
            RectTransform tabRt = (RectTransform)tabGo.transform;
            tabRt.anchorMin = tabRt.anchorMax = new Vector2(0f, 1f);
            tabRt.pivot = new Vector2(0f, 1f);
            tabRt.anchoredPosition = new Vector2(4f, -(4f + SlotCount * 50f + SlotGap));
            tabRt.sizeDelta = new Vector2(SlotW, TabH);
            tabGo.GetComponent<Image>().color = new Color(0.1f, 0.11f, 0.13f, 0.95f);
            Outline tOutline = tabGo.AddComponent<Outline>();
            tOutline.effectColor = SlotEdge;
            tOutline.effectDistance = new Vector2(1, -1);

            GameObject label = new GameObject("Label", typeof(RectTransform), typeof(Text));
            label.transform.SetParent(tabRt, false);
            RectTransform ltRt = (RectTransform)label.transform;
            ltRt.anchorMin = Vector2.zero;
            ltRt.anchorMax = Vector2.one;
            ltRt.offsetMin = Vector2.zero;
            ltRt.offsetMax = Vector2.zero;
            tabLabel = label.GetComponent<Text>();
            tabLabel.font = RanFont.Main;
            // This is a placeholder that RefreshIcons overwrites with the current tab.
            tabLabel.text = "F1";
            tabLabel.fontSize = 15;
            tabLabel.fontStyle = FontStyle.Bold;
            tabLabel.alignment = TextAnchor.MiddleCenter;
            tabLabel.color = TabOn;
            tabLabel.raycastTarget = false;

            // Cycles 1-6.
            tabGo.GetComponent<Button>().onClick.AddListener(() => SelectTab((CurrentTab + 1) % TabCount));
        }

        /// <summary>
        /// The tab button calls this with (CurrentTab + 1) % 6, so tab 5 wraps to 0. The tab keys
        /// pass their own index. PaintSelection runs again after RefreshIcons because RefreshIcons
        /// returns before painting when there is no bar.
        /// </summary>
        private void SelectTab(int tab)
        {
            CurrentTab = Mathf.Clamp(tab, 0, TabCount - 1);
            PlayerPrefs.SetInt("Ran_PcSkillTab", CurrentTab);
            RefreshIcons();
            PaintSelection();
        }

        // ============================================================
        // Slot selection & casting
        // ============================================================

        private void SelectSlot(int slot)
        {
            // On an out-of-range slot, no bar, an empty bar index or a skill of level 0 or less,
            // the armed slot is left unchanged. ReadKeyboard relies on this to decide whether to
            // cast.
            if (slot < 0 || slot >= SlotCount) return;
            if (bar == null) return;
            // For example, on tab 2 slot 3 maps to bar index 2 × 10 + 3 = 23.
            RanSkillTable.Skill skill = bar.SkillAtBarIndex(BarIndexOfPc(slot));
            if (skill == null) return;
            if (GameSession.SkillLevel(skill.MainId, skill.SubId) <= 0) return;
            ArmedSlot = slot;
            PaintSelection();
        }

        /// <summary>
        /// Returns true only for the Self, TowardSelf and InImpactRange impact kinds. An empty
        /// armed slot gives false, so classic mode still applies its target check.
        /// </summary>
        private bool ArmedSkillNeedsNoTarget()
        {
            RanSkillTable.Skill s = bar != null ? bar.SkillAtBarIndex(BarIndexOfPc(ArmedSlot)) : null;
            if (s == null) return false;
            return s.ImpactTarget == (int)RanSkillCastPolicy.ImpactTarget.Self
                || s.ImpactTarget == (int)RanSkillCastPolicy.ImpactTarget.TowardSelf
                || s.ImpactTarget == (int)RanSkillCastPolicy.ImpactTarget.InImpactRange;
        }

        /// <summary>
        /// Casts through the shared bar at the armed slot's index on the current tab. An unlearned
        /// or empty index is left for PressBarIndex to handle.
        /// </summary>
        private void CastArmed()
        {
            if (bar == null) return;
            bar.PressBarIndex(BarIndexOfPc(ArmedSlot));
        }

        /// <summary>
        /// Highlights only the armed slot of the current tab. The null checks cover calls made
        /// before BuildUi has filled the arrays.
        /// </summary>
        private void PaintSelection()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                bool sel = i == ArmedSlot;
                if (slotFrames[i] != null) slotFrames[i].color = sel ? SelectBack : SlotBack;
                if (slotOutlines[i] != null) slotOutlines[i].effectColor = sel ? SelectEdge : SlotEdge;
            }
        }

        // ============================================================
        // Icon refresh
        // ============================================================

        public void RefreshIcons()
        {
            // With no bar, nothing is refreshed, not even the tab label.
            if (bar == null) return;
            if (tabLabel != null) tabLabel.text = $"F{CurrentTab + 1}";
            PaintSelection();
            for (int i = 0; i < SlotCount; i++)
            {
                RawImage ri = icons[i];
                if (ri == null) continue;
                RanSkillTable.Skill skill = bar != null ? bar.SkillAtBarIndex(BarIndexOfPc(i)) : null;
                // An empty slot, or a skill without an icon or texture, clears the texture and
                // shows the faint empty tint.
                if (skill == null || skill.Icon == null || skill.Icon.texture == null)
                {
                    ri.texture = null;
                    ri.color = EmptyTint;
                    continue;
                }
                Sprite s = skill.Icon;
                ri.texture = s.texture;
                Rect r = s.textureRect;
                // Converts the sprite's pixel rectangle inside its texture into 0 to 1 UVs. For
                // example, a 64 × 64 sprite at (128, 0) in a 512 × 512 atlas gives (0.25, 0,
                // 0.125, 0.125).
                ri.uvRect = new Rect(r.x / s.texture.width, r.y / s.texture.height,
                                     r.width / s.texture.width, r.height / s.texture.height);
                ri.color = Color.white;
            }
        }

        // ============================================================
        // Cooldown sweep
        // ============================================================

        private void Update()
        {
            // A null first sweep means BuildUi has not run yet. The cooldowns are redrawn before
            // any input in the same frame is handled.
            if (bar == null || cooldownSweeps[0] == null) return;
            UpdateCooldownSweeps();
            ReadKeyboard();
            ReadRightMouse();
        }

        private void UpdateCooldownSweeps()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                Image sweep = cooldownSweeps[i];
                if (sweep == null) continue;

                RanSkillTable.Skill skill = bar?.SkillAtBarIndex(BarIndexOfPc(i));
                // An empty slot gets no shade and no label.
                if (skill == null) { sweep.fillAmount = 0f; if (cooldownLabels[i] != null) cooldownLabels[i].enabled = false; continue; }

                // Cooldowns are looked up by the skill's MainId and SubId, not by slot, so the
                // same skill on two slots shows the same time.
                float remaining = RanSkillCooldowns.Remaining(skill.MainId, skill.SubId);
                Text cdText = cooldownLabels[i];
                if (remaining <= 0f)
                {
                    sweep.fillAmount = 0f;
                    if (cdText != null) cdText.enabled = false;
                    continue;
                }

                if (cdText != null)
                {
                    cdText.enabled = true;
                    // whole seconds while a second or more is left,
                    // one decimal for the last second
                    cdText.text = remaining >= 1f
                        ? Mathf.CeilToInt(remaining).ToString()
                        : remaining.ToString("0.0");
                }

                // The level is raised to at least 1 when computing the sweep length.
                int lvl = Mathf.Max(1, GameSession.SkillLevel(skill.MainId, skill.SubId));
                // The 0.01 floor prevents division by zero. With 3 s left of a 12 s sweep the fill
                // is 0.25, and a remaining time longer than the sweep clamps to 1.
                float sweepLength = Mathf.Max(
                    RanSkillCooldowns.SweepLengthOf(skill, lvl), 0.01f);
                sweep.fillAmount = Mathf.Clamp01(remaining / sweepLength);
            }
        }

        // ---- Mouse targeting & keyboard casting ---------------------------

        // while typing into a field or while the option window is open,
        // neither the keys nor the right mouse button act on the bar
        private static bool TypingIntoUi()
            => RanHotkeys.TypingIntoUi() || RanOptionWindow.IsOpen;

        // ---- Keyboard shortcuts ↔ the rebindable action set --------------

        private void ReadKeyboard()
        {
            // Without a keyboard device neither tab keys nor slot keys are read.
            if (Keyboard.current == null) return;
            // open chat / typing field must not also fire a slot shortcut
            if (TypingIntoUi()) return;

            // Every tab action is checked in the frame, so if two are pressed together the higher
            // tab wins.
            for (int t = 0; t < TabCount; t++)
            {
                if (RanKeyBindings.Pressed(RanKeyBindings.SkillTabAction(t)))
                    SelectTab(t);
            }

            for (int i = 0; i < SlotCount; i++)
            {
                // the rebindable action first, then the numpad keys as a fixed fallback
                bool pressed = RanKeyBindings.Pressed((RanKeyBindings.Action)((int)RanKeyBindings.Action.Skill0 + i));
                // The numpad is a fallback only when number keys are enabled and Alt is not held.
                if (!pressed && i < SlotCount && RanKeyBindings.NumberKeysEnabled && !RanKeyBindings.AltHeld())
                {
                    // Slots 0 to 8 map to Numpad1 to Numpad9 by offset, and slot 9 maps to
                    // Numpad0.
                    Key required = i == 9 ? Key.Numpad0 : Key.Numpad1 + i;
                    pressed = Keyboard.current[required].wasPressedThisFrame;
                }
                if (!pressed) continue;

                // The cast follows only if the armed slot equals i after this call. If it was
                // refused and a different slot stays armed, the press does nothing more.
                SelectSlot(i);
                // a key arms its slot and casts it at once
                if (ArmedSlot == i)
                {
                    // classic control mode: a skill that needs a target is refused
                    // with a notice when nothing is selected
                    if (RanControlMode.IsClassic && !ArmedSkillNeedsNoTarget())
                    {
                        // A TargetGaeaId of 0 is treated as no target.
                        CombatController combat = Object.FindAnyObjectByType<CombatController>();
                        if (combat == null || combat.TargetGaeaId == 0)
                        {
                            RanHudMobile hud = RanHudMobile.Instance;
                            // Without a HUD instance the press is dropped without a notice.
                            if (hud == null) continue;
                            hud.ShowNotice(Tr.T("เลือกเป้าก่อนถึงจะใช้สกิลได้ (คลิกซ้ายที่เป้าหมาย)"));
                            continue;
                        }
                    }
                    CastArmed();
                }
            }
        }

        // retargets only when a mob or an attackable player is under the cursor;
        // a click on empty space keeps the current target
        private static void RetargetUnderCursor(Vector2 screen)
        {
            // A hit mob takes priority over a player. An id of 0 from either pick means nothing
            // was hit, and the current target is kept.
            WorldNet net = WorldNet.Instance;
            Camera cam = Camera.main;
            if (net == null || cam == null) return;

            CombatController combat = Object.FindAnyObjectByType<CombatController>();
            if (combat == null) return;

            Ray ray = cam.ScreenPointToRay(screen);
            int mobId = net.TryPickMob(ray);
            if (mobId != 0)
            {
                combat.SelectTarget(mobId);
                return;
            }
            int playerId = net.TryPickPlayer(ray);
            if (playerId == 0) return;
            // only a player that may be attacked becomes the target
            RemotePlayer other = RemotePlayerManager.Instance?.GetPlayer(playerId);
            // A picked player who cannot be attacked is ignored, and the previous target remains.
            if (other != null && RanPvpClient.CanAttack(other))
                combat.SelectPlayerTarget(playerId);
        }

        /// <summary>
        /// Acts only on the frame the right button goes down. It ignores presses over UI elements,
        /// including the bar itself, so a right-click on a slot never casts.
        /// </summary>
        private void ReadRightMouse()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || !mouse.rightButton.wasPressedThisFrame) return;
            if (TypingIntoUi()) return;
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;
            // Retargeting happens before the classic-mode check, so one right-click on a mob both
            // selects it and passes the check.
            RetargetUnderCursor(mouse.position.ReadValue());
            if (RanControlMode.IsClassic && !ArmedSkillNeedsNoTarget())
            {
                CombatController combat = Object.FindAnyObjectByType<CombatController>();
                if (combat == null || combat.TargetGaeaId == 0)
                {
                    // Classic mode shows the same notice as the keyboard path when a targeted
                    // skill has no target, then stops without casting.
                    RanHudMobile.Instance?.ShowNotice(Tr.T("เลือกเป้าก่อนถึงจะใช้สกิลได้ (คลิกซ้ายที่เป้าหมาย)"));
                    return;
                }
            }
            CastArmed();
        }
    }
}
