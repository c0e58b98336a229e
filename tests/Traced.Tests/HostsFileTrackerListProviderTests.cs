/*
 * Tests how the hosts-file tracker provider picks its source. A cache younger than the freshness
 * limit is used with no request. An older cache triggers a download, which is stored verbatim and
 * parsed. A failed download falls back to the stale cache, or to a bundled list when no cache
 * exists. Each test gets its own temporary folder and a fake HTTP handler.
 */
using System.Net;
using Traced.Core;

namespace Traced.Tests;

public sealed class HostsFileTrackerListProviderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("traced-tests-");
    private readonly string _cachePath;
    private readonly FakeHandler _network = new();

    public HostsFileTrackerListProviderTests()
    {
        // The cache lives in a subfolder that does not exist until WriteCache creates it, so the
        // no-cache test sees no file at all.
        _cachePath = Path.Combine(_folder.FullName, "cache", "tracker-hosts-cache.txt");
    }

    public void Dispose() => _folder.Delete(recursive: true);

    /// <summary>
    /// A new provider per call, whose HttpClient sends every request to the fake handler.
    /// </summary>
    private Task<IReadOnlySet<string>> LoadAsync() =>
        new HostsFileTrackerListProvider(new HttpClient(_network), _cachePath).GetTrackerHostNamesAsync();

    private void WriteCache(string content, TimeSpan age)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
        File.WriteAllText(_cachePath, content);
        // The write time is backdated to give the cache its age: 1 hour counts as fresh, 25 hours
        // as stale.
        File.SetLastWriteTimeUtc(_cachePath, DateTime.UtcNow - age);
    }

    [Fact]
    public async Task FreshCache_IsUsedWithoutAskingTheNetwork()
    {
        WriteCache("0.0.0.0 cached.example", TimeSpan.FromHours(1));
        _network.Body = "0.0.0.0 downloaded.example";

        Assert.Equal(["cached.example"], await LoadAsync());
        Assert.Equal(0, _network.Calls);
    }

    [Fact]
    public async Task Download_IsWrittenToTheCacheAndParsed()
    {
        WriteCache("0.0.0.0 stale.example", TimeSpan.FromHours(25));
        _network.Body = "# comment\r\n127.0.0.1 localhost\r\n0.0.0.0 localhost.localdomain\r\n"
            + "0.0.0.0 lonetld\r\n127.0.0.1 loopback.example\r\n0.0.0.0\tads.example\r\n  0.0.0.0   Stats.Example  # note\n";

        var hosts = await LoadAsync();

        // Only two names survive, the second lowercased, which shows the parsing rules.
        Assert.True(hosts.SetEquals(["ads.example", "stats.example"]), string.Join(", ", hosts));
        Assert.Equal(_network.Body, File.ReadAllText(_cachePath));
    }

    [Fact]
    public async Task FailedDownload_FallsBackToTheStaleCache()
    {
        // Body stays null, so the handler answers 500 and the stale cache is the fallback.
        WriteCache("0.0.0.0 stale.example", TimeSpan.FromHours(25));

        Assert.Equal(["stale.example"], await LoadAsync());
        Assert.Equal(1, _network.Calls);
    }

    [Fact]
    public async Task FailedDownload_WithNoCache_FallsBackToTheBundledCopy()
    {
        var hosts = await LoadAsync();

        Assert.Contains("doubleclick.net", hosts);
        Assert.Contains("google-analytics.com", hosts);
    }

    /// <summary>Answers every request with Body, or with a server error while Body is null.</summary>
    private sealed class FakeHandler : HttpMessageHandler
    {
        public string? Body { get; set; }

        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counts every request, so tests can tell whether the network was asked.
            Calls++;
            return Task.FromResult(Body is null
                ? new HttpResponseMessage(HttpStatusCode.InternalServerError)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Body) });
        }
    }
}
