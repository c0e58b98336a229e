/*
 * Lists the kinds of file operation a capture can report.
 */
namespace Traced.Core.Models;

public enum FileOperation
{
    Create,
    Write,
    Delete,
    Rename,
}
