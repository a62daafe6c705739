namespace Draverio.Modbus;

/// <summary>
/// Extracts one complete RTU frame from the transport. RTU has no length prefix, so the
/// inter-frame silence is the delimiter: read until at least one byte arrives, then keep reading
/// until no further byte arrives within <see cref="FrameGap"/> (via <c>Task.WhenAny</c> — a
/// timed-out gap leaves the same pending read in place for the next call). No CRC check here.
/// </summary>
public sealed class ModbusRtuFrameReader
{
    /// <summary>
    /// Floor on the inter-frame gap.
    /// </summary>
    public static readonly TimeSpan MinFrameGap = TimeSpan.FromMilliseconds(5);

    /// <summary>
    /// The largest RTU frame the reader holds; a stream longer than this with no gap counts as an
    /// overflow.
    /// </summary>
    public const int MaxFrameBytes = 260;

    private readonly ITransport _transport;
    private readonly TimeProvider _time;
    private readonly byte[] _buffer = new byte[MaxFrameBytes];
    /// <summary>
    /// Reads land in _chunk first and are then copied, so a read left pending across calls never
    /// writes into _buffer directly.
    /// </summary>
    private readonly byte[] _chunk = new byte[256];
    private int _count;
    private Task<int>? _pendingRead;

    /// <summary>
    /// Counts buffer overflows before a complete frame was assembled — a framing-desync signal
    /// (more bytes arrived without a gap than a frame can hold).
    /// </summary>
    public int OverflowDropCount {
        get; private set;
    }

    /// <summary>The inter-frame gap the reader enforces (never below <see cref="MinFrameGap"/>).</summary>
    public TimeSpan FrameGap {
        get;
    }

    public ModbusRtuFrameReader(ITransport transport, TimeSpan frameGap, TimeProvider time)
    {
        _transport = transport;
        _time = time;
        FrameGap = frameGap < MinFrameGap ? MinFrameGap : frameGap;
    }

    /// <summary>
    /// Reads one complete frame. A pending <c>ReadAsync</c> is reused across
    /// <see cref="Task.WhenAny"/> iterations and calls, so a read abandoned by a gap timeout
    /// cannot interleave bytes into a later buffer.
    /// </summary>
    public async ValueTask<byte[]> ReadFrameAsync(CancellationToken ct)
    {
        _count = 0;
        while (true)
        {
            // CancellationToken.None is used so a caller timeout only abandons the wait, not the
            // read; the same read is picked up on the next call.
            _pendingRead ??= _transport.ReadAsync(_chunk.AsMemory(), CancellationToken.None).AsTask();
            Task<int> readTask = _pendingRead;
            if (_count == 0)
            {
                int read;
                try
                {
                    // Waiting for the first byte has no gap limit; only the caller's token ends
                    // it.
                    read = await readTask.WaitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Caller deadline — keep the pending read alive.
                    throw;
                }
                catch
                {
                    // Transport fault — drop the pending read.
                    _pendingRead = null;
                    throw;
                }
                // A zero-byte read before any data means the peer closed the stream; looping on
                // it would spin forever on completed reads.
                _pendingRead = null;
                if (read == 0)
                {
                    throw new IOException("Transport closed by remote peer.");
                }
                Append(_chunk, read);
            }
            else
            {
                // A fresh delay each round restarts the gap after every arriving chunk.
                Task delayTask = Task.Delay(FrameGap, _time, ct);
                if (await Task.WhenAny(readTask, delayTask).ConfigureAwait(false) == delayTask)
                {
                    // Awaiting the finished delay surfaces cancellation if ct caused the
                    // completion. The pending read stays set for the next frame.
                    await delayTask.ConfigureAwait(false);
                    byte[] frame = _buffer.AsSpan(0, _count).ToArray();
                    _count = 0;
                    return frame;
                }
                // The read completed before the gap elapsed — consume it.
                _pendingRead = null;
                // This await already completed, so it returns the count or rethrows a transport
                // fault.
                int read = await readTask.ConfigureAwait(false);
                if (read == 0)
                {
                    // End of stream mid-frame — return what we have.
                    byte[] partial = _buffer.AsSpan(0, _count).ToArray();
                    _count = 0;
                    return partial;
                }
                Append(_chunk, read);
            }
        }
    }

    private void Append(byte[] data, int n)
    {
        int offset = 0;
        while (offset < n)
        {
            int space = MaxFrameBytes - _count;
            // On overflow the oldest bytes are discarded and filling restarts, so the returned
            // frame holds only the bytes after the last drop.
            if (space == 0)
            {
                // Buffer full without a gap: drop what is buffered and count it rather than throwing.
                _count = 0;
                OverflowDropCount++;
                space = MaxFrameBytes;
            }
            int take = Math.Min(space, n - offset);
            data.AsSpan(offset, take).CopyTo(_buffer.AsSpan(_count));
            _count += take;
            offset += take;
        }
    }
}

/// <summary>
/// Framing outcome from <see cref="ModbusRtuOverTcpFrameDecoder.Feed"/>: a verified frame, or one
/// of the two non-frame shapes.
/// </summary>
public abstract record DecodeResult
{
    /// <summary>
    /// A verified frame. Its byte[] is a copy owned by the caller.
    /// </summary>
    public sealed record Frame(byte[] Data) : DecodeResult;
    /// <summary>No verified reply yet — read more bytes. Use <see cref="Instance"/>.</summary>
    public sealed record NeedMore : DecodeResult
    {
        /// <summary>The singleton instance of <see cref="NeedMore"/>.</summary>
        public static readonly NeedMore Instance = new();
    }
    /// <summary>A remainder to discard. Use <see cref="Instance"/>.</summary>
    public sealed record Residual : DecodeResult
    {
        /// <summary>The singleton instance of <see cref="Residual"/>.</summary>
        public static readonly Residual Instance = new();
    }
}

