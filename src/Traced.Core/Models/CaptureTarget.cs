namespace Traced.Core.Models;

/// <summary>What a capture session watches: a process already running, or an executable it starts.</summary>
public abstract record CaptureTarget
{
    public sealed record AttachToRunning(int ProcessId) : CaptureTarget;

    public sealed record LaunchFresh(string ExecutablePath) : CaptureTarget;
}
