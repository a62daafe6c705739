using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace Draverio.Modbus;

/// <summary>Lightweight Modbus-TCP server (MBAP framing) for Modbus-TCP/RTU-over-TCP/Serial testing.</summary>
public sealed class ModbusTcpServer : IAsyncDisposable
{
    // MBAP length field = unit id + PDU; requests with a larger length field are rejected.
    private const int MaxMbapLength = 260;

    /// <summary>
    /// Bind address is required and fixed for the life of the instance; port 0 lets the OS pick,
    /// read back through Port after start.
    /// </summary>
    private readonly IPAddress _address;
    private readonly int _port;
    private readonly int _maxConnections;
    /// <summary>
    /// Maps an MBAP unit id to its data store; a null result answers the request with
    /// IllegalDataAddress rather than dropping it.
    /// </summary>
    private readonly Func<byte, ISlaveDataStore?> _slaveResolver;
    private readonly ILogger? _logger;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    /// <summary>
    /// Start and stop flip this with CompareExchange, so concurrent StartAsync or StopAsync calls
    /// run their body at most once per transition.
    /// </summary>
    private int _running; // 0 = stopped, 1 = running (CompareExchange guard).
    /// <summary>
    /// Keyed by socket so StopAsync can force-close every open client and then await each
    /// connection task.
    /// </summary>
    private readonly ConcurrentDictionary<Socket, Task> _connections = new();
    /// <summary>
    /// Capacity 1: the accept loop releases it exactly once per start, and StartAsync waits on it
    /// before returning.
    /// </summary>
    private SemaphoreSlim _startedGate = new(0, 1); // released by AcceptLoop once it begins running.

    /// <summary>
    /// Invoked for every Modbus frame (MBAP + PDU) received and every response sent,
    /// before any exception/unknown-FC handling — so a rejected/invalid frame produces an
    /// inbound event followed by its outbound exception response. Observability hook.
    /// The bool is false for an inbound request and true for an outbound response.
    /// </summary>
    public event Action<ReadOnlyMemory<byte>, bool>? FrameTraced;

