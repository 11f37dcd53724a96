/*
 * Shows a fixed-size, non-draggable window for renaming a character with a rename card. It holds a
 * dark panel, a hint line, a text box and OK and Cancel buttons. BuildContent lays these out once
 * in window units. ShowFor keeps the card, clears the box, shows the window and puts the cursor in
 * the box. Ok trims the typed name and refuses it with a notice when it is too short or holds a
 * space. Otherwise it sends the rename request with the card's Guid and hides the window, while
 * Cancel only hides it.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>The character rename card's window: a name box, then the rename request with the card.</summary>
    public sealed class RanRenameWindow : RanAtlasWindow
    {
        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color RowEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextOff = Ep1Theme.Muted;
        /// <summary>
        /// Width and Height size both the client area and the back panel, and the other layout
        /// numbers assume them; for example the box spans 14 + 332 = 346 of the 360 units.
        /// </summary>
        private const float Width = 360f, Height = 170f;
        // The server takes 4 to 16 characters.
        private const int NameMin = 4, NameLimit = 16;

        /// <summary>
        /// Null until BuildContent has run, which is why ShowFor and Ok check it before use.
        /// </summary>
        private InputField field;
        /// <summary>
        /// Set by ShowFor and read by Ok, whose request carries this card's Guid.
        /// </summary>
        private GameSession.OwnedItem card;

        protected override string Title => Tr.T("เปลี่ยนชื่อตัวละคร");
        protected override Vector2 ClientSize => new Vector2(Width, Height);
        protected override float HeightFraction => 0.42f;
        protected override bool IsDraggable => false;

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, Width, Height));
            Image bg = back.gameObject.AddComponent<Image>();
            bg.color = PanelBack;
            bg.raycastTarget = false;
            RanPartyWindowParts.Outline(back, PanelEdge);
            Text hint = TextAt(Body, "Hint", new Vector4(10f, 6f, Width - 20f, 24f),
                Tr.F("ชื่อใหม่ {0}-{1} ตัวอักษร", NameMin, NameLimit), TextAnchor.MiddleCenter, TextOff);
            hint.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12f * Scale));

            RectTransform fieldBack = Place(Body, "Field", new Vector4(14f, 34f, 332f, 40f));
            Image fieldImage = fieldBack.gameObject.AddComponent<Image>();
            fieldImage.color = new Color(0.05f, 0.055f, 0.065f, 1f);
            fieldImage.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldBack, RowEdge);
            // The text is 316 units wide and starts 8 units in, so it ends at 324 and stays inside
            // the 332-wide box.
            Text raw = TextAt(fieldBack, "Text", new Vector4(8f, 0f, Width - 44f, 40f), string.Empty, TextAnchor.MiddleLeft, TextOn);
            raw.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(14f * Scale));
            // With rich text off, a typed '<' or '>' shows as typed instead of being read as
            // markup.
            raw.supportRichText = false;
            field = fieldBack.gameObject.AddComponent<InputField>();
            field.textComponent = raw;
            // The box caps input at 16 characters, so Ok only has to check the lower bound and
            // spaces.
            field.characterLimit = NameLimit;

            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c), Body, "Ok",
                new Vector4(52f, 116f, 120f, 44f), RanPartyWindowParts.Ok, Color.white, Ok);
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, c) => TextAt(p, n, w, c), Body, "Cancel",
                new Vector4(188f, 116f, 120f, 44f), RanPartyWindowParts.Cancel, new Color(0.85f, 0.85f, 0.85f), Hide);
        }

        public void ShowFor(GameSession.OwnedItem renameCard)
        {
            card = renameCard;
            // Clearing the box each time keeps a name typed on an earlier opening from showing
            // again.
            if (field != null) field.text = string.Empty;
            Show();
            if (field != null) field.ActivateInputField();
        }

        private void Ok()
        {
            // Trimming comes first, so "  abcd " becomes "abcd" and passes at 4 characters, while
            // "ab cd" is still refused for its inner space.
            string name = field != null ? field.text.Trim() : string.Empty;
            // Too short or with a space: said here, nothing is sent and the window stays.
            if (name.Length < NameMin || name.Contains(" "))
            {
                RanHudMobile.Instance?.ShowNotice(Tr.F("ชื่อต้องยาว {0}-{1} ตัวอักษร และห้ามมีช่องว่าง", NameMin, NameLimit));
                return;
            }
            // The window hides even when no WorldNet instance exists and so nothing is sent.
            WorldNet.Instance?.SendRenameReq(card.Guid, name);
            Hide();
        }
    }
}
