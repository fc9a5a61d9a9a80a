/*
 * Runs the client side of one session over an ITransport, with the game calling Update every
 * frame. Update sends any batched reliable data, pumps the transport, and acts only on events from
 * the host peer. A Connected event sends the join message, a welcome from the host completes the
 * join, and a NetConnection unpacks data into messages for OnMessage. Game messages are queued for
 * TryTakeMessage, and Send passes the game's messages on only once joined. Timeouts, protocol
 * errors, a lost link and a disconnect from the host all end the session through End, and Ended is
 * never left.
 */
using System;
using System.Collections.Generic;

namespace Squall.Net
{
    /// <summary>
    /// The client's end of a match's session.
    ///
    /// It is the lobby, the clock, and a message queue. Deciding what a
    /// game message means is the game's business.
    /// </summary>
    public sealed class NetClient
    {
        private readonly ITransport _transport;
        private readonly string _password;
        private readonly ushort _protocol;
        private readonly ulong _rejoin;
        private readonly Queue<byte[]> _gameMessages = new Queue<byte[]>();
        private readonly List<byte[]> _messages = new List<byte[]>();
        /// <summary>
        /// Scratch writer shared by the join and disconnect messages, cleared before each use.
        /// </summary>
        private readonly NetWriter _writer = new NetWriter(256);
        /// <summary>
        /// Negative until the first Update, which records its time so the connect timeout counts
        /// from that call.
        /// </summary>
        private double _startedAt = -1;

        /// <summary>How long a dialling client waits for an answer</summary>
        public const double ConnectTimeout = 35.0;

        /// <summary>
        /// Phases only move forward: Joining when the transport connects, Joined on a welcome,
        /// Ended through End.
        /// </summary>
        public enum Phase { Connecting, Joining, Joined, Ended }

        public Phase State { get; private set; } = Phase.Connecting;
        public DisconnectReason Reason { get; private set; }

        /// <summary>Set when the session ends: the transport's own words, or
        /// a description of Reason.</summary>
        public string Detail { get; private set; } = "";
        public int PlayerId { get; private set; } = -1;

        /// <summary>The name sent with the join, then the one the host's
        /// welcome gives back.</summary>
        public string Name { get; private set; }
        public int Seed { get; private set; }
        /// <summary>
        /// Replaced by the welcome's rate, and a welcome with a rate of zero ends the session
        /// instead.
        /// </summary>
        public int TickRate { get; private set; } = 30;
        public int MaxPlayers { get; private set; }

        /// <summary>
        /// The match's identity, for rejoining it. Zero until the host's
        /// welcome has said what it is.
        /// </summary>
        public ulong Token { get; private set; }

        public TickClock Clock { get; } = new TickClock();

        /// <summary>Null until the transport has connected to the host</summary>
        public NetConnection Host { get; private set; }

        public NetClient(ITransport transport, string name, string password,
                         ushort protocol = NetProtocol.Version, ulong rejoin = 0)
        {
            _transport = transport;
            Name = NetProtocol.CleanName(name);
            _password = NetProtocol.ClipPassword(password);
            _protocol = protocol;
            _rejoin = rejoin;
        }

        /// <summary>
        /// Seconds on the host's clock — a continuous value. HostTick below
        /// is the host's tick, floored from this.
        /// </summary>
        public double HostClock(double now) => Clock.RemoteTime(now);

        /// <summary>Not truncated to int — a clock running for hours passes
        /// any tick rate's int range</summary>
        public long HostTick(double now) => (long)Math.Floor(HostClock(now) * TickRate);

        /// <summary>
        /// Holds game messages in arrival order, each still starting with its type byte.
        /// </summary>
        public bool TryTakeMessage(out byte[] message) => _gameMessages.TryDequeue(out message);

