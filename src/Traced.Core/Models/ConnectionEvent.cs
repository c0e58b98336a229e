namespace Traced.Core.Models;

/// <summary>A single TCP connection opened or accepted by a process.</summary>
public sealed record ConnectionEvent(
    DateTimeOffset Timestamp,
    int ProcessId,
    string ProcessName,
    ConnectionDirection Direction,
    string RemoteAddress,
    int RemotePort,
    string? ResolvedHostName,
    TrackerFlag TrackerFlag = TrackerFlag.Unknown
);
