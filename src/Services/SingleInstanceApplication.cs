using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace DrasaVex.Services;

/// <summary>
/// 单实例：每个用户会话只运行一份。后启动的实例把参数（SSO 链接或空）交给先启动的实例后退出。
/// </summary>
public sealed class SingleInstanceApplication : IDisposable
{
    /// <summary>
    /// The lock and the pipe share one name, so two instances meet only within one user session.
    /// </summary>
    private readonly string _name = $"DrasaVex.SingleInstance.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";
    private readonly CancellationTokenSource _stopListening = new();
    private FileStream? _lock;

    /// <summary>
    /// Takes the per-session lock, an exclusively opened file in the user's temp folder; false when
    /// another instance holds it. Unlike a mutex, the lock does not belong to the thread that took it.
    /// </summary>
    public bool TryAcquire()
    {
        try
        {
            _lock ??= new FileStream(Path.Combine(Path.GetTempPath(), _name + ".lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, System.IO.FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends one line to the running instance; an empty line only asks it to come to the front.
    /// </summary>
    public void NotifyExistingInstance(string? message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _name, PipeDirection.Out);
            client.Connect(2000);
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            writer.WriteLine(message ?? string.Empty);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning(exception, "通知已运行的实例失败");
        }
    }

    /// <summary>
    /// Accepts messages from later launches. Each one is handed to <paramref name="onActivation"/> on the
    /// caller's synchronization context (the UI thread), or on the listener thread when there is none.
    /// </summary>
    public void StartActivationListener(Action<string> onActivation)
    {
        var context = SynchronizationContext.Current;
        var token = _stopListening.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(_name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var message = await reader.ReadLineAsync(token).ConfigureAwait(false) ?? string.Empty;
                    if (context is null)
                    {
                        onActivation(message);
                    }
                    else
                    {
                        context.Post(_ => onActivation(message), null);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception exception)
                {
                    Serilog.Log.Warning(exception, "接收其它实例的激活消息失败");
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Releases the lock first, then stops the listener.
    /// </summary>
    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
        _stopListening.Cancel();
    }
}
