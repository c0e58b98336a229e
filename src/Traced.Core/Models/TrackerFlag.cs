/*
 * Classifies a host as unknown, clean or tracker; a default-initialized value is Unknown.
 */
namespace Traced.Core.Models;

public enum TrackerFlag
{
    Unknown,
    Clean,
    Tracker,
}
