/*
 * Asynchronously returns the third-party network software it detects as active.
 */
using DrasaVex.Models;

namespace DrasaVex.Services;

public interface IThirdPartyNetworkSoftwareDetector
{
    Task<IReadOnlyList<DetectedThirdPartyNetworkSoftware>> DetectActiveAsync(CancellationToken cancellationToken = default);
}
