/*
 * Builds the GoBD data-protection and retention procedure as Markdown. CollectAsync gathers the
 * installation's facts from optional services, and Build renders them together with the domains
 * and auditors passed in by the caller, so a caller runs CollectAsync first and hands its
 * ProtectFacts to Build. Any service that is not registered, or that fails, yields an empty, zero
 * or "-" entry instead of an exception. Every label is written in German and English, and the
 * english flag chooses between them.
 */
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

    /// <summary>
    /// The procedure document as Markdown, in German or English: organisation and system, mail
    /// domains with their retention, configuration and data backup, restore procedure and the
    /// restores on record, evidence exports, and the auditors.
    /// </summary>
    public static string Build(bool english, string organization, string version, DateTimeOffset now, Principal auditor,
        string metadataStoreKind, string blobStorageKind, IReadOnlyList<MailDomain> domains, IReadOnlyList<string> auditors,
        ProtectFacts facts)
    {
        // Every heading and label goes through T, so each piece of text must be supplied in both
        // languages.
        string T(string de, string en) => english ? en : de;
        // Times are shown in UTC with invariant formatting, so 14:05 at +02:00 prints as "12:05
        // UTC". A null time prints "-" rather than an empty cell.
        string D(DateTimeOffset? t) => t is { } v ? v.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) : "-";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(T("# GoBD-Verfahrensdokumentation: Datensicherung und Aufbewahrung", "# GoBD procedural documentation: data protection and retention"));
        sb.AppendLine();
        sb.AppendLine($"- {T("Unternehmen", "Organisation")}: {organization}");
        sb.AppendLine($"- {T("Erstellt", "Generated")}: {D(now)} {T("durch", "by")} {auditor.Name}");
        sb.AppendLine($"- evribex {T("Version", "version")}: {version}");
        sb.AppendLine();

        sb.AppendLine(T("## 1. Systemumgebung", "## 1. System environment"));
        sb.AppendLine($"- {T("Metadatenspeicher", "Metadata store")}: {metadataStoreKind}");
        sb.AppendLine($"- {T("Nachrichtenspeicher (Blobs)", "Message storage (blobs)")}: {blobStorageKind}");
        sb.AppendLine($"- {T("Maildomains", "Mail domains")}: {domains.Count}");
        sb.AppendLine();

        sb.AppendLine(T("## 2. Aufbewahrung und Unveränderbarkeit", "## 2. Retention and immutability"));
        // With no domains, the section holds this one sentence instead of an empty list.
        if (domains.Count == 0) sb.AppendLine(T("Keine Maildomains eingerichtet.", "No mail domains configured."));
        // Sorting by name, ignoring case, keeps the list order stable whatever order the caller
        // passes.
        foreach (var d in domains.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A retention of zero or less reads as "no period set", and the lock mode is shown
            // only when the period is positive.
            var retention = d.RetentionDays > 0
                ? T($"{d.RetentionDays} Tage, Sperrmodus {d.RetentionLockMode}", $"{d.RetentionDays} days, lock mode {d.RetentionLockMode}")
                : T("keine Aufbewahrungsfrist gesetzt", "no retention period set");
            sb.AppendLine($"- {d.Name}: {retention}");
        }
        sb.AppendLine();

        sb.AppendLine(T("## 3. Sicherung der Konfiguration", "## 3. Configuration backup"));
        var cfg = facts.ConfigSettings;
        // The key id and its creation time are added in parentheses only when KeyId is non-null,
        // independently of the KeyConfigured yes/no.
        sb.AppendLine($"- {T("Schlüssel eingerichtet", "Key configured")}: {(cfg.KeyConfigured ? T("ja", "yes") : T("nein", "no"))}"
            + (cfg.KeyId is null ? string.Empty : $" ({cfg.KeyId}, {D(cfg.KeyCreatedUtc)})"));
        sb.AppendLine($"- {T("Aufbewahrt", "Kept")}: {T($"die letzten {cfg.KeepLast} Stände, tägliche Stände {cfg.KeepDailyDays} Tage", $"the last {cfg.KeepLast} versions, daily versions for {cfg.KeepDailyDays} days")}");
        sb.AppendLine($"- {T("Automatisch nach Änderungen", "Automatic after changes")}: {(cfg.AutoAfterChanges ? T($"ja, nach {cfg.DebounceMinutes} Minuten Ruhe", $"yes, after {cfg.DebounceMinutes} quiet minutes") : T("nein", "no"))}");
        sb.AppendLine($"- {T("Automatisch vor Updates", "Automatic before updates")}: {(cfg.AutoBeforeUpdate ? T("ja", "yes") : T("nein", "no"))}");
        // The count guard keeps Max from running over an empty version list.
        sb.AppendLine($"- {T("Gespeicherte Stände", "Stored versions")}: {facts.ConfigVersions.Count}"
            + (facts.ConfigVersions.Count == 0 ? string.Empty : $", {T("neuester", "newest")} {D(facts.ConfigVersions.Max(v => v.CreatedUtc))}"));
        sb.AppendLine();

        sb.AppendLine(T("## 4. Datensicherung", "## 4. Data backup"));
        // Details appear only when a description exists and the hook reports itself available.
        // Otherwise one sentence stands in, and the pattern binds data for the else branch.
        if (facts.DataBackup is not { } data || !facts.DataBackupInstalled)
        {
            sb.AppendLine(T("Die Datensicherung ist auf dieser Installation nicht eingerichtet.", "Data backup is not set up on this installation."));
        }
        else
        {
            // Empty schedule or target lists print "-"; entries are joined with semicolons.
            sb.AppendLine($"- {T("Zeitpläne", "Schedules")}: {(data.Schedules.Count == 0 ? "-" : string.Join("; ", data.Schedules))}");
            sb.AppendLine($"- {T("Ziele", "Targets")}: {(data.Targets.Count == 0 ? "-" : string.Join("; ", data.Targets))}");
            sb.AppendLine($"- {T("Aufbewahrung", "Retention")}: {data.Retention}");
            sb.AppendLine($"- {T("Verschlüsselung", "Encryption")}: {data.Encryption}");
            sb.AppendLine($"- {T("Prüfung", "Verification")}: {data.Verification}");
            sb.AppendLine($"- {T("Letzte Sicherung", "Last backup")}: {D(data.LastBackupUtc)}; {T("letzte Prüfung", "last verification")}: {D(data.LastVerificationUtc)}");
        }
        sb.AppendLine();

        sb.AppendLine(T("## 5. Wiederherstellung", "## 5. Restore"));
        // This paragraph is fixed text and is not derived from any of the collected facts.
        sb.AppendLine(T("Wiederherstellungen führen nur Administratoren aus; vor jeder echten Wiederherstellung der Konfiguration wird ein Sicherungsstand des aktuellen Zustands angelegt. Jede Wiederherstellung wird im Prüfprotokoll festgehalten.",
            "Only administrators restore; before every real configuration restore a safety version of the current state is taken. Every restore is recorded in the audit log."));
        sb.AppendLine($"- {T("Berechtigte", "Authorised")}: {(facts.RestoreAdmins.Count == 0 ? "-" : string.Join(", ", facts.RestoreAdmins))}");
        sb.AppendLine($"- {T("Wiederherstellungen von Postfächern", "Mailbox restores")}: {facts.MailboxRestoreEvents}");
        // The restore table is written only when restore events exist, so no empty table header
        // appears.
        if (facts.RestoreEvents.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"| {T("Zeit", "Time")} | {T("Durch", "By")} | {T("Vorgang", "Action")} | {T("Ziel", "Target")} | {T("Ergebnis", "Result")} |");
            sb.AppendLine("|---|---|---|---|---|");
            // Newest first, capped at 50 rows; older restores are left out of the table.
            foreach (var e in facts.RestoreEvents.OrderByDescending(e => e.AtUtc).Take(50))
                sb.AppendLine($"| {D(e.AtUtc)} | {e.Actor} | {e.Action} | {e.Target.Replace("|", "\\|")} | {(e.Ok ? "ok" : T("fehlgeschlagen", "failed"))} |");
        }
        sb.AppendLine();

        sb.AppendLine(T("## 6. Nachweise", "## 6. Evidence"));
        // A null key id, for example when reading the public key failed in CollectAsync, prints
        // "-".
        sb.AppendLine($"- {T("Signaturschlüssel der Nachweispakete", "Evidence package signing key")}: {facts.EvidenceKeyId ?? "-"}");
        sb.AppendLine($"- {T("Abgeschlossene Nachweisexporte", "Completed evidence exports")}: {facts.EvidenceExportsCompleted}, {T("zuletzt", "last")} {D(facts.LastEvidenceExportUtc)}");
        sb.AppendLine();

        sb.AppendLine(T("## 7. Prüfer", "## 7. Auditors"));
        // Auditors become one bullet per line, or a single sentence when there are none.
        sb.AppendLine(auditors.Count == 0 ? T("Keine Prüferkonten eingerichtet.", "No auditor accounts configured.")
            : string.Join(Environment.NewLine, auditors.Select(a => "- " + a)));
        return sb.ToString();
    }

    /// <summary>Collects the live facts for one installation (tenant-scoped where applicable).</summary>
    public static async Task<ProtectFacts> CollectAsync(
        IServiceProvider services, Principal viewer, Guid? tenantScope,
        IReadOnlyList<Principal> principals, CancellationToken ct, bool english = false)
    {
        // Services are resolved with GetService, so an unregistered service gives null and the
        // fallbacks below apply.
        var config = services.GetService<ConfigBackupService>();

        string? keyId = null;
        var signing = services.GetService<EvidenceSigningKeyService>();
        if (signing is not null)
        {
            // Any failure reading the public key leaves keyId null rather than failing the whole
            // document.
            try { keyId = EvidenceExportPackage.KeyIdOf(await signing.PublicKeyAsync(ct)); }
            catch { keyId = null; }
        }

        // Exports are listed as the viewer sees them; without the service the list is empty.
        var exports = services.GetService<EvidenceExportService>()?.List(viewer) ?? [];
        // Only jobs whose status is exactly "completed" count toward the total and the last-export
        // time.
        var completed = exports.Where(j => j.Status == "completed").ToList();

        var audit = services.GetService<ConfigAuditWriter>();
        // Reads up to 5000 recent config audit entries within the tenant scope; without the writer
        // there are none.
        var recent = audit is not null
            ? await audit.RecentAsync(5000, applyOnly: false, ct: ct, tenantScope: tenantScope)
            : Array.Empty<ConfigAuditEntry>();
        // Keeps restore actions: the two exact config and setup actions, "data.restore" itself,
        // and sub-actions with the dotted prefix. So "data.restore.files" is kept, but
        // "data.restored" is not.
        var restores = recent
            .Where(e => e.Action == "config.restore" || e.Action == "setup.restore"
                        || e.Action == "data.restore" || e.Action.StartsWith("data.restore.", StringComparison.Ordinal))
            .ToList();

        var securityAudit = services.GetService<SecurityAuditLogService>();
        // Counts mailbox restores among up to 500 recent security log entries by ordinal action
        // prefix. A missing service gives 0.
        var mailboxRestores = securityAudit?.ListRecent(500, tenantScope)
            .Count(e => e.Action.StartsWith("Protect.Restore", StringComparison.Ordinal)
                        || e.Action.StartsWith("Protect.SelfRestore", StringComparison.Ordinal)) ?? 0;

        var dataHook = services.GetService<IDataBackupRestoreHook>();
        DataBackupDocumentationInfo? dataBackup = null;
        if (dataHook is not null)
        {
            // A failing description is treated like no data backup, and Build then prints the
            // not-set-up sentence.
            try { dataBackup = await dataHook.DescribeForDocumentationAsync(tenantScope, english, ct); }
            catch { dataBackup = null; }
        }

        // Only user principals qualify. With a tenant scope, server and tenant admins are listed;
        // without one, only server admins are. Names are sorted ignoring case.
        var admins = principals
            .Where(p => p.Type == PrincipalType.User
                        && (tenantScope is not null
                             ? p.Role is AdminRole.ServerAdmin or AdminRole.TenantAdmin
                             : p.Role == AdminRole.ServerAdmin))
            .Select(p => p.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A missing config service gives default settings and no versions. DataBackupInstalled
        // follows the hook's IsAvailable and is false without a hook.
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

    private static string Stamp(DateTimeOffset? d, bool english) => d is null
        ? L("*(noch keine)*", "*(none yet)*", english)
        : d.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";

    private static string YesNo(bool b, bool english) => b ? L("ja", "yes", english) : L("nein", "no", english);

    private static string Deferred(string de, string en, bool english) =>
        L($"*(wird mit dem Daten-Backup ausgefüllt: {de})*",
          $"*(filled in by the data backup: {en})*", english);
}
