using Traced.Core.Models;

namespace Traced.Core;

/// <summary>
/// Classifies a destination host name against the tracker/analytics blocklist <see
/// href="https://github.com/StevenBlack/hosts">StevenBlack/hosts</see>, checking the full
/// name and each progressively shorter parent domain (of at least two labels) in turn.
/// </summary>
public sealed class TrackerListMatcher
{
    private readonly IReadOnlySet<string> _trackerHostNames;

    public TrackerListMatcher(IReadOnlySet<string> trackerHostNames)
    {
        _trackerHostNames = trackerHostNames;
    }

    public TrackerFlag Classify(string hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            return TrackerFlag.Unknown;
        }

        // The trailing dot of a fully qualified name is removed, so "ads.example.com." matches
        // like "ads.example.com".
        var segments = hostName.Trim().TrimEnd('.').ToLowerInvariant().Split('.');
        // The loop stops before the last label, so a lone TLD is never looked up;
        // "a.b.example.com" checks "a.b.example.com", "b.example.com" and "example.com".
        for (var i = 0; i < segments.Length - 1; i++)
        {
            var candidate = string.Join('.', segments[i..]);
            // Candidates are lowercased, so a set built with a case-sensitive comparer still
            // matches lowercase entries.
            if (_trackerHostNames.Contains(candidate))
            {
                return TrackerFlag.Tracker;
            }
        }

        return TrackerFlag.Clean;
    }
}
