namespace Traced.App.ViewModels;


/// <summary>
/// A single row in the bottom hosts summary bar.
/// </summary>
public sealed class HostSummaryViewModel
{
    /// <summary>
    /// Count is the number of feed entries for this host; IsTracker drives the marker in the
    /// summary bar.
    /// </summary>
    public HostSummaryViewModel(string host, int count, bool isTracker)
    {
        Host = host;
        Count = count;
        IsTracker = isTracker;
    }


    public string Host { get; }


    public int Count { get; }


    public bool IsTracker { get; }
}
