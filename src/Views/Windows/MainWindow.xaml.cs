/*
 * Runs the application's main shell and keeps its tray icon alive. The constructor hands
 * SnackbarPresenter, NavigationView and RootContentDialog to their services and restores the saved
 * size. OnWindowLoaded then hooks the TaskbarCreated broadcast, registers the tray icon, starts
 * the 30-second health timer, wires the tray and power menus and opens HomePage. Registration runs
 * from four places: load, retry tick, health tick and taskbar recreation. All four share
 * TryRegisterTrayIcon, ScheduleTrayRegisterRetry and the _trayRegisterAttempt counter. Closing
 * becomes Hide until PrepareForClose sets _allowClose, stops both timers and removes the icon, so
 * that call must come before a real close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using DrasaVex.Helpers;
using DrasaVex.Services;
using DrasaVex.Services.Notifications;
using DrasaVex.ViewModels.Windows;
using DrasaVex.Views.Pages;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Wpf.Ui.DependencyInjection;
using Wpf.Ui.Tray;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using IWindow = DrasaVex.Services.IWindow;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace DrasaVex.Views.Windows
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : FluentWindow, IWindow
    {
        private readonly ILogger<MainWindow> _logger;
        private readonly IApplicationExitService _applicationExitService;
        /// <summary>
        /// Set only by PrepareForClose. While it is false, OnWindowClosing cancels every close and
        /// hides the window instead, and the health timer keeps checking.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Set by RequestHiddenToTrayOnLoad before the window loads. OnWindowLoaded clears it once
        /// it has queued the Hide, so the request applies only once.
        /// </summary>
        private bool _hiddenToTrayOnLoad;
        /// <summary>
        /// Built on the first power-item click and reused afterwards; its placement is refreshed on
        /// every click.
        /// </summary>
        private ContextMenu? _powerMenu;

        // 任务栏重建时系统广播这条消息，收到了就把托盘图标重新加一遍
        // （任务栏没了，原来那个图标也没了，系统不会替我们重建）
        private uint _taskbarCreated;

        // 首次加托盘没成功时重试几次（1、2、4、8、15 秒后各一次，
        // 累计约 30 秒），全失败就放手交给下面的定时检查兜底
        private DispatcherTimer? _trayRegisterTimer;
        /// <summary>
        /// Index of the next entry in TrayRegisterRetryDelays. ScheduleTrayRegisterRetry increments
        /// it, and the health check and the TaskbarCreated handler reset it to 0, which restarts
        /// the 1-2-4-8-15 second chain.
        /// </summary>
        private int _trayRegisterAttempt;

        // 兜底：托盘图标也可能在没有任何通知的情况下丢掉，
        // 每隔 30 秒看一遍图标还在不在，不在就重新加一次。
        private static readonly TimeSpan[] TrayRegisterRetryDelays =
        [
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(15),
        ];
        private DispatcherTimer? _trayHealthTimer;
        /// <summary>
        /// Counts consecutive health ticks that found the icon missing. Re-registration only starts
        /// at the second miss, one check (30 seconds) after the first one.
        /// </summary>
        private int _trayMissCount;
        private static readonly TimeSpan TrayHealthCheckInterval = TimeSpan.FromSeconds(30);

        public MainWindowViewModel ViewModel { get; }

        /// <summary>
        /// 要求窗口加载后直接隐藏到托盘
        /// </summary>
        public void RequestHiddenToTrayOnLoad()
        {
            _hiddenToTrayOnLoad = true;
        }

        public MainWindow(
            ILogger<MainWindow> logger,
            MainWindowViewModel viewModel,
            INavigationService navigationService,
            ISnackbarService snackbarService,
            IContentDialogService contentDialogService,
            IApplicationExitService applicationExitService)
        {
            // ViewModel is get-only and is assigned before InitializeComponent, so the bindings
            // created there already see it.
            DataContext = this;
            ViewModel = viewModel;
            _logger = logger;
            _applicationExitService = applicationExitService;

            InitializeComponent();

            // SnackbarPresenter, NavigationView and RootContentDialog are created by the XAML, so
            // these hand-offs must come after InitializeComponent.
            snackbarService.SetSnackbarPresenter(SnackbarPresenter);
            navigationService.SetNavigationControl(NavigationView);
            contentDialogService.SetDialogHost(RootContentDialog);

            // Runs before the window is first shown, so the restored size is the first size it
            // appears with.
            RestoreWindowSize();

            Loaded += OnWindowLoaded;
        }

        private void RestoreWindowSize()
        {
            var width = SettingsHelper.Current.MainWindowWidth;
            var height = SettingsHelper.Current.MainWindowHeight;

            if (width > 0)
            {
                // The saved width is capped to the work area. For example, 2400 on a 1920-wide
                // work area becomes 1920. Math.Max keeps the upper bound at least MinWidth, so
                // Math.Clamp never gets min greater than max, which would make it throw. A saved
                // value of 0 or less skips the step and leaves the XAML width in place.
                Width = Math.Clamp(width, MinWidth, Math.Max(MinWidth, SystemParameters.WorkArea.Width));
            }

            if (height > 0)
            {
                Height = Math.Clamp(height, MinHeight, Math.Max(MinHeight, SystemParameters.WorkArea.Height));
            }
        }

        private void SaveWindowSize()
        {
            // When the window is maximised or minimised, Width and Height describe that state, so
            // RestoreBounds is used to save the normal-state size instead.
            var normalSize = WindowState == WindowState.Normal
                ? new Size(Width, Height)
                : new Size(RestoreBounds.Width, RestoreBounds.Height);

            // Rect.Empty has negative-infinite width and height, so an empty RestoreBounds fails
            // the <= 0 test and nothing is written.
            if (normalSize.Width <= 0 || normalSize.Height <= 0 || double.IsNaN(normalSize.Width) || double.IsNaN(normalSize.Height))
            {
                return;
            }

            SettingsHelper.Current.MainWindowWidth = normalSize.Width;
            SettingsHelper.Current.MainWindowHeight = normalSize.Height;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded 发生在句柄建好、消息管道起来之后，这时再挂消息钩子
            HookTaskbarCreated();

            // 托盘图标在这里而不是 SourceInitialized 里注册：
            // 太早注册时图标可能没能加到任务栏上
            if (!TryRegisterTrayIcon("首次注册"))
            {
                // The first retry uses attempt 0, which means a 1-second delay.
                ScheduleTrayRegisterRetry();
            }

            // The health timer starts whether registration succeeded or not; it skips its check
            // while a retry is pending.
            StartTrayHealthCheck();

            SetupTrayMenuEvents();
            SetupPowerMenuEvents();

            // 导航事件
            NavigationView.Navigated += OnNavigated;

            // 导航到首页
            NavigationView.Navigate(typeof(HomePage));

            // 要求启动时隐藏到托盘就只留在系统托盘里，不弹出来占屏幕；
            // 托盘图标已经加载好了，随时能从那里打开主窗口
            if (_hiddenToTrayOnLoad)
            {
                // The flag is cleared before the Hide is queued, so a later Loaded does not hide
                // the window again.
                _hiddenToTrayOnLoad = false;
                // 让 MainWindow 的主消息循环先跑起来，否则 Loaded 里的 Hide()
                // 对「句柄已建好、还从没显示过」的窗口不生效，它会左上角白一小块晃一下才藏起来
                Dispatcher.InvokeAsync(Hide, DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// 注册托盘图标，确认图标确实加到托盘上后返回 true
        /// </summary>
        private bool TryRegisterTrayIcon(string reason)
        {
            try
            {
                // 已经登记过就先退登，重新登记一遍，把最新的句柄交给任务栏
                if (TrayIcon.IsRegistered)
                {
                    TrayIcon.Unregister();
                }

                // MainWindow 不是在 App 创建它的那条调用链上建出来的，
                // 这时 Application.MainWindow 还是第一个窗口（只会在第一次 Window.Show() 时被 WPF 登记），
                // WPF UI 连接托盘图标时必须用主窗口，否则无法连接会抛异常
                if (!ReferenceEquals(Application.Current.MainWindow, this))
                {
                    Application.Current.MainWindow = this;
                }

                TrayIcon.Register();

                if (!IsTrayIconPresent())
                {
                    // Register 没有抛异常，图标也不一定真的加到了托盘上
                    _logger.LogWarning("托盘图标没加上（{Reason}），系统添加托盘图标返回失败", reason);
                    // Returning false sends the caller into ScheduleTrayRegisterRetry. The icon
                    // stays registered with the library until the next attempt unregisters it at
                    // the top of this method.
                    return false;
                }

                // 让托盘气泡（弹出层）附在托盘上，通知过来时点击才能找到去处
                App.GetRequiredService<ITrayNotificationService>().Attach(TrayIcon.Id);
                _logger.LogInformation("托盘图标已注册（{Reason}）", reason);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as a plain failure, so every caller falls
                // through to the same retry path.
                _logger.LogWarning(ex, "注册托盘图标失败（{Reason}）", reason);
                return false;
            }
        }

        /// <summary>
        /// 按重试间隔安排下一次注册，次数用完就交给定时检查兜底
        /// </summary>
        private void ScheduleTrayRegisterRetry()
        {
            // After all five delays (1+2+4+8+15 = 30 seconds) the chain stops here. Only a health
            // tick or a TaskbarCreated message resets the counter and starts it again.
            if (_trayRegisterAttempt >= TrayRegisterRetryDelays.Length)
            {
                _logger.LogWarning("托盘图标几次重试都没能注册上，之后每 {Seconds} 秒再查一次",
                    (int)TrayHealthCheckInterval.TotalSeconds);
                return;
            }

            // Post-increment: at attempt 0 this picks 1 second and leaves the counter at 1, which
            // the tick handler then logs as retry number 1.
            var delay = TrayRegisterRetryDelays[_trayRegisterAttempt++];

            // One timer is created and reused. Calling Stop before changing Interval restarts the
            // countdown from the new delay.
            if (_trayRegisterTimer == null)
            {
                _trayRegisterTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
                _trayRegisterTimer.Tick += OnTrayRegisterRetryTick;
            }

            _trayRegisterTimer.Stop();
            _trayRegisterTimer.Interval = delay;
            _trayRegisterTimer.Start();
        }

        private void OnTrayRegisterRetryTick(object? sender, EventArgs e)
        {
            // Stopped at once so each scheduled delay fires exactly one attempt; a further attempt
            // only comes from another ScheduleTrayRegisterRetry call.
            _trayRegisterTimer?.Stop();

            // 图标可能已经被别的途径（任务栏重建）加上了，就不用再加了
            if (IsTrayIconPresent())
            {
                return;
            }

            if (!TryRegisterTrayIcon($"第 {_trayRegisterAttempt} 次重试"))
            {
                ScheduleTrayRegisterRetry();
            }
        }

        /// <summary>
        /// WPF UI 托盘图标的消息窗口，窗口名 wpfui_th_{托管窗口句柄}_{图标Id}
        /// （没有公开接口拿句柄，只能把名字拼回来）
        /// </summary>
        private bool IsTrayIconPresent()
        {
            // Without a registration there is no icon Id or message window to look up.
            if (!TrayIcon.IsRegistered)
            {
                return false;
            }

            var managedHwnd = new WindowInteropHelper(this).Handle;
            // Any mismatch with the library's naming makes FindWindow return zero, the icon is
            // then treated as missing, and that leads to re-registration.
            var messageWindowName = $"wpfui_th_{managedHwnd}_{TrayIcon.Id}";

            // With a null class name, FindWindow matches on the window title alone.
            var messageHwnd = FindWindow(null, messageWindowName);
            if (messageHwnd == IntPtr.Zero)
            {
                _logger.LogWarning("没找到托盘图标的消息窗口 {Name}", messageWindowName);
                return false;
            }

            // The final decision is left to TrayNotificationService.IsIconPresent, given the
            // message window handle and the icon Id.
            return TrayNotificationService.IsIconPresent(messageHwnd, TrayIcon.Id);
        }

        /// <summary>
        /// 启动定时检查，每隔 TrayHealthCheckInterval 看一次托盘图标是否还在
        /// </summary>
        private void StartTrayHealthCheck()
        {
            // Prevents a second timer if Loaded runs again.
            if (_trayHealthTimer != null)
            {
                return;
            }

            _trayHealthTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TrayHealthCheckInterval,
            };
            _trayHealthTimer.Tick += OnTrayHealthCheckTick;
            _trayHealthTimer.Start();
        }

        private void OnTrayHealthCheckTick(object? sender, EventArgs e)
        {
            // No checks run after PrepareForClose, and none run while the retry timer is counting
            // down, so a health tick does not start a competing registration during a pending
            // retry.
            if (_allowClose || (_trayRegisterTimer?.IsEnabled ?? false))
            {
                return;
            }

            if (IsTrayIconPresent())
            {
                _trayMissCount = 0;
                return;
            }

            if (++_trayMissCount < 2)
            {
                // 只发现一次不在可能是暂时的，下一次再说
                return;
            }

            // Both counters are reset: the miss count for the next cycle, and the attempt index so
            // that a failure here restarts the full retry chain from 1 second.
            _trayMissCount = 0;
            _trayRegisterAttempt = 0;
            if (!TryRegisterTrayIcon("定时检查发现图标不在"))
            {
                ScheduleTrayRegisterRetry();
            }
        }

        // 用于监听任务栏重建消息和查找托盘图标的消息窗口
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string message);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr FindWindow(string? className, string? windowName);

        /// <summary>
        /// 任务栏是 Windows 资源管理器的窗口，它没了（重建/重启）托盘图标也就没了，
        /// 得自己把图标再加一遍。收到 TaskbarCreated 广播时重新注册托盘图标
        /// </summary>
        private void HookTaskbarCreated()
        {
            try
            {
                // RegisterWindowMessage returns the same nonzero id for the same string
                // system-wide, or 0 on failure; on 0 no hook is added and taskbar recreation goes
                // unnoticed.
                _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
                if (_taskbarCreated == 0)
                {
                    return;
                }

                // EnsureHandle creates the handle if needed, so FromHwnd has a source to attach
                // the hook to; a null source skips the hook.
                var source = HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
                source?.AddHook(OnWindowMessage);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "监听任务栏重建失败，托盘图标丢了将无法自动恢复");
            }
        }

        private IntPtr OnWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (_taskbarCreated != 0 && message == _taskbarCreated)
            {
                // A recreated taskbar starts without the old icon, so the attempt counter resets
                // and the full retry chain is available again.
                _trayRegisterAttempt = 0;
                if (!TryRegisterTrayIcon("任务栏已重建"))
                {
                    ScheduleTrayRegisterRetry();
                }
            }

            // handled stays false and zero is returned, so every message, including
            // TaskbarCreated, still goes on to WPF's normal processing.
            return IntPtr.Zero;
        }

        private void OnNavigated(NavigationView sender, NavigatedEventArgs e)
        {
            // 通过页面类型判断是否是远程桌面页面
            if (e.Page is RemoteDesktopPage)
            {
                ViewModel.MarkRemoteDesktopSeen();
            }
        }

        private void SetupPowerMenuEvents()
        {
            // 菜单推迟到第一次点击时建（CreatePowerMenu），之后重复使用
            foreach (var item in ViewModel.FooterMenuItems)
            {
                // Only footer items tagged "nav_power" get the menu. Removing the handler before
                // adding it keeps a single subscription if this runs more than once.
                if (item is NavigationViewItem navItem && navItem.Tag is string tag && tag == "nav_power")
                {
                    navItem.Click -= OnPowerItemClick;
                    navItem.Click += OnPowerItemClick;
                }
            }
        }

        private void OnPowerItemClick(object sender, RoutedEventArgs e)
        {
            // NavigationView 的 Click 用不了 DropDown 之类的弹出控件，这里挂 ContextMenu（显示在底部）
            if (sender is not NavigationViewItem navItem)
            {
                return;
            }

            _powerMenu ??= CreatePowerMenu();
            // Target and placement are set on every click, so the shared menu opens under the item
            // that was clicked.
            _powerMenu.PlacementTarget = navItem;
            _powerMenu.Placement = PlacementMode.Bottom;
            _powerMenu.IsOpen = true;
        }

        private ContextMenu CreatePowerMenu()
        {
            var menu = new ContextMenu();

            menu.Items.Add(new Wpf.Ui.Controls.MenuItem
            {
                Header = "退出登录",
                Icon = new Wpf.Ui.Controls.SymbolIcon
                {
                    Symbol = SymbolRegular.ArrowExit20
                },
                Command = ViewModel.LogoutCommand
            });

            menu.Items.Add(new Wpf.Ui.Controls.MenuItem
            {
                Header = "退出应用",
                Icon = new Wpf.Ui.Controls.SymbolIcon
                {
                    Symbol = SymbolRegular.SignOut20
                },
                Command = ViewModel.ExitApplicationCommand
            });

            return menu;
        }

        /// <summary>
        /// 允许窗口关闭
        /// </summary>
        public void PrepareForClose()
        {
            _allowClose = true;
            // Both timers stop first, so no tick can register the icon again during shutdown.
            _trayRegisterTimer?.Stop();
            _trayHealthTimer?.Stop();

            // 托管窗口关掉之后图标的消息窗口已经没有了，通知管道不能再挂在上面
            if (TrayIcon.IsRegistered)
            {
                App.GetRequiredService<ITrayNotificationService>().Detach();
                TrayIcon.Unregister();
            }
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The size is saved on every close attempt, including those turned into Hide, so
            // settings always hold the latest normal-state size.
            SaveWindowSize();

            if (!_allowClose)
            {
                // Cancel plus Hide turns the close button into hide-to-tray; only after
                // PrepareForClose does the window actually close.
                e.Cancel = true;
                Hide();
            }
        }

        /// <summary>
        /// 显示主窗口并激活
        /// </summary>
        public void ShowMainWindow()
        {
            // Shows the window only if it is hidden, restores it if minimised, then activates and
            // focuses it so it comes to the front.
            if (!IsVisible)
            {
                Show();
            }

            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            Focus();
        }

        private void SetupTrayMenuEvents()
        {
            foreach (var item in ViewModel.TrayMenuItems)
            {
                if (item is Wpf.Ui.Controls.MenuItem menuItem)
                {
                    // Every MenuItem in TrayMenuItems gets this one handler, and the item's Tag
                    // decides the action; entries that are not a MenuItem are skipped.
                    menuItem.Click += OnTrayMenuItemClick;
                }
            }
        }

        private void OnTrayMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Wpf.Ui.Controls.MenuItem menuItem)
            {
                return;
            }

            // A null Tag becomes an empty string and, like any unknown tag, falls to default and
            // does nothing.
            var tag = menuItem.Tag?.ToString() ?? string.Empty;
            switch (tag)
            {
                case "tray_home":
                    HandleTrayHomeClick();
                    break;
                case "tray_settings":
                    HandleTraySettingsClick();
                    break;
                case "tray_close":
                    HandleTrayCloseClick();
                    break;
                default:
                    break;
            }
        }

        private void HandleTrayHomeClick()
        {
            ShowMainWindow();
        }

        private void HandleTraySettingsClick()
        {
            ShowMainWindow();
            // The window is shown first, so the settings page opens in a visible, active window
            // even when the app was hidden in the tray.
            NavigateToPage(typeof(SettingsPage));
        }

        /// <summary>
        /// Exit goes through IApplicationExitService rather than Close, because a plain Close
        /// before PrepareForClose would only hide the window.
        /// </summary>
        private async void HandleTrayCloseClick()
        {
            // 退出走统一的退出服务
            await _applicationExitService.RequestExitAsync();
        }

        private void NavigateToPage(Type pageType)
        {
            try
            {
                NavigationView.Navigate(pageType);
            }
            catch (Exception ex)
            {
                // Navigation errors are logged rather than rethrown, so a failure from a tray
                // click stays inside this handler.
                _logger.LogError(ex, "导航到页面 {PageName} 失败", pageType.Name);
            }
        }

    }
}
