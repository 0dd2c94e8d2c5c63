namespace Evribex.Security.EmailAuth;

/// <summary>
/// Zusammenfassung der relevanten Evaluierungen zur Authentifizierung eingehender Mail
/// (inkl. formatierter Header-Zeile).
/// </summary>
/// <param name="SpfResult">Einzelergebnis SPF: pass/fail/softfail/none/neutral/temperror/permerror.</param>
/// <param name="DkimResult">Ergebnis DKIM: pass/fail/none/...</param>
/// <param name="DkimDomain">d= Domain der DKIM-Signatur (leer wenn keine Signatur).</param>
/// <param name="DmarcResult">Ergebnis DMARC: pass/fail/none/...</param>
/// <param name="DmarcPolicy">p= Policy aus dem DMARC-Record (leer wenn keiner).</param>
/// <param name="ArcResult">ARC-Status: pass/fail/none.</param>
/// <param name="FormattedAuthResultsHeader">RFC-5451/7601 Format für eigenes Prepend.</param>
/// <param name="SpfDomain">SPF Domain (MAIL FROM oder EHLO).</param>
/// <param name="HeaderFromDomain">From-Header Domain (für DMARC-Alignment-Check).</param>
public sealed record EmailAuthSummary(
    string SpfResult,
    string DkimResult,
    string DkimDomain,
    string DmarcResult,
    string DmarcPolicy,
    string ArcResult,
    string FormattedAuthResultsHeader,
    string? SpfDomain = null,
    string? HeaderFromDomain = null)
{
    /// <summary>
    /// DKIM ist verifiziert UND auf dieselbe organisatorische Domain wie From
    /// (relaxed alignment).
    /// </summary>
    public bool DkimAligned =>
        DkimResult == "pass"
        && SpfDkimDmarcArcService.IsRelaxedAligned(DkimDomain, HeaderFromDomain);

    /// <summary>
    /// SPF ist pass UND die SPF-Domain ist mit der From-Header-Domain aligned (relaxed alignment).
    /// </summary>
    public bool SpfAligned =>
        SpfResult == "pass"
        && SpfDkimDmarcArcService.IsRelaxedAligned(SpfDomain, HeaderFromDomain);

    /// <summary>
    /// From-Domain gilt als authentifiziert: DMARC-pass ODER DKIM bzw. SPF aligned.
    /// </summary>
    public bool HeaderFromAuthenticated =>
        !string.IsNullOrEmpty(HeaderFromDomain)
        && (DmarcResult == "pass"
            || DkimAligned
            || SpfAligned);
}
