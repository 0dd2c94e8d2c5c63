using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Evribex.Server.Services.ArchiveSources.Google;

public sealed partial class GoogleTokenProvider
{
    /// <summary>
    /// The signed JWT of the bearer grant (RFC 7523): the service account as issuer, the mailbox
    /// user as subject, the requested scope, the token endpoint as audience, valid for one hour from
    /// <paramref name="now"/>, signed RS256 with the key's private key.
    /// </summary>
    private static string CreateAssertion(GoogleServiceAccountKey key, string subject, string scope, string audience, DateTimeOffset now)
    {
        var header = new Dictionary<string, string> { ["alg"] = "RS256", ["typ"] = "JWT" };
        if (!string.IsNullOrEmpty(key.PrivateKeyId)) header["kid"] = key.PrivateKeyId;
        var iat = now.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object>
        {
            ["iss"] = key.ClientEmail,
            ["sub"] = subject,
            ["scope"] = scope,
            ["aud"] = audience,
            ["iat"] = iat,
            ["exp"] = iat + (long)Lifetime.TotalSeconds,
        };
        var signingInput = Base64Url(JsonSerializer.SerializeToUtf8Bytes(header)) + "."
                           + Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        using var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(key.PrivateKeyPem);
        }
        catch (ArgumentException)
        {
            throw new GoogleArchiveException("The private key of the service account key cannot be read.", GoogleErrorKind.Configuration);
        }
        var signature = rsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signingInput + "." + Base64Url(signature);
    }
}
