using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Domain;
namespace Evribex.Protocols.Jmap;

public sealed class JmapMethodException : Exception
{
    public string Type { get; }

    public JsonObject Extra { get; }

    public JmapMethodException(string type, string description = null)
        : base(description ?? type)
    {
        Type = type;
    }

    public JsonObject ToJson()
    {
        // Property names stay case-sensitive so keys that differ only in case remain distinct
        // members.
        JsonObject jsonObject = new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = false })
        {
            ["type"] = Type
        };
        // The description is omitted when it would only repeat the type, so a message equal to
        // Type adds nothing to the JSON.
        if (!string.IsNullOrEmpty(base.Message) && base.Message != Type)
        {
            jsonObject["description"] = base.Message;
        }
        if (Extra != null)
        {
            // Extra keys are written after type and description, so an Extra entry named "type" or
            // "description" replaces those values.
            foreach (KeyValuePair<string, JsonNode> item in Extra)
            {
                // Extra values are deep-cloned because a JsonNode can have only one parent;
                // attaching the original would throw once it already belongs to Extra.
                jsonObject[item.Key] = item.Value?.DeepClone();
            }
        }
        return jsonObject;
    }
}
public sealed record JmapResponse(string Name, JsonObject Arguments);
public sealed class JmapRequestLimitException : Exception
{
    public const string ProblemType = "urn:ietf:params:jmap:error:limit";

    public string Limit { get; }

    public JmapRequestLimitException(string limit, string description)
        : base(description)
    {
        Limit = limit;
    }

    /// <summary>
    /// Builds a problem-details object with the fixed limit error type and status 400, using the
    /// exception message as detail.
    /// </summary>
    public JsonObject ToProblem() => new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = false })
    {
        ["type"] = "urn:ietf:params:jmap:error:limit",
        ["limit"] = Limit,
        ["status"] = 400,
        ["detail"] = base.Message
    };
}
public sealed class JmapUploadLimitException : Exception
{
    public bool OverQuota { get; }

    public long Limit { get; }

