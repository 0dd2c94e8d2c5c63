/*
 * Turns DSN settings into SMTP MAIL FROM and RCPT TO parameter strings, and answers which notices
 * each recipient asked for. Per-recipient specs live in Recipients and are looked up through
 * NormalizeBare. EffectiveNotify merges a recipient's own NOTIFY with DefaultRequestSuccess;
 * WantsSuccess, WantsFailure and FormatRcptToParams all build on that result. FormatMailFromParams
 * reads the whole recipient set to decide whether RET=HDRS is implied.
 */
using System.Linq;
using System.Text;

namespace Evribex.Protocols.Smtp;

/// <summary>
/// FormatRcptToParams writes OriginalRecipient only when it has the form "type;address" with text
/// before the semicolon.
/// </summary>
public sealed record DsnRecipientSpec(
    DsnNotifyFlags Notify,
    string? OriginalRecipient = null);

/// <summary>
/// One generated recipient status field for an RFC 3464 multipart/report DSN.
/// </summary>
public sealed record DsnRecipientStatus(
    string FinalRecipient,
    DsnAction Action,
    string Status,
    string? Diagnostic = null,
    string? RemoteMta = null,
    string? OriginalRecipient = null);

/// <summary>
/// Combined MAIL FROM (RET, ENVID) + per-RCPT NOTIFY / ORCPT.
///
/// A recipient without an explicit NOTIFY gets NOTIFY=SUCCESS,FAILURE when
/// <see cref="DefaultRequestSuccess"/> is set, otherwise no NOTIFY at all.
/// </summary>
public sealed class OutboundDsnPolicy
{
    /// <summary>
    /// Unspecified lets FormatMailFromParams fall back to HDRS when any success notice is
    /// requested.
    /// </summary>
    public DsnReturnMode ReturnMode { get; init; } = DsnReturnMode.Unspecified;

    /// <summary>
    /// Null or empty omits ENVID; any other value is xtext-encoded on the wire.
    /// </summary>
    public string? EnvId { get; init; }

    /// <summary>When set, recipients without an explicit NOTIFY request success and failure notices.</summary>
    public bool DefaultRequestSuccess { get; init; }

    /// <summary>
    /// A recipient entry counts even when its NOTIFY is Unspecified and it has no ORCPT.
    /// </summary>
    public bool HasAnyWireParameters =>
        DefaultRequestSuccess ||
        ReturnMode != DsnReturnMode.Unspecified ||
        !string.IsNullOrEmpty(EnvId) ||
        Recipients.Count > 0;

    /// <summary>NOTIFY for this recipient; unspecified when neither the recipient nor the default requests any.</summary>
    public DsnNotifyFlags EffectiveNotify(string recipient)
    {
        var key = NormalizeBare(recipient);
        // An explicit Unspecified NOTIFY falls through to the default, just as a missing entry
        // does.
        if (Recipients.TryGetValue(key, out var spec) && spec.Notify != DsnNotifyFlags.Unspecified)
            return spec.Notify;
        if (!DefaultRequestSuccess)
            return DsnNotifyFlags.Unspecified;
        return DsnNotifyFlags.Success | DsnNotifyFlags.Failure;
    }

    public bool WantsSuccess(string recipient)
    {
        var n = EffectiveNotify(recipient);
        // NEVER wins over SUCCESS when both bits are set.
        return (n & DsnNotifyFlags.Never) == 0 && (n & DsnNotifyFlags.Success) != 0;
    }

    public bool WantsFailure(string recipient)
    {
        var n = EffectiveNotify(recipient);
        if ((n & DsnNotifyFlags.Never) != 0)
            return false;
        // A recipient with no NOTIFY at all is still treated as wanting failure notices.
        return n == DsnNotifyFlags.Unspecified || (n & DsnNotifyFlags.Failure) != 0;
    }

