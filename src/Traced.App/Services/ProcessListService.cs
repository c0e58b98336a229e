using System.Diagnostics;

using Traced.App.ViewModels;


namespace Traced.App.Services;


public sealed class ProcessListService
{
    /// <summary>
    /// The running processes that have a main window, ordered by name.
    /// </summary>
    public IReadOnlyList<ProcessListItemViewModel> GetRunningWindowedProcesses() =>
        Process.GetProcesses()
            .Where(process => process.MainWindowHandle != IntPtr.Zero)
            .Select(process => new ProcessListItemViewModel(process.ProcessName, process.Id))
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
}
