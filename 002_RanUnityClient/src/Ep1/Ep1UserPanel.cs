/*
 * Runs an account-management panel that sends account requests over Ep1Wire envelopes and shows
 * the results, hosted on the login canvas or else the HUD canvas. Open creates one shared window,
 * shows the home page and asks for account info with a 2054 envelope. HandleEnvelope fills the
 * static account values from the reply and redraws the header. Each home row switches to a form
 * page; Submit checks the form, writes the captcha and then the fields, sends the request and sets
 * LobbyLocked. HandleEnvelope passes each reply to OnResult, which either alerts and rebuilds,
 * moves to the second reset step, or hides the panel and sends the user back through login.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RanUnityClient.UI;
using RanUnityClient.UI.Hud;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// แผงผู้ใช้ — เปิดจากปุ่มในหน้าเลือกตัวละคร
    /// คำขอ: เปลี่ยนรหัส 2119, เปลี่ยน PIN 2111, อีเมล 2109, เติมบัตร 2113,
    /// แปลงเวลา→พอยต์ 2117, ลืมรหัส (PIN) 2121/2123, ลืม PIN (อีเมล) 2125.
    /// </summary>
    public sealed class Ep1UserPanel : Ep1ListWindow
    {
        /// <summary>
        /// InfoReq is used both as the request id and as the reply id; every other reply arrives at
        /// its request id plus one, which HandleEnvelope subtracts back.
        /// </summary>
        public const ushort InfoReq = 2054;
        public const ushort EmailReq = 2109;
        public const ushort PinReq = 2111;
        public const ushort TopUpReq = 2113;
        public const ushort GameTimeReq = 2117;
        public const ushort PassReq = 2119;
        public const ushort ResetPassReq = 2121;
        public const ushort ResetPass2Req = 2123;
        public const ushort ResetPinReq = 2125;
        public const ushort PremiumPointReq = 2127;

        /// <summary>
        /// Created lazily by Open and kept afterwards, so the static handlers and the
        /// feature-change callback can reach the open window.
        /// </summary>
        static Ep1UserPanel instance;
        /// <summary>ข้อมูลบัญชีถูกเปลี่ยนแล้ว — หน้าเลือกตัวต้องเช็คก่อนสร้าง/ลบตัว/เริ่มเกม</summary>
        public static bool LobbyLocked;

        /// <summary>
        /// Filled only by the InfoReq reply and read by DrawHeader and by the GameTime page.
        /// </summary>
        public static uint UserPoints;
        public static uint BattlePoints;
        public static uint GameTimeMinutes;
        /// <summary>0 = ยังไม่ตั้ง (ใช้รหัสผ่านแทน), 1 = ตั้งแล้ว</summary>
        public static int PinMode;

        /// <summary>
        /// Set true only by the InfoReq reply; Open and ResetSession clear it so the header falls
        /// back to the loading text.
        /// </summary>
        static bool infoArrived;
        // ข้อมูลบัญชีมาทาง 2054 — ถ้าเซิร์ฟปิดฟังก์ชันนี้จะเงียบ
        static float infoAskedAt;

        enum Page { Home, Password, Pin, Email, TopUp, GameTime, ResetPass, ResetPass2, ResetPin }

        /// <summary>
        /// Starts at -1 and returns to -1 in ResetSession; it is overwritten by the U16 slot count
        /// from the InfoReq reply.
        /// </summary>
        public static int ChaRemain = -1;
        public static string Email = "";

        /// <summary>
        /// Parallel to HomeTh and HomeEn by index, seven entries each; ResetPass2 is absent because
        /// it is reached only after a successful ResetPass reply.
        /// </summary>
        static readonly Page[] HomePages = { Page.Password, Page.Pin, Page.Email, Page.TopUp, Page.GameTime, Page.ResetPass, Page.ResetPin };
        static readonly string[] HomeTh =
        {
            "เปลี่ยนรหัสผ่าน", "เปลี่ยน PIN (รหัสที่สอง)", "เปลี่ยนอีเมล", "เติมบัตรเงินสด",
            "แปลงเวลาเล่นเป็นพอยต์ (120 นาที = 1)", "ลืมรหัสผ่าน (รีเซ็ตด้วย PIN)", "ลืม PIN (รีเซ็ตด้วยอีเมล)",
        };
        static readonly string[] HomeEn =
        {
            "Change password", "Change PIN", "Change email", "Top up with a card",
            "Convert play time to points (120 min = 1)", "Reset password with PIN", "Reset PIN with email",
        };

        /// <summary>
        /// The page decides which rows Rebuild creates and which request Submit sends.
        /// </summary>
        Page page = Page.Home;
        ushort waitingFor;
        /// <summary>
        /// Four-digit code the user must retype; it is also the first string written to every
        /// request.
        /// </summary>
        string captcha = "";
        /// <summary>
        /// Keyed by the names AddField receives and cleared on every Rebuild, so the same keys such
        /// as "new" or "pin" are reused across pages.
        /// </summary>
        readonly Dictionary<string, InputField> fields = new Dictionary<string, InputField>();
        /// <summary>
        /// Exist only on the home page; Rebuild nulls them so DrawHeader and FitInfoRow skip the
        /// info row on form pages.
        /// </summary>
        Text infoText;
        RectTransform infoRow;
        float infoMinH;
        string resetUserId = "";

        private const string FeatureKey = "user_panel";

        protected override string Title { get { return Tr.Pick("แผงผู้ใช้", "User panel"); } }
        protected override float Width { get { return 600f; } }
        protected override float Height { get { return 720f; } }
        protected override float HeaderH { get { return 92f; } }
        protected override float FooterH { get { return 62f; } }
        // กรอบสูง 80% ของจอ
        protected override float HeightFraction { get { return 0.8f; } }
        /// <summary>
        /// Height of one body-text line in client units, rounded up; for example, a BodyFont of 20
        /// gives ToClient(29) rounded up.
        /// </summary>
        float BodyLineH { get { return Mathf.Ceil(ToClient(BodyFont * 1.45f)); } }
        // แถวกดในเมนูหน้าแรก — สูงพออ่านไทย 13pt
        float ButtonH { get { return Mathf.Max(40f, Mathf.Ceil(ToClient(ButtonFont * 1.6f))); } }

        /// <summary>แจ้งให้ล็อกอินใหม่หลังข้อมูลบัญชีถูกเปลี่ยน แล้วปลดล็อก.</summary>
        public static void WarnLobbyLocked()
        {
            // Shown when the lobby is locked; asking the login controller to log in again and then
            // clearing the flag lets the user continue once the lock has been reported.
            RanLoginAlert.Show(Tr.Pick("แผงผู้ใช้", "User panel"), Tr.Pick("ข้อมูลบัญชีถูกเปลี่ยนแล้ว - " + "กรุณาล็อกอินใหม่ก่อนสร้าง ลบ หรือเข้าเกม", "Account data changed - please log in again before creating, deleting or entering the game"));
            LoginUIController.Instance?.ReloginForServerList();
            LobbyLocked = false;
        }

        public static void Open()
        {
            // Does nothing while the user_panel feature is off.
            if (!Ep7FeatureState.Guard(FeatureKey)) return;
            if (instance == null)
            {
                var loginCanvas = GameObject.Find("LoginCanvas");
                // Prefers the login canvas and falls back to the HUD canvas; with neither, no
                // window is created and no info request is sent.
                Transform parent = loginCanvas != null ? loginCanvas.transform
                    : RanUnityClient.UI.Hud.RanHudWindows.Instance != null ? RanUnityClient.UI.Hud.RanHudWindows.Instance.Canvas : null;
                if (parent == null) return;
                instance = RanAtlasWindow.Create<Ep1UserPanel>(parent);
                // Subscribed once, when the single instance is created, so reopening does not add
                // the handler again.
                Ep7FeatureState.Changed += OnFeatureChanged;
            }
            Ep1Protocol.EnsureListening();
            // Every open starts on the home page and asks again for account info, so the values
            // reflect the server's latest reply.
            instance.page = Page.Home;
            instance.Show();
            instance.Rebuild();
            infoArrived = false;
            infoAskedAt = Time.unscaledTime;
            Ep1Wire.SendEnvelope(2054, Array.Empty<byte>());
        }

        static void OnFeatureChanged(string key, bool on)
        {
            // Reacts only when this panel's feature is switched off, closing the window if it is
            // showing.
            if (on || key != FeatureKey) return;
            if (instance != null && instance.IsOpen) instance.Hide();
        }

        public static void ResetSession()
        {
            // Clears the lock, the info flag and the slot count, and hides the window, so the next
            // session starts without old account state.
            LobbyLocked = false;
            infoArrived = false;
            ChaRemain = -1;
            if (instance != null) instance.Hide();
        }

        protected override void BuildExtra()
        {
            Header.alignment = TextAnchor.UpperLeft;
            Header.supportRichText = true;
            Header.fontSize = BodyFont;
            Header.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The header holds rich text such as bold titles and colored warnings, and is sized to
            // the header height minus 8, scaled; with HeaderH 92 that is 84 × Scale.
            Header.rectTransform.sizeDelta = new Vector2(Header.rectTransform.sizeDelta.x, (HeaderH - 8f) * Scale);
        }

        float nextTick;

        // ระหว่างรอ 2054 อัปเดตหัวข้อทุกวินาที (ครบ 6 วินาทีแสดงว่าเซิร์ฟปิดแผงผู้ใช้)
        void Update()
        {
            // Throttled to one pass per second, and it redraws only while the home page is still
            // waiting for account info, so the timeout message can appear.
            if (!IsOpen || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            if (!infoArrived && page == Page.Home) DrawHeader();
        }

        void DrawHeader()
        {
            if (!infoArrived)
            {
                // More than 6 seconds without the info reply switches the header from the loading
                // text to the red message that the server has the panel turned off.
                Header.text = Time.unscaledTime - infoAskedAt > 6f
                    ? Tr.Pick("<color=#ff7a6a>เซิร์ฟเวอร์ไม่ได้เปิดแผงผู้ใช้</color>",
                        "<color=#ff7a6a>The server has the user panel turned off</color>")
                    : Tr.Pick("กำลังโหลดข้อมูลบัญชี...", "Loading account data...");
                if (infoText != null) infoText.text = "-";
                return;
            }
            Header.text = Tr.Pick("<b>ข้อมูลบัญชี</b>", "<b>Account</b>");
            if (infoText == null) return;
            // PinMode 1 counts as set and any other value as not set.
            string pin = PinMode == 1 ? Tr.Pick("ตั้งแล้ว", "set") : Tr.Pick("ยังไม่ตั้ง (ใช้รหัสผ่าน)", "not set (password is used)");
            // Play time is split into hours and minutes; for example, 135 minutes shows as 2 h 15
            // min.
            infoText.text =
                Tr.Pick("พอยต์: <b>" + UserPoints.ToString("N0") + "</b>   แต้มรบ: <b>" + BattlePoints.ToString("N0") + "</b>\n",
                    "Points: <b>" + UserPoints.ToString("N0") + "</b>   Battle points: <b>" + BattlePoints.ToString("N0") + "</b>\n") +
                Tr.Pick("เวลาเล่นสะสม: " + (GameTimeMinutes / 60u) + " ชม. " + (GameTimeMinutes % 60u) + " นาที\n",
                    "Play time: " + (GameTimeMinutes / 60u) + " h " + (GameTimeMinutes % 60u) + " min\n") +
                Tr.Pick("อีเมล: " + (string.IsNullOrEmpty(Email) ? "-" : Email) + "\n",
                    "Email: " + (string.IsNullOrEmpty(Email) ? "-" : Email) + "\n") +
                Tr.Pick("ช่องตัวละครที่เหลือ: " + ChaRemain + "\n", "Character slots left: " + ChaRemain + "\n") +
                Tr.Pick("PIN: " + pin, "PIN: " + pin);
            FitInfoRow();
        }

        /// <summary>ยืดสูง "แถวข้อความ" ตาม preferredHeight ของบรรทัดในนั้น.</summary>
        void FitInfoRow()
        {
            if (infoText == null || infoRow == null) return;
            var le = infoRow.GetComponent<LayoutElement>();
            if (le == null) return;
            // The row never shrinks below its built height; for example, with Scale 1, infoMinH
            // 100 and preferredHeight 120 the row becomes 132 and the text 122.
            float needed = Mathf.Max(infoMinH * Scale, infoText.preferredHeight + 12f * Scale);
            le.preferredHeight = needed;
            le.minHeight = needed;
            var rt = infoText.rectTransform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, needed - 10f * Scale);
        }

        void NewCaptcha()
        {
            // The int overload of Random.Range excludes its upper bound, so the code is always
            // four digits, from 1000 to 9998.
            captcha = UnityEngine.Random.Range(1000, 9999).ToString();
        }

        void Rebuild()
        {
            // Rows, field references and footer buttons are all removed, so each page builds its
            // own controls from scratch.
            ClearRows();
            fields.Clear();
            infoText = null;
            infoRow = null;
            for (int i = Footer.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(Footer.GetChild(i).gameObject);

            float rw = RowWidth;
            float btn = ButtonH;
            // Footer buttons take the row button height but at most FooterH minus 10, which is 52
            // here.
            float fb = Mathf.Min(btn, FooterH - 10f);

            if (page == Page.Home)
            {
                // The info row starts at five body lines plus padding; FitInfoRow grows it when
                // the text needs more.
                float infoH = BodyLineH * 5f + 10f;
                infoMinH = infoH;
                infoRow = AddRow(infoH, out _);
                infoText = Label(infoRow, 10f, 5f, rw - 20f, infoH - 10f, "", TextOn, 12, TextAnchor.UpperLeft);
                infoText.fontSize = BodyFont;
                infoText.supportRichText = true;
                infoText.horizontalOverflow = HorizontalWrapMode.Wrap;
                infoText.verticalOverflow = VerticalWrapMode.Overflow;
                DrawHeader();
                for (int i = 0; i < HomePages.Length; i++)
                {
                    // Copying the page into a local declared inside the loop gives each button's
                    // lambda its own target rather than a shared loop variable.
                    var target = HomePages[i];
                    var row = AddRow(btn + 8f, out _);
                    Button(row, "up_" + target, 4f, 4f, rw - 8f, btn, Tr.Pick(HomeTh[i], HomeEn[i]), BtnGrey,
                        () => { page = target; Rebuild(); });
                }
                Button(Footer, "close", RowWidth - 140f, 4f, 140f, fb, Tr.Pick("ปิด", "Close"), BtnGrey, Hide);
                return;
            }

            // Every form page, including a rebuild after a failure, gets a fresh captcha.
            NewCaptcha();
            Header.text = "<b>" + PageTitle(page) + "</b>\n" + PageHint(page);

            switch (page)
            {
                case Page.Password:
                    AddField("old", Tr.Pick("รหัสผ่านเดิม", "Current password"), 20, true);
                    AddField("new", Tr.Pick("รหัสผ่านใหม่ (4-20 ตัว)", "New password (4-20)"), 20, true);
                    AddField("new2", Tr.Pick("ยืนยันรหัสผ่านใหม่", "Confirm new password"), 20, true);
                    AddField("pin", Tr.Pick("PIN (ไม่มี PIN ใส่รหัสผ่าน)", "PIN (password if no PIN)"), 20, true);
                    break;
                case Page.Pin:
                    AddField("old", Tr.Pick("PIN เดิม", "Current PIN"), 20, true);
                    AddField("pass", Tr.Pick("รหัสผ่าน", "Password"), 20, true);
                    AddField("new", Tr.Pick("PIN ใหม่ (4 หลัก)", "New PIN (4 digits)"), 4, true);
                    AddField("new2", Tr.Pick("ยืนยัน PIN ใหม่", "Confirm new PIN"), 4, true);
                    break;
                case Page.Email:
                    AddField("pass", Tr.Pick("รหัสผ่าน", "Password"), 20, true);
                    AddField("pin", Tr.Pick("PIN (ไม่มี PIN ใส่รหัสผ่าน)", "PIN (password if no PIN)"), 20, true);
                    AddField("email", Tr.Pick("อีเมลใหม่", "New email"), 50, false);
                    break;
                case Page.TopUp:
                    AddField("code", Tr.Pick("รหัสบัตร", "Card code"), 20, false);
                    break;
                case Page.GameTime:
                    {
                        float lh = BodyLineH * 2f + 12f;
                        var r = AddRow(lh, out _);
                        // Points are whole-number minutes divided by 120; for example, 250 minutes
                        // shows 2 points.
                        var t = Label(r, 10f, 6f, rw - 20f, lh - 12f, Tr.Pick("เวลาเล่นสะสม " + GameTimeMinutes + " นาที = " + (GameTimeMinutes / 120u) + " พอยต์", GameTimeMinutes + " min = " + (GameTimeMinutes / 120u) + " point(s)"), TextOn, 13, TextAnchor.UpperLeft);
                        t.fontSize = BodyFont;
                        t.horizontalOverflow = HorizontalWrapMode.Wrap;
                        break;
                    }
                case Page.ResetPass:
                    AddField("uid", Tr.Pick("ไอดี", "User ID"), 20, false);
                    AddField("pin", Tr.Pick("PIN", "PIN"), 20, true);
                    break;
                case Page.ResetPass2:
                    AddField("new", Tr.Pick("รหัสผ่านใหม่ (4-20 ตัว)", "New password (4-20)"), 20, true);
                    AddField("new2", Tr.Pick("ยืนยันรหัสผ่านใหม่", "Confirm new password"), 20, true);
                    AddField("pin", Tr.Pick("PIN", "PIN"), 20, true);
                    break;
                case Page.ResetPin:
                    AddField("uid", Tr.Pick("ไอดี", "User ID"), 20, false);
                    AddField("email", Tr.Pick("อีเมลของบัญชี", "Account email"), 50, false);
                    AddField("pass", Tr.Pick("รหัสผ่าน", "Password"), 20, true);
                    break;
            }
            // GameTime is the only page without a captcha field, and Submit skips the check for
            // it.
            if (page != Page.GameTime)
                AddField("captcha", Tr.Pick("พิมพ์รหัสยืนยัน: " + captcha, "Type the code: " + captcha), 4, false);

            Button(Footer, "ok", 0f, 4f, 180f, fb, Tr.Pick("ตกลง", "OK"), BtnGreen, Submit);
            Button(Footer, "back", RowWidth - 140f, 4f, 140f, fb, Tr.Pick("กลับ", "Back"), BtnGrey, () => { page = Page.Home; Rebuild(); });
        }

        static string PageTitle(Page p)
        {
            switch (p)
            {
                case Page.Password: return Tr.Pick("เปลี่ยนรหัสผ่าน", "Change password");
                case Page.Pin: return Tr.Pick("เปลี่ยน PIN", "Change PIN");
                case Page.Email: return Tr.Pick("เปลี่ยนอีเมล", "Change email");
                case Page.TopUp: return Tr.Pick("เติมบัตรเงินสด", "Top up");
                case Page.GameTime: return Tr.Pick("แปลงเวลาเล่น", "Convert play time");
                case Page.ResetPass: return Tr.Pick("รีเซ็ตรหัสผ่าน (1/2)", "Reset password (1/2)");
                case Page.ResetPass2: return Tr.Pick("รีเซ็ตรหัสผ่าน (2/2)", "Reset password (2/2)");
                case Page.ResetPin: return Tr.Pick("รีเซ็ต PIN", "Reset PIN");
                default: return "";
            }
        }

        static string PageHint(Page p)
        {
            // Only ResetPass and ResetPin have their own hints; every other page, including
            // ResetPass2, gets the log-in-again hint.
            return p == Page.ResetPass ? Tr.Pick("ใช้ได้เฉพาะบัญชีที่ตั้ง PIN แล้ว", "Only for accounts that have a PIN")
                : p == Page.ResetPin ? Tr.Pick("เซิร์ฟจะสุ่ม PIN 4 หลักใหม่ให้", "The server will generate a new 4-digit PIN")
                : Tr.Pick("หลังเปลี่ยนสำเร็จต้องล็อกอินใหม่", "You will need to log in again afterwards");
        }
        void AddField(string key, string caption, int limit, bool secret)
        {
            float rw = RowWidth;
            float lh = BodyLineH;
            // The input box is at least 36 units tall, and the row holds the caption line, the box
            // and 12 units of spacing.
            float fh = Mathf.Max(36f, Mathf.Ceil(ToClient(BodyFont * 1.9f)));
            var row = AddRow(lh + fh + 12f, out _);
            Label(row, 8f, 3f, rw - 16f, lh, caption, TextDim, 11, TextAnchor.MiddleLeft).fontSize = BodyFont;
            var f = Field(row, 8f, lh + 6f, rw - 16f, fh, "", limit);
            // Secret fields mask their input with bullet characters.
            if (secret) { f.contentType = InputField.ContentType.Password; f.asteriskChar = '•'; }
            fields[key] = f;
        }

        string V(string key)
        {
            InputField f;
            // A missing key or a destroyed field yields an empty string, so V("captcha") on the
            // GameTime page is "".
            return fields.TryGetValue(key, out f) && f != null ? f.text.Trim() : "";
        }

        void Alert(string text)
        {
            RanLoginAlert.Show(PageTitle(page), text);
        }

        /// <summary>
        /// Checks the length range and allows only printable ASCII codes 33–126, so spaces and
        /// non-Latin letters fail.
        /// </summary>
        static bool AsciiLen(string s, int min, int max)
        {
            if (s.Length < min || s.Length > max) return false;
            foreach (var c in s) if (c < 33 || c > 126) return false;
            return true;
        }

        /// <summary>
        /// Requires exactly four digits that are not all the same; for example, "1111" fails and
        /// "1112" passes.
        /// </summary>
        static bool PinOk(string pin)
        {
            if (pin.Length != 4) return false;
            foreach (var c in pin) if (c < '0' || c > '9') return false;
            return !(pin[0] == pin[1] && pin[1] == pin[2] && pin[2] == pin[3]);
        }

        void Submit()
        {
            // A wrong code shows an alert and rebuilds the page, which clears every field and
            // shows a new captcha.
            if (page != Page.GameTime && V("captcha") != captcha)
            {
                Alert(Tr.Pick("รหัสยืนยันไม่ถูกต้อง", "Wrong verification code"));
                Rebuild();
                return;
            }
            // A validation failure below returns inside the using block, so the writer is disposed
            // and nothing is sent; fields keep their text and the captcha stays the same.
            using (var w = Ep1Wire.W())
            {
                // The captcha comes first in every request, and the page fields follow in a fixed
                // order per request.
                w.Str32(captcha);
                ushort req;
                switch (page)
                {
                    case Page.Password:
                        if (!AsciiLen(V("new"), 4, 20)) { Alert(Tr.Pick("รหัสผ่านใหม่ต้องยาว 4-20 ตัว (อังกฤษ/ตัวเลข/สัญลักษณ์)", "New password must be 4-20 ASCII characters")); return; }
                        if (V("new") != V("new2")) { Alert(Tr.Pick("ยืนยันรหัสผ่านไม่ตรงกัน", "Passwords do not match")); return; }
                        w.Str32(V("old")).Str32(V("new")).Str32(V("pin"));
                        req = PassReq;
                        break;
                    case Page.Pin:
                        if (!PinOk(V("new"))) { Alert(Tr.Pick("PIN ต้องเป็นตัวเลข 4 หลัก และไม่ซ้ำกันทั้งหมด", "PIN must be 4 digits, not all the same")); return; }
                        if (V("new") != V("new2")) { Alert(Tr.Pick("ยืนยัน PIN ไม่ตรงกัน", "PINs do not match")); return; }
                        w.Str32(V("old")).Str32(V("pass")).Str32(V("new"));
                        req = PinReq;
                        break;
                    case Page.Email:
                        {
                            string em = V("email");
                            int at = em.IndexOf('@');
                            if (em.Length < 5 || em.Length > 50 || at <= 0 || at != em.LastIndexOf('@') || at == em.Length - 1)
                            { Alert(Tr.Pick("รูปแบบอีเมลไม่ถูกต้อง", "Invalid email")); return; }
                            w.Str32(V("pass")).Str32(V("pin")).Str32(em);
                            req = EmailReq;
                            break;
                        }
                    case Page.TopUp:
                        if (V("code").Length == 0) { Alert(Tr.Pick("ใส่รหัสบัตร", "Enter the card code")); return; }
                        // Top-up sends the card code followed by an empty string.
                        w.Str32(V("code")).Str32("");
                        req = TopUpReq;
                        break;
                    // Conversion sends only the captcha string.
                    case Page.GameTime:
                        req = GameTimeReq;
                        break;
                    case Page.ResetPass:
                        w.Str32(V("uid")).Str32(V("pin"));
                        req = ResetPassReq;
                        break;
                    case Page.ResetPass2:
                        if (!AsciiLen(V("new"), 4, 20)) { Alert(Tr.Pick("รหัสผ่านใหม่ต้องยาว 4-20 ตัว", "New password must be 4-20 characters")); return; }
                        if (V("new") != V("new2")) { Alert(Tr.Pick("ยืนยันรหัสผ่านไม่ตรงกัน", "Passwords do not match")); return; }
                        w.Str32(V("new")).Str32(V("pin"));
                        req = ResetPass2Req;
                        break;
                    case Page.ResetPin:
                        w.Str32(V("uid")).Str32(V("email")).Str32(V("pass"));
                        req = ResetPinReq;
                        break;
                    default:
                        return;
                }
                // The lobby is locked before sending; only a successful OnResult, WarnLobbyLocked
                // or ResetSession clears it, so a failed reply leaves it set.
                waitingFor = req;
                LobbyLocked = true;
                Ep1Wire.SendEnvelope(req, w.Bytes());
                // The header shows a sending state until the reply reaches OnResult.
                Header.text = "<b>" + PageTitle(page) + "</b>\n" + Tr.Pick("กำลังส่งคำขอ...", "Sending...");
            }
        }

        // ---------------------------------------------------------------- รับแพ็กเก็ต

        internal static bool HandleEnvelope(ushort id, ref Ep1Wire.Reader r)
        {
            switch (id)
            {
                case InfoReq:
                    // Read order must match the reply layout: three U32 values, a string, a U16
                    // slot count and an I32 PIN mode.
                    UserPoints = r.U32();
                    BattlePoints = r.U32();
                    GameTimeMinutes = r.U32();
                    Email = r.Str32();
                    ChaRemain = r.U16();
                    PinMode = r.I32();
                    infoArrived = true;
                    // Redraws right away only when the home page is showing; otherwise the values
                    // wait for the next DrawHeader.
                    if (instance != null && instance.IsOpen && instance.page == Page.Home) instance.DrawHeader();
                    return true;
                case EmailReq + 1:
                case PinReq + 1:
                case TopUpReq + 1:
                case GameTimeReq + 1:
                case PassReq + 1:
                case ResetPass2Req + 1:
                case PremiumPointReq + 1:
                    // These replies carry only a status; zero means success, and id minus one
                    // gives back the request, for example 2110 to 2109.
                    instance?.OnResult((ushort)(id - 1), r.U16() == 0, "");
                    return true;
                case ResetPassReq + 1:
                    {
                        // The two reset replies carry a string after the status, which OnResult
                        // uses as the next step's input or the new PIN.
                        bool ok = r.U16() == 0;
                        string extra = r.Str32();
                        instance?.OnResult(ResetPassReq, ok, extra);
                        return true;
                    }
                case ResetPinReq + 1:
                    {
                        bool ok = r.U16() == 0;
                        string extra = r.Str32();
                        instance?.OnResult(ResetPinReq, ok, extra);
                        return true;
                    }
            }
            // False tells the caller the envelope was not one of this panel's ids.
            return false;
        }

        void OnResult(ushort req, bool ok, string extra)
        {
            waitingFor = 0;
            // The failure text is chosen by request: conversion and top-up have their own
            // messages, and everything else gets the generic wrong-details message.
            if (!ok)
            {
                Alert(req == GameTimeReq ? Tr.Pick("แปลงเวลาไม่สำเร็จ (เวลาไม่พอ 120 นาที)", "Conversion failed (less than 120 minutes)")
                    : req == TopUpReq ? Tr.Pick("เติมบัตรไม่สำเร็จ (รหัสบัตรไม่ถูกต้องหรือถูกใช้แล้ว)", "Top-up failed (invalid or used card)")
                    : Tr.Pick("ทำรายการไม่สำเร็จ - ข้อมูลไม่ถูกต้อง (ผิด 3 ครั้งล็อค 5 นาที)", "Request failed - wrong details (3 failures lock it for 5 minutes)"));
                // Rebuilding gives a new captcha and empty fields for the next try.
                Rebuild();
                return;
            }
            // 2122 ส่ง userid กลับมา → ไปกรอกรหัสใหม่
            if (req == ResetPassReq)
            {
                resetUserId = extra;
                page = Page.ResetPass2;
                Rebuild();
                return;
            }
            // A successful PIN reset shows the PIN string the server returned; every other success
            // shows the generic done message.
            string msg = req == ResetPinReq
                ? Tr.Pick("PIN ใหม่ของคุณคือ " + extra + "\nกรุณาจดไว้ แล้วล็อกอินใหม่", "Your new PIN is " + extra + "\nWrite it down, then log in again")
                : Tr.Pick("ทำรายการสำเร็จ - กรุณาล็อกอินใหม่", "Done - please log in again");
            // The alert title still uses the current page, so the window is hidden first and then
            // the result is shown.
            Hide();
            RanLoginAlert.Show(PageTitle(page), msg);
            LobbyLocked = false;
            // เปลี่ยนรหัสผ่านต้องกลับไปหน้าล็อกอิน
            if (req == PassReq || req == ResetPass2Req)
            {
                // After a password change the stored password is replaced with an empty string and
                // the account name is kept before returning to the login page.
                RanUnityClient.Network.GameSession.SetCredentials(RanUnityClient.Network.GameSession.Account, "");
                LoginUIController.Instance?.BackToLoginPage();
            }
            else
            {
                LoginUIController.Instance?.ReloginForServerList();
            }
        }
    }
}