/// <summary>
/// Picks the expected reply out of the RTU-via-TCP stream (see <see cref="ModbusRtuOverTcp"/>); it
/// never synthesizes or edits a frame. One instance per connection's reader, re-armed with
/// <see cref="BeginTransaction"/>. A candidate is accepted only when the slave id, function code
/// (or its exception form), expected length and CRC all match; otherwise the first byte is
/// dropped and the scan resumes at the next byte.
/// </summary>
public sealed class ModbusRtuOverTcpFrameDecoder
{
    /// <summary>Bounded holdback buffer size.</summary>
    public const int MaxBufferBytes = 512;

    /// <summary>
    /// Live bytes are _buffer[_head.._head+_count]; the front is consumed by advancing _head rather
    /// than copying.
    /// </summary>
    private readonly byte[] _buffer = new byte[MaxBufferBytes];
    private int _head;
    private int _count;
    private byte _slave;
    private byte _functionCode;
    private ushort _requestedCount;

    /// <summary>Bytes dropped as not-yet-a-frame.</summary>
    public int FrameResyncCount { get; private set; }

    /// <summary>Partial frames dropped (buffer overflow or idle timeout).</summary>
    public int PartialFrameDropCount { get; private set; }

    /// <summary>
    /// Clears the buffer and sets the slave id, function code and requested count the next reply
    /// must match.
    /// </summary>
    public void BeginTransaction(byte slave, byte functionCode, ushort requestedCount)
    {
        _head = 0;
        _count = 0;
        _slave = slave;
        _functionCode = functionCode;
        _requestedCount = requestedCount;
    }

    public DecodeResult Feed(ReadOnlySpan<byte> data)
    {
        foreach (byte b in data)
        {
            AppendByte(b);
        }
        return Scan();
    }

    /// <summary>
    /// The stream went idle: a buffered partial frame is dropped and the scan starts over.
    /// </summary>
    public void OnIdleTimeout()
    {
        if (_count > 0)
        {
            _head = 0;
            _count = 0;
            PartialFrameDropCount++;
        }
    }

    // When the end of the buffer is reached, slide the live bytes down to index 0; if nothing
    // was consumed yet, drop the buffered bytes and count the drop.
    private void AppendByte(byte b)
    {
        // Compaction happens only when the tail hits the end, so most appends are a single store.
        if (_head + _count == MaxBufferBytes)
        {
            if (_head == 0)
            {
                // With nothing consumed, 512 bytes without a match cannot be our reply, so they
                // are all dropped.
                _count = 0;
                PartialFrameDropCount++;
            }
            else
            {
                _buffer.AsSpan(_head, _count).CopyTo(_buffer);
                _head = 0;
            }
        }
        _buffer[_head + _count] = b;
        _count++;
    }

    private DecodeResult Scan()
    {
        while (true)
        {
            if (_count == 0)
            {
                return DecodeResult.NeedMore.Instance;
            }
            Span<byte> v = _buffer.AsSpan(_head, _count);
            if (v[0] != _slave)
            {
                ConsumeFirst();
                continue;
            }
            if (_count < 2)
            {
                return DecodeResult.NeedMore.Instance;
            }
            byte fc = v[1];
            // An exception reply sets bit 7 of the function code, e.g. 0x03 becomes 0x83.
            bool exception = fc == (byte)(_functionCode | 0x80);
            if (fc != _functionCode && !exception)
            {
                ConsumeFirst();
                continue;
            }
            int size;
            if (exception)
            {
                // unit + (fc|0x80) + code + CRC.
                size = 5;
            }
            else if (_functionCode is 0x01 or 0x02 or 0x03 or 0x04 or 0x17)
            {
                if (_count < 3)
                {
                    return DecodeResult.NeedMore.Instance;
                }
                byte byteCount = v[2];
                // Coils and discrete inputs pack eight per byte, so 10 coils expect 2 bytes;
                // registers take two bytes each, so 10 registers expect 20.
                int expectedByteCount = _functionCode is 0x01 or 0x02 ? (_requestedCount + 7) / 8 : _requestedCount * 2;
                if (byteCount != expectedByteCount)
                {
                    // A byte count that does not fit the request cannot start our reply.
                    ConsumeFirst();
                    continue;
                }
                // Slave id, function code, byte count and two CRC bytes add 5 to the data length.
                size = 5 + byteCount;
            }
            else
            {
                // Any other function code is assumed to reply with a fixed 8-byte echo.
                size = 8;
            }
            if (_count < size)
            {
                return DecodeResult.NeedMore.Instance;
            }
            Span<byte> candidate = v[..size];
            // The CRC is sent low byte first, so it is rebuilt little-endian before comparing.
            if (Crc16.Compute(candidate[..^2]) == (ushort)(candidate[^2] | (candidate[^1] << 8)))
            {
                // The decoder resets every time it returns a frame; the frame is returned as a copy.
                _head = 0;
                _count = 0;
                return new DecodeResult.Frame(candidate.ToArray());
            }
            // A failed CRC drops only the first byte, since a valid frame may start anywhere
            // inside the bad candidate.
            ConsumeFirst();
        }
    }

    private void ConsumeFirst()
    {
        _head++;
        _count--;
        FrameResyncCount++;
    }
}
