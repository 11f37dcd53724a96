using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The GM Tools menu — opens from the chat GM panel's tools button. One-click admin actions
    /// that simply FIRE the server's chat commands (buttons send the command text through the chat
    /// pipeline, so the server runs exactly the documented /notice /gm /kick /chatblock /goto /bring).
    /// The client only opens it for GMs.</summary>
    public sealed class RanGmWindow : RanAtlasWindow
    {
        private static RanGmWindow instance;
        private InputField nameField;
        private InputField numberField;
        private InputField textField;

        protected override string Title => Tr.T("เครื่องมือ GM");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);

        /// <summary>Toggles the single instance, reusing it on its own canvas; a fresh one is created on the
        /// top root canvas when none is alive.</summary>
        public static void ToggleFromChat()
        {
            // For non-GMs this returns silently and does not even close an instance that is
            // already open.
            if (!RanOuterState.IsGm) return;
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            if (instance == null) instance = Create<RanGmWindow>(canvas);
            // Create may yield null, so Toggle is guarded separately.
            if (instance != null) instance.Toggle();
        }

        /// <summary>The instance's parent if it still exists, else the root canvas with the highest sorting order.</summary>
        private static Transform FindCanvas()
        {
            // An existing window keeps its own canvas, so toggling never moves it.
            if (instance != null) return instance.transform.parent;
            Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas best = null;
            foreach (Canvas canvas in canvases)
                if (canvas != null && canvas.isRootCanvas && (best == null || canvas.sortingOrder > best.sortingOrder))
                    best = canvas;
            return best != null ? best.transform : null;
        }

        private void OnDestroy()
        {
            // The static is cleared only when it points at this object, so an older window being
            // destroyed cannot drop a newer one.
            if (instance == this) instance = null;
        }

        /// <summary>Fixed layout, 1 unit = 1 client px: 34-px rows with 8-px gaps; captions sit in the left
        /// gutter and the field boxes span x 96..620.</summary>
        private static class Design
        {
            public const float Width = 620f;
            public const float Height = 470f;
            public const float RowH = 34f;
            public const float Gap = 8f;
            public const float LabelW = 96f;     // field box x offset
            public const float FieldH = 34f;     // target/value field box height
        }

        protected override void BuildContent()
        {
            const float L = 0f, W = Design.Width;
            float row = 4f;

            // Grade line: "ระดับของคุณ: N" — the player's own user_level in gold.
            TextAt(Body, "Grade", new Vector4(L, row, W, 20f), Tr.F("ระดับของคุณ: {0}", RanOuterState.UserLevel),
                   TextAnchor.MiddleLeft, RanDraggableWindow.GoldText).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            // 20-px grade line plus a 4-px gap.
            row += 24f;

            // Input caps: 24 characters for names, 32 for numbers (room for "mid sid count"), 200
            // for free text.
            nameField = FieldRow(ref row, "Name", Tr.T("ชื่อผู้เล่น"), 24);
            ButtonRow(ref row, new[] {
                (Tr.T("ไปหา"), "/goto {N}"), (Tr.T("ดึงมา"), "/bring {N}"),
                (Tr.T("ข้อมูล"), "/whois {N}"), (Tr.T("เตะ"), "/kick {N}"), (Tr.T("ปิดแชท 10น"), "/chatblock {N} 10"),
                (Tr.T("ปลดแชท"), "/chatblock {N} off"),
            });

            numberField = FieldRow(ref row, "Num", Tr.T("ตัวเลข"), 32);
            ButtonRow(ref row, new[] {
                (Tr.T("วาร์ปแมพ"), "/warp {V}"), (Tr.T("เลเวล"), "/level {V}"), (Tr.T("รับ EXP"), "/exp {V}"),
                (Tr.T("เงิน"), "/money {V}"), (Tr.T("เสกไอเทม"), "/item {V}"), (Tr.T("เสกมอน"), "/summon {V}"),
            });
            // The hint sits under the number buttons, lined up with the field column, and advances
            // the row by 22.
            TextAt(Body, "NumHint", new Vector4(Design.LabelW, row, W - Design.LabelW, 18f),
                   Tr.T("เสกไอเทม/มอน: พิมพ์ \"mid sid จำนวน\" ในช่องตัวเลข"),
                   TextAnchor.MiddleLeft, new Color(0.65f, 0.67f, 0.72f)).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
            row += 22f;
            ButtonRow(ref row, new[] {
                ("EXP xN", "/eventexp {V}"), (Tr.T("ดรอป xN"), "/eventitem {V}"),
                (Tr.T("เงิน xN"), "/eventmoney {V}"), (Tr.T("ปิดอีเวนต์"), "/eventoff"),
                (Tr.T("PK เสรี N วิ"), "/freepk {V}"), (Tr.T("ฆ่าเป้า"), "/kill"),
            });
            textField = FieldRow(ref row, "Text", Tr.T("ข้อความ"), 200);
            ButtonRow(ref row, new[] {
                (Tr.T("ประกาศทั้งเซิร์ฟ"), "/notice {T}"), (Tr.T("โหมด GM เปิด/ปิด"), "/gm"), (Tr.T("ตำแหน่งฉัน"), "/where"), (Tr.T("ใครออนไลน์"), "/who"),
            });

            // Footer note below the last button row.
            TextAt(Body, "Note", new Vector4(0f, row, W, 34f),
                   Tr.T("ทุกปุ่มส่งเป็นคำสั่งแชท - ผลลัพธ์/คำปฏิเสธจะขึ้นในช่องแชท และทุกคำสั่งถูกบันทึกที่เซิร์ฟเวอร์"),
                   TextAnchor.UpperLeft, new Color(0.6f, 0.62f, 0.67f)).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(10f * Scale));
        }

        /// <summary>A captioned typing field: the caption sits in the left gutter, the box spans the
        /// rest of the client width (near-black fill).</summary>
        private InputField FieldRow(ref float y, string id, string caption, int limit)
        {
            // The caption is 90 px wide, leaving 6 px before the box starts at x 96.
            TextAt(Body, id + "Lbl", new Vector4(0f, y, 90f, Design.FieldH), caption,
                   TextAnchor.MiddleLeft, new Color(0.85f, 0.86f, 0.9f)).fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));
            var field = Place(Body, id + "Field", new Vector4(Design.LabelW, y, Design.Width - Design.LabelW, Design.FieldH));
            var img = field.gameObject.AddComponent<Image>();
            img.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            img.raycastTarget = true;
            // The text is inset 8 px on each side inside the box: 620 - 96 - 16 = 508 px wide.
            var text = TextAt(field, "Text", new Vector4(8, 0, Design.Width - Design.LabelW - 16, Design.FieldH), string.Empty,
                               TextAnchor.MiddleLeft, new Color(0.92f, 0.92f, 0.94f));
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            // Rich text is off so typed markup shows as plain characters instead of being
            // rendered.
            text.supportRichText = false;
            var input = field.gameObject.AddComponent<InputField>();
            input.textComponent = text;
            input.characterLimit = limit;
            input.lineType = InputField.LineType.SingleLine;
            // Each field row advances y by 34 + 8 = 42.
            y += Design.RowH + Design.Gap;
            return input;
        }

        private void ButtonRow(ref float y, (string label, string template)[] buttons)
        {
            // The buttons share the full width minus the gaps: six buttons are (620 - 40) / 6 ≈
            // 96.7 px each, and four are 149 px.
            float btnW = (Design.Width - Design.Gap * (buttons.Length - 1)) / buttons.Length;
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copied to a local because the `for` variable i is shared by every iteration;
                // capturing buttons[i] would make every lambda read the final index.
                string template = buttons[i].template;
                // The object name combines the rounded row y with the button index; rows are 42
                // apart, so names never repeat.
                RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc), Body,
                    $"gm{y:0}_{i}", new Vector4(i * (btnW + Design.Gap), y, btnW, Design.RowH),
                    buttons[i].label, new Color(0.22f, 0.24f, 0.3f), () => Fire(template));
            }
            y += Design.RowH + Design.Gap;
        }

        private void Fire(string template)
        {
            string line = template;
            // Placeholders are filled in the order name, number, text. The first empty one prints
            // a prompt and nothing is sent. Templates without placeholders (/gm, /where, /who,
            // /eventoff, /kill) always send.
            if (line.Contains("{N}"))
            {
                // A missing field counts as empty.
                string n = nameField != null ? nameField.text.Trim() : "";
                if (n.Length == 0) { RanChatManager.PrintSystem(Tr.T("กรอกชื่อผู้เล่นก่อน")); return; }
                line = line.Replace("{N}", n);
            }
            if (line.Contains("{V}"))
            {
                string v = numberField != null ? numberField.text.Trim() : "";
                if (v.Length == 0) { RanChatManager.PrintSystem(Tr.T("กรอกตัวเลขก่อน")); return; }
                line = line.Replace("{V}", v);
            }
            if (line.Contains("{T}"))
            {
                string t = textField != null ? textField.text.Trim() : "";
                if (t.Length == 0) { RanChatManager.PrintSystem(Tr.T("กรอกข้อความก่อน")); return; }
                line = line.Replace("{T}", t);
            }
            // The finished line goes out like typed chat, so the server checks it and replies in
            // the chat box.
            RanChatManager.SendCommandLine(line);
        }
    }
}
