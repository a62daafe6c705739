/*
 * Adapts a System.IO.Ports SerialPort to ITransport, routing reads and writes through its
 * BaseStream and flushing after every write. Open, close and discard run synchronously and hand
 * back completed tasks.
 */
using System.IO.Ports;

namespace Draverio.Modbus;

/// <summary>
/// Serial port transport using <see cref="SerialPort"/> with async read/write.
/// Assumes RS-232/RS-485 with configurable parameters (baud, dataBits, parity, stopBits).
/// </summary>
public sealed class SerialTransport : ITransport, IDisposable
{
    private readonly SerialPort _port;

    public SerialTransport(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits)
    {
        // SerialPort takes parity before dataBits, so the order differs from this constructor's
        // parameters.
        _port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
    }

    public bool IsOpen => _port.IsOpen;

    public Task OpenAsync(CancellationToken ct)
    {
        // Cancellation is checked only before Open; the blocking Open call itself ignores the
        // token.
        ct.ThrowIfCancellationRequested();
        _port.Open();
        return Task.CompletedTask;
    }

    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct)
    {
        if (!_port.IsOpen) throw new InvalidOperationException("Transport is not open.");
        // May return fewer bytes than the buffer holds.
        return _port.BaseStream.ReadAsync(buffer, ct);
    }

    public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        if (!_port.IsOpen) throw new InvalidOperationException("Transport is not open.");
        await _port.BaseStream.WriteAsync(data, ct).ConfigureAwait(false);
        await _port.BaseStream.FlushAsync(ct).ConfigureAwait(false);
    }

    public ValueTask CloseAsync()
    {
        // The IsOpen check makes repeated CloseAsync calls do nothing.
        if (_port.IsOpen) _port.Close();
        return ValueTask.CompletedTask;
    }

    public ValueTask DiscardInBufferAsync(CancellationToken ct)
    {
        // Drops bytes the driver has received but nobody has read; does nothing while closed.
        if (_port.IsOpen) _port.DiscardInBuffer();
        return ValueTask.CompletedTask;
    }

    public void Dispose() => _port.Dispose();
}
