/*
 * Keeps the settings for embedding a WOPI office client and turns them into file ids, signed
 * access tokens and editor launch URLs. Settings live in a cluster-wide JSON store, are normalized
 * on every read, and any change clears this process's cached discovery document. Callers compute a
 * stable id for a sync-table file or a mail attachment part, issue an HMAC-signed token bound to
 * that id, and later validate it by rebuilding the id from the token's own payload. Discovery XML
 * is fetched under a semaphore, cached per client URL and TLS mode, parsed into actions, and
 * searched for the best edit or view action. The background loop only loads cluster state and then
 * listens for invalidation events.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Evribex.Core.Abstractions;
using Evribex.Core.Events;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evribex.Server.Services.Files;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// WOPI (Web Application Open Platform Interface) host for Collabora/Office embedding.
/// Provides discovery parsing, editor URL resolution, access/lock tokens and config persistence.
/// </summary>
public sealed partial class WopiHostService : BackgroundService
{
    /// <summary>
    /// Named client taken from the factory for discovery requests when TLS verification is on; with
    /// verification off the lazily built client below is used instead.
    /// </summary>
    public const string HttpClientName = "WopiDiscovery";
    /// <summary>
    /// Key and invalidation scope handed to the cluster state store, under which every node shares
    /// the same settings document.
    /// </summary>
    public const string ClusterKvKey = "wopi:settings:v1";
    public const string ClusterInvalidateScope = "wopi-settings";

    /// <summary>
    /// Issuing and validating both derive the HMAC key with this purpose string, so the two must
    /// always use the same value for tokens to verify.
    /// </summary>
    public const string TokenKeyPurpose = "wopi:access-token:v1";
    /// <summary>
    /// Compared ordinally and case-sensitively: issuing throws for any other kind, and validation
    /// returns null for any other kind.
    /// </summary>
    public const string FileKindFile = "file";
    public const string FileKindAttachment = "attachment";

    /// <summary>
    /// Used when AllowedExtensions is null; NormalizeSettings copies this array, so callers never
    /// receive the static instance itself.
    /// </summary>
    public static readonly string[] DefaultAllowedExtensions =
    [
        ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".rtf", ".csv", ".txt",
    ];

    /// <summary>
    /// Shared settings document: reads go through Current and writes through UpdateAsync, which
    /// hands the state to a mutation delegate.
    /// </summary>
    private readonly ClusterJsonStateStore<WopiState> _state;
    private readonly ServerSecretKeyring _keyring;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMailEventBus? _eventBus;
    private readonly ILogger<WopiHostService> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Single-permit gate, so at most one discovery fetch runs at a time in this process.
    /// </summary>
    private readonly SemaphoreSlim _discoveryLock = new(1, 1);
    /// <summary>
    /// Built only on first use with skipTls set; its handler accepts any server certificate, and
    /// Dispose releases it only if it was ever created.
    /// </summary>
    private readonly Lazy<HttpClient> _insecureDiscoveryClient;
    /// <summary>
    /// Null means the next non-override fetch goes to the network; the lock-free fast path reads it
    /// with Volatile.Read, and it is written under _discoveryLock or cleared with Volatile.Write.
    /// </summary>
    private CachedDiscovery? _discoveryCache;

    /// <summary>Persisted cluster state document.</summary>
    public sealed class WopiState
    {
        /// <summary>
        /// Schema version of the persisted document; nothing in this class reads or changes it.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>
        /// Starting values when nothing is stored: disabled, editing and attachments allowed, null
        /// extensions (expanded to the defaults on read), 120-minute token lifetime and 60-minute
        /// discovery cache.
        /// </summary>
        public WopiSettingsDto Settings { get; set; } = new(
            Enabled: false,
            Provider: WopiProviderKind.CollaboraOnline,
            WopiClientUrl: string.Empty,
            PublicWopiHostUrl: string.Empty,
            AllowEditing: true,
            AllowMailAttachments: true,
            AllowedExtensions: null,
            TokenTtlMinutes: 120,
            DiscoveryCacheMinutes: 60,
            SkipTlsVerify: false);
    }

    /// <summary>
    /// Settings persistence options: enums are written as their names, and property names are
    /// matched case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsJson = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Token payload options: camelCase names with nulls omitted. Validation checks the HMAC over
    /// the received bytes rather than a re-serialization, so changing these options affects how
    /// payloads are read back, not whether their signatures match.
    /// </summary>
    private static readonly JsonSerializerOptions TokenJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public WopiLockManager Locks { get; }

    public WopiHostService(
        IOptions<StorageOptions> storageOptions,
        IClusterCoordinator cluster,
        ServerSecretKeyring keyring,
        IHttpClientFactory httpClientFactory,
        ILogger<WopiHostService> logger,
        IMailEventBus? eventBus = null,
        TimeProvider? timeProvider = null)
    {
        _keyring = keyring;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _eventBus = eventBus;
        _time = timeProvider ?? TimeProvider.System;
        // The lock manager gets the same injected clock that token expiry and cache expiry use.
        Locks = new WopiLockManager(_time);
        // Local copy of the settings is kept in the data directory as wopi-settings.json alongside
        // the cluster key.
        _state = new ClusterJsonStateStore<WopiState>(
            Path.Combine(storageOptions.Value.DataDirectory, "wopi-settings.json"),
            ClusterKvKey, ClusterInvalidateScope, cluster, logger, SettingsJson);
        // ExecutionAndPublication makes concurrent first calls share one handler and one client
        // instead of each building its own.
        _insecureDiscoveryClient = new Lazy<HttpClient>(() =>
        {
            // Connections are recycled every two minutes and connects give up after ten seconds;
            // the validation callback returns true for every certificate.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                ConnectTimeout = TimeSpan.FromSeconds(10),
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, _, _, _) => true,
                },
            };
            // Whole-request timeout of fifteen seconds for discovery through this client.
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Loads the shared state first, so later listening starts from what the cluster
            // currently holds.
            await _state.InitializeFromClusterAsync(stoppingToken).ConfigureAwait(false);
            if (_eventBus is not null)
            {
                // InvalidateDiscoveryCache is passed as the change callback, so a settings change
                // coming from the cluster also drops this node's cached discovery. Without an
                // event bus the method returns right after loading.
                await _state.ListenAsync(_eventBus, stoppingToken, InvalidateDiscoveryCache).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    public override void Dispose()
    {
        // Checking IsValueCreated avoids building the client only to dispose it.
        if (_insecureDiscoveryClient.IsValueCreated)
        {
            _insecureDiscoveryClient.Value.Dispose();
        }

        _discoveryLock.Dispose();
        base.Dispose();
    }

    /// <summary>Current persisted settings with normalization applied.</summary>
    public WopiSettingsDto Settings => NormalizeSettings(_state.Current.Settings ?? new WopiSettingsDto(
        false, WopiProviderKind.CollaboraOnline, string.Empty, string.Empty, true, true, null, 120, 60, false));

    /// <summary>Replace stored settings and invalidate the cached discovery document.</summary>
    public async Task<WopiSettingsDto> UpdateSettingsAsync(UpdateWopiSettingsDto update, CancellationToken ct = default)
    {
        // URLs are checked before the store is touched, so a bad URL throws ArgumentException
        // without changing anything; a blank string passes and later clears the stored URL.
        if (update.WopiClientUrl is not null)
        {
            ValidateBaseUrlOrEmpty(update.WopiClientUrl, nameof(update.WopiClientUrl));
        }

        if (update.PublicWopiHostUrl is not null)
        {
            ValidateBaseUrlOrEmpty(update.PublicWopiHostUrl, nameof(update.PublicWopiHostUrl));
        }

        // Merge rule: every null field in the update keeps its current value, and the merged
        // result is normalized again. For example, TokenTtlMinutes = 3 is stored as 5, and 0
        // becomes 120.
        var applied = await _state.UpdateAsync(state =>
        {
            var current = NormalizeSettings(state.Settings ?? new WopiSettingsDto(
                false, WopiProviderKind.CollaboraOnline, string.Empty, string.Empty, true, true, null, 120, 60, false));
            // A blank provider keeps the current one; any unrecognized text becomes
            // CollaboraOnline through ParseProvider rather than failing.
            var providerKind = string.IsNullOrWhiteSpace(update.Provider)
                ? current.Provider
                : ParseProvider(update.Provider);
            state.Settings = NormalizeSettings(current with
            {
                Enabled = update.Enabled ?? current.Enabled,
                Provider = providerKind,
                WopiClientUrl = update.WopiClientUrl is not null ? NormalizeBaseUrl(update.WopiClientUrl) : current.WopiClientUrl,
                PublicWopiHostUrl = update.PublicWopiHostUrl is not null ? NormalizeBaseUrl(update.PublicWopiHostUrl) : current.PublicWopiHostUrl,
                AllowEditing = update.AllowEditing ?? current.AllowEditing,
                AllowMailAttachments = update.AllowMailAttachments ?? current.AllowMailAttachments,
                AllowedExtensions = update.AllowedExtensions is not null
                    ? NormalizeExtensions(update.AllowedExtensions)
                    : current.AllowedExtensions,
                TokenTtlMinutes = update.TokenTtlMinutes ?? current.TokenTtlMinutes,
                DiscoveryCacheMinutes = update.DiscoveryCacheMinutes ?? current.DiscoveryCacheMinutes,
                SkipTlsVerify = update.SkipTlsVerify ?? current.SkipTlsVerify,
            });
            // The mutated state object is returned to the store, which persists and shares it.
            return state;
        }, ct).ConfigureAwait(false);

        // Clears only this process's cache; other nodes clear theirs through the callback
        // registered in ExecuteAsync.
        InvalidateDiscoveryCache();
        _eventBus?.Publish(new MailServerEvent(
            DateTimeOffset.UtcNow,
            "WOPI",
            "WOPI Office settings updated."));

        // Normalized again, so the caller sees the same shape the Settings property would return.
        return NormalizeSettings(applied.Settings);
    }

    public void InvalidateDiscoveryCache()
    {
        // Volatile write pairs with the lock-free read in FetchDiscoveryAsync. A fetch already
        // running under the lock can still store a new entry after this call.
        Volatile.Write(ref _discoveryCache, null);
    }

    /// <summary>
    /// Never throws: the input is trimmed and lower-cased, three spellings map to OnlyOffice,
    /// "custom" maps to Custom, and everything else, including null or blank, maps to
    /// CollaboraOnline.
    /// </summary>
    public static WopiProviderKind ParseProvider(string? raw)
    {
        var normalized = (raw ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "onlyoffice" or "only_office" or "only-office" => WopiProviderKind.OnlyOffice,
            "custom" => WopiProviderKind.Custom,
            _ => WopiProviderKind.CollaboraOnline,
        };
    }

    /// <summary>
    /// Display name for a provider; Custom and any unlisted enum value get the generic label.
    /// </summary>
    public static string ProviderLabel(WopiProviderKind provider) => provider switch
    {
        WopiProviderKind.CollaboraOnline => "Collabora Online",
        WopiProviderKind.OnlyOffice => "ONLYOFFICE",
        _ => "WOPI Office",
    };

    /// <summary>
    /// Origin (scheme + host[:port]) of the configured WOPI client for CSP frame-src.
    /// Returns null when WOPI is disabled or the URL is invalid — caller must not expand CSP.
    /// </summary>
    public string? GetCspOrigin()
    {
        // Uses normalized settings, so the stored URL already has no trailing slash and no
        // surrounding whitespace.
        var settings = Settings;
        if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.WopiClientUrl))
        {
            return null;
        }

        if (!Uri.TryCreate(settings.WopiClientUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var authority = uri.IsDefaultPort
            ? $"{uri.Scheme}://{uri.Host}"
            : $"{uri.Scheme}://{uri.Host}:{uri.Port}";
        return authority;
    }

    /// <summary>Resolve the public base URL that WOPI clients must use to reach this host.</summary>
    public string ResolvePublicWopiHostUrl(HttpContext http)
    {
        // A configured public URL always wins. Otherwise the URL is built from the current
        // request: IsHttps forces "https", and Request.Host includes the port when the client sent
        // one.
        var configured = Settings.PublicWopiHostUrl;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured!.TrimEnd('/');
        }

        var scheme = http.Request.IsHttps ? "https" : http.Request.Scheme;
        return $"{scheme}://{http.Request.Host}";
    }

    /// <summary>Whether <paramref name="fileNameOrExtension"/> (or extension without dot) is allowed.</summary>
    public bool IsExtensionAllowed(string? fileNameOrExtension)
    {
        // Inputs with no usable extension are never allowed. An empty configured list rejects
        // everything, because NormalizeSettings expands only a null list to the defaults.
        var ext = ExtractNormalizedExtension(fileNameOrExtension);
        if (ext.Length == 0)
        {
            return false;
        }

        var allowed = Settings.AllowedExtensions ?? DefaultAllowedExtensions;
        // Case-insensitive match, although both sides are already lower-case after normalization.
        return allowed.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Extract normalized lower-case file extension incl. leading dot.</summary>
    public static string ExtractNormalizedExtension(string? fileNameOrExtension)
    {
        // Returns a lower-case extension with its leading dot, or an empty string when there is
        // none.
        if (string.IsNullOrWhiteSpace(fileNameOrExtension))
        {
            return string.Empty;
        }

        var input = fileNameOrExtension.Trim();
        // Bare extension without dot (e.g. "docx")?
        if (!input.Contains('.') && !input.Contains('/') && !input.Contains('\\'))
        {
            // Text without a dot or slash counts as a bare extension, so "XLSX" gives ".xlsx".
            return "." + input.ToLowerInvariant();
        }

        // Otherwise the extension of the last path segment is used: "Report.DOCX" gives ".docx",
        // "dir/file" gives nothing, and "file." gives "." which the check below turns into an
        // empty string.
        var ext = Path.GetExtension(input).Trim().ToLowerInvariant();
        if (ext.Length <= 1 || !ext.StartsWith('.'))
        {
            return string.Empty;
        }

        return ext;
    }

    // ------------------------------------------------------------------ normalization

    private static WopiSettingsDto NormalizeSettings(WopiSettingsDto s) => s with
    {
        WopiClientUrl = NormalizeBaseUrl(s.WopiClientUrl),
        PublicWopiHostUrl = NormalizeBaseUrl(s.PublicWopiHostUrl),
        AllowedExtensions = s.AllowedExtensions is null
            ? [.. DefaultAllowedExtensions]
            : NormalizeExtensions(s.AllowedExtensions),
        TokenTtlMinutes = Math.Clamp(s.TokenTtlMinutes <= 0 ? 120 : s.TokenTtlMinutes, 5, 1440),
        DiscoveryCacheMinutes = Math.Clamp(s.DiscoveryCacheMinutes <= 0 ? 60 : s.DiscoveryCacheMinutes, 1, 1440),
    };

    /// <summary>
    /// Order-preserving and duplicate-free. Null gives an empty array, unlike NormalizeSettings,
    /// which turns a null list into the defaults. For example, [" DOCX", ".docx", "x/y", ""] gives
    /// [".docx"], because "x/y" becomes ".x/y" and fails the character check.
    /// </summary>
    public static string[] NormalizeExtensions(IEnumerable<string>? exts)
    {
        if (exts is null)
        {
            return Array.Empty<string>();
        }

        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in exts)
        {
            var e = (raw ?? string.Empty).Trim().ToLowerInvariant();
            if (e.Length == 0)
            {
                continue;
            }

            if (!e.StartsWith('.'))
            {
                e = "." + e;
            }

            // Length includes the dot, so ".a" is the shortest accepted value and sixteen
            // characters the longest.
            if (e.Length < 2 || e.Length > 16)
            {
                continue;
            }

            // Disallow path separators / weird chars.
            if (e.Skip(1).Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_'))
            {
                continue;
            }

            // An ordinal set is enough here because every value has already been lower-cased.
            if (seen.Add(e))
            {
                list.Add(e);
            }
        }

        return list.ToArray();
    }

    private static string NormalizeBaseUrl(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return string.Empty;
        }

        return value.TrimEnd('/');
    }

    /// <summary>
    /// Blank input passes. Otherwise the value must be an absolute http or https URL with a host;
    /// any failure throws ArgumentException carrying the field name as ParamName.
    /// </summary>
    private static void ValidateBaseUrlOrEmpty(string raw, string fieldName)
    {
        var value = raw.Trim();
        if (value.Length == 0)
        {
            return;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new ArgumentException($"{fieldName} muss eine gültige http:// oder https:// URL sein.", fieldName);
        }
    }

    // ------------------------------------------------------------------ stable file ids

    /// <summary>Stable URL-safe id for a sync table file (base64url SHA-256 prefix).</summary>
    public static string ComputeFileId(Guid spaceId, string path)
    {
        // The path is canonicalized and keyed before hashing, so different spellings of one path
        // in the same space give the same id. All 32 bytes of the SHA-256 hash are
        // base64url-encoded without padding, giving 43 characters after "f_".
        // ValidateAccessTokenAsync treats a FileStorageException thrown here as an invalid token.
        var canon = FilePaths.Canonical(path);
        var raw = $"file:{spaceId:N}:{FilePaths.Key(canon)}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return "f_" + Base64Url.EncodeToString(bytes);
    }

    /// <summary>Stable URL-safe id for a mail attachment part.</summary>
    public static string ComputeAttachmentFileId(Guid messageId, int partIndex)
    {
        // Negative part indexes throw. The "att:" input and the "a_" prefix keep attachment ids
        // apart from file ids.
        if (partIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(partIndex));
        }

        var raw = $"att:{messageId:N}:{partIndex}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return "a_" + Base64Url.EncodeToString(bytes);
    }

    // ------------------------------------------------------------------ tokens

    /// <summary>Issue a signed access token for a WOPI file session.</summary>
    public async Task<(string Token, DateTimeOffset ExpUtc)> IssueAccessTokenAsync(
      WopiAccessTokenPayload payload,
      CancellationToken ct = default)
    {
        // Rejects a missing FileId or an unknown FileKind before anything is signed.
        if (string.IsNullOrWhiteSpace(payload.FileId))
        {
            throw new ArgumentException("FileId is required.", nameof(payload));
        }

        if (payload.FileKind != FileKindFile &&
            payload.FileKind != FileKindAttachment)
        {
            throw new ArgumentException("FileKind must be 'file' or 'attachment'.", nameof(payload));
        }

        var now = _time.GetUtcNow();
        // A caller's ExpUtc is kept only if it lies in the future; otherwise the token lasts
        // TokenTtlMinutes (5 to 1440). For example, a default ExpUtc gives now plus 120 minutes
        // under the default settings.
        var exp = payload.ExpUtc > now
            ? payload.ExpUtc
            : now.AddMinutes(Settings.TokenTtlMinutes);

        // Write access is dropped for attachments, because validation rejects any attachment token
        // with CanWrite set.
        var normalized = payload with
        {
            CanWrite = payload.FileKind == FileKindFile && payload.CanWrite,
            ExpUtc = exp,
        };

        // These exact bytes are signed and embedded, so validation verifies what was issued
        // without serializing again.
        var json = JsonSerializer.SerializeToUtf8Bytes(normalized, TokenJson);
        var key = await _keyring.DeriveKeyAsync(TokenKeyPurpose, ct).ConfigureAwait(false);
        var sig = HMACSHA256.HashData(key, json);

        // Format is base64url(json) "." base64url(hmac). Base64url has no '.' and no padding, so
        // the single dot splits the token without ambiguity.
        var token = $"{Base64Url.EncodeToString(json)}.{Base64Url.EncodeToString(sig)}";
        return (token, exp);
    }

    /// <summary>Validate token signature/expiry and return payload, or null if invalid.</summary>
    public async Task<WopiAccessTokenPayload?> ValidateAccessTokenAsync(
        string? token,
        string expectedFileId,
        CancellationToken ct = default)
    {
        // Every rejection returns null rather than throwing, so callers treat any malformed,
        // tampered, expired or mismatched token the same way.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(expectedFileId))
        {
            return null;
        }

        // Exactly one separator is accepted; extra dots make the token invalid.
        var parts = token.Trim().Split('.');
        if (parts.Length != 2)
        {
            return null;
        }

        byte[] payloadBytes;
        byte[] sigBytes;
        try
        {
            payloadBytes = Base64Url.DecodeFromChars(parts[0]);
            sigBytes = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException)
        {
            return null;
        }

        // 32 bytes is the HMAC-SHA256 length; anything else, or an empty payload, is rejected
        // before the key is derived.
        if (sigBytes.Length != 32 || payloadBytes.Length == 0)
        {
            return null;
        }

        var key = await _keyring.DeriveKeyAsync(TokenKeyPurpose, ct).ConfigureAwait(false);
        // The signature is checked in constant time before the payload is parsed, so unsigned
        // bytes never reach the JSON deserializer.
        var expectedSig = HMACSHA256.HashData(key, payloadBytes);
        if (!CryptographicOperations.FixedTimeEquals(sigBytes, expectedSig))
        {
            return null;
        }

        WopiAccessTokenPayload? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<WopiAccessTokenPayload>(payloadBytes, TokenJson);
        }
        catch (JsonException)
        {
            return null;
        }

        if (parsed is null)
        {
            return null;
        }

        // Expiry is strict: a token whose ExpUtc equals the current time is already invalid.
        if (parsed.ExpUtc <= _time.GetUtcNow())
        {
            return null;
        }

        // Binds the token to the file id in the request; an ordinal compare keeps base64url case
        // significant.
        if (!string.Equals(parsed.FileId, expectedFileId, StringComparison.Ordinal))
        {
            return null;
        }

        if (parsed.UserId == Guid.Empty)
        {
            return null;
        }

        // For files, the id is rebuilt from the signed SpaceId and Path and must equal the
        // requested id, so the payload cannot name a different file than the id it was checked
        // against.
        if (string.Equals(parsed.FileKind, FileKindFile, StringComparison.Ordinal))
        {
            if (parsed.SpaceId is not { } spaceId || spaceId == Guid.Empty ||
                string.IsNullOrWhiteSpace(parsed.Path))
            {
                return null;
            }

            string recomputed;
            try
            {
                recomputed = ComputeFileId(spaceId, parsed.Path!);
            }
            catch (FileStorageException)
            {
                return null;
            }

            if (!string.Equals(recomputed, expectedFileId, StringComparison.Ordinal))
            {
                return null;
            }

            return parsed;
        }

        if (string.Equals(parsed.FileKind, FileKindAttachment, StringComparison.Ordinal))
        {
            // Attachments need a non-empty message id and a non-negative part index. They are
            // read-only, and their rebuilt id must match the requested one.
            if (parsed.MessageId is not { } messageId || messageId == Guid.Empty ||
                parsed.AttachmentPartIndex is not { } partIndex || partIndex < 0)
            {
                return null;
            }

            if (parsed.CanWrite)
            {
                return null;
            }

            var recomputed = ComputeAttachmentFileId(messageId, partIndex);
            if (!string.Equals(recomputed, expectedFileId, StringComparison.Ordinal))
            {
                return null;
            }

            return parsed;
        }

        // Any other FileKind is rejected, even with a valid signature.
        return null;
    }

    // ------------------------------------------------------------------ discovery

    [GeneratedRegex(@"<[^>]*>", RegexOptions.CultureInvariant)]
    private static partial Regex WopiPlaceholderRegex();

    /// <summary>Parse Collabora-style <c>/hosting/discovery</c> XML into normalized actions.</summary>
    public static WopiDiscoveryDocument ParseDiscoveryXml(string xml, DateTimeOffset? fetchedAtUtc = null)
    {
        // Empty input and a missing <wopi-discovery> root throw FormatException; malformed XML
        // throws from the reader while loading. DTDs are prohibited, no resolver is set, and
        // documents are capped at 4 * 1024 * 1024 characters.
        if (string.IsNullOrWhiteSpace(xml))
        {
            throw new FormatException("WOPI discovery XML is empty.");
        }

        var readerSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersFromEntities = 0,
            MaxCharactersInDocument = 4 * 1024 * 1024,
        };

        XDocument doc;
        using (var stringReader = new StringReader(xml))
        using (var reader = XmlReader.Create(stringReader, readerSettings))
        {
            doc = XDocument.Load(reader, LoadOptions.None);
        }

        var root = doc.Root;
        if (root is null || !string.Equals(root.Name.LocalName, "wopi-discovery", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Root element <wopi-discovery> was not found.");
        }

        var actions = new List<WopiDiscoveryAction>();
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Walks net-zone, then app, then action, matching local names case-insensitively, so XML
        // namespaces and element case are ignored.
        foreach (var zone in root.Elements().Where(e => string.Equals(e.Name.LocalName, "net-zone", StringComparison.OrdinalIgnoreCase)))
        {
            var zoneName = ((string?)zone.Attribute("name") ?? string.Empty).Trim();
            foreach (var app in zone.Elements().Where(e => string.Equals(e.Name.LocalName, "app", StringComparison.OrdinalIgnoreCase)))
            {
                var appName = ((string?)app.Attribute("name") ?? string.Empty).Trim();
                var favIcon = ((string?)app.Attribute("favIconUrl"))?.Trim();
                foreach (var action in app.Elements().Where(e => string.Equals(e.Name.LocalName, "action", StringComparison.OrdinalIgnoreCase)))
                {
                    // Action names and extensions are trimmed and lower-cased, urlsrc is only
                    // trimmed, and "default" counts as true for any casing of "true".
                    var name = ((string?)action.Attribute("name") ?? string.Empty).Trim().ToLowerInvariant();
                    var extRaw = ((string?)action.Attribute("ext") ?? string.Empty).Trim().ToLowerInvariant();
                    var urlSrc = ((string?)action.Attribute("urlsrc") ?? string.Empty).Trim();
                    var isDefault = string.Equals(((string?)action.Attribute("default")), "true", StringComparison.OrdinalIgnoreCase);

                    // Actions missing a name, ext or urlsrc are skipped without error.
                    if (name.Length == 0 || extRaw.Length == 0 || urlSrc.Length == 0)
                    {
                        continue;
                    }

                    // Adds the dot when missing, so ext="docx" is stored as ".docx".
                    var ext = extRaw.StartsWith('.') ? extRaw : "." + extRaw;
                    actions.Add(new WopiDiscoveryAction(
                        NetZone: zoneName,
                        AppName: appName,
                        ActionName: name,
                        Extension: ext,
                        UrlSrc: urlSrc,
                        IsDefault: isDefault,
                        FavIconUrl: favIcon));
                    // Extensions are collected case-insensitively without duplicates and sorted
                    // for the document.
                    extensions.Add(ext);
                }
            }
        }

        var detectedProvider = DetectProviderFromActions(actions);

        return new WopiDiscoveryDocument(
            FetchedAtUtc: fetchedAtUtc ?? DateTimeOffset.UtcNow,
            Actions: actions,
            Extensions: extensions.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
            DetectedProvider: detectedProvider);
    }

    /// <summary>
    /// The first action whose urlsrc matches a known path marker decides. For each action the
    /// CollaboraOnline markers are tested before the OnlyOffice ones. If no action matches, the
    /// result is Custom, or null when there are no actions. The result is the enum name as a
    /// string.
    /// </summary>
    private static string? DetectProviderFromActions(IReadOnlyList<WopiDiscoveryAction> actions)
    {
        foreach (var action in actions)
        {
            if (action.UrlSrc.Contains("/cool.html", StringComparison.OrdinalIgnoreCase) ||
                action.UrlSrc.Contains("/loleaflet/", StringComparison.OrdinalIgnoreCase) ||
                action.UrlSrc.Contains("/browser/", StringComparison.OrdinalIgnoreCase))
            {
                return WopiProviderKind.CollaboraOnline.ToString();
            }

            if (action.UrlSrc.Contains("/hosting/wopi/", StringComparison.OrdinalIgnoreCase) ||
                action.UrlSrc.Contains("/web-apps/", StringComparison.OrdinalIgnoreCase) ||
                (action.FavIconUrl is not null &&
                 action.FavIconUrl.Contains("/web-apps/", StringComparison.OrdinalIgnoreCase)))
            {
                return WopiProviderKind.OnlyOffice.ToString();
            }
        }

        return actions.Count > 0 ? WopiProviderKind.Custom.ToString() : null;
    }

    /// <summary>Strip WOPI placeholders (<c>&lt;ui=...&gt;</c>, <c>&lt;rs=...&gt;</c>) from <c>urlsrc</c>.</summary>
    public static string StripWopiPlaceholders(string? urlSrc)
    {
        if (string.IsNullOrWhiteSpace(urlSrc))
        {
            return string.Empty;
        }

        var cleaned = WopiPlaceholderRegex().Replace(urlSrc.Trim(), string.Empty);
        // Collapse empty query segments (e.g. "?&WOPISrc=" after placeholder removal).
        var qIndex = cleaned.IndexOf('?');
        if (qIndex < 0)
        {
            return cleaned;
        }

        var path = cleaned[..qIndex];
        var query = cleaned[(qIndex + 1)..];
        // Empty and whitespace-only segments are dropped, so "a?&&x=1&" becomes "a?x=1".
        var segments = query
            .Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return segments.Length == 0 ? path : path + "?" + string.Join('&', segments);
    }

    /// <summary>Build full editor URL by appending WOPISrc and optional language hints.</summary>
    public static string BuildActionLaunchUrl(string urlSrc, string wopiSrc, string? uiLanguage = null)
    {
        if (string.IsNullOrWhiteSpace(urlSrc))
        {
            throw new ArgumentException("urlSrc is required.", nameof(urlSrc));
        }

        if (string.IsNullOrWhiteSpace(wopiSrc))
        {
            throw new ArgumentException("wopiSrc is required.", nameof(wopiSrc));
        }

        var baseUrl = StripWopiPlaceholders(urlSrc);
        // After stripping, the template may or may not still have a query, so the first appended
        // parameter uses '?' or '&' to match.
        var delimiter = baseUrl.Contains('?') ? '&' : '?';
        var sb = new StringBuilder(baseUrl.Length + wopiSrc.Length + 48);
        sb.Append(baseUrl);
        sb.Append(delimiter);
        sb.Append("WOPISrc=");
        sb.Append(Uri.EscapeDataString(wopiSrc));

        if (!string.IsNullOrWhiteSpace(uiLanguage))
        {
            var lang = uiLanguage.Trim();
            // A language hint longer than 16 characters or with other characters is ignored
            // without error, and is escaped even when it passes.
            if (lang.Length <= 16 && lang.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
            {
                // Do not duplicate if already present in discovery URL template.
                if (!baseUrl.Contains("lang=", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("&lang=");
                    sb.Append(Uri.EscapeDataString(lang));
                }

                if (!baseUrl.Contains("ui=", StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append("&ui=");
                    sb.Append(Uri.EscapeDataString(lang));
                }
            }
        }

        return sb.ToString();
    }

    /// <summary>Fetch and parse discovery from the configured (or overridden) WOPI client URL.</summary>
    public async Task<WopiDiscoveryDocument> FetchDiscoveryAsync(
        bool forceRefresh = false,
        string? overrideClientUrl = null,
        bool? overrideSkipTlsVerify = null,
        CancellationToken ct = default)
    {
        // Override values skip both the cache lookup and the cache write, so probing a URL that is
        // not saved never replaces the document for the saved settings.
        var settings = Settings;
        var clientUrl = overrideClientUrl is not null
            ? NormalizeBaseUrl(overrideClientUrl)
            : settings.WopiClientUrl;
        var skipTls = overrideSkipTlsVerify ?? settings.SkipTlsVerify;
        var usingOverride = overrideClientUrl is not null || overrideSkipTlsVerify.HasValue;

        // No client URL throws InvalidOperationException; a malformed URL, such as an override,
        // throws ArgumentException from validation.
        if (string.IsNullOrWhiteSpace(clientUrl))
        {
            throw new InvalidOperationException("Es ist keine WOPI-Client-URL konfiguriert.");
        }

        ValidateBaseUrlOrEmpty(clientUrl, nameof(settings.WopiClientUrl));
        var now = _time.GetUtcNow();

        // Lock-free fast path: a fresh entry for the same URL and TLS mode is returned without
        // waiting on the semaphore.
        if (!forceRefresh && !usingOverride)
        {
            var cached = Volatile.Read(ref _discoveryCache);
            if (cached is not null &&
                cached.ExpiresAtUtc > now &&
                string.Equals(cached.ClientUrl, clientUrl, StringComparison.OrdinalIgnoreCase) &&
                cached.SkipTlsVerify == skipTls)
            {
                return cached.Document;
            }
        }

        await _discoveryLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after taking the lock, so callers that waited behind a fetch reuse its
            // result instead of fetching again.
            now = _time.GetUtcNow();
            if (!forceRefresh && !usingOverride)
            {
                var cached = _discoveryCache;
                if (cached is not null &&
                    cached.ExpiresAtUtc > now &&
                    string.Equals(cached.ClientUrl, clientUrl, StringComparison.OrdinalIgnoreCase) &&
                    cached.SkipTlsVerify == skipTls)
                {
                    return cached.Document;
                }
            }

            var discoveryUrl = clientUrl + "/hosting/discovery";
            // The client is chosen by the effective TLS mode; the shared lazy client is not
            // disposed per request.
            var client = skipTls ? _insecureDiscoveryClient.Value : _httpClientFactory.CreateClient(HttpClientName);
            using var req = new HttpRequestMessage(HttpMethod.Get, discoveryUrl);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*", 0.8));

            // ResponseContentRead buffers the whole body before returning. A non-success status
            // throws HttpRequestException carrying the status code, and nothing is cached.
            using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"WOPI discovery returned HTTP {(int)resp.StatusCode} ({resp.ReasonPhrase}).",
                    null,
                    resp.StatusCode);
            }

            var xml = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Parse errors propagate from here as well, leaving the previous cache entry in place.
            var doc = ParseDiscoveryXml(xml, fetchedAtUtc: _time.GetUtcNow());

            if (!usingOverride)
            {
                // Cache entry keyed by URL and TLS mode; its lifetime comes from the settings read
                // at the start of this call, 1 to 1440 minutes.
                _discoveryCache = new CachedDiscovery(
                    clientUrl,
                    skipTls,
                    ExpiresAtUtc: _time.GetUtcNow().AddMinutes(settings.DiscoveryCacheMinutes),
                    Document: doc);
            }

            return doc;
        }
        finally
        {
            _discoveryLock.Release();
        }
    }

    /// <summary>Resolve the best editor URL for a file extension and requested action (edit or view).</summary>
    public async Task<WopiResolvedAction?> ResolveActionUrlAsync(
        string extensionOrFileName,
        string requestedAction,
        string wopiSrc,
        string? uiLanguage = null,
        CancellationToken ct = default)
    {
        // Uses the saved settings and the shared cache. It throws when no URL is set or discovery
        // fails, and returns null when no action fits.
        var doc = await FetchDiscoveryAsync(ct: ct).ConfigureAwait(false);
        return ResolveActionFromDocument(doc, extensionOrFileName, requestedAction, wopiSrc, uiLanguage);
    }

    public static WopiResolvedAction? ResolveActionFromDocument(
        WopiDiscoveryDocument doc,
        string extensionOrFileName,
        string requestedAction,
        string wopiSrc,
        string? uiLanguage = null)
    {
        // Returns null when the input has no usable extension or no discovery action matches it.
        var ext = ExtractNormalizedExtension(extensionOrFileName);
        if (ext.Length == 0)
        {
            return null;
        }

        var wantEdit = string.Equals(requestedAction, "edit", StringComparison.OrdinalIgnoreCase);
        var preferred = wantEdit ? "edit" : "view";
        var candidates = doc.Actions.Where(a => string.Equals(a.Extension, ext, StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // Lower ranks win: external-https 0, external-http 1, any other zone starting with
        // "external" 2, and everything else, including an empty zone name, 3.
        static int ZoneRank(string zone)
        {
            if (zone.Equals("external-https", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (zone.Equals("external-http", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (zone.StartsWith("external", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return 3;
        }

        // Among actions with this name it prefers the lowest zone rank, then default="true".
        // OrderBy is stable, so XML order decides any remaining tie; null when nothing matches.
        WopiDiscoveryAction? Pick(string actionName)
        {
            return candidates
                .Where(a => string.Equals(a.ActionName, actionName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => ZoneRank(a.NetZone))
                .ThenByDescending(a => a.IsDefault)
                .FirstOrDefault();
        }

        WopiDiscoveryAction? picked;
        var editing = false;

        // An edit request takes an edit action if there is one, and only then sets editing to
        // true. Otherwise it falls back to view, embedview, then interactivepreview with editing
        // left false.
        if (preferred == "edit")
        {
            picked = Pick("edit");
            if (picked is not null)
            {
                editing = true;
            }
            else
            {
                picked = Pick("view") ?? Pick("embedview") ?? Pick("interactivepreview");
            }
        }
        else
        {
            // Any requested action other than "edit" is handled as a view request. It falls back
            // to an edit action only as a last resort and still reports editing as false.
            picked = Pick("view") ?? Pick("embedview") ?? Pick("interactivepreview") ?? Pick("edit");
        }

        if (picked is null)
        {
            return null;
        }

        // The launch URL is built from the chosen template; the raw urlsrc is also returned
        // alongside it.
        var launchUrl = BuildActionLaunchUrl(picked.UrlSrc, wopiSrc, uiLanguage);
        return new WopiResolvedAction(
            launchUrl,
            picked.UrlSrc,
            picked.ActionName,
            picked.AppName,
            ext,
            editing);
    }

    /// <summary>Probe discovery for admin diagnostics (GET /hosting/discovery).</summary>
    public async Task<WopiDiscoveryTestResult> TestDiscoveryAsync(
        string? overrideClientUrl = null,
        bool? overrideSkipTlsVerify = null,
        CancellationToken ct = default)
    {
        // Diagnostic only: failures come back as a result object, and only cancellation escapes.
        // It always forces a refresh, so without overrides it also replaces the shared cache.
        var settings = Settings;
        var clientUrl = overrideClientUrl is not null
            ? NormalizeBaseUrl(overrideClientUrl)
            : settings.WopiClientUrl;
        var discoveryUrl = string.IsNullOrWhiteSpace(clientUrl)
            ? string.Empty
            : clientUrl + "/hosting/discovery";

        var sw = Stopwatch.StartNew();
        // A blank URL returns a failure at once with no network call and zero latency.
        if (string.IsNullOrWhiteSpace(clientUrl))
        {
            return new WopiDiscoveryTestResult(
                Ok: false,
                Message: "Bitte zuerst eine gültige WOPI-Client-URL eingeben (z. B. https://office.firma.de).",
                DiscoveryUrl: string.Empty,
                LatencyMs: 0,
                DetectedProvider: null,
                AppCount: 0,
                ActionCount: 0,
                Extensions: Array.Empty<string>(),
                Apps: Array.Empty<WopiDiscoveryAppSummary>());
        }

        try
        {
            var doc = await FetchDiscoveryAsync(
                forceRefresh: true,
                overrideClientUrl,
                overrideSkipTlsVerify,
                ct).ConfigureAwait(false);
            sw.Stop();

            // Groups actions per app name, case-insensitively, with sorted distinct extensions and
            // action names for the summary.
            var byApp = doc.Actions
                .GroupBy(a => a.AppName, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => new WopiDiscoveryAppSummary(
                    g.Key,
                    g.Select(x => x.Extension).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(),
                    g.Select(x => x.ActionName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray()))
                .ToArray();

            // XML that loaded but yielded no usable actions is reported as a failure, though the
            // detected provider is kept.
            if (doc.Actions.Count == 0)
            {
                return new WopiDiscoveryTestResult(
                    Ok: false,
                    Message: "Discovery-XML wurde geladen, enthält jedoch keine gültigen <action>-Einträge.",
                    DiscoveryUrl: discoveryUrl,
                    LatencyMs: sw.ElapsedMilliseconds,
                    DetectedProvider: doc.DetectedProvider,
                    AppCount: 0,
                    ActionCount: 0,
                    Extensions: Array.Empty<string>(),
                    Apps: Array.Empty<WopiDiscoveryAppSummary>());
            }

            return new WopiDiscoveryTestResult(
                Ok: true,
                Message: $"Discovery erfolgreich ({byApp.Length} Apps, {doc.Extensions.Count} Formate, {sw.ElapsedMilliseconds} ms).",
                DiscoveryUrl: discoveryUrl,
                LatencyMs: sw.ElapsedMilliseconds,
                DetectedProvider: doc.DetectedProvider,
                AppCount: byApp.Length,
                ActionCount: doc.Actions.Count,
                Extensions: doc.Extensions.ToArray(),
                Apps: byApp);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other error, including HTTP status and parse failures, is logged with the
            // discovery URL and returned with its message.
            sw.Stop();
            _logger.LogWarning(ex, "WOPI discovery test failed for {Url}.", discoveryUrl);
            return new WopiDiscoveryTestResult(
                Ok: false,
                Message: $"Discovery fehlgeschlagen: {ex.Message}",
                DiscoveryUrl: discoveryUrl,
                LatencyMs: sw.ElapsedMilliseconds,
                DetectedProvider: null,
                AppCount: 0,
                ActionCount: 0,
                Extensions: Array.Empty<string>(),
                Apps: Array.Empty<WopiDiscoveryAppSummary>());
        }
    }

    /// <summary>
    /// Lookups compare ClientUrl case-insensitively and SkipTlsVerify exactly, and they need
    /// ExpiresAtUtc to be strictly later than the current time.
    /// </summary>
    private sealed record CachedDiscovery(
      string ClientUrl,
      bool SkipTlsVerify,
      DateTimeOffset ExpiresAtUtc,
      WopiDiscoveryDocument Document);
}
