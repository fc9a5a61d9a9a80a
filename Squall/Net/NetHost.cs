using System;
using System.Collections.Generic;

namespace Squall.Net
{
    /// <summary>
    /// The authoritative host: the game is the server.
    ///
    /// It rides on a Transport, not on connections it made itself: every
    /// player talks to the host through the transport's peer links, and the
    /// host's transport is what answers them.
    /// </summary>
    public sealed class NetHost
    {
        private readonly ITransport _transport;
        private readonly HostSettings _settings;

        private readonly List<Player> _players = new List<Player>();
        private readonly Queue<Event> _events = new Queue<Event>();

        /// <summary>
        /// A peer must say Join within this long of connecting, or it is
        /// dropped.
        /// </summary>
        public const double JoinTimeout = 10;
        private double _now;

        /// <summary>
        /// How long a player must have stopped talking to us before a rejoin
        /// with their token may take their place.
        /// </summary>
        public const double RejoinSilence = 2;

        /// <summary>Message types from here on are the game's own.</summary>
        private const byte FirstGameMessage = (byte)MessageType.FirstGame;

        /// <summary>The messages one received packet carried.</summary>
        private readonly List<byte[]> _messages = new List<byte[]>();
        private readonly NetWriter _writer = new NetWriter(256);

        private double _start = double.NaN;

        public NetHost(ITransport transport, HostSettings settings)
        {
            _transport = transport;
            _settings = settings;

            // Clipped the same way the clients clip theirs, so a host whose
            // own field runs over still compares equal to what they send.
            _settings.Password = NetProtocol.ClipPassword(settings.Password);
            Name = NetProtocol.CleanName(settings.Name);
        }

        public string Name { get; }

        public HostSettings Settings => _settings;

        public IReadOnlyList<Player> Players => _players;

        /// <summary>How many people, including the host, are in the match.</summary>
        public int PlayerCount
        {
            get
            {
                int count = 1;
                foreach (Player player in _players)
                    if (player.State == PlayerState.Joined)
                        count += 1;
                return count;
            }
        }

        /// <summary>Seconds since the host created the match: the match's own clock.</summary>
        public double Clock
        {
            get { return double.IsNaN(_start) ? 0 : _now - _start; }
        }

        public bool TryTakeEvent(out Event hostEvent) { return _events.TryDequeue(out hostEvent); }

        public void Update(double now)
        {
            // The match clock starts at the first Update, so Clock reads zero until then and
            // counts from that call, not from construction.
            if (double.IsNaN(_start)) _start = now;
            _now = now;

            // Flushed before the transport runs, so anything the game queued since the last Update
            // goes out ahead of the replies this pass produces.
            Flush();
            _transport.Update(now);

            while (_transport.TryReceive(out TransportEvent received))
            {
                Player player = Find(received.Peer);

                switch (received.Kind)
                {
                    case TransportEventKind.Connected:
                    {
                        // A peer id already in the list is ignored rather than replaced, so a
                        // repeated Connected never resets a player's state or connection.
                        if (player != null)
                            continue;

                        // A stranger until it says Join (see JoinTimeout).
                        _players.Add(new Player
                        {
                            Id = received.Peer,
                            State = PlayerState.Joining,
                            Connection = new NetConnection(_transport, received.Peer, now) { MaxReliableMessage = NetProtocol.MaxJoinMessage },
                            ConnectedAt = now,
                        });
                        break;
                    }

                    case TransportEventKind.Data:
                    {
                        // Data from a peer that was never added, or already removed, is ignored.
                        if (player == null)
                            continue;

                        // Cleared per packet: the list is shared, and one packet's messages must
                        // not be handled again for the next.
                        _messages.Clear();
                        if (!player.Connection.Receive(received.Channel, received.Data, now, Clock, _messages))
                        {
                            // Not a packet this connection can read.
                            Drop(player, DisconnectReason.Protocol);
                            break;
                        }

                        foreach (byte[] message in _messages)
                        {
                            OnMessage(player, message);

                            // Once a message has dropped the player, the rest
                            // of what they sent is not processed.
                            if (!_players.Contains(player))
                                break;
                        }
                        break;
                    }

                    case TransportEventKind.Disconnected:
                    {
                        if (player != null)
                            Remove(player, DisconnectReason.Lost);
                        break;
                    }
                }
            }

            // Walking backwards: Drop removes the player from the list.
            for (int i = _players.Count - 1; i >= 0; i--)
            {
                Player player = _players[i];

                // A peer that connects and never says Join is dropped once JoinTimeout seconds
                // pass, even if it keeps its link alive; a joined player is dropped only by the
                // connection's own timeout.
                if (player.Connection.TimedOut(now) || (player.State == PlayerState.Joining && now - player.ConnectedAt > JoinTimeout))
                    Drop(player, DisconnectReason.Timeout);
                else
                    player.Connection.Update(now);
            }
        }

