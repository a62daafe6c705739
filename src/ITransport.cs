namespace Draverio.Modbus;

/// <summary>
/// Minimal abstraction over a messaging layer (TCP socket, serial port, etc.)
/// that carries Modbus/MBAP/RTU frames. Implementations throw on I/O failure
/// (socket closed, port disconnected, cancellation) without guaranteeing a
/// specific exception type — callers are expected to catch broadly
/// <see cref="OperationCanceledException"/>, <see cref="System.Net.Sockets.SocketException"/>,
/// and transport-specific errors.
/// </summary>
public interface ITransport
{
    /// <summary>
    /// Tracks only the local open state, not whether the remote end is still reachable.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// Opens the transport with the caller's cancellation token — the token supplies the
    /// cancellation AND the effective connect timeout budget; transports do NOT impose a hardcoded
    /// connect-wait (e.g. {Socket}.ConnectAsync(host, port, ct)).
    /// </summary>
    Task OpenAsync(CancellationToken ct);

    /// <summary>Reads up to the length of <paramref name="buffer"/> bytes; blocks until ≥1 byte arrives, peer closes, or <paramref name="ct"/> fires.</summary>
    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct);

    /// <summary>
    /// Completes only after all of data has been handed to the layer below.
    /// </summary>
    ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct);

    /// <summary>Releases the underlying transport resources.</summary>
    ValueTask CloseAsync();

    /// <summary>Best-effort drain of bytes already buffered by the layer below; never blocks once the
    /// local buffer is empty. Prevents residue from leaking into the next request after a failed read.</summary>
    ValueTask DiscardInBufferAsync(CancellationToken ct);
}
