using RanUnityClient.World;

using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Modal wait panel shown while a friend-warp is pending: tells the player who they're heading to and
    /// when the warp fires, with a way to cancel. Closes itself when the pending move ends.
    /// Single instance; replaces itself when re-opened on another canvas.</summary>
    public sealed class RanFriendMoveWaitWindow : RanAtlasWindow
    {
        private static RanFriendMoveWaitWindow instance;
        private Text text;

        /// <summary>Show the wait panel for the currently-set pending move. Cheap to call again — it reuses the live window.</summary>
        public static void Open(Transform canvas)
        {
            if (canvas == null) return;
            // A live instance parented to another canvas is destroyed and rebuilt, so the panel
            // always ends up on the canvas passed in.
            if (instance != null && instance.transform.parent != canvas) { Destroy(instance.gameObject); instance = null; }
            if (instance == null) instance = Create<RanFriendMoveWaitWindow>(canvas);
            instance.Show();
            // Refresh the text at once; otherwise it stays blank until Update's next tenth frame.
            instance.Tick();
        }

        protected override string Title => Tr.T("วาร์ปหาเพื่อน");
        protected override Vector2 ClientSize => new Vector2(360f, 170f);
        protected override float HeightFraction => 0.36f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0, 0, 360, 170));
            var img = back.gameObject.AddComponent<Image>(); img.color = Ep1Theme.Deep; img.raycastTarget = false;
            RanPartyWindowParts.Outline(back, Ep1Theme.Raised);

            text = TextAt(Body, "Text", new Vector4(10, 8, 340, 90), string.Empty, TextAnchor.MiddleCenter, Ep1Theme.Light);
            text.fontSize = BodyFont;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;

            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc),
                Body, "Cancel", new Vector4(110, 110, 140, 50),
                RanPartyWindowParts.Cancel, new Color(0.85f, 0.85f, 0.85f),
                RanFriendClient.CancelMove);

            // Closing while a move is still pending (MoveWaitUntil > 0) cancels that move. Once
            // the wait has already ended, closing does nothing more.
            Closed += () => { if (RanFriendClient.MoveWaitUntil > 0f) RanFriendClient.CancelMove(); };
        }

        /// <summary>
        /// Subscribed only while enabled and undone in OnDisable, so a hidden or destroyed window
        /// never receives the event.
        /// </summary>
        private void OnEnable() => RanFriendClient.MoveWaitChanged += OnWaitChanged;
        private void OnDisable() => RanFriendClient.MoveWaitChanged -= OnWaitChanged;

        private void OnWaitChanged()
        {
            // The warp ended without us (fire or cancel-from-elsewhere) — close if still open.
            if (RanFriendClient.MoveWaitUntil <= 0f && IsOpen) Hide();
        }

        private void Update()
        {
            if (!IsOpen) return;
            // Countdown refresh every 10 frames.
            if (Time.frameCount % 10 == 0) Tick();
        }

        private void Tick()
        {
            if (text == null) return;
            // MoveWaitUntil is compared with Time.realtimeSinceStartup, so it must be set on that
            // same unscaled clock. Partial seconds round up: 2.1 s left shows 3. The Max keeps it
            // from going below 0 after the deadline.
            int secs = Mathf.Max(0, Mathf.CeilToInt(RanFriendClient.MoveWaitUntil - Time.realtimeSinceStartup));
            text.text = Tr.F("กำลังวาร์ปไปหา {0}\nอีก {1} วินาที", RanCharName.Display(RanFriendClient.MoveWaitName), secs);
        }
    }
}
