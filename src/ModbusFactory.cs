namespace Draverio.Modbus;

/// <summary>创建门面，按协议方式开箱即用（Modbus TCP / RTU-over-TCP / 串口 RTU）。
/// 返回 <see cref="ModbusProtocolBase"/>，可调用 OpenAsync/Dispose 与公开 Read/Write API。</summary>
public static class ModbusFactory
{
    /// <summary>按协议方式创建（同步版本）。</summary>
    public static ModbusProtocolBase Create(ModbusProtocolMode mode, string host, int port, TimeProvider? time = null)
        => mode switch
        {
            ModbusProtocolMode.ModbusTcp => CreateTcp(host, port, time),
            ModbusProtocolMode.ModbusRtuOverTcp => CreateRtuOverTcp(host, port, time: time),
            ModbusProtocolMode.ModbusRTU => CreateRtu(host, port, time: time),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
        };

    /// <summary>创建 Modbus TCP 客户端（MBAP 帧头 + PDU）。默认端口 502。</summary>
    public static ModbusProtocolBase CreateTcp(string host, int port = 502, TimeProvider? time = null)
        => new ModbusTcp(host, port, time);

    /// <summary>创建 Modbus RTU-over-TCP 客户端。<paramref name="rtuReceiveIdleTimeout"/> 为断帧静默阈值（默认 50 ms）。</summary>
    public static ModbusProtocolBase CreateRtuOverTcp(string host, int port, TimeSpan? rtuReceiveIdleTimeout = null, TimeProvider? time = null)
        => new ModbusRtuOverTcp(host, port, rtuReceiveIdleTimeout ?? TimeSpan.FromMilliseconds(50), time);

    /// <summary>创建 Modbus RTU 串口客户端。<paramref name="frameGap"/> 为断帧静默时长（null 则按 <paramref name="baudRate"/> 自动）。
    /// 端口名形如 "COM3"（Win）或 "/dev/ttyUSB0"（Linux）。</summary>
    public static ModbusProtocolBase CreateRtu(string portName, int baudRate = 9600, TimeSpan? frameGap = null,
        System.IO.Ports.Parity parity = System.IO.Ports.Parity.None, System.IO.Ports.StopBits stopBits = System.IO.Ports.StopBits.One, int dataBits = 8, TimeProvider? time = null)
        => new ModbusRTU(portName, baudRate, frameGap ?? FrameGapFor(baudRate), parity, stopBits, dataBits, time);

    /// <summary>RTU 断帧静默阈值：3.5 字符 × 11 bit / baud（9600bps 下 ≈ 4.0 ms），下限 2 ms。</summary>
    public static TimeSpan FrameGapFor(int baudRate)
    {
        // A zero baud rate would divide by zero and a negative one would give a negative gap, so
        // both are rejected here.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(baudRate);
        // 38500 is 3.5 characters × 11 bits × 1000 ms; at 9600 baud that gives about 4.01 ms, and
        // at 115200 it gives about 0.33 ms, which is raised to the 2 ms floor.
        double ms = 38500d / baudRate; // 3.5 字符 × 11 bit / baud，×1000 ms
        // The 2 ms floor keeps fast links from splitting a frame on ordinary scheduling jitter.
        return TimeSpan.FromMilliseconds(Math.Max(2d, ms));
    }
}
