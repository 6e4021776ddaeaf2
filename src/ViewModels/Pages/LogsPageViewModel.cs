/*
 * Mirrors an in-memory log store into a log page and hands lines to the view through events rather
 * than a bound collection. While the page is active it subscribes to the store and loads a full
 * snapshot. It then buffers appended lines under a lock and flushes them in batches on a 120 ms
 * dispatcher timer, which stops itself once a tick finds nothing pending. _allLines is the local
 * copy that filtering, copying and trimming read; with a search term set, each change republishes
 * the whole filtered list, otherwise only the new batch is appended. Navigating away unsubscribes,
 * stops both timers and drops buffered lines.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using DrasaVex.Services.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DrasaVex.ViewModels.Pages;

public sealed partial class LogsPageViewModel : ViewModel
{
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan SearchDebounceInterval = TimeSpan.FromMilliseconds(200);

    private readonly IInMemoryLogStore _logStore;
    private readonly object _pendingLock = new();
    /// <summary>
    /// Filled by OnLineAppended and drained by the flush tick; every access to it holds
    /// _pendingLock.
    /// </summary>
    private readonly List<string> _pendingLines = [];
    private readonly List<string> _allLines = [];

    private DispatcherTimer? _flushTimer;
    private DispatcherTimer? _searchDebounceTimer;
    /// <summary>
    /// Checked again inside queued dispatcher callbacks, because the page may be left between
    /// queuing and running.
    /// </summary>
    private bool _isPageActive;

    [ObservableProperty]
    private bool _autoScroll = true;

    [ObservableProperty]
    private string _searchText = string.Empty;

    public LogsPageViewModel(IInMemoryLogStore logStore)
    {
        _logStore = logStore;
    }

    public int Capacity => _logStore.Capacity;

    public event Action? ScrollToEndRequested;
    public event Action<IReadOnlyList<string>>? LogsSnapshotLoaded;
    public event Action<IReadOnlyList<string>>? LogsBatchAppended;
    public event Action? LogsCleared;

    public override void OnNavigatedTo()
    {
        _isPageActive = true;
        _logStore.LineAppended += OnLineAppended;
        _logStore.Cleared += OnStoreCleared;
        ReloadSnapshot();
    }

    public override void OnNavigatedFrom()
    {
        _isPageActive = false;
        _logStore.LineAppended -= OnLineAppended;
        _logStore.Cleared -= OnStoreCleared;
        StopFlushTimer();
        StopSearchDebounceTimer();

        // Buffered lines are dropped here because the next visit reloads the full store snapshot,
        // which would otherwise duplicate them.
        lock (_pendingLock)
        {
            _pendingLines.Clear();
        }
    }

    [RelayCommand]
    private void ClearLogs()
    {
        _logStore.Clear();
    }

    [RelayCommand]
    private void ScrollToEnd()
    {
        RequestScrollToEnd();
    }

    [RelayCommand]
    private void CopyLogs()
    {
        var lines = GetVisibleLines();
        if (lines.Count == 0) return;

        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
        }
        catch (Exception)
        {
        }
    }

    private List<string> GetVisibleLines()
    {
        // With no search term this returns a copy of all lines. Otherwise it does a
        // case-insensitive substring match against the trimmed term, so "  err " matches "Error:
        // timeout".
        if (!IsSearchActive) return [.. _allLines];

        var needle = SearchText.Trim();
        var filtered = new List<string>();
        foreach (var line in _allLines)
        {
            if (line.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                filtered.Add(line);
            }
        }
        return filtered;
    }

    private void ReloadSnapshot()
    {
        _allLines.Clear();
        _allLines.AddRange(_logStore.GetSnapshot());

        // _allLines is filled at once, but publishing is queued at Background priority.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (!_isPageActive) return;
            ApplyFilter(scrollToEnd: true);
        }, DispatcherPriority.Background);
    }

    private void OnLineAppended(string line)
    {
        if (!_isPageActive) return;

        lock (_pendingLock)
        {
            _pendingLines.Add(line);
        }

        EnsureFlushTimer();
    }

    private void OnStoreCleared()
    {
        // Lines buffered before the clear are discarded along with the local copy, so none
        // reappear after LogsCleared.
        StopFlushTimer();
        _allLines.Clear();

        lock (_pendingLock)
        {
            _pendingLines.Clear();
        }

        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (!_isPageActive) return;
            // If the term was not already empty, this runs OnSearchTextChanged, which republishes
            // the now-empty list before LogsCleared fires.
            SearchText = string.Empty;
            LogsCleared?.Invoke();
        });
    }

    private void EnsureFlushTimer()
    {
        // One timer serves a whole burst of appends; it is created only when none is running.
        if (_flushTimer is not null) return;

        _flushTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher)
        {
            Interval = FlushInterval
        };
        _flushTimer.Tick += OnFlushTimerTick;
        _flushTimer.Start();
    }

    private void StopFlushTimer()
    {
        if (_flushTimer is null) return;

        _flushTimer.Tick -= OnFlushTimerTick;
        _flushTimer.Stop();
        _flushTimer = null;
    }

    private void RestartSearchDebounceTimer()
    {
        // Recreating the timer on each change means the filter runs 200 ms after the last
        // keystroke, not the first.
        StopSearchDebounceTimer();

        _searchDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher)
        {
            Interval = SearchDebounceInterval
        };
        _searchDebounceTimer.Tick += OnSearchDebounceTick;
        _searchDebounceTimer.Start();
    }

    private void StopSearchDebounceTimer()
    {
        if (_searchDebounceTimer is null) return;

        _searchDebounceTimer.Tick -= OnSearchDebounceTick;
        _searchDebounceTimer.Stop();
        _searchDebounceTimer = null;
    }

    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        StopSearchDebounceTimer();
        ApplyFilter(scrollToEnd: false);
    }

    private void OnFlushTimerTick(object? sender, EventArgs e)
    {
        string[] pending;

        lock (_pendingLock)
        {
            // An idle tick stops the timer; the next append restarts it through EnsureFlushTimer.
            if (_pendingLines.Count == 0)
            {
                StopFlushTimer();
                return;
            }

            pending = _pendingLines.ToArray();
            _pendingLines.Clear();
        }

        _allLines.AddRange(pending);
        // Keeps the local copy no longer than the store: if the store holds 500 lines and
        // _allLines reaches 503 after this batch, the three oldest are removed.
        TrimAllLinesToStoreCount();

        // A batch may contain non-matching lines and trimming may have removed visible ones, so
        // the filtered list is republished in full instead of appended.
        if (IsSearchActive)
        {
            ApplyFilter(scrollToEnd: AutoScroll);
            return;
        }

        LogsBatchAppended?.Invoke(pending);
        if (AutoScroll)
        {
            RequestScrollToEnd();
        }
    }

    private void ApplyFilter(bool scrollToEnd)
    {
        if (!_isPageActive) return;

        if (!IsSearchActive)
        {
            PublishSnapshot(_allLines, scrollToEnd);
            return;
        }

        PublishSnapshot(GetVisibleLines(), scrollToEnd);
    }

    private void PublishSnapshot(IReadOnlyList<string> lines, bool scrollToEnd)
    {
        LogsSnapshotLoaded?.Invoke(lines);
        // Scrolls only when the caller asks and auto-scroll is on, so debounced search results
        // never move the view.
        if (scrollToEnd && AutoScroll)
        {
            RequestScrollToEnd();
        }
    }

    private void TrimAllLinesToStoreCount()
    {
        while (_allLines.Count > _logStore.Count)
        {
            _allLines.RemoveAt(0);
        }
    }

    private bool IsSearchActive => !string.IsNullOrWhiteSpace(SearchText);

    private void RequestScrollToEnd()
    {
        ScrollToEndRequested?.Invoke();
    }

    partial void OnAutoScrollChanged(bool value)
    {
        // Turning auto-scroll on jumps to the end at once; turning it off leaves the view where it
        // is.
        if (!value) return;
        RequestScrollToEnd();
    }

    partial void OnSearchTextChanged(string value)
    {
        if (!_isPageActive) return;

        // Clearing the term shows all lines immediately, without waiting for the debounce.
        if (string.IsNullOrWhiteSpace(value))
        {
            StopSearchDebounceTimer();
            ApplyFilter(scrollToEnd: false);
            return;
        }

        RestartSearchDebounceTimer();
    }
}
