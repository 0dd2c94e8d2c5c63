/*
 * Holds the settings for mail spam, phishing and antivirus checking: on/off switches, score values
 * and thresholds, sender and DNS-list arrays, outside service addresses and keys, and nested
 * option groups for further engines. Every property has a public setter and gets its default from
 * an initializer, so an instance created with new already carries usable values and configuration
 * only needs to override the values it names. Array properties start empty rather than null, and
 * nested groups start as fresh instances, so readers can enumerate or dereference them without
 * null checks unless a caller assigns null. The built-in phishing brand table comes from a private
 * factory that runs once per instance, so two instances never share that array.
 */
namespace Evribex.Security.Spam;

/// <summary>
/// Sealed, with no constructor and no checks in any setter, so zero, negative or inverted numbers
/// and null arrays pass through unchanged to whatever reads them.
/// </summary>
public sealed class AntiSpamAndAvOptions
{
    /// <summary>
    /// Being a const, its text is copied into every referencing assembly at compile time, so
    /// changing it only takes effect in callers that are rebuilt.
    /// </summary>
    public const string SectionName = "AntiSpam";

    /// <summary>
    /// Like the two switches below, this is a bool auto-property with no initializer, so it starts
    /// at false and stays off until configuration sets it.
    /// </summary>
    public bool EnableEmailAuthChecks { get; set; }
    public bool EnableGreylisting { get; set; }
    /// <summary>
    /// This switch is separate from the Antivirus option group further down, and nothing in this
    /// class links the two.
    /// </summary>
    public bool ClamAvEnabled { get; set; }
    /// <summary>
    /// The value is measured in seconds, so the default of 180 is three minutes. Any int is
    /// accepted here, including zero or a negative number.
    /// </summary>
    public int GreylistRetryDelaySeconds { get; set; } = 180;
    /// <summary>
    /// The default of 5.0 sits well below the reject default of 12.0, which leaves a band of 7.0
    /// between the two. The setters let either value be moved past the other.
    /// </summary>
    public double JunkScoreThreshold { get; set; } = 5.0;
    public double RejectScoreThreshold { get; set; } = 12.0;
    public bool TagSubjectOnJunk { get; set; }
    /// <summary>
    /// The default ends with a space after the closing bracket. The value is stored exactly as
    /// given, so a configured prefix without a trailing space will have none.
    /// </summary>
    public string SubjectTagPrefix { get; set; } = "[SPAM] ";

    /// <summary>Run built-in known-bad-pattern rules (defaults on; harmless with empty lists).</summary>
    public bool EnableStructuralHeuristics { get; set; } = true;

    /// <summary>
    /// The explicit false is the same value a bool would start with anyway; the initializer only
    /// makes the default visible at the declaration.
    /// </summary>
    public bool EnableDomainAgeCheck { get; set; } = false;

    /// <summary>Optional DNS blocklists (SpamHaus/Barracuda/SORBS-style). Off unless you supply zones.</summary>
    public string[] DnsblZones { get; set; } = Array.Empty<string>();

    /// <summary>
    /// At 4.5, this value is just under the default junk threshold of 5.0, so on its own it does
    /// not reach that threshold.
    /// </summary>
    public double DnsblHitScore { get; set; } = 4.5;
    /// <summary>
    /// This list starts as Array.Empty, a cached zero-length array. Enumerating it before
    /// configuration therefore yields no items rather than throwing, and sharing the cached
    /// instance is harmless because it cannot hold elements.
    /// </summary>
    public string[] AllowedSendersOrDomains { get; set; } = Array.Empty<string>();
    /// <summary>
    /// This list has the same empty default as the allow list. The class does not stop one sender
    /// or domain from appearing in both arrays.
    /// </summary>
    public string[] BlockedSendersOrDomains { get; set; } = Array.Empty<string>();
    /// <summary>
    /// This list is also empty by default, like the two lists above it.
    /// </summary>
    public string[] CustomSenderServices { get; set; } = Array.Empty<string>();
    /// <summary>
    /// This switch is on by default, like EnableStructuralHeuristics and unlike most switches in
    /// this class, which start off.
    /// </summary>
    public bool EnablePhishingHeuristics { get; set; } = true;
    /// <summary>
    /// The default of 4.5 equals DnsblHitScore. Two values of 4.5 together make 9.0, which is above
    /// the junk default of 5.0 and below the reject default of 12.0.
    /// </summary>
    public double PhishingBrandScore { get; set; } = 4.5;

