/*
 * Drives the home page: it shows the greeting, rotating notes, tunnel connection state, session
 * traffic, a speed chart and the list of network members with their reachability. A one-second
 * sampling timer starts on navigation and stops when the page is left. On each tick it re-reads
 * the network service, refreshes the session text, appends a speed sample and retries the member
 * list when needed. Loading members rebuilds the card collection in rank order, then starts
 * per-card port probes whose results are written back on the UI thread. Commands for connecting,
 * remote desktop, file share and logout report problems through one banner, whose severity tells
 * errors from notices.
 */
using System;
using System.Collections.ObjectModel;

using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Services;
using DrasaVex.Services.RemoteDesktop;
using DrasaVex.Views.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using ContentDialogResult = Wpf.Ui.Controls.ContentDialogResult;
using IContentDialogService = Wpf.Ui.IContentDialogService;
using InfoBarSeverity = Wpf.Ui.Controls.InfoBarSeverity;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;
using TextBoxControl = Wpf.Ui.Controls.TextBox;
using TextBlockControl = Wpf.Ui.Controls.TextBlock;

namespace DrasaVex.ViewModels.Pages;

/// <summary>
/// 主页视图模型。
/// </summary>
public sealed partial class HomePageViewModel(
    WindowsProviderService windowsProviderService,
    IApplicationExitService applicationExitService,
    UserService userService,
    ITunnelNetworkService tunnelNetworkService,
    ITunnelProbeService tunnelProbeService,
    ITunnelAutoConnectService tunnelAutoConnectService,
    IRemoteDesktopService remoteDesktopService,
    IContentDialogService contentDialogService,
    ILogger<HomePageViewModel> logger) : ViewModel
{
    /// <summary>
    /// The injected services are captured once. The tunnel service's IsRunning, IsRelinking and
    /// ConnectedAt, and the auto-connect service's IsAutoConnecting, raise no change notifications
    /// here, so the sampling tick polls them.
    /// </summary>
    private readonly WindowsProviderService _windowsProviderService = windowsProviderService;
    private readonly IApplicationExitService _applicationExitService = applicationExitService;
    private readonly UserService _userService = userService;
    private readonly ITunnelNetworkService _networkService = tunnelNetworkService;
    private readonly ITunnelProbeService _tunnelProbeService = tunnelProbeService;
    private readonly ITunnelAutoConnectService _autoConnectService = tunnelAutoConnectService;
    private readonly IRemoteDesktopService _remoteDesktopService = remoteDesktopService;
    private readonly IContentDialogService _contentDialogService = contentDialogService;
    private readonly ILogger<HomePageViewModel> _logger = logger;
    /// <summary>
    /// Cumulative upload total copied from the tunnel service's traffic statistics by
    /// RefreshSessionDisplay. RecordTrafficSpeed turns the difference between ticks into a
    /// per-second speed.
    /// </summary>
    private long _lifetimeUploadBytes;
    private long _lifetimeDownloadBytes;
    /// <summary>
    /// 流量图保留的秒数。
    /// </summary>
    private const int SpeedHistoryLength = 60;
    /// <summary>
    /// Per-second speed samples, oldest first, capped at SpeedHistoryLength entries by
    /// RecordTrafficSpeed.
    /// </summary>
    private readonly Queue<(double Upload, double Download)> _speedHistory = new();
    /// <summary>
    /// -1 means no baseline yet, so the first sampling tick only records the counters and adds no
    /// speed sample.
    /// </summary>
    private long _lastSampledUploadBytes = -1;
    private long _lastSampledDownloadBytes;
    /// <summary>
    /// Created lazily by EnsureSamplingTimer with a one-second interval, and stopped in
    /// OnNavigatedFrom.
    /// </summary>
    private DispatcherTimer? _samplingTimer;
    /// <summary>
    /// Created only when more than one note is loaded. It advances the shown note every five
    /// seconds.
    /// </summary>
    private DispatcherTimer? _noteRotationTimer;
    /// <summary>
    /// A member counts as online if its last activity is at most 180 seconds old. For example, 179
    /// seconds ago is online and 181 seconds ago is offline.
    /// </summary>
    private static readonly TimeSpan MemberOnlineThreshold = TimeSpan.FromSeconds(180);

    /// <summary>
    /// 当组网成员刷新失败时，多久后再次尝试拉取（避免一直刷新）。
    /// </summary>
    private static readonly TimeSpan MembersRetryInterval = TimeSpan.FromSeconds(10);

    // 拉取组网成员失败后的下次重试时间点；期间不会被采样定时器触发，避免错误提示一直刷新。
    private DateTimeOffset _nextMembersRetryAt;
    // 上一次采样时是否处于自动重连中；用于在组网恢复后补拉一次成员名单。
    private bool _wasRelinking;
    /// <summary>
    /// Non-blank notes from the last load, shown in order and wrapped around by OnNoteRotationTick.
    /// </summary>
    private readonly List<string> _notes = [];
    private int _currentNoteIndex;
    /// <summary>
    /// Set by RunNetworkOperationAsync before IsNetworkBusy changes, so the busy label can choose
    /// between disconnecting and connecting text.
    /// </summary>
    private bool _isDisconnecting;

    [ObservableProperty]
    public partial string GreetingText { get; set; } = "欢迎回来";

    [ObservableProperty]
    public partial string CurrentNote { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasNotes { get; set; }

    /// <summary>
    /// Shared by error messages and informational notices. OnSamplingTick clears the banner only
    /// when it is not an error, so real errors stay visible.
    /// </summary>
    [ObservableProperty]
    public partial InfoBarSeverity NetworkMessageSeverity { get; set; } = InfoBarSeverity.Error;

    [ObservableProperty]
    public partial bool IsNetworkRunning { get; set; }

    [ObservableProperty]
    public partial bool IsNetworkBusy { get; set; }

    /// <summary>
    /// These placeholder texts are restored by RefreshSessionDisplay whenever the network is not
    /// running.
    /// </summary>
    [ObservableProperty]
    public partial string OnlineDurationText { get; set; } = "--:--:--";

    [ObservableProperty]
    public partial string NodeText { get; set; } = "--";

    [ObservableProperty]
    public partial string NodeTypeText { get; set; } = "--";

    [ObservableProperty]
    public partial string UploadTrafficText { get; set; } = "--";

    [ObservableProperty]
    public partial string DownloadTrafficText { get; set; } = "--";

    /// <summary>
    /// 最近 60 秒的上传 / 下载速率，供流量图绘制。
    /// </summary>
    [ObservableProperty]
    public partial TrafficSpeedChartSnapshot? TrafficSpeedChart { get; set; }

    /// <summary>
    /// 网络控制区显示的错误提示信息。
    /// </summary>
    [ObservableProperty]
    public partial string? NetworkErrorMessage { get; set; }

    /// <summary>
    /// 是否有网络控制错误需要显示。
    /// </summary>
    [ObservableProperty]
    public partial bool HasNetworkError { get; set; }

    /// <summary>
    /// 是否正在加载组网成员列表。
    /// </summary>
    [ObservableProperty]
    public partial bool IsMembersLoading { get; set; }

    /// <summary>
    /// 加载组网成员失败时的错误提示。
    /// </summary>
    [ObservableProperty]
    public partial string? MembersErrorMessage { get; set; }

    /// <summary>
    /// 组网成员卡片列表。
    /// </summary>
    public ObservableCollection<NetworkMemberCardItem> Members { get; } = [];

    /// <summary>
    /// The checks run in priority order: busy, then relinking, then auto-connecting, then plain
    /// running state. During a manual operation the relink and auto-connect states are therefore
    /// hidden.
    /// </summary>
    public string ConnectionButtonText
    {
        get
        {
            if (IsNetworkBusy)
            {
                return _isDisconnecting ? "断开中" : "连接中";
            }

            if (_networkService.IsRelinking)
            {
                return "重连中";
            }

            if (_autoConnectService.IsAutoConnecting)
            {
                return "连接中";
            }

            return IsNetworkRunning ? "已连接" : "未连接";
        }
    }

    /// <summary>
    /// Danger appears only when nothing is running, busy, relinking or auto-connecting. Every
    /// active or in-progress state uses Primary.
    /// </summary>
    public ControlAppearance ConnectionButtonAppearance =>
        IsNetworkBusy || _networkService.IsRelinking || _autoConnectService.IsAutoConnecting || IsNetworkRunning
            ? ControlAppearance.Primary
            : ControlAppearance.Danger;

    /// <summary>
    /// 与服务端的隧道不可用时（重连中）禁止手动切换网络，连接状态被冻结。
    /// </summary>
    public bool CanToggleNetwork =>
        !IsNetworkBusy && !_autoConnectService.IsAutoConnecting && !_networkService.IsRelinking;

    /// <summary>
    /// Computed from MembersErrorMessage; its change is raised by UpdateMembersStateVisibility.
    /// </summary>
    public bool HasMembersError => !string.IsNullOrWhiteSpace(MembersErrorMessage);

    /// <summary>
    /// The empty-state hint shows only when loading has finished without an error and no cards
    /// exist. UpdateMembersStateVisibility raises it around each load.
    /// </summary>
    public bool ShowMembersEmpty => !IsMembersLoading && !HasMembersError && Members.Count == 0;
    public bool CanRefreshMembers => !IsMembersLoading;

    /// <summary>
    /// Subscribes to viewer failures, refreshes the greeting, and syncs IsNetworkRunning before the
    /// timer starts and the session text is drawn. It then loads members and notes one after the
    /// other.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        // Paired with the unsubscribe in OnNavigatedFrom, so repeated navigation keeps a single
        // handler.
        _remoteDesktopService.ViewerFailed += OnRemoteDesktopViewerFailed;
        // 每次进入主页都重新计算问候语，避免跨早/午/晚时段后显示过期内容。
        RefreshGreeting();
        IsNetworkRunning = _networkService.IsRunning;
        EnsureSamplingTimer();
        RefreshSessionDisplay();
        // If the network is already running, the IsNetworkRunning change above has already started
        // a load. The guard in LoadMembersAsync makes this call return at once in that case.
        await LoadMembersAsync();
        await LoadNotesAsync();
    }

    /// <summary>
    /// Detaches the viewer event and pauses both timers. The timers are kept and restarted on the
    /// next visit.
    /// </summary>
    public override void OnNavigatedFrom()
    {
        _remoteDesktopService.ViewerFailed -= OnRemoteDesktopViewerFailed;
        _samplingTimer?.Stop();
        _noteRotationTimer?.Stop();
    }

    /// <summary>
    /// The derived button properties depend on this flag, so they are re-raised here. Session text
    /// is refreshed straight away.
    /// </summary>
    partial void OnIsNetworkRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(ConnectionButtonText));
        OnPropertyChanged(nameof(ConnectionButtonAppearance));
        RefreshSessionDisplay();

        // Becoming connected clears any banner and reloads the members, which also starts their
        // probes.
        if (value)
        {
            ClearNetworkError();
            _ = LoadMembersAsync();
            return;
        }

        // On disconnect, every card's probe results are reset, so stale latency and remote desktop
        // or file share buttons do not remain visible.
        foreach (var member in Members)
        {
            member.ProbeStatus = SiteProbeStatus.Idle;
            member.ProbeLatencyMs = 0;
            member.IsRemoteDesktopAvailable = false;
            member.IsFileShareAvailable = false;
        }
    }

    /// <summary>
    /// Busy state feeds the button text, its appearance and CanToggleNetwork. The command's
    /// CanExecute is refreshed so the button disables while an operation runs.
    /// </summary>
    partial void OnIsNetworkBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(ConnectionButtonText));
        OnPropertyChanged(nameof(ConnectionButtonAppearance));
        OnPropertyChanged(nameof(CanToggleNetwork));
        ToggleNetworkCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps the refresh command and the empty or error hints in step with the loading flag.
    /// </summary>
    partial void OnIsMembersLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRefreshMembers));
        UpdateMembersStateVisibility();
        RefreshMembersCommand.NotifyCanExecuteChanged();
    }

    partial void OnMembersErrorMessageChanged(string? value)
    {
        UpdateMembersStateVisibility();
    }

    /// <summary>
    /// Toggles on the current UI flag. Both branches read IsRunning back from the service after the
    /// call instead of assuming the result.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleNetwork))]
    private async Task ToggleNetworkAsync()
    {
        if (IsNetworkRunning)
        {
            // Auto-connect is stopped before the tunnel is stopped. The start branch does not
            // touch auto-connect.
            _autoConnectService.Stop();
            await RunNetworkOperationAsync(async () =>
            {
                await _networkService.StopAsync();

                // Runs inside RunNetworkOperationAsync, so an exception from StopAsync skips these
                // lines and is shown as a banner error instead.
                IsNetworkRunning = _networkService.IsRunning;
                ClearNetworkError();
            }, disconnecting: true);
            return;
        }

        await RunNetworkOperationAsync(async () =>
        {
            await _networkService.StartAsync();

            IsNetworkRunning = _networkService.IsRunning;
            ClearNetworkError();
        });
    }

    [RelayCommand(CanExecute = nameof(CanRefreshMembers))]
    private Task RefreshMembersAsync()
    {
        return LoadMembersAsync();
    }

    [RelayCommand]
    private void OpenNetworkDiagnosis()
    {
        // Looks for an already open diagnosis window, so the command reuses it instead of opening
        // a second one.
        var openWindow = Application.Current.Windows
            .OfType<NetworkDiagnosisWindow>()
            .FirstOrDefault();

        if (openWindow != null)
        {
            openWindow.Show();
            openWindow.Activate();
            // A reused window starts a new diagnosis run. This call is not awaited.
            openWindow.ViewModel.StartDiagnosisAsync();
            return;
        }

        _windowsProviderService.Show<NetworkDiagnosisWindow>();
    }

    [RelayCommand]
    private void OpenSiteDetail(NetworkMemberCardItem? member)
    {
        // CanOpenDetail on the card decides whether the detail window can open.
        if (member == null || !member.CanOpenDetail)
        {
            return;
        }

        _windowsProviderService.Show<SiteDetailWindow>(window =>
        {
            // Null CIDRs or probe address are passed as empty strings.
            window.Load(member.Title, member.SiteCidrs ?? string.Empty, member.ProbeAddress ?? string.Empty);
        });
    }

    [RelayCommand]
    private async Task ConnectRemoteDesktopAsync(NetworkMemberCardItem? member)
    {
        // Needs a card that allows remote desktop and a non-blank address, which is set from the
        // device IP.
        if (member == null || !member.CanConnectRemoteDesktop || string.IsNullOrWhiteSpace(member.ProbeAddress))
        {
            return;
        }

        // A null request means the dialog was cancelled or the PIN was left blank.
        var request = await AskRemoteDesktopAsync(member.Title);
        if (request == null)
        {
            return;
        }

        try
        {
            // Quality is applied before the viewer starts, so the new session uses the choice made
            // in the dialog.
            _remoteDesktopService.SetViewerQuality(request.Value.Quality);
            _remoteDesktopService.StartViewer(member.ProbeAddress, request.Value.Pin);
        }
        catch (RemoteDesktopException exception)
        {
            // Messages from RemoteDesktopException are shown to the user as they are. Any other
            // exception is logged, and a fixed message is shown instead.
            SetNetworkError(exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "连接对端远程桌面失败");
            SetNetworkError("连接对端远程桌面失败。");
        }
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the banner update is marshalled through the
    /// dispatcher. If Application.Current is null, nothing is shown.
    /// </summary>
    private void OnRemoteDesktopViewerFailed(string detail)
    {
        Application.Current?.Dispatcher.Invoke(() => SetNetworkError(detail));
    }

    /// <summary>
    /// 在浏览器中打开对端面板集成的 Web 文件共享页面。
    /// </summary>
    [RelayCommand]
    private void OpenFileShare(NetworkMemberCardItem? member)
    {
        if (member == null || !member.CanOpenFileShare || string.IsNullOrWhiteSpace(member.ProbeAddress))
        {
            return;
        }

        var url = $"http://{member.ProbeAddress}:{FileSharePort}";
        try
        {
            // UseShellExecute hands the URL to the shell, which opens it with the default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "打开文件共享页失败");
            SetNetworkError("打开文件共享页失败。");
        }
    }

    [RelayCommand]
    private Task ExitApplicationAsync()
    {
        return _applicationExitService.RequestExitAsync();
    }

    /// <summary>
    /// Wraps a start or stop call. It marks the view busy, clears the banner, turns any exception
    /// into a banner error, and always resets the busy state in finally.
    /// </summary>
    private async Task RunNetworkOperationAsync(Func<Task> operation, bool disconnecting = false)
    {
        // This must come before IsNetworkBusy is set, because the busy change handler re-reads
        // ConnectionButtonText, which checks this flag.
        _isDisconnecting = disconnecting;
        IsNetworkBusy = true;
        ClearNetworkError();

        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            SetNetworkError(exception.Message);
        }
        finally
        {
            _isDisconnecting = false;
            IsNetworkBusy = false;
        }
    }

    private void SetNetworkError(string message)
    {
        NetworkMessageSeverity = InfoBarSeverity.Error;
        NetworkErrorMessage = message;
        HasNetworkError = true;
    }

    /// <summary>
    /// Uses the same banner as errors but with Informational severity. This lets OnSamplingTick
    /// tell temporary notices apart from errors.
    /// </summary>
    private void SetNetworkNotice(string message)
    {
        NetworkMessageSeverity = InfoBarSeverity.Informational;
        NetworkErrorMessage = message;
        HasNetworkError = true;
    }

    /// <summary>
    /// Severity goes back to Error as the default, so the next message shown without a severity is
    /// treated as an error.
    /// </summary>
    private void ClearNetworkError()
    {
        NetworkMessageSeverity = InfoBarSeverity.Error;
        NetworkErrorMessage = null;
        HasNetworkError = false;
    }

    /// <summary>
    /// Safe to call on every navigation. The timer is created once, and the handler is removed
    /// before it is added, so it is attached only once.
    /// </summary>
    private void EnsureSamplingTimer()
    {
        _samplingTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };

        _samplingTimer.Tick -= OnSamplingTick;
        _samplingTimer.Tick += OnSamplingTick;
        _samplingTimer.Start();
    }

    /// <summary>
    /// Runs every second on the UI thread. Tunnel state can change without notifying this view
    /// model, so the derived button properties and the command's CanExecute are re-raised on every
    /// tick.
    /// </summary>
    private void OnSamplingTick(object? sender, EventArgs e)
    {
        // 实时同步：如果 peer 已连接但 UI 没更新，立即同步
        if (IsNetworkRunning != _networkService.IsRunning)
        {
            IsNetworkRunning = _networkService.IsRunning;
        }

        OnPropertyChanged(nameof(ConnectionButtonText));
        OnPropertyChanged(nameof(ConnectionButtonAppearance));
        OnPropertyChanged(nameof(CanToggleNetwork));
        ToggleNetworkCommand.NotifyCanExecuteChanged();

        // 服务端隧道链路不可用时也冻结在旧会话状态，仅给出提示文案。
        if (_networkService.IsRelinking)
        {
            // While relinking, the session display is kept as it was and only this notice is
            // shown. It is set again on each tick.
            SetNetworkNotice("与服务器的连接中断，正在持续重连，组网地址不变……");
        }
        else if (IsNetworkRunning && NetworkMessageSeverity != InfoBarSeverity.Error)
        {
            // Once running without relinking, a leftover notice is cleared. Error messages are
            // left in place.
            ClearNetworkError();
        }

        // Must run before RecordTrafficSpeed, because it copies the current traffic counters into
        // the lifetime fields that the speed sample reads.
        RefreshSessionDisplay();
        RecordTrafficSpeed();
        RetryMembersIfNeeded();
    }

    /// <summary>
    /// Called once per sampling tick: the growth of the cumulative counters since the last tick is
    /// this second's speed.
    /// </summary>
    private void RecordTrafficSpeed()
    {
        // For example, upload counters of 10,000 and then 12,048 on the next tick give a sample of
        // 2,048 B/s. If a counter goes down, for example to 5,000, the sample is clamped to 0.
        if (_lastSampledUploadBytes >= 0)
        {
            _speedHistory.Enqueue((Math.Max(0, _lifetimeUploadBytes - _lastSampledUploadBytes),
                Math.Max(0, _lifetimeDownloadBytes - _lastSampledDownloadBytes)));
            // Keeps at most SpeedHistoryLength samples. The 61st sample pushes out the oldest.
            while (_speedHistory.Count > SpeedHistoryLength)
            {
                _speedHistory.Dequeue();
            }
        }

        _lastSampledUploadBytes = _lifetimeUploadBytes;
        _lastSampledDownloadBytes = _lifetimeDownloadBytes;

        var uploadSamples = _speedHistory.Select(sample => sample.Upload).ToArray();
        var downloadSamples = _speedHistory.Select(sample => sample.Download).ToArray();
        // The chart scale is the largest upload or download sample. With no samples yet it is 0,
        // which is formatted as "0 B/s".
        var maxSpeed = uploadSamples.Concat(downloadSamples).DefaultIfEmpty(0).Max();
        TrafficSpeedChart = new TrafficSpeedChartSnapshot
        {
            SampleCount = uploadSamples.Length,
            MaxBytesPerSecond = maxSpeed,
            MaxSpeedLabel = FormatTrafficBytes((long)maxSpeed) + "/s",
            UploadSamples = uploadSamples,
            DownloadSamples = downloadSamples
        };
    }

    /// <summary>
    /// 刷新失败后的自动重试逻辑：离开重连状态时补拉一次，或到期后重试；重试中避免重复发起。
    /// </summary>
    private void RetryMembersIfNeeded()
    {
        // The relink flag is updated on every tick, even when a load is already running.
        var relinking = _networkService.IsRelinking;
        // 重连成功后服务端才会把“自己”挂回名单，此时补拉一次，避免空白停留在“重连中”时刷新的旧名单上。
        var relinkRecovered = _wasRelinking && !relinking && IsNetworkRunning;
        _wasRelinking = relinking;

        if (IsMembersLoading)
        {
            return;
        }

        // Retries after a failure once the retry time has passed. For example, a failure at T
        // leaves the error in place until the first tick at or after T plus 10 seconds.
        if (relinkRecovered || (HasMembersError && DateTimeOffset.UtcNow >= _nextMembersRetryAt))
        {
            _ = LoadMembersAsync();
        }
    }

    /// <summary>
    /// Traffic counters are read even when the network is stopped, so the speed sampler always has
    /// current totals. The text fields are only filled while the network is running.
    /// </summary>
    private void RefreshSessionDisplay()
    {
        var traffic = _networkService.GetTrafficStatistics();
        _lifetimeUploadBytes = traffic.UploadBytes;
        _lifetimeDownloadBytes = traffic.DownloadBytes;

        if (!IsNetworkRunning)
        {
            OnlineDurationText = "--:--:--";
            NodeText = "--";
            NodeTypeText = "--";
            UploadTrafficText = "--";
            DownloadTrafficText = "--";
            return;
        }

        var connectedAt = _networkService.ConnectedAt;
        // ConnectedAt can be null even while running. In that case the placeholder duration is
        // shown.
        OnlineDurationText = connectedAt == null
            ? "--:--:--"
            : FormatDuration(DateTimeOffset.Now - connectedAt.Value);

        var nodeName = _networkService.SelectedNode?.Name;
        NodeText = string.IsNullOrWhiteSpace(nodeName)
            ? "--"
            : nodeName;

        NodeTypeText = FormatNodeType(_networkService.NodeType);

        UploadTrafficText = FormatTrafficBytes(_lifetimeUploadBytes);
        DownloadTrafficText = FormatTrafficBytes(_lifetimeDownloadBytes);
    }

    /// <summary>
    /// Only one load runs at a time; extra calls while loading return at once. The card list is
    /// cleared before the request, so it stays empty until the new data arrives.
    /// </summary>
    private async Task LoadMembersAsync()
    {
        if (IsMembersLoading)
        {
            return;
        }

        IsMembersLoading = true;
        MembersErrorMessage = null;
        UpdateMembersStateVisibility();
        RefreshMembersCommand.NotifyCanExecuteChanged();

        try
        {
            Members.Clear();

            var result = await _userService.GetUserPeersAsync();
            if (!result.IsSuccess)
            {
                // A failed result sets the retry time and returns. Finally still resets the
                // loading state, but the probes after the try block are skipped.
                MembersErrorMessage = result.Message ?? "加载组网成员失败。";
                _nextMembersRetryAt = DateTimeOffset.UtcNow + MembersRetryInterval;
                return;
            }

            var peers = result.Data;
            var cards = new List<NetworkMemberCardItem>();

            if (peers?.Devices != null)
            {
                // Devices are mapped first and sites second. The stable OrderBy below keeps that
                // order, and the server's order, within each rank.
                cards.AddRange(peers.Devices.Select(MapDevice));
            }

            if (peers?.Edges != null)
            {
                cards.AddRange(peers.Edges.Select(MapEdge));
            }

            foreach (var item in cards
                         .OrderBy(MemberSortRank))
            {
                Members.Add(item);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "加载组网成员异常");
            MembersErrorMessage = "加载组网成员失败，请稍后重试。";
            // After an exception, the code still reaches ProbeMembers, which then finds no cards
            // to probe.
            _nextMembersRetryAt = DateTimeOffset.UtcNow + MembersRetryInterval;
        }
        finally
        {
            IsMembersLoading = false;
            UpdateMembersStateVisibility();
            RefreshMembersCommand.NotifyCanExecuteChanged();
        }

        // Probes start only after loading has finished, so they work on the newly built cards.
        ProbeMembers();
    }

    /// <summary>
    /// Probing is skipped unless the tunnel is running. Site cards that show a probe get a latency
    /// check, and online devices with an address get remote desktop and file share port checks.
    /// None of these tasks are awaited.
    /// </summary>
    private void ProbeMembers()
    {
        if (!_networkService.IsRunning)
        {
            return;
        }

        foreach (var member in Members)
        {
            if (member.ShowProbe)
            {
                // Checking is set right away on the UI thread, so the card shows progress before
                // the probe result comes back.
                member.ProbeStatus = SiteProbeStatus.Checking;
                _ = ProbeMemberAsync(member);
            }
            else if (member.IsDevice && member.IsOnline && !string.IsNullOrWhiteSpace(member.ProbeAddress))
            {
                _ = ProbeRemoteDesktopAsync(member);
                _ = ProbeFileShareAsync(member);
            }
        }
    }

    /// <summary>
    /// 探测对端设备是否已开启面板集成文件共享（对方未开启时端口没有监听，探测失败即隐藏入口）。
    /// </summary>
    private async Task ProbeFileShareAsync(NetworkMemberCardItem member)
    {
        // ConfigureAwait(false) lets the probe continue off the UI thread. The result is then
        // written back through the dispatcher, because the card properties are bound to the view.
        var probe = await _tunnelProbeService.ProbeAsync(member.ProbeAddress!, FileSharePort)
            .ConfigureAwait(false);

        await Application.Current.Dispatcher.InvokeAsync(() => member.IsFileShareAvailable = probe.Connected);
    }

    /// <summary>
    /// 探测对端设备是否已开启面板集成远程桌面（对方未开启时端口没有监听，探测失败即隐藏按钮）。
    /// </summary>
    private async Task ProbeRemoteDesktopAsync(NetworkMemberCardItem member)
    {
        var probe = await _tunnelProbeService.ProbeAsync(member.ProbeAddress!, RemoteDesktopPort)
            .ConfigureAwait(false);

        await Application.Current.Dispatcher.InvokeAsync(() => member.IsRemoteDesktopAvailable = probe.Connected);
    }

    /// <summary>
    /// Records the measured latency and maps the probe result to Connected or Disconnected on the
    /// card.
    /// </summary>
    private async Task ProbeMemberAsync(NetworkMemberCardItem member)
    {
        var probe = await _tunnelProbeService.ProbeAsync(member.ProbeAddress!, SiteProbePort)
            .ConfigureAwait(false);

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            member.ProbeLatencyMs = probe.LatencyMs;
            member.ProbeStatus = probe.Connected ? SiteProbeStatus.Connected : SiteProbeStatus.Disconnected;
        });
    }

    /// <summary>
    /// 探测端口：站点连通性检测。
    /// </summary>
    private const int SiteProbePort = 51258;

    /// <summary>
    /// 探测端口：面板集成的远程桌面接收端。
    /// </summary>
    private const int RemoteDesktopPort = RemoteDesktopService.HostPort;

    /// <summary>
    /// 探测端口：面板集成的 Web 文件共享服务。
    /// </summary>
    private const int FileSharePort = 30000;

    private void UpdateMembersStateVisibility()
    {
        OnPropertyChanged(nameof(HasMembersError));
        OnPropertyChanged(nameof(ShowMembersEmpty));
    }

    /// <summary>
    /// Rank 0 is this device, 1 online devices, 2 online sites, 3 offline devices and 4 offline
    /// sites. A lower rank is listed first.
    /// </summary>
    private static int MemberSortRank(NetworkMemberCardItem member)
    {
        if (member.IsCurrentDevice)
        {
            return 0;
        }

        if (member.IsOnline)
        {
            return member.IsDevice ? 1 : 2;
        }

        return member.IsDevice ? 3 : 4;
    }

    /// <summary>
    /// Blank hostname and IP get placeholder text for display. ProbeAddress keeps the raw IP, so
    /// the probe paths can check for a blank address.
    /// </summary>
    private static NetworkMemberCardItem MapDevice(TunnelDevice device)
    {
        var title = string.IsNullOrWhiteSpace(device.Hostname) ? "未知设备" : device.Hostname;
        var platform = FormatPlatform(device.Platform);
        var isOnline = IsDeviceOnline(device);
        var internalIp = string.IsNullOrWhiteSpace(device.Ip) ? "—" : device.Ip;

        // A blank DeviceId never matches, so a device without an id is never marked as the current
        // device.
        var isCurrentDevice = !string.IsNullOrWhiteSpace(device.DeviceId) &&
                              string.Equals(device.DeviceId, DeviceInfo.DeviceId, StringComparison.OrdinalIgnoreCase);

        return new NetworkMemberCardItem
        {
            Title = title,
            KindLabel = "客户端",
            IsDevice = true,
            IsOnline = isOnline,
            StatusText = isOnline ? "在线" : "离线",
            NetworkLabel = "内网IP",
            NetworkValue = internalIp,
            LastActiveText = FormatRelativeTimestamp(device.ActiveAt),
            IsCurrentDevice = isCurrentDevice,
            ProbeAddress = device.Ip,
            DetailLabel = "操作系统",
            DetailValue = platform
        };
    }

    /// <summary>
    /// SiteCidrs keeps the raw CIDR text for the detail window, while NetworkValue gets a
    /// placeholder when it is blank. The site's internal IP serves both as probe address and as the
    /// detail value.
    /// </summary>
    private static NetworkMemberCardItem MapEdge(TunnelEdge edge)
    {
        var title = string.IsNullOrWhiteSpace(edge.Name) ? "未命名站点" : edge.Name;
        var cidrs = string.IsNullOrWhiteSpace(edge.Cidrs) ? "—" : edge.Cidrs;
        var isOnline = IsEdgeOnline(edge.LastActive);

        return new NetworkMemberCardItem
        {
            Title = title,
            KindLabel = "站点",
            IsDevice = false,
            IsOnline = isOnline,
            StatusText = isOnline ? "在线" : "离线",
            NetworkLabel = "网段",
            NetworkValue = cidrs,
            LastActiveText = FormatRelativeTimestamp(edge.LastActive),
            IsCurrentDevice = false,
            ProbeAddress = edge.InternalIp,
            SiteCidrs = edge.Cidrs,
            DetailLabel = "虚拟IP",
            DetailValue = edge.InternalIp
        };
    }

    private static bool IsDeviceOnline(TunnelDevice device)
    {
        return IsRecentlyActive(device.ActiveAt);
    }

    private static bool IsEdgeOnline(long lastActiveUnixSeconds)
    {
        return IsRecentlyActive(lastActiveUnixSeconds);
    }

    /// <summary>
    /// A timestamp of zero or below means the member was never active. A timestamp in the future
    /// gives a negative age, which still counts as online.
    /// </summary>
    private static bool IsRecentlyActive(long lastActiveUnixSeconds)
    {
        if (lastActiveUnixSeconds <= 0)
        {
            return false;
        }

        var lastActiveAt = DateTimeOffset.FromUnixTimeSeconds(lastActiveUnixSeconds);
        return DateTimeOffset.UtcNow - lastActiveAt <= MemberOnlineThreshold;
    }

    private static string FormatPlatform(string? platform)
    {
        // Null or whitespace becomes empty and shows as unknown. Matching is by substring on the
        // lowercased text.
        var normalized = platform?.Trim().ToLowerInvariant() ?? string.Empty;
        return normalized switch
        {
            "" => "未知",
            var value when value.Contains("darwin") || value.Contains("mac") => "macOS",
            var value when value.Contains("ios") || value.Contains("iphone") || value.Contains("ipad") => "iOS",
            var value when value.Contains("android") => "Android",
            var value when value.Contains("win") => "Windows",
            var value when value.Contains("linux") => "Linux",
            _ => platform!.Trim()
        };
    }

    /// <summary>
    /// Zero or negative means no timestamp, and a dash is shown.
    /// </summary>
    private static string FormatRelativeTimestamp(long unixSeconds)
    {
        if (unixSeconds <= 0)
        {
            return "—";
        }

        var timestamp = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
        var now = DateTimeOffset.Now;
        var sameDay = timestamp.Year == now.Year &&
                      timestamp.Month == now.Month &&
                      timestamp.Day == now.Day;

        // Times from the same local calendar day show the clock time. Older times show the largest
        // whole unit of days, hours or minutes.
        if (sameDay)
        {
            return $"今天 {timestamp:HH:mm}";
        }

        // For example, with 23:50 yesterday and 00:10 now, the day differs but the gap is 20
        // minutes, so the result is "20分钟前". A timestamp in the future on another day falls
        // through to "刚刚".
        var diff = now - timestamp;
        if (diff.TotalDays >= 1)
        {
            return $"{(int)diff.TotalDays}天前";
        }

        if (diff.TotalHours >= 1)
        {
            return $"{(int)diff.TotalHours}小时前";
        }

        if (diff.TotalMinutes >= 1)
        {
            return $"{(int)diff.TotalMinutes}分钟前";
        }

        return "刚刚";
    }

    /// <summary>
    /// Resets the note list and stops rotation before fetching, so a reload never mixes old and new
    /// notes.
    /// </summary>
    private async Task LoadNotesAsync()
    {
        _notes.Clear();
        _currentNoteIndex = 0;
        _noteRotationTimer?.Stop();

        try
        {
            var result = await _userService.GetClientNotesAsync();

            if (result.IsSuccess && result.Data?.Count > 0)
            {
                _notes.AddRange(result.Data.Where(note => !string.IsNullOrWhiteSpace(note)));
            }
        }
        catch (Exception ex)
        {
            // A failure is logged only at debug level and is handled the same as having no notes.
            _logger.LogDebug(ex, "获取客户端公告失败");
        }

        if (_notes.Count == 0)
        {
            HasNotes = false;
            CurrentNote = string.Empty;
            return;
        }

        CurrentNote = _notes[0];
        HasNotes = true;

        // A single note is shown without rotation. With more than one note, the timer starts.
        if (_notes.Count > 1)
        {
            EnsureNoteRotationTimer();
        }
    }

    private void EnsureNoteRotationTimer()
    {
        _noteRotationTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };

        _noteRotationTimer.Tick -= OnNoteRotationTick;
        _noteRotationTimer.Tick += OnNoteRotationTick;
        _noteRotationTimer.Start();
    }

    private void OnNoteRotationTick(object? sender, EventArgs e)
    {
        if (_notes.Count == 0)
        {
            return;
        }

        // For example, with three notes the index goes 0, 1, 2, then wraps back to 0.
        _currentNoteIndex = (_currentNoteIndex + 1) % _notes.Count;
        CurrentNote = _notes[_currentNoteIndex];
    }

    /// <summary>
    /// Picks a name in this order: username, then email, then the saved user name. An
    /// InvalidOperationException from reading the current user counts as no user.
    /// </summary>
    private void RefreshGreeting()
    {
        TunnelUser? user;
        try
        {
            user = SettingsHelper.Current.CurrentUser;
        }
        catch (InvalidOperationException)
        {
            user = null;
        }

        var username = user?.Username;

        if (string.IsNullOrWhiteSpace(username))
        {
            username = user?.Email;
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            username = SettingsHelper.Current.UserName;
        }

        var hour = DateTimeOffset.Now.Hour;
        // Hours 5 to 11 are morning and 12 to 17 are afternoon. Every other hour, including 0 to
        // 4, gets the evening greeting.
        var timeGreeting = hour switch
        {
            >= 5 and < 12 => "早上好",
            >= 12 and < 18 => "下午好",
            _ => "晚上好"
        };

        // Without a name, the greeting ends with an exclamation mark. With a name, the name
        // follows after a comma.
        GreetingText = string.IsNullOrWhiteSpace(username) ? timeGreeting + "！" : $"{timeGreeting}，{username}";
    }

    private static string FormatNodeType(int? nodeType)
    {
        // Only 0, 1 and 2 have labels. Null and every other value show "--".
        return nodeType switch
        {
            0 => "免费",
            1 => "自建",
            2 => "付费",
            _ => "--"
        };
    }

    /// <summary>
    /// A negative span, for example from clock skew, is shown as 00:00:00. Hours are not capped at
    /// 24: 25 hours, 1 minute and 1 second gives "25:01:01".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        return $"{(int)duration.TotalHours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}";
    }

    /// <summary>
    /// Uses powers of 1024 with up to two decimals. For example, 1536 bytes gives "1.5 KB" and
    /// 1048576 gives "1 MB".
    /// </summary>
    private static string FormatTrafficBytes(long bytes)
    {
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:0.##} KB",
            < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.##} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB"
        };
    }

    /// <summary>
    /// AskRemoteDesktopAsync returns this as nullable, so null can signal a cancelled dialog.
    /// </summary>
    private readonly record struct RemoteDesktopConnectRequest(
        string Pin,
        RemoteDesktopQuality Quality);

    /// <summary>
    /// Builds a dialog with a PIN box and a quality picker. The quality picker starts on the
    /// service's current viewer quality.
    /// </summary>
    private async Task<RemoteDesktopConnectRequest?> AskRemoteDesktopAsync(string peerName)
    {
        var input = new TextBoxControl
        {
            MaxLength = 6,
            PlaceholderText = "6 位数字",
            Margin = new Thickness(0, 12, 0, 0)
        };

        var qualityBox = new System.Windows.Controls.ComboBox
        {
            ItemsSource = RemoteDesktopQuality.All,
            SelectedItem = _remoteDesktopService.ViewerQuality,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var content = new System.Windows.Controls.StackPanel
        {
            Children =
            {
                new TextBlockControl
                {
                    Text = $"请输入「{peerName}」远程桌面页上显示的 PIN。",
                    TextWrapping = TextWrapping.Wrap
                },
                input,
                new TextBlockControl
                {
                    Text = "画质：越低越流畅，越高越清晰。",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 12, 0, 0)
                },
                qualityBox
            }
        };

        var dialog = new Wpf.Ui.Controls.ContentDialog
        {
            Title = "连接远程桌面",
            Content = content,
            PrimaryButtonText = "连接",
            CloseButtonText = "取消",
            DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Primary
        };

        // The result is taken from the Closed event. If Closed never reports a result, it stays
        // None and the request counts as cancelled.
        var result = ContentDialogResult.None;
        dialog.Closed += (_, args) => result = args.Result;
        await _contentDialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);

        // Only a Primary close with a non-blank PIN goes on. MaxLength limits typing to six
        // characters.
        if (result != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(input.Text))
        {
            return null;
        }

        // If nothing is selected in the combo box, the default quality is used.
        var quality = qualityBox.SelectedItem as RemoteDesktopQuality ?? RemoteDesktopQuality.Default;
        return new RemoteDesktopConnectRequest(input.Text.Trim(), quality);
    }

    /// <summary>
    /// Stops auto-connect, stops the tunnel if it is running, logs out, and only then swaps the
    /// main window for the login window.
    /// </summary>
    [RelayCommand]
    private async Task LogoutAsync()
    {
        _autoConnectService.Stop();

        if (IsNetworkRunning)
        {
            await _networkService.StopAsync();
            IsNetworkRunning = false;
        }

        await _userService.LogoutAsync();

        _windowsProviderService.Close<MainWindow>();
        _windowsProviderService.Show<LoginWindow>();
    }
}
