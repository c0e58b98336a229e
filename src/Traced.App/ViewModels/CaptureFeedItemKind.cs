namespace Traced.App.ViewModels;


/// <summary>
/// What a feed row shows: a connection, a DNS query or a file operation.
/// </summary>
public enum CaptureFeedItemKind
{
    Connection,
    Dns,
    File,
}
