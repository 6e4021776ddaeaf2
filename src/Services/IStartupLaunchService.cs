/*
 * Controls launching at system startup: a support flag, a status query, explicit enable and
 * disable, and syncing to a stored setting value.
 */
namespace DrasaVex.Services;

public interface IStartupLaunchService
{
    bool IsSupported { get; }

    StartupLaunchStatus GetStatus();

    Task EnableAsync(CancellationToken cancellationToken = default);

    Task DisableAsync(CancellationToken cancellationToken = default);

    Task SyncFromSettingsAsync(bool enabled, CancellationToken cancellationToken = default);
}
