/*
 * Shows a shared one-line text prompt. Ask fills in the title, header, character limit and
 * starting text, shows the window and focuses the field. OK trims the text, hides the window and
 * then passes the text to the callback given in the last Ask; Cancel only hides it.
 */
using RanUnityClient.UI.Hud;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    // A one-line input window.
    public sealed class Ep1TextPrompt : Ep1ListWindow
    {
        static Ep1TextPrompt instance;

        string title = string.Empty;
        System.Action<string> onOk;
        InputField field;

        protected override string Title => title;
        protected override float Width => 380f;
        protected override float Height => 190f;
        protected override float HeaderH => 54f;
        protected override float FooterH => 46f;

        public static void Ask(string title, string header, string initial, int limit, System.Action<string> ok)
        {
            Ep1TextPrompt w = Ensure(ref instance);
            if (w == null) return;
            w.title = title;
            w.SetTitle(title);
            // Each Ask replaces the callback, so only the latest caller gets the text.
            w.onOk = ok;
            w.Header.text = header ?? string.Empty;
            w.field.characterLimit = limit;
            w.field.text = initial ?? string.Empty;
            w.Show();
            w.field.ActivateInputField();
        }

        protected override void BuildExtra()
        {
            Header.alignment = TextAnchor.UpperLeft;
            RectTransform row = AddRow(46f, out Image rowBg);
            // The 32 set here is replaced by the limit passed to each Ask.
            field = Field(row, 4f, 6f, RowWidth - 8f, 34f, string.Empty, 32);

            Button(Footer, "ok", 0f, 2f, 140f, 34f, Tr.Pick("ตกลง", "OK"), BtnGreen, () =>
            {
                // The text is read before Hide, and the callback runs after the window is closed.
                string v = field.text.Trim();
                Hide();
                if (onOk != null) onOk(v);
            });
            Button(Footer, "cancel", RowWidth - 100f, 2f, 100f, 34f, Tr.Pick("ยกเลิก", "Cancel"), BtnGrey, Hide);
        }
    }
}
