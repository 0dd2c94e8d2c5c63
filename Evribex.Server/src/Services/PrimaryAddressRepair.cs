using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Server.Services;

// One-shot repair of `principal_address.is_primary` drift.
//
// A principal can end up with more than one address row carrying
// `is_primary = true`. This repair runs once per cluster/deployment to clean
// up such rows.
//
// Behaviour:
//   * For each principal, if the row matching the principal's name is not
//     marked `is_primary`, do nothing.
//   * Otherwise, demote every other `is_primary` row to `is_primary = false`
//     and preserve its `Description`; if it is blank, set the description to
//     `Vorherige Hauptadresse`. Ownership, address text, storage quota, and
//     `is_active` are unchanged.
//
// The completion marker is cluster-wide when the cluster coordinator is
// active. Standalone nodes persist a local marker file so the repair is not
// repeated across process restarts.
public static class PrimaryAddressRepair
{
    /// <summary>
    /// Description committed to a demoted former primary that had no prior
    /// note. Stays in the database as a record of how the row came to be
    /// non-primary.
    /// </summary>
    public const string PreviousPrimaryDescription = "Vorherige Hauptadresse";
    /// <summary>
    /// Changing this key makes every cluster run the repair again, because the completed marker is
    /// stored under the old key.
    /// </summary>
    public const string CompletionMarkerKey = "bootstrap:primary-address-repair:v1";
    /// <summary>
    /// Renaming this file makes standalone nodes run the repair again on their next start.
    /// </summary>
    private const string LocalMarkerFileName = ".bootstrap-primary-address-repair-v1";

    /// <summary>
    /// Demote every non-primary-name row that has <c>is_primary = true</c>
    /// for <paramref name="principal"/>.
    /// </summary>
    public static async Task<int> DemoteOtherPrimariesAsync(
        IMailStore store, Principal principal, CancellationToken ct)
    {
        IReadOnlyList<PrincipalAddress> rows = await store.ListAddressesAsync(principal.Id, ct).ConfigureAwait(false);

        // The comparison ignores case, so "Admin@x" counts as the principal's own address when the
        // name is "admin@x".
        bool primaryNameCarriesPrimary = rows.Any(a =>
            a.IsPrimary && a.Address.Equals(principal.Name, StringComparison.OrdinalIgnoreCase));
        if (!primaryNameCarriesPrimary)
        {
            // Leave the row set alone — there is no canonical primary to
            // anchor on, and demoting everything would silently strip the
            // only is_primary marker the principal has.
            return 0;
        }

        int demoted = 0;
        foreach (PrincipalAddress stray in rows.Where(a =>
            a.IsPrimary && !a.Address.Equals(principal.Name, StringComparison.OrdinalIgnoreCase)))
        {
            // A whitespace-only description counts as blank and gets the fixed label.
            string description = string.IsNullOrWhiteSpace(stray.Description)
                ? PreviousPrimaryDescription
                : stray.Description;
            // The `with` copy keeps every other field of the row, so only the primary flag and the
            // description change.
            await store.UpsertAddressAsync(
                stray with
                {
                    IsPrimary = false,
                    Description = description,
                }, ct).ConfigureAwait(false);
            demoted++;
        }
        return demoted;
    }

    /// <summary>
    /// Run the per-principal repair across every principal in the store.
    /// Iterates <see cref="IMailStore.ListPrincipalsAsync"/> with no domain
    /// or owner filter.
    /// </summary>
    public static async Task<int> RepairAllAsync(IMailStore store, CancellationToken ct)
    {
        int total = 0;
        IReadOnlyList<Principal> principals = await store.ListPrincipalsAsync(
            null, null, false, ct).ConfigureAwait(false);
        foreach (Principal principal in principals)
        {
            total += await DemoteOtherPrimariesAsync(store, principal, ct).ConfigureAwait(false);
        }
        return total;
    }

    /// <summary>
    /// Run the cleanup once for the deployment lifetime. With an active
    /// cluster a shared marker suppresses repeats on every node; otherwise a
    /// local marker file serves the same purpose.
    /// </summary>
    public static async Task<int> RepairAllOnceAsync(
        IMailStore store,
        IClusterCoordinator cluster,
        string dataDirectory,
        CancellationToken ct)
    {
        // With no cluster and a blank data directory, no marker is read or written, so every call
        // repeats the full scan.
        string? markerPath = cluster.IsClusterActive || string.IsNullOrWhiteSpace(dataDirectory)
            ? null
            : Path.Combine(dataDirectory, LocalMarkerFileName);

        if (cluster.IsClusterActive)
        {
            string? marker = await cluster.GetSharedValueAsync(
                CompletionMarkerKey, ct).ConfigureAwait(false);
            // Any non-empty value counts as completed; the timestamp itself is never parsed.
            if (!string.IsNullOrEmpty(marker))
            {
                return 0;
            }
        }
        else
        {
            if (markerPath is not null && File.Exists(markerPath))
            {
                return 0;
            }
        }

        // The marker is written only after the whole pass returns, so a pass that throws runs
        // again later. Rows it already demoted are not primary any more and are not counted twice.
        int demoted = await RepairAllAsync(store, ct).ConfigureAwait(false);
        // The round-trip "O" format keeps the offset, which gives a readable completion time.
        string markerValue = DateTimeOffset.UtcNow.ToString("O");

        if (cluster.IsClusterActive)
        {
            await cluster.SetSharedValueAsync(
                CompletionMarkerKey, markerValue, ct).ConfigureAwait(false);
        }
        else if (markerPath is not null)
        {
            try
            {
                Directory.CreateDirectory(dataDirectory);
                await File.WriteAllTextAsync(markerPath, markerValue, ct).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort marker; in the worst case the next bootstrap
                // pass scans the principal table once more.
            }
        }

        return demoted;
    }
}
