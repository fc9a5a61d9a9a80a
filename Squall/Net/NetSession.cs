using System;
using System.Collections.Generic;
using UnityEngine;

namespace Squall.Net
{
    /// <summary>
    /// What this copy of the game is doing on the network, if anything.
    ///
    /// Create-on-read singleton rather than a scene prefab: it survives
    /// scene changes.
    ///
    /// WebGL builds can only join; every other platform may host as well.
    /// CanHost is the one place that asks which platform this is.
    /// </summary>
    [DefaultExecutionOrder(-70)]
    public sealed class NetSession : MonoBehaviour
    {
        public static NetSession Instance { get; private set; }

        public static NetSession GetOrCreate()
        {
            if (Instance != null)
                return Instance;

            var go = new GameObject("NetSession");
            DontDestroyOnLoad(go);
            return go.AddComponent<NetSession>();
        }

        /// <summary>
        /// The signalling server.
        /// </summary>
        public string Url = "wss://games.example/squall/net/signal";

        /// <summary>
        /// Passed to the WebRTC transport: use relayed connections only.
        /// </summary>
        public bool RelayOnly;

        /// <summary>The most players a hosted match takes; zero or less means 100.</summary>
        public int MaxPlayers;

        /// <summary>Simulated on top of the real link (see LaggedTransport).</summary>
        public double ExtraLatency;
        public double ExtraLoss;

        /// <summary>A host that does not play itself.</summary>
        public bool Dedicated;

        /// <summary>When set, joins go through this transport instead of WebRTC.</summary>
        public static Func<string, ITransport> JoinThrough;

        public enum Role { None, Host, Client }

        private ITransport _transport;
        private WebRtcTransport _webRtc;

        public static bool CanHost
        {
            // The only platform check; hosting elsewhere relies on it.
            get { return Application.platform != RuntimePlatform.WebGLPlayer; }
        }
        public Role Current { get; private set; }

        /// <summary>Set on the host while one is running.</summary>
        public NetHost Host { get; private set; }

        /// <summary>Set on a client while one is connecting or connected.</summary>
        public NetClient Client { get; private set; }

        public event Action<NetHost.Event> HostEvent;
        public event Action ClientJoined;
        public event Action<byte[]> ClientMessage;
        public event Action<string> Ended;

        public string Status
        {
            get { return _status; }
            private set
            {
                if (value != _status)
                    Debug.Log("[Net] " + value);
                _status = value;
            }
        }

        private string _status = "Not connected";

        /// <summary>The room last joined on this run, or empty.</summary>
        public string LastRoom { get; private set; } = "";

        private string _joinName;
        private string _joinPassword;
        private ulong _token;

        private const string RejoinPref = "Net.Rejoin";

        private readonly HashSet<int> _routeLogged = new HashSet<int>();

        /// <summary>What to send friends who ask one.</summary>
        public string Room
        {
            get
            {
                // Without a WebRTC transport of its own, a client answers
                // with the room it typed.
                string room = _webRtc?.Room;
                return room ?? (Current == Role.Client ? LastRoom : "");
            }
        }

        /// <summary>
        /// True when this host's transport failed or lost the signalling
        /// server: nobody new can reach the match.
        /// </summary>
        public bool RoomLost
        {
            get { return Current == Role.Host && _webRtc != null && (_webRtc.HostFailed || _webRtc.SignallingLost); }
        }

        /// <summary>What the lobby shows of this match while hosting; null otherwise.</summary>
        public MatchListing Listing => _listing;

        /// <summary>
        /// Sent to the signalling server when it changes, at most once per
        /// ListingInterval.
        /// </summary>
        private MatchListing _listing;

        private MatchListing _sentListing;
        private double _nextListingAt;
        private const double ListingInterval = 1;

        /// <summary>True while a match is being played (set by the game).</summary>
        public bool InMatch { get; set; }

        /// <summary>
        /// This match's rules, as the host chose them.
        /// </summary>
        public MatchRules Rules { get; private set; } = MatchRules.Default;

        /// <summary>Players per team.</summary>
        public int TeamSize { get { return Rules.TeamSize; } }

        /// <summary>
        /// True once the application has started quitting.
        /// </summary>
        public bool Quitting { get; private set; }

