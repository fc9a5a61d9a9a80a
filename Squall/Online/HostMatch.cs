/*
 * Hooks the match simulation and the scene's systems (loot, building, cars, and the match flow or
 * arena) in Begin, then relays each change to ready clients as reliable messages through one
 * shared writer. Client traffic arrives through OnHostEvent. Ready gives a player a body, every
 * known spawn and the world's changes since load; Command feeds his body's command source; Watch,
 * TeamPing and TeamSpot set what he spectates and his team's marks. On each tick that opens a new
 * snapshot slot, every ready client gets unreliable snapshots built for him: his own state and
 * inventory, plus characters and cars picked by distance and rate, split over several packets when
 * needed. Update gathers frame figures, gives up dropped players' characters once their time runs
 * out, and lifts the paused start once everyone is ready or the hold ends.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using Squall.AI;
using Squall.Building;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Items;
using Squall.Net;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.Weapons;
using Squall.World;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Squall.Online
{
    /// <summary>
    /// Runs a networked match on the host, who may also play. Each client gets a body of his
    /// own, his commands drive it, and he is sent snapshots of the world and its events.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class HostMatch : MonoBehaviour
    {
        /// <summary>How often the world's state is sent. Snapshots are interpolated between.</summary>
        public const int SnapshotRate = 20;

        /// <summary>How long the match waits while the clients load the scene.</summary>
        private const double HoldSeconds = 30d;

        /// <summary>How long a dropped player's character waits for his return.</summary>
        public const double RejoinSeconds = 60d;

        /// <summary>
        /// A section of a snapshot carries at most this many characters. Headed by a count, so
        /// a section may be empty.
        /// </summary>
        private const int MaxInSection = 127;

        /// <summary>How far a shot or an explosion is carried to the clients around it.</summary>
        private const float EventRange = 800f;

        /// <summary>How far behind its origin a launched shot counts as near.</summary>
        private const float LaunchReach = 1000f;

        /// <summary>
        /// Characters within this distance of a client's centre go into every snapshot of his;
        /// distances are compared squared.
        /// </summary>
        private const float NearRange = 150f;
        /// <summary>
        /// Characters beyond NearRange but within this distance go in every fourth snapshot slot,
        /// five a second at SnapshotRate 20.
        /// </summary>
        private const float MidRange = 500f;
        /// <summary>
        /// How long, in seconds, someone who hurt a character stays in that character's snapshots
        /// wherever he is; RememberHurt turns it into ticks.
        /// </summary>
        private const float AttackerSeconds = 5f;

        public NetHost Host => _host;
        public int CharacterCount => _characters.Count;

        /// <summary>The party as the lobby had it: team choices are kept while the match loads.</summary>
        public MatchLobby Lobby { get; set; }

        /// <summary>A server that does not play: the host's own character is switched off.</summary>
        public bool Dedicated { get; set; }

        /// <summary>Whether any player has had a character in this match.</summary>
        public bool PlayersPlayed => _byToken.Count > 0;

        /// <summary>Whether any dropped player's character is waiting for him.</summary>
        public bool AnyoneHeld => _held.Count > 0;

        public bool IsOver => MatchOver;

        /// <summary>How long a dropped player's character waits for his return.</summary>
        public double KeepSeconds { get; set; } = RejoinSeconds;

        private NetHost _host;
        private OnlineMatchSetup _setup;
        private MatchSimulation _match;
        /// <summary>
        /// The host's own character, whose movement, vitals and loadout are the template for every
        /// body SpawnCharacter makes, even when Dedicated switches it off.
        /// </summary>
        private SimCharacter _local;
        /// <summary>
        /// Where the host's body stood and which way it faced at Begin; players are placed around
        /// this point and given this yaw.
        /// </summary>
        private Vector3 _origin;
        private float _yaw;
        /// <summary>
        /// Connected players by peer id, ready or not; Left removes an entry and Joined replaces
        /// any entry with the same id.
        /// </summary>
        private readonly Dictionary<int, Player> _players = new();
        private readonly List<NetCharacter> _characters = new();
        /// <summary>
        /// Dropped players' characters waiting for their return, keyed by reconnect token;
        /// GiveUpLateOnes empties it as time runs out.
        /// </summary>
        private readonly Dictionary<ulong, Held> _held = new();
        /// <summary>
        /// Every player's character by the token of whoever last played it; the entry outlives the
        /// player's connection and is re-keyed when he returns with a new token.
        /// </summary>
        private readonly Dictionary<ulong, NetCharacter> _byToken = new();
        // Who eliminated whom, so that an eliminated player may watch whoever did it.
        private readonly Dictionary<int, (int instigator, int finisher)> _eliminatedBy = new();
        // The pairs and teams chosen in the lobby.
        private readonly List<(int a, int b)> _lobbyPairs = new();
        private readonly Dictionary<int, int> _lobbyTeams = new();
        /// <summary>
        /// One writer shared by every outgoing message: each message is written and then sent
        /// before the next is written, so no handler may keep a half-written message across a call
        /// that sends.
        /// </summary>
        private readonly NetWriter _writer = new NetWriter(1160);
        /// <summary>
        /// Reads the message in hand; OnMessage points it past the first byte, which names the
        /// message kind.
        /// </summary>
        private readonly NetReader _reader = new NetReader(null, 0, -1);
        /// <summary>
        /// Holds at most four commands from one packet; OnCommands drops any packet that claims
        /// more.
        /// </summary>
        private readonly CharacterCommand[] _received = new CharacterCommand[4];
        /// <summary>
        /// Reused buffer into which the owner's inventory is saved for each snapshot.
        /// </summary>
        private readonly InventoryState _ownerInventory = new InventoryState();
        /// <summary>
        /// Realtime of the next report, moved on by ten seconds each time.
        /// </summary>
        private double _nextReport;
        /// <summary>
        /// -1 marks that no load report has been taken yet, so the first ReportLoad only stores
        /// baselines.
        /// </summary>
        private double _lastReport = -1d;
        /// <summary>
        /// Process CPU seconds at the last report.
        /// </summary>
        private double _reportedCpu;
        /// <summary>
        /// Each connection's sent and received totals at the last report, so ReportLoad logs only
        /// the difference; the entry is removed when the player leaves.
        /// </summary>
        private readonly Dictionary<int, (NetTraffic sent, NetTraffic received)> _reported = new();
        /// <summary>
        /// Frame count, summed frame time and worst frame since the last report, in unscaled
        /// seconds; ReportLoad averages and resets them.
        /// </summary>
        private int _frames;
        private double _frameTime;
        private double _worstFrame;

        /// <summary>
        /// Wraps the whole snapshot pass of a tick, so its cost appears on its own in the Unity
        /// profiler.
        /// </summary>
        private static readonly ProfilerMarker SnapshotsMarker = new ProfilerMarker("Squall.Net.Snapshots");

        public int WatchedBy(int playerId)
        {
            // Gives 0 for an unknown player or one who watches nobody; Watched also reads null
            // while the player's own body is alive.
            if (!_players.TryGetValue(playerId, out Player player) || player.Watched == null) return 0;
            return player.Watched.EntityId;
        }

        public void Begin(NetSession session, OnlineMatchSetup setup)
        {
            // Takes the host from the session and starts through the overload below.
            Begin(session.Host, setup);
        }

        public void Begin(NetHost host, OnlineMatchSetup setup)
        {
            // Begin must run once before any host event reaches OnHostEvent: it binds the match,
            // hooks its events and takes the roster of players already joined.
            _host = host;
            _setup = setup;
            _match = setup.Match;
            _match.Networked = true;
            // What only an offline match needs is switched off.
            setup.SwitchOffOfflineOnly();
            // Hooks loot and building and records the scene's pickups and containers with their
            // state at load, which SendWorld later compares against.
            TrackWorld();

            // Every car tells who sits in it: seats and exits are rare and must not wait a pulse.
            _cars.AddRange(FindObjectsByType<Car>());
            foreach (var car in _cars)
            {
                // Each car is copied into its own local so every lambda keeps its own car; a seat
                // below zero means the rider got off and is sent with vehicle id 0.
                Car seated = car;
                seated.SeatChanged += (rider, seat) => Send(w => OnlineMessages.WriteRiding(
                    w, rider.EntityId, seat >= 0 ? seated.EntityId : 0, seat));
            }

            _local = setup.LocalInput.Character;
            _local.DisplayName = host.Name;
            // BeginFullMatch finds the flow or arena that WithBots depends on, so it must run
            // before DropsOnElimination is set below.
            BeginFullMatch();
            // The host's character drops its loot on elimination like the remote ones do.
            _local.GetComponent<CharacterInventory>().DropsOnElimination = WithBots;
            // Players get spawn points around this position and face this yaw.
            _origin = _local.transform.position;
            _yaw = _local.transform.eulerAngles.y;
            if (Dedicated)
            {
                // The switched-off host body is never added to _characters, so it takes no place,
                // no snapshot entry and no part in EveryPlayerOut.
                _local.gameObject.SetActive(false);
                if (WithBots) BotDirector.For(_match).SetFocus(null);
            }
            else
            {
                // The host's character uses HostPeer as owner, body and lobby id, with the look
                // saved locally; its Place stays 0, a number FreePlace never gives out.
                _characters.Add(new NetCharacter
                {
                    Character = _local,
                    Weapons = _local.GetComponent<CharacterWeapons>(),
                    Inventory = _local.GetComponent<CharacterInventory>(),
                    Owner = NetProtocol.HostPeer,
                    Body = NetProtocol.HostPeer,
                    LobbyId = NetProtocol.HostPeer,
                    Look = PlayerLook.Load(),
                    HasLook = true
                });
            }

            // Every handler below writes to the shared writer and sends at once; OnDestroy unhooks
            // each of them.
            _match.TickCompleted += OnTick;
            // The host draws his own shots when he fires; the other clients need to be told.
            _match.ShotFired += OnShot;
            _match.DamageApplied += OnDamage;
            _match.Eliminated += OnElimination;
            _match.Respawned += OnRespawned;
            _match.Exploded += OnExplosion;
            _match.PickedUp += OnPickedUp;
            _match.Knocked += OnKnocked;
            _match.Revived += OnRevived;

            // Those connected before the match loaded are taken from the roster; each gets his
            // body once he says he is ready.
            foreach (var p in host.Players)
                if (p.State == NetHost.PlayerState.Joined)
                    _players[p.Id] = new Player { Id = p.Id, Name = p.Name, Token = p.Token };
            // Lobby pairs and teams are copied now, by lobby id, so the choices made in the lobby
            // still hold when teams form even if Lobby changes meanwhile.
            if (Lobby != null)
            {
                foreach (var pair in Lobby.Pairs()) _lobbyPairs.Add(pair);
                foreach (var member in Lobby.Members)
                    if (member.Team is 1 or 2) _lobbyTeams[member.Id] = member.Team;
            }
            Debug.Log($"[Net] Hosting the match in {gameObject.scene.name}");
        }

        private void OnDestroy()
        {
            // Without Begin nothing was hooked, so there is nothing to undo.
            if (_match == null) return;
            _match.TickCompleted -= OnTick;
            _match.ShotFired -= OnShot;
            _match.DamageApplied -= OnDamage;
            _match.Eliminated -= OnElimination;
            _match.Respawned -= OnRespawned;
            _match.Exploded -= OnExplosion;
            _match.PickedUp -= OnPickedUp;
            _match.Knocked -= OnKnocked;
            _match.Revived -= OnRevived;
            // _loot is set in TrackWorld, but _flow, _arena, _director, _storm, _drops and
            // _building only exist when the scene has them, hence each check.
            if (_loot != null)
            {
                _loot.Spawned -= OnPickupSpawned;
                _loot.Moved -= OnPickupMoved;
            }

            if (_flow != null)
            {
                _flow.Started -= OnMatchStarted;
                _flow.FormingTeams -= OnFormingTeams;
            }

            if (_arena != null)
            {
                _arena.FormingTeams -= OnArenaTeams;
                _arena.RoundStarted -= OnArenaChanged;
                _arena.RoundEnded -= OnArenaChanged;
                _arena.Ended -= OnArenaChanged;
                _arena.FighterDown -= OnFighterDown;
            }

            if (_director != null)
            {
                _director.WaypointChanged -= OnWaypointChanged;
                _director.EnemySpotted -= OnEnemySpotted;
            }

            if (_storm != null) _storm.PhaseStarted -= OnStormPhase;
            if (_drops != null) _drops.Spawned -= OnDropSpawned;
            if (_building != null)
            {
                _building.Placed -= OnPiecePlaced;
                _building.Damaged -= OnPieceDamaged;
                _building.Destroyed -= OnPieceRemoved;
                _building.Harvested -= OnHarvested;
            }
        }

        public void OnHostEvent(in NetHost.Event hostEvent)
        {
            switch (hostEvent.Kind)
            {
                case NetHost.EventKind.Joined:
                {
                    // A fresh record replaces any under that id; a nonzero Rejoin token marks a
                    // returning player, whose held or former character OnBack looks up.
                    Player player = new Player { Id = hostEvent.Player, Name = hostEvent.Name, Token = hostEvent.Token };
                    _players[hostEvent.Player] = player;
                    if (hostEvent.Rejoin != 0) OnBack(player, hostEvent.Rejoin);
                    break;
                }
                case NetHost.EventKind.Left:
                    // Clears his record and decides what becomes of his character.
                    OnLeft(hostEvent.Player, hostEvent.Reason);
                    break;
                case NetHost.EventKind.Message:
                    // Messages from a peer with no Player record are ignored.
                    if (_players.TryGetValue(hostEvent.Player, out Player from))
                        OnMessage(from, hostEvent.Message);
                    break;
            }
        }

        // ----- Inbound ---------------------------------------------------------------------

        private void OnMessage(Player player, byte[] message)
        {
            // The first byte names the message and the reader starts after it; unknown kinds fall
            // through the switch and change nothing.
            _reader.Reset(message, 1, -1);
            switch ((GameMessage)message[0])
            {
                case GameMessage.Ready:
                    OnReady(player);
                    break;
                case GameMessage.Command:
                    OnCommands(player);
                    break;
                case GameMessage.Watch:
                    int watched = OnlineMessages.ReadWatch(_reader);
                    // Honoured only if it read cleanly, names a positive id the match knows and
                    // MayWatch allows it; any other request clears what he watches.
                    player.Watched = !_reader.Failed && watched > 0
                                     && _match.TryGet(watched, out SimCharacter target) && MayWatch(player, target)
                        ? target : null;
                    break;
                case GameMessage.TeamPing:
                    OnTeamPing(player);
                    break;
                case GameMessage.TeamSpot:
                    OnTeamSpot(player);
                    break;
            }
        }

        private void OnReady(Player player)
        {
            // A repeated Ready does nothing, so nobody gets a second body or a second copy of the
            // world.
            if (player.Ready) return;
            // A body only while the match can still take one and has a place for it, and not
            // for someone who played a character before.
            if (player.Character == null && player.Former == null && CanStillPlay && HasPlace)
                player.Character = SpawnCharacter(player);
            // Set before the sends below; Broadcast and snapshots only ever reach ready players.
            player.Ready = true;

            // Every character there is goes to him, and his own body to everyone else who is ready.
            foreach (NetCharacter character in _characters)
            {
                // His own new body is already in _characters, so this loop sends him his own spawn
                // as well.
                WriteSpawn(character);
                Host.Send(player.Id, Channel.Reliable, _writer);
            }

            // The characters bots now play for players who left are no longer in the list above.
            foreach (NetCharacter standIn in _standIns)
            {
                WriteSpawn(standIn);
                Host.Send(player.Id, Channel.Reliable, _writer);
            }

            if (player.Character != null)
            {
                // Written once, and the same bytes go to each other ready player; a player not yet
                // ready gets it from the first loop when his own Ready comes.
                WriteSpawn(player.Character);
                foreach (Player other in _players.Values)
                    if (other != player && other.Ready) Host.Send(other.Id, Channel.Reliable, _writer);
            }
            else
            {
                // No body for him: he watches.
                Debug.Log($"[Net] {player.Name} came after the start: watching");
                // FirstToWatch gives a living mate of his former character, or 0.
                OnlineMessages.WriteSpectate(_writer, FirstToWatch(player));
                Host.Send(player.Id, Channel.Reliable, _writer);
            }
            SendWorld(player.Id);

            // A body already riding something is seated on his side too.
            SimCharacter body = player.Character?.Character;
            // SendSeat sends nothing for the bus or anything that is not a sim entity.
            if (body is { Vehicle: IRideable vehicle }) SendSeat(player.Character, vehicle);

            Debug.Log($"[Net] {player.Name} is in the match ({_characters.Count} characters)");
        }

        // ----- Bodies ----------------------------------------------------------------------

        private NetCharacter SpawnCharacter(Player player)
        {
            // The place is taken even when a bot's spot is used; it counts as held once the body
            // joins _characters at the end.
            int place = FreePlace();
            Vector3 at = WithBots ? TakeBotsPlace() : _setup.SpawnPoint(_origin, _yaw, place);
            CharacterLook look = default;
            // Without a lobby look, look stays default, HasLook is false and the body prefab is
            // chosen with null.
            bool hasLook = Lobby != null && Lobby.TryGetLook(player.Id, out look);
            // The body is the one the player chose in the lobby, if any.
            GameObject body = Object.Instantiate(_setup.Body(hasLook ? look.Body : null, player.Id),
                at, Quaternion.Euler(0f, _yaw, 0f));
            if (hasLook) OnlineMatchSetup.Dress(body, look);
            body.name = "Online " + player.Name;

            SimCharacter simCharacter = body.GetComponent<SimCharacter>();
            // Movement and health and shield limits come from the host's character, so every
            // player starts with the host's vitals.
            Vitals prototype = _local.SpawnVitals;
            simCharacter.Configure(_local.Movement, prototype.MaxHealth, prototype.MaxShield, prototype.Shield);
            simCharacter.DisplayName = player.Name;
            simCharacter.Teleport(at, _yaw);
            CharacterInventory inventory = body.GetComponent<CharacterInventory>();
            // Each body starts with the host's loadout and drops loot on elimination only in a
            // match with bots, as the host's does.
            inventory.CopyLoadout(_local.GetComponent<CharacterInventory>());
            inventory.DropsOnElimination = WithBots;

            // Quiet is a HeldCommandSource for this body, the same kind OnLeft puts in to hold a
            // dropped player's body still.
            NetworkCommandSource source = new NetworkCommandSource { Quiet = new HeldCommandSource(simCharacter) };
            simCharacter.CommandSource = source;

            // With bots the body becomes a focus of the bot director; without, it gets
            // RespawnOnElimination configured with 3.
            if (WithBots)
            {
                BotDirector.For(_match).AddFocus(simCharacter);
            }
            else
            {
                body.AddComponent<RespawnOnElimination>().Configure(simCharacter, 3f);
            }

            NetCharacter net = new NetCharacter
            {
                Character = simCharacter,
                Weapons = body.GetComponent<CharacterWeapons>(),
                Inventory = inventory,
                Owner = player.Id,
                Body = player.Id,
                LobbyId = player.Id,
                Look = look,
                HasLook = hasLook,
                Place = place,
                Source = source
            };
            WatchVehicles(net);
            _characters.Add(net);
            // Keyed by the player's token so a later rejoin can find this character.
            _byToken[player.Token] = net;
            return net;
        }

        /// <summary>The lowest place no player's character holds.</summary>
        private int FreePlace()
        {
            // Counts up from 1 and returns the first number no client's body holds; the host's is
            // ignored. Example: with places 1 and 3 taken it returns 2, with none taken 1.
            for (int place = 1; ; place++)
            {
                bool taken = false;
                foreach (NetCharacter character in _characters)
                    taken |= character.Place == place && character.Owner != NetProtocol.HostPeer;
                if (!taken) return place;
            }
        }

        private void OnLeft(int id, DisconnectReason reason)
        {
            // His traffic baseline goes whether or not he had a character.
            _reported.Remove(id);
            // A player who never got a body leaves nothing to do.
            if (!_players.Remove(id, out Player who) || who.Character == null) return;
            if (WithBots)
            {
                // A dropped connection, not a choice to leave: the character is held for his return.
                bool dropped = reason is DisconnectReason.Timeout or DisconnectReason.Lost;
                SimCharacter body = who.Character.Character;
                // Held only while the body is alive, or in an arena where down bodies are kept,
                // and only while the match is not over.
                if (dropped && (body.IsAlive || _arena != null) && !MatchOver)
                {
                    // The body waits in place for KeepSeconds, held still.
                    body.CommandSource = new HeldCommandSource(body);
                    _arena?.SetAway(body, true);
                    // Until is in realtime seconds, compared by GiveUpLateOnes every frame.
                    _held[who.Token] = new Held { Character = who.Character, Name = who.Name,
                        Until = Time.realtimeSinceStartupAsDouble + KeepSeconds };
                    Debug.Log($"[Net] Keeping {who.Name}'s character for {KeepSeconds:0} s");
                    return;
                }
                GiveUp(who.Character);
                return;
            }
            // Without bots there is nothing to hold or stand in: the body is removed, destroyed
            // and despawned on every ready client.
            _characters.Remove(who.Character);
            int entity = who.Character.Character.EntityId;
            Object.Destroy(who.Character.Character.gameObject);
            OnlineMessages.WriteDespawn(_writer, entity);
            Broadcast(Channel.Reliable);
        }

        /// <summary>Hands a character over to the match for good, whoever played it.</summary>
        private void GiveUp(NetCharacter character)
        {
            SimCharacter body = character.Character;
            // A destroyed body needs nothing done.
            if (body == null) return;
            // The director stops following it, and nothing drives it until a bot or the damage
            // below takes over.
            BotDirector.For(_match).RemoveFocus(body);
            body.CommandSource = null;
            // Once the match is over the body is simply left without input.
            if (MatchOver) return;
            // While the match still forms, a bot takes the character over; after that it is taken
            // out of the fight.
            if (CanStillPlay)
            {
                StandIn(character);
                return;
            }
            // Withdrawing from the arena may already have sent its state; otherwise it is sent here.
            int arenaBefore = _arenaSends;
            if (_arena != null && _arena.Withdraw(body) && _arenaSends == arenaBefore) SendArena();
            // Out of the fight by the only means the match has for it.
            bool wasDamaging = _match.DamageEnabled;
            _match.DamageEnabled = true;
            // At most two hits of 100000, the second only if the body is still alive after the
            // first.
            for (int i = 0; i < 2 && body.IsAlive; i++)
            {
                DamageRequest request = new DamageRequest { TargetId = body.EntityId, Amount = 100000,
                    Type = DamageType.Bullet, Zone = HitZone.Body, Point = body.Position,
                    Direction = Vector3.down };
                _match.ApplyDamage(ref request);
            }
            _match.DamageEnabled = wasDamaging;
        }

        /// <summary>
        /// Puts a bot in a player's character. The entity keeps its number and its team, so the
        /// match does not know the difference.
        /// </summary>
        private void StandIn(NetCharacter character)
        {
            _characters.Remove(character);
            // int.MinValue is the owner every scene bot has, so this character's spawn now reads
            // like a bot's.
            character.Owner = int.MinValue;
            character.Source = null;
            BotBrain brain = character.Character.gameObject.AddComponent<BotBrain>();
            // Configured with the profile taken from a bot TakeBotsPlace removed, when there was
            // one; otherwise the brain keeps its own settings.
            if (_botProfile != null) brain.Configure(_botProfile);
            _bots.Add(character);
            _standIns.Add(character);
            Debug.Log($"[Net] A bot plays {character.Character.DisplayName}'s character");
        }

        /// <summary>
        /// A player who comes back takes over his held character if it is still in the fight;
        /// otherwise the character he had is remembered as his former one, so that he may
        /// watch his team.
        /// </summary>
        private void OnBack(Player player, ulong token)
        {
            // Retaken only if the held body still exists and is alive or sits in an arena; the
            // entry leaves _held either way.
            if (_held.Remove(token, out Held held) && held.Character.Character != null
                                                   && (held.Character.Character.IsAlive || _arena != null))
            {
                NetCharacter character = held.Character;
                // A new command source with a held fallback, built as SpawnCharacter builds one.
                NetworkCommandSource source = new NetworkCommandSource
                    { Quiet = new HeldCommandSource(character.Character) };
                character.Owner = player.Id;
                character.Source = source;
                character.Character.CommandSource = source;
                _arena?.SetAway(character.Character, false);
                player.Character = character;
                // The character moves to his new token, replacing the old key.
                _byToken.Remove(token);
                _byToken[player.Token] = character;
                Debug.Log($"[Net] {player.Name} is back to its character");
                return;
            }
            // Not retaken: if his old character is known and no bot plays it, it becomes Former,
            // so OnReady gives him no new body and he watches.
            if (_byToken.TryGetValue(token, out NetCharacter standIn) && !_standIns.Contains(standIn))
            {
                player.Former = standIn.Character;
                _byToken.Remove(token);
                _byToken[player.Token] = standIn;
            }
        }

        private int FirstToWatch(Player player)
        {
            // Returns 0 when he has no former character, it had no team, there is no flow or
            // arena, or no mate of it is alive.
            IReadOnlyList<SimCharacter> combatants = _flow != null ? _flow.Combatants
                : _arena != null ? _arena.Combatants : null;
            if (player.Former == null || player.Former.TeamId == 0 || combatants == null) return 0;
            foreach (SimCharacter c in combatants)
                if (c != null && c != player.Former && c.TeamId == player.Former.TeamId && c.IsAlive)
                    return c.EntityId;
            return 0;
        }

        /// <summary>
        /// Someone with a team may watch only his mates and whoever eliminated him, until his
        /// whole team is down.
        /// </summary>
        private bool MayWatch(Player player, SimCharacter target)
        {
            // The watcher's team comes from his own body or else his former one; without a team,
            // anyone may be watched.
            SimCharacter watcher = player.Character?.Character ?? player.Former;
            if (watcher == null || watcher.TeamId == 0 || target.TeamId == watcher.TeamId) return true;
            // Whoever brought him down or finished him stays watchable even while his team lives.
            if (_eliminatedBy.TryGetValue(watcher.EntityId, out var cause)
                && (target.EntityId == cause.instigator || target.EntityId == cause.finisher)) return true;

            IReadOnlyList<SimCharacter> combatants = _flow != null ? _flow.Combatants
                : _arena != null ? _arena.Combatants : null;
            // Without a flow or arena there is no list of fighters, so watching is free.
            if (combatants == null) return true;
            foreach (SimCharacter c in combatants)
                if (c != null && c != watcher && c.TeamId == watcher.TeamId && c.IsAlive) return false;
            return true;
        }

        /// <summary>
        /// A dropped player who did not come back in time, or whose character fell meanwhile
        /// outside the arena, gives his character up.
        /// </summary>
        private void GiveUpLateOnes()
        {
            if (_held.Count == 0) return;
            double now = Time.realtimeSinceStartupAsDouble;
            List<ulong> lost = null;
            // Tokens are collected first and removed after the loop, since _held cannot change
            // while it is enumerated; a body gone, dead outside an arena, or past its time
            // qualifies.
            foreach ((ulong token, Held held) in _held)
            {
                SimCharacter body = held.Character.Character;
                if (body == null || !body.IsAlive && _arena == null || now >= held.Until) (lost ??= new List<ulong>()).Add(token);
            }
            if (lost == null) return;
            foreach (ulong token in lost)
            {
                Held held = _held[token];
                _held.Remove(token);
                // Only a body still in the fight is given up; one already gone or dead outside an
                // arena is just dropped from _held.
                if (held.Character.Character != null && (held.Character.Character.IsAlive || _arena != null))
                {
                    Debug.Log($"[Net] {held.Name} did not come back: out");
                    GiveUp(held.Character);
                }
            }
        }

        private void WriteSpawn(NetCharacter character)
        {
            // Writes but does not send; position, yaw, life and knock state are taken as they are
            // now, so a late joiner sees the body where it stands.
            SimCharacter body = character.Character;
            OnlineMessages.WriteSpawn(_writer, new SpawnInfo
            {
                NetId = body.EntityId, Owner = character.Owner, Name = body.DisplayName,
                Body = character.Body, Look = character.Look, HasLook = character.HasLook,
                Position = body.Position, Yaw = body.Current.Yaw, Alive = body.IsAlive, Knocked = body.Knocked
            });
        }

        // ----- Inputs ----------------------------------------------------------------------

        private void OnCommands(Player player)
        {
            // The header acknowledges which snapshots he received, which confirms baselines for
            // later ones; this happens even when he has no body.
            CommandHeader header = OnlineMessages.ReadCommandHeader(_reader);
            if (_reader.Failed) return;
            player.Sent.Acknowledge(header.AckedSequence, header.AckMask);

            NetworkCommandSource source = player.Character?.Source;
            // Commands from spectators are dropped, and so is a count of zero, below zero or above
            // four.
            if (source == null || header.Count <= 0 || header.Count > _received.Length) return;
            for (int i = 0; i < header.Count; i++)
                _received[i] = OnlineMessages.ReadCommand(_reader, header.NewestTick - i);
            if (_reader.Failed) return;
            // The source gets the commands with the tick the simulation runs next and the realtime
            // they arrived.
            source.Receive(header.NewestTick, _received, header.Count, _match.Clock.Tick + 1L,
                Time.realtimeSinceStartupAsDouble);
        }

        // ----- Snapshots ---------------------------------------------------------------------

        private long _lastSnapshotSlot = -1L;

        private void OnTick(long tick)
        {
            // Ticks map to snapshot slots at SnapshotRate a second, and a tick in the same slot as
            // the last sends nothing. Example: with TickRate 60, ticks 0 to 2 fall in slot 0 and
            // tick 3 in slot 1, one snapshot every three ticks.
            long slot = tick * SnapshotRate / _match.Clock.TickRate;
            if (slot == _lastSnapshotSlot) return;
            _lastSnapshotSlot = slot;

            using (SnapshotsMarker.Auto())
            {
                double now = Time.realtimeSinceStartupAsDouble;

                // Each client gets his own snapshot: what is near him every time, the rest of
                // the field now and again.
                foreach (Player player in _players.Values)
                    if (player.Ready) SendSnapshot(player, tick, now);

                // Every ten seconds of realtime, expired hurts are dropped and the load is logged.
                if (now >= _nextReport)
                {
                    _nextReport = now + 10d;
                    ForgetOldHurts();
                    Report();
                }
            }
        }
        private void SendSnapshot(Player player, long tick, double now)
        {
            NetCharacter own = player.Character;
            NetworkCommandSource source = own?.Source;
            // Adding the player's id staggers slots per client, so the every-fourth and
            // every-twentieth refreshes land on different snapshots for different clients.
            long slot = tick * SnapshotRate / _match.Clock.TickRate + player.Id;
            // _shown and _carsShown are shared and rebuilt here, so one client's packets must all
            // be written before the next client's choice.
            ChooseShown(player, own, CentreOf(player), slot);
            ChooseCars(player, slot);
            MateState? watched = WatchedState(player);

            int shown = 0;
            int shownCars = 0;
            // The first pass always runs and alone carries the owner and watched sections; later
            // passes run only while characters or cars remain, each a new packet.
            for (bool more = true; more || shown < _shown.Count || shownCars < _carsShown.Count; more = false)
            {
                // Each packet takes its own sequence, which baselines and acknowledgements refer
                // to.
                int sequence = player.Sent.Begin();
                OnlineMessages.WriteSnapshotHeader(_writer, new SnapshotHeader
                {
                    Tick = tick, Sequence = sequence,
                    CommandMargin = source?.Margin ?? 0f,
                    NewestCommand = source?.NewestTick ?? 0,
                    CommandAge = source != null ? (float)(now - source.NewestArrivedAt) : 0f,
                    HasOwner = more && own != null, HasWatched = more && watched.HasValue
                });
                if (more && own != null)
                {
                    OnlineMessages.WriteOwner(_writer, OwnerOf(own.Character));
                    own.Inventory.Inventory.Save(_ownerInventory);
                    OnlineMessages.WriteInventory(_writer, _ownerInventory);
                    OnlineMessages.WriteMate(_writer, MateOf(own.Character));
                }
                if (more && watched.HasValue) OnlineMessages.WriteMate(_writer, watched);

                // Whatever the packet cannot carry waits for the next one, from where this one
                // stopped: excess characters, and then excess cars.
                int total = shown + shownCars;
                // total is how much went out before this packet, used by the break below.
                shown = WriteCharacters(player.Sent, sequence, shown);
                // The car section follows only once every chosen character is out; a packet that
                // stops inside the characters has no car section.
                if (shown == _shown.Count) shownCars = WriteCars(shownCars);
                // Snapshots go unreliable: a lost one is replaced by the next.
                Host.Send(player.Id, Channel.Unreliable, _writer);

                // A later packet that adds nothing, because one entry alone does not fit, ends the
                // loop instead of repeating forever.
                if (!more && shown + shownCars == total) break;
            }
        }

        private int WriteCharacters(SentSnapshots sent, int sequence, int next)
        {
            // A count byte is reserved and filled in at the end; MaxInSection keeps the count
            // within a byte.
            int header = _writer.Length;
            _writer.WriteByte(0);
            int count = 0;
            for (; next < _shown.Count && count < MaxInSection; next++, count++)
            {
                int mark = _writer.Length;
                CharacterState state = StateOf(_shown[next]);
                CharacterWire current = OnlineMessages.Quantise(in state);
                // Each character is encoded against the baseline SentSnapshots holds for its id
                // and this sequence, with that baseline's age written alongside.
                sent.TryBaseline(current.NetId, sequence, out CharacterWire baseline, out int baselineAge);
                OnlineMessages.WriteCharacter(_writer, in current, baselineAge, in baseline);
                // One byte stays free for the car section's count; a character that does not fit
                // is cut off and left for the next packet, and only written ones are recorded.
                if (_writer.Length + 1 > NetConnection.MaxUnreliable) { _writer.Truncate(mark); break; }
                sent.Add(sequence, in current);
            }
            _writer.SetByte(header, (byte)count);
            return next;
        }

        private int WriteCars(int next)
        {
            int header = _writer.Length;
            _writer.WriteByte(0);
            int count = 0;
            for (; next < _carsShown.Count && count < MaxInSection; next++, count++)
            {
                int mark = _writer.Length;
                OnlineMessages.WriteCar(_writer, StateOf(_carsShown[next]));
                // A car that pushes the packet past MaxUnreliable is cut off and left for the next
                // packet.
                if (_writer.Length > NetConnection.MaxUnreliable) { _writer.Truncate(mark); break; }
            }
            // An empty car section is removed entirely, count byte included.
            if (count == 0) _writer.Truncate(header);
            else _writer.SetByte(header, (byte)count);
            return next;
        }

        private static OwnerState OwnerOf(SimCharacter character) => new OwnerState
        {
            NetId = character.EntityId, Motor = character.Motor.Capture(), Alive = character.IsAlive,
            Knocked = character.Knocked, Health = character.Vitals.Health, Shield = character.Vitals.Shield
        };

        private static CharacterState StateOf(NetCharacter character)
        {
            // A character without a weapons component or a held item reports item 0 and Common
            // rarity.
            ItemDefinition item = character.Weapons != null ? character.Weapons.HeldItem : null;
            RarityDefinition rarity = character.Weapons != null ? character.Weapons.HeldRarity : null;
            return new CharacterState
            {
                NetId = character.Character.EntityId, Snapshot = character.Character.Current,
                HeldItem = item != null ? item.Id : 0, HeldRarity = rarity != null ? rarity.Rarity : Rarity.Common
            };
        }

        // ----- The world's story, whole, on a timer -----------------------------------------

        private void Report()
        {
            Debug.Log($"[Net] World: {WorldSummary.Of()}");
            foreach (Player player in _players.Values)
            {
                NetworkCommandSource source = player.Character?.Source;
                NetConnection connection = FindConnection(player.Id);
                // Only players with a body and a live connection are logged.
                if (source != null && connection != null)
                    Debug.Log($"[Net] {player.Name}: round trip {connection.Pings.SmoothedRtt * 1000d:0} ms, " +
                              $"command margin {source.Margin:0.0} ticks, " +
                              $"commands on time {source.Applied}, missing {source.Missing}");
            }
            ReportLoad();
        }

        /// <summary>
        /// Traffic and host seconds per second over the last interval. The figures say whether
        /// a machine can afford the match: the CPU is the host's whole process.
        /// </summary>
        private void ReportLoad()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            double cpu = ProcessCpuSeconds();
            // On the first call _lastReport is -1 and seconds means nothing; first makes the
            // method return once baselines are stored.
            double seconds = now - _lastReport;
            bool first = _lastReport < 0d;
            _lastReport = now;

            long sent = 0, sentPackets = 0, received = 0, receivedPackets = 0, busiest = 0;
            int clients = 0;
            foreach (NetHost.Player player in Host.Players)
            {
                if (player.Connection == null) continue;
                // A player not seen before is measured from zero totals, so his first interval
                // counts everything since he connected.
                _reported.TryGetValue(player.Id, out var before);
                NetTraffic s = player.Connection.Sent - before.sent;
                NetTraffic r = player.Connection.Received - before.received;
                _reported[player.Id] = (player.Connection.Sent, player.Connection.Received);
                sent += s.Bytes; sentPackets += s.Packets;
                received += r.Bytes; receivedPackets += r.Packets;
                // busiest is the most bytes sent to a single client in the interval.
                busiest = Math.Max(busiest, s.Bytes);
                clients++;
            }
            // Example: 15 process CPU seconds used over 10 s shows as 150% of one core; a negative
            // cpu from ProcessCpuSeconds shows as unknown.
            double cpuUsed = cpu - _reportedCpu;
            _reportedCpu = cpu;

            // Mean frame in milliseconds, or 0 with no frames counted.
            double frame = _frames > 0 ? _frameTime / _frames * 1000d : 0d;
            double worst = _worstFrame * 1000d;
            _frames = 0;
            _frameTime = _worstFrame = 0d;

            // The first stretch is the match loading, which says nothing of the load.
            if (first || seconds <= 0d) return;
            // At least 1, so per-client figures never divide by zero. Example: 2,500,000 bytes
            // sent over 10 s to 5 clients logs 2.00 Mbps up and 48.8 KB/s a client.
            int players = Math.Max(1, clients);
            Debug.Log($"[Net] Load over {seconds:0} s, {clients} clients: up {sent * 8d / seconds / 1e6:0.00} Mbps " +
                      $"({sent / seconds / players / 1024d:0.0} KB/s a client, the busiest {busiest / seconds / 1024d:0.0}, " +
                      $"{sentPackets / seconds / players:0} packets/s a client), " +
                      $"down {received * 8d / seconds / 1e6:0.00} Mbps ({receivedPackets / seconds / players:0} packets/s a client); " +
                      $"CPU {(cpu >= 0d ? $"{100d * cpuUsed / seconds:0}% of one core" : "unknown")} " +
                      $"of {SystemInfo.processorCount}; frames {frame:0.0} ms, the worst {worst:0.0} ms");
        }

        private static double ProcessCpuSeconds()
        {
            // Total CPU seconds of the process, or -1 when the platform cannot give them.
            try { using var process = System.Diagnostics.Process.GetCurrentProcess(); return process.TotalProcessorTime.TotalSeconds; }
            catch (Exception) { return -1d; }
        }

        private NetConnection FindConnection(int id)
        {
            // Searches the host's roster; null for a player not on it or without a connection.
            foreach (NetHost.Player player in Host.Players) if (player.Id == id) return player.Connection;
            return null;
        }

        // ----- The world's events, one by one, as they happen ---------------------------

        private void OnShot(ShotEvent shot)
        {
            OnlineMessages.WriteShot(_writer, in shot);
            // A launched shot that has not hit is also measured from a point LaunchReach behind
            // its origin, against its normal; other shots use their end point.
            Vector3 near = shot.Launched && !shot.Impact ? shot.Origin - shot.Normal * LaunchReach : shot.End;
            // The shooter already drew his own bullet, when he fired.
            BroadcastExceptOwnerOf(shot.ShooterId, shot.Origin, near);
        }

        private void OnDamage(DamageEvent damage)
        {
            // Recorded before sending, so the attacker enters the target's snapshots from this
            // tick.
            RememberHurt(in damage);
            OnlineMessages.WriteDamage(_writer, in damage);
            Broadcast(Channel.Reliable);
        }

        private void OnElimination(EliminationEvent elimination)
        {
            // Kept per target for MayWatch; a later elimination of the same target overwrites it.
            _eliminatedBy[elimination.TargetId] = (elimination.InstigatorId, elimination.FinisherId);
            OnlineMessages.WriteElimination(_writer, in elimination);
            Broadcast(Channel.Reliable);
        }

        private void OnRespawned(int id)
        {
            // An id the match no longer knows is ignored.
            if (!_match.TryGet(id, out SimCharacter character)) return;
            OnlineMessages.WriteRespawn(_writer, new RespawnInfo
            {
                NetId = id, Tick = _match.Clock.Tick + 1, Position = character.Position,
                Yaw = character.transform.eulerAngles.y, Vitals = character.Vitals
            });
            Broadcast(Channel.Reliable);
        }

        private void OnExplosion(ExplosionEvent explosion)
        {
            // A non-projectile explosion passes 0 as the id to skip; both ends of the range test
            // are its position.
            OnlineMessages.WriteExplosion(_writer, in explosion);
            // A projectile's explosion is already drawn by whoever threw it: everyone else is
            // told about it. Anything else is told to everyone near.
            BroadcastExceptOwnerOf(explosion.FromProjectile ? explosion.InstigatorId : 0,
                explosion.Position, explosion.Position);
        }

        /// <summary>
        /// Reliable, to every ready player; those not ready get state later through OnReady and
        /// SendWorld.
        /// </summary>
        private void Broadcast(Channel channel)
        {
            foreach (Player player in _players.Values)
                if (player.Ready) Host.Send(player.Id, channel, _writer);
        }

        /// <summary>
        /// Skips the player whose body has characterId and anyone beyond EventRange from both ends,
        /// comparing squared distances.
        /// </summary>
        private void BroadcastExceptOwnerOf(int characterId, Vector3 from, Vector3 to)
        {
            foreach (Player player in _players.Values)
            {
                if (!player.Ready) continue;
                SimCharacter character = player.Character?.Character;
                if (character != null && character.EntityId == characterId) continue;
                // Only to those near either end of it.
                Vector3 at = CentreOf(player);
                // Example: a player 600 from from and 900 from to is still sent it, since one end
                // is within 800.
                if ((at - from).sqrMagnitude > EventRange * EventRange && (at - to).sqrMagnitude > EventRange * EventRange) continue;
                Host.Send(player.Id, Channel.Reliable, _writer);
            }
        }

        // ----- The loot on the ground --------------------------------------------------------

        private LootSystem _loot;
        private BuildSystem _building;
        private readonly Dictionary<int, WorldPickup> _pickups = new();
        private readonly List<(int id, int count)> _scenePickups = new();
        private readonly List<(int id, LootContainer)> _containers = new();

        private void TrackWorld()
        {
            _loot = LootSystem.For(_match);
            _loot.Spawned += OnPickupSpawned;
            _loot.Moved += OnPickupMoved;
            _building = BuildSystem.For(_match);
            if (_building != null)
            {
                _building.Placed += OnPiecePlaced;
                _building.Damaged += OnPieceDamaged;
                _building.Destroyed += OnPieceRemoved;
                _building.Harvested += OnHarvested;
            }

            foreach (WorldPickup pickup in FindObjectsByType<WorldPickup>())
                if (pickup.EntityId != 0 && pickup.IsAvailable)
                {
                    // Scene pickups, ids up to SceneEntityCount, are kept with their count at
                    // load, so SendWorld tells a late joiner only those that changed or went.
                    if (pickup.EntityId <= _match.SceneEntityCount) _scenePickups.Add((pickup.EntityId, pickup.Stack.Count));
                    Watch(pickup);
                }

            // Opened and discarded containers are told to everyone.
            foreach (LootContainer container in FindObjectsByType<LootContainer>())
                if (container.EntityId != 0)
                {
                    // id is copied so each lambda keeps its own container's id; Discarded tells
                    // clients the container is gone.
                    _containers.Add((container.EntityId, container));
                    int id = container.EntityId;
                    container.Opened += _ => Send(w => OnlineMessages.WriteContainerOpened(w, id));
                    container.Discarded += _ => Send(w => OnlineMessages.WriteRemoved(w, id));
                }
        }

        private void Watch(WorldPickup pickup)
        {
            int id = pickup.EntityId;
            // Registered by entity id; Taken removes it again, which SendWorld reads as removed.
            _pickups[id] = pickup;
            pickup.StackChanged += changed => Send(w => OnlineMessages.WritePickupCount(w, id, changed.Stack.Count));
            pickup.Taken += _ => { _pickups.Remove(id); Send(w => OnlineMessages.WriteRemoved(w, id)); };
        }

        private void OnPickupSpawned(WorldPickup pickup)
        {
            Watch(pickup);
            // Pickups spawned during play are watched like scene ones and announced whole.
            OnlineMessages.WritePickupSpawn(_writer, InfoOf(pickup));
            Broadcast(Channel.Reliable);
        }

        private static PickupInfo InfoOf(WorldPickup pickup) => new PickupInfo
            { NetId = pickup.EntityId, Stack = pickup.Stack, Position = pickup.Position };

        private void OnPickedUp(PickupEvent pickup)
        {
            OnlineMessages.WritePickedUp(_writer, in pickup);
            Broadcast(Channel.Reliable);
        }

        // Writes a message and sends it to everyone who is ready.
        private void Send(Action<NetWriter> write) { write(_writer); Broadcast(Channel.Reliable); }

        /// <summary>
        /// What changed in the world since the scene loaded, for a player who has just come in:
        /// removed bots, the match's state, loot, containers, building pieces and riders.
        /// </summary>
        private void SendWorld(int player)
        {
            // sent only counts messages, for the log line.
            int sent = 0;
            // Bots removed to make room for players come first, since his scene still holds them.
            foreach (int id in _removedBots)
            {
                OnlineMessages.WriteDespawn(_writer, id);
                Host.Send(player, Channel.Reliable, _writer);
                sent++;
            }
            sent += SendMatchState(player);
            // The arena's state, once it has left the waiting stage.
            if (_arena != null && _arena.Stage != ArenaStage.Waiting)
            {
                OnlineMessages.WriteArenaState(_writer, _arena.Capture());
                Host.Send(player, Channel.Reliable, _writer);
                sent++;
            }
            // A scene pickup gone since load is sent as removed, one with a changed count gets its
            // count, an unchanged one nothing. Example: loaded with 30 and now holding 12, it
            // sends 12.
            foreach ((int id, int count) in _scenePickups)
            {
                if (!_pickups.TryGetValue(id, out WorldPickup pickup)) OnlineMessages.WriteRemoved(_writer, id);
                else if (pickup.Stack.Count == count) continue;
                else OnlineMessages.WritePickupCount(_writer, id, pickup.Stack.Count);
                Host.Send(player, Channel.Reliable, _writer);
                sent++;
            }
            foreach ((int id, LootContainer container) in _containers)
            {
                // A destroyed container compares equal to null in Unity and is sent as removed; a
                // closed one sends nothing.
                if (container == null) OnlineMessages.WriteRemoved(_writer, id);
                else if (!container.IsOpen) continue;
                else OnlineMessages.WriteContainerOpened(_writer, id);
                Host.Send(player, Channel.Reliable, _writer);
                sent++;
            }
            foreach (WorldPickup pickup in _pickups.Values)
                if (pickup != null && pickup.EntityId > _match.SceneEntityCount)
                {
                    OnlineMessages.WritePickupSpawn(_writer, InfoOf(pickup));
                    Host.Send(player, Channel.Reliable, _writer);
                    sent++;
                }
            // Every piece standing: built pieces are not the scene's, so he would not know them.
            if (_building != null)
                foreach (BuildPiece piece in _building.Pieces)
                {
                    OnlineMessages.WritePiecePlaced(_writer, InfoOf(piece));
                    Host.Send(player, Channel.Reliable, _writer);
                    sent++;
                }
            // Who is riding in which car right now.
            foreach (Car car in _cars)
                for (int seat = 0; car != null && seat < car.SeatCount; seat++)
                {
                    SimCharacter rider = car.RiderAt(seat);
                    if (rider == null) continue;
                    OnlineMessages.WriteRiding(_writer, rider.EntityId, car.EntityId, seat);
                    Host.Send(player, Channel.Reliable, _writer);
                    sent++;
                }
            Debug.Log($"[Net] Sent {sent} changes of the world");
        }

        private static PieceInfo InfoOf(BuildPiece piece) => new PieceInfo
            { Slot = piece.Slot, Health = piece.Health, BuilderId = piece.BuilderId };

        /// <summary>
        /// Building changes go to every ready player as they happen, pieces named by slot.
        /// </summary>
        private void OnPiecePlaced(BuildPiece piece)
            => Send(w => OnlineMessages.WritePiecePlaced(w, InfoOf(piece)));

        private void OnPieceDamaged(BuildPiece piece, int amount, Vector3 point)
            => Send(w => OnlineMessages.WritePieceDamaged(w, piece.Slot, piece.Health, amount, point));

        private void OnPieceRemoved(BuildPiece piece, bool collapsed)
            => Send(w => OnlineMessages.WritePieceRemoved(w, piece.Slot, collapsed));

        private void OnHarvested(HarvestEvent harvest)
            => Send(w => OnlineMessages.WriteHarvested(w, in harvest));

        private void OnPickupMoved(WorldPickup pickup)
        {
            // id and position are read before the lambda, which Send runs at once.
            int id = pickup.EntityId;
            Vector3 position = pickup.Position;
            Send(w => OnlineMessages.WritePickupMoved(w, id, position));
        }

        // ----- The match as a whole -----------------------------------------------------------

        private MatchFlow _flow;
        private StormSystem _storm;
        private SupplyDropSystem _drops;
        private bool _holding;
        private double _holdUntil;
        private BotProfile _botProfile;
        private ArenaFlow _arena;
        private BotDirector _director;
        private readonly List<NetCharacter> _bots = new();
        private readonly List<int> _removedBots = new();
        private readonly List<NetCharacter> _standIns = new();

        /// <summary>Whether the scene holds a whole match, with its flow, bus and storm.</summary>
        public bool FullMatch => _flow != null;

        private bool WithBots => _flow != null || _arena != null;

        /// <summary>Whether the match is over, or no player's character is alive.</summary>
        public bool EveryPlayerOut
        {
            get
            {
                // An arena decides by its own end; without a flow, or with a finished one,
                // everyone counts as out; otherwise any living body in _characters, the host's
                // included when not Dedicated, keeps it false.
                if (_arena != null) return _arena.IsOver;
                if (!FullMatch || _flow.IsOver) return true;
                foreach (NetCharacter character in _characters)
                    if (character.Character != null && character.Character.IsAlive) return false;
                return true;
            }
        }

        /// <summary>
        /// Whether a new character may still join. Once the match is under way a character
        /// spawned then would belong to nothing.
        /// </summary>
        private bool CanStillPlay =>
            (_flow == null || _flow.Stage == MatchStage.Waiting) && (_arena == null || _arena.Stage == ArenaStage.Waiting);

        /// <summary>Whether there is a place left for another character in this match.</summary>
        private bool HasPlace => _arena == null || _characters.Count < _arena.Rules.ArenaPlaces;

        /// <summary>
        /// False when the scene has neither a flow nor an arena.
        /// </summary>
        private bool MatchOver => (_flow?.IsOver ?? false) || (_arena?.IsOver ?? false);

        private void BeginFullMatch()
        {
            // When the scene holds both, the arena wins: its own setup runs and the flow's hooks
            // below are skipped.
            _flow = FindAnyObjectByType<MatchFlow>();
            _arena = FindAnyObjectByType<ArenaFlow>();
            if (_arena != null) { BeginArena(); return; }
            if (_flow == null) return;

            // The scene's living bots, in entity order: a joining player takes the last one's place.
            foreach (BotBrain brain in FindObjectsByType<BotBrain>())
            {
                SimCharacter character = brain.Character;
                if (character != null && character.IsAlive && character.EntityId != 0)
                    _bots.Add(new NetCharacter
                    {
                        Character = character, Weapons = character.GetComponent<CharacterWeapons>(),
                        Inventory = character.GetComponent<CharacterInventory>(), Owner = int.MinValue
                    });
            }
            // Sorted by entity id so TakeBotsPlace, which takes the last, removes the
            // highest-numbered bot.
            _bots.Sort((a, b) => a.Character.EntityId.CompareTo(b.Character.EntityId));

            // While the match forms nobody has a team yet: teams are made when the flow forms them.
            if (_flow.Stage == MatchStage.Waiting)
            {
                // Team ids are cleared while waiting, host included, so OnFormingTeams starts
                // everyone from team 0.
                foreach (NetCharacter bot in _bots) bot.Character.TeamId = 0;
                _local.TeamId = 0;
            }

            _flow.Started += OnMatchStarted;
            _flow.FormingTeams += OnFormingTeams;
            _director = BotDirector.For(_match);
            _director.WaypointChanged += OnWaypointChanged;
            _director.EnemySpotted += OnEnemySpotted;
            _storm = _flow.Storm;
            if (_storm != null) _storm.PhaseStarted += OnStormPhase;
            _drops = FindAnyObjectByType<SupplyDropSystem>();
            if (_drops != null) _drops.Spawned += OnDropSpawned;

            // A forming match is paused until every client is ready, or HoldSeconds have passed.
            if (_flow.Stage == MatchStage.Waiting)
            {
                // While holding, Update lifts the pause once every player is ready or HoldSeconds
                // have passed.
                _holding = true;
                _holdUntil = Time.realtimeSinceStartupAsDouble + HoldSeconds;
                _match.Paused = true;
            }
            Debug.Log($"[Net] A whole match with {_bots.Count} bots");
        }

        /// <summary>The scene's living bots, in entity order.</summary>
        private void CollectBots()
        {
            // Collects as BeginFullMatch does: living bots with an entity id, owner int.MinValue,
            // sorted by id.
            foreach (BotBrain brain in FindObjectsByType<BotBrain>())
            {
                SimCharacter character = brain.Character;
                if (character != null && character.IsAlive && character.EntityId != 0)
                    _bots.Add(new NetCharacter
                    {
                        Character = character, Weapons = character.GetComponent<CharacterWeapons>(),
                        Inventory = character.GetComponent<CharacterInventory>(), Owner = int.MinValue
                    });
            }
            _bots.Sort((a, b) => a.Character.EntityId.CompareTo(b.Character.EntityId));
        }

        /// <summary>
        /// The Arena: bots fill the places, the lobby's teams are kept when the teams form, and
        /// its state is sent every time it changes.
        /// </summary>
        private void BeginArena()
        {
            // Hooks team forming and each state change, but no storm, drops or team marks; the
            // pause rule matches the flow's.
            CollectBots();
            _arena.FormingTeams += OnArenaTeams;
            _arena.RoundStarted += OnArenaChanged;
            _arena.RoundEnded += OnArenaChanged;
            _arena.Ended += OnArenaChanged;
            _arena.FighterDown += OnFighterDown;
            _director = BotDirector.For(_match);
            if (_arena.Stage == ArenaStage.Waiting)
            {
                _holding = true;
                _holdUntil = Time.realtimeSinceStartupAsDouble + HoldSeconds;
                _match.Paused = true;
            }
            Debug.Log($"[Net] The Arena ({_arena.Rules}) with {_bots.Count} bots");
        }

        private void OnArenaTeams(IReadOnlyList<SimCharacter> combatants)
        {
            // The party's choices win over the draw.
            foreach (var (lobbyId, team) in _lobbyTeams)
            {
                SimCharacter body = CharacterOfLobbyId(lobbyId);
                if (body != null) body.TeamId = team;
            }
            // Then the teams the lobby holds now.
            if (Lobby == null) return;
            // Then the lobby's current members by connected player id; these run second and win
            // where both set a team, and only teams 1 and 2 count.
            foreach (MatchLobby.Member member in Lobby.Members)
            {
                SimCharacter body = CharacterOf(member.Id);
                if (body != null && member.Team is 1 or 2) body.TeamId = member.Team;
            }
        }

        private void OnArenaChanged(int _)
        {
            SendArena();
        }

        private void OnFighterDown(SimCharacter fallen, SimCharacter by)
        {
            // The count of fighters left has changed.
            SendArena();
        }

        /// <summary>
        /// Counts arena state broadcasts; GiveUp compares it across Withdraw.
        /// </summary>
        private int _arenaSends;

        private void SendArena()
        {
            _arenaSends++;
            OnlineMessages.WriteArenaState(_writer, _arena.Capture());
            Broadcast(Channel.Reliable);
        }

        // ----- Holding and releasing -----------------------------------------------------

        private void Update()
        {
            // Frame figures are gathered in unscaled time for ReportLoad.
            _frames++;
            _frameTime += Time.unscaledDeltaTime;
            _worstFrame = Math.Max(_worstFrame, Time.unscaledDeltaTime);
            // Runs every frame, holding or not.
            GiveUpLateOnes();
            if (!_holding) return;

            // Held until every client is ready, or the time is up.
            bool everyone = true;
            // With no players at all, everyone stays true and the match starts at once.
            foreach (Player player in _players.Values) everyone &= player.Ready;
            if (!everyone && Time.realtimeSinceStartupAsDouble < _holdUntil) return;

            // The pause is lifted once; _holding never turns true again.
            _holding = false;
            _match.Paused = false;
            Debug.Log(everyone ? "[Net] Everyone is in: the match starts" : "[Net] Starting without those still loading");
        }

        /// <summary>A bot's place goes to the player who joins: he stands on it instead.</summary>
        private Vector3 TakeBotsPlace()
        {
            // With no bots left, a free spawn point is used instead.
            if (_bots.Count == 0) return _setup.SpawnPoint(_origin, _yaw, FreePlace());
            NetCharacter bot = _bots[_bots.Count - 1];
            _bots.RemoveAt(_bots.Count - 1);
            _standIns.Remove(bot);
            Vector3 at = bot.Character.Position;
            int id = bot.Character.EntityId;
            _removedBots.Add(id);
            if (bot.Character.TryGetComponent<BotBrain>(out BotBrain brain) && _botProfile == null)
                _botProfile = brain.Profile;
            // Off at once: the object is only destroyed at the end of the frame.
            bot.Character.gameObject.SetActive(false);
            Object.Destroy(bot.Character.gameObject);
            // Ready clients are told at once; late joiners get it from _removedBots in SendWorld.
            OnlineMessages.WriteDespawn(_writer, id);
            Broadcast(Channel.Reliable);
            return at;
        }

        /// <summary>
        /// Where a client's view is centred: whom he is watching, his own body, or failing those
        /// the host's body or any living fighter.
        /// </summary>
        private Vector3 CentreOf(Player player)
        {
            // Watched reads null while the player's body lives, so a living player is centred on
            // his own body.
            if (player.Watched != null && player.Watched.isActiveAndEnabled) return player.Watched.Position;
            if (player.Character?.Character != null) return player.Character.Character.Position;
            if (_local != null && _local.isActiveAndEnabled) return _local.Position;
            IReadOnlyList<SimCharacter> living = _flow != null ? _flow.Combatants
                : _arena != null ? _arena.Combatants : null;
            if (living != null)
                foreach (SimCharacter character in living) if (character != null && character.IsAlive) return character.Position;
            // Vector3.zero only when there is no host body at all.
            return _local != null ? _local.Position : Vector3.zero;
        }

        // The characters chosen for the current client's snapshot.
        private readonly List<NetCharacter> _shown = new();
        // Until which tick a target keeps whoever hurt him in view.
        private readonly Dictionary<(int target, int attacker), long> _hurtUntil = new();
        /// <summary>
        /// Scratch list of expired hurt keys, reused so ForgetOldHurts never removes while
        /// enumerating.
        /// </summary>
        private readonly List<(int target, int attacker)> _hurtOver = new();

        /// <summary>Chooses which characters go into one client's snapshot.</summary>
        private void ChooseShown(Player player, NetCharacter own, Vector3 at, long slot)
        {
            // _shown is shared and rebuilt for each client.
            _shown.Clear();
            // Whom the client is centred on: the one he is watching, or his own body.
            SimCharacter watched = player.Watched != null && player.Watched.isActiveAndEnabled
                ? player.Watched : null;
            SimCharacter centre = watched != null ? watched : own != null ? own.Character : null;
            Consider(_characters, own, watched, centre, at, slot);
            Consider(_bots, own, watched, centre, at, slot);
        }

        private void Consider(List<NetCharacter> characters, NetCharacter own, SimCharacter watched,
            SimCharacter centre, Vector3 at, long slot)
        {
            foreach (NetCharacter character in characters)
            {
                SimCharacter body = character.Character;
                if (character == own || body == null) continue;
                // Example at slot 8: one 100 away is shown, one 300 away too as 8 is a multiple of
                // 4, and one 700 away only if watched, a mate of the centre, or someone who hurt
                // the centre lately.
                float squared = (body.Position - at).sqrMagnitude;
                if (squared <= NearRange * NearRange) _shown.Add(character);
                else if (squared <= MidRange * MidRange && slot % 4 == 0) _shown.Add(character);
                else if (slot % 20 == 0 || body == watched) _shown.Add(character);
                else if (centre != null && (centre.TeamId != 0 && body.TeamId == centre.TeamId || HurtLately(centre, body))) _shown.Add(character);
            }
        }

        /// <summary>Remembers who hurt whom, for AttackerSeconds.</summary>
        private void RememberHurt(in DamageEvent damage)
        {
            // No instigator, or harm to oneself, is not remembered.
            if (damage.InstigatorId == 0 || damage.InstigatorId == damage.TargetId) return;
            // Expiry in ticks, renewed by each new hit. Example: at tick 1000 with TickRate 60 it
            // lasts until tick 1300.
            _hurtUntil[(damage.TargetId, damage.InstigatorId)] =
                _match.Clock.Tick + Mathf.RoundToInt(AttackerSeconds * _match.Clock.TickRate);
        }

        /// <summary>
        /// Keyed target first: whoever hurt the centre stays in view, not whom the centre hurt.
        /// </summary>
        private bool HurtLately(SimCharacter target, SimCharacter attacker)
            => _hurtUntil.Count > 0 && _hurtUntil.TryGetValue((target.EntityId, attacker.EntityId), out long until) && until >= _match.Clock.Tick;

        /// <summary>Forgets the hurts whose time is over.</summary>
        private void ForgetOldHurts()
        {
            // Runs every ten seconds from OnTick; HurtLately checks the tick itself, so expired
            // entries kept until then change nothing.
            _hurtOver.Clear();
            foreach (var pair in _hurtUntil) if (pair.Value < _match.Clock.Tick) _hurtOver.Add(pair.Key);
            foreach (var pair in _hurtOver) _hurtUntil.Remove(pair);
        }


        // ----- Teams ------------------------------------------------------------------------

        /// <summary>A connected player's body; 0 is the host.</summary>
        private SimCharacter CharacterOf(int playerId)
        {
            // HostPeer gives the host's body even when Dedicated switched it off; an unknown or
            // bodiless player gives null.
            if (playerId == NetProtocol.HostPeer) return _local;
            return _players.TryGetValue(playerId, out Player player) ? player.Character?.Character : null;
        }

        /// <summary>The body made for a lobby member, whoever drives it now.</summary>
        private SimCharacter CharacterOfLobbyId(int lobbyId)
        {
            // Searches only player bodies, so a character a bot now plays is not found.
            foreach (NetCharacter character in _characters) if (character.LobbyId == lobbyId) return character.Character;
            return null;
        }

        /// <summary>
        /// Teams of two: the pairs the lobby made first, then each player still alone together
        /// with a bot.
        /// </summary>
        private void OnFormingTeams(IReadOnlyList<SimCharacter> combatants)
        {
            // Alive, still on team 0 and among the forming combatants; a body paired earlier in
            // this method fails it, so nobody joins two teams.
            bool Playing(SimCharacter character)
            {
                if (character == null || !character.IsAlive || character.TeamId != 0) return false;
                foreach (SimCharacter combatant in combatants)
                    if (combatant == character) return true;
                return false;
            }
            // With teams of one, everyone stays on team 0.
            if (_flow.TeamSize < 2) return;

            // New team ids start above the highest already given. Example: combatants on teams 0,
            // 0 and 3 start at 4.
            int next = 1;
            foreach (SimCharacter character in combatants) next = Mathf.Max(next, character.TeamId + 1);
            // The pairs stored at Begin go first by lobby id, then the lobby's current pairs by
            // player id.
            foreach ((int a, int b) in _lobbyPairs)
            {
                SimCharacter first = CharacterOfLobbyId(a), second = CharacterOfLobbyId(b);
                if (Playing(first) && Playing(second)) first.TeamId = second.TeamId = next++;
            }
            if (Lobby != null)
                foreach ((int a, int b) in Lobby.Pairs())
                {
                    SimCharacter first = CharacterOf(a), second = CharacterOf(b);
                    if (Playing(first) && Playing(second)) first.TeamId = second.TeamId = next++;
                }

            // The host and every player still without a mate get a bot.
            List<SimCharacter> loose = new List<SimCharacter> { _local };
            // The host comes first, then each player; each takes the first unpaired living bot in
            // entity order, and with none left stays alone on team 0.
            foreach (NetCharacter character in _characters)
                if (character.Character != _local) loose.Add(character.Character);
            foreach (var character in loose)
                if (Playing(character))
                    foreach (NetCharacter bot in _bots)
                        if (Playing(bot.Character))
                        {
                            (character.TeamId, bot.Character.TeamId) = (next, next);
                            next++;
                            break;
                        }
        }

        /// <summary>The teams the match formed, for the clients to repeat.</summary>
        private List<(int, int)> Teams()
        {
            var teams = new List<(int, int)>();
            // Empty in solo play or without a flow.
            if (_flow == null || _flow.TeamSize < 2) return teams;
            foreach (SimCharacter c in _flow.Combatants)
                if (c != null && c.TeamId != 0) teams.Add((c.EntityId, c.TeamId));
            return teams;
        }

        /// <summary>The state of a character's first teammate, for his own snapshot.</summary>
        private MateState? MateOf(SimCharacter character)
        {
            // Only a flow match reports a mate, the first teammate in combatant order, alive or
            // not.
            if (character == null || character.TeamId == 0 || _flow == null) return null;
            foreach (SimCharacter candidate in _flow.Combatants)
            {
                if (candidate == null || candidate == character || candidate.TeamId != character.TeamId) continue;
                Vitals v = candidate.Vitals;
                CharacterInteraction interaction = candidate.GetComponent<CharacterInteraction>();
                // Revive progress is sent only when that mate is reviving this very character;
                // otherwise 0.
                float progress = interaction != null && interaction.Target == character ? interaction.HoldProgress : 0f;
                return new MateState { NetId = candidate.EntityId, Health = v.Health, Shield = v.Shield,
                    Knocked = candidate.Knocked, Alive = candidate.IsAlive, ReviveProgress = progress };
            }
            return null;
        }

        /// <summary>The state of whom the player watches, while that one is alive.</summary>
        private static MateState? WatchedState(Player player)
        {
            SimCharacter watched = player.Watched;
            // Null while the watched body is switched off or dead, so what is returned always has
            // Alive true.
            if (watched == null || !watched.isActiveAndEnabled || !watched.IsAlive) return null;
            Vitals v = watched.Vitals;
            return new MateState { NetId = watched.EntityId, Health = v.Health, Shield = v.Shield,
                Knocked = watched.Knocked, Alive = true };
        }

        private void OnKnocked(KnockEvent knock)
        {
            // Knocks and revives go to every ready player reliably.
            OnlineMessages.WriteKnock(_writer, in knock);
            Broadcast(Channel.Reliable);
        }

        private void OnRevived(ReviveEvent revive)
        {
            OnlineMessages.WriteRevive(_writer, in revive);
            Broadcast(Channel.Reliable);
        }

        // ----- The marks -------------------------------------------------------------------

        /// <summary>A client's team ping: set for his team and told to his mates.</summary>
        private void OnTeamPing(Player player)
        {
            var (_, point) = OnlineMessages.ReadTeamPingOrCleared(_reader);
            SimCharacter pinger = player.Character?.Character;
            // Ignored from unreadable messages, spectators and bodies on team 0; a null point
            // clears the mark.
            if (_reader.Failed || pinger == null || pinger.TeamId == 0) return;
            // Passed as remote, so OnWaypointChanged does not relay it a second time.
            _director?.SetWaypoint(pinger.TeamId, point, true);
            SendPingToMate(pinger, point);
        }

        private void OnWaypointChanged(int team, Vector3? point, bool remote)
        {
            // Relays only the host's own marks: changes made locally for the host's team.
            if (remote || _local == null || _local.TeamId == 0 || team != _local.TeamId) return;
            SendPingToMate(_local, point);
        }

        private void OnTeamSpot(Player player)
        {
            // Only the enemy's id from the message is used; the spotter is known from the
            // connection.
            int enemy = OnlineMessages.ReadTeamSpot(_reader).Item2;
            SimCharacter spotter = player.Character?.Character;
            if (_reader.Failed || spotter == null || spotter.TeamId == 0
                || !_match.TryGet(enemy, out SimCharacter character)) return;
            // Passed as remote, so OnEnemySpotted does not relay it again.
            _director?.Spot(spotter.TeamId, character, true);
            SendSpotToMate(spotter, character);
        }

        private void OnEnemySpotted(int team, SimCharacter enemy, bool remote)
        {
            if (remote || _local == null || _local.TeamId == 0 || team != _local.TeamId) return;
            SendSpotToMate(_local, enemy);
        }

        private void SendSpotToMate(SimCharacter spotter, SimCharacter enemy)
        {
            foreach (Player player in _players.Values)
            {
                SimCharacter body = player.Character?.Character;
                // Each ready mate of the spotter with a body gets the spot; the spotter himself
                // and other teams do not.
                if (body == null || body == spotter || body.TeamId != spotter.TeamId || !player.Ready) continue;
                OnlineMessages.WriteTeamSpot(_writer, spotter.EntityId, enemy.EntityId);
                Host.Send(player.Id, Channel.Reliable, _writer);
            }
        }

        private void SendPingToMate(SimCharacter pinger, Vector3? point)
        {
            foreach (Player player in _players.Values)
            {
                SimCharacter body = player.Character?.Character;
                if (body == null || body == pinger || body.TeamId != pinger.TeamId || !player.Ready) continue;
                // A null point sends the cleared message instead.
                if (point != null) OnlineMessages.WriteTeamPing(_writer, pinger.EntityId, point.Value);
                else OnlineMessages.WriteTeamPingCleared(_writer, pinger.EntityId);
                Host.Send(player.Id, Channel.Reliable, _writer);
            }
        }

        // ----- The match begins ------------------------------------------------------------

        private void OnMatchStarted()
        {
            // Carries the start tick, the bus's launch and the teams formed, so clients repeat the
            // same teams.
            OnlineMessages.WriteMatchStarted(_writer, StartTick, _flow.Bus.LaunchAngle, _flow.Bus.LaunchSide, Teams());
            Broadcast(Channel.Reliable);
            Debug.Log($"[Net] The bus set off at tick {StartTick}");
        }

        /// <summary>
        /// The start time in ticks, rounded. Example: StartTime 12.5 s with TickDelta 1/60 gives
        /// 750.
        /// </summary>
        private long StartTick => (long)Math.Round(_flow.StartTime / _match.Clock.TickDelta);

        private void OnStormPhase(int phase)
        {
            // Sends the storm's current phase, whatever number the event passed.
            Send(w => OnlineMessages.WriteStormPhase(w, _storm.CurrentPhase));
        }

        private void OnDropSpawned(SupplyDrop drop)
        {
            LootContainer container = drop.GetComponent<LootContainer>();
            // A drop without a LootContainer is not told.
            if (container == null) return;
            int id = container.EntityId;
            // Recorded so SendWorld reports it to late joiners once opened.
            _containers.Add((id, container));
            container.Opened += _ => Send(w => OnlineMessages.WriteContainerOpened(w, id));
            Vector3 position = drop.transform.position;
            float yaw = drop.transform.eulerAngles.y;
            Send(w => OnlineMessages.WriteDropSpawned(w, id, position, yaw));
        }

        /// <summary>Which characters are down, for someone who comes in while the match runs.</summary>
        private void SendDowns(int player)
        {
            // Down player bodies and bots go together in one message.
            List<int> downed = new();
            foreach (NetCharacter character in _characters)
                if (character.Character != null && !character.Character.IsAlive) downed.Add(character.Character.EntityId);
            foreach (NetCharacter bot in _bots)
                if (bot.Character != null && !bot.Character.IsAlive) downed.Add(bot.Character.EntityId);
            OnlineMessages.WriteDowns(_writer, downed);
            Host.Send(player, Channel.Reliable, _writer);
        }

        /// <summary>
        /// Where the match is, for someone who comes in while it runs: who is down, and in a
        /// whole match its start, the storm's phase and the supply drops. Nothing while the
        /// match is still forming.
        /// </summary>
        /// <returns>How many messages were sent.</returns>
        private int SendMatchState(int player)
        {
            // In an arena only the downs go, as one message; the arena's own state goes from
            // SendWorld.
            if (_arena != null) { SendDowns(player); return 1; }
            // Nothing without a full match or while it still forms.
            if (!FullMatch || _flow.Stage == MatchStage.Waiting) return 0;
            int sent = 0;
            SendDowns(player);
            sent++;
            OnlineMessages.WriteMatchStarted(_writer, StartTick, _flow.Bus.LaunchAngle, _flow.Bus.LaunchSide, Teams());
            Host.Send(player, Channel.Reliable, _writer); sent++;
            // The storm phase goes only once the storm is active and past phase 0.
            if (_storm != null && _storm.Active && _storm.Phase > 0)
            {
                OnlineMessages.WriteStormPhase(_writer, _storm.CurrentPhase);
                Host.Send(player, Channel.Reliable, _writer); sent++;
            }
            // Every supply drop there is.
            foreach (SupplyDrop drop in FindObjectsByType<SupplyDrop>())
            {
                // A drop without a LootContainer is skipped.
                LootContainer container = drop.GetComponent<LootContainer>();
                if (container == null) continue;
                OnlineMessages.WriteDropSpawned(_writer, container.EntityId, drop.transform.position,
                    drop.transform.eulerAngles.y);
                Host.Send(player, Channel.Reliable, _writer); sent++;
            }
            return sent;
        }
        private void WatchVehicles(NetCharacter net)
        {
            // onBus lives in the closures, one per body, so leaving knows whether the body left
            // the bus.
            SimCharacter body = net.Character;
            bool onBus = false;
            body.BoardedVehicle += (_, vehicle) =>
            {
                onBus = vehicle is FlyingBus;
                if (!onBus) SendSeat(net, vehicle);
            };
            // Leaving the bus is not told; leaving anything else is.
            body.LeftVehicle += _ =>
            {
                if (onBus) { onBus = false; return; }
                OnlineMessages.WriteVehicleSeat(_writer, new VehicleSeatInfo
                    { Tick = _match.Clock.Tick + 1 });
                // The leave message sets only the next tick, leaving VehicleId at its default, and
                // goes to the body's owner.
                Host.Send(net.Owner, Channel.Reliable, _writer);
            };
        }

        /// <summary>Tells a client which vehicle his character rides, and where on it.</summary>
        private void SendSeat(NetCharacter net, IRideable vehicle)
        {
            SimCharacter body = net.Character;
            // The bus and anything without an entity id are not sent.
            if (vehicle is FlyingBus || vehicle is not ISimEntity entity)
                return;

            var seat = new VehicleSeatInfo
            {
                VehicleId = entity.EntityId,
                Tick = _match.Clock.Tick + 1
            };
            switch (vehicle)
            {
                // Seat is the seat index for cars and chairlift chairs; for a zipline it is the
                // direction with Along as the position, both left at their defaults when no ride
                // is found.
                case Car car: seat.Seat = car.SeatOf(body); break;
                case ChairliftChair chair: seat.Seat = chair.SeatOf(body); break;
                case Zipline zip:
                    if (zip.TryGetRide(body, out float along, out int direction)) { seat.Seat = direction; seat.Along = along; }
                    break;
            }
            OnlineMessages.WriteVehicleSeat(_writer, in seat);
            // Only the body's owner is told.
            Host.Send(net.Owner, Channel.Reliable, _writer);
        }

        // ----- The cars ----------------------------------------------------------------------

        private readonly List<Car> _cars = new();
        private readonly List<Car> _carsShown = new();
        /// <summary>
        /// Cars within this distance of a client's centre go in every snapshot, or every twentieth
        /// slot while resting.
        /// </summary>
        private const float CarRange = 400f;
        /// <summary>
        /// How many far cars each snapshot carries.
        /// </summary>
        private const int FarCarsPerSnapshot = 2;

        private void ChooseCars(Player player, long slot)
        {
            _carsShown.Clear();
            Vector3 at = CentreOf(player);
            foreach (Car car in _cars)
            {
                if (car == null) continue;
                if ((car.transform.position - at).sqrMagnitude > CarRange * CarRange) continue;
                // A resting car is sent once every twenty snapshots.
                if (!car.Resting || slot % 20 == 0) _carsShown.Add(car);
            }
            // Far cars come round robin, two a snapshot.
            for (int i = 0; i < FarCarsPerSnapshot && _cars.Count > 0; i++)
            {
                // Round robin by slot. Example: five cars at slot 7 give indexes 14 % 5 = 4 and 15
                // % 5 = 0; a near or destroyed car there is skipped, not replaced.
                Car car = _cars[(int)((slot * FarCarsPerSnapshot + i) % _cars.Count)];
                if (car == null) continue;
                if ((car.transform.position - at).sqrMagnitude <= CarRange * CarRange) continue;
                if (!_carsShown.Contains(car)) _carsShown.Add(car);
            }
        }

        private static CarState StateOf(Car car)
        {
            // FuelShare is fuel over capacity, so 30 of 120 gives 0.25, and 0 without settings or
            // capacity; velocity goes flat, as VerticalSpeed is sent on its own.
            Car.Pose pose = car.Current;
            return new CarState
            {
                NetId = car.EntityId, Position = pose.Position, Rotation = pose.Rotation, Speed = pose.Speed,
                Steer = pose.Steer, Throttle = car.Throttle, Health = car.Health,
                FuelShare = car.Settings != null && car.Settings.Fuel > 0f ? car.Fuel / car.Settings.Fuel : 0f,
                Grounded = car.Grounded, Drowned = car.Drowned, VerticalSpeed = car.VerticalSpeed,
                FlatVelocity = new Vector3(car.Velocity.x, 0f, car.Velocity.z)
            };
        }

        // ----- Bookkeeping -------------------------------------------------------------------

        private sealed class Player
        {
            /// <summary>
            /// Peer id from the host, also used as owner, body and lobby id of the body
            /// SpawnCharacter makes for him.
            /// </summary>
            public int Id;
            public string Name;
            /// <summary>
            /// Set by his first Ready and never cleared.
            /// </summary>
            public bool Ready;
            /// <summary>
            /// His current character; null while he only watches.
            /// </summary>
            public NetCharacter Character;
            /// <summary>
            /// Reconnect token, the key in _byToken and _held.
            /// </summary>
            public ulong Token;
            // His character from before he rejoined, when it is no longer his to play.
            public SimCharacter Former;
            /// <summary>
            /// Snapshot sequences sent to him and their states, which his acknowledgements turn
            /// into baselines.
            /// </summary>
            public readonly SentSnapshots Sent = new SentSnapshots();
            private SimCharacter _watched;

            /// <summary>Whom he watches: nobody while his own character is alive.</summary>
            public SimCharacter Watched
            {
                get
                {
                    // Returns the stored target only while he has no body or his body is dead.
                    SimCharacter own = Character?.Character;
                    return own is null || !own.IsAlive ? _watched : null;
                }
                set => _watched = value;
            }
        }

        private sealed class Held
        {
            /// <summary>
            /// The character kept, the name for the log, and the realtime until which it waits.
            /// </summary>
            public NetCharacter Character;
            public string Name;
            public double Until;
        }

        private sealed class NetCharacter
        {
            public SimCharacter Character;
            public CharacterWeapons Weapons;
            public CharacterInventory Inventory;
            public int Owner;
            /// <summary>
            /// Sent to clients to choose the body; set at spawn and never changed.
            /// </summary>
            public int Body;
            /// <summary>
            /// The lobby member it was made for, kept after someone else plays it.
            /// </summary>
            public int LobbyId;
            public CharacterLook Look;
            public bool HasLook;
            /// <summary>
            /// Spawn place; 0 for the host and bots.
            /// </summary>
            public int Place;
            /// <summary>
            /// The network source while a player drives it; null once a bot does.
            /// </summary>
            public NetworkCommandSource Source;
        }
    }
}
