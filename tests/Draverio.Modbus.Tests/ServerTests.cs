/*
 * Sends raw MBAP requests that a 10-register store must refuse, and checks each exception PDU,
 * that nothing was written and that every request and reply was traced. It then checks that the
 * server caps connections and can be stopped and started again.
 */
using System.Net;
using System.Net.Sockets;

namespace Draverio.Modbus.Tests;

public class ServerTests
{
    [Fact]
    public async Task Server_AnswersExceptionCodes_ForBadRequests()
    {
        var store = new SlaveDataStore(holdingRegisterCount: 10);
        await using var server = await Loopback.StartServerAsync(store);
        var traced = new List<bool>();
        // Traces may come from several connection tasks, so the list is locked.
        server.FrameTraced += (_, outbound) => { lock (traced) traced.Add(outbound); };

        // Out of range, unknown unit, a malformed read (count 0), a coil value that is neither on nor off, an unknown FC.
        Assert.Equal(new byte[] { 0x83, 0x02 }, await Loopback.RawRequestAsync(server.Port, 1, 0x03, 0, 9, 0, 2));
        // Unit 9 has no store, and the server answers it with an illegal-address exception.
        Assert.Equal(new byte[] { 0x83, 0x02 }, await Loopback.RawRequestAsync(server.Port, 9, 0x03, 0, 0, 0, 1));
        Assert.Equal(new byte[] { 0x83, 0x03 }, await Loopback.RawRequestAsync(server.Port, 1, 0x03, 0, 0, 0, 0));
        Assert.Equal(new byte[] { 0x85, 0x03 }, await Loopback.RawRequestAsync(server.Port, 1, 0x05, 0, 0, 0x12, 0x34));
        Assert.Equal(new byte[] { 0xAB, 0x01 }, await Loopback.RawRequestAsync(server.Port, 1, 0x2B, 0x0E, 1, 0));
        // FC16 and FC23 past the end of the area.
        Assert.Equal(new byte[] { 0x90, 0x02 }, await Loopback.RawRequestAsync(server.Port, 1, 0x10, 0, 9, 0, 2, 4, 0, 1, 0, 2));
        // FC16 at 9 for 2 registers and FC23 writing 9..10 both end one past register 9, the last
        // of ten, so each is refused whole.
        Assert.Equal(new byte[] { 0x97, 0x02 }, await Loopback.RawRequestAsync(server.Port, 1, 0x17, 0, 0, 0, 1, 0, 9, 0, 2, 4, 0, 1, 0, 2));
        // All seven requests were refused before any write, so every register is still 0.
        Assert.Equal(new ushort[10], ReadAll(store));
        // Seven requests give 14 traced frames, seven of them outbound replies.
        Assert.Equal(14, traced.Count);
        Assert.Equal(7, traced.Count(outbound => outbound));

        // Read-only areas take host values only; clients cannot write them.
        Assert.True(store.SetReadOnlyArea(RegisterKind.InputRegister, 0, [1]));
        // Holding registers are not a read-only area, so SetReadOnlyArea refuses them.
        Assert.False(store.SetReadOnlyArea(RegisterKind.HoldingRegister, 0, [1]));
        Assert.False(store.TryWriteSingle(RegisterKind.InputRegister, 0, 2));
        Assert.False(store.TryWriteMulti(RegisterKind.DiscreteInput, 0, [1]));
    }

    private static ushort[] ReadAll(SlaveDataStore store)
    {
        var values = new ushort[10];
        Assert.True(store.TryRead(RegisterKind.HoldingRegister, 0, 10, values));
        return values;
    }

    [Fact]
    public async Task Server_RefusesConnectionsPastTheCap_AndRestarts()
    {
        var store = new SlaveDataStore();
        var server = await Loopback.StartServerAsync(store, maxConnections: 1);
        await using var first = ModbusFactory.CreateTcp("127.0.0.1", server.Port);
        await first.OpenAsync();
        await first.WriteSingleRegisterAsync(1, 0, 11);
        Assert.Equal(1, server.ActiveConnections);

        await using var second = ModbusFactory.CreateTcp("127.0.0.1", server.Port);
        // The TCP connect still succeeds past the cap; the refusal shows only when the first
        // request fails on a dropped connection.
        await second.OpenAsync();
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => second.ReadHoldingRegistersAsync(1, 0, 1));
        Assert.True(refused is IOException or SocketException, refused.ToString());
        Assert.Equal(1, server.ActiveConnections);

        // Stopping drops the open connection, and the store keeps 11 for the restarted server.
        await server.StopAsync();
        Assert.False(server.IsRunning);
        Assert.Equal(0, server.ActiveConnections);
        await server.StartAsync();
        await using var again = ModbusFactory.CreateTcp("127.0.0.1", server.Port);
        await again.OpenAsync();
        Assert.Equal(new ushort[] { 11 }, await again.ReadHoldingRegistersAsync(1, 0, 1));
        // The server is not under await using, so it is disposed here.
        await server.DisposeAsync();
    }
}
