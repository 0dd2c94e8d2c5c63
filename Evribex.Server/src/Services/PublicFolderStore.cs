/*
 * Plain data shapes for public folders: a folder record with its tenant, optional parent, default
 * role and per-principal role list, a tenant-principal pair record, and a result record that
 * carries either a folder or an error code with a message.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Evribex.Server.Services;

public sealed class PublicFolderPermission
{
    public Guid PrincipalId { get; set; }
    public PublicFolderRole Role { get; set; }
}

public sealed class PublicFolderRecord
{
    /// <summary>
    /// Version 7 GUIDs embed a timestamp, so new ids sort roughly by creation time.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public Guid TenantId { get; set; }
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "mail";
    public PublicFolderRole DefaultRole { get; set; } = PublicFolderRole.Reviewer;
    public List<PublicFolderPermission> Permissions { get; set; } = [];
    public Guid? MailboxId { get; set; }
    public string? DavSlug { get; set; }
    public string? MailAddress { get; set; }
    public long? QuotaBytes { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class PublicFolderStoreRecord
{
    public Guid TenantId { get; set; }
    public Guid PrincipalId { get; set; }
}

public sealed record PublicFolderResult(bool Ok, PublicFolderRecord? Folder = null, string? Error = null, string? Message = null)
{
    /// <summary>
    /// A failure carries no folder; Ok is false and Error holds the code.
    /// </summary>
    public static PublicFolderResult Fail(string code, string message) => new(false, Error: code, Message: message);
}
