/*
 * Contract for a host runner: it reports its mode and description and raises events for status and
 * commentary lines and an integer on exit. It is IDisposable, so its owner must dispose it.
 */
namespace DrasaVex.Services.RemoteDesktop.Hosting;

/// <summary>
/// 一种承载远控主机的宿主实现（服务模式 / 用户会话模式），负责运行主机并转发其状态、说明与退出事件。
/// </summary>
internal interface IHostRunner : IDisposable
{
    bool IsRunning { get; }
    string Description { get; }
    RemoteDesktopHostingMode Mode { get; }

    event Action<string>? StatusLine;
    event Action<string>? CommentaryLine;
    event Action<int>? Exited;

    /// <summary>
    /// Starting takes a PIN and a bind string; stopping is asynchronous and yields a bool.
    /// </summary>
    Task StartAsync(string pin, string bind);
    /// <summary>异步停止宿主。</summary>
    Task<bool> StopAsync();
}
