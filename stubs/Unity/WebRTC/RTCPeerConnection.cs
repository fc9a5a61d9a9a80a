// Stand-in for Unity: Unity.WebRTC's peer connection and data channels, carried over one loopback TCP stream.
// The offer's sdp names the offerer's listening address and a token; the answerer connects there on SetRemoteDescription.
// Frames are [int32 length][byte channel id][bytes]; the unreliable channel is carried reliably too.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Unity.WebRTC
{
    /// <summary>
    /// Unlike Unity.WebRTC, no ICE or SCTP runs: state changes, channel opening and message
    /// delivery are all driven by one background TCP link, with every callback posted through
    /// WebRTC.Post. Configuration, candidates and stats play no real part.
    /// </summary>
    public class RTCPeerConnection : IDisposable
    {
        private readonly Dictionary<int, RTCDataChannel> _channels = new Dictionary<int, RTCDataChannel>();
        private TcpListener _listener;
        private Socket _socket;
        private NetworkStream _stream;
        private string _token;
        private bool _closed;

        /// <summary>
        /// The configuration is ignored, so ICE servers have no effect.
        /// </summary>
        public RTCPeerConnection(ref RTCConfiguration configuration) { }

        public DelegateOnConnectionStateChange OnConnectionStateChange { get; set; }
        public DelegateOnIceCandidate OnIceCandidate { get; set; }
        public DelegateOnIceConnectionChange OnIceConnectionChange { get; set; }
        public DelegateOnIceGatheringStateChange OnIceGatheringStateChange { get; set; }
        public RTCPeerConnectionState ConnectionState { get; private set; }

        /// <summary>
        /// Channels are paired between peers by id alone, with no OnDataChannel announcement as in
        /// Unity.WebRTC, so both sides must create each channel with the same id, by default the
        /// count of channels made so far.
        /// </summary>
        public RTCDataChannel CreateDataChannel(string label, RTCDataChannelInit options = null)
        {
            var channel = new RTCDataChannel(this, options?.id ?? _channels.Count);
            _channels[channel.Id] = channel;
            if (_stream != null) channel.ReadyState = RTCDataChannelState.Open;
            return channel;
        }

        public RTCSessionDescriptionAsyncOperation CreateOffer()
        {
            if (_listener == null)
            {
                _token = Guid.NewGuid().ToString("N");
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                _ = Link(_listener, null, _token);
            }
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            return Finish(new RTCSessionDescriptionAsyncOperation
            {
                Desc = new RTCSessionDescription { type = RTCSdpType.Offer, sdp = $"loopback 127.0.0.1:{port} {_token}" },
            });
        }

        public RTCSessionDescriptionAsyncOperation CreateAnswer() => Finish(new RTCSessionDescriptionAsyncOperation
        {
            Desc = new RTCSessionDescription { type = RTCSdpType.Answer, sdp = "loopback answer " + _token },
        }, _token == null ? "No remote offer to answer" : null);

        /// <summary>
        /// The description is ignored; only gathering is reported complete, and OnIceCandidate is
        /// never raised.
        /// </summary>
        public RTCSetSessionDescriptionAsyncOperation SetLocalDescription(ref RTCSessionDescription desc) =>
            Finish(new RTCSetSessionDescriptionAsyncOperation(), null,
                () => OnIceGatheringStateChange?.Invoke(RTCIceGatheringState.Complete));

        public RTCSetSessionDescriptionAsyncOperation SetRemoteDescription(ref RTCSessionDescription desc)
        {
            string[] parts = (desc.sdp ?? "").Split(' ');
            if (parts.Length != 3 || parts[0] != "loopback")
                return Finish(new RTCSetSessionDescriptionAsyncOperation(), "Unreadable session description");
            if (desc.type == RTCSdpType.Offer)
            {
                _token = parts[2];
                _ = Link(null, parts[1], _token);
            }
            return Finish(new RTCSetSessionDescriptionAsyncOperation(), null, delegate
            {
                if (ConnectionState == RTCPeerConnectionState.New) SetState(RTCPeerConnectionState.Connecting);
            });
        }

        /// <summary>
        /// Candidates are ignored and always accepted; the link never uses them.
        /// </summary>
        public bool AddIceCandidate(RTCIceCandidate candidate) => true;

        /// <summary>
        /// A fixed host/udp pair is reported once linked, though the traffic goes over TCP; before
        /// that the report is empty.
        /// </summary>
        public RTCStatsReportAsyncOperation GetStats()
        {
            var report = new RTCStatsReport();
            if (_stream != null)
            {
                report.Stats["transport"] = new RTCTransportStats { selectedCandidatePairId = "pair" };
                report.Stats["pair"] = new RTCIceCandidatePairStats
                {
                    nominated = true, state = "succeeded", localCandidateId = "local", remoteCandidateId = "remote",
                };
                report.Stats["local"] = new RTCIceCandidateStats { candidateType = "host", protocol = "udp" };
                report.Stats["remote"] = new RTCIceCandidateStats { candidateType = "host", protocol = "udp" };
            }
            return Finish(new RTCStatsReportAsyncOperation { Value = report });
        }

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            ConnectionState = RTCPeerConnectionState.Closed;
            foreach (var channel in _channels.Values) channel.ReadyState = RTCDataChannelState.Closed;
            _listener?.Stop();
            // Only our half is shut, so what was sent still arrives; the reader disposes the socket at the far end's close.
            try { _socket?.Shutdown(SocketShutdown.Send); }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
        }

        public void Dispose() => Close();

        internal void Write(int id, byte[] data, int length)
        {
            var frame = new byte[length + 5];
            BinaryPrimitives.WriteInt32LittleEndian(frame, length);
            frame[4] = (byte)id;
            Buffer.BlockCopy(data, 0, frame, 5, length);
            try { _stream.Write(frame, 0, frame.Length); }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                throw new InvalidOperationException(e.Message, e);
            }
        }

        // The operation completes, and its step runs, on the main thread at the next frame start.
        private static T Finish<T>(T operation, string error = null, Action step = null) where T : AsyncOperationBase
        {
            WebRTC.Post(delegate
            {
                step?.Invoke();
                operation.IsError = error != null;
                operation.Error = new RTCError { message = error };
                operation.IsDone = true;
            });
            return operation;
        }

        // Background: accepts (offerer) or dials (answerer), checks the token, then reads frames until the stream ends.
        private async Task Link(TcpListener listener, string dial, string token)
        {
            Socket socket = null;
            var end = RTCPeerConnectionState.Failed;
            try
            {
                if (listener != null)
                {
                    socket = await listener.AcceptSocketAsync();
                    listener.Stop();
                }
                else
                {
                    socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPEndPoint.Parse(dial));
                }
                socket.NoDelay = true;
                var stream = new NetworkStream(socket);
                byte[] said = Encoding.ASCII.GetBytes(token), heard = new byte[said.Length];
                if (listener == null) await stream.WriteAsync(said);
                else
                {
                    await stream.ReadExactlyAsync(heard);
                    if (Encoding.ASCII.GetString(heard) != token) throw new IOException("Wrong token");
                }
                WebRTC.Post(() => Open(socket, stream));
                var header = new byte[5];
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var data = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                    await stream.ReadExactlyAsync(data);
                    int id = header[4];
                    WebRTC.Post(() => Receive(id, data));
                }
            }
            catch (EndOfStreamException) { end = RTCPeerConnectionState.Closed; }
            catch (Exception) { }
            socket?.Dispose();
            WebRTC.Post(() => End(end));
        }

        private void Open(Socket socket, NetworkStream stream)
        {
            if (_closed)
            {
                socket.Dispose();
                return;
            }
            _socket = socket;
            _stream = stream;
            foreach (var channel in _channels.Values)
                if (channel.ReadyState == RTCDataChannelState.Connecting) channel.ReadyState = RTCDataChannelState.Open;
            SetState(RTCPeerConnectionState.Connected);
        }

        private void Receive(int id, byte[] data)
        {
            if (!_closed && _channels.TryGetValue(id, out var channel) && channel.ReadyState == RTCDataChannelState.Open)
                channel.OnMessage?.Invoke(data);
        }

        private void End(RTCPeerConnectionState state)
        {
            if (_closed) return;
            _closed = true;
            foreach (var channel in _channels.Values) channel.ReadyState = RTCDataChannelState.Closed;
            SetState(state);
        }

        private void SetState(RTCPeerConnectionState state)
        {
            ConnectionState = state;
            OnConnectionStateChange?.Invoke(state);
            OnIceConnectionChange?.Invoke(state switch
            {
                RTCPeerConnectionState.Connecting => RTCIceConnectionState.Checking,
                RTCPeerConnectionState.Connected => RTCIceConnectionState.Connected,
                RTCPeerConnectionState.Failed => RTCIceConnectionState.Failed,
                _ => RTCIceConnectionState.Closed,
            });
        }
    }

    public class RTCDataChannel : IDisposable
    {
        private readonly RTCPeerConnection _connection;
        internal readonly int Id;

        internal RTCDataChannel(RTCPeerConnection connection, int id)
        {
            _connection = connection;
            Id = id;
        }

        public DelegateOnMessage OnMessage { get; set; }
        public RTCDataChannelState ReadyState { get; internal set; }

        public void Send(byte[] msg) => Send(msg, msg.Length);

        public void Send(IntPtr msgPtr, int length)
        {
            var msg = new byte[length];
            Marshal.Copy(msgPtr, msg, 0, length);
            Send(msg, length);
        }

        private void Send(byte[] msg, int length)
        {
            if (ReadyState != RTCDataChannelState.Open) throw new InvalidOperationException("The data channel is not open");
            _connection.Write(Id, msg, length);
        }

        /// <summary>
        /// Only local state changes; nothing is sent, so the far channel stays open, whereas
        /// Unity.WebRTC closes it at both ends.
        /// </summary>
        public void Close() => ReadyState = RTCDataChannelState.Closed;
        public void Dispose() => Close();
    }
}
