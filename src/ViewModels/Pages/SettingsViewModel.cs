/*
 * Backs the settings page. The constructor seeds the toggles from persisted settings, and later
 * toggle changes are written straight back. A start-at-boot change first calls the startup launch
 * service and keeps the new value only if that call succeeds; otherwise it restores the previous
 * value and shows an error. Each visit reloads account details and the startup registration
 * status, while the version string is read only once.
 */
using System.Reflection;
using DrasaVex.Helpers;
using DrasaVex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DrasaVex.ViewModels.Pages;

/// <summary>
/// 设置页面 ViewModel
/// </summary>
public sealed partial class SettingsViewModel : ViewModel
{
    private readonly IStartupLaunchService startupLaunchService;

    private bool isInitialized;
    /// <summary>
    /// Set while a failed start-at-boot change is rolled back, so the change handler does not start
    /// a second apply for the restored value.
    /// </summary>
    private bool isUpdatingRunAtStartup;

    [ObservableProperty]
    private string appVersion = string.Empty;

    [ObservableProperty]
    private string userName = "—";

    [ObservableProperty]
    private string userEmail = "未设置";

    [ObservableProperty]
    private bool runAtStartup;

    [ObservableProperty]
    private bool startMinimizedOnBoot;

    [ObservableProperty]
    private bool notificationsEnabled;

    [ObservableProperty]
    private string startupLaunchStatusText = string.Empty;

    [ObservableProperty]
    private string? startupLaunchErrorMessage;

    [ObservableProperty]
    private bool isStartupLaunchBusy;

    /// <summary>
    /// 当前系统是否支持开机启动相关设置。
    /// </summary>
    public bool IsStartupLaunchSupported => startupLaunchService.IsSupported;

    /// <summary>
    /// 是否存在开机启动错误。
    /// </summary>
    public bool HasStartupLaunchError => !string.IsNullOrWhiteSpace(StartupLaunchErrorMessage);

    /// <summary>
    /// 构造函数
    /// </summary>
    public SettingsViewModel(IStartupLaunchService startupLaunchService)
    {
        this.startupLaunchService = startupLaunchService;

        // Assigned to the fields, not the properties, so no change handler runs and the startup
        // service is not called during construction.
        runAtStartup = SettingsHelper.Current.RunAtStartup;
        startMinimizedOnBoot = SettingsHelper.Current.StartMinimizedOnBoot;
        notificationsEnabled = SettingsHelper.Current.NotificationsEnabled;
    }

    public override void OnNavigatedTo()
    {
        if (!isInitialized)
        {
            InitializeViewModel();
        }

        // Runs on every visit, the first included, so the first visit reads account info twice.
        RefreshAccountInfo();
        RefreshStartupLaunchStatus();
    }

    private void InitializeViewModel()
    {
        AppVersion = GetAssemblyVersion();
        RefreshAccountInfo();

        isInitialized = true;
    }

    /// <summary>
    /// 刷新“关于”页展示的“当前登录用户/绑定邮箱”。
    /// </summary>
    private void RefreshAccountInfo()
    {
        Models.TunnelUser? user;
        try
        {
            user = SettingsHelper.Current.CurrentUser;
        }
        catch (InvalidOperationException)
        {
            // A failed read of the current user counts as no signed-in user, which falls back to
            // the stored name and the placeholder email.
            user = null;
        }

        // The name falls back from the user's name to the stored name, then to a dash. For
        // example, with no user and a stored name of "alice", "alice" is shown.
        UserName = string.IsNullOrWhiteSpace(user?.Username) ? SettingsHelper.Current.UserName : user.Username!;
        if (string.IsNullOrWhiteSpace(UserName))
        {
            UserName = "—";
        }

        UserEmail = string.IsNullOrWhiteSpace(user?.Email) ? "未设置" : user.Email!;
    }

    private static string GetAssemblyVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version?.ToString(3) ?? string.Empty;
    }

    [RelayCommand]
    private Task RefreshStartupLaunchStatusAsync()
    {
        RefreshStartupLaunchStatus();
        return Task.CompletedTask;
    }

    /// <summary>
    /// rollbackValue is the toggle's value before the change, and it is put back if the service
    /// call throws.
    /// </summary>
    private async Task ApplyRunAtStartupAsync(bool enabled, bool rollbackValue)
    {
        IsStartupLaunchBusy = true;
        ClearStartupLaunchError();

        try
        {
            if (enabled)
            {
                await startupLaunchService.EnableAsync().ConfigureAwait(true);
            }
            else
            {
                await startupLaunchService.DisableAsync().ConfigureAwait(true);
            }

            // The setting is saved only once the service call has succeeded.
            SettingsHelper.Current.RunAtStartup = enabled;
            RefreshStartupLaunchStatus();
        }
        catch (Exception ex)
        {
            // The guard keeps OnRunAtStartupChanged from treating the rollback as a new user
            // change.
            isUpdatingRunAtStartup = true;
            RunAtStartup = rollbackValue;
            isUpdatingRunAtStartup = false;

            SetStartupLaunchError(enabled ? "注册开机启动失败，请确认具有管理员权限。" : "取消开机启动失败。");
            // The exception text follows the friendly message set just above, so both stay on
            // screen.
            StartupLaunchErrorMessage += ex.Message;
        }
        finally
        {
            IsStartupLaunchBusy = false;
        }
    }

    private void RefreshStartupLaunchStatus()
    {
        if (!startupLaunchService.IsSupported)
        {
            StartupLaunchStatusText = "当前系统不支持开机启动。";
            StartupLaunchErrorMessage = null;
            return;
        }

        var status = startupLaunchService.GetStatus();
        StartupLaunchStatusText = status.Description;
        StartupLaunchErrorMessage = status.ErrorMessage;

        // The status's error text is kept only for an Error status; any other status clears what
        // was just set.
        if (status.RegistrationStatus != StartupLaunchRegistrationStatus.Error)
        {
            ClearStartupLaunchError();
        }
    }

    private void SetStartupLaunchError(string message)
    {
        StartupLaunchErrorMessage = message;
    }

    private void ClearStartupLaunchError()
    {
        if (HasStartupLaunchError)
        {
            StartupLaunchErrorMessage = null;
        }
    }

    partial void OnRunAtStartupChanged(bool oldValue, bool newValue)
    {
        if (isUpdatingRunAtStartup)
        {
            return;
        }

        // Not awaited, because the apply reports busy state and errors through properties and
        // catches its own failures.
        _ = ApplyRunAtStartupAsync(newValue, oldValue);
    }

    partial void OnStartMinimizedOnBootChanged(bool oldValue, bool newValue)
    {
        SettingsHelper.Current.StartMinimizedOnBoot = newValue;
    }

    partial void OnNotificationsEnabledChanged(bool value)
    {
        SettingsHelper.Current.NotificationsEnabled = value;
    }

    /// <summary>
    /// HasStartupLaunchError is computed, so the view is told it changed whenever the message does.
    /// </summary>
    partial void OnStartupLaunchErrorMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasStartupLaunchError));
    }
}
