using System.Text.Json.Nodes;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Jmap
{
    // Supplies the quota objects returned on each Quota read.
    public interface IJmapQuotaSource
    {
        /// <summary>
        /// usingSet is the request's capability set, so the quotas returned can depend on which
        /// capabilities the client declared.
        /// </summary>
        Task<IReadOnlyList<JsonObject>> GetQuotasAsync(Principal user, string accountId,
            IReadOnlySet<string> usingSet, CancellationToken ct);
    }
}
