namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>The scope-controlling parameters of a delta call. Protocols supplies these: under
/// mail scopes it must serve only that mailbox's tables; the FTP scope returns its file manifest.</summary>
public sealed record DeltaRequest(
    DataRestoreSource Source,
    string ScopeKind,             // "all" | "mail" | "ftp"
    string? Domain,
    string? Mailbox,
    string? Passphrase,           // decrypts the source's signing-key material
    bool AllowUnsigned = false);
