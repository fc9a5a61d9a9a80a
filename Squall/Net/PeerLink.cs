using System.Collections.Generic;
using Unity.WebRTC;
using UnityEngine;

namespace Squall.Net
{
    /// <summary>
    /// One WebRTC connection to one peer, with a reliable and an unreliable channel. It is pumped
    /// from Update; the signalling it needs sent is queued in Outgoing.
    /// </summary>
    public abstract class PeerLink : System.IDisposable
    {
        /// <summary>
        /// Logs extra lines, such as why a link was given up and how many links a transport closed with.
        /// </summary>
        public static bool Verbose { get; set; }

        /// <summary>
        /// The data channel labels; the remote side is expected to use the same names.
        /// </summary>
        public const string ReliableLabel = "reliable";
        public const string UnreliableLabel = "unreliable";

        protected readonly Queue<SignalMessage> Outgoing = new();

        public enum Status
        {
            Connecting,
            Connected,
            Failed,
            Closed,
        }

        public abstract Status State { get; }
        public abstract string Route { get; }

        public virtual void Update() { }
        public abstract void Offer();
        public abstract void HandleSignal(SignalMessage signal);
        /// <summary>
        /// The transport drains these each update and forwards them through the signalling socket.
        /// </summary>
        public bool TryTakeSignal(out SignalMessage signal) => Outgoing.TryDequeue(out signal);
        public abstract bool Send(Channel channel, byte[] data, int length);
        /// <summary>
        /// Sends the whole array; data must not be null.
        /// </summary>
        public bool Send(Channel channel, byte[] data) => Send(channel, data, data.Length);
        public abstract bool TryReceive(out Packet packet);
        public abstract void Dispose();

        public readonly struct Packet
        {
            public readonly Channel Channel;
            public readonly byte[] Data;
            public Packet(Channel channel, byte[] data) { Channel = channel; Data = data; }
        }

        public static PeerLink Create(IceServer[] iceServers, bool relayOnly)
            => new DesktopPeerLink(iceServers, relayOnly);

        /// <summary>
        /// A relay at either end makes the route a relayed one, e.g. "relay (host-relay udp)".
        /// </summary>
        public static string DescribeRoute(string localType, string remoteType, string protocol)
        {
            bool relay = localType == "relay" || remoteType == "relay";
            return (relay ? "relay" : "direct") + " (" + localType + "-" + remoteType + " " + protocol + ")";
        }
    }
}
