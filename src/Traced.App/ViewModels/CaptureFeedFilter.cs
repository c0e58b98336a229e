namespace Traced.App.ViewModels;


/// <summary>
/// Which kinds of feed rows are shown; All shows every kind.
/// </summary>
public enum CaptureFeedFilter
{
    All,
    Connection,
    Dns,
    File,
}
