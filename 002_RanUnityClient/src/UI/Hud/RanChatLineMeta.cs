using System.Collections.Generic;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    /// <summary>
    /// ข้อมูลประกอบต่อบรรทัดแชต สำหรับส่วนที่กดได้ (ชื่อผู้พูด / ชิ้นไอเท็ม) และอีโมจิ
    /// </summary>
    public sealed class RanChatLineMeta
    {
        public struct ItemChip
        {
            public int Start;
            public int Len;
            public int ShareId;
            /// <summary>
            /// A default chip has HasItem false, Start and Len zero and a null Label.
            /// </summary>
            public bool HasItem;
            public Network.GameSession.OwnedItem Item;
            public string Label; // ข้อความที่มองเห็นในบรรทัด
        }

        public string Speaker; // ชื่อผู้พูด ว่าง = กดไม่ได้
        public int NameStart = -1; // ตำแหน่งชื่อใน Plain (-1 = ไม่มี)
        /// <summary>
        /// NameLen matters only when NameStart is zero or more.
        /// </summary>
        public int NameLen;
        public List<ItemChip> Chips; // null = ไม่มี
        public string Plain;
        public List<RanChatEmoji.Entry> Emoji;
    }
}
