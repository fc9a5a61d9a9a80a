/*
 * Simulates a host and its clients in memory on a caller-driven clock. LoopbackNetwork owns the
 * links and decides when each packet or connection event arrives, applying latency, jitter, loss
 * and cut links. LoopbackTransport is each end's ITransport, keeping scheduled events sorted by
 * arrival time and sequence; its Update advances the shared clock and releases due events.
 * CreateHost must come before Join, and only one host may exist.
 */
using System;
using System.Collections.Generic;

namespace Squall.Net
{
    /// <summary>
    /// An in-memory test network.
    /// Reliable packets keep order. Unreliable packets can be dropped and delayed independently.
    /// </summary>
    public sealed class LoopbackNetwork
    {
        /// <summary>
        /// Jitter adds up to that many extra seconds per packet; Loss is the chance per roll, from
        /// 0 to 1.
        /// </summary>
        public double Latency = 0.03; // seconds
        public double Jitter, Loss;

        private readonly Random _random;
        private readonly List<Link> _links = new List<Link>();
        private LoopbackTransport _host;
        /// <summary>
        /// Client peer ids start at 1 and are never reused.
        /// </summary>
        private int _nextPeer = 1;
        /// <summary>
        /// Global sequence that breaks ties between equal arrival times, so same-time events keep
        /// scheduling order.
        /// </summary>
        private long _order;
        private double _now;

        public LoopbackNetwork(int seed = 1) { _random = new Random(seed); }

        public double Now => _now;

        public LoopbackTransport CreateHost()
        {
            if (_host != null) throw new InvalidOperationException("The loopback network has a host already");
            return _host = new LoopbackTransport(this, true);
        }

        public LoopbackTransport Join()
        {
            if (_host == null) throw new InvalidOperationException("Create the host first");
            var client = new LoopbackTransport(this, false);
            var link = new Link { Client = client, Peer = _nextPeer++ };
            _links.Add(link);
            client.Link = link;
            // Each side sees Connected one Latency after the join.
            Schedule(_host, link, _now + Latency, TransportEvent.Connected(link.Peer));
            Schedule(client, link, _now + Latency, TransportEvent.Connected(NetProtocol.HostPeer));
            return client;
        }

        /// <summary>
        /// Takes a client's transport; a cut link still accepts sends but delivers nothing, not
        /// even close events.
        /// </summary>
        public void Cut(LoopbackTransport client, bool cut) => ((Link)client.Link).Cut = cut;

        /// <summary>
        /// Max keeps the clock from running backward when ends update with different times.
        /// </summary>
        internal void Advance(double now) => _now = Math.Max(_now, now);

        internal bool Send(LoopbackTransport from, int peer, Channel channel, byte[] data, int length)
        {
            var link = from.IsHost ? Find(peer) : (Link)from.Link;
            // A closed link refuses sends, while a cut one swallows them and reports success.
            if (link == null || link.HostClosed || link.ClientClosed) return false;
            if (link.Cut) return true;

            var toHost = !from.IsHost;
            // With Latency 0.03 and Jitter 0.01 a packet arrives 0.03 to 0.04 s after now, so
            // unreliable packets can overtake each other.
            var at = _now + Latency + _random.NextDouble() * Jitter;
            if (channel == Channel.Unreliable)
            {
                if (_random.NextDouble() < Loss) return true;
            }
            else
            {
                // Reliable packets are only delayed: each loss roll adds a resend delay of 2 *
                // Latency + 0.02, 0.08 s at Latency 0.03. Loss of 1 or more drops them, which also
                // keeps the roll loop from running forever.
                if (Loss >= 1) return true;
                while (_random.NextDouble() < Loss) at += 2 * Latency + 0.02;
                // Arrival is pushed no earlier than the last reliable packet in the same
                // direction, keeping reliable order despite jitter and resends.
                at = Math.Max(at, toHost ? link.LastReliableToHost : link.LastReliableToClient);
                if (toHost) link.LastReliableToHost = at; else link.LastReliableToClient = at;
            }

            // Copied so the sender can reuse its buffer.
            var copy = new byte[length];
            Array.Copy(data, copy, length);
            var to = toHost ? _host : link.Client;
            Schedule(to, link, at, TransportEvent.Received(toHost ? link.Peer : NetProtocol.HostPeer, channel, copy));
            return true;
        }

