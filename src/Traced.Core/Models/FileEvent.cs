namespace Traced.Core.Models;

/// <summary>A single file-system event performed by a process.</summary>
public sealed record FileEvent(
    DateTimeOffset Timestamp,
    int ProcessId,
    string ProcessName,
    FileOperation Operation,
    string Path,
    string? NewPath = null
);
