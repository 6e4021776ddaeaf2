/*
 * Drives a registration form with four text fields, an error message and two state flags. The
 * register button is enabled only while no request is running and every field is non-blank. On
 * submit, format rules are checked locally, then UserService.RegisterAsync is called with trimmed
 * user name and email. On success IsRegistered hides the form. Change hooks at the end re-raise
 * notifications for the computed properties, which the source generator would not notify on its
 * own.
 */
using System.Text.RegularExpressions;
using DrasaVex.Models;
using DrasaVex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace DrasaVex.ViewModels.Windows;

/// <summary>
/// 注册页视图模型
/// </summary>
public sealed partial class RegisterViewModel : ViewModel
{
    private static readonly Regex EmailPattern = new(
        "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private readonly UserService _userService;
    private readonly ILogger<RegisterViewModel> _logger;

    public RegisterViewModel(
        UserService userService,
        ILogger<RegisterViewModel> logger)
    {
        _userService = userService;
        _logger = logger;
        _userName = string.Empty;
        _email = string.Empty;
        _password = string.Empty;
        _confirmPassword = string.Empty;
    }

    // ==================== 属性 ====================

    [ObservableProperty]
    private string _userName;

    [ObservableProperty]
    private string _email;

    [ObservableProperty]
    private string _password;

    [ObservableProperty]
    private string _confirmPassword;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isRegistering;

    [ObservableProperty]
    private bool _isRegistered;

    public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Checks only that fields are non-blank; length, format and match rules are left to
    /// ValidateForm at submit time.
    /// </summary>
    public bool IsRegisterEnabled => !IsRegistering
        && !string.IsNullOrWhiteSpace(UserName)
        && !string.IsNullOrWhiteSpace(Email)
        && !string.IsNullOrWhiteSpace(Password)
        && !string.IsNullOrWhiteSpace(ConfirmPassword);

    public bool IsFormVisible => !IsRegistered;

    // ==================== 命令 ====================

    [RelayCommand]
    private async Task RegisterAsync()
    {
        // A failed validation leaves its message in ErrorMessage and returns before IsRegistering
        // is touched.
        if (!ValidateForm()) return;

        IsRegistering = true;
        // Clears any earlier validation or service message so only the outcome of this attempt is
        // shown.
        ErrorMessage = null;

        try
        {
            // Password is sent exactly as typed, without trimming, and the default token means the
            // request cannot be cancelled from here.
            var result = await _userService.RegisterAsync(new RegisterRequest
            {
                UserName = UserName.Trim(),
                Email = Email.Trim(),
                Password = Password
            }, default);

            if (!result.IsSuccess)
            {
                // Prefers the service's own message and uses the generic text only when it is
                // null.
                ErrorMessage = result.Message ?? "注册失败，请稍后重试。";
                return;
            }

            IsRegistered = true;
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown as the same generic text, so callers never see
            // exception details.
            _logger.LogError(ex, "注册请求异常");
            ErrorMessage = "注册失败，请稍后重试。";
        }
        finally
        {
            // Runs after the early return and after exceptions too, so the button is always
            // re-enabled.
            IsRegistering = false;
        }
    }

    /// <summary>
    /// Rules run in order and stop at the first failure, so a bad email hides a short password.
    /// Length counts untrimmed characters: "12345" fails while "12345 " passes, and the
    /// confirmation must match ordinally, case included.
    /// </summary>
    private bool ValidateForm()
    {
        if (!EmailPattern.IsMatch(Email.Trim()))
        {
            ErrorMessage = "请输入有效的邮箱地址。";
            return false;
        }

        if (Password.Length < 6)
        {
            ErrorMessage = "密码长度不能少于 6 位。";
            return false;
        }

        if (!string.Equals(Password, ConfirmPassword, StringComparison.Ordinal))
        {
            ErrorMessage = "两次输入的密码不一致。";
            return false;
        }

        return true;
    }

    private void NotifyRegisterEnabledChanged()
    {
        OnPropertyChanged(nameof(IsRegisterEnabled));
    }

    /// <summary>
    /// Each generated change hook for an input or IsRegistering re-raises IsRegisterEnabled so the
    /// button state follows typing.
    /// </summary>
    partial void OnUserNameChanged(string value) => NotifyRegisterEnabledChanged();
    partial void OnEmailChanged(string value) => NotifyRegisterEnabledChanged();
    partial void OnPasswordChanged(string value) => NotifyRegisterEnabledChanged();
    partial void OnConfirmPasswordChanged(string value) => NotifyRegisterEnabledChanged();
    /// <summary>
    /// HasErrorMessage and IsFormVisible are computed, so their notifications must be raised by
    /// hand when the backing values change.
    /// </summary>
    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasErrorMessage));
    partial void OnIsRegisteringChanged(bool value) => NotifyRegisterEnabledChanged();
    partial void OnIsRegisteredChanged(bool value) => OnPropertyChanged(nameof(IsFormVisible));
}
