/*
 * Drives the Windows capture session's internal handlers directly, with no ETW, after seeding root
 * 100 as StartAsync would. Events are collected into lists, one per session event. The tests cover
 * following children, naming connections from DNS answers, tracker flags with and without a
 * matcher, dropping stopped or unwatched processes, parsing query results and filtering file
 * creates.
 */
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Traced.Capture.Windows;
using Traced.Core;
using Traced.Core.Models;

namespace Traced.Tests;

public class WindowsCaptureSessionTests
{
    private static readonly DateTimeOffset At = new(2026, 8, 1, 12, 0, 0, TimeSpan.Zero);

    private readonly List<ConnectionEvent> _connections = [];
    private readonly List<DnsEvent> _dnsQueries = [];
    private readonly List<FileEvent> _files = [];
    private readonly List<ProcessNode> _children = [];

    /// <summary>A session from the factory, listened to as MainViewModel does, its root seeded as StartAsync does.</summary>
    private WindowsCaptureSession Start(TrackerListMatcher? matcher)
    {
        // The cast reaches the internal seeding and On* handlers that the ETW callbacks would
        // call.
        var session = (WindowsCaptureSession)new WindowsCaptureBackendFactory().CreateSession(matcher);
        session.ConnectionObserved += (_, e) => _connections.Add(e);
        session.DnsQueryObserved += (_, e) => _dnsQueries.Add(e);
        session.FileActivityObserved += (_, e) => _files.Add(e);
        session.ChildProcessDiscovered += (_, e) => _children.Add(e);
        session.SeedRoot(new ProcessNode(100, 0, "app", string.Empty, At));
        return session;
    }

    [Fact]
    public void Capture_FollowsTheRootsChildren_AndNamesAndFlagsTheirConnections()
    {
        var session = Start(new TrackerListMatcher(new HashSet<string> { "tracker.example" }));

        session.OnProcessStart(200, 100, "helper", "helper --child", At);
        // The mapped IPv6 form is stored as the dotted address, so the connection below finds the
        // name.
        session.OnDnsQueryCompleted(At, 200, "ads.tracker.example", "::ffff:203.0.113.7;");
        // Named by the DNS answer and flagged through its parent domain tracker.example.
        session.OnConnection(At, 200, ConnectionDirection.Outbound, "203.0.113.7", 443);
        session.OnFileActivity(At, 100, FileOperation.Write, @"C:\app\log.txt");
        // Process 999 is not in the tree, so neither this connection nor the file write below is
        // reported.
        session.OnConnection(At, 999, ConnectionDirection.Outbound, "203.0.113.7", 443);
        session.OnFileActivity(At, 999, FileOperation.Write, @"C:\other.txt");

        Assert.Equal(new ProcessNode(200, 100, "helper", "helper --child", At), Assert.Single(_children));
        var dns = Assert.Single(_dnsQueries);
        Assert.Equal(("helper", "ads.tracker.example", TrackerFlag.Tracker), (dns.ProcessName, dns.QueryName, dns.TrackerFlag));
        Assert.Equal(
            new ConnectionEvent(At, 200, "helper", ConnectionDirection.Outbound, "203.0.113.7", 443, "ads.tracker.example", TrackerFlag.Tracker),
            Assert.Single(_connections));
        Assert.Equal(new FileEvent(At, 100, "app", FileOperation.Write, @"C:\app\log.txt"), Assert.Single(_files));
    }

    [Fact]
    public void WithoutAMatcher_EveryFlagStaysUnknown()
    {
        var session = Start(matcher: null);

        // The name resolves, but with no matcher every flag stays Unknown.
        session.OnDnsQueryCompleted(At, 100, "ads.tracker.example", "192.0.2.1");
        session.OnConnection(At, 100, ConnectionDirection.Inbound, "192.0.2.1", 50000);

        Assert.Equal(TrackerFlag.Unknown, Assert.Single(_dnsQueries).TrackerFlag);
        var connection = Assert.Single(_connections);
        Assert.Equal(("ads.tracker.example", TrackerFlag.Unknown), (connection.ResolvedHostName, connection.TrackerFlag));
    }

    [Fact]
    public void AnAddressWithNoDnsAnswer_HasNoHostNameAndAnUnknownFlag()
    {
        var session = Start(new TrackerListMatcher(new HashSet<string> { "tracker.example" }));

        // No DNS answer covers this address, so the host name is null and the matcher is never
        // asked.
        session.OnConnection(At, 100, ConnectionDirection.Outbound, "192.0.2.1", 443);

        var connection = Assert.Single(_connections);
        Assert.Equal((null, TrackerFlag.Unknown), (connection.ResolvedHostName, connection.TrackerFlag));
    }

    [Fact]
    public void AStoppedProcess_IsNoLongerWatched()
    {
        var session = Start(matcher: null);
        session.OnProcessStart(200, 100, "helper", string.Empty, At);

        // After 200 stops, both its connection and its child 300 are ignored. The single
        // discovered child is the one started before the stop.
        session.OnProcessStop(200);
        session.OnConnection(At, 200, ConnectionDirection.Outbound, "192.0.2.1", 443);
        session.OnProcessStart(300, 200, "grandchild", string.Empty, At);

        Assert.Empty(_connections);
        Assert.Single(_children);
    }

    [Fact]
    public void QueryResults_KeepOnlyTheAddresses_WithMappedIpv4InDottedForm()
    {
        var session = Start(matcher: null);

        // The "type: 5" record is dropped, the mapped address becomes dotted, spaces are trimmed
        // and empty entries are removed, leaving three addresses.
        session.OnDnsQueryCompleted(At, 100, "cdn.example", "type: 5 edge.cdn.example;::ffff:198.51.100.2; 2001:db8::1 ;192.0.2.1;;");
        session.OnConnection(At, 100, ConnectionDirection.Outbound, "198.51.100.2", 443);

        Assert.Equal(["198.51.100.2", "2001:db8::1", "192.0.2.1"], Assert.Single(_dnsQueries).Results);
        Assert.Equal("cdn.example", Assert.Single(_connections).ResolvedHostName);
    }

    [Fact]
    public void FileCreate_CountsOnlyWhenTheDispositionMakesANewFile()
    {
        var session = Start(matcher: null);

        // Opening an existing file is not counted; only the CREATE_NEW call yields a Create event.
        session.OnFileCreate(At, 100, @"C:\app\settings.json", CreateDisposition.OPEN_EXISTING);
        session.OnFileCreate(At, 100, @"C:\app\new.json", CreateDisposition.CREATE_NEW);

        Assert.Equal((FileOperation.Create, @"C:\app\new.json"), (Assert.Single(_files).Operation, Assert.Single(_files).Path));
    }
}
