/*
 * Turns one incident dossier into a German-language Markdown report, section by section, using
 * only the values the dossier already carries; nothing here is looked up or computed beyond
 * formatting.
 */
using System.Text;

namespace Evribex.Server.Services;

public sealed partial class Nis2ComplianceService
{
    /// <summary>
    /// A BSI incident dossier as a Markdown report (the same layout as the Art. 21 evidence
    /// report): reporting deadlines, the operator's details, the incident description and the
    /// evidence of the window (failed sign-ins, attacking addresses, phishing reports, audit chain
    /// and the correlated audit entries).
    /// </summary>
    public static string RenderBsiDossierMarkdown(BsiIncidentDossierDto d)
    {
        // Empty or whitespace-only text shows as a dash, so no list item is left blank.
        static string Or(string? s) => string.IsNullOrWhiteSpace(s) ? "–" : s;
        var sb = new StringBuilder();
        sb.AppendLine($"# BSI-Vorfallsdossier {d.Id}");
        sb.AppendLine();
        sb.AppendLine($"- Titel: {Or(d.Title)}");
        sb.AppendLine($"- Phase: {d.Stage} · Schweregrad: {d.Severity}");
        // Times are printed to the minute and labelled UTC; the values are printed as the dossier
        // holds them, with no conversion here.
        sb.AppendLine($"- Erstellt: {d.CreatedAtUtc:yyyy-MM-dd HH:mm} UTC durch {Or(d.CreatedBy)}");
        sb.AppendLine($"- Erkannt: {d.DetectedAtUtc:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine();
        sb.AppendLine("## Meldefristen");
        // The deadlines are printed as stored, since they were fixed from the detection time when
        // the dossier was built.
        sb.AppendLine($"- Frühwarnung (24 h): {d.EarlyWarning24hDeadlineUtc:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine($"- Meldung (72 h): {d.Notification72hDeadlineUtc:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine($"- Abschlussbericht (30 Tage): {d.FinalReport30dDeadlineUtc:yyyy-MM-dd HH:mm} UTC");
        sb.AppendLine();
        sb.AppendLine("## Einrichtung");
        sb.AppendLine($"- Kategorie: {d.EntityCategory}");
        sb.AppendLine($"- Organisation: {Or(d.OrganizationName)}");
        sb.AppendLine($"- Zuständige Stelle (CSIRT): {d.CsirtAuthority}");
        sb.AppendLine();
        sb.AppendLine("## Vorfall");
        // Yes/no flags are written as the German words for yes and no.
        sb.AppendLine($"- Verdacht auf rechtswidrige oder böswillige Handlung: {(d.SuspectedMaliciousOrUnlawful ? "ja" : "nein")}");
        sb.AppendLine($"- Grenzüberschreitende Auswirkungen: {(d.CrossBorderImpact ? "ja" : "nein")}");
        sb.AppendLine($"- Zusammenfassung: {Or(d.Summary)}");
        sb.AppendLine($"- Betroffene Dienste: {Or(d.AffectedServices)}");
        sb.AppendLine($"- Ursache und Angriffswege: {Or(d.RootCauseAndVectors)}");
        sb.AppendLine($"- Maßnahmen: {Or(d.MitigationMeasures)}");
        sb.AppendLine();
        sb.AppendLine($"## Nachweise (Zeitfenster {d.WindowHours} h)");
        sb.AppendLine($"- Fehlgeschlagene Anmeldungen: {d.FailedLogins24h} (24 h), {d.FailedLogins30d} (30 Tage)");
        // The attacking-address list appears only when there are entries, one line each with the
        // address and its failure count.
        if (d.TopAttackingIps.Count > 0)
        {
            sb.AppendLine("- Angreifende Adressen:");
            foreach (var ip in d.TopAttackingIps) sb.AppendLine($"  - {ip.Ip}: {ip.Failures}");
        }
        sb.AppendLine($"- Phishing-Meldungen: {d.PhishingReportsInWindow}");
        if (d.TopImpersonatedBrands.Count > 0)
            sb.AppendLine($"- Nachgeahmte Marken: {string.Join(", ", d.TopImpersonatedBrands)}");
        // Shows whether the audit chain was valid when the dossier was built, with its head hash
        // or a dash when none was recorded.
        sb.AppendLine($"- Audit-Kette: {(d.AuditChainValid ? "gültig" : "unterbrochen")} (Kopf {Or(d.AuditChainHeadHash)})");
        sb.AppendLine();
        sb.AppendLine("## Audit-Einträge im Zeitfenster");
        // Writes a single "none" line when there are no correlated entries. Otherwise each entry
        // gets one line, and Detail is appended only when it is not blank.
        if (d.CorrelatedAuditEntries.Count == 0) sb.AppendLine("- Keine");
        foreach (var e in d.CorrelatedAuditEntries)
            sb.AppendLine($"- {e.TimestampUtc:yyyy-MM-dd HH:mm:ss} UTC · {e.Actor} · {e.Action} · {e.Target} · {e.RemoteIp}{(string.IsNullOrWhiteSpace(e.Detail) ? string.Empty : " · " + e.Detail)}");
        return sb.ToString();
    }
}
