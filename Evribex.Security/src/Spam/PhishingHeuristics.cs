/*
 * Scores an inbound message for phishing indicators. Analyze reads the first From mailbox, the
 * display name, the subject, a body sample with zero-width characters removed, the collected links
 * and the transport headers, and appends one SpamRuleHit per rule that fires. It returns those
 * hits together with the sender's registrable domain and the registrable link domains. Keyword
 * regexes for the default brands are compiled once in the constructor, while additional brands are
 * recompiled only when a signature of their contents changes. Several later rules inspect hits
 * added earlier, so the order of the checks in Analyze matters.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using MimeKit;
using Evribex.Security.Inbound;

namespace Evribex.Security.Spam;

/// <summary>
/// Erkennt Phishing-Merkmale anhand typischer Indikatoren:
/// <list type="number">
///   <item>Markenimpersonation: Anzeigename, Betreff oder Mail-Text nennen eine
///   bekannte Marke, der From-Domain gehoert jedoch nicht dazu.</item>
///   <item>Links auf Kurzlink-/Cloud-Storage-/Wegwerf-Domains oder auf eine
///   fremde Marken-Domain.</item>
///   <item>Taeuschendes Reply-To, Hochrisiko-TLD des Absenders
///   und typische Phishing-Formulierungen.</item>
/// </list>
/// </summary>
public sealed partial class PhishingHeuristics
{
    /// <summary>
    /// Upper bound for the static keyword regex cache. When the cache holds this many entries, keys
    /// are removed until about 512 below the bound remain. For example, a count of 2048 gives
    /// removeCount = max(1, 2048 - 1536) = 512.
    /// </summary>
    private const int MaxCachedExtraBrandRegexes = 2048;
    /// <summary>
    /// The options object is kept rather than copied. AdditionalPhishingBrands and
    /// SuspiciousLinkHostSuffixes are read from it on every call, so later values of those
    /// properties take effect without rebuilding this instance.
    /// </summary>
    private readonly AntiSpamAndAvOptions _opts;

    // Die Standardmarken kommen aus der Konfiguration und bleiben in der Regel
    // unveraendert. Statt bei jeder Mail erneut Regexe pro Marken-Keyword zu bauen,
    // werden die kompilierten Patterns hier *einmal* vorgehalten.
    private readonly List<(PhishingBrand Brand, Regex[] Patterns)> _defaultBrands = new();

    /// <summary>
    /// Holds the compiled additional brands together with the signature they were built from. The
    /// pair is swapped as one record, so a reader never combines the signature of one build with
    /// the array of another. When two calls rebuild concurrently, the last write wins.
    /// </summary>
    private volatile CachedExtraBrands? _cachedExtraBrands;

    /// <summary>
    /// Pairs the change-detection signature with the compiled (brand, patterns) array built from
    /// exactly that state of AdditionalPhishingBrands.
    /// </summary>
    private sealed record CachedExtraBrands(string Signature, (PhishingBrand Brand, Regex[] Patterns)[] Compiled);

    /// <summary>
    /// Per-match timeout for the brand keyword regexes. MatchesAnyBrandPattern treats a timeout as
    /// "no match" for that single pattern and continues with the next one.
    /// </summary>
    private static readonly TimeSpan BrandRegexTimeout = TimeSpan.FromMilliseconds(250);

    // Begrenzter Cache der kompilierten Keyword-Regexe, geteilt ueber alle Marken.
    private static readonly ConcurrentDictionary<string, Regex> CompiledKeywordRegexCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a cached or freshly built regex that matches the trimmed keyword literally, because
    /// Regex.Escape is applied. The lookarounds require that no letter or digit sits directly
    /// before or after the keyword, so "ing" matches in "ING Bank" but not in "Meeting". The cache
    /// key ignores case, which matches the IgnoreCase option of the regex.
    /// </summary>
    private static Regex GetOrCompileKeywordRegex(string keyword)
    {
        // Trimming makes " Bank " and "Bank" share one cache entry and one pattern.
        var pattern = keyword.Trim();
        if (CompiledKeywordRegexCache.TryGetValue(pattern, out var cached))
        {
            return cached;
        }

        // The regex is only built after a cache miss. Even so, RegexOptions.Compiled makes each
        // miss relatively costly, which is why the results are shared across every brand and every
        // instance.
        var pathPattern = new Regex(
            @"(?<![\p{L}\p{N}])" + Regex.Escape(pattern) + @"(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
            BrandRegexTimeout);

        // Eviction happens before the new entry is added. Keys are removed in whatever order the
        // dictionary enumerates them, and removing during that enumeration is permitted for
        // ConcurrentDictionary. At least one key goes even when the count sits exactly at the
        // bound.
        if (CompiledKeywordRegexCache.Count >= MaxCachedExtraBrandRegexes)
        {
            // Always at least 1. When concurrent additions have pushed the count above the bound,
            // more keys are removed to get back to the target of the bound minus 512.
            var removeCount = Math.Max(1, CompiledKeywordRegexCache.Count - (MaxCachedExtraBrandRegexes - 512));
            foreach (var key in CompiledKeywordRegexCache.Keys)
            {
                if (removeCount <= 0)
                {
                    break;
                }
                if (CompiledKeywordRegexCache.TryRemove(key, out _))
                {
                    removeCount--;
                }
            }
        }

        // If another thread stored the same pattern in the meantime, its instance is returned and
        // the regex built above is discarded.
        return CompiledKeywordRegexCache.GetOrAdd(pattern, pathPattern);
    }

    /// <summary>
    /// Baut die kompilierten, wort-begrenzten Regexe fuer die Keywords einer Marke.
    /// </summary>
    private static Regex[] CompileBrandPatterns(PhishingBrand b)
    {
        // A null Keywords list is treated as empty, and blank keywords are skipped. A brand whose
        // keywords are all blank therefore yields an empty array, and both callers drop such
        // brands.
        return (b.Keywords ?? Array.Empty<string>())
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(GetOrCompileKeywordRegex)
            .ToArray();
    }

    /// <summary>
    /// Returns true at the first pattern that matches. An empty input is false without any regex
    /// call, and a timeout in one pattern only skips that pattern.
    /// </summary>
    private static bool MatchesAnyBrandPattern(Regex[] patterns, string input)
    {
        if (string.IsNullOrEmpty(input)) return false;
        foreach (var rx in patterns)
        {
            try
            {
                if (rx.IsMatch(input)) return true;
            }
            catch (RegexMatchTimeoutException)
            {
                // Einzelnes Keyword ueberschreitet das Budget -> Marke nicht matchen, Scan geht weiter.
            }
        }
        return false;
    }

    /// <summary>
    /// Iterates opts.PhishingBrands directly, so that property must not be null. Only brands with
    /// at least one keyword pattern enter _defaultBrands, which lets later code rely on Keywords
    /// being non-null for each active brand.
    /// </summary>
    public PhishingHeuristics(AntiSpamAndAvOptions opts)
    {
        _opts = opts;
        // Standardmarken einmalig vorkompilieren; zusaetzliche Marken werden ueber
        // eine Signatur-Pruefung in GetActiveBrands nachgezogen.
        foreach (var b in opts.PhishingBrands)
        {
            // Patterns come from the shared static cache, so two instances with the same default
            // keywords reuse the same Regex objects.
            var patterns = CompileBrandPatterns(b);
            if (patterns.Length > 0) _defaultBrands.Add((b, patterns));
        }
    }

    /// <summary>
    /// Lazy iterator: it yields the default brands first and then the additional ones. The
    /// signature is rebuilt on every full enumeration, so its cost grows with the number of
    /// additional brands. The cached snapshot is refreshed only when enumeration goes past the
    /// defaults, which Analyze ensures by calling ToList.
    /// </summary>
    private IEnumerable<(PhishingBrand Brand, Regex[] Patterns)> GetActiveBrands()
    {
        foreach (var active in _defaultBrands) yield return active;
        var extra = _opts.AdditionalPhishingBrands;
        // With no additional brands only the defaults are yielded, and the previous snapshot in
        // _cachedExtraBrands is left untouched.
        if (extra == null || extra.Length == 0) yield break;

        // Signatur ueber Marken-Namen + Keywords + Domains: per Admin-Konsole veraenderlich.
        var sb = new StringBuilder(extra.Length * 32);
        // Control characters separate names, keywords and domains, and another one closes each
        // brand. This keeps adjacent values from running together: keywords "ab","c" and "a","bc"
        // produce different signatures, so any change in content, order or count forces a rebuild.
        foreach (var examined in extra)
        {
            sb.Append(examined.Name).Append('\u001F');
            if (examined.Keywords != null) foreach (var need in examined.Keywords) sb.Append(need).Append('\u001E');
            if (examined.Domains != null) foreach (var d in examined.Domains) sb.Append(d).Append('\u001D');
            sb.Append('\u001C');
        }
        var signature = sb.ToString();

        // The volatile field is read once into a local, so the signature comparison and the
        // yielded array belong to the same snapshot even if another call replaces it meanwhile.
        var cached = _cachedExtraBrands;
        if (cached != null && string.Equals(cached.Signature, signature, StringComparison.Ordinal))
        {
            foreach (var active in cached.Compiled) yield return active;
        }
        else
        {
            // A rebuild compiles every additional brand again, but unchanged keywords are served
            // from the shared regex cache unless they have been evicted.
            var compiled = new List<(PhishingBrand Brand, Regex[] Patterns)>(extra.Length);
            foreach (var examined in extra)
            {
                var patterns = CompileBrandPatterns(examined);
                if (patterns.Length > 0) compiled.Add((examined, patterns));
            }
            var arr = compiled.ToArray();
            // The snapshot is stored before anything is yielded, so an enumeration that stops
            // early still leaves the fresh cache behind.
            _cachedExtraBrands = new CachedExtraBrands(signature, arr);
            foreach (var active in arr) yield return active;
        }
    }

    // Domains, die zwar auch von legitimen Diensten genutzt werden, aber ein
    // klassischer Indikator fuer Phishing-Hosting oder Link-Verschleierung sind.
    // Erweiterbar per AntiSpamAndAvOptions.SuspiciousLinkHostSuffixes.
    public static readonly string[] DefaultSuspiciousHostSuffixes = new[]
    {
        // Anonyme Hosting-Backends
        "workers.dev", "pages.dev", "web.app", "firebaseapp.com", "firebasestorage.googleapis.com",
        "storage.googleapis.com", "blob.core.windows.net", "s3.amazonaws.com",
        "digitaloceanspaces.com", "backblazeb2.com", "wasabisys.com",
        "netlify.app", "vercel.app", "glitch.me", "herokuapp.com", "ngrok.io", "ngrok-free.app",
        "r2.dev", "github.io", "gitlab.io", "blogspot.com", "weebly.com",
        "wixsite.com", "000webhostapp.com",
        // Kurzlink-Dienste (klassische Spam-Verschleierung)
        "bit.ly", "tinyurl.com", "is.gd", "v.gd", "cutt.ly", "cutt.us", "rebrand.ly",
        "shorturl.at", "qrco.de", "abre.ai", "t.ly", "rb.gy", "ow.ly", "tiny.cc",
        "buff.ly", "clck.ru", "s.id", "linktr.ee", "supr.link", "t2m.io", "short.io",
        "dub.sh", "lnkd.in", "snaparia.com"
    };

    /// <summary>
    /// Registrable keeps three labels only for these listed suffixes. Any other multi-level suffix
    /// reduces to its last two labels: "shop.example.co.uk" gives "example.co.uk", while
    /// "shop.example.com.ar" gives "com.ar".
    /// </summary>
    private static readonly HashSet<string> TwoLevelSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "co.uk", "org.uk", "ac.uk", "gov.uk", "com.au", "co.jp", "com.br", "com.nz",
        "co.nz", "co.za", "com.tr", "com.cn", "co.at", "or.at", "com.mx", "com.ng"
    };

    /// <summary>
    /// Consulted twice: for the sender host's last label (SENDER_SUSPICIOUS_TLD) and for every link
    /// host in IsSuspiciousHost. Lookups ignore case.
    /// </summary>
    public static readonly HashSet<string> SuspiciousTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "top", "xyz", "click", "icu", "cfd", "sbs", "buzz", "cyou", "rest", "monster",
        "quest", "coupons", "bond", "store", "shop", "online", "site", "live", "fun", "uno",
        "win", "bid", "loan", "vip", "mom", "beauty", "hair", "skin", "cam", "pw", "gq", "cf", "tk", "ml", "ga",
        "autos", "makeup", "boats", "yachts", "christmas", "surf", "lol", "lat", "baby",
        "pro", "digital", "world", "space", "life", "website", "today", "my", "ng", "su"
    };

    /// <summary>
    /// Haeufig missbrauchte TLDs, die aber auch legitim vorkommen. Sie werden nur bei
    /// unbekannten Absendern und mit geringerem Gewicht bewertet.
    /// </summary>
    public static readonly HashSet<string> MildRiskTlds = new(StringComparer.OrdinalIgnoreCase)
    {
        "info", "ru", "cn", "team", "blog"
    };

    /// <summary>
    /// Generische lokale Teile, die Snowshoe-Spam ebenso nutzt wie legitime
    /// Postfaecher. Sie gelten nie als maschinengenerierter Zufalls-Localpart.
    /// </summary>
    private static readonly HashSet<string> CommonLegitLocalparts = new(StringComparer.OrdinalIgnoreCase)
    {
        "info", "contact", "kontakt", "support", "service", "noreply", "no-reply", "donotreply",
        "newsletter", "news", "mail", "post", "office", "admin", "postmaster", "webmaster",
        "sales", "vertrieb", "buchhaltung", "billing", "invoice", "rechnung", "rechnungen",
        "security", "privacy", "datenschutz", "presse", "press", "hello", "hallo", "team", "help"
    };

    /// <summary>
    /// Matched ordinally against lowercased text, so every entry must stay lowercase. Umlaut and
    /// transliterated spellings are listed separately because the matching is literal. The list
    /// only produces PHISHING_LANGUAGE once another deception rule has already fired.
    /// </summary>
    private static readonly string[] PhishingPhrases =
    {
        "konto gesperrt", "konto wurde gesperrt", "konto eingeschr", "wichtige information",
        "verifizieren sie", "bestaetigen sie ihr", "bestätigen sie ihr", "zahlung fehlgeschlagen",
        "sicherheitswarnung", "ihr konto", "dringend", "letzte mahnung", "aktualisieren sie ihre daten",
        "identitaet bestaetigen", "identität bestätigen", "zustellung fehlgeschlagen", "paket konnte nicht",
        "unbekanntes gerät", "unbekanntes geraet", "kontodaten vor dem", "kontodaten bis zum",
        "securego-zugang", "account suspended", "verify your account", "unusual activity",
        "payment failed", "confirm your identity", "password expires",
        "strengthen your account protection", "passkey authentication", "passkey setup",
        "cloud space running low"
    };

    /// <summary>
    /// Typische Formulierungen betrügerischer Gewinnspiel-/Koedermails. Bei bekannten
    /// Korrespondenten zaehlen sie nur zusammen mit Links oder weiteren Treffern.
    /// </summary>
    private static readonly string[] ScamLurePhrases =
    {
        "herzlichen glückwunsch", "herzlichen glueckwunsch", "sie wurden ausgewählt", "sie wurden ausgewaehlt",
        "exklusive belohnung", "exklusives geschenk", "jetzt sichern", "gratis sichern", "kostenlos sichern",
        "überraschungspaket", "ueberraschungspaket", "treueprogramm", "treue-belohnung",
        "umfrage teilnehmen", "kurze umfrage", "starten sie ihre umfrage", "umfrage entdecken",
        "gutschein im wert", "gewinn bestätigen", "gewinn bestaetigen", "auszahlung bereit",
        "unbezahlte maut", "offene gebühr", "offene gebuehr", "letzte erinnerung vor sperrung",
        "ihr persönlicher code", "ihr persoenlicher code", "dankeschön-überraschung", "gratis-geschenkbox",
        // weitere Marketing-/Scam-Schablonen ergaenzt:
        "fettverbrennungs-modus", "kapsel schmilzt fett", "fettzellen einfach aufgelöst",
        "abnehm-pille ohne spritze", "hungerhormon ghrelin", "lotteriegewinner", "gewinnbenachrichtigung",
        "spende interessiert", "donation proposal", "liberian gold", "you have been selected",
        "claim your reward", "exclusive reward", "complete this short survey"
    };

    /// <summary>
    /// Wertet die Nachricht aus und liefert die Treffer fuer die Spam-Bewertung sowie
    /// die From-Domain und die Domains der enthaltenen Links.
    /// </summary>
    public Evribex.Security.Spam.PhishingAnalysis Analyze(
        InboundInspectionContext ctx,
        bool enableDeobfuscation = true,
        bool enableReplyGuard = true,
        bool isKnownCorrespondent = false)
    {
        // Each rule appends to this list in a fixed order. SNOWSHOE_RANDOM_LOCALPART,
        // PHISHING_LANGUAGE and SCAM_LURE_LANGUAGE look at hits added before them, so moving a
        // block changes the results.
        var hits = new List<SpamRuleHit>();
        var message = ctx.Message;
        // Only the first From mailbox is examined. Its address is trimmed and lowercased, and a
        // missing mailbox or address becomes an empty string.
        var fromMailbox = message.From.Mailboxes.FirstOrDefault();
        var fromAddress = fromMailbox?.Address?.Trim().ToLowerInvariant() ?? string.Empty;
        var fromLocal = fromAddress.Contains('@') ? fromAddress[..fromAddress.LastIndexOf('@')] : string.Empty;
        var fromHost = fromAddress.Contains('@') ? fromAddress[(fromAddress.LastIndexOf('@') + 1)..] : string.Empty;
        // The empty-string case is significant: REPLY_TO_DOMAIN_MISMATCH, HELO_FROM_MISMATCH and
        // the signature check do nothing when fromDomain is empty, while IMAGE_ONLY_CLICKTRAP then
        // treats every link as external.
        var fromDomain = fromHost.Length > 0 ? Registrable(fromHost) : string.Empty;
        var displayName = fromMailbox?.Name ?? string.Empty;
        var subject = message.Subject ?? string.Empty;

        var body = OnlineFtrlSpamClassifier.ExtractPlainText(message);
        (displayName, var nameZeroWidthRemoved, _) =
            CampaignFingerprintEngine.StripAndCountZeroWidth(displayName);
        (subject, var subjectZeroWidthRemoved, _) =
            CampaignFingerprintEngine.StripAndCountZeroWidth(subject);
        // Unsichtbare Zeichen koennen auch mitten im Mail-Text stecken und Keywords fuer den Scan zerteilen.
        var bodySample = body.Length > 14000 ? body[..14000] : body;
        (bodySample, var bodyZeroWidthRemoved, _) = CampaignFingerprintEngine.StripAndCountZeroWidth(bodySample);
        // Nearly every score below is capped by this bound, which is the junk threshold minus 0.2
        // but at least 0.5. With a threshold of 5.0 the cap is 4.8; with 0.6 it is 0.5. As long as
        // the threshold is at least 0.7, a single rule therefore stays below it on its own.
        var normalBound = Math.Max(0.5, _opts.JunkScoreThreshold - 0.2);

        // 1) Zero-Width-Tarnung in Anzeigename, Betreff und Text.
        if (enableDeobfuscation)
        {
            // Removals from the name and subject always count, but the body adds to the sum only
            // from three removed characters upward. With name 0, subject 0 and body 2 the sum is 0
            // and there is no hit; with body 3 the sum is 3.
            var sum = nameZeroWidthRemoved + subjectZeroWidthRemoved + (bodyZeroWidthRemoved >= 3 ? bodyZeroWidthRemoved : 0);
            if (sum > 0)
            {
                hits.Add(new SpamRuleHit(
                    "ZERO_WIDTH_OBFUSCATION",
                    Math.Min(3.8, normalBound),
                    $"Unsichtbare Zero-Width-Tarnzeichen mitten in Woertern ({sum}x)"));
            }

            // 2) Homoglyphen-Tarnung: Wort aus lateinischen und kyrillischen/griechischen
            //    Zeichen zusammengezogen (z.B. kyrillisches "а" statt lateinischem "a").
            var spoofed = CampaignFingerprintEngine.DetectMixedScriptWords(displayName + " " + subject);
            // Only the cleaned display name and subject are checked, never the body. Only the
            // first mixed-script word is quoted in the hit text, and a single hit is added no
            // matter how many words are found.
            if (spoofed.Count > 0)
            {
                hits.Add(new SpamRuleHit(
                    "MIXED_SCRIPT_SPOOF",
                    Math.Min(3.8, normalBound),
                    $"Homoglyphen-Tarnung mit gemischten Alphabeten ('{spoofed[0]}')"));
            }
        }

        // Link hosts are deduplicated without regard to case, and empty hosts are dropped. The
        // full link list is still kept for the per-link checks on query and text mismatch.
        var links = CollectLinks(message);
        var linkHosts = links.Select(l => l.Host).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // ---- Markenimpersonation (Standard- und zusaetzliche Marken): Keyword-Treffer
        // in Anzeigename oder Betreff, waehrend die Absender-Domain nicht zur Marke gehoert.
        var brands = GetActiveBrands().ToList();
        // Set by whichever brand rule fires first. It suppresses the body-lure pass and later
        // drives URL_BRAND_MISMATCH.
        PhishingBrand? impersonated = null;

        // Keeps only the letters, so a display name like "Example-Bank Support" becomes
        // "examplebanksupport". That catches keywords split by spaces, hyphens, dots or digits,
        // which the word-bounded regex alone would miss.
        var compactName = new string(displayName.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        // Brands are tried in order, defaults first. The first brand that matches in the display
        // name or the subject ends the loop, so at most one of BRAND_IMPERSONATION and
        // BRAND_IN_SUBJECT_FOREIGN_SENDER is added.
        foreach (var (brand, patterns) in brands)
        {
            // A sender host equal to or below one of the brand's domains exempts that brand. With
            // an empty fromHost, every brand is checked.
            if (fromHost.Length > 0 && BelongsTo(fromHost, brand.Domains))
            {
                continue;
            }

            // Keywords is non-null here because only brands with compiled patterns are active. The
            // compact test applies only to keywords of at least six characters; it removes their
            // spaces, lowercases them and looks for them inside compactName. For example, "example
            // bank" becomes "examplebank".
            if (MatchesAnyBrandPattern(patterns, displayName) ||
                brand.Keywords.Any(k => k != null && k.Length >= 6 && compactName.Contains(k.Replace(" ", string.Empty).ToLowerInvariant(), StringComparison.Ordinal)))
            {
                impersonated = brand;
                // The configured score is clamped into [0.5, min(8.0, normalBound)]. A configured
                // value of 6.0 with a junk threshold of 5.0 therefore yields 4.8.
                var score = Math.Clamp(_opts.PhishingBrandScore, 0.5, Math.Min(8.0, normalBound));
                hits.Add(new SpamRuleHit("BRAND_IMPERSONATION", score, $"Anzeigename nennt Marke '{brand.Name}', Absender-Domain '{fromHost}' gehoert nicht dazu"));
                break;
            }

            // The subject is only tested for a brand whose display-name test failed, and it scores
            // lower than a display-name match.
            if (MatchesAnyBrandPattern(patterns, subject))
            {
                impersonated = brand;
                hits.Add(new SpamRuleHit("BRAND_IN_SUBJECT_FOREIGN_SENDER", Math.Min(2.4, normalBound), $"Betreff nennt Marke '{brand.Name}', Absender-Domain '{fromHost}' gehoert nicht dazu"));
                break;
            }
        }

        // Marke im Mail-Text zusammen mit Koedertext, waehrend weder Absender
        // noch Links zur Marke gehoeren.
        if (impersonated == null && linkHosts.Count > 0 && bodySample.Length > 0)
        {
            // The body pass runs only when neither the name nor the subject matched and the
            // message has links. A brand is skipped when the sender or any link host belongs to
            // it.
            foreach (var (brand, patterns) in brands)
            {
                if (fromHost.Length > 0 && BelongsTo(fromHost, brand.Domains))
                {
                    continue;
                }

                if (linkHosts.Any(h => BelongsTo(h, brand.Domains)))
                {
                    continue;
                }

                // The brand keyword alone is not enough: a scam lure phrase must also appear
                // anywhere in the body sample, compared here without regard to case.
                if (MatchesAnyBrandPattern(patterns, bodySample))
                {
                    if (ScamLurePhrases.Any(lp => bodySample.Contains(lp, StringComparison.OrdinalIgnoreCase))) {
                        impersonated = brand;
                        hits.Add(new SpamRuleHit(
                            "BRAND_IN_BODY_LURE",
                            Math.Min(2.5, normalBound),
                            $"Nachricht wirbt mit Marke '{brand.Name}', weder Absender noch Links gehoeren dazu"));
                        break;
                    }
                }
            }
        }

        // ---- Domain-Signale des Absenders ----
        if (fromHost.Contains('.'))
        {
            // The TLD is taken after the host's last dot. A high-risk TLD takes precedence, and a
            // mild-risk TLD counts only for senders who are not known correspondents.
            var tld = fromHost[(fromHost.LastIndexOf('.') + 1)..];
            if (SuspiciousTlds.Contains(tld))
            {
                hits.Add(new SpamRuleHit("SENDER_SUSPICIOUS_TLD", Math.Min(2.4, normalBound), $"Absender nutzt Hochrisiko-TLD (.{tld})"));
            }
            else if (MildRiskTlds.Contains(tld) && !isKnownCorrespondent)
            {
                hits.Add(new SpamRuleHit("SENDER_ELEVATED_RISK_TLD", Math.Min(1.4, normalBound), $"Absender nutzt haeufig missbrauchte TLD (.{tld})"));
            }

            // Subdomain, die den Localpart wiederholt oder zufaellig aussieht
            // (typisch fuer generierte Snowshoe-Spam-Infrastruktur).
            if (fromLocal.Length >= 3 && !fromHost.Equals(fromDomain, StringComparison.OrdinalIgnoreCase))
            {
                var sub = fromHost[..^(fromDomain.Length + 1)];
                var firstLabel = sub.Split('.')[0];
                var fromLabel = fromLocal.Split('.')[0];
                // The first subdomain label is flagged when it equals the whole localpart or the
                // localpart's first dotted segment, or when it looks random. Random means at least
                // 5 characters, at least 2 digits, and at least 4 letters with no vowel. "x7k9brt"
                // qualifies: 7 characters, 2 digits, and the letters x,k,b,r,t contain no vowel.
                var specific =
                    firstLabel.Equals(fromLocal, StringComparison.OrdinalIgnoreCase) ||
                    firstLabel.Equals(fromLabel, StringComparison.OrdinalIgnoreCase) ||
                    (firstLabel.Length >= 5 && DigitCount(firstLabel) >= 2 && RandomLookingSubdomain(firstLabel));
                if (specific)
                {
                    hits.Add(new SpamRuleHit("SNOWSHOE_SUBDOMAIN_LOCALPART", Math.Min(2.4, normalBound), $"Wegwerf-/Snowshoe-Subdomain im Absender ({fromAddress})"));
                }
            }

            // Maschinengenerierter Zufalls-Localpart, nur bei unbekannten Absendern
            // und wenn die Subdomain-Regel nicht schon gegriffen hat.
            if (!hits.Any(h => string.Equals(h.RuleId, "SNOWSHOE_SUBDOMAIN_LOCALPART", StringComparison.Ordinal)) && !isKnownCorrespondent)
            {
                // The address is re-read without lowercasing because case changes inside the
                // localpart are one of the signals of LooksLikeGeneratedSnowshoeLocalpart, and the
                // lowercased fromLocal would hide them.
                var fromLocalForRand = fromMailbox?.Address?.Trim() ?? string.Empty;
                var mailboxLocal = fromLocalForRand.Contains('@') ? fromLocalForRand[..fromLocalForRand.LastIndexOf('@')] : string.Empty;
                if (LooksLikeGeneratedSnowshoeLocalpart(mailboxLocal))
                {
                    hits.Add(new SpamRuleHit(
                        "SNOWSHOE_RANDOM_LOCALPART",
                        Math.Min(2.2, normalBound),
                        $"Maschinengenerierter Zufalls-Localpart im Absender ({mailboxLocal}@)"));
                }
            }
        }

        // ---- Reply-To weicht von der Absender-Domain ab ----
        var replyTo = message.ReplyTo.Mailboxes.FirstOrDefault();
        // Also read by the Google Groups rule below, so this flag has to be set before that block
        // runs.
        var replyMismatch = false;
        if (replyTo != null && !string.IsNullOrWhiteSpace(replyTo.Address) && replyTo.Address.Contains('@') && fromDomain.Length > 0)
        {
            // The comparison uses registrable domains, so a reply to "help.example.com" from
            // "news.example.com" compares "example.com" with "example.com" and adds no hit. Only
            // the first Reply-To mailbox is considered.
            var replyHost = replyTo.Address[(replyTo.Address.LastIndexOf('@') + 1)..].Trim().ToLowerInvariant();
            var replyDomain = Registrable(replyHost);
            if (replyDomain.Length > 0 && !string.Equals(replyDomain, fromDomain, StringComparison.OrdinalIgnoreCase))
            {
                replyMismatch = true;
                // The score is 2.4 when ReportedSpamReputationService classes the reply domain as
                // a public mailbox provider and 1.8 otherwise, both capped by normalBound.
                var replyScore = Math.Min(ReportedSpamReputationService.IsPublicMailboxDomain(replyDomain) ? 2.4 : 1.8, normalBound);
                hits.Add(new SpamRuleHit("REPLY_TO_DOMAIN_MISMATCH", replyScore, $"Reply-To ({replyDomain}) weicht von Absender-Domain ({fromDomain}) ab"));
            }
        }

        // ---- Fake Re:/Fwd: ohne Thread-Beleg und Google-Groups-Missbrauch ----
        if (enableReplyGuard && !isKnownCorrespondent)
        {
            // The prefix regex accepts Re, AW, WG, Fwd or FW followed by a colon at the start of
            // the subject, ignoring case and leading whitespace.
            var hasFakeReplyPrefix = FakeReplyPrefixRegex().IsMatch(subject);
            // A reply only counts as genuine when it has an In-Reply-To value or at least one
            // References entry.
            var hasNoThreadEvidence = string.IsNullOrWhiteSpace(message.InReplyTo) && message.References.Count == 0;
            if (hasFakeReplyPrefix && hasNoThreadEvidence)
            {
                hits.Add(new SpamRuleHit(
                    "FAKE_REPLY_THREAD",
                    Math.Min(2.8, normalBound),
                    "Betreff taeuscht Antwort/Weiterleitung (Re:/WG:) ohne echte Message-ID-Referenz vor"));
            }

            // The values of every List-Unsubscribe header are joined so that a single substring
            // test covers them all.
            var listUnsubscribe = string.Join(" ", message.Headers
                .Where(h => h.Id == HeaderId.ListUnsubscribe)
                .Select(h => h.Value));
            // This requires the Reply-To mismatch found above. A Google Groups unsubscribe link on
            // its own adds nothing.
            if (replyMismatch && listUnsubscribe.Contains("googlegroups.com", StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(new SpamRuleHit(
                    "GOOGLE_GROUPS_SPAM_RELAY",
                    Math.Min(2.8, normalBound),
                    "Missbrauch einer Google-Groups-Verteilerliste mit fremder Reply-To-Domain"));
            }

            // Matches subjects starting with "vertraulich:" or "streng vertraulich:", ignoring
            // case and leading whitespace.
            if (DeceptiveConfidentialPrefixRegex().IsMatch(subject))
            {
                hits.Add(new SpamRuleHit(
                    "COLD_DECEPTIVE_CONFIDENTIAL",
                    Math.Min(2.0, normalBound),
                    "Unbekannter Erstkontakt nutzt taeuschendes Vertraulichkeits-Praefix im Betreff"));
            }
        }

        // ---- Kurzlink-, Cloud-Storage- oder Wegwerf-Link ----
        var suspiciousHost = linkHosts.FirstOrDefault(IsSuspiciousHost);
        // Only the first suspicious host is named, and the rule adds one hit however many
        // suspicious links there are.
        if (suspiciousHost != null)
        {
            hits.Add(new SpamRuleHit(
                "URL_SUSPICIOUS_HOST",
                Math.Min(2.6, normalBound),
                $"Link auf Kurzlink-, Cloud-Storage- oder Wegwerf-Domain ({suspiciousHost})"));
        }

        // ---- Marke genannt, Link fuehrt auf eine fremde Domain ----
        if (impersonated != null)
        {
            var foreignHost = linkHosts.FirstOrDefault(h => !BelongsTo(h, impersonated.Domains) && (fromHost.Length == 0 || !BelongsTo(h, [fromHost])));
            if (foreignHost != null)
            {
                hits.Add(new SpamRuleHit("URL_BRAND_MISMATCH", Math.Min(2.0, normalBound), $"Marke '{impersonated.Name}' genannt, Link fuehrt aber auf {foreignHost}"));
            }
        }

        // ---- Empfaengeradresse als Parameter in einem Link auf fremder Domain ----
        var recipients = ctx.EnvelopeRecipients
            .Concat(message.To.Mailboxes.Select(m => m.Address))
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.Trim().ToLowerInvariant())
            .Distinct()
            .ToList();
        // Recipients come from the envelope and the To header, trimmed and lowercased. A link
        // triggers the rule when its decoded query contains one of them and its host is not equal
        // to or below the sender host.
        if (links.Any(l => l.HasRecipientParam(recipients) && (fromHost.Length == 0 || !BelongsTo(l.Host, [fromHost]))))
        {
            hits.Add(new SpamRuleHit("URL_RECIPIENT_PARAM", Math.Min(1.2, normalBound), "Link enthaelt die Empfaenger-Adresse als Parameter auf fremder Domain"));
        }

        // ---- Angezeigte URL weicht vom Link-Ziel ab ----
        if (links.Any(l => l.TextMismatch))
        {
            // TextMismatch is set by CollectLinks when the host shown in an anchor's visible text
            // differs by registrable domain from the href target.
            hits.Add(new SpamRuleHit("URL_TEXT_MISMATCH", Math.Min(3.0, normalBound), "Sichtbarer Link-Text weicht vom tatsaechlichen Link-Ziel ab"));
        }

        // ---- Link auf eine nackte IP-Adresse ----
        if (linkHosts.Any(h => IPAddress.TryParse(h, out _)))
        {
            hits.Add(new SpamRuleHit("URL_IP_LITERAL", Math.Min(2.4, normalBound), "Link verwendet eine nackte IP-Adresse"));
        }

        // ---- Bildbasierte Clicktrap ----
        var html = message.HtmlBody ?? string.Empty;
        // Requires both an HTML body and at least one link host.
        if (html.Length > 0 && linkHosts.Count > 0)
        {
            int imgCount;
            // Counts img tags with an absolute http(s) src in at most the first 200000 HTML
            // characters. A regex timeout counts as zero images, so the rule does not fire in that
            // case.
            try { imgCount = ImgTagRegex().Matches(html.Length > 200000 ? html[..200000] : html).Count; }
            catch (RegexMatchTimeoutException) { imgCount = 0; }
            // Letters are counted in the plain-text sample, not in the HTML, so markup never adds
            // to the count.
            var letters = bodySample.Count(char.IsLetter);
            // Without a sender domain every link counts as external. Otherwise one link whose
            // registrable domain differs from the sender's is enough. The rule then needs at least
            // one image and fewer than 80 letters.
            var externalLink = fromDomain.Length == 0 ||
                linkHosts.Any(h => !string.Equals(Registrable(h), fromDomain, StringComparison.OrdinalIgnoreCase));
            if (imgCount >= 1 && letters < 80 && externalLink)
            {
                hits.Add(new SpamRuleHit("IMAGE_ONLY_CLICKTRAP", Math.Min(2.2, normalBound), "Bildbasierte Clicktrap-Mail mit minimalem Text und externem Link"));
            }
        }

        // ---- HELO-Host passt weder zum From- noch zum Envelope-From-Hostname -> formaler Spoofing-Hinweis ----
        var helo = (ctx.HeloHost ?? string.Empty).Trim().Trim('[', ']').ToLowerInvariant();
        // A sender service verified from the authentication results turns the HELO rule off
        // entirely. The same value is passed on to the signature check.
        var verifiedService = Evribex.Security.EmailAuth.SenderServiceDetector.DetectVerified(ctx.EmailAuth);
        if (verifiedService == null &&
            helo.Contains('.') && !IPAddress.TryParse(helo, out _) &&
            fromDomain.Length > 0 && !string.Equals(Registrable(helo), fromDomain, StringComparison.OrdinalIgnoreCase))
        {
            var envDom = (ctx.EnvelopeFrom ?? string.Empty).Trim('<', '>', ' ');
            envDom = envDom.Contains('@') ? Registrable(envDom[(envDom.LastIndexOf('@') + 1)..]) : string.Empty;
            // The hit needs the HELO domain to differ from the envelope sender's domain as well.
            // An envelope sender without '@' gives an empty domain, which never equals a dotted
            // HELO domain, so the hit is added.
            if (!string.Equals(envDom, Registrable(helo), StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(new SpamRuleHit("HELO_FROM_MISMATCH", Math.Min(0.8, normalBound), $"HELO-Domain '{helo}' passt weder zu From noch zu Envelope-From"));
            }
        }

        // Gefaelschte Transport-Header grosser Mail-Anbieter.
        EvaluateForgedCloudHeaders(ctx, message, helo, normalBound, hits);

        // Signatur nennt eine fremde Unternehmens-Identitaet (E-Mail-Adresse und Website
        // einer anderen Domain), waehrend die Mail von einer anderen Domain kommt.
        if (!isKnownCorrespondent)
        {
            // Skipped for known correspondents. It runs after EvaluateForgedCloudHeaders, and both
            // helpers append to the same hits list.
            EvaluateSignatureDomainImpersonation(
                ctx, message, subject, bodySample, fromDomain, recipients, verifiedService, normalBound, hits);
        }

        // ---- Typische Phishing-/Mahnungsformulierungen (nur, wenn schon eine Taeuschung vorliegt) ----
        var fullSearchText = (subject + "\n" + bodySample).ToLowerInvariant();
        // Caps the combined lowercased subject and body text at 20000 characters for the phrase
        // scans below.
        if (fullSearchText.Length > 20000) fullSearchText = fullSearchText[..20000];

        // These rule ids must stay identical to the strings used by the rules above and by the two
        // helpers. If one is renamed without updating this list, PHISHING_LANGUAGE silently stops
        // counting that rule.
        if (hits.Any(h => h.RuleId is "BRAND_IMPERSONATION" or "URL_SUSPICIOUS_HOST" or "BRAND_IN_SUBJECT_FOREIGN_SENDER" or "BRAND_IN_BODY_LURE" or "URL_TEXT_MISMATCH" or "SENDER_SUSPICIOUS_TLD" or "REPLY_TO_DOMAIN_MISMATCH" or "ZERO_WIDTH_OBFUSCATION" or "FORGED_CLOUD_HEADERS" or "SIGNATURE_DOMAIN_IMPERSONATION"))
        {
            // The first phrase in list order that occurs wins, compared ordinally against the
            // lowercased text.
            var phrase = PhishingPhrases.FirstOrDefault(p => fullSearchText.Contains(p, StringComparison.Ordinal));
            if (phrase != null)
            {
                hits.Add(new SpamRuleHit("PHISHING_LANGUAGE", Math.Min(1.6, normalBound), $"Typische Phishing-Formulierung ('{phrase}') zusammen mit anderen Signalen"));
            }
        }

        // Typische Kampagnen-Koedertexte: zaehlen, sobald Links oder weitere Treffer
        // vorliegen oder der Absender unbekannt ist.
        var lurePhrase = ScamLurePhrases.FirstOrDefault(p => fullSearchText.Contains(p, StringComparison.Ordinal));
        // For unknown senders a lure phrase is enough. For known correspondents it also needs a
        // link host or an earlier hit, and PHISHING_LANGUAGE from just above counts as such a hit.
        if (lurePhrase != null && (linkHosts.Count > 0 || hits.Count > 0 || !isKnownCorrespondent))
        {
            hits.Add(new SpamRuleHit(
                "SCAM_LURE_LANGUAGE",
                Math.Min(2.4, normalBound),
                $"Typischer Gewinnspiel-/Scam-Koedertext ('{lurePhrase}')"));
        }

        // IP literal hosts are excluded. The remaining hosts are reduced to registrable domains
        // and deduplicated without regard to case.
        var linkDomains = linkHosts
            .Where(h => !IPAddress.TryParse(h, out _))
            .Select(Registrable)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The returned fromDomain is empty when the From address has no '@'.
        return new Evribex.Security.Spam.PhishingAnalysis(hits, fromDomain, linkDomains);
    }

    /// <summary>
    /// Erkennt typisch maschinengenerierte Localparts von Snowshoe-Spam: Punkt-/Ziffern-
    /// Muster, haeufige Wechsel zwischen Gross- und Kleinschreibung, kurze Buchstabenfolgen
    /// ohne Vokale bzw. mit langen Konsonantenketten sowie einzelne Ziffern mitten im Wort.
    /// Generische Postfachnamen und Bounce-/SRS-Adressen gelten nie als generiert.
    /// </summary>
    public static bool LooksLikeGeneratedSnowshoeLocalpart(string? rawLocal)
    {
        // Null or blank input is never treated as generated.
        if (string.IsNullOrWhiteSpace(rawLocal))
        {
            return false;
        }

        // Localparts shorter than six characters are too short for any of the patterns below.
        if (rawLocal.Length < 6)
        {
            return false;
        }

        // Generische Postfachnamen sowie Bounce- und SRS-Adressen ausnehmen.
        if (CommonLegitLocalparts.Contains(rawLocal))
        {
            return false;
        }
        // Localparts of bounce handlers and SRS rewrites often look random by design, so these
        // prefixes are excluded before any pattern test.
        if (rawLocal.StartsWith("bounces+", StringComparison.OrdinalIgnoreCase) ||
            rawLocal.StartsWith("bounce-", StringComparison.OrdinalIgnoreCase) ||
            rawLocal.StartsWith("srs0=", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Punkt-/Ziffern-Muster wie "abcde.123.45.xy".
        if (SnowshoeDotNumericRegex().IsMatch(rawLocal))
        {
            // The regex needs exactly four dot-separated parts: 5 to 10 letters, 3 to 7 digits, 2
            // to 5 digits and 2 to 5 letters. "mailer.4821.07.ab" matches; "mailer.48.07.ab" does
            // not, because its second part has only two digits.
            return true;
        }

        var len = rawLocal.Length;
        // Every remaining check applies only to 6 to 14 ASCII letters and digits, so localparts
        // containing dots, hyphens or underscores end up false past this point.
        if (len >= 6 && len <= 14 && rawLocal.All(char.IsAsciiLetterOrDigit))
        {
            var caseChanges = 0;
            for (var i = 1; i < rawLocal.Length; i++)
            {
                // Only pairs of adjacent letters are compared, so digits break the count. "aBcDeF"
                // has 5 case changes, while "Abcdef" has 1.
                if (char.IsAsciiLetter(rawLocal[i - 1]) && char.IsAsciiLetter(rawLocal[i]) &&
                    char.IsUpper(rawLocal[i - 1]) != char.IsUpper(rawLocal[i]))
                {
                    caseChanges++;
                }
            }
            // Mehrfacher Wechsel zwischen Gross- und Kleinschreibung ist typisch fuer generierte Namen.
            if (caseChanges >= 3)
            {
                return true;
            }

            // The case signal has been used, so the remaining tests work on the lowercase form.
            var lower = rawLocal.ToLowerInvariant();
            // Kurze reine Buchstabenfolgen mit auffaellig wenigen Vokalen oder langen Konsonantenketten.
            if (lower.Length >= 7 && lower.Length <= 9)
            {
                // Digits rule a localpart out of the vowel tests; those localparts can only reach
                // the digit-inside-word test below.
                if (lower.All(char.IsAsciiLetterLower))
                {
                    // 'y' is not a vowel here; it counts as an unusual letter along with j, q, v,
                    // w, x and z.
                    var vowelCount = lower.Count(c => c is 'a' or 'e' or 'i' or 'o' or 'u');
                    var unusualCount = lower.Count(c => c is 'j' or 'q' or 'v' or 'w' or 'x' or 'y' or 'z');
                    var maxConsonantRun = 0;
                    var run = 0;
                    foreach (var ch in lower)
                    {
                        if (ch is 'a' or 'e' or 'i' or 'o' or 'u')
                        {
                            run = 0;
                        }
                        else
                        {
                            maxConsonantRun = Math.Max(maxConsonantRun, ++run);
                        }
                    }
                    // "rainbows" has 3 vowels, 1 unusual letter and a longest consonant run of 2,
                    // so it is not flagged. "zxwqvbna" has 1 vowel and is flagged.
                    if (vowelCount <= 1 ||
                        (vowelCount <= 2 && unusualCount >= 2) ||
                        maxConsonantRun >= 5)
                    {
                        return true;
                    }
                }
            }
            // Matches 2 to 5 letters, a single digit, then 2 to 6 letters over the whole
            // localpart; "abc4defg" matches.
            if (DigitInsideWordRegex().IsMatch(lower))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Liefert die Registrable-Domain (zwei Labels, bei bekannten Zweistufen-TLDs drei).
    /// </summary>
    public static string Registrable(string host)
    {
        // Whitespace and leading or trailing dots are removed, and empty labels are dropped.
        // Inputs with at most two labels are returned as they are, so "localhost" stays
        // "localhost" and an empty host gives an empty string.
        var labels = host.Trim().Trim('.').ToLowerInvariant().Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length <= 2) return string.Join('.', labels);
        var twoLevel = labels[^2] + "." + labels[^1];
        return TwoLevelSuffixes.Contains(twoLevel)
            ? labels[^3] + "." + twoLevel
            : twoLevel;
    }

    /// <summary>
    /// True wenn der Host einer der gelieferten Domains angehoert (Exact-Match oder Subdomain).
    /// </summary>
    public static bool BelongsTo(string host, IEnumerable<string> domains)
    {
        // The host is normalized the same way as each domain. host must not be null, while null or
        // blank entries in domains are skipped.
        host = host.Trim().Trim('.').ToLowerInvariant();
        foreach (var d in domains)
        {
            var domain = (d ?? string.Empty).Trim().Trim('.').ToLowerInvariant();
            if (domain.Length == 0) continue;
            // The dot boundary means "badexample.com" does not belong to "example.com", but
            // "login.example.com" does.
            if (host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// True wenn ein Link-Host auf Kurzlink-/Cloud-Storage-/Wegwerf-Infrastruktur zeigt.
    /// </summary>
    public bool IsSuspiciousLinkHost(string host) => IsSuspiciousHost(host);

    /// <summary>
    /// Tests, in order: the configured suffix lists, a punycode label at the start or after a dot,
    /// a high-risk TLD, and finally at least five dots. "a.b.c.d.e.example.com" has six dots and is
    /// therefore suspicious.
    /// </summary>
    private bool IsSuspiciousHost(string host)
    {
        // Standard-Suffixe plus admin-konfigurierte Ergaenzungen.
        if (BelongsTo(host, GetSuspiciousHostSuffixes())) return true;
        // Punycode-Hosts und Hochrisiko-TLDs.
        if (host.StartsWith("xn--", StringComparison.Ordinal) || host.Contains(".xn--", StringComparison.Ordinal)) return true;
        // Ensures the host has a dot that is not its last character, so the extracted TLD is never
        // empty.
        var lastDot = host.LastIndexOf('.');
        if (lastDot >= 0 && lastDot < host.Length - 1)
        {
            var tld = host[(lastDot + 1)..];
            if (SuspiciousTlds.Contains(tld)) return true;
        }
        // Counts every dot in the host, so six or more labels make it suspicious on their own.
        return host.Count(c => c == '.') >= 5;
    }

    /// Liefert die Standardliste und zusaetzlich die nicht leeren admin-konfigurierten Suffixe.
    private IEnumerable<string> GetSuspiciousHostSuffixes()
    {
        // Lazy iterator that reads the options again on each enumeration, and IsSuspiciousHost
        // enumerates it for every host. Blank configured entries are skipped here; BelongsTo would
        // skip them as well.
        foreach (var d in DefaultSuspiciousHostSuffixes) yield return d;
        var extra = _opts.SuspiciousLinkHostSuffixes;
        if (extra != null && extra.Length > 0)
        {
            foreach (var d in extra)
            {
                if (string.IsNullOrWhiteSpace(d)) continue;
                yield return d;
            }
        }
    }

    /// <summary>
    /// Erkennt kopierte Transport-Header von Microsoft 365 bzw. Google, obwohl weder ein
    /// echter Hop dieser Anbieter in Received/HELO noch eine erfolgreiche Authentifizierung
    /// vorliegt, sowie eine veraltete kopierte Exchange-Ankunftszeit.
    /// </summary>
    private static void EvaluateForgedCloudHeaders(
        InboundInspectionContext ctx,
        MimeMessage msg,
        string helo,
        double maxSingle,
        List<SpamRuleHit> hits)
    {
        // Authenticated submissions are never judged by header forgery.
        if (ctx.IsAuthenticatedSubmission)
        {
            return;
        }

        // With authentication results present, a DKIM or DMARC "pass" counts as clean, compared as
        // an exact string. Without them, the mere presence of a DKIM-Signature header counts as
        // clean.
        var authIsClean = ctx.EmailAuth != null
            ? ctx.EmailAuth.DkimResult == "pass"
              || ctx.EmailAuth.DmarcResult == "pass"
            : msg.Headers.Contains(HeaderId.DkimSignature);

        // All Received values are lowercased into one blob, and the helo string is already
        // lowercase. That matters because ContainsAny compares ordinally.
        var receivedBlob = string.Join("\n", msg.Headers
            .Where(h => h.Id == HeaderId.Received)
            .Select(h => h.Value))
            .ToLowerInvariant();

        // Exchange-Header vorhanden, aber kein Microsoft-Hop und kein DKIM-/DMARC-Pass.
        if ((msg.Headers.Contains("X-MS-Exchange-CrossTenant-Id") ||
             msg.Headers.Contains("X-MS-Exchange-CrossTenant-Network-Message-Id") ||
             msg.Headers.Contains("X-Microsoft-Antispam-Mailbox-Delivery")) && !authIsClean)
        {
            // Any of the Microsoft host names appearing anywhere in Received or in HELO counts as
            // a real hop. Because of the else-if, the Google headers are only examined when none
            // of the three Microsoft headers is present.
            var realHop = ContainsAny(receivedBlob, ["outlook.com", "office365.com", "microsoft.com", "hotmail.com", "live.com", "azurecomm.net"])
                          || ContainsAny(helo, ["outlook.com", "office365.com", "microsoft.com", "hotmail.com", "live.com", "azurecomm.net"]);
            if (!realHop)
            {
                hits.Add(new SpamRuleHit(
                    "FORGED_CLOUD_HEADERS",
                    Math.Min(4.2, maxSingle),
                    "Gefaelschte Microsoft-365-Transport-Header (X-MS-Exchange-CrossTenant-*) ohne echten Microsoft-Hop oder DKIM"));
            }
        }
        // Google-Header vorhanden, aber kein Google-Hop und kein DKIM-/DMARC-Pass.
        else if (!authIsClean && (msg.Headers.Contains("X-Google-Smtp-Source") || msg.Headers.Contains("X-Gm-Message-State")))
        {
            // The same test is applied with Google host names; a single occurrence in any Received
            // line or in HELO suppresses the hit.
            var realHop = ContainsAny(receivedBlob, ["google.com", "gmail.com", "googlemail.com", "1e100.net", "googlegroups.com"])
                          || ContainsAny(helo, ["google.com", "gmail.com", "googlemail.com", "1e100.net", "googlegroups.com"]);
            if (!realHop)
            {
                hits.Add(new SpamRuleHit(
                    "FORGED_CLOUD_HEADERS",
                    Math.Min(4.2, maxSingle),
                    "Gefaelschte Google-Transport-Header (X-Google-Smtp-Source / X-Gm-Message-State) ohne echten Google-Hop oder DKIM"));
            }
        }

        // Eine Exchange-Ankunftszeit, die Tage vom Date-Header abweicht, spricht fuer einen kopierten Header-Block.
        var originalArrival = msg.Headers["X-MS-Exchange-CrossTenant-OriginalArrivalTime"];
        // The arrival-time check runs independently of the two branches above, so a message can
        // receive both FORGED_CLOUD_HEADERS and FORGED_STALE_EXCHANGE_ARRIVAL.
        if (!string.IsNullOrWhiteSpace(originalArrival)
            && msg.Headers.Contains(HeaderId.Date)
            && !authIsClean
            && TryParseExchangeArrivalTime(originalArrival, out var parsedArrival))
        {
            // The absolute difference between the Date header and the parsed arrival time, in
            // days. A Date on the 10th and an arrival on the 1st give 9 days, which reaches the
            // 7-day limit; the hit text shows the value rounded.
            var dateOffsetDays = Math.Abs((msg.Date.ToUniversalTime() - parsedArrival.ToUniversalTime()).TotalDays);
            if (dateOffsetDays >= 7.0)
            {
                hits.Add(new SpamRuleHit(
                    "FORGED_STALE_EXCHANGE_ARRIVAL",
                    Math.Min(2.6, maxSingle),
                    $"X-MS-Exchange-CrossTenant-OriginalArrivalTime weicht um {(int)Math.Round(dateOffsetDays)} Tage vom Date-Header ab (kopierter Header-Block)"));
            }
        }
    }

    private static bool TryParseExchangeArrivalTime(string raw, out DateTimeOffset parsed)
    {
        // Strips a trailing parenthesized comment such as "(UTC)" before parsing. A value without
        // an explicit offset is read as UTC.
        var trimmed = TrailingParenCommentRegex().Replace(raw.Trim(), string.Empty).Trim();
        if (DateTimeOffset.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeUniversal,
                out parsed))
        {
            return true;
        }

        // Second attempt: every dot followed by digits is removed, which drops fractional seconds
        // such as ".1234567" that the first parse may reject.
        return DateTimeOffset.TryParse(
            SubsecondFractionRegex().Replace(trimmed, string.Empty).Trim(),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AssumeUniversal,
            out parsed);
    }

    /// <summary>
    /// Compares ordinally and case-sensitively, so callers pass lowercased text. An empty haystack
    /// returns false.
    /// </summary>
    private static bool ContainsAny(string haystack, ReadOnlySpan<string> needles)
    {
        if (string.IsNullOrEmpty(haystack)) return false;
        foreach (var n in needles)
        {
            if (haystack.Contains(n, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Erkennt unaufgeforderte, nicht authentifizierte Erstkontakte, deren Signatur eine
    /// fremde Unternehmens-Identitaet nennt: E-Mail-Adresse und Website derselben Domain,
    /// die weder zum Absender noch zu Envelope, Reply-To oder Empfaengern gehoert.
    /// </summary>
    private static void EvaluateSignatureDomainImpersonation(
        InboundInspectionContext ctx,
        MimeMessage msg,
        string subject,
        string bodySample,
        string fromDomain,
        List<string> recipients,
        Evribex.Security.EmailAuth.SenderServiceMatch? verifiedService,
        double maxSingle,
        List<SpamRuleHit> hits)
    {
        if (ctx.IsAuthenticatedSubmission || fromDomain.Length == 0 || bodySample.Length < 25) return;
        if (!string.IsNullOrWhiteSpace(msg.InReplyTo) || msg.References.Count > 0 || FakeReplyPrefixRegex().IsMatch(subject)) return;
        if (msg.Headers.Contains(HeaderId.ListId) || msg.Headers.Contains(HeaderId.ListUnsubscribe) || verifiedService != null) return;
        // The mirror image of authIsClean: without results, a missing DKIM-Signature header counts
        // as unauthenticated.
        var unauthenticated = ctx.EmailAuth != null
            ? ctx.EmailAuth.DkimResult != "pass"
              && ctx.EmailAuth.DmarcResult != "pass"
            : !msg.Headers.Contains(HeaderId.DkimSignature);
        if (!unauthenticated) return;

        // Automatisierte Versandplattformen ausnehmen.
        var svc = Evribex.Security.EmailAuth.SenderServiceDetector.Detect(msg, ctx.HeloHost, null, ctx.EnvelopeFrom);
        // Messages from detected automated sending platforms are left out.
        if (svc != null && svc.IsAutomatedPlatform) return;

        // Only the sender's own text is scanned, so an address and website found in a quoted or
        // forwarded part do not count. Fewer than 20 remaining characters end the check.
        var body = ExtractUnquotedPrimaryBody(bodySample);
        if (body.Length < 20) return;

        // Domains in this set are never treated as a foreign identity: the From domain, the
        // reserved example and test names, and below that the envelope, Reply-To, recipient and Cc
        // domains.
        var allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            fromDomain,
            "example.com", "example.org", "example.net", "invalid", "localhost", "test"
        };
        var envFrom = (ctx.EnvelopeFrom ?? string.Empty).Trim('<', '>', ' ');
        // Each added domain is reduced with Registrable, so it can be compared directly with the
        // registrable domains found in the body.
        if (envFrom.Contains('@')) allow.Add(Registrable(envFrom[(envFrom.LastIndexOf('@') + 1)..]));
        foreach (var r in msg.ReplyTo.Mailboxes)
        {
            if (!string.IsNullOrWhiteSpace(r.Address) && r.Address.Contains('@')) allow.Add(Registrable(r.Address[(r.Address.LastIndexOf('@') + 1)..]));
        }
        foreach (var r in recipients.Concat(msg.Cc.Mailboxes.Select(m => m.Address ?? string.Empty)))
        {
            if (r.Contains('@')) allow.Add(Registrable(r[(r.LastIndexOf('@') + 1)..]));
        }

        // Collects registrable domains of e-mail addresses in the text that are not allowed, not
        // single-label and not public mailbox providers.
        var bodyDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (Match m in BodyEmailRegex().Matches(body))
            {
                var d = Registrable(m.Groups[1].Value);
                // Registrable can return a single label such as "localhost"; requiring a dot
                // discards those.
                if (!d.Contains('.') || allow.Contains(d)) continue;
                if (ReportedSpamReputationService.IsPublicMailboxDomain(d)) continue; // gmail/web.de &c. sind keine Unternehmens-Identitaet
                bodyDomains.Add(d);
            }
            if (bodyDomains.Count == 0) return;

            // Treffer nur, wenn dieselbe fremde Domain auch als Website genannt wird.
            foreach (Match m in BodyWebsiteRegex().Matches(body))
            {
                var site = Registrable(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                if (bodyDomains.Contains(site))
                {
                    hits.Add(new SpamRuleHit(
                        "SIGNATURE_DOMAIN_IMPERSONATION",
                        Math.Min(2.8, maxSingle),
                        $"Signatur nennt fremde Unternehmens-Identitaet ({site} · E-Mail + Website), Absender ist jedoch {fromDomain}"));
                    // Returns after the first match, so at most one SIGNATURE_DOMAIN_IMPERSONATION
                    // hit is added.
                    return;
                }
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // Bei Zeitueberschreitung greift die Regel nicht.
        }
    }

    /// <summary>
    /// Liefert den eigenen Teil des Mail-Texts ohne zitierte Zeilen und ohne den
    /// angehaengten Original-/Weiterleitungsblock (max. 8000 Zeichen).
    /// </summary>
    private static string ExtractUnquotedPrimaryBody(string body)
    {
        // Reads the sample line by line and keeps lines until a quote or forward separator
        // appears.
        var result = new StringBuilder(Math.Min(body.Length, 8000));
        using var reader = new StringReader(body);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var trimmed = line.TrimStart();
            // Lines starting with '>', after leading whitespace, are skipped but do not stop the
            // scan.
            if (trimmed.StartsWith('>')) continue;
            // "Von:" and "From:" end the scan only once more than 80 characters have been kept, so
            // such a line at the very top is kept as text.
            if (trimmed.StartsWith("-----Original Message", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("-----Urspr", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("-------- Weitergeleitete", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("-------- Forwarded", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("Begin forwarded message", StringComparison.OrdinalIgnoreCase) ||
                (trimmed.StartsWith("Von:", StringComparison.OrdinalIgnoreCase) && result.Length > 80) ||
                (trimmed.StartsWith("From:", StringComparison.OrdinalIgnoreCase) && result.Length > 80))
            {
                break;
            }
            result.AppendLine(line);
            // The length is checked after appending, so the result can exceed 8000 characters by
            // up to one line.
            if (result.Length >= 8000) break;
        }
        return result.ToString();
    }

    /// <summary>
    /// Counts only ASCII digits 0 to 9.
    /// </summary>
    private static int DigitCount(string s)
    {
        var digits = 0;
        foreach (var c in s)
        {
            if (char.IsAsciiDigit(c)) digits++;
        }
        return digits;
    }

    /// <summary>
    /// Non-letters are ignored, and 'y' is not a vowel here. "x7k9brt" has 5 letters and no vowel,
    /// so it returns true.
    /// </summary>
    private static bool RandomLookingSubdomain(string label)
    {
        // Mindestens vier Buchstaben und kein einziger Vokal.
        var vowels = 0;
        var letters = 0;
        foreach (var c in label)
        {
            if (!char.IsAsciiLetter(c)) continue;
            letters++;
            if ("aeiou".Contains(char.ToLowerInvariant(c))) vowels++;
        }
        // Labels with fewer than four letters never count as random-looking.
        return letters >= 4 && vowels == 0;
    }

    /// <summary>
    /// Gathers links from HTML anchors, bare URLs in the text body, bare URLs in the HTML and
    /// List-Unsubscribe headers. Only the anchor pass can set TextMismatch.
    /// </summary>
    private static List<LinkInfo> CollectLinks(MimeMessage msg)
    {
        var result = new List<LinkInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var html = msg.HtmlBody ?? string.Empty;
        // Caps the HTML scanned by the anchor and URL passes at 400000 characters.
        if (html.Length > 400000) html = html[..400000];
        try
        {
            // A timeout stops the anchor pass but keeps every link added before it. The other
            // passes below still run.
            foreach (Match m in AnchorRegex().Matches(html))
            {
                var href = WebUtility.HtmlDecode(m.Groups[1].Value);
                // The visible text has tags replaced by spaces, entities decoded and whitespace
                // trimmed.
                var text = WebUtility.HtmlDecode(TagRegex().Replace(m.Groups[2].Value, " ")).Trim();
                var mismatch = false;
                // Mismatch detection applies only to absolute http or https targets. Other hrefs
                // still reach AddLink, which rejects them.
                if (Uri.TryCreate(href, UriKind.Absolute, out var target) &&
                    (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    // A full URL in the visible text takes precedence. Otherwise text that looks
                    // like a bare host with one of the listed TLDs is used, cut at the first space
                    // or slash.
                    var urlInText = UrlRegex().Match(text);
                    string? shown = null;
                    if (urlInText.Success && Uri.TryCreate(urlInText.Value, UriKind.Absolute, out var shownUri))
                    {
                        shown = shownUri.Host;
                    }
                    else if (HostLikeRegex().IsMatch(text))
                    {
                        shown = text.Split(' ', '/')[0];
                    }
                    if (shown != null && !string.Equals(Registrable(shown), Registrable(target.Host), StringComparison.OrdinalIgnoreCase))
                    {
                        mismatch = true;
                    }
                }
                AddLink(href, mismatch);
            }
        }
        catch (RegexMatchTimeoutException) { /* pathologisches HTML: lieber nichts als haengen */ }

        // Caps the text body at 200000 characters. Trailing periods, commas and semicolons are
        // trimmed from each URL.
        var text0 = msg.TextBody ?? string.Empty;
        if (text0.Length > 200000) text0 = text0[..200000];
        foreach (Match m in UrlRegex().Matches(text0))
        {
            AddLink(m.Value.TrimEnd('.', ',', ';'), false);
        }

        // Scans the same HTML again for bare URLs, so href values are seen twice. The seen set
        // keeps those duplicates out.
        foreach (Match m in UrlRegex().Matches(html))
        {
            AddLink(WebUtility.HtmlDecode(m.Value), false);
        }

        // Unsubscribe URLs are collected too, so their hosts take part in every link-host rule.
        foreach (var header in msg.Headers.Where(h => h.Id == HeaderId.ListUnsubscribe))
        {
            foreach (Match m in UrlRegex().Matches(header.Value))
            {
                AddLink(m.Value, false);
            }
        }

        return result;

        // Only absolute http or https URLs are kept. Deduplication uses AbsoluteUri.
        void AddLink(string url, bool mismatch)
        {
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
            // A mismatched link is added even if its URL was seen before, so a repeated anchor
            // with misleading text is still recorded.
            if (!seen.Add(uri.AbsoluteUri) && !mismatch) return;
            // The host is lowercased. The query is kept raw, because HasRecipientParam decodes it.
            result.Add(new LinkInfo(uri.Host.ToLowerInvariant(), uri.Query, mismatch));
        }
    }

    /// <summary>
    /// Anchored pattern for dotted localparts of letters and digit groups, used only by
    /// LooksLikeGeneratedSnowshoeLocalpart.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z]{5,10}\\.\\d{3,7}\\.\\d{2,5}\\.[A-Za-z]{2,5}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex SnowshoeDotNumericRegex();

    /// <summary>
    /// Anchored, lowercase only: it is applied after lowercasing and matches a total length of 5 to
    /// 12 characters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z]{2,5}\\d[a-z]{2,6}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex DigitInsideWordRegex();

    /// <summary>
    /// Used both for FAKE_REPLY_THREAD and as an exit condition in the signature check.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*(?:re|aw|wg|fwd|fw)\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FakeReplyPrefixRegex();

    /// <summary>
    /// Only a prefix at the start of the subject matches, not the word appearing later in it.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*(?:streng\s+)?vertraulich\s*:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DeceptiveConfidentialPrefixRegex();

    /// <summary>
    /// Requires a quoted href. An unquoted href is not captured here but still reaches AddLink
    /// through the bare URL pass over the HTML.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"<a\b[^>]*?href\s*=\s*[""']([^""']+)[""'][^>]*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline, matchTimeoutMilliseconds: 500)]
    private static partial Regex AnchorRegex();

    /// <summary>
    /// Only img tags whose src is an absolute http(s) URL, quoted or not, are counted.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"<img\b[^>]*?\bsrc\s*=\s*[""']?https?://", RegexOptions.IgnoreCase, matchTimeoutMilliseconds: 500)]
    private static partial Regex ImgTagRegex();

    [System.Text.RegularExpressions.GeneratedRegex("<[^>]+>", RegexOptions.None, matchTimeoutMilliseconds: 500)]
    private static partial Regex TagRegex();

    /// <summary>
    /// A URL ends at whitespace, angle brackets, double or single quotes, ')' or ']'.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"https?://[^\s<>""')\]]+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();

    /// <summary>
    /// Recognizes bare host text only for the listed TLDs, optionally followed by a path.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(www\.)?[a-z0-9-]+(\.[a-z0-9-]+)*\.(com|de|net|org|eu|info|io|co|at|ch|uk|nl|fr)(/\S*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex HostLikeRegex();

    /// <summary>
    /// Matches one parenthesized group at the very end of the value.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\([^)]*\)\s*$")]
    private static partial Regex TrailingParenCommentRegex();

    /// <summary>
    /// Matches every dot followed by digits, not only the seconds fraction.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\.\d+")]
    private static partial Regex SubsecondFractionRegex();

    /// <summary>
    /// Group 1 captures the domain part of an address; its final label must be 2 to 24 letters.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\b[a-z0-9._%+\-]+@([a-z0-9.\-]+\.[a-z]{2,24})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex BodyEmailRegex();

    /// <summary>
    /// Website-Angaben im Text: "www."-Hosts oder http(s)-URLs; die Domain steht in Gruppe 1 bzw. 2.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?:\bwww\.([a-z0-9.\-]+\.[a-z]{2,24})\b|https?://([a-z0-9.\-]+\.[a-z]{2,24})\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 500)]
    private static partial Regex BodyWebsiteRegex();

    /// <summary>
    /// Per-link data: the lowercased host, the raw query string, and whether the anchor text showed
    /// a different registrable domain.
    /// </summary>
    private sealed record LinkInfo(string Host, string Query, bool TextMismatch)
    {
        public bool HasRecipientParam(List<string> recipients)
        {
            if (Query.Length == 0 || recipients.Count == 0) return false;
            string q;
            // '+' becomes a space before unescaping, as in form encoding. If decoding throws, the
            // raw lowercased query is searched instead.
            try { q = Uri.UnescapeDataString(Query.Replace('+', ' ')).ToLowerInvariant(); }
            catch { q = Query.ToLowerInvariant(); }
            return recipients.Any(q.Contains);
        }
    }
}
