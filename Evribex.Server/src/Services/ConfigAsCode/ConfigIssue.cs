using System.Text;

namespace Evribex.Server.Services.ConfigAsCode;

/// <summary>One diagnostic from the config-as-code pipeline.</summary>
/// <param name="Severity">"error" or "warning".</param>
/// <param name="Message">Human-readable explanation.</param>
/// <param name="Kind">Entity the issue is about, when applicable.</param>
/// <param name="Name">That entity's canonical name.</param>
/// <param name="Field">Path within the entity.</param>
/// <param name="Source">File that declared the entity or the defect.</param>
public sealed record ConfigIssue(
    string Severity,
    string Message,
    string? Kind = null,
    string? Name = null,
    string? Field = null,
    string? Source = null)
{
    public static ConfigIssue Error(string message, string? kind = null, string? name = null, string? field = null,
        string? source = null) => new("error", message, kind, name, field, source);

    public static ConfigIssue Warning(string message, string? kind = null, string? name = null, string? field = null,
        string? source = null) => new("warning", message, kind, name, field, source);

    /// <summary>
    /// Format is "source: kind name.field: message". Each prefix appears only when its value is
    /// non-empty, e.g. "a.yaml: route api.timeout: must be positive".
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();

        if (Source is { Length: > 0 })
            sb.Append(Source).Append(": ");
        // Name and Field print only when Kind is set, so a Name or Field given without a Kind is
        // dropped from the text.
        if (Kind is { Length: > 0 })
            sb.Append(Kind).Append(' ').Append(Name)
              .Append(Field is { Length: > 0 } ? "." + Field : string.Empty).Append(": ");
        sb.Append(Message);

        return sb.ToString();
    }
}
