/*
 * Shows the view-model's log lines in one text box. A snapshot rebuilds the text, a batch is
 * appended to it, and a clear empties it. A count of shown lines is kept beside the text, so an
 * append knows whether it needs a leading line break and how many of the oldest lines to trim once
 * the count passes the view-model's capacity. Handlers are subscribed in the constructor,
 * subscribed again on each load and removed on unload. A scroll suppressor is attached and
 * detached along with them.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DrasaVex.Helpers;
using DrasaVex.ViewModels.Pages;
using Wpf.Ui.Abstractions.Controls;

namespace DrasaVex.Views.Pages;

public partial class LogsPage : INavigableView<LogsPageViewModel>
{
    /// <summary>
    /// Number of lines now in the text box. Every change to the text must update it, because
    /// appends and trimming rely on it.
    /// </summary>
    private int _displayedLineCount;
    private readonly NavigationScrollSuppressor _scrollSuppressor = new();

    public LogsPageViewModel ViewModel { get; }

    public LogsPage(LogsPageViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = this;

        InitializeComponent();

        ViewModel.LogsSnapshotLoaded += OnLogsSnapshotLoaded;
        ViewModel.LogsBatchAppended += OnLogsBatchAppended;
        ViewModel.LogsCleared += OnLogsCleared;
        ViewModel.ScrollToEndRequested += ScrollLogTextToEnd;
        Loaded += OnPageLoaded;
        Unloaded += OnPageUnloaded;
    }

    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        _scrollSuppressor.Attach(this);
        // A page loaded again after an unload takes its handlers back; removing first keeps the
        // constructor's subscriptions from doubling on the first load.
        ViewModel.LogsSnapshotLoaded -= OnLogsSnapshotLoaded;
        ViewModel.LogsBatchAppended -= OnLogsBatchAppended;
        ViewModel.LogsCleared -= OnLogsCleared;
        ViewModel.ScrollToEndRequested -= ScrollLogTextToEnd;
        ViewModel.LogsSnapshotLoaded += OnLogsSnapshotLoaded;
        ViewModel.LogsBatchAppended += OnLogsBatchAppended;
        ViewModel.LogsCleared += OnLogsCleared;
        ViewModel.ScrollToEndRequested += ScrollLogTextToEnd;
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        _scrollSuppressor.Detach();
        // Handlers are removed on unload because the view-model can outlive the page; a later
        // Loaded subscribes them again.
        ViewModel.LogsSnapshotLoaded -= OnLogsSnapshotLoaded;
        ViewModel.LogsBatchAppended -= OnLogsBatchAppended;
        ViewModel.LogsCleared -= OnLogsCleared;
        ViewModel.ScrollToEndRequested -= ScrollLogTextToEnd;
    }

    private void OnLogsSnapshotLoaded(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
        {
            LogTextBox.Clear();
            _displayedLineCount = 0;
            return;
        }

        // Assumes about 96 characters per line, which only sizes the buffer. A wrong guess costs
        // reallocation, not correctness.
        var builder = new StringBuilder(lines.Count * 96);
        for (var index = 0; index < lines.Count; index++)
        {
            // Breaks go only between lines, so the text never ends with a break and the count
            // matches the lines shown.
            if (index > 0)
                builder.AppendLine();
            builder.Append(lines[index]);
        }

        LogTextBox.Text = builder.ToString();
        _displayedLineCount = lines.Count;
    }

    private void OnLogsBatchAppended(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
            return;

        var builder = new StringBuilder(lines.Count * 96);
        // Existing text ends without a break, so one is needed to keep the batch's first line
        // separate.
        if (_displayedLineCount > 0)
            builder.AppendLine();
        for (var index = 0; index < lines.Count; index++)
        {
            if (index > 0)
                builder.AppendLine();
            builder.Append(lines[index]);
        }

        LogTextBox.AppendText(builder.ToString());
        _displayedLineCount += lines.Count;

        // For example, with 990 lines shown, a capacity of 1000 and a batch of 25, the count
        // becomes 1015. The 15 oldest lines are then dropped and the count returns to 1000.
        var overflow = _displayedLineCount - ViewModel.Capacity;
        if (overflow > 0)
        {
            TrimFirstLines(overflow);
            _displayedLineCount -= overflow;
        }
    }

    private void OnLogsCleared()
    {
        LogTextBox.Clear();
        _displayedLineCount = 0;
    }

    private void TrimFirstLines(int lineCount)
    {
        if (lineCount <= 0 || LogTextBox.Text.Length == 0)
            return;

        var text = LogTextBox.Text;
        var index = 0;
        for (var removed = 0; removed < lineCount && index < text.Length; removed++)
        {
            // Each removed line ends at its '\n'. The '\r' that AppendLine writes before it on
            // Windows is removed with the line.
            var newLineIndex = text.IndexOf('\n', index);
            // There are fewer breaks than lines to remove, so what is left is the last line and
            // the whole text goes.
            if (newLineIndex < 0)
            {
                index = text.Length;
                break;
            }

            index = newLineIndex + 1;
        }

        LogTextBox.Text = index >= text.Length ? string.Empty : text.Substring(index);
    }

    private void ScrollLogTextToEnd()
    {
        // The caret is moved to the end as well as the view, so the two stay together at the
        // newest line.
        LogTextBox.CaretIndex = LogTextBox.Text.Length;
        LogTextBox.ScrollToEnd();
    }
}
