using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI
{
    /// <summary>
    /// Password entry over a Unity InputField: the real text is made transparent and a
    /// `*` mask label is drawn on top, while the caret and selection rendering stay with
    /// the real component.
    /// </summary>
    [RequireComponent(typeof(InputField))]
    public sealed class RanMaskedPasswordField : MonoBehaviour
    {
        const char MaskChar = '*';

        InputField field;
        Text maskLabel;
        bool ready;

        void Awake() => Setup();

        /// <summary>
        /// Setup runs from both Awake and OnEnable. If the text component is missing it returns
        /// early and retries on the next enable.
        /// </summary>
        void OnEnable()
        {
            Setup();
            if (ready) Refresh(field.text);
        }

        void Setup()
        {
            if (ready) return;
            field = GetComponent<InputField>();
            if (field == null || field.textComponent == null) return;

            // Custom content with Password input keeps the typed characters as they are, but the
            // field itself treats them as secret. The mask label draws the visible stars.
            field.contentType = InputField.ContentType.Custom;
            field.inputType = InputField.InputType.Password;
            field.keyboardType = TouchScreenKeyboardType.Default;
            field.characterValidation = InputField.CharacterValidation.None;
            field.lineType = InputField.LineType.SingleLine;

            Text real = field.textComponent;
            Color realColor = real.color;
            Color clear = realColor;
            clear.a = 0f;
            // The real text stays laid out for the caret and selection, but becomes invisible.
            real.color = clear;
            // Without a custom color the caret takes the text color and would be transparent too.
            field.customCaretColor = true;
            field.caretColor = new Color(1f, 0.84f, 0.32f);

            var labelObject = new GameObject("MaskLabel", typeof(Text));
            labelObject.transform.SetParent(real.transform.parent, false);
            // The mask is placed just after the real text so it draws on top of it.
            labelObject.transform.SetSiblingIndex(real.transform.GetSiblingIndex() + 1);
            maskLabel = labelObject.GetComponent<Text>();
            maskLabel.font = real.font;
            maskLabel.fontSize = real.fontSize;
            maskLabel.fontStyle = real.fontStyle;
            maskLabel.alignment = real.alignment;
            maskLabel.lineSpacing = real.lineSpacing;
            maskLabel.supportRichText = false;
            maskLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            maskLabel.verticalOverflow = VerticalWrapMode.Overflow;
            maskLabel.raycastTarget = false;
            maskLabel.color = new Color(realColor.r, realColor.g, realColor.b, 1f);

            RectTransform sourceRect = real.rectTransform;
            RectTransform labelRect = maskLabel.rectTransform;
            labelRect.anchorMin = sourceRect.anchorMin;
            labelRect.anchorMax = sourceRect.anchorMax;
            labelRect.pivot = sourceRect.pivot;
            labelRect.offsetMin = sourceRect.offsetMin;
            labelRect.offsetMax = sourceRect.offsetMax;

            // The ready guard keeps this listener from being added twice.
            field.onValueChanged.AddListener(Refresh);
            RanKeyboardLangBadge.Attach(field);
            ready = true;
            Refresh(field.text);
        }

        void LateUpdate()
        {
            // Follow the visible (scrolled) part of the real text, which password input draws as stars.
            if (ready && maskLabel != null) maskLabel.text = field.textComponent.text;
        }

        void Refresh(string value)
        {
            if (maskLabel == null) return;
            int length = string.IsNullOrEmpty(value) ? 0 : value.Length;
            // One star per UTF-16 unit, so "abc" shows "***" and a surrogate pair shows two stars.
            maskLabel.text = length == 0 ? string.Empty : new string(MaskChar, length);
        }
    }
}
