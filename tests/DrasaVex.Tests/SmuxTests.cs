/*
 * Runs the stream multiplexer's server and client over loopback TCP. The first test opens one
 * stream, sends a payload spanning several frames one way and a short reply the other way, then
 * checks that disposing closes the port. The second test checks that disposing the server ends its
 * sessions. Server-side objects arrive through events, so TaskCompletionSource turns them into
 * awaitable tasks with a five-second limit.
 */
using System.Net;
using System.Net.Sockets;
using DrasaVex.Smux;

namespace DrasaVex.Tests;

public class SmuxTests
{
    [Fact]
    public async Task StreamCarriesDataBothWaysAndDisposeClosesThePort()
    {
        // Port 0 lets the OS choose a port, and BoundPort reports the chosen one after StartAsync.
        var server = new SMuxServer(0, IPAddress.Loopback);
        await server.StartAsync();
        var port = server.BoundPort;
        // RunContinuationsAsynchronously keeps the awaiting test code from continuing inline on
        // the thread that raised the event.
        var serverStream = new TaskCompletionSource<SMuxStream>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handlers are attached before any client connects, so the first session's first
        // stream is caught.
        server.OnSessionConnected += session => session.OnStreamOpened += stream => serverStream.TrySetResult(stream);

        var client = new SMuxClient("127.0.0.1", port);
        var session = await client.ConnectAsync();
        var clientStream = await session.OpenStreamAsync();
        var accepted = await serverStream.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // Twice the default frame size plus 123 bytes needs at least three frames, so reassembly
        // across frames is checked.
        var large = new byte[SmuxSession.DefaultMaxFrameSize * 2 + 123];
        Random.Shared.NextBytes(large);
        // Collection starts before sending, so no early chunk is missed.
        var atServer = Collect(accepted, large.Length);
        await clientStream.SendAsync(large);
        Assert.Equal(large, await atServer.WaitAsync(TimeSpan.FromSeconds(5)));

        var atClient = Collect(clientStream, 5);
        await accepted.SendAsync("reply"u8.ToArray());
        Assert.Equal("reply"u8.ToArray(), await atClient.WaitAsync(TimeSpan.FromSeconds(5)));

        await client.DisposeAsync();
        await server.DisposeAsync();
        Assert.False(client.IsConnected);
        using var probe = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task DisposingTheServerClosesItsActiveSessions()
    {
        var server = new SMuxServer(0, IPAddress.Loopback);
        await server.StartAsync();
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        server.OnSessionConnected += _ => connected.TrySetResult();
        server.OnSessionDisconnected += _ => disconnected.TrySetResult();
        var client = new SMuxClient("127.0.0.1", server.BoundPort);
        await client.ConnectAsync();
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(5));

        await server.DisposeAsync();
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The session count is zero once the disconnect event has fired.
        Assert.Equal(0, server.SessionCount);
        await client.DisposeAsync();
    }

    /// <summary>
    /// Gathers the chunks a stream delivers until <paramref name="length"/> bytes have arrived.
    /// </summary>
    private static Task<byte[]> Collect(SMuxStream stream, int length)
    {
        // Chunks can arrive on the session's receive thread. The lock guards the list, and
        // TrySetResult makes any completion after the first a no-op.
        var received = new List<byte>();
        var done = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        stream.OnData += chunk =>
        {
            lock (received)
            {
                received.AddRange(chunk);
                if (received.Count >= length)
                {
                    done.TrySetResult(received.ToArray());
                }
            }
        };
        return done.Task;
    }
}
