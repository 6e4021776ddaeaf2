/*
 * View model for a file sharing page: it copies the file share service's enabled and running
 * state, directory and error into bindable properties, lets the user pick or open the shared
 * folder, and shows an HTTP address built from the tunnel network's IP. Entering the page
 * subscribes to the service's StateChanged event and starts a one-second dispatcher timer that
 * rebuilds the address. Leaving the page unsubscribes and stops the timer. The _isSyncingToggle
 * flag separates toggle changes copied from the service from changes made by the user, so only
 * user changes are sent back to the service.
 */
using System.IO;
using System.Windows.Threading;
using DrasaVex.Services;
using DrasaVex.Services.FileShare;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DrasaVex.ViewModels.Pages;

/// <summary>
/// 文件共享页 ViewModel。
/// </summary>
public sealed partial class FileSharePageViewModel : ViewModel
{
    private static readonly TimeSpan NetworkSamplingInterval = TimeSpan.FromSeconds(1);
    private readonly ITunnelNetworkService tunnelNetworkService;
    private readonly IFileShareService fileShareService;
    private readonly ILogger<FileSharePageViewModel> logger;
    /// <summary>
    /// True only while SyncFromService writes IsEnabled, so OnIsEnabledChanged skips that write
    /// instead of calling SetEnabled with the value it just read.
    /// </summary>
    private bool _isSyncingToggle;
    /// <summary>
    /// Null whenever sampling is stopped; StartNetworkSampling checks it so a second timer is never
    /// created.
    /// </summary>
    private DispatcherTimer? _networkSamplingTimer;

    /// <summary>
    /// 初始化页面。
    /// </summary>
    public FileSharePageViewModel(
        ITunnelNetworkService tunnelNetworkService,
        IFileShareService fileShareService,
        ILogger<FileSharePageViewModel> logger
    )
    {
        this.tunnelNetworkService = tunnelNetworkService;
        this.fileShareService = fileShareService;
        this.logger = logger;
        _directory = string.Empty;
        _shareAddress = string.Empty;
        _statusText = "未开启";
    }

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private string _directory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShareAddress))]
    private string _shareAddress;

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    /// <summary>
    /// 是否已有共享地址。
    /// </summary>
    public bool HasShareAddress => !string.IsNullOrWhiteSpace(ShareAddress);

    /// <summary>
    /// 是否有错误。
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// 页面进入时同步状态。
    /// </summary>
    public override void OnNavigatedTo()
    {
        // Paired with the unsubscribe in OnNavigatedFrom, so the page holds one handler per visit.
        fileShareService.StateChanged += OnServiceStateChanged;
        Directory = fileShareService.Directory;
        SyncFromService();
        // Fills the address at once instead of waiting for the first timer tick a second later.
        RefreshShareAddress();
        StartNetworkSampling();
    }

    /// <summary>
    /// 页面离开时停止采样。
    /// </summary>
    public override void OnNavigatedFrom()
    {
        fileShareService.StateChanged -= OnServiceStateChanged;
        StopNetworkSampling();
    }

    /// <summary>
    /// 选择共享目录。
    /// </summary>
    [RelayCommand]
    private void SelectDirectory()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择共享目录",
            InitialDirectory = System.IO.Directory.Exists(Directory) ? Directory : string.Empty,
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            fileShareService.SetDirectory(dialog.FolderName);
            // Reads the path back from the service rather than using FolderName, so the page shows
            // what the service actually stored.
            Directory = fileShareService.Directory;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "设置共享目录失败");
            ErrorMessage = "设置共享目录失败。";
        }
    }

    /// <summary>
    /// 打开共享目录。
    /// </summary>
    [RelayCommand]
    private void OpenDirectory()
    {
        try
        {
            // The folder is created first so the shell opens it instead of failing on a missing
            // path; an empty Directory makes CreateDirectory throw, which is logged and shown
            // below.
            if (!System.IO.Directory.Exists(Directory))
            {
                System.IO.Directory.CreateDirectory(Directory);
            }

            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(Directory) { UseShellExecute = true }
            );
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "打开共享目录失败");
            ErrorMessage = "打开共享目录失败。";
        }
    }

    /// <summary>
    /// 打开共享地址。
    /// </summary>
    [RelayCommand]
    private void OpenShareAddress()
    {
        if (!HasShareAddress)
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(ShareAddress)
                {
                    UseShellExecute = true,
                }
            );
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "打开共享地址失败");
            ErrorMessage = "打开共享地址失败。";
        }
    }

    /// <summary>
    /// The event is handled by posting SyncFromService to the UI dispatcher, so bound properties
    /// change on the UI thread; with no current Application the update is dropped.
    /// </summary>
    private void OnServiceStateChanged()
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(SyncFromService);
    }

    private void SyncFromService()
    {
        _isSyncingToggle = true;
        IsEnabled = fileShareService.IsEnabled;
        _isSyncingToggle = false;
        Directory = fileShareService.Directory;
        ErrorMessage = fileShareService.ErrorMessage;
        // IsRunning is tested before IsEnabled, so a running service always shows the port, while
        // enabled but not running shows the second message.
        StatusText = fileShareService switch
        {
            { IsRunning: true } => $"已开启，监听端口 {IFileShareService.Port}",
            { IsEnabled: true } => "已开启，但监听未启动",
            _ => "未开启",
        };
    }

    /// <summary>
    /// 启动共享地址采样。
    /// </summary>
    private void StartNetworkSampling()
    {
        if (_networkSamplingTimer is not null)
        {
            return;
        }

        // Background priority keeps ticks behind input and rendering; the timer runs on the
        // application's UI dispatcher.
        _networkSamplingTimer = new DispatcherTimer(
            DispatcherPriority.Background,
            System.Windows.Application.Current.Dispatcher
        )
        {
            Interval = NetworkSamplingInterval,
        };
        _networkSamplingTimer.Tick += OnNetworkSamplingTick;
        _networkSamplingTimer.Start();
    }

    /// <summary>
    /// 停止共享地址采样。
    /// </summary>
    private void StopNetworkSampling()
    {
        if (_networkSamplingTimer is null)
        {
            return;
        }

        _networkSamplingTimer.Tick -= OnNetworkSamplingTick;
        _networkSamplingTimer.Stop();
        _networkSamplingTimer = null;
    }

    /// <summary>
    /// 刷新共享地址。
    /// </summary>
    private void OnNetworkSamplingTick(object? sender, EventArgs e)
    {
        RefreshShareAddress();
    }

    /// <summary>
    /// 根据隧道网络刷新共享地址。
    /// </summary>
    private void RefreshShareAddress()
    {
        var ip = tunnelNetworkService.IsRunning ? tunnelNetworkService.Network?.Ip : null;
        ShareAddress = string.IsNullOrWhiteSpace(ip)
            ? string.Empty
            : $"http://{ip}:{IFileShareService.Port}";
    }

    /// <summary>
    /// 在开关值变化后下发服务状态。
    /// </summary>
    /// <param name="value">当前开关值。</param>
    partial void OnIsEnabledChanged(bool value)
    {
        if (_isSyncingToggle)
        {
            return;
        }

        // Clears the old error before applying; the SyncFromService call below then loads whatever
        // error the service now reports.
        ErrorMessage = null;
        fileShareService.SetEnabled(value);
        // Re-reads the service so the toggle shows its real state; if the service stays disabled,
        // IsEnabled is reset under the flag without calling back here.
        SyncFromService();
    }
}
