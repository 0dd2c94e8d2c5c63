/*
 * Tests ServerSecretKeyring, which protects strings and signs byte payloads under a purpose label
 * with a master key kept in the configured data directory. A value is protected or signed with one
 * instance and then read back with a second instance on the same directory. The test then checks
 * that a wrong purpose, a changed token, or a keyring on another directory yields null rather than
 * an exception.
 */
using Microsoft.Extensions.Options;
using Evribex.Server.Services;
using Evribex.Storage;
using Xunit;

namespace Evribex.Tests.Storage;

public sealed class ServerSecretKeyringTests
{
    [Fact]
    public async Task Secrets_AndTokens_AreBoundToPurposeAndMaster_AndSurviveARestart()
    {
        var dir = Path.Combine(Path.GetTempPath(), "evribex-keyring-tests", Guid.NewGuid().ToString("N"));
        try
        {
            var options = Options.Create(new StorageOptions { DataDirectory = dir });
            var keyring = new ServerSecretKeyring(options);
            var protectedValue = await keyring.ProtectAsync("webhook-secret", "s3cr3t");
            var token = await keyring.SignAsync("booking-manage", [1, 2, 3]);

            // A second instance on the same data directory reads the persisted master.
            var restarted = new ServerSecretKeyring(options);
            Assert.Equal("s3cr3t", await restarted.UnprotectAsync("webhook-secret", protectedValue));
            Assert.Equal(new byte[] { 1, 2, 3 }, await restarted.VerifyAsync("booking-manage", token));

            // Giving a different purpose label returns null for both kinds of value, so each value
            // is bound to the purpose it was created with.
            Assert.Null(await restarted.UnprotectAsync("other-purpose", protectedValue));
            Assert.Null(await restarted.VerifyAsync("other-purpose", token));
            // Replaces the second-to-last character with a different letter and keeps the token
            // length, so only verification of the content can reject it.
            var tampered = token[..^2] + (token[^2] == 'A' ? "B" : "A") + token[^1];
            Assert.Null(await restarted.VerifyAsync("booking-manage", tampered));

            // Another master (another installation) can read neither.
            var foreign = new ServerSecretKeyring(Options.Create(new StorageOptions { DataDirectory = dir + "-other" }));
            Assert.Null(await foreign.UnprotectAsync("webhook-secret", protectedValue));
            Assert.Null(await foreign.VerifyAsync("booking-manage", token));
        }
        finally
        {
            // Both directories are removed, and each one only if it exists.
            foreach (var d in new[] { dir, dir + "-other" })
                if (Directory.Exists(d)) Directory.Delete(d, recursive: true);
        }
    }
}
