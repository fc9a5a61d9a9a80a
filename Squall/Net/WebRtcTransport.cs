using System.Collections.Generic;
using UnityEngine;

namespace Squall.Net
{
    /// <summary>
    /// A WebSocket and a link per remote peer. A host holds one link to each client and learns about
    /// them from the service as they arrive; a guest holds one link, to the host, and sets up when
    /// the service says the host is there. There is no mesh: the service is a switchboard and the
    /// traffic goes straight between.
    /// </summary>
    public sealed class WebRtcTransport : ITransport
    {
        /// <summary>
        /// A link not yet connected after this long is dropped as having no route.
        /// </summary>
        public const double NoRouteSeconds = 25.0;

        /// <summary>
        /// A guest always numbers its one link, the host, as peer 0.
        /// </summary>
        private const int HostPeer = 0;

        private readonly bool _relayOnly;

        private sealed class Link
        {
            public int Peer;
            public PeerLink PeerLink;
            public double StartedAt;
            public bool Connected;
        }

        private readonly List<Link> _links = new();
        private readonly Queue<TransportEvent> _events = new();

        private SignalSocket _socket;
        private SignalMessage _first;
        private IceServer[] _ice;
        private double _now;
        private bool _clientEnded;

        private WebRtcTransport(string url, SignalMessage first, bool isHost, bool relayOnly)
        {
            IsHost = isHost;
            _relayOnly = relayOnly;
            _first = first;
            // Empty for a host until the service answers "hosted" with a code.
            Room = first.room ?? "";
            _socket = SignalSocket.Open(url);
            Status = "Reaching the signalling service...";
        }

        /// <param name="listing">What the service lists for this match; a copy is sent.</param>
        public static WebRtcTransport Host(string url, bool relayOnly, MatchListing listing = null)
            => new(url, SignalMessage.Host(listing?.Clone()), true, relayOnly);

        /// <summary>
        /// A hosted match's changed listing.
        /// <para>
        /// While the host announcement has not gone yet, the change is folded into that announcement
        /// instead, returning true either way. False for a guest, or when there is no room to update.
        /// </para>
        /// </summary>
        public bool UpdateListing(MatchListing listing)
        {
            if (!IsHost) return false;
            if (_first != null)
            {
                // Copied, so later changes by the caller do not alter what is sent.
                _first.listing = listing.Clone();
                return true;
            }
            if (_socket == null || Room.Length == 0) return false;
            _socket.Send(SignalMessage.Listing(listing.Clone()).ToJson());
            return true;
        }

        public static WebRtcTransport Join(string url, string room, bool relayOnly)
            => new(url, SignalMessage.Join((room ?? "").Trim().ToUpperInvariant()), false, relayOnly);

        public bool IsHost { get; }
        public string Room { get; private set; }
        public string Status { get; private set; }

        /// <summary>The host only: the service would not give the room a code at all.</summary>
        public bool HostFailed { get; private set; }

        /// <summary>A guest only: the service has no room under that code.</summary>
        public bool RoomGone { get; private set; }
        public bool SignallingLost => IsHost && _socket == null;

        public void Update(double now)
        {
            _now = now;
            UpdateSignalling();
            // Runs backwards because UpdateLink may remove the link it is given.
            for (int i = _links.Count - 1; i >= 0; i--) UpdateLink(_links[i], now);
        }

