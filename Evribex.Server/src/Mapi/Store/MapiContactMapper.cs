/*
 * Converts contacts between a vCard model and the MAPI property bag of a contact item, in both
 * directions. ToMapi writes names, e-mail slots, phones, addresses, links, dates and an optional
 * photo attachment into a PropertyBag. FromMapi reads the same tags back and overwrites the
 * matching fields of an existing VCardContact, keeping fields it does not cover. Named properties
 * are resolved through MapiNamedResolver, and a resolved tag of 0 is treated as unavailable and
 * skipped. The PhoneSlots table and the date helpers are shared by both directions so that a round
 * trip lands values on the same tags.
 */
using System.Globalization;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Contacts;
using Evribex.Protocols.Mapi.Wire;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// Maps vCard contacts to and from the MAPI properties of an IPM.Contact item.
/// </summary>
public static class MapiContactMapper
{
    #region Contact property tags

    /// <summary>
    /// Fixed contact tags used directly without the named-property resolver; several reappear by
    /// value in PhoneSlots.
    /// </summary>
    public const uint GivenName            = 973471775u;
    public const uint Surname              = 974192671u;
    public const uint MiddleName           = 977535007u;
    public const uint DisplayNamePrefix    = 977600543u;
    public const uint Generation           = 973406239u;
    public const uint Nickname             = 978255903u;
    public const uint CompanyName          = 974520351u;
    public const uint Title                = 974585887u;
    public const uint DepartmentName       = 974651423u;
    public const uint BusinessTelephone    = 973602847u;
    public const uint Business2Telephone   = 974848031u;
    public const uint HomeTelephone        = 973668383u;
    public const uint Home2Telephone       = 976158751u;
    public const uint MobileTelephone      = 974913567u;
    public const uint BusinessFax          = 975437855u;
    public const uint HomeFax              = 975503391u;
    public const uint Pager                = 975241247u;
    public const uint OtherTelephone       = 975110175u;
    public const uint CarTelephone         = 975044639u;
    public const uint AssistantTelephone    = 976093215u;
    public const uint CompanyMainTelephone  = 978780191u;
    public const uint Birthday              = 977403968u;
    public const uint WeddingAnniversary    = 977338432u;
    public const uint HomeStreet            = 979173407u;
    public const uint HomeCity              = 978911263u;
    public const uint HomeState             = 979107871u;
    public const uint HomePostal            = 979042335u;
    public const uint HomeCountry           = 978976799u;
    public const uint OtherStreet           = 979566623u;
    public const uint OtherCity             = 979304479u;
    public const uint OtherState            = 979501087u;
    public const uint OtherPostal           = 979435551u;
    public const uint OtherCountry          = 979370015u;
    public const uint Street                = 975765535u;
    public const uint Locality              = 975634463u;
    public const uint StateOrProvince       = 975699999u;
    public const uint PostalCode            = 975831071u;
    public const uint Country               = 975568927u;
    public const uint BusinessHomePage      = 978386975u;
    public const uint PersonalHomePage      = 978321439u;
    public const uint SpouseName            = 977797151u;
    public const uint ManagerName           = 978190367u;
    public const uint Assistant             = 976224287u;
    public const uint ChildrensNames        = 978849823u;

    #endregion

    const uint TagMessageClass           = 0x001A001Fu;
    const uint TagSubject                = 0x0037001Fu;
    const uint TagNormalizedSubject      = 0x0E1D001Fu;
    const uint TagDisplayName            = 0x3001001Fu;
    const uint TagBody                   = 0x1000001Fu;
    const uint TagAttachSize             = 0x0E200003u;
    const uint TagAttachDataBinary       = 0x37010102u;
    const uint TagAttachExtension        = 0x3703001Fu;
    const uint TagAttachFilename         = 0x3704001Fu;
    const uint TagAttachMethod           = 0x37050003u;
    const uint TagAttachLongFilename     = 0x3707001Fu;
    const uint TagRenderingPosition      = 0x370B0003u;
    const uint TagAttachMimeTag          = 0x370E001Fu;
    const uint TagAttachmentHidden       = 0x7FFE000Bu;
    const uint TagAttachmentContactPhoto = 0x7FFF000Bu;