        public void Update(double now)
        {
            if (_startedAt < 0) _startedAt = now;
            Flush();
            _transport.Update(now);

            // Stops at Ended, so no event after the end of the session is handled.
            while (State != Phase.Ended && _transport.TryReceive(out TransportEvent evt))
            {
                if (evt.Peer != NetProtocol.HostPeer) continue; // a client talks to one peer
                switch (evt.Kind)
                {
                    case TransportEventKind.Connected:
                        // A repeated Connected event is ignored, so the join goes out once.
                        if (Host != null) continue;
                        Host = new NetConnection(_transport, NetProtocol.HostPeer, now);
                        _writer.Clear();
                        new JoinMessage
                        {
                            Protocol = _protocol, Name = Name,
                            Password = _password, Rejoin = _rejoin,
                        }.Write(_writer);
                        Host.SendAlone(_writer);
                        // Starts the 10-second join timeout and becomes the round trip of the
                        // welcome's clock sample.
                        _joinSentAt = now;
                        State = Phase.Joining;
                        break;

                    case TransportEventKind.Data:
                        if (Host == null) continue;
                        _messages.Clear();
                        // False for a batch that does not unpack or a malformed ping or pong,
                        // which ends the session with a protocol error.
                        if (!Host.Receive(evt.Channel, evt.Data, now, HostClock(now), _messages))
                        {
                            Leave(DisconnectReason.Protocol);
                            break;
                        }
                        foreach (byte[] message in _messages)
                        {
                            OnMessage(message, now);
                            // Once the session has ended, the rest of this datagram's messages are
                            // dropped.
                            if (State == Phase.Ended) break;
                        }
                        break;

                    case TransportEventKind.Disconnected:
                        End(DisconnectReason.Lost, evt.Detail);
                        break;
                }
            }

            // For example, if the first Update came at 100 s and no connect event has arrived, the
            // session ends at the first Update after 135 s.
            if (State == Phase.Connecting && now - _startedAt > ConnectTimeout)
                Leave(DisconnectReason.Timeout);
            if (State == Phase.Ended || Host == null) return;

            // The connection keeps only the latest accepted pong, so each Update feeds the clock
            // at most one sample.
            while (Host.TryTakeClockSample(out double remote, out double rtt))
                Clock.AddSample(remote, rtt, now);

            // A host that connects but never welcomes is dropped 10 seconds after the join was
            // sent.
            if (Host.TimedOut(now) || (State == Phase.Joining && now - _joinSentAt > 10.0))
            { Leave(DisconnectReason.Timeout); return; }
            Host.Update(now);
        }

        private double _joinSentAt;

        private void OnMessage(byte[] message, double now)
        {
            // The connection rejects empty messages, so a type byte is always present.
            var type = (MessageType)message[0];
            var reader = new NetReader(message, 1, -1);
            switch (type)
            {
                case MessageType.Welcome:
                    // Welcomes outside Joining are ignored, so a second one cannot change the
                    // player id or token.
                    if (State != Phase.Joining) break;
                    var welcome = WelcomeMessage.Read(reader);
                    if (reader.Failed || welcome.TickRate == 0) { Leave(DisconnectReason.Protocol); return; }
                    PlayerId = welcome.PlayerId;
                    Name = NetProtocol.CleanName(welcome.Name);
                    Seed = welcome.Seed;
                    TickRate = welcome.TickRate;
                    MaxPlayers = welcome.MaxPlayers;
                    Token = welcome.Rejoin;
                    // Gives the clock a first sample at once, so HostTick has meaning as soon as
                    // the join completes.
                    Clock.AddSample(welcome.HostClock, now - _joinSentAt, now);
                    State = Phase.Joined;
                    break;

                case MessageType.Disconnect:
                {
                    var reason = (DisconnectReason)reader.ReadByte();
                    _transport.Disconnect(NetProtocol.HostPeer);
                    // An unreadable reason or None counts as the host leaving, and no disconnect
                    // message is sent back.
                    End(reader.Failed || reason == DisconnectReason.None
                            ? DisconnectReason.HostLeft : reason);
                    break;
                }

                default:
                    // Control types not handled above, and game messages that arrive before the
                    // join completes, are dropped.
                    if ((byte)type >= (byte)MessageType.FirstGame && State == Phase.Joined)
                        _gameMessages.Enqueue(message);
                    break;
            }
        }

        /// <summary>Call once per frame, after sending</summary>
        public void Flush() => Host?.Flush();

        public void Send(Channel channel, NetWriter message)
        {
            // Before joining, and after the end, the message is silently dropped.
            if (State == Phase.Joined) Host.Send(channel, message);
        }

        public void Leave() => Leave(DisconnectReason.Left);

        /// <summary>
        /// Tells the host why, if a connection exists, before dropping the transport link; does
        /// nothing once ended.
        /// </summary>
        private void Leave(DisconnectReason reason)
        {
            if (State == Phase.Ended) return;
            if (Host != null)
            {
                _writer.Clear();
                _writer.WriteByte((byte)MessageType.Disconnect);
                _writer.WriteByte((byte)reason);
                Host.SendAlone(_writer);
            }
            _transport.Disconnect(NetProtocol.HostPeer);
            End(reason);
        }

        private void End(DisconnectReason reason, string detail = null)
        {
            if (State == Phase.Ended) return;
            State = Phase.Ended;
            Reason = reason;
            // The transport's own words win over the generic description of the reason.
            Detail = !string.IsNullOrEmpty(detail) ? detail : NetProtocol.Describe(reason, toHost: true);
        }
    }
}
