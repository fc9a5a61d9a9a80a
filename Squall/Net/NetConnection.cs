using System;
using System.Collections.Generic;

namespace Squall.Net
{
    /// <summary>Bytes and packets, for the session's tallies</summary>
    public struct NetTraffic
    {
        public long Packets;
        public long Bytes;
        public long ReliableBytes;
        public long ReliablePackets;

        public void Add(Channel channel, int bytes)
        {
            Packets++;
            Bytes += bytes;
            if (channel == Channel.Reliable) { ReliableBytes += bytes; ReliablePackets++; }
        }

        /// <summary>
        /// Subtracting an earlier snapshot gives the traffic in between.
        /// </summary>
        public static NetTraffic operator -(NetTraffic a, NetTraffic b) => new NetTraffic
        {
            Packets = a.Packets - b.Packets,
            Bytes = a.Bytes - b.Bytes,
            ReliableBytes = a.ReliableBytes - b.ReliableBytes,
            ReliablePackets = a.ReliablePackets - b.ReliablePackets,
        };
    }

    /// <summary>
    /// One end of a session to one peer, over any transport.
    ///
    /// Reliable messages are length-prefixed and packed into a batch until
    /// the datagram is full; a message too large for a batch goes out in
    /// pieces.
    /// </summary>
    public sealed class NetConnection
    {
        public const double PingInterval = 1.0;
        public const double Timeout = 10.0;
        /// <summary>The largest an unreliable message may be</summary>
        public const int MaxUnreliable = 1160;
        public const int MaxBatch = 1160;
        /// <summary>How many pongs a connection will SEND in any one second —
        /// without it a flood of pings asks for as many pongs back, and as many
        /// clock samples, as were sent. A real peer answers each PingInterval
        /// with one.</summary>
        public const int MaxPongsPerSecond = 4;

        /// <summary>How long a connection whose transport has refused to send
        /// may go on before it counts as timed out.</summary>
        public const double BrokenGrace = 1.0;

        private readonly ITransport _transport;
        private readonly ReliableAssembler _assembler = new ReliableAssembler();
        private readonly List<byte[]> _joined = new List<byte[]>();
        /// <summary>
        /// 16385 bytes is the scratch buffer every piece is written into, so pieces must fit within
        /// it.
        /// </summary>
        private readonly byte[] _piece = new byte[16385];
        private readonly NetWriter _batch = new NetWriter(MaxBatch);
        private readonly NetWriter _control = new NetWriter(16);
        private double _nextPing;
        private double _pongSecond;
        private int _pongs;
        private bool _hasClockSample;
        private double _sampleClock, _sampleRtt;
        private NetTraffic _sent, _received;
        private double _brokenSince = -1;

        public PingStats Pings { get; } = new PingStats();

        /// <summary>The largest reliable message the assembler accepts</summary>
        public int MaxReliableMessage
        {
            get => _assembler.MaxMessage;
            set => _assembler.MaxMessage = value;
        }

        public NetConnection(ITransport transport, int peer, double now)
        {
            _transport = transport;
            Peer = peer;
            LastReceived = now;
            _nextPing = now;
        }

        public int Peer { get; }
        public double LastReceived { get; private set; }
        public NetTraffic Sent => _sent;
        public NetTraffic Received => _received;
        public string Route => _transport.Describe(Peer);

        public bool Broken { get; private set; }

        /// <summary>
        /// Whether nothing has come from the peer for Timeout seconds, or the
        /// transport has refused to send for longer than BrokenGrace.
        /// </summary>
        public bool TimedOut(double now)
        {
            // The grace period starts at the first check after Broken is set, not at the failed
            // send itself.
            if (Broken && _brokenSince < 0) _brokenSince = now;
            return (Broken && now - _brokenSince > BrokenGrace)
                || now - LastReceived > Timeout;
        }

        public void Send(Channel channel, NetWriter message) =>
            Send(channel, message.Buffer, message.Length);

        public void Send(Channel channel, byte[] message, int length)
        {
            if (channel == Channel.Unreliable)
            {
                if (length > MaxUnreliable)
                    throw new ArgumentException(
                        $"An unreliable message of {length} bytes is over the {MaxUnreliable} limit");
                _transport.Send(Peer, Channel.Unreliable, message, length);
                _sent.Add(Channel.Unreliable, length);
                return;
            }

            // The 5 bytes leave room for the longest varint length prefix, so the batch check
            // never undercounts. Example: a 1000-byte message needs 1005, and 1 + 1005 ≤ 1160, so
            // it is batched.
            int record = length + 5; // a prefix which can say 2 GB
            if (1 + record <= MaxBatch)
            {
                // A message that would overflow the open batch flushes it first, keeping the order
                // intact.
                if (_batch.Length + record > MaxBatch) Flush();
                // The Batch type byte goes only at the start of each new batch, which is why the
                // size check adds 1.
                if (_batch.Length == 0) _batch.WriteByte(ReliableFraming.Batch);
                _batch.WriteVarUInt((uint)length);
                _batch.WriteBytes(message, 0, length);
            }
            else
            {
                // Flushing before the pieces keeps every earlier batched message ahead of this
                // one.
                Flush();
                SendPieces(message, length);
            }
        }

