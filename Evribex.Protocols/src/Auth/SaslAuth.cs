using System.Net;
using System.Text;
using System.Text.Json;

namespace Evribex.Protocols.Auth;

/// <summary>Protocol-neutral SASL outcome: the authenticator's result and the failure class.</summary>
public sealed record SaslOutcome(ProtocolAuthResult Result, SaslFailure Failure)
{
    /// <summary>
    /// All three conditions are required, so an outcome never reports success without a principal.
    /// </summary>
    public bool Succeeded => Failure == SaslFailure.None && Result.Succeeded && Result.Principal is not null;
}

/// <summary>SASL mechanism engine: PLAIN, LOGIN, XOAUTH2/OAUTHBEARER and in-process GSSAPI. Wire I/O is
/// the protocol's (continuation lines and bounded DATA frames differ per language); the mechanism state
/// machine, decoding and the single decision path are here, once.</summary>
public sealed class SaslServer
{
    private readonly ProtocolAuthenticator _authenticator;
    public SaslServer(ProtocolAuthenticator authenticator) => _authenticator = authenticator;

    public const string Plain = "PLAIN", Login = "LOGIN", XOAuth2 = "XOAUTH2", OAuthBearer = "OAUTHBEARER", GssApi = "GSSAPI";

    /// <summary>Mechanisms offered to a connection. GSSAPI is offered when a Kerberos backend is enabled for
    /// this service. PLAIN, LOGIN (unless excluded) and the bearer mechanisms (when a bearer validator is
    /// configured) are offered only when secrets are allowed.</summary>
    public IReadOnlyList<string> Mechanisms(string? kerberosService, bool secretsAllowed, bool includeLogin = true)
    {
        var offered = new List<string>(5);
        // GSSAPI is listed first and is offered even when secrets are not allowed, because no
        // password crosses the connection.
        if (_authenticator.Kerberos?.IsEnabledFor(kerberosService) == true) offered.Add(GssApi);
        if (secretsAllowed)
        {
            offered.Add(Plain);
            if (includeLogin) offered.Add(Login);
            if (_authenticator.Bearer is not null) { offered.Add(OAuthBearer); offered.Add(XOAuth2); }
        }
        return offered;
    }

    /// <summary>
    /// The mechanism is upper-cased but not trimmed here, while AuthenticateAsync trims it too, so
    /// " PLAIN" is not offered yet would still authenticate.
    /// </summary>
    public bool IsOffered(string mechanism, string? kerberosService, bool secretsAllowed, bool includeLogin = true) =>
        Mechanisms(kerberosService, secretsAllowed, includeLogin).Contains(mechanism.ToUpperInvariant());

