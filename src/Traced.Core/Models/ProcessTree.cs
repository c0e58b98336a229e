/*
 * Keeps watched processes as nodes keyed by process id, and answers every query from that single
 * dictionary.
 */
using System.Diagnostics.CodeAnalysis;

namespace Traced.Core.Models;

public sealed class ProcessTree
{
    private readonly Dictionary<int, ProcessNode> _nodesByPid = new();

    public IReadOnlyCollection<ProcessNode> Nodes => _nodesByPid.Values;

    /// <summary>
    /// Copies the keys into a new set on each access, giving a snapshot.
    /// </summary>
    public IReadOnlySet<int> WatchedProcessIds => _nodesByPid.Keys.ToHashSet();

    /// <summary>
    /// Adding a node whose process id is already present replaces the earlier node.
    /// </summary>
    public void Add(ProcessNode node) => _nodesByPid[node.ProcessId] = node;

    public void Remove(int processId) => _nodesByPid.Remove(processId);

    public bool IsWatched(int processId) => _nodesByPid.ContainsKey(processId);

    public bool ParentIsWatched(int parentProcessId) =>
        _nodesByPid.ContainsKey(parentProcessId);

    public bool TryGetNode(int processId, [MaybeNullWhen(false)] out ProcessNode node) =>
        _nodesByPid.TryGetValue(processId, out node);
}