    /// <summary>
    /// Only an explicit per-recipient spec can ask for DELAY; the default never does.
    /// </summary>
    public bool WantsExplicitDelay(string recipient)
    {
        var key = NormalizeBare(recipient);
        if (!Recipients.TryGetValue(key, out var spec))
            return false;
        return (spec.Notify & DsnNotifyFlags.Delay) != 0 && (spec.Notify & DsnNotifyFlags.Never) == 0;
    }

    public string? GetOriginalRecipient(string recipient)
    {
        var key = NormalizeBare(recipient);
        return Recipients.TryGetValue(key, out var spec) ? spec.OriginalRecipient : null;
    }

    public string FormatMailFromParams()
    {
        var sb = new StringBuilder();
        var ret = ReturnMode;
        // For example, Unspecified with DefaultRequestSuccess set yields " RET=HDRS". A spec
        // carrying Success together with Never also triggers this.
        if (ret == DsnReturnMode.Unspecified && (DefaultRequestSuccess || Recipients.Values.Any(v => (v.Notify & DsnNotifyFlags.Success) != 0)))
            ret = DsnReturnMode.Hdrs;
        if (ret == DsnReturnMode.Full)
            sb.Append(" RET=FULL");
        else if (ret == DsnReturnMode.Hdrs)
            sb.Append(" RET=HDRS");
        if (!string.IsNullOrEmpty(EnvId))
            sb.Append(" ENVID=").Append(OutboundDsnRequest.EncodeXtext(EnvId));
        return sb.ToString();
    }

    public string FormatRcptToParams(string recipient)
    {
        var sb = new StringBuilder();
        var notify = EffectiveNotify(recipient);
        if (notify != DsnNotifyFlags.Unspecified)
        {
            sb.Append(" NOTIFY=");
            // NEVER is written alone, and any other bits are dropped.
            if ((notify & DsnNotifyFlags.Never) != 0)
                sb.Append("NEVER");
            else
            {
                // The order is fixed, so Success|Delay becomes "NOTIFY=SUCCESS,DELAY".
                var parts = new List<string>(3);
                if ((notify & DsnNotifyFlags.Success) != 0) parts.Add("SUCCESS");
                if ((notify & DsnNotifyFlags.Failure) != 0) parts.Add("FAILURE");
                if ((notify & DsnNotifyFlags.Delay) != 0) parts.Add("DELAY");
                sb.Append(string.Join(',', parts));
            }
        }
        var key = NormalizeBare(recipient);
        var orig = GetOriginalRecipient(key);
        if (!string.IsNullOrWhiteSpace(orig))
        {
            var semi = orig.IndexOf(';');
            // A value with no semicolon, or one that starts with it, emits no ORCPT. It also skips
            // the recipient fallback below. "rfc822;A@x" becomes " ORCPT=rfc822;" followed by the
            // xtext form of "A@x".
            if (semi > 0)
            {
                var atype = orig[..semi].Trim();
                var addr = orig[(semi + 1)..].Trim();
                sb.Append(" ORCPT=").Append(atype).Append(';').Append(OutboundDsnRequest.EncodeXtext(addr));
            }
        }
        else if (WantsSuccess(key))
        {
            // Without an explicit ORCPT, success notices use the recipient itself.
            if (!string.IsNullOrEmpty(key))
                sb.Append(" ORCPT=rfc822;").Append(OutboundDsnRequest.EncodeXtext(key));
        }
        return sb.ToString();
    }

    internal static string NormalizeBare(string? raw)
    {
        // " <Bob@X> " becomes "bob@x", and "<>" becomes an empty string.
        var a = (raw ?? string.Empty).Trim();
        if (a.StartsWith('<') && a.EndsWith('>') && a.Length >= 2)
            a = a[1..^1].Trim();
        return a.ToLowerInvariant();
    }

    /// <summary>
    /// Lookups use the normalized form, so a key stored with angle brackets or surrounding spaces
    /// is never found.
    /// </summary>
    public Dictionary<string, DsnRecipientSpec> Recipients { get; } = new(StringComparer.OrdinalIgnoreCase);
}
