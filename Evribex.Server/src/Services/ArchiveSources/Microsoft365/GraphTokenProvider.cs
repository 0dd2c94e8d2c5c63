/*
 * Obtains app-only access tokens from an Entra ID token endpoint and keeps them in memory, using
 * either a stored client secret or a PFX certificate loaded from the source's secret store.
 * GetTokenAsync builds a cache key from the token URL, client ID, scope and a hash of the
 * credential material. It returns a cached token while it is still fresh; otherwise it refreshes
 * under a per-key semaphore and rechecks the cache first. A refresh posts a form request, parses
 * the JSON reply, reads the token's roles and stores the result. The certificate path goes through
 * LoadCertificate and BuildClientAssertion, failed replies are turned into messages by
 * DescribeTokenError, and Invalidate removes cached entries by token value.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evribex.Server.Services.ArchiveSources.Microsoft365;

/// <summary>
/// Beschafft und cached Access Tokens der Entra ID für die Microsoft Graph-API. Zwei Wege, beide App-only (Client-Credentials-Flow, <c>scope</c> =
/// <c>&lt;API-Host&gt;/.default</c>): Client-Secret oder signierte Client-Assertion mit Zertifikat.
/// <para>Die Client-Assertion (RFC 7523) wird selbst gebaut und über die vorhandene HttpClient-Fabrik an den Token-Endpunkt gesendet. Tokens werden je
/// Token-URL, Client-ID, Scope und Anmelde-Material im Arbeitsspeicher zwischengespeichert und wenige Minuten vor Ablauf erneuert.</para></summary>
public sealed class GraphTokenProvider
{
    /// <summary>Token vorzeitig erneuern, damit kein Aufruf mit einem gleich ablaufenden Token beginnt.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A named client is created from this factory for each token request and disposed afterwards.
    /// </summary>
    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Keyed by "tokenUrl|clientId|scope|credentialHash". Entries are overwritten on refresh and
    /// removed by Invalidate.
    /// </summary>
    private readonly ConcurrentDictionary<string, GraphAccessToken> _cache = new();
    /// <summary>
    /// One semaphore per cache key, created lazily with a count of one, so refreshes for different
    /// keys can run in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(); // verhindert paralleles Nachtoken je Schlüssel

    /// <summary>Konstruktor mit HTTP-Client-Fabrik.</summary>
    public GraphTokenProvider(IHttpClientFactory httpFactory) { _http = httpFactory; }

    /// <summary>Liefert ein gültiges Access Token – aus dem Cache oder per Client-Credentials-Flow neu.</summary>
    public async Task<GraphAccessToken> GetTokenAsync(
        ArchiveSourceContext ctx, Microsoft365ArchiveSettings settings, Uri authorityHost, Uri graphBaseUrl, bool forceRefresh, CancellationToken ct)
    {
        // Declared outside the try so the finally block can dispose the certificate; the secret is
        // only read when no certificate was loaded.
        string? secret = null;
        X509Certificate2? cert = null;
        try
        {
            // Anmelde-Material laden: Client-Secret oder PFX (+ Passwort) – je nach Wahl
            string secretKey;
            // Any other value, including null, takes the client-secret path.
            if (settings.CredentialType == "certificate")
            {
                // A missing PFX fails here, while a missing password is passed on as null to
                // LoadCertificate.
                var pfx = await ctx.Secrets.GetSecretAsync(ctx.Source.Id, "certificatePfx", ct).ConfigureAwait(false)
                    ?? throw new Microsoft365ArchiveException("Zertifikat (PFX) der App-Registrierung ist nicht hinterlegt.");
                var pwd = await ctx.Secrets.GetSecretAsync(ctx.Source.Id, "certificatePassword", ct).ConfigureAwait(false);
                cert = LoadCertificate(pfx, pwd);
                // Using the SHA-256 thumbprint in the key means a replaced certificate gets a new
                // cache entry instead of reusing a token issued for the old one.
                secretKey = "cert:" + cert.GetCertHashString(HashAlgorithmName.SHA256);
            }
            else
            {
                secret = await ctx.Secrets.GetSecretAsync(ctx.Source.Id, "clientSecret", ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(secret)) throw new Microsoft365ArchiveException("Client-Secret der App-Registrierung ist nicht hinterlegt.");
                // The secret is hashed rather than stored raw in the key, and a changed secret
                // likewise produces a new key.
                secretKey = "secret:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
            }

            // The tenant ID is escaped so characters such as '/' or '?' cannot alter the path.
            // Relative resolution replaces authorityHost's last path segment unless it ends with
            // '/'.
            var tokenUrl = new Uri(authorityHost, Uri.EscapeDataString(settings.TenantId) + "/oauth2/v2.0/token").AbsoluteUri;
            // Scope = Schema+Host der API + /.default – die fest konfigurierte API-URL definiert damit das Ziel
            var scope = graphBaseUrl.GetLeftPart(UriPartial.Authority) + "/.default";
            // The token URL, client ID, scope and credential hash together form the cache key, so
            // a change to any of them yields a separate entry.
            var key = string.Join('|', tokenUrl, settings.ClientId, scope, secretKey);

            var now = ctx.Clock.GetUtcNow();
            // This is the lock-free fast path. A token expiring at 10:00 is served from the cache
            // only until just before 09:55.
            if (!forceRefresh && _cache.TryGetValue(key, out var cached) && cached.ExpiresUtc - RefreshMargin > now) return cached;

            // je Schlüssel nur ein Nachtoken gleichzeitig, damit parallele Flights nicht mehrfach Entra ansteuern
            var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            // If cancellation happens while waiting, the exception is thrown before the try block,
            // so Release is correctly not called.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The clock is re-read and the cache checked again because another caller may have
                // stored a fresh token while this one waited. Forced refreshes still always call
                // the endpoint.
                now = ctx.Clock.GetUtcNow();
                if (!forceRefresh && _cache.TryGetValue(key, out cached) && cached.ExpiresUtc - RefreshMargin > now) return cached;

                var fields = new List<KeyValuePair<string, string>>
                {
                    new("client_id", settings.ClientId),
                    new("scope", scope),
                    new("grant_type", "client_credentials"),
                };
                // A certificate exists only on the certificate path, so it selects the assertion
                // fields over client_secret.
                if (cert is not null)
                {
                    fields.Add(new("client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"));
                    // The assertion's nbf, iat and exp are based on the time re-read after
                    // acquiring the lock.
                    fields.Add(new("client_assertion", BuildClientAssertion(cert, settings.ClientId, tokenUrl, now)));
                }
                else fields.Add(new("client_secret", secret!));

                using var http = _http.CreateClient("evribex-archive-m365");
                using var req = new HttpRequestMessage(HttpMethod.Post, tokenUrl) { Content = new FormUrlEncodedContent(fields) };
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                // The body is read before the status check so that error replies can be parsed by
                // DescribeTokenError.
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    throw new Microsoft365ArchiveException(DescribeTokenError((int)resp.StatusCode, body));

                JsonNode? doc;
                // Malformed JSON is rethrown as the archive exception so callers see one exception
                // type.
                try { doc = JsonNode.Parse(body); }
                catch (JsonException) { throw new Microsoft365ArchiveException("Antwort des Token-Endpunkts ist kein gültiges JSON."); }
                var access = doc?["access_token"]?.GetValue<string>();
                if (string.IsNullOrEmpty(access)) throw new Microsoft365ArchiveException("Token-Endpunkt lieferte kein Access-Token.");

                // A default of 3599 seconds applies when expires_in is missing or unparseable.
                // Both a JSON number and a numeric string such as "3600" are accepted.
                var expiresIn = 3599;
                if (doc?["expires_in"] is JsonValue valueNode
                    && (valueNode.TryGetValue<int>(out var seconds)
                        || (valueNode.TryGetValue<string>(out var asText) && int.TryParse(asText, out seconds))))
                    expiresIn = seconds;
                // The lifetime is at least 60 seconds. With the five-minute margin, such a
                // short-lived token is returned now but never satisfies the cache check, so the
                // next call refreshes.
                var token = new GraphAccessToken(access, now.AddSeconds(Math.Max(60, expiresIn)), ReadRoles(access));
                _cache[key] = token;
                return token;
            }
            finally { gate.Release(); }
        }
        finally { cert?.Dispose(); }
    }

    /// <summary>Verwirft das zwischengespeicherte Token, damit beim nächsten Aufruf ein frisches Token ausgestellt wird.</summary>
    public void Invalidate(string accessToken)
    {
        // This scans every entry and removes each one holding exactly this token string.
        // ConcurrentDictionary allows removal while enumerating.
        foreach (var kvp in _cache)
            if (kvp.Value.Value == accessToken) _cache.TryRemove(kvp.Key, out _);
    }

    /// <summary>Lädt ein PFX (Base64) als X.509-Zertifikat mit privatem Schlüssel – ohne dauerhafte Schlüsselablage (X509KeyStorageFlags.EphemeralKeySet).</summary>
    private static X509Certificate2 LoadCertificate(string pfxBase64, string? password)
    {
        byte[] pfx;
        // Surrounding whitespace is trimmed before Base64 decoding so stored values with line
        // breaks at the ends still load.
        try { pfx = Convert.FromBase64String(pfxBase64.Trim()); }
        catch (FormatException) { throw new Microsoft365ArchiveException("Das hinterlegte Zertifikat ist kein Base64-kodiertes PFX."); }
        X509Certificate2 cert;
        try
        {
            // EphemeralKeySet keeps the private key in memory only, without writing it to a key
            // store.
            cert = X509CertificateLoader.LoadPkcs12(pfx, password, X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException) { throw new Microsoft365ArchiveException("Das hinterlegte Zertifikat (PFX) lässt sich nicht öffnen: Passwort oder Datei prüfen."); }
        // Only RSA keys are accepted because the assertion is signed with RS256. The certificate
        // is disposed before throwing so it does not leak.
        if (cert.GetRSAPrivateKey() is null)
        {
            cert.Dispose();
            throw new Microsoft365ArchiveException("Das hinterlegte Zertifikat enthält keinen privaten RSA-Schlüssel.");
        }
        return cert;
    }

    /// <summary>Baut die signierte Client-Assertion (RFC 7523) für den Entra-Token-Endpunkt: RS256, Header mit SHA-256- und SHA-1-Fingerabdruck,
    /// Claims iss/sub = Client-ID, aud = Token-URL, Laufzeit 10 Minuten.</summary>
    internal static string BuildClientAssertion(X509Certificate2 cert, string clientId, string tokenUrl, DateTimeOffset now)
    {
        // The header carries both SHA-256 and SHA-1 thumbprints, Base64url-encoded, so the
        // endpoint can identify which uploaded certificate signed the assertion.
        var header = new JsonObject
        {
            ["alg"] = "RS256",
            ["typ"] = "JWT",
            ["x5t#S256"] = B64Url(cert.GetCertHash(HashAlgorithmName.SHA256)),
            ["x5t"] = B64Url(cert.GetCertHash(HashAlgorithmName.SHA1)),
        };
        // A new GUID makes each assertion unique. For example, now = 1,700,000,000 gives nbf = iat
        // = 1,700,000,000 and exp = 1,700,000,600.
        var payload = new JsonObject
        {
            ["aud"] = tokenUrl,
            ["iss"] = clientId,
            ["sub"] = clientId,
            ["jti"] = Guid.NewGuid().ToString(),
            ["nbf"] = now.ToUnixTimeSeconds(),
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.AddMinutes(10).ToUnixTimeSeconds(),
        };
        // The signing input is base64url(header) + "." + base64url(payload), and the signature is
        // later appended as the third segment.
        var signingInput = B64Url(Encoding.UTF8.GetBytes(header.ToJsonString()))
            + "." + B64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        // The key's presence was checked in LoadCertificate. Each GetRSAPrivateKey call returns an
        // instance that is disposed right after signing.
        var rsa = cert.GetRSAPrivateKey()!;
        byte[] signature;
        // PKCS#1 v1.5 padding with SHA-256 is the algorithm that the "RS256" header names.
        try { signature = rsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
        finally { rsa.Dispose(); }
        return signingInput + "." + B64Url(signature);
    }

    /// <summary>Base64url ohne Padding.</summary>
    internal static string B64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Liest die <c>roles</c>-Claim aus einem JWT-Access-Token. Ungültige/unbekannte Tokens → leere Liste.</summary>
    internal static IReadOnlyList<string> ReadRoles(string accessToken)
    {
        try
        {
            // Only the payload segment is read; the signature is not verified.
            var parts = accessToken.Split('.');
            if (parts.Length < 2) return Array.Empty<string>();
            // The Base64url text is converted back to standard Base64 and padded. A length of 10
            // gets (4 − 2) % 4 = 2 '=' characters, while a length of 12 gets none.
            var seg = parts[1].Replace('-', '+').Replace('_', '/');
            seg = seg.PadRight(seg.Length + (4 - seg.Length % 4) % 4, '=');
            var payload = JsonNode.Parse(Convert.FromBase64String(seg));
            // Null elements become "" and are filtered out. A missing or non-array roles claim
            // gives an empty list, and non-string elements throw InvalidOperationException, which
            // is caught below.
            return (payload?["roles"] as JsonArray)?.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0).ToList()
                ?? (IReadOnlyList<string>)Array.Empty<string>();
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException) { return Array.Empty<string>(); }
    }

    /// <summary>Uebersetzt die OAuth-/AADSTS-Fehlerantwort des Token-Endpunkts in eine verstaendliche Meldung mit den Entra-Fehlercodes.</summary>
    internal static string DescribeTokenError(int status, string body)
    {
        // Both values stay empty if the body is not JSON or lacks these fields.
        string error = "", code = "";
        try
        {
            var doc = JsonNode.Parse(body);
            error = doc?["error"]?.GetValue<string>() ?? "";
            // The first numeric code is prefixed, so [7000215] becomes "AADSTS7000215". Otherwise
            // the code is taken from the first AADSTS number in error_description.
            if (doc?["error_codes"] is JsonArray codes && codes.Count > 0) code = "AADSTS" + codes[0];
            else
            {
                var desc = doc?["error_description"]?.GetValue<string>() ?? "";
                var m = System.Text.RegularExpressions.Regex.Match(desc, "AADSTS\\d+");
                if (m.Success) code = m.Value;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        // A recognised AADSTS code takes precedence. Unknown or missing codes fall back to the
        // OAuth error string and then to a generic message.
        var hint = code switch
        {
            "AADSTS7000215" => "Client-Secret ist falsch.",
            "AADSTS7000222" => "Client-Secret ist abgelaufen: in der App-Registrierung ein neues erstellen und hier hinterlegen.",
            "AADSTS700016" => "Anwendung (Client-ID) wurde im Tenant nicht gefunden.",
            "AADSTS900023" or "AADSTS90002" => "Tenant-ID wurde nicht gefunden.",
            "AADSTS700027" => "Signatur der Client-Assertion ungültig: ist das Zertifikat in der App-Registrierung hochgeladen?",
            "AADSTS1000502" or "AADSTS700024" => "Client-Assertion abgelehnt: Serverzeit und Zertifikatsgültigkeit prüfen.",
            "AADSTS7000112" => "Die Anwendung ist im Tenant deaktiviert.",
            _ => error switch
            {
                "invalid_client" => "Client-Anmeldedaten wurden abgelehnt (Secret oder Zertifikat prüfen).",
                "unauthorized_client" => "Die Anwendung darf den Client-Credentials-Flow nicht verwenden.",
                "invalid_request" => "Token-Anfrage ungültig (Tenant-ID und Client-ID prüfen).",
                _ => "Token-Abruf fehlgeschlagen.",
            },
        };
        // The detail lists only non-empty parts. For example, invalid_client with AADSTS7000215 at
        // 401 yields "Microsoft Entra ID: Client-Secret ist falsch. (HTTP 401, invalid_client,
        // AADSTS7000215)".
        var detail = string.Join(", ", new[] { error, code }.Where(x => x.Length > 0));
        return $"Microsoft Entra ID: {hint} (HTTP {status}{(detail.Length > 0 ? ", " + detail : "")})";
    }
}
