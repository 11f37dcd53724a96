using System;

namespace RanUnityClient.Network
{
    /// <summary>
    /// Byte-transport seam between the packet layer and whichever
    /// stream carries it. Session code talks only this contract.
    /// </summary>
    public interface IRanTransport
    {
        bool Connected { get; }

        event Action ConnectSucceeded;
        event Action<string> ConnectFailed;

        /// <summary>Raw stream bytes: count is the valid prefix of the buffer.</summary>
        event Action<byte[], int> DataReceived;

        event Action<string> Faulted;
        event Action DisconnectRequested;

        void Connect(string host, int port);
        /// <summary>
        /// There is no offset or count, so the array must be sized exactly to the payload.
        /// </summary>
        void Send(byte[] data);
        /// <summary>Local teardown.</summary>
        void Close();

        /// <summary>
        /// Per-frame pump for non-blocking backends.
        /// </summary>
        void Tick();
    }
}
