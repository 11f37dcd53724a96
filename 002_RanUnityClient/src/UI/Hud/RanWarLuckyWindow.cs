/*
 * GM window for editing the post-war lucky-draw settings, which the server sends as message 9884
 * and receives back as 9885. Handle passes the payload to Open, which parses it and then follows
 * one of three paths: a trailing nonzero flag closes the window, a reply to this client's own save
 * only clears the saving flag, and anything else fills and shows the single shared window. The
 * window is created on the topmost root canvas. OnSave serializes the toggles and fields in the
 * same order as the first part of the 9884 layout, and the saving flag links the save to the
 * reply. The Design sizes switch between PC and larger layouts through RanPcSkillBar.UsesPcLayout.
 */
using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>GM: ตั้งค่าสุ่มแจกบัตรพ้อย + แบนเนอร์ประกาศผู้โชคดี</summary>
    public sealed class RanWarLuckyWindow : RanAtlasWindow
    {
        public const uint MsgConfig = 9884u;
        public const uint MsgSave = 9885u;

        /// <summary>
        /// Single shared window; Open creates it on first use and reuses it afterwards.
        /// </summary>
        private static RanWarLuckyWindow instance;
        private bool enabledAll, schoolOn, clubOn;
        private RectTransform allBtn, schoolBtn, clubBtn;
        private InputField schoolCount, schoolTimes, clubCount, minMinutes, announceSec;
        private Text footer;
        /// <summary>
        /// Set by OnSave and cleared by the next 9884 handled in Open.
        /// </summary>
        private bool saving;
        private float savingSince;          // กันค้าง: เซิร์ฟไม่ตอบ → ปลดเองหลัง 4 วิ

        private static bool Pc { get { return RanPcSkillBar.UsesPcLayout; } }

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color Gold = Ep1Theme.Gold;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;
        private static readonly Color On = new Color(0.30f, 0.66f, 0.36f);
        private static readonly Color Off = new Color(0.42f, 0.43f, 0.47f);

        /// <summary>
        /// Layout sizes for each mode. PC is 540 by 430 with 40-high rows; otherwise the window is
        /// 720 by 560 with 54-high rows.
        /// </summary>
        private static class Design
        {
            public static float Width => Pc ? 540f : 720f;
            public static float Height => Pc ? 430f : 560f;
            public static float RowH => Pc ? 40f : 54f;
            public static float Gap => Pc ? 8f : 10f;
            public static float ButtonH => Pc ? 38f : 54f;
            public static int Font => Pc ? 14 : 19;
            public const float Pad = 14f;
        }

        protected override string Title => Tr.T("ตั้งค่าสุ่มแจกบัตรพ้อยหลังศึก (GM)");
        protected override Vector2 ClientSize => new Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => Pc ? 0.70f : 0.9f;
        protected override bool IsDraggable => Pc;

        /// <summary>
        /// Returns true for 9884 even if parsing fails; the exception is only logged.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            if (msgType != MsgConfig) return false;
            try { Open(p); }
            catch (Exception x) { Debug.LogWarning("[warlucky] " + x.Message); }
            return true;
        }

        /// <summary>
        /// Layout: all flag, school flag, int32 school count, school times string, club flag, int32
        /// club count, int32 minutes, int32 announce seconds. Optional fields follow: saver name,
        /// int64 Unix seconds, and a close flag. Each string is a u16 byte length followed by UTF-8
        /// bytes.
        /// </summary>
        static void Open(byte[] p)
        {
            int o = 0;
            string Str()
            {
                int n = BitConverter.ToUInt16(p, o); o += 2;
                string s = System.Text.Encoding.UTF8.GetString(p, o, n); o += n;
                return s;
            }

            bool all = p[o++] != 0, school = p[o++] != 0; int sc = BitConverter.ToInt32(p, o); o += 4;
            string times = Str();
            bool club = p[o++] != 0; int cc = BitConverter.ToInt32(p, o); o += 4;
            int minutes = BitConverter.ToInt32(p, o); o += 4;
            int announce = BitConverter.ToInt32(p, o); o += 4;
            // The name is read only when at least 2 bytes remain; otherwise it is empty.
            string by = o + 2 <= p.Length ? Str() : string.Empty;
            // The offset advances by 8 even when the timestamp is absent. The offset then passes
            // the end, so the close-flag check below is false.
            long at = o + 8 <= p.Length ? BitConverter.ToInt64(p, o) : 0L; o += 8;

            // ธงท้ายแพ็กเก็ตจากเซิร์ฟ → ปิดหน้าต่าง ไม่เปิดใหม่
            if (o < p.Length && p[o] != 0)
            {
                if (instance != null) { instance.saving = false; instance.Hide(); }
                return;
            }

            // ผลตอบกลับการบันทึกของตัวเอง — ไม่เติมค่าทับสิ่งที่กรอกอยู่
            if (instance != null && instance.saving && instance.IsOpen)
            {
                instance.saving = false;
                return;
            }

            var canvas = FindCanvas();
            if (canvas == null) return;                 // แพ็กเก็ตมาก่อน HUD พร้อม — ทิ้ง ไม่พัง
            // Creation can still fail, so instance is checked again before use.
            if (instance == null) instance = Create<RanWarLuckyWindow>(canvas);
            if (instance == null) return;
            instance.saving = false;
            instance.Fill(all, school, sc, times, club, cc, minutes, announce, by, at);
            instance.Show();
        }

        /// <summary>
        /// Reuses the existing window's parent. Otherwise it picks the root canvas with the highest
        /// sortingOrder, and on a tie the first one found stays.
        /// </summary>
        static Transform FindCanvas()
        {
            if (instance != null) return instance.transform.parent;
            Canvas best = null;
            foreach (var c in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
            {
                if (c == null || !c.isRootCanvas) continue;
                if (best == null || c.sortingOrder > best.sortingOrder) best = c;
            }
            return best != null ? best.transform : null;
        }

        /// <summary>
        /// Rows stack downward from Pad, each advancing by RowH + Gap. Labels take 42% of the inner
        /// width and toggles sit at the right edge.
        /// </summary>
        protected override void BuildContent()
        {
            var back = Place(Body, "Back", new Vector4(0f, 0f, Design.Width, Design.Height));
            var img = back.gameObject.AddComponent<Image>();
            img.color = PanelBack; img.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            float inner = Design.Width - 2f * Design.Pad;
            float labelW = inner * 0.42f;
            float y = Design.Pad;
            float h = Design.RowH;
            float rowGap = Design.Gap;
            float toggleW = Pc ? 96f : 130f;

            Label(new Vector4(Design.Pad, y, labelW, h), Tr.T("ระบบสุ่มแจกบัตรพ้อย 100 (ไม่ล็อค)"), Gold, bold: true);
            allBtn = Toggle("All", new Vector4(Design.Pad + inner - toggleW, y, toggleW, h), () => { enabledAll = !enabledAll; Paint(); });
            y += h + rowGap;

            float fieldStart = Design.Pad + labelW;
            // Two fields share the space between label and toggle, with two gaps removed. On PC:
            // inner 512, label 215.04, toggle 96, so each field is (512 − 215.04 − 96 − 16) × 0.5
            // = 92.48.
            float fieldW = (inner - labelW - toggleW - rowGap * 2) * 0.5f;

            Label(new Vector4(Design.Pad, y, labelW, h), Tr.T("School War (ไฟฟ้า) · จำนวนคน / รอบเวลา"), TextOn);
            schoolCount = Field("SchoolCount", new Vector4(fieldStart, y, fieldW, h), InputField.ContentType.IntegerNumber, 3);
            schoolTimes = Field("SchoolTimes", new Vector4(fieldStart + fieldW + rowGap, y, fieldW, h), InputField.ContentType.Standard, 40);
            schoolBtn = Toggle("School", new Vector4(Design.Pad + inner - toggleW, y, toggleW, h), () => { schoolOn = !schoolOn; Paint(); });
            y += h + rowGap;

            Label(new Vector4(Design.Pad, y, labelW, h), Tr.T("Club War (กิลวอร์) · จำนวนคน (ทุกรอบ)"), TextOn);
            clubCount = Field("ClubCount", new Vector4(fieldStart, y, fieldW, h), InputField.ContentType.IntegerNumber, 3);
            clubBtn = Toggle("Club", new Vector4(Design.Pad + inner - toggleW, y, toggleW, h), () => { clubOn = !clubOn; Paint(); });
            y += h + rowGap;

            Label(new Vector4(Design.Pad, y, labelW, h), Tr.T("ต้องอยู่ในสนามอย่างน้อย (นาที)"), TextOn);
            minMinutes = Field("MinMinutes", new Vector4(fieldStart, y, fieldW, h), InputField.ContentType.IntegerNumber, 3);
            y += h + rowGap;

            Label(new Vector4(Design.Pad, y, labelW, h), Tr.T("โชว์ประกาศผู้โชคดี (วินาที)"), TextOn);
            announceSec = Field("Announce", new Vector4(fieldStart, y, fieldW, h), InputField.ContentType.IntegerNumber, 3);
            y += h + rowGap;

            // The footer fills whatever height is left between the last row and the button row.
            footer = TextAt(Body, "Footer", new Vector4(Design.Pad, y, inner, Design.Height - y - 2f * Design.Pad - Design.ButtonH),
                string.Empty, TextAnchor.UpperLeft, TextDim);
            footer.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt((Design.Font - 2) * Scale));
            footer.horizontalOverflow = HorizontalWrapMode.Wrap;
            footer.verticalOverflow = VerticalWrapMode.Overflow;

            float buttonW = Pc ? 140f : 200f;
            float buttonY = Design.Height - Design.Pad - Design.ButtonH;
            // Save and Cancel are centred with 16 units between them; Cancel only hides and sends
            // nothing.
            Button("Save", new Vector4(Design.Width * 0.5f - buttonW - 8f, buttonY, buttonW, Design.ButtonH),
                Tr.T("บันทึก"), UnityEngine.Color.white, OnSave);
            Button("Cancel", new Vector4(Design.Width * 0.5f + 8f, buttonY, buttonW, Design.ButtonH),
                Tr.T("ยกเลิก"), new Color(0.85f, 0.85f, 0.85f), Hide);
        }

        private Text Label(Vector4 win, string text, Color ink, bool bold = false)
        {
            var t = TextAt(Body, "L", win, text, TextAnchor.MiddleLeft, ink);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * Scale));
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            if (bold) t.fontStyle = FontStyle.Bold;
            return t;
        }

        private RectTransform Button(string name, Vector4 win, string caption, Color tint, Action onRelease)
        {
            // Builds through the shared RanPartyWindowParts helper with this window's Place and
            // TextAt, then shrinks the label font to 95%.
            var b = RanPartyWindowParts.RectButton(Place, Scale, (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, default), Body, name, win, caption, tint, onRelease);
            var t = b.Find("Label")?.GetComponent<Text>();
            if (t != null) t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * 0.95f * Scale));
            return b;
        }

        private RectTransform Toggle(string name, Vector4 win, Action flip)
        {
            // Toggles start with an empty caption and the Off tint; PaintToggle sets the colour
            // and the on/off text.
            return Button("Toggle" + name, win, string.Empty, Off, flip);
        }

        /// <summary>
        /// A dark outlined box holding a single-line InputField. Its text child is inset 8 units on
        /// each side, and typing is limited by characterLimit and contentType.
        /// </summary>
        private InputField Field(string name, Vector4 win, InputField.ContentType type, int limit)
        {
            var r = Place(Body, name, win);
            var img = r.gameObject.AddComponent<Image>();
            img.color = new Color(0.05f, 0.055f, 0.065f);
            img.raycastTarget = true;
            RanPartyWindowParts.Outline(r, RowEdge);

            var t = TextAt(r, "Text", new Vector4(8f, 0f, win.z - 16f, win.w), string.Empty, TextAnchor.MiddleCenter, TextOn);
            t.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(Design.Font * Scale));
            t.supportRichText = false;

            var f = r.gameObject.AddComponent<InputField>();
            f.textComponent = t;
            f.characterLimit = limit;
            f.contentType = type;
            f.lineType = InputField.LineType.SingleLine;
            return f;
        }

        /// <summary>
        /// Overwrites every toggle and field with server values, then repaints the toggles.
        /// </summary>
        private void Fill(bool all, bool school, int sc, string sTimes, bool club, int cc, int minutes, int announce, string by, long at)
        {
            enabledAll = all; schoolOn = school; clubOn = club;
            schoolCount.text = sc.ToString();
            schoolTimes.text = sTimes;
            clubCount.text = cc.ToString();
            minMinutes.text = minutes.ToString();
            announceSec.text = announce.ToString();
            // at ≤ 0 gives an empty time; otherwise the Unix seconds are shown at UTC+7 as
            // day/month hour:minute.
            string when = at <= 0 ? string.Empty : DateTimeOffset.FromUnixTimeSeconds(at).ToOffset(TimeSpan.FromHours(7)).ToString("dd/MM HH:mm");
            footer.text = Tr.T("ผู้มีสิทธิ์ = อยู่ในสนามครบเวลาขั้นต่ำ · 1 คนได้สิทธิ์ 1 ตัว (บัญชี/เครื่องเดียวกัน หรือ ตี้+IP เดียวกัน) · สุ่มหลังศึกจบ ส่งบัตรทางจดหมาย และประกาศรายชื่อทั้งเซิร์ฟ · รอบเวลาไฟฟ้าใส่ได้หลายรอบ เช่น 19:00 22:00")
                + "\n" + (by.Length > 0 ? Tr.F("ตั้งล่าสุดโดย {0} เมื่อ {1}", by, when) : Tr.T("ยังเป็นค่าตั้งต้น (ยังไม่มีใครบันทึก)"));
            Paint();
        }

        private void Paint()
        {
            PaintToggle(allBtn, enabledAll);
            PaintToggle(schoolBtn, schoolOn);
            PaintToggle(clubBtn, clubOn);
        }

        /// <summary>
        /// Skips null buttons; the face colour and on/off caption both follow the flag.
        /// </summary>
        private static void PaintToggle(RectTransform b, bool on)
        {
            if (b == null) return;
            b.GetComponent<RanHudButton>()?.SetFaceColor(on ? On : Off);
            var t = b.Find("Label")?.GetComponent<Text>();
            if (t != null) t.text = on ? Tr.T("เปิด") : Tr.T("ปิด");
        }

        /// <summary>
        /// Blank or non-integer text, or a null field, yields the fallback. For example, "" returns
        /// the fallback and " 12 " returns 12.
        /// </summary>
        private static int Num(InputField f, int fallback)
        {
            return f != null && int.TryParse(f.text.Trim(), out int v) ? v : fallback;
        }

        private void OnSave()
        {
            if (NetworkManager.Instance == null) return;

            // เซิร์ฟไม่ตอบกลับ → ปลดเองหลัง 4 วิ ไม่งั้นปุ่มบันทึกใช้ไม่ได้จนปิดหน้าต่าง
            if (saving && Time.realtimeSinceStartup - savingSince < 4f) return;   // กันดับเบิลคลิก

            // Body order matches Open's first eight fields; no name or timestamp is sent.
            var body = new List<byte>();
            void Int(int v) { body.AddRange(BitConverter.GetBytes(v)); }
            void Str(string s)
            {
                var b = System.Text.Encoding.UTF8.GetBytes(s ?? string.Empty);
                // Strings longer than 200 UTF-8 bytes are cut to 200 before the u16 length is
                // written.
                if (b.Length > 200) System.Array.Resize(ref b, 200);
                body.AddRange(BitConverter.GetBytes((ushort)b.Length));
                body.AddRange(b);
            }

            body.Add((byte)(enabledAll ? 1 : 0));
            body.Add((byte)(schoolOn ? 1 : 0));
            Int(Num(schoolCount, 0));
            Str(schoolTimes != null ? schoolTimes.text.Trim() : string.Empty);
            body.Add((byte)(clubOn ? 1 : 0));
            Int(Num(clubCount, 0));
            // An unparsable minimum-minutes value is sent as -1; the other numbers fall back to 0.
            Int(Num(minMinutes, -1));
            Int(Num(announceSec, 0));
            // Marks the save as pending so the server's 9884 reply is treated as an
            // acknowledgement and not a refill.
            saving = true;
            savingSince = Time.realtimeSinceStartup;
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgSave, body.ToArray()));
        }
    }
}
