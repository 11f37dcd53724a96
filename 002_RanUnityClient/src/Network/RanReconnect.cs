/*
 * Recovers from a connection drop while the player is in the world. A single persistent component
 * waits, tears the world down, drives the login UI back to the same character and channel, and
 * repeats for up to five rounds before falling back to the login page. Begin snapshots the session
 * through RanSessionRestore, then Update steps a three-phase state machine on unscaled time while
 * Paint refreshes a modal overlay with Retry and Quit buttons. Success is found by polling
 * connection and world state each frame, and then the captured bot and stall state are handed to
 * RanSessionRestore.OnBackInWorld.
 */
using RanUnityClient.Boot;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RanUnityClient.Network
{
    public sealed class RanReconnect : MonoBehaviour
    {
        /// <summary>
        /// With these values the first attempt starts 10 s after the drop, each attempt gets 30 s
        /// and failed attempts wait 30 s, so five failed rounds end at 10 + 30 + 4 × (30 + 30) =
        /// 280 s, when LeaveToLogin runs.
        /// </summary>
        public const float FirstDelaySeconds = 10f;
        public const float LaterDelaySeconds = 30f;
        public const int MaxRounds = 5;
        public const float AttemptTimeoutSeconds = 30f;

        /// <summary>
        /// True only while Waiting or Attempting. The phase starts at Done, so a component that was
        /// never begun, or has finished, reads as inactive.
        /// </summary>
        public static bool Active => instance != null && instance.phase != Phase.Done;

        private enum Phase { Waiting, Attempting, Done }

        /// <summary>
        /// Created lazily by Begin or BuildSelfTestOverlay on a DontDestroyOnLoad object, so it
        /// outlives the world teardown it triggers.
        /// </summary>
        private static RanReconnect instance;

        private Phase phase = Phase.Done;
        private int round;
        private float nextAttemptAt;
        private float attemptStartedAt;
        private float attemptDeadline;
        /// <summary>
        /// Set once the old world is gone for this attempt, so the world still alive from before
        /// the drop is not mistaken for a successful return.
        /// </summary>
        private bool worldGone;

        /// <summary>
        /// Copied at Begin, before teardown changes GameSession, and passed to BeginReconnect on
        /// every round.
        /// </summary>
        private int chaNum;
        private int channelNo;
        private int worldGroup;

        private Text message;
        private GameObject overlay;
        public const string OverlayName = "DisconnectOverlay";


        /// <summary>
        /// A call while a recovery is running is ignored, so repeated drop reports neither reset
        /// the round count nor capture the session again.
        /// </summary>
        public static void Begin(Transform host)
        {
            if (Active) return;
            if (instance == null)
            {
                var go = new GameObject("Reconnect");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<RanReconnect>();
            }
            instance.BeginInternal(host);
        }

        private void BeginInternal(Transform host)
        {
            chaNum = GameSession.ChaNum;
            channelNo = GameSession.ChannelNo;
            worldGroup = GameSession.WorldGroup;

            // Captured before the first teardown, so the bot and stall state are read from the
            // world that dropped.
            RanSessionRestore.Capture();

            round = 0;
            phase = Phase.Waiting;
            nextAttemptAt = Time.unscaledTime + FirstDelaySeconds;

            BuildOverlay(host);
            Paint();

            Debug.LogWarning($"[Reconnect] สายหลุดขณะอยู่ในโลก (ChaNum={chaNum} ชาแนล {channelNo}) - "
                           + $"จะลองต่อใหม่ {MaxRounds} รอบ");
        }

        /// <summary>
        /// Shows the overlay in its Done form with no loop running. Update does nothing in Done, so
        /// the saved-state text stays until Cancel.
        /// </summary>
        internal static void BuildSelfTestOverlay(Transform host)
        {
            if (instance == null)
            {
                var go = new GameObject("Reconnect");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<RanReconnect>();
            }
            instance.phase = Phase.Done;
            instance.round = 1;
            instance.BuildOverlay(host);
            instance.Paint();
        }

        /// <summary>
        /// Stops the loop and removes the overlay, but leaves the network, the world and any
        /// session snapshot as they are.
        /// </summary>
        internal static void Cancel()
        {
            if (instance == null) return;
            instance.phase = Phase.Done;
            instance.DestroyOverlay();
        }

        private void DestroyOverlay()
        {
            if (overlay != null) Destroy(overlay);
            overlay = null;
            // Clearing message makes Paint a no-op until BuildOverlay runs again.
            message = null;
        }

        private void Update()
        {
            // All timing uses unscaled time, so a changed Time.timeScale neither speeds up nor
            // stalls the countdown or the deadlines. Done has no case, so nothing runs after
            // success, giving up or Cancel.
            switch (phase)
            {
                case Phase.Waiting:
                    // Waiting repaints every frame so the seconds stay current. The Retry button
                    // sets nextAttemptAt to 0, which makes this test pass on the next frame.
                    if (Time.unscaledTime >= nextAttemptAt) StartAttempt();
                    else Paint();
                    break;

                case Phase.Attempting:
                    if (!worldGone)
                    {
                        // The world counts as gone once WorldNet has disappeared, or else 5 s into
                        // the attempt.
                        if (WorldNet.Instance == null || Time.unscaledTime - attemptStartedAt > 5f)
                            worldGone = true;
                    }

                    // Success is checked before the deadline, so a return in the same frame as the
                    // timeout still counts.
                    if (worldGone && BackInWorld())
                    {
                        Succeed();
                        return;
                    }
                    if (Time.unscaledTime >= attemptDeadline)
                        FailRound();
                    break;
            }
        }

        /// <summary>
        /// Needs a live connection, a world, and the same character number captured at Begin. A
        /// login that lands on any other character never matches.
        /// </summary>
        private bool BackInWorld()
        {
            return NetworkManager.Instance != null
                && NetworkManager.Instance.IsConnected
                && GameSession.HasCharacter
                && GameSession.ChaNum == chaNum          // ตัวละครเดิม ไม่ใช่สร้างขึ้นมาใหม่
                && WorldNet.Instance != null;
        }

        private void StartAttempt()
        {
            // round counts started attempts, so it reads 1 during the first attempt; FailRound
            // compares this value against MaxRounds.
            round++;
            phase = Phase.Attempting;
            worldGone = false;
            attemptStartedAt = Time.unscaledTime;
            attemptDeadline = attemptStartedAt + AttemptTimeoutSeconds;
            Paint();

            if (NetworkManager.Instance != null)
            {
                // ExpectDisconnect is called before the deliberate Disconnect, so the watch is
                // told of it first.
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }

            if (WorldNet.Instance != null)
                WorldSceneBuilder.Teardown();

            // The login UI is rebuilt each round and sent to log back in on the stored channel.
            // Without a controller, the round simply runs to its deadline.
            LoginSceneBuilder.BuildLoginUI(fadeIn: false);
            if (LoginUIController.Instance != null)
                LoginUIController.Instance.BeginReconnect(chaNum, worldGroup, channelNo);
            else
                Debug.LogWarning("[Reconnect] ไม่มี LoginUIController - รอบนี้จะหมดเวลาแล้วลองใหม่");

            Debug.LogWarning($"[Reconnect] รอบที่ {round}/{MaxRounds} - กำลังล็อกอินกลับชาแนล {channelNo}");
        }

        private void FailRound()
        {
            // After the fifth failed attempt the loop ends. Earlier failures go back to Waiting
            // with the 30 s delay.
            if (round >= MaxRounds)
            {
                Debug.LogWarning($"[Reconnect] ครบ {MaxRounds} รอบแล้วยังต่อไม่ได้ - กลับหน้าล็อกอิน");
                LeaveToLogin();
                return;
            }
            phase = Phase.Waiting;
            nextAttemptAt = Time.unscaledTime + LaterDelaySeconds;
            Paint();
        }

        private void Succeed()
        {
            // The phase becomes Done before OnBackInWorld runs, so Active is already false when
            // the restore coroutine checks it.
            phase = Phase.Done;
            DestroyOverlay();
            RanConnectionWatch.NoteReconnected();
            RanChatManager.PrintSystem(Tr.T("เชื่อมต่อใหม่สำเร็จ กลับเข้าเกมแล้ว"));
            Debug.LogWarning($"[Reconnect] ต่อใหม่สำเร็จในรอบที่ {round}");

            RanSessionRestore.OnBackInWorld();
        }

        /// <summary>
        /// This is also the Quit button's action, so it can run while Waiting or mid-attempt. It
        /// forgets the session snapshot, so nothing is restored after a later manual login.
        /// </summary>
        private void LeaveToLogin()
        {
            phase = Phase.Done;
            RanSessionRestore.Forget();
            DestroyOverlay();
            RanConnectionWatch.NoteReconnected();

            // Disconnects only if still connected, and again tells the watch first.
            if (NetworkManager.Instance != null && NetworkManager.Instance.IsConnected)
            {
                RanConnectionWatch.ExpectDisconnect();
                NetworkManager.Instance.Disconnect();
            }
            if (WorldNet.Instance != null)
                WorldSceneBuilder.Teardown();
            LoginSceneBuilder.BuildLoginUI(fadeIn: false);
            RanLoadingScreen.Release();
            LoginUIController.Instance?.BackToLoginPage();
        }

        private void Paint()
        {
            if (message == null) return;

            if (phase == Phase.Attempting)
            {
                message.text = Tr.T("การเชื่อมต่อหลุด") + "\n"
                             + Tr.F("กำลังเชื่อมต่อใหม่... (ครั้งที่ {0}/{1})", round, MaxRounds);
                return;
            }
            // Only BuildSelfTestOverlay paints this Done text, because every other path into Done
            // destroys the overlay first.
            if (phase == Phase.Done)
            {
                message.text = Tr.T("การเชื่อมต่อหลุด") + "\n" + Tr.T("ตัวละครและไอเทมถูกบันทึกไว้แล้ว");
                return;
            }

            // Seconds are rounded up and floored at 0, so 9.2 s left shows 10. The attempt shown
            // is the next one, round + 1 capped at MaxRounds, so after round 2 fails the text
            // reads 3/5.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(nextAttemptAt - Time.unscaledTime));
            message.text = Tr.T("การเชื่อมต่อหลุด") + "\n"
                         + Tr.F("กำลังเชื่อมต่อใหม่ใน {0} วินาที (ครั้งที่ {1}/{2})",
                                seconds, Mathf.Min(round + 1, MaxRounds), MaxRounds);
        }

        private void BuildOverlay(Transform host)
        {
            // Any earlier overlay is destroyed first, so a self-test followed by Begin does not
            // stack canvases.
            DestroyOverlay();

            var root = new GameObject(OverlayName, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // With no host the overlay hangs off this persistent object, so it also survives scene
            // loads.
            root.transform.SetParent(host != null ? host : transform, false);
            overlay = root;

            var cv = root.GetComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32000 is near the top of Unity's sorting-order range, so the overlay draws above
            // screen-space canvases with lower orders.
            cv.sortingOrder = 32000;

            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // 0.5 weighs width and height equally when scaling against the 1920×1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            var boxGO = new GameObject("Box", typeof(RectTransform), typeof(Image));
            boxGO.transform.SetParent(root.transform, false);
            var boxRT = (RectTransform)boxGO.transform;
            boxRT.anchorMin = boxRT.anchorMax = new Vector2(0.5f, 0.5f);
            boxRT.pivot = new Vector2(0.5f, 0.5f);
            boxRT.anchoredPosition = Vector2.zero;
            boxRT.sizeDelta = new Vector2(1000f, 420f);
            var boxImg = boxGO.GetComponent<Image>();
            boxImg.color = new Color(0.07f, 0.075f, 0.09f, 0.98f);
            // The box takes raycasts, so clicks on it don't reach UI behind it.
            boxImg.raycastTarget = true;

            RanPartyWindowParts.Outline(boxRT, new Color(0.85f, 0.68f, 0.22f, 1f));
            RanModalBackdrop.Attach(boxRT, 0.86f);

            var msgGO = new GameObject("Message", typeof(RectTransform), typeof(Text));
            msgGO.transform.SetParent(boxGO.transform, false);
            var msgRT = (RectTransform)msgGO.transform;
            msgRT.anchorMin = msgRT.anchorMax = new Vector2(0.5f, 0.7f);
            msgRT.pivot = new Vector2(0.5f, 0.5f);
            msgRT.anchoredPosition = Vector2.zero;
            msgRT.sizeDelta = new Vector2(920f, 190f);
            message = msgGO.GetComponent<Text>();
            message.font = RanFont.Main;
            message.fontSize = 34;
            message.alignment = TextAnchor.MiddleCenter;
            message.color = Color.white;
            message.horizontalOverflow = HorizontalWrapMode.Wrap;
            message.verticalOverflow = VerticalWrapMode.Truncate;
            message.raycastTarget = false;

            // Retry only acts while Waiting, pulling the next attempt forward to the next frame.
            // During an attempt it does nothing.
            MakeButton(boxGO.transform, "RetryBtn", new Vector2(-170f, 0f),
                       Tr.T("ลองใหม่เดี๋ยวนี้"), new Color(0.18f, 0.50f, 0.26f),
                       () => { if (phase == Phase.Waiting) nextAttemptAt = 0f; });
            // Quit calls LeaveToLogin directly, whatever the phase.
            MakeButton(boxGO.transform, "QuitBtn", new Vector2(170f, 0f),
                       Tr.T("กลับหน้าล็อกอิน"), new Color(0.60f, 0.24f, 0.22f),
                       LeaveToLogin);
        }

        /// <summary>
        /// Builds a 320×84 button anchored at 22% of the box height and shifted sideways by offset.
        /// Its label is stretched over the whole button and may run past the edges instead of
        /// wrapping.
        /// </summary>
        private void MakeButton(Transform parent, string name, Vector2 offset,
                                string label, Color face, UnityAction action)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.22f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = offset;
            rt.sizeDelta = new Vector2(320f, 84f);
            go.GetComponent<Image>().color = face;
            go.GetComponent<Button>().onClick.AddListener(action);

            var labelGO = new GameObject("Label", typeof(RectTransform), typeof(Text));
            labelGO.transform.SetParent(go.transform, false);
            var lrt = (RectTransform)labelGO.transform;
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = lrt.offsetMax = Vector2.zero;
            var lt = labelGO.GetComponent<Text>();
            lt.font = RanFont.Main;
            lt.fontSize = 30;
            lt.alignment = TextAnchor.MiddleCenter;
            lt.color = Color.white;
            lt.horizontalOverflow = HorizontalWrapMode.Overflow;
            lt.text = label;
        }
    }
}
