using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DrasaVex.RemoteDesktop.Protocol;

namespace DrasaVex.Services.RemoteDesktop.Hosting;

/// <summary>
/// 由系统服务托管主机：通过命名管道发送控制命令，接收主机的状态、说明和退出事件。
/// 会话断开、注销或锁屏后主机仍可被连接。
/// </summary>
internal sealed class ServiceHostRunner : IHostRunner
{
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    private TaskCompletionSource<ControlEvent>? _pendingAck;
    private volatile bool _isRunning;

    public bool IsRunning => _isRunning;

    public string Description => "系统服务";

    public RemoteDesktopHostingMode Mode => RemoteDesktopHostingMode.Service;

    public event Action<string>? StatusLine;

    public event Action<string>? CommentaryLine;

    public event Action<int>? Exited;

    /// <summary>
    /// Connects to the service within the protocol's timeout; throws when the service does not answer,
    /// so the caller can fall back to the current session.
    /// </summary>
    public async Task StartAsync(string pin, string bind)
    {
        var pipe = new NamedPipeClientStream(".", ControlProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ControlProtocol.ConnectTimeoutMilliseconds).ConfigureAwait(false);
        _pipe = pipe;
        _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        _ = Task.Run(() => ReadEventsAsync(new StreamReader(pipe, Encoding.UTF8)));

        var ack = await SendAsync(new ControlRequest
        {
            Command = ControlCommands.Start,
            Pin = pin,
            Bind = bind,
            ShellSessionId = Process.GetCurrentProcess().SessionId
        }).ConfigureAwait(false);
        if (!ack.Ok)
        {
            throw new RemoteDesktopException(ack.Message ?? "系统服务拒绝启动远程桌面主机。");
        }

        _isRunning = true;
    }

    public async Task<bool> StopAsync()
    {
        if (_writer is null)
        {
            return true;
        }

        try
        {
            var ack = await SendAsync(new ControlRequest { Command = ControlCommands.Stop }).WaitAsync(TimeSpan.FromSeconds(5))
                .ConfigureAwait(false);
            if (ack.Ok)
            {
                _isRunning = false;
            }

            return ack.Ok;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _writer?.Dispose();
        _pipe?.Dispose();
        _writer = null;
        _pipe = null;
    }

    private async Task<ControlEvent> SendAsync(ControlRequest request)
    {
        var ack = new TaskCompletionSource<ControlEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingAck = ack;
        await _writer!.WriteLineAsync(JsonSerializer.Serialize(request, ControlProtocol.Json)).ConfigureAwait(false);
        return await ack.Task.ConfigureAwait(false);
    }

    private async Task ReadEventsAsync(StreamReader reader)
    {
        try
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                var controlEvent = JsonSerializer.Deserialize<ControlEvent>(line, ControlProtocol.Json);
                switch (controlEvent?.Event)
                {
                    case ControlEventKinds.Ack:
                        _pendingAck?.TrySetResult(controlEvent);
                        break;
                    case ControlEventKinds.HostStatus when controlEvent.Line is not null:
                        StatusLine?.Invoke(controlEvent.Line);
                        break;
                    case ControlEventKinds.HostExited:
                        _isRunning = false;
                        Exited?.Invoke(controlEvent.ExitCode ?? -1);
                        break;
                    case null:
                        break;
                    default:
                        // Commentary, session moves and service errors are all shown as explanations.
                        CommentaryLine?.Invoke(controlEvent.Line ?? controlEvent.Message ?? controlEvent.Event);
                        break;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or ObjectDisposedException)
        {
            CommentaryLine?.Invoke($"与系统服务的连接中断：{exception.Message}");
        }

        _pendingAck?.TrySetException(new IOException("与系统服务的连接已断开。"));
        if (_isRunning)
        {
            _isRunning = false;
            Exited?.Invoke(-1);
        }
    }
}
