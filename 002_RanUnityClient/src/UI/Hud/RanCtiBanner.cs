/*
 * Builds and drives a single HUD strip for the country battle. It is fed by `RanCtiClient` events
 * and by per-frame polling. `Ensure` creates one instance. `Build` lays out the score line, clock,
 * machine-owner line, arrow, certify button and leave button, subscribes to `Changed` and
 * `Resulted`, and leaves the strip hidden. `Redraw`, run on `Changed`, shows or hides the strip
 * from `InBattle` and rewrites the score and owner text. `Update` ticks `RanCtiClient` every
 * frame, then refreshes the clock, certify button and arrow from the object tagged Player.
 * `OnDestroy` unsubscribes and frees the singleton slot.
 */
using System.Diagnostics.CodeAnalysis;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// Country dominance on the touch client: a top score strip (leader and own score against the target, match
    /// clock), the certifying machine's owner with a contextual action button, a leave button, and an aim arrow
    /// toward the objective (the certifying machine while another country holds it, the nearest live accelerator
    /// once your country owns it).
    /// </summary>
    public sealed class RanCtiBanner : MonoBehaviour
    {
        /// <summary>
        /// Singleton slot. `OnDestroy` clears it only when the destroyed object is this instance,
        /// so a later `Ensure` can build a fresh banner.
        /// </summary>
        static RanCtiBanner instance;

        /// <summary>
        /// Creates the banner once under the given canvas; further calls do nothing while it exists.
        /// </summary>
        public static void Ensure(Transform canvas)
        {
            // A null canvas returns without creating anything, so a later call that passes a
            // canvas can still build the banner.
            if (instance != null || canvas == null) return;

            GameObject go = new GameObject("CtiBanner");
            go.transform.SetParent(canvas, false);
            instance = go.AddComponent<RanCtiBanner>();
            instance.Build(canvas);
        }

        GameObject root;
        Text scoreLine, clock, machineLine;
        RectTransform arrow;
        GameObject certifyGo;
        Text certifyLabel;
        Font font;
        float scale = 1f;
        int nearbyIndex = -1;

        void Build(Transform canvas)
        {
            RectTransform canvasRect = canvas as RectTransform;
            // The canvas width falls back to 1920 when the canvas is not a `RectTransform`. The
            // scale derived from it multiplies every offset, size and font size below.
            scale = RanUiScale.HudScale(canvasRect != null ? canvasRect.rect.width : 1920f);
            font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            root = new GameObject("Strip", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(transform, false);
            RectTransform bar = (RectTransform)root.transform;
            bar.anchorMin = bar.anchorMax = new Vector2(0.5f, 1f);
            bar.pivot = new Vector2(0.5f, 1f);
            // The strip hangs from the top centre of the canvas, 64 units down at scale 1, and
            // measures 430 by 58 before scaling.
            bar.anchoredPosition = new Vector2(0f, -64f) * scale;
            bar.sizeDelta = new Vector2(430f, 58f) * scale;
            root.GetComponent<Image>().color = new Color(0.05f, 0.06f, 0.08f, 0.86f);

            // Width stays unscaled because `Node` applies the scale itself. For example, the clock
            // starts at x 358 and is 64 wide, so it ends at 422, 8 units short of the strip's 430
            // edge.
            float width = 430f;
            RectTransform scoreRect = Node(bar, "Score", new Vector2(8f, -4f), new Vector2(width - 80f, 20f));
            scoreLine = Label(scoreRect, string.Empty, 15, TextAnchor.MiddleLeft, new Color(1f, 0.85f, 0.4f));

            RectTransform timeRect = Node(bar, "Clock", new Vector2(width - 72f, -4f), new Vector2(64f, 20f));
            clock = Label(timeRect, "50:00", 16, TextAnchor.MiddleRight, Color.white);

            // The machine line is 150 units narrower than the strip; the score line is 80 units
            // narrower, leaving room for the clock.
            RectTransform lineRect = Node(bar, "Machine", new Vector2(8f, -26f), new Vector2(width - 150f, 18f));
            machineLine = Label(lineRect, string.Empty, 13, TextAnchor.MiddleLeft, new Color(0.85f, 0.88f, 0.95f));

            GameObject arrowGo = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
            arrowGo.transform.SetParent(bar, false);
            arrow = (RectTransform)arrowGo.transform;
            arrow.anchorMin = arrow.anchorMax = new Vector2(0.5f, 0f);
            arrow.pivot = new Vector2(0.5f, 0.5f);
            // The arrow is anchored to the strip's bottom centre and centred 18 units below it.
            // Being 28 tall, it spans roughly 4 to 32 units under the strip.
            arrow.anchoredPosition = new Vector2(0f, -18f * scale);
            arrow.sizeDelta = new Vector2(28f, 28f) * scale;
            Image needle = arrowGo.GetComponent<Image>();
            needle.sprite = RanHudSkin.Arrow;
            needle.color = new Color(1f, 0.85f, 0.3f, 0.95f);
            // The arrow ignores raycasts so it never takes touches.
            needle.raycastTarget = false;

            // The actionable control: only appears when within range of a machine worth acting on, so the banner
            // stays a status read by default rather than a permanent button.
            certifyGo = new GameObject("Certify", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            certifyGo.transform.SetParent(bar, false);
            RectTransform btnRect = (RectTransform)certifyGo.transform;
            btnRect.anchorMin = btnRect.anchorMax = new Vector2(0.5f, 0f);
            btnRect.pivot = new Vector2(0.5f, 1f);
            // The button's top edge sits 40 units below the strip, under the arrow's lowest point.
            btnRect.anchoredPosition = new Vector2(0f, -40f * scale);
            btnRect.sizeDelta = new Vector2(150f, 40f) * scale;
            Image btnImage = certifyGo.GetComponent<Image>();
            btnImage.sprite = RanHudSkin.RectButton;
            btnImage.type = Image.Type.Sliced;
            // An inverse-scale multiplier makes the sliced borders grow with the scaled button; at
            // scale 2 the multiplier is 0.5. `Max` keeps a zero scale from dividing by zero.
            btnImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            btnImage.color = new Color(0.16f, 0.45f, 0.2f, 0.95f);
            certifyLabel = Label(btnRect, Tr.T("ยึด!"), 16, TextAnchor.MiddleCenter, Color.white);
            RanHudButton hud = certifyGo.GetComponent<RanHudButton>();
            hud.Id = "cti_certify";
            hud.Init(btnImage, null, certifyLabel);
            hud.Pressed += OnCertifyPressed;
            // The certify button starts hidden; `Update` shows it when an objective is near or a
            // channel is running.
            certifyGo.SetActive(false);

            GameObject leaveBtn = new GameObject("Leave", typeof(RectTransform), typeof(Image), typeof(RanHudButton));
            leaveBtn.transform.SetParent(bar, false);
            RectTransform leaveRect = (RectTransform)leaveBtn.transform;
            leaveRect.anchorMin = leaveRect.anchorMax = new Vector2(1f, 1f);
            // The leave button is anchored to the strip's top-right corner with a left pivot, so
            // it sits just outside the strip's right edge with a 6-unit gap.
            leaveRect.pivot = new Vector2(0f, 1f);
            leaveRect.anchoredPosition = new Vector2(6f * scale, 0f);
            leaveRect.sizeDelta = new Vector2(56f, 30f) * scale;
            Image leaveImage = leaveBtn.GetComponent<Image>();
            leaveImage.sprite = RanHudSkin.RectButton;
            leaveImage.type = Image.Type.Sliced;
            leaveImage.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            leaveImage.color = new Color(0.55f, 0.16f, 0.14f, 0.95f);
            Text leaveLabel = Label(leaveRect, Tr.T("ออก"), 14, TextAnchor.MiddleCenter, Color.white);
            RanHudButton leaveHud = leaveBtn.GetComponent<RanHudButton>();
            leaveHud.Id = "cti_leave";
            leaveHud.Init(leaveImage, null, leaveLabel);
            // `RequestExit` is handed to `RanEventWindow.AskLeaveWar` rather than called directly.
            leaveHud.Pressed += () => RanEventWindow.AskLeaveWar(Tr.T("ยึดเกาะ"), RanCtiClient.RequestExit);

            // These handlers are removed in `OnDestroy`. The strip stays hidden until a `Changed`
            // event arrives with `InBattle` true.
            RanCtiClient.Changed += Redraw;
            RanCtiClient.Resulted += OnResult;
            root.SetActive(false);
        }

        void OnDestroy()
        {
            RanCtiClient.Changed -= Redraw;
            RanCtiClient.Resulted -= OnResult;
            if (instance == this) instance = null;
        }

        void OnCertifyPressed()
        {
            // `nearbyIndex` is refreshed only while the strip is visible and a Player exists.
            // Pressing is ignored with no objective in range or while a channel is already
            // running.
            if (nearbyIndex < 0 || RanCtiClient.Channelling) return;
            RanCtiClient.RequestCertify(nearbyIndex);
        }

        void Update()
        {
            // `Tick` runs before the visibility check, so client timers advance every frame while
            // the banner exists, even with the strip hidden.
            RanCtiClient.Tick(Time.deltaTime);
            if (root == null || !root.activeSelf) return;

            // Seconds round up, so the clock shows 0:00 only once time has fully run out. For
            // example, 61.2 becomes 62 and shows "1:02".
            int left = Mathf.CeilToInt(RanCtiClient.SecondsLeft);
            clock.text = $"{left / 60}:{left % 60:00}";

            // With no object tagged Player, the button, its label and the arrow keep whatever
            // state they last had.
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (player != null)
            {
                nearbyIndex = RanCtiClient.NearbyObjective(player.transform.position);
                // The button stays visible while channelling even after the player leaves range,
                // so the countdown remains readable.
                bool show = nearbyIndex >= 0 || RanCtiClient.Channelling;
                if (certifyGo.activeSelf != show) certifyGo.SetActive(show);
                // Label priority: the channel countdown comes first, then index 0 gets one label
                // and any other index gets the other.
                certifyLabel.text = RanCtiClient.Channelling
                    ? Tr.F("กำลังยึด... {0}", Mathf.CeilToInt(RanCtiClient.ChannelSecondsLeft))
                    : nearbyIndex == 0 ? Tr.T("ยึดเครื่องยืนยัน!") : Tr.T("ทำลายเครื่องเร่ง!");

                AimArrow(player.transform.position);
            }
        }

        void Redraw()
        {
            if (root == null) return;
            bool active = RanCtiClient.InBattle;
            root.SetActive(active);
            if (!active) return;

            string mine = string.Empty, leader = string.Empty;
            // The leader is simply the first row of `Countries`, so the order of that list decides
            // who is shown as leading. `mine` is the row whose `Id` equals `MyCountry`.
            foreach (RanCtiClient.CountryRow c in RanCtiClient.Countries)
            {
                if (leader.Length == 0) leader = $"{c.Name} {c.Points}";
                if (c.Id == RanCtiClient.MyCountry) mine = $"{c.Name} {c.Points}";
            }
            // There are three cases. With no rows, only the target is shown. When the own row is
            // missing or formats identically to the leader, only the leader and target are shown.
            // Otherwise the leader, own score and target are all shown.
            scoreLine.text = leader.Length == 0
                ? Tr.F("เป้าหมาย {0} คะแนน", RanCtiClient.TargetPoint)
                : (mine.Length == 0 || mine == leader)
                    ? Tr.F("นำ: {0} / {1}", leader, RanCtiClient.TargetPoint)
                    : Tr.F("นำ: {0} - เรา: {1} / {2}", leader, mine, RanCtiClient.TargetPoint);

            RanCtiClient.MachineState machine = RanCtiClient.Machine;
            // The owner text stays at the neutral label when no country row matches the machine's
            // owner id.
            string owner = Tr.T("เป็นกลาง");
            foreach (RanCtiClient.CountryRow c in RanCtiClient.Countries)
            {
                if (c.Id == machine.OwnerCountry)
                {
                    owner = c.Name;
                    break;
                }
            }
            // Owner id 0 is treated as neutral. Because `+` binds tighter than `?:`, the x2 and
            // lock suffixes are appended only in the owned branch.
            machineLine.text = machine.OwnerCountry == 0
                ? Tr.T("เครื่องยืนยัน: เป็นกลาง - ยึดเลย!")
                : Tr.F("เครื่องยืนยัน: {0}", owner)
                  + (machine.AddPoint ? " (x2)" : string.Empty)
                  + (machine.Locked ? Tr.T(" [ล็อก]") : string.Empty);
        }

        /// <summary>
        /// Points the arrow at the certifying machine while another country holds it, or at the nearest live
        /// accelerator once your country owns it. The angle is taken from the player in world space and made
        /// relative to the main camera's yaw; with no live accelerator left the arrow is hidden.
        /// </summary>
        void AimArrow(Vector3 player)
        {
            // The target defaults to the certifying machine. It is replaced only when this country
            // owns the machine.
            float tx = RanCtiClient.Machine.X, tz = RanCtiClient.Machine.Z;
            bool ahead = RanCtiClient.Machine.OwnerCountry == RanCtiClient.MyCountry;
            if (ahead)
            {
                float best = float.MaxValue;
                bool found = false;
                foreach (RanCtiClient.AcceleratorState accel in RanCtiClient.Accelerators)
                {
                    if (!accel.Active) continue;
                    // Squared distance on the XZ plane is enough for picking the nearest target
                    // and skips the square root.
                    float dist = (accel.X - player.x) * (accel.X - player.x) + (accel.Z - player.z) * (accel.Z - player.z);
                    if (dist < best) { best = dist; tx = accel.X; tz = accel.Z; found = true; }
                }
                // The arrow is hidden when no accelerator is active. The next call that finds a
                // target turns it back on.
                if (!found)
                {
                    arrow.gameObject.SetActive(false);
                    return;
                }
            }
            arrow.gameObject.SetActive(true);

            // `Atan2(dx, dz)` gives a heading measured from +Z toward +X, so a target due +X gives
            // 90. Subtracting the camera yaw makes it view-relative, and the sign is flipped
            // because UI Z rotation runs counterclockwise. With a target at 90 and yaw 90, the
            // rotation is 0.
            float headingToTarget = Mathf.Atan2(tx - player.x, tz - player.z) * Mathf.Rad2Deg;
            // Without a main camera, yaw is 0 and the arrow points relative to world axes.
            float yaw = Camera.main != null ? Camera.main.transform.eulerAngles.y : 0f;
            arrow.localEulerAngles = new Vector3(0f, 0f, -(headingToTarget - yaw));
        }

        /// <summary>
        /// Shows one notice chosen by `hasWinner`, then adds one chat line per result row, in the
        /// order the list gives.
        /// </summary>
        void OnResult(bool hasWinner, string winnerName, System.Collections.Generic.List<RanCtiClient.ResultRow> rows)
        {
            RanHudMobile.Instance?.ShowNotice(hasWinner
                ? Tr.F("[{0}] ยึดเกาะสำเร็จ!", winnerName)
                : Tr.T("สงครามชิงเกาะจบลงโดยไม่มีผู้ชนะ"));
            foreach (RanCtiClient.ResultRow row in rows)
                RanHudMobile.Instance?.AddChatLine(Tr.F("[ชิงเกาะ] อันดับ {0}: {1} - {2} คะแนน (ยึดเครื่อง {3} ครั้ง)", row.Rank, row.Name, row.Points, row.Machines));
        }

        /// <summary>
        /// Makes a child anchored and pivoted at the parent's top-left. `pos` and `size` are given
        /// unscaled and multiplied by `scale` here, so a negative y moves downward.
        /// </summary>
        RectTransform Node(RectTransform parent, string name, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = pos * scale;
            rect.sizeDelta = size * scale;
            return rect;
        }

        /// <summary>
        /// Uses the `font` field, so `Build` must set it before the first `Label` call. Font size
        /// is scaled with a floor of 8; size 13 at scale 0.4 gives 5, which is raised to 8.
        /// </summary>
        Text Label(RectTransform parent, string content, int size, TextAnchor align, Color colour)
        {
            GameObject go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Text text = go.GetComponent<Text>();
            text.font = font;
            text.text = content;
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * scale));
            text.alignment = align;
            text.color = colour;
            text.raycastTarget = false;
            // The shadow offset is a fixed 1.2 units and is not multiplied by `scale`.
            Shadow shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1.2f, -1.2f);
            return text;
        }
    }
}
