// Stand-in for Unity: Unity.WebRTC's plain types (settings, descriptions, candidates, async operations, stats) and its main-thread dispatch.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.WebRTC
{
    public enum RTCIceTransportPolicy { Relay, All }
    public enum RTCPeerConnectionState { New, Connecting, Connected, Disconnected, Failed, Closed }
    public enum RTCIceConnectionState { New, Checking, Connected, Completed, Failed, Disconnected, Closed }
    public enum RTCIceGatheringState { New, Gathering, Complete }
    public enum RTCDataChannelState { Connecting, Open, Closing, Closed }
    public enum RTCSdpType { Offer, Pranswer, Answer, Rollback }

    public delegate void DelegateOnConnectionStateChange(RTCPeerConnectionState state);
    public delegate void DelegateOnIceCandidate(RTCIceCandidate candidate);
    public delegate void DelegateOnIceConnectionChange(RTCIceConnectionState state);
    public delegate void DelegateOnIceGatheringStateChange(RTCIceGatheringState state);
    public delegate void DelegateOnMessage(byte[] bytes);

    public struct RTCError { public string message; }
    public struct RTCIceServer { public string[] urls; public string username; public string credential; }
    public struct RTCConfiguration { public RTCIceServer[] iceServers; public RTCIceTransportPolicy? iceTransportPolicy; }
    public struct RTCSessionDescription { public RTCSdpType type; public string sdp; }
    public struct RTCIceCandidateInit { public string candidate; public string sdpMid; public int? sdpMLineIndex; }

    public class RTCDataChannelInit
    {
        public bool? negotiated;
        public bool? ordered;
        public int? id;
        public int? maxRetransmits;
    }

    /// <summary>
    /// Keeps only the three fields it is given. Unity.WebRTC's RTCIceCandidate wraps a native
    /// candidate parsed from the string and exposes more of its parts, which this stub leaves out.
    /// </summary>
    public class RTCIceCandidate : IDisposable
    {
        public RTCIceCandidate(RTCIceCandidateInit candidateInfo)
        {
            Candidate = candidateInfo.candidate;
            SdpMid = candidateInfo.sdpMid;
            SdpMLineIndex = candidateInfo.sdpMLineIndex;
        }

        public string Candidate { get; }
        public string SdpMid { get; }
        public int? SdpMLineIndex { get; }
        /// <summary>
        /// Does nothing here; in Unity.WebRTC, Dispose releases the candidate's native object.
        /// </summary>
        public void Dispose() { }
    }

    public class AsyncOperationBase
    {
        public bool IsDone { get; internal set; }
        public bool IsError { get; internal set; }
        public RTCError Error { get; internal set; }
    }

    public class RTCSessionDescriptionAsyncOperation : AsyncOperationBase
    {
        public RTCSessionDescription Desc { get; internal set; }
    }

    public class RTCSetSessionDescriptionAsyncOperation : AsyncOperationBase { }

    public class RTCStatsReportAsyncOperation : AsyncOperationBase
    {
        public RTCStatsReport Value { get; internal set; }
    }

    public class RTCStats { }

    public class RTCTransportStats : RTCStats
    {
        public string selectedCandidatePairId { get; internal set; }
    }

    public class RTCIceCandidatePairStats : RTCStats
    {
        public bool nominated { get; internal set; }
        public string state { get; internal set; }
        public string localCandidateId { get; internal set; }
        public string remoteCandidateId { get; internal set; }
    }

    public class RTCIceCandidateStats : RTCStats
    {
        public string candidateType { get; internal set; }
        public string protocol { get; internal set; }
        public string relayProtocol { get; internal set; }
    }

    public class RTCStatsReport : IDisposable
    {
        public IDictionary<string, RTCStats> Stats { get; } = new Dictionary<string, RTCStats>();
        public bool TryGetValue(string id, out RTCStats stats) => Stats.TryGetValue(id, out stats);
        /// <summary>
        /// Empty here, while Unity.WebRTC's report frees its native stats on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public static class WebRTC
    {
        // Work for the main thread, run at the start of each frame. The two fields are also what
        // DesktopPeerLink's start-up check looks for.
        internal static readonly ConcurrentQueue<Action> s_syncContext = new ConcurrentQueue<Action>();
        internal static readonly object s_context = new object();

        static WebRTC() => PlayerLoop.FrameStarted += Pump;

        internal static void Post(Action action) => s_syncContext.Enqueue(action);

        private static void Pump()
        {
            while (s_syncContext.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