        private void OnMessage(Player player, byte[] message)
        {
            // Message types below FirstGameMessage are the protocol's own; an unknown one falls to
            // the default case and is ignored.
            MessageType type = (MessageType)message[0];
            var reader = new NetReader(message, 1);

            switch (type)
            {
                case MessageType.Join:
                {
                    // Only read from a peer still Joining, and checked against
                    // the version before the password.
                    if (player.State != PlayerState.Joining)
                        break;

                    var payload = JoinMessage.Read(reader);
                    // Reader failures are checked after the whole message is read, which relies on
                    // NetReader reading zero once Failed.
                    if (reader.Failed) { Drop(player, DisconnectReason.Protocol); break; }
                    // JoinMessage.Read stops after the version when it differs, so a mismatch is
                    // reported as Version and not as a malformed message.
                    if (payload.Protocol != NetProtocol.Version) { Drop(player, DisconnectReason.Version); break; }

                    // Cleaned before any check, so a rejected peer is still reported under a
                    // readable name.
                    player.Name = NetProtocol.CleanName(payload.Name);

                    // An empty host password lets anyone in, whatever the join carried.
                    if (!string.IsNullOrEmpty(_settings.Password) && payload.Password != _settings.Password)
                        Drop(player, DisconnectReason.Password);
                    else
                    {
                        // A rejoin with a token takes its holder's spot over,
                        // but only once the holder has stopped talking to us.
                        ulong rejoin = payload.Rejoin;
                        Player holder = rejoin != 0 ? FindByToken(rejoin) : null;
                        // A holder heard from less than RejoinSilence seconds ago keeps their
                        // spot, and the newcomer is admitted as a fresh player with no rejoin.
                        if (holder != null && _now - holder.Connection.LastReceived < RejoinSilence)
                        {
                            holder = null;
                            rejoin = 0;
                        }
                        // The old spot is dropped before the count is taken, so a rejoin into a
                        // full match frees the place it then takes.
                        if (holder != null)
                            Drop(holder, DisconnectReason.Lost);

                        // PlayerCount counts the host; a host that does not
                        // play takes no spot.
                        if (PlayerCount - (_settings.HostPlays ? 0 : 1) >= _settings.MaxPlayers)
                            Drop(player, DisconnectReason.Full);
                        else
                            Admit(player, rejoin);
                    }
                    break;
                }

                case MessageType.Disconnect:
                {
                    var reason = (DisconnectReason)reader.ReadByte();
                    // The transport link is closed first; Remove then reports the reason.
                    _transport.Disconnect(player.Id);
                    // Only a timeout or a protocol error is taken as said;
                    // anything else is a plain leave.
                    Remove(player, !reader.Failed && (reason == DisconnectReason.Timeout || reason == DisconnectReason.Protocol) ? reason : DisconnectReason.Left);
                    break;
                }

                default:
                {
                    // Game messages from a peer still Joining are dropped, so gameplay only ever
                    // sees admitted players.
                    if ((byte)type >= FirstGameMessage && player.State == PlayerState.Joined)
                        _events.Enqueue(new Event(EventKind.Message, player.Id, player.Name, DisconnectReason.None, message));
                    break;
                }
            }
        }

        private void Admit(Player player, ulong rejoin)
        {
            // Names stay unique: the lobby shows one line per player.
            player.Name = UniqueName(player.Name);
            // Renamed before State becomes Joined, so Taken does not match the player against
            // their own name.
            player.State = PlayerState.Joined;
            // A new token on every admit: a reclaimed spot gets a fresh token and the old one
            // stops working.
            player.Token = NewToken();
            // The join limit on reliable messages is raised only now that the player is admitted.
            player.Connection.MaxReliableMessage = NetProtocol.MaxClientMessage;

            // The writer is shared with Drop, so it is cleared before each message.
            _writer.Clear();
            new WelcomeMessage
            {
                PlayerId = player.Id,
                Name = player.Name,
                HostClock = Clock,
                TickRate = _settings.TickRate,
                Seed = _settings.Seed,
                MaxPlayers = (ushort)_settings.MaxPlayers,
                Rejoin = player.Token,
            }.Write(_writer);
            player.Connection.Send(Channel.Reliable, _writer);

            _events.Enqueue(new Event(EventKind.Joined, player.Id, player.Name, DisconnectReason.None, null, player.Token, rejoin));
        }

        /// <summary>
        /// Any 64 bits will do, as long as nobody can work out another player's.
        /// </summary>
        private static ulong NewToken()
        {
            var bytes = new byte[8];
            // A cryptographic generator, since a guessed token would let a stranger take someone's
            // spot.
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                ulong value;
                do
                {
                    random.GetBytes(bytes);
                    value = BitConverter.ToUInt64(bytes, 0);
                }
                while (value == 0);   // zero is no player at all
                return value;
            }
        }

