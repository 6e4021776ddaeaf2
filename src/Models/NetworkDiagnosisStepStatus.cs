/*
 * Lifecycle and outcome states a single network diagnosis step can be in.
 */
namespace DrasaVex.Models;

public enum NetworkDiagnosisStepStatus
{
    Pending,
    Running,
    Passed,
    Failed,
    Skipped,
    Warning
}
