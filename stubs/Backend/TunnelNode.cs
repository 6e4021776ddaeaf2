// Stand-in for a tunnel node of the service DrasaVex talks to, built on the app's own SMux server,
// packet codec and crypto: it admits clients whose token the REST part issued, relays packets
// between them by destination address, and runs the direct-site servers data.json names.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrasaVex.Crypto;
using DrasaVex.Services.Tunnel;
using DrasaVex.Smux;

namespace DrasaVex.Backend;

public sealed class TunnelNode(Store store, IPAddress address, int port) : IAsyncDisposable
{
    private readonly SMuxServer _server = new(port, address);
    private readonly List<SMuxServer> _sites = [];
    private readonly ConcurrentDictionary<uint, Client> _clients = new();

    private sealed record Client(SMuxStream Stream, DrasaVexChacha20Crypto Crypto, string Ip);

    public int Port => _server.BoundPort;

    public int SessionCount => _server.SessionCount;

    public string[] ClientAddresses => _clients.Values.Select(c => c.Ip).ToArray();

    public async Task StartAsync()
    {
        var secret = store.NodeSecret;
        _server.OnSessionConnected += session => session.OnStreamOpened += stream => Serve(stream, DrasaVexChacha20Crypto.FromSecret(secret), relay: true);
        await _server.StartAsync();

        // Each direct site answers every packet by sending it back with source and destination swapped.
        foreach (var (cidr, route) in store.DirectRoutes())
        {
            var cipher = (string)route!["cipher"]!;
            var site = new SMuxServer((int)route["port"]!, address);
            site.OnSessionConnected += session => session.OnStreamOpened += stream => Serve(stream, DrasaVexChacha20Crypto.FromSecret(cipher), relay: false);
            await site.StartAsync();
            store.SitePorts[cipher] = site.BoundPort;
            _sites.Add(site);
        }
    }

    public async Task KickAllAsync()
    {
        foreach (var session in _server.Sessions)
        {
            await session.CloseAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _server.DisposeAsync();
        foreach (var site in _sites)
        {
            await site.DisposeAsync();
        }
    }

    private void Serve(SMuxStream stream, DrasaVexChacha20Crypto crypto, bool relay)
    {
        var buffer = new List<byte>();
        Client? client = null;
        stream.OnClosed += () =>
        {
            if (client is not null)
            {
                _clients.TryRemove(new KeyValuePair<uint, Client>(Address(client.Ip), client));
            }
        };
        stream.OnData += chunk =>
        {
            lock (buffer)
            {
                buffer.AddRange(chunk);
                while (buffer.Count >= TunnelPacketCodec.HeaderLength &&
                       TunnelPacketCodec.TryGetPacketLength(buffer.GetRange(0, TunnelPacketCodec.HeaderLength).ToArray()) is { } length &&
                       buffer.Count >= length)
                {
                    var packet = buffer.GetRange(0, length).ToArray();
                    buffer.RemoveRange(0, length);
                    try
                    {
                        var payload = crypto.Decrypt(TunnelPacketCodec.Decode(packet));
                        if (client is null)
                        {
                            client = Admit(stream, crypto, packet[5], payload, relay);
                            if (client is null)
                            {
                                return;
                            }
                        }
                        else if (packet[5] == TunnelPacketCodec.CommandData)
                        {
                            Forward(client, payload, relay);
                        }
                    }
                    catch (Exception)
                    {
                        // A packet the key cannot open means a wrong secret: the connection is dropped.
                        _ = stream.SendAsync(TunnelPacketCodec.Encode(TunnelPacketCodec.CommandHelloAck, crypto.Encrypt([1])))
                            .ContinueWith(_ => CloseSession(stream));
                        return;
                    }
                }
            }
        };
    }

    private Client? Admit(SMuxStream stream, DrasaVexChacha20Crypto crypto, byte command, byte[] hello, bool relay)
    {
        var fields = JsonNode.Parse(hello)!.AsObject();
        var token = (string?)fields["token"] ?? string.Empty;
        var ip = (string?)fields["ip"] ?? string.Empty;
        var accepted = command == TunnelPacketCodec.CommandHello && IPAddress.TryParse(ip, out _) &&
                       (!relay || store.FindByToken(token) is not null);
        _ = stream.SendAsync(TunnelPacketCodec.Encode(TunnelPacketCodec.CommandHelloAck, crypto.Encrypt([accepted ? (byte)0 : (byte)1])));
        if (!accepted)
        {
            _ = Task.Delay(200).ContinueWith(_ => CloseSession(stream));
            return null;
        }

        var client = new Client(stream, crypto, ip);
        if (relay)
        {
            _clients[Address(ip)] = client;
        }

        return client;
    }

    private void Forward(Client from, byte[] packet, bool relay)
    {
        if (packet.Length < 20 || packet[0] >> 4 != 4)
        {
            return;
        }

        if (!relay)
        {
            var echo = (byte[])packet.Clone();
            packet.AsSpan(12, 4).CopyTo(echo.AsSpan(16, 4));
            packet.AsSpan(16, 4).CopyTo(echo.AsSpan(12, 4));
            _ = from.Stream.SendAsync(TunnelPacketCodec.Encode(TunnelPacketCodec.CommandData, from.Crypto.Encrypt(echo)));
            return;
        }

        if (_clients.TryGetValue(BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(16, 4)), out var to))
        {
            _ = to.Stream.SendAsync(TunnelPacketCodec.Encode(TunnelPacketCodec.CommandData, to.Crypto.Encrypt(packet)));
        }
    }

    private void CloseSession(SMuxStream stream)
    {
        foreach (var session in _server.Sessions.Where(s => s.GetStream(stream.StreamId) == stream))
        {
            _ = session.CloseAsync();
        }
    }

    private static uint Address(string ip) => BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(ip).GetAddressBytes());
}
