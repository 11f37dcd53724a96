/*
 * Builds and drives a score strip for a capture-the-flag battle on a UI canvas. Ensure creates one
 * instance, and Build lays out the whole hierarchy in layout units multiplied by a HUD scale,
 * subscribes to RanCtfClient's Changed and Resulted events, applies the saved fold state and hides
 * the strip. Redraw shows the strip only while RanCtfClient reports a battle, then fills in the
 * scores, phase line, own-side highlight and flag dot colours. Each frame, Update advances
 * RanCtfClient and, while the strip is visible, refreshes the clock and turns the locator arrow
 * relative to the camera. OnResult posts the verdict and one chat line per player through
 * RanHudMobile.
 */
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Ctf score strip, top centre, shown while a Ctf battle is running.
    /// Red core | clock | blue core, with the phase line underneath.
    ///
    /// The two flags render as little dots beside each core - green at home, gold
    /// when dropped, red when taken. A locator arrow under the strip points at the
    /// flag to go for.
    ///
    /// The award list rides on the one chat log: RanHudMobile exposes AddChatLine for
    /// a caller that holds no ChatOverlayPopup.
    ///
    /// Built once and hidden until a battle exists. Redraws off RanCtfClient.Changed,
    /// so the strip follows every scoring tick without this class polling.
    /// </summary>
    public sealed class RanCtfBanner : MonoBehaviour
    {
        /// <summary>
        /// The single live banner; Ensure checks it so repeated calls build nothing new, and
        /// OnDestroy clears it so a later Ensure can rebuild.
        /// </summary>
        static RanCtfBanner instance;

        GameObject root;
        Text redScore, blueScore, clock, phaseText;
        Image redDot, blueDot, redRing, blueRing;
        RectTransform arrow;
        Font font;

        const float BarH = 30f;
        const float Inset = 3f;
        const float FoldSize = 26f;
        const float ClockW = 64f;
        /// <summary>
        /// Key under which RanOverlayChrome keeps this strip's fold state; the drag handle is given
        /// the same key.
        /// </summary>
        const string DragKey = "ctfbanner";
        RectTransform body;
        Text foldLabel;
        /// <summary>
        /// Kept from Build so ApplyFold can recompute the frame height without reading the layout
        /// again.
        /// </summary>
        float bodyH, frameW;
        /// <summary>
        /// Multiplier applied to every unscaled layout number; Plate, Node, Label and Dot read it,
        /// so Build sets it before creating any child.
        /// </summary>
        float scale = 1f;

        static readonly Color RedInk = new Color(1.0f, 0.42f, 0.38f);
        static readonly Color BlueInk = new Color(0.45f, 0.66f, 1.0f);
        static readonly Color HomeDot = new Color(0.35f, 0.9f, 0.4f);
        static readonly Color DropDot = new Color(1.0f, 0.85f, 0.3f);
        static readonly Color TakenDot = new Color(1.0f, 0.35f, 0.3f);

        public static void Ensure(Transform canvas)
        {
            // Either an existing banner or a null canvas makes the call a no-op.
            if (instance != null || canvas == null)
            {
                return;
            }

            GameObject go = new GameObject("CtfBanner");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanCtfBanner>();
            instance.Build(canvas);
        }

        void Build(Transform canvas)
        {
            RectTransform canvasRect = canvas as RectTransform;
            // Falls back to a 1920-wide reference when the canvas has no RectTransform.
            scale = RanUiScale.HudScale(canvasRect != null ? canvasRect.rect.width : 1920f);
            // Label reads this cached font, so it must be set before the first Label call.
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            var pos = RanHudLayout.Pos("ctfBanner");
            var size = RanHudLayout.Size("ctfBanner");
            // The layout size describes the body only; the frame adds a fixed 30-unit title bar
            // and a 3-unit inset on each side, so a 400x60 body gives a 406x93 frame before
            // scaling.
            float barW = size.x, barH = size.y;
            bodyH = barH;
            frameW = barW + Inset * 2f;

            root = new GameObject("Strip", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            var rt = (RectTransform)root.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            // A top pivot on a top-centre anchor keeps the strip hanging from the top edge, so
            // folding shrinks it upward.
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = pos * scale;
            rt.sizeDelta = new Vector2(frameW, BarH + bodyH + Inset) * scale;

            var frame = root.GetComponent<Image>();
            RanOverlayChrome.SkinFrame(frame, scale, 0.88f);
            frame.raycastTarget = true; // swallow taps so they never reach the viewport

            RanOverlayChrome.TitleBar(rt, BarH * scale);
            // TitleIndent works in scaled pixels; dividing by scale gives layout units, because
            // Node multiplies by scale again.
            float indent = RanOverlayChrome.TitleIndent(BarH * scale) / scale;
            // The clock ends just left of the fold button: frame width minus two 4-unit gaps, the
            // 26-unit button and the 64-unit clock, so a 406-wide frame puts it at 308.
            float timeLeft = frameW - 4f - FoldSize - 4f - ClockW;
            Label(Node(rt, "Title", new Vector2(indent, -5f), new Vector2(timeLeft - indent, 20f)),
                Tr.T("ชิงธง"), 15, TextAnchor.MiddleLeft, new Color(1f, 0.85f, 0.4f));
            clock = Label(Node(rt, "Clock", new Vector2(timeLeft, -5f), new Vector2(ClockW, 20f)),
                "20:00", 16, TextAnchor.MiddleRight, Color.white);
            RanOverlayChrome.Handle(rt, BarH * scale, 34f * scale, DragKey);
            foldLabel = RanOverlayChrome.FoldButton(rt, BarH * scale, FoldSize * scale, font,
                () =>
                {
                    // Flips the stored fold state first, so ApplyFold reads the new value.
                    RanOverlayChrome.SetFolded(DragKey, !RanOverlayChrome.GetFolded(DragKey));
                    ApplyFold();
                });

            // The body rows sit under the tab rather than across the title bar.
            body = Node(rt, "Body", new Vector2(Inset, -BarH), new Vector2(barW, bodyH));

            // A coloured ring behind each core, whose colour is the side we are on -
            // bright if it is ours. Slightly inset so the ring shows at the edges.
            float coreW = barW * 0.28f;
            // Each plate is 28% of the body width (112 on a 400-wide body), placed 8 units from
            // its side with 6 units of margin above and below.
            redRing = Plate(body, "RedPlate", new Vector2(8f, -6f), new Vector2(coreW, barH - 12f),
                new Color(0.45f, 0.10f, 0.10f, 0.9f));
            redScore = Label(redRing.rectTransform, Tr.T("แดง 0"), 20, TextAnchor.MiddleCenter, RedInk);

            blueRing = Plate(body, "BluePlate", new Vector2(barW - 8f - coreW, -6f),
                new Vector2(coreW, barH - 12f), new Color(0.09f, 0.14f, 0.38f, 0.9f));
            blueScore = Label(blueRing.rectTransform, Tr.T("0 น้ำเงิน"), 20, TextAnchor.MiddleCenter, BlueInk);

            // The phase line, centred under the clock.
            var ph = Node(body, "Phase", new Vector2(barW * 0.5f - 110f, -(barH - 18f) * 0.5f),
                new Vector2(220f, 18f));
            phaseText = Label(ph, string.Empty, 13, TextAnchor.MiddleCenter,
                new Color(0.85f, 0.88f, 0.95f));

            // The two flag dots, one tucked against the inner face of each core.
            redDot = Dot(body, "RedDot", new Vector2(10f + coreW + 6f, -14f));
            // The dot is 12 wide, so its right edge sits 6 units left of the blue plate, which
            // starts at barW - 8 - coreW.
            blueDot = Dot(body, "BlueDot", new Vector2(barW - 8f - coreW - 18f, -14f));

            // The locator arrow, a child of the whole frame so it can sit above it.
            var ag = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
            ag.transform.SetParent(rt, false);
            arrow = (RectTransform)ag.transform;
            // Anchored to the frame's bottom centre and placed 20 units below it, so the arrow
            // follows the bottom edge as folding resizes the frame.
            arrow.anchorMin = arrow.anchorMax = new Vector2(0.5f, 0f);
            arrow.pivot = new Vector2(0.5f, 0.5f);
            arrow.anchoredPosition = new Vector2(0f, -20f * scale);
            arrow.sizeDelta = new Vector2(BarH, BarH) * scale;
            var ai = ag.GetComponent<Image>();
            ai.sprite = RanHudSkin.Arrow;
            ai.color = new Color(1f, 0.85f, 0.3f, 0.95f);
            ai.raycastTarget = false;

            // Leave-battle, floated just off the strip's right edge.
            var lg = new GameObject("Leave", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            lg.transform.SetParent(rt, false);
            var lr = (RectTransform)lg.transform;
            // The top-right anchor with a left pivot places the button outside the frame's right
            // edge, 6 units away.
            lr.anchorMin = lr.anchorMax = new Vector2(1f, 1f);
            lr.pivot = new Vector2(0f, 1f);
            lr.anchoredPosition = new Vector2(6f * scale, 0f);
            lr.sizeDelta = new Vector2(56f, BarH) * scale;
            var li = lg.GetComponent<Image>();
            li.sprite = RanHudSkin.RectButton;
            li.type = Image.Type.Sliced;
            // The divisor is clamped to at least 0.01 to avoid dividing by zero; at scale 2 the
            // multiplier is 0.5, which draws the sliced borders twice as thick so they grow with
            // the strip.
            li.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            li.color = new Color(0.55f, 0.16f, 0.14f, 0.95f);
            var leaveLabel = Label(lr, Tr.T("ออก"), 14, TextAnchor.MiddleCenter, Color.white);
            var leave = lg.GetComponent<RanHudButton>();
            leave.Id = "ctf_leave";
            leave.Init(li, null, leaveLabel);
            // Leaving goes through RanEventWindow.AskLeaveWar, which is handed
            // RanCtfClient.RequestExit instead of the button calling it directly.
            leave.Pressed += () =>
                RanEventWindow.AskLeaveWar(Tr.T("\u0e0a\u0e34\u0e07\u0e18\u0e07\u0e23\u0e30\u0e2b\u0e27\u0e48\u0e32\u0e07\u0e2a\u0e33\u0e19\u0e31\u0e01"),
                    RanUnityClient.World.RanCtfClient.RequestExit);

            // These static events hold a reference to this component until OnDestroy removes the
            // handlers.
            RanCtfClient.Changed += Redraw;
            RanCtfClient.Resulted += OnResult;
            ApplyFold();
            // Starts hidden; only Redraw turns the strip on.
            root.SetActive(false);
        }

        /// <summary>
        /// Shows or hides the body rows for the saved fold state and resizes the
        /// frame to match.
        /// </summary>
        void ApplyFold()
        {
            // Guards calls made before Build has created the frame and body.
            if (root == null || body == null)
            {
                return;
            }

            bool folded = RanOverlayChrome.GetFolded(DragKey);
            body.gameObject.SetActive(!folded);
            if (foldLabel != null)
            {
                foldLabel.text = folded ? "+" : "\u2212";
            }
            var rt = (RectTransform)root.transform;
            // Folded keeps only the 30-unit title bar; unfolded adds bodyH plus the 3-unit inset,
            // e.g. 93 units for a 60-high body.
            rt.sizeDelta = new Vector2(frameW, folded ? BarH : BarH + bodyH + Inset) * scale;
        }

        void OnDestroy()
        {
            RanCtfClient.Changed -= Redraw;
            RanCtfClient.Resulted -= OnResult;
            // Clears the static reference only if it still points at this banner.
            if (instance == this)
            {
                instance = null;
            }
        }

        void Update()
        {
            // Runs before the visibility check, so RanCtfClient advances even while the strip is
            // hidden.
            RanCtfClient.Tick(Time.deltaTime);
            if (root == null || !root.activeSelf)
            {
                return;
            }

            // Rounds up, so 125.3 seconds reads as 126 and shows "2:06"; the clock reads 0:00 only
            // once no time is left.
            int secs = Mathf.CeilToInt(RanCtfClient.SecondsLeft);
            clock.text = string.Format("{0}:{1:00}", secs / 60, secs % 60);
            AimArrow();
        }

        void Redraw()
        {
            if (root == null)
            {
                return;
            }

            // Shown only while a battle exists.
            bool inBattle = RanCtfClient.InBattle;
            // This is the only place the strip becomes visible; leaving a battle hides it on the
            // next Changed event.
            root.SetActive(inBattle);
            if (!inBattle)
            {
                return;
            }

            redScore.text = Tr.F("แดง {0}", RanCtfClient.RedScore);
            blueScore.text = Tr.F("{0} น้ำเงิน", RanCtfClient.BlueScore);
            string can;
            // Phase 0 is preparation and 1 shows the target score; any other value, negative ones
            // included, shows the end text.
            switch (RanCtfClient.Phase)
            {
                case 0: can = Tr.T("เตรียมตัว..."); break;
                case 1: can = Tr.F("ชิงธงให้ครบ {0} คะแนน", RanCtfClient.WinPoint); break;
                default: can = Tr.T("จบการแข่งขัน"); break;
            }
            phaseText.text = can;

            // Any team other than 0 is treated as the blue side for the plate highlight.
            bool mineRed = RanCtfClient.MyTeam == 0;
            // Our own side's plate is drawn brighter and fully opaque.
            redRing.color = mineRed ? new Color(0.62f, 0.14f, 0.12f, 1f) : new Color(0.45f, 0.1f, 0.1f, 0.85f);
            blueRing.color = !mineRed ? new Color(0.13f, 0.22f, 0.55f, 1f) : new Color(0.09f, 0.14f, 0.38f, 0.85f);

            redDot.color = DotColor(RanCtfClient.RedFlag.State);
            blueDot.color = DotColor(RanCtfClient.BlueFlag.State);
        }

        /// <summary>
        /// Home is green and Dropped is gold; Carried and any other state fall through to red.
        /// </summary>
        static Color DotColor(RanCtfClient.FlagState st)
        {
            switch (st)
            {
                case RanCtfClient.FlagState.Home: return HomeDot;
                case RanCtfClient.FlagState.Dropped: return DropDot;
                default: return TakenDot;
            }
        }

        // The locator: our own flag once the enemy flag is carried, otherwise the
        // enemy flag. Rotated against the camera's yaw so it keeps pointing the right
        // way as the camera turns, rather than being a fixed compass on screen.
        void AimArrow()
        {
            // Looked up by tag every frame; with no tagged player the arrow is hidden.
            var player = GameObject.FindGameObjectWithTag("Player");
            // Teams above 1 get no arrow, since only red and blue flags exist to point at.
            if (player == null || RanCtfClient.MyTeam > 1)
            {
                arrow.gameObject.SetActive(false);
                return;
            }
            arrow.gameObject.SetActive(true);

            bool mineRed = RanCtfClient.MyTeam == 0;
            var theirs = mineRed ? RanCtfClient.BlueFlag : RanCtfClient.RedFlag; // where we go
            var mine = mineRed ? RanCtfClient.RedFlag : RanCtfClient.BlueFlag;   // our own flag
            // The enemy flag is the target unless it is carried, in which case the arrow points
            // home to our own flag.
            var target = theirs.State == RanCtfClient.FlagState.Carried ? mine : theirs;
            Vector3 p = player.transform.position;
            // Atan2(dx, dz) gives a bearing measured clockwise from world +Z; a flag due east (dx
            // 10, dz 0) gives 90.
            float toWorld = Mathf.Atan2(target.X - p.x, target.Z - p.z) * Mathf.Rad2Deg;
            Camera cam = Camera.main;
            // With no main camera the yaw is taken as 0, so the arrow then shows the world bearing
            // directly.
            float camYaw = cam != null ? cam.transform.eulerAngles.y : 0f;
            // UI rotation about Z runs counter-clockwise, hence the negation; with a bearing of 90
            // and a camera yaw of 90 the arrow is left unrotated.
            arrow.localEulerAngles = new Vector3(0, 0, -(toWorld - camYaw));
        }

        void OnResult(byte winner, int red, int blue, System.Collections.Generic.List<RanCtfClient.ResultRow> rows)
        {
            // Winner 2 is a draw, 0 is red, and any other value is reported as a blue win.
            string verdict = winner == 2 ? Tr.T("เสมอ!")
                : winner == 0 ? Tr.T("ทีมแดงชนะ!") : Tr.T("ทีมน้ำเงินชนะ!");
            // Both calls are skipped when no RanHudMobile instance exists.
            RanHudMobile.Instance?.ShowNotice(string.Format("{0} ({1} - {2})", verdict, red, blue));
            // One chat line per result row; the medal suffix is added only when the count is above
            // zero.
            foreach (var r in rows)
            {
                RanHudMobile.Instance?.AddChatLine(
                    Tr.F("[ชิงธง] {0}: {1} คะแนน {2}/{3} K/D แต้ม {4}", r.Name, r.Score, r.Kill, r.Death, r.Contribute)
                    + (r.Medals > 0 ? Tr.F(" - เหรียญ x{0} (ส่งทางจดหมาย)", r.Medals) : string.Empty));
            }
        }

        /// <summary>
        /// Like Node but with a sliced, non-clickable image tinted to the given colour; Redraw
        /// recolours the two plates later.
        /// </summary>
        Image Plate(RectTransform parent, string name, Vector2 pos, Vector2 size, Color colour)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos * scale;
            rt.sizeDelta = size * scale;
            var img = go.GetComponent<Image>();
            img.sprite = RanHudSkin.RectButton;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            img.color = colour;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Creates a bare child anchored at its parent's top-left, with position and size given in
        /// layout units and multiplied by scale.
        /// </summary>
        RectTransform Node(RectTransform parent, string name, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos * scale;
            rt.sizeDelta = size * scale;
            return rt;
        }

        /// <summary>
        /// The text fills its parent completely, so its placement comes from the parent's rect and
        /// its alignment.
        /// </summary>
        Text Label(RectTransform parent, string content, int size, TextAnchor align, Color colour)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var t = go.GetComponent<Text>();
            t.font = font;
            t.text = content;
            // The size is clamped to at least 8 points; 14 at scale 0.5 gives 7, which is raised
            // to 8.
            t.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            t.alignment = align;
            t.color = colour;
            t.raycastTarget = false;
            var o = go.AddComponent<Shadow>();
            o.effectColor = new Color(0, 0, 0, 0.9f);
            o.effectDistance = new Vector2(1.2f, -1.2f);
            return t;
        }

        /// <summary>
        /// Creates a 12-unit round dot that starts in the home colour until the first Redraw sets
        /// the real flag state.
        /// </summary>
        Image Dot(RectTransform parent, string name, Vector2 pos)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos * scale;
            rt.sizeDelta = new Vector2(12f, 12f) * scale;
            var img = go.GetComponent<Image>();
            img.sprite = RanHudSkin.CircleMask;
            img.color = HomeDot;
            img.raycastTarget = false;
            return img;
        }
    }
}
