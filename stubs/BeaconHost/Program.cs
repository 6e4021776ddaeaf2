// Stand-in for beacon-host.exe, the remote desktop host program DrasaVex starts. It shares no screen:
// host mode listens on the bind address and port, admits a viewer only with the right PIN and prints
// its status events as JSON lines; view mode connects to a host with a PIN and a quality and reports
// the result.
//   beacon-host host --bind 0.0.0.0 --port 47801 --pin 123456
//   beacon-host view --host 198.18.0.3 --port 47801 --pin 123456 --max-width 1920 --max-height 1080
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>();
for (var i = 1; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

return args.FirstOrDefault() switch
{
    "host" => await HostAsync(),
    "view" => await ViewAsync(),
    _ => Usage()
};

async Task<int> HostAsync()
{
    var port = int.Parse(options.GetValueOrDefault("port", "47801"));
    var pin = options.GetValueOrDefault("pin", string.Empty);
    var listener = new TcpListener(IPAddress.Parse(options.GetValueOrDefault("bind", "0.0.0.0")), port);
    try
    {
        listener.Start();
    }
    catch (SocketException exception)
    {
        Status(new JsonObject { ["event"] = "error", ["message"] = $"无法监听 {port} 端口：{exception.Message}" });
        return 1;
    }

    using var stop = new CancellationTokenSource();
    Console.CancelKeyPress += (_, e) =>
    {
        e.Cancel = true;
        stop.Cancel();
    };
    AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
    Status(new JsonObject { ["event"] = "listening", ["port"] = port });
    try
    {
        while (!stop.IsCancellationRequested)
        {
            var client = await listener.AcceptTcpClientAsync(stop.Token);
            _ = Task.Run(() => ServeViewerAsync(client, pin, stop.Token));
        }
    }
    catch (OperationCanceledException)
    {
    }

    listener.Stop();
    Status(new JsonObject { ["event"] = "stopped", ["clean"] = true });
    return 0;
}

async Task ServeViewerAsync(TcpClient client, string pin, CancellationToken cancellationToken)
{
    using (client)
    {
        var peer = client.Client.RemoteEndPoint?.ToString();
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        try
        {
            var hello = JsonNode.Parse(await reader.ReadLineAsync(cancellationToken) ?? "{}");
            if ((string?)hello?["pin"] != pin)
            {
                await writer.WriteLineAsync("DENIED");
                Status(new JsonObject { ["event"] = "client-rejected", ["peer"] = peer, ["reason"] = "bad-pin" });
                return;
            }

            await writer.WriteLineAsync("OK");
            Status(new JsonObject { ["event"] = "client-connected", ["peer"] = peer, ["client"] = peer });
            // The session lasts until the viewer leaves.
            while (await reader.ReadLineAsync(cancellationToken) is not null)
            {
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or OperationCanceledException)
        {
        }

        Status(new JsonObject { ["event"] = "client-disconnected", ["peer"] = peer, ["clean"] = true });
    }
}

async Task<int> ViewAsync()
{
    var host = options.GetValueOrDefault("host", string.Empty);
    var port = int.Parse(options.GetValueOrDefault("port", "47801"));
    using var client = new TcpClient();
    try
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await client.ConnectAsync(host, port, timeout.Token);
        var stream = client.GetStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        await writer.WriteLineAsync(new JsonObject
        {
            ["pin"] = options.GetValueOrDefault("pin", string.Empty),
            ["max_width"] = int.Parse(options.GetValueOrDefault("max-width", "0")),
            ["max_height"] = int.Parse(options.GetValueOrDefault("max-height", "0"))
        }.ToJsonString());
        var answer = await new StreamReader(stream, Encoding.UTF8).ReadLineAsync(timeout.Token);
        if (answer != "OK")
        {
            Status(new JsonObject { ["event"] = "rejected", ["reason"] = "bad-pin", ["message"] = "PIN 不正确" });
            return 2;
        }

        Status(new JsonObject { ["event"] = "connected", ["peer"] = $"{host}:{port}" });
        // This stand-in has no picture to show: the session stays open for a moment, then the viewer leaves.
        await Task.Delay(TimeSpan.FromSeconds(2));
        return 0;
    }
    catch (Exception exception) when (exception is SocketException or IOException or OperationCanceledException)
    {
        Status(new JsonObject { ["event"] = "error", ["message"] = $"无法连接 {host}:{port}" });
        return 1;
    }
}

int Usage()
{
    Console.Error.WriteLine("usage: beacon-host host --bind ADDRESS --port PORT --pin PIN | view --host ADDRESS --port PORT --pin PIN [--max-width W --max-height H]");
    return 64;
}

void Status(JsonObject status)
{
    status["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    lock (options)
    {
        Console.Out.WriteLine(status.ToJsonString());
        Console.Out.Flush();
    }
}
