/*
 * Enumerates a cluster node's operational states with explicit values 0–3.
 */
namespace Evribex.Core.Abstractions;

public enum ClusterNodeOperationalState
{
    Active = 0,
    Draining = 1,
    Maintenance = 2,
    Degraded = 3,
}
