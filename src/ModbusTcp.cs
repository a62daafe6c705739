namespace Draverio.Modbus;

/// <summary>
/// Modbus TCP (MBAP) over a raw TCP stream.
/// Each response is read as the 7-byte header followed by the remaining bytes given by the
/// header's length field.
/// </summary>
public sealed class ModbusTcp : ModbusProtocolBase
{
    private readonly string _host;
    private readonly int _port;
    private readonly byte[] _headerBuf = new byte[MbapHeader.Length];

    public ModbusTcp(string host, int port, TimeProvider? time = null)
        : base(time ?? TimeProvider.System)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(port);
        _host = host;
        _port = port;
    }

    public ModbusTcp(ITransport transport, TimeProvider time)
        : base(transport, time) { }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen) return Task.CompletedTask;
        Transport ??= new TcpTransport(_host, _port);
        return base.OpenAsync(ct);
    }

    protected override bool IsModbusTcp => true;

    // ModbusTcp (MBAP) does not use the RTU frame decoder.
    public override int FrameResyncCount => 0;
    public override int PartialFrameDropCount => 0;

    protected override async Task<byte[]> ReceiveFrameAsync(ushort txnId, CancellationToken ct)
    {
        while (true)
        {
            // The header is read into a reused buffer and copied out before the body read, so the
            // returned frame never aliases _headerBuf.
            await ReadExactIntoAsync(_headerBuf, ct).ConfigureAwait(false);
            ushort len = MbapHeader.ReadLength(_headerBuf);
            // The length field counts the unit id and the PDU. Below 2 there would be no function
            // code, and the body size would come out at zero.
            if (len < 2)
                throw new ModbusProtocolException($"MBAP length {len} too small.");
            // The length already includes the unit id byte at header index 6. For example len 6
            // gives 7 - 1 + 6 = 12 total bytes.
            int totalFrameBytes = MbapHeader.Length - 1 + len;

            var frame = new byte[totalFrameBytes];
            _headerBuf.CopyTo(frame, 0);
            // The body lands right after the 7 header bytes, so the buffer ends up holding one
            // contiguous MBAP frame.
            await ReadExactIntoAsync(frame.AsMemory(MbapHeader.Length), ct).ConfigureAwait(false);

            // Discard frames of an older transaction so their payload is not taken as this one's.
            if (MbapHeader.ReadTransactionId(frame) != txnId)
                continue;

            return frame;
        }
    }
}
