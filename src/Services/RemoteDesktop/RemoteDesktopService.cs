using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DrasaVex.Helpers;
using DrasaVex.Services.RemoteDesktop.Hosting;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services.RemoteDesktop;

/// <summary>
/// 远程桌面：本机作为主机（由 beacon-host 承载，优先系统服务，其次当前会话），以及作为查看者连接别的主机。
/// 开关、仅组网内访问、固定 PIN 和画质档位保存在设置里。
/// </summary>
public sealed partial class RemoteDesktopService : IRemoteDesktopService, IDisposable
{
    /// <summary>
    /// 主机监听的端口。
    /// </summary>
    public const int HostPort = 47801;

    private static readonly TimeSpan ReconcileInterval = TimeSpan.FromSeconds(1);

    private readonly ITunnelNetworkService _tunnelNetworkService;
    private readonly ILogger<RemoteDesktopService> _logger;
    private readonly string _hostPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "beacon-host.exe" : "beacon-host");
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private Timer? _reconcileTimer;
    private IHostRunner? _runner;
    private string? _boundAddress;
    private bool _stopping;
    private string _randomPin = NewRandomPin();

    public RemoteDesktopService(ITunnelNetworkService tunnelNetworkService, ILogger<RemoteDesktopService> logger)
    {
        _tunnelNetworkService = tunnelNetworkService;
        _logger = logger;
    }

    public RemoteDesktopHostState State { get; private set; } = RemoteDesktopHostState.Stopped;

    public string StateDetail { get; private set; } = string.Empty;

    public RemoteDesktopHostingMode? HostingMode => _runner?.IsRunning == true ? _runner.Mode : null;

    public string CurrentPin => SettingsHelper.Current.RemoteDesktopFixedPin is { Length: > 0 } fixedPin ? fixedPin : _randomPin;

    public event Action<RemoteDesktopHostState, string>? StateChanged;

    public event Action<string>? ViewerFailed;

    public bool IsEnabled => SettingsHelper.Current.RemoteDesktopEnabled;

    public bool IsOverlayOnly => SettingsHelper.Current.RemoteDesktopOverlayOnly;

    public RemoteDesktopQuality ViewerQuality => RemoteDesktopQuality.FromId(SettingsHelper.Current.RemoteDesktopQualityId);

    public bool IsPinFixed => !string.IsNullOrEmpty(SettingsHelper.Current.RemoteDesktopFixedPin);

    /// <summary>
    /// Starts keeping the host in line with the settings: it runs while enabled and, when mesh-only,
    /// while the mesh is up (bound to the mesh address).
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            _reconcileTimer ??= new Timer(_ => _ = ReconcileAsync(), null, TimeSpan.Zero, ReconcileInterval);
        }
    }

    public void SetEnabled(bool enabled)
    {
        SettingsHelper.Current.RemoteDesktopEnabled = enabled;
        Start();
        _ = ReconcileAsync();
    }

    public void SetOverlayOnly(bool overlayOnly)
    {
        SettingsHelper.Current.RemoteDesktopOverlayOnly = overlayOnly;
        _ = ReconcileAsync();
    }

    public void SetViewerQuality(RemoteDesktopQuality quality)
    {
        SettingsHelper.Current.RemoteDesktopQualityId = quality.Id;
    }

    public void SetFixedPin(string pin)
    {
        var trimmed = pin.Trim();
        if (!PinPattern().IsMatch(trimmed))
        {
            throw new RemoteDesktopException("PIN 须为 6 位数字。");
        }

        SettingsHelper.Current.RemoteDesktopFixedPin = trimmed;
    }

    public void ClearFixedPin()
    {
        SettingsHelper.Current.RemoteDesktopFixedPin = null;
    }

    public void RegeneratePin()
    {
        if (IsPinFixed)
        {
            throw new RemoteDesktopException("已设置固定 PIN，请先取消固定再换新验证码。");
        }

        if (_runner?.IsRunning == true)
        {
            throw new RemoteDesktopException("远程桌面运行中，请先关闭再换新验证码。");
        }

        _randomPin = NewRandomPin();
    }

    /// <summary>
    /// Checks the address and PIN, then opens a local viewer on that host with the chosen quality. A
    /// viewer that cannot start, or that the host refuses, is reported through <see cref="ViewerFailed"/>.
    /// </summary>
    public void StartViewer(string hostAddress, string pin)
    {
        if (!IPAddress.TryParse(hostAddress, out _))
        {
            throw new RemoteDesktopException($"对方地址「{hostAddress}」不是有效的 IP 地址。");
        }

        if (!PinPattern().IsMatch(pin))
        {
            throw new RemoteDesktopException("PIN 须为 6 位数字。");
        }

        var quality = ViewerQuality;
        var startInfo = new ProcessStartInfo(_hostPath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        foreach (var argument in new[] { "view", "--host", hostAddress, "--port", HostPort.ToString(), "--pin", pin,
                     "--max-width", quality.MaxWidth.ToString(), "--max-height", quality.MaxHeight.ToString() })
        {
            startInfo.ArgumentList.Add(argument);
        }

        _ = Task.Run(async () =>
        {
            try
            {
                using var viewer = Process.Start(startInfo) ?? throw new InvalidOperationException("进程未能启动。");
                string? failure = null;
                while (await viewer.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    if (TryParseStatus(line) is { Event: "rejected" or "error" } status)
                    {
                        failure = status.Message ?? status.Reason;
                    }
                }

                await viewer.WaitForExitAsync().ConfigureAwait(false);
                if (viewer.ExitCode != 0)
                {
                    ViewerFailed?.Invoke($"连接 {hostAddress} 失败：{failure ?? $"查看者退出码 {viewer.ExitCode}"}");
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "拉起本机查看者窗口失败");
                ViewerFailed?.Invoke($"拉起本机查看者窗口失败：{exception.Message}");
            }
        });
    }

    /// <summary>
    /// Stops the host and the settings watch. Safe to block on from the UI thread.
    /// </summary>
    public async Task StopHostAsync()
    {
        lock (_sync)
        {
            _reconcileTimer?.Dispose();
            _reconcileTimer = null;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopRunnerAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _reconcileTimer?.Dispose();
        _runner?.Dispose();
    }

    /// <summary>
    /// Starts, restarts or stops the host so that it matches the settings and the mesh state.
    /// </summary>
    private async Task ReconcileAsync()
    {
        if (!await _gate.WaitAsync(0).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            var networkIp = _tunnelNetworkService.IsRunning ? _tunnelNetworkService.Network?.Ip : null;
            string? wantedBind = !IsEnabled ? null
                : !IsOverlayOnly ? "0.0.0.0"
                : string.IsNullOrWhiteSpace(networkIp) ? null
                : networkIp;
            var running = _runner?.IsRunning == true;

            if (running && wantedBind != _boundAddress)
            {
                await StopRunnerAsync().ConfigureAwait(false);
                running = _runner?.IsRunning == true;
            }

            // A host that faulted is not restarted until the user switches it off and on again.
            if (!running && wantedBind is not null && State != RemoteDesktopHostState.Faulted)
            {
                await StartRunnerAsync(wantedBind).ConfigureAwait(false);
            }
            else if (!IsEnabled && State == RemoteDesktopHostState.Faulted && !running)
            {
                SetState(RemoteDesktopHostState.Stopped, string.Empty);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "远程桌面主机状态同步失败");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StartRunnerAsync(string bind)
    {
        SetState(RemoteDesktopHostState.Starting, "正在拉起 beacon-host");
        var pin = CurrentPin;
        foreach (var runner in new IHostRunner[] { new ServiceHostRunner(), new CurrentSessionHostRunner(_hostPath) })
        {
            runner.StatusLine += OnStatusLine;
            runner.CommentaryLine += line => _logger.LogInformation("beacon-host：{Line}", line);
            runner.Exited += exitCode => OnHostExited(runner, exitCode);
            try
            {
                _stopping = false;
                await runner.StartAsync(pin, bind).ConfigureAwait(false);
                _runner = runner;
                _boundAddress = bind;
                _logger.LogInformation("远程桌面主机已由{Description}拉起，绑定 {Bind}", runner.Description, bind);
                return;
            }
            catch (Exception exception)
            {
                _logger.LogInformation(exception, "{Description}无法承载远程桌面主机", runner.Description);
                runner.Dispose();
            }
        }

        SetState(RemoteDesktopHostState.Faulted, "无法启动 beacon-host，详情见日志");
    }

    private async Task StopRunnerAsync()
    {
        var runner = _runner;
        if (runner is null)
        {
            return;
        }

        _stopping = true;
        if (!await runner.StopAsync().ConfigureAwait(false))
        {
            SetState(RemoteDesktopHostState.Faulted, "无法结束 beacon-host.exe，详情见日志");
            return;
        }

        runner.Dispose();
        _runner = null;
        _boundAddress = null;
        SetState(RemoteDesktopHostState.Stopped, string.Empty);
    }

    /// <summary>
    /// Maps the host's status events: a port report means listening, a client means someone is
    /// controlling this machine, an error is a fault.
    /// </summary>
    private void OnStatusLine(string line)
    {
        switch (TryParseStatus(line))
        {
            case { Event: "listening" } status:
                SetState(RemoteDesktopHostState.Listening, $"端口 {status.Port ?? HostPort}");
                break;
            case { Event: "client-connected" } status:
                SetState(RemoteDesktopHostState.Streaming, status.Peer ?? status.Client ?? string.Empty);
                break;
            case { Event: "client-disconnected" }:
                SetState(RemoteDesktopHostState.Listening, $"端口 {HostPort}");
                break;
            case { Event: "client-rejected" } status:
                _logger.LogInformation("远程桌面拒绝了 {Peer} 的连接：{Reason}", status.Peer, status.Reason);
                break;
            case { Event: "error" } status:
                SetState(RemoteDesktopHostState.Faulted, status.Message ?? "beacon-host 出错");
                break;
        }
    }

    private void OnHostExited(IHostRunner runner, int exitCode)
    {
        // An error the host reported itself says more than its exit code, so it is kept.
        if (!ReferenceEquals(runner, _runner) || _stopping || State == RemoteDesktopHostState.Faulted)
        {
            return;
        }

        SetState(exitCode == 0 ? RemoteDesktopHostState.Stopped : RemoteDesktopHostState.Faulted,
            exitCode == 0 ? string.Empty : $"beacon-host 意外退出（退出码 {exitCode}）");
    }

    private void SetState(RemoteDesktopHostState state, string detail)
    {
        State = state;
        StateDetail = detail;
        StateChanged?.Invoke(state, detail);
    }

    private BeaconStatusEvent? TryParseStatus(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<BeaconStatusEvent>(line);
        }
        catch (JsonException)
        {
            _logger.LogDebug("beacon-host 输出了无法解析的状态行：{Line}", line);
            return null;
        }
    }

    private static string NewRandomPin() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    [GeneratedRegex(@"^\d{6}$")]
    private static partial Regex PinPattern();
}
