namespace Draverio.Modbus;

/// <summary>
/// Disposing closes the protocol as CloseAsync would.
/// </summary>
public interface IModbusProtocol : IAsyncDisposable
{
    bool IsOpen { get; }

    Task OpenAsync(CancellationToken ct = default);

    /// <summary>
    /// Reads holding register (FC 03), input register (FC 04), or coil (FC 01) /
    /// discrete input (FC 02) values.
    /// </summary>
    /// <param name="slaveAddress">Unit/slave id.</param>
    /// <param name="kind">Register area.</param>
    /// <param name="start">Zero-based start address.</param>
    /// <param name="count">Number of entries (1–125 for registers, 1–2000 for coils).</param>
    /// <param name="timeout">Per-request wait budget.</param>
    /// <param name="ct">Caller cancellation.</param>
    Task<ushort[]> ReadAsync(byte slaveAddress, RegisterKind kind, ushort start, ushort count, TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// Coil values are sent as on when non-zero.
    /// </summary>
    Task WriteSingleAsync(byte slaveAddress, RegisterKind kind, ushort address, ushort value, TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// values must not be empty; the server store rejects an empty write.
    /// </summary>
    Task WriteMultiAsync(byte slaveAddress, RegisterKind kind, ushort start, ushort[] values, TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// After close, IsOpen is false until OpenAsync succeeds again.
    /// </summary>
    Task CloseAsync();

    /// <summary>
    /// Cumulative count of frame resyncs, where response bytes were dropped before a valid response
    /// became legible. Observability hook for diagnostics/tests.
    /// </summary>
    int FrameResyncCount { get; }

    /// <summary>
    /// Cumulative count of partial response frames dropped. Observability hook for diagnostics/tests.
    /// </summary>
    int PartialFrameDropCount { get; }
}
