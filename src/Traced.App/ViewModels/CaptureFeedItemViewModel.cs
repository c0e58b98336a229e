/*
 * Holds one immutable feed row: the constructor stores the event fields and formats the timestamp
 * once, and computed properties map the kind to a short label and a colour brush. All rows share
 * the static brushes, so no brush is created per item.
 */
using System.Windows.Media;

using Traced.Core.Models;


namespace Traced.App.ViewModels;


/// <summary>
/// A single row in the capture feed list. Pre-computes user-facing display strings off the UI thread.
/// </summary>
public sealed class CaptureFeedItemViewModel
{
    public CaptureFeedItemViewModel(DateTimeOffset timestamp, CaptureFeedItemKind kind, int processId, string processLabel, string detail, TrackerFlag trackerFlag = TrackerFlag.Unknown)
    {
        Kind = kind;
        ProcessId = processId;
        ProcessLabel = processLabel;
        Detail = detail;
        // Converts to the machine's local zone before formatting as 24-hour time, so 14:05:09 UTC
        // on a UTC+2 machine shows as 16:05:09.
        TimeDisplay = timestamp.ToLocalTime().ToString("HH:mm:ss");
        TrackerFlag = trackerFlag;
    }


    public CaptureFeedItemKind Kind { get; }


    public int ProcessId { get; }


    public string ProcessLabel { get; }


    /// <summary>
    /// Puts the id in parentheses after the label, e.g. label "svc" and id 812 give "svc (812)".
    /// </summary>
    public string ProcessDisplay => $"{ProcessLabel} ({ProcessId})";


    public string Detail { get; }


    public string TimeDisplay { get; }


    public TrackerFlag TrackerFlag { get; }


    /// <summary>
    /// Only the Tracker flag counts, so the default Unknown yields false.
    /// </summary>
    public bool IsTracker => TrackerFlag == TrackerFlag.Tracker;


    public Brush TrackerDot => TrackerDotBrush;


    public string KindLabel => Kind switch
    {
        CaptureFeedItemKind.Connection => "NET",
        CaptureFeedItemKind.Dns => "DNS",
        CaptureFeedItemKind.File => "FILE",
        _ => "?"
    };


    public Brush KindBrush => Kind switch
    {
        CaptureFeedItemKind.Connection => ConnectionBrush,
        CaptureFeedItemKind.Dns => DnsBrush,
        CaptureFeedItemKind.File => FileBrush,
        _ => Brushes.Gray
    };


    private static readonly Brush ConnectionBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
    private static readonly Brush DnsBrush = new SolidColorBrush(Color.FromRgb(168, 85, 247));
    private static readonly Brush FileBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
    private static readonly Brush TrackerDotBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
}
