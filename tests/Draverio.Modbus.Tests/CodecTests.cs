/*
 * Builds Modbus request and reply frames with ModbusCodec and checks that they parse back to the
 * same fields, and that damaged, mismatched or oversized frames throw. The RtuReply and TcpReply
 * helpers let each check write only a PDU into a scratch buffer and get back a whole RTU or MBAP
 * frame.
 */
namespace Draverio.Modbus.Tests;

public class CodecTests
{
    [Fact]
    public void FramesBuilt_ParseBack()
    {
        // The ASCII digits 1 to 9 are the usual CRC check input, and 0x4B37 is the result the
        // Modbus CRC-16 must give for them.
        Assert.Equal(0x4B37, Crc16.Compute("123456789"u8));

        byte[] tcp = ModbusCodec.BuildReadRequest(3, RegisterKind.HoldingRegister, 0x0102, 2, rtu: false, txnId: 0xBEEF);
        Assert.Equal(0xBEEF, MbapHeader.ReadTransactionId(tcp));
        // The MBAP length counts the unit byte plus the 5-byte PDU (FC, start, count): 1 + 5 = 6.
        Assert.Equal(6, MbapHeader.ReadLength(tcp));
        Assert.Equal(3, MbapHeader.ReadUnitId(tcp));
        Assert.True(ModbusCodec.TryParseReadRequest(tcp.AsSpan(MbapHeader.Length), out var kind, out ushort start, out ushort count));
        Assert.Equal((RegisterKind.HoldingRegister, (ushort)0x0102, (ushort)2), (kind, start, count));

        byte[] rtu = ModbusCodec.BuildWriteMultiRequest(3, RegisterKind.Coil, 4, [1, 0, 1, 1, 0, 0, 0, 0, 1], rtu: true);
        Assert.Equal(Crc16.Compute(rtu.AsSpan(0, rtu.Length - 2)), rtu[^2] | rtu[^1] << 8);
        // The RTU PDU sits between the slave byte and the two CRC bytes, hence offset 1 and length
        // minus 3.
        Assert.True(ModbusCodec.TryParseWriteMultiRequest(rtu.AsSpan(1, rtu.Length - 3), out kind, out start, out count, out var data));
        Assert.Equal((RegisterKind.Coil, (ushort)4, (ushort)9), (kind, start, count));
        // Nine coils pack low bit first: 1,0,1,1,0,0,0,0 gives 1 + 4 + 8 = 0x0D, and the ninth
        // coil sets bit 0 of a second byte.
        Assert.Equal(new byte[] { 0x0D, 0x01 }, data.ToArray());

        Assert.True(ModbusCodec.TryParseWriteSingleRequest(ModbusCodec.BuildWriteSingleRequest(3, RegisterKind.Coil, 1, 0xFF00, rtu: false).AsSpan(MbapHeader.Length), out kind, out _, out ushort value));
        Assert.Equal((RegisterKind.Coil, (ushort)0xFF00), (kind, value));

        // FC23 lays out the read fields first: read 6 from 0x0003, write 00FF x3 at 0x000E.
        byte[] fc23 = ModbusCodec.BuildReadWriteMultipleRequest(3, 0x0E, [0xFF, 0xFF, 0xFF], 0x03, 6, rtu: false);
        Assert.Equal(new byte[] { 0x17, 0, 3, 0, 6, 0, 0x0E, 0, 3, 6, 0, 0xFF, 0, 0xFF, 0, 0xFF }, fc23[MbapHeader.Length..]);
        // The parser hands back the write fields first, though the wire carries the read fields
        // first.
        Assert.True(ModbusCodec.TryParseReadWriteMultipleRequest(fc23.AsSpan(MbapHeader.Length), out ushort ws, out ushort wc, out var wd, out ushort rs, out ushort rc));
        Assert.Equal(((ushort)0x0E, (ushort)3, (ushort)3, (ushort)6), (ws, wc, rs, rc));
        Assert.Equal(new byte[] { 0, 0xFF, 0, 0xFF, 0, 0xFF }, wd.ToArray());

        byte[] reply = RtuReply(3, pdu => ModbusCodec.BuildReadResponsePdu(pdu, RegisterKind.HoldingRegister, [0x1234, 5]));
        Assert.Equal(new ushort[] { 0x1234, 5 }, ModbusCodec.ParseReadResponse(reply, RegisterKind.HoldingRegister, rtu: true, out byte slave));
        Assert.Equal(3, slave);
        byte[] coils = TcpReply(pdu => ModbusCodec.BuildReadResponsePdu(pdu, RegisterKind.Coil, [1, 0, 1]));
        // A coil reply carries whole bytes, so the trailing 3 keeps only three of the eight bits
        // in its one data byte.
        Assert.Equal(new ushort[] { 1, 0, 1 }, ModbusCodec.ParseReadResponse(coils, RegisterKind.Coil, rtu: false, out _, 3));
        ModbusCodec.ParseWriteResponse(TcpReply(pdu => ModbusCodec.BuildWriteMultiAckPdu(pdu, 0x10, 0, 2)), rtu: false);
    }