        /// <summary>Leaves the session through PeerLinkRetirement when the application quits.</summary>
        private void OnQuitting() { Quitting = true; if (Current != Role.None) PeerLinkRetirement.Quit(Leave); }

        private void Awake()
        {
            if (Instance == null)
                Instance = this;
            // Subscribed on every instance, and unsubscribed in OnDestroy, so each instance leaves
            // on quit.
            Application.quitting += OnQuitting;
        }

        public void StartHost(string name, string password, string matchName = null, bool listed = true, int teamSize = 1)
        {
            StartHost(name, password, matchName, listed, MatchRules.BattleRoyale(teamSize));
        }

        public void StartHost(string name, string password, string matchName, bool listed, MatchRules rules)
        {
            if (!CanHost)
                return;   // WebGL cannot host

            // A running session is ended first, so starting a host never leaves an old transport
            // open.
            Leave();

            Rules = rules;

            // Clipped before it goes out: the listing and the host's own
            // comparison against the joins must read the password the same
            // way (see NetProtocol).
            password = NetProtocol.ClipPassword(password);

            _listing = new MatchListing
            {
                listed = listed,
                name = MatchListing.CleanName(matchName, name),
                mode = Rules.ListingMode,
                // A dedicated host is not a player.
                players = Dedicated ? 0 : 1,
                max = MaxPlayers > 0 ? Math.Min(MaxPlayers, NetProtocol.MatchPlaces) : 0,
                locked = password.Length > 0,
                game = NetProtocol.Version,
                state = "lobby",
            };
            // Taken as already sent, since the transport is created with this listing.
            _sentListing = _listing.Clone();
            _nextListingAt = 0;

            _webRtc = WebRtcTransport.Host(Url, RelayOnly, _listing);
            _transport = Wrap(_webRtc);
            Host = new NetHost(_transport, new HostSettings
            {
                Name = name,
                Password = password,
                MaxPlayers = MaxPlayers > 0 ? Math.Min(MaxPlayers, NetProtocol.MatchPlaces) : NetProtocol.MatchPlaces,
                HostPlays = !Dedicated,
                Seed = new System.Random().Next(),
            });

            Current = Role.Host;
            Status = _webRtc.Status;
            EndReason = DisconnectReason.None;
        }

        public void StartJoin(string room, string name, string password)
        {
            // Codes are compared in upper case, whatever was typed.
            room = (room ?? "").Trim().ToUpperInvariant();
            if (room.Length == 0)
            {
                Status = "Type the host's code first";
                return;
            }

            Leave();

            if (JoinThrough != null)
                _transport = Wrap(JoinThrough(room));
            else
            {
                _transport = Wrap(_webRtc = WebRtcTransport.Join(Url, room, RelayOnly));
            }

            // The token the host last gave this player for this room, if
            // this is a reconnect rather than a first join.
            ulong rejoin = room == LastRoom && _token != 0 ? _token : SavedToken(room);
            Client = new NetClient(_transport, name, password, NetProtocol.Version, rejoin);

            // The remembered token belongs to another room.
            if (room != LastRoom)
                _token = 0;

            Current = Role.Client;
            Status = _webRtc != null ? _webRtc.Status : "Connecting...";
            LastRoom = room;
            _joinName = name;
            _joinPassword = password;
            EndReason = DisconnectReason.None;
            RoomGone = false;
        }

        /// <summary>Why the last connection ended.</summary>
        public DisconnectReason EndReason { get; private set; }

        /// <summary>
        /// True when the last connection this client had went away because
        /// its room ended, rather than because the link dropped (see
        /// WebRtcTransport.RoomGone). A rejoin would only give the same answer.
        /// </summary>
        public bool RoomGone { get; private set; }

        /// <summary>
        /// Joins the last room joined again. False before anything was
        /// joined on this run.
        /// </summary>
        public bool Rejoin()
        {
            if (LastRoom.Length == 0)
                return false;
            StartJoin(LastRoom, _joinName, _joinPassword);
            return true;
        }

        /// <summary>Seconds between reconnect attempts.</summary>
        private const double RetrySeconds = 2;

        private double _reconnectUntil;
        private double _nextRejoin;

