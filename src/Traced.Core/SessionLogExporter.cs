/*
 * Serializes a finished session's target name, start and stop times and log entries into one
 * indented JSON document, adding a count taken from the entry list.
 */
using System.Text.Json;
using Traced.Core.Models;

namespace Traced.Core;

/// <summary>
/// Serializes a finished Trace session to indented JSON for export.
/// </summary>
public static class SessionLogExporter
{
    /// <summary>
    /// Built once and reused by every call.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// JSON keys are the anonymous object's member names as written, so renaming a parameter
    /// renames its key; entries must not be null, since its Count is read.
    /// </summary>
    public static string ToJson(
        string targetName,
        DateTimeOffset startedAtUtc,
        DateTimeOffset stoppedAtUtc,
        IReadOnlyList<SessionLogEntry> entries) =>
        JsonSerializer.Serialize(new
        {
            targetName,
            startedAtUtc,
            stoppedAtUtc,
            entryCount = entries.Count,
            entries,
        }, Options);
}
