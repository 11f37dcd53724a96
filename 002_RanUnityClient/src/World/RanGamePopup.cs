/*
 * Prefetch creates a persistent Runner that downloads a JSON reply and then the image it names,
 * leaving both in static fields. The Runner's Update polls until the texture is ready, a HUD
 * instance exists and no loading screen is up, then calls Show. Show builds its own overlay canvas
 * with the image, an optional link, a hide-for-today toggle and a close button. The hide choice is
 * stored as id plus date, so it lapses when either one changes.
 */
using System.Collections;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace RanUnityClient.World
{
    /// <summary>
    /// ป๊อปอัป "ประกาศหน้าเกม" ตามคอนเฟิกเว็บ — แสดงตอน HUD พร้อมแค่ครั้งเดียวต่อเซสชัน, กด ×
    /// ปิด หรือติ๊ก "วันนี้ไม่แสดงอีก" (นับวันตามเวลาไทย UTC+7)
    /// </summary>
    public static class RanGamePopup
    {
        const string ApiUrl = "https://game.example/api/gamepopup";
        const string PrefHide = "ran.gamepopup.hide"; // = "id|YYYYMMDD(ไทย)"
        /// <summary>
        /// Applies only to the config request; the image request sets its own 20-second timeout.
        /// </summary>
        const int TimeoutSeconds = 8;

        /// <summary>
        /// started guards Prefetch against repeat calls and shown guards Show in Runner.Update;
        /// neither is reset, so the popup appears at most once per process.
        /// </summary>
        static bool started, shown;
        /// <summary>
        /// Filled by Runner.Fetch and read by Show; texture stays null until the image decodes and
        /// is nulled again when the popup closes.
        /// </summary>
        static Reply data;
        static Texture2D texture;
        static Runner runner;

        /// <summary>เรียกจาก bootstrap — ดึง JSON + รูปรอไว้ให้พร้อมตอน HUD ขึ้น</summary>
        public static void Prefetch()
        {
            if (started) return;
            // Set before the recovery check, so a prefetch skipped in recovery mode is not retried
            // later.
            started = true;
            if (RanPage.IsLite && RanPage.Recovery) return; // โหมดกู้คืน: ไม่ดึงป๊อปอัปจากเว็บ

            var go = new GameObject("RanGamePopup");
            // Keeps the Runner polling across scene loads while it waits for the HUD.
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
            runner.StartCoroutine(runner.Fetch());
        }

        /// <summary>
        /// Adds seven hours to UTC before formatting, e.g. 18:30 UTC becomes 01:30 of the next day,
        /// so the hide flag rolls over at Thai midnight.
        /// </summary>
        static string TodayThai => (System.DateTime.UtcNow + System.TimeSpan.FromHours(7)).ToString("yyyyMMdd");

        static bool HiddenToday(string id)
        {
            // Matches only when both the id and today's date equal the stored value. Any
            // PlayerPrefs exception counts as not hidden, so the popup is shown.
            try { return PlayerPrefs.GetString(PrefHide, "") == id + "|" + TodayThai; } catch { return false; }
        }

        static void HideToday(string id)
        {
            // Overwrites one shared value, so only the most recently hidden popup is remembered.
            try { PlayerPrefs.SetString(PrefHide, id + "|" + TodayThai); PlayerPrefs.Save(); } catch { }
        }

        static void Show()
        {
            // Falls back to the built-in legacy font when RanFont.Main is null.
            Font font = RanFont.Main ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            var go = new GameObject("RanGamePopupCanvas", typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay above screen-space canvases that use lower
            // orders.
            canvas.sortingOrder = 32600;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 845);
            // With match set to 1 the scale follows screen height only, so the canvas is always
            // 845 units tall and its width grows with the aspect ratio.
            scaler.matchWidthOrHeight = 1f; // จอกว้างกว่า = ลากซ้าย-ขวา
            go.AddComponent<GraphicRaycaster>();

            var backdrop = Rect("Backdrop", go.transform);
            Stretch(backdrop);
            backdrop.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            // รูป — สูงคงที่ กว้างตามสัดส่วน (ไม่เกิน 90% ของความกว้างจอ)
            float canvasW = 845f * Screen.width / Mathf.Max(1f, Screen.height);
            // Max guards against a zero-height texture; the image width is then derived from the
            // fixed height.
            float aspect = (float)texture.width / Mathf.Max(1, texture.height);
            const float imgH = 625.3f;
            float imgW = imgH * aspect;
            // Trace: a 2:1 image is 1250.6 wide, which is under 0.9*1502 ≈ 1352, so it stays; a
            // 3:1 image (1876) is capped to 1352, and the next line shrinks its height to about
            // 451.
            if (imgW > canvasW * 0.9f) { imgW = canvasW * 0.9f; }
            const float imgY = 24f;
            float imgHeight = imgW / aspect;

            var pic = Rect("Picture", go.transform);
            pic.sizeDelta = new Vector2(imgW, imgHeight);
            pic.anchoredPosition = new Vector2(0f, imgY);
            pic.gameObject.AddComponent<RawImage>().texture = texture;
            // The picture is clickable only when a link exists and it is not a top-up URL while
            // RanPlatformRules.HideTopup is set.
            if (!string.IsNullOrEmpty(data.link) &&
                !(RanPlatformRules.HideTopup && RanPlatformRules.IsTopupUrl(data.link)))
            {
                // The link is copied to a local so the listener keeps this value instead of
                // reading the static data when clicked.
                var url = data.link;
                pic.gameObject.AddComponent<Button>().onClick.AddListener(() => Application.OpenURL(url));
            }

            // Captured by both listeners below: the row toggles it and the close button reads it.
            bool hideToday = false;

            // "วันนี้ไม่แสดงอีก" — ใต้รูป: กล่องติ๊ก + ข้อความ (สีขาว, กดได้ทั้งแถว)
            var box = Rect("HideToday", go.transform);
            box.sizeDelta = new Vector2(360f, 48f);
            // The row's half-width of 180 aligns its left edge with the image's left edge, and its
            // centre sits 34 units below the image's bottom edge.
            box.anchoredPosition = new Vector2(-imgW * 0.5f + 180f, imgY - imgHeight * 0.5f - 34f);
            box.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f); // แตะเป้า (รับอินพุต ≈ ไม่มองเห็น)
            var checkbox = Rect("Box", box);
            checkbox.sizeDelta = new Vector2(34f, 34f);
            checkbox.anchoredPosition = new Vector2(-160f, 0f);
            checkbox.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.12f, 0.95f);
            var boxOutline = checkbox.gameObject.AddComponent<Outline>();
            boxOutline.effectColor = new Color(1f, 1f, 1f, 0.8f); boxOutline.effectDistance = new Vector2(2f, -2f);
            var tick = Rect("Tick", checkbox);
            tick.sizeDelta = new Vector2(22f, 22f);
            var tickImg = tick.gameObject.AddComponent<Image>();
            tickImg.color = new Color(1f, 0.8f, 0.2f);
            // The tick starts hidden to match hideToday being false.
            tickImg.enabled = false;
            var tickLabel = Label(box, font, Tr.T("วันนี้ไม่แสดงอีก"), 26, TextAnchor.MiddleLeft);
            tickLabel.rectTransform.sizeDelta = new Vector2(300f, 48f);
            tickLabel.rectTransform.anchoredPosition = new Vector2(10f, 0f);
            box.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                hideToday = !hideToday;
                tickImg.enabled = hideToday;
            });

            // ปุ่ม × — มุมบนขวาของรูป
            var closeBtn = Rect("Close", go.transform);
            closeBtn.sizeDelta = new Vector2(64f, 64f);
            // Centred 6 units inside the image's top-right corner, so the 64-unit button straddles
            // the corner.
            closeBtn.anchoredPosition = new Vector2(imgW * 0.5f - 6f, imgY + imgHeight * 0.5f - 6f);
            closeBtn.gameObject.AddComponent<Image>().color = new Color(0.78f, 0.1f, 0.12f, 1f);
            var closeOutline = closeBtn.gameObject.AddComponent<Outline>();
            closeOutline.effectColor = Color.white; closeOutline.effectDistance = new Vector2(2f, -2f);
            var closeLabel = Label(closeBtn, font, "×", 44, TextAnchor.MiddleCenter);
            closeLabel.rectTransform.sizeDelta = new Vector2(64f, 64f);
            closeBtn.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // data.id cannot be empty here because Fetch substitutes the image URL for a
                // missing id.
                if (hideToday) HideToday(data.id);
                // Destroying the canvas removes all its children; the texture is destroyed
                // separately because a runtime Texture2D is not owned by any GameObject.
                Object.Destroy(go);
                if (texture != null) { Object.Destroy(texture); texture = null; }
            });

            Debug.Log("[GamePopup] shown id=" + data.id);
        }

        /// <summary>
        /// Every element is created centre-anchored with a centre pivot, so anchoredPosition is an
        /// offset from the parent's centre.
        /// </summary>
        static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            return rt;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        static Text Label(Transform parent, Font font, string text, int size, TextAnchor align)
        {
            var rt = Rect("Text", parent);
            var label = rt.gameObject.AddComponent<Text>();
            label.font = font;
            label.text = text;
            label.fontSize = size;
            label.alignment = align;
            label.color = Color.white;
            // Labels ignore raycasts, so taps on the hide-today text reach the row's Button
            // beneath.
            label.raycastTarget = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            var outline = rt.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
            outline.effectDistance = new Vector2(2f, -2f);
            return label;
        }

        /// <summary>
        /// JsonUtility fills these fields by matching JSON key names: on enables the popup, url is
        /// fetched as the image, link becomes the click target and id is the hide key.
        /// </summary>
        [System.Serializable]
        class Reply
        {
            public bool on;
            public string id;
            public string url;
            public string link;
        }

        sealed class Runner : MonoBehaviour
        {
            public IEnumerator Fetch()
            {
                using (var req = UnityWebRequest.Get(ApiUrl))
                {
                    req.timeout = TimeoutSeconds;
                    yield return req.SendWebRequest();
                    // A network or HTTP failure ends quietly, leaving texture null so Update never
                    // shows anything.
                    if (req.result != UnityWebRequest.Result.Success) yield break;
                    try { data = JsonUtility.FromJson<Reply>(req.downloadHandler.text); }
                    catch (System.Exception e) { Debug.LogWarning("[GamePopup] parse: " + e.Message); yield break; }
                }
                // Nothing is downloaded unless the reply is on and names an image.
                if (data == null || !data.on || string.IsNullOrEmpty(data.url)) yield break;
                if (string.IsNullOrEmpty(data.id)) data.id = data.url;
                // The hidden-today check runs before the image download, so a hidden popup costs
                // no image traffic.
                if (HiddenToday(data.id)) yield break;

                using (var req = UnityWebRequest.Get(data.url))
                {
                    req.timeout = 20;
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning("[GamePopup] image " + data.url + ": " + req.error);
                        yield break;
                    }
                    // LoadImage replaces the 2x2 size with the decoded size, and true marks the
                    // texture non-readable so its CPU-side copy can be released.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (tex.LoadImage(req.downloadHandler.data, true)) texture = tex;
                    else { Object.Destroy(tex); Debug.LogWarning("[GamePopup] ถอดรูปไม่ได้ (ต้องเป็น jpg/png): " + data.url); }
                }
            }

            float nextCheck;

            void Update()
            {
                // The cheap checks run every frame, but the HUD lookup runs only every 0.5 s of
                // unscaled time, so a timeScale of zero does not stall it.
                if (shown || texture == null || Time.unscaledTime < nextCheck) return;
                nextCheck = Time.unscaledTime + 0.5f; // ไม่ต้องถี่กว่านี้ — มีแค่จังหวะเปิด HUD
                var hud = RanHudMobile.Instance; // "พร้อม" = มี HUD + ไม่อยู่หน้าโหลด
                if (hud == null || RanLoadingScreen.IsShowing) return;

                // shown is set before Show, so an exception inside Show cannot trigger a second
                // attempt.
                shown = true;
                Show();
            }
        }
    }
}
