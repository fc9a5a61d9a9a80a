using System;
using System.Collections.Generic;

namespace Squall.Net
{
    /// <summary>
    /// Sends messages of any size over the reliable channel: each piece carries a one-byte kind
    /// (whole, more, last or batch) ahead of at most PieceSize bytes of the message.
    /// </summary>
    public static class ReliableFraming
    {
        /// <summary>
        /// Each piece on the wire is this plus one kind byte.
        /// </summary>
        public const int PieceSize = 16 * 1024;

        /// <summary>The ceiling any one message can reach.</summary>
        public const int MaxMessage = 4 * 1024 * 1024;

        public const byte Whole = 0, More = 1, Last = 2, Batch = 3;

        public static void Split(byte[] message, int length, List<byte[]> pieces)
        {
            // Throws above MaxMessage, before any piece is added.
            int count = PieceCount(length);
            for (int i = 0; i < count; i++)
            {
                var piece = new byte[Math.Min(PieceSize, length - i * PieceSize) + 1];
                WritePiece(message, length, i, piece);
                pieces.Add(piece);
            }
        }

        public static int PieceCount(int length)
        {
            if (length > MaxMessage) throw new ArgumentException($"A reliable message of {length} bytes is over the {MaxMessage} limit");
            // An empty message still takes one Whole piece. 40000 bytes gives 3 pieces: 16384,
            // 16384, 7232.
            return length <= PieceSize ? 1 : (length + PieceSize - 1) / PieceSize;
        }

        /// <summary>
        /// Writes one piece into a buffer of at least Min(PieceSize, length - i * PieceSize) + 1
        /// bytes and reports how many bytes it used, so sending allocates nothing per message.
        /// </summary>
        public static int WritePiece(byte[] message, int length, int index, byte[] into)
        {
            int offset = index * PieceSize;
            int size = Math.Min(PieceSize, length - offset);
            // A single-piece message is Whole; otherwise every piece but the final one is More.
            into[0] = length <= PieceSize ? Whole : offset + size < length ? More : Last;
            Array.Copy(message, offset, into, 1, size);
            return size + 1;
        }
    }

    /// <summary>
    /// Reassembles pieces back into messages.
    /// <para>
    /// Anything malformed fails the assembler rather than throwing: Add is called with bytes off the
    /// network. The caller is expected to close the connection when it returns false, and to stop
    /// calling once Failed is set, since the buffer may hold half a message at that point.
    /// </para>
    /// </summary>
    public sealed class ReliableAssembler
    {
        // The largest batch piece accepted, its kind byte included.
        private const int BatchMax = NetConnection.MaxBatch;

        /// <summary>The largest message it will assemble.</summary>
        public int MaxMessage = ReliableFraming.MaxMessage;

        public bool Failed { get; private set; }

        private byte[] _buffer = Array.Empty<byte>();
        private int _length;
        private bool _started;

        /// <summary>Completed messages are appended to <paramref name="messages"/>.</summary>
        public bool Add(byte[] piece, List<byte[]> messages)
        {
            if (Failed) return false;
            // An empty piece has no kind byte to read.
            if (piece == null || piece.Length < 1) return Fail();

            int size = piece.Length - 1;
            switch (piece[0])
            {
                case ReliableFraming.Whole:
                    // A Whole or Batch arriving in the middle of a split message means the stream
                    // is out of step.
                    if (_started || size > MaxMessage) return Fail();
                    var alone = new byte[size];
                    Array.Copy(piece, 1, alone, 0, size);
                    messages.Add(alone);
                    return true;

                case ReliableFraming.Batch:
                    // A batch ends exactly where the piece does; each message in it is preceded by its length.
                    if (_started || piece.Length > BatchMax) return Fail();
                    // Reads from just after the kind byte to the end of the piece.
                    _reader.Reset(piece, 1, -1);
                    while (!_reader.AtEnd)
                    {
                        uint length = _reader.ReadVarUInt();
                        // A zero length, or one running past the piece, fails the whole batch;
                        // messages already added stay in the list.
                        if (_reader.Failed || length == 0 || length > (uint)MaxMessage || length > (uint)_reader.Remaining) return Fail();
                        // Converts the reader's remaining count back to an index into the piece.
                        int position = piece.Length - _reader.Remaining;
                        var inner = new byte[(int)length];
                        Array.Copy(piece, position, inner, 0, (int)length);
                        messages.Add(inner);
                        _reader.Reset(piece, position + (int)length, -1);
                    }
                    return true;

                case ReliableFraming.More:
                case ReliableFraming.Last:
                    // Checked before growing, so a peer cannot make the buffer exceed MaxMessage.
                    if (_length + size > MaxMessage) return Fail();
                    if (_buffer.Length < _length + size) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + size));
                    Array.Copy(piece, 1, _buffer, _length, size);
                    _length += size;
                    _started = true;
                    if (piece[0] == ReliableFraming.More) return true;
                    var whole = new byte[_length];
                    Array.Copy(_buffer, whole, _length);
                    messages.Add(whole);
                    _length = 0;
                    _started = false;
                    // Let a large buffer go once the message it held is complete.
                    if (_buffer.Length > 64 * 1024) _buffer = Array.Empty<byte>();
                    return true;

                default:
                    return Fail();
            }
        }

        private bool Fail()
        {
            Failed = true;
            return false;
        }

        private readonly NetReader _reader = new(null, 0, -1);
    }
}
