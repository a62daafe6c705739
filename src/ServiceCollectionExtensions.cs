using System.IO.Ports;
using Microsoft.Extensions.DependencyInjection;

namespace Draverio.Modbus;

/// <summary>
/// Registers keyed singleton <see cref="ModbusProtocolBase"/> adapters. Each factory resolves
/// whichever <see cref="TimeProvider"/> the host registered, or <see cref="TimeProvider.System"/>
/// if none. Several adapters can coexist in one container under distinct keys.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers a keyed <see cref="ModbusTcp"/> (native MBAP framing).
    /// </summary>
    public static IServiceCollection AddModbusTcp(
        this IServiceCollection services,
        string key,
        string host,
        int port = 502)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The key must be non-blank because several adapters share the container and are told
        // apart only by key.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(host);
        // Only zero and negative ports are rejected here; there is no upper bound check.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(port);

        services.AddKeyedSingleton<ModbusProtocolBase>(key, (sp, _) =>
        {
            // Resolved when the singleton is first built, so a TimeProvider registered later than
            // this call is still picked up.
            TimeProvider time = sp.GetService<TimeProvider>() ?? TimeProvider.System;
            return new ModbusTcp(host, port, time);
        });
        return services;
    }

    /// <summary>
    /// Registers a keyed <see cref="ModbusRtuOverTcp"/> (serial RTU framing carried over a
    /// raw TCP byte stream).
    /// </summary>
    public static IServiceCollection AddModbusRtuOverTcp(
        this IServiceCollection services,
        string key,
        string host,
        int port,
        TimeSpan? rtuReceiveIdleTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(host);

        services.AddKeyedSingleton<ModbusProtocolBase>(key, (sp, _) =>
        {
            TimeProvider time = sp.GetService<TimeProvider>() ?? TimeProvider.System;
            return new ModbusRtuOverTcp(
                host,
                port,
                rtuReceiveIdleTimeout ?? TimeSpan.FromMilliseconds(50),
                time);
        });
        return services;
    }

    /// <summary>
    /// Registers a keyed <see cref="ModbusRTU"/> (serial RTU framing) on the given local
    /// serial port.
    /// </summary>
    public static IServiceCollection AddModbusRtu(
        this IServiceCollection services,
        string key,
        string portName,
        int baudRate = 9600,
        Parity parity = Parity.None,
        StopBits stopBits = StopBits.One,
        int dataBits = 8)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(portName);

        services.AddKeyedSingleton<ModbusProtocolBase>(key, (sp, _) =>
        {
            TimeProvider time = sp.GetService<TimeProvider>() ?? TimeProvider.System;
            // The gap is derived from the baud rate, so slower lines get a longer silence before a
            // frame is closed.
            TimeSpan frameGap = ModbusFactory.FrameGapFor(baudRate);
            return new ModbusRTU(portName, baudRate, frameGap, parity, stopBits, dataBits, time);
        });
        return services;
    }
}
