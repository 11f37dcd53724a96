using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// The alert dialog of the login flow and of server notices: a title, a message and one OK
    /// button, over everything else on screen. A second alert while one is open replaces its text.
    /// </summary>
    public static class RanLoginAlert
    {
        static GameObject root;
        static Text titleText, bodyText;

        public static void Show(string title, string message)
        {
            Debug.Log("[alert] " + title + ": " + message);
            if (root == null) Build();
            titleText.text = title ?? string.Empty;
            bodyText.text = message ?? string.Empty;
            root.SetActive(true);
        }

        static void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        static void Build()
        {
            root = new GameObject("RanLoginAlert", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // The alert outlives a scene change until the player closes it.
            Object.DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the patch gate (31600), so an alert raised during the gate can be read.
            canvas.sortingOrder = 31700;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // The tint takes every click, so nothing behind the alert reacts while it is open.
            var tint = Panel(root.transform, "Tint", Vector2.zero, Vector2.zero);
            tint.rectTransform.anchorMin = Vector2.zero;
            tint.rectTransform.anchorMax = Vector2.one;
            tint.color = new Color(0f, 0f, 0f, 0.6f);

            var box = Panel(root.transform, "Box", Vector2.zero, new Vector2(820, 420));
            RanUiSkin.ApplyFrame(box, 18);
            titleText = Label(box.transform, "Title", new Vector2(0, 150), new Vector2(760, 56), 32, new Color(1f, 0.84f, 0.35f), FontStyle.Bold);
            bodyText = Label(box.transform, "Message", new Vector2(0, 10), new Vector2(760, 210), 26, new Color(0.94f, 0.95f, 0.97f), FontStyle.Normal);

            var ok = Panel(box.transform, "Ok", new Vector2(0, -150), new Vector2(300, 66));
            ok.color = new Color(0.16f, 0.52f, 0.22f);
            ok.raycastTarget = true;
            var button = ok.gameObject.AddComponent<Button>();
            button.targetGraphic = ok;
            button.onClick.AddListener(Hide);
            RanUiSkin.ApplyButton(button, 8);
            Label(ok.transform, "Label", Vector2.zero, new Vector2(300, 66), 28, Color.white, FontStyle.Bold).text = Tr.Pick("ตกลง", "OK");
        }

        static Image Panel(Transform parent, string name, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return go.GetComponent<Image>();
        }

        static Text Label(Transform parent, string name, Vector2 pos, Vector2 size, int fontSize, Color ink, FontStyle style)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            var text = go.GetComponent<Text>();
            text.font = RanFont.Main;
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.color = ink;
            text.raycastTarget = false;
            return text;
        }
    }
}
