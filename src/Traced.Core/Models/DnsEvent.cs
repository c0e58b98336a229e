namespace Traced.Core.Models;

/// <summary>A single completed DNS query of a process, with the addresses it returned.</summary>
public sealed record DnsEvent(
    DateTimeOffset Timestamp,
    int ProcessId,
    string ProcessName,
    string QueryName,
    IReadOnlyList<string> Results,
    TrackerFlag TrackerFlag = TrackerFlag.Unknown
);
