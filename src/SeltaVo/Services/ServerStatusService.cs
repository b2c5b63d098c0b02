/*
 * Queries a Minecraft server's status over raw TCP and turns the answer into a ServerStatus.
 * PingAsync sends handshake and status request through SendPacketAsync, reads the JSON reply with
 * ReadPacketAsync, then times a ping/pong round trip. One four-second token covers every step, and
 * any exception becomes an offline result.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace SeltaVo.Services;

public record ServerStatus(bool Online, int Players = 0, int MaxPlayers = 0, long PingMs = 0, string Motd = "");

/// <summary>Minecraft "server list ping": handshake, status isteği, JSON cevap, ping/pong ile gecikme.</summary>
public static class ServerStatusService
{
    public static async Task<ServerStatus> PingAsync(string host, int port)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, cts.Token);
            var stream = tcp.GetStream();

            var handshake = new MemoryStream();
            WriteVarInt(handshake, 0x00);
            // The -1 goes out as a five-byte VarInt: (uint)-1 is written as FF FF FF FF 0F.
            WriteVarInt(handshake, -1);
            var hostBytes = Encoding.UTF8.GetBytes(host);
            WriteVarInt(handshake, hostBytes.Length);
            handshake.Write(hostBytes);
            // The port is written as two big-endian bytes; 25565 becomes 0x63 0xDD.
            handshake.Write([(byte)(port >> 8), (byte)port]);
            WriteVarInt(handshake, 1);
            await SendPacketAsync(stream, handshake.ToArray(), cts.Token);
            await SendPacketAsync(stream, [0x00], cts.Token);

            var reply = new MemoryStream(await ReadPacketAsync(stream, cts.Token));
            if (await ReadVarIntAsync(reply, cts.Token) != 0x00)
                return new ServerStatus(false);
            // The reply payload is the packet id followed by a length-prefixed string, so reading
            // a "packet" from the in-memory reply yields the JSON bytes.
            var json = await ReadPacketAsync(reply, cts.Token);

            var timer = Stopwatch.StartNew();
            // Ping packet id 1 with an eight-byte payload. The stopwatch measures until the echoed
            // packet has been read back.
            await SendPacketAsync(stream, [0x01, 0, 0, 0, 0, 0, 0, 0, 42], cts.Token);
            await ReadPacketAsync(stream, cts.Token);
            var ping = timer.ElapsedMilliseconds;

            // A missing players object or a non-integer count throws here and lands in the catch
            // as offline.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var players = root.GetProperty("players");
            return new ServerStatus(true, players.GetProperty("online").GetInt32(), players.GetProperty("max").GetInt32(),
                ping, root.TryGetProperty("description", out var description) ? Text(description) : "");
        }
        catch (Exception)
        {
            // bağlantı reddi, zaman aşımı ya da bozuk cevap: sunucu kapalı sayılır
            return new ServerStatus(false);
        }
    }

    /// <summary>
    /// Flattens a chat component: strings as they are, objects as text plus extra, arrays
    /// concatenated. {"text":"A","extra":[{"text":"B"},"C"]} gives "ABC"; other kinds give "".
    /// </summary>
    private static string Text(JsonElement component) => component.ValueKind switch
    {
        JsonValueKind.String => component.GetString()!,
        JsonValueKind.Object => (component.TryGetProperty("text", out var text) ? text.GetString() : "")
            + (component.TryGetProperty("extra", out var extra) ? Text(extra) : ""),
        JsonValueKind.Array => string.Concat(component.EnumerateArray().Select(Text)),
        _ => "",
    };

    private static async Task SendPacketAsync(NetworkStream stream, byte[] payload, CancellationToken ct)
    {
        var packet = new MemoryStream();
        WriteVarInt(packet, payload.Length);
        packet.Write(payload);
        await stream.WriteAsync(packet.ToArray(), ct);
    }

    private static async Task<byte[]> ReadPacketAsync(Stream stream, CancellationToken ct)
    {
        // The length prefix sizes the buffer, and ReadExactlyAsync throws if the stream ends
        // before it is full.
        var payload = new byte[await ReadVarIntAsync(stream, ct)];
        await stream.ReadExactlyAsync(payload, ct);
        return payload;
    }

    private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken ct)
    {
        int value = 0, shift = 0;
        var one = new byte[1];
        do
        {
            await stream.ReadExactlyAsync(one, ct);
            // Seven low bits per byte, least significant first, with the high bit meaning more
            // follows; the shift cap stops after five bytes. 0xAC 0x02 gives 0x2C + (2 << 7) =
            // 300.
            value |= (one[0] & 0x7F) << shift;
            shift += 7;
        } while ((one[0] & 0x80) != 0 && shift < 35);
        return value;
    }

    private static void WriteVarInt(Stream stream, int value)
    {
        // The uint cast makes the shifts fill with zeros, so a negative value ends after five
        // bytes.
        var v = (uint)value;
        while (v >= 0x80)
        {
            stream.WriteByte((byte)(v | 0x80));
            v >>= 7;
        }
        stream.WriteByte((byte)v);
    }
}
