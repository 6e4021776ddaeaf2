/*
 * Display tone for a diagnosis detail: neutral, success, failure or warning.
 */
namespace DrasaVex.ViewModels.Windows;

public enum NetworkDiagnosisDetailTone
{
    Neutral,
    Success,
    Failure,
    Warning
}
