/*
 * Shows the name of a chosen storage card with a prompt and three buttons, one for each locker the
 * card can extend. ShowFor stores the card's guid and fills the text. The buttons' click handlers
 * are built once in BuildContent and read that guid only when clicked, so they always send the
 * card most recently passed to ShowFor. A click sends the card with the button's storage number
 * and then hides the window.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    // RanStorageCardWindow.cs — which locker a storage card fills. Each of the three buttons
    // sends the card with its own 1-based storage number.
    public sealed class RanStorageCardWindow : RanAtlasWindow
    {
        #region Design
        private static class Design
        {
            public const float Width = 300f, Height = 230f;
            public const float Pad = 10f, TextY = 8f, TextH = 48f;
            public const float ButtonW = 280f, ButtonH = 44f, ButtonGap = 8f;
        }
        #endregion

        private static readonly Color PanelBack = Ep1Theme.Deep;
        private static readonly Color PanelEdge = Ep1Theme.Raised;
        private static readonly Color TextOn = Ep1Theme.Light;

        private Text text;
        private long cardGuid;

        protected override string Title
        {
            get
            {
                return RanGameWord.Get("STORAGE_NAME_STATIC");
            }
        }
        protected override Vector2 ClientSize
        {
            get
            {
                return new Vector2(300f, 230f);
            }
        }
        protected override float HeightFraction
        {
            get
            {
                return 0.50f;
            }
        }
        protected override bool IsDraggable
        {
            get
            {
                return false;
            }
        }

        protected override void BuildContent()
        {
            RectTransform back = Place(Body, "Back", new Vector4(0f, 0f, 300f, 230f));
            Image image = back.gameObject.AddComponent<Image>();
            image.color = PanelBack;
            image.raycastTarget = false;
            RanBagGrid.Outline(back, PanelEdge);

            // ShowFor writes into this text, so it relies on BuildContent having run before the
            // first call.
            text = TextAt(Body, "Text", new Vector4(10f, 8f, 280f, 48f), string.Empty, TextAnchor.MiddleCenter, TextOn);
            // The card name and the prompt wrap within the text box, at 13pt.
            text.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13f * Scale));
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // One button per storage number, in order.
            for (int i = 0; i < 3; i++)
            {
                // The caption uses the 0-based i and the request uses storageNo. For example, the
                // first button shows word index 0 and sends storage 1.
                int storageNo = i + 1;
                // Buttons stack under the text box on a 52px pitch: 8 + 48 + 6 = 62 for the first,
                // 114 for the second and 166 for the third. The third ends at 210, inside the 230
                // height.
                float y = Design.TextY + Design.TextH + 6f + i * (Design.ButtonH + Design.ButtonGap);
                RanPartyWindowParts.RectButton(Place, Scale, ButtonText, Body, "Card" + storageNo,
                    new Vector4(Design.Pad, y, Design.ButtonW, Design.ButtonH),
                    RanGameWord.Get("STORAGE_CARD_NUMBER", i),
                    Color.white, () =>
                    {
                        // storageNo is declared inside the loop, so each lambda keeps its own
                        // number. cardGuid is read at click time.
                        RanStorageClient.UseCard(cardGuid, storageNo);
                        Hide();
                    });
            }
        }

        /// <summary>
        /// Used as RectButton's caption factory; the null colour leaves the caption's colour to the
        /// caller.
        /// </summary>
        private Text ButtonText(RectTransform parent, string name, Vector4 rect, string caption)
        {
            return TextAt(parent, name, rect, caption, TextAnchor.MiddleLeft, null);
        }

        public void ShowFor(GameSession.OwnedItem owned)
        {
            // An item still cooling down cannot be used yet.
            if (RanUnityClient.Ep1.Ep1ItemCool.BlocksUse(owned.MainId, owned.SubId)) return;

            cardGuid = owned.Guid;
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            // A card missing from the item table gives an empty name line above the prompt.
            text.text = (item?.Name ?? string.Empty) + "\n" + Tr.T("เลือกล็อกเกอร์ที่จะเติมเวลา");
            Show();
        }
    }
}
