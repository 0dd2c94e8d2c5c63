namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>The scope-controlling parameters of a delta call. Protocols (H4) supplies these (§15.4): under
/// mail scopes it must serve only that mailbox's tables (M151); the FTP scope returns its file manifest (M21).</summary>
public sealed record DeltaRequest(
    DataRestoreSource Source,
    string ScopeKind,             // "all" | "mail" | "ftp"
    string? Domain,
    string? Mailbox,
    string? Passphrase,           // decrypts the source's signing-key material
    bool AllowUnsigned = false);
