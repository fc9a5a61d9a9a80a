/*
 * Wraps another transport to simulate delay and loss of unreliable packets. Outgoing sends and
 * incoming events each wait half of Latency in FIFO queues, so a round trip gains the full
 * Latency. Update(now) releases due sends to the inner transport, pumps it, and moves due events
 * to the queue TryReceive reads. Every item gets the same delay, so release times only grow and
 * each queue stays in order.
 */
using System;
using System.Collections.Generic;

namespace Squall.Net
{
    /// <summary>
    /// Adds latency and loss to another transport. Reliable delivery keeps order; unreliable delivery can also drop.
    /// </summary>
    public sealed class LaggedTransport : ITransport
    {
        private readonly ITransport _inner;
        private readonly Random _random = new Random();
        private readonly Queue<(double Release, int Peer, Channel Channel, byte[] Data)> _outgoing = new Queue<(double, int, Channel, byte[])>();
        private readonly Queue<(double Release, TransportEvent Event)> _incoming = new Queue<(double, TransportEvent)>();
        private readonly Queue<TransportEvent> _ready = new Queue<TransportEvent>();
        /// <summary>
        /// Time of the last Update; Send stamps queued packets with it.
        /// </summary>
        private double _now;

        public double Latency { get; }
        public double Loss { get; }

        public LaggedTransport(ITransport inner, double latency, double loss)
        {
            _inner = inner;
            Latency = Math.Max(0, latency);
            Loss = Math.Clamp(loss, 0, 1);
        }

        public void Update(double now)
        {
            _now = now;
            while (_outgoing.Count > 0 && _outgoing.Peek().Release <= now)
            {
                var pending = _outgoing.Dequeue();
                _inner.Send(pending.Peer, pending.Channel, pending.Data);
            }
            _inner.Update(now);
            while (_inner.TryReceive(out var incoming))
            {
                // Only unreliable data can be dropped; connection events and reliable data always
                // pass, delayed like everything else.
                if (incoming.Kind == TransportEventKind.Data && incoming.Channel == Channel.Unreliable &&
                    _random.NextDouble() < Loss) continue;
                _incoming.Enqueue((now + Latency / 2, incoming));
            }
            while (_incoming.Count > 0 && _incoming.Peek().Release <= now)
                _ready.Enqueue(_incoming.Dequeue().Event);
        }

        public bool Send(int peer, Channel channel, byte[] data, int length)
        {
            // A dropped send still reports success, as a packet lost on the wire would.
            if (channel == Channel.Unreliable && _random.NextDouble() < Loss) return true;
            // With no latency the send goes straight through, uncopied.
            if (Latency <= 0) return _inner.Send(peer, channel, data, length);
            // Copied because the caller may reuse its buffer before the release time.
            var copy = new byte[length];
            Array.Copy(data, copy, length);
            _outgoing.Enqueue((_now + Latency / 2, peer, channel, copy));
            return true;
        }

        public bool TryReceive(out TransportEvent transportEvent) => _ready.TryDequeue(out transportEvent);

        public void Disconnect(int peer)
        {
            // Rotates the queue once: this peer's pending packets go out now, before the
            // disconnect, and the rest keep their order.
            for (var count = _outgoing.Count; count > 0; count--)
            {
                var pending = _outgoing.Dequeue();
                if (pending.Peer == peer) _inner.Send(pending.Peer, pending.Channel, pending.Data);
                else _outgoing.Enqueue(pending);
            }
            _inner.Disconnect(peer);
        }

        public string Describe(int peer)
        {
            var route = _inner.Describe(peer);
            // Appends the full latency in milliseconds, so 0.08 gives "+80 ms"; an empty route
            // stays empty.
            return string.IsNullOrEmpty(route) ? route : $"{route} +{Latency * 1000:0} ms";
        }

        public void Dispose()
        {
            _outgoing.Clear();
            _incoming.Clear();
            _ready.Clear();
            _inner.Dispose();
        }
    }
}
