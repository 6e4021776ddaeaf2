using System.Linq;
using DrasaVex.Helpers;
using DrasaVex.Services.FileShare;
using DrasaVex.Services.RemoteDesktop;
using DrasaVex.Services.Wintun;
using DrasaVex.Views.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// Managed by the host.
/// </summary>
public class ApplicationHostService(IServiceProvider serviceProvider, ILogger<ApplicationHostService> logger)
    : IHostedService
{
    #region IHostedService

    /// <summary>
    /// Triggered when the application host is ready to start the service.
    /// </summary>
    /// <param name="cancellationToken">Indicates that the start process has been aborted.</param>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Application starting");

        try
        {
            // Settings are the source of truth, so run-at-boot registration is brought in line
            // with them on every start.
            await serviceProvider.GetRequiredService<IStartupLaunchService>()
                .SyncFromSettingsAsync(SettingsHelper.Current.RunAtStartup, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // 同步失败不阻断启动
            logger.LogWarning(ex, "同步开机启动计划任务失败");
        }

        // Leftover DNS rules are cleared before any window or tunnel starts, so a fresh connection
        // never inherits them.
        await TeamDnsNrpt.ClearLeftoverAsync(logger, cancellationToken).ConfigureAwait(false);

        // The awaits above may resume on a pool thread, and windows belong to the UI thread. Queued,
        // not waited for: the UI thread is blocked in _host.Start() until this method returns.
        _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => _ = HandleActivationAsync(cancellationToken)));
    }

    /// <summary>
    /// Triggered when the application host is performing a graceful shutdown.
    /// </summary>
    /// <param name="cancellationToken">Indicates that the shutdown process should no longer be graceful.</param>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Application stopping");

        return Task.CompletedTask;
    }

    #endregion IHostedService

    /// <summary>
    /// 应用启动时的恢复逻辑，根据当前状态决定显示登录窗口还是恢复主视图。
    /// </summary>
    private Task HandleActivationAsync(CancellationToken cancellationToken)
    {
        var windowsProviderService = serviceProvider.GetRequiredService<WindowsProviderService>();
        var userService = serviceProvider.GetRequiredService<UserService>();

        // A stored session skips login: the main view, auto-connect and file sharing start at
        // once.
        if (userService.IsLoggedIn())
        {
            // Staying in the tray applies only when launched at boot and the setting asks for it;
            // a manual launch always shows the window.
            var startHiddenToTray = ApplicationLaunchContext.IsStartupLaunch
                                    && SettingsHelper.Current.StartMinimizedOnBoot;
            windowsProviderService.ShowMainWindow(startHiddenToTray);
            serviceProvider.GetRequiredService<ITunnelAutoConnectService>().Start();
            serviceProvider.GetRequiredService<IFileShareService>().Start();
        }
        else
        {
            windowsProviderService.Show<LoginWindow>();
        }

        // 登录态变化时启停文件共享
        UserService.SessionChanged += loggedIn =>
        {
            var fileShare = serviceProvider.GetRequiredService<IFileShareService>();
            if (loggedIn)
            {
                fileShare.Start();
            }
            else
            {
                fileShare.Stop();
            }
        };

        // 登录态失效时回到登录窗口
        UserService.SessionExpired += () =>
        {
            // Raised from any thread, so the recovery is marshalled to the UI dispatcher; when
            // Application.Current is null it is skipped.
            System.Windows.Application.Current
                ?.Dispatcher.BeginInvoke(new Action(() => _ = OnSessionExpiredAsync()));
        };

        // 启动远程桌面服务
        serviceProvider.GetRequiredService<IRemoteDesktopService>().Start();

        // 冷启动时若通过协议唤起，处理 SSO 回调
        var protocolUrl = ApplicationLaunchContext.ProtocolUrl;
        // A protocol URL from a cold start is handled after the windows are shown, queued on the
        // UI thread.
        if (protocolUrl is not null)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                serviceProvider.GetRequiredService<SsoService>().Handle(protocolUrl));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 处理登录失效：断开组网 → 关闭主窗口 → 回到登录窗口 → 提示用户。
    /// </summary>
    private async Task OnSessionExpiredAsync()
    {
        logger.LogWarning("登录已失效，断开组网并回到登录窗口");
        // Auto-connect is stopped first so it cannot reconnect the tunnel being torn down next.
        serviceProvider.GetRequiredService<ITunnelAutoConnectService>().Stop();
        try
        {
            // A failed disconnect is only logged; the user must still be returned to login.
            await serviceProvider.GetRequiredService<ITunnelNetworkService>().StopAsync();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "登录失效时断开组网失败");
        }

        var windowsProviderService = serviceProvider.GetRequiredService<WindowsProviderService>();
        windowsProviderService.Close<MainWindow>();
        // Avoids opening a second login window if one is already showing.
        if (!System.Windows.Application.Current.Windows.OfType<LoginWindow>().Any())
        {
            windowsProviderService.Show<LoginWindow>();
        }

        var loginWindow = System.Windows.Application.Current.Windows
            .OfType<LoginWindow>()
            .FirstOrDefault();
        // Owning the message box to the login window keeps it in front of that window.
        if (loginWindow is not null)
        {
            System.Windows.MessageBox.Show(loginWindow, "网络已断开，请重新登录。", "登录已失效",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        else
        {
            System.Windows.MessageBox.Show("网络已断开，请重新登录。", "登录已失效",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
