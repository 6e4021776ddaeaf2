/*
 * Drives the login window: it validates typed credentials, sends them through the user service
 * and, on a complete success, saves remember-me and login-mode settings, opens the main window,
 * closes the login window and starts tunnel auto-connect. It also switches between the password
 * step and a single sign-on step by following property changes on the shared SSO service. The SSO
 * platform is kept at 1 or 2, and several display properties are derived from it and from the team
 * flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using DrasaVex.Helpers;
using DrasaVex.Models;
using DrasaVex.Services;
using DrasaVex.Views.Windows;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace DrasaVex.ViewModels.Windows;

public sealed partial class LoginViewModel : ViewModel
{
    private readonly UserService userService;
    private readonly WindowsProviderService windowsProviderService;
    private readonly ITunnelAutoConnectService tunnelAutoConnectService;
    private readonly ILogger<LoginViewModel> logger;

    /// <summary>
    /// A nonzero saved login mode starts in team mode. The SSO service is watched through weak
    /// property-change subscriptions, so the service does not keep this view model alive. If SSO is
    /// already waiting or has an error, the SSO step opens at once; a platform mode outside 1 to 2,
    /// such as 0, falls back to 1.
    /// </summary>
    public LoginViewModel(
        UserService userService,
        WindowsProviderService windowsProviderService,
        ITunnelAutoConnectService tunnelAutoConnectService,
        SsoService ssoService,
        ILogger<LoginViewModel> logger)
    {
        this.userService = userService;
        this.windowsProviderService = windowsProviderService;
        this.tunnelAutoConnectService = tunnelAutoConnectService;
        this.logger = logger;
        Sso = ssoService;
        IsTeam = SettingsHelper.Current.LoginMode != 0;
        PropertyChangedEventManager.AddHandler(Sso, OnSsoRequested, nameof(SsoService.SsoTabRequests));
        PropertyChangedEventManager.AddHandler(Sso, OnSsoRequested, nameof(SsoService.IsWaiting));
        if (Sso.IsWaiting || Sso.HasErrorMessage)
        {
            ShowSsoStep(Sso.PlatformMode is >= 1 and <= 2
                ? Sso.PlatformMode : 1);
        }
    }

    public SsoService Sso { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPersonal), nameof(LoginSubtitle))]
    private bool _isTeam;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoginStep))]
    private bool _isSsoStep;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SsoPlatformName), nameof(SsoTitle), nameof(SsoSubtitle), nameof(SsoBadgeText), nameof(IsDingTalk))]
    private int _ssoPlatform = 1;

    public bool IsPersonal
    {
        get => !IsTeam;
        // Only setting true has an effect. Setting false is ignored, so team mode is entered only
        // through IsTeam.
        set
        {
            if (value)
            {
                IsTeam = false;
            }
        }
    }

    public string LoginSubtitle => IsTeam ? "使用企业身份或管理员分配的员工账号登录" : "使用你的宏远账号登录";
    public bool IsLoginStep => !IsSsoStep;
    /// <summary>
    /// Platform 2 gets one name and badge, and any other value, including 1, gets the other.
    /// </summary>
    public string SsoPlatformName => SsoPlatform == 2 ? "钉钉" : "飞书";
    public string SsoTitle => SsoPlatformName + "登录";
    public string SsoSubtitle => "输入管理员提供的企业标识，在浏览器中完成" + SsoPlatformName + "授权";
    public string SsoBadgeText => SsoPlatform == 2 ? "钉" : "飞";
    public bool IsDingTalk => SsoPlatform == 2;
    [ObservableProperty]
    private string _userName = string.Empty;
    [ObservableProperty]
    private string _password = string.Empty;
    [ObservableProperty]
    private string _twoFactorCode = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTwoFactorHidden))]
    private bool _showsTwoFactor;
    [ObservableProperty]
    private bool _rememberMe;
    [ObservableProperty]
    private bool _isLoggingIn;
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// These generated callbacks raise notifications for derived properties that the attributes
    /// above do not cover.
    /// </summary>
    partial void OnIsLoggingInChanged(bool oldValue, bool newValue)
    {
        OnPropertyChanged(nameof(IsLoginEnabled));
    }

    partial void OnErrorMessageChanged(string? oldValue, string? newValue)
    {
        OnPropertyChanged(nameof(HasErrorMessage));
    }

    /// <summary>
    /// While SSO is waiting with a valid mode, the step follows the service's platform. Otherwise
    /// only a tab request opens the step, keeping the current platform if the step is already
    /// shown, else using 1. Other IsWaiting changes are ignored.
    /// </summary>
    private void OnSsoRequested(object? sender, PropertyChangedEventArgs e)
    {
        if (Sso.IsWaiting && Sso.PlatformMode is >= 1 and <= 2)
        {
            ShowSsoStep(Sso.PlatformMode);
        }
        else if (e.PropertyName == nameof(SsoService.SsoTabRequests))
        {
            ShowSsoStep(IsSsoStep ? SsoPlatform : 1);
        }
    }

    private void ShowSsoStep(int platform)
    {
        // Team mode is set first, so the SSO step is never shown under personal mode.
        IsTeam = true;
        SsoPlatform = platform;
        IsSsoStep = true;
    }

    [RelayCommand]
    private void OpenSso(string? platform)
    {
        // Clears the service's stale error. A parameter of "2" picks platform 2, and anything
        // else, including null, picks 1.
        Sso.ErrorMessage = null;
        ShowSsoStep(platform == "2" ? 2 : 1);
    }

    [RelayCommand]
    private void BackFromSso()
    {
        // Cancels any pending SSO flow and returns to the password step, but stays in team mode.
        Sso.Cancel();
        Sso.ErrorMessage = null;
        IsSsoStep = false;
        IsTeam = true;
    }

    [RelayCommand]
    private void ShowTwoFactor()
    {
        ShowsTwoFactor = true;
    }

    [RelayCommand]
    private Task SsoLoginAsync()
    {
        // The chosen platform is copied into the service before starting, so the flow uses it
        // together with the service's own organization value.
        Sso.PlatformMode = SsoPlatform;
        return Sso.StartAsync(Sso.Org);
    }

    [RelayCommand]
    private void CancelSso()
    {
        Sso.Cancel();
    }

    public bool IsTwoFactorHidden => !ShowsTwoFactor;

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);
    public bool IsLoginEnabled => !IsLoggingIn;

    /// <summary>
    /// If remember-me is off, the name and password fields are left as they are. The saved password
    /// is stored protected and is unprotected here.
    /// </summary>
    public void LoadRememberedCredentials()
    {
        RememberMe = SettingsHelper.Current.RememberMe;
        if (!RememberMe)
        {
            return;
        }

        UserName = SettingsHelper.Current.UserName;
        Password = CredentialProtector.Unprotect(SettingsHelper.Current.Password);
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        ErrorMessage = null;

        if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "请填写用户名和密码。";
            return;
        }

        // Disables the login button through IsLoginEnabled. The finally block clears it again on
        // every return and on any exception.
        IsLoggingIn = true;
        try
        {
            // The user name and the two-factor code are trimmed, but the password is sent exactly
            // as typed. A blank code is sent as null.
            var request = new LoginRequest
            {
                UserName = UserName.Trim(),
                Password = Password,
                TwoFactorCode = string.IsNullOrWhiteSpace(TwoFactorCode) ? null : TwoFactorCode.Trim()
            };

            var result = await userService.LoginAsync(request);
            if (!result.IsSuccess)
            {
                ErrorMessage = string.IsNullOrWhiteSpace(result.Message) ? "登录失败，请重试。" : result.Message;
                return;
            }

            // A successful response still fails here unless it carries a user and a non-blank
            // token.
            if (result.Data?.User == null)
            {
                ErrorMessage = "登录成功但未返回用户信息，请联系管理员。";
                return;
            }

            if (result.Data.Token == null || string.IsNullOrWhiteSpace(result.Data.Token.Token))
            {
                ErrorMessage = "登录成功但未返回访问令牌，请联系管理员。";
                return;
            }

            // Settings are written only after every check above passes. The main window is shown
            // before the login window closes.
            PersistRememberMeSettings();
            SettingsHelper.Current.LoginMode = IsTeam ? 1 : 0;
            Sso.ErrorMessage = null;
            logger.LogInformation("用户 {UserName} 登录成功", UserName);

            windowsProviderService.Show<MainWindow>();
            windowsProviderService.Close<LoginWindow>();
            tunnelAutoConnectService.Start();
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "登录失败");
            ErrorMessage = "登录失败，请检查账号信息或网络连接后重试。";
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    private void PersistRememberMeSettings()
    {
        if (RememberMe)
        {
            SettingsHelper.Current.RememberMe = true;
            SettingsHelper.Current.UserName = UserName.Trim();
            SettingsHelper.Current.Password = CredentialProtector.Protect(Password);
        }
        else
        {
            SettingsHelper.Current.RememberMe = false;
            SettingsHelper.Current.UserName = string.Empty;
            SettingsHelper.Current.Password = string.Empty;
        }
    }
}
