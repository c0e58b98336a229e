namespace Traced.Core.Models;

/// <summary>A single started process together with its parent process.</summary>
public sealed record ProcessNode(
    int ProcessId,
    int ParentProcessId,
    string ImageName,
    string CommandLine,
    DateTimeOffset StartTime
);
