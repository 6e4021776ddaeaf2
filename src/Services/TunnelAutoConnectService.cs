using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// 登录后（或带登录态启动后）自动连接组网，掉线后重新连接，直到 <see cref="Stop"/>。
/// 组网服务自己在换节点重连时，这里不插手。
/// </summary>
public sealed class TunnelAutoConnectService(
    ITunnelNetworkService tunnelNetworkService,
    UserService userService,
    ILogger<TunnelAutoConnectService> logger) : ITunnelAutoConnectService
{
    /// <summary>
    /// The loop polls once a second; failures back off 5, 10, 20, 40, then 60 seconds, capped.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(60);

    private readonly object _sync = new();
    private CancellationTokenSource? _cts;
    private volatile bool _isAutoConnecting;

    /// <summary>
    /// True only while an attempt runs, not while waiting to retry, so a dead server does not keep the
    /// connection switch disabled.
    /// </summary>
    public bool IsAutoConnecting => _isAutoConnecting;

    public void Start()
    {
        lock (_sync)
        {
            // Start is idempotent; a running loop is not started twice.
            if (_cts is not null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => RunAsync(token), CancellationToken.None);
        }
    }

    /// <summary>
    /// Cancels the loop and any attempt in flight; no attempt starts after this returns.
    /// </summary>
    public void Stop()
    {
        lock (_sync)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        var retryDelay = FirstRetryDelay;
        while (!cancellationToken.IsCancellationRequested)
        {
            var wait = PollInterval;
            // Nothing is done while logged out, while already running, or while the tunnel service
            // is relinking on its own.
            if (userService.IsLoggedIn() && !tunnelNetworkService.IsRunning && !tunnelNetworkService.IsRelinking)
            {
                Task attempt;
                // Checking cancellation and starting the attempt under the same lock as Stop means
                // no attempt starts after Stop returns.
                lock (_sync)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    _isAutoConnecting = true;
                    attempt = tunnelNetworkService.StartAsync(cancellationToken);
                }

                try
                {
                    await attempt.ConfigureAwait(false);
                    // A success resets the backoff; a later drop shows up as IsRunning false on a
                    // following poll.
                    retryDelay = FirstRetryDelay;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "自动连接组网失败，{Seconds} 秒后重试", (int)retryDelay.TotalSeconds);
                    // The wait is the delay before doubling, so the logged seconds match the
                    // actual wait.
                    wait = retryDelay;
                    retryDelay = TimeSpan.FromTicks(Math.Min(retryDelay.Ticks * 2, MaxRetryDelay.Ticks));
                }
                finally
                {
                    // Cleared after success, failure and cancellation alike.
                    _isAutoConnecting = false;
                }
            }

            try
            {
                await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
