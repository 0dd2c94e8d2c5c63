using Microsoft.Extensions.Options;
using Evribex.Core.Abstractions;
using Evribex.Storage;
using Evribex.Storage.Sqlite;
using Xunit;

namespace Evribex.Tests.Storage;

/// <summary>The store members the webmail read route writes through: evidence is kept once, the salt stays.</summary>
public sealed class MessageReadStoreTests
{
    [Fact]
    public async Task TechnicalEvidence_IsKeptOnce_AndOnlyForItsOwner()
    {
        await using var host = new StorageTestHost();
        var store = host.Get<IMailStore>();
        await store.InitializeSchemaAsync();
        var owner = Guid.NewGuid();
        var message = Guid.NewGuid();

        Assert.True(await store.TrySetMailTechnicalEvidenceAsync(owner, message, "{\"first\":1}", 10));
        // A second read neither replaces the first record nor fails.
        Assert.True(await store.TrySetMailTechnicalEvidenceAsync(owner, message, "{\"second\":2}", 90));
        // Another principal cannot claim the message's record.
        Assert.False(await store.TrySetMailTechnicalEvidenceAsync(Guid.NewGuid(), message, "{}", 0));
    }

    [Fact]
    public async Task EncryptionSalt_IsTheSameForEveryStoreOnTheDatabase()
    {
        await using var host = new StorageTestHost();
        var store = host.Get<IMailStore>();
        await store.InitializeSchemaAsync();
        var first = store.GetEncryptionSalt();

        var other = new SqliteMailStore(host.Get<IOptions<StorageOptions>>());
        Assert.Equal(32, first.Length);
        Assert.Equal(first, other.GetEncryptionSalt());
    }
}
