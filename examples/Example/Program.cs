/*
 * Starts a Modbus TCP server on a free loopback port, with unit 1 served from one store and every
 * other unit from none, then a TCP client that writes and reads back registers, a coil and a float
 * before both shut down.
 */
using System.Net;
using Draverio.Modbus;

// A Modbus TCP server on a free loopback port, serving one data store as unit 1.
var store = new SlaveDataStore();
await using var server = new ModbusTcpServer(IPAddress.Loopback, 0, unit => unit == 1 ? store : null);
await server.StartAsync();

// The server was bound to port 0, so the client connects to the port the server actually got.
await using var client = ModbusFactory.Create(ModbusProtocolMode.ModbusTcp, "127.0.0.1", server.Port);
await client.OpenAsync();

await client.WriteMultipleRegistersAsync(1, 0, [10, 20, 30]);
Console.WriteLine($"Holding 0..2: {string.Join(", ", await client.ReadHoldingRegistersAsync(1, 0, 3))}");

await client.WriteSingleCoilAsync(1, 5, true);
Console.WriteLine($"Coil 5: {(await client.ReadHoldingCoilsAsync(1, 5, 1))[0]}");

await client.WriteValueAsync(1, 100, 3.25f);
Console.WriteLine($"Float at 100: {await client.ReadValueAsync<float>(1, RegisterKind.HoldingRegister, 100)}");

await client.CloseAsync();
await server.StopAsync();
