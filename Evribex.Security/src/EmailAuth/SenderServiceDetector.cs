/*
 * Identifies which sending service, mailbox provider, SaaS platform or mail gateway handled a
 * message by matching hostnames, DKIM domains and vendor headers against a built-in provider table
 * and an optional admin-supplied list. SetCustomServiceLines parses admin lines into Provider
 * records held in a volatile array, and AllProviders places them ahead of the built-ins. Detect
 * collects HELO/PTR, Received, DKIM d=, Return-Path and List-Unsubscribe hosts, scores every
 * provider and keeps the strictly highest score. DetectVerified and DetectVerifiedFirstParty do no
 * scoring and return the first provider whose domains match passing authentication results.
 * IsVerifiedAutomatedPlatform looks a match up again by name and checks its envelope and DKIM
 * domains against the authentication outcome. The custom array is the only mutable shared state,
 * and it affects only calls made after SetCustomServiceLines returns.
 */
using System.Text.RegularExpressions;
using MimeKit;

namespace Evribex.Security.EmailAuth;

/// <summary>
/// Detects sending platforms and ESPs from SMTP signals (HELO/PTR) and MIME headers, with optional
/// admin-provided custom providers ("Name|category|hosts|headers").
/// Known providers are identified from infrastructure (HELO/PTR hostnames, DKIM d=, Received hostnames,
/// List-Unsubscribe hosts, Return-Path / envelope domains) plus distinctive vendor headers.
/// Category values are esp, marketing, mailbox, saas and gateway.
/// </summary>
public static partial class SenderServiceDetector {
	/// <summary>Number of built-in plus custom providers.</summary>
	public static int ProviderCount => Providers.Length + _customProviders.Length;

	/// <summary>
	/// Sets admin-provided providers, one per line as «Name|category|host-or-dkim-suffixes|header1,header2».
	/// Lines starting with # are comments. Category is esp, marketing, mailbox, saas or gateway (default esp);
	/// the third segment is a comma-separated list of service domain suffixes matched against HELO/PTR,
	/// Received hosts, DKIM d= and Return-Path / List-Unsubscribe hosts; a line needs at least one host or header.
	/// Optional fourth segment is a comma-separated list of header names whose presence is distinctive evidence.
	/// Custom providers are tried first and take precedence over built-ins when confidence ties.
	/// </summary>
	public static void SetCustomServiceLines(IEnumerable<string>? lines) {
		// A null argument clears both the accepted lines and the custom providers, so later
		// detection uses only the built-in table.
		if (lines is null) {
			CustomServiceLines = Array.Empty<string>();
			_customProviders = Array.Empty<Provider>();
			return;
		}

		// Accepted lines and parsed providers are gathered in local lists and published only after
		// the loop, so readers see either the old array or the complete new one, never a partly
		// filled one.
		var valid = new List<string>();
		var providers = new List<Provider>();
		foreach (var item in lines) {
			if (string.IsNullOrWhiteSpace(item)) { continue; }

			var line = item.Trim();
			// This check runs after Trim, so indented comment lines are skipped as well.
			if (line.StartsWith('#')) { continue; }

			// TrimEntries trims each segment. Segments after the fourth are ignored, so
			// "A|esp|a.io|X-A|extra" behaves like "A|esp|a.io|X-A".
			var parts = line.Split('|', StringSplitOptions.TrimEntries);
			string name;
			var category = "esp";
			string hostsPart;
			var headersPart = string.Empty;
			// The segment count decides the layout. With three or more segments the second is the
			// category. Two segments are a name and hosts, with category esp. A single segment
			// serves as both name and host list, so "acme.io" becomes a provider named acme.io
			// that matches acme.io.
			if (parts.Length >= 3) {
				name = parts[0];
				var given = parts[1].ToLowerInvariant();
				// An unknown or empty category falls back to esp. For example, "Acme|bulk|acme.io"
				// becomes esp, which also earns the +1 bonus in Detect.
				category = given is "esp" or "marketing" or "mailbox" or "saas" or "gateway" ? given : "esp";
				hostsPart = parts[2];
				if (parts.Length >= 4) { headersPart = parts[3]; }
			} else if (parts.Length == 2) {
				name = parts[0];
				hostsPart = parts[1];
			} else {
				name = parts[0];
				hostsPart = parts[0];
			}

			// Hosts may be separated by commas, semicolons or spaces. Leading '@' and '.' are
			// stripped and the result is lowercased, so "@Mail.Acme.io" becomes "mail.acme.io" and
			// ".acme.io" becomes "acme.io". Entries without a dot are dropped, so a bare word such
			// as "acme" never becomes a suffix. Lowercasing matters because SuffixMatch lowercases
			// only the host and then compares ordinally.
			var hosts = hostsPart.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(h => h.Trim().TrimStart('@', '.').ToLowerInvariant())
				.Where(h => h.Contains('.'))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray();
			// Header names are split on commas and semicolons only, and single-character names are
			// dropped. Their case is kept because Detect checks header presence
			// case-insensitively.
			var headers = headersPart.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Where(h => h.Length > 1)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray();
			// A line is rejected if its name is blank or it yields neither a dotted host nor a
			// usable header. Rejected lines are also left out of CustomServiceLines.
			if (string.IsNullOrWhiteSpace(name) || (hosts.Length == 0 && headers.Length == 0)) { continue; }

			valid.Add(line);
			// The same host list is passed as both Hosts and Dkim, so a custom suffix matches
			// HELO/PTR/Received hostnames and DKIM d= domains alike. A header-only line gets empty
			// Hosts and Dkim, which lets its headers score on their own in Detect.
			providers.Add(new Provider(name, category, hosts, hosts, headers));
		}

		CustomServiceLines = valid.ToArray();
		_customProviders = providers.ToArray();
	}