        internal void Close(LoopbackTransport from, int peer)
        {
            var link = from.IsHost ? Find(peer) : (Link)from.Link;
            if (link == null || link.HostClosed || link.ClientClosed) return;
            var toHost = !from.IsHost;
            // Only the closing side's flag is set; the other side gets Disconnected no earlier
            // than the last reliable packet towards it, so data sent before the close arrives
            // first.
            if (toHost) link.ClientClosed = true; else link.HostClosed = true;
            if (link.Cut) return;
            var at = Math.Max(_now + Latency, toHost ? link.LastReliableToHost : link.LastReliableToClient);
            Schedule(toHost ? _host : link.Client, link, at,
                TransportEvent.Disconnected(toHost ? link.Peer : NetProtocol.HostPeer, "The link closed"));
        }

        internal void CloseAll(LoopbackTransport from)
        {
            if (!from.IsHost) Close(from, NetProtocol.HostPeer);
            else foreach (var link in _links) Close(from, link.Peer);
        }

        internal static bool Open(LoopbackTransport to, object link)
        {
            var value = (Link)link;
            // True while the receiving end has not closed the link; events for a link this end
            // closed are dropped.
            return to.IsHost ? !value.HostClosed : !value.ClientClosed;
        }

        private void Schedule(LoopbackTransport to, Link link, double at, TransportEvent transportEvent) =>
            to.Enqueue(at, _order++, link, transportEvent);

        private Link Find(int peer)
        {
            foreach (var link in _links) if (link.Peer == peer) return link;
            return null;
        }

        private sealed class Link
        {
            public LoopbackTransport Client;
            public int Peer;
            public bool HostClosed, ClientClosed, Cut;
            /// <summary>
            /// Arrival time of the latest reliable packet in each direction.
            /// </summary>
            public double LastReliableToHost, LastReliableToClient;
        }
    }

    /// <summary>
    /// One end seen through ITransport and driven by LoopbackNetwork's clock.
    /// </summary>
    public sealed class LoopbackTransport : ITransport
    {
        private readonly LoopbackNetwork _network;
        private readonly List<Pending> _pending = new List<Pending>();
        private readonly Queue<TransportEvent> _ready = new Queue<TransportEvent>();
        /// <summary>
        /// Links whose Disconnected was delivered; later events on them are dropped.
        /// </summary>
        private readonly HashSet<object> _gone = new HashSet<object>();
        private bool _disposed;
        internal object Link;

        internal LoopbackTransport(LoopbackNetwork network, bool isHost)
        {
            _network = network;
            IsHost = isHost;
        }

        public bool IsHost { get; }

        internal void Enqueue(double at, long order, object link, TransportEvent transportEvent)
        {
            if (_disposed) return;
            var pending = new Pending(at, order, link, transportEvent);
            // Inserts before the first entry that is later, or equal in time with higher order; a
            // new event at 0.13 goes after existing ones at 0.10 and 0.13 with lower order.
            var insert = _pending.FindIndex(p => p.At > at || (p.At == at && p.Order > order));
            if (insert < 0) _pending.Add(pending);
            else _pending.Insert(insert, pending);
        }

        public void Update(double now)
        {
            _network.Advance(now);
            var due = 0;
            // Entries are sorted, so the due ones form a prefix removed in one call.
            while (due < _pending.Count && _pending[due].At <= now)
            {
                var pending = _pending[due++];
                if (!LoopbackNetwork.Open(this, pending.Link) || _gone.Contains(pending.Link))
                    continue;
                if (pending.Event.Kind == TransportEventKind.Disconnected) _gone.Add(pending.Link);
                _ready.Enqueue(pending.Event);
            }
            _pending.RemoveRange(0, due);
        }

        public bool Send(int peer, Channel channel, byte[] data, int length) =>
            !_disposed && _network.Send(this, peer, channel, data, length);

        public bool TryReceive(out TransportEvent transportEvent) => _ready.TryDequeue(out transportEvent);
        public void Disconnect(int peer) => _network.Close(this, peer);
        public string Describe(int peer) => "loopback";

        public void Dispose()
        {
            if (_disposed) return;
            // CloseAll runs before _disposed is set, so the far ends get their disconnect events;
            // later Enqueue calls are ignored.
            _network.CloseAll(this);
            _disposed = true;
            _pending.Clear();
            _ready.Clear();
        }

        private readonly struct Pending
        {
            public readonly double At;
            public readonly long Order;
            public readonly object Link;
            public readonly TransportEvent Event;

            public Pending(double at, long order, object link, TransportEvent transportEvent)
            {
                At = at;
                Order = order;
                Link = link;
                Event = transportEvent;
            }
        }
    }
}
