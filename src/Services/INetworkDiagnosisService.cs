/*
 * Runs a network diagnosis and returns all step results, with an optional IProgress for per-step
 * results and a cancellation token.
 */
using DrasaVex.Models;

namespace DrasaVex.Services;

public interface INetworkDiagnosisService
{
    Task<IReadOnlyList<NetworkDiagnosisStepResult>> RunAsync(
        IProgress<NetworkDiagnosisStepResult>? progress = null,
        CancellationToken cancellationToken = default);
}
