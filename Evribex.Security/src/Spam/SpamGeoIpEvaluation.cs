/*
 * Turns a GeoIP/ASN lookup result and its options into rule hits, a score delta and an optional
 * hard rejection. Evaluate records an info hit, then checks allow lists, which end evaluation at
 * once, then deny lists, then adds per-country or per-ASN score rules. TryParseRule and
 * NormalizeAsn give rule keys and lists the canonical "AS<number>" or upper-case country form that
 * Evaluate compares against.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evribex.Security.Spam;

/// <summary>Bewertet die Herkunft (Land/ASN) der einliefernden IP anhand von Freigabe-, Sperr- und Score-Regeln.</summary>
public static class GeoIpRuleSet
{
	// Regel-Format "Schluessel=Score", z.B. "DE=2.5" oder "AS12345=3".
	private static readonly Regex RuleRx = new(@"^(?<k>.+?)\s*[:=\s]\s*(?<v>[-+]?[0-9]+(?:\.[0-9]+)?)$", RegexOptions.CultureInvariant);

	/// <summary>Zerlegt und validiert eine Score-Regel; der Schluessel ist ein Laendercode oder eine ASN.</summary>
	public static bool TryParseRule(string rule, out string key, out double score)
	{
		key = string.Empty; score = 0;
		// The separator may be ':', '=' or whitespace, so "DE 2.5", "DE:2.5" and "DE=2.5" all
		// parse.
		var m = RuleRx.Match((rule ?? string.Empty).Trim());
		if(!m.Success) return false;
		var rawKey = m.Groups["k"].Value.Trim();
		if(!double.TryParse(m.Groups["v"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out score)) return false;
		// Rejects NaN and anything beyond ±50, so "DE=75" fails.
		if(double.IsNaN(score) || Math.Abs(score) > 50) return false;
		// ASN is tried first, so "AS12345" becomes an ASN key, while a bare "AS" normalizes to
		// nothing and falls through as a country code.
		var asn = NormalizeAsn(rawKey);
		if(asn is not null) { key = asn; return true; }
		if(rawKey.Length == 2 && rawKey.All(char.IsAsciiLetter)) { key = rawKey.ToUpperInvariant(); return true; }
		return false;
	}

	public static string? NormalizeAsn(string value)
	{
		var s = (value ?? string.Empty).Trim().Replace(" ", string.Empty);
		if(s.StartsWith("AS", StringComparison.OrdinalIgnoreCase)) s = s[2..];
		// The ten-digit limit keeps the parse inside long. Leading zeros vanish, so "as 0042"
		// gives "AS42", and "AS0" is refused.
		if(s.Length is <= 0 or > 10 || !s.All(char.IsAsciiDigit) || !long.TryParse(s, out var n) || n <= 0) return null;
		return "AS" + n.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Deduplicates after upper-casing and keeps at most 300 entries.
	/// </summary>
	public static string[] NormalizeCountries(string[] items)
		=> (items ?? Array.Empty<string>()).Select(c => (c ?? string.Empty).Trim().ToUpperInvariant())
			.Where(c => c.Length == 2 && c.All(char.IsAsciiLetter)).Distinct().Take(300).ToArray();

	public static string[] NormalizeAsns(string[] items)
		=> (items ?? Array.Empty<string>()).Select(NormalizeAsn).Where(a => a is not null).Select(a => a!).Distinct().Take(1000).ToArray();

	/// <summary>Ergebnis: Trefferliste, Score-Beitrag und ggf. eine harte Ablehnung.</summary>
	public sealed record Evaluation(IReadOnlyList<SpamRuleHit> Hits, double ScoreDelta, bool Reject, string? RejectReason);

	/// <summary>Wendet Freigabelisten, Sperrlisten und Score-Regeln auf die Herkunft der IP an.</summary>
	public static Evaluation Evaluate(GeoAsnInfo info, GeoIpSpamOptions o)
	{
		var hits = new List<SpamRuleHit>();
		string? asn = info.Asn is { } n ? "AS" + n.ToString(CultureInfo.InvariantCulture) : null;
		// Country DE, ASN 3320 and a null organization give "Land DE, AS3320", because the
		// trailing space is trimmed.
		string label = string.Join(", ", new[] { info.Country is null ? null : "Land " + info.Country, asn is null ? null : (asn + " " + info.AsnOrganization).Trim() }.Where(x => x is not null));
		hits.Add(new SpamRuleHit("GEOIP_INFO", 0, "Herkunft der einliefernden IP: " + label));

		// Freigabelisten haben Vorrang vor Sperrlisten und Score-Regeln.
		if((info.Country is not null && o.AllowCountries.Contains(info.Country, StringComparer.OrdinalIgnoreCase))
			|| (asn is not null && o.AllowAsns.Contains(asn, StringComparer.OrdinalIgnoreCase)))
		{
			hits.Add(new SpamRuleHit("GEOIP_ALLOW", o.AllowScore, "Freigegeben per GeoIP/ASN-Liste (" + label + ")"));
			// An allow match returns AllowScore alone, skipping deny lists and score rules.
			return new(hits, o.AllowScore, false, null);
		}

		bool denied = (info.Country is not null && o.DenyCountries.Contains(info.Country, StringComparer.OrdinalIgnoreCase))
			|| (asn is not null && o.DenyAsns.Contains(asn, StringComparer.OrdinalIgnoreCase));
		if(denied)
		{
			// "reject" lehnt die Mail hart ab, statt nur den Score zu erhoehen.
			if(string.Equals(o.DenyAction, "reject", StringComparison.OrdinalIgnoreCase))
			{
				hits.Add(new SpamRuleHit("GEOIP_DENY", 50, "Gesperrt per GeoIP/ASN-Liste (" + label + ")"));
				// A hard reject uses a fixed 50 and ignores DenyScore and score rules. The reason
				// names the country, or the ASN if the country is unknown.
				return new(hits, 50, true, "Rejected by GeoIP/ASN policy (" + (info.Country ?? asn) + ")");
			}
			hits.Add(new SpamRuleHit("GEOIP_DENY", o.DenyScore, "Gesperrt per GeoIP/ASN-Liste (" + label + ")"));
		}

		// A non-reject deny still lets score rules add up. For example, DenyScore 5 plus a
		// matching "DE=2.5" gives 7.5.
		double delta = denied ? o.DenyScore : 0;
		foreach(var rule in o.ScoreRules ?? Array.Empty<string>())
		{
			// Unparsable and zero-score rules are skipped silently.
			if(!TryParseRule(rule, out var key, out var score) || score == 0) continue;
			if(key.StartsWith("AS", StringComparison.Ordinal))
			{
				// An exact ordinal match works because both sides use the "AS<n>" form.
				if(asn == key) { delta += score; hits.Add(new SpamRuleHit("ASN_" + key[2..], score, ("Netzbetreiber " + key + " " + info.AsnOrganization).Trim())); }
			}
			else if(string.Equals(info.Country, key, StringComparison.OrdinalIgnoreCase))
			{
				delta += score; hits.Add(new SpamRuleHit("GEOIP_COUNTRY_" + key, score, "Herkunftsland " + key));
			}
		}
		return new(hits, delta, false, null);
	}
}

public sealed record GeoIpUpdateResult(bool Ok, string Message, GeoIpDatabaseStatus Status);
