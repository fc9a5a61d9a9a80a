/*
 * Decodes little-endian integers, floats, 7-bit variable-length integers, zigzag signed integers
 * and length-prefixed strict UTF-8 strings from a byte range. Each read goes through Take, which
 * checks the bytes left between _position and _end. A short read sets Failed, and because Take
 * then refuses every later read, each value after it comes back as zero or empty. Reset lets one
 * reader move to a new buffer and clears Failed.
 */
using System;
using System.Text;

namespace Squall.Net
{
    /// <summary>
    /// Reads what a <see cref="NetWriter"/> wrote. Meant for strangers and
    /// liars: a short or invalid message sets Failed instead of throwing, and
    /// once Failed everything reads as zero, so a caller can read a whole
    /// message and check once at the end.
    /// </summary>
    public sealed class NetReader
    {
        /// <summary>
        /// No byte order mark, and invalid bytes throw instead of turning into replacement
        /// characters; ReadString catches that throw.
        /// </summary>
        private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);
        private byte[] _data;
        private int _position;
        private int _end;

        public NetReader(byte[] data, int offset = 0, int count = -1)
        {
            Reset(data, offset, count);
        }

        public void Reset(byte[] data, int offset = 0, int count = -1)
        {
            _data = data ?? Array.Empty<byte>();
            // The offset is clamped into the array, and a negative count means up to the end; with
            // 10 bytes, offset 4 and count 20, _end is 10.
            _position = Math.Clamp(offset, 0, _data.Length);
            _end = count < 0 ? _data.Length : Math.Min(_data.Length, _position + count);
            Failed = false;
        }

        public bool Failed { get; private set; }
        public int Remaining => _end - _position;
        public bool AtEnd => _position >= _end;

        private bool Take(int bytes)
        {
            // Once Failed, even a zero-byte take is refused, so nothing after a failure can read
            // data.
            if (Failed || _end - _position < bytes)
            {
                Failed = true;
                return false;
            }
            return true;
        }

        public byte ReadByte() { return Take(1) ? _data[_position++] : (byte)0; }
        public bool ReadBool() { return ReadByte() != 0; }

        public ushort ReadUShort()
        {
            if (!Take(2))
                return 0;
            var value = (ushort)(_data[_position] | (_data[_position + 1] << 8));
            _position += 2;
            return value;
        }

        public uint ReadUInt()
        {
            if (!Take(4))
                return 0;
            int value = _data[_position] | (_data[_position + 1] << 8) | (_data[_position + 2] << 16) | (_data[_position + 3] << 24);
            _position += 4;
            return (uint)value;
        }

        public int ReadInt() { return (int)ReadUInt(); }
        /// <summary>
        /// Low word first, then high; C# evaluates the operands left to right, so the order is
        /// fixed.
        /// </summary>
        public ulong ReadULong() { return ReadUInt() | ((ulong)ReadUInt() << 32); }
        public float ReadFloat() { return BitConverter.Int32BitsToSingle(ReadInt()); }
        public double ReadDouble() { return BitConverter.Int64BitsToDouble((long)ReadULong()); }

        public uint ReadVarUInt()
        {
            uint value = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = ReadByte();
                if (Failed)
                    return 0;

                // The fifth group must carry the rest of a 32 bit number:
                // without this, a sender could set bits the shift silently
                // throws away.
                if (shift == 28 && b > 0b1111)
                    break;

                // Seven bits per byte, lowest group first: bytes 0xAC 0x02 give 44 | (2 << 7) =
                // 300.
                value |= (uint)(b & 0x7f) << shift;
                if (b < 0x80)
                    return value;
            }
            // Only a fifth byte above 15 gets here, through the break.
            Failed = true;
            return 0;
        }

        public int ReadVarInt()
        {
            uint raw = ReadVarUInt();
            // Zigzag: raw 3 gives 1 ^ -1 = -2, and raw 4 gives 2.
            return (int)(raw >> 1) ^ -(int)(raw & 1);
        }

        public string ReadString(int maxBytes)
        {
            uint length = ReadVarUInt();
            // The length is checked against maxBytes before it is cast to int, so a huge value
            // never reaches Take as a negative count.
            if (Failed || length > maxBytes || !Take((int)length))
            {
                Failed = true;
                return "";
            }

            try
            {
                string value = Strict.GetString(_data, _position, (int)length);
                // The position moves only after a successful decode.
                _position += (int)length;
                return value;
            }
            catch (ArgumentException)
            {
                Failed = true;
                return "";
            }
        }

        public float ReadCentimetres() { return ReadVarInt() / 100f; }
        public float ReadAngle() { return Quantise.Angle(ReadUShort()); }
        /// <summary>
        /// A byte of 255 reads as 1.
        /// </summary>
        public float ReadUnit() { return ReadByte() / 255f; }
    }
}