    /// <summary><paramref name="initialResponse"/> is null when the command carried none (send "+ ");
    /// <paramref name="challenge"/> reads one client continuation line, base64-decoded, or returns null on
    /// disconnect. The protocol owns the lines and the dialogue.</summary>
    public async Task<SaslOutcome> AuthenticateAsync(string mechanism, string? initialResponse,
        Func<string, Task<string?>> challenge, string scope, string? kerberosService, IPAddress? remoteIp, string? clientInfo, CancellationToken ct)
    {
        var mech = mechanism.Trim().ToUpperInvariant();
        switch (mech)
        {
            case Plain:
            {
                var (b, f) = await FirstAsync(initialResponse, challenge).ConfigureAwait(false);
                if (f != SaslFailure.None) return Fail(f);
                // The decoder takes base64 text, so the decoded bytes are encoded again; an empty
                // "=" response reaches it as an empty string.
                if (!ProtocolAuthenticator.TryDecodeSaslPlain(Convert.ToBase64String(b!), out var u, out var p))
                    return Fail(SaslFailure.Malformed);
                return Done(await _authenticator.AuthenticateCredentialsWithClientAsync(u, p, scope, remoteIp, clientInfo, ct).ConfigureAwait(false));
            }
            case Login:
            {
                byte[] userBytes;
                // An initial response of "=" is an empty username, so the client is prompted for
                // the username as if none had been sent.
                if (initialResponse is not null and not "=")
                {
                    if (!TryB64(initialResponse, out userBytes)) return Fail(SaslFailure.Malformed);
                }
                else
                {
                    var (ub, f1) = Decode(await challenge("VXNlcm5hbWU6").ConfigureAwait(false)); // "Username:"
                    if (f1 != SaslFailure.None) return Fail(f1);
                    userBytes = ub!;
                }
                var (pb, f2) = Decode(await challenge("UGFzc3dvcmQ6").ConfigureAwait(false));     // "Password:"
                if (f2 != SaslFailure.None) return Fail(f2);
                return Done(await _authenticator.AuthenticateCredentialsWithClientAsync(
                    Encoding.UTF8.GetString(userBytes), Encoding.UTF8.GetString(pb!), scope, remoteIp, clientInfo, ct).ConfigureAwait(false));
            }
            case XOAuth2 or OAuthBearer:
            {
                // This path does not consult Mechanisms, so the bearer validator is checked again
                // here; gating PLAIN and LOGIN on secretsAllowed is left to the caller through
                // IsOffered.
                if (_authenticator.Bearer is null) return Fail(SaslFailure.Unsupported);
                var (b, f) = await FirstAsync(initialResponse, challenge).ConfigureAwait(false);
                if (f != SaslFailure.None) return Fail(f);
                bool ok = mech == XOAuth2 ? SaslOAuth.TryParseXOAuth2(b!, out var user, out var token)
                                          : SaslOAuth.TryParseOAuthBearer(b!, out user, out token);
                if (!ok || token is null) return Fail(SaslFailure.Malformed);

                var res = await _authenticator.AuthenticateBearerAsync(token!, user, scope, remoteIp, clientInfo, ct).ConfigureAwait(false);
                if (res.Succeeded) return Done(res);
                // RFC 7628 §3.2.2: a failed bearer exchange sends the base64 error JSON and reads the
                // client's acknowledgement before the refusal.
                var ack = await challenge(Convert.ToBase64String(SaslOAuth.ErrorJson())).ConfigureAwait(false);
                // Any acknowledgement, even "*" or a malformed line, counts as Rejected, and only
                // a closed stream counts as Disconnected; the authenticator's result is kept so
                // the caller still sees its reason.
                return new SaslOutcome(res, ack is null ? SaslFailure.Disconnected : SaslFailure.Rejected);
            }
            case GssApi:
            {
                return await GssApiAsync(initialResponse, challenge, scope, kerberosService, remoteIp, clientInfo, ct).ConfigureAwait(false);
            }
            default:
                return Fail(SaslFailure.Unsupported);
        }
    }

