/*
 * Declares the request shapes the audience and campaign service accepts for books, contacts,
 * topics, broadcasts, the subscribe form and preference updates, plus two private token payload
 * records. Every request property is nullable and settable, so a field left out of the input stays
 * null rather than taking a default value. The two records are private, so only this class builds
 * or reads them.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Storage;


namespace Evribex.Server.Services;


/// <summary>
/// Books (contacts), subscription topics, broadcast campaigns + worker.
/// </summary>
public sealed partial class EspAudienceAndCampaignService : BackgroundService, IEspTopicSuppressionCheck
{
    // ─────────────────────────────────────────────────────────── DTOs (API + JSON)

    public sealed class BookCreateRequest
    {
        public string? Name { get; set; }
        /// <summary>
        /// Key appears only on the create request; BookPatchRequest has no Key, so a book's key
        /// cannot be changed through a patch.
        /// </summary>
        public string? Key { get; set; }
        public string? Description { get; set; }
    }


    public sealed class BookPatchRequest
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
    }


    public sealed class ContactUpsertRequest
    {
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Locale { get; set; }
        public IReadOnlyList<string>? Tags { get; set; }
        public IReadOnlyDictionary<string, string>? Attributes { get; set; }
    }


    /// <summary>
    /// Unlike ContactUpsertRequest this shape has no Email, so a patch cannot change a contact's
    /// address, and it adds Status and the AddTags flag that the upsert shape lacks.
    /// </summary>
    public sealed class ContactPatchRequest
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Locale { get; set; }
        public string? Status { get; set; }
        public bool? AddTags { get; set; }
        public IReadOnlyList<string>? Tags { get; set; }
        public IReadOnlyDictionary<string, string>? Attributes { get; set; }
    }


    public sealed class TopicCreateRequest
    {
        /// <summary>
        /// Key is only settable at creation, since TopicPatchRequest has no Key property.
        /// </summary>
        public string? Key { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Kind { get; set; }
        public bool? ShowOnSubscribePage { get; set; }
        public int? SortOrder { get; set; }
    }


    public sealed class TopicPatchRequest
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Kind { get; set; }
        public bool? ShowOnSubscribePage { get; set; }
        public int? SortOrder { get; set; }
    }


    public sealed class BroadcastCreateRequest
    {
        public string? Name { get; set; }
        public string? Subject { get; set; }
        public Guid? TemplateId { get; set; }
        public string? SenderDomain { get; set; }
        public string? AudienceQuery { get; set; }
    }


    public sealed class SubscribeFormRequest
    {
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public IReadOnlyList<string>? Topics { get; set; }
        public string? Honeypot { get; set; }
        public bool? DoubleOptIn { get; set; }
        public bool? Unsubscribe { get; set; }
        public bool? MarketingOnly { get; set; }
        public bool? TransactionalOnly { get; set; }
        public bool? Resend { get; set; }
    }


    public sealed class PreferencesRequest
    {
        public Guid? TenantId { get; set; }
        public IReadOnlyList<string>? UnsubscribedTopics { get; set; }
    }

    /// <summary>
    /// Positional record whose last four parameters default to null, so a payload can be built from
    /// the first six values alone; record equality compares all ten.
    /// </summary>
    private sealed record DoiTokenPayload(
        Guid t,
        Guid a,
        string e,
        string l,
        string d,
        long exp,
        string? src = null,
        string? tpl = null,
        string? r = null,
        DateTimeOffset? iat = null);

    /// <summary>
    /// Unlike the optional fields of DoiTokenPayload, the nullable s has no default, so every
    /// construction must pass it explicitly, even when it is null.
    /// </summary>
    private sealed record PreferencesTokenPayload(
        Guid t,
        string e,
        string d,
        long exp,
        Guid? s);
}
