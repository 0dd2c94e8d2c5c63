using System.Text;

namespace Evribex.Core.Events;

/// <summary>
/// Login-Versuch ueber ein Protokoll (IMAP/POP3/SMTP-AUTH/MAPI) bzw. die Admin-REST-API.
///
/// <para>Das Konto-Name-Feld ist angreifer-kontrollierter Freitext (der versuchte Benutzername): es wird hier
/// beim Erzeugen bereinigt (Steuerzeichen ersetzt), sodass die Zeile nicht fuer Log-/Konsolen-Injection
/// missbraucht werden kann.</para>
/// </summary>
public sealed record LoginActivityEvent : ServerEvent
{
    /// <summary>
    /// Laengenlimit des 'Account'-Felds.
    /// </summary>
    public const int MaxAccountLength = 128;
    public const int MaxClientInfoLength = 300;
    public const int MaxFailureReasonLength = 300;

    public LoginActivityEvent(
        DateTimeOffset TimestampUtc,
        Guid? PrincipalId,
        Guid? TenantId,
        string? Account,
        string? Protocol,
        string? Method,
        bool Success,
        string? RemoteIp,
        string? ClientInfo,
        string? FailureReason)
        : base(TimestampUtc)
    {
        this.PrincipalId = PrincipalId;
        this.TenantId = TenantId;
        this.Protocol = Protocol;
        this.Method = Method;
        this.Success = Success;
        this.RemoteIp = RemoteIp;
        // Both this path and the init accessors apply the same sanitizer, so construction, object
        // initializers and with-expressions all keep the invariant.
        _account = SanitizeForLog(Account, MaxAccountLength) ?? string.Empty;
        _clientInfo = SanitizeForLog(ClientInfo, MaxClientInfoLength);
        _failureReason = SanitizeForLog(FailureReason, MaxFailureReasonLength);
    }

    public Guid? PrincipalId { get; init; }
    public Guid? TenantId { get; init; }
    public string? Protocol { get; init; }
    public string? Method { get; init; }
    public bool Success { get; init; }
    public string? RemoteIp { get; init; }

    /// <summary>
    /// Der versuchte Konto-Name — immer bereinigt/gekappt (siehe <see cref="SanitizeForLog(string?, int)"/> und
    /// <see cref="MaxAccountLength"/>); der Public-Init ist die Fail-safe-Grenze. Das gestuetzte Backing-Feld
    /// haelt die Invariante unabhaengig von init-Ordnung/Konstruktor — ein blosser Konstruktor-Pfad wuerde sie
    /// sonst brechen.
    /// </summary>
    public string Account
    {
        get => _account;
        // Null becomes empty, so Account is never null.
        init => _account = SanitizeForLog(value, MaxAccountLength) ?? string.Empty;
    }

    /// <summary>Selbstangabe des Clients. Bereinigt + auf
    /// <see cref="MaxClientInfoLength"/> begrenzt — angreifer-kontrollierter Freitext, vor Einzug in den
    /// strukturierten Log-Sink bereinigt.</summary>
    public string? ClientInfo
    {
        get => _clientInfo;
        init => _clientInfo = SanitizeForLog(value, MaxClientInfoLength);
    }

    /// <summary>Fehlermeldung — vom Aufrufer eine generische Ursache, NIEMALS Secrets.</summary>
    public string? FailureReason
    {
        get => _failureReason;
        init => _failureReason = SanitizeForLog(value, MaxFailureReasonLength);
    }

    private readonly string? _failureReason;

    private readonly string? _clientInfo;

    private readonly string _account;

    /// <summary>
    /// Ersetzt Steuerzeichen durch <c>\xNN</c>-/<c>\uNNNN</c>-Escapes, damit ein
    /// angreifer-kontrollierter Wert die Log-/Konsolen-Zeile nicht faelschen kann. Gekappt auf
    /// <paramref name="maxLength"/> (+ Ellipsis).
    /// </summary>
    public static string? SanitizeForLog(string? value, int maxLength)
    {
        // Null stays null so optional fields keep their absence; only Account turns it into an
        // empty string.
        if (value is null) return null;
        // The extra 8 leave room for the ellipsis and a trailing escape.
        var sb = new StringBuilder(Math.Min(value.Length, maxLength) + 8);
        foreach (var c in value)
        {
            // Checked before each character, so the ellipsis is added only when input remains; a
            // value of exactly maxLength plain characters comes back unchanged. An escape appended
            // at maxLength - 1 can push the result past the limit, e.g. with 128: 127 + 6 + 3 =
            // 136 characters.
            if (sb.Length >= maxLength)
            {
                sb.Append("...");
                break;
            }
            if (char.IsControl(c))
            {
                // A line feed becomes the four characters \x0A, so CR/LF can no longer start a
                // forged log line.
                sb.Append(c <= 0xFF ? $"\\x{(int)c:X2}" : $"\\u{(int)c:X4}");
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Hand-written because the record has no primary constructor; it yields the sanitized values,
    /// not the raw inputs.
    /// </summary>
    public void Deconstruct(
        out DateTimeOffset TimestampUtc,
        out Guid? PrincipalId,
        out Guid? TenantId,
        out string Account,
        out string? Protocol,
        out string? Method,
        out bool Success,
        out string? RemoteIp,
        out string? ClientInfo,
        out string? FailureReason)
    {
        TimestampUtc = this.TimestampUtc;
        PrincipalId = this.PrincipalId;
        TenantId = this.TenantId;
        Account = this.Account;
        Protocol = this.Protocol;
        Method = this.Method;
        Success = this.Success;
        RemoteIp = this.RemoteIp;
        ClientInfo = this.ClientInfo;
        FailureReason = this.FailureReason;
    }
}
