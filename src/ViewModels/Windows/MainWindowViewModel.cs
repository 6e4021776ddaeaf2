/*
 * Builds the main window's navigation model: a main and a footer list of navigation entries, a
 * tray menu, and commands to exit and to log out. The remote desktop entry carries a "New" badge
 * until MarkRemoteDesktopSeen records in the shared settings that it was seen and removes the
 * badge from the live menu item. Logout stops auto-connect, then the tunnel, then the user
 * session, and only then replaces the main window with the login window.
 */
using System.Collections.ObjectModel;
using System.Windows.Controls;
using DrasaVex.Helpers;
using DrasaVex.Services;
using DrasaVex.Views.Pages;
using DrasaVex.Views.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Wpf.Ui.Controls;
using MenuItem = Wpf.Ui.Controls.MenuItem;
using NavigationViewItem = Wpf.Ui.Controls.NavigationViewItem;

namespace DrasaVex.ViewModels.Windows;

public sealed partial class MainWindowViewModel : ViewModel
{
    /// <summary>
    /// Injected services are stored as given and used only by the two commands at the bottom of the
    /// class.
    /// </summary>
    private readonly WindowsProviderService windowsProviderService;
    private readonly IApplicationExitService applicationExitService;
    private readonly ITunnelNetworkService tunnelNetworkService;
    private readonly ITunnelAutoConnectService tunnelAutoConnectService;
    private readonly UserService userService;

    [ObservableProperty]
    private string _applicationTitle;

    [ObservableProperty]
    private ObservableCollection<object> _menuItems;

    [ObservableProperty]
    private ObservableCollection<object> _footerMenuItems;

    [ObservableProperty]
    private ObservableCollection<Control> _trayMenuItems;

    public MainWindowViewModel(
        WindowsProviderService windowsProviderService,
        IApplicationExitService applicationExitService,
        ITunnelNetworkService tunnelNetworkService,
        ITunnelAutoConnectService tunnelAutoConnectService,
        UserService userService
    )
    {
        this.windowsProviderService = windowsProviderService;
        this.applicationExitService = applicationExitService;
        this.tunnelNetworkService = tunnelNetworkService;
        this.tunnelAutoConnectService = tunnelAutoConnectService;
        this.userService = userService;

        _applicationTitle = "星联云网络连接终端";

        // Each NavigationViewItem pairs a label and icon with the page type to navigate to; only
        // the remote desktop entry gets a badge, and CreateNewBadge decides it once, here at
        // construction.
        _menuItems = new ObservableCollection<object>
        {
            new NavigationViewItem(
                "异地组网",
                SymbolRegular.ChatWelcomeSparkle24,
                typeof(HomePage)
            ),
            new NavigationViewItem(
                "远程桌面",
                SymbolRegular.Connector48,
                typeof(RemoteDesktopPage)
            )
            {
                InfoBadge = CreateNewBadge(),
            },
            new NavigationViewItem(
                "文件共享",
                SymbolRegular.FileShare48,
                typeof(FileSharePage)
            ),
            new NavigationViewItem(
                "团队导航页",
                SymbolRegular.LockOpen24,
                typeof(TeamNavPage)
            ),
        };

        // The exit entry has no page type and is told apart only by its Tag, unlike the two page
        // entries above it.
        _footerMenuItems = new ObservableCollection<object>
        {
            new NavigationViewItem("日志", SymbolRegular.History32, typeof(LogsPage)),
            new NavigationViewItem("设置", SymbolRegular.Settings24, typeof(SettingsPage)),
            new NavigationViewItem
            {
                Content = "退出",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Power24 },
                Tag = "nav_power",
            },
        };

        // Typed as Control rather than MenuItem so that the Separator can sit between items; each
        // MenuItem is identified by its Tag and has no command attached here.
        _trayMenuItems = new ObservableCollection<Control>
        {
            new MenuItem
            {
                Header = "打开主界面",
                Tag = "tray_home",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Home24 },
            },
            new MenuItem
            {
                Header = "设置",
                Tag = "tray_settings",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Settings24 },
            },
            new Separator(),
            new MenuItem
            {
                Header = "退出",
                Tag = "tray_close",
                Icon = new SymbolIcon { Symbol = SymbolRegular.Dismiss24 },
            },
        };
    }

    /// <summary>
    /// Returns null once the setting is true, so the entry is built with no badge at all rather
    /// than a hidden one.
    /// </summary>
    private static InfoBadge? CreateNewBadge()
    {
        return !SettingsHelper.Current.RemoteDesktopBadgeSeen
            ? new InfoBadge { Value = "New", Severity = InfoBadgeSeverity.Attention, FontSize = 10 }
            : null;
    }

    /// <summary>
    /// Setting the flag alone would leave an already shown badge in place, so the loop below also
    /// clears it on the live entry; the early return makes repeat calls do nothing.
    /// </summary>
    public void MarkRemoteDesktopSeen()
    {
        if (SettingsHelper.Current.RemoteDesktopBadgeSeen)
        {
            return;
        }

        SettingsHelper.Current.RemoteDesktopBadgeSeen = true;

        foreach (var item in MenuItems)
        {
            // The entry is found by its target page type rather than its position, so reordering
            // the list does not break this.
            if (
                item is NavigationViewItem nav
                && nav.TargetPageType == typeof(RemoteDesktopPage)
            )
            {
                nav.InfoBadge = null;
            }
        }
    }

    /// <summary>
    /// The toolkit generates ExitApplicationCommand from this method, dropping the Async suffix;
    /// the exit itself is left to the exit service.
    /// </summary>
    [RelayCommand]
    private Task ExitApplicationAsync()
    {
        return applicationExitService.RequestExitAsync();
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // The steps run in sequence: auto-connect stops before the tunnel, and the session ends
        // only after the tunnel has stopped; if any awaited step throws, the window swap below
        // never happens.
        tunnelAutoConnectService.Stop();
        await tunnelNetworkService.StopAsync();
        await userService.LogoutAsync();

        // The main window is closed before the login window is shown.
        windowsProviderService.Close<MainWindow>();
        windowsProviderService.Show<LoginWindow>();
    }
}
