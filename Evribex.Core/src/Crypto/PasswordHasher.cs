using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Evribex.Core.Crypto;

/// <summary>Argon2id cost parameters for new password hashes.</summary>
public sealed class PasswordHasherOptions
{
    /// <summary>Memory in KiB (m=).</summary>
    public int MemoryKiB { get; init; } = 19_456;
    /// <summary>Passes over the memory (t=).</summary>
    public int Iterations { get; init; } = 2;
    /// <summary>Lanes (p=).</summary>
    public int Parallelism { get; init; } = 1;
}

/// <summary>
/// Password hashes in the PHC string format with Argon2id
/// (<c>$argon2id$v=19$m=…,t=…,p=…$salt$hash</c>, unpadded base64).
/// Verification is bounded: at most one verification per processor runs at a time, and a caller
/// that cannot start within its wait gets <see cref="PasswordVerifyOutcome.Busy"/>.
/// </summary>
public static class PasswordHasher
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>How long a login waits for a free verification slot before it is answered Busy.</summary>
    public static readonly TimeSpan DefaultVerifyQueueWait = TimeSpan.FromSeconds(5);

    private static readonly SemaphoreSlim VerifySlots = new(Environment.ProcessorCount, Environment.ProcessorCount);
    private static readonly Lazy<string> DummyHash = new(() => Hash("evribex-dummy-password"));

    public static string Hash(string password, PasswordHasherOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(password);
        options ??= new PasswordHasherOptions();
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(password, salt, options.MemoryKiB, options.Iterations, options.Parallelism, HashBytes);
        return string.Create(CultureInfo.InvariantCulture,
            $"$argon2id$v=19$m={options.MemoryKiB},t={options.Iterations},p={options.Parallelism}${ToB64(salt)}${ToB64(hash)}");
    }

    /// <summary>Whether the text is an Argon2id PHC string this class can verify.</summary>
    public static bool IsValidPhcHash(string? phc) => TryParse(phc, out _);

    public static bool Verify(string password, string phc)
    {
        if (password is null || !TryParse(phc, out var p))
            return false;
        var actual = Derive(password, p.Salt, p.MemoryKiB, p.Iterations, p.Parallelism, p.Hash.Length);
        return CryptographicOperations.FixedTimeEquals(actual, p.Hash);
    }

    /// <summary>Verifies in one of the bounded slots; Busy when no slot frees up within <paramref name="queueWait"/>.</summary>
    public static async Task<PasswordVerifyOutcome> VerifyBoundedAsync(string password, string phc, TimeSpan queueWait, CancellationToken ct = default)
    {
        if (!await VerifySlots.WaitAsync(queueWait, ct).ConfigureAwait(false))
            return PasswordVerifyOutcome.Busy;
        try
        {
            return await Task.Run(() => Verify(password, phc), ct).ConfigureAwait(false)
                ? PasswordVerifyOutcome.Verified
                : PasswordVerifyOutcome.Invalid;
        }
        finally
        {
            VerifySlots.Release();
        }
    }

    /// <summary>Spends the time of one verification, so an unknown account answers as slowly as a known one.</summary>
    public static async Task PerformDummyVerifyAsync(string? password, CancellationToken ct = default)
        => await VerifyBoundedAsync(password ?? string.Empty, DummyHash.Value, DefaultVerifyQueueWait, ct).ConfigureAwait(false);

    private sealed record Parsed(int MemoryKiB, int Iterations, int Parallelism, byte[] Salt, byte[] Hash);

    private static bool TryParse(string? phc, out Parsed parsed)
    {
        parsed = null!;
        if (string.IsNullOrEmpty(phc))
            return false;
        // "", "argon2id", "v=19", "m=..,t=..,p=..", salt, hash
        var parts = phc.Split('$');
        if (parts.Length != 6 || parts[0].Length != 0 || parts[1] != "argon2id" || parts[2] != "v=19")
            return false;
        int m = 0, t = 0, p = 0;
        foreach (var kv in parts[3].Split(','))
        {
            var eq = kv.IndexOf('=');
            if (eq <= 0 || !int.TryParse(kv[(eq + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var v))
                return false;
            switch (kv[..eq])
            {
                case "m": m = v; break;
                case "t": t = v; break;
                case "p": p = v; break;
                default: return false;
            }
        }
        // Bounds keep a forged hash from demanding unbounded memory or time.
        if (m is < 8 or > 4_194_304 || t is < 1 or > 64 || p is < 1 or > 64 || m < 8 * p)
            return false;
        if (!TryFromB64(parts[4], out var salt) || !TryFromB64(parts[5], out var hash) || salt.Length < 8 || hash.Length < 16)
            return false;
        parsed = new Parsed(m, t, p, salt, hash);
        return true;
    }

    private static byte[] Derive(string password, byte[] salt, int memoryKiB, int iterations, int parallelism, int length)
    {
        var parameters = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13)
            .WithMemoryAsKB(memoryKiB)
            .WithIterations(iterations)
            .WithParallelism(parallelism)
            .WithSalt(salt)
            .Build();
        var generator = new Argon2BytesGenerator();
        generator.Init(parameters);
        var output = new byte[length];
        generator.GenerateBytes(Encoding.UTF8.GetBytes(password), output);
        return output;
    }

    private static string ToB64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=');

    private static bool TryFromB64(string s, out byte[] data)
    {
        data = [];
        if (s.Length == 0)
            return false;
        var padded = s + new string('=', (4 - s.Length % 4) % 4);
        try
        {
            data = Convert.FromBase64String(padded);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
