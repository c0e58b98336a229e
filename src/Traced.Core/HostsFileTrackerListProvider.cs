using System.Net;
using Traced.Core.Interfaces;

namespace Traced.Core;

/// <summary>
/// <see cref="ITrackerListProvider"/> implementation that downloads the StevenBlack/hosts blocklist
/// (https://github.com/StevenBlack/hosts), falling back to a previously cached copy and then a
/// bundled copy of the same file when the network or disk are unavailable.
/// </summary>
public sealed class HostsFileTrackerListProvider : ITrackerListProvider
{
    // StevenBlack/hosts master URL, refreshed at most once per cache lifetime.
    private static readonly Uri RemoteUri = new("https://raw.githubusercontent.com/StevenBlack/hosts/master/hosts");

    // Bundled fallback: the same hosts file shipped as an embedded resource so the tool is
    // functional on the very first run, before any cache has ever been written.
    private const string EmbeddedResourceName = "Traced.Core.Resources.tracker-hosts.txt";

    /// <summary>
    /// A cache file older than this is skipped on the fresh pass but still used when the download
    /// fails.
    /// </summary>
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(24);

    // StevenBlack/hosts ships entries for placeholder hostnames ("localhost",
    // "localhost.localdomain", "local", ...) and IPv6 loopback entries. These are not trackers,
    // so they are excluded from the parsed set.
    private static readonly HashSet<string> NonTrackerHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "localhost",
        "localhost.localdomain",
        "local",
        "broadcasthost",
        "ip6-localhost",
        "ip6-loopback",
        "ip6-localnet",
        "ip6-mcastprefix",
        "ip6-allnodes",
        "ip6-allrouters",
    };

    private readonly HttpClient _httpClient;
    private readonly string _cacheFilePath;

    /// <param name="httpClient">
    /// Defaults to a new <see cref="HttpClient"/> with a short timeout. Inject a configured
    /// instance (or a mocked one in tests) to override.
    /// </param>
    /// <param name="cacheFilePath">
    /// Defaults to <c>%LocalAppData%\Traced\tracker-hosts-cache.txt</c>. Injectable so tests can
    /// stay off the user's real cache directory.
    /// </param>
    public HostsFileTrackerListProvider(HttpClient? httpClient = null, string? cacheFilePath = null)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        _cacheFilePath = cacheFilePath
            ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Traced",
                "tracker-hosts-cache.txt");
    }

    public async Task<IReadOnlySet<string>> GetTrackerHostNamesAsync(CancellationToken cancellationToken = default)
    {
        // Order matters: fresh cache, then network, then stale cache, then the bundled copy, so a
        // result is returned offline and only the embedded-resource read can throw.
        if (TryReadCache(requireFresh: true, out var freshContent))
        {
            return ParseHostsFile(freshContent);
        }

        var fetched = await TryFetchRemoteAsync(cancellationToken).ConfigureAwait(false);
        if (fetched is not null)
        {
            // The cache is written before parsing so the raw file, not the parsed set, is what
            // later sessions reread.
            TryWriteCache(fetched);
            return ParseHostsFile(fetched);
        }

        if (TryReadCache(requireFresh: false, out var staleContent))
        {
            return ParseHostsFile(staleContent);
        }

        return ParseHostsFile(ReadEmbeddedFallback());
    }

    private bool TryReadCache(bool requireFresh, out string content)
    {
        content = string.Empty;
        try
        {
            var fileInfo = new FileInfo(_cacheFilePath);
            if (!fileInfo.Exists)
            {
                return false;
            }

            // Age is taken from the file's last write time; a file written 25 hours ago fails this
            // check but still passes on the stale pass.
            if (requireFresh && DateTime.UtcNow - fileInfo.LastWriteTimeUtc > CacheLifetime)
            {
                return false;
            }

            // A cache file that exists but is empty is still returned as content and parses to an
            // empty set.
            content = File.ReadAllText(_cacheFilePath);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private async Task<string?> TryFetchRemoteAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A cancelled token also surfaces as TaskCanceledException, so caller cancellation
            // falls back to the stale cache instead of propagating.
            return await _httpClient.GetStringAsync(RemoteUri, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or WebException)
        {
            return null;
        }
    }

    private void TryWriteCache(string content)
    {
        try
        {
            var directory = Path.GetDirectoryName(_cacheFilePath);
            // A bare file name has no directory part, so no directory is created for it.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(_cacheFilePath, content);
        }
        catch (IOException)
        {
            // Cache write failure is non-fatal: the fetched content was returned to the caller
            // regardless and the next session will retry.
        }
        catch (UnauthorizedAccessException)
        {
            // Likewise non-fatal — see IOException above.
        }
    }

    private static string ReadEmbeddedFallback()
    {
        using var stream = typeof(HostsFileTrackerListProvider).Assembly
            .GetManifestResourceStream(EmbeddedResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{EmbeddedResourceName}' not found.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static HashSet<string> ParseHostsFile(string content)
    {
        var trackerHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, which the Trim below
        // removes.
        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            // A null separator array splits on any whitespace, so tabs and repeated spaces between
            // address and name both work.
            var tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2 || tokens[0] != "0.0.0.0")
            {
                continue;
            }

            var hostName = tokens[1];

            // A bare-TLD entry (no "." in the name) can never match: TrackerListMatcher.Classify
            // only looks up candidates made of at least two labels, so normalize them out at ingest.
            if (!hostName.Contains('.'))
            {
                continue;
            }

            if (NonTrackerHosts.Contains(hostName))
            {
                continue;
            }

            trackerHosts.Add(hostName);
        }

        return trackerHosts;
    }
}
