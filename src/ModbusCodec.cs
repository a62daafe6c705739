/*
 * Encodes and decodes Modbus PDUs and wraps them in RTU framing (slave byte plus CRC-16) or TCP
 * framing (7-byte MBAP header), for the client side (building requests, parsing responses) and the
 * server side (parsing requests, building responses). Client builders get a zeroed frame from
 * BeginFrame, fill the PDU span it hands back, then call EndFrame, which appends the CRC only for
 * RTU. Response parsers first pass the whole frame through ExtractPdu to check the transport
 * layer, then call CheckException, so an exception reply becomes a ModbusException before any
 * content check. Server helpers work on already-unwrapped PDUs and write into caller buffers. All
 * members are static and share no state.
 */
namespace Draverio.Modbus;

/// <summary>CRC-16/Modbus (poly 0xA001 reflected, init 0xFFFF).</summary>
public static class Crc16
{
    /// <summary>
    /// Starts from 0xFFFF and, for each byte, XORs it into the low byte and then shifts right eight
    /// times. After each shift the polynomial 0xA001 is XORed in whenever the bit shifted out was
    /// 1. Callers place the result low byte first, so a CRC of 0x1234 goes on the wire as 0x34 then
    /// 0x12.
    /// </summary>
    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
            {
                bool lsb = (crc & 1) != 0;
                crc >>= 1;
                if (lsb) crc ^= 0xA001;
            }
        }
        return crc;
    }
}

/// <summary>MBAP header (7 bytes) view over a buffer. Only required for Modbus TCP.</summary>
public static class MbapHeader
{
    public const int Length = 7;

    /// <summary>
    /// Writes big-endian fields into target[0..6], so target must hold at least 7 bytes. Bytes 2–3
    /// are the protocol id, always zero.
    /// </summary>
    public static void Write(Span<byte> target, ushort txnId, ushort pduLength, byte unitId)
    {
        target[0] = (byte)(txnId >> 8);
        target[1] = (byte)(txnId & 0xFF);
        target[2] = 0;
        target[3] = 0;
        // The length field counts the unit id as well as the PDU, so a 5-byte PDU gives 6.
        ushort lenField = (ushort)(pduLength + 1);   // unit + PDU
        target[4] = (byte)(lenField >> 8);
        target[5] = (byte)(lenField & 0xFF);
        target[6] = unitId;
    }

    /// <summary>
    /// Big-endian reads at fixed offsets. None checks the span length, so each needs a frame of at
    /// least 7 bytes.
    /// </summary>
    public static ushort ReadTransactionId(ReadOnlySpan<byte> frame) => (ushort)((frame[0] << 8) | frame[1]);
    public static ushort ReadLength(ReadOnlySpan<byte> frame) => (ushort)((frame[4] << 8) | frame[5]);
    public static byte ReadUnitId(ReadOnlySpan<byte> frame) => frame[6];
}

/// <summary>
/// PDU encode + parse shared across TCP and RTU.
/// </summary>
public static class ModbusCodec
{
    /// <summary>
    /// 125 registers times 2 bytes is 250, which keeps the response byte count within its single
    /// byte.
    /// </summary>
    public const int MaxRegisterCount = 125;
    public const int MaxWriteRegisterCount = 123;   // FC16 limit
    /// <summary>
    /// 2000 bits pack into 250 bytes, which also fits the one-byte byte count.
    /// </summary>
    public const int MaxBitCount = 2000;

    /// <summary>FC23 Read/Write Multiple Registers.</summary>
    public const byte ReadWriteMultipleRegistersFc = 23;
    /// <summary>FC23 write register limit (123).</summary>
    public const int MaxFc23WriteCount = 123;
    /// <summary>FC23 read register limit (125).</summary>
    public const int MaxFc23ReadCount = 125;