    [Fact]
    public void BadFrames_Throw()
    {
        byte[] reply = RtuReply(1, pdu => ModbusCodec.BuildReadResponsePdu(pdu, RegisterKind.HoldingRegister, [1]));
        // Flipping the high CRC byte must fail the check.
        reply[^1] ^= 0xFF;
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.ParseReadResponse(reply, RegisterKind.HoldingRegister, true, out _));

        byte[] tcp = TcpReply(pdu => ModbusCodec.BuildReadResponsePdu(pdu, RegisterKind.HoldingRegister, [1]));
        // The frame is one byte shorter than its byte count promises.
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.ParseReadResponse(tcp.AsSpan(0, tcp.Length - 1), RegisterKind.HoldingRegister, false, out _));
        // A function code 3 reply parsed as an input-register read, which expects code 4, is a
        // mismatch.
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.ParseReadResponse(tcp, RegisterKind.InputRegister, false, out _));

        // An exception PDU (FC 0x83 plus a code) surfaces as ModbusException carrying that code,
        // not as a protocol error.
        var ex = Assert.Throws<ModbusException>(() => ModbusCodec.ParseReadResponse(TcpReply(pdu => ModbusCodec.BuildExceptionPdu(pdu, 0x03, ModbusExceptionCode.SlaveDeviceBusy)), RegisterKind.HoldingRegister, false, out _));
        Assert.Equal(ModbusExceptionCode.SlaveDeviceBusy, ex.Code);
        // A write answered with an exception code of 0x07, or with a read reply, counts as a
        // protocol error.
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.ParseWriteResponse(TcpReply(pdu => ModbusCodec.BuildExceptionPdu(pdu, 0x06, (ModbusExceptionCode)0x07)), false));
        Assert.Throws<ModbusProtocolException>(() => ModbusCodec.ParseWriteResponse(TcpReply(pdu => ModbusCodec.BuildReadResponsePdu(pdu, RegisterKind.HoldingRegister, [1])), false));

        // 2001 coils and 124 registers are both refused before any frame is built.
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusCodec.BuildReadRequest(1, RegisterKind.Coil, 0, 2001, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusCodec.BuildWriteMultiRequest(1, RegisterKind.HoldingRegister, 0, new ushort[124], false));
        // FC16 for two registers needs a byte count of 4; this frame says 3, so parsing fails.
        Assert.False(ModbusCodec.TryParseWriteMultiRequest([0x10, 0, 0, 0, 2, 3, 0, 0, 0], out _, out _, out _, out _));
    }

    /// <summary>
    /// Runs the builder on a 256-byte scratch buffer, keeps the length it returns, and wraps slave
    /// and PDU into an RTU frame with its CRC.
    /// </summary>
    private static byte[] RtuReply(byte slave, Func<byte[], int> buildPdu)
    {
        var pdu = new byte[256];
        int length = buildPdu(pdu);
        return Loopback.RtuFrame([slave, .. pdu[..length]]);
    }

    private static byte[] TcpReply(Func<byte[], int> buildPdu)
    {
        var pdu = new byte[256];
        int length = buildPdu(pdu);
        var frame = new byte[MbapHeader.Length + length];
        // Write takes the PDU length, and the stored field then counts the unit byte too, as the 6
        // read back above for a 5-byte PDU shows; transaction and unit are both 1.
        MbapHeader.Write(frame, 1, (ushort)length, 1);
        pdu.AsSpan(0, length).CopyTo(frame.AsSpan(MbapHeader.Length));
        return frame;
    }
}
