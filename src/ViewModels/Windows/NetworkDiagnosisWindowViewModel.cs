/*
 * Drives a network diagnosis window that holds four fixed step rows, a summary line and a running
 * flag. StartDiagnosisAsync resets the rows and runs the diagnosis service with a progress
 * callback that updates the row whose name matches, then turns the final results into the summary.
 * A single cancellation source is shared by the run, Close and DisposeCancellation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using DrasaVex.Models;
using DrasaVex.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace DrasaVex.ViewModels.Windows;

public sealed partial class NetworkDiagnosisWindowViewModel : ViewModel
{
    private readonly INetworkDiagnosisService networkDiagnosisService;
    private readonly ILogger<NetworkDiagnosisWindowViewModel> logger;
    /// <summary>
    /// A new source is made for each run; Close only cancels it, while DisposeCancellation or the
    /// next run disposes it.
    /// </summary>
    private CancellationTokenSource? _diagnosisCts;

    /// <summary>
    /// CanRerun is computed from IsRunning, so its change notice has to be raised along with
    /// IsRunning's.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRerun))]
    private bool _isRunning;

    [ObservableProperty]
    private string _summaryText;

    public ObservableCollection<NetworkDiagnosisStepItemViewModel> Steps { get; }

    public bool CanRerun => !IsRunning;

    public NetworkDiagnosisWindowViewModel(
        INetworkDiagnosisService networkDiagnosisService,
        ILogger<NetworkDiagnosisWindowViewModel> logger)
    {
        this.networkDiagnosisService = networkDiagnosisService;
        this.logger = logger;

        // These names must equal the Name of each service result exactly; UpdateStep ignores a
        // result that matches no row.
        Steps = new ObservableCollection<NetworkDiagnosisStepItemViewModel>
        {
            new("互联网检测"),
            new("节点连通性检测"),
            new("站点网段冲突检测"),
            new("其它组网软件检测"),
        };

        _summaryText = "准备开始诊断…";
    }

    public async Task StartDiagnosisAsync()
    {
        // A call made while a run is in progress returns at once instead of starting a second run.
        if (IsRunning)
        {
            return;
        }

        _diagnosisCts?.Cancel();
        _diagnosisCts?.Dispose();
        _diagnosisCts = new CancellationTokenSource();

        ResetSteps();
        IsRunning = true;
        SummaryText = "正在按顺序执行诊断…";

        // Progress<T> posts callbacks to the context that is current when it is created;
        // UpdateStep also goes through the dispatcher.
        var progress = new Progress<NetworkDiagnosisStepResult>(UpdateStep);

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so SummaryText is set back on
            // the UI thread.
            var results = await networkDiagnosisService.RunAsync(progress, _diagnosisCts.Token)
                .ConfigureAwait(true);

            SummaryText = BuildSummary(results);
        }
        catch (OperationCanceledException)
        {
            SummaryText = "诊断已取消。";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "组网诊断失败");
            SummaryText = "诊断过程中发生错误，请稍后重试。";
        }
        finally
        {
            // Runs on success, on cancellation and on error, so CanRerun is true again in every
            // case.
            IsRunning = false;
        }
    }

    [RelayCommand]
    private void Close(Window? window)
    {
        _diagnosisCts?.Cancel();
        window?.Close();
    }

    [RelayCommand]
    private Task RerunAsync()
    {
        return StartDiagnosisAsync();
    }

    public void DisposeCancellation()
    {
        _diagnosisCts?.Cancel();
        _diagnosisCts?.Dispose();
        _diagnosisCts = null;
    }

    private void ResetSteps()
    {
        foreach (var step in Steps)
        {
            step.Status = NetworkDiagnosisStepStatus.Pending;
            step.Detail = "等待检测";
        }
    }

    private void UpdateStep(NetworkDiagnosisStepResult result)
    {
        // The update is queued and not awaited, so the rows change after this method has returned.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var target = Steps.FirstOrDefault(item => item.Name == result.Name);
            if (target is null)
            {
                return;
            }

            target.Status = result.Status;
            target.Detail = result.Detail;
        });
    }

    /// <summary>
    /// Checks run in order of precedence: all passed, then any failed, then warning, then skipped.
    /// For example, Passed, Warning and Failed together give the failed message. An empty list
    /// satisfies All and so reports that every check passed.
    /// </summary>
    private static string BuildSummary(IReadOnlyList<NetworkDiagnosisStepResult> results)
    {
        if (results.All(result => result.Status == NetworkDiagnosisStepStatus.Passed))
        {
            return "全部检测项通过。";
        }

        if (results.Any(result => result.Status == NetworkDiagnosisStepStatus.Failed))
        {
            return "部分检测项未通过，请查看详情。";
        }

        if (results.Any(result => result.Status == NetworkDiagnosisStepStatus.Warning))
        {
            return "部分检测项存在警告，请查看详情。";
        }

        if (results.Any(result => result.Status == NetworkDiagnosisStepStatus.Skipped))
        {
            return "诊断已完成，部分项目已跳过。";
        }

        return "诊断已完成。";
    }
}
