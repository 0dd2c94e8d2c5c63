namespace Evribex.Server.Services;

/// <summary>
/// The outcome of a domain rename, returned to the caller so it can report exactly what changed.
/// </summary>
public sealed record DomainRenameResult(
    string OldName,
    string NewName,
    int AddressesRenamed,
    int AccountsRenamed,
    int ListsUpdated,
    int ForwardsUpdated,
    bool OldNameKeptAsAlias);

/// <summary>
/// Raised for a domain rename a caller should be able to act on; <see cref="Code"/> is a stable
/// identifier and <see cref="Exception.Message"/> an operator-facing reason.
/// </summary>
public sealed class DomainRenameException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Copied once from the constructor argument and has no setter, so every catch block sees the
    /// code given when thrown.
    /// </summary>
    public string Code { get; } = code;
}
