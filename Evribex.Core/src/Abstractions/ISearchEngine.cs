using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

/// <summary>
/// A message in the search index (metadata plus flattened text content).
/// </summary>
public sealed record IndexedDocument(
    Guid MessageId,
    Guid PrincipalId,
    Guid MailboxId,
    long Uid,
    DateTimeOffset InternalDateUtc,
    long SizeBytes,
    string From,
    string To,
    string Cc,
    string Subject,
    string BodyText,
    string AttachmentNames,
    string AttachmentText);

/// <summary>
/// Full-text search engine.
/// </summary>
public interface ISearchEngine
{
    /// <summary>Create tables/indexes.</summary>
    Task InitializeSchemaAsync(CancellationToken cancellationToken = default);

    /// <summary>Add or replace a document in the index.</summary>
    Task IndexMessageAsync(IndexedDocument document, CancellationToken cancellationToken = default);

    /// <summary>
    /// Full-text search; returns the matching hits.
    /// </summary>
    Task<IReadOnlyList<SearchHit>> SearchAsync(SearchQuery query, CancellationToken cancellationToken = default);

    /// <summary>Update the OCR/attachment-extracted text on an existing index row.</summary>
    Task UpdateAttachmentOcrTextAsync(Guid messageId, string aggregatedAttachmentText, CancellationToken cancellationToken = default);

    /// <summary>Remove a message from the index.</summary>
    Task RemoveMessageAsync(Guid messageId, CancellationToken cancellationToken = default);

    /// <summary>Re-point an existing index row at a different (principal, mailbox, uid).</summary>
    Task ReassignMessageAsync(Guid messageId, Guid principalId, Guid mailboxId, long uid, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>
/// Raised when an e-mail address cannot be registered because another
/// principal already owns it.
/// </summary>
public sealed class AddressConflictException : InvalidOperationException
{
    public AddressConflictException(string address, Guid ownerPrincipalId, string ownerName, bool isPrimary)
        : base($"The address '{address}' is already in use.")
    {
        Address = address;
        OwnerPrincipalId = ownerPrincipalId;
        OwnerName = ownerName;
        IsPrimary = isPrimary;
    }

    /// <summary>The address that could not be registered.</summary>
    public string Address { get; }

    /// <summary>Id of the principal who currently owns the address.</summary>
    public Guid OwnerPrincipalId { get; }

    /// <summary>Name of the owner.</summary>
    public string OwnerName { get; }

    /// <summary>True when the conflicting assignment is the owner's primary address.</summary>
    public bool IsPrimary { get; }
}
