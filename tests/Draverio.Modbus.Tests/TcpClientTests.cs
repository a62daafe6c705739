/*
 * Exercises the Modbus TCP client against a loopback server: every call through the shared
 * exercise, typed values in every word order, size and type limits, opening and reopening the
 * link, timeouts and a concurrent call on a silent peer, and a client resolved from the service
 * container. CountingTimeProvider counts timers, so a test can see that the client used the
 * registered clock.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Draverio.Modbus.Tests;

public class TcpClientTests
{
    [Fact]
    public async Task TcpClient_FromFactory_WritesAndReadsBackEveryArea()
    {
        var store = new SlaveDataStore();
        await using var server = await Loopback.StartServerAsync(store);
        await using var client = ModbusFactory.Create(ModbusProtocolMode.ModbusTcp, "127.0.0.1", server.Port);
        await Loopback.ExerciseAsync(client, store);
    }

    [Fact]
    public async Task TypedValues_RoundTripInEveryWordOrder_AndRefuseBadRequests()
    {
        var store = new SlaveDataStore();
        await using var server = await Loopback.StartServerAsync(store);
        await using var client = ModbusFactory.CreateTcp("127.0.0.1", server.Port);
        await client.OpenAsync();
        // Each order is set as DefaultWordOrder, so the writes and reads in RoundTripAsync use it
        // without naming it.
        foreach (WordOrder order in Enum.GetValues<WordOrder>())
        {
            client.DefaultWordOrder = order;
            await RoundTripAsync(client, (short)-12345);
            await RoundTripAsync(client, (ushort)54321);
            await RoundTripAsync(client, -123456789);
            await RoundTripAsync(client, 4000000000u);
            await RoundTripAsync(client, -1234567890123L);
            await RoundTripAsync(client, 9007199254740000UL);
            await RoundTripAsync(client, 3.25f);
            await RoundTripAsync(client, -1.25e100);

            // Encodes 2.5 in the same order with scale 1 and offset 0, puts it in the read-only
            // input area, and reads it back as one double.
            Assert.True(ValueConverter.TryEncode(2.5, ModbusDataType.Float64, order, 1, 0, out ushort[] regs));
            store.SetReadOnlyArea(RegisterKind.InputRegister, 0, regs);
            Assert.Equal(new[] { 2.5 }, await client.ReadInputAsync<double>(1, 0, 1));
        }

        // DefaultWordOrder decides the layout on the wire: CDAB puts the low word first.
        client.DefaultWordOrder = WordOrder.CDAB;
        // CDAB puts the low word 0x5678 first, then the high word 0x1234.
        await client.WriteValueAsync(1, 0, 0x12345678);
        Assert.Equal(new ushort[] { 0x5678, 0x1234 }, await client.ReadHoldingRegistersAsync(1, 0, 2));

        // 32 doubles need 128 registers and 62 ints need 124; both are refused before anything is
        // sent.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.ReadHoldingAsync<double>(1, 0, 32));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.WriteHoldingAsync(1, 0, new int[62]));
        // decimal has no register layout, so the read is not supported.
        await Assert.ThrowsAsync<NotSupportedException>(() => client.ReadValueAsync<decimal>(1, RegisterKind.HoldingRegister, 0));
    }

    /// <summary>
    /// Round-trips one value, then a two-element array, at holding register 100.
    /// </summary>
    private static async Task RoundTripAsync<T>(ModbusProtocolBase client, T value)
    {
        await client.WriteValueAsync(1, 100, value);
        Assert.Equal(value, await client.ReadValueAsync<T>(1, RegisterKind.HoldingRegister, 100));
        await client.WriteHoldingAsync(1, 100, [value, value]);
        Assert.Equal(new[] { value, value }, await client.ReadHoldingAsync<T>(1, 100, 2));
    }

    [Fact]
    public async Task Link_RetriesThenFalse_RefusesWhenClosed_AndReopens()
    {
        // Nothing listens on this port, so EnsureOpenAsync returns false instead of throwing and
        // leaves the client closed.
        await using var idle = ModbusFactory.CreateTcp("127.0.0.1", Loopback.FreePort());
        Assert.False(await idle.EnsureOpenAsync(2, TimeSpan.FromMilliseconds(10)));
        Assert.False(idle.IsOpen);

        var store = new SlaveDataStore();
        await using var server = await Loopback.StartServerAsync(store);
        await using var client = ModbusFactory.CreateTcp("127.0.0.1", server.Port);
        // A call on a client that was never opened fails with IOException; EnsureOpenAsync then
        // opens it, and opens it again after CloseAsync.
        await Assert.ThrowsAsync<IOException>(() => client.ReadHoldingRegistersAsync(1, 0, 1));
        Assert.True(await client.EnsureOpenAsync());
        await client.CloseAsync();
        Assert.True(await client.EnsureOpenAsync());
        await client.WriteSingleRegisterAsync(1, 0, 42);
        Assert.Equal(new ushort[] { 42 }, await client.ReadHoldingRegistersAsync(1, 0, 1));
    }

    [Fact]
    public async Task SilentPeer_TimesOutNamingSlaveAndFc_AndRefusesAConcurrentCall()
    {
        using var listener = Loopback.Listen();
        await using var client = ModbusFactory.CreateTcp("127.0.0.1", Loopback.PortOf(listener));
        client.DefaultTimeout = TimeSpan.FromMilliseconds(300);
        await client.OpenAsync();
        using var peer = await listener.AcceptSocketAsync();

        // The peer never answers. The first call stays pending, so a second call on the same
        // client is refused at once, naming its own FC.
        Task first = client.ReadHoldingRegistersAsync(7, 0, 1);
        var busy = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReadInputRegistersAsync(7, 0, 1));
        Assert.Contains("FC 0x04", busy.Message);
        // After 300 ms the pending call times out, naming slave 7 and FC 0x03.
        var timeout = await Assert.ThrowsAsync<TimeoutException>(() => first);
        Assert.Contains("slave 7", timeout.Message);
        Assert.Contains("FC 0x03", timeout.Message);
    }

    [Fact]
    public async Task AddModbusTcp_ResolvesAWorkingClient_UsingTheRegisteredTimeProvider()
    {
        var store = new SlaveDataStore();
        await using var server = await Loopback.StartServerAsync(store);
        var time = new CountingTimeProvider();
        await using var provider = new ServiceCollection()
            .AddSingleton<TimeProvider>(time)
            .AddModbusTcp("plc", "127.0.0.1", server.Port)
            .BuildServiceProvider();

        var client = provider.GetRequiredKeyedService<ModbusProtocolBase>("plc");
        Assert.IsType<ModbusTcp>(client);
        await client.OpenAsync();
        await client.WriteSingleRegisterAsync(1, 0, 5);
        Assert.Equal(new ushort[] { 5 }, await client.ReadHoldingRegistersAsync(1, 0, 1));
        // The client made its timers through the registered TimeProvider.
        Assert.True(time.Timers > 0);
    }
}

/// <summary>The system clock, counting the timers made through it.</summary>
internal sealed class CountingTimeProvider : TimeProvider
{
    /// <summary>
    /// A public field so that Interlocked can increment it, since timers may be created on any
    /// thread.
    /// </summary>
    public int Timers;

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        Interlocked.Increment(ref Timers);
        return base.CreateTimer(callback, state, dueTime, period);
    }
}
