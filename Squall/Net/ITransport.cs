namespace Squall.Net
{
    /// <summary>
    /// Reliable is ordered and resent; Unreliable may drop or reorder.
    /// </summary>
    public enum Channel
    {
        Reliable,
        Unreliable,
    }

    public enum TransportEventKind
    {
        Connected,
        Data,
        Disconnected,
    }

    /// <summary>Carries bytes between this machine and its peers, numbered by peer.</summary>
    public interface ITransport : System.IDisposable
    {
        void Update(double now);
        /// <summary>
        /// False when the peer is unknown, not yet connected, or the link refused the send.
        /// </summary>
        bool Send(int peer, Channel channel, byte[] data, int length);
        bool TryReceive(out TransportEvent transportEvent);
        void Disconnect(int peer);
        string Describe(int peer);
    }
}
