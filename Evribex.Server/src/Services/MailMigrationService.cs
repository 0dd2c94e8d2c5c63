/*
 * Imports mail data into this server from two sources: an hMailServer export description (domains,
 * accounts, aliases, distribution lists, plus optional .eml files on disk) and a live IMAP account
 * read over a raw socket. Both paths share one pattern. Each message is written to the blob store,
 * and its SHA-256 is checked against a per-mailbox set of hashes already present so that repeated
 * runs skip copies. Only new messages are handed to the delivery pipeline with their flags. The
 * IMAP side sends tagged commands in strict sequence on one stream and uses small line and literal
 * readers to split the server's responses. Both paths build warnings and counters into a
 * MigrationSummaryDto and announce completion on the event bus.
 */
using System.Security.Cryptography;
using MimeKit;
using Evribex.Core.Abstractions;
using Evribex.Core.Crypto;
using Evribex.Core.Domain;
using Evribex.Protocols.Delivery;
using Evribex.Security.EmailAuth;
using Evribex.Storage.Caching;
using Microsoft.Extensions.Logging;

namespace Evribex.Server.Services;

/// <summary>
/// Orchestrates one-way migration from hMailServer and classic IMAP into Evribex.
/// </summary>
public sealed class MailMigrationService
{
    /// <summary>
    /// Queried for domains, addresses, principals and mailboxes, and written for every object the
    /// import creates.
    /// </summary>
    private readonly IMailStore _mailStore;
    /// <summary>
    /// Receives every raw message before the duplicate check; the returned descriptor supplies the
    /// SHA-256 used for deduplication.
    /// </summary>
    private readonly IBlobStore _blobStore;
    /// <summary>
    /// Stores and indexes each accepted message into a chosen mailbox with its flags.
    /// </summary>
    private readonly MailDeliveryPipeline _deliveryPipeline;
    /// <summary>
    /// Refreshed once at the end of the hMailServer import so that later lookups see the newly
    /// written objects.
    /// </summary>
    private readonly HotPathCache _hotCache;
    private readonly Core.Events.IMailEventBus _eventBus;
    /// <summary>
    /// Records per-file .eml import failures; never null after construction.
    /// </summary>
    private readonly Core.Diagnostics.IExceptionRecorder _exceptions;

    public MailMigrationService(
        IMailStore mailStore,
        IBlobStore blobStore,
        MailDeliveryPipeline deliveryPipeline,
        HotPathCache hotCache,
        Core.Events.IMailEventBus eventBus,
        Core.Diagnostics.IExceptionRecorder? exceptionRecorder = null)
    {
        _mailStore = mailStore;
        _blobStore = blobStore;
        _deliveryPipeline = deliveryPipeline;
        _hotCache = hotCache;
        _eventBus = eventBus;
        // Falls back to the shared no-op recorder, so the import code can call Record without
        // checking for null.
        _exceptions = exceptionRecorder ?? Core.Diagnostics.NullExceptionRecorder.Instance;
    }

    /// <summary>
    /// Bulk-imports domains, accounts, aliases, distribution lists, and optionally local .eml files from the legacy standalone config directory.
    /// </summary>
    public Task<MigrationSummaryDto> ImportHMailServerAsync(HMailServerMigrationRequestDto req, CancellationToken ct = default)
        => ImportHMailServerAsync(req, tenantScoped: false, ct);

