using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.UI
{
	// An input field low on a phone screen can be small or covered by the on-screen keyboard. This draws
	// the focused field's own text again, larger, in a strip pinned to the top of the screen - above the
	// keyboard and readable at arm's length. The field itself keeps working; this only shows it.
	public sealed class RanTypingPreview : MonoBehaviour
	{
	    static RanTypingPreview instance;

	    Canvas canvas;
	    RectTransform bar;
	    Text caption;
	    Text body;
	    RectTransform bodyRect;
	    InputField current;

	    /// <summary>
	    /// The host exists before the first scene loads and persists across scenes, so no scene
	    /// needs to place it.
	    /// </summary>
	    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	    static void Install()
	    {
	        if (instance != null)
	            return;
	        GameObject host = new GameObject("RanTypingPreview");
	        Object.DontDestroyOnLoad(host);
	        instance = host.AddComponent<RanTypingPreview>();
	    }

	    void Build()
	    {
	        GameObject root = new GameObject("TypingPreviewCanvas", typeof(Canvas), typeof(CanvasScaler));
	        root.transform.SetParent(transform, false);
	        canvas = root.GetComponent<Canvas>();
	        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
	        // Below the roster diagnostic panel's 31500.
	        canvas.sortingOrder = 31000;

	        CanvasScaler scaler = root.GetComponent<CanvasScaler>();
	        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
	        scaler.referenceResolution = new Vector2(1280f, 720f);
	        // Matching on height keeps the 64-unit bar a fixed share of screen height.
	        scaler.matchWidthOrHeight = 1f;

	        GameObject bg = new GameObject("Bar", typeof(RectTransform), typeof(Image));
	        bg.transform.SetParent(root.transform, false);
	        bar = bg.GetComponent<RectTransform>();
	        bar.anchorMin = new Vector2(0.12f, 1f);
	        bar.anchorMax = new Vector2(0.88f, 1f);
	        bar.pivot = new Vector2(0.5f, 1f);
	        bar.sizeDelta = new Vector2(0f, 64f);
	        Image panel = bg.GetComponent<Image>();
	        panel.color = new Color(0.04f, 0.045f, 0.06f, 0.94f);
	        // The strip must not take touches meant for the UI under it.
	        panel.raycastTarget = false;

	        GameObject edge = new GameObject("Edge", typeof(RectTransform), typeof(Image));
	        edge.transform.SetParent(bar, false);
	        RectTransform er = edge.GetComponent<RectTransform>();
	        er.anchorMin = new Vector2(0f, 0f);
	        er.anchorMax = new Vector2(1f, 0f);
	        er.pivot = new Vector2(0.5f, 0f);
	        er.sizeDelta = new Vector2(0f, 2f);
	        Image ei = edge.GetComponent<Image>();
	        ei.color = new Color(1f, 0.86f, 0.36f, 0.9f);
	        ei.raycastTarget = false;

	        caption = NewText("Caption", 13, new Color(0.72f, 0.74f, 0.8f), TextAnchor.UpperLeft);
	        RectTransform cr = caption.transform as RectTransform;
	        cr.anchorMin = new Vector2(0f, 1f); cr.anchorMax = new Vector2(1f, 1f); cr.pivot = new Vector2(0f, 1f);
	        cr.offsetMin = new Vector2(14f, -22f); cr.offsetMax = new Vector2(-14f, -4f);

	        GameObject clip = new GameObject("Clip", typeof(RectTransform), typeof(RectMask2D));
	        clip.transform.SetParent(bar, false);
	        RectTransform clipRect = clip.GetComponent<RectTransform>();
	        clipRect.anchorMin = Vector2.zero; clipRect.anchorMax = Vector2.one;
	        clipRect.offsetMin = new Vector2(14f, 6f); clipRect.offsetMax = new Vector2(-14f, -22f);

	        body = NewText("Body", 24, Color.white, TextAnchor.MiddleLeft);
	        // NewText parents to bar, so bar must exist first. Body then moves into the clip so
	        // the RectMask2D trims it.
	        body.transform.SetParent(clip.transform, false);
	        body.horizontalOverflow = HorizontalWrapMode.Overflow;
	        // Typed angle brackets show as typed instead of being read as markup.
	        body.supportRichText = false;
	        bodyRect = body.transform as RectTransform;
	        // the text keeps filling the clip as it is typed, so it scrolls like a real field instead of
	        // wrapping into two unreadable lines
	        bodyRect.anchorMin = Vector2.zero; bodyRect.anchorMax = Vector2.one;
	        bodyRect.offsetMin = bodyRect.offsetMax = Vector2.zero;

	        bar.gameObject.SetActive(false);
	    }

	    Text NewText(string name, int size, Color colour, TextAnchor anchor)
	    {
	        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Text));
	        go.transform.SetParent(bar, false);
	        Text t = go.GetComponent<Text>();
	        t.font = RanFont.Main;
	        t.fontSize = size;
	        t.color = colour;
	        t.alignment = anchor;
	        t.raycastTarget = false;
	        t.verticalOverflow = VerticalWrapMode.Overflow;
	        return t;
	    }

	    void LateUpdate()
	    {
	        // the PC layout gets no preview
	        InputField focused = RanPcSkillBar.UsesPcLayout ? null : Focused();
	        // Clearing current makes the caption refresh when the same field is focused again.
	        if (focused == null)
	        {
	            if (bar != null && bar.gameObject.activeSelf)
	                bar.gameObject.SetActive(false);
	            current = null;
	            return;
	        }
	        // Built on the first frame a field qualifies.
	        if (canvas == null)
	            Build();

	        // start under the notch / status bar, otherwise the two sit on the same line
	        float topOffsetPx = (Screen.height - Screen.safeArea.yMax) / Mathf.Max(0.0001f, canvas.scaleFactor);
	        bar.anchoredPosition = new Vector2(0f, -(topOffsetPx + 4f));

	        if (focused != current)
	        {
	            current = focused;
	            Text hint = focused.placeholder as Text;
	            caption.text = string.IsNullOrEmpty(hint != null ? hint.text : null) ? Tr.T("กำลังพิมพ์") : hint.text;
	        }

	        string source = focused.text ?? string.Empty;
	        // Masked kinds are replaced with one '*' per character, so the preview never shows the
	        // secret. Because the length is unchanged, the caret index still fits.
	        if (focused.inputType == InputField.InputType.Password || focused.contentType == InputField.ContentType.Password ||
	            focused.contentType == InputField.ContentType.Pin || focused.GetComponent<RanMaskedPasswordField>() != null)
	            source = new string('*', source.Length);
	        // The clamp keeps both Substring calls in range even if the caret index runs past the
	        // text.
	        int caret = Mathf.Clamp(focused.caretPosition, 0, source.Length);
	        // The caret shows for 0.55 s of each second. Unscaled time keeps it blinking when
	        // timeScale is 0.
	        bool blink = (Time.unscaledTime % 1f) < 0.55f;
	        body.text = source.Substring(0, caret) + (blink ? "|" : " ") + source.Substring(caret);

	        // once the text is wider than the strip, right-align it so its end stays in view
	        float room = ((RectTransform)bodyRect.parent).rect.width;
	        body.alignment = body.preferredWidth > room ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;

	        if (!bar.gameObject.activeSelf)
	            bar.gameObject.SetActive(true);
	    }

	    // Only a focused field whose top lies in the lower part of the screen, where the on-screen
	    // keyboard may cover it, gets the preview.
	    static InputField Focused()
	    {
	        EventSystem es = EventSystem.current;
	        GameObject selected = es != null ? es.currentSelectedGameObject : null;
	        if (selected == null)
	            return null;
	        InputField field = selected.GetComponent<InputField>();
	        if (field == null || !field.isFocused || !field.isActiveAndEnabled)
	            return null;
	        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners[1]
	        // is the top edge.
	        Vector3[] corners = new Vector3[4];
	        ((RectTransform)field.transform).GetWorldCorners(corners);
	        Canvas host = field.GetComponentInParent<Canvas>();
	        float fieldTop = corners[1].y;
	        // On an overlay canvas the world corners are already screen pixels. Other canvases are
	        // projected through their camera, and without a camera the world y is used as it is.
	        if (host != null && host.renderMode != RenderMode.ScreenSpaceOverlay && host.worldCamera != null)
	            fieldTop = host.worldCamera.WorldToScreenPoint(corners[1]).y;
	        // On a 2400-pixel-tall screen, a field whose top is below 1440 pixels gets the
	        // preview.
	        return fieldTop < Screen.height * 0.6f ? field : null;
	    }
	}
}
