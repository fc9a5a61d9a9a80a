using System;
using UnityEngine;

namespace Squall.Net
{
    /// <summary>
    /// The shape of the signalling protocol: one WebSocket per player to a service that pairs them
    /// by room code and passes on connection setup as text. The messages carry only connection
    /// setup; no game data goes through it.
    /// <para>
    /// JsonUtility needs a [Serializable] class with public fields, so every kind of message shares
    /// this one flat class and leaves the fields it does not use unset.
    /// </para>
    /// </summary>
    [Serializable]
    public sealed class SignalMessage
    {
        public const int ProtocolVersion = 1;

        /// <summary>
        /// The message kind; Parse rejects a message without one.
        /// </summary>
        public string t;
        /// <summary>
        /// Only host and join carry the protocol version.
        /// </summary>
        public int v;
        public string room;
        public int peer;
        public int from;
        public int to;
        public string reason;
        public IceServer[] ice;
        /// <summary>
        /// For a "signal" message kind is "offer", "answer" or "candidate".
        /// </summary>
        public MatchListing listing;

        // WebRTC's SessionDescription and IceCandidate, flattened so JsonUtility can carry them.
        public string kind;
        public string sdp;
        public string candidate;
        public string sdpMid;
        public int sdpMLineIndex;

        public static SignalMessage Host(MatchListing listing) => new() { t = "host", v = ProtocolVersion, listing = listing };

        // A hosted match changing its listing.
        public static SignalMessage Listing(MatchListing listing) => new() { t = "listing", listing = listing };
        public static SignalMessage Join(string room) => new() { t = "join", v = ProtocolVersion, room = room };
        public static SignalMessage Description(string kind, string sdp) => new() { t = "signal", kind = kind, sdp = sdp };
        public static SignalMessage Candidate(string candidate, string sdpMid, int sdpMLineIndex)
            => new() { t = "signal", kind = "candidate", candidate = candidate, sdpMid = sdpMid, sdpMLineIndex = sdpMLineIndex };

        public string ToJson() => JsonUtility.ToJson(this);

        public static SignalMessage Parse(string json)
        {
            try
            {
                var message = JsonUtility.FromJson<SignalMessage>(json);
                // JsonUtility throws ArgumentException on malformed text; that and a missing kind
                // both give null.
                return message != null && !string.IsNullOrEmpty(message.t) ? message : null;
            }
            catch (ArgumentException) { return null; }
        }
    }

    [Serializable]
    public sealed class IceServer
    {
        public string[] urls;
        public string username;
        public string credential;
    }

    /// <summary>
    /// The WebSocket a host or a guest holds with the signalling service.
    /// </summary>
    public abstract class SignalSocket : IDisposable
    {
        public const string DefaultUrl = "wss://signal.example/games/squall/net/signal";

        public enum Status { Connecting, Open, Closed }

        public abstract Status State { get; }
        public abstract void Send(string text);
        public abstract bool TryReceive(out string text);
        public abstract void Dispose();

        public static SignalSocket Open(string url) => new DesktopSignalSocket(url);
    }
}
