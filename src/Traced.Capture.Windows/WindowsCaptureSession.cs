/*
 * Watches one process and the children it starts through a real-time ETW session, and turns kernel
 * process, TCP/IP and file events, plus DNS client query completions, into the session's events.
 * StartAsync enables the providers, seeds the process tree with the target, routes each ETW
 * callback to an internal On* handler and runs the blocking Process loop on a long-running task.
 * StopAsync stops the session so that loop ends. The handlers share the process tree, which
 * decides which process IDs are reported, and an address-to-name map that DNS answers fill and
 * connections read.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using Traced.Core;
using Traced.Core.Interfaces;
using Traced.Core.Models;

namespace Traced.Capture.Windows;

/// <summary>
/// <see cref="ICaptureSession"/> on a real-time ETW session with the kernel process, TCP/IP and
/// file events and the DNS client's events, raised only for the watched process tree. Kernel ETW
/// needs administrator rights.
/// </summary>
internal sealed class WindowsCaptureSession : ICaptureSession
{
    /// <summary>
    /// The same name enables the provider and picks its events out of the dynamic stream.
    /// </summary>
    private const string DnsClientProviderName = "Microsoft-Windows-DNS-Client";

    // "DNS query completed": its payload carries QueryName and the ';'-separated QueryResults.
    private const int DnsQueryCompletedEventId = 3008;

    /// <summary>
    /// Null means no tracker list, so every flag comes out Unknown.
    /// </summary>
    private readonly TrackerListMatcher? _trackerMatcher;
    /// <summary>
    /// Holds the root and every descendant found so far; events from process IDs not in it are
    /// dropped.
    /// </summary>
    private readonly ProcessTree _processTree = new();

    // Address → the query name that answered with it, so later connections to it can be named.
    private readonly Dictionary<string, string> _hostNamesByAddress = new();

    /// <summary>
    /// Null until StartAsync runs; StopAsync and Dispose both tolerate null. The GUID in its name
    /// gives each session its own name.
    /// </summary>
    private TraceEventSession? _etwSession;
    /// <summary>
    /// Runs source.Process; StopAsync awaits it.
    /// </summary>
    private Task? _processingTask;

    public WindowsCaptureSession(TrackerListMatcher? trackerMatcher)
    {
        _trackerMatcher = trackerMatcher;
    }

    public event EventHandler<ConnectionEvent>? ConnectionObserved;
    public event EventHandler<DnsEvent>? DnsQueryObserved;
    public event EventHandler<FileEvent>? FileActivityObserved;
    public event EventHandler<ProcessNode>? ChildProcessDiscovered;

    public Task StartAsync(CaptureTarget target, CancellationToken cancellationToken = default)
    {
        // The ETW session logs from here on, and its events wait in its buffers until Process
        // runs, so the children of a launched process are not missed while the root is seeded.
        _etwSession = new TraceEventSession($"Traced-{Guid.NewGuid():N}");
        // Process events feed the tree, and the TCP/IP and file keywords supply the connection and
        // file events subscribed below.
        _etwSession.EnableKernelProvider(
            KernelTraceEventParser.Keywords.Process
            | KernelTraceEventParser.Keywords.NetworkTCPIP
            | KernelTraceEventParser.Keywords.FileIO
            | KernelTraceEventParser.Keywords.FileIOInit);
        // This provider's events come through the dynamic parser rather than the kernel one.
        _etwSession.EnableProvider(DnsClientProviderName);

        // The Process object is needed only to read the root's ID, name and start time, and is
        // disposed when StartAsync returns. A target of any other subtype throws.
        using var root = target switch
        {
            CaptureTarget.AttachToRunning attach => Process.GetProcessById(attach.ProcessId),
            CaptureTarget.LaunchFresh launch => Process.Start(launch.ExecutablePath)!,
            _ => throw new ArgumentOutOfRangeException(nameof(target)),
        };
        // The root gets parent 0 and an empty command line, since neither is read here.
        SeedRoot(new ProcessNode(root.Id, 0, root.ProcessName, string.Empty, root.StartTime));

        var source = _etwSession.Source;
        // The image path is cut to the bare file name, so "C:\x\helper.exe" becomes "helper".
        source.Kernel.ProcessStart += data => OnProcessStart(data.ProcessID, data.ParentID, Path.GetFileNameWithoutExtension(data.ImageFileName), data.CommandLine, data.TimeStamp);
        source.Kernel.ProcessStop += data => OnProcessStop(data.ProcessID);
        // IPv4 and IPv6 connects map to Outbound and accepts to Inbound. The address's string form
        // is the key looked up in the DNS map, so it must match the form ParseQueryResults stores.
        source.Kernel.TcpIpConnect += data => OnConnection(data.TimeStamp, data.ProcessID, ConnectionDirection.Outbound, data.daddr.ToString(), data.dport);
        source.Kernel.TcpIpConnectIPV6 += data => OnConnection(data.TimeStamp, data.ProcessID, ConnectionDirection.Outbound, data.daddr.ToString(), data.dport);
        source.Kernel.TcpIpAccept += data => OnConnection(data.TimeStamp, data.ProcessID, ConnectionDirection.Inbound, data.daddr.ToString(), data.dport);
        source.Kernel.TcpIpAcceptIPV6 += data => OnConnection(data.TimeStamp, data.ProcessID, ConnectionDirection.Inbound, data.daddr.ToString(), data.dport);
        // Creates go through OnFileCreate so that opens of existing files are filtered out;
        // writes, deletes and renames are reported directly.
        source.Kernel.FileIOCreate += data => OnFileCreate(data.TimeStamp, data.ProcessID, data.FileName, data.CreateDisposition);
        source.Kernel.FileIOWrite += data => OnFileActivity(data.TimeStamp, data.ProcessID, FileOperation.Write, data.FileName);
        source.Kernel.FileIODelete += data => OnFileActivity(data.TimeStamp, data.ProcessID, FileOperation.Delete, data.FileName);
        source.Kernel.FileIORename += data => OnFileActivity(data.TimeStamp, data.ProcessID, FileOperation.Rename, data.FileName);
        source.Dynamic.All += data =>
        {
            // The dynamic handler sees every non-kernel event, and only the DNS client's
            // query-completed event passes. Its fields are read by payload name.
            if (data.ProviderName == DnsClientProviderName && (int)data.ID == DnsQueryCompletedEventId)
            {
                OnDnsQueryCompleted(data.TimeStamp, data.ProcessID, (string)data.PayloadByName("QueryName"), (string)data.PayloadByName("QueryResults"));
            }
        };

        // Process blocks until the session stops, so it gets a dedicated long-running thread, and
        // StartAsync returns at once.
        _processingTask = Task.Factory.StartNew(() => source.Process(), TaskCreationOptions.LongRunning);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Stopping the ETW session makes Process return, which ends the processing task.
        _etwSession?.Stop();
        if (_processingTask is not null)
        {
            // Cancelling the token ends only this wait, not the processing task.
            await _processingTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public void Dispose() => _etwSession?.Dispose();

    /// <summary>
    /// Internal so that a root can be seeded without starting ETW, as the tests do.
    /// </summary>
    internal void SeedRoot(ProcessNode root) => _processTree.Add(root);

    internal void OnProcessStart(int processId, int parentProcessId, string imageName, string commandLine, DateTimeOffset timestamp)
    {
        // Only children of a watched process are followed. Each child added becomes watched, so
        // grandchildren are followed too, and unrelated processes are ignored.
        if (!_processTree.ParentIsWatched(parentProcessId))
        {
            return;
        }

        var child = new ProcessNode(processId, parentProcessId, imageName, commandLine, timestamp);
        _processTree.Add(child);
        ChildProcessDiscovered?.Invoke(this, child);
    }

    /// <summary>
    /// Once a process is removed, its events and any children it starts later are ignored.
    /// </summary>
    internal void OnProcessStop(int processId) => _processTree.Remove(processId);

    internal void OnDnsQueryCompleted(DateTimeOffset timestamp, int processId, string queryName, string queryResults)
    {
        // Answers for unwatched processes are dropped before they can name anything in the address
        // map.
        if (!_processTree.TryGetNode(processId, out var node))
        {
            return;
        }

        var addresses = ParseQueryResults(queryResults);
        foreach (var address in addresses)
        {
            _hostNamesByAddress[address] = queryName;
        }

        DnsQueryObserved?.Invoke(this, new DnsEvent(timestamp, processId, node.ImageName, queryName, addresses, Classify(queryName)));
    }

    internal void OnConnection(DateTimeOffset timestamp, int processId, ConnectionDirection direction, string remoteAddress, int remotePort)
    {
        if (!_processTree.TryGetNode(processId, out var node))
        {
            return;
        }

        // A connection to an address that no watched query has answered gets a null host name.
        var hostName = _hostNamesByAddress.GetValueOrDefault(remoteAddress);
        // With no name there is nothing to match, so the flag is Unknown without asking the
        // matcher.
        var trackerFlag = hostName is null ? TrackerFlag.Unknown : Classify(hostName);
        ConnectionObserved?.Invoke(this, new ConnectionEvent(timestamp, processId, node.ImageName, direction, remoteAddress, remotePort, hostName, trackerFlag));
    }

    internal void OnFileCreate(DateTimeOffset timestamp, int processId, string path, CreateDisposition disposition)
    {
        // Opens of an existing file are not file activity; only dispositions that make a new file are.
        if (disposition is CreateDisposition.CREATE_NEW or CreateDisposition.CREATE_ALWAYS or CreateDisposition.SUPERSEDE)
        {
            OnFileActivity(timestamp, processId, FileOperation.Create, path);
        }
    }

    internal void OnFileActivity(DateTimeOffset timestamp, int processId, FileOperation operation, string path)
    {
        // Activity from process IDs outside the tree is dropped silently.
        if (_processTree.TryGetNode(processId, out var node))
        {
            FileActivityObserved?.Invoke(this, new FileEvent(timestamp, processId, node.ImageName, operation, path));
        }
    }

    /// <summary>
    /// Unknown when there is no matcher; otherwise the matcher's verdict.
    /// </summary>
    private TrackerFlag Classify(string hostName) => _trackerMatcher?.Classify(hostName) ?? TrackerFlag.Unknown;

    /// <summary>
    /// QueryResults entries are addresses, IPv4 ones possibly written "::ffff:a.b.c.d", or
    /// "type: N name" records; only the addresses are kept, IPv4 in dotted form.
    /// </summary>
    private static List<string> ParseQueryResults(string queryResults) =>
        queryResults
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => IPAddress.TryParse(entry, out var address) ? address : null)
            .OfType<IPAddress>()
            .Select(address => (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString())
            .ToList();
}