        /// <summary>For control messages; the batch goes out first, so the
        /// order is kept</summary>
        public void SendAlone(NetWriter message)
        {
            Flush();
            SendPieces(message.Buffer, message.Length);
        }

        private void SendPieces(byte[] message, int length)
        {
            int pieces = ReliableFraming.PieceCount(length);
            for (int n = 0; n < pieces; n++)
            {
                int size = ReliableFraming.WritePiece(message, length, n, _piece);
                // A refused send marks the connection Broken but still counts the bytes as sent.
                if (!_transport.Send(Peer, Channel.Reliable, _piece, size)) Broken = true;
                _sent.Add(Channel.Reliable, size);
            }
        }

        public void Flush()
        {
            if (_batch.Length == 0) return;
            if (!_transport.Send(Peer, Channel.Reliable, _batch.Buffer, _batch.Length)) Broken = true;
            _sent.Add(Channel.Reliable, _batch.Length);
            _batch.Clear();
        }

        public void Update(double now)
        {
            // The first ping goes out on the first Update, because _nextPing starts at the
            // creation time.
            if (now >= _nextPing)
            {
                _nextPing = now + PingInterval;
                _control.Clear();
                _control.WriteByte((byte)MessageType.Ping);
                _control.WriteUInt(Pings.NextPing(now));
                Send(Channel.Unreliable, _control);
            }
            Flush();
        }

        /// <summary>
        /// Game messages only. The control messages (ping and pong) are
        /// consumed by the connection itself, and a message found to be wrong
        /// (a bad pong payload, a batch which does not unpack) ends the
        /// session.
        /// </summary>
        public bool Receive(Channel channel, byte[] data, double now, double clock,
                             List<byte[]> messages)
        {
            // Any datagram, even one that later proves bad, counts as life for the timeout.
            LastReceived = now;
            _received.Add(channel, data.Length);

            if (channel == Channel.Unreliable)
                return Take(channel, data, now, clock, messages);

            _joined.Clear();
            // The assembler can return no messages when a piece is still incomplete, and that is
            // not a failure.
            if (!_assembler.Add(data, _joined)) return false;
            foreach (byte[] message in _joined)
                if (!Take(channel, message, now, clock, messages)) return false;
            return true;
        }

        private bool Take(Channel channel, byte[] message, double now, double clock,
                          List<byte[]> messages)
        {
            // An empty message has no type byte, and it ends the session.
            if (message.Length == 0) return false;

            // A message not allowed on this channel is dropped.
            if (!MessageTypes.AllowedOn((MessageType)message[0], channel)) return true;

            switch ((MessageType)message[0])
            {
                case MessageType.Ping:
                    // A ping is a type byte plus a 4-byte nonce. Any other length ends the
                    // session.
                    if (message.Length != 5) return false;
                    // A ping earns a pong only while a few have been given this
                    // second.
                    if (now >= _pongSecond + 1)
                    {
                        _pongSecond = now;
                        _pongs = 0;
                    }
                    if (++_pongs > MaxPongsPerSecond) return true;
                    _control.Clear();
                    _control.WriteByte((byte)MessageType.Pong);
                    // The nonce is echoed unchanged so the pinger can match the pong to its ping.
                    _control.WriteBytes(message, 1, 4);
                    _control.WriteDouble(clock);
                    Send(Channel.Unreliable, _control);
                    return true;

                case MessageType.Pong:
                {
                    var reader = new NetReader(message, 1, -1);
                    uint nonce = reader.ReadUInt();
                    double remote = reader.ReadDouble();
                    if (reader.Failed) return false;
                    // Only a pong matching an outstanding ping gives a clock sample. Stale or
                    // unknown ones are ignored but do not end the session.
                    if (Pings.OnPong(nonce, now))
                    {
                        _hasClockSample = true;
                        _sampleClock = remote;
                        _sampleRtt = Pings.LastRtt;
                    }
                    return true;
                }

                default:
                    messages.Add(message);
                    return true;
            }
        }

        /// <summary>The clock sample from the last accepted pong, taken once</summary>
        public bool TryTakeClockSample(out double remoteClock, out double rtt)
        {
            // The out values are set even when there is no sample, because the language requires
            // it.
            remoteClock = _sampleClock;
            rtt = _sampleRtt;
            if (!_hasClockSample) return false;
            // Each sample is handed out only once; a newer pong overwrites one that was never
            // taken.
            _hasClockSample = false;
            return true;
        }
    }
}
