using System.Text.Json.Serialization;
using Evribex.Core.Domain;
using Evribex.Protocols.Imap;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Server.Services.Protect;

/// <summary>
/// A point in time to restore from; <see cref="AsOfUtc"/> is <c>null</c>
/// where only the present will do.
/// </summary>
public sealed record RestorePointInTime(
    string Id,
    DateTimeOffset? AsOfUtc,
    string Kind,
    string Label);

/// <summary>
/// Only one of Mail, Dav or Backup is meant to carry the source object for an item's Kind; none of
/// these objects is serialized.
/// </summary>
public sealed class RestoreItem
{
    public RestoreItemKind Kind { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Folder { get; init; } = string.Empty;
    public string From { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public DateTimeOffset DateUtc { get; init; }
    /// <summary>
    /// A null value marks an item whose deletion time is not known.
    /// </summary>
    public DateTimeOffset? DeletedUtc { get; init; }
    public string? MessageId { get; init; }
    public string? Uid { get; init; }
    public long Size { get; init; }
    /// <summary>
    /// A SHA-256 of the item's content, held as a string.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
    public DateTimeOffset? RetainUntilUtc { get; init; }
    [JsonIgnore] public MailMessageMeta? Mail { get; init; }
    /// <summary>
    /// These runtime-only fields are left out of JSON, so any item read back from JSON has them at
    /// their defaults.
    /// </summary>
    [JsonIgnore] public SpecialUseFolder SourceSpecialUse { get; init; }
    [JsonIgnore] public DavResourceItem? Dav { get; init; }
    [JsonIgnore] public DavCollection? Collection { get; init; }
    [JsonIgnore] public DavCollectionKind CollectionKind { get; init; }
    [JsonIgnore] public DataBackupItem? Backup { get; init; }
    /// <summary>The backup snapshot the item came from.</summary>
    [JsonIgnore] public string? BackupSnapshot { get; init; }
}

/// <summary>
/// Which body field is set depends on the item's kind; the other stays null.
/// </summary>
public sealed class RestorePayload
{
    /// <summary>
    /// The SHA-256 of the stored blob.
    /// </summary>
    public string? StoredBlobSha256 { get; init; }

    /// <summary>The message body, for a message item.</summary>
    public byte[]? MailBytes { get; init; }

    /// <summary>The raw resource, for a DAV resource item.</summary>
    public string? DavRaw { get; init; }
}

/// <summary>
/// Raised when a restore needs a secret the request did not carry;
/// <see cref="Code"/> identifies the case.
/// </summary>
public sealed class RestoreSecretException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Callers can tell cases apart by Code without parsing the message.
    /// </summary>
    public string Code { get; } = code;
}
