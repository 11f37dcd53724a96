/*
 * Runs a startup update check as a coroutine on its own overlay canvas: it waits for the version
 * gate, fetches the patch list and bundle manifest, counts the bundles missing from the local
 * cache, asks whether to download them, then downloads each one with a progress bar and retries.
 * Run drives the flow while Ask, SetStatus and SetBar update the widgets that Build creates once.
 * Dialogs answer through the shared buttonChoice field, which the button listeners set and Run
 * reads after the Ask coroutine returns. Finish sets Done and destroys the canvas, so the UI
 * exists only while a check is in progress.
 */
using System.Collections;
using System.Collections.Generic;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// แถบเช็คอัปเดตใหม่ก่อนเข้าเกม.
    ///
    /// RUN ของ DataBootstrap (หลังตรวจเวอร์ชัน ก่อน LoginSceneBuilder.Build):
    /// 1. ดึงรายการแพตช์ (RanPatchClient) + manifest — ล้ม = แจ้ง,ลอง
    ///    ใหม่ได้หรือเล่นต่อด้วย cache เดิม
    /// 2. เทียบ cache ในเครื่อง → ไฟล์ที่ยังไม่อยู่ใน cache = ต้องโหลด
    /// 3. ไม่ต้องโหลดเลยถือว่า "เป็นรุ่นล่าสุด" ปิดตัวเอง
    /// 4. ต้องโหลด → แสดงแคป "มีข้อมูลอัปเดตใหม่" + จำนวนและขนาดรวม →
    ///    ผู้เล่นกด "เริ่มดาวน์โหลด" / "ออกจากเกม"
    /// 5. โหลดทีละไฟล์ (UnityWebRequestAssetBundle → cache) แถบ/% ตาม
    ///    downloadedBytes; ล้มโหลดรายไฟล์ ≤3 รอบ แล้ว "ลองใหม่/ออกจากเกม"
    /// 6. ครบ → ผ่าน → หน้าเข้าสู่ระบบ
    ///
    /// ดีไซน์เดียวกับ RanVersionGate (Runtime canvas ไม่ใช้ IMGUI,
    /// RanFont.Main,RanUiSkin.ApplyFrame).
    /// </summary>
    public static class RanPatchGate
    {
        /// <summary>จบ RUN แล้ว (ผ่าน/ออก) — DataBootstrap เช็คเมื่อกลับมาจาก yield</summary>
        public static bool Done { get; private set; }

        /// <summary>
        /// Root of the whole overlay; non-null means Build has already run, and Finish destroys it
        /// and clears it.
        /// </summary>
        static GameObject root;
        static Text statusText, detailText;
        static Image barFill;
        static RectTransform barBack;
        static GameObject confirmBox;
        static GameObject buttonsRow;
        /// <summary>
        /// Written by the button listeners and read by Run right after an Ask finishes; what 2
        /// means depends on the dialog: continue with the cache after a fetch failure, quit
        /// everywhere else.
        /// </summary>
        static int buttonChoice;        // 0=ยังไม่เลือก 1=ซ้าย 2=ขวา
        static Text leftLabel, rightLabel;
        static Text percentText;

        /// <summary>RUN เช็คอัปเดต — DataBootstrap start yield แล้วเดินต่อ
        /// เมื่อ Done==true (= เป็นรุ่นล่าสุด หรือ ผู้เล่นกดเล่นต่อ)</summary>
        public static IEnumerator Run()
        {
            // Once a run has passed, later calls return at once without building the canvas again.
            if (Done) yield break;

            Build();
            SetStatus(Tr.T("กำลังตรวจสอบเวอร์ชัน..."), "");
            // รอ RanVersionGate จบก่อน (สูงสุด ~20s) — กันเช็ค 2 โมดัลซ้อน
            {
                float waitVer = 0f;
                while (!RanVersionGate.Checked && waitVer < 20f)
                {
                    // Each frame adds at most 0.25s, so a long hitch counts as only 0.25s and the
                    // 20s limit can stretch in real time; unscaled time keeps the wait running
                    // even when timeScale is 0.
                    waitVer += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
                    yield return null;
                }
            }
            // ข้อมูลเวอร์ชันมีปัญหา → หยุดที่นี่ ให้ RanVersionGate แสดงเหตุผล
            if (RanVersionGate.Blocked)
            {
                // Returns without Finish, so Done stays false and this canvas remains while the
                // version gate shows its modal.
                RanVersionGate.ShowModal();
                yield break;
            }
            SetStatus(Tr.T("กำลังตรวจสอบข้อมูลอัปเดต..."), "");

            while (true)
            {
                // Both steps run on every attempt, so a retry refetches the patch list as well as
                // the manifest; only manifest readiness decides whether to leave the loop.
                yield return RanPatchClient.Fetch();
                yield return RanMapBundles.GateEnsureManifest();
                if (RanMapBundles.GateManifestReady) break;

                var r = Ask(Tr.T("ตรวจสอบอัปเดตไม่สำเร็จ"),
                    Tr.T("เชื่อมต่อเซิร์ฟเวอร์อัปเดตไม่ได้\nตรวจสอบอินเทอร์เน็ตแล้วลองใหม่ หรือเล่นต่อด้วยข้อมูลในเครื่อง"),
                    Tr.T("ลองใหม่"), Tr.T("เล่นต่อ"));
                // Ask only finishes after a button is clicked, so buttonChoice is set when this
                // yield resumes; the left button loops back and tries again.
                yield return r;
                if (buttonChoice == 2) { Finish(); yield break; }  // เล่นต่อด้วย cache เดิม
                SetStatus(Tr.T("กำลังตรวจสอบข้อมูลอัปเดต..."), "");
            }

            // หา bundle ที่ยังไม่มี/ไม่ตรง
            string[] names = RanMapBundles.GateBundleNames;
            List<string> need = new List<string>();
            long totalBytes = 0;
            foreach (string n in names)
            {
                // Cached bundles add nothing to the count or total, so the dialog and the bar
                // cover only what will be downloaded.
                if (RanMapBundles.GateIsCached(n)) continue;
                need.Add(n);
                totalBytes += RanPatchClient.SizeOf(n);
            }

            // With nothing to fetch, no dialog appears and the run passes straight through.
            if (need.Count == 0)
            {
                // ครบแล้ว ไม่ต้องเช็ค/ไม่ต้องโชว์ → ผ่าน
                Debug.Log("[patch-gate] ข้อมูลครบและเป็นรุ่นล่าสุด - ผ่าน");
                Finish();
                yield break;
            }

            // แคปยืนยัน
            var choice = Ask(Tr.T("มีข้อมูลอัปเดตใหม่"),
                Tr.F("ต้องดาวน์โหลดเพิ่ม {0} รายการ\nขนาดรวม {1}\nแนะนำให้เชื่อมต่อ WiFi",
                    need.Count, Mb(totalBytes)),
                Tr.T("เริ่มดาวน์โหลด"), Tr.T("ออกจากเกม"));
            yield return choice;
            // Quitting here leaves Done false; only the left button goes on to the downloads.
            if (buttonChoice == 2) { RanAppQuit.Quit(); yield break; }   // ไม่เริ่ม

            // เริ่มดาวน์โหลด
            long doneBytes = 0;
            for (int fi = 0; fi < need.Count; fi++)
            {
                string name = need[fi];
                // A known size is what a finished file adds to doneBytes, so the bar lines up with
                // totalBytes, which was summed from the same sizes.
                long fileBytes = RanPatchClient.SizeOf(name);
                // ล้มได้ 3 รอบ (รอถอยหลัง 1.5s, 3s) แล้วถามผู้เล่น ลองใหม่/ออกจากเกม
                int round = 0;
                while (true)
                {
                    string url;
                    Hash128 hash;
                    // ไม่มีในรายการ → ข้ามไฟล์นี้
                    if (!RanMapBundles.GateDownloadInfo(name, out url, out hash)) break;

                    bool ok = false;
                    // Passing the hash hands caching of the bundle to Unity's asset bundle cache;
                    // the using block disposes the request after every attempt, including an
                    // aborted one.
                    using (UnityWebRequest req = UnityWebRequestAssetBundle.GetAssetBundle(url, hash))
                    {
                        var op = req.SendWebRequest();
                        float stall = 0f;
                        ulong lastBytes = 0;
                        // Polling each frame instead of yielding the operation lets this loop
                        // watch for stalls and refresh the status text and bar while bytes arrive.
                        while (!op.isDone)
                        {
                            // ไม่คืบ 30s = ตัดแล้วนับเป็นรอบที่ล้ม
                            if (req.downloadedBytes != lastBytes)
                            {
                                lastBytes = req.downloadedBytes;
                                stall = 0f;
                            }
                            else
                            {
                                // Only frames without new bytes add to the stall timer, capped at
                                // 0.25s per frame as in the version wait.
                                stall += Mathf.Min(Time.unscaledDeltaTime, 0.25f);
                            }
                            if (stall > 30f)
                            {
                                // The aborted request ends without success, so the result check
                                // below treats it as a failed attempt.
                                req.Abort();
                                break;
                            }

                            // Progress is finished files plus this file's bytes so far; e.g.
                            // doneBytes 40 MB and 10 MB received out of a 200 MB total shows 50 MB
                            // / 200 MB and 25%.
                            long live = doneBytes + (long)req.downloadedBytes;
                            SetStatus(
                                Tr.F("กำลังดาวน์โหลด ({0}/{1})", fi + 1, need.Count),
                                Tr.F("{0} / {1}", Mb(live), Mb(totalBytes)));
                            SetBar(totalBytes > 0 ? (float)live / totalBytes : 0);
                            yield return null;
                        }

                        if (req.result == UnityWebRequest.Result.Success)
                        {
                            // When the size list gives 0 for this file, the bytes actually
                            // received are added instead; SetBar clamps in case that pushes the
                            // sum past the total.
                            doneBytes += fileBytes > 0 ? fileBytes : (long)req.downloadedBytes;
                            ok = true;
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning(
                                "[patch-gate] โหลด " + name + " ล้ม (รอบ " + (round + 1) + "): " + req.error);
                        }
                    }
                    if (ok) break;

                    round++;
                    if (round < 3)
                    {
                        // Waits 1.5s after the first failure and 3s after the second; the third
                        // failure goes straight to the dialog below.
                        yield return new WaitForSecondsRealtime(1.5f * round);
                        continue;
                    }

                    var b = Ask(Tr.T("ดาวน์โหลดไม่สำเร็จ"),
                        Tr.F("โหลดไฟล์ '{0}' ไม่สำเร็จหลังลอง 3 รอบ\nตรวจสอบอินเทอร์เน็ตแล้วลองใหม่", name),
                        Tr.T("ลองใหม่"), Tr.T("ออกจากเกม"));
                    yield return b;
                    if (buttonChoice == 2)
                    {
                        RanAppQuit.Quit();
                        yield break;
                    }
                    // Retry restarts the count for the same file; files already finished are not
                    // downloaded again.
                    round = 0;
                }
            }

            SetStatus(Tr.T("ดาวน์โหลดเสร็จสิ้น"), "");
            // Forces a full bar even when skipped or size-less files left the running sum short of
            // the total.
            SetBar(1f);
            // A short real-time pause so the finished state is visible before the canvas is
            // destroyed.
            yield return new WaitForSecondsRealtime(0.6f);
            Debug.Log("[patch-gate] โหลดครบ " + need.Count + " ก้อน " + Mb(totalBytes));
            Finish();
        }

        /// <summary>
        /// Called on each path that lets the game go on; the null check lets it run whether or not
        /// the canvas still exists.
        /// </summary>
        static void Finish()
        {
            Done = true;
            if (root != null) Object.Destroy(root);
            root = null;
        }

        /// <summary>
        /// Uses binary units: below 1 GiB it shows MB with one decimal, e.g. 1,572,864 bytes gives
        /// 1.5 MB, and 1,610,612,736 bytes gives 1.50 GB.
        /// </summary>
        static string Mb(long bytes)
        {
            if (bytes < 1024L * 1024 * 1024) return string.Format("{0:0.0} MB", bytes / (1024f * 1024f));
            return string.Format("{0:0.00} GB", bytes / (1024f * 1024f * 1024f));
        }

        // ------ dialog ------

        static IEnumerator Ask(string title, string body, string leftCaption, string rightCaption)
        {
            // Reuses the status and detail texts for the dialog's title and body, so any download
            // progress text is replaced while the question is open.
            SetStatus(title, body);
            // Reset before the buttons appear, so a choice left over from an earlier dialog can't
            // end this wait at once.
            buttonChoice = 0;
            SetButtons(leftCaption, rightCaption);
            while (buttonChoice == 0) yield return null;
            // Hides the buttons after a choice so they can't be clicked again until the next Ask
            // shows them.
            buttonsRow.SetActive(false);
        }

        static void Build()
        {
            // Repeated calls reuse one canvas instead of stacking overlays.
            if (root != null) return;

            root = new GameObject("RanPatchGate");
            // Keeps the overlay alive across scene loads until Finish destroys it.
            Object.DontDestroyOnLoad(root);
            var canvasGo = new GameObject("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(root.transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A very high sorting order draws this overlay above screen-space canvases with lower
            // orders.
            canvas.sortingOrder = 31600;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales against 1920x1080 with width and height weighted equally, so the fixed pixel
            // sizes below keep their proportions on other screens.
            scaler.matchWidthOrHeight = 0.5f;

            var tint = Panel(canvasGo.transform, "Tint");
            var tintRect = tint.rectTransform;
            tintRect.anchorMin = Vector2.zero; tintRect.anchorMax = Vector2.one;
            tintRect.offsetMin = Vector2.zero; tintRect.offsetMax = Vector2.zero;
            tint.color = new Color(0.02f, 0.025f, 0.04f, 0.72f);
            // A full-screen tint that takes raycasts stops clicks from reaching UI underneath
            // while the gate is up.
            tint.raycastTarget = true;

            var box = Panel(canvasGo.transform, "Box");
            var boxRect = box.rectTransform;
            boxRect.anchorMin = new Vector2(0.5f, 0.5f);
            boxRect.anchorMax = new Vector2(0.5f, 0.5f);
            boxRect.sizeDelta = new Vector2(880, 360);
            RanUiSkin.ApplyFrame(box, 18);

            statusText = Label(box.transform, "Status", new Vector2(0, 108), new Vector2(820, 52), 32,
                new Color(1f, 0.84f, 0.35f), FontStyle.Bold);
            var sShadow = statusText.gameObject.AddComponent<Shadow>();
            sShadow.effectColor = new Color(0, 0, 0, 0.9f);
            sShadow.effectDistance = new Vector2(1.5f, -1.5f);

            detailText = Label(box.transform, "Detail", new Vector2(0, 26), new Vector2(800, 110), 26,
                new Color(0.94f, 0.95f, 0.97f), FontStyle.Normal);
            var dShadow = detailText.gameObject.AddComponent<Shadow>();
            dShadow.effectColor = new Color(0, 0, 0, 0.9f);
            dShadow.effectDistance = new Vector2(1.2f, -1.2f);

            // แถบดาวน์โหลด (ด้านล่างจอ)
            var holder = Panel(canvasGo.transform, "BarBack");
            barBack = holder.rectTransform;
            barBack.anchorMin = new Vector2(0.5f, 0);
            barBack.anchorMax = new Vector2(0.5f, 0);
            barBack.pivot = new Vector2(0.5f, 0);
            barBack.sizeDelta = new Vector2(1600, 36);
            barBack.anchoredPosition = new Vector2(0, 96);
            RanUiSkin.ApplyFrame(holder, 8);
            var fill = Panel(holder.transform, "Fill");
            barFill = fill;
            var fillRect = fill.rectTransform;
            fillRect.anchorMin = new Vector2(0, 0);
            // Anchored to the left edge and stretched vertically, so sizeDelta.x is the fill's
            // width in pixels, growing rightward from the 4px inset.
            fillRect.anchorMax = new Vector2(0, 1);
            fillRect.pivot = new Vector2(0, 0.5f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.sizeDelta = new Vector2(0, 0);
            fill.color = new Color(0.87f, 0.66f, 0.24f, 1f);
            fillRect.anchoredPosition = new Vector2(4, 0);
            // A height delta of -8 makes the fill 8px shorter than the bar, leaving a 4px margin
            // at top and bottom.
            fillRect.sizeDelta = new Vector2(0, -8);
            var fillGloss = Panel(fill.transform, "Gloss");
            var fillGrect = fillGloss.rectTransform;
            fillGrect.anchorMin = new Vector2(0, 0.55f);
            fillGrect.anchorMax = Vector2.one;
            fillGrect.offsetMin = Vector2.zero;
            fillGrect.offsetMax = Vector2.zero;
            fillGloss.color = new Color(1, 1, 1, 0.22f);
            // The gloss is decoration only and takes no raycasts.
            fillGloss.raycastTarget = false;
            percentText = Label(barBack, "Pct", new Vector2(0, 44), new Vector2(300, 34), 26,
                new Color(1f, 0.9f, 0.55f), FontStyle.Bold);
            var pShadow = percentText.gameObject.AddComponent<Shadow>();
            pShadow.effectColor = new Color(0, 0, 0, 0.9f);
            pShadow.effectDistance = new Vector2(1.5f, -1.5f);
            percentText.text = "0%";
            // Starts the bar empty; until layout has run, SetBar falls back to a 1600 width.
            SetBar(0);

            buttonsRow = new GameObject("Buttons", typeof(RectTransform));
            buttonsRow.transform.SetParent(box.transform, false);
            var bRow = (RectTransform)buttonsRow.transform;
            bRow.anchorMin = new Vector2(0.5f, 0.5f);
            bRow.anchorMax = new Vector2(0.5f, 0.5f);
            bRow.anchoredPosition = new Vector2(0, -122);
            bRow.sizeDelta = new Vector2(760, 70);
            // The left button always writes 1 and the right one 2; the listeners stay for the
            // canvas's lifetime, and only the captions change per dialog.
            MakeButton(bRow, "Left", new Vector2(-190, 0), new Color(0.16f, 0.52f, 0.22f),
                () => buttonChoice = 1, out leftLabel);
            MakeButton(bRow, "Right", new Vector2(190, 0), new Color(0.42f, 0.2f, 0.18f),
                () => buttonChoice = 2, out rightLabel);
            // Hidden until an Ask needs them.
            buttonsRow.SetActive(false);
        }

        static void SetButtons(string left, string right)
        {
            leftLabel.text = left;
            rightLabel.text = right;
            buttonsRow.SetActive(true);
        }

        static void SetStatus(string status, string detail)
        {
            // Null guards make this do nothing before Build, and null strings show as empty text.
            if (statusText != null) statusText.text = status ?? "";
            if (detailText != null) detailText.text = detail ?? "";
        }

        static void SetBar(float t)
        {
            if (barFill == null || barBack == null) return;
            t = Mathf.Clamp01(t);
            // barBack sizeDelta ปกติ 1600,36 แต่ขนาดจริงอาจต่างไป
            // → fill คำนวณจาก actual parent size แทน hardcode 1600 (กันเกิน 100%)
            float barW = barBack.rect.width > 1f ? barBack.rect.width : 1600f;
            // Removes the 4px inset on each side; e.g. t 0.5 on a 1600-wide bar gives (1600 - 8) *
            // 0.5 = 796 px of fill.
            float w = barW - 8;
            barFill.rectTransform.sizeDelta = new Vector2(t * w, -8);
            // Rounds to a whole percent, so 0.996 shows as 100%.
            if (percentText != null) percentText.text = string.Format("{0:0}%", t * 100f);
        }

        static void MakeButton(RectTransform parent, string name, Vector2 pos, Color back,
            UnityEngine.Events.UnityAction onClick, out Text label)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = new Vector2(0.5f, 0.5f);
            r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(330, 66);
            r.anchoredPosition = pos;
            go.GetComponent<Image>().color = back;
            var btn = go.GetComponent<Button>();
            btn.onClick.AddListener(onClick);
            RanUiSkin.ApplyButton(btn, 8, true);
            // The label covers the whole button but takes no raycasts, so clicks land on the
            // button.
            label = Label(r, "T", Vector2.zero, new Vector2(330, 66), 28, Color.white, FontStyle.Bold);
            var lShadow = label.gameObject.AddComponent<Shadow>();
            lShadow.effectColor = new Color(0, 0, 0, 0.85f);
            lShadow.effectDistance = new Vector2(1.2f, -1.2f);
        }

        static Image Panel(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            // Returns the Image so callers can set its color and reach its layout through
            // rectTransform.
            return go.GetComponent<Image>();
        }

        static Text Label(Transform parent, string name, Vector2 pos, Vector2 size,
            int fontSize, Color ink, FontStyle style)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = new Vector2(0.5f, 0.5f);
            r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = pos;
            var text = go.GetComponent<Text>();
            text.font = RanFont.Main;
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = ink;
            // Labels never take raycasts, so text over a button doesn't block its clicks.
            text.raycastTarget = false;
            return text;
        }
    }
}
