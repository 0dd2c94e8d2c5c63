using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// The server's own secret: one 256-bit master key kept in the data directory, from which every
/// purpose gets its own keys. It seals stored secrets (passwords, API keys, tokens) with AES-256-GCM,
/// signs and verifies opaque tokens with HMAC-SHA256, and hands out derived keys. Keys for different
/// purposes never coincide, so a value protected or signed for one purpose does not open under another.
/// </summary>
public sealed class ServerSecretKeyring
{
    private const string ProtectedPrefix = "v1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private readonly ILogger<ServerSecretKeyring> _logger;
    private byte[]? _master;

    public ServerSecretKeyring(IOptions<StorageOptions> storage, ILogger<ServerSecretKeyring> logger)
    {
        _logger = logger;
        PrimaryPath = Path.Combine(storage.Value.DataDirectory, "keys", "server-secret.key");
    }

    /// <summary>The file that holds the master key.</summary>
    public string PrimaryPath { get; }

    /// <summary>
    /// Seals <paramref name="plain"/> for <paramref name="purpose"/>. A null or empty value has nothing
    /// to seal and comes back empty.
    /// </summary>
    public async Task<string> ProtectAsync(string purpose, string? plain, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(plain)) return string.Empty;
        var key = await PurposeKeyAsync("protect", purpose, ct).ConfigureAwait(false);
        try
        {
            var data = Encoding.UTF8.GetBytes(plain);
            var output = new byte[NonceSize + data.Length + TagSize];
            var nonce = output.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, data, output.AsSpan(NonceSize, data.Length), output.AsSpan(NonceSize + data.Length, TagSize),
                Encoding.UTF8.GetBytes(purpose));
            return ProtectedPrefix + Convert.ToBase64String(output);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Opens a value sealed by <see cref="ProtectAsync"/> for the same purpose. Null or empty input,
    /// a malformed value and one sealed under another key or purpose all give null.
    /// </summary>
    public async Task<string?> UnprotectAsync(string purpose, string? protectedValue, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(protectedValue) || !protectedValue.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            return null;
        byte[] blob;
        try { blob = Convert.FromBase64String(protectedValue[ProtectedPrefix.Length..]); }
        catch (FormatException) { return null; }
        if (blob.Length < NonceSize + TagSize) return null;
        var key = await PurposeKeyAsync("protect", purpose, ct).ConfigureAwait(false);
        try
        {
            var cipherLength = blob.Length - NonceSize - TagSize;
            var plain = new byte[cipherLength];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, cipherLength), blob.AsSpan(NonceSize + cipherLength, TagSize),
                plain, Encoding.UTF8.GetBytes(purpose));
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// An opaque token carrying <paramref name="payload"/>: base64url(payload) "." base64url(HMAC).
    /// The payload is readable, not secret; the signature proves it came from this server.
    /// </summary>
    public async Task<string> SignAsync(string purpose, byte[] payload, CancellationToken ct)
    {
        var key = await PurposeKeyAsync("sign", purpose, ct).ConfigureAwait(false);
        try
        {
            var mac = HMACSHA256.HashData(key, payload);
            return Base64UrlEncode(payload) + "." + Base64UrlEncode(mac);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// The payload of a token made by <see cref="SignAsync"/> for the same purpose, or null when the
    /// token is malformed or its signature does not match.
    /// </summary>
    public async Task<byte[]?> VerifyAsync(string purpose, string token, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var dot = token.IndexOf('.');
        if (dot <= 0 || dot != token.LastIndexOf('.')) return null;
        var payload = Base64UrlDecode(token.AsSpan(0, dot));
        var mac = Base64UrlDecode(token.AsSpan(dot + 1));
        if (payload is null || mac is null) return null;
        var key = await PurposeKeyAsync("sign", purpose, ct).ConfigureAwait(false);
        try
        {
            var expected = HMACSHA256.HashData(key, payload);
            return CryptographicOperations.FixedTimeEquals(expected, mac) ? payload : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>A 256-bit key of its own for <paramref name="purpose"/>, the same on every call.</summary>
    public Task<byte[]> DeriveKeyAsync(string purpose, CancellationToken ct) => PurposeKeyAsync("derive", purpose, ct);

    private async Task<byte[]> PurposeKeyAsync(string use, string purpose, CancellationToken ct)
    {
        var master = await MasterAsync(ct).ConfigureAwait(false);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, salt: Encoding.UTF8.GetBytes("evribex-server-secret"),
            info: Encoding.UTF8.GetBytes(use + ":" + purpose));
    }

    private async Task<byte[]> MasterAsync(CancellationToken ct)
    {
        if (_master is { } loaded) return loaded;
        await _loadLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_master is { } again) return again;
            byte[] key;
            if (File.Exists(PrimaryPath))
            {
                key = await File.ReadAllBytesAsync(PrimaryPath, ct).ConfigureAwait(false);
                if (key.Length != 32)
                    throw new CryptographicException($"The server secret key file {PrimaryPath} is damaged.");
            }
            else
            {
                key = RandomNumberGenerator.GetBytes(32);
                Directory.CreateDirectory(Path.GetDirectoryName(PrimaryPath)!);
                var temp = PrimaryPath + ".tmp";
                await File.WriteAllBytesAsync(temp, key, ct).ConfigureAwait(false);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                // Another node sharing the data directory may have written its key first: keep that one.
                try { File.Move(temp, PrimaryPath, overwrite: false); }
                catch (IOException) when (File.Exists(PrimaryPath))
                {
                    File.Delete(temp);
                    key = await File.ReadAllBytesAsync(PrimaryPath, ct).ConfigureAwait(false);
                }
                _logger.LogInformation("Server secret key created at {Path}.", PrimaryPath);
            }
            _master = key;
            return key;
        }
        finally
        {
            _loadLock.Release();
        }
    }

    private static string Base64UrlEncode(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[]? Base64UrlDecode(ReadOnlySpan<char> text)
    {
        var s = text.ToString().Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }
}
