/*
 * Builds a machine-readable JSON catalogue of the object types the management CLI works with: each
 * type's name, whether it is a singleton, an optional list of variants, a description, and its
 * fields as name/type/description triples. BuildSchemaPayload assembles the whole document from
 * one SchemaType call per type. It serializes the document compactly, hashes those exact bytes
 * into a short version string, and serializes again with that version added. CachedSchema wraps
 * the builder in a Lazy, so the work runs at most once per process and every caller gets the same
 * JSON text and version.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Evribex.Server.Endpoints;

public static partial class CliManagementEndpoints {
    /// <summary>
    /// Shared serializer settings for the schema text. WriteIndented = false produces output with
    /// no whitespace between tokens. The version hash is taken over those exact bytes, so any
    /// change to these options changes the JSON text, and with it the version, even when the schema
    /// content is identical.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new() {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        WriteIndented = false
    };

    /// <summary>
    /// Returns the serialized schema together with its version string. The version is derived from
    /// the payload before the schemaVersion key exists, so the hash never has to cover itself.
    /// Editing any type, field, description, flag or the order of entries produces a different
    /// version. That lets a client compare versions instead of diffing whole documents.
    /// </summary>
    private static (string json, string hash) BuildSchemaPayload() {
        // Key order here (product, cli, types) and the order of the types array are preserved when
        // the JsonObject is written. Reordering entries therefore changes the bytes and the
        // version even if the set of types is unchanged. The field type strings are free text:
        // suffixes such as "(read-only)", "(write-only)" and "(create-only)", and pipe-separated
        // enum choices like "Normal|Governance|Compliance|LegalHold", are carried only inside that
        // string and are not separate JSON properties.
        JsonObject payload = new() {
            ["product"] = "Evribex",
            ["cli"] = "evribex-cli",
            ["types"] = new JsonArray(
                SchemaType("Tenant", false, null, "Multi-tenant organization boundary and resource ceiling.",
                    ("id", "guid (read-only)", "Internal UUIDv7 tenant identifier"),
                    ("slug", "string", "Unique URL-safe tenant identifier (e.g. default, acme)"),
                    ("name", "string", "Human-readable organization display name"),
                    ("isActive", "bool", "Enable or pause tenant (default: true)"),
                    ("maxDomains", "int", "Maximum domains allowed in tenant (default: 100)"),
                    ("maxPrincipals", "int", "Maximum accounts/principals allowed in tenant (default: 10000)"),
                    ("quotaGb", "int", "Tenant storage quota in GiB (default: 100)"),
                    ("outboundDailyLimit", "int", "Daily outbound message limit (default: 25000)"),
                    ("defaultLockMode", "Normal|Governance|Compliance|LegalHold", "Default GoBD WORM lock mode"),
                    ("defaultRetentionDays", "int", "Default mandatory retention in days (default: 0)"),
                    ("createdAtUtc", "datetime (read-only)", "Creation timestamp in UTC")
                ),
                SchemaType("Domain", false, null, "Hosted mail domain with automatic parallel Dual-Key DKIM (RSA-2048 + Ed25519).",
                    ("id", "guid (read-only)", "Internal UUIDv7 domain identifier"),
                    ("name", "string", "DNS domain name (e.g. firma.de)"),
                    ("tenant", "string", "Owning tenant slug or GUID"),
                    ("isActive", "bool", "Enable or pause mail domain (default: true)"),
                    ("postmasterAddress", "string", "Postmaster / abuse contact address (default: postmaster@<domain>)"),
                    ("dkimSigningMode", "Rsa2048|Ed25519|Dual", "Instant server-side DKIM signing mode switch (default: Rsa2048)"),
                    ("dkimRsaSelector", "string", "RSA-2048 DNS selector (default: s2026)"),
                    ("dkimRsaDnsName", "string (read-only)", "Computed RSA-2048 _domainkey DNS record name"),
                    ("dkimEd25519Selector", "string", "Ed25519 DNS selector (default: ed2026)"),
                    ("dkimEd25519DnsName", "string (read-only)", "Computed Ed25519 _domainkey DNS record name"),
                    ("retentionLockMode", "Normal|Governance|Compliance|LegalHold", "GoBD WORM compliance archive mode (default: Normal)"),
                    ("retentionDays", "int", "Mandatory retention duration in days (e.g. 3650 for 10y GoBD)"),
                    ("quotaGb", "int", "Domain storage quota in GiB (default: 50)"),
                    ("maxMessageSizeMb", "int", "Maximum inbound/outbound message size in MiB (default: 50)"),
                    ("maxAccounts", "int", "Maximum mailboxes in this domain (default: 1000)"),
                    ("outboundDailyLimit", "int", "Daily outbound limit for domain (default: 5000)"),
                    ("outboundHourlyLimit", "int", "Hourly outbound limit for domain (default: 1000)"),
                    ("usePlusAddressing", "bool", "Support sub-addressing user+tag@domain (default: true)"),
                    ("createdAtUtc", "datetime (read-only)", "Creation timestamp in UTC")
                ),
                SchemaType("Account", false, ["User","List"], "User mailbox (Account/User) or distribution list (Account/List).",
                    ("id", "guid (read-only)", "Internal UUIDv7 principal identifier"),
                    ("@type", "User|List", "Account variant (User mailbox or List distribution group)"),
                    ("email", "string", "Primary email address (e.g. info@firma.de)"),
                    ("displayName", "string", "Full display name"),
                    ("password", "string (write-only)", "Initial or updated plaintext password (hashed via Argon2id)"),
                    ("role", "User|ComplianceAuditor|TenantAdmin|ServerAdmin", "Administrative RBAC role (default: User)"),
                    ("isActive", "bool", "Enable or suspend mailbox/list (default: true)"),
                    ("quotaMb", "int", "Mailbox quota in MiB (default: 5120)"),
                    ("usedBytes", "long (read-only)", "Current storage consumption in bytes"),
                    ("outboundDailyLimit", "int", "Daily outbound message limit (default: 500)"),
                    ("forwardAddress", "string", "Optional SRS-safe forwarding destination address"),
                    ("forwardKeepOriginal", "bool", "Keep local copy when forwarding is active (default: true)"),
                    ("vacationEnabled", "bool", "Enable automatic out-of-office responder (default: false)"),
                    ("vacationSubject", "string", "Out-of-office auto-reply subject"),
                    ("vacationBody", "string (write-only)", "Out-of-office auto-reply body text"),
                    ("twoFactorEnabled", "bool (read-only)", "Whether TOTP 2FA is active on this account"),
                    ("members", "string[]", "Comma-separated or array of member emails (Account/List)"),
                    ("createdAtUtc", "datetime (read-only)", "Creation timestamp in UTC")
                ),
                SchemaType("Alias", false, null, "Secondary or masked privacy email alias routed to an Account.",
                    ("address", "string", "Alias email address (e.g. vertrieb@firma.de)"),
                    ("target", "string", "Target primary Account email"),
                    ("principalId", "guid (read-only)", "Resolved target principal UUID"),
                    ("description", "string", "Optional purpose note"),
                    ("isMasked", "bool", "Marks alias as a disposable/masked privacy alias (default: false)"),
                    ("isEnabled", "bool", "Enable or pause alias without deleting it (default: true)"),
                    ("createdAtUtc", "datetime (read-only)", "Creation timestamp in UTC")
                ),
                SchemaType("ApiKey", false, null, "Scoped Bearer / X-Api-Key token with CIDR IP allowlists, category defaults, and expiration.",
                    ("id", "guid (read-only)", "Internal UUIDv7 key principal identifier"),
                    ("apiKey", "string (create-only)", "Full smk_<id>_<secret> token returned once upon creation"),
                    ("keyIdentifier", "string (read-only)", "Internal principal name (apikey-<id>@cli.local)"),
                    ("label", "string", "Human-readable system/CI label (e.g. Ansible Production)"),
                    ("role", "User|ComplianceAuditor|TenantAdmin|ServerAdmin", "Least-privilege role scope (default: TenantAdmin)"),
                    ("senderAddress", "string", "Authorized sender address (required for role=User)"),
                    ("senderAddresses", "string[] (read-only)", "List of bound sender addresses"),
                    ("defaultCategory", "string", "Optional default send category (critical, transactional, notification, marketing)"),
                    ("allowedCidrs", "string[]", "Optional source IP/CIDR allowlist (e.g. 10.0.0.0/8)"),
                    ("expiresInDays", "int (write-only)", "Optional automatic expiration in days from creation"),
                    ("expiresAtUtc", "datetime (read-only)", "Computed UTC expiration timestamp"),
                    ("outboundDailyLimit", "int", "Daily outbound send ceiling for this key (default: 10000)"),
                    ("isActive", "bool (read-only)", "Active status (delete revokes immediately)")
                ),
                SchemaType("Route", false, null, "Per-domain outbound SMTP routing & TLS certificate override (Auto DNS-MX or Smart-Host).",
                    ("domain", "string", "Destination recipient domain (e.g. relay-partner.example, partner.de)"),
                    ("targetHost", "string", "Optional relay hostname (leave empty for automatic DNS MX lookup)"),
                    ("targetPort", "int", "Destination TCP port (default: 25, or 587/465 for relay)"),
                    ("tlsMode", "StartTlsOptional|StartTlsRequired|StartTlsIgnoreCert|ImplicitTls|ImplicitTlsIgnoreCert|None", "Outbound TLS & certificate validation mode"),
                    ("username", "string", "Optional SMTP AUTH username for smart-host relay"),
                    ("password", "string (write-only)", "Optional SMTP AUTH password for smart-host relay"),
                    ("hasPassword", "bool (read-only)", "Indicates whether an SMTP AUTH password is stored"),
                    ("clearPassword", "bool (write-only)", "Set true to remove stored SMTP AUTH password"),
                    ("description", "string", "Admin audit note explaining the route or TLS exception"),
                    ("enabled", "bool", "Enable or pause custom route without deleting it (default: true)")
                ),
                SchemaType("TransactionalSend", true, null, "Singleton IP/Domain Warming, Message Categories & Recipient-Provider Quota policy (Google, Microsoft, Yahoo/AOL, etc.).",
                    ("enabled", "bool", "Enable per-recipient-provider & category quota governance (default: true)"),
                    ("warmingEnabled", "bool", "Enable progressive daily IP/domain warming ramp"),
                    ("warmingStartedAtUtc", "datetime", "UTC start timestamp of current IP warming ramp"),
                    ("startAtWarmingDay", "int (write-only)", "Jump or reset warming schedule to day N (1..365)"),
                    ("currentWarmingDay", "int (read-only)", "Current active day in warming schedule"),
                    ("currentWarmingPercent", "int (read-only)", "Current active percentage of target provider quotas"),
                    ("warmingDailyRampPercents", "int[]", "Daily percentage array for custom warming curve"),
                    ("maxDeferHours", "int", "Maximum lookahead window in hours for DeferQueue pacing (default: 48)"),
                    ("defaultCategory", "string", "Fallback category when API call omits category (default: transactional)"),
                    ("categories", "TransactionalCategoryPolicyDto[]", "Category definitions (slug, priority, bypassWarming, shareOfProviderQuotaPercent, overflowAction)"),
                    ("providers", "TransactionalProviderQuotaDto[]", "Provider quota definitions (id, domains[], hourlyLimit, dailyLimit, categoryOverrides)"),
                    ("preset", "warming_28d|warming_14d|production_100", "Optional 1-step preset selector")
                ),
                SchemaType("ReputationShield", true, null, "Singleton optional Outbound IP & Domain Reputation Shield (Suppression List, RFC 8058 One-Click Unsubscribe, ARF FBL, Circuit Breaker, Adaptive 421 Backoff, Sandbox Sink & Webhooks).",
                    ("enableSuppressionPreCheck", "bool", "Drop suppressed addresses pre-send on POST /api/v1/send"),
                    ("enforceSuppressionOnSmtpRelay", "bool", "Also enforce suppression list on authenticated SMTP submission"),
                    ("allSuppressedBehavior", "reject_422|accept_noop", "Response mode when all recipients are suppressed (default: reject_422)"),
                    ("autoSuppressHardBounces", "bool", "Automatically suppress 5xx permanent hard bounces"),
                    ("hardBounceSuppressionDays", "int", "Retention days for hard-bounce suppression entries (default: 180)"),
                    ("autoSuppressConsecutiveSoftBounces", "bool", "Escalate repeated 4xx soft bounces to suppression list"),
                    ("softBounceEscalationThreshold", "int", "Consecutive soft bounces before suppression (default: 5)"),
                    ("softBounceSuppressionDays", "int", "Retention days for escalated soft bounces (default: 14)"),
                    ("autoSuppressFblComplaints", "bool", "Automatically parse inbound RFC 5965 ARF abuse reports and suppress complainant"),
                    ("enableOneClickUnsubscribe", "bool", "Inject DKIM-signed RFC 8058 List-Unsubscribe + List-Unsubscribe-Post headers"),
                    ("oneClickUnsubscribeCategories", "string[]", "Message categories receiving RFC 8058 unsubscribe headers (e.g. marketing, notification)"),
                    ("publicBaseUrl", "string", "Public HTTPS base URL used for RFC 8058 unsubscribe links"),
                    ("enableBounceCircuitBreaker", "bool", "Pause non-critical sends if 24h hard-bounce or complaint rate exceeds threshold"),
                    ("circuitBreakerMinSample", "int", "Minimum 24h outbound sample before circuit breaker evaluates (default: 50)"),
                    ("maxHardBouncePercent", "double", "24h hard-bounce rate ceiling in % (default: 5.0)"),
                    ("maxComplaintPercent", "double", "24h ARF complaint rate ceiling in % (default: 0.1)"),
                    ("allowCriticalWhenTripped", "bool", "Allow critical 2FA/auth mail even when circuit breaker is tripped (default: true)"),
                    ("enableAdaptiveIspBackoff", "bool", "Automatic cooldown when remote MX returns 421/451 rate-limit responses"),
                    ("ispCooldownMinutes", "int", "Cooldown duration in minutes after 421/451 throttling (default: 15)"),
                    ("requireDkimConfiguredForApiSend", "bool", "Require active DKIM key on sender domain before external API send"),
                    ("enableSandboxSinkDomain", "bool", "Enable cost-free dry-run sink domain (ok@, bounce@, defer@, complaint@)"),
                    ("sandboxSinkDomain", "string", "Sink domain name (default: sink.evribex.local)"),
                    ("webhookEnabled", "bool", "Enable signed HMAC-SHA256 JSON webhooks for bounce/complaint/unsubscribe events"),
                    ("webhookUrl", "string", "Destination HTTPS URL for outbound reputation webhooks"),
                    ("webhookSecret", "string (write-only)", "HMAC-SHA256 signing secret for X-Evribex-Signature"),
                    ("allowInternalWebhookUrls", "bool", "Allow private/LAN RFC 1918 webhook targets"),
                    ("preset", "off|recommended|strict_bulk", "Optional 1-step reputation protection preset")
                ),
                SchemaType("SpamGuard", true, null, "Singleton FTRL-Proximal, Smart Greylisting, DNSBL & ClamAV policy.",
                    ("enableEmailAuthChecks", "bool", "Verify inbound SPF, DKIM, DMARC & ARC signatures (default: true)"),
                    ("enableGreylisting", "bool", "Adaptive /24 IPv4 & /64 IPv6 Smart Greylisting (default: true)"),
                    ("greylistRetryDelaySeconds", "int", "Minimum retry delay for unknown senders in seconds (default: 240)"),
                    ("junkScoreThreshold", "double", "Junk folder score threshold (default: 4.5)"),
                    ("rejectScoreThreshold", "double", "SMTP 550 reject threshold (default: 9.0)"),
                    ("tagSubjectOnJunk", "bool", "Prepend subject tag to messages routed to Junk"),
                    ("subjectTagPrefix", "string", "Subject prefix when tagSubjectOnJunk is true (default: [SPAM] )"),
                    ("enableStructuralHeuristics", "bool", "Evaluate MIME header/HTML/URI anomaly heuristics (default: true)"),
                    ("dnsblZones", "string[]", "Queried DNSBL zones (e.g. zen.spamhaus.org, bl.spamcop.net)"),
                    ("dnsblHitScore", "double", "Score added per DNSBL hit (default: 3.5)"),
                    ("allowedSendersOrDomains", "string[]", "Explicit sender email or domain allowlist"),
                    ("blockedSendersOrDomains", "string[]", "Explicit sender email or domain blocklist"),
                    ("clamAvEnabled", "bool", "Native TCP INSTREAM ClamAV malware scanning"),
                    ("clamAvHost", "string", "ClamAV daemon hostname or IP (default: 127.0.0.1)"),
                    ("clamAvPort", "int", "ClamAV daemon TCP port (default: 3310)"),
                    ("trustedRelayCidrs", "string[]", "Upstream gateways (IP/CIDR) whose Received header names the real sender"),
                    ("extensions.pyzor", "object", "Pyzor UDP checksum network: enabled, server (host:port), timeoutMs, cacheMinutes, minCount, whitelistMin, whitelistFactor, hitScore, highCount, highCountScore, whitelistScore"),
                    ("extensions.spamTraps", "object", "Spam traps: enabled, addresses (exact, @domain, globs), action (accept|reject), trainClassifier, trapHitScore, ipPenaltyPerHit, senderPenaltyPerHit, maxPenalty, reputationDays"),
                    ("extensions.geoIp", "object", "GeoIP/ASN rules: enabled, source (dbip|maxmind), maxMindAccountId, updateIntervalDays, scoreRules (CN:3.0, AS4134:2.5), allow/deny countries and ASNs, denyAction (reject|score), denyScore, allowScore"),
                    ("extensions.aiClassifier", "object", "AI classifier for the grey zone: enabled, greyZoneMin/Max, primary/escalation tiers (provider openai|anthropic|gemini, endpoint, model, maxOutputTokens, cost per million), cloudConsent, timeoutMs, maxBodyChars, daily limits, scores, trainFtrl"),
                    ("extensions.secrets", "object (write-only)", "aiPrimaryApiKey, aiEscalationApiKey, maxMindLicenseKey; stored encrypted, empty string removes, never exported")
                ),
                SchemaType("SmtpQueue", true, null, "Singleton outbound MX queue, concurrency, TLS & smart-host policy.",
                    ("outboundQueuePaused", "bool", "Pause or resume outbound MX delivery"),
                    ("outboundWorkerConcurrency", "int", "Parallel outbound MX delivery workers (default: 8)"),
                    ("maxDeliveryAttempts", "int", "Maximum retry attempts before permanent NDN bounce (default: 10)"),
                    ("retryScheduleMinutes", "int[]", "Exponential retry schedule in minutes (e.g. 5,15,60,240,720)"),
                    ("maxConcurrentConnectionsPerMxDomain", "int", "Max simultaneous connections to a single destination MX domain"),
                    ("strictThrottleDomains", "string[]", "Domains subject to strict concurrency throttling (e.g. gmail.com, outlook.com)"),
                    ("strictThrottleMaxConcurrency", "int", "Max concurrent connections for strictThrottleDomains (default: 2)"),
                    ("outboundConnectTimeoutSeconds", "int", "TCP/TLS connect timeout in seconds (default: 30)"),
                    ("outboundBindAddress", "string", "Optional local source IPv4/IPv6 bind address for outbound MX"),
                    ("outboundSmartHost", "string", "Optional global upstream relay hostname"),
                    ("outboundSmartPort", "int", "Upstream smart-host TCP port (default: 587)"),
                    ("outboundSmartHostTlsMode", "StartTlsOptional|StartTlsRequired|StartTlsIgnoreCert|ImplicitTls|None", "TLS mode for global smart-host"),
                    ("outboundSmartHostUsername", "string", "Optional SMTP AUTH username for global smart-host"),
                    ("outboundSmartHostPassword", "string (write-only)", "Optional SMTP AUTH password for global smart-host"),
                    ("outboundUseStartTls", "bool", "Offer/use STARTTLS on outbound MX connections (default: true)"),
                    ("requireOutboundTls", "bool", "Require encrypted TLS on all outbound MX connections (default: false)"),
                    ("outboundTlsCertValidation", "Opportunistic|IgnoreErrors|Strict", "Outbound X.509 / RemoteCertificateNameMismatch handling policy (default: Opportunistic)"),
                    ("outboundCustomRoutes", "SmtpCustomRouteDto[]", "Per-domain custom routes & TLS overrides (also manageable via Route object)"),
                    ("maxMessageSizeMb", "long", "Global maximum ESMTP SIZE limit in MiB (default: 50)"),
                    ("maxRecipientsPerTransaction", "int", "Maximum RCPT TO commands per ESMTP transaction (default: 100)"),
                    ("sessionIdleTimeoutSeconds", "int", "ESMTP session idle timeout in seconds (default: 120)"),
                    ("maxConcurrentConnections", "int", "Maximum global inbound ESMTP connections (default: 500)"),
                    ("maxConnectionsPerIp", "int", "Maximum simultaneous inbound connections per source IP (default: 20)"),
                    ("tarpitDelayMs", "int", "Artificial delay in ms on auth/command failures (default: 1500)"),
                    ("requireTlsForAuth", "bool", "Require TLS encryption before allowing AUTH (default: true)")
                ),
                SchemaType("TransportRules", true, null, "Singleton legal disclaimer, global inbound Sieve & Auto-Ban settings.",
                    ("outboundDisclaimerEnabled", "bool", "Append mandatory company footer before DKIM signing (default: false)"),
                    ("outboundDisclaimerExternalOnly", "bool", "Append disclaimer only to external recipients (default: true)"),
                    ("outboundDisclaimerText", "string", "Plain-text legal disclaimer footer"),
                    ("outboundDisclaimerHtml", "string", "HTML legal disclaimer footer"),
                    ("inboundSystemSieve", "string", "Global RFC 5228 Sieve script executed before user scripts"),
                    ("autoBanThreshold", "int", "Failed auth attempts from one IP (all accounts, 10 minutes) before a temporary IP ban (default: 20, minimum: 5)"),
                    ("autoBanDurationMinutes", "int", "Temporary IP ban duration in minutes (default: 30)")
                ),
                SchemaType("Server", true, null, "Singleton server identity, storage, queue depth & license status.",
                    ("serverHostName", "string", "Canonical EHLO / TLS / PTR mail server hostname"),
                    ("storageProvider", "string (read-only)", "Active database engine (Sqlite, SqlServer, Postgres)"),
                    ("activeQueueCount", "int (read-only)", "Current active outbound SMTP queue count"),
                    ("licenseState", "string (read-only)", "Current license state (CommunityFree, LicensedValid, etc.)"),
                    ("licensedMailboxes", "int (read-only)", "Maximum licensed user mailboxes"),
                    ("activeUserMailboxes", "int (read-only)", "Currently active user mailboxes")
                )
            )
        };
        // First serialization, taken before schemaVersion is added. This is the exact text the
        // hash is computed from. A consumer who wants to re-derive the version must drop
        // schemaVersion and reproduce this same compact serialization.
        string bare = payload.ToJsonString(CompactJson);
        // The string is encoded as UTF-8, hashed with SHA-256 into 32 bytes, and rendered as 64
        // lowercase hex characters. Substring(0, 16) keeps the first 16 characters, which is 8
        // bytes or 64 bits. Example: a digest starting "3fa9c0…" yields a version of the form
        // "3fa9c0xxxxxxxxxx", always 16 characters from 0-9 and a-f.
        string hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(bare))).Substring(0, 16);
        // Added after hashing, so it appears as the last top-level key, after types, in the
        // returned JSON. The payload now differs from the hashed text only by this key.
        payload["schemaVersion"] = hash;
        // Second serialization with the same options, now including schemaVersion. The returned
        // hash is exactly the value stored under schemaVersion, so the caller can send it
        // separately, for example as a cache key, without parsing the JSON.
        return (payload.ToJsonString(CompactJson), hash);
    }

    /// <summary>
    /// Builds one entry of the types array. The params tuple list lets each call site list fields
    /// inline in reading order. Passing zero field tuples still yields an entry, with an empty
    /// "fields" array. variants is treated as optional: it is checked for null and for length
    /// below.
    /// </summary>
    private static JsonObject SchemaType(
        string name,
        bool singleton,
        string[] variants,
        string description,
        params (string name, string type, string description)[] fields) {
        // Fields keep the exact order in which they were passed. Duplicate field names are not
        // detected here; each tuple becomes its own entry.
        JsonArray fieldsArray = new();
        // The tuple is deconstructed into locals, so the per-field description does not shadow the
        // type-level description parameter.
        foreach ((string fieldName, string type, string fieldDescription) in fields) {
            // Each field becomes an object with keys in the fixed order name, type, description.
            // That order is part of the hashed text.
            fieldsArray.Add(new JsonObject {
                ["name"] = fieldName,
                ["type"] = type,
                ["description"] = fieldDescription
            });
        }
        // Keys are inserted in the order name, singleton, description, fields. A "variants" key,
        // when present, is appended after fields, which places it last in the serialized entry.
        JsonObject obj = new() {
            ["name"] = name,
            ["singleton"] = singleton,
            ["description"] = description,
            ["fields"] = fieldsArray
        };
        // Both null and an empty array leave the "variants" key out entirely rather than writing
        // null or []. For example, Tenant passes null and gets no variants key. Account passes
        // ["User","List"] and gets "variants":["User","List"] after its fields.
        if (variants != null && variants.Length > 0) {
            // A fresh array is built for each call, so no JSON node is shared between entries.
            // System.Text.Json does not allow one node to have two parents.
            JsonArray variantsArray = new();
            // Variants keep the caller's order, and that order is reflected in the hash.
            foreach (string variant in variants) {
                // Each string is converted implicitly to a JSON string value. No deduplication or
                // validation is applied.
                variantsArray.Add(variant);
            }
            // Only reached when at least one variant exists.
            obj["variants"] = variantsArray;
        }
        // The finished entry is not attached to any parent yet. The JsonArray in
        // BuildSchemaPayload becomes its parent.
        return obj;
    }

    /// <summary>
    /// BuildSchemaPayload runs only on the first access to .Value, never at type initialization.
    /// CompactJson is therefore already set up when the builder uses it. This constructor uses
    /// Lazy's default thread-safety mode, so concurrent first callers block until a single build
    /// finishes, and all of them see the same tuple. In that mode an exception thrown by the
    /// builder is cached and rethrown on every later access. The tuple element names (json,
    /// Version) differ from the builder's (json, hash), but tuple names do not affect conversion,
    /// so Version carries the hash string.
    /// </summary>
    private static readonly Lazy<(string json, string Version)> CachedSchema = new(BuildSchemaPayload);
}
