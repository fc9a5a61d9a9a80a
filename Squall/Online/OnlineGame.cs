using System;
using System.Collections.Generic;
using System.Globalization;
using Squall.Characters.Presentation;
using Squall.Net;
using Squall.Simulation;
using Squall.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Squall.Online
{
    /// <summary>
    /// Holds a networked match together: the lobby the room gathers in, the host sending everyone to
    /// the match level, loading it together, and going back to the lobby or the menu afterwards.
    /// </summary>
    [DefaultExecutionOrder(-65)]
    public sealed class OnlineGame : MonoBehaviour
    {
        /// <summary>The test level, which a match started from the command line plays unless told otherwise.</summary>
        public const string TestScene = "Greybox";

        /// <summary>The Island, where a Battle Royale room plays.</summary>
        public const string IslandScene = "Island";

        /// <summary>The Arena, and the match scene an Escape the Purge room goes to.</summary>
        public const string ArenaScene = "Arena";

        private const string MainMenu = "MainMenu";

        /// <summary>How long the dedicated room waits for more players once someone is ready.</summary>
        public const double DedicatedWaitSeconds = 30.0;

        /// <summary>How long the dedicated room counts down once every member is ready.</summary>
        public const double DedicatedAllReadySeconds = 10.0;

        /// <summary>How long the dedicated room shows the results before going back to its lobby.</summary>
        public const double DedicatedResultsSeconds = 20.0;

        /// <summary>How long the dedicated room waits between two tries at opening a room.</summary>
        private const double RehostSeconds = 10.0;

        private const string DedicatedHostName = "Server";

        /// <summary>The match scene a room plays, by the rules it picked: Arena for Escape the Purge, Island for Battle Royale.</summary>
        /// <param name="rules">What the room decided to play.</param>
        /// <returns><see cref="IslandScene"/> unless the rules pick the Arena themselves.</returns>
        public static string SceneFor(MatchRules rules)
        {
            return rules.IsArena ? ArenaScene : IslandScene;
        }

        /// <summary>The session that is playing or hosting, ready before the menu picks anything.</summary>
        public static OnlineGame GetOrCreate()
        {
            NetSession session = NetSession.GetOrCreate();
            // One OnlineGame lives beside the session's component, so repeated calls return the
            // same one.
            return session.TryGetComponent(out OnlineGame game) ? game : session.gameObject.AddComponent<OnlineGame>();
        }

        private NetSession _session;

        /// <summary>The session underneath: it owns the socket, this object owns what is sent over it.</summary>
        public NetSession Session { get { return _session; } }

        /// <summary>The scene the room's match plays in; null while the room is in its lobby.</summary>
        public string MatchScene { get; private set; }

        /// <summary>The host's fingerprint of the match scene, to check both ends number its entities alike.</summary>
        private uint _fingerprint;

        /// <summary>The match scene a match started from the command line plays.</summary>
        public string AutoStartScene { get; set; } = TestScene;

        /// <summary>The host's half of the match, while one is running.</summary>
        private HostMatch _hostMatch;

        /// <summary>The client's half of the match, while one is running.</summary>
        private ClientMatch _clientMatch;

        private bool _loading, _returned;

        /// <summary>Take once whether the room came back here from a match.</summary>
        public bool TakeReturnedFromMatch()
        {
            bool returned = _returned;
            _returned = false;
            return returned;
        }

        /// <summary>Why the match the room last tried to play ended, or "" when it played to the end.</summary>
        public string LastEnd { get; private set; } = "";
        private MatchStart? _start;

        private double _startAt;
        private double _backAt;
        private double _rehostAt;
        private double _lobbyTakenAt;
        private bool _lobbyOpen;
        private bool _ready;
        private bool _wantsDropped;
        private int? _offlineTeamSize;
        private bool _offlineTeamSizeKept;
        private int _team;
        private bool _lobbyDue;
        private int _matchFrameRate = 60;
        private string _dedicatedName = "Squall server";
        private MatchRules _dedicatedRules = MatchRules.BattleRoyale(1);
        private readonly MatchLobby _lobby = new MatchLobby();
        private int _wants = MatchLobby.NoOne;
        private MatchRules _rules = MatchRules.Default;
        private double _lobbySentAt = double.NegativeInfinity;

        public HostMatch HostMatch { get { return _hostMatch; } }
        public ClientMatch ClientMatch { get { return _clientMatch; } }

        /// <summary>Whether choosing Start would begin a match: this is the host's side and no match is running yet.</summary>
        public bool CanStart
        {
            get { return _session.Current == NetSession.Role.Host && MatchScene == null; }
        }

        /// <summary>Everyone in the room is ready.</summary>
        public bool EveryoneReady
        {
            get
            {
                (int ready, int all) = _lobby.Readiness();
                return ready == all;
            }
        }

        /// <summary>A match starts as soon as this many players have joined and are ready, without anyone pressing Start — for telling two clients to fight each other. Zero leaves that off.</summary>
        public int AutoStartPlayers { get; set; }

        /// <summary>Whether a bot plays for this client: it readies in the lobby, teams up with whoever asked, and plays the match.</summary>
        public bool Autopilot { get; set; }

        private void Awake()
        {
            _session = GetComponent<NetSession>();
            _session.HostEvent += OnHostEvent;
            _session.ClientMessage += OnClientMessage;
            _session.ClientJoined += SendChoice;
            _session.Ended += OnEnded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            ReadCommandLine(Environment.GetCommandLineArgs());
            if (Dedicated)
            {
                _session.Dedicated = true;
                if (Application.targetFrameRate > 0)
                {
                    _matchFrameRate = Application.targetFrameRate;
                }
                // A dedicated server has nobody to hear it.
                AudioListener.volume = 0f;
                Debug.Log($"[Net] Dedicated host: \"{_dedicatedName}\", {_dedicatedRules.ListingMode}");
            }
        }

        /// <summary>Read the play-test options the port passes on the command line, once at start.</summary>
        private void ReadCommandLine(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // The option that ends the list reads an empty value, and options that need one
                // then keep their defaults.
                string value = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "-online-start":
                        // The player count is at least 1. A missing or non-number value means 2.
                        AutoStartPlayers = int.TryParse(value, out int count) ? Math.Max(1, count) : 2;
                        break;
                    case "-net-autopilot":
                        Autopilot = true;
                        break;
                    case "-dedicated":
                        Dedicated = true;
                        break;
                    case "-dedicated-name":
                        if (value.Length > 0)
                        {
                            _dedicatedName = value;
                        }
                        break;
                    case "-dedicated-duos":
                        _dedicatedRules = MatchRules.BattleRoyale(2);
                        break;
                    case "-net-relay":
                        _session.RelayOnly = true;
                        break;
                    case "-net-debug":
                        PeerLink.Verbose = true;
                        break;
                    case "-frame-rate":
                        if (int.TryParse(value, out int frameRate))
                        {
                            Application.targetFrameRate = Math.Max(1, frameRate);
                        }
                        break;
                    case "-net-server":
                        if (value.Length > 0)
                        {
                            _session.Url = value;
                        }
                        break;
                    case "-online-scene":
                        if (value.Length > 0)
                        {
                            AutoStartScene = value;
                        }
                        break;
                    case "-net-lag":
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lag))
                        {
                            // The value is given in milliseconds and stored in seconds; negative
                            // values become 0.
                            _session.ExtraLatency = Math.Max(0, lag) / 1000.0;
                        }
                        break;
                    case "-net-loss":
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double loss))
                        {
                            // The value is given as a percent and stored as a fraction from 0 to
                            // 1.
                            _session.ExtraLoss = Math.Clamp(loss / 100.0, 0, 1);
                        }
                        break;
                }
            }
        }

        private void OnDestroy()
        {
            if (_session != null)
            {
                _session.HostEvent -= OnHostEvent;
                _session.ClientMessage -= OnClientMessage;
                _session.ClientJoined -= SendChoice;
                _session.Ended -= OnEnded;
            }
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }
        private readonly NetWriter _writer = new NetWriter(256);
        private readonly NetReader _reader = new NetReader(null, 0, -1);

        /// <summary>Asked-for partners whose player dropped, keyed by their token, to put back when they come back.</summary>
        private readonly Dictionary<ulong, List<int>> _wantedByDropped = new Dictionary<ulong, List<int>>();

        private void Update()
        {
            UpdateLobby();
            SendDueLobby();
            UpdateDedicated();
            // The reason the last match ended is kept only while offline, for the menu to show.
            // Going online again clears it.
            if (LastEnd.Length > 0 && _session.Current != NetSession.Role.None)
            {
                LastEnd = "";
            }
            // Auto-start fires once, then turns itself off, so a return to the lobby does not
            // start again on its own.
            if (AutoStartPlayers > 0 && CanStart && EveryoneReady
                && _session.Host != null && _session.Host.PlayerCount >= AutoStartPlayers)
            {
                AutoStartPlayers = 0;
                StartMatch(AutoStartScene);
            }
        }

        /// <summary>Whether this build is a dedicated room's server instead of a player in it, as set by
        /// <c>-dedicated</c> on the command line.</summary>
        public bool Dedicated { get; set; }

        /// <summary>The start countdown's seconds left for whoever is watching it: the host's own clock
        /// on a dedicated host, and the host's figure, re-based onto the moment it arrived, on a client.
        /// Zero when no countdown is running.</summary>
        public float StartsIn
        {
            get
            {
                if (_session.Current == NetSession.Role.Host)
                {
                    return Dedicated && _startAt > 0 ? (float)Math.Max(0.0, _startAt - Time.realtimeSinceStartupAsDouble) : 0f;
                }
                // Seconds left on a client are the host's figure minus time since it arrived. For
                // example, 8 s received 3 s ago shows 5 s.
                return _lobby.Dedicated && _lobby.StartsIn > 0f
                    ? (float)Math.Max(0.0, _lobby.StartsIn - (Time.realtimeSinceStartupAsDouble - _lobbyTakenAt)) : 0f;
            }
        }

        /// <summary>Keep the dedicated room alive between matches: whenever it has no room, or lost its
        /// room while nobody is in it, open another; count its lobby down; and end a match nobody plays.</summary>
        private void UpdateDedicated()
        {
            if (!Dedicated)
            {
                return;
            }
            double now = Time.realtimeSinceStartupAsDouble;
            // Pace the server like an authoritative simulation between matches, instead of letting an
            // idle room spin the whole machine the way a player's menu does.
            Application.targetFrameRate = MatchScene != null ? _matchFrameRate : Math.Min(LobbyFrameRate, _matchFrameRate);
            bool open = _session.Current == NetSession.Role.Host && _session.Host != null;
            // A lost listing is replaced only while the room is idle in its lobby with no guests.
            // Otherwise the room keeps its current players.
            if (!open || (_session.RoomLost && MatchScene == null && _session.Host.PlayerCount <= 1))
            {
                // Rehost tries are spaced RehostSeconds apart, so a failing host does not retry
                // every frame.
                if (now >= _rehostAt)
                {
                    _rehostAt = now + RehostSeconds;
                    if (open)
                    {
                        Debug.Log("[Net] The room was lost: opening another");
                    }
                    // The new room's lobby must be reopened by UpdateLobby, and any old countdown
                    // is dropped.
                    _lobbyOpen = false;
                    _startAt = 0;
                    _session.StartHost(DedicatedHostName, "", _dedicatedName, listed: true, _dedicatedRules);
                }
                return;
            }
            if (MatchScene == null)
            {
                CountDown(now);
            }
            else if (_hostMatch != null)
            {
                // A match whose every player is out, or who has nobody at all, is over: taking the room
                // back — the same as a host's Back To Lobby — instead of holding its ships forever. The
                // wait before that is what lets the final placings be shown rather than whisked away.
                EndWhenNobodyPlays(now);
            }
        }

        /// <summary>The frame rate the dedicated room runs at while it is in its lobby.</summary>
        private const int LobbyFrameRate = 10;

        /// <summary>The least time between two lobby sends that players' choices set off.</summary>
        public const double LobbyChoiceSeconds = 0.25;
        private void CountDown(double now) {
            (int ready, int all) = _lobby.Readiness();
            double startAt = CountdownTo(now, ready, all, _startAt);
            // Any change of target is broadcast so clients show the new countdown. The match
            // starts only on a frame where the target stayed the same and has passed.
            if (startAt != _startAt) {
                _startAt = startAt;
                if (startAt > 0) {
                    Debug.Log($"[Net] The match starts in {startAt - now:0} s ({ready}/{all} ready)");
                }
                SendLobby();
            } else if (_startAt > 0 && now >= _startAt) {
                _startAt = 0;
                StartMatch(SceneFor(_lobby.Rules));
            }
        }

        /// <summary>The countdown target asked for: a short window once everyone is ready, otherwise a
        /// longer one for members joining or changing the lobby; a target already set never moves
        /// later. Zero clears it.</summary>
        public static double CountdownTo(double now, int ready, int players, double startAt)
        {
            if (ready == 0)
            {
                return 0;
            }
            double target = now + (ready == players ? DedicatedAllReadySeconds : DedicatedWaitSeconds);
            return startAt > 0 && target >= startAt ? startAt : target;
        }

        /// <summary>The back-to-lobby deadline: immediate when nobody is left, after the results have
        /// been shown when every player is out. Zero clears it.</summary>
        public static double BackToLobbyAt(double now, bool nobody, bool over, double backAt)
        {
            if (!nobody && !over)
            {
                return 0;
            }
            // Once set, the deadline is kept, so the results wait is not pushed back every frame.
            // For example, everyone out at now=50 gives 70. Nobody left gives an immediate end.
            return backAt > 0 ? backAt : now + (nobody ? 0.0 : DedicatedResultsSeconds);
        }

        /// <summary>End the running match when there is nothing left to play for — nobody is left in it,
        /// or every player's ship is out and the results have been shown — so the room goes back to its
        /// lobby.</summary>
        private void EndWhenNobodyPlays(double now)
        {
            // PlayerCount of 1 or less counts the host alone. Anyone the match still holds, such
            // as a dropped player who may return, keeps the match running.
            bool nobody = _session.Host.PlayerCount <= 1 && !_hostMatch.AnyoneHeld;
            // Everyone being out counts only once players have played or the match itself is over.
            // That stops an empty start from ending at once.
            bool over = _hostMatch.EveryPlayerOut && (_hostMatch.PlayersPlayed || _hostMatch.IsOver);
            _backAt = BackToLobbyAt(now, nobody, over, _backAt);
            if (_backAt <= 0 || now < _backAt)
            {
                return;
            }
            _backAt = 0;
            Debug.Log(nobody ? "[Net] Nobody is left in the match" : "[Net] Every player is out");
            EndMatchForRoom();
        }

        /// <summary>Send the room to <paramref name="scene"/>, when this is the host, no match runs yet
        /// and everyone is ready (a dedicated host does not wait for that).</summary>
        public void StartMatch(string scene)
        {
            // A dedicated host starts even if not everyone is ready; its countdown decides.
            if (!CanStart || (!EveryoneReady && !Dedicated))
            {
                return;
            }
            if (!Application.CanStreamedLevelBeLoaded(scene))
            {
                Debug.LogError($"[Net] No scene {scene} in this build: the match does not start");
                return;
            }
            MatchScene = scene;
            LastEnd = "";
            _start = null;
            _backAt = 0;
            _rules = _lobby.Rules;
            _session.InMatch = true;
            Debug.Log($"[Net] Starting the match in {scene}");
            Load(scene);
        }

        /// <summary>What the room plays: the lobby's rules until a match starts, the match's after.</summary>
        public MatchRules Rules
        {
            get { return MatchScene == null ? _lobby.Rules : _rules; }
        }

        public MatchLobby Lobby { get { return _lobby; } }

        /// <summary>Whether this player said the match can start.</summary>
        public bool Ready { get { return _ready; } }

        public void SetReady(bool ready)
        {
            _ready = ready;
            SendChoice();
        }

        /// <summary>The player this player asked to play with, or <c>-1</c>.</summary>
        public int Wants
        {
            get
            {
                if (_session.Current != NetSession.Role.Host)
                {
                    return _wants;
                }
                // On the host the choice is kept in the lobby under player 0, not in _wants.
                return _lobby.Find(NetProtocol.HostPeer)?.Wants ?? MatchLobby.NoOne;
            }
        }

        /// <summary>Ask to play with <paramref name="player"/>; <c>-1</c> to play alone.</summary>
        public void SetPartner(int player)
        {
            if (_session.Current == NetSession.Role.Host)
            {
                if (_lobby.HostWants(player))
                {
                    SendLobby();
                }
                return;
            }
            _wants = player;
            _wantsDropped = false;
            SendChoice();
        }

        /// <summary>The team this player chose.</summary>
        public int Team
        {
            get
            {
                if (_session.Current != NetSession.Role.Host)
                {
                    return _team;
                }
                return _lobby.TeamOf(NetProtocol.HostPeer);
            }
        }

        public void SetTeam(int team)
        {
            if (_session.Current == NetSession.Role.Host)
            {
                if (_lobby.HostTeam(team))
                {
                    SendLobby();
                }
                return;
            }
            _team = team;
            SendChoice();
        }

        /// <summary>Tell the room this player now looks otherwise.</summary>
        public void LookChanged(CharacterLook look)
        {
            if (_session.Current == NetSession.Role.Host)
            {
                if (_lobbyOpen && _lobby.HostLook(look))
                {
                    SendLobby();
                }
                return;
            }
            SendChoice();
        }

        /// <summary>Whether the host may take the room back to its lobby: a match runs and every player is out.</summary>
        public bool CanReturnToLobby
        {
            get
            {
                return _session.Current == NetSession.Role.Host && MatchScene != null
                    && _hostMatch != null && _hostMatch.EveryPlayerOut;
            }
        }

        public void ReturnToLobby()
        {
            if (!CanReturnToLobby)
            {
                return;
            }
            EndMatchForRoom();
        }

        /// <summary>
        /// The guests are told first, then the host goes back itself.
        /// </summary>
        private void EndMatchForRoom()
        {
            OnlineMessages.WriteBackToLobby(_writer);
            _session.Host.Broadcast(Channel.Reliable, _writer);
            Debug.Log("[Net] Back to the lobby");
            BackToLobby();
        }

        private void BackToLobby()
        {
            // The host's InMatch and ready flags are reset, and the cleared lobby is sent, before
            // the menu loads.
            MatchScene = null;
            _hostMatch = null;
            _clientMatch = null;
            _start = null;
            MatchSimulation.Prescribed = null;
            LastEnd = "";
            _returned = true;
            _ready = false;
            if (_session.Current == NetSession.Role.Host)
            {
                _session.InMatch = false;
                _lobby.ClearReady();
                SendLobby();
            }
            Load(MainMenu);
        }

        /// <summary>Put <paramref name="player"/> out of the room; the host never kicks itself.</summary>
        public void Kick(int player)
        {
            // Player 0 is the host itself.
            if (_session.Current == NetSession.Role.Host && player != NetProtocol.HostPeer)
            {
                _session.Host?.Kick(player);
            }
        }

        private void UpdateLobby()
        {
            AutopilotInLobby();
            // The lobby opens on the first frame the host exists, and that frame does nothing
            // more. A dedicated room has no host player, so it gets no name or look.
            if (_session.Current == NetSession.Role.Host && _session.Host != null && !_lobbyOpen)
            {
                if (Dedicated)
                {
                    _lobby.OpenDedicated(_session.Rules);
                }
                else
                {
                    _lobby.Open(_session.Host.Name, PlayerLook.Load(), _session.Rules);
                }
                _lobbyOpen = true;
                return;
            }
            // Going offline wipes every lobby choice, so the next room starts fresh.
            if (_session.Current == NetSession.Role.None
                && (_lobbyOpen || _lobby.Members.Count > 0 || _ready))
            {
                _lobby.Clear();
                _wantedByDropped.Clear();
                _lobbyOpen = false;
                _ready = false;
                _wants = MatchLobby.NoOne;
                _rules = MatchRules.Default;
                _wantsDropped = false;
                _team = 0;
            }
        }

        /// <summary>The bot's lobby: it says ready and teams up with whoever asked for it.</summary>
        private void AutopilotInLobby()
        {
            if (!Autopilot || MatchScene != null || _session.Current != NetSession.Role.Client)
            {
                return;
            }
            NetClient client = _session.Client;
            if (client == null || client.State != NetClient.Phase.Joined || _lobby.Members.Count == 0)
            {
                return;
            }
            if (!_ready)
            {
                SetReady(true);
            }
            // The bot takes a partner only while it has none, picking the first member who asked
            // for it.
            if (_wants != MatchLobby.NoOne)
            {
                return;
            }
            foreach (MatchLobby.Member member in _lobby.Members)
            {
                if (member.Wants == client.PlayerId)
                {
                    Debug.Log($"[Net] Teaming up with {member.Name}, who asked");
                    SetPartner(member.Id);
                    return;
                }
            }
        }

        /// <summary>Tell the host what this client chose.</summary>
        private void SendChoice()
        {
            if (_session.Current != NetSession.Role.Client)
            {
                return;
            }
            NetClient client = _session.Client;
            if (client == null || client.State != NetClient.Phase.Joined)
            {
                return;
            }
            LobbyChoice choice = default(LobbyChoice);
            choice.Look = PlayerLook.Load();
            choice.Ready = _ready;
            choice.Wants = _wants;
            choice.Team = _team;
            OnlineMessages.WriteLobbyChoice(_writer, in choice);
            client.Send(Channel.Reliable, _writer);
        }

        /// <summary>Keep the lobby up to date with who joins, leaves and chooses.</summary>
        /// <returns><c>true</c> when the event was the lobby's alone.</returns>
        private bool OnLobbyEvent(NetHost.Event hostEvent)
        {
            if (!_lobbyOpen)
            {
                return false;
            }
            switch (hostEvent.Kind)
            {
                case NetHost.EventKind.Joined:
                    _lobby.Add(hostEvent.Player, hostEvent.Name);
                    // A player who dropped and rejoined with the same token gets back the partners
                    // who had asked for them. Rejoin is zero for a fresh join.
                    if (hostEvent.Rejoin != 0UL && _wantedByDropped.Remove(hostEvent.Rejoin, out List<int> wanters))
                    {
                        foreach (int wanter in wanters)
                        {
                            _lobby.WantAgain(wanter, hostEvent.Player);
                        }
                    }
                    SendLobby();
                    return false;
                case NetHost.EventKind.Left:
                {
                    DisconnectReason reason = hostEvent.Reason;
                    // Only timeouts and lost links keep wanters. A player who left on purpose or
                    // was kicked is not waited for.
                    bool dropped = reason == DisconnectReason.Timeout || reason == DisconnectReason.Lost;
                    if (dropped && hostEvent.Token != 0UL)
                    {
                        List<int> wantedBy = _lobby.WantersOf(hostEvent.Player);
                        if (wantedBy.Count > 0)
                        {
                            _wantedByDropped[hostEvent.Token] = wantedBy;
                        }
                    }
                    if (_lobby.Remove(hostEvent.Player))
                    {
                        SendLobby();
                    }
                    return false;
                }
                case NetHost.EventKind.Message:
                    // Message kinds are told apart by their first byte. This one carries a
                    // client's lobby choice, read from byte 1 on. It is consumed even when it
                    // fails to read, so the match never sees it.
                    if (hostEvent.Message[0] == (byte)GameMessage.LobbyChoice)
                    {
                        _reader.Reset(hostEvent.Message, 1, -1);
                        LobbyChoice choice = OnlineMessages.ReadLobbyChoice(_reader);
                        if (!_reader.Failed && _lobby.Choose(hostEvent.Player, in choice))
                        {
                            SendLobbySoon();
                        }
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>Send the lobby now, or once <see cref="LobbyChoiceSeconds"/> have passed since the last send.</summary>
        private void SendLobbySoon()
        {
            // Lobby choices are batched to at most one send per LobbyChoiceSeconds. With the 0.25
            // s default, choices 0.1 s after a send wait until 0.25 s; SendDueLobby in Update
            // sends them.
            if (Time.realtimeSinceStartupAsDouble >= _lobbySentAt + LobbyChoiceSeconds)
            {
                SendLobby();
                return;
            }
            _lobbyDue = true;
        }

        private void SendDueLobby()
        {
            if (!_lobbyDue || Time.realtimeSinceStartupAsDouble < _lobbySentAt + LobbyChoiceSeconds)
            {
                return;
            }
            _lobbyDue = false;
            // The host may have gone offline since the send was queued. The due flag is still
            // cleared, so a stale send never fires later.
            if (_lobbyOpen && _session.Current == NetSession.Role.Host && _session.Host != null)
            {
                SendLobby();
            }
        }

        private void SendLobby()
        {
            // Every send, batched or not, restarts the batching window and clears any pending
            // send.
            _lobbySentAt = Time.realtimeSinceStartupAsDouble;
            _lobbyDue = false;
            // Clients get the seconds left, not an absolute time, because their clocks differ.
            // StartsIn re-bases it on the moment the state arrived.
            _lobby.StartsIn = Dedicated && _startAt > 0 ? (float)Math.Max(0.0, _startAt - Time.realtimeSinceStartupAsDouble) : 0f;
            OnlineMessages.WriteLobbyState(_writer, _lobby);
            _session.Host.Broadcast(Channel.Reliable, _writer);
        }

        /// <summary>Load <paramref name="scene"/>, handing a match scene the room's team size and arena rules.</summary>
        private void Load(string scene)
        {
            _loading = true;
            if (scene != MainMenu)
            {
                // Only the first match scene after the menu saves the offline team size. Saving
                // again would store the room's size and lose the player's own.
                if (!_offlineTeamSizeKept)
                {
                    _offlineTeamSize = MatchFlow.ChosenTeamSize;
                    _offlineTeamSizeKept = true;
                }
                MatchFlow.ChosenTeamSize = _rules.TeamSize;
                ArenaFlow.Chosen = _rules.IsArena ? _rules : (MatchRules?)null;
            }
            // A paused menu or a slowed scene would otherwise carry its time scale and muted audio
            // into the match.
            Time.timeScale = 1f;
            AudioListener.pause = false;
            SceneManager.LoadScene(scene);
        }

        private void OnHostEvent(NetHost.Event hostEvent)
        {
            // A lobby choice message stops here. Joins and leaves go on, so a running match also
            // hears of them.
            if (OnLobbyEvent(hostEvent))
            {
                return;
            }
            // A player who joins while a match runs is sent the start message at once. _start is
            // set only after the host's scene has loaded, so a join during loading gets it from
            // the later broadcast instead.
            if (hostEvent.Kind == NetHost.EventKind.Joined && MatchScene != null && _start.HasValue)
            {
                MatchStart start = _start.Value;
                OnlineMessages.WriteStartMatch(_writer, MatchScene, in start, _fingerprint, _rules);
                _session.Host.Send(hostEvent.Player, Channel.Reliable, _writer);
            }
            if (_hostMatch != null)
            {
                _hostMatch.OnHostEvent(in hostEvent);
            }
        }

        private void OnClientMessage(byte[] message)
        {
            // A lobby state from the host. The chosen partner may have left, so the choice is
            // dropped but remembered as dropped. A later state that still shows this player
            // wanting someone takes that choice back.
            if (message[0] == (byte)GameMessage.LobbyState)
            {
                _reader.Reset(message, 1, -1);
                if (_lobby.Take(_reader))
                {
                    _lobbyTakenAt = Time.realtimeSinceStartupAsDouble;
                }
                // Returning here keeps the check below from restoring the same choice in the very
                // message that dropped it.
                if (_wants != MatchLobby.NoOne && _lobby.Find(_wants) == null)
                {
                    _wants = MatchLobby.NoOne;
                    _wantsDropped = true;
                    return;
                }
                if (_wantsDropped && _wants == MatchLobby.NoOne && _session.Client != null)
                {
                    MatchLobby.Member self = _lobby.Find(_session.Client.PlayerId);
                    if (self != null && self.Wants != MatchLobby.NoOne)
                    {
                        _wants = self.Wants;
                        _wantsDropped = false;
                    }
                }
                return;
            }
            // The host's back-to-lobby message. It is ignored outside a match, so a repeat or a
            // late copy does not reload the menu.
            if (message[0] == (byte)GameMessage.BackToLobby)
            {
                if (MatchScene != null)
                {
                    BackToLobby();
                }
                return;
            }
            if (message[0] == (byte)GameMessage.StartMatch)
            {
                _reader.Reset(message, 1, -1);
                string scene = OnlineMessages.ReadStartMatch(_reader, out MatchStart start, out uint fingerprint, out MatchRules rules);
                // A start message for the scene already playing is a repeat, for example one that
                // reached a rejoining player. It is ignored, as is a scene this build lacks.
                if (_reader.Failed || scene == MatchScene || !Application.CanStreamedLevelBeLoaded(scene))
                {
                    return;
                }
                MatchScene = scene;
                LastEnd = "";
                _start = start;
                _fingerprint = fingerprint;
                _rules = rules;
                // The client's simulation must use the host's seed and conditions, not roll its
                // own.
                MatchSimulation.Prescribed = start;
                Debug.Log($"[Net] The host started the match in {scene} (seed {start.Seed}, {start.Conditions})");
                Load(scene);
                return;
            }
            if (_clientMatch != null)
            {
                _clientMatch.OnMessage(message);
            }
        }

        private void OnEnded(string reason)
        {
            bool wasClient = _clientMatch != null;
            _hostMatch = null;
            _clientMatch = null;
            _start = null;
            MatchSimulation.Prescribed = null;
            // A session that ends in the lobby only drops the match halves. LastEnd, _returned and
            // the trip back to the menu are for a match that was running.
            if (MatchScene == null)
            {
                return;
            }
            MatchScene = null;
            LastEnd = reason;
            _returned = true;
            Debug.Log($"[Net] The online match ended: {reason}");
            // Checked before the fields were cleared above. _clientMatch was set only on a client
            // that reached its match scene, so a host never reconnects here.
            bool dropped = wasClient
                && (_session.EndReason == DisconnectReason.Timeout || _session.EndReason == DisconnectReason.Lost);
            // Only a client that timed out or lost its link tries to come back, and only while the
            // room still exists. A kick or a host that closed the room is final.
            if (dropped && !_session.RoomGone)
            {
                _session.Reconnect(60.0);
            }
            // Go back to the menu unless the menu is already up and settled; a load still in
            // flight may be taking the room somewhere else. Never load while the session is
            // quitting.
            if ((SceneManager.GetActiveScene().name != MainMenu || _loading) && !_session.Quitting)
            {
                Load(MainMenu);
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // The flag is taken and cleared first, so any later scene load is not mistaken for one
            // this object asked for.
            bool loading = _loading;
            _loading = false;
            // Puts back the team size an offline game had chosen, saved by Load before the first
            // match scene. It is saved only once, so a chain of matches cannot overwrite it with
            // the room's size.
            if (scene.name == MainMenu && _offlineTeamSizeKept)
            {
                MatchFlow.ChosenTeamSize = _offlineTeamSize;
                _offlineTeamSizeKept = false;
            }
            if (MatchScene == null || mode != LoadSceneMode.Single)
            {
                return;
            }
            // A single load that is not the match scene, or that this object did not start, means
            // the player left the match some other way. That also leaves the session, so the room
            // is not held in a match this end no longer plays.
            if (scene.name != MatchScene || !loading)
            {
                MatchScene = null;
                _session.Leave();
                return;
            }
            OnlineMatchSetup setup = FindAnyObjectByType<OnlineMatchSetup>();
            if (setup == null || setup.LocalInput == null)
            {
                Debug.LogError($"[Net] {scene.name} cannot be played online (no OnlineMatchSetup or player)");
                CannotStart();
                return;
            }
            try
            {
                if (_session.Current == NetSession.Role.Host)
                {
                    _hostMatch = setup.gameObject.AddComponent<HostMatch>();
                    _hostMatch.Lobby = _lobby;
                    _hostMatch.Dedicated = Dedicated;
                    _hostMatch.Begin(_session, setup);
                    // The seed and conditions come from the host's loaded scene. The host sends
                    // them only now, so clients play the same world.
                    MatchStart start = new MatchStart(setup.Match.Seed, setup.Match.Conditions);
                    _start = start;
                    _fingerprint = setup.Match.SceneFingerprint;
                    OnlineMessages.WriteStartMatch(_writer, MatchScene, in start, _fingerprint, _rules);
                    _session.Host.Broadcast(Channel.Reliable, _writer);
                    Debug.Log($"[Net] The room plays seed {start.Seed}, {start.Conditions}");
                }
                else if (_session.Current == NetSession.Role.Client)
                {
                    // A mismatch is logged but the client still plays. Entity numbers then differ,
                    // so pickups and containers disagree with the host.
                    if (setup.Match.SceneFingerprint != _fingerprint)
                    {
                        Debug.LogError($"[Net] {scene.name} here numbers its entities otherwise than the host's "
                            + $"({setup.Match.SceneFingerprint:x8} against {_fingerprint:x8}): pickups and containers will not match");
                    }
                    _clientMatch = setup.gameObject.AddComponent<ClientMatch>();
                    _clientMatch.Begin(_session, setup);
                }
                NetStatsOverlay.Create(this, setup.transform);
                if (Autopilot)
                {
                    setup.LocalInput.gameObject.AddComponent<OnlineAutopilot>().Configure(setup.LocalInput);
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                CannotStart();
            }
        }

        /// <summary>Leave a match this build cannot play, and go back to the menu.</summary>
        private void CannotStart()
        {
            // LastEnd is set after leaving, so a session end event fired by Leave cannot overwrite
            // it with its own reason.
            _session.Leave();
            if (MatchScene != null)
            {
                MatchScene = null;
                Load(MainMenu);
            }
            LastEnd = "it could not start here";
            _returned = true;
        }
    }
}
