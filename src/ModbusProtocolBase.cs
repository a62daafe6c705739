/*
 * Shared client core for Modbus over TCP and the RTU framings. Each public read or write builds a
 * request with ModbusCodec and runs it through TransactAsync, then parses the reply and checks
 * that the slave matches; writes also check the echoed address and value. TransactAsync carries
 * every request-response exchange: it requires an open link, admits one transaction at a time
 * through the _inFlight flag, and applies a per-call timeout on the TimeProvider. For RTU framing
 * it also discards stale input and binds the decoder before writing. Subclasses supply the
 * transport, IsModbusTcp and ReceiveFrameAsync, which returns one whole frame for the id drawn
 * from NextTxn. Typed helpers map T to a ModbusDataType and move values through an 8-byte
 * big-endian buffer in the chosen word order, keeping 64-bit integers out of double conversion.
 */
using System.Buffers.Binary;

namespace Draverio.Modbus;

/// <summary>Modbus 协议统一抽象基类（TCP / RTU-over-TCP / 串口 RTU 共享）。
/// 提供四类寄存器统一读写 + 值转换（复用 <see cref="ValueConverter"/>）+ 事务关联 + 并发门禁 + EnsureOpen。</summary>
public abstract class ModbusProtocolBase : IModbusProtocol, IAsyncDisposable
{
    /// <summary>传输层；RTU 构造后注入，Open 中创建。</summary>
    protected ITransport? Transport;
    /// <summary>时间提供者。</summary>
    protected readonly TimeProvider Time;
    /// <summary>事务号计数器。</summary>
    protected ushort _txnId;
    /// <summary>
    /// Per-call timeout passed by every overload that has no timeout parameter;
    /// ReadWriteMultipleRegistersAsync uses it only when its own timeout argument is null.
    /// </summary>
    private TimeSpan _defaultTimeout = TimeSpan.FromSeconds(5);

