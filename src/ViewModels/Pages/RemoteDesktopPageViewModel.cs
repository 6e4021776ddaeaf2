/*
 * This view model mirrors a remote desktop host service and a tunnel network service into bindable
 * properties for a settings page, and sends user edits back as service calls. OnNavigatedTo
 * subscribes to host events, loads the PIN, fixed-PIN and overlay-only settings, and starts a
 * one-second UI-thread timer. Each tick, and each host StateChanged event, re-reads the services
 * into the properties. Guard flags let these service-driven writes pass without triggering the
 * change callbacks that would send them back. A viewer connection first asks for a quality in a
 * content dialog, then passes the trimmed peer address and PIN to the service.
 */
using System.Windows;
using DrasaVex.Services;
using DrasaVex.Services.RemoteDesktop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace DrasaVex.ViewModels.Pages;

/// <summary>
/// 设置 -> 远程桌面页的视图模型。
///
/// 两项权利互相独立：既可以允许别人过来控制，也可以发起去控别人。要去控别人，只需要知道对端的组网 IP 与它的 PIN。
///
/// 主机开关的真正动作由 <see cref="IRemoteDesktopService"/> 执行，这个页面只做交互：
/// <list type="bullet">
/// <item><description>开关与启动状态由 <see cref="RemoteDesktopHostState"/> 直接驱动。</description></item>
/// <item><description>PIN 是控制端连进本机时要提供的密码，可随机生成，也可固定。</description></item>
/// <item><description>去控发生在独立的弹窗窗口（<see cref="Services.RemoteDesktop.IRemoteSessionDialog"/>），
/// 本页只发起连接请求、兜底报启动失败。</description></item>
/// </list>
/// </summary>
public sealed partial class RemoteDesktopPageViewModel : ViewModel
{
    /// <summary>
    /// 组网状态的轮询周期。
    /// </summary>
    private static readonly TimeSpan NetworkSamplingInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Injected dependencies; the remote desktop service is read on every sync and written by every
    /// command and change callback.
    /// </summary>
    private readonly ITunnelNetworkService _tunnelNetworkService;
    private readonly IRemoteDesktopService _remoteDesktopService;
    private readonly IContentDialogService _contentDialogService;
    private readonly ILogger<RemoteDesktopPageViewModel> _logger;

    /// <summary>
    /// Doubles as display text and as a marker: CanRunHost compares BindAddress with this exact
    /// string to tell that no overlay IP is known.
    /// </summary>
    private const string NoOverlayAddressText = "连上组网后显示";

    /// <summary>
    /// Non-null exactly while sampling runs; StartNetworkSampling checks it so a repeated
    /// navigation does not create a second timer.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _statusPollTimer;
    /// <summary>
    /// True while SyncFromService writes IsHostEnabled, so OnIsHostEnabledChanged skips
    /// ApplyHostEnabled and the service's own state is not sent back as a user toggle.
    /// </summary>
    private bool _isSyncingToggle;

    /// <summary>
    /// 是否正处于把服务的 PIN 状态同步进 UI 属性的过程中。
    /// 为真时属性回填不会被当成一次用户操作（见 <see cref="OnIsPinFixedChanged"/>）。
    /// </summary>
    private bool _isSyncingPin;

    /// <summary>
    /// 同上，针对「仅允许组网内访问」开关。
    /// </summary>
    private bool _isSyncingScope;

    /// <summary>
    /// 错误横幅里由主机故障写入的那条文字；主机恢复后只清掉它，命令与查看者报的错误保留。
    /// </summary>
    private string? _hostFaultMessage;

    /// <summary>
    /// Holds either the service's current PIN or an unsaved user edit; it reaches the service only
    /// through SavePin, turning on the fixed PIN, or CommitPendingPin when the host is enabled.
    /// </summary>
    [ObservableProperty]
    private string _pin = string.Empty;

