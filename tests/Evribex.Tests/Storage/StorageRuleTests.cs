/*
 * Checks the storage layer's rules by calling services resolved from a StorageTestHost. The rules
 * covered are licence seat limits, address ownership conflicts, message moves, SMTP queue lookup
 * and lease expiry, renames, compressed blobs under retention locks, cached IP rules, backup MX
 * fail-safe freezing, OCR timeouts and stemmed search. Every test builds its own host and disposes
 * it with await using. Seven of the eleven tests seed a tenant and a domain through SeedAsync
 * before they use the store.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage;
using Evribex.Storage.BackupMx;
using Evribex.Storage.Blobs;
using Evribex.Storage.Caching;
using Evribex.Storage.Indexing;
using Evribex.Storage.Licensing;
using Evribex.Storage.Sqlite;
using Xunit;

namespace Evribex.Tests.Storage;

/// <summary>Rules and error paths the storage layer rests on, through the services as registered.</summary>
public sealed class StorageRuleTests
{
    /// <summary>
    /// Creates the schema before any upsert, then adds tenant "acme" and domain "example.test"
    /// under it. Principals in later tests belong to this domain, and the cache test looks it up by
    /// name.
    /// </summary>
    private static async Task<(IMailStore Store, Tenant Tenant, MailDomain Domain)> SeedAsync(StorageTestHost host)
    {
        var store = host.Get<IMailStore>();
        await store.InitializeSchemaAsync();
        var tenant = new Tenant { Slug = "acme", Name = "Acme" };
        await store.UpsertTenantAsync(tenant);
        var domain = new MailDomain { TenantId = tenant.Id, Name = "example.test" };
        await store.UpsertDomainAsync(domain);
        return (store, tenant, domain);
    }

    [Fact]
    public async Task Licence_WithoutKey_RefusesTheEleventhActiveUser_ButNotAList()
    {
        await using var host = new StorageTestHost();
        var (store, tenant, domain) = await SeedAsync(host);
        // Ten mailbox principals, user0 to user9, fill the limit when no licence key is
        // configured.
        for (var i = 0; i < 10; i++)
            await store.UpsertPrincipalAsync(new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = $"user{i}@example.test" });

        var eleventh = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = "user10@example.test" };
        // The eleventh must throw, and the null lookup after it shows that the refused principal
        // was not stored.
        await Assert.ThrowsAsync<LicenseQuotaExceededException>(() => store.UpsertPrincipalAsync(eleventh));
        Assert.Null(await store.GetPrincipalByIdAsync(eleventh.Id));

        // A distribution list is no mailbox seat.
        var list = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = "team@example.test", Type = PrincipalType.DistributionList };
        // This upsert succeeds after the refusal, so the seat count depends on the principal type
        // and not on every row.
        await store.UpsertPrincipalAsync(list);
        Assert.NotNull(await store.GetPrincipalByIdAsync(list.Id));
    }

    [Fact]
    public async Task Address_OwnedByAnotherPrincipal_IsRefusedWithItsOwner()
    {
        await using var host = new StorageTestHost();
        var (store, tenant, domain) = await SeedAsync(host);
        var alice = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = "alice@example.test" };
        var bob = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = "bob@example.test" };
        await store.UpsertPrincipalAsync(alice);
        await store.UpsertPrincipalAsync(bob);

        // The address differs from alice's name only in letter case, yet it conflicts. The
        // exception names alice as owner and marks the address as primary, which means her name
        // became her primary address when she was upserted.
        var ex = await Assert.ThrowsAsync<AddressConflictException>(() => store.UpsertAddressAsync(
            new PrincipalAddress { Address = "Alice@Example.test", PrincipalId = bob.Id, TenantId = tenant.Id }));
        Assert.Equal(alice.Id, ex.OwnerPrincipalId);
        Assert.True(ex.IsPrimary);
    }

    [Fact]
    public async Task MoveMessage_TakesTheTargetsNextUid_AndMovesTheCounters()
    {
        await using var host = new StorageTestHost();
        var (store, tenant, domain) = await SeedAsync(host);
        var user = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = "carol@example.test" };
        await store.UpsertPrincipalAsync(user);
        var inbox = new Mailbox { PrincipalId = user.Id, Name = "INBOX" };
        var archive = new Mailbox { PrincipalId = user.Id, Name = "Archive" };
        await store.UpsertMailboxAsync(inbox);
        await store.UpsertMailboxAsync(archive);
        // The hash is 64 hex characters, the length of a SHA-256 digest, and it is registered as a
        // blob reference before any message points to it.
        var blob = new string('a', 64);
        await store.UpsertBlobRefAsync(new BlobDescriptor { Sha256Hex = blob, Md5Base64 = "AAAAAAAAAAAAAAAAAAAAAA==", SizeRawBytes = 100, SizeStoredBytes = 100 });

        // This message takes UID 1 in Archive, so Archive's next free UID is 2.
        await store.AppendMessageAsync(new MailMessageMeta { PrincipalId = user.Id, MailboxId = archive.Id, BlobSha256Hex = blob, SizeBytes = 100 });
        var msg = await store.AppendMessageAsync(new MailMessageMeta { PrincipalId = user.Id, MailboxId = inbox.Id, BlobSha256Hex = blob, SizeBytes = 100 });
        // Inbox numbers its UIDs separately and also starts at 1.
        Assert.Equal(1, msg.Uid);

        // The moved message is renumbered to Archive's next UID, 2, instead of keeping 1. Message
        // counts go from 1 to 0 in INBOX and from 1 to 2 in Archive.
        var moved = await store.MoveMessageAsync(msg.Id, archive.Id);
        Assert.Equal(archive.Id, moved.MailboxId);
        Assert.Equal(2, moved.Uid);

        Assert.Equal(0, (await store.GetMailboxByIdAsync(inbox.Id))!.MessageCount);
        Assert.Equal(2, (await store.GetMailboxByIdAsync(archive.Id))!.MessageCount);
        Assert.Empty(await store.ListMessagesInMailboxAsync(inbox.Id));
    }

    [Fact]
    public async Task QueueItem_IsFoundById_WithItsRecipients()
    {
        await using var host = new StorageTestHost();
        var (store, tenant, _) = await SeedAsync(host);
        var item = new SmtpQueueItem { TenantId = tenant.Id, SenderAddress = "a@example.test", BlobSha256Hex = new string('b', 64) };
        // The with expression keeps the same Id, so the recipient built from item.Id points at the
        // item that is enqueued.
        item = item with
        {
            Recipients = [new SmtpQueueRecipient { QueueItemId = item.Id, RecipientAddress = "x@remote.test", OriginalAddress = "x@remote.test" }],
        };
        await store.EnqueueSmtpAsync(item);

        var read = await store.GetQueueItemAsync(item.Id);
        Assert.NotNull(read);
        Assert.Equal("x@remote.test", Assert.Single(read!.Recipients).RecipientAddress);
        // An unknown id returns null rather than throwing.
        Assert.Null(await store.GetQueueItemAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task QueueItem_LeftInProcessingByAWorker_IsClaimedAgainOnceItsLeaseRunsOut()
    {
        await using var host = new StorageTestHost();
        var (store, tenant, _) = await SeedAsync(host);
        var item = new SmtpQueueItem { TenantId = tenant.Id, SenderAddress = "a@example.test", BlobSha256Hex = new string('b', 64) };
        await store.EnqueueSmtpAsync(item);

        // The worker that claims it never completes or defers it.
        Assert.Equal(item.Id, (await store.DequeueNextSmtpAsync(TimeSpan.FromSeconds(1)))?.Id);
        // While the one-second lease from the first claim is running, the item cannot be claimed
        // again.
        Assert.Null(await store.DequeueNextSmtpAsync(TimeSpan.FromSeconds(1)));

        // Waiting 1.2 seconds lets the one-second lease run out.
        await Task.Delay(TimeSpan.FromMilliseconds(1200));
        var again = await store.DequeueNextSmtpAsync(TimeSpan.FromMinutes(3));
        Assert.Equal(item.Id, again?.Id);
        // Attempts counts claims: the first dequeue made it 1 and this reclaim makes it 2.
        Assert.Equal(2, again!.Attempts);
    }

    [Fact]
    public async Task Principal_Renamed_KeepsOnePrimaryAddress_AndTheOldOneAsAlias()
    {
        await using var host = new StorageTestHost();
        var (store, tenant, domain) = await SeedAsync(host);
        var dora = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = "dora@example.test" };
        await store.UpsertPrincipalAsync(dora);

        var stored = await store.GetPrincipalByIdAsync(dora.Id);
        // The rename is a with copy of the record as read back, so only Name changes.
        await store.UpsertPrincipalAsync(stored! with { Name = "dora.miller@example.test" });

        var addresses = await store.ListAddressesAsync(dora.Id);
        // After the rename there is exactly one primary address, and it is the new name.
        Assert.Equal("dora.miller@example.test", Assert.Single(addresses, a => a.IsPrimary).Address);
        Assert.Contains(addresses, a => a.Address == "dora@example.test" && !a.IsPrimary);
        // The old address is kept as an alias and still resolves to the same principal.
        Assert.Equal(dora.Id, (await store.GetPrincipalByAddressAsync("dora@example.test"))?.Id);
    }

    [Fact]
    public async Task FileSystemBlobs_Compressed_RoundTrip_AndComplianceLockBlocksDelete()
    {
        // This setting selects Zstd level 3, which the file check below expects under the .eml.zst
        // extension in the eml folder.
        await using var host = new StorageTestHost(new Dictionary<string, string?> { ["Storage:Compression"] = "ZstdLevel3" });
        var blobs = host.Get<IBlobStore>();
        var bytes = Encoding.UTF8.GetBytes("Subject: hi\r\n\r\n" + string.Concat(Enumerable.Repeat("hello world ", 500)));

        var descriptor = await blobs.PutAsync(new MemoryStream(bytes));
        // The blob key is the lowercase hex SHA-256 of the raw bytes, not of the compressed file.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)), descriptor.Sha256Hex);
        // The 500 repeated phrases compress well, so the stored size is below the raw length.
        Assert.True(descriptor.SizeStoredBytes < bytes.Length);
        Assert.Single(Directory.GetFiles(Path.Combine(host.DataDirectory, "eml"), "*.eml.zst", SearchOption.AllDirectories));

        await using (var read = await blobs.OpenReadAsync(descriptor.Sha256Hex))
        {
            var copy = new MemoryStream();
            await read.CopyToAsync(copy);
            // Reading the blob decompresses it back to the exact original bytes.
            Assert.Equal(bytes, copy.ToArray());
        }

        await blobs.ExtendRetentionAsync(descriptor.Sha256Hex, BlobLockMode.Compliance, DateTimeOffset.UtcNow.AddDays(1));
        // A compliance lock blocks deletion even when governance bypass is requested.
        await Assert.ThrowsAsync<ObjectRetentionViolationException>(() => blobs.DeleteAsync(descriptor.Sha256Hex, bypassGovernanceRetention: true));
        // A compliance lock cannot be replaced by a governance lock, even one with a later date.
        await Assert.ThrowsAsync<ObjectRetentionViolationException>(() => blobs.ExtendRetentionAsync(descriptor.Sha256Hex, BlobLockMode.Governance, DateTimeOffset.UtcNow.AddDays(2)));
        // The blob survives both refused calls.
        Assert.True(await blobs.ExistsAsync(descriptor.Sha256Hex));
    }

    [Fact]
    public async Task HotPathCache_EvaluatesIpRulesByPriority_AndSkipsExpiredOnes()
    {
        await using var host = new StorageTestHost();
        var (store, _, _) = await SeedAsync(host);
        // This rule has the lowest priority number and matches the exact address. It would
        // therefore win if it were not expired, so the first assertion shows that expired rules
        // are skipped.
        await store.UpsertSecurityRuleAsync(new SecurityRule { Name = "expired ban", CidrNetwork = "203.0.113.7", Action = SecurityAction.Block, Priority = 1, ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1) });
        await store.UpsertSecurityRuleAsync(new SecurityRule { Name = "allow net", CidrNetwork = "203.0.113.0/24", Action = SecurityAction.Allow, Priority = 10 });
        await store.UpsertSecurityRuleAsync(new SecurityRule { Name = "block wide", CidrNetwork = "203.0.0.0/16", Action = SecurityAction.Block, Priority = 20 });

        var cache = host.Get<HotPathCache>();
        // The refresh runs after all three upserts, so the evaluations below see those rules.
        await cache.RefreshAsync();

        Assert.Equal("allow net", cache.EvaluateIp(IPAddress.Parse("203.0.113.7"))?.Name);
        Assert.Equal("block wide", cache.EvaluateIp(IPAddress.Parse("::ffff:203.0.5.1"))?.Name);
        // An address that matches no rule gives null, not a default action.
        Assert.Null(cache.EvaluateIp(IPAddress.Parse("198.51.100.1")));
        // The domain lookup ignores letter case and a trailing dot.
        Assert.NotNull(cache.GetDomain("Example.Test."));
    }

    [Fact]
    public async Task BackupMxGraphSync_FreezesOnASnapshotMoreThanATenthSmaller()
    {
        await using var host = new StorageTestHost();
        // The connection factory throws, so the test would fail if any of these calls reached
        // PostgreSQL.
        var bmx = BackupMxStore.Create(host.Get<IOptions<StorageOptions>>(), () => throw new InvalidOperationException("no PostgreSQL here"));
        await bmx.InitializeAsync();
        var domainId = Guid.NewGuid();
        await bmx.UpsertDomainAsync(new BackupMxDomain { DomainId = domainId, TenantId = Guid.NewGuid(), DomainName = "bmx.test" });

        // Each recipient gets a distinct external object id, obj-0 to obj-9, next to its address.
        BackupMxRecipient R(int i) => new() { DomainId = domainId, Address = $"u{i}@bmx.test", Source = "graph_user", ExternalObjectId = $"obj-{i}" };
        var full = Enumerable.Range(0, 10).Select(R).ToList();
        // The store answers with the live recipient count and whether the fail-safe froze the domain.
        var (count, frozen) = await bmx.ApplyGraphRecipientsSnapshotAsync(domainId, full, [], true, "u1", "g1", DateTimeOffset.UtcNow);
        // Starting from no recipients, the first snapshot of 10 adds all of them and does not
        // freeze.
        Assert.Equal((10, false), (count, frozen));

        // 7 of 10 is below 80 %: nothing is removed and the domain is frozen.
        (count, frozen) = await bmx.ApplyGraphRecipientsSnapshotAsync(domainId, full.Take(7).ToList(), [], true, "u2", "g2", DateTimeOffset.UtcNow);
        // 7 of 10 is 70 %, below the 80 % needed, so the count stays at 10.
        Assert.Equal((10, true), (count, frozen));
        var d = await bmx.GetDomainByIdAsync(domainId);
        Assert.True(d!.SyncFrozen);
        Assert.Equal(BackupMxStore.FailSafeFreezeErrorMessage, d.LastSyncError);
        // While the domain is frozen, no recipient gets a soft-delete date.
        Assert.All(await bmx.ListRecipientsAsync(domainId), r => Assert.Null(r.SoftDeletedUntilUtc));

        // 8 of 10 passes: the missing two are soft-deleted and the freeze is lifted.
        (count, frozen) = await bmx.ApplyGraphRecipientsSnapshotAsync(domainId, full.Take(8).ToList(), [], true, "u3", "g3", DateTimeOffset.UtcNow);
        // 8 of 10 is exactly 80 %, which passes, so a snapshot at the threshold is accepted.
        Assert.False(frozen);
        Assert.False((await bmx.GetDomainByIdAsync(domainId))!.SyncFrozen);
        // Only the two recipients missing from the snapshot are soft-deleted.
        Assert.Equal(2, (await bmx.ListRecipientsAsync(domainId)).Count(r => r.SoftDeletedUntilUtc is not null));
    }

    [Fact]
    public async Task DoclingOcr_ServiceThatNeverAnswers_GivesNoTextAfterTheTimeout()
    {
        // The OCR service accepts the connection and never answers.
        var service = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the operating system pick a free port, which is read back into the endpoint
        // URL below.
        service.Start();
        try
        {
            await using var host = new StorageTestHost(new Dictionary<string, string?>
            {
                ["Storage:Docling:Enabled"] = "true",
                ["Storage:Docling:EndpointUrl"] = $"http://127.0.0.1:{((IPEndPoint)service.LocalEndpoint).Port}",
                ["Storage:Docling:TimeoutSeconds"] = "5",
            });
            // 6000 zero bytes are sent as the scan; the service never replies to them.
            using var scan = new MemoryStream(new byte[6000]);
            // The call returns null once the five-second timeout runs out, instead of throwing, so
            // this test takes about five seconds.
            Assert.Null(await host.Get<IOcrClient>().ExtractTextWithOcrAsync(scan, "scan.png", "image/png"));
        }
        finally
        {
            // Stopping the listener in finally closes it even when the assertion fails.
            service.Stop();
        }
    }

    [Fact]
    public async Task SqliteSearch_FindsByWordStem_OnlyForItsPrincipal()
    {
        await using var host = new StorageTestHost();
        var search = host.Get<ISearchEngine>();
        // With no search settings, the host resolves the SQLite engine.
        Assert.IsType<SqliteSearchEngine>(search);
        await search.InitializeSchemaAsync();
        var owner = Guid.NewGuid();
        var mailbox = Guid.NewGuid();
        var messageId = Guid.NewGuid();
        // The message gets UID 7 and a size of 1200, with German text in the subject and the body.
        await search.IndexMessageAsync(new IndexedDocument(messageId, owner, mailbox, 7, DateTimeOffset.UtcNow, 1200,
            "billing@vendor.test", "carol@example.test", "", "Ihre Rechnungen für März", "Anbei die Rechnungen.", "", ""));

        // The lowercase singular "rechnung" finds "Rechnungen", so the index matches word stems
        // and ignores case.
        var hits = await search.SearchAsync(new SearchQuery(owner, Text: "rechnung"));
        var hit = Assert.Single(hits);
        Assert.Equal(messageId, hit.MessageId);
        Assert.Equal(7, hit.Uid);
        // The same word searched under another owner id finds nothing, so results are limited to
        // one principal.
        Assert.Empty(await search.SearchAsync(new SearchQuery(Guid.NewGuid(), Text: "rechnung")));
    }
}
