/*
 * Holds a mutable list of failover drill records, which starts empty rather than null.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Evribex.Server.Services;

internal sealed class ClusterDagDrillState
{
    public List<FailoverDrillRecordDto> Drills { get; set; } = new();
}