    /// <summary>
    /// Set by RefreshNetworkState to the overlay IP, or to the placeholder text when the network
    /// reports none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunHost))]
    private string _bindAddress = NoOverlayAddressText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunHost))]
    [NotifyPropertyChangedFor(nameof(HintText))]
    [NotifyPropertyChangedFor(nameof(HasHint))]
    private bool _isNetworkRunning;

    /// <summary>
    /// Mirrors the service's IsEnabled; only user changes reach ApplyHostEnabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRegeneratePin))]
    [NotifyPropertyChangedFor(nameof(CanEditPin))]
    private bool _isHostEnabled;

    /// <summary>
    /// With a fixed PIN the text is editable, otherwise only regeneration is offered; both need the
    /// host off. Example: host off and not fixed gives CanRegeneratePin true and CanEditPin false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditPin))]
    [NotifyPropertyChangedFor(nameof(CanRegeneratePin))]
    private bool _isPinFixed;

    /// <summary>
    /// 勾选后只允许组网内访问远程桌面。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunHost))]
    [NotifyPropertyChangedFor(nameof(HintText))]
    private bool _isOverlayOnly;

    [ObservableProperty]
    private string _hostRunStateText = "未运行";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHostRunStateDetail))]
    private string _hostRunStateDetail = "远程桌面已关闭";

    /// <summary>
    /// 启动状态的严重程度，取值为 idle、ok、warn、error。
    /// </summary>
    [ObservableProperty]
    private string _hostRunStateSeverity = "idle";

    /// <summary>
    /// 主机托管方式说明：系统服务托管下会话断开后仍可被连接，否则跟随当前登录会话。
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHostingNotice))]
    private string _hostingNoticeText = string.Empty;

    /// <summary>
    /// 主机未由系统服务托管、只跟随当前登录会话时为真，界面据此给出提示。
    /// </summary>
    [ObservableProperty]
    private bool _isHostingFallback;

    /// <summary>
    /// One banner shared by commands, viewer failures and host faults; most commands clear it
    /// before they run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnectViewer))]
    private string _peerAddress = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnectViewer))]
    private string _peerPin = string.Empty;

    /// <summary>
    /// Only stores the dependencies; the services are first used in OnNavigatedTo.
    /// </summary>
    public RemoteDesktopPageViewModel(
        ITunnelNetworkService tunnelNetworkService,
        IRemoteDesktopService remoteDesktopService,
        IContentDialogService contentDialogService,
        ILogger<RemoteDesktopPageViewModel> logger)
    {
        _tunnelNetworkService = tunnelNetworkService;
        _remoteDesktopService = remoteDesktopService;
        _contentDialogService = contentDialogService;
        _logger = logger;
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// 状态说明区要不要展示——没有说明时整块隐去，避免留一条空白。
    /// </summary>
    public bool HasHostRunStateDetail => !string.IsNullOrWhiteSpace(HostRunStateDetail);

    /// <summary>
    /// 托管方式说明要不要展示；只在确有需要提示时才出现，常态下不占位。
    /// </summary>
    public bool HasHostingNotice => !string.IsNullOrWhiteSpace(HostingNoticeText);

    /// <summary>
    /// 只允许组网内访问开启却还没连上组网时，主机起不来（没有绑定地址可用）。
    /// </summary>
    public bool CanRunHost => !IsOverlayOnly || (IsNetworkRunning && BindAddress != NoOverlayAddressText);

    /// <summary>
    /// Both PIN actions are false while the host is enabled, so the PIN in use cannot be changed
    /// from this page under a running host.
    /// </summary>
    public bool CanRegeneratePin => !IsHostEnabled && !IsPinFixed;

    public bool CanEditPin => IsPinFixed && !IsHostEnabled;

    /// <summary>
    /// 去控需要的两项信息都填了才有意义。
    /// 不校验 IP 格式：让对方主机自己给出可读的提示，比在这里预判更省事。
    /// </summary>
    public bool CanConnectViewer =>
        !string.IsNullOrWhiteSpace(PeerAddress) && !string.IsNullOrWhiteSpace(PeerPin);

    /// <summary>
    /// Empty when the network is running; otherwise the wording depends on IsOverlayOnly, while
    /// HasHint tracks the network state alone.
    /// </summary>
    public string HintText => !IsNetworkRunning
        ? (IsOverlayOnly
            ? "已勾选仅允许组网内访问，请先在「异地组网」页连接组网。"
            : "未连接组网，目前只有同一局域网内的设备能连进来。")
        : string.Empty;

    public bool HasHint => !IsNetworkRunning;

    /// <summary>
    /// Settings are loaded through the guard flags so loading them does not write them back. The
    /// network is refreshed before SyncFromService because its idle text depends on CanRunHost,
    /// which reads IsNetworkRunning and BindAddress.
    /// </summary>
    public override void OnNavigatedTo()
    {
        _remoteDesktopService.StateChanged += OnHostStateChanged;
        _remoteDesktopService.ViewerFailed += OnViewerFailed;
        SetPinWithoutCommit(_remoteDesktopService.CurrentPin);
        SetPinFixedWithoutCommit(_remoteDesktopService.IsPinFixed);
        // Without the guard, OnIsOverlayOnlyChanged would call SetOverlayOnly with the value just
        // read from the service.
        _isSyncingScope = true;
        IsOverlayOnly = _remoteDesktopService.IsOverlayOnly;
        _isSyncingScope = false;
        RefreshNetworkState();
        SyncFromService();
        StartNetworkSampling();
    }

    /// <summary>
    /// Removes the same handlers added on navigation and stops polling, so service events no longer
    /// update this instance.
    /// </summary>
    public override void OnNavigatedFrom()
    {
        _remoteDesktopService.StateChanged -= OnHostStateChanged;
        _remoteDesktopService.ViewerFailed -= OnViewerFailed;
        StopNetworkSampling();
    }

    /// <summary>
    /// 组网状态每 1 秒复查一次。
    /// </summary>
    private void StartNetworkSampling()
    {
        if (_statusPollTimer is not null)
            return;

        // Background priority on the application dispatcher, so ticks run on the UI thread and may
        // set bound properties directly.
        _statusPollTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background,
            System.Windows.Application.Current.Dispatcher)
        {
            Interval = NetworkSamplingInterval
        };
        _statusPollTimer.Tick += OnNetworkSamplingTick;
        _statusPollTimer.Start();
    }

    private void StopNetworkSampling()
    {
        if (_statusPollTimer is null)
            return;

        // The handler is detached before the timer is dropped, so a later Start creates a clean
        // timer.
        _statusPollTimer.Tick -= OnNetworkSamplingTick;
        _statusPollTimer.Stop();
        _statusPollTimer = null;
    }

    private void OnNetworkSamplingTick(object? sender, EventArgs e)
    {
        // Polling is the only path here that notices network changes; it also re-syncs host state.
        RefreshNetworkState();
        SyncFromService();
    }

    [RelayCommand]
    private void RegeneratePin()
    {
        ErrorMessage = null;

        try
        {
            // After regeneration the shown PIN is re-read from the service rather than computed
            // locally.
            _remoteDesktopService.RegeneratePin();
            SetPinWithoutCommit(_remoteDesktopService.CurrentPin);
        }
        catch (RemoteDesktopException ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void SavePin()
    {
        ErrorMessage = null;

        try
        {
            // The untrimmed Pin is sent and the service decides its validity; on success the field
            // takes the value the service actually stored.
            _remoteDesktopService.SetFixedPin(Pin);
            SetPinWithoutCommit(_remoteDesktopService.CurrentPin);
        }
        catch (RemoteDesktopException ex)
        {
            ErrorMessage = ex.Message;
            // On rejection the field is reset to the service's PIN, discarding the edit so the
            // text box and the host agree again.
            SetPinWithoutCommit(_remoteDesktopService.CurrentPin);
        }
    }

    // ---- UI 回填：把服务状态写回属性时绕开属性变更回调，避免被当成用户操作 ----

    private void SetPinWithoutCommit(string value)
    {
        _isSyncingPin = true;
        Pin = value;
        _isSyncingPin = false;
    }

    /// <summary>
    /// OnIsPinFixedChanged returns at once under this flag, so the service's value is not pushed
    /// back through SetFixedPin or ClearFixedPin.
    /// </summary>
    private void SetPinFixedWithoutCommit(bool value)
    {
        _isSyncingPin = true;
        IsPinFixed = value;
        _isSyncingPin = false;
    }

    [RelayCommand]
    private void CopyPin()
    {
        try
        {
            // Clipboard failures are logged at debug level only; the banner is left untouched.
            System.Windows.Clipboard.SetText(Pin);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "复制 PIN 失败");
        }
    }

    /// <summary>
    /// 先询问画质，再向对端发起去控连接。
    /// 远端会话在独立的新窗口里显示（<see cref="Services.RemoteDesktop.IRemoteSessionDialog"/>），
    /// 设置页本身不承载会话面板。
    /// </summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task ConnectViewerAsync()
    {
        ErrorMessage = null;

        // A null result means the dialog was not confirmed, and nothing is sent to the service.
        var quality = await AskViewerQualityAsync();
        if (quality is null)
        {
            // 用户按取消：不发起连接
            return;
        }

        try
        {
            // Quality is set on the service before StartViewer runs; address and PIN are trimmed
            // so pasted surrounding spaces do not reach it.
            _remoteDesktopService.SetViewerQuality(quality);
            _remoteDesktopService.StartViewer(PeerAddress.Trim(), PeerPin.Trim());
        }
        catch (RemoteDesktopException ex)
        {
            // 填错格式的 IP/PIN 这类可预见的错误，直接把原话给对方看，让他能自己改对
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged in full while the user sees only a generic message.
            _logger.LogError(ex, "连接对端桌面失败");
            ErrorMessage = "连接对端桌面失败。";
        }
    }

    /// <summary>
    /// 连接对端前询问画质，默认选中服务当前的查看画质。
    /// <see cref="ContentDialogResult.Primary"/> 为确认，返回选中的档位；其余结果
    /// 为取消，返回 <c>null</c>。
    /// </summary>
    private async System.Threading.Tasks.Task<RemoteDesktopQuality?> AskViewerQualityAsync()
    {
        // Offers every RemoteDesktopQuality.All entry and preselects the service's current viewer
        // quality.
        var qualityBox = new System.Windows.Controls.ComboBox
        {
            ItemsSource = RemoteDesktopQuality.All,
            SelectedItem = _remoteDesktopService.ViewerQuality,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = new System.Windows.Thickness(0, 12, 0, 0)
        };

        var panel = new System.Windows.Controls.StackPanel
        {
            Children =
            {
                new Wpf.Ui.Controls.TextBlock
                {
                    Text = "画质：越低越流畅，越高越清晰。",
                    TextWrapping = System.Windows.TextWrapping.Wrap
                },
                qualityBox
            }
        };

        var dialog = new ContentDialog
        {
            Title = "连接远程桌面",
            Content = panel,
            PrimaryButtonText = "连接",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };

        // Starts as None and is overwritten by the Closed handler, so any close other than the
        // primary button yields null below.
        var result = ContentDialogResult.None;
        dialog.Closed += (_, args) => result = args.Result;

        await _contentDialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);

        // A confirmed dialog with no selection falls back to Default: Primary with SelectedItem
        // null returns RemoteDesktopQuality.Default.
        return result == ContentDialogResult.Primary
            ? (qualityBox.SelectedItem as RemoteDesktopQuality) ?? RemoteDesktopQuality.Default
            : null;
    }

    // ---- 与服务状态的同步 ----

    /// <summary>
    /// 主机状态变化时，回到 UI 线程重新同步状态文案与开关。
    /// </summary>
    private void OnHostStateChanged(RemoteDesktopHostState state, string? detail)
    {
        // The event arguments are ignored because SyncFromService re-reads everything; without an
        // Application nothing is queued.
        _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(SyncFromService);
    }

    /// <summary>
    /// 拉起本机查看者窗口失败时，把原因落进错误横幅。
    /// </summary>
    private void OnViewerFailed(string detail)
    {
        // Invoke blocks the raising thread until the banner has been set on the UI thread.
        _ = System.Windows.Application.Current?.Dispatcher.Invoke(() => ErrorMessage = detail);
    }

    /// <summary>
    /// 把服务当前的真实状态（状态机字段）写进 UI 属性。
    /// </summary>
    private void SyncFromService()
    {
        // State, detail and the enabled flag are read once, so the text, severity and toggle below
        // all come from one snapshot.
        var state = _remoteDesktopService.State;
        var detail = _remoteDesktopService.StateDetail;
        var enabled = _remoteDesktopService.IsEnabled;

        // ---- 启动状态指示：取值直接取自状态机字段 ----
        var (stateText, stateDetail, severity) = state switch
        {
            RemoteDesktopHostState.Streaming => (
                "有人正在远程控制",
                string.Empty,
                "ok"),
            RemoteDesktopHostState.Listening => ("运行中", string.Empty, "ok"),
            RemoteDesktopHostState.Starting => (
                "正在启动",
                "正在拉起 beacon-host",
                "warn"),
            RemoteDesktopHostState.Faulted => (
                // 开关已关却仍处于故障态，说明主机未能停止；开关开着则是启动失败。
                !enabled
                    ? ("未能停止", detail ?? "无法结束 beacon-host.exe，详情见日志", "error")
                    : ("启动失败", detail ?? "原因未知，详情见日志", "error")),
            _ => enabled
                    ? (CanRunHost
                        ? ("未运行", "正在等待启动", "idle")
                        : ("等待组网连接", "已勾选仅允许组网内访问，连上组网后自动启动", "idle"))
                    : ("未运行", "远程桌面已关闭", "idle")
        };

        // Written unconditionally on every sync; the bound UI sees the latest mapping each tick.
        HostRunStateText = stateText;
        HostRunStateDetail = stateDetail;
        HostRunStateSeverity = severity;

        // ---- 托管方式说明：系统服务托管下会话断开后仍可被连接 ----
        var (noticeText, fallback) = _remoteDesktopService.HostingMode switch
        {
            RemoteDesktopHostingMode.Service => (
                "由系统服务托管，远程桌面会话断开、注销或锁屏后仍可被连接。",
                false),
            RemoteDesktopHostingMode.CurrentSession => (
                "未由系统服务托管，主机进程跟着当前登录会话走。若本机是通过远程桌面（RDP）登录的，断开连接后将连不上。",
                true),
            _ => (string.Empty, false)
        };

        // An unknown hosting mode yields empty text, which hides the notice through
        // HasHostingNotice.
        HostingNoticeText = noticeText;
        IsHostingFallback = fallback;

        // This runs on every poll tick and on every state event. A Faulted host shows its detail,
        // or a generic message without one; otherwise only a fault message shown earlier is
        // cleared, and a message set by a command or a viewer failure stays.
        var hostFault = state == RemoteDesktopHostState.Faulted ? detail ?? "远程桌面主机启动失败，详情见日志。" : null;
        // Example: a tick with Faulted and detail "X" sets the banner and the remembered fault to
        // "X". A later Listening tick gives null, and the banner "X" equals the remembered fault,
        // so it is cleared. Had a command set "Y" meanwhile, "Y" would stay.
        if (hostFault is not null || ErrorMessage == _hostFaultMessage)
        {
            ErrorMessage = hostFault;
        }

        _hostFaultMessage = hostFault;

        // The toggle is synced last and under its guard, so a service-side enable or disable never
        // re-enters ApplyHostEnabled.
        SetToggleWithoutReentry(enabled);
    }

    /// <summary>
    /// 从组网服务刷新绑定地址与运行状态。
    /// </summary>
    private void RefreshNetworkState()
    {
        // Only this method writes IsNetworkRunning and BindAddress, which in turn drive CanRunHost
        // and the hint.
        IsNetworkRunning = _tunnelNetworkService.IsRunning;

        var ip = _tunnelNetworkService.Network?.Ip;
        // A null network or a blank IP both give the placeholder, which keeps CanRunHost false in
        // overlay-only mode.
        BindAddress = string.IsNullOrWhiteSpace(ip) ? NoOverlayAddressText : ip;
    }

    // ---- 属性变更回调 ----

    partial void OnIsHostEnabledChanged(bool value)
    {
        if (_isSyncingToggle)
        {
            return;
        }

        ApplyHostEnabled(value);
    }

    /// <summary>
    /// Turning on submits the current Pin as the fixed PIN; turning off clears it.
    /// </summary>
    partial void OnIsPinFixedChanged(bool value)
    {
        if (_isSyncingPin)
        {
            return;
        }

        ErrorMessage = null;

        try
        {
            if (value)
            {
                _remoteDesktopService.SetFixedPin(Pin);
            }
            else
            {
                _remoteDesktopService.ClearFixedPin();
            }
        }
        catch (RemoteDesktopException ex)
        {
            ErrorMessage = ex.Message;
            // The checkbox is reverted to the service's value under the guard, so the revert does
            // not trigger a second commit.
            SetPinFixedWithoutCommit(_remoteDesktopService.IsPinFixed);
        }

        // Runs on success and failure alike; after clearing a fixed PIN the box shows whatever PIN
        // the service now uses.
        SetPinWithoutCommit(_remoteDesktopService.CurrentPin);
    }

    /// <summary>
    /// 用户切换「仅允许组网内访问」时提交给服务。
    /// </summary>
    partial void OnIsOverlayOnlyChanged(bool value)
    {
        if (_isSyncingScope)
        {
            return;
        }

        ErrorMessage = null;
        // Unlike the PIN calls, this call has no catch here.
        _remoteDesktopService.SetOverlayOnly(value);
    }

    /// <summary>
    /// Enabling refreshes the network and commits a pending fixed PIN first; if the PIN is rejected
    /// the toggle is reverted under its guard and SetEnabled is never called. Disabling goes
    /// straight to the service.
    /// </summary>
    private void ApplyHostEnabled(bool enabled)
    {
        ErrorMessage = null;

        if (enabled)
        {
            RefreshNetworkState();

            if (!CommitPendingPin())
            {
                SetToggleWithoutReentry(false);
                return;
            }
        }

        _remoteDesktopService.SetEnabled(enabled);
    }

    /// <summary>
    /// 开关打开时把编辑中的「固定 PIN」提交给主机使用，避免出现「输入框里是 A、主机实际用 B」的分裂局面。
    /// 校验失败则阻止开启并把原因告诉用户。
    /// </summary>
    private bool CommitPendingPin()
    {
        // Compared after trimming. Example: fixed PIN with Pin "1234 " and service PIN "1234"
        // counts as equal and sends nothing. With a random PIN it returns true without sending.
        var pending = Pin.Trim();
        if (!IsPinFixed || pending == _remoteDesktopService.CurrentPin)
        {
            return true;
        }

        try
        {
            _remoteDesktopService.SetFixedPin(pending);
            SetPinWithoutCommit(_remoteDesktopService.CurrentPin);
            return true;
        }
        catch (RemoteDesktopException ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes the toggle without reaching ApplyHostEnabled; used both for service sync and for
    /// reverting a rejected enable.
    /// </summary>
    private void SetToggleWithoutReentry(bool value)
    {
        _isSyncingToggle = true;
        IsHostEnabled = value;
        _isSyncingToggle = false;
    }
}
