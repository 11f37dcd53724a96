// Engine stand-in (not Unity): InputField: the text, its content type and validation, focus through selection, typed text
// through the same checks as keys would go (one onValueChanged per character), Enter/Escape/Backspace from the keyboard,
// and the label it shows (asterisks for passwords, the placeholder when empty).
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>The on-screen keyboard: the player has none, so it never shows and covers nothing.</summary>
    public static class TouchScreenKeyboard
    {
        public static bool visible => false;
        public static Rect area => default;
    }

    public enum TouchScreenKeyboardType { Default = 0, ASCIICapable = 1, NumbersAndPunctuation = 2, URL = 3, NumberPad = 4, PhonePad = 5, NamePhonePad = 6, EmailAddress = 7, Social = 8, Search = 9, DecimalPad = 10, OneTimeCode = 11 }
}

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, Autocorrected = 1, IntegerNumber = 2, DecimalNumber = 3, Alphanumeric = 4, Name = 5, EmailAddress = 6, Password = 7, Pin = 8, Custom = 9 }
        public enum InputType { Standard = 0, AutoCorrect = 1, Password = 2 }
        public enum CharacterValidation { None = 0, Integer = 1, Decimal = 2, Alphanumeric = 3, Name = 4, EmailAddress = 5 }
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = "", m_OriginalText = "";
        ContentType m_ContentType;
        LineType m_LineType;
        InputType m_InputType;
        TouchScreenKeyboardType m_KeyboardType;
        CharacterValidation m_CharacterValidation;
        Text m_TextComponent;
        Graphic m_Placeholder;
        bool m_Focused;
        int m_Caret, m_Anchor;

        public string text { get => m_Text; set => SetText(value, true); }
        public ContentType contentType { get => m_ContentType; set { m_ContentType = value; EnforceContentType(); } }
        public LineType lineType { get => m_LineType; set { m_LineType = value; if (m_ContentType == ContentType.Standard || m_ContentType == ContentType.Autocorrected) m_ContentType = ContentType.Custom; } }
        public InputType inputType { get => m_InputType; set { m_InputType = value; m_ContentType = ContentType.Custom; } }
        public TouchScreenKeyboardType keyboardType { get => m_KeyboardType; set { m_KeyboardType = value; m_ContentType = ContentType.Custom; } }
        public CharacterValidation characterValidation { get => m_CharacterValidation; set { m_CharacterValidation = value; m_ContentType = ContentType.Custom; } }
        public int characterLimit { get; set; }
        public char asteriskChar { get; set; } = '*';
        public bool readOnly { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(0.196f, 0.196f, 0.196f, 1f);
        public Color selectionColor { get; set; } = new Color(0.659f, 0.808f, 1f, 0.753f);
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused => m_Focused;
        public int caretPosition { get => m_Caret; set { m_Caret = m_Anchor = Mathf.Clamp(value, 0, m_Text.Length); } }
        public int selectionAnchorPosition { get => m_Anchor; set => m_Anchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_Caret; set => m_Caret = Mathf.Clamp(value, 0, m_Text.Length); }

        protected override void OnEnable() { base.OnEnable(); UpdateLabel(); }
        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }

        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_LineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\t", "");
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            m_Caret = Mathf.Min(m_Caret, value.Length);
            m_Anchor = Mathf.Min(m_Anchor, value.Length);
            if (sendCallback) onValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        void EnforceContentType()
        {
            switch (m_ContentType)
            {
                case ContentType.Standard: Set(m_LineType, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                case ContentType.Autocorrected: Set(m_LineType, InputType.AutoCorrect, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                case ContentType.IntegerNumber: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumberPad, CharacterValidation.Integer); break;
                case ContentType.DecimalNumber: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumbersAndPunctuation, CharacterValidation.Decimal); break;
                case ContentType.Alphanumeric: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.ASCIICapable, CharacterValidation.Alphanumeric); break;
                case ContentType.Name: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.Name); break;
                case ContentType.EmailAddress: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.EmailAddress, CharacterValidation.EmailAddress); break;
                case ContentType.Password: Set(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                case ContentType.Pin: Set(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.NumberPad, CharacterValidation.Integer); break;
            }
            UpdateLabel();
        }
        void Set(LineType l, InputType i, TouchScreenKeyboardType k, CharacterValidation v) { m_LineType = l; m_InputType = i; m_KeyboardType = k; m_CharacterValidation = v; }

        public void ActivateInputField()
        {
            // Focus is taken at once in this stub, unlike Unity, which only sets a flag here and
            // activates the field in its next LateUpdate.
            if (m_Focused || !IsActive() || !IsInteractable()) return;
            m_Focused = true;
            m_OriginalText = m_Text;
            m_Anchor = 0;
            m_Caret = m_Text.Length;
        }
        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_Anchor = m_Caret;
            onEndEdit.Invoke(m_Text);
            UpdateLabel();
        }
        public void MoveTextEnd(bool shift) { m_Caret = m_Text.Length; if (!shift) m_Anchor = m_Caret; }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }

        /// <summary>Typing: each character goes through the validation and the limit, replacing the selection, with one onValueChanged each.</summary>
        internal void Type(string s)
        {
            ActivateInputField();
            if (!m_Focused || readOnly) return;
            foreach (char raw in s)
            {
                char c = m_CharacterValidation != CharacterValidation.None ? Validate(m_Text, m_Caret, raw) : raw;
                if (c == 0 || (m_LineType == LineType.SingleLine && (c == '\n' || c == '\r'))) continue;
                DeleteSelection();
                if (characterLimit > 0 && m_Text.Length >= characterLimit) continue;
                m_Text = m_Text.Insert(m_Caret, c.ToString());
                m_Anchor = ++m_Caret;
                onValueChanged.Invoke(m_Text);
                UpdateLabel();
            }
        }
        /// <summary>Enter in the field: onSubmit, then the edit ends (onEndEdit).</summary>
        internal void Submit()
        {
            ActivateInputField();
            if (!m_Focused) return;
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        bool DeleteSelection()
        {
            if (m_Caret == m_Anchor) return false;
            int a = Mathf.Min(m_Caret, m_Anchor), b = Mathf.Max(m_Caret, m_Anchor);
            m_Text = m_Text.Remove(a, b - a);
            m_Caret = m_Anchor = a;
            return true;
        }

        void LateUpdate()
        {
            if (!m_Focused) return;
            var kb = Keyboard.current;
            // Only Enter, Escape and Backspace are read from the keyboard here, and Backspace
            // deletes once per press with no repeat while held. Unity's field also handles arrow
            // keys, Delete, select-all, copy and paste, and repeats held keys; in this stub those
            // do nothing.
            if ((kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) && m_LineType != LineType.MultiLineNewline) Submit();
            else if (kb.escapeKey.wasPressedThisFrame) { m_Text = m_OriginalText; onValueChanged.Invoke(m_Text); DeactivateInputField(); }
            else if (kb.backspaceKey.wasPressedThisFrame && !readOnly)
            {
                if (!DeleteSelection())
                {
                    if (m_Caret == 0) return;
                    m_Text = m_Text.Remove(--m_Caret, 1);
                    m_Anchor = m_Caret;
                }
                onValueChanged.Invoke(m_Text);
                UpdateLabel();
            }
        }

        char Validate(string text, int pos, char ch)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.Integer:
                case CharacterValidation.Decimal:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && !text.StartsWith("-")) return ch;
                    if ((ch == '.' || ch == ',') && m_CharacterValidation == CharacterValidation.Decimal && text.IndexOfAny(new[] { '.', ',' }) < 0) return ch;
                    return '\0';
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(ch) && ch < 128 ? ch : '\0';
                case CharacterValidation.Name:
                    // A capital typed in the middle of a word stays as typed here, unlike Unity's
                    // Name check, which lowers it. Any number of apostrophes is also accepted,
                    // while Unity allows only one.
                    if (char.IsLetter(ch)) return pos == 0 || text[pos - 1] == ' ' ? char.ToUpperInvariant(ch) : ch;
                    return (ch == ' ' || ch == '\'') && pos > 0 && text[pos - 1] != ' ' && text[pos - 1] != '\'' ? ch : '\0';
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch) && ch < 128) return ch;
                    if (ch == '@') return text.IndexOf('@') < 0 ? ch : '\0';
                    if ("!#$%&'*+-/=?^_`{|}~".IndexOf(ch) >= 0) return ch;
                    return ch == '.' && pos > 0 && text[pos - 1] != '.' ? ch : '\0';
            }
            return ch;
        }

        void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_InputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }
    }
}