	/// <summary>
	/// Custom providers come first. Detect replaces its best only on a strictly higher score, and
	/// the Verified methods return the first match, so position in this sequence decides ties. With
	/// no custom providers, the built-in array is returned directly without building a new one.
	/// </summary>
	private static IEnumerable<Provider> AllProviders =>
		_customProviders.Length == 0 ? (IEnumerable<Provider>)Providers : [.. _customProviders, .. Providers];

	/// <summary>Suffix match at label boundaries («mta1.example.com» matches «example.com»), host lowercased, trailing dots trimmed; a suffix ending in '-' matches as a host prefix.</summary>
	private static bool SuffixMatch(string host, string suffix) {
		// Only the host is normalized here, not the suffix. This relies on suffixes already being
		// lowercase, which holds for the built-in table and for parsed custom hosts.
		host = host.Trim().TrimEnd('.').ToLowerInvariant();
		// Requiring a dot before the suffix lets "o1.sendgrid.net" match "sendgrid.net" while
		// "notsendgrid.net" does not. In the prefix form, "mail-sor-f41.google.com" matches the
		// suffix "mail-sor-f".
		return host == suffix
			|| host.EndsWith("." + suffix, StringComparison.Ordinal)
			|| (suffix.EndsWith('-') && host.StartsWith(suffix, StringComparison.Ordinal));
	}

	/// <summary>
	/// Scores every provider by HELO/PTR, Received, DKIM d=, Return-Path/List-Unsubscribe and header evidence and returns the best one
	/// scoring at least 2, or null. Headers count only together with host evidence or for providers without hosts and DKIM domains.
	/// </summary>
	public static SenderServiceMatch? Detect(MimeMessage mime, string? heloHost = null, string? remotePtr = null,
		string? envelopeFrom = null) {
		// Each candidate remembers its source because sources carry different weights and each one
		// counts at most once per provider.
		var hostCandidates = new List<(string Host, string Source)>();
		if (!string.IsNullOrWhiteSpace(heloHost)) { hostCandidates.Add((heloHost, "helo")); }
		if (!string.IsNullOrWhiteSpace(remotePtr)) { hostCandidates.Add((remotePtr, "ptr")); }

		// Only the first ten Received headers, in header order, are examined.
		foreach (var received in mime.Headers.Where(h => h.Id == HeaderId.Received).Take(10)) {
			// Both alternatives of the regex can fire in one header, so "from o1.example.net
			// (o1.example.net [address])" adds the same host twice. This is harmless because the
			// received source scores only once.
			foreach (Match m in ReceivedHostRegex().Matches(received.Value)) {
				var host = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
				// Names without a dot, such as a bare machine name, are dropped before matching.
				if (!host.Contains('.')) { continue; }

				hostCandidates.Add((host, "received"));
			}
		}

		// Each DKIM-Signature header contributes its first d= value, lowercased. Headers without a
		// d= tag are skipped.
		var dkimDomains = mime.Headers.Where(h => h.Field.Equals("DKIM-Signature", StringComparison.OrdinalIgnoreCase))
			.Select(h => DkimDomainRegex().Match(h.Value))
			.Where(m => m.Success)
			.Select(m => m.Groups[1].Value.ToLowerInvariant())
			.ToList();

		var unsubHosts = new List<string>();
		var envelope = mime.Headers[HeaderId.ReturnPath] ?? envelopeFrom;
		if (!string.IsNullOrWhiteSpace(envelope)) {
			unsubHosts.Add(envelope.Trim('<', '>', ' ').Split('@')[^1] ?? string.Empty);
		}

		foreach (Match m in ListUnsubHostRegex().Matches(mime.Headers["List-Unsubscribe"] ?? string.Empty)) {
			unsubHosts.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
		}

		// Header names are compared case-insensitively, so a header written "x-sg-eid" still
		// matches the listed "X-SG-EID".
		var presentHeaders = new HashSet<string>(mime.Headers.Select(h => h.Field), StringComparer.OrdinalIgnoreCase);

		// bestScore starts at 0, so a provider with no evidence can never become the best match.
		SenderServiceMatch? best = null;
		var bestScore = 0;

		foreach (var provider in AllProviders) {
			var evidence = new List<string>();
			var score = 0;

			// Each source counts once per provider even when several Received hosts match.
			// Received therefore adds at most 2, while HELO and PTR add 3 each.
			foreach (var (host, source) in hostCandidates) {
				if (!provider.Hosts.Any(s => SuffixMatch(host, s))) { continue; }
				if (evidence.Contains(source)) { continue; }

				evidence.Add(source);
				score += source == "received" ? 2 : 3;
			}

			// DKIM domains are checked against the Dkim list only and score 3 at most once.
			// Gateway entries have an empty Dkim list, so they never score here.
			if (dkimDomains.Any(d => provider.Dkim.Any(s => SuffixMatch(d, s)))) {
				evidence.Add("dkim");
				score += 3;
			}

			// The first envelope or unsubscribe host matching either list adds 2, and only once.
			if (unsubHosts.Any(r => provider.Hosts.Concat(provider.Dkim).Any(s => SuffixMatch(r, s)))) {
				evidence.Add("return-path/unsubscribe");
				score += 2;
			}

			// This is taken before the header check, so only infrastructure evidence counts as a
			// host signal.
			var hostSignal = evidence.Count > 0;
			// Vendor headers alone score nothing for built-in providers, since all of them have
			// hosts. Headers add 2 only alongside host evidence, or for a header-only custom
			// provider.
			if (provider.Headers.Any(presentHeaders.Contains) && (hostSignal || (provider.Hosts.Length == 0 && provider.Dkim.Length == 0))) {
				evidence.Add("header");
				score += 2;
			}

			// Esp and marketing providers that already have some evidence get +1. For example,
			// SendGrid with Received o1.sendgrid.net (2), d=sendgrid.net (3), a Return-Path at
			// em.sendgrid.net (2) and X-SG-EID (2) scores 9, plus 1, for 10.
			if (score > 0 && provider.Category is "esp" or "marketing") { score++; }

			// On a tie the earlier provider stays. Since kundenserver.de is listed for both GMX
			// and IONOS, equal evidence from it selects GMX.
			if (score <= bestScore) { continue; }

			bestScore = score;
			best = new SenderServiceMatch(provider.Name, provider.Category, evidence);
		}

		// The threshold of 2 means a lone Received match (2) or a header-only custom match (2) is
		// already enough. An esp provider with only Received evidence reaches 3.
		return bestScore >= 2 ? best : null;
	}

