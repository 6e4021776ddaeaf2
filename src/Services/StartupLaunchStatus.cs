/*
 * Carries the result of checking the startup scheduled-task registration: its status, a
 * description, an optional error message and a derived registered flag.
 */
namespace DrasaVex.Services;

public sealed class StartupLaunchStatus
{
    /// <summary>
    /// 计划任务注册状态。
    /// </summary>
    public required StartupLaunchRegistrationStatus RegistrationStatus { get; init; }

    public required string Description { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// 仅当注册状态为已注册时为 true。
    /// </summary>
    public bool IsRegistered => RegistrationStatus == StartupLaunchRegistrationStatus.Registered;
}
