/*
 * Runs the RTU-over-TCP and serial RTU clients against a real SlaveDataStore by way of RtuDevice,
 * which turns RTU frames into MBAP requests for a loopback ModbusTcpServer. Gateway puts RtuDevice
 * behind a TCP listener, and SerialLine puts it behind one end of a socat pseudo-terminal pair.
 * The other tests drive a client or ModbusRtuFrameReader from a raw accepted socket, so they can
 * send noise, split frames, silence or oversized bursts and check the counters the decoder keeps.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Draverio.Modbus.Stubs;
using Microsoft.Extensions.DependencyInjection;

namespace Draverio.Modbus.Tests;

public class RtuTests
{
    [Fact]
    public async Task RtuOverTcp_FromFactory_WorksThroughTheDeviceStandIn()
    {
        var store = new SlaveDataStore();
        // The client talks RTU to the gateway port, and the gateway relays each frame to the
        // server that holds store.
        await using var server = await Loopback.StartServerAsync(store);
        await using var gateway = Gateway.Start(server.Port);
        await using var client = ModbusFactory.CreateRtuOverTcp("127.0.0.1", gateway.Port);
        await Loopback.ExerciseAsync(client, store);
    }

    [Fact]
    public async Task SerialRtu_FromFactory_WorksOverASocatPair()
    {
        var store = new SlaveDataStore();
        await using var server = await Loopback.StartServerAsync(store);
        // Needs the socat program on the path; the client opens the pty link that StartAsync
        // created.
        await using var line = await SerialLine.StartAsync(server.Port);
        await using var client = ModbusFactory.CreateRtu(line.PortName, 9600);
        await Loopback.ExerciseAsync(client, store);
    }

    [Fact]
    public async Task AddModbusRtuOverTcp_AndAddModbusRtu_ResolveWorkingClients()
    {
        var store = new SlaveDataStore();
        await using var server = await Loopback.StartServerAsync(store);
        await using var gateway = Gateway.Start(server.Port);
        await using var line = await SerialLine.StartAsync(server.Port);
        var time = new CountingTimeProvider();
        await using var provider = new ServiceCollection()
            .AddSingleton<TimeProvider>(time)
            .AddModbusRtuOverTcp("gateway", "127.0.0.1", gateway.Port)
            .AddModbusRtu("line", line.PortName, 19200)
            .BuildServiceProvider();

        var overTcp = provider.GetRequiredKeyedService<ModbusProtocolBase>("gateway");
        var serial = provider.GetRequiredKeyedService<ModbusProtocolBase>("line");
        Assert.IsType<ModbusRtuOverTcp>(overTcp);
        Assert.IsType<ModbusRTU>(serial);
        await overTcp.OpenAsync();
        await serial.OpenAsync();
        // Each client writes one register and both read back both, so the two paths reach the same
        // store through the one server.
        await overTcp.WriteSingleRegisterAsync(1, 0, 21);
        await serial.WriteSingleRegisterAsync(1, 1, 22);
        Assert.Equal(new ushort[] { 21, 22 }, await serial.ReadHoldingRegistersAsync(1, 0, 2));
        Assert.Equal(new ushort[] { 21, 22 }, await overTcp.ReadHoldingRegistersAsync(1, 0, 2));
        // A serial read must create at least one timer through the registered TimeProvider, which
        // shows the client took it from the container.
        int timers = time.Timers;
        await serial.ReadHoldingRegistersAsync(1, 0, 1);
        Assert.True(time.Timers > timers);
    }

    [Fact]
    public async Task RtuOverTcpDecoder_FindsTheReplyInNoise_AndDropsAnIdlePartialFrame()
    {
        using var listener = Loopback.Listen();
        await using var client = ModbusFactory.CreateRtuOverTcp("127.0.0.1", Loopback.PortOf(listener));
        await client.OpenAsync();
        using var peer = await listener.AcceptSocketAsync();
        byte[] reply = Loopback.RtuFrame(1, 0x03, 2, 0x12, 0x34);

        Task<ushort[]> noisy = client.ReadHoldingRegistersAsync(1, 0, 1);
        // Waits for the 8-byte RTU read request: slave, FC, start, count and CRC.
        await peer.ReceiveAsync(new byte[8]);
        // Three noise bytes come before a valid reply; the decoder skips them one at a time, so
        // the resync count ends at 3.
        await peer.SendAsync((byte[])[0x01, 0x7F, 0x55, .. reply]);
        Assert.Equal(new ushort[] { 0x1234 }, await noisy);
        Assert.Equal(3, client.FrameResyncCount);

        Task<ushort[]> split = client.ReadHoldingRegistersAsync(1, 0, 1);
        await peer.ReceiveAsync(new byte[8]);
        // Sends only slave, FC and byte count, then stays idle for 200 ms, long enough for the
        // decoder to drop that partial frame before the full reply arrives.
        await peer.SendAsync(reply[..3]);
        await Task.Delay(200);
        await peer.SendAsync(reply);
        Assert.Equal(new ushort[] { 0x1234 }, await split);
        Assert.Equal(1, client.PartialFrameDropCount);
    }

    [Fact]
    public async Task RtuOverTcp_ReopenedAfterACallThatTimedOut_GetsItsReply()
    {
        using var listener = Loopback.Listen();
        await using var client = ModbusFactory.CreateRtuOverTcp("127.0.0.1", Loopback.PortOf(listener));
        client.DefaultTimeout = TimeSpan.FromMilliseconds(300);
        await client.OpenAsync();
        using var silent = await listener.AcceptSocketAsync();
        await Assert.ThrowsAsync<TimeoutException>(() => client.ReadHoldingRegistersAsync(1, 0, 1));

        // Reopening gives a new connection, and the earlier timed-out call must leave nothing that
        // keeps this read from its reply.
        await client.CloseAsync();
        await client.OpenAsync();
        using var peer = await listener.AcceptSocketAsync();
        Task<ushort[]> read = client.ReadHoldingRegistersAsync(1, 0, 1);
        await peer.ReceiveAsync(new byte[8]);
        await peer.SendAsync(Loopback.RtuFrame(1, 0x03, 2, 0x12, 0x34));
        Assert.Equal(new ushort[] { 0x1234 }, await read);
    }

    [Fact]
    public async Task RtuFrameReader_ClosesAFrameOnTheGap_AndCountsAnOverflow()
    {
        // 3.5 characters of 11 bits are 38.5 bits, so at 9600 baud the gap is 38500 / 9600 ≈ 4.01
        // ms.
        Assert.Equal(38500d / 9600, ModbusFactory.FrameGapFor(9600).TotalMilliseconds, 3);
        // At 115200 the same formula would give about 0.33 ms, yet the gap is 2 ms, so high rates
        // get a fixed gap.
        Assert.Equal(TimeSpan.FromMilliseconds(2), ModbusFactory.FrameGapFor(115200));
        Assert.Throws<ArgumentOutOfRangeException>(() => ModbusFactory.FrameGapFor(0));

        using var listener = Loopback.Listen();
        using var transport = new TcpTransport("127.0.0.1", Loopback.PortOf(listener));
        await transport.OpenAsync(default);
        using var peer = await listener.AcceptSocketAsync();
        // A 50 ms gap closes a frame, well below the 200 ms pause used next.
        var reader = new ModbusRtuFrameReader(transport, TimeSpan.FromMilliseconds(50), TimeProvider.System);

        Task<byte[]> first = reader.ReadFrameAsync(default).AsTask();
        await peer.SendAsync(new byte[] { 1, 2, 3 });
        await Task.Delay(200);
        // The 200 ms pause closes the first frame, so the two sends come back as two frames.
        await peer.SendAsync(new byte[] { 4, 5 });
        Assert.Equal(new byte[] { 1, 2, 3 }, await first);
        Assert.Equal(new byte[] { 4, 5 }, await reader.ReadFrameAsync(default));

        // One burst MaxFrameBytes + 40 long: the reader drops the overfull part, counts one
        // overflow, and the 40 bytes after it form the next frame.
        await peer.SendAsync(new byte[ModbusRtuFrameReader.MaxFrameBytes + 40]);
        Assert.Equal(40, (await reader.ReadFrameAsync(default)).Length);
        Assert.Equal(1, reader.OverflowDropCount);

        // A peer that closes the stream ends the wait for a frame with an IOException, not a spin.
        peer.Shutdown(SocketShutdown.Both);
        // Task.Run and a 5 s WaitAsync turn a hang or a busy loop into a failed test instead of a
        // stuck run.
        await Assert.ThrowsAsync<IOException>(() => Task.Run(() => reader.ReadFrameAsync(default).AsTask()).WaitAsync(TimeSpan.FromSeconds(5)));
    }
}

/// <summary>The device stand-in behind a loopback TCP port, as behind a gateway in transparent mode.</summary>
internal sealed class Gateway : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Port reads it back from the listener.
    /// </summary>
    private readonly TcpListener _listener = Loopback.Listen();
    private readonly CancellationTokenSource _cts = new();

    public int Port => Loopback.PortOf(_listener);

    public static Gateway Start(int serverPort)
    {
        var gateway = new Gateway();
        // Serving runs unawaited, and each accepted connection gets its own RtuDevice loop on the
        // same token.
        _ = new RtuDevice(serverPort).ServeTcpAsync(gateway._listener, gateway._cts.Token);
        return gateway;
    }

    public ValueTask DisposeAsync()
    {
        // Cancel ends the accept loop and every connection loop on that token; Stop releases the
        // port.
        _cts.Cancel();
        _listener.Stop();
        return ValueTask.CompletedTask;
    }
}

/// <summary>A virtual serial pair from socat: the client opens PortName, the device stand-in the other end.</summary>
internal sealed class SerialLine : IAsyncDisposable
{
    private readonly Process _socat;
    private readonly DirectoryInfo _dir;
    private FileStream? _device;

    private SerialLine(DirectoryInfo dir)
    {
        _dir = dir;
        // socat links two raw pseudo-terminals with echo off and names them client and device in
        // the temp directory.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={dir.FullName}/client pty,raw,echo=0,link={dir.FullName}/device");
    }

    public string PortName => Path.Combine(_dir.FullName, "client");

    public static async Task<SerialLine> StartAsync(int serverPort)
    {
        var line = new SerialLine(Directory.CreateTempSubdirectory("modbus-serial"));
        string device = Path.Combine(line._dir.FullName, "device");
        // The links appear only once socat is up, so this polls every 50 ms, at most 100 times (5
        // s).
        for (int i = 0; i < 100 && !(File.Exists(device) && File.Exists(line.PortName)); i++)
            await Task.Delay(50);
        // A buffer size of 1 turns off FileStream buffering, so each reply reaches the pty as
        // RtuDevice writes it.
        line._device = new FileStream(device, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        // Runs on the thread pool with no token; it ends when the device stream ends or fails
        // after disposal.
        _ = Task.Run(() => new RtuDevice(serverPort).ServeAsync(line._device, CancellationToken.None));
        return line;
    }

    public async ValueTask DisposeAsync()
    {
        // Killing socat removes the pty pair; only then are the device stream and the temp
        // directory released.
        _socat.Kill();
        await _socat.WaitForExitAsync();
        _device?.Dispose();
        _dir.Delete(recursive: true);
    }
}
