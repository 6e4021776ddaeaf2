using System.Diagnostics;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace DrasaVex.Services;

/// <summary>
/// 开机启动：当前用户登录时由计划任务以 --startup 参数启动本程序（最高权限，注册需要管理员权限）。
/// </summary>
public sealed class WindowsStartupLaunchService(ILogger<WindowsStartupLaunchService> logger) : IStartupLaunchService
{
    /// <summary>
    /// The name goes into the schtasks command lines unquoted, so it must stay free of spaces.
    /// </summary>
    private const string TaskName = "DrasaVex";

    public bool IsSupported => OperatingSystem.IsWindows();

    public StartupLaunchStatus GetStatus()
    {
        if (!IsSupported)
        {
            return new StartupLaunchStatus
            {
                RegistrationStatus = StartupLaunchRegistrationStatus.Unavailable,
                Description = "当前系统不支持开机启动。"
            };
        }

        try
        {
            // Any nonzero exit, not only a missing task, reads as not registered.
            var (exitCode, output, _) = Schtasks($"/Query /TN {TaskName} /XML");
            if (exitCode != 0)
            {
                return new StartupLaunchStatus
                {
                    RegistrationStatus = StartupLaunchRegistrationStatus.NotRegistered,
                    Description = "未设置开机启动。"
                };
            }

            // The task XML sits in a namespace, hence the match on the local name. Only the first
            // Command is compared, with its quotes stripped and case ignored.
            var command = XDocument.Parse(output).Descendants().FirstOrDefault(element => element.Name.LocalName == "Command")?.Value;
            return string.Equals(command?.Trim('"'), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)
                ? new StartupLaunchStatus
                {
                    RegistrationStatus = StartupLaunchRegistrationStatus.Registered,
                    Description = "已设置开机启动。"
                }
                : new StartupLaunchStatus
                {
                    RegistrationStatus = StartupLaunchRegistrationStatus.PathMismatch,
                    Description = "开机启动指向的程序路径与当前程序不一致，重新开启即可修正。"
                };
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "查询开机启动计划任务失败");
            return new StartupLaunchStatus
            {
                RegistrationStatus = StartupLaunchRegistrationStatus.Error,
                Description = "无法查询开机启动状态。",
                ErrorMessage = exception.Message
            };
        }
    }

    public Task EnableAsync(CancellationToken cancellationToken = default)
    {
        EnsureSupported();
        // The escaped quotes keep a path with spaces as one token ahead of --startup. /F
        // overwrites an existing task, which also repairs a wrong path.
        var (exitCode, _, error) = Schtasks(
            $"/Create /TN {TaskName} /TR \"\\\"{Environment.ProcessPath}\\\" --startup\" /SC ONLOGON /RL HIGHEST /F");
        if (exitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "注册开机启动失败。" : error.Trim());
        }

        return Task.CompletedTask;
    }

    public Task DisableAsync(CancellationToken cancellationToken = default)
    {
        EnsureSupported();
        // Only NotRegistered is skipped, so Error and PathMismatch still attempt the delete.
        if (GetStatus().RegistrationStatus is StartupLaunchRegistrationStatus.NotRegistered)
        {
            return Task.CompletedTask;
        }

        var (exitCode, _, error) = Schtasks($"/Delete /TN {TaskName} /F");
        if (exitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "取消开机启动失败。" : error.Trim());
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Registers, re-registers (wrong path) or removes the task so that it matches the setting. Runs
    /// synchronously.
    /// </summary>
    public async Task SyncFromSettingsAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
        {
            return;
        }

        var status = GetStatus().RegistrationStatus;
        // Error and PathMismatch also lead to a fresh registration here.
        if (enabled && status != StartupLaunchRegistrationStatus.Registered)
        {
            await EnableAsync(cancellationToken).ConfigureAwait(false);
        }
        else if (!enabled && status is StartupLaunchRegistrationStatus.Registered or StartupLaunchRegistrationStatus.PathMismatch)
        {
            await DisableAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private void EnsureSupported()
    {
        if (!IsSupported)
        {
            throw new PlatformNotSupportedException("当前系统不支持开机启动。");
        }
    }

    private static (int ExitCode, string Output, string Error) Schtasks(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        }) ?? throw new InvalidOperationException("无法启动 schtasks。");
        // Standard output is read in the background while standard error is drained, so neither
        // full pipe can block schtasks before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }
}
