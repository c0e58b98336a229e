/*
 * Lets the user pick a running windowed process or browse for an executable, records a capture
 * session against it, then shows a per-host summary and can export the log as JSON.
 * StartWatchingAsync awaits a shared tracker matcher, creates a session from the backend factory,
 * subscribes to its three events and resets every counter and collection. Each event handler moves
 * onto the UI dispatcher, bumps a count, prepends a feed item and appends a session log entry,
 * each capped per kind; connections also tally hosts. StopAsync detaches and disposes the session
 * and builds the summary. IsPickerVisible and TotalCount are derived and re-announced from the
 * generated change hooks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Traced.App.Services;
using Traced.Core;
using Traced.Core.Interfaces;
using Traced.Core.Models;

namespace Traced.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// With three kinds the feed can hold up to 900 items; AddFeedItem drops the oldest item of a
    /// kind once that kind passes this cap.
    /// </summary>
    private const int MaxFeedItemsPerKind = 300;
    /// <summary>
    /// Caps the log at 20000 entries per kind, so the export holds only the newest entries of each
    /// kind.
    /// </summary>
    private const int MaxSessionLogEntriesPerKind = 20000;

    private readonly ICaptureBackendFactory _backendFactory;
    private readonly ITrackerListProvider _trackerListProvider;
    private readonly ProcessListService _processListService = new();
    private readonly DispatcherTimer _elapsedTimer;

    private readonly List<SessionLogEntry> _sessionLog = [];
    /// <summary>
    /// Filled only from connection events, keyed by resolved host name or by remote address when
    /// unresolved. The flag stays true once any hit to that host was a tracker.
    /// </summary>
    private readonly Dictionary<string, (int Count, bool TrackerFlagged)> _hostCounts = new();

    private ICaptureSession? _activeSession;
    /// <summary>
    /// Drives the elapsed display, the export file name and the exported start time.
    /// </summary>
    private DateTime _recordingStartedAtUtc;
    private DateTime _stoppedAtUtc;
    /// <summary>
    /// Shared across sessions; StartWatchingAsync resets it when faulted or cancelled.
    /// </summary>
    private Task<TrackerListMatcher>? _trackerMatcherTask;

    /// <summary>
    /// Unfiltered snapshot from the last load; Processes holds the subset matching SearchText.
    /// </summary>
    private List<ProcessListItemViewModel> _allProcesses = [];

    public ObservableCollection<ProcessListItemViewModel> Processes { get; } = [];
    public ObservableCollection<CaptureFeedItemViewModel> FeedItems { get; } = [];
    public ObservableCollection<HostSummaryViewModel> HostSummary { get; } = [];

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isRecording;

    [ObservableProperty]
    private bool _isShowingSummary;

    [ObservableProperty]
    private string _targetName = string.Empty;

    [ObservableProperty]
    private string _elapsedDisplay = "00:00";

    [ObservableProperty]
    private bool _hasCapturedData;

    [ObservableProperty]
    private int _connectionCount;

    [ObservableProperty]
    private int _dnsCount;

    [ObservableProperty]
    private int _trackerHitCount;

    [ObservableProperty]
    private int _fileCount;

    [ObservableProperty]
    private CaptureFeedFilter _selectedFilter = CaptureFeedFilter.All;

    public ICollectionView FeedView { get; }

    /// <summary>
    /// Tracker hits are not added here because they are a subset of the other kinds.
    /// </summary>
    public int TotalCount => ConnectionCount + DnsCount + FileCount;

    public bool IsPickerVisible => !IsRecording && !IsShowingSummary;

    public MainViewModel(ICaptureBackendFactory backendFactory, ITrackerListProvider trackerListProvider)
    {
        _backendFactory = backendFactory;
        _trackerListProvider = trackerListProvider;

        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += (_, _) => UpdateElapsedDisplay();

        // The view shows FeedItems through FilterFeedItem; changing SelectedFilter refreshes it.
        FeedView = CollectionViewSource.GetDefaultView(FeedItems);
        FeedView.Filter = FilterFeedItem;

        // The task is discarded, so the constructor returns before the process list is filled.
        _ = LoadProcessesAsync();
    }

    [RelayCommand]
    private async Task RefreshProcessesAsync()
    {
        await LoadProcessesAsync();
    }

    [RelayCommand]
    private async Task SelectProcessAsync(ProcessListItemViewModel item)
    {
        await StartWatchingAsync(item.Name, new CaptureTarget.AttachToRunning(item.Pid));
    }

    [RelayCommand]
    private async Task BrowseForAppAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose an app to launch and monitor",
            Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*",
        };

        var result = dialog.ShowDialog();
        // ShowDialog returns a nullable bool; both null and false count as cancelled.
        if (!result.GetValueOrDefault())
        {
            return;
        }

        // For example, a chosen file C:\Apps\foo.exe is shown as "foo".
        var name = Path.GetFileNameWithoutExtension(dialog.FileName);
        await StartWatchingAsync(name, new CaptureTarget.LaunchFresh(dialog.FileName));
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        _elapsedTimer.Stop();
        // The stop time is taken before awaiting the session, so the exported end time is when
        // Stop was invoked.
        _stoppedAtUtc = DateTime.UtcNow;

        var session = _activeSession;
        if (session is not null)
        {
            // Handlers are detached before stopping, so events raised while the session shuts down
            // are not handled.
            session.ConnectionObserved -= OnConnectionObserved;
            session.DnsQueryObserved -= OnDnsQueryObserved;
            session.FileActivityObserved -= OnFileActivityObserved;

            await session.StopAsync();
            session.Dispose();
            _activeSession = null;
        }

        IsRecording = false;
        // Based on the log rather than the feed, because the log keeps far more entries.
        HasCapturedData = _sessionLog.Count > 0;
        // Counted from the capped log. It includes DNS entries flagged as trackers, while the host
        // table only covers connections.
        TrackerHitCount = _sessionLog.Count(e => e.TrackerFlag == TrackerFlag.Tracker);

        HostSummary.Clear();
        // OrderByDescending is stable, so hosts with equal counts keep the dictionary's
        // enumeration order.
        foreach (var (host, hits) in _hostCounts.OrderByDescending(kv => kv.Value.Count))
        {
            HostSummary.Add(new HostSummaryViewModel(host, hits.Count, hits.TrackerFlagged));
        }

        IsShowingSummary = true;
    }

    [RelayCommand]
    private void ExportLog()
    {
        TryExportSessionLog();
    }

    [RelayCommand]
    private async Task DismissSummaryAsync()
    {
        IsShowingSummary = false;
        // The list is reloaded because processes may have started or exited while recording.
        await LoadProcessesAsync();
    }

    private async Task StartWatchingAsync(string targetName, CaptureTarget target)
    {
        // The tracker list is fetched once per view model and the matcher is reused by every later
        // session; the matcher is built on the thread pool.
        // A failed or cancelled fetch is not kept, so the next start fetches again.
        if (_trackerMatcherTask is { IsFaulted: true } or { IsCanceled: true })
        {
            _trackerMatcherTask = null;
        }

        // Building the matcher runs on the thread pool through TaskScheduler.Default. If the fetch
        // failed, t.Result throws, the continuation faults, and the check above clears it on the
        // next start.
        _trackerMatcherTask ??= _trackerListProvider
            .GetTrackerHostNamesAsync()
            .ContinueWith(
                t => new TrackerListMatcher(t.Result),
                TaskScheduler.Default);

        // A failed fetch surfaces here, before any session is created or any state is reset.
        var trackerMatcher = await _trackerMatcherTask;

        var session = _backendFactory.CreateSession(trackerMatcher);

        session.ConnectionObserved += OnConnectionObserved;
        session.DnsQueryObserved += OnDnsQueryObserved;
        session.FileActivityObserved += OnFileActivityObserved;

        // Resets happen before StartAsync, so if starting throws, the previous session's data is
        // already gone.
        ConnectionCount = 0;
        DnsCount = 0;
        FileCount = 0;
        FeedItems.Clear();
        _sessionLog.Clear();
        _hostCounts.Clear();
        // When the value changes, the generated hook refreshes FeedView.
        SelectedFilter = CaptureFeedFilter.All;

        TargetName = targetName;

        try
        {
            await session.StartAsync(target);
        }
        catch
        {
            // A session that failed to start is never stored, so it is released here.
            session.ConnectionObserved -= OnConnectionObserved;
            session.DnsQueryObserved -= OnDnsQueryObserved;
            session.FileActivityObserved -= OnFileActivityObserved;
            session.Dispose();
            throw;
        }

        // Stored only after a successful start, so StopAsync only disposes sessions that started.
        _activeSession = session;

        _recordingStartedAtUtc = DateTime.UtcNow;
        // Updating at once replaces the previous session's value instead of waiting for the first
        // tick.
        UpdateElapsedDisplay();
        _elapsedTimer.Start();
        IsRecording = true;
    }

    private void UpdateElapsedDisplay()
    {
        // "mm" is the minutes component only, so 1 h 2 min 5 s displays as "02:05".
        ElapsedDisplay = (DateTime.UtcNow - _recordingStartedAtUtc).ToString(@"mm\:ss");
    }

    private void OnConnectionObserved(object? sender, ConnectionEvent e)
    {
        // Events may arrive off the UI thread, while the bound collections must change on it.
        // BeginInvoke queues the work and returns without waiting.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            ConnectionCount++;

            var detail = e.ResolvedHostName is null
                ? $"{e.RemoteAddress}:{e.RemotePort}"
                : $"{e.ResolvedHostName} ({e.RemoteAddress}:{e.RemotePort})";

            AddFeedItem(new CaptureFeedItemViewModel(
                e.Timestamp,
                CaptureFeedItemKind.Connection,
                e.ProcessId,
                e.ProcessName,
                detail,
                e.TrackerFlag));

            AddSessionLogEntry(new SessionLogEntry(
                e.Timestamp,
                nameof(CaptureFeedItemKind.Connection),
                e.ProcessId,
                e.ProcessName,
                detail,
                e.TrackerFlag));

            // Unresolved connections are tallied under their bare address, so one host may show up
            // under several keys.
            RecordHostHit(e.ResolvedHostName ?? e.RemoteAddress, e.TrackerFlag == TrackerFlag.Tracker);
        });
    }

    private void OnDnsQueryObserved(object? sender, DnsEvent e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            DnsCount++;

            var detail = e.Results.Count > 0
                ? $"{e.QueryName} → {string.Join(", ", e.Results)}"
                : e.QueryName;

            AddFeedItem(new CaptureFeedItemViewModel(
                e.Timestamp,
                CaptureFeedItemKind.Dns,
                e.ProcessId,
                e.ProcessName,
                detail,
                e.TrackerFlag));

            AddSessionLogEntry(new SessionLogEntry(
                e.Timestamp,
                nameof(CaptureFeedItemKind.Dns),
                e.ProcessId,
                e.ProcessName,
                detail,
                e.TrackerFlag));
        });
    }

    private void OnFileActivityObserved(object? sender, FileEvent e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            FileCount++;

            var detail = $"{e.Operation} {e.Path}";

            // File events always carry TrackerFlag.Clean and never enter the host tally.
            AddFeedItem(new CaptureFeedItemViewModel(
                e.Timestamp,
                CaptureFeedItemKind.File,
                e.ProcessId,
                e.ProcessName,
                detail,
                TrackerFlag.Clean));

            AddSessionLogEntry(new SessionLogEntry(
                e.Timestamp,
                nameof(CaptureFeedItemKind.File),
                e.ProcessId,
                e.ProcessName,
                detail,
                TrackerFlag.Clean));
        });
    }

    private void AddFeedItem(CaptureFeedItemViewModel item)
    {
        // Newest first, so index 0 is the latest event.
        FeedItems.Insert(0, item);

        var countForKind = 0;
        // Scanning from the newest end, the first same-kind item past the cap is the oldest of
        // that kind. Each insert adds only one item, so removing one restores the cap and the loop
        // can stop.
        for (var i = 0; i < FeedItems.Count; i++)
        {
            if (FeedItems[i].Kind != item.Kind)
            {
                continue;
            }

            if (++countForKind > MaxFeedItemsPerKind)
            {
                FeedItems.RemoveAt(i);
                return;
            }
        }
    }

    private void RecordHostHit(string host, bool isTracker)
    {
        // For example, a clean hit gives (1, false), a later tracker hit gives (2, true), and
        // further clean hits keep the flag true.
        _hostCounts[host] = _hostCounts.TryGetValue(host, out var existing)
            ? (existing.Count + 1, existing.TrackerFlagged || isTracker)
            : (1, isTracker);
    }

    private void AddSessionLogEntry(SessionLogEntry entry)
    {
        _sessionLog.Add(entry);

        var countForKind = 0;
        // Scans backward from the newest entry, so the entry removed past the cap is the oldest of
        // its kind; RemoveAt shifts the rest of the list.
        for (var i = _sessionLog.Count - 1; i >= 0; i--)
        {
            if (_sessionLog[i].Kind != entry.Kind)
            {
                continue;
            }

            if (++countForKind > MaxSessionLogEntriesPerKind)
            {
                _sessionLog.RemoveAt(i);
                return;
            }
        }
    }

    private bool FilterFeedItem(object? obj)
    {
        // Objects that are not feed items are hidden.
        if (obj is not CaptureFeedItemViewModel item)
        {
            return false;
        }

        return SelectedFilter switch
        {
            CaptureFeedFilter.All => true,
            CaptureFeedFilter.Connection => item.Kind == CaptureFeedItemKind.Connection,
            CaptureFeedFilter.Dns => item.Kind == CaptureFeedItemKind.Dns,
            CaptureFeedFilter.File => item.Kind == CaptureFeedItemKind.File,
            _ => true,
        };
    }

    private void TryExportSessionLog()
    {
        // With an empty log no dialog is shown.
        if (_sessionLog.Count == 0)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save captured log",
            FileName = $"Traced-{SanitizeFileName(TargetName)}-{_recordingStartedAtUtc:yyyyMMdd-HHmmss}.json",
            Filter = "JSON log (*.json)|*.json|All files (*.*)|*.*",
        };

        var result = dialog.ShowDialog();
        if (!result.GetValueOrDefault())
        {
            return;
        }

        // Both times are stored as UTC, so they are wrapped with a zero offset.
        var json = SessionLogExporter.ToJson(
            TargetName,
            new DateTimeOffset(_recordingStartedAtUtc, TimeSpan.Zero),
            new DateTimeOffset(_stoppedAtUtc, TimeSpan.Zero),
            _sessionLog);

        // Overwrites any existing file; I/O exceptions propagate out of the command.
        File.WriteAllText(dialog.FileName, json);
    }

    private static string SanitizeFileName(string name)
    {
        // Each invalid character becomes an underscore; on Windows, for example, "a:b" becomes
        // "a_b".
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return name;
    }

    private async Task LoadProcessesAsync()
    {
        // Enumeration runs on the thread pool, and the await resumes on the UI context before the
        // collections are touched.
        var processes = await Task.Run(_processListService.GetRunningWindowedProcesses);
        _allProcesses = new List<ProcessListItemViewModel>(processes.Count);
        _allProcesses.AddRange(processes);
        ApplyProcessFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyProcessFilter();

    private void ApplyProcessFilter()
    {
        Processes.Clear();
        foreach (var process in _allProcesses)
        {
            // A blank search shows every process; otherwise it matches a case-insensitive
            // substring of the name.
            if (string.IsNullOrWhiteSpace(SearchText) ||
                process.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase))
            {
                Processes.Add(process);
            }
        }
    }

    /// <summary>
    /// IsPickerVisible depends on both flags, so each flag's hook raises it.
    /// </summary>
    partial void OnIsRecordingChanged(bool value) => OnPropertyChanged(nameof(IsPickerVisible));

    partial void OnIsShowingSummaryChanged(bool value) => OnPropertyChanged(nameof(IsPickerVisible));

    /// <summary>
    /// Each count's hook re-raises TotalCount, which has no backing field.
    /// </summary>
    partial void OnConnectionCountChanged(int value) => OnPropertyChanged(nameof(TotalCount));
    partial void OnDnsCountChanged(int value) => OnPropertyChanged(nameof(TotalCount));
    partial void OnFileCountChanged(int value) => OnPropertyChanged(nameof(TotalCount));

    /// <summary>
    /// Refresh re-runs FilterFeedItem over all feed items.
    /// </summary>
    partial void OnSelectedFilterChanged(CaptureFeedFilter value) => FeedView.Refresh();
}
