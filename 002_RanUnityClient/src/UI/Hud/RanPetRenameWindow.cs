/*
 * Lets the player type a new pet name to use with a rename card and sends the rename through
 * RanPetClient. BuildContent lays out a background, a hint line, a 12-character input field, and
 * OK and Cancel buttons. ShowFor stores the card, fills the field with the current pet name, shows
 * the window and focuses the field. Ok uses the card from the latest ShowFor, turns away blank
 * names with a notice, and otherwise sends the rename and hides the window.
 */
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>หน้าต่างตั้งชื่อสัตว์เลี้ยงใหม่ด้วยการ์ดเปลี่ยนชื่อ</summary>
    public sealed class RanPetRenameWindow : RanAtlasWindow
    {
        private readonly static UnityEngine.Color PanelBack = Ep1Theme.Deep;

        private readonly static UnityEngine.Color PanelEdge = Ep1Theme.Raised;
        private readonly static UnityEngine.Color RowEdge = Ep1Theme.Raised;
        private readonly static UnityEngine.Color TextOn = Ep1Theme.Light;
        private readonly static UnityEngine.Color TextOff = Ep1Theme.Muted;
        private static class Design
        {
            public const float Width = 360f;
            public const float Height = 170f;
            public const float Pad = 10f;
            public const float FieldY = 34f;
            public const float FieldH = 40f;
            public const float ButtonW = 120f;
            public const float ButtonH = 44f;
            public const int NameLimit = 12;
        }

        private UnityEngine.UI.InputField field;
        private UnityEngine.UI.Text hint;
        /// <summary>
        /// Rename card passed to the latest ShowFor; Ok sends its Guid with the new name.
        /// </summary>
        private Network.GameSession.OwnedItem card;
        protected override string Title => RanGameWord.Get("PET_TEXT_STATIC", 0);
        protected override UnityEngine.Vector2 ClientSize => new UnityEngine.Vector2(Design.Width, Design.Height);
        protected override float HeightFraction => 0.42f;
        protected override bool IsDraggable => false;
        protected override void BuildContent()
        {
            var body = Place(Body, "Back", new UnityEngine.Vector4(0, 0, Design.Width, Design.Height));
            var image = body.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            image.raycastTarget = false;
            RanPartyWindowParts.Outline(body, PanelEdge);

            hint = TextAt(Body, "Hint", new UnityEngine.Vector4(Design.Pad, 6f, Design.Width - Design.Pad * 2, 24),
                Tr.T("ตั้งชื่อสัตว์เลี้ยงใหม่"), UnityEngine.TextAnchor.MiddleCenter, TextOff);
            hint.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(12f * Scale));

            // The field is 332 wide at x = 14, which leaves 14 units on each side of the 360-wide
            // body.
            var fieldBack = Place(Body, "Field", new UnityEngine.Vector4(14f, Design.FieldY, 332f, Design.FieldH));
            var fieldImage = fieldBack.gameObject.AddComponent<Image>();
            fieldImage.color = new UnityEngine.Color(0.05f, 0.055f, 0.065f, 1f);
            fieldImage.raycastTarget = true;
            RanPartyWindowParts.Outline(fieldBack, RowEdge);
            var raw = TextAt(fieldBack, "Text", new UnityEngine.Vector4(8f, 0f, Design.Width - 44f, Design.FieldH),
                string.Empty, UnityEngine.TextAnchor.MiddleLeft, TextOn);
            raw.fontSize = UnityEngine.Mathf.Max(MinFont, UnityEngine.Mathf.RoundToInt(14f * Scale));
            // Keeps characters typed into the name from being read as markup.
            raw.supportRichText = false;
            // The InputField sits on the field's background object and uses the raw Text as its
            // display, so it needs the Text created first.
            field = fieldBack.gameObject.AddComponent<InputField>();
            field.textComponent = raw;
            // The input field limits names to 12 characters as they are typed.
            field.characterLimit = Design.NameLimit;

            // Buttons at x 52 and 188, each 120 wide, leave a 16-unit gap and a 52-unit margin on
            // both sides; 116 + 44 = 160 fits inside the 170 height.
            const float y = 116f;
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, cc) => TextAt(p, n, w, cc, UnityEngine.TextAnchor.MiddleLeft, default),
                Body, "Ok", new UnityEngine.Vector4(52f, y, Design.ButtonW, Design.ButtonH),
                Ep7YesNo.Ok, UnityEngine.Color.white, Ok);
            RanPartyWindowParts.RectButton(Place, Scale, (p, n, w, cc) => TextAt(p, n, w, cc, UnityEngine.TextAnchor.MiddleLeft, default),
                Body, "Cancel", new UnityEngine.Vector4(188f, y, Design.ButtonW, Design.ButtonH),
                Ep7YesNo.Cancel, new UnityEngine.Color(0.85f, 0.85f, 0.85f), Hide);
        }

        public void ShowFor(Network.GameSession.OwnedItem renameCard)
        {
            card = renameCard;
            // Prefills with the current pet name; the null check covers a call made before
            // BuildContent has created the field.
            if (field != null) field.text = RanPetClient.HasPet ? RanPetClient.Name : string.Empty;
            Show();
            // Focus is given after Show so typing can start right away.
            if (field != null) field.ActivateInputField();
        }

        private void Ok()
        {
            // Trimming makes a name of only spaces count as empty.
            string name = field != null ? field.text.Trim() : string.Empty;
            if (string.IsNullOrEmpty(name))
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("กรุณาใส่ชื่อ"));
                return;
            }
            RanPetClient.Rename(card.Guid, name);
            Hide();
        }
    }
}