    private async Task<SaslOutcome> GssApiAsync(string? initialResponse, Func<string, Task<string?>> challenge,
        string scope, string? service, IPAddress? remoteIp, string? clientInfo, CancellationToken ct)
    {
        // The context is disposed on every return path by the using declaration, and it is null
        // when no Kerberos backend exists or the backend gives none for this service.
        using var ctx = _authenticator.Kerberos?.CreateContext(service);
        if (ctx is null) return Fail(SaslFailure.Unsupported);

        var (ticket, tf) = await FirstAsync(initialResponse, challenge).ConfigureAwait(false);
        if (tf != SaslFailure.None) return Fail(tf);
        // An empty first response carries no ticket, so it is refused before the context sees it.
        if (ticket!.Length == 0) return Fail(SaslFailure.Malformed);

        var accept = ctx.Accept(ticket);
        if (!accept.Succeeded || accept.ClientPrincipal is null)
            return new SaslOutcome(new ProtocolAuthResult(false, null, null, accept.Error ?? "Kerberos ticket rejected."), SaslFailure.Rejected);

        // GSS mutual auth: send the acceptor's token once; the client's reply to it must be empty.
        var outTok = accept.OutputToken;
        // When the acceptor produces no output token, this round trip is skipped and the
        // security-layer step follows at once.
        if (outTok is { Length: > 0 })
        {
            var (et, ef) = Decode(await challenge(Convert.ToBase64String(outTok)).ConfigureAwait(false));
            if (ef != SaslFailure.None) return Fail(ef);
            if (et!.Length != 0) return Fail(SaslFailure.Malformed);
        }

        // RFC 4752 §3.1: offer only "no security layer" in the wrapped 4 octets; the client's wrapped reply
        // must select it (low bit of the first octet), optionally followed by an authorization identity.
        var (resp, rf) = Decode(await challenge(Convert.ToBase64String(ctx.Wrap([0x01, 0x00, 0x00, 0x00]))).ConfigureAwait(false));
        if (rf != SaslFailure.None) return Fail(rf);
        var inner = ctx.Unwrap(resp!);
        // The unwrapped reply must hold at least the 4 layer octets, with the low bit of the first
        // set to select "no security layer"; for example 01 00 00 00 followed by "bob" passes and
        // yields authorization identity "bob".
        if (inner is null || inner.Length < 4 || (inner[0] & 0x01) == 0)
            return new SaslOutcome(new ProtocolAuthResult(false, null, null, "GSSAPI security layer negotiation failed."), SaslFailure.Rejected);
        // Bytes after the first 4 octets are read as the UTF-8 authorization identity; exactly 4
        // octets means none was requested.
        var authzId = inner.Length > 4 ? Encoding.UTF8.GetString(inner, 4, inner.Length - 4) : null;
        return Done(await _authenticator.AuthenticateKerberosAsync(accept.ClientPrincipal, authzId, scope, remoteIp, clientInfo, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// A successful result without a principal still counts as Rejected, which matches Succeeded on
    /// the outcome.
    /// </summary>
    private static SaslOutcome Done(ProtocolAuthResult r) => new(r, r.Succeeded && r.Principal is not null ? SaslFailure.None : SaslFailure.Rejected);
    private static SaslOutcome Fail(SaslFailure f) => new(new ProtocolAuthResult(false, null, null, f.ToString()), f);

    private static async Task<(byte[]? Data, SaslFailure Failure)> FirstAsync(string? initialResponse, Func<string, Task<string?>> challenge)
    {
        // Unlike a continuation line, the initial response is not trimmed before the "=" test, and
        // "*" here is not a cancel: it fails base64 and is Malformed.
        if (initialResponse is not null)
            return initialResponse == "="
                ? ([], SaslFailure.None)
                : TryB64(initialResponse, out var b) ? (b, SaslFailure.None) : (null, SaslFailure.Malformed);
        return Decode(await challenge(string.Empty).ConfigureAwait(false));
    }

    /// <summary>One client continuation: "*" cancels, an empty (after trimming) line or "=" is an empty
    /// response, any other line must be valid base64, null is a closed stream.</summary>
    private static (byte[]? Data, SaslFailure Failure) Decode(string? line)
    {
        if (line is null) return (null, SaslFailure.Disconnected);
        var t = line.Trim();
        // The line is trimmed first, so " * " cancels and a line of spaces is an empty response.
        if (t == "*") return (null, SaslFailure.Cancelled);
        if (t.Length == 0 || t == "=") return ([], SaslFailure.None);
        return TryB64(t, out var b) ? (b, SaslFailure.None) : (null, SaslFailure.Malformed);
    }

    private static bool TryB64(string s, out byte[] bytes)
    { bytes = null!;
        try { bytes = Convert.FromBase64String(s.Trim()); return true; } catch (FormatException) { return false; } }
}

/// <summary>XOAUTH2 and OAUTHBEARER wire formats, and the RFC 7628 §3.2.2 error JSON.
/// Both parsers refuse an empty response or one over 65536 octets.</summary>
public static class SaslOAuth
{
    public static bool TryParseXOAuth2(ReadOnlySpan<byte> raw, out string? user, out string? token)
    {
        user = null; token = null;
        // The response must be between 1 and 65536 octets.
        if (raw.Length == 0 || raw.Length > 65536) return false;
        // Unknown keys are ignored, and a later user= or auth= part overwrites an earlier one.
        foreach (var part in Encoding.UTF8.GetString(raw).Split('\u0001'))
        {
            if (part.StartsWith("user=", StringComparison.Ordinal)) user = part[5..];
            else if (part.StartsWith("auth=", StringComparison.Ordinal)) token = BearerValue(part[5..]);
        }
        // Only a token is required; user may stay null.
        return !string.IsNullOrWhiteSpace(token);
    }

    public static bool TryParseOAuthBearer(ReadOnlySpan<byte> raw, out string? user, out string? token)
    {
        user = null; token = null;
        if (raw.Length == 0 || raw.Length > 65536) return false;
        if (Encoding.UTF8.GetString(raw) is not { } s) return false;
        // RFC 7628: gs2-header "," authzid "," followed by \x01-separated k=v attributes.
        int split = s.IndexOf('\u0001');
        if (split < 0) return false;
        // The gs2-cbind-flag must be "n", "y" or "p"; channel binding ("p") is not supported and is refused.
        var hdr = s[..split].Split(',');
        if (hdr.Length < 2 || hdr[0] is not ("n" or "y" or "p") || hdr[0].Length == 0) return false;
        if (hdr[0] is "p") return false;   // channel binding is not implemented — refuse, never pretend
        // The authzid field is either "a=" followed by the (escaped) user, or empty; anything else is refused.
        if (hdr[1].StartsWith("a=", StringComparison.Ordinal))
            user = hdr[1][2..].Replace("=2C", ",", StringComparison.Ordinal).Replace("=3D", "=", StringComparison.Ordinal);
        else if (hdr[1].Length != 0) return false;
        foreach (var part in s[(split + 1)..].Split('\u0001'))
            if (part.StartsWith("auth=", StringComparison.Ordinal)) token = BearerValue(part[5..]);
        return !string.IsNullOrWhiteSpace(token);
    }

    /// <summary>The auth value must be "Bearer " (scheme matched case-insensitively) followed by a
    /// non-empty token; anything else yields null.</summary>
    private static string? BearerValue(string auth)
    {
        var v = auth.AsSpan().Trim();
        // The scheme must be followed by a space; 7 is the length of "Bearer ", so "Bearer" alone
        // or "Bearer:" yields null.
        if (!v.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var inner = v[7..].Trim();
        return inner.Length == 0 ? null : inner.ToString();
    }

    /// <summary>RFC 7628 §3.2.2 error JSON sent to the client after a failed bearer exchange.</summary>
    public static byte[] ErrorJson() => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
    {
        ["status"] = "invalid_token",
        ["schemes"] = "bearer",
        ["scope"] = "mail",
    });

    public static string BuildXOAuth2(string user, string token) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"user={user}\u0001auth=Bearer {token}\u0001\u0001"));

    /// <summary>RFC 7628 §3.1 client response; host and port are included only when given.</summary>
    public static string BuildOAuthBearer(string user, string token, string? host = null, int port = 0)
    {
        // "=" is escaped before "," so the "=" inserted by "=2C" is not escaped again; "a,b=c"
        // becomes "a=2Cb=3Dc".
        var sb = new StringBuilder("n,a=").Append(user.Replace("=", "=3D", StringComparison.Ordinal).Replace(",", "=2C", StringComparison.Ordinal)).Append(",\u0001");
        if (host is not null) sb.Append("host=").Append(host).Append('\u0001');
        if (port > 0) sb.Append("port=").Append(port).Append('\u0001');
        sb.Append("auth=Bearer ").Append(token).Append("\u0001\u0001");
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
    }
}
