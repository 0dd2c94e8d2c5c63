using System.Globalization;
using System.Linq;
using Evribex.Core.Compliance;
using Evribex.Core.Domain;
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Server.Services.ConfigBackup;

namespace Evribex.Server.Services.Protect;

/// <summary>
/// The data-protection and retention procedure — the document that completes
/// the GoBD records (procedural documentation) alongside the processing
/// register. Filled with the installation's live settings, signing key, restore
/// policy and the most recent restore activity.
/// </summary>
public static class GobdProcedureDocument
{
    /// <summary>Everything the procedure needs to know about this installation.</summary>
    public sealed record ProtectFacts(
        ConfigBackupSettings ConfigSettings,
        IReadOnlyList<ConfigBackupVersion> ConfigVersions,
        string? EvidenceKeyId,
        int EvidenceExportsCompleted,
        DateTimeOffset? LastEvidenceExportUtc,
        IReadOnlyList<ConfigAuditEntry> RestoreEvents,
        int MailboxRestoreEvents,
        IReadOnlyList<string> RestoreAdmins,
        DataBackupDocumentationInfo? DataBackup,
        bool DataBackupInstalled);

    /// <summary>Collects the live facts for one installation (tenant-scoped where applicable).</summary>
    public static async Task<ProtectFacts> CollectAsync(
        IServiceProvider services, Principal viewer, Guid? tenantScope,
        IReadOnlyList<Principal> principals, CancellationToken ct, bool english = false)
    {
        // Every service is optional; a missing one leaves its facts empty or zero instead of
        // failing the collection.
        var config = services.GetService<ConfigBackupService>();

        string? keyId = null;
        var signing = services.GetService<EvidenceSigningKeyService>();
        if (signing is not null)
        {
            // A key that cannot be read is recorded as having no key id, so the document still
            // builds.
            try { keyId = EvidenceExportPackage.KeyIdOf(await signing.PublicKeyAsync(ct)); }
            catch { keyId = null; }
        }

        var exports = services.GetService<EvidenceExportService>()?.List(viewer) ?? [];
        // Only exports with status exactly "completed" count; other statuses are excluded from
        // both the count and the last-export time.
        var completed = exports.Where(j => j.Status == "completed").ToList();

        var audit = services.GetService<ConfigAuditWriter>();
        // The audit window is capped at the 5000 most recent entries, so older restores do not
        // appear.
        var recent = audit is not null
            ? await audit.RecentAsync(5000, applyOnly: false, ct: ct, tenantScope: tenantScope)
            : Array.Empty<ConfigAuditEntry>();
        // The "data.restore." prefix catches sub-actions while the exact match covers the bare
        // action; ordinal matching keeps case significant.
        var restores = recent
            .Where(e => e.Action == "config.restore" || e.Action == "setup.restore"
                        || e.Action == "data.restore" || e.Action.StartsWith("data.restore.", StringComparison.Ordinal))
            .ToList();

        var securityAudit = services.GetService<SecurityAuditLogService>();
        // Mailbox restores are counted from the last 500 security entries only; with no security
        // log the count is zero.
        var mailboxRestores = securityAudit?.ListRecent(500, tenantScope)
            .Count(e => e.Action.StartsWith("Protect.Restore", StringComparison.Ordinal)
                        || e.Action.StartsWith("Protect.SelfRestore", StringComparison.Ordinal)) ?? 0;

        var dataHook = services.GetService<IDataBackupRestoreHook>();
        DataBackupDocumentationInfo? dataBackup = null;
        if (dataHook is not null)
        {
            // A failing data-backup hook is treated like an absent one, leaving the deferred
            // placeholders in place.
            try { dataBackup = await dataHook.DescribeForDocumentationAsync(tenantScope, english, ct); }
            catch { dataBackup = null; }
        }

        // Tenant-scoped documents also list tenant admins; the installation-wide document lists
        // only full admins, always human accounts.
        var admins = principals
            .Where(p => p.Type == PrincipalType.Human
                        && (tenantScope is not null
                             ? p.Role is AdminRole.Admin or AdminRole.TenantAdmin
                             : p.Role == AdminRole.Admin))
            .Select(p => p.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new ProtectFacts(
            config?.GetSettings() ?? new ConfigBackupSettings(),
            config?.List(tenantScope) ?? Array.Empty<ConfigBackupVersion>(),
            keyId,
            completed.Count,
            completed.Max(j => j.CompletedUtc),
            restores,
            mailboxRestores,
            admins,
            dataBackup,
            dataHook?.IsAvailable ?? false);
    }

    private static string L(string de, string en, bool english) => english ? en : de;

    /// <summary>
    /// Times are always rendered in UTC with invariant digits, so the document reads the same on
    /// any server culture.
    /// </summary>
    private static string Stamp(DateTimeOffset? d, bool english) => d is null
        ? L("*(noch keine)*", "*(none yet)*", english)
        : d.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";

    private static string YesNo(bool b, bool english) => b ? L("ja", "yes", english) : L("nein", "no", english);

    /// <summary>
    /// Marks a field the data backup fills in later, wrapping the given text in italics.
    /// </summary>
    private static string Deferred(string de, string en, bool english) =>
        L($"*(wird mit dem Daten-Backup ausgefüllt: {de})*",
          $"*(filled in by the data backup: {en})*", english);
}
