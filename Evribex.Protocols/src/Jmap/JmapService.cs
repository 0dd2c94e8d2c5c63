/*
 * Serves JMAP for one mail server: it builds the session resource, runs a request's method calls
 * in order, and stores and serves uploaded and message blobs. Each method call goes through "#"
 * result-reference resolution and is then sent to the first installed extension that declares its
 * name. Per-user counters, guarded by one lock, cap how many requests and uploads run at once. A
 * slot is taken before work starts and is given back on dispose. Extensions are always asked in
 * registration order, so on a clash the earlier one wins for dispatch and blob lookup, and the
 * later one wins for merged states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Jmap;

/// <summary>
/// The JMAP core engine (RFC 8620): builds the session resource from the installed extensions,
/// runs a request's method calls through the extension that declares each method, and holds
/// the account's uploaded blobs.
/// </summary>
public sealed class JmapService
{
    private const string CoreCapability = "urn:ietf:params:jmap:core";
    private const int MaxConcurrentUpload = 4;
    private const int MaxConcurrentRequests = 4;
    /// <summary>
    /// Of these limits, only the call count and the two concurrency counts are enforced in this
    /// class; the others are only advertised in the session resource.
    /// </summary>
    private const int MaxCallsInRequest = 16;
    private const long MaxSizeUpload = 50_000_000L;
    private const long MaxSizeRequest = 10_000_000L;
    private const int MaxObjectsInGet = 500;
    private const int MaxObjectsInSet = 500;

    private readonly IMailStore _store;
    private readonly IBlobStore _blobs;
    /// <summary>
    /// Running counts, keyed by user and by request versus upload, so the two limits are counted
    /// apart. An entry is removed when its count drops to zero.
    /// </summary>
    private readonly Dictionary<(Guid User, bool Upload), int> _inFlight = new();
    private readonly object _inFlightLock = new();

    public JmapService(IEnumerable<IJmapExtension> extensions, IMailStore store, IBlobStore blobs)
    {
        // Copied once here, so the dispatch order cannot change after construction.
        Extensions = extensions.ToList();
        _store = store;
        _blobs = blobs;
    }

    /// <summary>The installed extensions, in registration order.</summary>
    public IReadOnlyList<IJmapExtension> Extensions { get; }

    /// <summary>Blobs an account uploaded, with their type and size, for 24 hours.</summary>
    public JmapUploadRegistry Uploads { get; } = new JmapUploadRegistry();

    public async Task<JsonObject> BuildSessionResourceAsync(Principal user, string baseUrl, CancellationToken ct)
    {
        var own = user.Id.ToString("D");
        var session = new JmapSessionBuilder(user, baseUrl);
        // The user's own account is always writable, carries the core capability and is the
        // primary core account. It is added before extensions contribute, so it is always present.
        var ownEntry = session.Account(own, user.Name, isPersonal: true);
        ownEntry.IsReadOnly = false;
        ownEntry.Capabilities[CoreCapability] = new JsonObject();
        session.PrimaryAccounts[CoreCapability] = own;
        // Accounts must all be contributed before the capability loop, because SessionCapability
        // receives the finished builder.
        foreach (var extension in Extensions)
            await extension.ContributeAccountsAsync(session, ct).ConfigureAwait(false);

        var capabilities = new JsonObject
        {
            [CoreCapability] = new JsonObject
            {
                ["maxSizeUpload"] = MaxSizeUpload,
                ["maxConcurrentUpload"] = MaxConcurrentUpload,
                ["maxSizeRequest"] = MaxSizeRequest,
                ["maxConcurrentRequests"] = MaxConcurrentRequests,
                ["maxCallsInRequest"] = MaxCallsInRequest,
                ["maxObjectsInGet"] = MaxObjectsInGet,
                ["maxObjectsInSet"] = MaxObjectsInSet,
                ["collationAlgorithms"] = new JsonArray("i;ascii-numeric", "i;ascii-casemap", "i;unicode-casemap")
            }
        };
        foreach (var extension in Extensions)
        {
            foreach (var capability in extension.Capabilities)
            {
                var slice = extension.SessionCapability(capability, session);
                // When an extension declares a capability already present, including core, its
                // keys are merged in and overwrite equal keys. Otherwise its slice is added whole.
                if (capabilities[capability] is JsonObject existing)
                {
                    foreach (var (key, value) in slice.ToList())
                        existing[key] = value?.DeepClone();
                }
                else
                {
                    capabilities[capability] = slice.DeepClone();
                }
            }
        }

        var accounts = new JsonObject();
        foreach (var (id, entry) in session.Accounts)
        {
            accounts[id] = new JsonObject
            {
                ["name"] = entry.Name,
                ["isPersonal"] = entry.IsPersonal,
                ["isReadOnly"] = entry.IsReadOnly,
                ["accountCapabilities"] = entry.Capabilities.DeepClone()
            };
        }
        var primary = new JsonObject();
        foreach (var (capability, id) in session.PrimaryAccounts)
            primary[capability] = id;

        var result = new JsonObject
        {
            ["capabilities"] = capabilities,
            ["accounts"] = accounts,
            ["primaryAccounts"] = primary,
            ["username"] = user.Name,
            ["apiUrl"] = $"{baseUrl}/jmap",
            ["downloadUrl"] = $"{baseUrl}/jmap/download/{{accountId}}/{{blobId}}/{{name}}?accept={{type}}",
            ["uploadUrl"] = $"{baseUrl}/jmap/upload/{{accountId}}/",
            ["eventSourceUrl"] = $"{baseUrl}/jmap/events?types={{types}}&closeafter={{closeafter}}&ping={{ping}}"
        };
        // Computed the same way as the sessionState of every response, so a client can compare the
        // two.
        result["state"] = SessionState(user);
        return result;
    }

    /// <summary>
    /// The session's state string, the same in the session resource and in every response's
    /// sessionState: it changes with the user and the installed capabilities.
    /// </summary>
    private string SessionState(Principal user) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            user.Id.ToString("D") + "|" + string.Join(",", Extensions.SelectMany(e => e.Capabilities)))))[..16].ToLowerInvariant();

    /// <summary>
    /// Runs the method calls of one request in order. A method error answers that call with an
    /// "error" response and the request goes on; a limit breach refuses the whole request.
    /// </summary>
    public async Task<JsonObject> ProcessRequestAsync(Principal user, JsonObject request, string serverHostName,
        CancellationToken ct, string resultReferenceBaseUrl = "")
    {
        // Shape errors and limit breaches throw before any call runs, and the caller then refuses
        // the whole request.
        if (request["using"] is not JsonArray usingArray || request["methodCalls"] is not JsonArray calls)
            throw new JmapRequestLimitException("notRequest", "A request needs using and methodCalls.");
        if (calls.Count > MaxCallsInRequest)
            throw new JmapRequestLimitException("maxCallsInRequest",
                $"At most {MaxCallsInRequest} method calls are allowed in one request.");
        // The slot is disposed when the method exits by any path, exceptions included. A fifth
        // concurrent request from the same user gets null and is refused.
        using var slot = TryEnterRequest(user, upload: false)
            ?? throw new JmapRequestLimitException("maxConcurrentRequests",
                $"At most {MaxConcurrentRequests} requests may run at the same time.");

        var usingSet = usingArray.Select(u => u?.GetValue<string>()).Where(u => u != null)
            .ToHashSet(StringComparer.Ordinal)!;
        var createdIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // Entries whose value is null or not a string are skipped.
        if (request["createdIds"] is JsonObject given)
            foreach (var (key, value) in given)
                if (value?.GetValue<string>() is { } id) createdIds[key] = id;

        var ctx = new JmapCallContext
        {
            User = user,
            Using = usingSet!,
            CreatedIds = createdIds,
            BaseUrl = resultReferenceBaseUrl,
            ServerHostName = serverHostName,
            Service = this,
            Ct = ct
        };

        var responses = new JsonArray();
        foreach (var callNode in calls)
        {
            ct.ThrowIfCancellationRequested();
            // A malformed call throws out of the loop, so calls before it have already run but the
            // request gets no response.
            if (callNode is not JsonArray call || call.Count != 3
                || call[0]?.GetValue<string>() is not { } name || call[1] is not JsonObject rawArgs
                || call[2]?.GetValue<string>() is not { } callId)
                throw new JmapRequestLimitException("notRequest", "Each method call is [name, arguments, id].");

            IReadOnlyList<JmapResponse> results;
            try
            {
                // Cloned because resolution edits the arguments, and because the arguments may end
                // up in the response array, which needs a node without a parent.
                var args = ResolveResultReferences((JsonObject)rawArgs.DeepClone(), responses);
                results = await InvokeAsync(name, args, ctx).ConfigureAwait(false);
            }
            catch (JmapMethodException ex)
            {
                // Only JmapMethodException becomes a per-call error. Any other exception ends the
                // whole request.
                results = [new JmapResponse("error", ex.ToJson())];
            }
            // One call can yield several responses, and each one carries the call's id.
            foreach (var result in results)
                responses.Add(new JsonArray(result.Name, result.Arguments, callId));
        }

        var response = new JsonObject
        {
            ["methodResponses"] = responses,
            ["sessionState"] = SessionState(user)
        };
        // createdIds is echoed only when the request sent it. Keys starting with '#' are left out.
        if (request["createdIds"] is not null)
        {
            var created = new JsonObject();
            foreach (var (key, value) in createdIds.Where(kv => !kv.Key.StartsWith('#')))
                created[key] = value;
            response["createdIds"] = created;
        }
        return response;
    }

    private async Task<IReadOnlyList<JmapResponse>> InvokeAsync(string name, JsonObject args, JmapCallContext ctx)
    {
        // Core/echo is answered here without any extension, and whatever capabilities are listed
        // in using do not affect it.
        if (name == "Core/echo")
            return [new JmapResponse("Core/echo", args)];
        foreach (var extension in Extensions)
        {
            if (!extension.Methods.TryGetValue(name, out var capability)) continue;
            // A method that is installed but whose capability is missing from using is still
            // reported as unknownMethod.
            if (!ctx.Using.Contains(capability))
                throw new JmapMethodException("unknownMethod", $"{name} needs the capability {capability} in using.");
            return await extension.InvokeAsync(name, args, ctx).ConfigureAwait(false);
        }
        // No extension declares the name.
        throw new JmapMethodException("unknownMethod");
    }

    /// <summary>RFC 8620 §3.7: "#name" arguments take a value from an earlier response.</summary>
    private static JsonObject ResolveResultReferences(JsonObject args, JsonArray responses)
    {
        // A snapshot is taken because the loop removes and adds keys on args.
        foreach (var (key, value) in args.ToList())
        {
            if (!key.StartsWith('#')) continue;
            var plain = key[1..];
            // The plain and "#" forms of one argument may not be given together.
            if (args.ContainsKey(plain))
                throw new JmapMethodException("invalidArguments", $"Both {plain} and {key} are given.");
            if (value is not JsonObject reference
                || reference["resultOf"]?.GetValue<string>() is not { } resultOf
                || reference["name"]?.GetValue<string>() is not { } refName
                || reference["path"]?.GetValue<string>() is not { } path)
                throw new JmapMethodException("invalidResultReference");
            // The source is the first earlier response whose call id and name both match. Later
            // calls are not yet in responses, so a reference can only point backwards.
            var source = responses.OfType<JsonArray>().FirstOrDefault(r =>
                r[2]?.GetValue<string>() == resultOf && r[0]?.GetValue<string>() == refName)
                ?? throw new JmapMethodException("invalidResultReference", $"No {refName} response for {resultOf}.");
            var resolved = EvaluatePointer(source[1], path.Split('/').Skip(1).ToArray(), 0)
                ?? throw new JmapMethodException("invalidResultReference", $"The path {path} does not resolve.");
            args.Remove(key);
            args[plain] = resolved.DeepClone();
        }
        return args;
    }

    /// <summary>JSON pointer with the JMAP "*" extension, which maps over an array and flattens.</summary>
    private static JsonNode? EvaluatePointer(JsonNode? node, string[] parts, int index)
    {
        if (index == parts.Length) return node;
        // "~1" is replaced before "~0", as JSON Pointer requires, so "~01" yields "~1" and not
        // "/".
        var part = parts[index].Replace("~1", "/").Replace("~0", "~");
        switch (node)
        {
            case JsonArray array when part == "*":
                var flat = new JsonArray();
                foreach (var item in array)
                {
                    var value = EvaluatePointer(item, parts, index + 1);
                    if (value is JsonArray inner)
                        foreach (var v in inner) flat.Add(v?.DeepClone());
                    else
                        flat.Add(value?.DeepClone());
                }
                return flat;
            // An index must parse as an int and lie within the array. Otherwise the match falls
            // through to default and the pointer gives null.
            case JsonArray array when int.TryParse(part, out var i) && i >= 0 && i < array.Count:
                return EvaluatePointer(array[i], parts, index + 1);
            case JsonObject obj when obj.TryGetPropertyValue(part, out var child):
                return EvaluatePointer(child, parts, index + 1);
            default:
                return null;
        }
    }

    /// <summary>
    /// Takes a request or upload slot for the user; null when the user already has the maximum
    /// running. Disposing the slot gives it back.
    /// </summary>
    public IDisposable? TryEnterRequest(Principal user, bool upload)
    {
        var key = (user.Id, upload);
        var max = upload ? MaxConcurrentUpload : MaxConcurrentRequests;
        lock (_inFlightLock)
        {
            // A missing key reads as zero running.
            _inFlight.TryGetValue(key, out var running);
            if (running >= max) return null;
            _inFlight[key] = running + 1;
        }
        return new Slot(this, key);
    }

    /// <summary>
    /// Returned by TryEnterRequest; each instance gives back exactly one count.
    /// </summary>
    private sealed class Slot(JmapService owner, (Guid User, bool Upload) key) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Interlocked.Exchange makes a second Dispose a no-op, so a count is never given back
            // twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (owner._inFlightLock)
            {
                // The count is decremented while above one and the entry is removed at one, which
                // keeps the dictionary from growing with idle users.
                if (owner._inFlight.TryGetValue(key, out var running) && running > 1)
                    owner._inFlight[key] = running - 1;
                else
                    owner._inFlight.Remove(key);
            }
        }
    }

    /// <summary>Whether the user may upload into the account: their own, or one an extension takes uploads for.</summary>
    public async Task<bool> MayUploadAsync(Principal user, string accountId, CancellationToken ct)
    {
        // The own account is matched by the id's "D" format, the same form used in the session
        // resource.
        if (accountId == user.Id.ToString("D")) return true;
        foreach (var extension in Extensions)
            if (await extension.AcceptsUploadAsync(user, accountId, ct).ConfigureAwait(false))
                return true;
        return false;
    }

    /// <summary>Octets the user may still upload: free quota less the uploads not yet used.</summary>
    public long RemainingUploadBudget(Principal user) =>
        Math.Max(0, user.QuotaBytes - user.UsedBytes - Uploads.PendingBytes(user.Id));

    /// <summary>
    /// Stores the upload in the blob store and records it for the account. More than maxBytes,
    /// or more than the remaining quota, is refused with <see cref="JmapUploadLimitException"/>.
    /// </summary>
    public async Task<BlobDescriptor> StoreUploadAsync(Principal user, string accountId, Stream body, string type,
        CancellationToken ct, long maxBytes)
    {
        // The budget is read once, before any byte arrives. The whole body is buffered in memory
        // before it is stored.
        var budget = RemainingUploadBudget(user);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // Both checks run before each chunk is written, size first and quota second. With
            // maxBytes 100000 and 81920-byte reads, the second read brings the total to 163840 and
            // the size error is thrown; nothing has reached the blob store at that point.
            if (buffer.Length + read > maxBytes)
                throw new JmapUploadLimitException(false, maxBytes, $"The upload exceeds {maxBytes} octets.");
            if (buffer.Length + read > budget)
                throw new JmapUploadLimitException(true, budget, "The upload exceeds the free storage of the account.");
            buffer.Write(chunk, 0, read);
        }
        // Rewound so that PutAsync reads from the first byte.
        buffer.Position = 0;
        var descriptor = await _blobs.PutAsync(buffer, null, ct).ConfigureAwait(false);
        // The upload is registered under the descriptor's hash, which OpenBlobAsync later matches
        // after lowercasing the blob id.
        Uploads.Add(accountId, descriptor.Sha256Hex, type, buffer.Length, user.Id);
        return descriptor;
    }

    /// <summary>
    /// A blob the user may read in the account: one they uploaded there, a message of their own
    /// mailboxes, or one an extension holds. Null when none has it.
    /// </summary>
    public async Task<JmapBlobContent?> OpenBlobAsync(Principal user, string accountId, string blobId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(blobId)) return null;
        // The lowercased id is used for uploads and messages; extensions receive the id as given.
        var sha = blobId.ToLowerInvariant();
        // A registered upload also needs its blob to still exist in the store. Its size and
        // recorded type come from the registry, with application/octet-stream as the fallback.
        if (Uploads.Contains(accountId, sha) && await _blobs.ExistsAsync(sha, ct).ConfigureAwait(false))
            return new JmapBlobContent(c => _blobs.OpenReadAsync(sha, c), Uploads.SizeOf(accountId, sha),
                Uploads.TypeOf(accountId, sha) ?? "application/octet-stream");
        // Messages are checked only for the user's own account. They are served as message/rfc822
        // without a known size.
        if (accountId == user.Id.ToString("D"))
        {
            var (emails, _) = await LookupMessageBlobAsync(user, sha, ct).ConfigureAwait(false);
            if (emails.Count > 0 && await _blobs.ExistsAsync(sha, ct).ConfigureAwait(false))
                return new JmapBlobContent(c => _blobs.OpenReadAsync(sha, c), null, "message/rfc822");
        }
        foreach (var extension in Extensions)
        {
            var content = await extension.OpenBlobAsync(user, accountId, blobId, ct).ConfigureAwait(false);
            if (content is not null) return content;
        }
        return null;
    }

    /// <summary>RFC 9404 Blob/lookup for mail: the user's messages stored as the blob, and their mailboxes.</summary>
    public async Task<(List<string> Email, List<string> Mailbox)> LookupMessageBlobAsync(Principal user, string blobId,
        CancellationToken ct)
    {
        var emails = new List<string>();
        var mailboxes = new List<string>();
        // Every message of every mailbox is scanned, so the cost grows with the size of the whole
        // mailbox store.
        foreach (var mailbox in await _store.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false))
        {
            var found = false;
            foreach (var message in await _store.ListMessagesInMailboxAsync(mailbox.Id, false, ct).ConfigureAwait(false))
            {
                // Hashes are compared case-insensitively. A mailbox is listed once however many of
                // its messages match.
                if (!string.Equals(message.BlobSha256Hex, blobId, StringComparison.OrdinalIgnoreCase)) continue;
                emails.Add(message.Id.ToString("D"));
                found = true;
            }
            if (found) mailboxes.Add(mailbox.Id.ToString("D"));
        }
        return (emails, mailboxes);
    }

    /// <summary>Type states for the account, merged over the extensions.</summary>
    public async Task<Dictionary<string, string>> GetStatesAsync(Principal user, string accountId, CancellationToken ct)
    {
        var states = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var extension in Extensions)
            foreach (var (type, state) in await extension.GetStatesAsync(user, accountId, ct).ConfigureAwait(false))
                states[type] = state;
        return states;
    }

    /// <summary>Accounts other than the user's own that the extensions serve to them.</summary>
    public async Task<IReadOnlyCollection<string>> ExtraAccountIdsAsync(Principal user, CancellationToken ct)
    {
        var own = user.Id.ToString("D");
        var ids = new List<string>();
        foreach (var extension in Extensions)
            foreach (var id in await extension.AccountIdsAsync(user, ct).ConfigureAwait(false))
                if (id != own && !ids.Contains(id)) ids.Add(id);
        return ids;
    }
}