        private void UpdateSignalling()
        {
            if (_socket == null) return;

            // The announcement waits for the socket to open, and goes once.
            if (_first != null && _socket.State == SignalSocket.Status.Open)
            {
                _socket.Send(_first.ToJson());
                _first = null;
                Status = IsHost ? "Opening a room..." : "Joining " + Room + "...";
            }

            while (_socket != null && _socket.TryReceive(out string text))
            {
                var message = SignalMessage.Parse(text);
                if (message == null) continue;
                try { OnSignal(message); }
                catch (System.Exception e)
                {
                    // One message this side does not understand must not end the session.
                    Debug.LogWarning("[Net] Signal " + message.t + "/" + message.kind + " failed: " + e.Message);
                }
            }

            if (_socket?.State != SignalSocket.Status.Closed) return;

            // Still unsent means the socket closed before ever opening.
            bool sentAnnouncement = _first == null;
            _socket.Dispose();
            _socket = null;

            if (IsHost)
            {
                // The host keeps its links to connected players; only new joins are lost.
                HostFailed |= Room.Length == 0;    // an announcement rejected, not a room code gone
                Status = Room.Length == 0
                    ? "Could not reach the signalling service"
                    : "Lost the signalling service: no one else can join " + Room;
                return;
            }

            // A guest whose link to the host is already up no longer needs the service.
            var host = Find(HostPeer);
            if (host?.Connected != true) EndClient(sentAnnouncement ? "Lost the signalling service" : "Could not reach the signalling service");
        }

        private void OnSignal(SignalMessage message)
        {
            switch (message.t)
            {
                case "hosted":
                    Room = message.room ?? "";
                    _ice = message.ice;
                    Status = "Hosting room " + Room;
                    return;

                case "joined":
                    _ice = message.ice;
                    Status = "Connecting to " + Room + "...";
                    // Null when WebRTC could not start; Add has already ended the guest.
                    Add(HostPeer)?.PeerLink.Offer();
                    return;

                case "peer":
                    // Keeps the ICE servers already held when this message carries none.
                    if (message.ice is { Length: > 0 }) _ice = message.ice;
                    if (IsHost && Find(message.peer) == null) Add(message.peer);
                    return;

                case "left":
                    var gone = Find(message.peer);
                    // A peer already connected is left to its own link to notice the departure.
                    if (gone is { Connected: false }) Remove(gone, false);
                    return;

                case "signal":
                    // A host only ever talks to a peer named by a "peer" message; ignore anything else.
                    Find(IsHost ? message.from : HostPeer)?.PeerLink.HandleSignal(message);
                    return;

                case "closed":
                    // A guest already connected to the host keeps playing when the room closes.
                    if (IsHost) break;
                    // Still connected to the host: the room closing does not end the game.
                    if (Find(HostPeer)?.Connected == true) break;
                    RoomGone = true;
                    EndClient("The host closed the room");
                    return;

                case "error":
                    // The service's route-error kinds; one this build does not know still gets its name.
                    string problem = message.reason switch
                    {
                        "no-room" => "No room " + Room,
                        "full" => "The room is full",
                        "rooms" => "Three matches are already hosted from this connection: close one first",
                        "sockets" => "Too many games are connected from this connection: close some first",
                        "version" => "This version cannot use the service: update the game",
                        _ => "Signalling error: " + message.reason,
                    };
                    if (IsHost)
                    {
                        // Counted as "failed" only while no room code has arrived.
                        HostFailed |= Room.Length == 0;
                        Status = problem;
                        return;
                    }
                    if (Find(HostPeer)?.Connected != true)
                    {
                        RoomGone |= message.reason == "no-room";
                        EndClient(problem);
                    }
                    return;
            }
        }

        private Link Add(int peer)
        {
            PeerLink link;
            try { link = PeerLink.Create(_ice, _relayOnly); }
            catch (System.Exception e)
            {
                // A machine without native WebRTC must say so rather than lose the click.
                Debug.LogException(e);
                Status = "Could not start WebRTC on this machine";
                if (!IsHost) EndClient(Status);
                return null;
            }
            var created = new Link { Peer = peer, PeerLink = link, StartedAt = _now };
            _links.Add(created);
            Debug.Log("[Net] Link to " + (peer == HostPeer ? "the host" : $"peer {peer}"));
            return created;
        }

