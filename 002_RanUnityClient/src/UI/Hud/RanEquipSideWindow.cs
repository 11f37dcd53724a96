/*
 * Asks the player which of up to two equipment slots an item should go into, then hands the chosen
 * slot id back to a caller. BuildContent creates the plate, the headline and both rows with their
 * buttons once. Ask fills them for each request: it stores the choices and the callback, names the
 * item in the headline, shows a row only for each supplied choice, and labels it with the slot
 * name and whatever GameSession.Worn holds there. Ask writes into the objects BuildContent made,
 * so it must come after BuildContent.
 */
using System;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI.Hud
{
    /// <summary>Pick window for an item that fits two slots: a 300 x 190 client with the
    /// item-titled question over two tinted rows naming what is worn there now (or "empty").
    /// Pressing a row closes the window and hands the chosen slot to the caller.</summary>
    public sealed class RanEquipSideWindow : RanAtlasWindow
    {
        protected override string Title => Tr.T("\u0e40\u0e25\u0e37\u0e2d\u0e01\u0e0a\u0e48\u0e2d\u0e07\u0e17\u0e35\u0e48\u0e08\u0e30\u0e2a\u0e27\u0e21\u0e43\u0e2a\u0e48");
        protected override Vector2 ClientSize => new Vector2(300, 190);
        protected override float HeightFraction => 0.32f;

        private static readonly Color TextOn = Ep1Theme.Light;
        private static readonly Color TextDim = Ep1Theme.Muted;

        private Text headline;
        private readonly Text[] slotLabels = new Text[2];
        private readonly RanHudButton[] slotButtons = new RanHudButton[2];
        /// <summary>
        /// Starts empty, so a press that comes before any Ask finds its index out of range and does
        /// nothing.
        /// </summary>
        private int[] slots = Array.Empty<int>();
        private Action<int> pick;

        protected override void BuildContent()
        {
            RanBotWidgets.Plate(Body, "Ground", new Vector4(0, 0, ClientSize.x, ClientSize.y), Scale, RanBotWidgets.Ground, true);

            headline = TextAt(Body, "Head", new Vector4(10, 10, ClientSize.x - 20, 40), string.Empty, TextAnchor.UpperLeft, TextOn);
            headline.fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(12 * Scale));
            headline.horizontalOverflow = HorizontalWrapMode.Wrap;
            headline.verticalOverflow = VerticalWrapMode.Truncate;
            WrapInside(headline, 1);

            for (int r = 0; r < 2; r++)
            {
                // The for-loop variable is shared by all iterations, so each lambda captures its
                // own copy; capturing r directly would leave both rows reading 2.
                int index = r;
                // Rows sit at y 62 and 114 and are 44 high each, leaving an 8-unit gap, so the
                // second row ends at 158, inside the 190-high client.
                float y = 62 + r * 52.0f;
                RectTransform row = Place(Body, $"Side{r}", new Vector4(12, y, ClientSize.x - 24, 44));
                Image image = row.gameObject.AddComponent<Image>();
                image.sprite = RanHudSkin.RectButton;
                image.type = Image.Type.Sliced;
                // The multiplier is the inverse of Scale, so at Scale 2 it is 0.5 and the sliced
                // borders draw twice as thick; the 0.01 floor caps it at 100 and avoids dividing
                // by zero.
                image.pixelsPerUnitMultiplier = 1.0f / Mathf.Max(0.01f, Scale);
                image.color = new Color(0.200f, 0.220f, 0.260f, 1.0f);
                slotLabels[r] = TextAt(row, "Label", new Vector4(0, 0, ClientSize.x - 24, 44), string.Empty, TextAnchor.MiddleCenter, TextOn);
                slotLabels[r].fontSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
                // Best fit shrinks a long label as far as 8 but never above the 13-point base
                // size, after scaling.
                slotLabels[r].resizeTextForBestFit = true;
                slotLabels[r].resizeTextMinSize = 8;
                slotLabels[r].resizeTextMaxSize = Mathf.Max(MinFont, Mathf.RoundToInt(13 * Scale));
                slotLabels[r].horizontalOverflow = HorizontalWrapMode.Wrap;
                slotLabels[r].verticalOverflow = VerticalWrapMode.Truncate;
                RanHudButton external = row.gameObject.AddComponent<RanHudButton>();
                external.Id = $"equipside{r}";
                external.Init(image, null, slotLabels[r]);
                external.Pressed += () =>
                {
                    if (index >= slots.Length)
                        return;
                    // The callback is copied first and run only after Hide. If the caller reopens
                    // this window with a new Ask, that new Show is not undone by a Hide that comes
                    // later.
                    Action<int> onPick = pick;
                    Hide();
                    onPick?.Invoke(slots[index]);
                };
                slotButtons[r] = external;
            }
        }

        public void Ask(GameSession.OwnedItem owned, int[] choices, Action<int> onPick)
        {
            // A null choices array is treated as empty, and then both rows are hidden.
            slots = choices ?? Array.Empty<int>();
            pick = onPick;
            RanItemTable.Item item = RanItemTable.Get(owned.MainId, owned.SubId);
            headline.text = item != null
                ? Tr.F("\"{0}\" ใส่ได้สองช่อง เลือกช่องที่ต้องการ", item.Name)
                : Tr.T("ของชิ้นนี้ใส่ได้สองช่อง เลือกช่องที่ต้องการ");
            // Only the first two choices get a row and any extra entries are ignored; with one
            // choice, only the top row shows.
            for (int r = 0; r < slotButtons.Length; r++)
            {
                bool used = r < slots.Length;
                slotButtons[r].gameObject.SetActive(used);
                if (!used)
                    continue;
                int slot = slots[r];
                string wornName = WornName(slot);
                slotLabels[r].text = wornName == null
                    ? Tr.F("{0}  (ว่าง)", SlotName(slot))
                    : Tr.F("{0}  -  ถอด \"{1}\" ออก", SlotName(slot), wornName);
                // A free slot is drawn in full light and an occupied one in the muted colour, so
                // the player can see at a glance which choice displaces an item.
                slotLabels[r].color = wornName == null ? TextOn : TextDim;
            }
            Show();
        }

        /// <summary>
        /// Slot ids outside the listed seven fall back to a generic label that carries the number.
        /// </summary>
        private static string SlotName(int slot) => slot switch
        {
            9 => Tr.T("แหวนขวา"),
            10 => Tr.T("แหวนซ้าย"),
            16 => Tr.T("เครื่องประดับขวา"),
            17 => Tr.T("เครื่องประดับซ้าย"),
            15 => Tr.T("ต่างหู"),
            5 => Tr.T("มือขวา"),
            6 => Tr.T("มือซ้าย"),
            _ => Tr.F("ช่อง {0}", slot),
        };

        /// <summary>The item worn in a slot now, by row id; null when the slot is free.</summary>
        private static string WornName(int slot)
        {
            // The first worn item in that slot wins. If the item table has no entry for it, a
            // generic name is returned, so only a truly free slot yields null.
            foreach (GameSession.OwnedItem held in GameSession.Worn)
            {
                if (held.Slot != slot)
                    continue;
                RanItemTable.Item item = RanItemTable.Get(held.MainId, held.SubId);
                return item != null ? item.Name : Tr.T("ของที่ใส่อยู่");
            }
            return null;
        }
    }
}
