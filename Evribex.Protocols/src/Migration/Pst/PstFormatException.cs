namespace Evribex.Protocols.Migration.Pst;

/// <summary>PST-Ausnahmetyp; die `IOException`-Basis sorgt für einheitliche
/// Fehlerbehandlung beim Import.</summary>
public sealed class PstFormatException : IOException
{
    /// <summary>
    /// As an IOException, format errors are caught together with read failures.
    /// </summary>
    public PstFormatException(string message) : base(message) { }
}
