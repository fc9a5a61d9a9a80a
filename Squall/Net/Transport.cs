/*
 * Defines the event a transport hands its caller and a shortcut for sending a whole array. Events
 * are built only through the three factories: Connected and Disconnected carry no data and report
 * Channel.Reliable, and only Disconnected carries Detail text.
 */
namespace Squall.Net
{
    public readonly struct TransportEvent
    {
        public readonly TransportEventKind Kind;
        /// <summary>The host uses its player id. A client uses 0 for the host.</summary>
        public readonly int Peer;
        public readonly Channel Channel;
        public readonly byte[] Data;
        public readonly string Detail;

        private TransportEvent(TransportEventKind kind, int peer, Channel channel, byte[] data,
            string detail)
        {
            Kind = kind;
            Peer = peer;
            Channel = channel;
            Data = data;
            Detail = detail;
        }

        public static TransportEvent Connected(int peer) =>
            new TransportEvent(TransportEventKind.Connected, peer, Channel.Reliable, null, null);

        public static TransportEvent Received(int peer, Channel channel, byte[] data) =>
            new TransportEvent(TransportEventKind.Data, peer, channel, data, null);

        public static TransportEvent Disconnected(int peer, string detail) =>
            new TransportEvent(TransportEventKind.Disconnected, peer, Channel.Reliable, null, detail);
    }

    public static class TransportExtensions
    {
        /// <summary>
        /// Sends every byte of data, so callers need no separate length.
        /// </summary>
        public static bool Send(this ITransport transport, int peer, Channel channel, byte[] data) =>
            transport.Send(peer, channel, data, data.Length);
    }
}
