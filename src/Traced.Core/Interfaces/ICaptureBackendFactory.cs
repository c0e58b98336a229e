/*
 * Declares a factory that creates capture sessions, optionally using a tracker matcher.
 */
using Traced.Core.Models;

namespace Traced.Core.Interfaces;

public interface ICaptureBackendFactory
{
    ICaptureSession CreateSession(TrackerListMatcher? trackerMatcher = null);
}
