// Fullscreen bridge between maps, drawn above every UI layer.
//
// All rendering lives here; callers hand over a routine and leave:
//
//   RanLoadingScreen.Run(mapName, work, ready: () => level != null);
//
// `work` runs after a couple of frames (so at least one full frame of
// the loading screen reaches the display before the heavy part),
// `ready` keeps the screen up until it returns true, and a minimum
// display time keeps very fast transitions from flickering.
using System;
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// Shows a fullscreen overlay with art, a caption and a radial progress ring while other code
    /// changes maps or fetches content, then hides it when that work ends. A single instance is
    /// created on first use on an object that survives scene loads, and it hosts every coroutine.
    /// Run and RunAfter drive a map load through RunRoutine, RunContent queues waiters for the
    /// bundle gate in RunContentRoutine, and Hold/Release cover an open-ended wait. Each entry
    /// point first ends any hold and calls Show, which resets the bar. A coroutine then eases the
    /// shared displayed value toward a target and calls Draw each frame. A bundle that stays
    /// missing parks the screen on a retry panel until the player presses its button.
    /// </summary>
    public sealed class RanLoadingScreen : MonoBehaviour
    {
        /// <summary>
        /// Resources-relative folder that holds both the loading-index text asset and the art
        /// textures that PickArt loads.
        /// </summary>
        private const string ArtFolder = "UI/Loading";

        /// <summary>
        /// Created by EnsureInstance; every static entry point works through it, so there is one
        /// screen and one host for all the routines below.
        /// </summary>
        private static RanLoadingScreen instance;

        /// <summary>
        /// The active state of this canvas's object is what IsShowing reports, and what the
        /// routines toggle to show and hide the screen.
        /// </summary>
        private Canvas canvas;
        private RawImage picture;
        private Text caption;

        // Bottom-right progress ring: fill + percent + stage name.
        private Image ringFill;
        private Text percentText;
        private Text stageText;
        /// <summary>
        /// Width and height of the ring's root rect in canvas units, which the scaler maps from a
        /// 1920x1080 reference.
        /// </summary>
        private const float RingSize = 132f;

        // The loader's own work fills this share of the bar; the rest is
        // held for readiness and the minimum display time.
        private const float BuildBand = 0.85f;
        /// <summary>
        /// The remaining 0.15 of the bar, filled in RunRoutine over MinimumSeconds once the work
        /// has reported 1.
        /// </summary>
        private const float HoldBand = 1f - BuildBand;
        /// <summary>
        /// Bar fraction per second that displayed may move; each frame's delta time is capped at
        /// 0.05 s, so one frame moves it at most 0.05 even after a long hitch, and an empty-to-full
        /// fill takes at least one second.
        /// </summary>
        private const float RampPerSecond = 1f;

        /// <summary>
        /// Show overwrites this on every call: it becomes DefaultMinimumSeconds, or longer when an
        /// ad is picked.
        /// </summary>
        private float MinimumSeconds = DefaultMinimumSeconds;
        // Loader's own work reports 0..1 here; the bar eases toward it and
        // then holds the remaining slice until readiness + minimum time.
        private float reported;
        /// <summary>
        /// Text drawn above the ring. Draw copies it every frame, and Report only overwrites it
        /// with non-empty values.
        /// </summary>
        private string reportedStage;
        /// <summary>
        /// The 0..1 value actually drawn. It moves only through MoveTowards steps, or is set
        /// directly to 0 or 1 at stage changes.
        /// </summary>
        private float displayed;

        private const float DefaultMinimumSeconds = 1.5f;
        /// <summary>
        /// RunRoutine gives up only after this long, and only on frames where RanMapBundles is not
        /// busy.
        /// </summary>
        private const float TimeoutSeconds = 12f;

        // content-stage transition
        private readonly List<(bool? stage, Action done, Func<List<string>, IEnumerator> extra)> contentWaiters =
            new List<(bool? stage, Action done, Func<List<string>, IEnumerator> extra)>();
        /// <summary>
        /// True while RunContentRoutine owns the waiter queue; StartContent launches a new routine
        /// only when this is false.
        /// </summary>
        private bool contentRunning;
        // Game tables are preloaded once, behind the loading screen.
        private static bool tablesPreloaded;
        /// <summary>
        /// Tag under which RunExtraRequired pins bundles in RanLazyContent; RunContentRoutine
        /// unpins them all together after the callbacks.
        /// </summary>
        private const string ContentPinTag = "content";

        // Each extra's bundle list is re-collected for up to this many
        // passes; a pass that collects nothing ends the extra.
        private const int ExtraPasses = 4;

        // Shown when a content bundle failed both the download attempt and
        // the on-device retry. Stays up instead of letting the player walk
        // into a half-loaded world.
        private GameObject retryPanel;
        private Text retryText;
        /// <summary>
        /// Set only by the retry button's listener and cleared at the start of each WaitForRetry.
        /// </summary>
        private bool retryPressed;

        /// <summary>
        /// True between Hold and EndHold; HoldRoutine loops only while it stays set.
        /// </summary>
        private bool holding;
        private Coroutine holdRoutine;

        /// <summary>
        /// Shows the screen for mapName and starts RunRoutine. Any active hold is stopped without
        /// hiding the canvas, so there is no blank frame between the two.
        /// </summary>
        public static void Run(
            string mapName,
            Action work,
            Func<bool> ready = null,
            Action done = null)
        {
            EnsureInstance();
            instance.EndHold(hide: false);
            instance.Show(mapName);
            instance.StartCoroutine(instance.RunRoutine(work, ready, done));
        }

        /// <summary>
        /// Like Run, but RunAfterRoutine runs the given routine to completion as its own coroutine
        /// before the work is invoked.
        /// </summary>
        public static void RunAfter(
            IEnumerator first, string mapName, Action work,
            Func<bool> ready = null, Action done = null)
        {
            EnsureInstance();
            instance.EndHold(hide: false);
            instance.Show(mapName);
            instance.StartCoroutine(instance.RunAfterRoutine(first, work, ready, done));
        }

        // World-transfer content gate. Opens while the bundles download,
        // keeps the downloads going whenever nothing else is in charge,
        // and sits and retries when a bundle is both missing and
        // unfetchable instead of handing the player a half-loaded map.
        public static void RunContent(Action done)
        {
            // Passes a null stage. Under Lite, StartContent turns it into false, so this overload
            // gates on the map stage there and on the whole content list elsewhere.
            StartContent(null, done);
        }
        public static void RunContent(bool lobbyStage, Action done)
        {
            // Outside Lite the stage is dropped, and the full ContentBundles list is gated
            // instead.
            StartContent(RanPage.IsLite ? new bool?(lobbyStage) : null, done, null);
        }

        // The generic shape: gate on the bundles Lite declares for the
        // stage, then keep the screen up while the extra list downloads.
        // The original callback still resolves only once the whole thing
        // is blocking-free.
        public static void RunContent(bool lobbyStage, Func<List<string>, IEnumerator> extraRequired, Action done)
        {
            // extraRequired is acted on only under Lite, where RunContentRoutine collects it from
            // released waiters; elsewhere it is queued but never run.
            StartContent(RanPage.IsLite ? new bool?(lobbyStage) : null, done, extraRequired);
        }

        public static bool IsShowing
        {
            // True only while the canvas object is active, whichever routine put it up.
            get { return instance != null && instance.canvas != null && instance.canvas.gameObject.activeSelf; }
        }

        // Runs a routine on the loading screen's object, which survives
        // scene loads.
        public static void StartExtra(IEnumerator routine)
        {
            if (routine == null) return;
            EnsureInstance();
            // The routine keeps running across scene loads because its host object was marked
            // DontDestroyOnLoad in EnsureInstance.
            instance.StartCoroutine(routine);
        }

        private static void StartContent(
            bool? stage, Action done,
            Func<List<string>, IEnumerator> extra = null)
        {
            // A Lite content gate with no declared stage means a map scene,
            // not whatever the last declared stage happened to be.
            if (stage == null && RanPage.IsLite)
                stage = false;

            EnsureInstance();
            // Every call queues its own waiter. If a routine is already draining the queue, it
            // picks up the new waiter later, and this call returns without touching the screen.
            instance.contentWaiters.Add((stage, done, extra));
            if (instance.contentRunning) return;
            instance.contentRunning = true;
            instance.EndHold(hide: false);
            instance.Show(null);
            // Set after Show because Show writes its generic loading caption first.
            instance.caption.text = ContentCaption(stage);
            instance.StartCoroutine(instance.RunContentRoutine());
        }

        // What the player is told while waiting, so they know a pause is
        // expected work rather than a hang.
        private static string ContentCaption(bool? stage)
        {
            // Only a declared map stage (false) gets the first message; a lobby stage (true) and
            // null both get the second.
            return stage == false
                ? Tr.T("กำลังเตรียมข้อมูลเข้าเกม (อย่าล็อกจอหรือสลับแอประหว่างโหลด)")
                : Tr.T("กำลังเตรียมข้อมูลเกม (ครั้งแรกอาจใช้เวลาหลายนาที ครั้งต่อไปเร็วขึ้น)");
        }

        /// <summary>
        /// These four helpers share one rule: a stage value selects the per-stage RanMapBundles
        /// call, and null selects the whole content set.
        /// </summary>
        private static IReadOnlyList<string> ContentRequired(bool? stage)
        {
            return stage.HasValue
                ? RanMapBundles.StageRequired(stage.Value)
                : RanMapBundles.ContentBundles;
        }

        private static bool ContentIsReady(bool? stage)
        {
            return stage.HasValue
                ? RanMapBundles.StageReady(stage.Value)
                : RanMapBundles.ContentReady;
        }

        private static IEnumerator ContentEnsure(bool? stage)
        {
            return stage.HasValue
                ? RanMapBundles.EnsureStage(stage.Value)
                : RanMapBundles.EnsureContent();
        }

        private static float ContentFraction(bool? stage)
        {
            return stage.HasValue
                ? RanMapBundles.StageProgress(stage.Value)
                : RanMapBundles.ContentProgress;
        }

        /// <summary>
        /// Serves the waiter queue in passes. Each pass uses the head waiter's stage, may preload
        /// tables, starts the ensure coroutine and eases the bar until the stage is ready. If
        /// nothing is downloading and data is still missing, it falls into the retry prompt. It
        /// then releases every waiter whose stage is now ready, runs their extras, hides the screen
        /// if the queue is empty and invokes the callbacks. Waiters still not ready, or added
        /// meanwhile, get another pass.
        /// </summary>
        private IEnumerator RunContentRoutine()
        {
            // Let one frame draw before any download decision.
            yield return null;

            while (contentWaiters.Count > 0)
            {
                // Only the head waiter's stage drives the download in this pass; the other waiters
                // are checked once it is satisfied.
                bool? stage = contentWaiters[0].stage;

                caption.text = ContentCaption(stage);

                if (RanPage.IsLite)
                {
                    RanPage.Mark("stage:content");
                    // The table preload runs once per process, the first time a lobby stage is
                    // served under Lite. The flag is set before the preload starts, so a preload
                    // that throws is not attempted again.
                    if (stage == true && !tablesPreloaded)
                    {
                        tablesPreloaded = true;
                        reportedStage = Tr.T("กำลังเตรียมข้อมูล");
                        Draw();
                        // Guarded logs an exception from the preload instead of letting it end
                        // this routine and strand every queued waiter.
                        yield return Guarded(RanLazyContent.PreloadTables());
                        reportedStage = "";
                    }
                }

                while (true)
                {
                    // Started again on every retry round; it runs as a separate coroutine, and the
                    // loop below only polls readiness and progress.
                    StartCoroutine(ContentEnsure(stage));
                    while (!ContentIsReady(stage))
                    {
                        // For example, a progress of 0.42 puts 42 in the stage text, while
                        // displayed climbs toward 0.42 by at most 0.05 per frame.
                        float target = ContentFraction(stage);
                        reportedStage = Tr.F("ข้อมูลเกม {0}%", Mathf.FloorToInt(target * 100f));
                        displayed = Mathf.MoveTowards(
                            displayed, target,
                            RampPerSecond * Mathf.Min(Time.unscaledDeltaTime, 0.05f));
                        Draw();

                        // Nobody in charge and something is still missing:
                        // give it one more frame, then fall through to the
                        // retry prompt.
                        if (!RanMapBundles.Busy && !ContentIsReady(stage))
                        {
                            // The routine gives up only when it finds the bundles idle and
                            // incomplete on two consecutive frames, so one idle frame between
                            // downloads does not trigger the retry prompt.
                            yield return null;
                            if (!RanMapBundles.Busy && !ContentIsReady(stage))
                                break;
                        }

                        yield return null;
                    }

                    // The inner loop also ends when readiness arrives. Only the idle-and-missing
                    // break gets past this check to the prompt.
                    if (ContentIsReady(stage)) break;

                    // Blocked on a bundle that will not come down. The
                    // player sits here and decides when to try again - the
                    // app never decides that the world may proceed without
                    // its data.
                    IReadOnlyList<string> required = ContentRequired(stage);
                    // The message names a recorded failure first, then the first missing bundle,
                    // and "?" when neither query returns a name.
                    string bad = RanMapBundles.FirstFailed(required)
                                 ?? RanMapBundles.FirstMissing(required)
                                 ?? "?";
                    Debug.LogError(
                        "[bundles] ก้อนเนื้อหาโหลดไม่ครบ (" + bad + ") - ค้างจอรอผู้เล่นกดลองใหม่");
                    RanPage.Mark("blocked:" + bad);
                    yield return WaitForRetry(bad);
                    // Failures for this list are cleared after the press and before the next round
                    // starts the ensure coroutine again.
                    RanMapBundles.ClearFailures(required);
                    RanPage.Mark("user-retry:" + bad);
                    caption.text = ContentCaption(stage);
                    // The bar restarts from empty for the new attempt.
                    displayed = 0f;
                }

                // The full bar is drawn for one frame before any waiter is released.
                displayed = 1f;
                reportedStage = "";
                Draw();
                yield return null;

                List<Action> ready = new List<Action>();
                List<Func<List<string>, IEnumerator>> extras = null;
                // The index advances only when nothing is removed, because RemoveAt shifts the
                // next waiter into slot i. Every waiter whose stage is now ready is released, not
                // just the head; two map-stage waiters queued together resolve in one pass.
                for (int i = 0; i < contentWaiters.Count;)
                {
                    if (ContentIsReady(contentWaiters[i].stage))
                    {
                        ready.Add(contentWaiters[i].done);
                        if (RanPage.IsLite && contentWaiters[i].extra != null)
                            (extras ?? (extras = new List<Func<List<string>, IEnumerator>>())).Add(contentWaiters[i].extra);
                        contentWaiters.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }

                // Declared extras must download before the callbacks move
                // into the map.
                if (extras != null)
                {
                    // Extras run one after another, and each may itself stop on the retry prompt.
                    foreach (var extra in extras)
                        yield return RunExtraRequired(extra);
                }

                // The queue is checked only after the extras, since waiters can join while the
                // extras download.
                bool finished = contentWaiters.Count == 0;
                if (finished)
                {
                    // The screen is hidden and contentRunning is cleared before the callbacks run.
                    // A callback that calls RunContent therefore starts a fresh routine instead of
                    // joining this one as it exits.
                    canvas.gameObject.SetActive(false);
                    contentRunning = false;
                }
                else
                {
                    // Waiters remain, so the screen stays up and the bar restarts from zero for
                    // the next pass.
                    displayed = 0f;
                }

                foreach (var action in ready)
                {
                    // Each callback is isolated, so one that throws neither skips the rest nor
                    // ends the routine.
                    try { action?.Invoke(); }
                    catch (Exception e) { Debug.LogException(e); }
                }

                // Pins taken by RunExtraRequired are dropped only after the callbacks have run.
                if (extras != null && RanLazyContent.Enabled)
                    RanLazyContent.UnpinAll(ContentPinTag);

                if (finished) yield break;

                // New transfers queued while the callbacks ran.
                extras = null;
            }

            contentRunning = false;
        }

        private IEnumerator RunExtraRequired(Func<List<string>, IEnumerator> extra)
        {
            // Runs one extra for up to ExtraPasses passes. Each pass clears the list, lets the
            // extra fill it (possibly over several frames), drops blank names and names ending in
            // "_none", pins the rest and downloads them with the same poll-and-retry pattern as
            // the content gate. A pass whose list comes back empty ends the extra early; otherwise
            // at most four lists are downloaded.
            List<string> bundles = new List<string>();
            for (int pass = 0; pass < ExtraPasses; pass++)
            {
                bundles.Clear();
                IEnumerator gathered = null;
                // If the extra throws, the exception is logged and whatever it had added to the
                // list so far is used, which may be nothing.
                try { gathered = extra(bundles); }
                catch (Exception e) { Debug.LogException(e); }
                if (gathered != null) yield return Guarded(gathered);
                bundles.RemoveAll(b =>
                    string.IsNullOrEmpty(b) || b.EndsWith("_none", StringComparison.Ordinal));
                if (bundles.Count == 0) yield break;
                if (RanLazyContent.Enabled)
                    foreach (var bundle in bundles)
                        RanLazyContent.Pin(ContentPinTag, bundle);

                while (true)
                {
                    // Guarded keeps an exception inside EnsureMany confined to that download
                    // coroutine.
                    StartCoroutine(Guarded(RanMapBundles.EnsureMany(bundles)));
                    while (RanMapBundles.FirstMissing(bundles) != null)
                    {
                        float target = RanMapBundles.ProgressOf(bundles);
                        reportedStage = Tr.F("ข้อมูลเกม {0}%", Mathf.FloorToInt(target * 100f));
                        displayed = Mathf.MoveTowards(
                            displayed, target,
                            RampPerSecond * Mathf.Min(Time.unscaledDeltaTime, 0.05f));
                        Draw();
                        // Same two-frame idle test as the content gate before falling into the
                        // retry prompt.
                        if (!RanMapBundles.Busy
                            && RanMapBundles.FirstMissing(bundles) != null)
                        {
                            yield return null;
                            if (!RanMapBundles.Busy
                                && RanMapBundles.FirstMissing(bundles) != null)
                                break;
                        }

                        yield return null;
                    }
                    if (RanMapBundles.FirstMissing(bundles) == null) break;

                    string bad = RanMapBundles.FirstFailed(bundles)
                                 ?? RanMapBundles.FirstMissing(bundles) ?? "?";
                    Debug.LogError(
                        "[bundles] ก้อนชิ้นชุดโหลดไม่ครบ (" + bad + ") - ค้างจอรอผู้เล่นกดลองใหม่");
                    RanPage.Mark("blocked:" + bad);
                    yield return WaitForRetry(bad);
                    RanMapBundles.ClearFailures(bundles);
                    RanPage.Mark("user-retry:" + bad);
                    displayed = 0f;
                }

                // Each completed pass snaps the bar to full before the list is collected again.
                displayed = 1f;
                reportedStage = "";
                Draw();
            }
        }

        // Runs a nested routine tree by hand. An exception escaping
        // MoveNext would otherwise kill the calling coroutine outright and
        // leave every later wait spinning; here it is logged and ends the
        // tree at the one choke point.
        private static IEnumerator Guarded(IEnumerator root)
        {
            // Flattens nested routines with an explicit stack. A yielded IEnumerator is pushed and
            // run inline, other yielded values (null, WaitForEndOfFrame, a Coroutine) pass up to
            // the caller, and a finished iterator is popped so its parent resumes. For example, a
            // root that yields a child, where the child yields null twice and ends, gives the
            // caller null, null and then the root's next value. A null root ends at once.
            if (root == null) yield break;
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                IEnumerator current = stack.Peek();
                bool hasNext;
                // C# forbids yield return inside a try that has a catch, so only MoveNext is
                // wrapped. On an exception the whole stack is abandoned, not only the failing
                // level.
                try { hasNext = current.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); yield break; }

                if (!hasNext)
                {
                    stack.Pop();
                    continue;
                }
                if (current.Current is IEnumerator nested) stack.Push(nested);
                else yield return current.Current;
            }
        }

        // Shows the retry prompt and waits until the player presses it.
        private IEnumerator WaitForRetry(string bundle)
        {
            // The panel is built on first use; each call then sets the message for the given
            // bundle name.
            EnsureRetryPanel();
            retryText.text = Tr.F(
                "โหลดข้อมูลเกมไม่สำเร็จ (ก้อน {0})\nหน่วยความจำหรือเน็ตไม่พอ ปิดแอปอื่นแล้วกดลองใหม่",
                bundle);
            reportedStage = Tr.T("โหลดไม่สำเร็จ");
            Draw();
            // Cleared after the panel is prepared, so a press from an earlier prompt cannot
            // satisfy this one.
            retryPressed = false;
            while (!retryPressed)
            {
                // Both are reactivated every frame while waiting, so if anything hides the canvas
                // or the panel meanwhile, the next frame shows it again.
                if (!canvas.gameObject.activeSelf) canvas.gameObject.SetActive(true);
                if (!retryPanel.activeSelf) retryPanel.SetActive(true);
                yield return null;
            }

            retryPanel.SetActive(false);
            reportedStage = "";
            Draw();
        }

        private void EnsureRetryPanel()
        {
            // Built once, as a child of the loading canvas, and reused by every later prompt.
            if (retryPanel != null) return;
            Font font = RanUnityClient.UI.RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            retryPanel = new GameObject("RetryPanel",
                typeof(RectTransform), typeof(Image));
            retryPanel.transform.SetParent(canvas.transform, false);
            RectTransform rect = (RectTransform)retryPanel.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(1180f, 360f);
            Image image = retryPanel.GetComponent<Image>();
            image.color = new Color(0.05f, 0.055f, 0.07f, 0.94f);
            image.raycastTarget = true;
            RanUnityClient.UI.Hud.RanPartyWindowParts.Outline(rect, new Color(0.55f, 0.57f, 0.62f, 1f));

            GameObject textObject = new GameObject("Message",
                typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(retryPanel.transform, false);
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = new Vector2(0f, 0.4f);
            textRect.anchorMax = new Vector2(1f, 1f);
            textRect.offsetMin = new Vector2(40f, 0f);
            textRect.offsetMax = new Vector2(-40f, -24f);
            retryText = textObject.GetComponent<Text>();
            retryText.font = font;
            retryText.fontSize = 34;
            retryText.alignment = TextAnchor.MiddleCenter;
            retryText.color = Color.white;
            retryText.horizontalOverflow = HorizontalWrapMode.Wrap;
            retryText.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks the message between 18 and 34 points to fit the upper 60% of the
            // panel, which its anchors give it.
            retryText.resizeTextForBestFit = true;
            retryText.resizeTextMinSize = 18;
            retryText.resizeTextMaxSize = 34;
            retryText.raycastTarget = false;

            GameObject buttonObject = new GameObject("RetryButton",
                typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(retryPanel.transform, false);
            RectTransform rectButton = (RectTransform)buttonObject.transform;
            rectButton.anchorMin = rectButton.anchorMax = new Vector2(0.5f, 0f);
            rectButton.pivot = new Vector2(0.5f, 0f);
            rectButton.anchoredPosition = new Vector2(0f, 36f);
            rectButton.sizeDelta = new Vector2(320f, 96f);
            Image imageButton = buttonObject.GetComponent<Image>();
            imageButton.color = new Color(1f, 0.84f, 0.32f);
            Button button = buttonObject.GetComponent<Button>();
            button.targetGraphic = imageButton;
            // The only place retryPressed becomes true.
            button.onClick.AddListener(() => retryPressed = true);

            GameObject labelObject = new GameObject("Label",
                typeof(RectTransform), typeof(Text));
            labelObject.transform.SetParent(buttonObject.transform, false);
            Stretch((RectTransform)labelObject.transform);
            Text label = labelObject.GetComponent<Text>();
            label.font = font;
            label.fontSize = 38;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = new Color(0.12f, 0.08f, 0.02f);
            label.text = Tr.T("ลองใหม่");
            label.raycastTarget = false;
            // Created hidden; WaitForRetry shows it.
            retryPanel.SetActive(false);
        }

        private IEnumerator RunAfterRoutine(IEnumerator first, Action work, Func<bool> ready, Action done)
        {
            // One frame lets the just-shown screen draw before the first routine starts.
            yield return null;
            if (first != null)
                yield return instance.StartCoroutine(first);
            yield return RunRoutine(work, ready, done);
        }

        // Long wait with no known progress: the screen stays up with a
        // crawling bar until Release.
        public static void Hold(string text)
        {
            EnsureInstance();
            instance.EndHold(hide: false);
            instance.Show(null);
            // An empty or null text falls back to a fixed English caption.
            instance.caption.text = string.IsNullOrEmpty(text) ? "Loading..." : text;
            instance.reportedStage = Tr.T("รอเซิร์ฟเวอร์");
            // Set before StartCoroutine, because the coroutine runs its first step immediately and
            // would exit at once if holding were still false.
            instance.holding = true;
            instance.holdRoutine = instance.StartCoroutine(instance.HoldRoutine());
        }

        public static void Release()
        {
            // Does nothing unless a hold is active, so it never hides a screen put up by Run or
            // RunContent.
            if (instance == null || !instance.holding) return;
            instance.EndHold(hide: true);
        }

        public static bool IsHolding
        {
            get { return instance != null && instance.holding; }
        }

        private void EndHold(bool hide)
        {
            // Run, RunAfter, StartContent and Hold pass hide false, which keeps the screen up
            // while a new owner takes over; only Release hides it.
            if (!holding) return;
            holding = false;
            if (holdRoutine != null) { StopCoroutine(holdRoutine); holdRoutine = null; }
            if (hide) canvas.gameObject.SetActive(false);
        }

        private IEnumerator HoldRoutine()
        {
            // Crawl toward BuildBand over 20 s, never backwards, until
            // released.
            float started = Time.realtimeSinceStartup;
            while (holding)
            {
                // For example, 10 s after Hold, t is 0.5 and the target is 0.425. From 20 s on,
                // the target stays at 0.85, so the bar never completes while holding.
                float t = Mathf.Clamp01((Time.realtimeSinceStartup - started) / 20f);
                Advance(t * BuildBand);
                yield return null;
            }
        }

        private static void EnsureInstance()
        {
            if (instance != null) return;
            var go = new GameObject("RanLoadingScreen");
            // The object and this component outlive scene loads, and Build creates the canvas tree
            // once per instance.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<RanLoadingScreen>();
            instance.Build();
        }

        private void Build()
        {
            // Builds the overlay canvas, black backdrop, fullscreen picture, bottom caption and
            // progress ring under this object, then leaves them inactive until Show.
            var canvasObject = new GameObject(
                "LoadingCanvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space overlay canvases with
            // lower orders.
            canvas.sortingOrder = 5000;

            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height equally when scaling from the 1920x1080 reference.
            scaler.matchWidthOrHeight = 0.5f;

            // Opaque backdrop so UI beneath can never show through.
            var backdrop = new GameObject(
                "Backdrop", typeof(RectTransform), typeof(Image));
            backdrop.transform.SetParent(canvasObject.transform, false);
            Stretch((RectTransform)backdrop.transform);
            backdrop.GetComponent<Image>().color = Color.black;

            var pictureObject = new GameObject(
                "Picture", typeof(RectTransform), typeof(RawImage));
            // Added after the backdrop, so the picture draws on top of it and the backdrop shows
            // only where the picture is transparent or black.
            pictureObject.transform.SetParent(canvasObject.transform, false);
            Stretch((RectTransform)pictureObject.transform);
            picture = pictureObject.GetComponent<RawImage>();

            var captionObject = new GameObject(
                "Caption", typeof(RectTransform), typeof(Text));
            captionObject.transform.SetParent(canvasObject.transform, false);
            RectTransform captionRect = (RectTransform)captionObject.transform;
            captionRect.anchorMin = new Vector2(0f, 0f);
            captionRect.anchorMax = new Vector2(1f, 0f);
            captionRect.pivot = new Vector2(0.5f, 0f);
            // A full-width band 48 units tall, whose bottom edge sits 40 units above the canvas
            // bottom.
            captionRect.anchoredPosition = new Vector2(0f, 40f);
            captionRect.sizeDelta = new Vector2(0f, 48f);
            caption = captionObject.GetComponent<Text>();
            caption.font = RanUnityClient.UI.RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            caption.fontSize = 30;
            caption.alignment = TextAnchor.MiddleCenter;
            caption.color = Color.white;

            BuildProgressRing(canvasObject.transform);
            // Built hidden; Show is what activates it.
            canvasObject.SetActive(false);
        }

        // Bottom-right circular bar. One anchor point: the ring's
        // position in the canvas is controlled entirely by sizeDelta and
        // anchoredPosition below - resizing it never drifts the corner.
        private void BuildProgressRing(Transform parent)
        {
            var anchorObject = new GameObject("Progress", typeof(RectTransform));
            anchorObject.transform.SetParent(parent, false);
            RectTransform root = (RectTransform)anchorObject.transform;
            root.anchorMin = new Vector2(1f, 0f);
            root.anchorMax = new Vector2(1f, 0f);
            root.pivot = new Vector2(1f, 0f);
            // Pivot and anchor are both the bottom-right corner, so the ring's corner sits 72
            // units left of and 76 units above the canvas corner.
            root.anchoredPosition = new Vector2(-72f, 76f);
            root.sizeDelta = new Vector2(RingSize, RingSize);

            Sprite ring = RingSprite();

            // Added before the fill, so the faint track draws underneath; both use the same cached
            // ring sprite.
            AddRing(root, "Track", ring, new Color(1f, 1f, 1f, 0.16f));
            ringFill = AddRing(root, "Fill", ring, new Color(1f, 0.84f, 0.32f));
            // A radial fill starting at the top and running clockwise means fillAmount 0.25 covers
            // the arc from twelve to three o'clock.
            ringFill.type = Image.Type.Filled;
            ringFill.fillMethod = Image.FillMethod.Radial360;
            ringFill.fillOrigin = (int)Image.Origin360.Top;
            ringFill.fillClockwise = true;
            ringFill.fillAmount = 0f;

            percentText = RingLabel(root, "Percent", 38, Color.white);
            Stretch(percentText.rectTransform);

            // Pivot at its bottom centre, anchored to the ring's top centre, so the stage text
            // sits 8 units above the ring in a 260-unit-wide box.
            stageText = RingLabel(root, "Stage", 19, new Color(1f, 1f, 1f, 0.65f));
            RectTransform stageRect = stageText.rectTransform;
            stageRect.anchorMin = new Vector2(0.5f, 1f);
            stageRect.anchorMax = new Vector2(0.5f, 1f);
            stageRect.pivot = new Vector2(0.5f, 0f);
            stageRect.anchoredPosition = new Vector2(0f, 8f);
            stageRect.sizeDelta = new Vector2(260f, 26f);
        }

        private static Image AddRing(RectTransform parent, string name, Sprite sprite, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            Stretch((RectTransform)obj.transform);
            Image image = obj.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // Raycasts are off, so neither ring layer catches input.
            image.raycastTarget = false;
            return image;
        }

        private static Text RingLabel(Transform parent, string name, int size, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(Text));
            obj.transform.SetParent(parent, false);
            Text text = obj.GetComponent<Text>();
            text.font = RanUnityClient.UI.RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);
            text.fontSize = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            text.raycastTarget = false;
            // Overflow lets labels wider than their rect spill sideways instead of wrapping.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// Built once per process and shared by both ring layers.
        /// </summary>
        private static Sprite ringSprite;

        // Anti-aliased annulus for the Filled-radial bar: white disc
        // minus a hole, 1 px feathered edges.
        private static Sprite RingSprite()
        {
            if (ringSprite != null) return ringSprite;
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
            };
            Color32[] pixels = new Color32[size * size];
            // The centre is 63.5 for a 128-pixel grid, so distances are symmetric about the middle
            // of the texture.
            float centre = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - centre;
                    float dy = y - centre;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // The first factor fades from 1 to 0 between radius 61 and 62, and the second
                    // rises from 0 to 1 between 50 and 51. For example, distance 56 gives alpha 1,
                    // distances 61.5 and 50.5 give 0.5, and distance 40 gives 0.
                    float alpha = Mathf.Clamp01(62f - distance)
                                  * Mathf.Clamp01(distance - 51f + 1f);
                    // Rows are stored one after another from y = 0, the order SetPixels32 expects.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }

            tex.SetPixels32(pixels);
            // Apply uploads the pixel array to the GPU texture before the sprite is made from it.
            tex.Apply();
            ringSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
            return ringSprite;
        }

        // 0..1 of this loader's own remaining work. The bar eases toward
        // it and then holds for whatever the caller's readiness phase
        // needs (server connection, terrain...).
        public static void Report(float fraction, string stage = null)
        {
            // Before any screen has been created, reports are dropped.
            if (instance == null) return;
            // Clamping keeps RunRoutine's reported * BuildBand term within 0..0.85.
            instance.reported = Mathf.Clamp01(fraction);
            // A null or empty stage keeps the previous text.
            if (!string.IsNullOrEmpty(stage)) instance.reportedStage = stage;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private void Show(string mapName)
        {
            Texture2D art;
            // A due ad replaces the loading art and may lengthen the
            // minimum display time.
            if (RanLoadingAds.TryPick(out Texture2D mainAd, out float mainSeconds))
            {
                art = mainAd;
                // For example, an ad asking for 4 s raises the minimum to 4 s, while one asking
                // for 0.5 s leaves it at 1.5 s.
                MinimumSeconds = Mathf.Max(DefaultMinimumSeconds, mainSeconds);
            }
            else
            {
                art = PickArt();
                MinimumSeconds = DefaultMinimumSeconds;
            }
            if (art != null)
            {
                picture.texture = art;
                picture.color = Color.white;
            }
            else
            {
                picture.texture = null;
                // A black picture over the black backdrop leaves a plain black screen when no art
                // was found.
                picture.color = Color.black;
                Debug.LogWarning("[World] no loading art under Resources/" + ArtFolder + ".");
            }

            caption.text = string.IsNullOrEmpty(mapName)
                ? Tr.T("กำลังโหลด...")
                : Tr.F("กำลังโหลด {0}...", mapName);
            reported = 0f;
            displayed = 0f;
            reportedStage = string.Empty;
            Draw();
            // The bar and stage text are reset and drawn before activation, so the first visible
            // frame shows 0% rather than the previous run's value.
            canvas.gameObject.SetActive(true);
        }

        // Eases the displayed bar toward a target, rate-limited by the
        // ramp, and always redraws.
        private void Advance(float target)
        {
            // At 60 fps one step is about 0.0167; a 0.2 s frame is capped to a 0.05 step.
            displayed = Mathf.MoveTowards(
                displayed,
                Mathf.Clamp01(target),
                RampPerSecond * Mathf.Min(Time.unscaledDeltaTime, 0.05f));
            Draw();
        }

        private void Draw()
        {
            if (ringFill != null)
                ringFill.fillAmount = displayed;

            if (percentText != null)
            {
                // 100% appears only when displayed reaches 1; for example, 0.999 shows 99%.
                int percent = displayed >= 1f
                    ? 100
                    : Mathf.Min(99, Mathf.FloorToInt(displayed * 100f));
                percentText.text = percent.ToString() + "%";
            }

            if (stageText != null)
                stageText.text = reportedStage;
        }

        // Uniform pick over the non-empty lines of the shipped index.
        private static Texture2D PickArt()
        {
            // Reads the index and picks uniformly among its non-blank lines. It returns null when
            // the index is missing or has no names.
            TextAsset catalog = Resources.Load<TextAsset>(ArtFolder + "/loading-index");
            if (catalog == null)
            {
                Debug.LogWarning("[World] Resources/" + ArtFolder + "/loading-index.txt is missing.");
                return null;
            }

            // Names are trimmed later, so a carriage return left by splitting on newline alone
            // does not end up in the resource path.
            string[] lines = catalog.text.Split('\n');
            int available = 0;
            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line)) available++;
            }

            if (available == 0) return null;

            // For lines "a", "", "b", available is 2. A target of 1 skips "a", which drops it to
            // 0, passes the blank line, and returns "b".
            int target = UnityEngine.Random.Range(0, available);
            foreach (string line in lines)
            {
                string name = line.Trim();
                if (name.Length == 0) continue;
                if (target-- != 0) continue;
                // Resources.Load returns null when no texture has that name, and Show then falls
                // back to black.
                return Resources.Load<Texture2D>(ArtFolder + "/" + name);
            }

            return null;
        }

        /// <summary>
        /// After two frame waits, runs the work once. It then eases the bar every frame until the
        /// minimum time has passed and ready holds, or until the timeout on a frame when bundles
        /// are idle. Finally it runs the shader warm-up, hides the screen and calls done.
        /// </summary>
        private IEnumerator RunRoutine(
            Action work,
            Func<bool> ready,
            Action done = null)
        {
            // One full frame showing THIS map's screen before the heavy
            // frame(s).
            yield return null;

            // End of frame: the previous map's canvases are destroyed by
            // now, so the heavy frame cannot leave this screen hidden
            // behind one of them.
            yield return new WaitForEndOfFrame();

            // started marks when work begins, so the minimum time includes the work's own
            // duration; built marks its end, and the hold band is timed from there.
            float started = Time.realtimeSinceStartup;
            work?.Invoke();
            float built = Time.realtimeSinceStartup;

            while (true)
            {
                float elapsed = Time.realtimeSinceStartup - started;
                bool bundlesDone = ready == null || ready.Invoke();

                // Map jobs report 0..1 for the build band; once done, the
                // hold band fills over the minimum display time.
                float target = reported * BuildBand;
                // For example, reported 0.5 gives a target of 0.425. With reported 1, 0.75 s after
                // built and a minimum of 1.5 s, the target is 0.85 + 0.15 × 0.5 = 0.925. Once
                // ready holds and the minimum has passed, the target is 1.
                if (reported >= 1f)
                    target += HoldBand
                              * Mathf.Clamp01((Time.realtimeSinceStartup - built) / MinimumSeconds);
                if (bundlesDone && elapsed >= MinimumSeconds)
                    target = 1f;

                Advance(target);

                if (RanMapBundles.Busy)
                {
                    reportedStage = Tr.F(
                        "กำลังโหลดฉาก {0}%",
                        Mathf.FloorToInt(Mathf.Clamp01(RanMapBundles.Progress) * 100f));
                    // While bundles are busy, started is moved so that elapsed does not exceed
                    // MinimumSeconds. For example, elapsed 3 with a minimum of 1.5 resets it to
                    // about 1.5, so the 12 s timeout fires about 10.5 s after Busy clears.
                    started = Time.realtimeSinceStartup - Mathf.Min(elapsed, MinimumSeconds);
                }
                else if (elapsed >= TimeoutSeconds)
                {
                    // Better a half-loaded map than a permanent lockout.
                    Debug.LogWarning(
                        $"[World] loading screen timed out after {elapsed:F1}s; " +
                        "showing the map anyway.");
                    // Leaves without readiness; the warm-up and hide below still run.
                    break;
                }

                // Both conditions must hold on the same frame; either alone keeps the screen up.
                if (elapsed >= MinimumSeconds && bundlesDone) break;

                yield return null;
            }

            // Shader warm-up runs once the map is built, while the screen
            // is still up.
            reportedStage = Tr.Pick("กำลังเตรียมกราฟิก", "Preparing graphics");
            // Warm-up progress p maps into 0.85..0.985 of the bar, so p = 0.5 targets about
            // 0.9175. The Max keeps the target from falling below the current value.
            yield return RanShaderWarmup.Run(p =>
                Advance(Mathf.Max(displayed, BuildBand + HoldBand * 0.9f * p)));
            displayed = 1f;
            Draw();
            yield return null;

            // The canvas is hidden before done is invoked, so done runs with the screen already
            // down.
            canvas.gameObject.SetActive(false);
            done?.Invoke();
        }
    }
}