    /// <param name="time">时间提供者。</param>
    protected ModbusProtocolBase(TimeProvider? time)
    {
        // A null provider throws here; ModbusRTU substitutes TimeProvider.System before calling
        // this constructor, so its nullable parameter never reaches this check as null.
        Time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>构造时注入传输层（RTU）。</summary>
    protected ModbusProtocolBase(ITransport transport, TimeProvider time)
    {
        // Used when the caller injects a transport; OpenAsync then opens that transport instead of
        // needing a subclass to create one.
        Transport = transport ?? throw new ArgumentNullException(nameof(transport));
        Time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>连接是否已打开。</summary>
    public bool IsOpen => Transport?.IsOpen == true;
    /// <summary>
    /// Single-flight flag for TransactAsync: 0 when idle, 1 while an exchange runs; it is changed
    /// only through Interlocked, so two threads cannot both claim it.
    /// </summary>
    int _inFlight;

    /// <summary>
    /// Diagnostic counters supplied by each subclass; ModbusRTU reports zero resyncs and takes
    /// partial drops from its frame reader.
    /// </summary>
    public abstract int FrameResyncCount { get; }

    public abstract int PartialFrameDropCount { get; }

    /// <summary>收一整帧（MBAP+PDU 或 RTU 帧）。取消→TimeoutException 由上层包；有状态协议由子类维护流状态。</summary>
    protected abstract Task<byte[]> ReceiveFrameAsync(ushort txnId, CancellationToken ct);

    /// <summary>每帧可选的协议帧抓取（TX/RX）。订阅者为 null 时零开销；回调抛异常被吞（观测不阻断通信）。</summary>
    public event Action<byte[], bool>? FrameTraced;

    /// <inheritdoc />
    public WordOrder DefaultWordOrder { get; set; }

    /// <inheritdoc />
    public TimeSpan DefaultTimeout
    {
        get => _defaultTimeout;
        set
        {
            // Zero and negative spans are rejected, so TransactAsync always builds its timeout
            // source with a positive delay.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(value, TimeSpan.Zero);
            _defaultTimeout = value;
        }
    }

    /// <summary>是否 Modbus TCP（MBAP）帧格式。RTU 系列重写为 false。</summary>
    protected virtual bool IsModbusTcp => false;

    /// <summary>打开连接（连接期异常由 Transport 抛出；调用方负责包装友好消息）。</summary>
    public virtual async Task OpenAsync(CancellationToken ct = default)
    {
        // An open link returns early, so the repeated calls made by EnsureOpenAsync never reopen a
        // live transport.
        if (IsOpen)
            return;
        // The base class never creates a transport; a subclass must have set Transport by now, or
        // the call fails.
        if (Transport == null)
        {
            throw new InvalidOperationException("Transport is null; subclass must create it before calling OpenAsync.");
        }
        await Transport.OpenAsync(ct).ConfigureAwait(false);
    }

    /// <summary>读前保活：最多 <paramref name="maxAttempts"/> 次打开尝试，每次失败后等待 <paramref name="retryDelay"/>（默认 1 s）。</summary>
    public async Task<bool> EnsureOpenAsync(int maxAttempts = 3, TimeSpan? retryDelay = null, CancellationToken ct = default)
    {
        // maxAttempts below 1 throws. Exceptions other than IO, socket and timeout faults,
        // including cancellation, escape to the caller instead of being retried.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);
        TimeSpan delay = retryDelay ?? TimeSpan.FromSeconds(1);
        for (int attempt = 1; ; attempt++)
        {
            if (IsOpen)
                return true;
            try
            {
                await OpenAsync(ct).ConfigureAwait(false);
                // An open that completes but leaves IsOpen false counts as a failed attempt and
                // falls through to the retry check.
                if (IsOpen)
                    return true;
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or TimeoutException)
            {
                // 连接期故障（端口不可达/被拒/超时）视为打开失败 → 走重试
            }

            // With the defaults, three opens are tried with a one-second wait after the first and
            // second failures; after the third failure it returns false without waiting.
            if (attempt >= maxAttempts)
                return false;
            // The wait runs on the injected TimeProvider, so a fake clock controls retry pacing,
            // and ct cancels it.
            await Task.Delay(delay, Time, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Pre-increment, so the first transaction id is 1; ids are drawn for RTU requests too and
    /// handed to ReceiveFrameAsync.
    /// </summary>
    protected ushort NextTxn() => ++_txnId;

    /// <summary>按寄存器类别读（FC 03/04/01/02）。</summary>
    public async Task<ushort[]> ReadAsync(byte slaveAddress, RegisterKind kind, ushort start, ushort count, TimeSpan timeout, CancellationToken ct)
    {
        // The function code goes to TransactAsync for the decoder binding on RTU links and for the
        // timeout and concurrency messages.
        byte fc = ModbusCodec.FunctionCodeForRead(kind);
        ushort txn = NextTxn();
        // The rtu flag follows IsModbusTcp, so one codec call yields the TCP or the RTU framing
        // for the same request.
        byte[] request = ModbusCodec.BuildReadRequest(slaveAddress, kind, start, count, txnId: txn, rtu: !IsModbusTcp);
        byte[] frame = await TransactAsync(request, slaveAddress, fc, count, txn, timeout, ct).ConfigureAwait(false);
        // The responding slave comes back from the parser and must equal the requested one; a
        // reply from another address throws instead of returning its data.
        ushort[] result = ModbusCodec.ParseReadResponse(frame, kind, rtu: !IsModbusTcp, out byte respSlave, count);
        if (respSlave != slaveAddress)
        {
            throw new ModbusProtocolException($"Response slave {respSlave} does not match request slave {slaveAddress}.");
        }
        return result;
    }

    /// <summary>零拷贝读入调用方缓冲：帧缓冲→<c>destination</c>，跳过 ToArray+目标数组复制。</summary>
    internal async Task<int> ReadIntoAsync(byte slaveAddress, RegisterKind kind, ushort start, ushort count, Memory<ushort> destination, TimeSpan timeout, CancellationToken ct)
    {
        byte fc = ModbusCodec.FunctionCodeForRead(kind);
        ushort txn = NextTxn();
        byte[] request = ModbusCodec.BuildReadRequest(slaveAddress, kind, start, count, txnId: txn, rtu: !IsModbusTcp);
        byte[] frame = await TransactAsync(request, slaveAddress, fc, count, txn, timeout, ct).ConfigureAwait(false);
        // Same exchange as ReadAsync, but the parser fills destination directly and returns how
        // many values it wrote, which callers should use instead of destination's length.
        int n = ModbusCodec.ParseReadResponse(frame, kind, rtu: !IsModbusTcp, destination.Span, out byte respSlave);
        if (respSlave != slaveAddress)
            throw new ModbusProtocolException($"Response slave {respSlave} does not match request slave {slaveAddress}.");
        return n;
    }

    /// <summary>写单个（FC 06 写寄存器 / FC 05 写线圈）。</summary>
    public async Task WriteSingleAsync(byte slaveAddress, RegisterKind kind, ushort address, ushort value, TimeSpan timeout, CancellationToken ct)
    {
        byte fc = ModbusCodec.FunctionCodeForWriteSingle(kind);
        // Any nonzero coil value becomes 0xFF00 before the request is built, so the request and
        // the echo check use the same word; for example, 1 is sent and verified as 0xFF00.
        if (kind == RegisterKind.Coil && value != 0) value = 0xFF00;
        ushort txn = NextTxn();
        byte[] request = ModbusCodec.BuildWriteSingleRequest(slaveAddress, kind, address, value, txnId: txn, rtu: !IsModbusTcp);
        // Writes pass 0 as the requested count, since a write reply carries no register data.
        byte[] frame = await TransactAsync(request, slaveAddress, fc, 0, txn, timeout, ct).ConfigureAwait(false);
        ModbusCodec.ParseWriteResponse(frame, rtu: !IsModbusTcp);
        VerifyEcho(frame, slaveAddress, address, value);
    }

    /// <summary>写多个（FC 16）。</summary>
    public async Task WriteMultiAsync(byte slaveAddress, RegisterKind kind, ushort start, ushort[] values, TimeSpan timeout, CancellationToken ct)
    {
        byte fc = ModbusCodec.FunctionCodeForWriteMulti(kind);
        ushort txn = NextTxn();
        byte[] request = ModbusCodec.BuildWriteMultiRequest(slaveAddress, kind, start, values, txnId: txn, rtu: !IsModbusTcp);
        byte[] frame = await TransactAsync(request, slaveAddress, fc, 0, txn, timeout, ct).ConfigureAwait(false);
        ModbusCodec.ParseWriteResponse(frame, rtu: !IsModbusTcp);
        // An FC 16 reply echoes the start address and the quantity written, so the value compared
        // is values.Length; for example, 4 registers from 100 must echo (100, 4).
        VerifyEcho(frame, slaveAddress, start, (ushort)values.Length);
    }

    // ---- 四类寄存器统一读写 API（委托到 ModbusCodec 纯函数编解码）----
    public Task<ushort[]> ReadHoldingRegistersAsync(byte slaveAddress, ushort start, ushort count, CancellationToken ct = default)
        => ReadAsync(slaveAddress, RegisterKind.HoldingRegister, start, count, DefaultTimeout, ct);

    public Task<ushort[]> ReadInputRegistersAsync(byte slaveAddress, ushort start, ushort count, CancellationToken ct = default)
        => ReadAsync(slaveAddress, RegisterKind.InputRegister, start, count, DefaultTimeout, ct);

    public async Task<bool[]> ReadInputCoilsAsync(byte slaveAddress, ushort start, ushort count, CancellationToken ct = default)
    {
        // Discrete inputs arrive as one ushort per bit; any nonzero entry maps to true.
        ushort[] raw = await ReadAsync(slaveAddress, RegisterKind.DiscreteInput, start, count, DefaultTimeout, ct).ConfigureAwait(false);
        bool[] result = new bool[raw.Length];
        for (int i = 0; i < raw.Length; i++)
            result[i] = raw[i] != 0;
        return result;
    }

    /// <summary>读线圈（FC 01，有状态位寄存器）。</summary>
    public async Task<bool[]> ReadHoldingCoilsAsync(byte slaveAddress, ushort start, ushort count, CancellationToken ct = default)
    {
        ushort[] raw = await ReadAsync(slaveAddress, RegisterKind.Coil, start, count, DefaultTimeout, ct).ConfigureAwait(false);
        bool[] result = new bool[raw.Length];
        for (int i = 0; i < raw.Length; i++)
            result[i] = raw[i] != 0;
        return result;
    }

    public Task WriteSingleRegisterAsync(byte slaveAddress, ushort address, ushort value, CancellationToken ct = default)
        => WriteSingleAsync(slaveAddress, RegisterKind.HoldingRegister, address, value, DefaultTimeout, ct);

    /// <summary>
    /// The bool becomes 0xFF00 or 0x0000 here; WriteSingleAsync would map any nonzero value to
    /// 0xFF00 anyway.
    /// </summary>
    public Task WriteSingleCoilAsync(byte slaveAddress, ushort address, bool value, CancellationToken ct = default)
        => WriteSingleAsync(slaveAddress, RegisterKind.Coil, address, (ushort)(value ? 0xFF00 : 0x0000), DefaultTimeout, ct);

    public Task WriteMultipleRegistersAsync(byte slaveAddress, ushort start, ushort[] values, CancellationToken ct = default)
        => WriteMultiAsync(slaveAddress, RegisterKind.HoldingRegister, start, values, DefaultTimeout, ct);

    public Task WriteMultipleCoilsAsync(byte slaveAddress, ushort start, bool[] values, CancellationToken ct = default)
    {
        // Coils are widened to 1 or 0 and sent through the multi-write path with the coil function
        // code, so the echo check compares the coil count.
        ushort[] coils = new ushort[values.Length];
        for (int i = 0; i < values.Length; i++)
            coils[i] = values[i] ? (ushort)1 : (ushort)0;
        return WriteMultiAsync(slaveAddress, RegisterKind.Coil, start, coils, DefaultTimeout, ct);
    }

    /// <summary>按 <see cref="ModbusDataType"/> 读标量值。仅支持保持/输入寄存器（FC03/FC04）；线圈/离散走 Coil API。
    /// <paramref name="order"/> 为 null 时用 <see cref="DefaultWordOrder"/>。</summary>
    public async Task<T> ReadValueAsync<T>(byte slaveAddress, RegisterKind kind, ushort start, WordOrder? order = null, CancellationToken ct = default)
    {
        // Only the two register tables hold typed values; the number of registers read is the size
        // of T's Modbus type.
        if (kind is not (RegisterKind.HoldingRegister or RegisterKind.InputRegister))
            throw new ArgumentException("Typed read only supports HoldingRegister/InputRegister; coils use ReadHoldingCoilsAsync.", nameof(kind));
        // Unsupported T throws NotSupportedException here, before any traffic.
        ModbusDataType type = MapDataType<T>();
        ushort[] regs = await ReadAsync(slaveAddress, kind, start, (ushort)ValueConverter.RegisterCount(type), DefaultTimeout, ct).ConfigureAwait(false);
        // Decoded as ReadBulkAsync does, not through double, so 64-bit integers above 2^53 keep
        // their low bits.
        return DecodeOne<T>(regs, type, order ?? DefaultWordOrder);
    }

    /// <summary>按 <see cref="ModbusDataType"/> 写标量值。<paramref name="value"/> 经 <see cref="TryEncodeOne"/> 按目标类型编码；
    /// 单寄存器用 FC06，多寄存器用 FC16 一次写入。
    /// <paramref name="order"/> 为 null 时用 <see cref="DefaultWordOrder"/>。</summary>
    public async Task WriteValueAsync<T>(byte slaveAddress, ushort address, T value, WordOrder? order = null, CancellationToken ct = default)
    {
        ModbusDataType type = MapDataType<T>();
        // Encoding happens before any I/O, so a value that cannot be encoded throws
        // ArgumentException without touching the link.
        if (!TryEncodeOne(value, type, order ?? DefaultWordOrder, out ushort[] regs))
            throw new ArgumentException($"Value {value} cannot be encoded as {type}.", nameof(value));
        // A value that encodes to one register goes through FC 06, and wider ones go through FC
        // 16; the target is always the holding register table.
        if (regs.Length == 1)
            await WriteSingleAsync(slaveAddress, RegisterKind.HoldingRegister, address, regs[0], DefaultTimeout, ct).ConfigureAwait(false);
        else
            await WriteMultiAsync(slaveAddress, RegisterKind.HoldingRegister, address, regs, DefaultTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>FC 0x17 读写多个保持寄存器（一次请求内先写后读）。</summary>
    public async Task<ushort[]> ReadWriteMultipleRegistersAsync(byte slaveAddress, ushort startWrite, ushort[] writeData,
        ushort startRead, ushort readCount, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // A null writeData throws before a transaction id is drawn.
        ArgumentNullException.ThrowIfNull(writeData);
        ushort txn = NextTxn();
        byte[] request = ModbusCodec.BuildReadWriteMultipleRequest(slaveAddress, startWrite, writeData, startRead, readCount, rtu: !IsModbusTcp, txnId: txn);
        // TransactAsync 拿帧 → 自行解析（响应体 = 字节数 + 2N 字节 regs）。
        BindDecoder(slaveAddress, ModbusCodec.ReadWriteMultipleRegistersFc, readCount);
        byte[] frame = await TransactAsync(request, slaveAddress, ModbusCodec.ReadWriteMultipleRegistersFc, readCount, txn, timeout ?? DefaultTimeout, ct).ConfigureAwait(false);
        byte respSlave;
        ReadOnlySpan<byte> pdu;
        if (IsModbusTcp)
        {
            // For TCP the unit id is read from the MBAP header, and the PDU is everything after
            // that header.
            respSlave = MbapHeader.ReadUnitId(frame);
            pdu = frame.AsSpan(MbapHeader.Length);
        }
        else
        {
            respSlave = frame[0];
            // For RTU the PDU excludes the slave byte in front and the two CRC bytes at the end;
            // for TCP it starts after the 7-byte MBAP header, whose last byte is the unit id.
            pdu = frame.AsSpan(1, frame.Length - 3);
        }
        if (respSlave != slaveAddress)
            throw new ModbusProtocolException($"Response slave {respSlave} does not match request slave {slaveAddress}.");
        // An exception reply sets the high bit of the function code, for example 0x97 for FC 0x17,
        // and carries the exception code in the next byte.
        if ((pdu[0] & 0x80) != 0)
            throw new ModbusException((ModbusExceptionCode)pdu[1]);
        // The declared byte count must fit in the PDU before slicing. Example RTU reply: slave,
        // 0x17, 4, four data bytes and two CRC bytes make 9 bytes. That gives a 6-byte PDU, which
        // passes because 6 is not less than 2 + 4.
        if (pdu[0] != ModbusCodec.ReadWriteMultipleRegistersFc || pdu.Length < 2 + pdu[1])
            throw new ModbusProtocolException("FC23 response PDU malformed.");
        byte byteCount = pdu[1];
        ReadOnlySpan<byte> data = pdu.Slice(2, byteCount);
        // The result length comes from the reply's byte count, not from readCount. Registers are
        // big-endian byte pairs, so 0x01 0x2C gives 300.
        ushort[] result = new ushort[byteCount / 2];
        for (int i = 0; i < result.Length; i++)
            result[i] = (ushort)((data[i * 2] << 8) | data[i * 2 + 1]);
        return result;
    }

    /// <summary>按 <see cref="ModbusDataType"/> 批量读 N 个相同类型标量（FC 03 HR，总寄存器数 ≤125 一次读完）。
    /// 解码按值切片零拷贝。</summary>
    public Task<T[]> ReadHoldingAsync<T>(byte slaveAddress, ushort start, ushort count, WordOrder? order = null, CancellationToken ct = default)
        => ReadBulkAsync<T>(slaveAddress, RegisterKind.HoldingRegister, start, count, order, ct);

    /// <summary>同上，批量读输入寄存器类型化批量（FC 04，零拷贝）。</summary>
    public Task<T[]> ReadInputAsync<T>(byte slaveAddress, ushort start, ushort count, WordOrder? order = null, CancellationToken ct = default)
        => ReadBulkAsync<T>(slaveAddress, RegisterKind.InputRegister, start, count, order, ct);

    /// <summary>按 <see cref="ModbusDataType"/> 批量写 N 个相同类型标量（FC 16，单次 ≤123 reg，超出抛 ArgumentOutOfRangeException 由调用方分批）。
    /// <paramref name="order"/> 为 null 时用 <see cref="DefaultWordOrder"/>。</summary>
    public async Task WriteHoldingAsync<T>(byte slaveAddress, ushort start, IReadOnlyList<T> values, WordOrder? order = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(values);
        // An empty list returns before any traffic.
        if (values.Count == 0)
            return;
        ModbusDataType type = MapDataType<T>();
        WordOrder effectiveOrder = order ?? DefaultWordOrder; // TryEncode 不接受 null，先解析再传
        int regsPerValue = ValueConverter.RegisterCount(type);
        int totalRegs = values.Count * regsPerValue;
        // Example: 30 doubles at 4 registers each total 120 and fit; 31 total 124 and exceed the
        // limit the message states as 123, so the caller must split the batch.
        if (totalRegs > ModbusCodec.MaxWriteRegisterCount)
            throw new ArgumentOutOfRangeException(nameof(values), values.Count, $"FC16 单次最多 123 寄存器；{values.Count} 个 {typeof(T).Name} 占 {totalRegs} 寄存器，超过上限需分批写入。");
        // Every value is encoded with the same word order and copied end to end, so value i starts
        // at register i * regsPerValue in the single FC 16 write.
        ushort[] flat = new ushort[totalRegs];
        int offset = 0;
        for (int i = 0; i < values.Count; i++)
        {
            if (!TryEncodeOne(values[i], type, effectiveOrder, out var regs))
                throw new ArgumentException($"Value {values[i]} cannot be encoded as {type}.", nameof(values));
            regs.CopyTo(flat.AsSpan(offset));
            offset += regs.Length;
        }
        await WriteMultiAsync(slaveAddress, RegisterKind.HoldingRegister, start, flat, DefaultTimeout, ct).ConfigureAwait(false);
    }

    private async Task<T[]> ReadBulkAsync<T>(byte slaveAddress, RegisterKind kind, ushort start, ushort count, WordOrder? order, CancellationToken ct)
    {
        if (kind is not (RegisterKind.HoldingRegister or RegisterKind.InputRegister))
            throw new ArgumentException("Bulk typed read only supports HoldingRegister/InputRegister; coils use ReadHoldingCoilsAsync.", nameof(kind));
        // count zero throws before any request is built.
        ArgumentOutOfRangeException.ThrowIfZero(count);
        ModbusDataType type = MapDataType<T>();
        int registerCountPerValue = ValueConverter.RegisterCount(type);
        int totalRegs = count * registerCountPerValue;
        // Example: 62 floats need 124 registers and go out in one FC 03/04 request; 63 need 126
        // and throw, because the limit is checked before any I/O.
        if (totalRegs > ModbusCodec.MaxRegisterCount)
        {
            string fc = kind == RegisterKind.HoldingRegister ? "FC03" : "FC04";
            throw new ArgumentOutOfRangeException(nameof(count), count, $"{fc} 单次最多 125 寄存器；{count} 个 {typeof(T).Name} 占 {totalRegs} 寄存器，超过上限需分批读取。");
        }
        ushort[] regs = await ReadAsync(slaveAddress, kind, start, (ushort)totalRegs, DefaultTimeout, ct).ConfigureAwait(false);
        T[] result = new T[count];
        WordOrder effectiveOrder = order ?? DefaultWordOrder;
        for (int i = 0; i < count; i++)
        {
            // Each value decodes from its own slice of the register array without copying; for
            // doubles, value 2 uses registers 8 to 11.
            ReadOnlySpan<ushort> window = regs.AsSpan(i * registerCountPerValue, registerCountPerValue);
            result[i] = DecodeOne<T>(window, type, effectiveOrder);
        }
        return result;
    }

    private static T DecodeOne<T>(ReadOnlySpan<ushort> regs, ModbusDataType type, WordOrder order)
    {
        Span<byte> raw = stackalloc byte[8]; // 栈上零分配；最多 4 寄存器 = 8 字节
        // Registers are laid out as big-endian bytes in the requested word order; each case then
        // reads only as many leading bytes as its type needs, for example 2 for Int16.
        ValueConverter.ToCanonicalBytes(regs, order, raw);
        // Int64 and UInt64 are unboxed directly, which works because MapDataType ties those types
        // to long and ulong; the other cases go through Convert.ChangeType with the invariant
        // culture.
        return type switch
        {
            ModbusDataType.Int16 => (T)Convert.ChangeType(BinaryPrimitives.ReadInt16BigEndian(raw), typeof(T), System.Globalization.CultureInfo.InvariantCulture),
            ModbusDataType.UInt16 => (T)Convert.ChangeType(BinaryPrimitives.ReadUInt16BigEndian(raw), typeof(T), System.Globalization.CultureInfo.InvariantCulture),
            ModbusDataType.Int32 => (T)Convert.ChangeType(BinaryPrimitives.ReadInt32BigEndian(raw), typeof(T), System.Globalization.CultureInfo.InvariantCulture),
            ModbusDataType.UInt32 => (T)Convert.ChangeType(BinaryPrimitives.ReadUInt32BigEndian(raw), typeof(T), System.Globalization.CultureInfo.InvariantCulture),
            ModbusDataType.Float32 => (T)Convert.ChangeType(BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32BigEndian(raw)), typeof(T), System.Globalization.CultureInfo.InvariantCulture),
            ModbusDataType.Int64 => (T)(object)BinaryPrimitives.ReadInt64BigEndian(raw),
            ModbusDataType.UInt64 => (T)(object)BinaryPrimitives.ReadUInt64BigEndian(raw),
            ModbusDataType.Float64 => (T)Convert.ChangeType(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(raw)), typeof(T), System.Globalization.CultureInfo.InvariantCulture),
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
        };
    }

    /// <summary>单值编码：64 位整数按位写入（不经 double，超过 2^53 不丢低位），其余强转为 double 交 <see cref="ValueConverter.TryEncode"/>。</summary>
    private static bool TryEncodeOne<T>(T value, ModbusDataType type, WordOrder order, out ushort[] regs)
    {
        // long and ulong skip double conversion: the bits are written big-endian and split into
        // registers in the given word order, so this path always succeeds; for example, -1L goes
        // out as all ones. Every other type is converted to double and left to
        // ValueConverter.TryEncode to accept or reject.
        if (value is long or ulong)
        {
            Span<byte> bytes = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(bytes, value is ulong u ? u : unchecked((ulong)(long)(object)value));
            regs = ValueConverter.FromCanonicalBytes(bytes, order);
            return true;
        }
        return ValueConverter.TryEncode(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture), type, order, 1d, 0d, out regs);
    }

    /// <summary>泛型 T → <see cref="ModbusDataType"/> 枚举映射（编译期已知类型，直接分支）。</summary>
    private static ModbusDataType MapDataType<T>() => typeof(T) switch
    {
        Type t when t == typeof(short) => ModbusDataType.Int16,
        Type t when t == typeof(ushort) => ModbusDataType.UInt16,
        Type t when t == typeof(int) => ModbusDataType.Int32,
        Type t when t == typeof(uint) => ModbusDataType.UInt32,
        Type t when t == typeof(long) => ModbusDataType.Int64,
        Type t when t == typeof(ulong) => ModbusDataType.UInt64,
        Type t when t == typeof(float) => ModbusDataType.Float32,
        Type t when t == typeof(double) => ModbusDataType.Float64,
        Type t => throw new NotSupportedException("Typed Modbus access does not support " + t.Name + "; use ushort[]-based APIs."),
    };

    /// <summary>关闭连接。</summary>
    public async Task CloseAsync()
    {
        // With no transport yet, closing does nothing.
        if (Transport != null)
        {
            await Transport.CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>IAsyncDisposable：关闭连接。</summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync().ConfigureAwait(false);
    }

    /// <summary>单飞事务：发送请求 + 收对应响应帧。未打开→IOException，并发→InvalidOperationException，超时→TimeoutException（消息含 slave/FC 便于定位）。</summary>
    private async Task<byte[]> TransactAsync(byte[] request, byte slaveAddress, byte fc, ushort requestedCount, ushort txnId, TimeSpan timeout, CancellationToken ct)
    {
        // The open check runs before the flag is claimed, so a closed link fails with IOException
        // and leaves any in-flight marker alone.
        if (!IsOpen)
        {
            throw new IOException("Modbus protocol is not open.");
        }
        // 单飞事务门禁：CAS 0→1；已有在飞事务则抛，不排队不复用缓冲
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
        {
            // This throw happens outside the try below, so the finally never clears a flag owned
            // by the transaction that is already running.
            throw new InvalidOperationException($"Concurrent Modbus transaction detected (slave {slaveAddress}, FC 0x{fc:X2}); calls on one client instance must be serialized per link.");
        }
        try
        {
            using CancellationTokenSource timeoutCts = new CancellationTokenSource(timeout, Time);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // The timeout source runs on the injected TimeProvider and is linked with ct, so
            // either one cancels the send and the receive.
            try
            {
                if (!IsModbusTcp)
                {
                    // TCP 不需要：请求-响应配对由 MBAP 事务 ID 匹配。
                    // RTU 系列：发送前弃混乱字节（半帧残留）再发 — 否则 RX 首字节与尾字节交错→校验全错+丢后续好帧。
                    if (await PrepareForSendAsync(linked.Token).ConfigureAwait(false))
                    {
                        // PrepareForSendAsync returns true in the base class, so unless a subclass
                        // overrides it, stale input is discarded before every RTU send.
                        await Transport!.DiscardInBufferAsync(linked.Token).ConfigureAwait(false);
                    }
                    // FC+count 显式绑定给解码器，失配响应校验不过。
                    BindDecoder(slaveAddress, fc, requestedCount);
                }
                // Frames are traced only after the write completes and after a whole frame
                // arrives, so a failed write or receive leaves no trace for that step.
                await Transport!.WriteAsync(request, linked.Token).ConfigureAwait(false);
                TraceFrame(request, isTx: true);
                byte[] response = await ReceiveFrameAsync(txnId, linked.Token).ConfigureAwait(false);
                TraceFrame(response, isTx: false);
                return response;
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Only a cancellation caused by the timeout, while the caller's token is still
                // live, becomes TimeoutException; caller cancellation propagates as
                // OperationCanceledException, and other exceptions pass through unchanged.
                throw new TimeoutException($"Modbus transaction timed out after {timeout.TotalMilliseconds:0} ms (slave {slaveAddress}, FC 0x{fc:X2}).");
            }
        }
        finally
        {
            // Cleared on every exit, including timeouts and errors, so the next call can claim the
            // flag.
            Interlocked.Exchange(ref _inFlight, 0);
        }
    }

    /// <summary>发请求前绑定 FC+count 给当前解码器，使失配响应校验不过。基类为空操作。</summary>
    protected virtual void BindDecoder(byte slaveAddress, byte fc, ushort requestedCount) { }

    /// <summary>RTU 系列钩子：返回 true 时发送前清 RX 残留半帧（OS 缓冲残留会粘到下一帧前做半帧→丢好帧）。基类默认 true。</summary>
    protected virtual ValueTask<bool> PrepareForSendAsync(CancellationToken ct) => ValueTask.FromResult(true);

    /// <summary>
    /// The event is copied to a local first, so an unsubscribe between the null check and the call
    /// cannot null it.
    /// </summary>
    private void TraceFrame(byte[] frame, bool isTx)
    {
        Action<byte[], bool>? traceFrame = FrameTraced;
        if (traceFrame == null) return; // 零开销：无订阅者
        try { traceFrame(frame, isTx); } catch { } // 观测回调不阻断通信
    }

    /// <summary>
    /// Checks a write reply against the request: first the responding slave, then the two
    /// big-endian words after the function code. Example RTU frame 01 06 00 0A 01 2C plus CRC
    /// echoes address 10 and value 300. For FC 16 the second word is the quantity.
    /// </summary>
    private void VerifyEcho(byte[] frame, byte slaveAddress, ushort address, ushort value)
    {
        bool rtu = !IsModbusTcp;
        byte echoSlave = rtu ? frame[0] : MbapHeader.ReadUnitId(frame);
        if (echoSlave != slaveAddress)
        {
            throw new ModbusProtocolException($"Write echo slave {echoSlave} does not match request slave {slaveAddress}.");
        }
        // PDU 结构：TCP = [PDU...] 从 frame[7] 起（6 MBAP + 1 unitId）；RTU = [slave, PDU..., CRC(2)]（PDU 从 frame[1] 起）。
        int pduStart = rtu ? 1 : MbapHeader.Length;
        ushort echoAddress = (ushort)((frame[pduStart + 1] << 8) | frame[pduStart + 2]);
        ushort echoValue = (ushort)((frame[pduStart + 3] << 8) | frame[pduStart + 4]);
        if (echoAddress != address || echoValue != value)
        {
            throw new ModbusProtocolException($"Write echo mismatch: expected ({address}, {value}), got ({echoAddress}, {echoValue}).");
        }
    }

    /// <summary>从传输流精确读 N 字节。</summary>
    protected async ValueTask ReadExactIntoAsync(Memory<byte> destination, CancellationToken ct)
    {
        // Loops because one transport read may return fewer bytes than asked; an empty destination
        // returns at once, and a zero-byte read means the peer closed, so it throws instead of
        // spinning.
        int offset = 0;
        while (offset < destination.Length)
        {
            int read = await Transport!.ReadAsync(destination.Slice(offset), ct).ConfigureAwait(false);
            if (read == 0)
            {
                throw new IOException("Transport closed by remote peer.");
            }
            offset += read;
        }
    }
}
