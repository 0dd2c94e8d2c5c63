/*
 * Builds the storage stack through StorageTestHost and confirms that the resolved IMailStore is
 * the licence-enforcing wrapper backed by SQLite. It then creates the schema, seeds a tenant,
 * domain, principal and mailbox in dependency order, and reads them back by name and by listing.
 */
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Storage.Licensing;
using Xunit;

namespace Evribex.Tests.Storage;

public sealed class SqliteMailStoreTests
{
    /// <summary>
    /// The tenant is upserted first, so the domain created next can carry its Id.
    /// </summary>
    private static async Task<(Tenant Tenant, MailDomain Domain)> SeedDomainAsync(IMailStore store, string domainName = "example.test")
    {
        var tenant = new Tenant { Slug = "acme", Name = "Acme" };
        await store.UpsertTenantAsync(tenant);
        var domain = new MailDomain { TenantId = tenant.Id, Name = domainName };
        await store.UpsertDomainAsync(domain);
        return (tenant, domain);
    }

    [Fact]
    public async Task AddEvribexStorage_OpensSqliteStore_AndReadsBackDomainAndMailbox()
    {
        await using var host = new StorageTestHost();
        var store = host.Get<IMailStore>();
        Assert.IsType<LicenseEnforcedMailStore>(store);
        Assert.Equal(StorageProviderType.Sqlite, store.ProviderType);
        // The schema has to be created before the first upsert, because a fresh data directory
        // starts with no tables.
        await store.InitializeSchemaAsync();

        var (tenant, domain) = await SeedDomainAsync(store);
        var user = new Principal { TenantId = tenant.Id, DomainId = domain.Id, Name = "alice@example.test" };
        await store.UpsertPrincipalAsync(user);
        var mailbox = new Mailbox { PrincipalId = user.Id, Name = "Projects" };
        await store.UpsertMailboxAsync(mailbox);

        // The domain was stored as "example.test", so this uppercase lookup checks that matching
        // by domain name ignores case.
        var readDomain = await store.GetDomainByNameAsync("EXAMPLE.test");
        Assert.NotNull(readDomain);
        Assert.Equal(domain.Id, readDomain!.Id);
        Assert.Equal(tenant.Id, readDomain.TenantId);

        var readMailbox = await store.GetMailboxByNameAsync(user.Id, "Projects");
        Assert.NotNull(readMailbox);
        Assert.Equal(mailbox.Id, readMailbox!.Id);
        Assert.Contains((await store.ListMailboxesAsync(user.Id)), m => m.Id == mailbox.Id);

        // The database file lives in the configured data directory.
        Assert.True(File.Exists(Path.Combine(host.DataDirectory, "evribex.db")));
    }
}
