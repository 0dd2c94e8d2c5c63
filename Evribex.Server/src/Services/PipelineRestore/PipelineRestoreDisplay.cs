namespace Evribex.Server.Services.PipelineRestore;

/// <summary>
/// The one presentation of a restore source that leaves the server. Every
/// answer to the browser (backup list, run state, dry run) and every audit
/// entry against the same instance has to carry the same text, so a lookup
/// table that keys on the source sees one source, not three spellings of it.
/// Local paths pass unchanged; web locations lose their query string.
/// </summary>
public static class PipelineRestoreDisplay
{
    public static string Source(string source)
    {
        var index = source.IndexOf('?');
        return index < 0 || !source.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? source
            : source[..index] + "?...";
    }
}
