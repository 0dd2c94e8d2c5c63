using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Evribex.Protocols.Contacts;

namespace Evribex.Protocols.ActiveSync;

/// <summary>
/// EAS Contacts class ⇄ <see cref="VCardContact"/> glue. EAS element names mirror
/// vCard properties almost 1:1, so each field maps directly onto its counterpart.
/// </summary>
public static class EasContactMapper
{
    public const int MaxEasPictureBytes = 49152;

    // EAS phone slots ⇒ vCard TYPE. Multiple slots share a type, so fill
    // order is priority order.
    private static readonly (string Eas, string Type)[] PhoneFields =
    {
        ("MobilePhoneNumber", "cell"),
        ("BusinessPhoneNumber", "work"),
        ("Business2PhoneNumber", "work"),
        ("HomePhoneNumber", "home"),
        ("Home2PhoneNumber", "home"),
        ("BusinessFaxNumber", "fax-work"),
        ("HomeFaxNumber", "fax-home"),
        ("PagerNumber", "pager"),
        ("CarPhoneNumber", "car"),
        ("CompanyMainPhone", "main"),
        ("AssistantPhoneNumber", "assistant"),
        ("RadioPhoneNumber", "other"),
    };

    // EAS address blocks are prefix+{Street,City,State,PostalCode,Country}.
    private static readonly (string Eas, string Type)[] AddressFields =
    {
        ("Business", "work"),
        ("Home", "home"),
        ("Other", "other"),
    };

