/*
 * Shows the items held for the character and lets the player move one into the bag. Opening or
 * Refresh clears the lists, shows a loading header and sends a sync request. Handle then gathers
 * incoming rows into a staging list and moves them to the displayed list when the end marker
 * arrives. Each Take button sends the row's id and key back. A delete message with that id removes
 * the row, and a result message shows a success or failure text. All server messages go to the
 * single static instance.
 */
using System.Collections.Generic;
using RanUnityClient.Network;
using RanUnityClient.World;
using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.Ep1
{
    /// <summary>
    /// Item bank: lists the items waiting for the character and moves one into
    /// the bag when Take is tapped. The list arrives row by row and is shown
    /// once the end-of-list marker comes in.
    /// </summary>
    public sealed class Ep1ItemBankWindow : Ep1ListWindow
    {
        /// <summary>
        /// One bank entry: a packed grid id, a purchase key string and the item's main and sub id.
        /// </summary>
        private struct Slot { public uint DwId; public string PurKey; public int Mid; public int Sid; }

        private static Ep1ItemBankWindow instance;
        /// <summary>
        /// Rows received since the last request, shown only after the end marker arrives.
        /// </summary>
        private readonly List<Slot> incoming = new List<Slot>();
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// The grid is 6 wide and 32 tall, so at most 192 rows are accepted per list.
        /// </summary>
        private const int GridX = 6;
        private const int GridY = 32;
        /// <summary>
        /// True from a request until its end marker arrives; Rebuild shows a loading header
        /// meanwhile.
        /// </summary>
        private bool waitingList;

        protected override string Title { get { return Tr.Pick("ธนาคารไอเทม", "Item bank"); } }
        protected override float Height { get { return 440f; } }
        protected override float FooterH { get { return 44f; } }

        protected override void BuildExtra()
        {
            Button(Footer, "refresh", 0f, 2f, 120f, 34f, Tr.Pick("รีเฟรช", "Refresh"), BtnBlue, RequestList);
            Button(Footer, "close", RowWidth - 100f, 2f, 100f, 34f, Tr.Pick("ปิด", "Close"), BtnGrey, Hide);
        }

        /// <summary>Shows the window and asks the server for a fresh list.</summary>
        public static void Open()
        {
            Ep1ItemBankWindow w = Ensure(ref instance);
            if (w == null) { return; }
            w.Show();
            w.RequestList();
        }

        public static void ToggleFromMenu()
        {
            // Toggles the window: a second menu tap closes it.
            if (instance != null && instance.IsOpen) { instance.Hide(); return; }
            Open();
        }

        private void RequestList()
        {
            // Both lists are cleared so rows from an earlier or unfinished list never mix with the
            // new one.
            incoming.Clear();
            slots.Clear();
            waitingList = true;
            // Redraws before sending so the loading header shows while the request is out.
            Rebuild();
            Ep1Wire.Send(NetMsgType.NET_MSG_TITLE_SYNC);
        }

        public static void Handle(uint msgType, byte[] p)
        {
            // The Reader is built once and shared by every case below.
            Ep1Wire.Reader r = new Ep1Wire.Reader(p);
            switch ((NetMsgType)msgType)
            {
                case NetMsgType.NET_MSG_TITLE_SELECT:
                {
                    if (instance == null) { return; }
                    // Sub 1 carries one row, sub 0 ends the list, and any other value drops the
                    // staged rows.
                    int sub = r.U8();
                    if (sub == 1)
                    {
                        string purKey = r.Str8();
                        int mid = r.U16();
                        int sid = r.U16();
                        // A row whose payload ran short is dropped rather than added with partial
                        // fields.
                        if (r.Short) { return; }
                        int at = instance.incoming.Count;
                        if (at >= GridX * GridY) { return; }
                        // Packs the row index as column in the low bits and row in the high 16
                        // bits: index 13 gives column 1, row 2, so 2*65536 + 1 = 131073.
                        uint id = (uint)((at % GridX) | ((at / GridX) << 16));
                        instance.incoming.Add(new Slot { DwId = id, PurKey = purKey, Mid = mid, Sid = sid });
                    }
                    else if (sub == 0)
                    {
                        instance.slots.Clear();
                        // Staged rows replace the shown list only at the end marker, so a partial
                        // list is never displayed.
                        instance.slots.AddRange(instance.incoming);
                        instance.incoming.Clear();
                        instance.waitingList = false;
                        instance.Rebuild();
                    }
                    else { instance.incoming.Clear(); }
                    break;
                }

                case NetMsgType.NET_MSG_TITLE_CHANGE_BRD:
                {
                    // Take result: 1 success, 2 and 3 each have their own text key, anything else
                    // is a generic failure.
                    int result = r.U8();
                    string key = result == 2 ? "EMCHARGED_ITEM_GET_FB_NOITEM"
                               : result == 3 ? "EMCHARGED_ITEM_GET_FB_NOINVEN"
                               : result == 1 ? "EMCHARGED_ITEM_GET_FB_OK"
                               : "EMCHARGED_ITEM_GET_FB_FAIL";
                    // Runs even when no window exists, so the result still reaches the player; the
                    // built-in text is used when the key is missing, and the second argument is
                    // true only on success.
                    Ep1Protocol.Say(RanGameText.GetOrNull(key) ?? Tr.Pick("รับของไม่สำเร็จ", "Could not take the item"), result == 1);
                    break;
                }

                case NetMsgType.NET_MSG_ITEMBANK_DEL:
                {
                    // payload: the taken slot's id
                    uint id = r.U32();
                    // The id is read before the check, so a short payload or a closed window ends
                    // here without a change.
                    if (r.Short || instance == null) { return; }
                    // Removes every shown row with the taken id, using the same packed id the Take
                    // button sent.
                    instance.slots.RemoveAll(s => s.DwId == id);
                    instance.Rebuild();
                    Ep1Protocol.Say(RanGameText.GetOrNull("EMCHARGED_ITEM_GET_FB_OK") ?? Tr.Pick("รับของแล้ว", "Item received"), true);
                    break;
                }
            }
        }

        private void Rebuild()
        {
            // While loading, the header says so; after that it shows the row count.
            Header.text = waitingList
                ? Tr.Pick("กำลังโหลดรายการ...", "Loading...")
                : Tr.Pick("ของรอรับ " + slots.Count + " ชิ้น - แตะ \"รับ\" เพื่อย้ายเข้ากระเป๋า",
                          slots.Count + " item(s) waiting - tap Take");
            // All rows are redrawn from the slots list on every call.
            ClearRows();
            float w = RowWidth;
            foreach (Slot it in slots)
            {
                // The Take lambda captures this copy of the row.
                Slot s = it;
                RectTransform box = AddRow(46f, out _);
                ItemIcon(box, 6f, 6f, 34f, s.Mid, s.Sid);
                RanItemTable.Item item = RanItemTable.Get(s.Mid, s.Sid);
                Text name = Label(box, 46f, 4f, w - 140f, 22f, NameOf(s.Mid, s.Sid),
                    item != null ? RanItemColors.Rank(item.Level) : TextOn, 12, TextAnchor.MiddleLeft);
                name.fontStyle = FontStyle.Bold;
                Label(box, 46f, 25f, w - 140f, 16f, s.PurKey, TextDim, 9, TextAnchor.MiddleLeft);
                Button(box, "take", w - 86f, 7f, 78f, 32f, Tr.Pick("รับ", "Take"), BtnGreen, () =>
                    Ep1Wire.Send(NetMsgType.NET_MSG_TITLE_SELECT_FB, Ep1Wire.W().I32((int)s.DwId).Str8(s.PurKey)));
            }
        }
    }
}
