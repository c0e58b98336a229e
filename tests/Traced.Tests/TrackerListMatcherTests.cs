/*
 * Checks tracker host matching. A name matches an entry or any parent domain of it, regardless of
 * case or a trailing dot. A lone top-level domain entry never matches, and a blank name is Unknown
 * rather than Clean.
 */
using Traced.Core;
using Traced.Core.Models;

namespace Traced.Tests;

public class TrackerListMatcherTests
{
    /// <summary>
    /// "com" is listed to show that a single-label entry never flags a name such as news.com.
    /// </summary>
    private readonly TrackerListMatcher _matcher = new(new HashSet<string> { "tracker.example", "com" });

    [Fact]
    public void Classify_MatchesTheNameOrAParentDomain_WhateverTheCaseOrTrailingDot()
    {
        Assert.Equal(TrackerFlag.Tracker, _matcher.Classify("tracker.example"));
        Assert.Equal(TrackerFlag.Tracker, _matcher.Classify("a.b.tracker.example"));
        Assert.Equal(TrackerFlag.Tracker, _matcher.Classify("Ads.TRACKER.Example."));
    }

    [Fact]
    public void Classify_NeverMatchesALoneTld_AndTellsBlankFromClean()
    {
        Assert.Equal(TrackerFlag.Clean, _matcher.Classify("news.com"));
        // Shares the listed name only as a prefix, not as a parent domain, so it stays Clean.
        Assert.Equal(TrackerFlag.Clean, _matcher.Classify("tracker.example.org"));
        Assert.Equal(TrackerFlag.Unknown, _matcher.Classify(" "));
    }
}
