// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Buffs.cs: a buff taken off at the user's asking (9252), from the slots HoldBuff keeps (Session.ItemUse.cs).
using System;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Session
    {
        /// <summary>9252: i32 main, sub, slot. The slot holds that skill's buff still running: it is dropped and 9253 (the
        /// same three, as HandleResetFb reads them) clears it on the client; otherwise no answer, and the client keeps it.</summary>
        [Handles(NetMsgType.NET_MSG_SKILL_FACT_RESET_REQ)]
        private void OnBuffReset(byte[] p)
        {
            var r = new Pr(p);
            int main = r.I32(), sub = r.I32(), slot = r.I32();
            if (!factUntil.TryGetValue(slot, out var f) || f.main != main || f.sub != sub || f.until <= DateTime.UtcNow)
            {
                Log($"   buff {main}/{sub} in slot {slot}: not held there");
                return;
            }
            factUntil.Remove(slot);
            Send(NetMsgType.NET_MSG_SKILL_FACT_RESET_FB, new Pw().I32(main).I32(sub).I32(slot), $"buff {main}/{sub} in slot {slot} taken off");
        }
    }
}