    /// <summary>
    /// Fills <paramref name="c"/> from a Contacts ApplicationData subtree and
    /// its plain-text body.
    /// </summary>
    public static void ApplyFromEas(XElement appData, VCardContact c, string? bodyText)
    {
        // F never returns null: a missing element gives "". It matches on local name only,
        // ignoring case and namespace, and the first match wins.
        string F(string name) =>
            appData.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, System.StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? "";

        c.GivenName = F("FirstName");
        c.MiddleName = F("MiddleName");
        c.FamilyName = F("LastName");
        c.Prefix = F("Title");
        c.Suffix = F("Suffix");
        c.Nickname = F("NickName");
        // FileAs is used when the name parts are blank (some senders put
        // the whole name there as a single opaque string).
        string fileAs = F("FileAs");
        c.FullName = string.Join(' ', new[] { c.Prefix, c.GivenName, c.MiddleName, c.FamilyName, c.Suffix }
            .Where(s => s.Length > 0));
        if (c.FullName.Length == 0)
            c.FullName = fileAs;
        c.Organization = F("CompanyName");
        c.Department = F("Department");
        c.Title = F("JobTitle");

        // Email types are unlabeled in EAS. Preserve inbound positional
        // types so they survive a sync round-trip.
        var oldEmailTypes = c.Emails.Select(e => e.Type).ToList();
        // The index i counts only non-blank addresses. If Email1 is blank, Email2's address takes
        // the old type of slot 0.
        c.Emails = new[] { "Email1Address", "Email2Address", "Email3Address" }
            .Select(F)
            .Select(BareAddress)
            .Where(a => a.Length > 0)
            .Select((a, i) => new VCardTypedValue(i < oldEmailTypes.Count ? oldEmailTypes[i] : "other", a))
            .ToList();

        // The phone list is fully replaced. Its order follows PhoneFields, so entries that share a
        // type keep the slot priority used by ToEas.
        c.Phones = PhoneFields.Select(p => (p.Type, Value: F(p.Eas)))
            .Where(p => p.Value.Length > 0)
            .Select(p => new VCardTypedValue(p.Type, p.Value))
            .ToList();

        // An address whose five fields are all blank is dropped. PoBox and Extended are always
        // empty on this path.
        c.Addresses = AddressFields.Select(a => new VCardAddress(a.Type,
                Street: F(a.Eas + "AddressStreet"),
                City: F(a.Eas + "AddressCity"),
                Region: F(a.Eas + "AddressState"),
                PostalCode: F(a.Eas + "AddressPostalCode"),
                Country: F(a.Eas + "AddressCountry"),
                PoBox: "", Extended: ""))
            .Where(a => !a.IsEmpty)
            .ToList();

        // Single Web page ⇄ urls slot 0. The inbound type of that slot
        // survives; an empty WebPage clears only slot 0.
        string web = F("WebPage");
        // Only the first URL is tied to WebPage. Urls from index 1 on pass through untouched in
        // both directions.
        var others = c.Urls.Skip(1).ToList();
        c.Urls = web.Length > 0
            ? new[] { new VCardTypedValue(c.Urls.FirstOrDefault()?.Type ?? "other", web) }
                .Concat(others).ToList()
            : others;

        c.Birthday = EasDateToVCard(F("Birthday"));
        c.Anniversary = EasDateToVCard(F("Anniversary"));

        // Unlike F, Categories and Children are matched by exact-case local name.
        var cats = appData.Elements().FirstOrDefault(e => e.Name.LocalName == "Categories");
        c.Categories = cats?.Elements().Select(e => e.Value.Trim()).Where(s => s.Length > 0).ToList() ?? new();

        var pic = F("Picture");
        if (pic.Length > 0)
        {
            try
            {
                // If the base64 is invalid, the FormatException is swallowed. The existing Photo,
                // PhotoMimeType and PhotoUri then stay as they were.
                c.Photo = System.Convert.FromBase64String(pic);
                // EAS carries only bytes, not their type; infer from the
                // magic bytes so PNG stays PNG and everything else is JPEG.
                c.PhotoMimeType = c.Photo.Length > 3 && c.Photo[0] == 0x89 && c.Photo[1] == 0x50
                    ? "image/png" : "image/jpeg";
                // This is cleared so the decoded bytes are the only photo source left on the
                // contact.
                c.PhotoUri = string.Empty;
            }
            catch (System.FormatException) { }
        }
        c.AssistantName = F("AssistantName");
        c.ManagerName = F("ManagerName");
        c.Spouse = F("Spouse");
        var children = appData.Elements().FirstOrDefault(e => e.Name.LocalName == "Children");
        c.Children = children?.Elements().Select(e => e.Value.Trim()).Where(s => s.Length > 0).ToList() ?? new();

        c.PhoneticGivenName = F("YomiFirstName");
        c.PhoneticFamilyName = F("YomiLastName");
        c.PhoneticOrganization = F("YomiCompanyName");
        // Scheme mapping: bare handle ⇒ xmpp, leading + ⇒ sip, anything
        // already carrying a scheme stays verbatim.
        var ims = new[] { "IMAddress", "IMAddress2", "IMAddress3" }
            .Select(F).Where(s => s.Length > 0)
            .Select(ToImpp)
            .ToList();
        // The three IMAddress slots replace the first three entries; the
        // rest are kept unless they duplicate an incoming one.
        c.ImAddresses = ims.Concat(c.ImAddresses.Skip(3).Where(x => !ims.Contains(x, System.StringComparer.OrdinalIgnoreCase))).ToList();

        // A null body leaves Note unchanged, while an empty body clears it.
        if (bodyText != null)
            c.Note = bodyText.Trim();
    }

    private static string ToImpp(string value)
    {
        var v = value.Trim();
        // Any colon counts as a scheme, so a value like "host:5222" is kept verbatim.
        if (v.Contains(':')) return v;
        return v.StartsWith('+') ? $"sip:{v}" : $"xmpp:{v}";
    }

    private static string FromImpp(string uri)
    {
        var i = uri.IndexOf(':');
        // Only the listed schemes are stripped, and other URIs are sent whole. i > 0 keeps a value
        // that starts with ':' intact.
        return i > 0 && (uri[..i] is "xmpp" || (uri[..i] is "sip" && uri[(i + 1)..].StartsWith('+'))) ? uri[(i + 1)..] : uri;
    }

