/*
 * Defines a disposable capture session. It is started against a target and later stopped, and
 * raises events for connections, DNS queries, file activity and discovered child processes.
 */
using Traced.Core.Models;

namespace Traced.Core.Interfaces;

public interface ICaptureSession : IDisposable
{
    event EventHandler<ConnectionEvent> ConnectionObserved;
    event EventHandler<DnsEvent> DnsQueryObserved;
    event EventHandler<FileEvent> FileActivityObserved;
    event EventHandler<ProcessNode> ChildProcessDiscovered;

    Task StartAsync(CaptureTarget target, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