        public bool Reconnecting { get { return _reconnectUntil > 0; } }

        /// <summary>
        /// Keeps trying to get the last room joined back into, every
        /// RetrySeconds, until the room is gone or the seconds run out.
        /// </summary>
        public void Reconnect(double seconds)
        {
            if (LastRoom.Length == 0)
                return;
            double now = Time.realtimeSinceStartupAsDouble;
            _reconnectUntil = now + seconds;
            _nextRejoin = now + RetrySeconds;
            Debug.Log($"[Net] Trying to get back into {LastRoom} for {seconds:0} s");
        }

        private void UpdateReconnect(double now)
        {
            // Only runs between attempts: while a client is connecting, its end is handled by
            // OnTryEnded.
            if (!Reconnecting || Current != Role.None)
                return;

            if (now >= _reconnectUntil)
            {
                _reconnectUntil = 0;
                Status = "Could not get back into the match";
                return;
            }

            Status = $"Lost the connection: getting back in ({_reconnectUntil - now:0} s)";
            if (now < _nextRejoin)
                return;

            // The deadline belongs to the reconnect, not to the attempt:
            // Rejoin's own StartJoin resets it to zero.
            double deadline = _reconnectUntil;
            Rejoin();
            _reconnectUntil = deadline;
        }

        /// <summary>
        /// After a try ends: the reconnect goes on only while the link was
        /// lost rather than the room gone, and time is left.
        /// </summary>
        private void OnTryEnded(double now)
        {
            if (!Reconnecting)
                return;

            // Only timeouts and lost links are retried; being kicked, refused or a room that ended
            // stop the reconnect.
            bool mightComeBack = !RoomGone && (EndReason == DisconnectReason.Timeout || EndReason == DisconnectReason.Lost);
            if (mightComeBack && now < _reconnectUntil)
            {
                _nextRejoin = now + RetrySeconds;
                return;
            }

            _reconnectUntil = 0;
        }

        /// <summary>The token the last visit to this room was given.</summary>
        private static ulong SavedToken(string room)
        {
            string[] stored = PlayerPrefs.GetString(RejoinPref, "").Split(' ');
            // Only one room is remembered: a join to another room overwrites it.
            return stored.Length == 2 && stored[0] == room && ulong.TryParse(stored[1], out ulong token)
                ? token
                : 0;
        }

        private static void SaveToken(string room, ulong token)
        {
            PlayerPrefs.SetString(RejoinPref, room + " " + token);
            PlayerPrefs.Save();
        }

        private ITransport Wrap(ITransport transport)
        {
            if (ExtraLatency <= 0 && ExtraLoss <= 0)
                return transport;

            Debug.Log($"[Net] Adding {ExtraLatency * 1000:0} ms to the round trip and {ExtraLoss * 100:0} % loss");
            return new LaggedTransport(transport, ExtraLatency, ExtraLoss);
        }

        public void Leave()
        {
            bool hadSession = Current != Role.None;
            _reconnectUntil = 0;

            // The host is stopped before Close disposes the transport, so the disconnect messages
            // still go out.
            Host?.Stop();
            if (Client != null)
            {
                Client.Leave();
                EndReason = DisconnectReason.Left;
            }

            Close();

            // Checked first to avoid logging the same status again.
            if (Status != "Not connected")
                Status = "Not connected";

            if (hadSession)
                Ended?.Invoke("Left");
        }

        private void Close()
        {
            _transport?.Dispose();
            _transport = null;
            _webRtc = null;
            Host = null;
            Client = null;
            Current = Role.None;
            _listing = null;
            _sentListing = null;
            InMatch = false;
            Rules = MatchRules.Default;
            _routeLogged.Clear();
        }

        private void OnDestroy()
        {
            Application.quitting -= OnQuitting;
            Leave();
            if (Instance == this)
                Instance = null;
        }

        private void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;

            if (Host != null)
                UpdateHost(now);
            else if (Client != null)
                UpdateClient(now);
            else
                UpdateReconnect(now);
        }

        private void LateUpdate()
        {
            // Sends what was queued this frame: everything that queues it
            // runs in a MonoBehaviour Update, all of which the engine
            // finishes before anyone's LateUpdate does.
            Host?.Flush();
            Client?.Flush();
        }

