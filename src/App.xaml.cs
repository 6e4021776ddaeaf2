/*
 * Builds one static generic host when the class is first used. It loads appsettings.json from the
 * executable folder and writes every log level both to a daily rolling file and to a shared
 * in-memory store. It registers the HTTP client, windows, view models and singleton services.
 * OnStartup hooks the global exception handlers and takes a single-instance lock. If another
 * instance already holds the lock, it passes any SSO URL argument to that instance and quits
 * without starting the host. OnExit releases the lock, stops remote desktop, file share and the
 * tunnel, then stops the host and flushes the log.
 */
using DrasaVex.DependencyModel;
using DrasaVex.Helpers;
using DrasaVex.Options;
using DrasaVex.Services;
using DrasaVex.Services.FileShare;
using DrasaVex.Services.Logging;
using DrasaVex.Services.Notifications;
using DrasaVex.Services.RemoteDesktop;
using DrasaVex.Views.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.DependencyInjection;

namespace DrasaVex;

public partial class App
{
    /// <summary>
    /// Each file entry puts the timestamp with milliseconds, a three-letter upper-case level and
    /// the source context on one line, then the message (lj renders strings without quotes) and any
    /// exception on the lines after it.
    /// </summary>
    private const string FileLogOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}{NewLine}{Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// 内存日志 存储 最大容量 50000行
    /// </summary>
    private static readonly InMemoryLogStore InMemoryLogStore = new(50000);

    // ReSharper disable once InconsistentNaming
    private static readonly IHost _host = Host
        .CreateDefaultBuilder()
        .ConfigureAppConfiguration(c =>
        {
            // The file is resolved against the executable folder, so a different working directory
            // at launch does not change which appsettings.json is read.
            c.SetBasePath(AppContext.BaseDirectory);
            // The file is required (false), so if it is missing, building the static _host throws
            // when App is first touched. It reloads on change (true).
            c.AddJsonFile("appsettings.json", false, true);
        })
        .UseSerilog((context, _, configuration) =>
        {
            // 应用主日志固定为 logs/log-.txt，按天滚动，保留最近 31 份。
            configuration
                .ReadFrom.Configuration(context.Configuration)
                .WriteTo.File(
                    RedactingTextFormatter.ForTemplate(FileLogOutputTemplate),
                    Path.Combine(AppContext.BaseDirectory, "logs", "log-.txt"),
                    LogEventLevel.Verbose,
                    fileSizeLimitBytes: 1073741824,
                    shared: true,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31)
                .WriteTo.Sink(new InMemoryLogSink(InMemoryLogStore), LogEventLevel.Verbose);
        })
        .ConfigureServices((context, services) =>
        {
            // Navigation
            services.AddNavigationViewPageProvider();

            // Services
            services.Configure<ApiOptions>(context.Configuration.GetSection(ApiOptions.SectionName));
            // Its StartAsync runs when OnStartup calls _host.Start(), not when the host is built.
            services.AddHostedService<ApplicationHostService>();

            // Typed HttpClient：基址与 Timeout 由 ApiOptions 驱动。
            services.AddTransient<ApiRequestHeadersDelegatingHandler>();
            services.AddTransient<AuthorizationDelegatingHandler>();
            services.AddTransient<HttpLoggingDelegatingHandler>();
            // The first handler added is the outermost. A request passes Authorization, then the
            // API headers, then logging, so the logging handler sees the headers the other two
            // added.
            services.AddHttpClient<UserService>((serviceProvider, client) =>
                {
                    // Read each time a client is built. A relative or empty BaseUrl makes new Uri
                    // throw, and a TimeoutSeconds of zero or less makes the Timeout setter throw.
                    var options = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<ApiOptions>>().Value;
                    client.BaseAddress = new Uri(options.BaseUrl);
                    client.Timeout = TimeSpan.FromSeconds(options.TimeoutSeconds);
                    client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
                })
                .AddHttpMessageHandler<AuthorizationDelegatingHandler>()
                .AddHttpMessageHandler<ApiRequestHeadersDelegatingHandler>()
                .AddHttpMessageHandler<HttpLoggingDelegatingHandler>();

            // Windows - 显式注册所有 Window
            services.AddTransient<LoginWindow>();
            // Transient, so each resolve gives a new window and a closed window can be opened
            // again.
            services.AddTransient<MainWindow>();
            services.AddTransient<NetworkDiagnosisWindow>();
            services.AddTransient<RegisterWindow>();
            services.AddTransient<SiteDetailWindow>();

            // Singletons: every window and view model that asks for one of these gets the same
            // instance.
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<ISnackbarService, SnackbarService>();
            services.AddSingleton<IContentDialogService, ContentDialogService>();
            services.AddSingleton<IApplicationExitService, ApplicationExitService>();

            services.AddSingleton<WindowsProviderService>();
            services.AddSingleton<INodeLatencyService, NodeLatencyService>();
            services.AddSingleton<ITunnelProbeService, TunnelProbeService>();
            services.AddSingleton<ITunnelNetworkService, TunnelNetworkService>();
            services.AddSingleton<ITunnelAutoConnectService, TunnelAutoConnectService>();
            services.AddSingleton<INetworkDiagnosisService, NetworkDiagnosisService>();
            services.AddSingleton<IThirdPartyNetworkSoftwareDetector, ThirdPartyNetworkSoftwareDetector>();
            services.AddSingleton<IStartupLaunchService, WindowsStartupLaunchService>();
            services.AddSingleton<ITrayNotificationService, TrayNotificationService>();
            services.AddSingleton<IRemoteDesktopService, RemoteDesktopService>();
            services.AddSingleton<IFileShareService, FileShareService>();
            services.AddSingleton<SsoService>();

            // 日志
            services.AddSingleton(InMemoryLogStore);
            // The same instance is registered under both the concrete type and the interface, so
            // consumers read the very store the Serilog sink writes to.
            services.AddSingleton<IInMemoryLogStore>(InMemoryLogStore);

            services.AddTransientFromNamespace("DrasaVex.Views", new[] { Assembly.GetExecutingAssembly() });
            services.AddTransientFromNamespace("DrasaVex.ViewModels", new[] { Assembly.GetExecutingAssembly() });
        })
        .Build();

    /// <summary>
    /// 获取注入对象
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public static T GetRequiredService<T>() where T : class => _host.Services.GetRequiredService<T>();

    /// <summary>
    /// Null until the lock is taken, and null again after a second launch hands off or after
    /// OnExit.
    /// </summary>
    private SingleInstanceApplication? _singleInstanceApplication;

    /// <summary>
    /// Copies AppFontFamily into the theme's content font only when the resource really is a
    /// FontFamily. Otherwise the theme default stays.
    /// </summary>
    private void ApplySystemUiFont()
    {
        if (Resources["AppFontFamily"] is System.Windows.Media.FontFamily family)
            Resources["ContentControlThemeFontFamily"] = family;
    }

    /// <summary>
    /// The exception handlers are hooked first so failures later in startup are logged. The
    /// single-instance check comes before _host.Start so a second launch never starts services.
    /// </summary>
    private void OnStartup(object sender, StartupEventArgs e)
    {
        // 应用域与后台任务的未处理异常统一写入 Serilog 主日志。
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        ApplySystemUiFont();
        _singleInstanceApplication = new SingleInstanceApplication();
        if (!_singleInstanceApplication.TryAcquire())
        {
            // Forwards the first argument that is an SSO URL, or null if there is none, then frees
            // its handle and shuts down.
            _singleInstanceApplication.NotifyExistingInstance(e.Args.FirstOrDefault(SsoService.IsSsoUrl));
            _singleInstanceApplication.Dispose();
            _singleInstanceApplication = null;
            Shutdown();
            return;
        }

        // Later launches reach this instance through OnActivationRequested.
        _singleInstanceApplication.StartActivationListener(OnActivationRequested);

        ApplicationLaunchContext.Initialize(e.Args);
        ApplicationThemeHelper.ApplySavedTheme();
        // The host starts last, after the launch arguments and saved theme are applied.
        _host.Start();
    }

    private static void OnActivationRequested(string message)
    {
        // The window is always brought forward. Only messages that are SSO URLs go on to
        // SsoService.
        ActivateExistingApplicationWindow();
        if (SsoService.IsSsoUrl(message))
        {
            GetRequiredService<SsoService>().Handle(message);
        }
    }

    private static void ActivateExistingApplicationWindow()
    {
        // Whichever MainWindow or LoginWindow comes first in the window list wins. If neither is
        // open, Current.MainWindow is shown if hidden and activated.
        foreach (System.Windows.Window window in Current.Windows)
        {
            if (window is MainWindow mainWindow)
            {
                mainWindow.ShowMainWindow();
                return;
            }

            if (window is LoginWindow loginWindow)
            {
                loginWindow.Show();
                loginWindow.Activate();
                return;
            }
        }

        System.Windows.Window? fallbackWindow = Current.MainWindow;
        if (fallbackWindow is not null && !fallbackWindow.IsVisible)
        {
            fallbackWindow.Show();
        }

        fallbackWindow?.Activate();
    }

    /// <summary>
    /// Each teardown step has its own try block, so a failure is logged and the next step still
    /// runs. Async stops are waited on synchronously because this handler is synchronous.
    /// </summary>
    private void OnExit(object sender, ExitEventArgs e)
    {
        try
        {
            _singleInstanceApplication?.Dispose();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "释放单实例锁失败");
        }
        finally
        {
            _singleInstanceApplication = null;
        }

        try
        {
            // Both share one try block, so if StopHostAsync throws, the file share is not stopped.
            // GetService builds a singleton here if it was never created.
            _host.Services.GetService<IRemoteDesktopService>()?.StopHostAsync().GetAwaiter().GetResult();
            _host.Services.GetService<IFileShareService>()?.Stop();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "退出前停止远程桌面主机失败");
        }

        try
        {
            var tunnelService = _host.Services.GetService<ITunnelNetworkService>();
            // The == true check covers both a null service and a tunnel that is not running.
            if (tunnelService?.IsRunning == true)
            {
                tunnelService.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "退出前断开组网失败");
        }

        // The host stops after the services above, and Log.CloseAndFlush comes last so the
        // warnings above still reach the log file.
        _host.StopAsync().Wait();
        _host.Dispose();
        Log.CloseAndFlush();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "界面出错");
        // Marking the exception handled keeps the application running after a UI-thread exception.
        e.Handled = true;
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject may not be an Exception, and then null is logged. Flushing here lets the
        // fatal entry reach the file before the process ends.
        Log.Fatal(e.ExceptionObject as Exception, "程序出错退出");
        Log.CloseAndFlush();
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "后台任务出错");
        // SetObserved stops the unobserved task exception from being escalated any further.
        e.SetObserved();
    }
}
