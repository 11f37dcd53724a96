/*
 * Drives a single shared popup for personal locks: viewing and toggling the three locks, creating
 * or entering a 4-digit PIN, and changing, resetting or recovering PINs. Every public Open method
 * passes the feature guard, gets or creates the shared instance, then calls Switch, which sets the
 * mode, clears the per-mode input and shows the window. Rebuild redraws the body rows and footer
 * labels for the current mode. Any number-pad entry or row selection stores its value and calls
 * Rebuild again. OnPrimary checks the stored input locally, shows a message on the first failure,
 * or sends one Ep7Net request and hides the window.
 */
using RanUnityClient.Ep1;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    public sealed class Ep7PersonalLockWindow : Ep7Window
    {
        /// <summary>
        /// Each mode picks the title, the rows Rebuild draws and what OnPrimary checks and sends.
        /// </summary>
        enum Mode { Info, Create, Input, Change, Reset, Recover, Result };
        /// <summary>
        /// The one shared window; Get fills it, and the static event handlers act on it rather than
        /// on the object that subscribed.
        /// </summary>
        static Ep7PersonalLockWindow instance;
        Mode mode = Mode.Info;
        /// <summary>
        /// Lock index the window was opened for; it is -1 when the mode does not take one.
        /// </summary>
        int lockType;
        /// <summary>
        /// Row picked in Change, Reset or Recover; -1 means nothing is picked. Reset and Recover
        /// also allow 3, the "all" row.
        /// </summary>
        int selected = -1;
        /// <summary>
        /// Up to three entered PINs, used as first/second entry in Create, or old/new/repeat in
        /// Change. Switch resets them to empty strings, never null.
        /// </summary>
        readonly string[] pins = new[] { "", "", "" };
        int resultType;
        /// <summary>
        /// Recovered PINs by lock index for Result mode; Switch does not clear these, so
        /// OpenRecoverResult sets them first.
        /// </summary>
        string[] resultPins = new string[3];
        RanNumpadModal pad;
        RanHudButton primary, closeBtn;
        string title = "";

        protected override string Title { get { return title; } }
        protected override float Width { get { return 380f; } }
        protected override float Height { get { return 450f; } }
        protected override bool FillScreen { get { return false; } }

        protected override void BuildExtra()
        {
            pad = new RanNumpadModal(
                Body, Client, Scale, Font,
                RanUnityClient.Ep1.Ep1ListWindow.BtnGreen);
            float half = (RowWidth - 10f) * 0.5f;
            closeBtn = Button(
                Footer, "close", 0f, 4f, half, 42f, Tr.T("ปิด"),
                RanUnityClient.Ep1.Ep1ListWindow.BtnGrey, Hide);
            primary = Button(
                Footer, "ok", half + 10f, 4f, half, 42f,
                string.Empty, RanUnityClient.Ep1.Ep1ListWindow.BtnGreen, OnPrimary);
            // Rebuilds only in Info mode, so a lock-state change does not wipe PINs or a selection
            // being entered in other modes.
            Ep7Net.LocksChanged += () =>
            {
                if (instance != null && instance.IsOpen && instance.mode == Mode.Info)
                    instance.Rebuild();
            };
            // Turning the personal_lock feature off closes the window if it is open; turning it on
            // does nothing here.
            Ep7FeatureState.Changed += (key, on) =>
            {
                if (!on && key == "personal_lock" && instance != null && instance.IsOpen)
                    instance.Hide();
            };
        }

        public static void OpenInfo(Transform canvas = null)
        {
            Open(Mode.Info, -1, canvas);
        }

        public static void OpenCreate(int type, Transform canvas = null)
        {
            Open(Mode.Create, type, canvas);
        }

        public static void OpenInput(int type, Transform canvas = null)
        {
            Open(Mode.Input, type, canvas);
        }

        public static void OpenChange(Transform canvas = null)
        {
            Open(Mode.Change, -1, canvas);
        }

        public static void OpenReset(Transform canvas = null)
        {
            Open(Mode.Reset, -1, canvas);
        }

        public static void OpenRecover(Transform canvas = null)
        {
            Open(Mode.Recover, -1, canvas);
        }

        /// <summary>
        /// Sets the result fields before Switch, because Switch shows the window and Rebuild reads
        /// them; a null array becomes three null slots, which Rebuild skips.
        /// </summary>
        public static void OpenRecoverResult(
            int type, string[] recovered, Transform canvas = null)
        {
            if (!Ep7FeatureState.Guard("personal_lock")) return;
            Ep7PersonalLockWindow w = Get<Ep7PersonalLockWindow>(
                ref instance, canvas);
            if (w == null) return;
            w.resultType = type;
            w.resultPins = recovered != null ? recovered : new string[3];
            w.Switch(Mode.Result, type);
        }

        static void Open(Mode m, int type, Transform canvas)
        {
            if (!Ep7FeatureState.Guard("personal_lock")) return;
            Ep7PersonalLockWindow w = Get<Ep7PersonalLockWindow>(
                ref instance, canvas);
            if (w == null) return;
            w.Switch(m, type);
        }

        /// <summary>
        /// Every mode change starts from a clean state: no selection, empty PINs, and any open
        /// number pad closed before the redraw and show.
        /// </summary>
        void Switch(Mode m, int type)
        {
            mode = m;
            lockType = type;
            selected = -1;
            pins[0] = pins[1] = pins[2] = "";
            title = TitleFor(m);
            SetTitle(title);
            if (pad != null) pad.Close();
            Rebuild();
            Show();
        }

        /// <summary>
        /// Each title comes from a localized word entry, with the Thai text as fallback; Info and
        /// any unlisted mode use the default text.
        /// </summary>
        static string TitleFor(Mode m)
        {
            switch (m)
            {
                case Mode.Create:
                    return Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CREATE", 0, Tr.T("สร้าง PIN"));
                case Mode.Input:
                    return Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_INPUT", 0, Tr.T("รหัส PIN"));
                case Mode.Change:
                    return Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CHANGE", 0, Tr.T("เปลี่ยน PIN"));
                case Mode.Reset:
                    return Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_RESET", 0, Tr.T("รีเซ็ต PIN"));
                case Mode.Recover:
                    return Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_RECOVER", 0, Tr.T("กู้คืน PIN"));
                case Mode.Result:
                    return Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_RECOVER_RESULT", 0,
                        Tr.T("ผลการกู้คืน PIN"));
                default:
                    return Tr.T("ล็อกส่วนตัว");
            }
        }

        /// <summary>
        /// Recomputes the title first so the base refresh picks up the text for the current mode.
        /// </summary>
        protected override void RefreshStatics()
        {
            title = TitleFor(mode);
            base.RefreshStatics();
        }

        protected override void Redraw()
        {
            Rebuild();
        }

        /// <summary>
        /// Clears and redraws all rows each time, so each entry or selection shows at once.
        /// primaryText stays null in Info and Result, which hides the action button and leaves only
        /// the close button.
        /// </summary>
        void Rebuild()
        {
            ClearRows();
            string primaryText = null;
            string closeText = Tr.T("ยกเลิก");
            switch (mode)
            {
                case Mode.Info:
                    Header.text = Tr.T("แตะล็อกเพื่อตั้ง PIN หรือล็อก/ปลดล็อก");
                    for (int i = 0; i < 3; i++) LockRow(i);
                    closeText = Tr.T("ปิด");
                    break;
                case Mode.Create:
                    Header.text = Ep7Net.LockName(lockType);
                    // The clamp keeps the key suffix in 00..02; for example lockType 5 builds
                    // PERSONAL_LOCK_CREATE_PIN_DESC_02 and -1 builds _DESC_00.
                    InfoRow(Ep7Net.Text(string.Format(
                        "PERSONAL_LOCK_CREATE_PIN_DESC_0{0}",
                        Mathf.Clamp(lockType, 0, 2)),
                        Tr.T("ตั้ง PIN 4 หลัก สำหรับล็อก/ปลดล็อก")),
                        Ep1ListWindow.TextDim, 66f, 11);
                    PinRow(0, Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CREATE", 1, Tr.T("ใส่ PIN 4 หลัก")));
                    PinRow(1, Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CREATE", 2,
                        Tr.T("ใส่ PIN 4 หลักอีกครั้ง")));
                    primaryText = Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CREATE", 3, Tr.T("ตั้งล็อก"));
                    closeText = Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CREATE", 4, closeText);
                    break;
                case Mode.Input:
                    Header.text = Ep7Net.LockName(lockType);
                    InfoRow(Ep7Net.Text(string.Format(
                        "PERSONAL_LOCK_PIN_INPUT_DESC_0{0}",
                        Mathf.Clamp(lockType, 0, 2)),
                        Tr.T("ใส่ PIN เพื่อล็อก/ปลดล็อก")),
                        Ep1ListWindow.TextDim, 44f, 11);
                    PinRow(0, Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_INPUT", 1, Tr.T("ใส่ PIN 4 หลัก")));
                    primaryText = Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_INPUT", 2, Tr.T("เข้า"));
                    closeText = Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_INPUT", 3, closeText);
                    break;
                case Mode.Change:
                    Header.text = Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CHANGE", 1, Tr.T("เลือก"));
                    // Change offers only the three single locks; the OnPrimary range check for
                    // this mode matches that.
                    for (int i = 0; i < 3; i++)
                        SelectRow(i, Ep7Window.Word(
                            "PERSONAL_LOCK_PIN_CHANGE_SELECT", i + 1,
                            Ep7Net.LockName(i)));
                    PinRow(0, Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CHANGE", 4, Tr.T("ใส่ PIN เดิม")));
                    PinRow(1, Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CHANGE", 5, Tr.T("ใส่ PIN ใหม่")));
                    PinRow(2, Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CHANGE", 6,
                        Tr.T("ใส่ PIN ใหม่อีกครั้ง")));
                    primaryText = Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CHANGE", 2, Tr.T("เปลี่ยน PIN"));
                    closeText = Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_CHANGE", 3, closeText);
                    break;
                case Mode.Reset:
                case Mode.Recover:
                {
                    string baseKey = mode == Mode.Reset
                        ? "PERSONAL_LOCK_PIN_RESET" : "PERSONAL_LOCK_PIN_RECOVER";
                    Header.text = Ep7Window.Word(baseKey, 1, Tr.T("เลือก"));
                    // The loop runs to 3 inclusive, so Reset and Recover get a fourth row, index
                    // 3, labelled with the "all" text.
                    for (int i = 0; i <= 3; i++)
                        SelectRow(i, Ep7Window.Word(
                            baseKey + "_SELECT", i + 1,
                            i == 3
                                ? Tr.T("ทั้งหมด") : Ep7Net.LockName(i)));
                    primaryText = Ep7Window.Word(
                        baseKey, 2, mode == Mode.Reset ? Tr.T("รีเซ็ต") : Tr.T("กู้คืน"));
                    closeText = Ep7Window.Word(baseKey, 3, closeText);
                    break;
                }
                case Mode.Result:
                {
                    // Any type of 3 or more shows the "all" header, matching the extra row offered
                    // in Recover.
                    Header.text = resultType >= 3
                        ? Tr.T("ทั้งหมด") : Ep7Net.LockName(resultType);
                    string fmt = Ep7Net.Text(
                        "PERSONAL_LOCK_PIN_RECOVER_RESULT_INFO", Tr.T("PIN %s คือ %s"));
                    int shown = 0;
                    // Only slots with a PIN get a row, each filled with the lock name and PIN
                    // through the format; for example recovered {"1234", "", "5678"} gives rows
                    // for locks 0 and 2.
                    for (int i = 0; i < 3; i++)
                    {
                        string pin = resultPins != null && i < resultPins.Length
                            ? resultPins[i] : null;
                        if (string.IsNullOrEmpty(pin)) continue;
                        InfoRow(Ep7Net.Printf(fmt, Ep7Net.LockName(i), pin),
                            Ep1ListWindow.TextOn, 40f, 14);
                        shown++;
                    }
                    // When no slot had a PIN, a single dim row says no PIN is set instead of
                    // leaving the body empty.
                    if (shown == 0)
                        InfoRow(Tr.T("ยังไม่ได้ตั้ง PIN"),
                            Ep1ListWindow.TextDim, 34f, 12);
                    closeText = Ep7Window.Word(
                        "PERSONAL_LOCK_PIN_RECOVER_RESULT", 1, Tr.T("ปิด"));
                    break;
                }
            }
            primary.gameObject.SetActive(primaryText != null);
            if (primaryText != null && primary.Label != null)
                primary.Label.text = primaryText;
            if (closeBtn.Label != null) closeBtn.Label.text = closeText;
        }

        /// <summary>
        /// Draws one lock with its state read from Ep7Net when the row is built; the button sends a
        /// lock request for that type whether it will lock or unlock, and the row updates only when
        /// LocksChanged triggers a rebuild.
        /// </summary>
        void LockRow(int type)
        {
            bool locked = Ep7Net.IsLocked(type);
            Image bg;
            RectTransform row = AddRow(54f, out bg);
            Image icon = Place(row, "Lock",
                new Vector4(8f, 9f, 36f, 36f)).gameObject.AddComponent<Image>();
            icon.sprite = RanMenuIcons.Get("lock");
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            // A missing sprite disables the icon rather than drawing an empty image.
            icon.color = locked ? Ep1Theme.Copper : Ep1ListWindow.TextDim;
            icon.enabled = icon.sprite != null;
            float inner = RowWidth;
            Label(row, 52f, 3f, inner - 180f, 26f, Ep7Net.LockName(type),
                Ep1ListWindow.TextOn, 13, TextAnchor.MiddleLeft).fontStyle = FontStyle.Bold;
            Label(row, 52f, 28f, inner - 180f, 22f,
                locked ? Tr.T("ล็อกอยู่") : Tr.T("ไม่ได้ล็อก"),
                locked ? Ep1ListWindow.Good : Ep1ListWindow.TextDim,
                11, TextAnchor.MiddleLeft);
            int t = type;
            Button(row, "req" + type, inner - 120f, 7f, 112f, 40f,
                locked ? Tr.T("ปลดล็อก") : Tr.T("ล็อก"),
                locked ? Ep1ListWindow.BtnBlue : Ep1ListWindow.BtnGreen,
                () => Ep7Net.SendLockRequest(t));
        }

        /// <summary>
        /// The button masks the stored PIN with one dot per character, for example "12" shows two
        /// dots, and turns blue once anything is stored. Tapping opens the number pad with this
        /// caption and 4; the result goes into this slot, with null stored as empty, and the window
        /// is rebuilt.
        /// </summary>
        void PinRow(int slot, string caption)
        {
            Image bg;
            RectTransform row = AddRow(52f, out bg);
            float inner = RowWidth;
            Label(row, 8f, 0f, inner - 150f, 52f, caption,
                Ep1ListWindow.TextOn, 12, TextAnchor.MiddleLeft);
            string value = pins[slot].Length > 0
                ? new string('●', pins[slot].Length) : Tr.T("แตะเพื่อใส่");
            int s = slot;
            Button(row, "pin" + slot, inner - 140f, 6f, 132f, 40f, value,
                pins[slot].Length > 0
                    ? Ep1ListWindow.BtnBlue : Ep1ListWindow.BtnGrey,
                () => pad.OpenPin(caption, pin =>
                {
                    pins[s] = pin ?? "";
                    Rebuild();
                }, null, 4));
        }

        /// <summary>
        /// The whole row becomes a button; releasing it records this index as the selection and
        /// rebuilds, so the highlight moves to the new row.
        /// </summary>
        void SelectRow(int type, string caption)
        {
            Image bg;
            RectTransform row = AddRow(44f, out bg);
            SetHot(bg, selected == type);
            Label(row, 12f, 0f, RowWidth - 24f, 44f, caption,
                Ep1ListWindow.TextOn, 12, TextAnchor.MiddleLeft);
            var sel = row.gameObject.AddComponent<RanHudButton>();
            sel.Id = "ep7_lock_sel" + type;
            sel.Init(bg, null, null);
            int t = type;
            sel.Released += () => { selected = t; Rebuild(); };
        }

        /// <summary>
        /// Each mode checks its input in a fixed order and stops at the first failure with a
        /// message, leaving the window open with its input intact. Only after every check passes
        /// does it send one request and hide.
        /// </summary>
        void OnPrimary()
        {
            switch (mode)
            {
                case Mode.Create:
                    if (!CheckPins(
                        2,
                        "EMFB_PERSONAL_LOCK_CREATE_PIN_KEY_EMPTY",
                        "EMFB_PERSONAL_LOCK_CREATE_PIN_KEY_SIZE",
                        "EMFB_PERSONAL_LOCK_CREATE_PIN_KEY_NUMBER_ONLY")) break;
                    // CheckPins has already checked both entries' length and digits, so this only
                    // compares the two.
                    if (pins[0] != pins[1])
                    {
                        Refuse(
                            "EMFB_PERSONAL_LOCK_CREATE_PIN_KEY_MISMATCH",
                            Tr.T("PIN ไม่ตรงกัน"));
                        break;
                    }
                    Ep7Net.SendLockCreate(lockType, pins[0], pins[1]);
                    Hide();
                    break;
                case Mode.Input:
                    if (!CheckPins(
                        1,
                        "EMFB_PERSONAL_LOCK_INPUT_PIN_KEY_EMPTY",
                        "EMFB_PERSONAL_LOCK_INPUT_PIN_KEY_SIZE",
                        "EMFB_PERSONAL_LOCK_INPUT_PIN_KEY_NUMBER_ONLY")) break;
                    Ep7Net.SendLockInput(lockType, pins[0]);
                    Hide();
                    break;
                case Mode.Change:
                    if (selected < 0 || selected >= 3)
                    {
                        Refuse(
                            "EMFB_PERSONAL_LOCK_PIN_CHANGE_INVALID_LOCK_TYPE",
                            Tr.T("ประเภทล็อกไม่ถูกต้อง"));
                        break;
                    }
                    // The item checks in Change, Reset and Recover each need at least one item of
                    // a mode-specific type code, counted by Ep7Net.
                    if (Ep7Net.CountType(88) <= 0)
                    {
                        Refuse(
                            "EMFB_PERSONAL_LOCK_PIN_CHANGE_NOT_CARD",
                            Tr.T("ไอเทมไม่ถูกต้อง"));
                        break;
                    }
                    // The old PIN in slot 0 is only checked for format here; only the two new
                    // entries are compared with each other.
                    if (!CheckPins(
                        3,
                        "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_EMPTY",
                        "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_SIZE",
                        "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_NUMBER_ONLY")) break;
                    if (pins[1] != pins[2])
                    {
                        Refuse(
                            "EMFB_PERSONAL_LOCK_PIN_CHANGE_PIN_MISMATCH",
                            Tr.T("PIN ใหม่ไม่ตรงกัน"));
                        break;
                    }
                    Ep7Net.SendLockChange(selected, pins[0], pins[1], pins[2]);
                    Hide();
                    break;
                case Mode.Reset:
                    // Reset and Recover accept 0 to 3, where 3 is the "all" row; they send only
                    // the selection, with no PIN.
                    if (selected < 0 || selected > 3)
                    {
                        Refuse(
                            "EMFB_PERSONAL_LOCK_PIN_RESET_INVALID_LOCK_TYPE",
                            Tr.T("ประเภทล็อกไม่ถูกต้อง"));
                        break;
                    }
                    if (Ep7Net.CountType(80) <= 0)
                    {
                        Refuse(
                            "EMFB_PERSONAL_LOCK_PIN_RESET_NOT_CARD",
                            Tr.T("ไอเทมไม่ถูกต้อง"));
                        break;
                    }
                    Ep7Net.SendLockReset(selected);
                    Hide();
                    break;
                case Mode.Recover:
                    if (selected < 0 || selected > 3)
                    {
                        Refuse(
                            "EMFB_PERSONAL_LOCK_PIN_RECOVER_INVALID_LOCK_TYPE",
                            Tr.T("ประเภทล็อกไม่ถูกต้อง"));
                        break;
                    }
                    if (Ep7Net.CountType(89) <= 0)
                    {
                        Refuse(
                            "EMFB_PERSONAL_LOCK_PIN_RECOVER_NOT_CARD",
                            Tr.T("ไอเทมไม่ถูกต้อง"));
                        break;
                    }
                    Ep7Net.SendLockRecover(selected);
                    Hide();
                    break;
            }
        }

        /// <summary>
        /// Checks the first n PIN slots in three passes: all for emptiness, then all for length 4,
        /// then all for ASCII digits. So the empty message wins across slots; for example {"12",
        /// ""} with n 2 reports the empty key, not the size key for slot 0.
        /// </summary>
        bool CheckPins(
            int n,
            string emptyKey,
            string sizeKey,
            string digitKey)
        {
            for (int i = 0; i < n; i++)
            {
                if (pins[i].Length == 0)
                {
                    Refuse(emptyKey, Tr.T("ยังไม่ได้ใส่ PIN"));
                    return false;
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (pins[i].Length != 4)
                {
                    Refuse(
                        sizeKey,
                        Tr.T("PIN ต้องเป็นตัวเลข 4 หลักเท่านั้น"));
                    return false;
                }
            }
            for (int i = 0; i < n; i++)
            {
                string pin = pins[i];
                for (int c = 0; c < pin.Length; c++)
                {
                    char digit = pin[c];
                    if (digit < '0' || digit > '9')
                    {
                        Refuse(
                            digitKey,
                            Tr.T("PIN ต้องเป็นตัวเลขเท่านั้น"));
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Shows the localized message for the key, or the fallback text, through Ep7Net.Say with
        /// false as its second argument.
        /// </summary>
        static void Refuse(string key, string fallback)
        {
            Ep7Net.Say(Ep7Net.Text(key, fallback), false);
        }

        /// <summary>
        /// Closes the number pad first so it does not stay open over a hidden window.
        /// </summary>
        public override void Hide()
        {
            if (pad != null) pad.Close();
            base.Hide();
        }

        /// <summary>
        /// Loads sample lock state with only lock 0 locked and opens the page chosen by number,
        /// unknown numbers opening Info. Because Switch clears selection and PINs, pages that
        /// preset them write to the instance after opening and rebuild by hand.
        /// </summary>
        public static void ShowSample(Transform canvas, int page = 0)
        {
            Ep7Net.SetSampleState(
                Ep7Net.ContributionPoint, Ep7Net.ExchangeItemPoints, new bool[] { true, false, false });
            if (Get<Ep7PersonalLockWindow>(ref instance, canvas) == null) return;
            switch (page)
            {
                case 1:
                    OpenCreate(1, canvas);
                    instance.pins[0] = "1234";
                    instance.Rebuild();
                    break;
                case 2:
                    OpenInput(0, canvas);
                    break;
                case 3:
                    OpenChange(canvas);
                    instance.selected = 0;
                    instance.pins[0] = "1234";
                    instance.Rebuild();
                    break;
                case 4:
                    OpenReset(canvas);
                    instance.selected = 3;
                    instance.Rebuild();
                    break;
                case 5:
                    OpenRecover(canvas);
                    break;
                case 6:
                    // Type 3 shows the "all" header; the empty middle PIN is skipped, so only two
                    // result rows appear.
                    OpenRecoverResult(
                        3,
                        new string[] { "1234", "", "5678" }, canvas);
                    break;
                default:
                    OpenInfo(canvas);
                    break;
            }
        }
    }
}
