/*
 * Builds a centred modal numeric keypad in Unity UI that returns either a whole-number quantity or
 * a fixed-length PIN string through a callback. The constructor creates every object once: a
 * full-screen scrim, a card, a display, twelve keys and a bottom row of three buttons. It then
 * leaves the modal hidden. Open and OpenPin reset the shared state, relabel the same twelve keys
 * and show the modal. Every key press goes through OnSlot, which edits the entry and then calls
 * Refresh to redraw the display. Confirm and Cancel close the modal and then call whichever
 * callback the last Open or OpenPin call stored.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>หน้าต่าง "ระบุจำนวน" แบบแป้นตัวเลข ใช้กำหนด quantity หรือรับ PIN
    /// — ตัวเลขอารบิก 0\u20139 เรียงแบบ calculator (1 / 2 / 3 แถวบนสุด) ปุ่ม "C" ล้าง + "ทั้งหมด" เซ็ตเป็น max.
    ///
    /// layout: 276 × 350 pt card กลางหน้าจอ เป็น modal overlay (ดำโปร่งคลุมทั้งหน้า)
    /// flow: <see cref="Open(string, long, long, Action{long}, long, Action)"/> ผู้ใช้กดปุ่มจะสร้าง input
    /// ใหม่ตอนเปิด แล้วเรียก callback เดียว ปิด modal หลังกดยืนยัน/ยกเลิก.
    /// </summary>
    public sealed class RanNumpadModal
    {
        static readonly Color ColorGold = Ep1Theme.Gold;
        static readonly Color ColorOk = new Color(0.18f, 0.45f, 0.22f, 1f);

        const char Clear = 'C';
        const char Backspace = '\u232B';
        /// <summary>
        /// The ten digits plus one '\0' blank fill the first eleven PIN slots; the blank shows as
        /// an empty key that OnSlot ignores.
        /// </summary>
        static readonly char[] PinKeys = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '\0' };
        /// <summary>
        /// This is a single shared cryptographic generator used by every instance to shuffle PIN
        /// keys, so key positions cannot be predicted from a seeded pseudo-random sequence.
        /// </summary>
        static readonly RandomNumberGenerator PinShuffle = RandomNumberGenerator.Create();
        // จำนวน (calculator): C อยู่มุมซ้ายล่าง ⌫ มุมขวาล่าง
        static readonly char[] QuantityLayout = { '1', '2', '3', '4', '5', '6', '7', '8', '9', Clear, '0', Backspace };

        readonly GameObject root;
        readonly Text header;
        readonly Text display;

        /// <summary>
        /// This is true only while the modal is shown; it is false before construction has set root
        /// and after Close.
        /// </summary>
        public bool IsOpen => root != null && root.activeSelf;

        long current = 1;
        long max = 99;
        long min = 1;
        string entry = string.Empty;
        Action<long> onConfirm;
        Action onCancel;
        GameObject maxButton;
        /// <summary>
        /// Labels are stored per slot so SetKeys can rewrite captions in place when switching
        /// between quantity and PIN layouts.
        /// </summary>
        readonly Text[] keyLabels = new Text[12];   // 4 แถว × 3 ช่อง calculator;  '\0' = ช่องว่าง
        /// <summary>
        /// The character each slot currently stands for is kept here; OnSlot reads it at press
        /// time, so relabelling changes behaviour without re-wiring any button handlers.
        /// </summary>
        readonly char[] keyDigits = new char[12];
        readonly float scale;

        // โหมด PIN: สุ่มตำแหน่งเลขบนแป้นใหม่ทุกครั้งที่กด (bank-app pattern).
        bool pinMode;
        int pinLength = 4;
        string pin = string.Empty;
        Action<string> onPinConfirm;

        public RanNumpadModal(RectTransform body, Vector2 clientSize, float scale, Font font,
                              Color? okTint = null)
        {
            this.scale = scale;
            // overlay scrim ดำโปร่งคลุมทั้งหน้าจอ (เต็ม body) + block click
            root = new GameObject("NumpadModal", typeof(RectTransform));
            root.transform.SetParent(body, false);
            var rootRt = root.GetComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;
            var scrim = root.AddComponent<Image>();
            scrim.color = new Color(0f, 0f, 0f, 0.78f);
            scrim.raycastTarget = true;

            // กล่องการ์ด calculator — plate ของเกม
            const float CardW = 276f;        // 3 ช่อง calculator ลงตัว (80·3 + 6·2 + side 12·2)
            const float KeyWidth = 80f;
            const float KeyHeight = 48f;     // แถว calculator สูงใหญ่นิ้วแตะสบาย (≈54pt รวม gap)
            const float KeyGap = 6f;
            const float DisplayY = 34f;      // ช่องค่า เห็นเด่นเหนือคีย์แพด
            const float DisplayH = 40f;
            const float KeyTop = DisplayY + DisplayH + 8f;      // เว้น ~8pt ระหว่างค่ากับคีย์
            const float RowH = 4f * (KeyHeight + KeyGap);       // 216
            const float BottomRow = 34f;
            const float Pad = 12f;
            // These add up to 350, which matches the 276 × 350 card: KeyTop 82 + RowH 216 + gap 6
            // + bottom row 34 + pad 12.
            const float CardH = KeyTop + RowH + KeyGap + BottomRow + Pad;

            var card = Place(rootRt, "NumpadCard",
                             (clientSize.x - CardW) * 0.5f, (clientSize.y - CardH) * 0.5f,
                             CardW, CardH);
            var cardBg = card.gameObject.AddComponent<Image>();
            cardBg.sprite = RanHudSkin.Plate;
            cardBg.type = Image.Type.Sliced;
            // Taking the inverse of scale makes sliced sprite borders grow with the UI scale. The
            // 0.01 floor avoids dividing by zero.
            cardBg.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            cardBg.color = Ep1Theme.A(Ep1Theme.Panel, 0.98f);
            cardBg.raycastTarget = true;
            header = TextAt(card, "Header", Pad, 8f, CardW - Pad * 2f, 20f, Tr.T("ระบุจำนวน"),
                            TextAnchor.MiddleCenter, ColorGold, font);
            header.fontSize = Mathf.Max(11, Mathf.RoundToInt(15f * scale));
            header.fontStyle = FontStyle.Bold;

            // display box: frame เข้มรอบ ค่าตัวใหญ่ชิดขวา
            var displayBox = Place(card, "DisplayBox", Pad, DisplayY, CardW - Pad * 2f, DisplayH);
            var displayImg = displayBox.gameObject.AddComponent<Image>();
            displayImg.sprite = RanHudSkin.RectButton;
            displayImg.type = Image.Type.Sliced;
            displayImg.color = Ep1Theme.Deep;
            display = TextAt(displayBox, "Value", 8f, 0f,
                             CardW - Pad * 2f - 16f, DisplayH, "1",
                             TextAnchor.MiddleRight, Color.white, font);
            display.fontSize = Mathf.Max(16, Mathf.RoundToInt(24f * scale));
            display.fontStyle = FontStyle.Bold;

            // keypad 12 ปุ่ม: 0-9 + "C" (ล้าง) + "⌫" (ลบ) — layout ตาม QuantityLayout
            char[] layout = QuantityLayout;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    // Slots run row-major, so slot 0 is the top-left key and slot 11 is the
                    // bottom-right key.
                    int slot = row * 3 + col;
                    string caption = CaptionOf(layout[slot]);
                    keyDigits[slot] = layout[slot];
                    float kx = Pad + col * (KeyWidth + KeyGap);    // gap 6pt
                    float ky = KeyTop + row * (KeyHeight + KeyGap);
                    var key = Key(card, $"Key{slot}", caption, kx, ky, KeyWidth, KeyHeight,
                                  Ep1Theme.Raised, font, out var label);
                    label.fontSize = Mathf.Max(15, Mathf.RoundToInt(22f * scale));  // เลข ≥15pt
                    keyLabels[slot] = label;
                    // slot is declared inside the loop, so each closure captures its own index
                    // rather than the final loop value.
                    key.Pressed += () => OnSlot(slot);
                }
            }

            // แถวล่าง 3 ปุ่ม: "ทั้งหมด" (=max), "ยกเลิก", "ตกลง"
            float bottomY = KeyTop + RowH + KeyGap;
            // With the card width of 276, this gives (276 − 24 − 12) / 3 = 80, the same width as a
            // keypad column.
            float bottomW = (CardW - Pad * 2f - KeyGap * 2f) / 3f;
            var maxBtn = Key(card, "NumMax", Tr.T("ทั้งหมด"), Pad, bottomY,
                             bottomW, BottomRow, Ep1Theme.Copper, font, out var maxLabel);
            maxLabel.fontSize = Mathf.Max(8, Mathf.RoundToInt(11f * scale));
            // This fills the entry with max. Math.Max guards the case where min exceeds max,
            // before Open has clamped them.
            maxBtn.Pressed += () => { SetEntry(Math.Max(min, max)); Refresh(); };
            maxButton = maxBtn.gameObject;

            var cancelBtn = Key(card, "NumCancel", Tr.T("ยกเลิก"),
                                Pad + bottomW + KeyGap, bottomY, bottomW, BottomRow,
                                Ep1Theme.Raised, font, out var cancelLabel);
            cancelLabel.fontSize = Mathf.Max(8, Mathf.RoundToInt(11f * scale));
            cancelBtn.Pressed += Cancel;

            var okBtn = Key(card, "NumOK", Tr.T("ตกลง"),
                            Pad + 2f * (bottomW + KeyGap), bottomY, bottomW, BottomRow,
                            okTint ?? ColorOk, font, out var okLabel);
            okLabel.fontSize = Mathf.Max(8, Mathf.RoundToInt(11f * scale));
            okBtn.Pressed += Confirm;

            // The modal starts hidden; only Open or OpenPin make it visible.
            root.SetActive(false);
        }

        /// <summary>เปิด modal กำหนดจำนวนในช่วง min..max.</summary>
        public void Open(string headerText, long initial, long maximum,
                         Action<long> confirm, long minimum = 1, Action cancel = null)
        {
            pinMode = false;
            onPinConfirm = null;
            // Negative minimums are raised to 0, and max is never below min. For example, Open(h,
            // 0, 50, cb) gives min 1, max 50 and a starting value of 1.
            min = Math.Max(0, minimum);
            max = Math.Max(min, maximum);
            current = Math.Min(Math.Max(initial, min), max);
            entry = current.ToString(CultureInfo.InvariantCulture);
            onConfirm = confirm;
            onCancel = cancel;
            header.text = headerText ?? string.Empty;
            SetKeys(QuantityLayout);
            // The "all" button only makes sense for quantities, so it is shown here and hidden in
            // PIN mode.
            if (maxButton != null) maxButton.SetActive(true);
            Refresh();
            root.SetActive(true);
            // Moving the modal to the last sibling draws it above every other child of body that
            // was added after construction.
            root.transform.SetAsLastSibling();
        }

        /// <summary>เปิดโหมด PIN — แสดงเป็น ● หลักละวง ตรงกลาง ไม่แสดงตัวเลข.</summary>
        public void OpenPin(string headerText, Action<string> confirm,
                            Action cancel = null, int digits = 4)
        {
            pinMode = true;
            // A PIN length outside 1..12 is clamped; for example, 0 becomes 1 and 20 becomes 12.
            pinLength = Mathf.Clamp(digits, 1, 12);
            pin = string.Empty;
            onPinConfirm = confirm;
            // Clearing the quantity callback means a PIN confirm can never fall through to the
            // quantity path.
            onConfirm = null;
            onCancel = cancel;
            header.text = headerText ?? string.Empty;
            ShufflePinKeys();
            if (maxButton != null) maxButton.SetActive(false);
            Refresh();
            root.SetActive(true);
            root.transform.SetAsLastSibling();
        }

        // สุ่มตำแหน่งเลข — Fisher–Yates 11 ช่อง (เลข 10 + ช่องว่าง; slot 11 = ⌫ คงที่)
        void ShufflePinKeys()
        {
            var digits = (char[])PinKeys.Clone();
            // A Fisher–Yates shuffle runs for i from 10 down to 1, swapping with an unbiased j in
            // 0..i. This makes every ordering of the eleven entries equally likely.
            for (int i = digits.Length - 1; i > 0; i--)
            {
                int j = NextIndex(i + 1);
                (digits[i], digits[j]) = (digits[j], digits[i]);
            }
            var layout = new char[12];
            for (int i = 0; i < 11; i++) layout[i] = digits[i];
            // Backspace stays in the bottom-right slot so it is always in the same place, whatever
            // order the digits take.
            layout[11] = Backspace;
            SetKeys(layout);
        }

        // สุ่มเลข 0..bound-1 แบบ crypto ไม่เอนเอียง (rejection sampling)
        static int NextIndex(int bound)
        {
            var buffer = new byte[4];
            // limit is the largest multiple of bound that fits in a uint. For bound 11,
            // uint.MaxValue % 11 is 3, so limit is 4294967292 and samples at or above it are
            // redrawn. Each remainder 0..10 then has exactly the same number of accepted samples.
            uint limit = uint.MaxValue - uint.MaxValue % (uint)bound;
            uint sample;
            do
            {
                PinShuffle.GetBytes(buffer);
                sample = BitConverter.ToUInt32(buffer, 0);
            } while (sample >= limit);
            return (int)(sample % (uint)bound);
        }

        static string CaptionOf(char key) =>
            key == Clear ? "C" : key == Backspace ? "<" : key == '\0' ? string.Empty : key.ToString();

        // จัดการเนื้อหาช่อง (layout คือ array เรียงตาม row, ช่องว่าง → caption ว่าง)
        void SetKeys(char[] layout)
        {
            for (int i = 0; i < keyLabels.Length; i++)
            {
                keyDigits[i] = layout[i];
                // The null check allows SetKeys to run before the labels exist.
                if (keyLabels[i] != null) keyLabels[i].text = CaptionOf(layout[i]);
            }
        }

        public void Close()
        {
            if (root != null) root.SetActive(false);
        }

        // === action ===

        void Confirm()
        {
            if (pinMode)
            {
                if (pin.Length != pinLength) return;   // ยืนยันเฉพาะครบหลัก
                // The callback and value are copied before Close. This lets the callback reopen
                // the modal with new state without Close hiding it again afterwards.
                var pcb = onPinConfirm; string value = pin; Close();
                pcb?.Invoke(value);
                return;
            }
            // An empty or unparsable entry falls back to min. The result is then clamped, so a
            // value typed below min, such as 0 with min 1, is confirmed as 1.
            long value2 = long.TryParse(entry, out var v) ? v : min;
            value2 = Math.Min(Math.Max(value2, min), max);
            var cb = onConfirm; Close();
            cb?.Invoke(value2);
        }

        void Cancel()
        {
            var cb = onCancel; Close();
            cb?.Invoke();
        }

        void OnSlot(int slot)
        {
            // The range guard protects against out-of-range indices before keyDigits is read.
            if (slot < 0 || slot >= keyDigits.Length) return;
            char key = keyDigits[slot];
            if (key == '\0') return;   // ช่องว่าง

            if (pinMode)   // PIN: เลขเดียวกับจำนวน แต่พิมพ์ถึงแค่ความยาวแล้วหยุด
            {
                if (key == Backspace)
                {
                    if (pin.Length > 0) pin = pin.Substring(0, pin.Length - 1);
                }
                else if (key == Clear)
                {
                    pin = string.Empty;
                }
                else if (pin.Length < pinLength)
                {
                    // Once pinLength digits have been entered, further digit presses are ignored
                    // until backspace is used.
                    pin += key;
                }
                // The keys are reshuffled after every press, including backspace and ignored extra
                // digits, so no key keeps its position between presses.
                ShufflePinKeys();   // จัดเลขใหม่ทุกครั้ง
                Refresh();
                return;
            }

            // Clearing leaves entry empty, so current becomes 0 below and the display shows
            // nothing.
            if (key == Clear) { entry = string.Empty; }
            else if (key == Backspace)
            {
                if (entry.Length > 0) entry = entry.Substring(0, entry.Length - 1);
            }
            else
            {
                string next = entry + key;
                // Leading zeros are stripped. Entry "0" plus 5 gives "5", and pressing 0 on an
                // empty entry gives "" and then "0".
                next = next.TrimStart('0');
                if (next.Length == 0) next = "0";

                // ตรวจขอบเขต — ถ้าพิมพ์มากกว่า max ให้ตั้งเป็น max
                if (long.TryParse(next, out var nextValue) && nextValue <= max)
                {
                    entry = next;
                }
                else if (next.Length <= max.ToString(CultureInfo.InvariantCulture).Length
                         && long.TryParse(next, out _))
                {
                    entry = max.ToString(CultureInfo.InvariantCulture);
                }
            }
            // current follows the entry after every press, and becomes 0 whenever the entry is
            // empty.
            current = long.TryParse(entry, out var valueAfter) ? valueAfter : 0;
            Refresh();
        }

        void SetEntry(long value)
        {
            // The value is stored as typed; callers pass the already bounded Math.Max(min, max).
            current = value;
            entry = value.ToString(CultureInfo.InvariantCulture);
        }

        void Refresh()
        {
            // The null check guards against a display that was never created.
            if (display == null) return;
            if (pinMode)   // PIN ไม่แสดงเลข — ● หลักละวง ตรงกลาง ตายตัว
            {
                var sb = new System.Text.StringBuilder(pinLength * 2);
                for (int i = 0; i < pinLength; i++)
                {
                    if (i > 0) sb.Append(' ');
                    // With four digits and two entered, the display reads "● ● _ _". Actual digits
                    // are never shown.
                    sb.Append(i < pin.Length ? '\u25CF' : '_');   // ● ใส่แล้ว / _ ยังไม่ใส่
                }
                display.alignment = TextAnchor.MiddleCenter;
                display.text = sb.ToString();
                return;
            }
            display.alignment = TextAnchor.MiddleRight;
            display.text = entry.Length == 0 ? string.Empty
                         : (long.TryParse(entry, out var v) ? v.ToString("N0") : entry);
        }

        // === widget helpers ===

        RanHudButton Key(RectTransform parent, string name, string caption,
                         float x, float y, float w, float h, Color bgColor,
                         Font font, out Text label)
        {
            var rt = Place(parent, name, x, y, w, h);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = RanHudSkin.RectButton;    // ปุ่มคีย์ แกนเหลี่ยม
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1f / Mathf.Max(0.01f, scale);
            img.color = bgColor;
            img.raycastTarget = true;
            label = TextAt(rt, "Label", 0, 0, w, h, caption, TextAnchor.MiddleCenter,
                           Color.white, font);
            label.fontSize = Mathf.Max(9, Mathf.RoundToInt(12f * scale));
            label.fontStyle = FontStyle.Bold;
            var button = rt.gameObject.AddComponent<RanHudButton>();
            // The button id is derived from the object name, for example "numpad_key0" or
            // "numpad_numok".
            button.Id = "numpad_" + name.ToLowerInvariant();
            button.Init(img, null, null);
            return button;
        }

        RectTransform Place(RectTransform parent, string name, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1f);   // top-left anchor (calc design)
            rt.pivot = new Vector2(0, 1f);
            // Coordinates are design points measured from the parent's top-left corner. They are
            // multiplied by scale, and y is negated because the anchor and pivot sit at the top.
            rt.anchoredPosition = new Vector2(x * scale, -y * scale);
            rt.sizeDelta = new Vector2(w * scale, h * scale);
            return rt;
        }

        Text TextAt(RectTransform parent, string name, float x, float y, float w, float h,
                    string content, TextAnchor align, Color colour, Font font)
        {
            var rt = Place(parent, name, x, y, w, h);
            var text = rt.gameObject.AddComponent<Text>();
            text.font = font;
            text.text = content;
            text.alignment = align;
            text.color = colour;
            text.raycastTarget = false;
            text.supportRichText = true;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // The default font size is 78% of the scaled height. Every caller in this class then
            // overrides it with its own size.
            text.fontSize = Mathf.Max(8, Mathf.RoundToInt(rt.sizeDelta.y * 0.78f));
            // A dark shadow offset down and to the right keeps the text readable over the textured
            // plate and buttons.
            var shadow = rt.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shadow.effectDistance = new Vector2(1.2f, -1.2f);
            return text;
        }
    }
}
