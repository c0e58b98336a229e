namespace Traced.Core.Models;

/// <summary>A single entry of the session log.</summary>
public sealed record SessionLogEntry(
    DateTimeOffset Timestamp,
    string Kind,
    int ProcessId,
    string ProcessName,
    string Detail,
    TrackerFlag TrackerFlag = TrackerFlag.Unknown
);
