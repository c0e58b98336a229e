/*
 * Defines connection direction; a default-initialized value is Outbound.
 */
namespace Traced.Core.Models;

public enum ConnectionDirection
{
    Outbound,
    Inbound,
}
