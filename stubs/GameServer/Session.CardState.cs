// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.CardState.cs: what the item cards change that the client keeps in Ep1CardState (9660
// EP1_CARD_STATE): the character's scale, name colour, kill feed, unlocked foods, the equip lock and
// the gacha promise. The card areas change these fields and send the state with SendCardState.
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Character
    {
        public float CardScale { get; set; } = 1f;
        public bool NameColorOn { get; set; }
        public int NameColor { get; set; }
        public long NameColorUntil { get; set; }
        public int KillFeed { get; set; }
        public int FoodMask { get; set; } = 3;          // food slots 14 and 15 open, as the client starts (Ep1CardState.FoodMask)
        public bool EquipLockEnabled { get; set; }
        public bool EquipLockOn { get; set; }
        public int GachaPromise { get; set; }
    }

    public sealed partial class Session
    {
        /// <summary>9660 as Ep1CardState.Read reads it: f32 scale, u8 colour on, u16 colour, i64 until (unix),
        /// u8 kill feed, u8 food mask, u8 lock enabled, u8 lock status, u16 gacha promise.</summary>
        private void SendCardState(string note)
        {
            Send(NetMsgType.NET_MSG_EP1_CARD_STATE, new Pw().F32(ch.CardScale).U8(ch.NameColorOn ? 1 : 0).U16(ch.NameColor)
                .I64(ch.NameColorUntil).U8(ch.KillFeed).U8(ch.FoodMask).U8(ch.EquipLockEnabled ? 1 : 0).U8(ch.EquipLockOn ? 1 : 0)
                .U16(ch.GachaPromise), note);
        }
    }
}
