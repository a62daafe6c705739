using System.Net;
using System.Net.Sockets;

namespace Draverio.Modbus.Tests;

/// <summary>Loopback helpers: a ModbusTcpServer serving one store as unit 1, raw MBAP requests,
/// and the calls every client mode must answer.</summary>
internal static class Loopback
{
    public static async Task<ModbusTcpServer> StartServerAsync(SlaveDataStore store, int maxConnections = 64)
    {
        var server = new ModbusTcpServer(IPAddress.Loopback, 0, unit => unit == 1 ? store : null, maxConnections: maxConnections);
        await server.StartAsync();
        return server;
    }

    /// <summary>A started listener on a free loopback port; disposing it stops it.</summary>
    public static TcpListener Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    public static int PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>A port on which nothing listens.</summary>
    public static int FreePort()
    {
        using var listener = Listen();
        return PortOf(listener);
    }

    /// <summary>Sends one MBAP request with the given unit and PDU; returns the reply's PDU.</summary>
    public static async Task<byte[]> RawRequestAsync(int port, byte unit, params byte[] pdu)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var stream = tcp.GetStream();
        var request = new byte[MbapHeader.Length + pdu.Length];
        MbapHeader.Write(request, 1, (ushort)pdu.Length, unit);
        pdu.CopyTo(request, MbapHeader.Length);
        await stream.WriteAsync(request);
        var header = new byte[MbapHeader.Length];
        await stream.ReadExactlyAsync(header);
        var reply = new byte[MbapHeader.ReadLength(header) - 1];
        await stream.ReadExactlyAsync(reply);
        return reply;
    }

    /// <summary>An RTU frame: the body (slave and PDU) and its CRC, low byte first.</summary>
    public static byte[] RtuFrame(params byte[] body)
    {
        ushort crc = Crc16.Compute(body);
        return [.. body, (byte)crc, (byte)(crc >> 8)];
    }

    /// <summary>Opens the client and runs every read and write call, FC23 and a typed value against the store of unit 1.</summary>
    public static async Task ExerciseAsync(ModbusProtocolBase client, SlaveDataStore store)
    {
        var traced = new List<bool>();
        client.FrameTraced += (_, isTx) => traced.Add(isTx);
        await client.OpenAsync();
        Assert.True(client.IsOpen);

        await client.WriteMultipleRegistersAsync(1, 0, [1, 2, 3]);
        await client.WriteSingleRegisterAsync(1, 3, 4);
        Assert.Equal(new ushort[] { 1, 2, 3, 4 }, await client.ReadHoldingRegistersAsync(1, 0, 4));
        await client.WriteMultipleCoilsAsync(1, 0, [true, false, true]);
        await client.WriteSingleCoilAsync(1, 3, true);
        Assert.Equal(new[] { true, false, true, true }, await client.ReadHoldingCoilsAsync(1, 0, 4));
        store.SetReadOnlyArea(RegisterKind.DiscreteInput, 0, [0, 1]);
        Assert.Equal(new[] { false, true }, await client.ReadInputCoilsAsync(1, 0, 2));
        store.SetReadOnlyArea(RegisterKind.InputRegister, 0, [9]);
        Assert.Equal(new ushort[] { 9 }, await client.ReadInputRegistersAsync(1, 0, 1));

        TimeSpan timeout = client.DefaultTimeout;
        await client.WriteSingleAsync(1, RegisterKind.Coil, 4, 1, timeout, default);
        await client.WriteMultiAsync(1, RegisterKind.HoldingRegister, 10, [5, 6], timeout, default);
        Assert.Equal(new ushort[] { 1 }, await client.ReadAsync(1, RegisterKind.Coil, 4, 1, timeout, default));

        // FC23 writes 7 over the 5 at register 10 before reading 10..11, in one request.
        int sent = traced.Count(isTx => isTx);
        Assert.Equal(new ushort[] { 7, 6 }, await client.ReadWriteMultipleRegistersAsync(1, 10, [7], 10, 2));
        Assert.Equal(sent + 1, traced.Count(isTx => isTx));

        await client.WriteValueAsync(1, 20, -1.5f, WordOrder.CDAB);
        Assert.Equal(-1.5f, await client.ReadValueAsync<float>(1, RegisterKind.HoldingRegister, 20, WordOrder.CDAB));

        var ex = await Assert.ThrowsAsync<ModbusException>(() => client.ReadHoldingRegistersAsync(1, 9999, 2));
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, ex.Code);
        Assert.Equal(traced.Count(isTx => isTx), traced.Count(isTx => !isTx));

        await client.CloseAsync();
        Assert.False(client.IsOpen);
    }
}