    public JmapUploadLimitException(bool overQuota, long limit, string message)
        : base(message)
    {
        OverQuota = overQuota;
        Limit = limit;
    }
}
        public sealed class JmapBlobTooLargeException : Exception
        {
            public long Limit { get; }

            public JmapBlobTooLargeException(long limit)
                : base($"The blob exceeds {limit} octets.")
            {
                Limit = limit;
            }
        }
        /// <summary>Content of a blob: either an in-memory payload (small objects) or a stream opener
        /// (MIME parts — potentially huge), with the declared length when known. Blob callers that must
        /// materialise use ReadAllBytesAsync, which enforces the caller's size bound.</summary>
        public sealed class JmapBlobContent
        {
            /// <summary>Default cap for ReadAllBytesAsync: a stream read that exceeds it throws
            /// rather than buffering.</summary>
            public const long MaxBufferedBytes = 50_000_000L;

            private readonly byte[] _data;
            private readonly Func<CancellationToken, Task<Stream>> _open;

            public JmapBlobContent(byte[] data, string type)
            {
                _data = data; Type = type; Length = data.Length;
            }

            public JmapBlobContent(Func<CancellationToken, Task<Stream>> open, long? length, string type)
            {
                _open = open; Type = type; Length = length;
            }

            public string Type { get; }

            public long? Length { get; }

            /// <summary>
            /// In-memory content is served through a fresh read-only stream on each call;
            /// stream-backed content calls the opener each time.
            /// </summary>
            public async Task<Stream> OpenReadAsync(CancellationToken ct) =>
                _data != null ? new MemoryStream(_data, writable: false) : await _open(ct).ConfigureAwait(false);

            /// <summary>Materialise, refusing (typed JmapBlobTooLargeException) rather than buffering
            /// past maxBytes — both the declared length and the actual stream are checked.</summary>
            public async Task<byte[]> ReadAllBytesAsync(CancellationToken ct, long maxBytes = MaxBufferedBytes)
            {
                // A declared length over the cap fails fast without opening the stream; this also
                // applies to in-memory payloads, whose Length is the array length.
                if (Length is { } declared && declared > maxBytes)
                    throw new JmapBlobTooLargeException(maxBytes);
                // In-memory payloads are returned as the same array, not a copy, so callers must
                // not modify it.
                if (_data != null)
                    return _data;
                // An opener that yields null is reported as a missing blob rather than as an empty
                // one.
                var stream = await _open(ct).ConfigureAwait(false)
                    ?? throw new FileNotFoundException("The blob is no longer stored.");
                await using var _ = stream;
                // Capacity uses the declared length capped at maxBytes, so a declared 10 MB blob
                // under a 50 MB cap preallocates 10 MB; with no declared length it starts at zero
                // and grows.
                using var ms = new MemoryStream(Length is { } l ? (int)Math.Min(l, maxBytes) : 0);
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    // The check runs before each write, so the buffer never holds more than
                    // maxBytes even when the declared length was absent or understated; with a
                    // 50_000_000 cap a chunk that would bring the total to 50_000_001 throws.
                    if (ms.Length + read > maxBytes)
                        throw new JmapBlobTooLargeException(maxBytes);
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
/// <summary>Per-Call context (createdIds are per Call).</summary>
public sealed class JmapCallContext
{
    public required Principal User { get; init; }

    /// <summary>Capability URIs from the request "using".</summary>
    public required IReadOnlySet<string> Using { get; init; }

    /// <summary>CreationId → assigned id; also resolves '#'-prefixed back-references.</summary>
    public required Dictionary<string, string> CreatedIds { get; init; }

    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>This server's own name.</summary>
    public string ServerHostName { get; init; } = string.Empty;

    /// <summary>
    /// Set per call alongside the user and cancellation token; nothing here assigns it a default.
    /// </summary>
    public JmapService Service { get; init; }

    public CancellationToken Ct { get; init; }

    public string ResolveId(string raw)
    {
        // Only '#'-prefixed values are back-references; anything else, including null, passes
        // through unchanged.
        if (raw == null || !raw.StartsWith('#')) return raw;
        // The '#'-prefixed key is tried first, then the bare creation id, so both forms of
        // recording resolve; an unknown reference yields null, while a null or plain id comes back
        // unchanged.
        return CreatedIds.TryGetValue(raw, out var id)
            ? id
            : CreatedIds.TryGetValue(raw[1..], out id) ? id : null;
    }

    public void RecordCreated(string creationId, string id)
    {
        CreatedIds[creationId] = id;
        // Both the bare and the '#'-prefixed key are stored so ResolveId finds the id either way;
        // recording the same creation id again overwrites the earlier id.
        CreatedIds["#" + creationId] = id;
    }

    /// <summary>Upload creation ids — Blob method calls back-reference blob ids ("#uOne"), which live
    /// in a separate space from other creation ids.</summary>
    public Dictionary<string, string> CreatedBlobIds { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Recording the same upload creation id again overwrites the earlier blob id.
    /// </summary>
    public void RecordCreatedBlob(string creationId, string blobId) =>
        CreatedBlobIds[creationId] = blobId;

    /// <summary>Resolve a blob id that may be an upload back-reference ("#id").</summary>
    public string ResolveBlobId(string raw)
    {
        if (raw == null || !raw.StartsWith('#')) return raw;
        // Blob back-references are looked up only by the bare creation id, because
        // RecordCreatedBlob stores no '#' key; an unknown reference yields null.
        return CreatedBlobIds.TryGetValue(raw[1..], out var id) ? id : null;
    }
}

/// <summary>Accumulates the session's account table as extensions contribute (RFC 8620 §2).</summary>
public sealed class JmapAccountEntry
{
    public bool IsPersonal { get; set; }

    /// <summary>Account-level isReadOnly; true unless a contributor clears it.</summary>
    public bool IsReadOnly { get; set; } = true;

    public required string Name { get; set; }

    public JsonObject Capabilities { get; } =
        new JsonObject(new JsonNodeOptions { PropertyNameCaseInsensitive = false });
}

public sealed class JmapSessionBuilder
{
    public JmapSessionBuilder(Principal user, string baseUrl)
    {
        User = user;
        BaseUrl = baseUrl;
    }

    public Principal User { get; }

    public string BaseUrl { get; }

    /// <summary>
    /// Account ids are compared ordinally, so ids differing only in case are separate accounts.
    /// </summary>
    public Dictionary<string, JmapAccountEntry> Accounts { get; } =
        new Dictionary<string, JmapAccountEntry>(StringComparer.Ordinal);

    public Dictionary<string, string> PrimaryAccounts { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Get-or-create the account entry.</summary>
    public JmapAccountEntry Account(string accountId, string name, bool isPersonal)
    {
        // Only the first contributor's name and isPersonal are kept; later calls for the same
        // accountId return the existing entry unchanged.
        if (!Accounts.TryGetValue(accountId, out JmapAccountEntry entry))
            Accounts[accountId] = entry = new JmapAccountEntry { Name = name, IsPersonal = isPersonal };
        return entry;
    }
}

/// <summary>A JMAP component (core/mail/calendar/chat…). The core engine iterates every installed
/// extension for the capability tokens, the session exposure and the method routing.</summary>
public interface IJmapExtension
{
    /// <summary>Capability URIs this extension contributes (e.g. "urn:ietf:params:jmap:calendars").</summary>
    IReadOnlyCollection<string> Capabilities { get; }

    /// <summary>JMAP type name → capability URI ("CalendarEvent" → "urn:ietf:params:jmap:calendars").</summary>
    IReadOnlyDictionary<string, string> Methods { get; }

    /// <summary>Contribute accounts for this principal (may contribute none).</summary>
    Task ContributeAccountsAsync(JmapSessionBuilder session, CancellationToken ct);

    /// <summary>This extension's slice of the capability's session-level info object.</summary>
    JsonObject SessionCapability(string capability, JmapSessionBuilder session) => new JsonObject();

    /// <summary>Invoke one of this extension's declared method names within a Call.</summary>
    Task<IReadOnlyList<JmapResponse>> InvokeAsync(string method, JsonObject args, JmapCallContext ctx);

    /// <summary>Sync states of this extension's types for (user, account).</summary>
    Task<IReadOnlyDictionary<string, string>> GetStatesAsync(Principal user, string accountId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());

    /// <summary>Type names this extension serves as blobs.</summary>
    IReadOnlyCollection<string> BlobTypeNames => Array.Empty<string>();

    /// <summary>The blob's content, or null if this extension doesn't hold it.</summary>
    Task<JmapBlobContent> OpenBlobAsync(Principal user, string accountId, string blobId, CancellationToken ct) =>
        Task.FromResult<JmapBlobContent>(null);

    /// <summary>RFC 9404 Blob/lookup: ids of typeName this extension indexes that contain the blob.
    /// Extensions without a containment index leave the default (empty).</summary>
    Task<IReadOnlyList<string>> LookupBlobAsync(Principal user, string accountId,
                                                string typeName, string blobId, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>This extension's accountIds for the session's blob data sources (RFC 9404).</summary>
    Task<IReadOnlyCollection<string>> AccountIdsAsync(Principal user, CancellationToken ct) =>
        Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());

    /// <summary>Whether this extension takes POST uploads for (user, account).</summary>
    Task<bool> AcceptsUploadAsync(Principal user, string accountId, CancellationToken ct) =>
        Task.FromResult(false);
}

/// <summary>Which of a principal's display aliases a JMAP Identity may edit (RFC 8621 §2).</summary>
public interface IJmapIdentityPolicy
{
    /// <summary>True when user's display aliases may be set via Identity/set, False when edits are rejected.</summary>
    bool NamesEditable(Principal user);

    /// <summary>Notify the policy that the principal's display name changed through the JMAP engine.</summary>
    void DisplayNameChanged(Principal user) { }
}
