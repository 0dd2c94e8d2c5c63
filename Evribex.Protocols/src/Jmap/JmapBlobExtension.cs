/*
 * Serves the JMAP blob methods as an extension. It advertises blob limits on the user's own
 * account and sends Blob/upload, Blob/get, Blob/lookup and Blob/copy to private handlers. Upload
 * builds each blob in memory from text, base64 or ranges of stored blobs, then hands it to the
 * service's store call. Get reads a shared offset and length range of each blob under a per-call
 * data budget. Lookup asks the service for mail types and other extensions for the rest, and copy
 * streams blobs between accounts through the same store call. Small stream helpers skip, copy,
 * drain and count octets in bounded 81,920-octet chunks for all of these.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Evribex.Core.Domain;

namespace Evribex.Protocols.Jmap;

/// <summary>JMAP blob extension: Blob/upload, Blob/get, Blob/lookup and Blob/copy.</summary>
public sealed class JmapBlobExtension : IJmapExtension
{
    /// <summary>
    /// Capability key shared by Capabilities, Methods, the account capability object and the
    /// primary-account entry, so the request's using list and the session stay in step.
    /// </summary>
    public const string CapBlob = "urn:ietf:params:jmap:blob";

    /// <summary>Largest blob accepted or copied by the server.</summary>
    public const long MaxSizeBlobSet = 50_000_000;

    /// <summary>Most data sources per uploaded blob.</summary>
    public const int MaxDataSources = 64;

    /// <summary>Most octets one call returns or creates.</summary>
    public const long MaxBytesPerCall = MaxSizeBlobSet;
    /// <summary>
    /// The one capability this extension announces; ContributeAccountsAsync fills in its
    /// account-level object.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; } = new[] { CapBlob };

    /// <summary>
    /// Maps each method to the capability the request must use for it; Blob/copy is gated on the
    /// core capability, not on CapBlob.
    /// </summary>
    public IReadOnlyDictionary<string, string> Methods { get; } = new Dictionary<string, string>
    {
        ["Blob/upload"] = CapBlob,
        ["Blob/get"] = CapBlob,
        ["Blob/lookup"] = CapBlob,
        ["Blob/copy"] = "urn:ietf:params:jmap:core"
    };

    public Task ContributeAccountsAsync(JmapSessionBuilder session, CancellationToken ct)
    {
        // Formatted with "D" (hyphenated) exactly as InvokeAsync and CopyAsync format the user id,
        // so the RequireAccount predicates compare equal strings.
        var accountId = session.User.Id.ToString("D");
        var account = session.Account(accountId, session.User.Name, isPersonal: true).Capabilities;
        // The limits advertised here are the same constants UploadAsync and CopyAsync enforce, so
        // changing a constant changes both the promise and the check.
        account[CapBlob] = new JsonObject
        {
            ["maxSizeBlobSet"] = MaxSizeBlobSet,
            ["maxDataSources"] = MaxDataSources,
            ["supportedTypeNames"] = new JsonArray("Email", "Mailbox", "Thread", "SieveScript", "ContactCard", "CalendarEvent"),
            ["supportedDigestAlgorithms"] = new JsonArray("sha", "sha-256")
        };
        // Makes the user's own account the primary account for blob data; nothing here is
        // asynchronous, hence the completed task.
        session.PrimaryAccounts[CapBlob] = accountId;
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<JmapResponse>> InvokeAsync(
        string method,
        JsonObject args,
        JmapCallContext ctx)
    {
        // Every handler needs the service, so its absence fails the whole call with serverFail
        // before the method name is looked at.
        var jmap = ctx.Service ?? throw new JmapMethodException("serverFail", "JMAP service missing.");
        // Upload and lookup, and the target of Blob/copy, accept only this id. Blob/get below
        // passes any given accountId on to the service.
        var own = ctx.User.Id.ToString("D");
        switch (method)
        {
            case "Blob/upload":
                return [new JmapResponse("Blob/upload",
                    await UploadAsync(jmap, JmapJson.RequireAccount(args, id => id == own), args, ctx).ConfigureAwait(false))];
            case "Blob/get":
                return [new JmapResponse("Blob/get",
                    await GetAsync(jmap, JmapJson.Str(args, "accountId")
                        ?? throw new JmapMethodException("accountNotFound"), args, ctx).ConfigureAwait(false))];
            case "Blob/lookup":
                return [new JmapResponse("Blob/lookup",
                    await LookupAsync(jmap, JmapJson.RequireAccount(args, id => id == own), args, ctx).ConfigureAwait(false))];
            case "Blob/copy":
                return [new JmapResponse("Blob/copy",
                    await CopyAsync(jmap, args, ctx).ConfigureAwait(false))];
            default:
                // A name not handled here fails with unknownMethod, even if Methods were to list
                // it.
                throw new JmapMethodException("unknownMethod");
        }
    }

    private static async Task<JsonObject> UploadAsync(JmapService jmap, string accountId, JsonObject args, JmapCallContext ctx)
    {
        var created = new JsonObject();
        var notCreated = new JsonObject();
        // One call copies at most one MaxSizeBlobSet of octets across all its blobs, so create
        // cannot buy 500 full-size writes per request; blobs past the cap are refused, not stored.
        long createdBytes = 0;
        // A create value that is not an object is treated like an absent one, so the call succeeds
        // with empty created and notCreated maps.
        var create = args["create"] as JsonObject;
        if (create is not null && create.Count > 500)
        {
            // Over 500 entries rejects the whole call before any blob is read or stored.
            throw new JmapMethodException("requestTooLarge");
        }
        if (create is not null) foreach (var (creationId, value) in create)
        {
            // Cancellation is checked between entries; blobs already stored stay stored.
            ctx.Ct.ThrowIfCancellationRequested();
            // A malformed entry fails on its own with invalidProperties; the remaining entries are
            // still processed.
            if (value is not JsonObject upload || upload["data"] is not JsonArray sources)
            {
                notCreated[creationId] = JmapJson.SetError("invalidProperties", "data is required.",
                    new JsonArray("data"));
                continue;
            }
            if (sources.Count > MaxDataSources)
            {
                // The source count is checked before any octet is read, so 65 tiny sources still
                // fail.
                notCreated[creationId] = JmapJson.SetError("tooLarge", $"At most {MaxDataSources} data sources.");
                continue;
            }
            // One buffer per creation entry; the using disposes it at the end of each loop pass,
            // including on continue.
            using var buffer = new MemoryStream();
            // Holds the first failure for the entry. The exact text "tooLarge" acts as a marker
            // mapped to the tooLarge error below, and any other text becomes an invalidProperties
            // description.
            string? error = null;
            foreach (var sourceNode in sources)
            {
                if (sourceNode is not JsonObject source)
                {
                    error = "Invalid data source.";
                    break;
                }
                // Sources are tried as text, then base64, then blobId, so a source carrying
                // several keys uses the first one present.
                if (JmapJson.Str(source, "data:asText") is { } text)
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    buffer.Write(bytes);
                }
                else if (JmapJson.Str(source, "data:asBase64") is { } base64)
                {
                    try
                    {
                        buffer.Write(Convert.FromBase64String(base64));
                    }
                    catch (FormatException)
                    {
                        error = "Invalid base64 data.";
                        break;
                    }
                }
                else if (ctx.ResolveId(JmapJson.Str(source, "blobId")) is { } refId)
                {
                    // Referenced blobs are opened in the same account the upload targets.
                    var blob = await jmap.OpenBlobAsync(ctx.User, accountId, refId, ctx.Ct).ConfigureAwait(false);
                    if (blob is null)
                    {
                        error = $"Blob '{refId}' not found.";
                        break;
                    }
                    var offset = JmapJson.Long(source, "offset") ?? 0;
                    var length = JmapJson.Long(source, "length");
                    if (offset < 0 || length is < 0)
                    {
                        error = "Range is outside the blob.";
                        break;
                    }
                    // Octets still allowed in this blob; for example, a buffer of 49,999,000
                    // leaves a room of 1,000.
                    var room = MaxSizeBlobSet - buffer.Length;
                    // A requested length above the remaining cap cannot be satisfied whole, so it is
                    // answered without reading anything.
                    if (length is { } wanted && wanted > room)
                    {
                        error = "tooLarge";
                        break;
                    }
                    // The stream is disposed when this source's branch ends, before the next
                    // source is opened.
                    await using var input = await blob.OpenReadAsync(ctx.Ct).ConfigureAwait(false);
                    if (input is null)
                    {
                        error = $"Blob '{refId}' not found.";
                        break;
                    }
                    // SkipAsync returns fewer octets than asked when the blob ends first, which
                    // marks an offset beyond the blob's end.
                    if (await SkipAsync(input, offset, ctx.Ct).ConfigureAwait(false) < offset)
                    {
                        error = "Range is outside the blob.";
                        break;
                    }
                    // Without a length, at most room + 1 octets are copied, so an oversize blob is
                    // detected by the check below without reading all of it. With room 1,000 and
                    // 5,000 octets left, 1,001 are copied and the buffer reaches 50,000,001.
                    var copied = await CopyRangeAsync(input, buffer, length ?? room + 1, ctx.Ct).ConfigureAwait(false);
                    // With an explicit length, a short copy means the range runs past the blob's
                    // end.
                    if (length is { } needed && copied < needed)
                    {
                        error = "Range is outside the blob.";
                        break;
                    }
                }
                else
                {
                    error = "Unknown data source.";
                    break;
                }
                // Also catches growth from text and base64 sources, which are written without any
                // room check.
                if (buffer.Length > MaxSizeBlobSet)
                {
                    error = "tooLarge";
                    break;
                }
            }
            if (error == "tooLarge")
            {
                notCreated[creationId] = JmapJson.SetError("tooLarge", $"The blob exceeds {MaxSizeBlobSet} octets.");
                continue;
            }
            if (error is not null)
            {
                notCreated[creationId] = JmapJson.SetError("invalidProperties", error, new JsonArray("data"));
                continue;
            }

            var type = JmapJson.Str(upload, "type");
            // The buffer is rewound because the store call reads it from its current position.
            buffer.Position = 0;
            var size = buffer.Length;
            // Cumulative cap for the call: after 30,000,000 stored, an entry of 25,000,000 gives
            // 55,000,000 and is refused. A later smaller entry can still fit, since refused
            // entries add nothing.
            if (createdBytes + size > MaxSizeBlobSet)
            {
                notCreated[creationId] = JmapJson.SetError("tooLarge",
                    $"One Blob/upload call creates at most {MaxSizeBlobSet} octets.");
                continue;
            }
            // Pre-check against the user's remaining storage. The store call can still refuse, and
            // that is mapped through JmapUploadLimitException's OverQuota flag below.
            if (size > jmap.RemainingUploadBudget(ctx.User))
            {
                notCreated[creationId] = JmapJson.SetError("overQuota",
                    "The upload exceeds the free storage of the account.");
                continue;
            }
            BlobDescriptor descriptor;
            try
            {
                descriptor = await jmap.StoreUploadAsync(ctx.User, accountId, buffer,
                    type ?? "application/octet-stream", ctx.Ct, MaxSizeBlobSet).ConfigureAwait(false);
            }
            catch (JmapUploadLimitException ex)
            {
                notCreated[creationId] = JmapJson.SetError(ex.OverQuota ? "overQuota" : "tooLarge", ex.Message);
                continue;
            }
            // Counted only after a successful store, so refused or failed entries do not use the
            // call's budget.
            createdBytes += size;
            // The creation id is recorded against the descriptor's Sha256Hex value, which is also
            // the id returned to the client.
            ctx.RecordCreated(creationId, descriptor.Sha256Hex);
            ctx.RecordCreatedBlob(creationId, descriptor.Sha256Hex);
            // The type echoes the request and may be null, even though the store call was given
            // application/octet-stream.
            created[creationId] = new JsonObject
            {
                ["id"] = descriptor.Sha256Hex,
                ["type"] = type,
                ["size"] = size
            };
        }
        return new JsonObject { ["accountId"] = accountId, ["created"] = created, ["notCreated"] = notCreated };
    }

    private static async Task<JsonObject> GetAsync(JmapService jmap, string accountId, JsonObject args, JmapCallContext ctx)
    {
        // Missing ids fail the whole call; more than 500 ids fail it too, before any blob is
        // opened.
        var ids = JmapJson.IdList(args["ids"]) ?? throw new JmapMethodException("invalidArguments", "ids is required for Blob/get.");
        if (ids.Count > 500)
        {
            throw new JmapMethodException("requestTooLarge");
        }
        // Without properties, the response carries data and size. An unknown property aborts the
        // call before any blob is read.
        var props = JmapJson.IdList(args["properties"])
            ?? new List<string> { "data", "size" };
        foreach (var prop in props)
        {
            if (prop is not ("data" or "data:asText" or "data:asBase64" or "size" or "digest:sha" or "digest:sha-256"))
            {
                throw new JmapMethodException("invalidArguments", $"Unknown property '{prop}'.");
            }
        }
        // One offset and length apply to every id in the call.
        var offset = JmapJson.Long(args, "offset") ?? 0;
        var length = JmapJson.Long(args, "length");
        if (offset < 0 || length is < 0)
        {
            throw new JmapMethodException("invalidArguments", "offset and length must not be negative.");
        }
        // Digests count as needing data because they hash the returned slice, not the stored blob.
        var wantsData = props.Any(p => p.StartsWith("data", StringComparison.Ordinal)
                                       || p.StartsWith("digest", StringComparison.Ordinal));
        // One call answers at most one MaxSizeBlobSet of data octets across all its blobs, so Blob/get
        // cannot buy 500 full-size copies per request: past the totalled cap a data blob is refused
        // with requestTooLarge rather than silently returned emptied.
        var dataBudget = MaxSizeBlobSet;
        var list = new JsonArray();
        var notFound = new JsonArray();

        // Repeated ids are answered once.
        foreach (var rawId in ids.Distinct(StringComparer.Ordinal))
        {
            ctx.Ct.ThrowIfCancellationRequested();
            // Unresolved ids are used as given. notFound reports the id as sent, while list
            // entries carry the resolved id.
            var id = ctx.ResolveId(rawId) ?? rawId;
            var content = await jmap.OpenBlobAsync(ctx.User, accountId, id, ctx.Ct).ConfigureAwait(false);
            if (content is null)
            {
                notFound.Add(rawId);
                continue;
            }
            byte[] slice = [];
            long total;
            if (wantsData)
            {
                await using var src = await content.OpenReadAsync(ctx.Ct).ConfigureAwait(false);
                if (src is null)
                {
                    notFound.Add(rawId);
                    continue;
                }
                // Skipping past the end returns fewer octets than offset; the copy then reads
                // nothing and the slice is empty.
                var skipped = await SkipAsync(src, offset, ctx.Ct).ConfigureAwait(false);
                using var ms = new MemoryStream();
                var want = length ?? long.MaxValue;
                // At most budget + 1 octets are copied, so one extra octet reveals an overrun.
                // With 10,000,000 left and no length, a larger blob yields 10,000,001 and the
                // whole call fails, dropping entries already built.
                var copied = await CopyRangeAsync(src, ms, Math.Min(want, dataBudget + 1), ctx.Ct)
                    .ConfigureAwait(false);
                if (copied > dataBudget)
                {
                    throw new JmapMethodException("requestTooLarge",
                        $"Blob/get returns at most {MaxSizeBlobSet} octets of data per call; request a range with offset and length.");
                }
                dataBudget -= copied;
                slice = ms.ToArray();
                // Only the unrequested remainder is drained, and only when the length is unknown.
                var rest = copied < want ? 0 : await DrainAsync(src, content.Length is null, ctx.Ct)
                    .ConfigureAwait(false);
                // For a blob of 250 octets with unknown length, offset 100 and length 50: 100 are
                // skipped, 50 copied and 100 drained, so the total is 250.
                total = content.Length ?? skipped + copied + rest;
            }
            else
            {
                // Without data properties the size comes from Length, or else from reading the
                // whole blob once.
                total = content.Length ?? await CountAsync(content, ctx.Ct).ConfigureAwait(false);
            }
            // Marks ranges that reach past the end; offset 200 with length 100 on a 250-octet blob
            // gives 300 > 250.
            var truncatedHere = offset > total || (length is { } requested && offset + requested > total);
            var entry = new JsonObject { ["id"] = id };
            var encoding = false;
            foreach (var prop in props)
            {
                switch (prop)
                {
                    case "size":
                        entry["size"] = total;
                        break;
                    case "data:asBase64":
                        entry["data:asBase64"] = Convert.ToBase64String(slice);
                        break;
                    // Text that is not valid UTF-8 yields null plus isEncodingProblem, rather than
                    // falling back to base64.
                    case "data:asText" when TryUtf8(slice, out var text):
                        entry["data:asText"] = text;
                        break;
                    case "data:asText":
                        entry["data:asText"] = null;
                        encoding = true;
                        break;
                    // Plain data prefers text and falls back to base64 when the slice is not valid
                    // UTF-8; no encoding problem is flagged.
                    case "data" when TryUtf8(slice, out var whole):
                        entry["data:asText"] = whole;
                        break;
                    case "data":
                        entry["data:asBase64"] = Convert.ToBase64String(slice);
                        break;
                    case "digest:sha":
                        // Digests are base64 of the hash, computed over the returned slice only,
                        // so a range request hashes just that range.
                        entry["digest:sha"] = Convert.ToBase64String(SHA1.HashData(slice));
                        break;
                    case "digest:sha-256":
                        entry["digest:sha-256"] = Convert.ToBase64String(SHA256.HashData(slice));
                        break;
                }
            }
            if (encoding)
            {
                entry["isEncodingProblem"] = true;
            }
            if (truncatedHere)
            {
                entry["isTruncated"] = true;
            }
            list.Add(entry);
        }
        return new JsonObject { ["accountId"] = accountId, ["list"] = list, ["notFound"] = notFound };
    }

    private async Task<JsonObject> LookupAsync(JmapService jmap, string accountId, JsonObject args, JmapCallContext ctx)
    {
        // Both lists are required. Every type is checked before any lookup, so one disallowed type
        // fails the whole call.
        var typeNames = JmapJson.IdList(args["typeNames"])
            ?? throw new JmapMethodException("invalidArguments", "typeNames is required.");
        var ids = JmapJson.IdList(args["ids"])
            ?? throw new JmapMethodException("invalidArguments", "ids is required.");
        // Mail types need the mail capability; every other type needs an extension that handles it
        // and whose capability the request uses.
        foreach (var type in typeNames)
        {
            // A non-mail type passes only when some extension lists it in BlobTypeNames and the
            // request uses one of that extension's method capabilities.
            var allowed = MailTypes.Contains(type)
                ? ctx.Using.Contains("urn:ietf:params:jmap:mail")
                : jmap.Extensions.Any(e => e.BlobTypeNames.Contains(type)
                    && e.Methods.Values.Any(ctx.Using.Contains));
            if (!allowed)
            {
                throw new JmapMethodException("unknownDataType", $"Unknown or not enabled type '{type}'.");
            }
        }
        var list = new JsonArray();
        // Each distinct id gets an entry, even with no matches, so notFound is always empty.
        foreach (var rawId in ids.Distinct(StringComparer.Ordinal))
        {
            var id = ctx.ResolveId(rawId) ?? rawId;
            var matched = new JsonObject();
            // One message lookup per id answers all mail types named in the call.
            (List<string> Email, List<string> Mailbox)? mail = null;
            foreach (var type in typeNames)
            {
                IReadOnlyList<string> match;
                if (MailTypes.Contains(type))
                {
                    // The ??= makes one service call per id, whatever the number of mail types
                    // named.
                    mail ??= await jmap.LookupMessageBlobAsync(ctx.User, id, ctx.Ct).ConfigureAwait(false);
                    match = type == "Mailbox" ? mail.Value.Mailbox : mail.Value.Email;
                }
                else
                {
                    var merged = new List<string>();
                    // Matches from every extension handling the type are merged; duplicates are
                    // removed when the array is built.
                    foreach (var extension in jmap.Extensions.Where(e => e.BlobTypeNames.Contains(type)))
                    {
                        merged.AddRange(await extension
                            .LookupBlobAsync(ctx.User, accountId, type, id, ctx.Ct).ConfigureAwait(false));
                    }
                    match = merged;
                }
                matched[type] = JmapJson.ToArray(match.Distinct(StringComparer.Ordinal));
            }
            list.Add(new JsonObject { ["id"] = id, ["matchedIds"] = matched });
        }
        return new JsonObject { ["accountId"] = accountId, ["list"] = list, ["notFound"] = new JsonArray() };
    }

    private static async Task<JsonObject> CopyAsync(JmapService jmap, JsonObject args, JmapCallContext ctx)
    {
        // Only the target account is limited to the user's own. The source account id goes to
        // OpenBlobAsync unchecked here, and blob ids are not passed through ResolveId.
        var own = ctx.User.Id.ToString("D");
        var from = JmapJson.Str(args, "fromAccountId")
            ?? throw new JmapMethodException("invalidArguments", "fromAccountId is required.");
        var to = JmapJson.RequireAccount(args, id => id == own);
        var ids = JmapJson.IdList(args["blobIds"])
            ?? throw new JmapMethodException("invalidArguments", "blobIds is required.");
        if (ids.Count > 500)
        {
            throw new JmapMethodException("requestTooLarge");
        }
        var copied = new JsonObject();
        var notCopied = new JsonObject();
        // Repeated ids are copied once; copied maps each source id to the id the store call
        // returns.
        foreach (var id in ids.Distinct(StringComparer.Ordinal))
        {
            ctx.Ct.ThrowIfCancellationRequested();
            var content = await jmap.OpenBlobAsync(ctx.User, from, id, ctx.Ct).ConfigureAwait(false);
            if (content is null)
            {
                notCopied[id] = JmapJson.SetError("blobNotFound");
                continue;
            }
            await using var src = await content.OpenReadAsync(ctx.Ct).ConfigureAwait(false);
            if (src is null)
            {
                notCopied[id] = JmapJson.SetError("blobNotFound");
                continue;
            }
            try
            {
                // The blob is streamed straight into the store call, which enforces MaxSizeBlobSet
                // and quota by throwing JmapUploadLimitException.
                var descriptor = await jmap.StoreUploadAsync(ctx.User, to, src, content.Type, ctx.Ct, MaxSizeBlobSet)
                    .ConfigureAwait(false);
                copied[id] = descriptor.Sha256Hex;
            }
            catch (JmapUploadLimitException ex)
            {
                notCopied[id] = JmapJson.SetError(ex.OverQuota ? "overQuota" : "tooLarge", ex.Message);
            }
        }
        // Empty copied or notCopied maps are sent as null.
        return new JsonObject
        {
            ["fromAccountId"] = from,
            ["accountId"] = to,
            ["copied"] = copied.Count > 0 ? copied : null,
            ["notCopied"] = notCopied.Count > 0 ? notCopied : null
        };
    }

    private static async Task<long> SkipAsync(Stream s, long count, CancellationToken ct)
    {
        // A zero or negative count skips nothing.
        if (count <= 0)
        {
            return 0;
        }
        if (s.CanSeek)
        {
            // Clamped to the octets left, so a seek never goes past the end; at position 0 of a
            // 100-octet stream, a count of 150 seeks 100 and returns 100.
            var available = Math.Max(0L, s.Length - s.Position);
            var seekTo = Math.Min(count, available);
            s.Seek(seekTo, SeekOrigin.Current);
            return seekTo;
        }
        // A non-seekable source is read and discarded in bounded chunks.
        var buffer = new byte[81920];
        long skipped = 0;
        while (skipped < count)
        {
            // The int cast holds because the request never exceeds the buffer length.
            var n = await s.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count - skipped)), ct)
                .ConfigureAwait(false);
            if (n <= 0)
            {
                break;
            }
            skipped += n;
        }
        return skipped;
    }

    /// <summary>Copies at most <paramref name="max"/> octets and returns how many were copied.</summary>
    private static async Task<long> CopyRangeAsync(Stream src, Stream dst, long max, CancellationToken ct)
    {
        // Returns fewer than max when the source ends first. Each read asks for no more than max
        // minus copied, so dst never receives more than max octets.
        var buffer = new byte[81920];
        long copied = 0;
        while (copied < max)
        {
            var n = await src.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, max - copied)), ct)
                .ConfigureAwait(false);
            if (n <= 0)
            {
                break;
            }
            await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            copied += n;
        }
        return copied;
    }

    /// <summary>Reads the rest of a source when its length is needed, returning the octets read.</summary>
    private static async Task<long> DrainAsync(Stream s, bool needed, CancellationToken ct)
    {
        // When the length is already known, nothing is read and 0 is returned.
        if (!needed)
        {
            return 0;
        }
        // The octets are discarded into Stream.Null and only counted.
        return await CopyRangeAsync(s, Stream.Null, long.MaxValue, ct).ConfigureAwait(false);
    }

    /// <summary>Counts a source's octets without holding them.</summary>
    private static async Task<long> CountAsync(JmapBlobContent content, CancellationToken ct)
    {
        // Opens a fresh stream, so the count starts at the blob's beginning; a null stream counts
        // as 0.
        await using var s = await content.OpenReadAsync(ct).ConfigureAwait(false);
        return s is null ? 0 : await CopyRangeAsync(s, Stream.Null, long.MaxValue, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Succeeds only for fully valid UTF-8; an empty slice gives an empty string and true.
    /// </summary>
    private static bool TryUtf8(byte[] data, out string text)
    {
        try
        {
            text = StrictUtf8.GetString(data);
            return true;
        }
        catch (DecoderFallbackException)
        {
            text = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// No byte-order mark and throwOnInvalidBytes set, so invalid bytes raise
    /// DecoderFallbackException instead of becoming replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Types answered by one message lookup in the service and gated on the mail capability rather
    /// than on an extension.
    /// </summary>
    private static readonly string[] MailTypes = ["Email", "Mailbox", "Thread"];

}
