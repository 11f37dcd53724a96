/*
 * Runs the client side of an NPC money-to-points exchange popup. A network dispatcher passes
 * incoming packets to Handle, which routes the open message to OnOpen and the feedback message to
 * OnFb. OnOpen lazily builds one shared window held in the static field, then loads its rate, cap
 * and money counters. Typing revalidates through UpdatePreview, and Submit or RedeemCards send a
 * request and set busy until OnFb or OnOpen clears it. Close destroys the window and clears the
 * static field, so the next open message builds a fresh one.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// NPC money-exchange popup. Server keeps the authoritative rate/daily-cap/money
    /// checks and sends back the resulting daily-used + money counters, so nothing here
    /// depends on a client-side rate table being kept in sync.
    /// </summary>
    public sealed class RanMoneyExchangeWindow : MonoBehaviour
    {
        /// <summary>
        /// Body is 8+8+8+8+4 = 36 bytes, matching the length check in OnOpen; minMoney arrives as
        /// an int while the other fields are longs.
        /// </summary>
        public const uint MsgOpen = 9992;   // S→C: [long rate][long dailyMax][long usedToday][long money][int minMoney]
        public const uint MsgReq = 9993;    // C→S: [long moneyAmount]
        /// <summary>
        /// Body is 1+4+8+8 = 21 bytes, matching the length check in OnFb.
        /// </summary>
        public const uint MsgFb = 9994;     // FB: [byte result][int points][long usedToday][long money]
        public const uint MsgRedeemCards = 9995; // C→S: empty body

        /// <summary>
        /// Bag items count as point cards only when both the main id and the sub id match these
        /// values.
        /// </summary>
        private const int POINT_CARD_MAIN_ID = 900;
        private const int POINT_CARD_SUB_ID = 424;

        /// <summary>
        /// The single live window; null until the first open message and again after Close.
        /// </summary>
        private static RanMoneyExchangeWindow open;

        private long rate = 5000000L;
        private long dailyMax = 100000000L;
        private long usedToday;
        private long minMoney = 5000000L;
        private long money;

        private InputField input;
        private Text info;
        private Text preview;
        private Text status;
        private Button okBtn;
        private bool busy;

        /// <summary>
        /// Returns true only for the two server-to-client types; MsgReq and MsgRedeemCards are only
        /// ever sent, so they fall through to false.
        /// </summary>
        public static bool Handle(uint msgType, byte[] p)
        {
            switch (msgType)
            {
                case MsgOpen:
                    OnOpen(p);
                    return true;
                case MsgFb:
                    OnFb(p);
                    return true;
                default:
                    return false;
            }
        }

        private static void OnOpen(byte[] p)
        {
            // Shorter bodies are dropped silently and leave any existing window unchanged.
            if (p == null || p.Length < 36) return;
            try
            {
                if (open == null)
                {
                    var go = new GameObject("RanMoneyExchangeWindow", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                    open = go.AddComponent<RanMoneyExchangeWindow>();
                    open.Build();
                }
                // BitConverter reads in the host byte order. The rate is clamped to at least 1
                // because UpdatePreview divides by it and takes a remainder.
                open.rate = Math.Max(1L, BitConverter.ToInt64(p, 0));
                open.dailyMax = BitConverter.ToInt64(p, 8);
                open.usedToday = BitConverter.ToInt64(p, 16);
                open.money = BitConverter.ToInt64(p, 24);
                // The minimum can never be below one rate unit. For example, a rate of 5,000,000
                // with a sent minimum of 1,000 gives minMoney 5,000,000.
                open.minMoney = Math.Max(open.rate, BitConverter.ToInt32(p, 32));
                // A fresh open clears any pending request, so the buttons become usable again even
                // if no feedback arrived.
                open.busy = false;
                open.Refresh();
                open.status.text = "";
                open.input.text = "";
                open.input.ActivateInputField();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void OnFb(byte[] p)
        {
            // Feedback that arrives after the window was closed is ignored, because open is null
            // by then.
            if (open == null || p == null || p.Length < 21) return;
            byte result = p[0];
            int points = BitConverter.ToInt32(p, 1);
            open.usedToday = BitConverter.ToInt64(p, 5);
            open.money = BitConverter.ToInt64(p, 13);
            open.busy = false;
            open.Refresh();

            string msg;
            switch (result)
            {
                case 0: msg = RanLanguage.IsThai ? $"แลกสำเร็จ ได้รับ {points:N0} พ้อยล็อค" : $"Exchanged: +{points:N0} locked points"; break;
                case 1: msg = RanLanguage.IsThai ? "จำนวนเงินไม่ถูกต้อง (ต้องเป็นจำนวนเท่าของเรต และไม่เกินเพดานต่อวัน)" : "Invalid amount (must be a multiple of the rate, within the daily cap)"; break;
                case 2: msg = RanLanguage.IsThai ? "เงินไม่พอ" : "Not enough money"; break;
                case 3: msg = RanLanguage.IsThai ? "ครบเพดานวันนี้แล้ว" : "Daily cap reached"; break;
                case 5: msg = RanLanguage.IsThai ? "ต้องแลกที่ NPC ในตลาด" : "Use the exchange NPC in the market"; break;
                case 6: msg = RanLanguage.IsThai ? $"แลกบัตรพ้อยสำเร็จ ได้รับ {points:N0} พ้อยไม่ล็อค" : $"Point cards exchanged: +{points:N0} points"; break;
                case 7: msg = RanLanguage.IsThai ? "ไม่มีบัตรพ้อยไม่ล็อคในกระเป๋า" : "No point cards in your bag"; break;
                default: msg = RanLanguage.IsThai ? "ระบบขัดข้อง ลองใหม่" : "Error, try again"; break;
            }
            open.status.text = msg;
            // Codes 0 (money exchanged) and 6 (cards redeemed) are the successes shown in green;
            // every other code is shown in red.
            open.status.color = (result == 0 || result == 6) ? new Color(0.55f, 1f, 0.6f) : new Color(1f, 0.55f, 0.5f);
            // The same message is also echoed to the HUD chat when a HUD instance exists.
            RanHudMobile.Instance?.AddChatLine(msg);
        }

        private void Refresh()
        {
            // Clamped at zero so a server count above the cap shows 0 left rather than a negative
            // number.
            long remaining = Math.Max(0L, dailyMax - usedToday);
            info.text = RanLanguage.IsThai
                ? $"เรต: {rate:N0} เงิน = 1 พ้อยล็อค\nเงินของคุณ: {money:N0}\nวันนี้แลกได้อีก: {remaining:N0} (เพดาน {dailyMax:N0}/วัน)"
                : $"Rate: {rate:N0} money = 1 locked point\nYour money: {money:N0}\nLeft today: {remaining:N0} (cap {dailyMax:N0}/day)";
            int cards = CardsInBag();
            if (cards > 0)
                info.text += RanLanguage.IsThai ? $"\nบัตรพ้อยไม่ล็อคในกระเป๋า: {cards} ใบ (= {cards * 100:N0} พ้อย)" : $"\nPoint cards in bag: {cards} (= {cards * 100:N0} points)";
            // UpdatePreview runs last so the button state reflects the counters just updated.
            UpdatePreview();
        }

        private long Amount()
        {
            // Commas and the letters m/M are stripped, not used as multipliers: "5,000,000" gives
            // 5000000, while "5m" gives 5. Empty or unparseable text yields 0.
            string t = (input.text ?? "").Replace(",", "").Replace("m", "").Replace("M", "").Trim();
            return long.TryParse(t, out long v) ? v : 0L;
        }

        private void UpdatePreview()
        {
            long amt = Amount();
            long pts = amt > 0 ? amt / rate : 0;
            // All four rules must hold. With rate 5,000,000, entering 12,000,000 gives a remainder
            // of 2,000,000, so it is invalid. With 10,000,000 entered, usedToday 95,000,000 and a
            // cap of 100,000,000, the total is 105,000,000, over the cap, so it is also invalid.
            bool valid = amt >= minMoney && (amt % rate) == 0 && amt <= money && (usedToday + amt) <= dailyMax;
            // The preview shows the point count even when the amount is invalid; only the button
            // is disabled.
            preview.text = RanLanguage.IsThai ? $"= {pts:N0} พ้อยล็อค" : $"= {pts:N0} locked points";
            okBtn.interactable = valid && !busy;
        }

        private void Submit()
        {
            long amt = Amount();
            // Guards against a non-positive amount and against a second send while a request is
            // still pending.
            if (amt <= 0 || busy) return;
            // busy stays set until OnFb or OnOpen clears it; UpdatePreview keeps the button
            // disabled meanwhile.
            busy = true;
            okBtn.interactable = false;
            if (NetworkManager.Instance == null) return;
            byte[] body = BitConverter.GetBytes(amt);
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgReq, body));
            status.text = RanLanguage.IsThai ? "กำลังแลก..." : "Exchanging...";
            status.color = Color.white;
        }

        private static int CardsInBag()
        {
            int count = 0;
            // Counts are summed across every matching stack, so two stacks of 3 give 6.
            foreach (var item in GameSession.Bag)
                if (item.MainId == POINT_CARD_MAIN_ID && item.SubId == POINT_CARD_SUB_ID) count += item.Count;
            return count;
        }

        private void RedeemCards()
        {
            if (busy || NetworkManager.Instance == null) return;
            // Checking locally first avoids a round trip when no cards are present; the server
            // still reports code 7 if its own count differs.
            if (CardsInBag() <= 0)
            {
                status.text = RanLanguage.IsThai ? "ไม่มีบัตรพ้อยไม่ล็อคในกระเป๋า" : "No point cards in your bag";
                status.color = new Color(1f, 0.55f, 0.5f);
                return;
            }
            busy = true;
            okBtn.interactable = false;
            // The request has an empty body; the server decides which cards to consume and returns
            // the points in a code-6 feedback.
            NetworkManager.Instance.SendData(PacketHandler.CreatePacket(MsgRedeemCards, Array.Empty<byte>()));
            status.text = RanLanguage.IsThai ? "กำลังแลกบัตรพ้อย..." : "Exchanging point cards...";
            status.color = Color.white;
        }

        private void Close()
        {
            Destroy(gameObject);
            // Clearing the static field means later feedback is dropped and the next open rebuilds
            // the window.
            open = null;
        }

        private void Build()
        {
            // Keeps the window alive across scene loads until Close destroys it.
            DontDestroyOnLoad(gameObject);
            var canvas = GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This high sort order draws the popup above overlay canvases with a lower order.
            canvas.sortingOrder = 31000;
            var scaler = GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            // A value of 0.5 blends width and height matching against the 1280x720 reference.
            scaler.matchWidthOrHeight = 0.5f;
            // Falls back to an OS Arial font when no main font is set.
            var font = RanFont.Main ?? Font.CreateDynamicFontFromOSFont("Arial", 14);

            // Dim backdrop, tap to close.
            var back = new GameObject("Back", typeof(RectTransform), typeof(Image), typeof(Button));
            // Created before the panel, so it sits below it in sibling order. Clicks that land
            // outside the panel hit this layer and close the window.
            back.transform.SetParent(transform, false);
            var brt = (RectTransform)back.transform;
            brt.anchorMin = Vector2.zero;
            brt.anchorMax = Vector2.one;
            brt.offsetMin = brt.offsetMax = Vector2.zero;
            back.GetComponent<Image>().color = new Color(0, 0, 0, 0.55f);
            back.GetComponent<Button>().onClick.AddListener(Close);

            // Panel.
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panel.transform.SetParent(transform, false);
            var prt = (RectTransform)panel.transform;
            prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
            prt.sizeDelta = new Vector2(480, 350);
            panel.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.11f, 0.97f);

            // Each text is stretched across the panel's top edge; width -32 leaves a 16-unit
            // margin on each side, and y is measured downward from the top.
            Text MakeText(string name, float y, float h, int size, TextAnchor anchor, Color color)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Text));
                go.transform.SetParent(panel.transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = new Vector2(0f, 1f); rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(0f, y);
                rt.sizeDelta = new Vector2(-32f, h);
                var t = go.GetComponent<Text>();
                t.font = font; t.fontSize = size; t.color = color; t.alignment = anchor;
                t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Overflow;
                return t;
            }

            MakeText("Title", -12f, 30f, 22, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.4f)).text = RanLanguage.IsThai ? "แลกเงินเป็นพ้อยล็อค" : "Exchange money for locked points";
            info = MakeText("Info", -50f, 70f, 15, TextAnchor.UpperLeft, Color.white);

            // Input field.
            var inputGo = new GameObject("Input", typeof(RectTransform), typeof(Image), typeof(InputField));
            inputGo.transform.SetParent(panel.transform, false);
            var irt = (RectTransform)inputGo.transform;
            irt.anchorMin = new Vector2(0f, 1f); irt.anchorMax = new Vector2(1f, 1f);
            irt.pivot = new Vector2(0.5f, 1f);
            irt.anchoredPosition = new Vector2(0f, -130f);
            irt.sizeDelta = new Vector2(-32f, 44f);
            inputGo.GetComponent<Image>().color = new Color(0.16f, 0.17f, 0.2f, 1f);

            var textGo = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textGo.transform.SetParent(inputGo.transform, false);
            var trt = (RectTransform)textGo.transform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(10, 4); trt.offsetMax = new Vector2(-10, -4);
            var inputText = textGo.GetComponent<Text>();
            inputText.font = font; inputText.fontSize = 20; inputText.color = Color.white;
            inputText.alignment = TextAnchor.MiddleLeft;
            inputText.supportRichText = false;

            var phGo = new GameObject("Placeholder", typeof(RectTransform), typeof(Text));
            phGo.transform.SetParent(inputGo.transform, false);
            var prth = (RectTransform)phGo.transform;
            prth.anchorMin = Vector2.zero; prth.anchorMax = Vector2.one;
            prth.offsetMin = new Vector2(10, 4); prth.offsetMax = new Vector2(-10, -4);
            var ph = phGo.GetComponent<Text>();
            ph.font = font; ph.fontSize = 18; ph.color = new Color(1f, 1f, 1f, 0.35f);
            ph.alignment = TextAnchor.MiddleLeft;
            ph.text = RanLanguage.IsThai ? "ใส่จำนวนเงิน เช่น 5000000" : "Amount of money, e.g. 5000000";

            input = inputGo.GetComponent<InputField>();
            input.textComponent = inputText;
            input.placeholder = ph;
            // IntegerNumber limits typing to digits and a leading minus. The comma and m stripping
            // in Amount therefore only matters for text set by other means.
            input.contentType = InputField.ContentType.IntegerNumber;
            // 15 digits stay far below the long maximum, so long.TryParse cannot overflow on typed
            // input.
            input.characterLimit = 15;
            // Every edit revalidates, so the Exchange button tracks the typed amount live.
            input.onValueChanged.AddListener(_ => UpdatePreview());

            preview = MakeText("Preview", -182f, 26f, 18, TextAnchor.MiddleLeft, new Color(0.6f, 1f, 0.65f));
            status = MakeText("Status", -212f, 44f, 14, TextAnchor.UpperLeft, Color.white);

            // MakeButton is a local function, so it can be called here before its declaration.
            okBtn = MakeButton("Ok", label: RanLanguage.IsThai ? "แลกพ้อย" : "Exchange", x: -150f, color: new Color(0.15f, 0.5f, 0.25f, 1f), onClick: Submit);
            MakeButton("Cards", label: RanLanguage.IsThai ? "แลกบัตรพ้อย" : "Redeem cards", x: 0f, color: new Color(0.55f, 0.42f, 0.12f, 1f), onClick: RedeemCards);
            MakeButton("Close", label: RanLanguage.IsThai ? "ปิด" : "Close", x: 150f, color: new Color(0.35f, 0.2f, 0.2f, 1f), onClick: Close);

            Button MakeButton(string name, string label, float x, Color color, Action onClick)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(panel.transform, false);
                var rt = (RectTransform)go.transform;
                // Buttons are anchored at the bottom centre. Offsets of -150, 0 and 150 with width
                // 140 leave 10-unit gaps between them.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(x, 16f);
                rt.sizeDelta = new Vector2(140, 44);
                go.GetComponent<Image>().color = color;
                var btn = go.GetComponent<Button>();
                btn.onClick.AddListener(() => onClick());
                var labelGo = new GameObject("Label", typeof(RectTransform), typeof(Text));
                labelGo.transform.SetParent(go.transform, false);
                var lrt = (RectTransform)labelGo.transform;
                lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one;
                lrt.offsetMin = lrt.offsetMax = Vector2.zero;
                var t = labelGo.GetComponent<Text>();
                t.font = font;
                t.fontSize = 18; t.color = Color.white; t.alignment = TextAnchor.MiddleCenter;
                t.text = label;
                return btn;
            }
        }
    }
}
