/*
 * Defines an asynchronous source of tracker host names, returned as a read-only set.
 */
namespace Traced.Core.Interfaces;

public interface ITrackerListProvider
{
    Task<IReadOnlySet<string>> GetTrackerHostNamesAsync(CancellationToken cancellationToken = default);
}