    /// <summary>
    /// Writes the contact into p and appends at most one photo attachment to attachments. Only the
    /// first address of each kind and the first work and non-work URL are written.
    /// </summary>
    public static void ToMapi(
        VCardContact c, PropertyBag p, MapiNamedResolver n, List<(PropertyBag props, byte[] data)> attachments)
    {
        // Joins the non-empty parts with CRLF, with postal code and city on one line; if the
        // postal code is empty, Trim drops the leading space.
        static string Full(VCardAddress a) => string.Join("\r\n",
            new[] { StreetLines(a), (a.PostalCode + " " + a.City).Trim(), a.Region, a.Country }
            .Where(cs => cs.Length > 0));

        // Writes trimmed text, but writes nothing for an unresolved tag or a null or blank value,
        // so empty vCard fields never create properties.
        void SetText(uint tag, string v)
        {
            if (tag != 0 && !string.IsNullOrWhiteSpace(v))
            {
                p.Set(tag, v.Trim());
            }
        }

        p.Set(TagMessageClass, "IPM.Contact");

        // The display name goes to three tags unconditionally, unlike the SetText fields, so it is
        // written even when empty.
        string dn = c.DisplayName;
        p.Set(TagDisplayName, dn);
        p.Set(TagSubject, dn);
        p.Set(TagNormalizedSubject, dn);

        SetText(GivenName, c.GivenName);
        SetText(Surname, c.FamilyName);
        SetText(MiddleName, c.MiddleName);
        SetText(DisplayNamePrefix, c.Prefix);
        SetText(Generation, c.Suffix);
        SetText(Nickname, c.Nickname);
        SetText(CompanyName, c.Organization);
        SetText(Title, c.Title);
        SetText(DepartmentName, c.Department);
        SetText(SpouseName, c.Spouse);
        SetText(ManagerName, c.ManagerName);
        SetText(Assistant, c.AssistantName);
        // Children are written as one multi-valued string array rather than through SetText, so
        // entries are not trimmed.
        if (c.Children.Count > 0)
        {
            p.Set(ChildrensNames, c.Children.ToArray());
        }

        // "Surname, GivenName" when both are known, otherwise the display name.
        string fileAs = c.FamilyName.Length > 0 && c.GivenName.Length > 0
            ? c.FamilyName + ", " + c.GivenName
            : dn;
        // The file-as value is written through SetText, and the id tag only when the resolver
        // knows it; for FamilyName "B" and GivenName "A" the text is "B, A".
        SetText(n.Tag(NamedProps.FileUnder), fileAs);
        uint fileAsId = n.Tag(NamedProps.FileUnderId);
        if (fileAsId != 0)
        {
            p.Set(fileAsId, 0x8017);
        }

        // The note is stored untrimmed; FromMapi trims it on the way back.
        if (!string.IsNullOrEmpty(c.Note))
        {
            p.Set(TagBody, c.Note);
        }

        // Categories need a resolved keywords tag; otherwise they are dropped.
        if (c.Categories.Count > 0)
        {
            uint kw = n.Tag(NamedProps.Keywords);
            if (kw != 0)
            {
                p.Set(kw, c.Categories.ToArray());
            }
        }

        // Only the first three e-mails are mapped, one per NamedProps.Email slot, and each used
        // index is also recorded as a bit.
        var emailIndices = new List<int>();
        int hasEmailBits = 0;
        for (int i = 0; i < Math.Min(3, c.Emails.Count); i++)
        {
            string email = c.Emails[i].Value.Trim();
            NamedPropDef[] slot = NamedProps.Email[i];

            // The slot's first entry gets "display name (address)", the second the literal "SMTP",
            // the third and fourth the bare address, and the fifth an entry id built by
            // MapiIds.OneOffEntryId.
            SetText(n.Tag(slot[0]), dn + " (" + email + ")");
            SetText(n.Tag(slot[1]), "SMTP");
            SetText(n.Tag(slot[2]), email);
            SetText(n.Tag(slot[3]), email);
            uint slotEntryId = n.Tag(slot[4]);
            if (slotEntryId != 0)
            {
                p.Set(slotEntryId, MapiIds.OneOffEntryId(dn, email));
            }

            emailIndices.Add(i);
            // With two e-mails the indices are [0, 1] and the bits are 1 | 2 = 3.
            hasEmailBits |= (1 << i);
        }
        if (emailIndices.Count > 0)
        {
            uint elist = n.Tag(NamedProps.AddressBookProviderEmailList);
            if (elist != 0)
            {
                p.Set(elist, emailIndices.ToArray());
            }

            uint eabt = n.Tag(NamedProps.AddressBookProviderArrayType);
            if (eabt != 0)
            {
                p.Set(eabt, hasEmailBits);
            }
        }

        // Phones go to the first free slot of their own type; the rest fall back to a free generic slot.
        var used = new HashSet<uint>();
        // Phones whose type has no free slot of its own wait here until every phone has had a
        // chance at a typed slot.
        var unmatched = new List<VCardTypedValue>();
        foreach (var ph in c.Phones)
        {
            // FirstOrDefault on the tuple array returns (0, null) when nothing matches, which is
            // why a zero Tag means no slot.
            var slot = PhoneSlots.FirstOrDefault(s => s.Type == ph.Type && !used.Contains(s.Tag));
            if (slot.Tag == 0)
            {
                unmatched.Add(ph);
            }
            else
            {
                used.Add(slot.Tag);
                p.Set(slot.Tag, ph.Value);
            }
        }
        // For three work phones, the first two take the two work slots, and the third falls back
        // to the first free other, home or work slot in table order, which is the first home slot.
        foreach (var ph in unmatched)
        {
            var slot = PhoneSlots.FirstOrDefault(s =>
                (s.Type == "other" || s.Type == "home" || s.Type == "work") && !used.Contains(s.Tag));
            if (slot.Tag == 0)
            {
                // Once no generic slot is free the remaining unmatched phones are dropped.
                break;
            }

            used.Add(slot.Tag);
            p.Set(slot.Tag, ph.Value);
        }

        // The first work address is written both to the named work-address properties and to the
        // plain business tags.
        var work = c.Addresses.FirstOrDefault(a => a.Type == "work");
        if (work is not null)
        {
            SetText(n.Tag(NamedProps.WorkAddressStreet), StreetLines(work));
            SetText(n.Tag(NamedProps.WorkAddressCity), work.City);
            SetText(n.Tag(NamedProps.WorkAddressState), work.Region);
            SetText(n.Tag(NamedProps.WorkAddressPostalCode), work.PostalCode);
            SetText(n.Tag(NamedProps.WorkAddressCountry), work.Country);
            SetText(n.Tag(NamedProps.WorkAddress), Full(work));
            SetText(Street, StreetLines(work));
            SetText(Locality, work.City);
            SetText(StateOrProvince, work.Region);
            SetText(PostalCode, work.PostalCode);
            SetText(Country, work.Country);
            // Set only when a work address exists, and only if the resolver knows the tag.
            uint postalId = n.Tag(NamedProps.PostalAddressId);
            if (postalId != 0)
            {
                p.Set(postalId, 2);
            }
        }

        var home = c.Addresses.FirstOrDefault(a => a.Type == "home");
        if (home is not null)
        {
            SetText(HomeStreet, StreetLines(home));
            SetText(HomeCity, home.City);
            SetText(HomeState, home.Region);
            SetText(HomePostal, home.PostalCode);
            SetText(HomeCountry, home.Country);
            SetText(n.Tag(NamedProps.HomeAddress), Full(home));
        }

        // Any address typed neither work nor home counts as other; only the first one is kept.
        var other = c.Addresses.FirstOrDefault(a => a.Type != "work" && a.Type != "home");
        if (other is not null)
        {
            SetText(OtherStreet, StreetLines(other));
            SetText(OtherCity, other.City);
            SetText(OtherState, other.Region);
            SetText(OtherPostal, other.PostalCode);
            SetText(OtherCountry, other.Country);
            SetText(n.Tag(NamedProps.OtherAddress), Full(other));
        }

        // The first work URL fills both the plain and the named business home page; the first URL
        // of any other type becomes the personal home page.
        var workUrl = c.Urls.FirstOrDefault(u => u.Type == "work");
        if (workUrl is not null)
        {
            SetText(BusinessHomePage, workUrl.Value);
            SetText(n.Tag(NamedProps.BusinessHomePageNamed), workUrl.Value);
        }

        var personalUrl = c.Urls.FirstOrDefault(u => u.Type != "work");
        if (personalUrl is not null)
        {
            SetText(PersonalHomePage, personalUrl.Value);
        }

        // Only the first IM address is written.
        string? im = c.ImAddresses.FirstOrDefault();
        if (im is not null)
        {
            SetText(n.Tag(NamedProps.InstantMessagingAddress), im);
        }

        // Dates that ParseDate rejects are silently skipped rather than written.
        if (ParseDate(c.Birthday) is DateTime birthday)
        {
            p.Set(Birthday, birthday);
        }

        if (ParseDate(c.Anniversary) is DateTime anniversary)
        {
            p.Set(WeddingAnniversary, anniversary);
        }

        // A photo is written only when it has at least one byte.
        byte[]? photo = c.Photo;
        if (photo is { Length: > 0 })
        {
            uint hasPicture = n.Tag(NamedProps.HasPicture);
            if (hasPicture != 0)
            {
                p.Set(hasPicture, true);
            }

            // The attachment always carries the fixed name ContactPicture.jpg and the .jpg
            // extension, while the MIME type comes from the contact; it is marked hidden and
            // flagged as the contact photo.
            var att = new PropertyBag();
            att.Set(TagAttachMethod, 1);
            att.Set(TagAttachLongFilename, "ContactPicture.jpg");
            att.Set(TagAttachFilename, "ContactPicture.jpg");
            att.Set(TagAttachExtension, ".jpg");
            att.Set(TagDisplayName, "ContactPicture.jpg");
            att.Set(TagAttachMimeTag, c.PhotoMimeType);
            att.Set(TagAttachSize, photo.Length);
            att.Set(TagAttachDataBinary, photo);
            att.Set(TagAttachmentContactPhoto, true);
            att.Set(TagAttachmentHidden, true);
            att.Set(TagRenderingPosition, -1);
            // The data bytes are passed alongside the bag as well as stored inside it.
            attachments.Add((att, photo));
        }
    }

