namespace Evribex.Server.Mapi.Emsmdb;

public sealed partial class RopExecutor
{
    /// <summary>
    /// Per-table cache of the row set produced by the last query.
    /// </summary>
    private sealed partial record CachedBaseRows;
}