    /// <summary>
    /// Maps each readable kind to its read function code. Any other enum value throws rather than
    /// producing a code.
    /// </summary>
    public static byte FunctionCodeForRead(RegisterKind kind) => kind switch
    {
        RegisterKind.Coil => 0x01,
        RegisterKind.DiscreteInput => 0x02,
        RegisterKind.HoldingRegister => 0x03,
        RegisterKind.InputRegister => 0x04,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Only coils and holding registers are writable. Discrete and input registers fall to the
    /// throwing arm.
    /// </summary>
    public static byte FunctionCodeForWriteSingle(RegisterKind kind) => kind switch
    {
        RegisterKind.Coil => 0x05,
        RegisterKind.HoldingRegister => 0x06,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Single write only supports Coil/HoldingRegister."),
    };

    public static byte FunctionCodeForWriteMulti(RegisterKind kind) => kind switch
    {
        RegisterKind.Coil => 0x0F,
        RegisterKind.HoldingRegister => 0x10,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Multi write only supports Coil/HoldingRegister."),
    };

    // ───────────── Build requests ─────────────

    public static byte[] BuildReadRequest(
        byte slave,
        RegisterKind kind,
        ushort start,
        ushort count,
        bool rtu,
        ushort txnId = 0)
    {
        // Bit kinds are limited to 2000 items and register kinds to 125, the same limits
        // TryParseReadRequest applies on the server side.
        int limit = kind is RegisterKind.Coil or RegisterKind.DiscreteInput ? MaxBitCount : MaxRegisterCount;
        // A count of zero is rejected, as well as counts above the limit.
        if (count == 0 || count > limit)
            throw new ArgumentOutOfRangeException(nameof(count), count, $"Count must be 1..{limit} for {kind}.");

        // Every read PDU is 5 bytes, so an RTU frame is 8 bytes (slave, PDU, CRC) and a TCP frame
        // is 12 bytes (MBAP, PDU).
        var frame = BeginFrame(slave, pduLength: 5, rtu, txnId, out var pdu);
        pdu[0] = FunctionCodeForRead(kind);
        // Start and count go out big-endian, high byte first.
        pdu[1] = (byte)(start >> 8);
        pdu[2] = (byte)(start & 0xFF);
        pdu[3] = (byte)(count >> 8);
        pdu[4] = (byte)(count & 0xFF);

        return EndFrame(frame, pduLength: 5, rtu);
    }

    public static byte[] BuildWriteSingleRequest(
        byte slave,
        RegisterKind kind,
        ushort address,
        ushort value,
        bool rtu,
        ushort txnId = 0)
    {
        // The value is written as given. For a coil, TryParseWriteSingleRequest accepts only
        // 0x0000 and 0xFF00, so callers must pass one of those.
        var frame = BeginFrame(slave, pduLength: 5, rtu, txnId, out var pdu);
        pdu[0] = FunctionCodeForWriteSingle(kind);
        pdu[1] = (byte)(address >> 8);
        pdu[2] = (byte)(address & 0xFF);
        pdu[3] = (byte)(value >> 8);
        pdu[4] = (byte)(value & 0xFF);
        return EndFrame(frame, pduLength: 5, rtu);
    }

    public static byte[] BuildWriteMultiRequest(
        byte slave,
        RegisterKind kind,
        ushort start,
        ushort[] values,
        bool rtu,
        ushort txnId = 0)
    {
        // Validation happens before any frame is allocated, so bad input leaves nothing
        // half-built.
        ArgumentNullException.ThrowIfNull(values);
        if (values.Length == 0)
            throw new ArgumentOutOfRangeException(nameof(values), "Values must not be empty.");

        int pduLength;
        if (kind == RegisterKind.Coil)
        {
            if (values.Length > MaxBitCount)
                throw new ArgumentOutOfRangeException(nameof(values), values.Length, $"Coil count must be <= {MaxBitCount}.");
            // Coils are packed eight per byte and rounded up. For example, 10 coils need 2 bytes,
            // so pduLength is 8.
            int byteCount = (values.Length + 7) / 8;
            pduLength = 6 + byteCount;   // FC + start(2) + count(2) + byteCount(1) + data
        }
        else if (kind == RegisterKind.HoldingRegister)
        {
            if (values.Length > MaxWriteRegisterCount)
                throw new ArgumentOutOfRangeException(nameof(values), values.Length, $"Register count exceeds FC16 limit ({MaxWriteRegisterCount}).");
            // Each register takes two bytes, so 3 registers give a 12-byte PDU.
            pduLength = 6 + values.Length * 2;
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Multi write only supports Coil/HoldingRegister.");
        }

        // The frame comes from a new array, so the coil data bytes start at zero and the OR below
        // only has to set bits.
        var frame = BeginFrame(slave, pduLength, rtu, txnId, out var pdu);
        if (kind == RegisterKind.Coil)
        {
            int byteCount = (values.Length + 7) / 8;
            pdu[0] = 0x0F;
            pdu[1] = (byte)(start >> 8);
            pdu[2] = (byte)(start & 0xFF);
            pdu[3] = (byte)(values.Length >> 8);
            pdu[4] = (byte)(values.Length & 0xFF);
            pdu[5] = (byte)byteCount;
            for (int i = 0; i < values.Length; i++)
            {
                // Any nonzero value counts as on. Coil i lands in byte i/8, bit i%8 (LSB first),
                // so coil 9 sets bit 1 of the second data byte.
                if (values[i] != 0)
                    pdu[6 + i / 8] |= (byte)(1 << (i % 8));
            }
        }
        else
        {
            pdu[0] = 0x10;
            pdu[1] = (byte)(start >> 8);
            pdu[2] = (byte)(start & 0xFF);
            pdu[3] = (byte)(values.Length >> 8);
            pdu[4] = (byte)(values.Length & 0xFF);
            // Byte count is twice the register count. The 123-register cap keeps it at most 246,
            // so the byte cast cannot wrap.
            pdu[5] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++)
            {
                // Each register is written big-endian at offset 6 + 2i.
                pdu[6 + i * 2] = (byte)(values[i] >> 8);
                pdu[7 + i * 2] = (byte)(values[i] & 0xFF);
            }
        }

        return EndFrame(frame, pduLength, rtu);
    }

