using System.Net.Sockets;

namespace Draverio.Modbus;

/// <summary>
/// TCP client transport used by Modbus-TCP and Modbus-RTU-over-TCP protocols.
/// Single async <see cref="ReadAsync"/>/<see cref="WriteAsync"/> pair based on a <see cref="Socket"/> stream mode.
/// </summary>
public sealed class TcpTransport : ITransport, IDisposable
{
    // Hard cap on chunked DiscardInBuffer drains — guards against a misbehaving peer that streams
    // continuously and would otherwise pin the drainer indefinitely.
    private const int MaxDrainChunks = 64;
    // Hard cap on any single drain chunk's wait, so a peer that stops sending can't stall the drain.
    private static readonly TimeSpan DrainReadTimeout = TimeSpan.FromMilliseconds(20);

    private readonly string _host;
    private readonly int _port;
    private Socket? _socket;

    public TcpTransport(string host, int port)
    {
        // The host is not resolved or validated until OpenAsync.
        _host = host;
        _port = port;
    }

    /// <summary>
    /// Configured remote host (as passed to the constructor).
    /// </summary>
    public string Host => _host;

    /// <summary>
    /// True from a successful connect until close; a peer disconnect does not clear it.
    /// </summary>
    public bool IsOpen => _socket is not null;

    /// <summary>
    /// Connects with the supplied token — only the caller-supplied token/budget is used; no hardcoded connect timeout.
    /// </summary>
    public async Task OpenAsync(CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // _socket is set only after the connect succeeds, so a failed open leaves IsOpen
            // false.
            await socket.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        _socket = socket;
    }

    public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct)
    {
        var socket = _socket ?? throw new InvalidOperationException("Transport is not open.");
        // Returns 0 when the peer has closed; the socket stays assigned until CloseAsync.
        return await socket.ReceiveAsync(buffer, SocketFlags.None, ct).ConfigureAwait(false);
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        var socket = _socket ?? throw new InvalidOperationException("Transport is not open.");
        int sent = 0;
        while (sent < data.Length)
        {
            // SendAsync may accept only part of the data, so this loops until every byte is sent.
            sent += await socket.SendAsync(data[sent..], SocketFlags.None, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Atomically claims the socket so it is shut down and disposed exactly once.
    /// </summary>
    private void CloseSocket()
    {
        // The exchange gives exactly one caller the socket when CloseAsync and Dispose race.
        var socket = Interlocked.Exchange(ref _socket, null);
        if (socket is null) return;
        try { socket.Shutdown(SocketShutdown.Both); }
        catch (SocketException) { /* Socket closed by peer/previous call — harmless */ }
        socket.Dispose();
    }

    public ValueTask CloseAsync()
    {
        CloseSocket();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Drains bytes already queued by the OS into the local TCP receive buffer, observing <paramref name="ct"/>
    /// between chunks. Non-blocking: stops when <see cref="Socket.Available"/> reaches 0.
    /// Without this we leak residues from a previous failed Read into the next request frame.
    /// </summary>
    public async ValueTask DiscardInBufferAsync(CancellationToken ct)
    {
        var socket = _socket;
        if (socket is null) return;
        var drain = new byte[256];
        // At most 64 chunks of 256 bytes, so one call discards at most 16384 bytes.
        for (int i = 0; i < MaxDrainChunks; i++)
        {
            // PRECONDITION: caller owns the event loop (no other ReceiveAsync in flight on this socket).
            if (socket.Available <= 0) return;
            ct.ThrowIfCancellationRequested();
            int received;
            try
            {
                // Per-chunk wait bound.
                received = await socket.ReceiveAsync(drain, SocketFlags.None, ct).AsTask().WaitAsync(DrainReadTimeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException) { return; } // DrainReadTimeout elapsed (NOT caller cancellation, which is OperationCanceledException) — best-effort drain done.
            // Zero means the peer has closed, so there is nothing left to drain.
            if (received <= 0) return;
        }
    }

    public void Dispose() => CloseSocket();
}