        private void UpdateLink(Link link, double now)
        {
            var peerLink = link.PeerLink;
            peerLink.Update();

            while (peerLink.TryTakeSignal(out var signal))
            {
                // Addresses the outgoing signal to the peer this link belongs to.
                signal.to = link.Peer;
                _socket?.Send(signal.ToJson());
            }

            var status = peerLink.State;
            if (status == PeerLink.Status.Connected && !link.Connected)
            {
                link.Connected = true;
                if (!IsHost) Status = "Connected to " + Room;
                _events.Enqueue(TransportEvent.Connected(link.Peer));
            }

            // Packets are only passed on after the Connected event has been queued.
            if (link.Connected)
            {
                while (peerLink.TryReceive(out var packet))
                    _events.Enqueue(TransportEvent.Received(link.Peer, packet.Channel, packet.Data));
            }

            bool unroutable = !link.Connected && now - link.StartedAt > NoRouteSeconds;
            // Closed always ends the link; Failed ends it only once it had connected, and an
            // unconnected one waits for the timeout.
            bool gaveUp = status == PeerLink.Status.Closed || status == PeerLink.Status.Failed && link.Connected;
            if (PeerLink.Verbose && !link.Connected && (gaveUp || unroutable))
                Debug.Log($"[Net] Giving up the link to peer {link.Peer}: {status} after {now - link.StartedAt:0.0} s");
            if (gaveUp)
            {
                string detail = link.Connected ? "The link closed" : "No route" + (_relayOnly ? " through the relay" : "");
                Remove(link, true, detail);
            }
            else if (unroutable)
                Remove(link, true, "No route" + (_relayOnly ? " through the relay" : ""));
        }

        private void Remove(Link link, bool tell, string detail = null)
        {
            _links.Remove(link);
            link.PeerLink.Dispose();
            // A host tells the game only about peers it had announced; a guest is always told.
            if (tell && (link.Connected || !IsHost)) _events.Enqueue(TransportEvent.Disconnected(link.Peer, detail));
            // A guest has only the host link, so losing it ends the session.
            if (!IsHost) _clientEnded = true;
        }

        // Ends the guest once, and closes the signalling socket: there is no room left to hang on to.
        private void EndClient(string detail)
        {
            // Runs once, so the game sees a single Disconnected event for the host.
            if (_clientEnded) return;
            _clientEnded = true;
            Status = detail;
            var host = Find(HostPeer);
            if (host != null)
            {
                _links.Remove(host);
                host.PeerLink.Dispose();
            }
            _events.Enqueue(TransportEvent.Disconnected(HostPeer, detail));
            _socket?.Dispose();
            _socket = null;
        }

        public bool Send(int peer, Channel channel, byte[] data, int length)
        {
            var link = Find(peer);
            // Nothing is sent to a link that has not yet connected.
            return link is { Connected: true } && link.PeerLink.Send(channel, data, length);
        }

        public bool TryReceive(out TransportEvent transportEvent) => _events.TryDequeue(out transportEvent);

        /// <summary>
        /// Forgets a peer at once, so its traffic and its departure can never reach the game, without
        /// closing the link at once: the link is retired, so what is already on its way can still go.
        /// </summary>
        public void Disconnect(int peer)
        {
            var link = Find(peer);
            if (link == null) return;
            _links.Remove(link);
            PeerLinkRetirement.Retire(link.PeerLink);
            // Marked ended without queueing an event, so a later EndClient stays silent.
            if (!IsHost) _clientEnded = true;
        }

        public string Describe(int peer)
        {
            var link = Find(peer);
            return link?.PeerLink.Route ?? "";
        }

        public void Dispose()
        {
            if (PeerLink.Verbose) Debug.Log($"[Net] Transport closed with {_links.Count} links");
            // Retired rather than disposed so their last messages can still go out.
            foreach (var link in _links) PeerLinkRetirement.Retire(link.PeerLink);
            _links.Clear();
            _events.Clear();
            _socket?.Dispose();
            _socket = null;
        }

        private Link Find(int peer)
        {
            // A linear search; the list holds one link per peer.
            foreach (var link in _links) if (link.Peer == peer) return link;
            return null;
        }
    }
}