	/// <summary>First provider whose suffix is an aligned root of any verified domain, plus which layer verified («spf», «dkim», or both).</summary>
	public static SenderServiceMatch? DetectVerified(EmailAuthSummary? auth) {
		if (auth is null) { return null; }

		// Only the exact string "pass" counts. Any other result, including a differently cased
		// "Pass", discards that domain.
		var spfDom = auth.SpfResult == "pass" ? auth.SpfDomain : null;
		var dkimDom = auth.DkimResult == "pass" ? auth.DkimDomain : null;
		if (string.IsNullOrWhiteSpace(spfDom) && string.IsNullOrWhiteSpace(dkimDom)) { return null; }

		// There is no scoring here. The first provider in AllProviders order with a matching
		// domain wins, and the evidence records which passing layer matched.
		foreach (var p in AllProviders) {
			var ev = new List<string>(2);
			// Strict matching is used, so prefix-form suffixes such as "mail-sor-f" can never
			// match a verified domain.
			var suffixes = p.Hosts.Concat(p.Dkim).ToArray();
			if (!string.IsNullOrWhiteSpace(spfDom) && suffixes.Any(s => IsStrictSuffixMatch(spfDom!, s))) { ev.Add("spf"); }
			if (!string.IsNullOrWhiteSpace(dkimDom) && suffixes.Any(s => IsStrictSuffixMatch(dkimDom!, s))) { ev.Add("dkim"); }
			if (ev.Count > 0) { return new SenderServiceMatch(p.Name, p.Category, ev); }
		}

		return null;
	}

