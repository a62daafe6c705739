/*
 * Serial Modbus RTU client on the shared base. The port-parameter constructor only stores
 * settings; OpenAsync creates the serial transport on the first open, then builds a fresh frame
 * reader over it before delegating to the base open. The transport constructor wraps an injected
 * transport and builds the reader at once. ReceiveFrameAsync hands each receive to that reader,
 * which is given the configured frame gap.
 */
using System.IO.Ports;

namespace Draverio.Modbus;

/// <summary>串口 Modbus RTU 客户端（帧成型=[地址][PDU][CRC]）。IO 错误冒泡。
/// 懒构造模式：构造时仅存端口/波特率等参数，<see cref="OpenAsync"/> 里才创建 <see cref="SerialTransport"/>；
/// 与 <see cref="ModbusRtuOverTcp"/>（构造时仅存 host/port，open 时创建 TCP 传输）对齐。</summary>
public sealed class ModbusRTU : ModbusProtocolBase
{
    private ModbusRtuFrameReader? _reader;
    private readonly TimeSpan _frameGap;
    private readonly string? _portName;
    private readonly int _baud;
    private readonly int _dataBits;
    private readonly Parity _parity;
    private readonly StopBits _stopBits;

    /// <summary>按端口参数创建（懒构造：连接期才打开串口）。默认 N 8 1，<paramref name="frameGap"/> 可调用
    /// <see cref="ModbusFactory.FrameGapFor"/> 取（约 4.0 ms @9600）。</summary>
    public ModbusRTU(string portName, int baud, TimeSpan frameGap, Parity parity = Parity.None, StopBits stopBits = StopBits.One, int dataBits = 8, TimeProvider? time = null)
        : base(time ?? TimeProvider.System)
    {
        // Null, empty and whitespace port names throw, as does a baud rate of zero or below;
        // nothing is opened here.
        ArgumentNullException.ThrowIfNull(portName);
        ArgumentException.ThrowIfNullOrWhiteSpace(portName);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(baud);
        _portName = portName;
        _baud = baud;
        _parity = parity;
        _stopBits = stopBits;
        _dataBits = dataBits;
        _frameGap = frameGap;
    }

    /// <summary>按传输层构造（调用方自管 open）。</summary>
    public ModbusRTU(ITransport transport, TimeSpan frameGap, TimeProvider time)
        : base(transport, time)
    {
        _frameGap = frameGap;
        // The reader is built immediately because this constructor leaves opening to the caller.
        _reader = new ModbusRtuFrameReader(transport, frameGap, time);
    }

    public override Task OpenAsync(CancellationToken ct = default)
    {
        if (IsOpen)
        {
            return Task.CompletedTask;
        }
        if (Transport == null)
        {
            // Created once; later opens reuse the same SerialTransport.
            Transport = new SerialTransport(_portName, _baud, _dataBits, _parity, _stopBits);
        }
        // A new reader is made on every open that gets past the IsOpen check, replacing the
        // previous one, so PartialFrameDropCount reflects only the new reader.
        _reader = new ModbusRtuFrameReader(Transport, _frameGap, Time);
        return base.OpenAsync(ct);
    }

    public override int FrameResyncCount => 0; // RTU 无 resync 概念

    /// <summary>
    /// Reports zero until a reader exists.
    /// </summary>
    public override int PartialFrameDropCount => _reader?.OverflowDropCount ?? 0; // RX 缓冲超限次数

    protected override async Task<byte[]> ReceiveFrameAsync(ushort txnId, CancellationToken ct)
    {
        // Reached only when the port-parameter constructor was used and OpenAsync has not run yet.
        if (_reader == null)
        {
            throw new InvalidOperationException("ModbusRTU is not open.");
        }
        return await _reader.ReadFrameAsync(ct).ConfigureAwait(false);
    }
}