        private void UpdateHost(double now)
        {
            Host.Update(now);

            // Host is checked each time round, since a handler may call Leave and clear it.
            while (Host != null && Host.TryTakeEvent(out NetHost.Event hostEvent))
            {
                switch (hostEvent.Kind)
                {
                    case NetHost.EventKind.Joined:
                        Debug.Log($"[Net] {hostEvent.Name} joined (player {hostEvent.Player}), {Host.PlayerCount}/{Host.Settings.MaxPlayers} in");
                        break;
                    case NetHost.EventKind.Left:
                        Debug.Log($"[Net] {hostEvent.Name} left: {NetProtocol.Describe(hostEvent.Reason, toHost: false)}");
                        _routeLogged.Remove(hostEvent.Player);
                        break;
                    case NetHost.EventKind.Rejected:
                        Debug.Log($"[Net] Turned away {(hostEvent.Name.Length > 0 ? hostEvent.Name : $"peer {hostEvent.Player}")}: {NetProtocol.Describe(hostEvent.Reason, toHost: false)}");
                        break;
                }

                HostEvent?.Invoke(hostEvent);
            }

            if (Host == null)   // an event handler may have left the session
                return;

            foreach (NetHost.Player player in Host.Players)
                LogRoute(player.Id, player.Name.Length > 0 ? player.Name : $"Peer {player.Id}", player.Connection);

            UpdateListing(now);
            // Reached only while hosting, where _webRtc is always set by StartHost.
            Status = _webRtc.Status;
        }

        private void UpdateListing(double now)
        {
            if (_listing == null || now < _nextListingAt)
                return;

            // The host counts itself in PlayerCount, so a dedicated host takes one off.
            _listing.players = Host.PlayerCount - (Dedicated ? 1 : 0);
            _listing.state = InMatch ? "playing" : "lobby";

            if (_listing.SameAs(_sentListing))
                return;
            // A failed send leaves _sentListing alone, so the change is tried again on a later
            // frame.
            if (!_webRtc.UpdateListing(_listing))
                return;

            _sentListing = _listing.Clone();
            _nextListingAt = now + ListingInterval;
        }

        private void UpdateClient(double now)
        {
            NetClient.Phase before = Client.State;
            Client.Update(now);

            if (before != NetClient.Phase.Joined && Client.State == NetClient.Phase.Joined)
            {
                // Kept for reconnects, not just this match's lifetime.
                _token = Client.Token;
                // Saved under Room, the transport's code when there is one, so the saved entry
                // matches what SavedToken is asked for.
                SaveToken(Room, Client.Token);
                // Back in: any reconnect still running is over.
                _reconnectUntil = 0;
                ClientJoined?.Invoke();
            }

            while (Client != null && Client.TryTakeMessage(out byte[] message))
                ClientMessage?.Invoke(message);

            if (Client == null)
                return;

            switch (Client.State)
            {
                case NetClient.Phase.Connecting:
                    Status = _webRtc != null ? _webRtc.Status : "Connecting...";
                    break;
                case NetClient.Phase.Joining:
                    Status = "Joining " + Room + " as " + Client.Name + "...";
                    break;
                case NetClient.Phase.Joined:
                    Status = "In " + Room + " as " + Client.Name;
                    LogRoute(NetProtocol.HostPeer, "Host", Client.Host);
                    break;
                case NetClient.Phase.Ended:
                    // Read before Close clears Client.
                    string detail = Client.Detail;
                    EndReason = Client.Reason;
                    RoomGone = _webRtc != null && _webRtc.RoomGone;
                    Close();
                    Status = detail;
                    // Called after Close, which set Current to None, so UpdateReconnect picks up
                    // the next attempt.
                    OnTryEnded(now);
                    Ended?.Invoke(detail);
                    break;
            }
        }

        private void LogRoute(int id, string name, NetConnection connection)
        {
            if (connection == null || _routeLogged.Contains(id))
                return;

            string route = connection.Route;
            if (route.Length == 0)
                return;

            // Logged once per peer, and only once the connection reports a route.
            _routeLogged.Add(id);
            Debug.Log("[Net] " + name + ": " + route);
        }
    }
}