    /// <summary>
    /// Serializes a Contacts ApplicationData body payload (children of
    /// &lt;ApplicationData&gt;, WITHOUT the wrapper so Add/Change use one
    /// builder).
    /// </summary>
    public static IEnumerable<XElement> ToEas(VCardContact c)
    {
        XNamespace ns = EasWbxmlCodec.NsContacts;
        XNamespace ns2 = EasWbxmlCodec.NsContacts2;
        var list = new List<XElement>();
        void s(XNamespace n, string name, string value)
        {
            // Sanitise at the per-field level; blank values are omitted.
            if (!string.IsNullOrWhiteSpace(value)) list.Add(new XElement(n + name, EasWbxmlCodec.SanitizeXmlText(value.Trim())));
        }

        s(ns, "FileAs", FileAs(c));
        // With no given or family name, FirstName carries DisplayName so the record still shows a
        // name.
        s(ns, "FirstName", c.GivenName.Length > 0 || c.FamilyName.Length > 0 ? c.GivenName : c.DisplayName);
        s(ns, "MiddleName", c.MiddleName);
        s(ns, "LastName", c.FamilyName);
        s(ns, "Title", c.Prefix);
        s(ns, "Suffix", c.Suffix);
        s(ns, "CompanyName", c.Organization);
        s(ns, "Department", c.Department);
        s(ns, "JobTitle", c.Title);
        for (int i = 0; i < System.Math.Min(3, c.Emails.Count); i++)
            s(ns, new[] { "Email1Address", "Email2Address", "Email3Address" }[i], c.Emails[i].Value);
        // More phones than slots of a type: fill by type first, then spill
        // the leftovers into any free work/home/other slot.
        var used = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var spill = new System.Collections.Generic.List<VCardTypedValue>();
        foreach (var p in c.Phones)
        {
            // This takes the first unused slot of the same type. The default tuple has a null Eas,
            // which marks "no free slot".
            var f = PhoneFields.FirstOrDefault(f => f.Type == p.Type && !used.Contains(f.Eas));
            if (f.Eas == null) { spill.Add(p); continue; }
            used.Add(f.Eas);
            // CompanyMainPhone is written in the Contacts2 namespace.
            s(f.Eas == "CompanyMainPhone" ? ns2 : ns, f.Eas, p.Value);
        }
        foreach (var p in spill)
        {
            // Leftovers fill the remaining work/home/other slots in PhoneFields order. Once those
            // are used up, the remaining phones are not sent.
            var f = PhoneFields.FirstOrDefault(f => f.Type is "work" or "home" or "other" && !used.Contains(f.Eas) && f.Eas != "CompanyMainPhone");
            if (f.Eas == null) break;
            used.Add(f.Eas);
            s(ns, f.Eas, p.Value);
        }

        foreach (var a in AddressFields)
        {
            // Prefer the exact adr TYPE (home/work/other); the "other" slot
            // falls back to the third address unless it already fills the work
            // or home slot. Street keeps line 1 and puts
            // line 2 on its own line in the single EAS street element.
            var v = c.Addresses.FirstOrDefault(v => v.Type == a.Type) ?? (a.Type == "other" ? c.Addresses.Skip(2).FirstOrDefault(x => !ReferenceEquals(x, c.Addresses.FirstOrDefault(y => y.Type == x.Type && x.Type is "work" or "home"))) : null);
            if (v != null)
            {
                // Extended is appended after a newline. The inbound mapping does not split it back
                // out, so it returns as part of Street.
                s(ns, a.Eas + "AddressStreet", string.Join("\n", new[] { v.Street, v.Extended }.Where(line => line.Length > 0)));
                s(ns, a.Eas + "AddressCity", v.City);
                s(ns, a.Eas + "AddressState", v.Region);
                s(ns, a.Eas + "AddressPostalCode", v.PostalCode);
                s(ns, a.Eas + "AddressCountry", v.Country);
            }
        }

        // Only the first URL is sent; the others never leave the server.
        s(ns, "WebPage", c.Urls.FirstOrDefault()?.Value ?? "");
        s(ns, "Birthday", VCardDateToEas(c.Birthday));
        s(ns, "Anniversary", VCardDateToEas(c.Anniversary));
        // Category and child values are sanitised but not trimmed or filtered for blanks, unlike
        // fields written through s.
        if (c.Categories.Count > 0)
            list.Add(new XElement(ns + "Categories",
                c.Categories.Select(cat => new XElement(ns + "Category", EasWbxmlCodec.SanitizeXmlText(cat)))));
        s(ns, "AssistantName", c.AssistantName);
        s(ns, "Spouse", c.Spouse);
        if (c.Children.Count > 0)
            list.Add(new XElement(ns + "Children",
                c.Children.Select(k => new XElement(ns + "Child", EasWbxmlCodec.SanitizeXmlText(k)))));
        s(ns, "YomiFirstName", c.PhoneticGivenName);
        s(ns, "YomiLastName", c.PhoneticFamilyName);
        s(ns, "YomiCompanyName", c.PhoneticOrganization);
        // Picture is only sent under the 48 KB cap; an empty element would
        // mean "clear the photo", so omit rather than send empty.
        if (c.Photo is { Length: > 0 and <= MaxEasPictureBytes })
            list.Add(new XElement(ns + "Picture", System.Convert.ToBase64String(c.Photo)));
        // Only the first three IM URIs fit the slots. Known schemes are stripped so the device
        // sees bare handles, and ToImpp restores them on the way back.
        for (int i = 0; i < System.Math.Min(3, c.ImAddresses.Count); i++)
            s(ns2, new[] { "IMAddress", "IMAddress2", "IMAddress3" }[i], FromImpp(c.ImAddresses[i]));
        s(ns2, "ManagerName", c.ManagerName);
        s(ns2, "NickName", c.Nickname);
        return list;
    }

