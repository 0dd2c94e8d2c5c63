/*
 * Tests SPF and DMARC evaluation in SpfDkimDmarcArcService against an in-memory zone, so every DNS
 * answer comes from dictionaries each test fills instead of live DNS. The SPF tests cover include
 * and mx traversal, the qualifier of the matching mechanism, IPv4-mapped and IPv6 addresses, the
 * ten-lookup limit, include loops, duplicate records and version tags. The DMARC test covers
 * falling back to the organizational domain's record, choosing sp= or p=, strict and relaxed
 * alignment, and public-suffix boundaries.
 */
using System.Net;
using Evribex.Security.EmailAuth;
using Xunit;

namespace Evribex.Tests.Security;

public sealed class EmailAuthRuleTests
{
    /// <summary>Zone data in memory, answered the way LiveDnsAuthResolver answers (empty for unknown names).</summary>
    private sealed class ZoneResolver : IDnsAuthResolver
    {
        /// <summary>
        /// TXT strings per name, each string one record, so twice.example can publish two. All
        /// three dictionaries ignore case in names.
        /// </summary>
        public Dictionary<string, string[]> Txt { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, IPAddress[]> Hosts { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string[]> Mx { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts TXT queries only; Interlocked keeps the count exact if the service runs lookups
        /// concurrently.
        /// </summary>
        public int Queries;

        public Task<IReadOnlyList<string>> QueryTxtAsync(string fqdn, CancellationToken ct = default)
        {
            Interlocked.Increment(ref Queries);
            // An unknown name answers with an empty list, never null and never an exception; the
            // nospf.example case turns this into none.
            return Task.FromResult<IReadOnlyList<string>>(Txt.GetValueOrDefault(fqdn) ?? []);
        }

        /// <summary>
        /// Host and MX lookups answer unknown names the same way but are not counted.
        /// </summary>
        public Task<IReadOnlyList<IPAddress>> QueryHostAddressesAsync(string fqdn, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<IPAddress>>(Hosts.GetValueOrDefault(fqdn) ?? []);

        public Task<IReadOnlyList<string>> QueryMxHostsAsync(string fqdn, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<string>>(Mx.GetValueOrDefault(fqdn) ?? []);
    }

    [Fact]
    public async Task Spf_follows_include_and_mx_and_applies_the_qualifier_of_the_matching_mechanism()
    {
        var zone = new ZoneResolver();
        // The outer record tries the include first, then the addresses of its MX hosts, and ends
        // with ~all for everything else.
        zone.Txt["sender.example"] = ["v=spf1 include:_spf.provider.example mx ~all"];
        zone.Txt["_spf.provider.example"] = ["v=spf1 ip4:192.0.2.0/25 ip6:2001:db8::/32 -all"];
        zone.Mx["sender.example"] = ["mx1.sender.example"];
        zone.Hosts["mx1.sender.example"] = [IPAddress.Parse("198.51.100.25")];
        var spf = new SpfDkimDmarcArcService(zone);

        Assert.Equal("pass", await spf.EvaluateSpfAsync(IPAddress.Parse("192.0.2.100"), "bounce@sender.example"));
        // The IPv4-mapped form of the MX host's address still matches mx, and a bare domain is
        // accepted where the first call passed a full address.
        Assert.Equal("pass", await spf.EvaluateSpfAsync(IPAddress.Parse("::ffff:198.51.100.25"), "sender.example"));
        // 2001:db8::1 lies inside the include's 2001:db8::/32, so the ip6 mechanism gives pass.
        Assert.Equal("pass", await spf.EvaluateSpfAsync(IPAddress.Parse("2001:db8::1"), "sender.example"));
        // Not in the include (whose own -all does not end the outer record) and not the MX: ~all.
        Assert.Equal("softfail", await spf.EvaluateSpfAsync(IPAddress.Parse("192.0.2.200"), "sender.example"));
        // No TXT entry exists for nospf.example, so the result is none rather than an error.
        Assert.Equal("none", await spf.EvaluateSpfAsync(IPAddress.Parse("192.0.2.1"), "nospf.example"));
    }

    [Fact]
    public async Task Spf_stops_with_permerror_past_ten_dns_lookups_and_on_include_loops_or_duplicate_records()
    {
        var zone = new ZoneResolver();
        // chain0 to chain11 each include the next, so reaching chain12's +all takes twelve include
        // lookups; the limit of ten is passed first, giving permerror instead of pass.
        for (var i = 0; i < 12; i++)
            zone.Txt[$"chain{i}.example"] = [$"v=spf1 include:chain{i + 1}.example -all"];
        zone.Txt["chain12.example"] = ["v=spf1 +all"];
        // loop-a and loop-b include each other, so evaluation cannot end without detecting the
        // cycle.
        zone.Txt["loop-a.example"] = ["v=spf1 include:loop-b.example -all"];
        zone.Txt["loop-b.example"] = ["v=spf1 include:loop-a.example -all"];
        // Two v=spf1 records at one name give permerror, whichever of them would have matched.
        zone.Txt["twice.example"] = ["v=spf1 -all", "v=spf1 +all"];
        zone.Txt["spf10.example"] = ["v=spf10 +all"];
        var spf = new SpfDkimDmarcArcService(zone);

        Assert.Equal("permerror", await spf.EvaluateSpfAsync(IPAddress.Parse("203.0.113.1"), "chain0.example"));
        Assert.Equal("permerror", await spf.EvaluateSpfAsync(IPAddress.Parse("203.0.113.1"), "loop-a.example"));
        Assert.Equal("permerror", await spf.EvaluateSpfAsync(IPAddress.Parse("203.0.113.1"), "twice.example"));
        // "v=spf10" is not an SPF version 1 record.
        Assert.Equal("none", await spf.EvaluateSpfAsync(IPAddress.Parse("203.0.113.1"), "spf10.example"));
    }

    [Fact]
    public async Task Spf_reaches_a_domain_included_by_two_branches_twice_without_calling_it_a_loop()
    {
        var zone = new ZoneResolver();
        // _spf.cloud.example is reached through both crm.example and newsletter.example: four
        // include lookups in all, well under ten.
        zone.Txt["sender.example"] = ["v=spf1 include:crm.example include:newsletter.example -all"];
        zone.Txt["crm.example"] = ["v=spf1 include:_spf.cloud.example -all"];
        zone.Txt["newsletter.example"] = ["v=spf1 include:_spf.cloud.example ip4:203.0.113.7 -all"];
        zone.Txt["_spf.cloud.example"] = ["v=spf1 ip4:192.0.2.0/24 -all"];
        var spf = new SpfDkimDmarcArcService(zone);

        Assert.Equal("pass", await spf.EvaluateSpfAsync(IPAddress.Parse("203.0.113.7"), "news@sender.example"));
        Assert.Equal("fail", await spf.EvaluateSpfAsync(IPAddress.Parse("198.51.100.9"), "news@sender.example"));
    }

    [Fact]
    public async Task Dmarc_uses_the_organizational_domain_record_and_its_subdomain_policy_and_alignment_modes()
    {
        var zone = new ZoneResolver();
        // Only the organizational domain publishes a record: p=reject for itself, sp=quarantine
        // for subdomains, aspf=s for strict SPF alignment, and adkim left at its relaxed default.
        zone.Txt["_dmarc.brand.co.uk"] = ["v=DMARC1; p=reject; sp=quarantine; aspf=s"];
        // Judging by the calls, the arguments are the domain being judged, the SPF result and its
        // domain, then the DKIM result and its domain; the answer pairs the DMARC result with the
        // policy to apply.
        var dmarc = new SpfDkimDmarcArcService(zone);

        // No record at news.brand.co.uk: the organizational domain's record applies, with sp=.
        // aspf=s: an SPF pass for another subdomain is not aligned.
        Assert.Equal(("fail", "quarantine"), await dmarc.EvaluateDmarcAsync("news.brand.co.uk", "pass", "bounce.brand.co.uk", "none", null));
        // adkim is relaxed: a DKIM pass for another subdomain of brand.co.uk is aligned.
        Assert.Equal(("pass", "quarantine"), await dmarc.EvaluateDmarcAsync("news.brand.co.uk", "none", null, "pass", "mail.brand.co.uk"));
        // co.uk is a public suffix: brand.evil.co.uk belongs to another organization.
        Assert.Equal(("fail", "quarantine"), await dmarc.EvaluateDmarcAsync("news.brand.co.uk", "none", null, "pass", "brand.evil.co.uk"));
        // On the organizational domain itself p= applies.
        Assert.Equal(("fail", "reject"), await dmarc.EvaluateDmarcAsync("brand.co.uk", "softfail", "brand.co.uk", "none", null));
        // No record exists at unpublished.example or above it, so result and policy are both none
        // even though SPF passed for that same domain.
        Assert.Equal(("none", "none"), await dmarc.EvaluateDmarcAsync("unpublished.example", "pass", "unpublished.example", "none", null));
    }
}
