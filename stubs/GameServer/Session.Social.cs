// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Social.cs: between two players, the small things: gestures (9320 → 9321). Trade, party,
// friends, duel and inspect have their own Session.<Sub>.cs files beside this one.
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Session
    {
        /// <summary>9320 i32 gesture → 9321 (i32 chaNum, i32 gesture) to the others in the world, which play it on
        /// the player's character (HandleGestureBrd).</summary>
        [Handles(NetMsgType.NET_MSG_GESTURE_REQ)]
        private void OnGesture(byte[] p)
        {
            int gesture = new Pr(p).I32();
            byte[] b = new Pw().I32(ch.ChaNum).I32(gesture).ToArray();
            foreach (var s in Program.Sessions.Where(s => s != this && s.inWorld))
                s.Send((uint)NetMsgType.NET_MSG_GESTURE_BRD, b, $"gesture {gesture} of '{ch.Name}' to '{s.ch.Name}'");
        }
    }
}
