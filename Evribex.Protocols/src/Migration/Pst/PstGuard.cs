using System;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>Fängt Parser-Ausnahmen beschädigter Elemente ab, damit der Import fortsetzen kann.</summary>
public static class PstGuard
{
    /// <summary>
    /// Only argument, overflow and format exceptions become PstFormatException; any other exception
    /// passes through unchanged.
    /// </summary>
    public static T Run<T>(Func<T> f)
    {
        try { return f(); }
        catch (Exception ex) when (ex is ArgumentException or OverflowException or FormatException)
        { throw new PstFormatException("Element ist beschädigt: " + ex.Message); }
    }
}