    // ───────────── Parse responses ─────────────

    /// <summary>
    /// Strips the transport layer and returns the values of a read response. Validates CRC (RTU) or
    /// protocol id / length (TCP). Throws <see cref="ModbusProtocolException"/> on mismatch.
    /// </summary>
    public static ushort[] ParseReadResponse(
        ReadOnlySpan<byte> frame,
        RegisterKind kind,
        bool rtu,
        out byte slave,
        ushort? count = null)
    {
        // ExtractPdu enforces minimum frame lengths that always leave at least two PDU bytes.
        var pdu = ExtractPdu(frame, rtu, out slave);
        if (pdu.Length < 2)
            throw new ModbusProtocolException($"PDU length {pdu.Length} too small.");

        // The size is taken from the response's own byte count before ParsePduInto validates it,
        // so a wrong byte count makes ParsePduInto throw rather than produce a wrongly sized
        // array.
        byte byteCount = pdu[1];
        // For bit kinds, count trims the padding bits of the last byte: 10 requested coils in a
        // 2-byte reply give 10 values, not 16. Without count, every bit of every byte is returned.
        int elementCount = kind is RegisterKind.Coil or RegisterKind.DiscreteInput
            ? count ?? (byteCount * 8)
            : (byteCount / 2);
        var result = new ushort[elementCount];
        ParsePduInto(pdu, kind, result, count);
        return result;
    }

    /// <summary>
    /// Zero-allocation variant of <see cref="ParseReadResponse(ReadOnlySpan{Byte},RegisterKind,Boolean,out Byte,Nullable{UInt16})"/>.
    /// Writes output into <paramref name="destination"/> and validates capacity upfront (throws on shortage).
    /// Returns the populated length.
    /// </summary>
    public static int ParseReadResponse(
        ReadOnlySpan<byte> frame,
        RegisterKind kind,
        bool rtu,
        Span<ushort> destination,
        out byte slave)
    {
        // No count is passed here, so coil and discrete reads expand to byteCount × 8 values. A
        // 10-coil reply with byte count 2 fills 16 slots, the last 6 being padding bits.
        var pdu = ExtractPdu(frame, rtu, out slave);
        return ParsePduInto(pdu, kind, destination);
    }