    /// <summary>
    /// Imports an hMailServer backup bundle. When <paramref name="tenantScoped"/> is true,
    /// every domain/account/alias/list is constrained to the tenant in the request:
    /// pre-existing objects must already belong to that tenant (assignments from other
    /// tenants overlapping the bundle are skipped, never re-assigned), new objects are
    /// forced to the tenant id, and no server-level transport state (listeners, relay
    /// accounts, TLS bindings) is touched — those rows do not exist for tenants at all.
    /// </summary>
    public async Task<MigrationSummaryDto> ImportHMailServerAsync(HMailServerMigrationRequestDto req, bool tenantScoped, CancellationToken ct = default)
    {
        // Counters reported in the summary; listsCreated also counts existing lists whose members
        // were set.
        int domainsCreated = 0;
        int acctsCreated = 0;
        int aliasesCreated = 0;
        int listsCreated = 0;
        int msgsImported = 0;
        int msgsSkipped = 0;
        long bytesImported = 0;
        var warnings = new List<string>();

        foreach (var dReq in req.Domains)
        {
            // Names are normalised to trimmed lowercase; a blank name after trimming is skipped
            // without a warning.
            string dName = dReq.DomainName.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(dName)) continue;

            var existingDom = await _mailStore.GetDomainByNameAsync(dName, ct).ConfigureAwait(false);
            // In tenant mode a domain is only used if it already exists and belongs to the
            // request's tenant, so this mode never creates domains. Everything under a skipped
            // domain (accounts, aliases, lists) is skipped with it.
            if (tenantScoped && (existingDom is null || existingDom.TenantId != req.TenantId))
            {
                warnings.Add(existingDom is null
                    ? $"Domain {dName} skipped: it does not exist on this server (only a server administrator adds domains)."
                    : $"Domain {dName} skipped: it belongs to another tenant.");
                continue;
            }
            if (existingDom is null)
            {
                // A new domain gets an Ed25519 DKIM key generated for its name before it is
                // stored.
                var keyPair = DkimSignerService.GenerateEd25519(dName);
                var newDom = new MailDomain
                {
                    TenantId = req.TenantId,
                    Name = dName,
                    DkimSelector = keyPair.Selector,
                    DkimAlgorithm = keyPair.Algorithm,
                    DkimPrivateKeyPem = keyPair.PrivateKeyPem
                };
                bool keysChanged;
                // The domain returned here, not newDom, is what gets stored and whose Id the
                // accounts, aliases and lists below use; keysChanged is not read.
                existingDom = DkimSignerService.EnsureDualDkimKeys(newDom, out keysChanged);
                await _mailStore.UpsertDomainAsync(existingDom, ct).ConfigureAwait(false);
                domainsCreated++;
            }

            // 2. User Accounts
            foreach (var acctReq in dReq.Accounts ?? Array.Empty<HMailAccountImportDto>())
            {
                string address = acctReq.Address.Trim().ToLowerInvariant();
                var existingOwner = await _mailStore.GetAddressOwnerAsync(address, ct).ConfigureAwait(false);
                // Tenant mode first requires a valid address in one of the tenant's domains, owned
                // by nobody or by a non-admin (or tenant-admin) principal of the same tenant.
                if (tenantScoped && !await IsTenantScopedTargetAsync(address, existingOwner, req.TenantId, null, ct).ConfigureAwait(false))
                {
                    warnings.Add($"Account {address} skipped: address outside the tenant's domains or owned by an account the tenant administrator may not change.");
                    continue;
                }
                // An address may only be reused by a User principal whose name is that same
                // address. Any other owner, such as an alias, a list or a user holding it as a
                // secondary address, causes a skip.
                if (existingOwner is not null && (existingOwner.Type != PrincipalType.User || !existingOwner.Name.Equals(address, StringComparison.OrdinalIgnoreCase)))
                {
                    warnings.Add($"Account {address} skipped: address is already assigned to '{existingOwner.Name}' ({existingOwner.Type}).");
                    continue;
                }

                // An empty or blank initial password is replaced by "Reset-" plus a 32-hex-digit
                // random GUID, which is then hashed like any other.
                string pwd = string.IsNullOrWhiteSpace(acctReq.InitialPlainPassword) ? $"Reset-{Guid.NewGuid():N}" : acctReq.InitialPlainPassword;
                // The ?? means the initializer below runs only for a new account. An existing user
                // keeps its password, quota, forwarding and vacation settings unchanged.
                var user = existingOwner ?? new Principal
                {
                    TenantId = req.TenantId,
                    DomainId = existingDom.Id,
                    Type = PrincipalType.User,
                    Role = AdminRole.None,
                    Name = address,
                    DisplayName = acctReq.DisplayName ?? address,
                    PasswordPhc = PasswordHasher.Hash(pwd),
                    IsActive = acctReq.IsActive,
                    QuotaBytes = Math.Max(100 * 1024 * 1024, acctReq.QuotaMegabytes * 1024L * 1024),
                    ForwardAddress = string.IsNullOrWhiteSpace(acctReq.ForwardAddress) ? null : acctReq.ForwardAddress.Trim().ToLowerInvariant(),
                    ForwardKeepOriginal = acctReq.ForwardKeepOriginal,
                    VacationEnabled = acctReq.VacationEnabled,
                    VacationSubject = acctReq.VacationSubject ?? string.Empty,
                    VacationBody = acctReq.VacationMessage ?? string.Empty
                };

                // The principal and its primary address are written only for new accounts. Both
                // existing and new accounts still get their default mailboxes and the message
                // import.
                if (existingOwner is null)
                {
                    await _mailStore.UpsertPrincipalAsync(user, ct).ConfigureAwait(false);
                    await _mailStore.UpsertAddressAsync(new PrincipalAddress { Address = address, PrincipalId = user.Id, TenantId = req.TenantId, IsPrimary = true, IsEnabled = true }, ct).ConfigureAwait(false);
                    acctsCreated++;
                }
                // Creates the default folders the .eml import depends on, including the Inbox it
                // falls back to.
                await _mailStore.EnsureDefaultMailboxesAsync(user.Id, ct).ConfigureAwait(false);

                // 3. If physical directory is provided, import raw .eml messages
                if (!string.IsNullOrWhiteSpace(req.LegacyDataDirectoryPath))
                {
                    string localPart = address.Contains('@') ? address[..address.IndexOf('@')] : address;
                    // The base path gets a trailing separator so that a sibling such as
                    // "/data/legacy2" does not pass a prefix check against "/data/legacy".
                    string safeBase = Path.GetFullPath(req.LegacyDataDirectoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    string accDir = Path.GetFullPath(Path.Combine(req.LegacyDataDirectoryPath, dName, localPart));
                    // The resolved account folder must stay under the base. A domain or local part
                    // containing ".." that resolves outside it is not read, and a missing folder
                    // is skipped without a warning.
                    if (accDir.StartsWith(safeBase, StringComparison.OrdinalIgnoreCase) && Directory.Exists(accDir))
                    {
                        var (imp, skip, bytes) = await ImportHMailAccountEmlDirectoryAsync(user, accDir, req.AccountSubfolderOverrides, warnings, ct).ConfigureAwait(false);
                        msgsImported += imp;
                        msgsSkipped += skip;
                        bytesImported += bytes;
                    }
                }
            }

            // 4. Aliases
            foreach (var aliasReq in dReq.Aliases ?? Array.Empty<HMailAliasImportDto>())
            {
                // Aliases are compared in lowercase. A target that matches a local principal
                // becomes an extra address of that principal; any other target becomes a
                // forwarding Alias principal.
                string alias = aliasReq.AliasName.Trim().ToLowerInvariant();
                string target = aliasReq.TargetAddress.Trim().ToLowerInvariant();

                var aliasOwner = await _mailStore.GetAddressOwnerAsync(alias, ct).ConfigureAwait(false);
                var targetPrincipal = await _mailStore.GetPrincipalByAddressAsync(target, ct).ConfigureAwait(false);
                // In tenant mode the alias address must pass the tenant check, and a locally known
                // target must belong to the same tenant. An unknown (external) target is allowed.
                if (tenantScoped && (!await IsTenantScopedTargetAsync(alias, aliasOwner, req.TenantId, null, ct).ConfigureAwait(false)
                    || targetPrincipal is not null && targetPrincipal.TenantId != req.TenantId))
                {
                    warnings.Add($"Alias {alias} skipped: address or target outside the tenant.");
                    continue;
                }
                if (targetPrincipal is not null)
                {
                    // An alias already owned by its own target counts as present and is upserted
                    // again. Ownership by any other principal is a conflict.
                    if (aliasOwner is not null && aliasOwner.Id != targetPrincipal.Id)
                    {
                        warnings.Add($"Alias {alias} skipped: address already belongs to '{aliasOwner.Name}'.");
                        continue;
                    }

                    // The alias already is the target principal's own name. Nothing to change.
                    if (alias.Equals(targetPrincipal.Name, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Secondary, enabled address pointing at the existing principal; IsPrimary is
                    // false because the principal already has its own primary address.
                    await _mailStore.UpsertAddressAsync(new PrincipalAddress
                    {
                        Address = alias,
                        PrincipalId = targetPrincipal.Id,
                        TenantId = req.TenantId,
                        IsPrimary = false,
                        Description = "Imported from hMailServer",
                        IsEnabled = true
                    }, ct).ConfigureAwait(false);
                    aliasesCreated++;
                }
                else
                {
                    if (aliasOwner is not null)
                    {
                        warnings.Add($"External alias {alias} skipped: address already belongs to '{aliasOwner.Name}'.");
                        continue;
                    }
                    // For a target with no local owner, a separate Alias-type principal forwards
                    // to the external address. ForwardKeepOriginal is false, so it keeps no copy.
                    var proxy = new Principal
                    {
                        TenantId = req.TenantId,
                        DomainId = existingDom.Id,
                        Type = PrincipalType.Alias,
                        Name = alias,
                        ForwardAddress = target,
                        ForwardKeepOriginal = false
                    };
                    await _mailStore.UpsertPrincipalAsync(proxy, ct).ConfigureAwait(false);
                    // The proxy's address is the only address it has, so it is marked primary.
                    await _mailStore.UpsertAddressAsync(new PrincipalAddress { Address = alias, PrincipalId = proxy.Id, TenantId = req.TenantId, IsPrimary = true }, ct).ConfigureAwait(false);
                    aliasesCreated++;
                }
            }

            // 5. Distribution Lists
            foreach (var listReq in dReq.DistributionLists ?? Array.Empty<HMailDistributionListImportDto>())
            {
                string dl = listReq.Address.Trim().ToLowerInvariant();
                var existingList = await _mailStore.GetAddressOwnerAsync(dl, ct).ConfigureAwait(false);
                // In tenant mode an existing owner must already be a DistributionList, unlike the
                // account check, which allows any type and relies on the type check that follows.
                if (tenantScoped && !await IsTenantScopedTargetAsync(dl, existingList, req.TenantId, PrincipalType.DistributionList, ct).ConfigureAwait(false))
                {
                    warnings.Add($"Distribution list {dl} skipped: address outside the tenant or used by another object.");
                    continue;
                }
                if (existingList is not null && (existingList.Type != PrincipalType.DistributionList || !existingList.Name.Equals(dl, StringComparison.OrdinalIgnoreCase)))
                {
                    warnings.Add($"Distribution list {dl} skipped: address already belongs to '{existingList.Name}' ({existingList.Type}).");
                    continue;
                }

                // ListMode comes from RequireAuth only when the list is new; an existing list
                // keeps its mode.
                var principal = existingList ?? new Principal
                {
                    TenantId = req.TenantId,
                    DomainId = existingDom.Id,
                    Type = PrincipalType.DistributionList,
                    Name = dl,
                    ListMode = listReq.RequireAuth ? DistributionListMode.Authenticated : DistributionListMode.PublicOpen,
                };

                if (existingList is null)
                {
                    await _mailStore.UpsertPrincipalAsync(principal, ct).ConfigureAwait(false);
                    await _mailStore.UpsertAddressAsync(new PrincipalAddress { Address = dl, PrincipalId = principal.Id, TenantId = req.TenantId, IsPrimary = true }, ct).ConfigureAwait(false);
                }

                // Persist distribution members
                await _mailStore.SetListMembersAsync(principal.Id, listReq.Members, ct).ConfigureAwait(false);
                listsCreated++;
            }
        }

        // Runs once after all domains are processed rather than after each write. An exception
        // earlier in the loop leaves it unrun, with the writes made so far already stored.
        await _hotCache.RefreshAsync(ct).ConfigureAwait(false);

        _eventBus.Publish(new Core.Events.MailServerEvent(
            DateTimeOffset.UtcNow,
            "Migration",
            $"hMailServer import completed: {domainsCreated} domains, {acctsCreated} accounts, {msgsImported} messages ({msgsSkipped} duplicates skipped)."));

        // The fifth argument is the folders-created count, always 0 here because this path does
        // not count mailbox creation.
        return new MigrationSummaryDto(
            domainsCreated,
            acctsCreated,
            aliasesCreated,
            listsCreated,
            0,
            msgsImported,
            msgsSkipped,
            bytesImported,
            warnings);
    }

    /// <summary>True when an address may be (re)used by a tenant administrator: its domain is one of the tenant's
    /// domains and it is either new or already belongs to that tenant. Addresses owned by administrator accounts or by
    /// another tenant are never touched.</summary>
    private async Task<bool> IsTenantScopedTargetAsync(string address, Principal? existing, Guid tenantId, PrincipalType? requiredType, CancellationToken ct)
    {
        // An address that fails MailNameRules validation is rejected before any store lookup.
        if (!MailNameRules.IsValidAddress(address)) return false;

        // The domain is taken from the address itself, so a valid address in another tenant's
        // domain, or in an unknown domain, is refused.
        var domain = await _mailStore.GetDomainByNameAsync(AdminRoles.DomainOf(address), ct).ConfigureAwait(false);
        if (domain is null || domain.TenantId != tenantId) return false;

        if (existing is null) return true;

        // All three conditions must hold. For example, a tenant-admin user of the same tenant with
        // requiredType null passes, while a principal with any other admin role fails even inside
        // the tenant.
        return existing.TenantId == tenantId
            && (existing.Role == AdminRole.None || existing.Role == AdminRole.TenantAdmin)
            && (requiredType is null || existing.Type == requiredType);
    }

    /// <summary>
    /// Imports loose local .eml files from a specified directory folder.
    /// </summary>
    private async Task<(int Imported, int Skipped, long Bytes)> ImportHMailAccountEmlDirectoryAsync(Principal user, string accountDir, IReadOnlyDictionary<string, string>? folderOverrides, List<string> warnings, CancellationToken ct)
    {
        int imported = 0, skipped = 0;
        long totalBytes = 0;

        // The mailbox list is copied so that newly created override folders can be appended and
        // found again by later files.
        var userBoxes = await _mailStore.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false);
        var boxes = userBoxes.ToList();
        // Throws InvalidOperationException if no mailbox is marked Inbox. That exception is
        // outside the per-file try, so it ends the whole import.
        var inbox = boxes.First(p => p.SpecialUse == SpecialUseFolder.Inbox);

        // Load existing blob hashes for this user to prevent duplicate entries
        var existingHashesByBox = new Dictionary<Guid, HashSet<string>>();
        // Hashes are collected per mailbox, so the same message is skipped when repeated in one
        // folder but imported again if it lands in a different folder.
        foreach (var b in boxes)
        {
            var msgs = await _mailStore.ListMessagesInMailboxAsync(b.Id, true, ct).ConfigureAwait(false);
            existingHashesByBox[b.Id] = msgs.Select(m => m.BlobSha256Hex).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // Searches all subfolders; each file's folder relative to the account folder selects its
        // target mailbox.
        var emlFiles = Directory.EnumerateFiles(accountDir, "*.eml", SearchOption.AllDirectories);
        foreach (var emlFile in emlFiles)
        {
            // Cancellation is checked before each file and outside the try, so it stops the loop
            // instead of becoming a warning.
            ct.ThrowIfCancellationRequested();
            try
            {
                byte[] rawBytes = await File.ReadAllBytesAsync(emlFile, ct).ConfigureAwait(false);
                // Empty files are skipped without being counted as imported or skipped.
                if (rawBytes.Length == 0) continue;

                Mailbox targetBox = inbox;
                // Files directly in the account folder yield "." as the relative path, and a file
                // in "Sent" yields "Sent". Override keys must match these strings exactly as the
                // dictionary compares them.
                string relPath = Path.GetRelativePath(accountDir, Path.GetDirectoryName(emlFile) ?? accountDir);
                if (folderOverrides != null && folderOverrides.TryGetValue(relPath, out var overrideBoxName))
                {
                    // Override targets are matched by name, ignoring case, or created; a new box
                    // also gets an empty hash set so later files going into it are deduplicated.
                    targetBox = await GetOrCreateUserMailboxAsync(user.Id, overrideBoxName, boxes, existingHashesByBox, ct).ConfigureAwait(false);
                }

                using var ms = new MemoryStream(rawBytes, writable: false);
                // The blob is written before the duplicate check because its descriptor supplies
                // the hash; a skipped duplicate has therefore still passed through PutAsync.
                var blobDesc = await _blobStore.PutAsync(ms, null, ct).ConfigureAwait(false);
                if (existingHashesByBox.TryGetValue(targetBox.Id, out var seenHashes))
                {
                    // HashSet.Add returns false for a hash already present, which marks the file
                    // as a duplicate. A successful Add also records the hash, so a second
                    // identical file in this run is skipped.
                    if (!seenHashes.Add(blobDesc.Sha256Hex))
                    {
                        skipped++;
                        continue;
                    }
                }

                // A second read-only stream over the same bytes is used for parsing, because the
                // first was consumed by the blob store.
                using var parseMs = new MemoryStream(rawBytes, writable: false);
                var mime = await MimeMessage.LoadAsync(parseMs, ct).ConfigureAwait(false);
                // MimeKit reports DateTimeOffset.MinValue when there is no usable Date header. The
                // file's last write time, taken as UTC, is used instead.
                if (mime.Date == DateTimeOffset.MinValue)
                {
                    mime.Date = new DateTimeOffset(File.GetLastWriteTimeUtc(emlFile), TimeSpan.Zero);
                }

                // Every .eml import is stored as Seen, with no keywords and null as the last
                // argument.
                await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(
                    user,
                    targetBox,
                    mime,
                    rawBytes,
                    blobDesc,
                    MessageFlags.Seen,
                    Array.Empty<string>(),
                    null,
                    ct).ConfigureAwait(false);

                imported++;
                totalBytes += rawBytes.Length;
            }
            catch (Exception ex)
            {
                _exceptions.Record(ex, "Migration", "ImportEml:" + Path.GetFileName(emlFile), Core.Diagnostics.ExceptionSeverity.Warning, null, user.Name);
                warnings.Add($"Failed to import '{Path.GetFileName(emlFile)}': {ex.Message}");
            }
        }

        return (imported, skipped, totalBytes);
    }

    /// <summary>
    /// Connects remotely to any migrating IMAP endpoint, reads folders and messages, and downloads them into Evribex directly.
    /// </summary>
    public async Task<MigrationSummaryDto> MigrateFromRemoteImapAsync(ImapLiveMigrationRequestDto req, CancellationToken ct = default)
    {
        // The target principal must already exist; this path never creates accounts.
        var user = await _mailStore.GetPrincipalByIdAsync(req.TargetPrincipalId, ct).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Target principal does not exist.");

        await _mailStore.EnsureDefaultMailboxesAsync(user.Id, ct).ConfigureAwait(false);
        var userBoxes = await _mailStore.ListMailboxesAsync(user.Id, ct).ConfigureAwait(false);
        var localBoxes = userBoxes.ToList();

        // Existing hashes per local mailbox are loaded up front, so a rerun of the migration skips
        // messages already copied into the same folder.
        var seenHashesByBox = new Dictionary<Guid, HashSet<string>>();
        foreach (var b in localBoxes)
        {
            var msgs = await _mailStore.ListMessagesInMailboxAsync(b.Id, true, ct).ConfigureAwait(false);
            seenHashesByBox[b.Id] = msgs.Select(m => m.BlobSha256Hex).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        int foldersCreated = 0;
        int msgsImported = 0;
        int msgsSkipped = 0;
        long bytesImported = 0;
        var warnings = new List<string>();

        // One connection carries the whole session, and each command waits for its tagged reply
        // before the next is sent. Disposing the client closes the connection even when an
        // exception stops the run early.
        using var tcp = new System.Net.Sockets.TcpClient();
        await tcp.ConnectAsync(req.RemoteHost, req.RemotePort, ct).ConfigureAwait(false);

        Stream netStream = tcp.GetStream();
        // Without implicit TLS the session runs over the plain TCP stream.
        if (req.UseImplicitTls)
        {
            // When AllowUntrustedRemoteCertificate is set, the callback accepts any server
            // certificate. Otherwise null leaves the default validation in place.
            var ssl = new System.Net.Security.SslStream(netStream, leaveInnerStreamOpen: false,
                userCertificateValidationCallback: req.AllowUntrustedRemoteCertificate ? (_, _, _, _) => true : null);
            await ssl.AuthenticateAsClientAsync(new System.Net.Security.SslClientAuthenticationOptions
            {
                TargetHost = req.RemoteHost,
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13
            }, ct).ConfigureAwait(false);
            // All later reads and writes go through the TLS stream, which owns and closes the
            // network stream.
            netStream = ssl;
        }

        // Reads and discards the server's greeting line; it must be consumed before the first
        // tagged command.
        await ReadLineBytesAsync(netStream, ct).ConfigureAwait(false);

        // Username and password are sent as IMAP quoted strings with backslash and quote escaped.
        var loginLines = await SendImapCommandAsync(netStream, "M01", $"LOGIN \"{EscapeImapQuoted(req.RemoteUsername)}\" \"{EscapeImapQuoted(req.RemotePassword)}\"", ct).ConfigureAwait(false);
        // A failed login ends the migration; the server's last reply line is included in the
        // message.
        if (!IsTaggedOk(loginLines, "M01")) throw new InvalidOperationException("Remote IMAP authentication failed: " + loginLines.LastOrDefault());

        // Lists every folder; the reply lines are turned into name and attribute pairs.
        var listLines = await SendImapCommandAsync(netStream, "M02", "LIST \"\" \"*\"", ct).ConfigureAwait(false);
        var folders = ParseImapListFolders(listLines);

        // Pre-incremented before use, so the first folder uses tag M11, above the fixed M01 and
        // M02.
        int tagCounter = 10;
        foreach (var (folderName, attrs) in folders)
        {
            // \Noselect folders cannot be opened, so they create no local mailbox.
            if (attrs.Contains("\\Noselect", StringComparison.OrdinalIgnoreCase)) continue;

            // GetOrCreateUserMailboxAsync appends new boxes to localBoxes, so a larger count means
            // this folder created one.
            int beforeBoxCount = localBoxes.Count;
            var localBox = await ResolveOrCreateMappedMailboxAsync(user.Id, folderName, attrs, localBoxes, seenHashesByBox, ct).ConfigureAwait(false);
            if (localBoxes.Count > beforeBoxCount) foldersCreated++;

            string selTag = $"M{++tagCounter}";
            // EXAMINE opens the folder read-only. If it fails the folder is skipped, though a
            // mailbox created for it above stays.
            var selLines = await SendImapCommandAsync(netStream, selTag, $"EXAMINE \"{EscapeImapQuoted(folderName)}\"", ct).ConfigureAwait(false);
            if (!IsTaggedOk(selLines, selTag)) continue;

            // Messages are fetched by sequence number from 1 to the EXISTS count, one command per
            // message.
            int existsCount = ParseExistsCount(selLines);
            for (int seq = 1; seq <= existsCount; seq++)
            {
                ct.ThrowIfCancellationRequested();
                string fetchTag = $"M{++tagCounter}";
                var (metaLine, literalBytes, resultLine) = await FetchSingleImapMessageAsync(netStream, fetchTag, seq, ct).ConfigureAwait(false);
                // A message is skipped without a warning when the tagged reply is not OK or no
                // literal body arrived.
                if (!resultLine.StartsWith(fetchTag + " OK", StringComparison.OrdinalIgnoreCase) || literalBytes.Length == 0) continue;

                using var blobMs = new MemoryStream(literalBytes, writable: false);
                var blobDesc = await _blobStore.PutAsync(blobMs, null, ct).ConfigureAwait(false);

                // Same deduplication as the .eml path: the blob is written first, then a hash
                // already present in the target mailbox counts as skipped.
                if (seenHashesByBox.TryGetValue(localBox.Id, out var seenHashes))
                {
                    if (!seenHashes.Add(blobDesc.Sha256Hex))
                    {
                        msgsSkipped++;
                        continue;
                    }
                }

                using var parseMs = new MemoryStream(literalBytes, writable: false);
                var mime = await MimeMessage.LoadAsync(parseMs, ct).ConfigureAwait(false);
                // Flags are read from the untagged FETCH line that announced the literal.
                var flags = ParseImapFlagsFromFetchLine(metaLine);

                await _deliveryPipeline.StoreAndIndexIntoMailboxAsync(user, localBox, mime, literalBytes, blobDesc, flags, Array.Empty<string>(), null, ct).ConfigureAwait(false);
                msgsImported++;
                bytesImported += literalBytes.Length;
            }
        }

        // LOGOUT's reply is read until the tagged line; its status is not checked.
        await SendImapCommandAsync(netStream, "M9999", "LOGOUT", ct).ConfigureAwait(false);

        _eventBus.Publish(new Core.Events.MailServerEvent(
            DateTimeOffset.UtcNow,
            "Migration",
            $"IMAP migration for {user.Name} from {req.RemoteHost} finished: {msgsImported} imported, {msgsSkipped} skipped."));

        // Only folders and message counts apply here; the domain, account, alias and list counts
        // are 0.
        return new MigrationSummaryDto(0, 0, 0, 0, foldersCreated, msgsImported, msgsSkipped, bytesImported, warnings);
    }

    private async Task<Mailbox> GetOrCreateUserMailboxAsync(Guid principalId, string name, List<Mailbox> cache, Dictionary<Guid, HashSet<string>> seenHashesByBox, CancellationToken ct)
    {
        // Looks up by name, ignoring case, in the caller's list, so a folder created earlier in
        // the same run is reused.
        var match = cache.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return match;

        var created = new Mailbox
        {
            PrincipalId = principalId,
            Name = name,
            SpecialUse = SpecialUseFolder.None
        };
        await _mailStore.UpsertMailboxAsync(created, ct).ConfigureAwait(false);
        // The caller's list and hash dictionary are both updated so that later lookups and
        // deduplication include the new box.
        cache.Add(created);
        seenHashesByBox[created.Id] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return created;
    }

    private async Task<Mailbox> ResolveOrCreateMappedMailboxAsync(Guid principalId, string remoteName, string attrs, List<Mailbox> localBoxes, Dictionary<Guid, HashSet<string>> seenHashesByBox, CancellationToken ct)
    {
        SpecialUseFolder special = SpecialUseFolder.None;
        // Order sets priority: Inbox, Sent, Drafts, Trash, Junk, Archive. The first match wins
        // from either the RFC 6154 attribute or a common folder name; for example, "Deleted Items"
        // maps to Trash.
        if (remoteName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) || attrs.Contains("\\Inbox", StringComparison.OrdinalIgnoreCase)) special = SpecialUseFolder.Inbox;
        else if (attrs.Contains("\\Sent", StringComparison.OrdinalIgnoreCase) || remoteName.Equals("Sent", StringComparison.OrdinalIgnoreCase) || remoteName.Equals("Sent Items", StringComparison.OrdinalIgnoreCase)) special = SpecialUseFolder.Sent;
        else if (attrs.Contains("\\Drafts", StringComparison.OrdinalIgnoreCase) || remoteName.Equals("Drafts", StringComparison.OrdinalIgnoreCase)) special = SpecialUseFolder.Drafts;
        else if (attrs.Contains("\\Trash", StringComparison.OrdinalIgnoreCase) || remoteName.Equals("Trash", StringComparison.OrdinalIgnoreCase) || remoteName.Equals("Deleted Items", StringComparison.OrdinalIgnoreCase)) special = SpecialUseFolder.Trash;
        else if (attrs.Contains("\\Junk", StringComparison.OrdinalIgnoreCase) || remoteName.Equals("Junk", StringComparison.OrdinalIgnoreCase) || remoteName.Equals("Spam", StringComparison.OrdinalIgnoreCase)) special = SpecialUseFolder.Junk;
        else if (attrs.Contains("\\Archive", StringComparison.OrdinalIgnoreCase) || remoteName.Equals("Archive", StringComparison.OrdinalIgnoreCase)) special = SpecialUseFolder.Archive;

        // A special-use folder merges into the local box with that role, whatever its local name.
        // If no local box has the role, a plainly named box is used or created instead.
        if (special != SpecialUseFolder.None)
        {
            var match = localBoxes.FirstOrDefault(b => b.SpecialUse == special);
            if (match is not null) return match;
        }

        return await GetOrCreateUserMailboxAsync(principalId, remoteName, localBoxes, seenHashesByBox, ct).ConfigureAwait(false);
    }

    private static async Task<List<string>> SendImapCommandAsync(Stream stream, string tag, string command, CancellationToken ct)
    {
        // Builds "tag command" ending in CRLF, as IMAP requires, encoded as UTF-8.
        byte[] cmd = System.Text.Encoding.UTF8.GetBytes(tag + " " + command + "\r\n");
        await stream.WriteAsync(cmd, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        var lines = new List<string>();
        string line;
        // Collects untagged lines and continuation lines until the first line that starts with
        // this command's tag. The tagged status line is the last item in the list.
        do
        {
            line = System.Text.Encoding.UTF8.GetString(await ReadLineBytesAsync(stream, ct).ConfigureAwait(false));
            lines.Add(line);
        }
        while (!line.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase));

        return lines;
    }

    private static async Task<(string MetaLine, byte[] Literal, string ResultLine)> FetchSingleImapMessageAsync(Stream stream, string tag, int seqNum, CancellationToken ct)
    {
        // BODY.PEEK[] returns the whole message without setting \Seen on the source server, and
        // FLAGS gives the flags to copy.
        byte[] cmd = System.Text.Encoding.ASCII.GetBytes($"{tag} FETCH {seqNum} (FLAGS INTERNALDATE BODY.PEEK[])\r\n");
        await stream.WriteAsync(cmd, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        string metaLine = string.Empty;
        byte[] literal = Array.Empty<byte>();

        while (true)
        {
            string line = System.Text.Encoding.UTF8.GetString(await ReadLineBytesAsync(stream, ct).ConfigureAwait(false));
            if (line.StartsWith(tag + " ", StringComparison.OrdinalIgnoreCase))
                return (metaLine, literal, line);

            // For a line such as "* 3 FETCH (FLAGS (\Seen) BODY[] {1234}", the number in the last
            // braces is the literal size, 1234. NumberStyles.None rejects signs and spaces, and a
            // size of 0 is ignored.
            if (line.StartsWith("* ", StringComparison.Ordinal) && line.Contains("FETCH", StringComparison.OrdinalIgnoreCase))
            {
                metaLine = line;
                int lb = line.LastIndexOf('{');
                int rb = line.LastIndexOf('}');
                if (lb > 0 && rb > lb && int.TryParse(line[(lb + 1)..rb], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int len) && len > 0)
                {
                    // Reads exactly len bytes and then the remainder of the line after the
                    // literal, usually the closing parenthesis, so the next read starts on a fresh
                    // response line.
                    literal = await ReadLiteralBytesAsync(stream, len, ct).ConfigureAwait(false);
                    await ReadLineBytesAsync(stream, ct).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Reads exactly length bytes in chunks of up to 81,920. A stream that ends early throws
    /// EndOfStreamException instead of returning a short body.
    /// </summary>
    private static async Task<byte[]> ReadLiteralBytesAsync(Stream stream, int length, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int remaining = length;
        while (remaining > 0)
        {
            int r = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)), ct).ConfigureAwait(false);
            if (r == 0) throw new EndOfStreamException();
            ms.Write(buffer, 0, r);
            remaining -= r;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the line end is consumed, which keeps a
    /// following literal intact for ReadLiteralBytesAsync.
    /// </summary>
    private static async Task<byte[]> ReadLineBytesAsync(Stream stream, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var b = new byte[1];
        while (true)
        {
            int r = await stream.ReadAsync(b.AsMemory(0, 1), ct).ConfigureAwait(false);
            if (r == 0)
            {
                // End of stream with nothing read throws, while a final unterminated line is
                // returned as is.
                if (ms.Length == 0) throw new EndOfStreamException();
                break;
            }

            if (b[0] == (byte)'\n')
            {
                var arr = ms.ToArray();
                // Strips the CR of a CRLF ending. A bare LF also ends a line.
                if (arr.Length > 0 && arr[^1] == (byte)'\r')
                    return arr[..^1];
                return arr;
            }
            ms.WriteByte(b[0]);
        }
        return ms.ToArray();
    }

    private static List<(string Name, string Attributes)> ParseImapListFolders(List<string> lines)
    {
        var folders = new List<(string, string)>();
        foreach (var l in lines)
        {
            if (l.StartsWith("* LIST ", StringComparison.OrdinalIgnoreCase))
            {
                // Attributes come from the first parenthesised group. For example, "* LIST
                // (\HasNoChildren) \"/\" \"Sent Items\"" gives "\HasNoChildren" and leaves "\"/\"
                // \"Sent Items\"".
                int openP = l.IndexOf('(');
                int closeP = l.IndexOf(')');
                string attrs = (openP >= 0 && closeP > openP) ? l[(openP + 1)..closeP] : string.Empty;
                string rem = closeP > 0 ? l[(closeP + 1)..].Trim() : l;

                // Drops the hierarchy delimiter, either quoted like "/" or bare like NIL, so only
                // the name remains. In the example above this leaves "Sent Items" once the quotes
                // are trimmed.
                if (rem.StartsWith('"'))
                {
                    int endQ = rem.IndexOf('"', 1);
                    rem = endQ > 0 ? rem[(endQ + 1)..].Trim() : rem;
                }
                else
                {
                    int sp = rem.IndexOf(' ');
                    rem = sp > 0 ? rem[(sp + 1)..].Trim() : rem;
                }

                // Outer quotes are trimmed, but escape sequences inside the name are left as sent;
                // blank names are dropped.
                string folderName = rem.Trim('"');
                if (!string.IsNullOrWhiteSpace(folderName))
                    folders.Add((folderName, attrs));
            }
        }
        return folders;
    }

    private static int ParseExistsCount(List<string> lines)
    {
        foreach (var l in lines)
        {
            // For "* 42 EXISTS", the slice removes the leading "* " and the 7-character " EXISTS",
            // giving "42". The first parseable count is returned, and 0 if none is found.
            if (l.StartsWith("* ", StringComparison.Ordinal) && l.EndsWith(" EXISTS", StringComparison.OrdinalIgnoreCase))
            {
                string num = l[2..^" EXISTS".Length].Trim();
                if (int.TryParse(num, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int count))
                    return count;
            }
        }
        return 0;
    }

    private static MessageFlags ParseImapFlagsFromFetchLine(string fetchLine)
    {
        MessageFlags flags = MessageFlags.None;
        // Each test is a substring check on the whole FETCH line, ignoring case. The Junk flag
        // comes from the "$Junk" keyword.
        if (fetchLine.Contains("\\Seen", StringComparison.OrdinalIgnoreCase)) flags |= MessageFlags.Seen;
        if (fetchLine.Contains("\\Answered", StringComparison.OrdinalIgnoreCase)) flags |= MessageFlags.Answered;
        if (fetchLine.Contains("\\Flagged", StringComparison.OrdinalIgnoreCase)) flags |= MessageFlags.Flagged;
        if (fetchLine.Contains("\\Draft", StringComparison.OrdinalIgnoreCase)) flags |= MessageFlags.Draft;
        if (fetchLine.Contains("$Junk", StringComparison.OrdinalIgnoreCase)) flags |= MessageFlags.Junk;
        return flags;
    }

    /// <summary>
    /// True if any line starts with the tag followed by " OK"; NO and BAD replies give false.
    /// </summary>
    private static bool IsTaggedOk(List<string> lines, string tag) => lines.Any(l => l.StartsWith(tag + " OK", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again. For example, a"b\c becomes a\"b\\c.
    /// </summary>
    private static string EscapeImapQuoted(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
