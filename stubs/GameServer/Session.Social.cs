// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Social.cs: between two players, the small things: gestures (9320 → 9321). Trade, party,
// friends, duel and inspect have their own Session.<Sub>.cs files beside this one.
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Session
    {
        /// <summary>Called when the character leaves the world: an open trade is called off for the other side, a duel
        /// is lost to the other, and the friends who list the character see it go offline (9310 online 0).</summary>
        private void SocialLeft()
        {
            TradeCancelBoth($"trade: '{ch.Name}' left");
            if (duel != null)
            {
                Session o = duel.Other;
                duel = null;
                o.duel = null;
                o.Send(NetMsgType.NET_MSG_CONFRONT_END, new Pw().I32(EndDisWin), $"duel won: '{ch.Name}' left");
            }
            foreach (var s in Program.Sessions.Where(s => s != this && s.inWorld && s.ch != null))
                foreach (var f in s.ch.Friends.Where(f => f.ChaNum == ch.ChaNum && f.Flag == FriendValid))
                    s.Send(NetMsgType.NET_MSG_FRIEND_STATE, new Pw().Str16(ch.Name).I32(f.Flag).U8(0).I32(0), $"'{ch.Name}' offline");
        }

        /// <summary>9320 i32 gesture → 9321 (i32 chaNum, i32 gesture) to the others on the channel and map, which play it on
        /// the player's character (HandleGestureBrd).</summary>
        [Handles(NetMsgType.NET_MSG_GESTURE_REQ)]
        private void OnGesture(byte[] p)
        {
            int gesture = new Pr(p).I32();
            byte[] b = new Pw().I32(ch.ChaNum).I32(gesture).ToArray();
            foreach (var s in Others)
                s.Send((uint)NetMsgType.NET_MSG_GESTURE_BRD, b, $"gesture {gesture} of '{ch.Name}' to '{s.ch.Name}'");
        }
    }
}