    private static int ParsePduInto(
        ReadOnlySpan<byte> pdu,
        RegisterKind kind,
        Span<ushort> destination,
        ushort? count = null)
    {
        // The exception check must come before the function-code comparison. Otherwise a reply of
        // FC|0x80 would be reported as an unexpected function code instead of a ModbusException.
        byte expectedFc = FunctionCodeForRead(kind);
        CheckException(pdu, expectedFc);

        if (pdu[0] != expectedFc)
            throw new ModbusProtocolException($"Unexpected function code 0x{pdu[0]:X2}, expected 0x{expectedFc:X2}.");

        byte byteCount = pdu[1];
        // The PDU must be exactly function code, byte count and data. Extra or missing trailing
        // bytes are both rejected.
        if (pdu.Length != 2 + byteCount)
            throw new ModbusProtocolException($"PDU length {pdu.Length} does not match byte count {byteCount}.");

        var data = pdu.Slice(2, byteCount);
        if (kind is RegisterKind.Coil or RegisterKind.DiscreteInput)
        {
            // The bit count can never exceed the bits actually received. Destination capacity is
            // checked before any write, so a short buffer is left untouched.
            int bitCount = count ?? byteCount * 8;
            if (bitCount > byteCount * 8)
                throw new ModbusProtocolException($"Requested bit count {bitCount} exceeds response payload {byteCount * 8}.");
            if (destination.Length < bitCount)
                throw new ArgumentException($"Destination {destination.Length} is smaller than expanded bit count {bitCount}.", nameof(destination));

            for (int i = 0; i < bitCount; i++)
                destination[i] = (ushort)((data[i / 8] >> (i % 8)) & 1);
            return bitCount;
        }

        // Register data must be whole 16-bit words, so an odd byte count is a protocol error.
        if ((byteCount & 1) != 0)
            throw new ModbusProtocolException($"Register response byte count {byteCount} is not even.");

        int wordCount = byteCount / 2;
        if (destination.Length < wordCount)
            throw new ArgumentException($"Destination {destination.Length} is smaller than word count {wordCount}.", nameof(destination));
        for (int i = 0; i < wordCount; i++)
            destination[i] = (ushort)((data[i * 2] << 8) | data[i * 2 + 1]);
        return wordCount;
    }

    /// <summary>Parses a write single / write multi response (echo verification).</summary>
    public static void ParseWriteResponse(ReadOnlySpan<byte> frame, bool rtu)
    {
        // The slave address is discarded, and only the function code and PDU length are checked.
        var pdu = ExtractPdu(frame, rtu, out _);
        byte fc = pdu[0];
        // For an exception reply, pdu[0] equals (fc & 0x7F) | 0x80 and the PDU has at least two
        // bytes, so CheckException always throws here.
        if ((fc & 0x80) != 0) CheckException(pdu, (byte)(fc & 0x7F));

        if (fc is 0x05 or 0x06)
        {
            // Write-single replies echo address and value, and write-multi replies echo start and
            // count. Either way the PDU is 5 bytes.
            if (pdu.Length != 5)
                throw new ModbusProtocolException($"Write single echo PDU length {pdu.Length} != 5.");
        }
        else if (fc is 0x0F or 0x10)
        {
            if (pdu.Length != 5)
                throw new ModbusProtocolException($"Write multi echo PDU length {pdu.Length} != 5.");
        }
        else
        {
            throw new ModbusProtocolException($"Unexpected function code 0x{fc:X2} in write response.");
        }
    }

    /// <summary>
    /// Does nothing unless the PDU is an exception reply for expectedFc. In that case a known code
    /// raises ModbusException and an unknown one raises ModbusProtocolException.
    /// </summary>
    private static void CheckException(ReadOnlySpan<byte> pdu, byte expectedFc)
    {
        if (pdu.Length >= 2 && pdu[0] == (expectedFc | 0x80))
        {
            byte code = pdu[1];
            if (Enum.IsDefined(typeof(ModbusExceptionCode), code))
                throw new ModbusException((ModbusExceptionCode)code);
            throw new ModbusProtocolException($"Unknown exception code 0x{code:X2} for function 0x{expectedFc:X2}.");
        }
    }