    /// <summary>Brands claimed in the display name / subject / link text but linking outside the brand's domains.</summary>
    public PhishingBrand[] PhishingBrands { get; set; } = DefaultPhishingBrands();

    /// <summary>Extra brands merged into <see cref="PhishingBrands"/> by host providers.</summary>
    public PhishingBrand[] AdditionalPhishingBrands { get; set; } = Array.Empty<PhishingBrand>();

    /// <summary>Link-host suffixes treated as phishing-typical hosts.</summary>
    public string[] SuspiciousLinkHostSuffixes { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Link-shield analysis also asks the outside link reputation services below; each is asked only
    /// when both its address and its API key are set, else the analysis answers from the local checks.
    /// </summary>
    public bool ConsiderLinkShieldProviders { get; set; }

    /// <summary>VirusTotal URL-report address (v3 "urls" collection, e.g. https://www.virustotal.com/api/v3/urls/); empty asks nothing.</summary>
    public string VirusTotalUrlReportEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// This key is the counterpart of VirusTotalUrlReportEndpoint, and both start empty. With no
    /// configuration, the pair is therefore never complete.
    /// </summary>
    public string VirusTotalApiKey { get; set; } = string.Empty;

    /// <summary>Safe Browsing threat-match address (v4 threatMatches:batchFind, e.g. https://safebrowsing.googleapis.com/v4/threatMatches:batchFind); empty asks nothing.</summary>
    public string GoogleSafeBrowsingEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// This key is the counterpart of GoogleSafeBrowsingEndpoint. Like the VirusTotal key it starts
    /// empty, so without configuration neither outside service has both of its values set.
    /// </summary>
    public string GoogleSafeBrowsingApiKey { get; set; } = string.Empty;

    /// <summary>Enables the reverse-DNS check (off by default).</summary>
    public bool EnableReverseDnsCheck { get; set; }
    /// <summary>
    /// This is a second zone list, independent of DnsblZones, so the two lists can hold different
    /// zones. It starts empty.
    /// </summary>
    public string[] UrlDnsblZones { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The default of 4.0 is half a point below DnsblHitScore's 4.5, and a full point below the
    /// junk default of 5.0.
    /// </summary>
    public double UrlDnsblHitScore { get; set; } = 4.0;

    /// <summary>
    /// CIDRs of trusted hosts whose Received hops count as already-vetted (skipped at the
    /// reverse-DNS / HELO / sending-client and SPF-check scans). Empty by default.
    /// </summary>
    public string[] TrustedRelayCidrs { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The default is the loopback address, which points at a daemon on the same machine. A remote
    /// scanner needs this value to be changed along with the port below.
    /// </summary>
    public string ClamAvHost { get; set; } = "127.0.0.1";
    /// <summary>
    /// 3310 is the customary TCP port that clamd listens on. It is read together with ClamAvHost to
    /// form the endpoint.
    /// </summary>
    public int ClamAvPort { get; set; } = 3310;

    /// <summary>Multi-engine AV orchestration (Defender / Cisco / Sophos / ESET / Bitdefender).</summary>
    public MultiEngineAntivirusOptions Antivirus { get; set; } = new();

    /// <summary>GeoIP-, infrastructure- and rate-based spam scoring.</summary>
    public GeoIpSpamOptions GeoIp { get; set; } = new();

    /// <summary>Learning Bayesian content classifier.</summary>
    public AiClassifierOptions AiClassifier { get; set; } = new();

    /// <summary>Self-learning rule-suggestion engine.</summary>
    public AiRulesOptions AiRules { get; set; } = new();

    /// <summary>Pyzor community spam-signature check.</summary>
    public PyzorOptions Pyzor { get; set; } = new();

    /// <summary>Honeypot spam traps that auto-blocklist offending sources.</summary>
    public SpamTrapOptions SpamTraps { get; set; } = new();

    /// <summary>Multi-channel alerting (webhook / syslog) for detections.</summary>
    public AlertingOptions Alerting { get; set; } = new();

    /// <summary>Active-defense layer: synthetic bounces, deep URL detonation, forensics.</summary>
    public ActiveSpamDefenseOptions ActiveDefense { get; set; } = new();

    /// <summary>
    /// Builds a new array of new PhishingBrand objects on every call. Because the PhishingBrands
    /// initializer calls it for each instance, editing one options object's brands leaves every
    /// other instance untouched. Keywords and domains are written in lower case throughout. A
    /// domain may appear under more than one brand, as vr.de and bund.de do, and the entries follow
    /// no sort order.
    /// </summary>
    private static PhishingBrand[] DefaultPhishingBrands() => new[]
    {
        // German SaaS / fintech / logistics plus the usual targets, so mail
        // posing as them from a non-brand domain is penalised out of the box.
        new PhishingBrand
        {
            // Name is the entry's label, Keywords lists the words that claim the brand, and
            // Domains lists the hosts the brand owns. One entry may gather several related
            // companies or sites, as later entries such as DHL with deutschepost.de and Hermes /
            // UPS / GLS do.
            Name = "Lexware",
            Keywords = new[] { "lexware", "lexoffice", "haufe-lexware" },
            Domains = new[] { "lexware.de", "lexoffice.de", "lexware.com", "haufe-lexware.com", "haufe.de", "lexware.io" }
        },
        new PhishingBrand
        {
            Name = "PayPal",
            Keywords = new[] { "paypal" },
            Domains = new[] { "paypal.com", "paypal.de", "paypal-communication.com" }
        },
        new PhishingBrand
        {
            Name = "DHL",
            Keywords = new[] { "dhl" },
            Domains = new[] { "dhl.de", "dhl.com", "dhl.eu", "dhl.at", "dhl.nl", "dpdhl.com", "deutschepost.de" }
        },
        new PhishingBrand
        {
            Name = "DPD",
            Keywords = new[] { "dpd" },
            Domains = new[] { "dpd.de", "dpd.com", "dpd.at", "dpdgroup.com" }
        },
        new PhishingBrand
        {
            Name = "Amazon",
            Keywords = new[] { "amazon" },
            Domains = new[] { "amazon.de", "amazon.com", "amazon.co.uk", "amazon.at", "amazonses.com", "amazon.fr", "amazon.it", "amazon.es", "amazon.nl" }
        },
        new PhishingBrand
        {
            Name = "Microsoft",
            Keywords = new[] { "microsoft", "office 365", "office365", "outlook" },
            Domains = new[] { "microsoft.com", "office.com", "office365.com", "outlook.com", "live.com", "microsoftonline.com", "sharepoint.com", "onmicrosoft.com", "windows.com" }
        },
        new PhishingBrand
        {
            Name = "Apple",
            Keywords = new[] { "apple", "icloud" },
            Domains = new[] { "apple.com", "icloud.com", "me.com", "email.apple.com" }
        },
        new PhishingBrand
        {
            Name = "Google",
            Keywords = new[] { "google" },
            Domains = new[] { "google.com", "gmail.com", "googlemail.com", "youtube.com" }
        },
        new PhishingBrand
        {
            Name = "Netflix",
            Keywords = new[] { "netflix" },
            Domains = new[] { "netflix.com" }
        },
        new PhishingBrand
        {
            Name = "Telekom",
            Keywords = new[] { "telekom", "t-online" },
            Domains = new[] { "telekom.de", "telekom.com", "t-online.de" }
        },
        new PhishingBrand
        {
            Name = "IONOS",
            Keywords = new[] { "ionos", "1&1", "1und1" },
            Domains = new[] { "ionos.de", "ionos.com", "1und1.de", "1and1.com", "united-internet.de" }
        },
        new PhishingBrand
        {
            Name = "STRATO",
            Keywords = new[] { "strato" },
            Domains = new[] { "strato.de", "strato.com" }
        },
        new PhishingBrand
        {
            Name = "DocuSign",
            Keywords = new[] { "docusign" },
            Domains = new[] { "docusign.com", "docusign.net" }
        },
        new PhishingBrand
        {
            Name = "Dropbox",
            Keywords = new[] { "dropbox" },
            Domains = new[] { "dropbox.com", "dropboxmail.com" }
        },
        new PhishingBrand
        {
            Name = "SumUp",
            Keywords = new[] { "sumup" },
            Domains = new[] { "sumup.com", "sumup.de", "sumup.co.uk", "sumupmail.com" }
        },
        new PhishingBrand
        {
            Name = "Stripe",
            Keywords = new[] { "stripe" },
            Domains = new[] { "stripe.com", "stripe.network" }
        },
        new PhishingBrand
        {
            Name = "Klarna",
            Keywords = new[] { "klarna" },
            Domains = new[] { "klarna.com", "klarna.de" }
        },
        new PhishingBrand
        {
            Name = "Sparkasse",
            Keywords = new[] { "sparkasse" },
            Domains = new[] { "sparkasse.de", "s-finanzgruppe.de", "sparkasse.at", "dsgv.de" }
        },
        new PhishingBrand
        {
            Name = "Volksbank",
            Keywords = new[] { "volksbank", "raiffeisenbank", "vr-bank", "vr bank" },
            Domains = new[] { "vr.de", "volksbank.de", "atruvia.de", "bvr.de" }
        },
        new PhishingBrand
        {
            Name = "Deutsche Bank",
            Keywords = new[] { "deutsche bank" },
            Domains = new[] { "deutsche-bank.de", "db.com" }
        },
        new PhishingBrand
        {
            Name = "Commerzbank",
            Keywords = new[] { "commerzbank" },
            Domains = new[] { "commerzbank.de", "commerzbank.com" }
        },
        new PhishingBrand
        {
            Name = "Postbank",
            Keywords = new[] { "postbank" },
            Domains = new[] { "postbank.de" }
        },
        new PhishingBrand
        {
            Name = "ING",
            Keywords = new[] { "ing-diba", "ing diba", "ing bank" },
            Domains = new[] { "ing.de", "ing.com" }
        },
        new PhishingBrand
        {
            Name = "DKB",
            Keywords = new[] { "dkb" },
            Domains = new[] { "dkb.de" }
        },
        new PhishingBrand
        {
            Name = "N26",
            Keywords = new[] { "n26" },
            Domains = new[] { "n26.com" }
        },
        new PhishingBrand
        {
            Name = "Comdirect",
            Keywords = new[] { "comdirect" },
            Domains = new[] { "comdirect.de" }
        },
        new PhishingBrand
        {
            Name = "Mastercard / Visa",
            Keywords = new[] { "mastercard", "visa card", "visa-karte" },
            Domains = new[] { "mastercard.com", "mastercard.de", "visa.com", "visa.de" }
        },
        new PhishingBrand
        {
            Name = "eBay",
            Keywords = new[] { "ebay" },
            Domains = new[] { "ebay.de", "ebay.com", "ebay.co.uk" }
        },
        new PhishingBrand
        {
            Name = "Booking.com",
            Keywords = new[] { "booking.com" },
            Domains = new[] { "booking.com" }
        },
        new PhishingBrand
        {
            Name = "Vodafone / O2",
            Keywords = new[] { "vodafone", "o2 telefonica", "telefonica" },
            Domains = new[] { "vodafone.de", "vodafone.com", "o2online.de", "telefonica.de" }
        },
        new PhishingBrand
        {
            Name = "ELSTER / Finanzamt",
            Keywords = new[] { "elster", "finanzamt", "bundeszentralamt" },
            Domains = new[] { "elster.de", "bzst.de", "bund.de" }
        },
        new PhishingBrand
        {
            Name = "DATEV",
            Keywords = new[] { "datev" },
            Domains = new[] { "datev.de", "datev.com" }
        },
        new PhishingBrand
        {
            Name = "Hermes / UPS / GLS",
            Keywords = new[] { "hermes", "ups", "gls" },
            Domains = new[] { "myhermes.de", "hermesworld.com", "ups.com", "gls-group.eu", "gls-pakete.de" }
        },
        new PhishingBrand
        {
            Name = "Meta / Facebook / Instagram / WhatsApp",
            Keywords = new[] { "facebook", "instagram", "whatsapp", "meta business" },
            Domains = new[] { "facebook.com", "facebookmail.com", "instagram.com", "whatsapp.com", "meta.com" }
        },
        new PhishingBrand
        {
            Name = "LinkedIn",
            Keywords = new[] { "linkedin" },
            Domains = new[] { "linkedin.com" }
        },
        new PhishingBrand
        {
            Name = "Adobe",
            Keywords = new[] { "adobe" },
            Domains = new[] { "adobe.com", "adobesign.com" }
        },
        // German retail — keywords kept distinctive ("dm" alone is too common).
        new PhishingBrand
        {
            Name = "Lidl",
            Keywords = new[] { "lidl" },
            Domains = new[] { "lidl.de", "lidl.com", "lidl-shop.de", "lidl.at", "lidl.ch" }
        },
        new PhishingBrand
        {
            Name = "Rossmann",
            Keywords = new[] { "rossmann" },
            Domains = new[] { "rossmann.de", "rossmann.pl" }
        },
        new PhishingBrand
        {
            Name = "dm-drogerie",
            Keywords = new[] { "dm-drogerie", "dm drogerie", "mein dm" },
            Domains = new[] { "dm.de", "dm-drogerie.de", "dm.at" }
        },
        new PhishingBrand
        {
            Name = "ALDI",
            Keywords = new[] { "aldi süd", "aldi sued", "aldi nord", "aldi onlineshop" },
            Domains = new[] { "aldi-sued.de", "aldi-nord.de", "aldi.de", "aldi-onlineshop.de" }
        },
        new PhishingBrand
        {
            Name = "REWE / PAYBACK",
            Keywords = new[] { "rewe", "payback" },
            Domains = new[] { "rewe.de", "payback.de", "payback.net" }
        },
        new PhishingBrand
        {
            Name = "EDEKA / Kaufland",
            Keywords = new[] { "edeka", "kaufland" },
            Domains = new[] { "edeka.de", "kaufland.de", "kaufland.com" }
        },
        new PhishingBrand
        {
            Name = "MediaMarkt / Saturn",
            Keywords = new[] { "mediamarkt", "media markt", "saturn" },
            Domains = new[] { "mediamarkt.de", "saturn.de", "mediamarktsaturn.com" }
        },
        new PhishingBrand
        {
            // a bare "otto" keyword would match too much unrelated text, so only
            // the retailer's own distinctive keywords are used.
            Name = "OTTO / Zalando",
            Keywords = new[] { "otto.de", "otto versand", "otto-deal", "[otto]", "zalando" },
            Domains = new[] { "otto.de", "zalando.de", "zalando.com" }
        },
        // Consumer brands and agencies that only ever send from their own domains.
        new PhishingBrand
        {
            Name = "ADAC",
            Keywords = new[] { "adac" },
            Domains = new[] { "adac.de" }
        },
        new PhishingBrand
        {
            Name = "Krankenkasse (TK / AOK / BARMER / DAK)",
            Keywords = new[] { "techniker krankenkasse", "aok", "barmer", "dak-gesundheit" },
            Domains = new[] { "tk.de", "aok.de", "barmer.de", "dak.de" }
        },
        new PhishingBrand
        {
            Name = "SCHUFA",
            Keywords = new[] { "schufa" },
            Domains = new[] { "schufa.de", "meineschufa.de" }
        },
        new PhishingBrand
        {
            Name = "Rundfunkbeitrag",
            Keywords = new[] { "rundfunkbeitrag", "beitragsservice" },
            Domains = new[] { "rundfunkbeitrag.de" }
        },
        new PhishingBrand
        {
            Name = "Zoll / Arbeitsagentur",
            Keywords = new[] { "hauptzollamt", "bundeszollverwaltung", "arbeitsagentur", "bundesagentur für arbeit" },
            Domains = new[] { "zoll.de", "arbeitsagentur.de", "bund.de" }
        },
        new PhishingBrand
        {
            // German health-appointment platform
            Name = "Doctolib",
            Keywords = new[] { "doctolib" },
            Domains = new[] { "doctolib.de", "doctolib.fr", "doctolib.com", "doctolib.it" }
        },
        new PhishingBrand
        {
            Name = "AIDA Cruises",
            Keywords = new[] { "aida cruises", "aida gewinnspiel", "aida reise", "myaida" },
            Domains = new[] { "aida.de", "aida-cruises.de" }
        },
        new PhishingBrand
        {
            // RV maker
            Name = "HYMER",
            Keywords = new[] { "hymer", "erwin hymer" },
            Domains = new[] { "hymer.com", "erwinhymergroup.com" }
        },
        // Financial / trading platform brands often spoofed by forged senders.
        new PhishingBrand
        {
            Name = "Interactive Brokers",
            Keywords = new[] { "interactive brokers", "ibkr" },
            Domains = new[] { "interactivebrokers.com", "interactivebrokers.eu", "interactivebrokers.ie", "ibkr.com" }
        },
        new PhishingBrand
        {
            Name = "Rituals",
            Keywords = new[] { "rituals cosmetics", "rituals geschenk", "rituals set" },
            Domains = new[] { "rituals.com" }
        },
        new PhishingBrand
        {
            Name = "LBS Bausparkasse",
            Keywords = new[] { "lbs bausparkasse", "landesbausparkasse", "lbs kundenservice" },
            Domains = new[] { "lbs.de", "lbs-nw.de", "lbs-sued.de" }
        },
        new PhishingBrand
        {
            // app-TAN provider
            Name = "SecureGo / VR-SecureGo",
            Keywords = new[] { "securego", "vr-securego", "pushtan", "phototan" },
            Domains = new[] { "vr.de", "atruvia.de", "sparkasse.de", "dkb.de", "commerzbank.de" }
        }
    };
}