    /// <summary>
    /// maxConnections must be positive; port is not range-checked here and fails only when the
    /// listener binds.
    /// </summary>
    public ModbusTcpServer(IPAddress address, int port,
        Func<byte, ISlaveDataStore?> slaveResolver, ILogger? logger = null, int maxConnections = 64)
    {
        _address = address ?? throw new ArgumentNullException(nameof(address));
        _port = port;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxConnections);
        _maxConnections = maxConnections;
        _slaveResolver = slaveResolver ?? throw new ArgumentNullException(nameof(slaveResolver));
        _logger = logger;
    }

    /// <summary>Number of client connections currently open. Test/diagnostics observability.</summary>
    public int ActiveConnections => _connections.Count;

    /// <summary>Maximum concurrent client connections accepted.</summary>
    public int MaxConnections => _maxConnections;

    /// <summary>Whether the listener is currently running. Test observability.</summary>
    public bool IsRunning => Volatile.Read(ref _running) == 1;

    /// <summary>The actual bound port (resolves <c>0</c> to the OS-assigned port once started).</summary>
    public int Port { get; private set; }

    /// <summary>
    /// Completes once the accept loop is actually running (i.e. the listener is bound), so a dialing client
    /// can never out-race it — without this, a just-started loop may not have entered <c>AcceptSocketAsync</c>
    /// yet and a fresh connection's bytes could sit in the kernel backlog unread, flaking client-isolation tests.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // A second StartAsync while running returns at once without waiting for the gate.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return; // already running
        try
        {
            // A fresh gate per start, so a release left over from a previous run cannot satisfy
            // this wait early.
            _startedGate.Dispose();
            _startedGate = new SemaphoreSlim(0, 1);
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _listener = new TcpListener(_address, _port);
            _listener.Start();
            // Read after Start so a requested port of 0 resolves to the real bound port.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptLoop = AcceptLoopAsync(_listener, _cts.Token);
            // Cancelling ct here aborts the wait, lands in the catch below and rolls the server
            // back to stopped.
            await _startedGate.WaitAsync(_cts.Token).ConfigureAwait(false);
            _logger?.LogDebug("ModbusTcpServer started on {Address}:{Port}.", _address, Port);
        }
        catch
        {
            // Resets the guard first so a later StartAsync can try again after a bind failure.
            Interlocked.Exchange(ref _running, 0);
            _listener?.Stop();
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _listener = null;
            _acceptLoop = null;
            throw;
        }
    }

    public async Task StopAsync()
    {
        // Only the caller that moves the state from 1 to 0 tears down; other calls return without
        // waiting for shutdown.
        if (Interlocked.CompareExchange(ref _running, 0, 1) != 1) return;
        // Stopping the listener before cancelling makes a pending accept fail, and the accept loop
        // treats that as a break.
        _listener?.Stop();
        if (_cts is not null) await _cts.CancelAsync().ConfigureAwait(false);
        // Force-close open client connections so their ConnectionLoopAsync reads unblock promptly.
        foreach (var socket in _connections.Keys) CloseSocket(socket);
        // The accept loop is awaited before the connection tasks so no new connection is added
        // while they are gathered.
        if (_acceptLoop is not null) await _acceptLoop.ConfigureAwait(false);
        // Connection tasks catch their own exceptions, so this wait ends once every socket loop
        // has exited.
        await Task.WhenAll(_connections.Values).ConfigureAwait(false);
        _cts?.Dispose(); _cts = null;
        _listener = null; _acceptLoop = null;
        _logger?.LogDebug("ModbusTcpServer stopped.");
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        // Released before the first accept; the listener is already bound, so early connections
        // wait in the backlog until accepted.
        _startedGate.Release(); // signal StartAsync that the loop is live (the listener is bound)
        while (!ct.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; } // listener stopped while a blocking AcceptSocket was pending — harmless on shutdown
            // Responses are single small frames; disabling Nagle keeps each one from being delayed
            // behind an ACK.
            socket.NoDelay = true;

            // SECURITY: cap to _maxConnections concurrent clients. A peer opening connections faster
            // than they're reaped would otherwise grow `_connections` without bound. Reject (close) once
            // at cap. The dictionary is reaped eagerly by ConnectionLoopAsync's finally below, so this is
            // a coarse guard, not an exact backlog cap — adequate against pathological-reconnect DoS.
            if (_connections.Count >= _maxConnections)
            {
                _logger?.LogWarning("ModbusTcpServer connection limit {MaxConnections} reached, rejecting new connection from {Remote}.",
                    _maxConnections, socket.RemoteEndPoint);
                CloseSocket(socket);
                continue;
            }

            // The socket is recorded before its handler runs, so the handler's finally always
            // finds and reaps it; the task replaces the placeholder only while the entry stands.
            _connections[socket] = Task.CompletedTask;
            // Task.Run keeps a slow or blocking handler from stalling the accept loop.
            var task = Task.Run(() => ConnectionLoopAsync(socket, ct));
            _connections.TryUpdate(socket, task, Task.CompletedTask);
        }
    }

    private async Task ConnectionLoopAsync(Socket socket, CancellationToken ct)
    {
        // 266 bytes: 6 MBAP bytes before the length field plus the largest accepted length of 260.
        var reqBuf = ArrayPool<byte>.Shared.Rent(6 + MaxMbapLength);  // 6-byte MBAP prefix + max length field.
        // 263 bytes covers a 7-byte header plus the largest response PDU built here.
        var respBuf = ArrayPool<byte>.Shared.Rent(263);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Read MBAP header (7 bytes) at a time.
                if (!await ReadExactAsync(socket, reqBuf.AsMemory(0, MbapHeader.Length), ct).ConfigureAwait(false))
                    break;
                // Length counts the unit id plus the PDU, so 2 is the minimum: unit id and
                // function code.
                ushort length = MbapHeader.ReadLength(reqBuf);
                // An out-of-range length closes the connection rather than answering, since the
                // stream can no longer be framed.
                if (length < 2 || length > MaxMbapLength) break;

                // Remaining length bytes form the PDU (FC + data).
                // Frame = 7-byte header (txn2 + protoId2 + length2 + unitId1) + pduLen where pduLen = length - 1.
                int pduLen = length - 1;
                // Example: length 6 gives a 5-byte PDU and a 12-byte frame.
                int frameLen = MbapHeader.Length + pduLen;
                if (!await ReadExactAsync(socket, reqBuf.AsMemory(MbapHeader.Length, pduLen), ct).ConfigureAwait(false))
                    break;

                // Trace the request frame (MBAP + PDU) as inbound before parse/validate — a frame
                // that trips an exception path still shows its inbound bytes.
                FrameTraced?.Invoke(reqBuf.AsMemory(0, frameLen), false);

                // The slave store is called synchronously on this connection's task; each
                // connection handles one request at a time in order.
                int respLen = ProcessRequest(reqBuf.AsSpan(0, frameLen), respBuf.AsSpan());
                FrameTraced?.Invoke(respBuf.AsMemory(0, respLen), true);
                // Best-effort send — a stopped server / gone-away client throws OperationCanceledException
                // or SocketException here; swallow it rather than letting it escape the connection task.
                await socket.SendAsync(respBuf.AsMemory(0, respLen), SocketFlags.None, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* normal shutdown / stop */ }
        catch (SocketException) { /* peer reset / send into a torn-down socket */ }
        catch (ObjectDisposedException) { /* socket disposed out from under us */ }
        catch (Exception ex) { _logger?.LogWarning(ex, "ModbusTcpServer connection loop terminated unexpectedly."); }
        finally
        {
            // Buffers go back to the pool before the socket closes; nothing else keeps a reference
            // to them after the loop ends.
            ArrayPool<byte>.Shared.Return(reqBuf);
            ArrayPool<byte>.Shared.Return(respBuf);
            // Reap this connection eagerly — the accept loop can't see a self-terminating connection (peer
            // disconnect / idle close), and `_connections` is a dictionary so retaining finished tasks would
            // grow without bound on a churning client.
            _connections.TryRemove(socket, out _);
            // May run after StopAsync has already closed this socket; CloseSocket tolerates a
            // socket that is already disposed.
            CloseSocket(socket);
        }
    }

    /// <summary>Runs the request handler with in-place response construction. Returns bytes written into <paramref name="response"/>.</summary>
    private int ProcessRequest(ReadOnlySpan<byte> frame, Span<byte> response)
    {
        // Transaction ID + Unit ID from MBAP header.
        ushort txnId = MbapHeader.ReadTransactionId(frame);
        // The unit id is echoed unchanged in every response, exceptions included.
        byte unitId = MbapHeader.ReadUnitId(frame);
        var pdu = frame[MbapHeader.Length..]; // Function Code + Data.

        // Safe to index: the length check guarantees the PDU holds at least the function code.
        byte fc = pdu[0];
        var respPdu = response[MbapHeader.Length..]; // PDU area in response after header.
        // The resolver runs on connection threads and may be called concurrently.
        var store = _slaveResolver(unitId);
        if (store is null)
        {
            int pduLen = ModbusCodec.BuildExceptionPdu(respPdu, fc, ModbusExceptionCode.IllegalDataAddress);
            // MbapHeader.Write is given pduLen, not pduLen + 1: it adds the unit id byte to the
            // length field itself.
            MbapHeader.Write(response, txnId, (ushort)pduLen, unitId);
            return MbapHeader.Length + pduLen;
        }

        int responsePduLen;
        try
        {
            responsePduLen = fc switch
            {
                1 or 2 or 3 or 4 => HandleRead(store, pdu, respPdu),
                5 or 6            => HandleWriteSingle(store, pdu, respPdu),
                15 or 16          => HandleWriteMulti(store, pdu, respPdu),
                23                => HandleReadWriteMultiple(store, pdu, respPdu),
                _                 => ModbusCodec.BuildExceptionPdu(respPdu, fc, ModbusExceptionCode.IllegalFunction)
            };
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "ModbusTcpServer failed to process FC 0x{FunctionCode:X2} for slave {SlaveAddress}.", fc, unitId);
            // Any handler exception becomes exception code 04 so one bad request does not end the
            // connection.
            responsePduLen = ModbusCodec.BuildExceptionPdu(respPdu, fc, ModbusExceptionCode.SlaveDeviceFailure);
        }

        MbapHeader.Write(response, txnId, (ushort)responsePduLen, unitId);
        return MbapHeader.Length + responsePduLen;
    }

    // --- Function code handlers (pool-backed scratch buffers where regs are staged) ---

    private static int HandleRead(ISlaveDataStore store, ReadOnlySpan<byte> pdu, Span<byte> respPdu)
    {
        if (!ModbusCodec.TryParseReadRequest(pdu, out var kind, out ushort start, out ushort count))
            return ModbusCodec.BuildExceptionPdu(respPdu, pdu[0], ModbusExceptionCode.IllegalDataValue);

        // The pool may hand back a larger array; only the first count entries are used.
        var rented = ArrayPool<ushort>.Shared.Rent(count);
        try
        {
            if (!store.TryRead(kind, start, count, rented))
                return ModbusCodec.BuildExceptionPdu(respPdu, pdu[0], ModbusExceptionCode.IllegalDataAddress);
            // kind from the parser decides whether values are packed as bits or as words.
            return ModbusCodec.BuildReadResponsePdu(respPdu, kind, rented.AsSpan(0, count));
        }
        finally { ArrayPool<ushort>.Shared.Return(rented); }
    }

    private static int HandleWriteSingle(ISlaveDataStore store, ReadOnlySpan<byte> pdu, Span<byte> respPdu)
    {
        if (!ModbusCodec.TryParseWriteSingleRequest(pdu, out var kind, out ushort addr, out ushort value))
            return ModbusCodec.BuildExceptionPdu(respPdu, pdu[0], ModbusExceptionCode.IllegalDataValue);

        // Coils are stored as 0 (OFF) / 1 (ON).
        if (kind == RegisterKind.Coil)
            value = value != 0 ? (ushort)1 : (ushort)0;

        // Fails for read-only kinds as well as for an address out of range; both are reported as
        // IllegalDataAddress.
        if (!store.TryWriteSingle(kind, addr, value))
            return ModbusCodec.BuildExceptionPdu(respPdu, pdu[0], ModbusExceptionCode.IllegalDataAddress);

        // Echo back: FC + 2-byte addr + 2-byte value (caller-supplied values preserved; spec echo is identical).
        pdu.CopyTo(respPdu);
        // The whole request PDU is echoed back; a coil write reports the value as sent, not the
        // normalised 0/1.
        return pdu.Length;
    }

    private static int HandleWriteMulti(ISlaveDataStore store, ReadOnlySpan<byte> pdu, Span<byte> respPdu)
    {
        if (!ModbusCodec.TryParseWriteMultiRequest(pdu, out var kind, out ushort start, out ushort count, out var packed))
            return ModbusCodec.BuildExceptionPdu(respPdu, pdu[0], ModbusExceptionCode.IllegalDataValue);

        var rented = ArrayPool<ushort>.Shared.Rent(count);
        try
        {
            var values = rented.AsSpan(0, count);
            if (kind == RegisterKind.Coil)
            {
                // Coils are packed least-significant bit first: coil i is bit i % 8 of byte i / 8,
                // so coil 9 is bit 1 of byte 1.
                for (int i = 0; i < count; i++)
                    values[i] = (ushort)((packed[i / 8] >> (i % 8)) & 1);
            }
            else
            {
                // Registers arrive big-endian: bytes 0x12 and 0x34 become 0x1234.
                for (int i = 0; i < count; i++)
                    values[i] = (ushort)((packed[i * 2] << 8) | packed[i * 2 + 1]);
            }

            if (!store.TryWriteMulti(kind, start, values))
                return ModbusCodec.BuildExceptionPdu(respPdu, pdu[0], ModbusExceptionCode.IllegalDataAddress);

            return ModbusCodec.BuildWriteMultiAckPdu(respPdu, pdu[0], start, count);
        }
        finally { ArrayPool<ushort>.Shared.Return(rented); }
    }

    /// <summary>
    /// FC 23 performs the write before the read, so the read returns the values just written where
    /// the two ranges overlap.
    /// </summary>
    private static int HandleReadWriteMultiple(ISlaveDataStore store, ReadOnlySpan<byte> pdu, Span<byte> respPdu)
    {
        if (!ModbusCodec.TryParseReadWriteMultipleRequest(pdu,
                out var writeStart, out var writeCount, out var writeBytes,
                out var readStart, out var readCount))
            return ModbusCodec.BuildExceptionPdu(respPdu, ModbusCodec.ReadWriteMultipleRegistersFc, ModbusExceptionCode.IllegalDataValue);

        // Each Rent is matched by one Return in finally, on every return path.
        var wrRented = ArrayPool<ushort>.Shared.Rent(writeCount);
        var rdRented = ArrayPool<ushort>.Shared.Rent(readCount);
        try
        {
            var write = wrRented.AsSpan(0, writeCount);
            for (int i = 0; i < writeCount; i++)
                write[i] = (ushort)((writeBytes[i * 2] << 8) | writeBytes[i * 2 + 1]);

            // An illegal address in the write or read portion of FC 23 returns IllegalDataAddress (02).
            // Both ranges address holding registers.
            if (!store.TryWriteMulti(RegisterKind.HoldingRegister, writeStart, write))
                return ModbusCodec.BuildExceptionPdu(respPdu, ModbusCodec.ReadWriteMultipleRegistersFc, ModbusExceptionCode.IllegalDataAddress);

            var read = rdRented.AsSpan(0, readCount);
            if (!store.TryRead(RegisterKind.HoldingRegister, readStart, readCount, read))
                return ModbusCodec.BuildExceptionPdu(respPdu, ModbusCodec.ReadWriteMultipleRegistersFc, ModbusExceptionCode.IllegalDataAddress);

            return ModbusCodec.BuildReadWriteResponsePdu(respPdu, read);
        }
        finally
        {
            ArrayPool<ushort>.Shared.Return(wrRented);
            ArrayPool<ushort>.Shared.Return(rdRented);
        }
    }

    // --- Helpers ---

    private static async ValueTask<bool> ReadExactAsync(Socket socket, Memory<byte> buffer, CancellationToken ct)
    {
        // Returns false on a clean peer close; a partial frame read before that close is
        // discarded.
        int filled = 0;
        while (filled < buffer.Length)
        {
            int n = await socket.ReceiveAsync(buffer[filled..], SocketFlags.None, ct).ConfigureAwait(false);
            // Zero from ReceiveAsync means the peer closed the connection, not that no data has
            // arrived yet.
            if (n == 0) return false;
            filled += n;
        }
        return true;
    }

    private static void CloseSocket(Socket socket)
    {
        // Shutdown before Dispose unblocks any receive pending on another task.
        try { socket.Shutdown(SocketShutdown.Both); }
        catch (SocketException) { /* Socket closed by peer — harmless */ }
        catch (ObjectDisposedException) { /* already disposed through another path */ }
        socket.Dispose();
    }
}
