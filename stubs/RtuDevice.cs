// Stand-in for a Modbus RTU device, used by the tests of the RTU-over-TCP and serial RTU clients.
// It reads RTU request frames ([slave][PDU][CRC-16, low byte first]) from a stream - an accepted TCP
// connection, or the far end of a virtual serial pair - and passes each PDU on to the project's own
// ModbusTcpServer as an MBAP request with unit id = slave, so SlaveDataStore does the real work.
// The answer goes back on the stream as an RTU frame with its CRC. A frame whose CRC fails gets no
// answer, as on a real line.
using System.Net;
using System.Net.Sockets;

namespace Draverio.Modbus.Stubs;

public sealed class RtuDevice
{
    private readonly int _serverPort;

    /// <param name="serverPort">Loopback port of the ModbusTcpServer that holds the device's data.</param>
    public RtuDevice(int serverPort) => _serverPort = serverPort;

    /// <summary>Accepts RTU-over-TCP connections, as a gateway in transparent mode would, and serves each.</summary>
    public async Task ServeTcpAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Socket socket = await listener.AcceptSocketAsync(ct);
            _ = ServeAsync(new NetworkStream(socket, ownsSocket: true), ct);
        }
    }

    /// <summary>Answers the RTU requests on <paramref name="line"/> until it ends or <paramref name="ct"/> fires.</summary>
    public async Task ServeAsync(Stream line, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, _serverPort, ct);
        NetworkStream server = tcp.GetStream();
        var buffer = new byte[512];
        int count = 0;
        ushort txnId = 0;
        while (true)
        {
            int n = await line.ReadAsync(buffer.AsMemory(count), ct);
            if (n == 0) return;
            count += n;
            int length;
            while (count >= 2 && count >= (length = RequestLength(buffer, count)))
            {
                byte[] frame = buffer[..length];
                buffer.AsSpan(length, count - length).CopyTo(buffer);
                count -= length;
                if (Crc16.Compute(frame.AsSpan(0, length - 2)) != (frame[^2] | frame[^1] << 8)) continue;

                var request = new byte[MbapHeader.Length + length - 3];
                MbapHeader.Write(request, ++txnId, (ushort)(length - 3), frame[0]);
                frame.AsSpan(1, length - 3).CopyTo(request.AsSpan(MbapHeader.Length));
                await server.WriteAsync(request, ct);

                var header = new byte[MbapHeader.Length];
                await server.ReadExactlyAsync(header, ct);
                // MBAP length counts unit + PDU; the RTU reply is slave + PDU + CRC.
                var reply = new byte[MbapHeader.ReadLength(header) + 2];
                reply[0] = frame[0];
                await server.ReadExactlyAsync(reply.AsMemory(1, reply.Length - 3), ct);
                ushort crc = Crc16.Compute(reply.AsSpan(0, reply.Length - 2));
                reply[^2] = (byte)crc;
                reply[^1] = (byte)(crc >> 8);
                await line.WriteAsync(reply, ct);
                await line.FlushAsync(ct);
            }
        }
    }

    /// <summary>
    /// Length of the request at the start of the buffer, from its function code and byte count; for
    /// any other function code, the bytes that arrived together before the line fell idle.
    /// </summary>
    private static int RequestLength(byte[] buffer, int count) => buffer[1] switch
    {
        <= 6 => 8,
        15 or 16 => count > 6 ? 9 + buffer[6] : int.MaxValue,
        23 => count > 10 ? 13 + buffer[10] : int.MaxValue,
        _ => count,
    };
}