    // ───────────── Transport framing helpers ─────────────

    private static byte[] BeginFrame(byte slave, int pduLength, bool rtu, ushort txnId, out Span<byte> pdu)
    {
        // RTU puts the slave byte first and leaves the last two bytes for EndFrame's CRC. The PDU
        // span therefore covers frame[1..pduLength].
        if (rtu)
        {
            // slave(1) + pdu + crc(2)
            var frame = new byte[pduLength + 3];
            frame[0] = slave;
            pdu = frame.AsSpan(1, pduLength);
            return frame;
        }
        else
        {
            // The TCP header is written up front, since its length field depends only on
            // pduLength. The PDU span starts at offset 7 and runs to the end of the frame.
            var frame = new byte[MbapHeader.Length + pduLength];
            MbapHeader.Write(frame, txnId, (ushort)pduLength, slave);
            pdu = frame.AsSpan(MbapHeader.Length);
            return frame;
        }
    }

    /// <summary>
    /// Must run after the PDU is filled, because the CRC covers the slave byte and the PDU. TCP
    /// frames are returned unchanged.
    /// </summary>
    private static byte[] EndFrame(byte[] frame, int pduLength, bool rtu)
    {
        if (!rtu) return frame;
        // For a 5-byte PDU the CRC covers frame[0..5] and is stored in frame[6] (low byte) and
        // frame[7] (high byte).
        ushort crc = Crc16.Compute(frame.AsSpan(0, pduLength + 1));   // slave + pdu
        frame[pduLength + 1] = (byte)(crc & 0xFF);
        frame[pduLength + 2] = (byte)(crc >> 8);
        return frame;
    }

    private static ReadOnlySpan<byte> ExtractPdu(ReadOnlySpan<byte> frame, bool rtu, out byte slave)
    {
        if (rtu)
        {
            // Five bytes is the smallest RTU frame: slave, function code, one byte and two CRC
            // bytes. This leaves a PDU of at least 2 bytes.
            if (frame.Length < 5)
                throw new ModbusProtocolException($"RTU frame too short: {frame.Length} bytes.");
            ushort actual = Crc16.Compute(frame[..^2]);
            // The trailing CRC is read little-endian, matching how EndFrame writes it.
            ushort declared = (ushort)(frame[^2] | (frame[^1] << 8));
            if (actual != declared)
                throw new ModbusProtocolException($"CRC mismatch: computed 0x{actual:X4}, frame 0x{declared:X4}.");
            slave = frame[0];
            // Drops the leading slave byte and the two trailing CRC bytes.
            return frame.Slice(1, frame.Length - 3);
        }
        else
        {
            // Nine bytes is the 7-byte header plus the 2-byte minimum PDU. The transaction id is
            // not examined here.
            if (frame.Length < 9)
                throw new ModbusProtocolException($"TCP frame too short: {frame.Length} bytes.");
            if (frame[2] != 0 || frame[3] != 0)
                throw new ModbusProtocolException($"MBAP protocol id must be 0, got 0x{frame[2]:X2}{frame[3]:X2}.");
            ushort length = MbapHeader.ReadLength(frame);
            // The length field counts everything after byte 5. For example, an 11-byte frame
            // (header plus a 4-byte PDU) must declare 5.
            if (length != frame.Length - 6)
                throw new ModbusProtocolException($"MBAP length {length} does not match frame length {frame.Length - 6}.");
            slave = MbapHeader.ReadUnitId(frame);
            return frame.Slice(MbapHeader.Length);
        }
    }