    /// <summary>
    /// Example: family "Smith" and given "Anna" give "Smith, Anna". If either is blank, DisplayName
    /// is used.
    /// </summary>
    private static string FileAs(VCardContact c) =>
        c.FamilyName.Length > 0 && c.GivenName.Length > 0
            ? $"{c.FamilyName}, {c.GivenName}"
            : c.DisplayName;

    private static string BareAddress(string s)
    {
        // "Display Name" <addr@host> → addr@host
        var lt = s.LastIndexOf('<');
        var gt = s.LastIndexOf('>');
        return (lt >= 0 && gt > lt ? s[(lt + 1)..gt] : s).Trim().Trim('"');
    }

    /// <summary>
    /// EAS Birthday/Anniversary ⇄ vCard. EAS carries an ISO-8601 UTC
    /// timestamp; our store is a date-only string, either <c>--MM-DD</c>
    /// (no year) or a real <c>DATE</c>. The UTC normalisation is the subtle
    /// part: a 1980-05-12 midnight KST value becomes 1980-05-11T15:00Z, and
    /// a naive slice would round it back to the 11th.
    /// </summary>
    public static string EasDateToVCard(string eas)
    {
        if (string.IsNullOrWhiteSpace(eas)) return string.Empty;
        if (!System.DateTimeOffset.TryParse(eas, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var u))
            return string.Empty;
        // Times from 13:00 UTC on belong to the next local day east of UTC.
        var d = System.DateOnly.FromDateTime(u.UtcDateTime);
        // Worked example: 1980-05-11T15:00Z has hour 15, which is at least 13, so it becomes
        // 1980-05-12. Noon values written by VCardDateToEas have hour 12, so they keep their date.
        if (u.UtcDateTime.Hour >= 13) d = d.AddDays(1);
        // A year at or before 1604 is the no-year sentinel; emit it in
        // vCard's no-year form so EAS round-trips it back losslessly.
        return d.Year > 1604 ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : $"--{d:MM-dd}";
    }

    /// <summary>vCard date (yyyy-mm-dd or --mm-dd) → EAS noon-UTC ISO-8601
    /// literal. Noon UTC rather than midnight because every real timezone
    /// is within ±12h of it, so the intended date is still shown.</summary>
    public static string VCardDateToEas(string vcard)
    {
        if (string.IsNullOrWhiteSpace(vcard)) return string.Empty;
        // A no-year date borrows year 1604 so the fixed format can parse it. 1604 is a leap year,
        // so --02-29 still parses.
        if (!System.DateOnly.TryParseExact(vcard.StartsWith("--", System.StringComparison.Ordinal) ? "1604-" + vcard[2..] : vcard,
                "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
            return string.Empty;
        // Example: "1980-05-12" becomes "1980-05-12T12:00:00.000Z". Text that does not parse
        // returns "", so the field is not sent.
        return $"{d:yyyy-MM-dd}T12:00:00.000Z";
    }
}
