/*
 * Keeps a text WebSocket to a signalling service, with background receive and send loops so
 * callers only enqueue and poll. The constructor starts Run without waiting; Run connects, marks
 * the socket Open, starts SendLoop, then assembles frames into whole UTF-8 messages for
 * TryReceive. The service closing the socket, either loop ending, or Dispose sets the state to
 * Closed, after which Send drops new text.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Squall.Net
{
    public sealed class DesktopSignalSocket : SignalSocket
    {
        /// <summary>
        /// Volatile because the loops write it while the caller reads it.
        /// </summary>
        private volatile Status _state;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private readonly ConcurrentQueue<string> _received = new ConcurrentQueue<string>();
        /// <summary>
        /// Lets SendLoop block until text arrives; CompleteAdding in Dispose ends its enumeration.
        /// </summary>
        private readonly BlockingCollection<string> _outgoing = new BlockingCollection<string>();

        /// <summary>
        /// The task from Run is not kept; its failures are caught inside and show only as Closed.
        /// </summary>
        public DesktopSignalSocket(string url) => Run(new Uri(url));

        public override Status State => _state;

        public override void Send(string text)
        {
            if (_state != Status.Closed) _outgoing.Add(text);
        }

        public override bool TryReceive(out string text) =>
            _received.TryDequeue(out text);

        public override void Dispose()
        {
            _state = Status.Closed;
            // Cancellation interrupts pending awaits in both loops before the socket is disposed.
            _cancel.Cancel();
            _outgoing.CompleteAdding();
            _socket.Dispose();
        }

        private async Task Run(Uri url)
        {
            try
            {
                await _socket.ConnectAsync(url, _cancel.Token);
                _state = Status.Open;
                // Sending runs on its own task so it never stalls receiving; SendLoop awaits each
                // send, so only one is in flight at a time.
                _ = Task.Run(SendLoop);
                var buffer = new byte[16384];
                var message = new MemoryStream();
                while (!_cancel.IsCancellationRequested)
                {
                    var part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token);
                    if (part.MessageType == WebSocketMessageType.Close)
                    {
                        if (PeerLink.Verbose)
                            Debug.Log($"[Net] Signalling closed by the service: {part.CloseStatus} {part.CloseStatusDescription}");
                        break;
                    }
                    // A message can span several reads; a 40000-byte message read as 16384, 16384
                    // and 7232 bytes is decoded once, as a whole.
                    message.Write(buffer, 0, part.Count);
                    if (part.EndOfMessage)
                    {
                        // GetBuffer with Length avoids a copy, and SetLength(0) reuses the stream
                        // for the next message.
                        _received.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception error)
            {
                if (PeerLink.Verbose)
                    Debug.Log("[Net] Signalling receive ended: " + error.GetType().Name + " " + error.Message);
            }
            // Every way out of the receive loop, normal or failed, ends in Closed.
            _state = Status.Closed;
        }

        private async Task SendLoop()
        {
            try
            {
                foreach (var text in _outgoing.GetConsumingEnumerable(_cancel.Token))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cancel.Token);
                }
            }
            catch (Exception error)
            {
                if (PeerLink.Verbose)
                    Debug.Log("[Net] Signalling send ended: " + error.GetType().Name + " " + error.Message);
                // A failed send closes the whole socket as seen by callers.
                _state = Status.Closed;
            }
        }
    }
}
