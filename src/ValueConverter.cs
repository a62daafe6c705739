/*
 * Converts between Modbus 16-bit register words and numbers. Reading passes the words through
 * ToCanonicalBytes, which uses the word order to build big-endian bytes, then parses the requested
 * type, and ApplyScale turns that raw value into a scaled one. TryEncode runs the other way: it
 * unscales, checks range and rounds, writes big-endian bytes, and FromCanonicalBytes restores the
 * device's word order. RegisterCount sets how many words each type spans in both directions.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace Draverio.Modbus;

public static class ValueConverter
{
    /// <summary>
    /// Any enum value not listed here throws, which stops ReadRaw and TryEncode from reaching their
    /// own switches with it.
    /// </summary>
    public static int RegisterCount(ModbusDataType type) => type switch
    {
        ModbusDataType.Int16 or ModbusDataType.UInt16 or ModbusDataType.Bit => 1,
        ModbusDataType.Int32 or ModbusDataType.UInt32 or ModbusDataType.Float32 => 2,
        ModbusDataType.Int64 or ModbusDataType.UInt64 or ModbusDataType.Float64 => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
    };

    public static double ReadRaw(ReadOnlySpan<ushort> regs, ModbusDataType type, WordOrder order, int? bitIndex = null)
    {
        // Extra registers are allowed; only the first RegisterCount(type) words are sliced off and
        // used.
        if (regs.Length < RegisterCount(type))
        {
            throw new ArgumentException($"Need {RegisterCount(type)} registers for {type}, got {regs.Length}.", nameof(regs));
        }
        if (type == ModbusDataType.Bit)
        {
            if (bitIndex == null || bitIndex < 0 || bitIndex > 15)
            {
                throw new ArgumentOutOfRangeException(nameof(bitIndex), bitIndex, "Bit type requires bitIndex 0..15.");
            }
            // Word order is not applied to Bit; e.g. regs[0]=0x0005 with bitIndex 2 gives (5 >> 2)
            // & 1 = 1.
            return (regs[0] >> bitIndex.Value) & 1;
        }

        // Eight bytes fit the largest type (four words); only the first RegisterCount*2 bytes are
        // filled, and every read below starts at index 0.
        Span<byte> bytes = stackalloc byte[8];
        ToCanonicalBytes(regs[..RegisterCount(type)], order, bytes);
        return type switch
        {
            // A single word still takes the byte swap of BADC and DCBA; 0xFFFF reads as -1 for Int16.
            ModbusDataType.Int16 => BinaryPrimitives.ReadInt16BigEndian(bytes),
            ModbusDataType.UInt16 => BinaryPrimitives.ReadUInt16BigEndian(bytes),
            ModbusDataType.Int32 => BinaryPrimitives.ReadInt32BigEndian(bytes),
            ModbusDataType.UInt32 => BinaryPrimitives.ReadUInt32BigEndian(bytes),
            ModbusDataType.Float32 => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(bytes)),
            ModbusDataType.Int64 => BinaryPrimitives.ReadInt64BigEndian(bytes),
            ModbusDataType.UInt64 => BinaryPrimitives.ReadUInt64BigEndian(bytes),
            ModbusDataType.Float64 => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(bytes)),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }

    /// <summary>
    /// For example, raw 1234 with scale 0.1 and offset -50 gives 73.4.
    /// </summary>
    public static double ApplyScale(double raw, double scale, double offset) => raw * scale + offset;

    public static bool TryNormalizeDigital(object? value, out bool digital)
    {
        digital = false;
        switch (value)
        {
            case bool b:
                digital = b;
                return true;
            // A numeric value counts only when it converts to exactly 0 or 1; 0.5 or 2 returns
            // false with digital left false.
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (d == 0d) return true;
                if (d == 1d) { digital = true; return true; }
                return false;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// The inverse of ReadRaw and ApplyScale: raw = (value - offset) / scale, laid out big-endian in
    /// RegisterCount(type) words and then put into <paramref name="order"/>. Returns false when the
    /// type cannot hold the value; Bit is refused, since one bit cannot be written as a whole word.
    /// </summary>
    public static bool TryEncode(double value, ModbusDataType type, WordOrder order, double scale, double offset, out ushort[] regs)
    {
        regs = [];
        // A zero scale makes raw infinite or NaN, and every integer branch then returns false.
        double raw = (value - offset) / scale;
        ulong bits;
        switch (type)
        {
            case ModbusDataType.Float32:
                float f = (float)raw;
                // A finite value beyond float's range would turn into infinity.
                if (float.IsInfinity(f) && double.IsFinite(raw)) return false;
                bits = (uint)BitConverter.SingleToInt32Bits(f);
                break;
            case ModbusDataType.Float64:
                bits = (ulong)BitConverter.DoubleToInt64Bits(raw);
                break;
            case ModbusDataType.UInt64:
                // The decimal path covers the whole ulong range, which the long-based check in the
                // default branch could not; e.g. raw 2.5 rounds to 3.
                if (double.IsNaN(raw) || !TryRoundToDecimal(raw, out decimal d) || d < 0 || d > ulong.MaxValue) return false;
                bits = (ulong)d;
                break;
            case ModbusDataType.Bit:
                return false;
            default:
                // Rounding happens before the range check, so raw 32767.5 becomes 32768 and is
                // refused for Int16.
                if (double.IsNaN(raw) || !TryRoundToInt64(raw, out long v)) return false;
                (long min, long max) = type switch
                {
                    ModbusDataType.Int16 => (short.MinValue, short.MaxValue),
                    ModbusDataType.UInt16 => (ushort.MinValue, ushort.MaxValue),
                    ModbusDataType.Int32 => (int.MinValue, int.MaxValue),
                    ModbusDataType.UInt32 => (uint.MinValue, uint.MaxValue),
                    ModbusDataType.Int64 => (long.MinValue, long.MaxValue),
                    _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
                };
                if (v < min || v > max) return false;
                // The unchecked cast keeps the two's complement bits, so negative values end up in
                // the low bytes read by ToCanonicalBytes.
                bits = unchecked((ulong)v);
                break;
        }
        // The low RegisterCount(type) words of the 8 big-endian bytes hold the value; for signed
        // types that is its two's complement, e.g. -1 as Int16 gives FF FF.
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, bits);
        // For example, Int32 keeps bytes[4..8]; Float32 bits come from a uint, so the higher bytes
        // stay zero.
        regs = FromCanonicalBytes(bytes[(8 - RegisterCount(type) * 2)..], order);
        return true;
    }

    private static bool TryRoundToInt64(double rawReal, out long v)
    {
        v = 0;
        // The bounds are long's range (-2^63 up to, not including, 2^63), so the cast below cannot
        // overflow.
        if (rawReal < long.MinValue || rawReal >= 9223372036854775808d) return false;
        // Midpoints move away from zero, so -2.5 becomes -3 and 2.5 becomes 3.
        v = (long)Math.Round(rawReal, 0, MidpointRounding.AwayFromZero);
        return true;
    }

    private static bool TryRoundToDecimal(double rawReal, out decimal v)
    {
        v = default;
        // The bounds stay just inside decimal's range of about ±7.92e28, so the cast below cannot
        // overflow.
        if (rawReal < -7.9e28 || rawReal > 7.9e28) return false;
        v = decimal.Round((decimal)rawReal, 0, MidpointRounding.AwayFromZero);
        return true;
    }

    internal static void ToCanonicalBytes(ReadOnlySpan<ushort> regs, WordOrder order, Span<byte> bytes)
    {
        int len = regs.Length;
        for (int i = 0; i < len; i++)
        {
            // CDAB and DCBA take the words from last to first; BADC and DCBA also swap the bytes
            // in each word, e.g. [0x1234, 0x5678] in DCBA gives bytes 78 56 34 12.
            ushort w = regs[(order is WordOrder.CDAB or WordOrder.DCBA) ? len - 1 - i : i];
            byte hi = (byte)(w >> 8);
            byte lo = (byte)(w & 0xFF);
            if (order is WordOrder.BADC or WordOrder.DCBA)
            {
                bytes[i * 2] = lo;
                bytes[i * 2 + 1] = hi;
            }
            else
            {
                bytes[i * 2] = hi;
                bytes[i * 2 + 1] = lo;
            }
        }
    }

    /// <summary>
    /// The inverse of ToCanonicalBytes for the same order; an odd trailing byte is ignored.
    /// </summary>
    internal static ushort[] FromCanonicalBytes(ReadOnlySpan<byte> canonical, WordOrder order)
    {
        int wordCount = canonical.Length / 2;
        var result = new ushort[wordCount];
        for (int i = 0; i < wordCount; i++)
        {
            byte hi = canonical[i * 2];
            byte lo = canonical[i * 2 + 1];
            ushort w = (ushort)((hi << 8) | lo);
            if (order == WordOrder.BADC || order == WordOrder.DCBA)
            {
                // The swap within each word is undone for BADC and DCBA before the word is placed.
                w = (ushort)((w >> 8) | ((w & 0xFF) << 8));
            }
            // Words are written back from last to first for CDAB and DCBA, which mirrors the index
            // choice in ToCanonicalBytes.
            result[order is WordOrder.CDAB or WordOrder.DCBA ? wordCount - 1 - i : i] = w;
        }
        return result;
    }
}
