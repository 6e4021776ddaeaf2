/*
 * Represents one network diagnosis step as a bindable item with a fixed name, a status and a
 * free-text detail. Whenever the status or the detail changes, the detail is split into lines, and
 * each line gets a tone taken from text markers in it, or from the step status if no marker
 * matches. The detail list fills only when the detail has at least two non-empty lines, so
 * single-line details produce no list.
 */
using System.Collections.ObjectModel;
using DrasaVex.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DrasaVex.ViewModels.Windows;

public sealed partial class NetworkDiagnosisStepItemViewModel : ObservableObject
{
    public NetworkDiagnosisStepItemViewModel(string name)
    {
        Name = name;
        // Assigning the backing field skips OnDetailChanged, so no refresh runs before DetailLines
        // is created on the next line.
        _detail = "等待检测";
        DetailLines = new ObservableCollection<NetworkDiagnosisDetailLineViewModel>();
    }

    public string Name { get; }

    /// <summary>
    /// A status change also re-runs RefreshDetailLines through OnStatusChanged, because lines
    /// without a marker take their tone from the status.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private NetworkDiagnosisStepStatus _status;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetailLines))]
    private string _detail;

    public ObservableCollection<NetworkDiagnosisDetailLineViewModel> DetailLines { get; }

    /// <summary>
    /// True only after RefreshDetailLines has added lines, which means the detail split into two or
    /// more pieces.
    /// </summary>
    public bool HasDetailLines => DetailLines.Count > 0;

    public string StatusText => Status switch
    {
        NetworkDiagnosisStepStatus.Pending => "等待",
        NetworkDiagnosisStepStatus.Running => "检测中",
        NetworkDiagnosisStepStatus.Passed => "通过",
        NetworkDiagnosisStepStatus.Failed => "失败",
        NetworkDiagnosisStepStatus.Skipped => "跳过",
        NetworkDiagnosisStepStatus.Warning => "警告",
        _ => string.Empty
    };

    /// <summary>
    /// Always clears first, so stale lines never survive a change, and raises HasDetailLines on
    /// every exit path.
    /// </summary>
    private void RefreshDetailLines()
    {
        DetailLines.Clear();
        if (string.IsNullOrWhiteSpace(Detail))
        {
            OnPropertyChanged(nameof(HasDetailLines));
            return;
        }

        // Splitting on both characters with RemoveEmptyEntries turns "A\r\nB" into ["A", "B"] and
        // not into three pieces with an empty middle.
        var lines = Detail.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length <= 1)
        {
            OnPropertyChanged(nameof(HasDetailLines));
            return;
        }

        foreach (var line in lines)
        {
            // The tone is resolved from the untrimmed line so the leading "  - " check still
            // matches, while the stored text is trimmed.
            DetailLines.Add(new NetworkDiagnosisDetailLineViewModel(line.Trim(), ResolveLineTone(line, Status)));
        }

        OnPropertyChanged(nameof(HasDetailLines));
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins, so a line containing both "不可达" and "
    /// ms" is Failure, and a line containing " ms" and "无法" is Success.
    /// </summary>
    private static NetworkDiagnosisDetailTone ResolveLineTone(string line, NetworkDiagnosisStepStatus status)
    {
        if (line.Contains("不可达", StringComparison.Ordinal))
        {
            return NetworkDiagnosisDetailTone.Failure;
        }

        if (line.Contains(" ms", StringComparison.Ordinal))
        {
            return NetworkDiagnosisDetailTone.Success;
        }

        if (line.Contains("冲突", StringComparison.Ordinal)
            || line.Contains("未通过", StringComparison.Ordinal)
            || line.Contains("无法", StringComparison.Ordinal))
        {
            return NetworkDiagnosisDetailTone.Failure;
        }

        if (line.StartsWith("  - ", StringComparison.Ordinal)
            || line.Contains("检测到", StringComparison.Ordinal)
            || line.Contains("建议", StringComparison.Ordinal))
        {
            return NetworkDiagnosisDetailTone.Warning;
        }

        // Pending, Running and any unlisted status fall back to Neutral.
        return status switch
        {
            NetworkDiagnosisStepStatus.Passed => NetworkDiagnosisDetailTone.Success,
            NetworkDiagnosisStepStatus.Failed => NetworkDiagnosisDetailTone.Failure,
            NetworkDiagnosisStepStatus.Skipped => NetworkDiagnosisDetailTone.Warning,
            NetworkDiagnosisStepStatus.Warning => NetworkDiagnosisDetailTone.Warning,
            _ => NetworkDiagnosisDetailTone.Neutral
        };
    }

    partial void OnStatusChanged(NetworkDiagnosisStepStatus value) => RefreshDetailLines();

    partial void OnDetailChanged(string value) => RefreshDetailLines();
}

/// <summary>
/// Immutable pair of display text and tone, rebuilt whenever the parent step refreshes.
/// </summary>
public sealed class NetworkDiagnosisDetailLineViewModel
{
    public NetworkDiagnosisDetailLineViewModel(string text, NetworkDiagnosisDetailTone tone)
    {
        Text = text;
        Tone = tone;
    }

    public string Text { get; }

    public NetworkDiagnosisDetailTone Tone { get; }
}
