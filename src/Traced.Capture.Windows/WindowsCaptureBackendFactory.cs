using Traced.Core;
using Traced.Core.Interfaces;

namespace Traced.Capture.Windows;

/// <summary>
/// <see cref="ICaptureBackendFactory"/> whose sessions capture through Event Tracing for Windows.
/// </summary>
public sealed class WindowsCaptureBackendFactory : ICaptureBackendFactory
{
    public ICaptureSession CreateSession(TrackerListMatcher? trackerMatcher = null) =>
        new WindowsCaptureSession(trackerMatcher);
}