    /// <summary>
    /// Takes an unwrapped PDU. Every out value is set before the first return, so callers get
    /// defaults on false. A valid PDU is exactly 5 bytes, and its count must fall within the same
    /// limits BuildReadRequest enforces.
    /// </summary>
    public static bool TryParseReadRequest(ReadOnlySpan<byte> pdu, out RegisterKind kind, out ushort start, out ushort count)
    {
        kind = RegisterKind.Coil;
        start = 0;
        count = 0;
        if (pdu.Length != 5) return false;
        switch (pdu[0])
        {
            case 0x01: kind = RegisterKind.Coil; break;
            case 0x02: kind = RegisterKind.DiscreteInput; break;
            case 0x03: kind = RegisterKind.HoldingRegister; break;
            case 0x04: kind = RegisterKind.InputRegister; break;
            default: return false;
        }
        start = (ushort)((pdu[1] << 8) | pdu[2]);
        count = (ushort)((pdu[3] << 8) | pdu[4]);
        int limit = kind is RegisterKind.Coil or RegisterKind.DiscreteInput ? MaxBitCount : MaxRegisterCount;
        return count >= 1 && count <= limit;
    }

    public static bool TryParseWriteSingleRequest(ReadOnlySpan<byte> pdu, out RegisterKind kind, out ushort address, out ushort value)
    {
        kind = RegisterKind.Coil;
        address = 0;
        value = 0;
        if (pdu.Length != 5) return false;
        switch (pdu[0])
        {
            case 0x05: kind = RegisterKind.Coil; break;
            case 0x06: kind = RegisterKind.HoldingRegister; break;
            default: return false;
        }
        address = (ushort)((pdu[1] << 8) | pdu[2]);
        value = (ushort)((pdu[3] << 8) | pdu[4]);
        // A holding-register write accepts any value. A coil write accepts only 0x0000 (off) or
        // 0xFF00 (on).
        return kind != RegisterKind.Coil || value is 0x0000 or 0xFF00;
    }

    public static bool TryParseWriteMultiRequest(
        ReadOnlySpan<byte> pdu,
        out RegisterKind kind,
        out ushort start,
        out ushort count,
        out ReadOnlySpan<byte> rawData)
    {
        kind = RegisterKind.Coil;
        start = 0;
        count = 0;
        rawData = default;
        // Six bytes is the fixed header: function code, start, count and byte count.
        if (pdu.Length < 6) return false;
        switch (pdu[0])
        {
            case 0x0F: kind = RegisterKind.Coil; break;
            case 0x10: kind = RegisterKind.HoldingRegister; break;
            default: return false;
        }
        start = (ushort)((pdu[1] << 8) | pdu[2]);
        count = (ushort)((pdu[3] << 8) | pdu[4]);
        byte byteCount = pdu[5];
        // Declared data must fill the PDU exactly. Then the byte count must match the item count,
        // for example 10 coils need 2 bytes and 3 registers need 6.
        if (pdu.Length != 6 + byteCount) return false;
        if (kind == RegisterKind.Coil)
        {
            if (count < 1 || count > MaxBitCount) return false;
            if (byteCount != (count + 7) / 8) return false;
        }
        else
        {
            if (count < 1 || count > MaxWriteRegisterCount) return false;
            if (byteCount != count * 2) return false;
        }
        // rawData is a slice of the caller's PDU, not a copy, so it is only valid while that
        // buffer is.
        rawData = pdu.Slice(6, byteCount);
        return true;
    }

