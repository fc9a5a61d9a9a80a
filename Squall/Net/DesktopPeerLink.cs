/*
 * Runs one peer-to-peer WebRTC connection with two pre-negotiated data channels, one ordered and
 * reliable and one unordered with no retransmits, and exposes it as polled packets and signalling
 * messages. Offer, or an incoming offer through HandleSignal, starts the SDP exchange. Every
 * asynchronous WebRTC step is queued through After and continues only when Update polls it, so
 * Update must be called regularly for negotiation to progress. Received messages and local ICE
 * candidates are buffered in queues that the caller drains through TryReceive and Outgoing. Once
 * connected, Update also refreshes Route from connection stats, and Dispose tears everything down
 * once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.WebRTC;
using UnityEngine;

namespace Squall.Net
{
    /// <summary>
    /// One player's direct link, through the native WebRTC package.
    /// </summary>
    public sealed class DesktopPeerLink : PeerLink
    {
        /// <summary>
        /// Minimum gap between stats requests that refresh Route; a new request is also only made
        /// after the previous one has finished.
        /// </summary>
        const float RouteRefreshSeconds = 2;

        private readonly RTCPeerConnection _connection;
        private readonly RTCDataChannel _reliable, _unreliable;
        /// <summary>
        /// Cap on packets queued before the link first reports Connected; past it the link is
        /// marked failed, so unread packets cannot grow without bound before the handshake.
        /// </summary>
        private const int MaxBeforeConnected = 256;
        /// <summary>
        /// _remoteSet means candidates can be added directly; _offered means this side sent the
        /// offer; _described means a remote description was already taken, so later offers or
        /// answers are ignored; _failed and _closed force State to Closed.
        /// </summary>
        private bool _remoteSet, _offered, _described, _failed, _closed;
        /// <summary>
        /// Latches true the first time State sees both channels open; it is set only inside the
        /// State getter, so the pre-connection packet cap and the Connecting/Closed choice depend
        /// on State being read.
        /// </summary>
        private bool _wasConnected;
        private readonly Queue<Packet> _received = new Queue<Packet>();
        /// <summary>
        /// Remote candidates that arrive before the remote description is set; WebRTC rejects
        /// candidates until then, so SetRemote replays them afterwards.
        /// </summary>
        private readonly List<RTCIceCandidateInit> _earlyCandidates = new List<RTCIceCandidateInit>();
        /// <summary>
        /// Pending async operations paired with their continuation; Update runs each continuation
        /// once its operation reports done.
        /// </summary>
        private readonly List<(AsyncOperationBase, Action)> _waiting = new List<(AsyncOperationBase, Action)>();
        private string _route = "";
        private float _nextRoute;
        private RTCStatsReportAsyncOperation _stats;

        static bool _started;

        // Outside the Editor the package's own setup may not have run.
        // Start it at most once through reflection, and leave the Editor to its own startup.
        static void EnsureStarted()
        {
            if (_started) return;
            // Set before any work, so a failed start is not retried for every new link.
            _started = true;
            if (Application.isEditor) return;
            var type = typeof(global::Unity.WebRTC.WebRTC);
            // Each step runs only if the matching private static field is still null, so an
            // already-initialised package is left untouched.
            if (type.GetField("s_syncContext", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) == null)
                type.GetMethod("RuntimeInitializeOnLoadMethod", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
            if (type.GetField("s_context", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) == null)
                type.Assembly.GetType("Unity.WebRTC.ContextManager")
                    ?.GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null);
            // Checked again after the init attempts; still null means no usable context.
            if (type.GetField("s_context", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) == null)
            {
                Debug.LogError("[Net] Could not start WebRTC");
            }
        }

        public DesktopPeerLink(IceServer[] iceServers, bool relayOnly)
        {
            // The package must be started before any RTCPeerConnection is created.
            EnsureStarted();
            var servers = new List<RTCIceServer>();
            // A null server list is treated as empty, and empty usernames or credentials are
            // passed as null.
            foreach (var server in iceServers ?? Array.Empty<IceServer>())
                servers.Add(new RTCIceServer
                {
                    urls = server.urls,
                    username = string.IsNullOrEmpty(server.username) ? null : server.username,
                    credential = string.IsNullOrEmpty(server.credential) ? null : server.credential,
                });
            // With relayOnly the policy allows relay (TURN) candidates only, so the link never
            // uses a direct path.
            var configuration = new RTCConfiguration
            {
                iceServers = servers.ToArray(),
                iceTransportPolicy = relayOnly ? RTCIceTransportPolicy.Relay : RTCIceTransportPolicy.All,
            };
            _connection = new RTCPeerConnection(ref configuration);
            // Each locally gathered candidate goes to the remote side through the signalling
            // queue; a missing m-line index is sent as 0.
            _connection.OnIceCandidate = delegate(RTCIceCandidate candidate)
            {
                if (Verbose) Debug.Log("[Net] ICE local candidate: " + candidate.Candidate);
                Outgoing.Enqueue(SignalMessage.Candidate(candidate.Candidate, candidate.SdpMid,
                    candidate.SdpMLineIndex.GetValueOrDefault()));
            };
            if (Verbose)
            {
                _connection.OnIceConnectionChange = delegate(RTCIceConnectionState state) { Debug.Log($"[Net] ICE {state}"); };
                _connection.OnIceGatheringStateChange = delegate(RTCIceGatheringState state) { Debug.Log($"[Net] ICE gathering {state}"); };
                _connection.OnConnectionStateChange = delegate(RTCPeerConnectionState state) { Debug.Log($"[Net] Connection {state}"); };
            }
            // Both channels are negotiated out of band with fixed ids 0 and 1, so the other peer
            // must create them with the same ids; no in-band channel announcement takes place.
            _reliable = Open(ReliableLabel, Channel.Reliable, new RTCDataChannelInit
            {
                negotiated = true, id = 0, ordered = true,
            });
            // Unordered with maxRetransmits 0, so a lost message is never resent and late ones are
            // not held back.
            _unreliable = Open(UnreliableLabel, Channel.Unreliable, new RTCDataChannelInit
            {
                negotiated = true, id = 1, ordered = false, maxRetransmits = 0,
            });
        }

        private RTCDataChannel Open(string label, Channel channel, RTCDataChannelInit init)
        {
            var dataChannel = _connection.CreateDataChannel(label, init);
            dataChannel.OnMessage = delegate(byte[] bytes)
            {
                // With 256 packets already queued and the link never seen connected, the 257th
                // arrival marks the link failed and discards the queue, so State then reports
                // Closed.
                if (!_wasConnected && _received.Count >= MaxBeforeConnected)
                {
                    _failed = true;
                    _received.Clear();
                    return;
                }
                _received.Enqueue(new Packet(channel, bytes));
            };
            return dataChannel;
        }

        public override Status State
        {
            get
            {
                // Local flags take precedence over whatever the WebRTC connection reports.
                if (_closed || _failed) return Status.Closed;
                var link = _connection.ConnectionState;
                if (link == RTCPeerConnectionState.Failed) return Status.Failed;
                if (link == RTCPeerConnectionState.Closed) return Status.Closed;
                if (_reliable.ReadyState == RTCDataChannelState.Open &&
                    _unreliable.ReadyState == RTCDataChannelState.Open)
                {
                    _wasConnected = true;
                    return Status.Connected;
                }
                // Once a connection has been seen, any channel no longer open means the link ended
                // rather than still starting.
                return _wasConnected ? Status.Closed : Status.Connecting;
            }
        }

        public override string Route => _route;

        public override void Offer()
        {
            // Marked before the async steps, so an incoming offer that arrives meanwhile is
            // ignored by HandleSignal.
            _offered = true;
            // Creates the offer, sets it as local description, and only after both succeed queues
            // it for signalling; each step waits for Update through After.
            After(_connection.CreateOffer(), delegate(AsyncOperationBase operation)
            {
                var description = ((RTCSessionDescriptionAsyncOperation)operation).Desc;
                After(_connection.SetLocalDescription(ref description), delegate
                {
                    Outgoing.Enqueue(SignalMessage.Description("offer", description.sdp));
                });
            });
        }

        public override void HandleSignal(SignalMessage signal)
        {
            switch (signal.kind)
            {
                case "offer":
                    // An offer is ignored if this side offered itself or already took a remote
                    // description; an answer is accepted only after our own offer, and only the
                    // first one.
                    if (_offered || _described) break;
                    SetRemote(RTCSdpType.Offer, signal.sdp, Answer);
                    break;
                case "answer":
                    if (!_offered || _described) break;
                    SetRemote(RTCSdpType.Answer, signal.sdp, null);
                    break;
                case "candidate":
                    var candidate = new RTCIceCandidateInit
                    {
                        candidate = signal.candidate,
                        sdpMid = signal.sdpMid,
                        sdpMLineIndex = signal.sdpMLineIndex,
                    };
                    // Candidates are held until the remote description is applied.
                    if (_remoteSet) AddCandidate(candidate);
                    else _earlyCandidates.Add(candidate);
                    break;
            }
        }

        private void SetRemote(RTCSdpType type, string sdp, Action then)
        {
            // Set before the call, so duplicate descriptions are ignored even if this one fails.
            _described = true;
            var description = new RTCSessionDescription { type = type, sdp = sdp };
            RTCSetSessionDescriptionAsyncOperation operation;
            // A synchronous exception marks the link failed instead of leaving it Connecting.
            try { operation = _connection.SetRemoteDescription(ref description); }
            catch (Exception error)
            {
                Debug.LogWarning("[Net] Bad remote description: " + error.Message);
                _failed = true;
                return;
            }
            // Once applied, buffered candidates are added in arrival order, then the follow-up
            // runs, which is Answer for an incoming offer.
            After(operation, delegate
            {
                _remoteSet = true;
                foreach (var candidate in _earlyCandidates) AddCandidate(candidate);
                _earlyCandidates.Clear();
                then?.Invoke();
            });
        }

        private void Answer()
        {
            After(_connection.CreateAnswer(), delegate(AsyncOperationBase operation)
            {
                var description = ((RTCSessionDescriptionAsyncOperation)operation).Desc;
                After(_connection.SetLocalDescription(ref description), delegate
                {
                    Outgoing.Enqueue(SignalMessage.Description("answer", description.sdp));
                });
            });
        }

        private void AddCandidate(RTCIceCandidateInit init)
        {
            // An empty candidate string is the end-of-candidates marker in WebRTC signalling and
            // is not added.
            if (string.IsNullOrEmpty(init.candidate)) return;
            if (Verbose) Debug.Log("[Net] ICE remote candidate: " + init.candidate);
            // Only ArgumentException from a malformed candidate is caught; the link stays usable.
            try { _connection.AddIceCandidate(new RTCIceCandidate(init)); }
            catch (ArgumentException error) { Debug.LogWarning("[Net] Bad ICE candidate: " + error.Message); }
        }

        /// <summary>
        /// Queues the next step until the operation is done; Update polls it.
        /// A failed operation marks the link as failed instead.
        /// </summary>
        private void After(AsyncOperationBase operation, Action<AsyncOperationBase> then)
        {
            // On error the continuation never runs and the link is marked failed.
            _waiting.Add((operation, delegate
            {
                if (operation.IsError)
                {
                    Debug.LogWarning("[Net] WebRTC step failed: " + operation.Error.message);
                    _failed = true;
                    return;
                }
                then(operation);
            }));
        }

        public override bool Send(Channel channel, byte[] data, int length)
        {
            var dataChannel = channel == Channel.Reliable ? _reliable : _unreliable;
            if (_closed || dataChannel.ReadyState != RTCDataChannelState.Open) return false;
            try
            {
                // A full array is sent as is; a shorter length pins the array and sends only its
                // first length bytes without copying, and the handle is freed even if Send throws.
                if (length == data.Length)
                {
                    dataChannel.Send(data);
                }
                else
                {
                    var handle = System.Runtime.InteropServices.GCHandle.Alloc(data,
                        System.Runtime.InteropServices.GCHandleType.Pinned);
                    try { dataChannel.Send(handle.AddrOfPinnedObject(), length); }
                    finally { handle.Free(); }
                }
                return true;
            }
            // A link can close between the readiness check and delivery into WebRTC.
            catch (InvalidOperationException) { return false; }
        }

        public override bool TryReceive(out Packet packet) =>
            _received.TryDequeue(out packet);

        public override void Update()
        {
            if (_closed) return;
            // The index steps back after each removal so no entry is skipped; continuations may
            // append operations, and those are checked in the same pass because Count is re-read.
            for (var i = 0; i < _waiting.Count; i++)
            {
                if (!_waiting[i].Item1.IsDone) continue;
                var then = _waiting[i].Item2;
                _waiting.RemoveAt(i--);
                then();
            }
            // A finished stats request replaces Route only when it succeeded; the report is
            // disposed after reading.
            if (_stats != null && _stats.IsDone)
            {
                if (!_stats.IsError)
                {
                    using (var report = _stats.Value) _route = ReadRoute(report);
                }
                _stats = null;
            }
            // A request made at 10.0 s on the unscaled clock allows the next at 12.0 s or later,
            // and only while none is pending and the link is connected.
            if (_stats == null && Time.unscaledTime >= _nextRoute && State == Status.Connected)
            {
                _nextRoute = Time.unscaledTime + RouteRefreshSeconds;
                _stats = _connection.GetStats();
            }
        }

        private static string ReadRoute(RTCStatsReport report)
        {
            // Prefers the pair a transport stat names as selected (the last such transport wins),
            // and otherwise any nominated pair in the succeeded state.
            RTCIceCandidatePairStats pair = null;
            foreach (var stat in report.Stats.Values)
                if (stat is RTCTransportStats transport && !string.IsNullOrEmpty(transport.selectedCandidatePairId)
                    && report.TryGetValue(transport.selectedCandidatePairId, out var selected))
                    pair = selected as RTCIceCandidatePairStats;
            if (pair == null)
                foreach (var stat in report.Stats.Values)
                    if (stat is RTCIceCandidatePairStats candidate && candidate.nominated && candidate.state == "succeeded")
                        pair = candidate;
            // Returns an empty string when no pair, or either of its candidate stats, is found.
            if (pair == null || !report.TryGetValue(pair.localCandidateId, out var local) ||
                !report.TryGetValue(pair.remoteCandidateId, out var remote)) return "";
            var localStats = (RTCIceCandidateStats)local;
            var remoteStats = (RTCIceCandidateStats)remote;
            // For a local relay candidate the relay protocol, used towards the relay server, is
            // reported instead of the candidate's own protocol.
            var protocol = localStats.candidateType == "relay" && !string.IsNullOrEmpty(localStats.relayProtocol)
                ? localStats.relayProtocol : localStats.protocol;
            return DescribeRoute(localStats.candidateType, remoteStats.candidateType, protocol);
        }

        public override void Dispose()
        {
            // Repeat calls do nothing, and Update returns early once closed.
            if (_closed) return;
            _closed = true;
            // Channels and connection are all closed before any of them is disposed.
            _reliable.Close();
            _unreliable.Close();
            _connection.Close();
            _reliable.Dispose();
            _unreliable.Dispose();
            _connection.Dispose();
        }
    }
}
