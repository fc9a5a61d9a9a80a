/*
 * Builds a growable little-endian byte buffer. Each Write call appends at Length and asks Need for
 * room first. Buffer exposes the backing array, which is valid only up to Length, while ToArray
 * copies that prefix out. Quantise turns floats into clamped fixed-point integers, angles and
 * bytes, which the last three writers append.
 */
using System;
using System.Text;

namespace Squall.Net
{
    public sealed class NetWriter
    {
        private byte[] _buffer;

        /// <summary>
        /// Any capacity below 16 is raised to 16, so the array is never empty and doubling in Need
        /// always adds room.
        /// </summary>
        public NetWriter(int capacity = 256)
        {
            _buffer = new byte[Math.Max(16, capacity)];
        }

        public int Length { get; private set; }
        public byte[] Buffer => _buffer;
        public void Clear() => Length = 0;
        /// <summary>
        /// Truncate can only shorten: Clamp keeps the new length within 0 to the current Length.
        /// </summary>
        public void Truncate(int length) => Length = Math.Clamp(length, 0, Length);

        public void SetByte(int at, byte value)
        {
            if (at < 0 || at >= Length) throw new ArgumentOutOfRangeException(nameof(at));
            _buffer[at] = value;
        }

        public byte[] ToArray()
        {
            var result = new byte[Length];
            Array.Copy(_buffer, result, Length);
            return result;
        }

        private void Need(int bytes)
        {
            if (Length + bytes <= _buffer.Length) return;
            // The array grows to twice its size, or to exactly what is needed if that is larger.
            // For example, 256 bytes holding 250 and needing 20 more becomes 512. Resize replaces
            // the array, so a Buffer reference taken earlier goes stale.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Length + bytes));
        }

        public void WriteByte(byte value)
        {
            Need(1);
            _buffer[Length++] = value;
        }

        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

        public void WriteUShort(ushort value)
        {
            Need(2);
            _buffer[Length++] = (byte)value;
            _buffer[Length++] = (byte)(value >> 8);
        }

        public void WriteUInt(uint value)
        {
            Need(4);
            _buffer[Length++] = (byte)value;
            _buffer[Length++] = (byte)(value >> 8);
            _buffer[Length++] = (byte)(value >> 16);
            _buffer[Length++] = (byte)(value >> 24);
        }

        public void WriteInt(int value) => WriteUInt((uint)value);

        public void WriteULong(ulong value)
        {
            WriteUInt((uint)value);
            WriteUInt((uint)(value >> 32));
        }

        public void WriteFloat(float value) => WriteInt(BitConverter.SingleToInt32Bits(value));
        public void WriteDouble(double value) => WriteULong((ulong)BitConverter.DoubleToInt64Bits(value));

        /// <summary>
        /// Each byte carries seven bits, lowest first, with the high bit set on every byte but the
        /// last. For example, 300 is written as 0xAC then 0x02.
        /// </summary>
        public void WriteVarUInt(uint value)
        {
            while (value >= 0x80)
            {
                WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            WriteByte((byte)value);
        }

        /// <summary>
        /// Zigzag maps small negatives to small unsigned values: -1 becomes 1 and 1 becomes 2, so
        /// both fit in one byte.
        /// </summary>
        public void WriteVarInt(int value) => WriteVarUInt((uint)((value << 1) ^ (value >> 31)));

        public void WriteBytes(byte[] data, int offset, int count)
        {
            Need(count);
            Array.Copy(data, offset, _buffer, Length, count);
            Length += count;
        }

        public void WriteString(string value)
        {
            value ??= "";
            int count = Encoding.UTF8.GetByteCount(value);
            // The prefix is the UTF-8 byte count, not the character count, and a null string is
            // written as empty.
            WriteVarUInt((uint)count);
            Need(count);
            Encoding.UTF8.GetBytes(value, 0, value.Length, _buffer, Length);
            Length += count;
        }

        public void WriteCentimetres(float metres) => WriteVarInt(Quantise.Centimetres(metres));
        public void WriteAngle(float degrees) => WriteUShort(Quantise.Angle(degrees));
        public void WriteUnit(float value) => WriteByte(Quantise.Unit(value));
    }

    /// <summary>Range-limited fixed point values used for small motion updates.</summary>
    public static class Quantise
    {
        public const float MaxMetres = 21000f;

        /// <summary>
        /// NaN becomes 0, and values are clamped before scaling. For example, 1.234 m gives 123.
        /// </summary>
        public static int Centimetres(float metres) => (int)Math.Round(
            Math.Clamp(float.IsNaN(metres) ? 0f : metres, -MaxMetres, MaxMetres) * 100.0, MidpointRounding.AwayFromZero);

        public static ushort Angle(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return 0;
            double turns = degrees / 360.0;
            // Only the fraction of a turn is kept, so -90 degrees becomes 0.75 turn, or 49152. The
            // mask wraps a round-up to 65536 back to 0.
            turns -= Math.Floor(turns);
            return (ushort)((int)Math.Round(turns * 65536.0) & 0xffff);
        }

        public static float Angle(ushort value) => value * (360f / 65536f);

        /// <summary>
        /// The value is clamped to 0..1 and scaled to 0..255. For example, 0.5 gives 127.5, which
        /// rounds away from zero to 128.
        /// </summary>
        public static byte Unit(float value) => (byte)Math.Round(
            Math.Clamp(float.IsNaN(value) ? 0f : value, 0f, 1f) * 255.0, MidpointRounding.AwayFromZero);
    }
}