    /// <summary>Writes FC read response PDU into <paramref name="dest"/>. caller must guarantee minimum capacity.</summary>
    public static int BuildReadResponsePdu(Span<byte> dest, RegisterKind kind, ReadOnlySpan<ushort> values)
    {
        byte fc = FunctionCodeForRead(kind);
        if (kind is RegisterKind.Coil or RegisterKind.DiscreteInput)
        {
            int byteCount = (values.Length + 7) / 8;
            dest[0] = fc;
            dest[1] = (byte)byteCount;
            var tail = dest.Slice(2, byteCount);
            // dest belongs to the caller and may hold old data. It is cleared first because the
            // packing loop only ORs bits in.
            tail.Clear();
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != 0)
                    tail[i / 8] |= (byte)(1 << (i % 8));
            }
            // For example, 10 coil values pack into 2 bytes, giving 4.
            return 2 + byteCount;
        }
        dest[0] = fc;
        // Registers are written big-endian after a byte count of twice the value count.
        dest[1] = (byte)(values.Length * 2);
        for (int i = 0; i < values.Length; i++)
        {
            dest[2 + i * 2] = (byte)(values[i] >> 8);
            dest[3 + i * 2] = (byte)(values[i] & 0xFF);
        }
        return 2 + values.Length * 2;
    }

    /// <summary>Writes FC15/FC16 write multi response (5-byte echo) into <paramref name="dest"/>.</summary>
    public static int BuildWriteMultiAckPdu(Span<byte> dest, byte functionCode, ushort start, ushort count)
    {
        // Echoes start and count big-endian in 5 bytes. dest needs at least that much room.
        dest[0] = functionCode;
        dest[1] = (byte)(start >> 8);
        dest[2] = (byte)(start & 0xFF);
        dest[3] = (byte)(count >> 8);
        dest[4] = (byte)(count & 0xFF);
        return 5;
    }

    /// <summary>Modbus exception 2-byte PDU: <c>FC | 0x80, EX</c>.</summary>
    public static int BuildExceptionPdu(Span<byte> dest, byte functionCode, ModbusExceptionCode code)
    {
        // Setting the high bit marks the reply as an exception, so function 0x03 becomes 0x83.
        dest[0] = (byte)(functionCode | 0x80);
        dest[1] = (byte)code;
        return 2;
    }

    // ── FC23 client request build ──────────────────────────

    /// <summary>
    /// Build FC23 (0x17) Read/Write Multiple Registers request,
    /// framed for RTU (slave + CRC) or TCP (MBAP).
    /// </summary>
    public static byte[] BuildReadWriteMultipleRequest(
        byte slaveAddress,
        ushort startWrite,
        ushort[] writeData,
        ushort startRead,
        ushort readCount,
        bool rtu,
        ushort txnId = 0)
    {
        // Both quantities are checked before allocation. Write data may hold 1..123 registers and
        // the read count must be 1..125.
        ArgumentNullException.ThrowIfNull(writeData);
        if (writeData.Length == 0 || writeData.Length > MaxFc23WriteCount)
            throw new ArgumentOutOfRangeException(nameof(writeData), $"QuantityToWrite must be 1..{MaxFc23WriteCount}.");
        if (readCount == 0 || readCount > MaxFc23ReadCount)
            throw new ArgumentOutOfRangeException(nameof(readCount), $"QuantityToRead must be 1..{MaxFc23ReadCount}.");

        // The FC23 PDU is FC(1) + rdStart(2) + rdCount(2) + wrStart(2) + wrCount(2) +
        // byteCount(1) + data. For example 2 registers give 14.
        int pduLength = 10 + writeData.Length * 2;

        // Frames inline rather than through BeginFrame/EndFrame. Two written registers give a
        // 17-byte RTU frame or a 21-byte TCP frame.
        int frameLen = rtu ? 1 + pduLength + 2 : 7 + pduLength;
        var frame = new byte[frameLen];
        int off = rtu ? 1 : 7;   // RTU slave prefix or MBAP byte offset

        var w = frame.AsSpan(off);
        // Read fields precede write fields in the PDU, although the parameters list the write side
        // first.
        w[0] = ReadWriteMultipleRegistersFc;                  // 0x17
        w[1] = (byte)(startRead >> 8);
        w[2] = (byte)(startRead & 0xFF);
        w[3] = (byte)(readCount >> 8);
        w[4] = (byte)(readCount & 0xFF);
        w[5] = (byte)(startWrite >> 8);
        w[6] = (byte)(startWrite & 0xFF);
        w[7] = (byte)(writeData.Length >> 8);
        w[8] = (byte)(writeData.Length & 0xFF);
        // At most 123 registers, so at most 246 data bytes, which fits the one-byte count.
        w[9] = (byte)(writeData.Length * 2);

        for (int i = 0; i < writeData.Length; i++)
        {
            w[10 + i * 2] = (byte)(writeData[i] >> 8);
            w[11 + i * 2] = (byte)(writeData[i] & 0xFF);
        }

        if (rtu)
        {
            // The slave byte must be in place before the CRC is computed, since the CRC covers it
            // along with the PDU.
            frame[0] = slaveAddress;
            ushort crc = Crc16.Compute(frame.AsSpan(0, frameLen - 2));
            frame[frameLen - 2] = (byte)(crc & 0xFF);   // CRC LSB
            frame[frameLen - 1] = (byte)(crc >> 8);     // CRC MSB
        }
        else
        {
            // For TCP the header is written last into the first 7 bytes, which the PDU writes
            // never touch.
            MbapHeader.Write(frame, txnId, (ushort)pduLength, slaveAddress);
        }

        return frame;
    }

    // ── FC23 server parse ──────────────────────────

    /// <summary>
    /// Validates an FC23 request PDU and extracts
    /// <c>[StartRead(2) + ReadCount(2)] + [StartWrite(2) + WriteCount(2) + ByteCount(1) + DATA(...)]</c>.
    ///
    /// <paramref name="pdu"/> is already transport-unwrapped (excludes MBAP head or RTU slave+CRC).
    /// </summary>
    public static bool TryParseReadWriteMultipleRequest(
        ReadOnlySpan<byte> pdu,
        out ushort startWrite,
        out ushort writeCount,
        out ReadOnlySpan<byte> writeData,
        out ushort startRead,
        out ushort readCount)
    {
        startWrite = 0;
        writeCount = 0;
        writeData = default;
        startRead = 0;
        readCount = 0;

        // PDU = FC(1) + RD_Start(2) + RD_Count(2) + WR_Start(2) + WR_Count(2) + WR_ByteCount(1) + DATA(N × 2)
        if (pdu.Length < 10) return false;

        // Fields are read big-endian in wire order: read range, write range, then byte count.
        startRead = (ushort)((pdu[1] << 8) | pdu[2]);
        readCount = (ushort)((pdu[3] << 8) | pdu[4]);
        startWrite = (ushort)((pdu[5] << 8) | pdu[6]);
        writeCount = (ushort)((pdu[7] << 8) | pdu[8]);
        byte byteCount = pdu[9];

        // The write count is limited to 1..123, and the byte count must be exactly twice it.
        if (writeCount == 0 || writeCount > MaxFc23WriteCount) return false;
        if (byteCount != writeCount * 2) return false;

        // Bounds check before slicing write data
        // The write values end the PDU. Extra trailing bytes are not rejected here.
        if (pdu.Length < 10 + byteCount) return false;

        // writeData is a slice of the caller's PDU, not a copy. On a false return below, the out
        // values already filled in keep their parsed values.
        writeData = pdu.Slice(10, byteCount);

        if (readCount == 0 || readCount > MaxFc23ReadCount) return false;

        return true;
    }

    /// <summary>
    /// Build FC23 response PDU (<c>FC17 + ByteCount + ReadData...</c>). caller guarantees buffer capacity.
    /// </summary>
    public static int BuildReadWriteResponsePdu(
        Span<byte> dest,
        ReadOnlySpan<ushort> readData)
    {
        // With at most 125 registers, byteCount is at most 250, so the one-byte cast on the next
        // line holds.
        ushort byteCount = (ushort)(readData.Length * 2);

        dest[0] = ReadWriteMultipleRegistersFc;
        dest[1] = (byte)byteCount;
        for (int i = 0; i < readData.Length; i++)
        {
            dest[2 + i * 2] = (byte)(readData[i] >> 8);
            dest[3 + i * 2] = (byte)(readData[i] & 0xFF);
        }

        // For example, 125 registers give 252 bytes. dest must hold at least that many.
        return 2 + byteCount;
    }
}

/// <summary>
/// Raised by CheckException when a device answers with a recognised exception code. Code carries
/// that code and the message shows it in hex.
/// </summary>
public sealed class ModbusException : Exception
{
    public ModbusException(ModbusExceptionCode code) : base($"Modbus exception response: {code} (0x{(byte)code:X2})")
    {
        Code = code;
    }

    public ModbusExceptionCode Code { get; }
}

/// <summary>
/// Raised when a frame's transport or PDU structure fails validation: bad CRC, MBAP protocol id or
/// length, wrong function code, or byte counts that don't match.
/// </summary>
public sealed class ModbusProtocolException : Exception
{
    public ModbusProtocolException(string message) : base(message) { }
}
