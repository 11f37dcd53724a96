/*
 * Shows a small dialog for setting the commission of the Club War room our club holds. Open finds
 * the topmost root canvas, creates one instance there and reuses it, then ShowPrompt fills the
 * message and field from RanClubWarClient.MyClubRoom before showing. OK parses the field as an
 * invariant-culture float and passes it to RanClubWarClient.RequestCommission, then hides. If
 * parsing fails, a system chat message is printed instead and the window stays open.
 */
using System.Globalization;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // ตั้งอัตราภาษีของห้อง Club War ที่คลับเราครอง (0 - 10%)
    public sealed class RanClubWarTaxWindow : RanAtlasWindow
    {
        /// <summary>
        /// Reused across Open calls so only one dialog exists.
        /// </summary>
        static RanClubWarTaxWindow instance;
        Text message;
        InputField field;
        protected override string Title { get { return Tr.T("อัตราภาษี Club War"); } }

        protected override UnityEngine.Vector2 ClientSize { get { return new Vector2(380f, 200f); } }
        protected override float HeightFraction { get { return 0.46f; } }
        protected override bool IsDraggable { get { return false; } }
        public static void Open()
        {
            Transform canvas = FindCanvas();
            if (canvas == null) return;
            // Create may return null, in which case Open does nothing.
            if (instance == null) instance = RanAtlasWindow.Create<RanClubWarTaxWindow>(canvas);
            if (instance == null) return;
            instance.ShowPrompt();
        }
        // canvas ราก (sortingOrder สูงสุด) สำหรับวางหน้าต่าง
        static Transform FindCanvas()
        {
            // Once a window exists, its parent is reused and the canvas search is skipped.
            if (instance != null) return instance.transform.parent;
            Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            Canvas root = null;
            foreach (Canvas c in canvases)
            {
                if (c == null || !c.isRootCanvas) continue;
                // Picks the highest sortingOrder so the dialog draws above other root canvases; on
                // a tie, the first found is kept.
                if (root == null || c.sortingOrder > root.sortingOrder) root = c;
            }
            return root != null ? root.transform : null;
        }
        protected override void BuildContent()
        {
            // The background matches the 380 by 200 ClientSize.
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, 380f, 200f));
            Image backImg = back.gameObject.AddComponent<Image>();
            backImg.color = PanelBack;
            backImg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);

            message = TextAt(Body, "Msg", new Vector4(12f, 8f, 356f, 44f), string.Empty,
                TextAnchor.MiddleCenter, TextOn);
            message.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            message.horizontalOverflow = HorizontalWrapMode.Wrap;

            RectTransform fieldRt = Place(Body, "Field", new Vector4(12f, 60f, 356f, 40f));
            Image fieldImg = fieldRt.gameObject.AddComponent<Image>();
            fieldImg.color = new Color(0.05f, 0.055f, 0.065f);
            fieldImg.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldRt, RowEdge);
            Text fieldText = TextAt(fieldRt, "Text", new Vector4(8f, 0f, 340f, 40f), string.Empty,
                TextAnchor.MiddleLeft, TextOn);
            fieldText.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            fieldText.supportRichText = false;
            field = fieldRt.gameObject.AddComponent<InputField>();
            field.textComponent = fieldText;
            // Five characters of decimal input, enough for values such as "10" or "7.25".
            field.characterLimit = 5;
            field.contentType = InputField.ContentType.DecimalNumber;
            field.lineType = InputField.LineType.SingleLine;

            // Two 120-wide buttons at x 62 and 198 leave a 16 gap and 62 on each side of the 380
            // width.
            float by = 144f;
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null),
                Body, "Ok", new Vector4(62f, by, 120f, 44f),
                Tr.T("ตั้งค่า"), Color.white, OnOk);
            RanPartyWindowParts.RectButton(Place, Scale,
                (pp, nn, ww, cc) => TextAt(pp, nn, ww, cc, TextAnchor.MiddleLeft, null),
                Body, "Cancel", new Vector4(198f, by, 120f, 44f),
                Tr.T("ยกเลิก"), new Color(0.85f, 0.85f, 0.85f), Hide);
        }

        void ShowPrompt()
        {
            RanClubWarClient.Room room = RanClubWarClient.MyClubRoom;
            // Shows the current rate with up to two decimals, or nothing when the club holds no
            // room.
            string cur = room != null ? Tr.F(" (ตอนนี้ {0:0.##}%)", room.Commission) : string.Empty;
            message.text = Tr.F("{0}\n0 - {1:0}%{2} · มีผลใน 10 นาที",
                RanGameText.Get("MODAL_COMMISSION"), 10f, cur);
            // The invariant culture gives a '.' separator, matching the parse in OnOk.
            if (field != null) field.text = room != null ? room.Commission.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
            Show();
            // Focus is set after Show, so typing goes straight into the field.
            if (field != null) field.ActivateInputField();
        }

        void OnOk()
        {
            float value;
            // Empty or whitespace-only text fails the parse and leads to the range message.
            if (!float.TryParse(field != null ? field.text.Trim() : string.Empty,
                NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                RanChatManager.PrintSystem(RanGameText.Get("EMGUIDCOMMISSION_FB_RANGE"));
                return;
            }
            RanClubWarClient.RequestCommission(value);
            Hide();
        }

        /// <summary>
        /// Repeats the dialog sizes used as literals in BuildContent.
        /// </summary>
        static class Design
        {
            public const float Width = 380f;
            public const float Height = 200f;
            public const float Pad = 12f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
        }

        /// <summary>
        /// All colours are taken from Ep1Theme.
        /// </summary>
        static readonly Color PanelBack = Ep1Theme.Deep;
        static readonly Color PanelEdge = Ep1Theme.Raised;
        static readonly Color RowEdge = Ep1Theme.Raised;
        static readonly Color TextOn = Ep1Theme.Light;
    }
}
