using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Version gate — the server ships its required version + download url in
    /// config.ini.  The installed build is the SOURCE OF TRUTH: no result is
    /// remembered between launches, so an old install is blocked immediately
    /// and the download button only appears when a download url is known.
    /// Behind → the login scene is sealed behind a fullscreen modal and it
    /// cannot be dismissed from inside the game.
    /// </summary>
    public static class RanVersionGate
    {
        public static string Required { get; private set; } = "";
        public static string DownloadUrl { get; private set; } = "";
        public static bool Blocked { get; private set; }

        /// <summary>Installed build — whatever PlayerSettings was compiled into
        /// this machine's executable, read from Unity directly so nothing can
        /// ever cache a stale value.</summary>
        public static string Current => Application.version;

        /// <summary>False until a config has been read in this session.</summary>
        public static bool Checked { get; private set; }

        public static void Read(string configText)
        {
            // Everything is reset before parsing so a second Read never carries over earlier
            // values. Checked is set even when the config is empty.
            Required = "";
            DownloadUrl = "";
            Blocked = false;
            Checked = true;
            if (string.IsNullOrWhiteSpace(configText))
                return;   // old server, no version keys → never blocks

            const string vKey = "Version:";
            const string dKey = "Download:";
            const string bundleKey = "BundleBasePc:";
            // Splitting on both \r and \n turns CRLF into extra empty lines, which trim to nothing
            // and match no key.
            foreach (var raw in configText.Split('\r', '\n'))
            {
                var line = raw.Trim();
                // Keys are case-insensitive prefixes. A repeated key keeps its last value.
                if (line.StartsWith(vKey, System.StringComparison.OrdinalIgnoreCase))
                    Required = line.Substring(vKey.Length).Trim();
                else if (line.StartsWith(dKey, System.StringComparison.OrdinalIgnoreCase))
                    DownloadUrl = line.Substring(dKey.Length).Trim();
                else if (line.StartsWith(bundleKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    // The server tells every client where the bundle packs live,
                    // so moving the packs never means rebuilding the game.
                    var path = line.Substring(bundleKey.Length).Trim();
                    // An empty path removes any stored value instead of saving an empty string.
                    if (path.Length > 0) PlayerPrefs.SetString("ep9.bundleBasePc", path);
                    else PlayerPrefs.DeleteKey("ep9.bundleBasePc");
                }
            }
            // Without a Version key the gate never blocks, even if Download is set.
            if (Required.Length == 0)
                return;   // nothing to compare against
            // Only a strictly older install blocks. An equal or newer one passes.
            Blocked = Compare(Current, Required) < 0;
            Debug.Log($"[Version] เวอร์ชันเครื่องนี้ {Current} / เซิร์ฟต้องการ {Required}"
                      + (Blocked ? " -> ต้องอัปเดตก่อน" : " -> ผ่าน"));
        }

        /// <summary>Numeric dotted compare ("1.1.10" > "1.1.9"); non-numeric
        /// parts compare as 0 so a stray letter rounds down harmlessly.</summary>
        public static int Compare(string a, string b)
        {
            // Reads leading digits only: "10b" is 10 and "b1" is 0.
            int Num(string s)
            {
                int n = 0;
                foreach (var ch in s)
                {
                    if (ch < '0' || ch > '9') break;
                    n = n * 10 + (ch - '0');
                }
                return n;
            }
            var pa = (a ?? "").Split('.');
            var pb = (b ?? "").Split('.');
            // Missing trailing parts count as 0, so "1.2" equals "1.2.0". Example: "1.1.10"
            // against "1.1.9" first differs at the third part, and 10 > 9 gives 1.
            int len = Mathf.Max(pa.Length, pb.Length);
            for (int i = 0; i < len; i++)
            {
                int x = i < pa.Length ? Num(pa[i]) : 0;
                int y = i < pb.Length ? Num(pb[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private static GameObject modal;

        /// <summary>Fullscreen, unclosable.  The download button launches the
        /// browser and then quits; there is no way back into login.</summary>
        public static void ShowModal()
        {
            // A second call only reactivates the first modal, so its text keeps the versions that
            // were shown when it was built.
            if (modal != null)
            {
                modal.SetActive(true);
                return;
            }
            modal = new GameObject("RanVersionGate");
            // The modal survives scene loads, so loading login cannot remove the gate.
            Object.DontDestroyOnLoad(modal);

            var canvasGo = new GameObject("Canvas", typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(modal.transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sits above the splash canvas (1000) and within Canvas sortingOrder's 16-bit
            // range.
            canvas.sortingOrder = 32000;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // Full-screen tint that swallows every click underneath.
            var tint = Panel(canvasGo.transform, "Tint");
            var tintRect = tint.rectTransform;
            tintRect.anchorMin = Vector2.zero;
            tintRect.anchorMax = Vector2.one;
            tintRect.offsetMin = Vector2.zero;
            tintRect.offsetMax = Vector2.zero;
            tint.color = new Color(0f, 0f, 0f, 0.86f);
            // As a raycast target on the topmost canvas, the tint absorbs every click meant for UI
            // below it.
            tint.raycastTarget = true;

            var box = Panel(canvasGo.transform, "Box");
            var boxRect = box.rectTransform;
            boxRect.anchorMin = boxRect.anchorMax = new Vector2(0.5f, 0.5f);
            boxRect.sizeDelta = new Vector2(860f, 470f);
            boxRect.anchoredPosition = Vector2.zero;
            RanUiSkin.ApplyFrame(box, RanUiSkin.PanelRadius);

            Text(box.transform, "Title", new Vector2(0f, 168f), new Vector2(800f, 62f),
                Tr.T("มีเวอร์ชันใหม่ ต้องอัปเดตก่อนเข้าเล่น"), 38, new Color(1f, 0.84f, 0.35f));
            Text(box.transform, "TitleEn", new Vector2(0f, 122f), new Vector2(800f, 40f),
                Tr.Pick("A new version is required to play", ""), 22, new Color(0.72f, 0.74f, 0.8f));
            var body = Tr.F("เวอร์ชันในเครื่องของคุณ  <b>{0}</b>\n", Current)
                     + Tr.F("เวอร์ชันล่าสุดของเซิร์ฟเวอร์  <b>{0}</b>\n\n", Required)
                     + Tr.T("กรุณาดาวน์โหลดตัวเกมเวอร์ชันใหม่แล้วติดตั้งทับ\n" +
                            "จากนั้นจึงเข้าเกมได้ตามปกติ");
            var bodyText = Text(box.transform, "Body", new Vector2(0f, 6f),
                new Vector2(760f, 190f), body, 26, new Color(0.92f, 0.93f, 0.96f));
            bodyText.supportRichText = true;

            bool hasUrl = DownloadUrl.Length > 0;
            float btnW = hasUrl ? 330f : 260f;
            float gap = 24f;
            // The two buttons are centred as a pair. At 330 wide with a 24 gap, Download lands at
            // -177 and Quit at +177, 684 wide in total inside the 860 box. Without a URL, a single
            // 260-wide Quit sits at 0.
            float row = hasUrl ? -(btnW + gap) * 0.5f : 0f;
            if (hasUrl)
            {
                Button(box.transform, "Download", new Vector2(row, -168f), new Vector2(btnW, 78f),
                    Tr.T("ไปหน้าดาวน์โหลด"), new Color(0.16f, 0.52f, 0.22f),
                    () => { Application.OpenURL(DownloadUrl); Quit(); });
                row += btnW + gap;
            }
            Button(box.transform, "Quit", new Vector2(row, -168f), new Vector2(btnW, 78f),
                Tr.T("ปิดเกม"), new Color(0.42f, 0.16f, 0.16f), Quit);
        }

        private static void Quit() { RanAppQuit.Quit(); }

        // -- plain uGUI pieces, no prefabs / no external fonts ----------------

        private static Image Panel(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            return go.GetComponent<Image>();
        }

        private static Text Text(Transform parent, string name, Vector2 pos, Vector2 size,
                                 string content, int fontSize, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = pos;
            var t = go.GetComponent<Text>();
            t.font = RanFont.Main;
            t.fontSize = fontSize;
            t.color = color;
            t.text = content;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Long text spills past the rect vertically instead of being cut off.
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        private static void Button(Transform parent, string name, Vector2 pos, Vector2 size,
                                   string caption, Color back, System.Action onClick)
        {
            var panel = Panel(parent, name);
            var r = panel.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = pos;
            panel.color = back;
            Text(panel.transform, "Caption", Vector2.zero, size, caption, 27, Color.white);
            var btn = panel.gameObject.AddComponent<Button>();
            // ApplyPressResponse's ColorTint acts on this panel.
            btn.targetGraphic = panel;
            btn.onClick.AddListener(() => onClick());
            // Both button colours count as accent (green: saturation 0.69, value 0.52; red: 0.62,
            // 0.42), so they get the bronze "on" art when the sheet exists.
            RanUiSkin.ApplyButton(btn, radius: 8, sheen: true);
        }
    }
}
