/*
 * Tests online play two ways. The Peers fixture builds the host program and the signalling server
 * with dotnet build, starts the server on a free loopback port, and hands out Peer processes whose
 * mixed output is gathered line by line and searched by regex. The other tests host a match inside
 * this process on a LoopbackNetwork, where Loopback pumps the host, each client and the player
 * loop in a fixed order every frame. RealTime drives the in-process game by the wall clock, so its
 * menus can talk to outside processes as they run. Dispose clears the session statics after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Squall.Characters;
using Squall.Input;
using Squall.Net;
using Squall.Online;
using Squall.Simulation;
using Squall.UI;
using Squall.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Squall.Tests
{
    /// <summary>Online play: two programs on the signalling server where two peers are needed, a loopback network where one process is enough.</summary>
    public class OnlineTests : IClassFixture<OnlineTests.Peers>, IDisposable
    {
        /// <summary>
        /// xUnit creates this fixture for the class and hands the same instance to every test in
        /// it.
        /// </summary>
        private readonly Peers _peers;

        public OnlineTests(Peers peers) => _peers = peers;

        /// <summary>What a session leaves in the game's statics is not carried to the next test.</summary>
        public void Dispose()
        {
            // Both are statics, so a value one test sets would otherwise still be in force for the
            // next test.
            NetSession.JoinThrough = null;
            MatchSimulation.Prescribed = null;
        }

        /// <summary>The built host and the signalling server, shared by the online tests.</summary>
        public sealed class Peers : IDisposable
        {
            public readonly string HostDll;
            public readonly string Url;
            private readonly Peer _server;

            public Peers()
            {
                // The host builds on a pool thread while the server builds here; Result waits for
                // it and surfaces a failed build as an AggregateException.
                Task<string> host = Task.Run(() => Build("host/Host.csproj", "Host"));
                string server = Build("stubs/SignalServer/SignalServer.csproj", "SignalServer");
                HostDll = host.Result;
                // Listening on port 0 makes the OS choose a free port. The listener is stopped at
                // once, and only the number is kept and given to the server.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                // The server gets no prefs file, and the port is its only argument.
                _server = Peer.Start(server, null, port.ToString());
                // Waits up to 20 s for the server to report it is listening, so no test connects
                // before it can accept.
                _server.WaitFor("listening on", 20);
                Url = $"ws://127.0.0.1:{port}/signal";
            }

            /// <summary>Builds a program beside the tests (in their artifacts folder when they have one) and returns its dll.</summary>
            private static string Build(string project, string name, [CallerFilePath] string source = "")
            {
                // BaseDirectory ends in a separator. Trimming it makes GetDirectoryName return the
                // parent folder: for A/bin/Squall.Tests/debug/ the parent is A/bin/Squall.Tests,
                // which matches the check below, and three levels up is A.
                string tests = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string artifacts = Path.GetFullPath(Path.Combine(tests, "..", "..", ".."));
                // The project path comes from this source file's compile-time location, two
                // folders above its folder. The programs build in the tests' own configuration,
                // read from their assembly attribute. -nodeReuse:false leaves no MSBuild node
                // running after the build.
                var args = new List<string> { "build", Path.Combine(Path.GetDirectoryName(source), "..", "..", project), "-nodeReuse:false", "-v:m",
                    "-c", typeof(Peers).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration };
                // Only when the tests sit in an artifacts layout (…/bin/Squall.Tests/<config>) do
                // the programs build into the same artifacts root.
                if (Path.GetFileName(Path.GetDirectoryName(tests)) == "Squall.Tests") args.AddRange(new[] { "--artifacts-path", artifacts });
                using var build = Process.Start(new ProcessStartInfo("dotnet", args) { RedirectStandardOutput = true, RedirectStandardError = true });
                // The whole log is read before waiting, because the match and the error message
                // both need it.
                string log = build.StandardOutput.ReadToEnd() + build.StandardError.ReadToEnd();
                build.WaitForExit();
                // Minimal verbosity still prints "Name -> path.dll" for each built project, and
                // the group captures that path.
                Match built = Regex.Match(log, $@"{name} -> (.+\.dll)");
                // A non-zero exit or a missing output line fails the fixture with the full build
                // log.
                return build.ExitCode == 0 && built.Success ? built.Groups[1].Value.Trim() : throw new InvalidOperationException($"Building {project} failed:\n{log}");
            }

            /// <summary>A game program on the server: <paramref name="name"/> is its player name.</summary>
            internal Peer Game(string name, string prefs, params string[] args) =>
                Peer.Start(HostDll, $"{{\"Net.Name\":\"s{name}\"{prefs}}}", args.Concat(new[] { "-until-input-ends", "-net-server", Url }).ToArray());

            /// <summary>
            /// Only the server belongs to the fixture; each game Peer is disposed by the test that
            /// started it.
            /// </summary>
            public void Dispose() => _server.Dispose();
        }

        /// <summary>A program the test started, its output read as it comes.</summary>
        internal sealed class Peer : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();
            /// <summary>
            /// Path of the temporary prefs file to delete on Dispose, or null when no prefs were
            /// given.
            /// </summary>
            private readonly string _prefs;

            private Peer(Process process, string prefs)
            {
                _process = process;
                _prefs = prefs;
            }

            public static Peer Start(string dll, string prefs, params string[] args)
            {
                // Runs "dotnet <dll> args…". Standard input is redirected so that End can close
                // it.
                var start = new ProcessStartInfo("dotnet", new[] { dll }.Concat(args))
                    { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
                string file = null;
                if (prefs != null)
                {
                    // The process id and a GUID make each prefs file unique across peers and
                    // concurrent test runs.
                    file = Path.Combine(Path.GetTempPath(), $"squall-{Environment.ProcessId}-{Guid.NewGuid():N}.prefs");
                    File.WriteAllText(file, prefs);
                    // The child reads the prefs path from SQUALL_PREFS rather than from its
                    // arguments.
                    start.Environment["SQUALL_PREFS"] = file;
                }
                var peer = new Peer(new Process { StartInfo = start }, file);
                // Handlers are attached before Start and reading begins after it, so no early line
                // is missed. Both streams feed the same buffer in arrival order.
                peer._process.OutputDataReceived += (_, e) => peer.Add(e.Data);
                peer._process.ErrorDataReceived += (_, e) => peer.Add(e.Data);
                peer._process.Start();
                peer._process.BeginOutputReadLine();
                peer._process.BeginErrorReadLine();
                return peer;
            }

            private void Add(string line)
            {
                // A null line marks the end of a redirected stream and is not stored.
                if (line == null) return;
                // The data events arrive on pool threads, so both appending and reading Output
                // take this lock.
                lock (_output) _output.AppendLine(line);
            }

            public string Output { get { lock (_output) return _output.ToString(); } }

            /// <summary>The first match of <paramref name="pattern"/> in the output, waiting for it up to <paramref name="seconds"/>.</summary>
            public Match WaitFor(string pattern, double seconds, Action frame = null)
            {
                // Polls by re-matching the whole output each round, so a line printed before the
                // call still counts.
                var clock = Stopwatch.StartNew();
                while (true)
                {
                    Match found = Regex.Match(Output, pattern);
                    if (found.Success) return found;
                    // Without a frame callback, an exited process also ends the wait early. With a
                    // callback, only the clock ends it.
                    if (clock.Elapsed.TotalSeconds > seconds || (_process.HasExited && frame == null))
                        throw new TimeoutException($"No \"{pattern}\" in:\n{Output}");
                    // The callback lets the test's own player loop keep running while it waits.
                    // For example, Frame runs about 0.02 s of frames, so an in-process client
                    // keeps talking to this peer.
                    if (frame != null) frame(); else Thread.Sleep(20);
                }
            }

            /// <summary>Ends the run through its input and returns the screen it printed.</summary>
            public string End()
            {
                // Closing standard input is how a program started with -until-input-ends is told
                // to finish.
                _process.StandardInput.Close();
                // The timed wait can return before the async output events are done. The untimed
                // call after it waits for them, so Output is complete.
                if (!_process.WaitForExit(15000)) throw new TimeoutException("Did not end:\n" + Output);
                _process.WaitForExit();
                string output = Output;
                int screen = output.IndexOf("---- screen ----", StringComparison.Ordinal);
                // Returns everything from the marker to the end, marker included.
                return screen >= 0 ? output.Substring(screen) : throw new InvalidOperationException("No screen in:\n" + output);
            }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree that dotnet started, not only the dotnet
                // process.
                if (!_process.HasExited) _process.Kill(true);
                _process.Dispose();
                if (_prefs != null) File.Delete(_prefs);
            }
        }

        /// <summary>Runs frames at the wall clock's pace until <paramref name="done"/> holds; false if the seconds ran out.</summary>
        private static bool RealTime(Func<bool> done, double seconds)
        {
            // Each frame's delta is the wall time since the last frame, capped at 0.1 s. A 0.3 s
            // stall therefore gives one 0.1 s frame, not a jump.
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!done())
            {
                // done is checked before any frame, so a condition that already holds returns true
                // without running one.
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(5);
                double now = clock.Elapsed.TotalSeconds;
                PlayerLoop.Frame((float)Math.Min(now - last, 0.1));
                last = now;
            }
            return true;
        }

        /// <summary>
        /// With a never-true condition, RealTime simply runs frames for the given seconds; here
        /// that is about 0.02 s, a few 5 ms frames.
        /// </summary>
        private static void Frame() => Frames(0.02);

        private static void Frames(double seconds) => RealTime(() => false, seconds);

        /// <summary>The main menu's online tab, on the test's server.</summary>
        private void OpenOnline(string name)
        {
            Game.Start(GameScenes.MainMenu);
            // The URL is set after the menu scene starts, so its session points at the test's own
            // server.
            NetSession.Instance.Url = _peers.Url;
            Game.Click("ONLINE");
            Field("Name").text = name;
        }

        /// <summary>
        /// Single fails the test when no visible field, or more than one, has the name.
        /// </summary>
        private static TMP_InputField Field(string name) =>
            UnityEngine.Object.FindObjectsByType<TMP_InputField>().Single(f => f.name == name && f.isActiveAndEnabled);

        /// <summary>Clicks the visible button <paramref name="button"/> under <paramref name="parent"/>.</summary>
        private static void Press(string parent, string button) =>
            UnityEngine.Object.FindObjectsByType<Button>().Single(b => b.isActiveAndEnabled && b.name == button && b.transform.parent.name == parent)
                .onClick.Invoke();

        /// <summary>A match the loaded scene hosts on a loopback network, pumped each frame as NetSession would.</summary>
        private sealed class Loopback
        {
            public readonly LoopbackNetwork Network = new LoopbackNetwork();
            public readonly NetHost Host;
            public readonly HostMatch Match;
            public readonly OnlineMatchSetup Setup;
            public readonly List<Visitor> Visitors = new List<Visitor>();
            /// <summary>
            /// One writer, with 1160 bytes of capacity, is reused for every message this helper
            /// sends.
            /// </summary>
            private readonly NetWriter _writer = new NetWriter(1160);
            /// <summary>
            /// Simulated seconds given to Update. The value grows by Game.Frame per Frame and
            /// ignores the wall clock.
            /// </summary>
            private double _now;

            /// <summary>The visitors join the room first; the match then loads and they say they are ready, as in a real room.</summary>
            public Loopback(string scene, params string[] visitors)
            {
                // Seed 7 fixes the host's settings, so the loopback match starts the same way
                // every run.
                Host = new NetHost(Network.CreateHost(), new HostSettings { Name = "Hosting", Seed = 7 });
                // The joins run before any scene exists: Match is still null, so Frame only pumps
                // the network and drops the host's events.
                foreach (string name in visitors) Join(name);
                // The player loop is reset after the joins and before the match scene is built.
                PlayerLoop.Reset();
                PlayerLoop.SceneBuilder = SceneBootstrap.Build;
                PlayerLoop.SceneNames = SceneBootstrap.Scenes;
                PlayerLoop.Start(scene);
                Setup = Game.Find<OnlineMatchSetup>();
                Match = Setup.gameObject.AddComponent<HostMatch>();
                // From here Frame hands host events to the match and runs a player-loop frame each
                // time.
                Match.Begin(Host, Setup);
                // Visitors report ready only once the match exists to receive it.
                foreach (Visitor visitor in Visitors) Ready(visitor);
            }

            /// <summary>A client that joins the room; before the match it only talks to the host.</summary>
            public Visitor Join(string name, ulong rejoin = 0)
            {
                var visitor = new Visitor { Transport = Network.Join() };
                // The password is empty. rejoin carries a token from an earlier link, as the drop
                // test passes one.
                visitor.Client = new NetClient(visitor.Transport, name, "", NetProtocol.Version, rejoin);
                Visitors.Add(visitor);
                // Allows up to 120 frames (2 s of simulated time) for the join to finish.
                Assert.True(RunUntil(() => visitor.Client.State == NetClient.Phase.Joined, 120));
                return visitor;
            }

            public void Ready(Visitor visitor)
            {
                OnlineMessages.WriteReady(_writer);
                // Ready goes on the reliable channel.
                visitor.Client.Send(Channel.Reliable, _writer);
            }

            /// <summary>Sends <paramref name="command"/> for the host's next ticks, as a client ahead of it does.</summary>
            public void Command(Visitor visitor, CharacterCommand command)
            {
                var commands = new[] { command };
                // The command is stamped two ticks ahead of the host's clock: at host tick 40 it
                // is for tick 42, with a one-command header whose newest tick is also 42.
                OnlineMessages.WriteCommandHeader(_writer, new CommandHeader { NewestTick = Setup.Match.Clock.Tick + 2, Count = 1 });
                OnlineMessages.WriteCommand(_writer, Setup.Match.Clock.Tick + 2, in commands[0]);
                // Commands go unreliable, as a stream of inputs.
                visitor.Client.Send(Channel.Unreliable, _writer);
            }

            public void Frame()
            {
                // Order each frame: the host receives and its events reach the match; each client
                // receives and stores its messages; the scene runs one frame; then everyone
                // flushes what that frame queued. Receiving first lets this frame act on the
                // newest input.
                Host.Update(_now);
                while (Host.TryTakeEvent(out NetHost.Event hostEvent)) Match?.OnHostEvent(in hostEvent);
                foreach (Visitor visitor in Visitors)
                {
                    visitor.Client.Update(_now);
                    while (visitor.Client.TryTakeMessage(out byte[] message)) visitor.Received.Add(message);
                }
                if (Match != null) PlayerLoop.Frame(Game.Frame);
                Host.Flush();
                foreach (Visitor visitor in Visitors) visitor.Client.Flush();
                // The clock advances last, so every Update in a frame sees the same time.
                _now += Game.Frame;
            }

            public bool RunUntil(Func<bool> done, int frames)
            {
                // done is checked before each frame, and the result is checked once more after the
                // last frame.
                for (int i = 0; i < frames && !done(); i++) Frame();
                return done();
            }
        }

        private sealed class Visitor
        {
            public LoopbackTransport Transport;
            public NetClient Client;
            /// <summary>
            /// Every whole message this client took, type byte first, in arrival order.
            /// </summary>
            public readonly List<byte[]> Received = new List<byte[]>();

            /// <summary>
            /// The first byte selects the message type, and the reader starts just after it.
            /// </summary>
            public IEnumerable<NetReader> Messages(GameMessage type) =>
                Received.Where(m => m[0] == (byte)type).Select(m => new NetReader(m, 1, -1));
        }

        [Fact]
        public void HostedRoomIsListedAndJoinedByCodeAndFromTheList()
        {
            using Peer host = _peers.Game("Hosty", ",\"Net.Mode\":\"i2\"", "-online-host");
            // The room code is read from the host's log, and the guest joins with it lower-cased.
            string code = host.WaitFor("Hosting room ([A-Z0-9]+)", 30).Groups[1].Value;
            using Peer guest = _peers.Game("Guesty", "", "-online-join", code.ToLowerInvariant());

            OpenOnline("Lister");
            // The in-process client lists rooms through the same server and waits for the host's
            // room to appear.
            Assert.True(RealTime(() => Game.Screen().Contains("Hosty's match"), 15), Game.Screen());
            // Row0 is the first room in the list.
            Press("Row0", "Join");
            Assert.True(RealTime(() => Game.Screen().Contains("In " + code + " as Lister"), 15), Game.Screen());
            // While the guest's log is awaited, Frame keeps the in-process client running.
            guest.WaitFor($"In {code} as Guesty", 30, Frame);
            // Three players: the host, the guest and this lister.
            Assert.True(RealTime(() => Game.Screen().Contains("3 PLAYERS  ·  DUOS"), 10), Game.Screen());

            // Half a second more of frames before the host ends and prints its screen.
            Frames(0.5);
            string hostScreen = host.End();
            Assert.Contains("3 PLAYERS  ·  DUOS", hostScreen);
            Assert.Contains("Hosty  <size=16><color=#FFDB2E>YOU</color></size>\nNO TEAM-MATE YET: A BOT IF NONE\nHOST", hostScreen);
            // The ping line is optional, since a player may not have been measured yet.
            Assert.Matches(@"Guesty\n(\d+ ms\n)?NOT READY\nTEAM UP", hostScreen);
            Assert.Matches(@"Lister\n(\d+ ms\n)?NOT READY\nTEAM UP", hostScreen);
        }

        [Fact]
        public void JoinWithAnUnknownCodeOrAWrongPasswordIsRefused()
        {
            OpenOnline("Stranger");
            Field("Code").text = "NOROOM";
            Press("You", "Join");
            // An unknown code is refused by the signalling server, and the refusal is shown on
            // screen.
            Assert.True(RealTime(() => Game.Screen().Contains("No room NOROOM"), 15), Game.Screen());

            // A room on a loopback network whose host asks a password.
            var network = new LoopbackNetwork();
            var host = new NetHost(network.CreateHost(), new HostSettings { Name = "Keeper", Password = "secret" });
            // The menu's join now gets its transport from this loopback network instead.
            NetSession.JoinThrough = _ => network.Join();
            Field("Code").text = "LOCKED";
            Press("You", "Join");
            Assert.True(RealTime(() =>
            {
                // No loop pumps this host, so the wait updates and flushes it itself, using real
                // time as its clock.
                host.Update(Time.realtimeSinceStartupAsDouble);
                host.Flush();
                return Game.Screen().Contains("PASSWORD FOR LOCKED");
            }, 10), Game.Screen());
            // The prompt and the refusal appear together, because the first attempt carried no
            // password.
            Assert.Contains("Wrong password", Game.Screen());
        }

        [Fact]
        public void HostAndClientStayInSyncOverLoopback()
        {
            var online = new Loopback(GameScenes.Practice, "Visitor");
            Visitor visitor = online.Visitors[0];
            SimCharacter body = null;
            // Allows up to 60 frames for the host to spawn the visitor's body.
            Assert.True(online.RunUntil(() => (body = Body("Online Visitor")) != null, 60));

            // The visitor walks east by its own commands, on the host.
            Vector3 from = body.Position;
            // Sixty frames is one simulated second of forward input at yaw 90, which faces +x
            // (east).
            for (int i = 0; i < 60; i++)
            {
                online.Command(visitor, new CharacterCommand { Move = new Vector2(0f, 1f), LookYaw = 90f });
                online.Frame();
            }
            // One second should carry it 4 to 8 m east with almost no drift along z.
            Assert.InRange(body.Position.x - from.x, 4f, 8f);
            Assert.InRange(Mathf.Abs(body.Position.z - from.z), 0f, 0.1f);
            // The visitor got a spawn for its body that names the visitor as owner.
            Assert.Contains(visitor.Messages(GameMessage.Spawn).Select(OnlineMessages.ReadSpawn), s => s.NetId == body.EntityId && s.Owner == visitor.Client.PlayerId);

            // The host aims at it and fires: the shots and the damage reach the visitor, naming its body.
            PlayerInputSource input = online.Setup.LocalInput;
            PlayerCameraRig rig = Game.Find<PlayerCameraRig>();
            input.Character.Give(DefaultAssets.Rifle);
            input.Character.Pocket().Select(0);
            // Fire and Aim stay held while the loop below re-aims every frame.
            input.SimulateHold(Vector2.zero, CommandButtons.Fire | CommandButtons.Aim);
            online.RunUntil(() =>
            {
                // The target point is 1.2 m above the body's position, aimed from the camera's
                // aim-ray origin. A point 3 m east and 0.5 m up gives yaw atan2(3,0) = 90° and
                // pitch atan2(0.5,3) ≈ 9.5°.
                Vector3 to = body.Position + Vector3.up * 1.2f - rig.AimRayOrigin;
                input.SetLook(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg);
                return body.Vitals.Health < 100;
            }, 90);
            input.SimulateHold(Vector2.zero, CommandButtons.None);
            // Ten more frames after release let the last shot and damage messages flush.
            online.RunUntil(() => false, 10);
            int host = input.Character.EntityId;
            Assert.Contains(visitor.Messages(GameMessage.Shot).Select(OnlineMessages.ReadShot), s => s.ShooterId == host && s.TargetId == body.EntityId);
            DamageEvent[] damage = visitor.Messages(GameMessage.Damage).Select(OnlineMessages.ReadDamage).Where(d => d.TargetId == body.EntityId).ToArray();
            Assert.Contains(damage, d => d.InstigatorId == host && d.HealthDamage > 0);
            // The damage events add up exactly to the health lost, so each hit reached the visitor
            // once.
            Assert.Equal(100 - body.Vitals.Health, damage.Sum(d => d.HealthDamage));

            // On a link that loses every packet, a reliable one is lost as on a cut link, and the send returns.
            online.Network.Loss = 1;
            online.Ready(visitor);
            Assert.True(Task.Run(() => visitor.Client.Flush()).Wait(5000));
            online.Network.Loss = 0;

            // The client's half: the same bytes, from a host to a client playing the scene, show
            // the host's shots and their damage on the client's own character.
            int bodyId = body.EntityId;
            // A copy of everything the visitor received, to replay to a fresh client.
            byte[][] sent = visitor.Received.ToArray();
            Game.Start(GameScenes.Practice);
            var network = new LoopbackNetwork();
            // A bare relay host with no match just delivers the recorded bytes; its events are
            // drained and ignored.
            var relay = new NetHost(network.CreateHost(), new HostSettings { Name = "Hosting" });
            var client = new NetClient(network.Join(), "Visitor", "");
            OnlineMatchSetup setup = Game.Find<OnlineMatchSetup>();
            var shots = new List<ShotEvent>();
            var hurt = new List<DamageEvent>();
            setup.Match.RemoteShotShown += shots.Add;
            setup.Match.DamageShown += hurt.Add;
            ClientMatch clientMatch = null;
            var writer = new NetWriter(2048);
            double now = 0;
            for (int frame = 0; frame < 60; frame++, now += Game.Frame)
            {
                relay.Update(now);
                while (relay.TryTakeEvent(out _)) { }
                client.Update(now);
                while (client.TryTakeMessage(out byte[] message)) clientMatch?.OnMessage(message);
                // On joining, the client gets a ClientMatch and is sent every recorded message at
                // once.
                if (clientMatch == null && client.State == NetClient.Phase.Joined)
                {
                    clientMatch = setup.gameObject.AddComponent<ClientMatch>();
                    clientMatch.Begin(client, setup);
                    foreach (byte[] message in sent)
                    {
                        writer.Clear();
                        writer.WriteBytes(message, 0, message.Length);
                        // Snapshots go unreliable and everything else reliable, as the recorded
                        // host sent them.
                        relay.Send(client.PlayerId, message[0] == (byte)GameMessage.Snapshot ? Channel.Unreliable : Channel.Reliable, writer);
                    }
                }
                PlayerLoop.Frame(Game.Frame);
                relay.Flush();
                client.Flush();
            }
            SimCharacter local = setup.LocalInput.Character;
            // LocalId maps host entity ids to the client's own ids: the host's body is a separate
            // character, and the visitor's body is the local one.
            int shooter = clientMatch.LocalId(host);
            Assert.Equal(local.EntityId, clientMatch.LocalId(bodyId));
            Assert.True(shooter > 0 && shooter != local.EntityId);
            Assert.Contains(shots, s => s.ShooterId == shooter && s.TargetId == local.EntityId);
            // The damage shown on the client adds up to the damage the host sent.
            Assert.Equal(damage.Sum(d => d.HealthDamage), hurt.Where(d => d.TargetId == local.EntityId).Sum(d => d.HealthDamage));

            // Mid-jump, the host saw the character three metres further east: a fall is checked by
            // position like walking, so the client is put right.
            byte[] Snapshot(long tick, CharacterMotor.State motor)
            {
                writer.Clear();
                OnlineMessages.WriteSnapshotHeader(writer, new SnapshotHeader { Tick = tick, HasOwner = true });
                OnlineMessages.WriteOwner(writer, new OwnerState { NetId = bodyId, Motor = motor, Alive = true, Health = 100 });
                // An empty inventory and no mate, then a single zero value, complete the snapshot.
                writer.WriteInventory(new InventoryState());
                writer.WriteMate(null);
                writer.WriteVarUInt(0);
                return writer.ToArray();
            }
            clientMatch.OnMessage(Snapshot(100, local.Motor.Capture()));   // the first owner state starts the clock
            setup.LocalInput.SimulatePress(CommandButtons.Jump);
            Game.Run(6);
            // Six frames after the jump press, the character must be airborne.
            Assert.Equal(MoveMode.Airborne, local.Motor.Mode);
            CharacterMotor.State fall = local.Motor.Capture();
            fall.Position += Vector3.right * 3f;
            int corrections = clientMatch.Corrections;
            // Stamped one tick behind the client's clock, the shifted state is compared with the
            // client's own past state. The 3 m gap must cause exactly one correction.
            clientMatch.OnMessage(Snapshot(setup.Match.Clock.Tick - 1, fall));
            Assert.Equal(corrections + 1, clientMatch.Corrections);
        }

        [Fact]
        public void ADroppedClientRejoinsItsBody()
        {
            var online = new Loopback(GameScenes.Island, "Visitor");
            Visitor first = online.Visitors[0];
            SimCharacter body = null;
            Assert.True(online.RunUntil(() => (body = Body("Online Visitor")) != null, 60));
            // Thirty more frames pass before the link is cut.
            online.RunUntil(() => false, 30);

            // Its link goes silent; it comes back on a new one with the token the host gave it.
            online.Network.Cut(first.Transport, true);
            // Removed from Visitors, the old client is no longer pumped by Frame.
            online.Visitors.Remove(first);
            // Runs the host past its rejoin silence plus ten frames. If the silence were 2 s, that
            // would be 120 + 10 = 130 frames.
            online.RunUntil(() => false, (int)(NetHost.RejoinSilence / Game.Frame) + 10);
            // The new link presents the token the first client received.
            Visitor second = online.Join("Visitor", first.Client.Token);
            online.Ready(second);
            Assert.True(online.RunUntil(() => second.Messages(GameMessage.Spawn).Any(), 60));
            online.RunUntil(() => false, 10);
            // The same body object, still alive, is handed back rather than a new one.
            Assert.Same(body, Body("Online Visitor"));
            Assert.True(body.IsAlive);
            Assert.Contains(second.Messages(GameMessage.Spawn).Select(OnlineMessages.ReadSpawn),
                s => s.NetId == body.EntityId && s.Owner == second.Client.PlayerId);
            // Two players remain after the drop and the rejoin.
            Assert.Equal(2, online.Host.PlayerCount);
        }

        [Fact]
        public void ADedicatedHostCountsDownAndStartsOnceTheAutopilotIsReady()
        {
            using Peer server = _peers.Game("Unused", "", "-dedicated");
            string code = server.WaitFor("Hosting room ([A-Z0-9]+)", 30).Groups[1].Value;
            using Peer player = _peers.Game("Auto", "", "-online-join", code, "-net-autopilot");
            // The log lines come in this order: the player joins, a 10 s countdown starts with 1
            // of 1 ready, the match starts in Island, and then both sides confirm.
            server.WaitFor(@"Auto joined \(player 1\)", 30);
            server.WaitFor(@"The match starts in 10 s \(1/1 ready\)", 20);
            server.WaitFor("Starting the match in Island", 20);
            player.WaitFor("Playing in Island as Auto", 30);
            server.WaitFor("Auto is in the match", 20);
        }

        [Fact]
        public void TheHostStartsAndTheOverlayMeasuresTheLaggedRoundTrip()
        {
            using Peer host = _peers.Game("Laggy", "", "-online-host", "-online-start", "2", "-net-lag", "150", "-net-loss", "50", "-net-autopilot");
            string code = host.WaitFor("Hosting room ([A-Z0-9]+)", 30).Groups[1].Value;
            // One second is enough, because this line comes straight from the arguments at start.
            host.WaitFor("Adding 150 ms to the round trip and 50 % loss", 1);

            OpenOnline("Tester");
            Field("Code").text = code;
            Press("You", "Join");
            // The host logs the link either by peer number or by name, showing the added 150 ms.
            // Frame keeps the client running meanwhile.
            host.WaitFor(@"(Peer 1|Tester): .+ \+150 ms", 30, Frame);
            Match link = null;
            // Waits until the overlay reports some loss, so the figures come from a measured link.
            Assert.True(RealTime(() => (link = Regex.Match(Game.Screen(), @"(\d+) ms, (\d+) % loss")).Success && int.Parse(link.Groups[2].Value) > 0, 20), Game.Screen());
            // The measured round trip includes the added 150 ms.
            Assert.True(int.Parse(link.Groups[1].Value) >= 150, link.Value);

            Game.Click("READY");
            host.WaitFor("Starting the match in Greybox", 20, Frame);
            Match ping = null;
            // Once the match runs, the in-match overlay's ping must also be measured and at least
            // 150 ms.
            Assert.True(RealTime(() => (ping = Regex.Match(Game.Screen(), @"PING (\d+) ms  ·  CORRECTIONS")).Success && int.Parse(ping.Groups[1].Value) > 0, 20), Game.Screen());
            Assert.True(int.Parse(ping.Groups[1].Value) >= 150, ping.Value);
            Assert.Equal(GameScenes.Practice, Game.ActiveScene);

            // The host's autopilot plays its character by itself, and the client sees it move.
            SimCharacter remote = null;
            Assert.True(RealTime(() => (remote = Body("Online Laggy")) != null, 10));
            Vector3 seen = remote.Position;
            // Driven by its autopilot, the host's character moves more than 1 m within 10 s, as
            // seen by the client.
            Assert.True(RealTime(() => Vector3.Distance(seen, remote.Position) > 1f, 10));

            // Walked up to, it takes the pickaxe into its empty hands and its swings hurt the client.
            PlayerInputSource input = Game.Find<PlayerInputSource>();
            Assert.True(RealTime(() =>
            {
                // Each frame steers flat toward the remote character and sprints forward, until
                // the client's own health drops within 30 s.
                Vector3 to = remote.Position - input.Character.Position;
                input.SetLook(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, 0f);
                input.SimulateHold(Vector2.up, CommandButtons.Sprint);
                return input.Character.Vitals.Health < 100;
            }, 30));
        }

        /// <summary>
        /// Null when no character has the name; SingleOrDefault throws when two do.
        /// </summary>
        private static SimCharacter Body(string name) =>
            UnityEngine.Object.FindObjectsByType<SimCharacter>().SingleOrDefault(c => c.name == name);
    }
}
