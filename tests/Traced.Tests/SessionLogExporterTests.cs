/*
 * Checks that the JSON export writes its top-level properties in a fixed order and that entryCount
 * matches the entries array. The same entry is passed twice, so the duplicate counts as two.
 */
using System.Text.Json;
using Traced.Core;
using Traced.Core.Models;

namespace Traced.Tests;

public class SessionLogExporterTests
{
    [Fact]
    public void ToJson_WritesTheTopLevelPropertiesAndEntryCount()
    {
        var entry = new SessionLogEntry(DateTimeOffset.UnixEpoch, "Dns", 42, "app", "ads.example");

        using var json = JsonDocument.Parse(
            SessionLogExporter.ToJson("app", DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddMinutes(1), [entry, entry]));

        Assert.Equal(
            ["targetName", "startedAtUtc", "stoppedAtUtc", "entryCount", "entries"],
            json.RootElement.EnumerateObject().Select(property => property.Name));
        Assert.Equal(2, json.RootElement.GetProperty("entryCount").GetInt32());
        Assert.Equal(2, json.RootElement.GetProperty("entries").GetArrayLength());
    }
}
