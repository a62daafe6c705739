namespace Draverio.Modbus;

/// <summary>
/// Modbus RTU frames over a raw TCP byte stream (the transport used by serial-to-Ethernet
/// gateways in transparent mode). The CRC-16/Modbus is appended to each request and checked
/// on each response.
///
/// Reads are issued against the transport with a short idle timeout
/// (<c>rtuReceiveIdleTimeout</c>). When no bytes arrive within that time, the decoder is told
/// via <c>OnIdleTimeout</c> and the same pending read keeps being awaited, so that only one
/// read is ever in flight on the transport. Bytes that arrive are fed into
/// <see cref="ModbusRtuOverTcpFrameDecoder"/> until it yields a complete frame.
/// </summary>
public sealed class ModbusRtuOverTcp : ModbusProtocolBase
{
    private readonly TimeSpan _idleTimeout;
    private readonly string _host;
    private readonly int _port;

    private readonly ModbusRtuOverTcpFrameDecoder _decoder = new();
    private readonly byte[] _chunk = new byte[512];

    /// <summary>
    /// Read started on the transport but not yet consumed. It is kept across idle timeouts and
    /// cancellation so that no second read is started while it is in flight. A completed result
    /// is fed to the decoder before the next send.
    /// </summary>
    private Task<int>? _pendingRead;

    public ModbusRtuOverTcp(string host, int port, TimeSpan rtuReceiveIdleTimeout, TimeProvider? time = null)
        : base(time ?? TimeProvider.System)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(port);
        _host = host;
        _port = port;
        _idleTimeout = rtuReceiveIdleTimeout;
    }

    public ModbusRtuOverTcp(ITransport transport, TimeSpan rtuReceiveIdleTimeout, TimeProvider time)
        : base(transport, time)
    {
        _idleTimeout = rtuReceiveIdleTimeout;
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen) return Task.CompletedTask;
        Transport ??= new TcpTransport(_host, _port);
        // A read still pending from an earlier link belongs to its closed socket, so the new link
        // starts without it.
        _pendingRead = null;
        return base.OpenAsync(ct);
    }

    public override int FrameResyncCount => _decoder.FrameResyncCount;
    public override int PartialFrameDropCount => _decoder.PartialFrameDropCount;

    protected override void BindDecoder(byte slave, byte fc, ushort requestedCount)
        => _decoder.BeginTransaction(slave, fc, requestedCount);

    protected override async Task<byte[]> ReceiveFrameAsync(ushort txnId, CancellationToken ct)
    {
        while (true)
        {
            // Reuse the read still in flight after an earlier idle timeout or cancellation. It is
            // started with CancellationToken.None so that cancelling a call never abandons a read
            // that already owns _chunk.
            _pendingRead ??= Transport!.ReadAsync(_chunk, CancellationToken.None).AsTask();

            int n;
            try
            {
                // WaitAsync stops only this wait. On timeout or cancellation the underlying read
                // keeps running and stays in _pendingRead.
                n = await _pendingRead.WaitAsync(_idleTimeout, Time, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // An idle gap lets the decoder close off or drop a partial frame. The loop then
                // waits on the same read instead of starting another one.
                _decoder.OnIdleTimeout();
                continue;
            }
            catch (OperationCanceledException)
            {
                // The pending read is kept on purpose, so the next call or PrepareForSendAsync
                // picks up its bytes.
                throw;
            }
            catch
            {
                // A faulted read is finished, so it is cleared and the next loop or call starts a
                // fresh one.
                _pendingRead = null;
                throw;
            }
            _pendingRead = null;

            // A zero-byte read means the peer closed the stream. Looping would spin forever on
            // completed reads.
            if (n == 0)
                throw new IOException("Transport closed by remote peer.");

            // Only the first n bytes of _chunk are valid. A partial frame stays buffered in the
            // decoder across iterations.
            if (_decoder.Feed(_chunk.AsSpan(0, n)) is DecodeResult.Frame frame)
                return frame.Data;
        }
    }

    /// <summary>
    /// Called before a request is sent:
    ///
    /// - No pending read → true.
    /// - Pending read completed → its bytes are fed to the decoder, then true.
    /// - Pending read still running → false (only one read may be in flight).
    /// </summary>
    protected override async ValueTask<bool> PrepareForSendAsync(CancellationToken ct)
    {
        var pending = _pendingRead;
        if (pending is null) return true;
        // Starting a send while a read is still running would put a second reader on the
        // transport, so the caller is told to hold off.
        if (!pending.IsCompleted) return false;

        // The field is cleared before awaiting, so a fault below never leaves a consumed read in
        // place.
        _pendingRead = null;
        try
        {
            int n = await pending.ConfigureAwait(false);
            // Late bytes from an earlier exchange go through the decoder before the next request,
            // not to the next response.
            if (n > 0)
                _decoder.Feed(_chunk.AsSpan(0, n));
        }
        catch { }
        return true;
    }
}
