using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Views.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DrasaVex.Services;

/// <summary>
/// 飞书 / 钉钉 企业登录：在浏览器中授权，浏览器通过 drasavex:// 协议链接把授权码交回应用，再用授权码换取登录态。
/// </summary>
public sealed partial class SsoService : ObservableObject
{
    /// <summary>
    /// 应用注册的协议名。
    /// </summary>
    public const string Scheme = "drasavex";

    private const string CallbackUrl = Scheme + "://sso/callback";

    private readonly UserService _userService;
    private readonly WindowsProviderService _windowsProviderService;
    private readonly ITunnelAutoConnectService _tunnelAutoConnectService;
    private readonly ILogger<SsoService> _logger;

    /// <summary>
    /// The state sent with the last authorize request; a callback carrying another state is refused.
    /// Null after a cold start, when the request was made by an earlier process.
    /// </summary>
    private string? _pendingState;

    public SsoService(
        UserService userService,
        WindowsProviderService windowsProviderService,
        ITunnelAutoConnectService tunnelAutoConnectService,
        ILogger<SsoService> logger)
    {
        _userService = userService;
        _windowsProviderService = windowsProviderService;
        _tunnelAutoConnectService = tunnelAutoConnectService;
        _logger = logger;
    }

    /// <summary>
    /// 企业标识（管理员提供）。
    /// </summary>
    [ObservableProperty]
    public partial string Org { get; set; } = string.Empty;

    /// <summary>
    /// 1 为飞书，2 为钉钉。
    /// </summary>
    [ObservableProperty]
    public partial int PlatformMode { get; set; }

    /// <summary>
    /// 正在等待浏览器中的授权完成。
    /// </summary>
    [ObservableProperty]
    public partial bool IsWaiting { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    public partial string? ErrorMessage { get; set; }

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// 每次加一表示请求登录窗口切到企业登录页。
    /// </summary>
    [ObservableProperty]
    public partial int SsoTabRequests { get; set; }

    /// <summary>
    /// True for a link of the app's protocol, such as the one the browser opens after authorizing.
    /// </summary>
    public static bool IsSsoUrl(string? arg) =>
        Uri.TryCreate(arg, UriKind.Absolute, out var uri) &&
        string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Asks the service for the authorize address of <paramref name="org"/> and opens it in the browser.
    /// </summary>
    public async Task StartAsync(string org)
    {
        ErrorMessage = null;
        if (string.IsNullOrWhiteSpace(org))
        {
            ErrorMessage = "请输入企业标识。";
            return;
        }

        RegisterProtocol();
        var state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var result = await _userService.SsoAuthorizeAsync(new SsoAuthorizeRequest(org.Trim(), CallbackUrl, state));
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.Data?.RedirectUri))
        {
            ErrorMessage = string.IsNullOrWhiteSpace(result.Message) ? "获取授权地址失败，请重试。" : result.Message;
            return;
        }

        _pendingState = state;
        try
        {
            Process.Start(new ProcessStartInfo(result.Data.RedirectUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "打开浏览器失败");
            ErrorMessage = "无法打开浏览器，请检查默认浏览器设置。";
            return;
        }

        IsWaiting = true;
    }

    public void Cancel()
    {
        _pendingState = null;
        IsWaiting = false;
    }

    /// <summary>
    /// Takes the protocol link the browser returned: trades its code for a session and, on success, does
    /// what a password login does next (main window, login window closed, auto-connect, team mode).
    /// </summary>
    public async Task Handle(string url)
    {
        var query = HttpUtility.ParseQueryString(new Uri(url).Query);
        var code = query["code"];
        if (string.IsNullOrWhiteSpace(code))
        {
            // A link without a code (the user refused, or opened the app by its protocol) brings up the
            // SSO step.
            IsWaiting = false;
            ErrorMessage = query["error"];
            SsoTabRequests++;
            return;
        }

        if (_pendingState is not null && query["state"] != _pendingState)
        {
            IsWaiting = false;
            ErrorMessage = "授权已过期，请重新登录。";
            SsoTabRequests++;
            return;
        }

        _pendingState = null;
        var result = await _userService.SsoTokenAsync(code);
        IsWaiting = false;
        if (!result.IsSuccess || !_userService.IsLoggedIn())
        {
            ErrorMessage = string.IsNullOrWhiteSpace(result.Message) ? "企业登录失败，请重试。" : result.Message;
            SsoTabRequests++;
            return;
        }

        ErrorMessage = null;
        SettingsHelper.Current.LoginMode = 1;
        _logger.LogInformation("企业登录成功");
        EnterMainWindow();
    }

    /// <summary>
    /// The same steps as after a password login. Kept apart so that the windows are only loaded when
    /// this runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnterMainWindow()
    {
        _windowsProviderService.Show<MainWindow>();
        _windowsProviderService.Close<LoginWindow>();
        _tunnelAutoConnectService.Start();
    }

    /// <summary>
    /// Lets the browser hand drasavex:// links to this program (per user, no admin rights needed).
    /// </summary>
    private void RegisterProtocol()
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } exe)
        {
            return;
        }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
            key.SetValue(string.Empty, "URL:DrasaVex");
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "注册 {Scheme} 协议失败", Scheme);
        }
    }
}
