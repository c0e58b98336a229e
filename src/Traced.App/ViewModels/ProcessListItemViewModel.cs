namespace Traced.App.ViewModels;


/// <summary>
/// A single row in the process picker.
/// </summary>
public sealed class ProcessListItemViewModel
{
    public ProcessListItemViewModel(string name, int pid)
    {
        Name = name;
        Pid = pid;
    }


    public string Name { get; }


    public int Pid { get; }
}