    /// <summary>
    /// Returns a UTC DateTime for "yyyy-MM-dd" or "--MM-dd" input and null for blank or malformed
    /// text.
    /// </summary>
    static DateTime? ParseDate(string v)
    {
        if (string.IsNullOrWhiteSpace(v))
        {
            return null;
        }

        // Yearless dates ("--MM-dd") are stored with year 1604.
        if (v.StartsWith("--", StringComparison.Ordinal))
        {
            // "--05-17" becomes "-05-17" after dropping one dash and then "1604-05-17".
            v = "1604" + v[1..];
        }

        // The exact pattern rejects time parts and other layouts; AssumeUniversal with
        // AdjustToUniversal keeps the parsed date from shifting by the local offset.
        if (
            DateTime.TryParseExact(
                v,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var d
            )
        )
        {
            return DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        return null;
    }

    /// <summary>
    /// Inverse of ParseDate: a year of 1604 or earlier is written without a year, so 1604-05-17
    /// becomes "--05-17", and 2001-05-17 stays "2001-05-17".
    /// </summary>
    static string FormatDate(DateTime d) =>
        d.Year > 1604
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : d.ToString("--MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The tags equal the phone constants above, for example MobileTelephone for "cell"; the two
    /// work and two home entries give each of those types a second slot, and array order decides
    /// which slot is filled first in both directions.
    /// </summary>
    static readonly (uint Tag, string Type)[] PhoneSlots =
    [
        (974913567u, "cell"), (973602847u, "work"), (974848031u, "work"), (973668383u, "home"),
        (976158751u, "home"), (975437855u, "fax-work"), (975503391u, "fax-home"), (975241247u, "pager"),
        (975044639u, "car"), (978780191u, "main"), (976093215u, "assistant"), (975110175u, "other"),
    ];

    /// <summary>
    /// Street and extended lines joined with LF, skipping empty ones.
    /// </summary>
    internal static string StreetLines(VCardAddress a) => string.Join("\n",
        new[] { a.Street, a.Extended }.Where(s => s.Length > 0));

    /// <summary>
    /// Overwrites the mapped fields of c from p and attachments; fields that are not mapped, such
    /// as extra IM addresses, keep their current values.
    /// </summary>
    public static void FromMapi(
        PropertyBag p, IReadOnlyList<AttachmentObjectView> attachments, VCardContact c, MapiNamedResolver n)
    {
        // Reads a tag as text after WithType replaces its type with 0x001F; returns null for tag
        // 0, a missing property or a non-string value.
        static string? S(PropertyBag p, uint tag) =>
            tag == 0 ? null
                : (p.Get(PropType.WithType(tag, 0x001F)) is { } v ? v.Value as string : null);

        c.GivenName  = S(p, GivenName) ?? "";
        c.FamilyName = S(p, Surname) ?? "";
        c.MiddleName = S(p, MiddleName) ?? "";
        c.Prefix     = S(p, DisplayNamePrefix) ?? "";
        c.Suffix     = S(p, Generation) ?? "";
        c.Nickname   = S(p, Nickname) ?? "";
        c.Organization = S(p, CompanyName) ?? "";
        c.Title        = S(p, Title) ?? "";
        c.Department   = S(p, DepartmentName) ?? "";

        c.Spouse      = S(p, SpouseName) ?? "";
        c.ManagerName = S(p, ManagerName) ?? "";
        c.AssistantName = S(p, Assistant) ?? "";

        // Children are read with the tag as it stands, not through S, and become empty unless the
        // value is a string array.
        c.Children = p.Get(ChildrensNames) is { } kids && kids.Value is string[] s2
            ? [.. s2]
            : [];

        // Display name first, then subject, then the joined name parts; Prefix "Dr", GivenName "A"
        // and FamilyName "B" give "Dr A B".
        string? display = S(p, TagDisplayName) ?? S(p, TagSubject);
        string partsName = string.Join(
            " ",
            new[] { c.Prefix, c.GivenName, c.MiddleName, c.FamilyName, c.Suffix }.Where(s => s.Length > 0)
        );
        c.FullName = !string.IsNullOrWhiteSpace(display) ? display : partsName;

        string? body = S(p, TagBody);
        c.Note = body != null && !string.IsNullOrWhiteSpace(body) ? body.Trim() : "";

        // When the keywords tag does not resolve, the existing categories are left untouched.
        if (n.Tag(NamedProps.Keywords) is var kwTag && kwTag != 0)
        {
            c.Categories = p.Get(kwTag) is { } catcat && catcat.Value is string[] s
                ? [.. s]
                : [];
        }

        // The old e-mail types are kept by slot position so a round trip does not change them; the
        // list itself is rebuilt from the third entry of each slot.
        var emailTypes = c.Emails.Select(e => e.Type).ToList();
        var updNames = new List<VCardTypedValue>();
        for (int i = 0; i < 3; i++)
        {
            string? a = S(p, n.Tag(NamedProps.Email[i][2]));
            // Blank values and values without '@' are skipped.
            if (!string.IsNullOrWhiteSpace(a) && a.Contains('@'))
            {
                // The type is the old type at this slot index, or "work" for slot 0 and "home" for
                // the others when the contact had fewer e-mails.
                updNames.Add(new VCardTypedValue(
                    i < emailTypes.Count ? emailTypes[i]
                        : (i == 0 ? "work" : "home"), a.Trim()
                ));
            }
        }
        c.Emails = updNames;

        // Phones are rebuilt in PhoneSlots order with the type from the table, so every filled
        // slot yields one trimmed phone.
        c.Phones =
        [
            .. PhoneSlots.Select(s => (s.Type, Value: S(p, s.Tag)))
                .Where(x => !string.IsNullOrWhiteSpace(x.Value))
                .Select(x => new VCardTypedValue(x.Type, x.Value!.Trim())),
        ];

        var addrs = new List<VCardAddress>();
        // Each work field prefers the named property and falls back to the plain business tag of
        // the same field.
        var work = new VCardAddress(
            "work",
            S(p, n.Tag(NamedProps.WorkAddressStreet)) ?? S(p, Street) ?? "",
            S(p, n.Tag(NamedProps.WorkAddressCity)) ?? S(p, Locality) ?? "",
            S(p, n.Tag(NamedProps.WorkAddressState)) ?? S(p, StateOrProvince) ?? "",
            S(p, n.Tag(NamedProps.WorkAddressPostalCode)) ?? S(p, PostalCode) ?? "",
            S(p, n.Tag(NamedProps.WorkAddressCountry)) ?? S(p, Country) ?? "",
            "",
            ""
        );
        var home = new VCardAddress(
            "home",
            S(p, HomeStreet) ?? "",
            S(p, HomeCity) ?? "",
            S(p, HomeState) ?? "",
            S(p, HomePostal) ?? "",
            S(p, HomeCountry) ?? "",
            "",
            ""
        );
        var other = new VCardAddress(
            "other",
            S(p, OtherStreet) ?? "",
            S(p, OtherCity) ?? "",
            S(p, OtherState) ?? "",
            S(p, OtherPostal) ?? "",
            S(p, OtherCountry) ?? "",
            "",
            ""
        );
        // Addresses whose fields are all empty, according to IsEmpty, are left out, in the order
        // work, home, other.
        foreach (var a in new[] { work, home, other })
        {
            if (!a.IsEmpty)
            {
                addrs.Add(a);
            }
        }
        c.Addresses = addrs;

        var urls = new List<VCardTypedValue>();
        // The plain business home page wins over the named one; the personal page comes back typed
        // as "home", whatever its type was in ToMapi.
        if ((S(p, BusinessHomePage) ?? S(p, n.Tag(NamedProps.BusinessHomePageNamed))) is { Length: > 0 } bh)
        {
            urls.Add(new VCardTypedValue("work", bh));
        }

        if (S(p, PersonalHomePage) is { Length: > 0 } ph2)
        {
            urls.Add(new VCardTypedValue("home", ph2));
        }

        c.Urls = urls;

        if (S(p, n.Tag(NamedProps.InstantMessagingAddress)) is { Length: > 0 } im)
        {
            // The stored IM address replaces only the first entry; later ones are kept.
            c.ImAddresses = new List<string> { im }
                .Concat(c.ImAddresses.Skip(1))
                .ToList();
        }

        // Only DateTime values are read; anything else clears the date to "".
        c.Birthday = p.Get(Birthday) is { Value: DateTime d4 }
            ? FormatDate(d4)
            : "";
        c.Anniversary = p.Get(WeddingAnniversary) is { Value: DateTime d5 }
            ? FormatDate(d5)
            : "";

        // The first contact-photo attachment is used only when it holds 1 to 512 * 1024 bytes; a
        // larger one leaves c.Photo as it was.
        var photo = attachments.FirstOrDefault(a => a.IsContactPhoto);
        if (photo is not null && photo.Data.Length is > 0 and <= 512 * 1024)
        {
            c.Photo = photo.Data;
            c.PhotoMimeType = photo.MimeType ?? "image/jpeg";
        }
        else if (!attachments.Any(a => a.IsContactPhoto))
        {
            // Reached only when no contact-photo attachment exists, and clears the photo only if
            // the has-picture flag is explicitly false; otherwise c.Photo is left unchanged.
            uint flag = n.Tag(NamedProps.HasPicture);
            if (flag != 0
                && p.Get(flag) is { Value: bool b } && !b)
            {
                c.Photo = null;
            }
        }
    }
}
