/*
 * Builds and drives the landscape mobile gameplay HUD under a canvas. Create stretches a root over
 * the whole canvas and runs Build. Build picks the font and a scale from the canvas width, then
 * runs every widget builder inside the "HUD" theme scope. It applies horizontal safe-area insets
 * and ends by registering the built pieces with the layout editor. After that, game code pushes
 * state in through the Set* methods (vitals, target, ping, clock, ammo, bonus gauge) and listens
 * to the public events. Instance is set once Build finishes and cleared in OnDestroy.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed partial class RanHudMobile : MonoBehaviour
    {
        private RanHudButton armSwapButton;
        private RectTransform minimapDisc;
        private Bar hpBar;
        private Bar mpBar;
        private Bar spBar;
        private Bar expBar;
        private Bar cpBar;
        private GameObject cpRow;
        private const bool Ep1HideCp = true;
        private Text nameText;
        private Text pingText;
        private Text fpsText;
        private Text clockText;
        private Text coordText;
        private Text ammoText;
        private Text bonusLabel;
        private Image bonusFill;
        private Sprite bonusFillCharge;
        private Sprite bonusFillBuster;
        private GameObject bonusRoot;
        private GameObject chatPanel;
        private Text chatPeek;
        private const int ChatPeekLines = 3;
        private GameObject chatTabRow;
        private GameObject chatInputRow;
        private RectTransform chatScrollView;
        private RectTransform chatScrollbarRect;
        private float chatLogTop;
        private float chatLogBottom;
        private bool chatComposing;
        private bool chatComposeOffPending;
        private RectTransform chatPanelRect;
        private const bool ChatSide = true;
        private const float ChatSideWidthFrac = 0.3f;
        private const float ChatSideMinWidth = 460f;
        private const float ChatSideSlideSecs = 0.2f;
        private const float ChatSideTabColW = 124f;
        private const float ChatSideTabH = 58f;
        private const float ChatSideTabGap = 6f;
        private const float ChatSideLogFont = 28f;
        private const float ChatSideTabFont = 23f;
        private const float ChatSideInputFont = 23f;
        private bool chatSideFontsSet;
        private GameObject chatScrim;
        private RanHudButton chatHeightButton;
        private RectTransform chatPeekHit;
        private bool chatSideClosing;
        private bool chatSwipeTracking;
        private Vector2 chatSwipeStart;
        private Text chatHeightLabel;
        private Text chatLog;
        private InputField chatInput;
        private ScrollRect chatScroll;
        private RectTransform chatContent;
        private Scrollbar chatScrollbar;
        private RanHudButton pickupButton;
        private RanHudButton walkButton;
        private RanHudButton runButton;
        private int lastPkReasonShown;
        private bool running;
        private float fpsAccum;
        private int fpsFrames;
        private float clockNextSample;
        private string clockMapName;
        private Font font;
        private const float MinimapTint = 0.3f;
        private const float MinMinimapZoom = 1f;
        private const float MaxMinimapZoom = 8f;
        private const float DefaultMinimapZoom = 3f;
        private const float MinimapZoomStep = 1.5f;
        private RanHudButton vehicleButton;
        private RanHudButton pkButton;
        private bool lastPkModeShown;
        private bool pkUsesArt;
        private const int ChatBacklog = 50;
        private int chatTab;
        private bool chatTabsExpanded;
        private RanHudButton chatTabExpandButton;
        private const float ChatTabGap = 4f;
        private const float ChatTabExpandW = 44f;
        private RanChatRichLayer chatRich;
        public const string AnnounceHex = "FFD24A";
        private Image chatSideBack;
        private GameObject whisperBadge;
        private Text whisperBadgeText;
        private int unreadWhispers;
        private Text chatButtonLabel;
        private Text noticeText;
        private RectTransform noticeRoot;
        private CanvasGroup noticeGroup;
        private float noticeLeft;
        private const float NoticeSeconds = 2.4f;
        private const float NoticeFade = 0.7f;
        private Text levelTag;
        private const float VitalsDesignWidth = 460f;
        private const float VitalsDesignHeight = 150f;
        private string shownClass;
        private RanInventoryPreview3D portrait;
        private bool portraitHooked;
        private const float MinimapZoomSize = 46f;
        private RectTransform minimapRect;
        private GameObject channelDropdown;
        private Text channelButtonText;
        private RanHudButton gridButton;
        private const float LongPressSeconds = 0.45f;
        private Text mailBadge;
        private RanHudButton autoButton;
        private Image autoDot;
        private Text autoLabel;
        private Image autoFace;
        private Text chatTypeLabel;
        private const float ChatSendCooldown = 2f;
        private float nextChatSendAt;
        private const int WorldCanvasOrder = 100;

        /// <summary>
        /// Assigned by Create only after Build returns. OnDestroy clears it only if it still points
        /// at this HUD, so destroying an older HUD cannot null out a newer one.
        /// </summary>
        public static RanHudMobile Instance { get; private set; }

        /// <summary>
        /// A door shows only when on is true. The door named "Button_hud_mall" also needs the
        /// "item_shop" feature, so with on=true and the feature off it stays hidden. Null entries
        /// are skipped, and SetActive is called only when the state actually changes.
        /// </summary>
        public void SetEventDoorsVisible(bool on)
        {
            foreach (var d in eventDoors)
            {
                bool vis = on && (d == null || d.name != "Button_hud_mall" || Ep7FeatureState.IsOn("item_shop"));
                if (d != null && d.activeSelf != vis) d.SetActive(vis);
            }
        }

        public event Action AttackPressed;
        public event Action<int> SkillPressed;
        public event Action<int> ItemPressed;
        public event Action<int> CardPressed;
        public event Action<int> CardLongPressed;
        public event Action MenuPressed;
        public event Action BagPressed;
        public event Action PartyPressed;
        public event Action SkillsPressed;
        public event Action ClubPressed;
        public event Action FriendPressed;
        public event Action EmotePressed;
        public event Action VehiclePressed;
        public event Action PetPressed;
        public event Action MailPressed;
        public event Action VitalsPressed;
        public event Action QuestPressed;
        public event Action QuickSlotsPressed;
        public event Action MinimapPressed;
        public event Action PickupPressed;
        public event Action AutoPressed;
        public event Action TargetPressed;
        public event Action PagePressed;
        public event Action<int> PageSelected;
        public event Action ArmSwapPressed;
        public event Action SkillPageToggled;
        public event Action<bool> RunToggled;
        public event Action<string> ChatSubmitted;

        public VirtualJoystick Joystick { get; private set; }
        public RawImage MinimapImage { get; private set; }
        public RectTransform MinimapArea { get; private set; }

        private static Sprite minimapRing;
        /// <summary>
        /// Draws the minimap frame once and caches it in a static, so every later call returns the
        /// same sprite. The sprite is a 256x256 procedural texture with a shaded ring on the outer
        /// band (radius 0.925 to 1), a soft inner shadow from 0.82 to 0.925, and full transparency
        /// elsewhere.
        /// </summary>
        private static Sprite MinimapRingSprite()
        {
            if (minimapRing != null) return minimapRing;
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[256 * 256];
            // c = 127.5 is the centre between the middle pixels, so r reaches 1 at the texture
            // edge midpoints. Corners fall outside the ring and stay transparent.
            float c = 256 * 0.5f - 0.5f;
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    // Vertical shading runs from 0.75 on row 0 to about 1.0 on the last row.
                    // Texture rows count upward, so the top of the ring is brighter.
                    float shade = 0.75f + 0.25f * (y / 256f);
                    Color col = new Color(0, 0, 0, 0);
                    if (r <= 1f && r >= 0.925f)
                    {
                        // t runs from 0 at the inner edge of the band to 1 at the outer edge. The
                        // alpha ramps up over the first and last sixth of the band, e.g. t=0.05
                        // gives 0.3 while t=0.5 gives 3, clamped to 1.
                        float t = (r - 0.925f) / 0.075f;
                        float edge = Mathf.Clamp01(Mathf.Min(t, 1f - t) * 6f);
                        // The highlight peaks at t=0.40 (glint 1) and fades linearly, e.g. t=1
                        // gives 0.04. A negative glint near the inner edge darkens the colour
                        // slightly.
                        float glint = 1f - Mathf.Abs(t - 0.40f) * 1.6f;
                        col = new Color(0.55f * shade + 0.28f * glint, 0.37f * shade + 0.20f * glint,
                            0.20f * shade + 0.10f * glint, edge);
                    }
                    else if (r < 0.925f && r > 0.82f)
                    {
                        // The shadow alpha grows quadratically from 0 at r=0.82 to 0.55 at
                        // r=0.925, where the ring band begins.
                        float inner = Mathf.Pow((r - 0.82f) / 0.105f, 2f) * 0.55f;
                        col = new Color(0, 0, 0, inner);
                    }
                    px[y * 256 + x] = col;
                }
            tex.SetPixels32(px);
            // No mipmaps are built, and the CPU copy of the pixels is released. The texture cannot
            // be read back afterwards, which is fine because it is only rendered.
            tex.Apply(false, true);
            minimapRing = Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 100f);
            return minimapRing;
        }
        public RectTransform MinimapPlayerDot { get; private set; }
        public RectTransform ClockArea { get; private set; }

        public RanHudButton AttackButton { get; private set; }
        public IReadOnlyList<RanHudButton> SkillButtons => skillButtons;
        public Text SkillPageText { get; private set; }
        public IReadOnlyList<RanHudButton> ItemButtons => itemButtons;
        public IReadOnlyList<RanHudButton> CardButtons => cardButtons;
        public IReadOnlyDictionary<string, RanHudButton> Buttons => buttons;

        public int Channel { get; set; }
        public bool IsRunning => running;
        public float HudScale => scale;

        /// <summary>
        /// Locks the game to landscape: either landscape side may autorotate, portrait never does,
        /// and the screen starts in LandscapeLeft.
        /// </summary>
        private void Awake()
        {
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.orientation = ScreenOrientation.LandscapeLeft;
        }

        /// <summary>
        /// The root is anchored to all four canvas corners with zero offsets, so it fills the
        /// canvas. Instance is assigned after Build, so anything calling RegisterLate during Build
        /// sees the previous HUD or null.
        /// </summary>
        public static RanHudMobile Create(Transform canvas)
        {
            var go = new GameObject("RanHudMobile", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var hud = go.AddComponent<RanHudMobile>();
            hud.Build(rt);
            Instance = hud;
            RanInspectPrivacy.SendToServer();
            return hud;
        }

        private void Build(RectTransform root)
        {
            // Falls back to the OS Arial font at size 14 when RanFont.Main is null.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            // Scale from this canvas's size, not Screen.width.
            var pRt = root.parent as RectTransform;
            scale = RanUiScale.HudScale(pRt != null ? pRt.rect.width : 1920f);
            // The previous theme scope is saved and restored in finally. An exception inside
            // BuildAll still leaves RanUiTheme.Scope as it was rather than stuck on "HUD".
            var prevScope = RanUiTheme.Scope;
            RanUiTheme.Scope = "HUD";
            try
            {
                BuildAll(root);
            }
            finally
            {
                RanUiTheme.Scope = prevScope;
            }
            // ApplySafeArea returns immediately while hudRoot is null, so hudRoot must be assigned
            // before it is called.
            hudRoot = root;
            ApplySafeArea();
        }

        private RectTransform hudRoot;

        // Inset the gameplay HUD from the screen's safe area (notch / cutouts / rounded corners).
        // Only the horizontal insets are applied, and each side is capped at 12% of the canvas
        // width so a transiently odd safe area cannot push the HUD far inward.
        private void ApplySafeArea()
        {
            // appliedSafeArea remembers the last rect handled, so calling this again with an
            // unchanged Screen.safeArea does nothing.
            if (hudRoot == null) return;
            Rect sa = Screen.safeArea;
            if (sa == appliedSafeArea) return;
            appliedSafeArea = sa;
            RectTransform canvas = hudRoot.parent as RectTransform;
            float sw = Mathf.Max(1f, Screen.width);
            float canvasW = canvas != null ? canvas.rect.width : sw;
            // f converts screen pixels into canvas units. Example: a 2400 px screen on a 1920-unit
            // canvas gives f = 0.8, so a safe-area xMin of 96 px becomes a left inset of 76.8
            // units. The cap is 1920 × 0.12 = 230.4.
            float f = canvasW / sw;
            float left = Mathf.Max(0f, sa.xMin) * f;
            float right = Mathf.Max(0f, sw - sa.xMax) * f;
            float cap = canvasW * 0.12f;
            left = Mathf.Min(left, cap);
            right = Mathf.Min(right, cap);
            // Only the x components change and the y offsets are kept. The right inset is negated
            // because offsetMax is measured from the right-hand anchor.
            hudRoot.offsetMin = new Vector2(left, hudRoot.offsetMin.y);
            hudRoot.offsetMax = new Vector2(-right, hudRoot.offsetMax.y);
        }

        private void BuildAll(RectTransform root)
        {
            // The chat and the other overlays are built after the bars and buttons. Within the
            // same parent, later siblings draw on top of earlier ones.
            BuildVitals(root);
            BuildNetworkReadouts(root);
            BuildTopRight(root);
            BuildQuickSlotOpener(root);
            BuildSystemButtons(root);
            BuildSkillWheel(root);
            BuildBottomStrip(root);
            BuildStick(root);
            BuildTargetBar(root);
            BuildChat(root);
            RanQuestionItemDisplay.Create(root);
            RanBuffBar.Create(root, scale);
            RanPartyHudBar.Create(root, scale);
            RanEventBadge.Create(root);
            RanWarLuckyBanner.Create(root, scale);
            RanWarScoreboard.Create(root);
            RanTyrannyHud.Create(root, scale);
            RanWarBoardHud.Create(root, scale);
            RanDominateHud.Create(root, scale);
            RanHudPanelDock.Create(root, scale);
            RanVehicleBar.Create(root, scale, Layout.EnergyIconPos, 44f, 44f);
            RanPetBar.Create(root, scale, Layout.PetIconPos);
            Ep1HudExtras.Create(root, scale);

            // Layout-editor handles last: everything they wrap has already been built above.
            RegisterLayoutElements(root);
        }

        private void RegisterLayoutElements(RectTransform root)
        {
            // B returns the button's RectTransform for an id, or null when the id is absent or the
            // button has been destroyed. Unity's overloaded null check treats a destroyed object
            // as null.
            RectTransform B(string id)
            {
                return buttons.TryGetValue(id, out var b) && b != null ? (RectTransform)b.transform : null;
            }
            // Passes a transform through only when it is a direct child of the HUD root, so the
            // vitals group does not pick up a bar that lives under another parent.
            RectTransform OwnedByRoot(RectTransform rt) { return rt != null && rt.parent == root ? rt : null; }
            // Groups the vitals panel and level plate (found by name under root) with the CP row
            // and the vehicle and pet bars, so the layout editor moves them as one handle.
            RanHudLayoutElement.Wrap("vitals", "หลอดเลือด/เลเวล", scale,
                (root.Find("Vitals") as RectTransform), OwnedByRoot(cpRow != null ? (RectTransform)cpRow.transform : null), (root.Find("LevelPlate") as RectTransform),
                OwnedByRoot(RanVehicleBar.Instance != null ? (RectTransform)RanVehicleBar.Instance.transform : null), OwnedByRoot(RanPetBar.Instance != null ? (RectTransform)RanPetBar.Instance.transform : null));
            if (RanBuffBar.Instance != null) RanHudLayoutElement.Register((RectTransform)RanBuffBar.Instance.transform, "buffBar", "แถบบัฟ", scale);
            if (MinimapArea != null) RanHudLayoutElement.Register(MinimapArea, "minimap", "มินิแมพ", scale);
            RanHudLayoutElement.Wrap("menu", "เมนู", scale, B("menu"));
            RanHudLayoutElement.Wrap("quest", "เควส", scale, B("quest"));
            RanHudLayoutElement.Wrap("bag", "กระเป๋า", scale, B("bag"));
            RanHudLayoutElement.Wrap("doors", "เติม/ช็อป/กิจกรรม", scale, B("hud_topup"), B("hud_mall"), B("hud_event"));
            RanHudLayoutElement.Wrap("quickslots", "ช่องลัด", scale, B("quickslots"));
            RanHudLayoutElement.Wrap("pk", "PK", scale, B("pk"));
            if (bonusRoot != null) RanHudLayoutElement.Register((RectTransform)bonusRoot.transform, "bonus", "หลอดโบนัสไทม์", scale);
            // One handle per built skill button, with ids "skill0" upward and captions numbered
            // from 1.
            for (int i = 0; i < skillButtons.Count; i++)
                RanHudLayoutElement.Wrap("skill" + i, Tr.F("ปุ่มสกิล {0}", i + 1), scale, B("skill" + i));
            // At most four page handles are made. Ids "skillPage1" to "skillPage4" map onto
            // buttons "page1" to "page4".
            for (int i = 0; i < PageButtons.Count && i < 4; i++)
                RanHudLayoutElement.Wrap("skillPage" + (i + 1), Tr.F("ปุ่มหน้าสกิล {0}", i + 1), scale, B("page" + (i + 1)));
            RanHudLayoutElement.Wrap("attack", "ปุ่มโจมตี", scale, B("attack"));
            RanHudLayoutElement.Wrap("items", "ช่องยา", scale, B("item0"), B("item1"), B("item2"));
            RanHudLayoutElement.Wrap("cards", "ช่องบัตร", scale, B("card0"), B("card1"), B("card2"));
            // The "mail" handle wraps the button registered under the id "macro".
            RanHudLayoutElement.Wrap("mail", "เมล", scale, B("macro"));
            RanHudLayoutElement.Wrap("auto", "ออโต้", scale, B("auto"));
            RanHudLayoutElement.Wrap("chatBtn", "ปุ่มแชท", scale, B("chat"));
            RanHudLayoutElement.Wrap("quickChat", "ปุ่มแชทด่วน", scale, B("quickChat"));
            RanHudLayoutElement.Wrap("targetBtn", "เลือกเป้า", scale, B("target"));

            // "Hint" children of the HUD root travel with the joystick before it is registered.
            if (Joystick != null)
            {
                // Matching children are collected first and reparented afterwards, because
                // reparenting while iterating root would change the child list being enumerated.
                // worldPositionStays=true keeps each hint where it was on screen.
                var strays = new System.Collections.Generic.List<Transform>();
                foreach (Transform c in root)
                    if (c.name == "Hint") strays.Add(c);
                foreach (var c in strays) c.SetParent(Joystick.transform, true);
                RanHudLayoutElement.Register((RectTransform)Joystick.transform, "stick", "จอยเดิน", scale);
            }
            RanHudLayoutElement.Wrap("moveButtons", "เดิน/วิ่ง/ขี่", scale, B("walk"), B("run"), B("vehicle"));
            RanHudLayoutElement.Wrap("pickup", "เก็บของ", scale, B("pickup"));
            if (RanHudPanelDock.Instance != null)
            {
                var dockT = RanHudPanelDock.Instance.transform;
                RanHudLayoutElement.Register(dockT.Find("dockQuest") as RectTransform, "dockQuest", "ปุ่มเควส", scale);
                RanHudLayoutElement.Register(dockT.Find("dockParty") as RectTransform, "dockParty", "ปุ่มปาร์ตี้", scale);
                RanHudLayoutElement.Register(dockT.Find("dockTarget") as RectTransform, "dockTarget", "ปุ่มเลือกเป้า", scale);
            }
            if (RanTargetListPanel.Instance != null) RanHudLayoutElement.Register((RectTransform)RanTargetListPanel.Instance.transform, "targetList", "แผงเลือกเป้า", scale);
            if (chatPanel != null) RanHudLayoutElement.Register((RectTransform)chatPanel.transform, "chat", "กรอบแชท", scale);
            if (RanPartyHudBar.Instance != null) RanHudLayoutElement.Register((RectTransform)RanPartyHudBar.Instance.transform, "partyFrame", "กรอบปาร์ตี้", scale);
            if (targetBar != null) RanHudLayoutElement.Register(targetBar, "targetBar", "แถบเป้าหมาย", scale);
        }

        /// <summary>
        /// For HUD pieces created after Build, using the live HUD's scale. It does nothing when rt
        /// is null or no HUD instance exists.
        /// </summary>
        public static void RegisterLate(RectTransform rt, string id, string caption)
        {
            if (rt == null || Instance == null) return;
            RanHudLayoutElement.Register(rt, id, caption, Instance.scale);
        }

        private RectTransform targetBar;
        private Text targetName;
        private Image targetFill;
        private RectTransform targetFillRect;
        private Text targetPct;

        /// <summary>
        /// A null or empty name hides the bar and stops there. The health fill is drawn by moving
        /// the right anchor of the fill rect to hp/maxHp, clamped to 0..1, with 0 when maxHp is not
        /// positive.
        /// </summary>
        public void SetTarget(string name, int hp, int maxHp, bool showPercent = true)
        {
            if (targetBar == null) return;
            bool show = !string.IsNullOrEmpty(name);
            targetBar.gameObject.SetActive(show);
            if (!show) return;
            if (targetName != null) targetName.text = RanCharName.Display(name);
            if (targetFillRect != null)
            {
                float f = maxHp > 0 ? Mathf.Clamp01(hp / (float)maxHp) : 0f;
                var am = targetFillRect.anchorMax;
                targetFillRect.anchorMax = new Vector2(f, am.y);
                // The fill image is disabled at zero, so a dead target shows no sliver of bar.
                if (targetFill != null) targetFill.enabled = f > 0f;
            }
            if (targetPct != null)
            {
                // p is in tenths of a percent, with -1 meaning hidden. Example: hp 1234 of 5000
                // gives 246, shown as "24.6%". A living target is clamped to at least 1 ("0.1%"),
                // and anything short of full to at most 999 ("99.9%"). The long multiply keeps
                // large hp values from overflowing int.
                int p = !showPercent || maxHp <= 0 ? -1 : hp >= maxHp ? 1000 : hp <= 0 ? 0 :
                    Mathf.Clamp((int)((long)hp * 1000L / maxHp), 1, 999);
                // targetPctShown caches the last value, so the text string is rebuilt only when
                // the shown tenth changes.
                if (p != targetPctShown)
                {
                    targetPctShown = p;
                    targetPct.enabled = p >= 0;
                    if (p >= 0) targetPct.text = p == 1000 ? "100%" : (p / 10) + "." + (p % 10) + "%";
                }
            }
        }
        /// <summary>
        /// A null name takes the hide branch of SetTarget.
        /// </summary>
        public void ClearTarget() { SetTarget(null, 0, 0); }

        /// <summary>
        /// The unscaled-time deadline until which a probe-shown target is meant to stay on the bar.
        /// It is exposed for other code to compare against Time.unscaledTime.
        /// </summary>
        public static float ProbeTargetHoldUntil { get; private set; }
        public void ProbeShowTarget(string name, int hp, int maxHp, float seconds)
        {
            // Negative durations clamp to 0, so the hold ends at the current time.
            ProbeTargetHoldUntil = Time.unscaledTime + Mathf.Max(0f, seconds);
            SetTarget(name, hp, maxHp);
        }

        /// <summary>
        /// A top-centred bar with a glass pill holding the name on the left, the percent on the
        /// right and a thin health track along the bottom. It starts hidden, and the percent text
        /// starts disabled until SetTarget provides a value.
        /// </summary>
        private void BuildTargetBar(RectTransform root)
        {
            var size = Layout.TargetSize;
            targetBar = Node(root, "TargetBar", new Vector2(0.5f, 1f), Layout.TargetPos, size);
            var glass = Node(targetBar, "Glass", TopCentre, Vector2.zero, new Vector2(size.x, 48f));
            RanGlass.Panel(glass.gameObject, Px(10f), RanGlass.Pill);
            targetName = Label(glass, string.Empty, 17, TextAnchor.MiddleLeft, RanGlass.Ink,
                new Vector2(14f, -6f), new Vector2(size.x - 108f, 24f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            RanGlass.Shade(targetName);
            targetPct = Label(glass, string.Empty, 14, TextAnchor.MiddleRight, RanGlass.Muted,
                new Vector2(-14f, -6f), new Vector2(80f, 24f), new Vector2(1f, 1f), new Vector2(1f, 1f));
            RanGlass.Shade(targetPct);
            targetPct.enabled = false;
            var track = RanGlass.ThinBar(glass, "Track", RanGlass.Hp, out targetFill);
            // The track's parent slot is re-anchored to stretch across the bottom of the glass. It
            // is inset 14 px at the sides and sits between 9 and 12 px from the bottom, all scaled
            // through Px.
            var slot = (RectTransform)track.parent;
            slot.anchorMin = new Vector2(0f, 0f);
            slot.anchorMax = new Vector2(1f, 0f);
            slot.pivot = new Vector2(0.5f, 0f);
            slot.offsetMin = new Vector2(Px(14f), Px(9f));
            slot.offsetMax = new Vector2(-Px(14f), Px(12f));
            targetFillRect = track;
            targetFill.type = Image.Type.Simple; // horizontal anchor fill
            targetBar.gameObject.SetActive(false);
        }

        /// <summary>
        /// The vehicle and PK events are static, so without unsubscribing they would keep calling
        /// into this destroyed HUD.
        /// </summary>
        private void OnDestroy()
        {
            RanVehicleClient.Changed -= RefreshVehicleButton;
            RanPvpClient.PkModeChanged -= PaintPk;
            UnhookPortrait();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The button is shown only while a vehicle is owned. Its label switches between two
        /// captions depending on whether the player is currently riding.
        /// </summary>
        private void RefreshVehicleButton()
        {
            if (vehicleButton == null) return;
            bool has = RanVehicleClient.HasVehicle;
            vehicleButton.gameObject.SetActive(has);
            if (vehicleButton.Label != null)
                vehicleButton.Label.text = RanVehicleClient.IsRiding ? Tr.T("ลง") : Tr.T("ขี่");
        }

        // RAN 格式 "300/530".
        private static string OverMax(int current, int max) { return $"{current}/{max}"; }

        public void SetHp(int current, int max) { hpBar?.Set(current, max, OverMax(current, max)); }
        public void SetCp(int current, int max) { }
        public void SetMp(int current, int max) { mpBar?.Set(current, max, OverMax(current, max)); }
        public void SetSp(int current, int max) { spBar?.Set(current, max, OverMax(current, max)); }
        /// <summary>
        /// The bar gets the raw fraction against a max of 1, while the label is clamped and
        /// formatted to two decimals. For example, 0.5 shows "50.00%" and 1.3 shows "100.00%".
        /// </summary>
        public void SetExp(float fraction)
        {
            expBar?.Set(fraction, 1f, $"{Mathf.Clamp01(fraction) * 100f:0.00}%");
        }
        /// <summary>
        /// The level is stored and then drawn through RefreshIdentityLine rather than written to a
        /// text directly.
        /// </summary>
        public void SetLevel(int level) { shownLevel = level; RefreshIdentityLine(); }
        public void SetPing(int milliseconds)
        {
            if (pingText == null) return;
            pingText.text = $"{milliseconds}ms";
            // The threshold is inclusive: 150 ms uses the good colour and 151 ms the bad one.
            pingText.color = milliseconds <= 150 ? Palette.PingGood : Palette.PingBad;
        }
        public void SetFps(int fps)
        {
            AutoFps = false; // an explicit caller hands the readout back
            if (fpsText != null) fpsText.text = $"{fps}FPS";
        }
        public void SetClock(string text)
        {
            // A caller that drives the clock turns auto-update off: SetClock is the override.
            AutoClock = false;
            if (clockText != null) clockText.text = text;
        }
        // Live character position, the top-right readout.
        public void SetCoords(int x, int y)
        {
            // Formatted as "x / y", e.g. (120, 45) gives "120 / 45".
            if (coordText != null) coordText.text = $"{x} / {y}";
        }
        // Local player's equipped-weapon ammo; hidden while the text is empty.
        public void SetAmmo(string text)
        {
            if (ammoText == null) return;
            // Null is stored as an empty string, and both null and empty hide the whole ammo
            // object.
            ammoText.text = text ?? string.Empty;
            ammoText.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }
        /// <summary>
        /// The colour is set after the text, so it applies even when the text just hid the ammo
        /// readout.
        /// </summary>
        public void SetAmmo(string text, Color color) { SetAmmo(text); if (ammoText != null) ammoText.color = color; }

        // Bonus-time charge/buster gauge: 0..1 fill of the meter plus its label, and a
        // visibility toggle for the whole row.
        public void SetBonusGauge(float fraction)
        {
            // Values outside 0..1 are clamped before reaching fillAmount.
            if (bonusFill != null) bonusFill.fillAmount = Mathf.Clamp01(fraction);
        }
        public void SetBonusLabel(string richText)
        {
            if (bonusLabel != null) bonusLabel.text = richText;
        }
        public void SetBonusVisible(bool on)
        {
            // SetActive is called only when the requested state differs from the current one.
            if (bonusRoot != null && bonusRoot.activeSelf != on) bonusRoot.SetActive(on);
        }

        // Charge -> buster swaps the fill sprite; without a sprite for the phase the fill
        // recolours instead.
        public void SetBonusPhase(bool buster)
        {
            if (bonusFill == null) return;
            var sp = buster ? bonusFillBuster : bonusFillCharge;
            // When a sprite exists for the phase, the colour is left untouched. Any earlier
            // recolour keeps tinting the new sprite, since an Image multiplies its sprite by its
            // colour.
            if (sp != null)
            {
                bonusFill.sprite = sp;
                return;
            }
            bonusFill.color = buster ? new Color(0.88f, 0.47f, 0.40f, 0.95f)
                : new Color(0.58f, 0.80f, 0.52f, 0.95f);
        }
    }
}