	/// <summary>
	/// Returns a service match when DMARC passed with DKIM alignment, the From domain is itself one of a SaaS or gateway
	/// provider's infrastructure domains and the DKIM domain lies within those domains.
	/// From domains listed in <see cref="TenantHostedDomains"/> are skipped.
	/// Mailbox, ESP and marketing providers are excluded.
	/// </summary>
	public static SenderServiceMatch? DetectVerifiedFirstParty(EmailAuthSummary? auth) {
		// Without a DMARC pass and DKIM alignment, null is returned before any provider is
		// examined.
		if (auth is null || auth.DmarcResult != "pass" || !auth.DkimAligned) { return null; }

		// Both domains are normalized the same way SuffixMatch normalizes hosts, so "GitHub.com."
		// compares equal to "github.com".
		var fromDom = (auth.HeaderFromDomain ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
		var dkimDom = (auth.DkimDomain ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
		// Dotless From domains and From domains in TenantHostedDomains are rejected before the
		// provider loop.
		if (fromDom.Length == 0 || dkimDom.Length == 0 || !fromDom.Contains('.') || TenantHostedDomains.Contains(fromDom)) { return null; }

		foreach (var p in AllProviders) {
			if (p.Category is not ("saas" or "gateway")) { continue; }

			// Prefix-form and dotless entries are excluded because they do not name a whole
			// domain.
			var infra = p.Hosts.Concat(p.Dkim).Where(d => d.Contains('.') && !d.EndsWith('-')).ToArray();
			// The From domain must equal an infrastructure domain exactly, so
			// "notifications.github.com" does not qualify. The DKIM domain checked next may be a
			// subdomain. For example, From github.com with d=github.com returns GitHub / GitLab
			// with evidence dkim, dmarc, from.
			if (!infra.Any(d => d.Equals(fromDom, StringComparison.OrdinalIgnoreCase))) { continue; }

			if (!infra.Any(d => dkimDom == d || dkimDom.EndsWith("." + d, StringComparison.Ordinal))) { continue; }

			return new SenderServiceMatch(p.Name, p.Category, ["dkim", "dmarc", "from"]);
		}

		return null;
	}

	/// <summary>
	/// True when an automated-platform match is backed by a passing SPF or DKIM result aligned with the provider's domains,
	/// or by HELO/PTR evidence with DMARC pass or both SPF and DKIM pass. Without evaluated authentication, alignment or
	/// HELO/PTR evidence is enough.
	/// </summary>
	public static bool IsVerifiedAutomatedPlatform(SenderServiceMatch? match, MimeMessage mime, string? envelopeFrom,
		bool emailAuthEvaluated, bool spfPassed, bool dkimPassed, bool dmarcPassed) {
		// Null matches and matches not flagged as automated platforms are rejected before any
		// domain check.
		if (match is null || !match.IsAutomatedPlatform) { return false; }

		// The provider is found again by exact name, taking the first in AllProviders order. A
		// custom provider that shares a built-in's name is the one rechecked, and a name missing
		// from the current list gives false.
		var provider = AllProviders.FirstOrDefault(p => string.Equals(p.Name, match.Name, StringComparison.Ordinal));
		if (provider is null) { return false; }

		// Unlike Detect, the envelopeFrom argument takes precedence over the Return-Path header
		// here.
		var envDomain = ExtractDomain(envelopeFrom ?? mime.Headers[HeaderId.ReturnPath]);
		// This uses the non-strict SuffixMatch against both Hosts and Dkim, so prefix-form
		// suffixes can align here.
		var spfAligned = envDomain.Length > 0 && provider.Hosts.Concat(provider.Dkim).Any(s => SuffixMatch(envDomain, s));
		var dkimDomains = mime.Headers.Where(h => h.Field.Equals("DKIM-Signature", StringComparison.OrdinalIgnoreCase))
			.Select(h => DkimDomainRegex().Match(h.Value))
			.Where(m => m.Success)
			.Select(m => m.Groups[1].Value.ToLowerInvariant())
			.ToList();
		// This local function is shared by the any-signature test and the every-signature test
		// that follows.
		bool NamesProvider(string d) => provider.Dkim.Concat(provider.Hosts).Any(s => SuffixMatch(d, s));
		var dkimAligned = dkimDomains.Any(NamesProvider);

		// When authentication was not evaluated, structural alignment or HELO/PTR evidence is
		// enough.
		if (!emailAuthEvaluated) {
			return spfAligned || dkimAligned || match.Evidence.Contains("helo") || match.Evidence.Contains("ptr");
		}

		// For example, an envelope at bounce.sendgrid.net with SPF pass returns true. The same SPF
		// pass with an envelope at example.com falls through to the DKIM and HELO/PTR rules.
		if (spfPassed && spfAligned) { return true; }
		// dkimPassed does not say which signature passed, so DKIM counts only when every
		// DKIM-Signature header names the provider.
		if (dkimPassed && dkimAligned && dkimDomains.All(NamesProvider)) { return true; }
		// HELO/PTR evidence counts only with a DMARC pass, or with both SPF and DKIM passing.
		if ((match.Evidence.Contains("helo") || match.Evidence.Contains("ptr"))
			&& (dmarcPassed || (spfPassed && dkimPassed))) { return true; }

		return false;
	}

	private static string ExtractDomain(string? address) {
		if (string.IsNullOrWhiteSpace(address)) { return string.Empty; }

		var t = address.Trim().Trim('<', '>', ' ');
		var at = t.LastIndexOf('@');
		// Input with no '@', or with '@' as its last character, yields an empty string, which
		// callers treat as no domain.
		return at >= 0 && at < t.Length - 1 ? t[(at + 1)..].ToLowerInvariant() : string.Empty;
	}

	/// <summary>
	/// Hosts are matched against HELO/PTR and Received hostnames, and Dkim against d= domains. Both
	/// lists serve the envelope, unsubscribe and verified checks. Headers are names whose presence
	/// counts as evidence.
	/// </summary>
	private sealed record Provider(string Name, string Category, string[] Hosts, string[] Dkim, string[] Headers);

	/// <summary>
	/// Entry order matters: equal scores in Detect, and the first hit in the Verified methods, go
	/// to the earlier entry.
	/// </summary>
	private static readonly Provider[] Providers = [
		new("SendGrid (Twilio)", "esp", ["sendgrid.net", "sendgrid.com"], ["sendgrid.net", "sendgrid.info"], ["X-SG-EID", "X-SG-ID"]),
		new("Mailgun", "esp", ["mailgun.net", "mailgun.org", "mailgun.info", "mg.mailgun"], ["mailgun.org", "mailgun.net", "mailgun.info"],
			["X-Mailgun-Sid", "X-Mailgun-Variables", "X-Mailgun-Tag"]),
		new("Brevo (Sendinblue)", "esp", ["sendinblue.com", "brevo.com", "sib-mail.com", "sib-out.com", "sender-sib.com", "d.sender-sib.com", "r.sender-sib.com", "mailin.fr", "brevosend.com"],
			["sendinblue.com", "brevo.com", "mailin.fr", "sendibm1.com", "sendibt2.com", "sendibt3.com", "sender-sib.com"], ["X-Sib-Id", "X-Mailin-Campaign", "X-Mailin-Client", "X-CSA-Complaints"]),
		new("Amazon SES", "esp", ["amazonses.com", "smtp-out.amazonses.com"], ["amazonses.com"], ["X-SES-Outgoing", "X-SES-CONFIGURATION-SET"]),
		new("Postmark", "esp", ["mtasv.net", "postmarkapp.com"], ["pm.mtasv.net", "mtasv.net", "postmarkapp.com"], ["X-PM-Message-Id", "X-PM-Tag"]),
		new("SparkPost / Bird", "esp", ["sparkpostmail.com", "sparkpost.com", "messagebird.com"], ["sparkpostmail.com", "spmta.com"], ["X-MSFBL"]),
		new("Mailjet (Sinch)", "esp", ["mailjet.com", "mjt.lu"], ["mailjet.com", "mjt.lu"], ["X-MJ-Mid", "X-Mailjet-Campaign", "X-MJ-SMTPGUID"]),
		new("Mailchimp", "marketing", ["mcsv.net", "mcdlv.net", "rsgsv.net", "list-manage.com"], ["mcsv.net", "mcdlv.net", "mailchimpapp.net"], ["X-MC-User", "X-Campaign", "X-campaignid"]),
		new("Mailchimp Transactional (Mandrill)", "esp", ["mandrillapp.com", "mandrill.com"], ["mandrillapp.com"], ["X-Mandrill-User", "X-MC-Metadata"]),
		new("SMTP2GO", "esp", ["smtp2go.com", "smtpcorp.com"], ["smtpcorp.com", "smtp2go.com"], ["X-Smtpcorp-Track"]),
		new("SocketLabs", "esp", ["socketlabs.com", "email-od.com"], ["email-od.com", "socketlabs.com"], ["X-SocketLabs-Mail-ID"]),
		new("Elastic Email", "esp", ["elasticemail.com", "elasticemail.net"], ["elasticemail.com"], ["X-Msg-EID"]),
		new("Mailtrap", "esp", ["mailtrap.io", "mailtrap.net", "mailtrap.live"], ["mailtrap.io", "smtp.mailtrap.live"], ["X-Mailtrap-Id"]),
		new("SendPulse", "esp", ["sendpulse.com", "sendpulse.net"], ["sendpulse.com"], ["X-SendPulse-Id"]),
		new("Resend", "esp", ["resend.com", "resend.dev"], ["resend.com"], Array.Empty<string>()),
		new("MailerSend", "esp", ["mailersend.net", "mlsender.net"], ["mailersend.net", "mlsender.net"], ["X-MailerSend-Identify"]),
		new("Scaleway Transactional Email", "esp", ["tem.scw.cloud", "scw.cloud"], ["tem.scw.cloud"], Array.Empty<string>()),
		new("Loops / Plunk / Lettermint", "esp", ["loops.so", "useplunk.com", "lettermint.co"], ["loops.so", "useplunk.com"], Array.Empty<string>()),
		new("Azure Communication Services", "esp", ["azurecomm.net", "communication.azure.com"], ["azurecomm.net"], ["X-MS-Exchange-Organization-AuthAs-Acs"]),
		new("Microsoft 365 / Exchange Online", "mailbox", ["outbound.protection.outlook.com", "protection.outlook.com", "prod.outlook.com"], ["onmicrosoft.com"],
			["X-MS-Exchange-CrossTenant-Id", "X-MS-Exchange-Organization-Network-Message-Id"]),
		new("Outlook.com / Hotmail", "mailbox", ["hotmail.com", "outlook.com", "live.com"], ["outlook.com", "hotmail.com"], ["X-Microsoft-Antispam"]),
		new("Google Workspace / Gmail", "mailbox", ["google.com", "googlemail.com", "gmail.com", "mail-sor-f"], ["gmail.com", "googlemail.com"],
			["X-Gm-Message-State", "X-Google-Smtp-Source", "X-Google-DKIM-Signature"]),
		new("Google Cloud / Groups", "saas", ["googlegroups.com", "bounces.google.com"], ["googlegroups.com", "google.com"], ["X-Google-Group-Id"]),
		new("Yahoo / AOL", "mailbox", ["yahoo.com", "yahoodns.net", "aol.com"], ["yahoo.com", "aol.com"], ["X-YMail-OSG", "X-Sonic-MF"]),
		new("Apple iCloud", "mailbox", ["icloud.com", "me.com", "apple.com", "mail.apple.com"], ["icloud.com", "me.com"], ["X-Proofpoint-ORIG-GUID"]),
		new("Zoho Mail", "mailbox", ["zoho.com", "zoho.eu", "zohomail.com", "zeptomail.com"], ["zoho.com", "zoho.eu", "zohomail.eu", "zeptomail.com"], ["X-ZohoMail-DKIM", "X-Zoho-Virus-Status"]),
		new("GMX / WEB.DE (1&1 Mail)", "mailbox", ["gmx.net", "gmx.de", "web.de", "kundenserver.de", "emig.gmx.net", "ui-portal.de"], ["gmx.net", "gmx.de", "web.de"],
			["X-UI-Out-Filterresults", "X-Provags-ID"]),
		new("IONOS", "mailbox", ["ionos.com", "ionos.de", "kundenserver.de", "perfora.net", "1and1.com"], ["ionos.de", "ionos.com"], ["X-Provags-ID"]),
		new("Telekom T-Online", "mailbox", ["t-online.de", "telekom.de", "rt.t-online.de"], ["t-online.de"], ["X-TOI-MSGID", "X-TOI-SPAMCLASS"]),
		new("STRATO", "mailbox", ["strato.de", "rzone.de", "stratoserver.net"], ["strato.de"], ["X-RZG-AUTH", "X-RZG-CLASS-ID"]),
		new("Hetzner", "mailbox", ["your-server.de", "hetzner.com", "hetzner.de"], ["your-server.de"], Array.Empty<string>()),
		new("mailbox.org / Posteo / Proton", "mailbox", ["mailbox.org", "posteo.de", "protonmail.ch", "proton.me"], ["mailbox.org", "posteo.de", "protonmail.ch", "proton.me"],
			["X-Pm-Origin"]),
		new("Fastmail", "mailbox", ["messagingengine.com", "fastmail.com"], ["messagingengine.com", "fastmail.com"], ["X-ME-Sender"]),
		new("Salesforce Marketing Cloud", "marketing", ["exacttarget.com", "s7.exacttarget.com", "mc.salesforce.com", "marketingcloudapps.com"], ["exacttarget.com", "s1.exacttarget.com"],
			["X-SFMC-Stack", "x-job"]),
		new("Salesforce", "saas", ["salesforce.com", "force.com"], ["salesforce.com"], ["X-SFDC-LK", "X-SFDC-User"]),
		new("HubSpot", "marketing", ["hubspotemail.net", "hubspot.com", "hs-analytics.net", "hubspotlinks.com"], ["hubspotemail.net", "hubspot.com"],
			["X-HS-Cid", "X-Report-Abuse-To"]),
		new("Klaviyo", "marketing", ["klaviyomail.com", "klaviyo.com", "klaviyodns.com"], ["klaviyomail.com", "klaviyo.com"], ["X-Kmail-Account", "X-Kmail-Relay-Addr"]),
		new("Constant Contact", "marketing", ["constantcontact.com", "ctctcdn.com", "roving.com"], ["constantcontact.com", "auth.ccsend.com", "ccsend.com"],
			["X-Roving-Id", "X-Return-Path-Hint"]),
		new("Campaign Monitor", "marketing", ["createsend.com", "cmail19.com", "cmail20.com", "createsend1.com"], ["createsend.com", "cmail19.com", "cmail20.com"],
			["X-CMAE-Score", "X-CMAE-Analysis"]),
		new("ActiveCampaign", "marketing", ["acems1.com", "acemsa1.com", "activecampaign.com", "emsend1.com"], ["acems1.com", "activecampaign.com", "emsend1.com"], ["X-mid"]),
		new("GetResponse", "marketing", ["getresponse.com", "gr-mail.com", "getresponse-mail.com"], ["getresponse.com", "gr-mail.com"], ["X-GR-MID"]),
		new("MailerLite", "marketing", ["mailerlite.com", "mlsend.com", "mlsend2.com"], ["mailerlite.com", "mlsend.com"], ["X-MailerLite-Campaign"]),
		new("Omnisend", "marketing", ["omnisend.com", "omnisrv.com", "omnisnd.com"], ["omnisend.com", "omnisrv.com"], Array.Empty<string>()),
		new("Moosend / Sitecore Send", "marketing", ["moosend.com", "m-sender-sib.com", "moosendmail.com"], ["moosend.com"], Array.Empty<string>()),
		new("Customer.io", "marketing", ["customeriomail.com", "customer.io"], ["customeriomail.com", "customer.io"], ["X-Customerio-Message"]),
		new("Iterable", "marketing", ["iterable.com", "itbl.co", "iterable-mail.com"], ["iterable.com"], Array.Empty<string>()),
		new("Braze", "marketing", ["braze.com", "appboy.com", "braze.eu"], ["braze.com", "appboy.com"], Array.Empty<string>()),
		new("Oracle Eloqua / Responsys", "marketing", ["eloqua.com", "en25.com", "rsys1.com", "rsys2.com", "rsys5.com", "responsys.net"], ["en25.com", "eloqua.com", "rsys5.com", "responsys.net"],
			["X-Eloqua-Id"]),
		new("Adobe Campaign / Marketo", "marketing", ["mktomail.com", "marketo.com", "neolane.net", "campaign.adobe.com"], ["mktomail.com", "marketo.org", "neolane.net"],
			["X-MarketoID", "X-Mkto-Hash"]),
		new("Acoustic (Silverpop)", "marketing", ["mkt.com", "pages03.net", "silverpop.com", "acoustic.co"], ["mkt.com", "pages03.net"], Array.Empty<string>()),
		new("Emarsys (SAP)", "marketing", ["emarsys.net", "emarsys.com", "emsmtp.com"], ["emarsys.net", "emsmtp.com"], ["X-EMarSys-Identify"]),
		new("Selligent / Marigold", "marketing", ["slgnt.eu", "selligent.com", "slgnt.us"], ["slgnt.eu", "selligent.com"], Array.Empty<string>()),
		new("CleverReach", "marketing", ["cleverreach.com", "crsend.com", "mta.cleverreach.com"], ["cleverreach.com", "crsend.com"], ["X-CR-Mailing-Id"]),
		new("rapidmail", "marketing", ["rapidmail.de", "rapidmail.com", "emailsys1a.net"], ["rapidmail.de", "emailsys1a.net"], Array.Empty<string>()),
		new("Inxmail", "marketing", ["inxmail.com", "inxserver.com", "inxmail.de"], ["inxmail.com", "inxserver.com"], ["X-Inx-Mailing-Id"]),
		new("Episerver / Optimizely (Broadmail)", "marketing", ["bmsend.com", "broadmail.de", "optivo.de", "bmail.optimizely.com"], ["bmsend.com", "broadmail.de"],
			Array.Empty<string>()),
		new("Mailingwork / Newsletter2Go / Sendinblue DE", "marketing", ["mailingwork.de", "newsletter2go.com", "mw-mailing.de"], ["mailingwork.de", "newsletter2go.com"],
			Array.Empty<string>()),
		new("Zendesk", "saas", ["zendesk.com", "zdsys.com"], ["zendesk.com", "zdsys.com"], ["X-Zendesk-From-Account-Id"]),
		new("Freshdesk / Freshworks", "saas", ["freshdesk.com", "freshemail.io", "freshworksmail.com"], ["freshdesk.com", "freshemail.io"], ["X-Freshdesk-Ticket-ID"]),
		new("Atlassian (Jira / Confluence)", "saas", ["atlassian.net", "atlassian.com", "bitbucket.org"], ["atlassian.net", "atlassian.com"], ["X-JIRA-FingerPrint"]),
		new("GitHub / GitLab", "saas", ["github.com", "github.net", "gitlab.com"], ["github.com", "gitlab.com"], ["X-GitHub-Recipient", "X-GitLab-Project"]),
		new("Shopify", "saas", ["shopify.com", "shopifyemail.com", "myshopify.com"], ["shopifyemail.com", "shopify.com"], ["X-Shopify-Shop-Domain"]),
		new("Intercom / Front / Help Scout", "saas", ["intercom-mail.com", "intercom.io", "frontapp.com", "helpscout.net"], ["intercom-mail.com", "frontapp.com", "helpscout.net"],
			["X-Intercom-Ident"]),
		new("Odoo", "saas", ["odoo.com", "mail.odoo.com"], ["odoo.com"], ["X-Odoo-Objects"]),
		new("WordPress / MailPoet / Jetpack", "saas", ["wordpress.com", "mailpoet.com", "sendingservice.net"], ["wordpress.com", "mailpoet.com", "sendingservice.net"],
			["X-MailPoet-Data"]),
		new("Stripe", "saas", ["stripe.com", "e.stripe.com"], ["stripe.com"], Array.Empty<string>()),
		new("PayPal / Mollie / Adyen / Klarna", "saas", ["paypal.com", "paypal.de", "mollie.com", "adyen.com", "klarna.com"], ["paypal.com", "paypal.de", "mollie.com", "adyen.com", "klarna.com"],
			Array.Empty<string>()),
		new("Auth0 / Okta / Clerk", "saas", ["auth0.com", "okta.com", "clerk.dev", "clerk.com"], ["auth0.com", "okta.com", "clerk.dev", "clerk.com"], Array.Empty<string>()),
		new("Linear / Notion / Slack / Vercel", "saas", ["linear.app", "notion.so", "slack.com", "vercel.com"], ["linear.app", "notion.so", "slack.com", "vercel.com"],
			Array.Empty<string>()),
		new("Proofpoint", "gateway", ["pphosted.com", "ppe-hosted.com", "proofpoint.com"], Array.Empty<string>(), ["X-Proofpoint-Spam-Details", "X-Proofpoint-Virus-Version"]),
		new("Mimecast", "gateway", ["mimecast.com", "mimecast.co.za", "mimecast-offshore.com"], Array.Empty<string>(), ["X-Mimecast-Spam-Score", "X-Mimecast-MFC-PROC-ID"]),
		new("Barracuda", "gateway", ["barracudanetworks.com", "ess.barracudanetworks.com", "cudasvc.com"], Array.Empty<string>(), ["X-Barracuda-Connect", "X-Barracuda-Spam-Score"]),
		new("Cisco Secure Email (IronPort)", "gateway", ["iphmx.com", "ironport.com"], Array.Empty<string>(), ["X-IronPort-AV", "X-IronPort-Anti-Spam-Result"]),
		new("Hornetsecurity / Retarus / NoSpamProxy", "gateway", ["hornetsecurity.com", "antispameurope.com", "retarus.com", "nospamproxy.de"], Array.Empty<string>(),
			["X-Hornetsecurity-Info", "X-Retarus-Sender", "X-NoSpamProxy"]),
		new("Trend Micro / Sophos / Symantec", "gateway", ["tmes.trendmicro.eu", "trendmicro.com", "sophos.com", "messagelabs.com"], Array.Empty<string>(),
			["X-TM-AS-Result", "X-Sophos-SenderHistory", "X-Brightmail-Tracker"])
	];

	/// <summary>Accepted custom provider lines, trimmed; one per line as «Name|category|host-or-dkim-suffixes|header1,header2».</summary>
	public static volatile string[] CustomServiceLines = Array.Empty<string>();
	/// <summary>
	/// The whole array is replaced on each update rather than changed in place, and volatile makes
	/// other threads read the latest reference.
	/// </summary>
	private static volatile Provider[] _customProviders = Array.Empty<Provider>();

	// From domains that are never treated as first-party platform mail.
	private static readonly HashSet<string> TenantHostedDomains = new(StringComparer.OrdinalIgnoreCase) {
		"googlegroups.com",
		"sendingservice.net",
	};

	/// <summary>
	/// From "v=1; a=rsa-sha256; d=sendgrid.net; s=s1" this captures sendgrid.net. Only the first
	/// match in each header is used.
	/// </summary>
	[GeneratedRegex(@"\bd=([A-Za-z0-9.\-]+)", RegexOptions.IgnoreCase)]
	private static partial Regex DkimDomainRegex();

	/// <summary>
	/// The first alternative captures the host after "from" when whitespace or '(' follows it. The
	/// second captures a parenthesized host with a top-level label of two or more letters, followed
	/// by '['.
	/// </summary>
	[GeneratedRegex(@"from\s+([A-Za-z0-9.\-]+)[\s(]|\(([A-Za-z0-9.\-]+\.[A-Za-z]{2,})\s*\[", RegexOptions.IgnoreCase)]
	private static partial Regex ReceivedHostRegex();

	/// <summary>
	/// This captures the host of an http or https URL, or the domain between '@' and '&gt;' in an
	/// angle-bracketed mailto.
	/// </summary>
	[GeneratedRegex(@"https?://([A-Za-z0-9.\-]+)|@([A-Za-z0-9.\-]+)>", RegexOptions.IgnoreCase)]
	private static partial Regex ListUnsubHostRegex();

	// Label-boundary suffix match without the prefix form for suffixes ending in '-'.
	internal static bool IsStrictSuffixMatch(string host, string suffix) {
		// Normalization matches SuffixMatch, but a suffix ending in '-' never matches anything
		// here.
		host = host.Trim().TrimEnd('.').ToLowerInvariant();
		return suffix.EndsWith('-') == false
			&& (host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal));
	}
}
