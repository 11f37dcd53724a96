// Stands in for the game server that the client talks to. It is NOT the real game server.
// Session.Channels.cs: the channel list and a channel change (RanChannelTransfer): the character moves to the other
// channel's agent port and logs in there.
using System.Linq;
using RanUnityClient.Network;

namespace GameServer
{
    public sealed partial class Session
    {
        private const int TransferRedirect = 2, TransferStopped = 1;

        /// <summary>9197 → 9198: i32 count, then a channel each: i32 no, u8 pk, i32 online, i32 max, str16 name, u8 current, u8 maintenance.</summary>
        [Handles(NetMsgType.NET_MSG_CHANNEL_LIST_REQ)]
        private void OnChannelList(byte[] p)
        {
            var w = new Pw().I32(Program.Channels);
            for (int n = Program.FirstChannel; n < Program.FirstChannel + Program.Channels; n++)
                w.I32(n).U8(0).I32(Program.Sessions.Count(s => s.inWorld && s.channel == n)).I32(1000).Str16("CH" + n).U8(n == channel ? 1 : 0).U8(0);
            Send(NetMsgType.NET_MSG_CHANNEL_LIST_FB, w, $"{Program.Channels} channel(s)");
        }

        /// <summary>9195: str16 event id, "ch:N" for a plain change → 9196: i32 reason, str16 host, i32 port, i32 channel,
        /// u8 pk, str16 name, str16 event id. A channel that exists is a redirect to its agent port; another is stopped.
        /// An event's id goes to the events (OnEventHost).</summary>
        [Handles(NetMsgType.NET_MSG_CHANNEL_TRANSFER_REQ)]
        private void OnChannelTransfer(byte[] p)
        {
            string ev = new Pr(p).Str16();
            if (!ev.StartsWith("ch:")) { OnEventHost(p); return; }
            int first = Program.FirstChannel;
            bool known = ev.StartsWith("ch:") && int.TryParse(ev.Substring(3), out int n) && n >= first && n < first + Program.Channels && n != channel;
            int to = known ? int.Parse(ev.Substring(3)) : 0;
            Send(NetMsgType.NET_MSG_CHANNEL_TRANSFER_FB, new Pw().I32(known ? TransferRedirect : TransferStopped)
                .Str16(known ? "127.0.0.1" : "").I32(known ? Program.Port + 1 + to - first : 0).I32(to).U8(0).Str16("CH" + to).Str16(ev),
                known ? $"'{ch.Name}' moves to channel {to}" : $"no channel '{ev}'");
        }
    }
}