        private Player FindByToken(ulong token)
        {
            foreach (Player player in _players)
                if (player.State == PlayerState.Joined && player.Token == token)
                    return player;
            return null;
        }

        private string UniqueName(string name)
        {
            string result = name;
            int duplicate = 2;
            while (Taken(result))
            {
                string suffix = " " + duplicate;
                // The base is shortened so the name plus suffix fits MaxNameLength. Example: a 16
                // character name taken twice becomes its first 14 characters, trimmed, plus " 2".
                int keep = Math.Min(name.Length, NetProtocol.MaxNameLength - suffix.Length);

                // Clipped at a text element, never in the middle of one: a
                // name ending in a lone half of an emoji is invalid UTF-8,
                // and ReadString on the other side would fail on it.
                if (keep > 0 && keep < name.Length && char.IsHighSurrogate(name[keep - 1]))
                    keep -= 1;

                // Always built from the original name, so suffixes never pile up as " 2 3".
                result = name.Substring(0, keep).TrimEnd() + suffix;
                duplicate += 1;
            }
            return result;
        }

        private bool Taken(string name)
        {
            // Compared ignoring case, so "Ann" and "ANN" count as the same name, and the host's
            // own name is always taken.
            if (string.Equals(name, Name, StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (Player player in _players)
                if (player.State == PlayerState.Joined && string.Equals(name, player.Name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>Sends what the game queued for each player.</summary>
        public void Flush()
        {
            foreach (Player player in _players)
                player.Connection.Flush();
        }

        public void Send(int player, Channel channel, NetWriter message)
        {
            Player destination = Find(player);
            if (destination != null && destination.State == PlayerState.Joined)
                destination.Connection.Send(channel, message);
        }

        public void Broadcast(Channel channel, NetWriter message)
        {
            foreach (Player player in _players)
                if (player.State == PlayerState.Joined)
                    player.Connection.Send(channel, message);
        }

        public void Kick(int player)
        {
            Player target = Find(player);
            if (target != null)
                Drop(target, DisconnectReason.Kicked);
        }

        /// <summary>Tells everyone, and drops them.</summary>
        public void Stop()
        {
            for (int i = _players.Count - 1; i >= 0; i--)
                Drop(_players[i], DisconnectReason.HostLeft);
        }

        private void Drop(Player player, DisconnectReason reason)
        {
            _writer.Clear();
            _writer.WriteByte((byte)MessageType.Disconnect);
            _writer.WriteByte((byte)reason);
            // Sent alone so the disconnect goes out before the link is closed on the next line.
            player.Connection.SendAlone(_writer);
            _transport.Disconnect(player.Id);

            Remove(player, reason);
        }

        private void Remove(Player player, DisconnectReason reason)
        {
            // Removing twice is harmless: only the first call raises an event.
            if (!_players.Remove(player))
                return;

            _events.Enqueue(new Event(
                player.State == PlayerState.Joined ? EventKind.Left : EventKind.Rejected, player.Id, player.Name, reason, null, player.Token));
        }

        private Player Find(int id)
        {
            foreach (Player player in _players)
                if (player.Id == id)
                    return player;
            return null;
        }

        public enum PlayerState { Joining, Joined }

        public sealed class Player
        {
            public int Id;
            public string Name = "";
            public PlayerState State;
            public NetConnection Connection;
            public double ConnectedAt;

            /// <summary>
            /// What the player must show to get their spot back (see
            /// JoinMessage.Rejoin). Zero until they are Joined.
            /// </summary>
            public ulong Token;
        }

        public readonly struct Event
        {
            public readonly EventKind Kind;
            public readonly int Player;
            public readonly string Name;
            public readonly DisconnectReason Reason;
            public readonly byte[] Message;

            /// <summary>Joined only: what the player must show to get their spot back.</summary>
            public readonly ulong Token;

            /// <summary>
            /// Joined only: if not zero, the token the player came in with,
            /// whose old spot this connection took over (see JoinMessage.Rejoin).
            /// </summary>
            public readonly ulong Rejoin;

            public Event(EventKind kind, int player, string name, DisconnectReason reason, byte[] message, ulong token = 0, ulong rejoin = 0)
            {
                Kind = kind;
                Player = player;
                Name = name;
                Reason = reason;
                Message = message;
                Token = token;
                Rejoin = rejoin;
            }
        }

        public enum EventKind
        {
            Joined,

            /// <summary>A player who had been admitted is gone.</summary>
            Left,

            /// <summary>Turned away, or never admitted: never any gameplay to undo.</summary>
            Rejected,

            /// <summary>A game message, ready to apply.</summary>
            Message,
        }
    }
}
