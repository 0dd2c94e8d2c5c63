/*
 * Converts contacts between the shared VCardContact record and EWS Contact XML in both directions.
 * ToEws flattens a record into the ordered child elements of a Contact item. ApplyFromEws merges
 * an item back onto an existing record, changing only fields whose elements are present, and
 * ClearField empties one field named by a field URI. Emails, IM addresses, phones and physical
 * addresses are matched to numbered or named slots by position and type. SetPhone reuses
 * AssignPhoneKeys, so reading a phone key back touches the same number ToEws wrote under that key.
 * Birthday and anniversary conversion goes through the ActiveSync mapper's date helpers.
 */
namespace Evribex.Protocols.Ews;

using System.Globalization;
using System.Xml.Linq;
using Evribex.Protocols.ActiveSync;
using Evribex.Protocols.Contacts;

/// <summary>
/// Two-way translation between the shared <see cref="VCardContact"/> record
/// and EWS <c>Contact</c> items. EWS's data model is the closest of the
/// supported protocols: it has distinct <c>FileAs</c>, *structured*
/// <c>CompleteName</c>, per-key email/phone keys and vCard-shaped
/// im-addresses, so the round-trip is nearly lossless.
/// </summary>
public static class EwsContactMapper
{
    /// <summary>
    /// Every element ToEws creates is qualified with this namespace, as are the names it uses for
    /// the photo attachment.
    /// </summary>
    private static readonly XNamespace T = EwsXml.T;

    /// <summary>EWS telephone keys, ordered by priority for reverse mapping.</summary>
    public static readonly (string Ews, string Type)[] PhoneKeys =
    {
        ("BusinessPhone", "work"), ("BusinessPhone2", "work"),
        ("HomePhone", "home"), ("HomePhone2", "home"),
        ("MobilePhone", "cell"),
        ("BusinessFax", "fax-work"), ("HomeFax", "fax-home"),
        ("Pager", "pager"), ("CarPhone", "car"),
        ("CompanyMainPhone", "main"), ("AssistantPhone", "assistant"),
        ("OtherTelephone", "other"), ("PrimaryPhone", "pref"),
        ("RadioPhone", "radio"), ("Callback", "callback"),
        ("Isdn", "isdn"), ("OtherFax", "fax"), ("Telex", "telex"),
        ("TtyTddPhone", "textphone"),
    };

    /// <summary>EWS physical-address slots (fixed three).</summary>
    private static readonly (string Ews, string Type)[] AddressKeys =
    {
        ("Business", "work"), ("Home", "home"), ("Other", "other"),
    };

    /// <summary>Builds the EWS child elements of a <c>Contact</c> (or an Update's Fields).</summary>
    public static List<XElement> ToEws(VCardContact c, string itemId, string changeKey, string parentFolderId, DateTimeOffset lastModifiedUtc, string? photoAttachmentId)
    {
        // One value feeds Subject, DisplayName and CompleteName/FullName, so all three always
        // agree in the output.
        string displayName = c.DisplayName;
        List<XElement> list = new List<XElement>();
        list.Add(new XElement(T + "ItemId", new XAttribute("Id", itemId), new XAttribute("ChangeKey", changeKey)));
        list.Add(new XElement(T + "ParentFolderId", new XAttribute("Id", parentFolderId)));
        list.Add(new XElement(T + "ItemClass", "IPM.Contact"));
        // Subject and Body are added even when empty, unlike the optional fields further down,
        // which go through Factory and are skipped when blank.
        list.Add(new XElement(T + "Subject", EwsXml.Sanitize(displayName)));
        list.Add(new XElement(T + "Sensitivity", "Normal"));
        list.Add(new XElement(T + "Body", new XAttribute("BodyType", "Text"), EwsXml.Sanitize(c.Note)));

        // The attachment element needs both photo bytes and a caller-supplied attachment id; Size
        // is the photo's byte count formatted with the invariant culture.
        if (c.Photo is { Length: > 0 } && photoAttachmentId is not null)
        {
            list.Add(new XElement(T + "Attachments",
                new XElement(T + "FileAttachment",
                    new XElement(T + "AttachmentId", new XAttribute("Id", photoAttachmentId)),
                    new XElement(T + "Name", "ContactPicture.jpg"),
                    new XElement(T + "ContentType", c.PhotoMimeType),
                    new XElement(T + "Size", c.Photo.Length.ToString(CultureInfo.InvariantCulture)),
                    new XElement(T + "IsInline", "false"),
                    new XElement(T + "IsContactPhoto", "true"))
            ));
        }
        // The same lastModifiedUtc stamps DateTimeReceived, DateTimeCreated and LastModifiedTime.
        list.Add(new XElement(T + "DateTimeReceived", EwsXml.FormatDateTime(lastModifiedUtc)));
        // Categories is always written, as an empty element when the record has none.
        list.Add(new XElement(T + "Categories", c.Categories.Select(s => new XElement(T + "String", EwsXml.Sanitize(s)))));
        list.Add(new XElement(T + "Importance", "Normal"));
        list.Add(new XElement(T + "DateTimeCreated", EwsXml.FormatDateTime(lastModifiedUtc)));
        // HasAttachments and HasPicture are derived from the photo bytes alone.
        list.Add(new XElement(T + "HasAttachments", EwsXml.FormatBool(c.Photo is { Length: > 0 })));
        list.Add(new XElement(T + "LastModifiedTime", EwsXml.FormatDateTime(lastModifiedUtc)));

        // - Simple scalars.
        Factory("FileAs", FileAs(c));
        // Factory and FactoryComplete are local functions declared at the end of this method; each
        // trims a value and adds nothing when it is null or whitespace.
        Factory("DisplayName", displayName);
        Factory("GivenName", c.GivenName);
        Factory("MiddleName", c.MiddleName);
        Factory("Nickname", c.Nickname);
        // complete must be assigned before the first FactoryComplete call, because that local
        // function captures it.
        XElement complete = new XElement(T + "CompleteName");
        FactoryComplete("Title", c.Prefix);
        FactoryComplete("FirstName", c.GivenName);
        FactoryComplete("MiddleName", c.MiddleName);
        FactoryComplete("LastName", c.FamilyName);
        FactoryComplete("Suffix", c.Suffix);
        FactoryComplete("FullName", displayName);
        FactoryComplete("Nickname", c.Nickname);
        FactoryComplete("YomiFirstName", c.PhoneticGivenName);
        FactoryComplete("YomiLastName", c.PhoneticFamilyName);
        // CompleteName is only added when at least one of its parts was non-blank, so a record
        // with no name parts produces no empty element.
        if (complete.HasElements)
        {
            list.Add(complete);
        }
        Factory("CompanyName", c.Organization);
        // - Email addresses (EmailAddress1..3).
        if (c.Emails.Count > 0)
        {
            // Emails are keyed purely by list position, EmailAddress1 to EmailAddress3; their
            // types are not written and any beyond the third are dropped.
            list.Add(new XElement(T + "EmailAddresses",
                c.Emails.Take(3).Select((e, i) => new XElement(T + "Entry",
                    new XAttribute("Key", "EmailAddress" + (i + 1)),
                    EwsXml.Sanitize(e.Value)))));
        }
        List<XElement> addresses = new List<XElement>();

        foreach ((string ews, string type) in AddressKeys)
        {
            // Each slot takes the first address of its type. The Other slot falls back to the
            // first address whose type is none of work, home or other. For addresses typed home
            // and postal, Home gets the first, Other gets the postal one, and Business is skipped.
            VCardAddress? address = c.Addresses.FirstOrDefault(a => a.Type.Equals(type, StringComparison.OrdinalIgnoreCase)) ?? (ews == "Other" ? c.Addresses.FirstOrDefault(a => !AddressKeys.Any(k => k.Type.Equals(a.Type, StringComparison.OrdinalIgnoreCase))) : null);
            // Skipping empty addresses keeps an Entry with no parts out of the output.
            if (address is null || address.IsEmpty)
            {
                continue;
            }
            XElement entry = new XElement(T + "Entry", new XAttribute("Key", ews));

            // AddPart writes a trimmed part only when it has text, so entries list only the parts
            // that are set.
            void AddPart(string name, string? ft)
            {
                if (!String.IsNullOrWhiteSpace(ft))
                {
                    entry.Add(new XElement(T + name, EwsXml.Sanitize(ft.Trim())));
                }
            }
            // Only these five parts reach EWS; Region is written under the EWS name State.
            AddPart("Street", address.Street);
            AddPart("City", address.City);
            AddPart("State", address.Region);
            AddPart("CountryOrRegion", address.Country);
            AddPart("PostalCode", address.PostalCode);
            addresses.Add(entry);
        }

        // PhysicalAddresses is omitted entirely when no slot produced an entry.
        if (addresses.Count > 0)
        {
            list.Add(new XElement(T + "PhysicalAddresses", addresses));
        }
        // - Phone numbers.
        List<XElement> phones = AssignPhoneKeys(c.Phones)
            .Select(a => new XElement(T + "Entry", new XAttribute("Key", a.Key), EwsXml.Sanitize(c.Phones[a.Index].Value)))
            .ToList();

        // AssignPhoneKeys may drop numbers once every key is used, so phones can hold fewer
        // entries than the record.
        if (phones.Count > 0)
        {
            list.Add(new XElement(T + "PhoneNumbers", phones));
        }

        Factory("AssistantName", c.AssistantName);
        // A null result means the date is unset, and then no Birthday element is written.
        string? birthday = VCardDateToEws(c.Birthday);
        if (birthday is not null)
        {
            list.Add(new XElement(T + "Birthday", birthday));
        }
        // - Web page (first URL).
        Factory("BusinessHomePage", c.Urls.FirstOrDefault()?.Value ?? string.Empty);
        if (c.Children.Count > 0)
        {
            list.Add(new XElement(T + "Children", c.Children.Select(k => new XElement(T + "String", EwsXml.Sanitize(k)))));
        }
        Factory("Department", c.Department);
        // Suffix is written twice, here as Generation and above as CompleteName/Suffix.
        Factory("Generation", c.Suffix);
        // - Instant messaging (channels 1..3) and single-valued scalars.
        if (c.ImAddresses.Count > 0)
        {
            // Only the first three IM addresses are written, with the xmpp scheme that ToImpp
            // restores stripped.
            list.Add(new XElement(T + "ImAddresses", c.ImAddresses.Take(3).Select((a, i) => new XElement(T + "Entry", new XAttribute("Key", "ImAddress" + (i + 1)), EwsXml.Sanitize(FromImpp(a))))));
        }
        Factory("JobTitle", c.Title);
        Factory("Manager", c.ManagerName);
        Factory("SpouseName", c.Spouse);
        // Surname carries the family name; CompleteName/LastName above repeats it.
        Factory("Surname", c.FamilyName);
        string? anniversary = VCardDateToEws(c.Anniversary);
        if (anniversary is not null)
        {
            list.Add(new XElement(T + "WeddingAnniversary", anniversary));
        }
        // Like HasAttachments, HasPicture reflects only whether photo bytes exist.
        list.Add(new XElement(T + "HasPicture", EwsXml.FormatBool(c.Photo is { Length: > 0 })));
        return list;

        void Factory(string name, string? value)
        {
            if (!String.IsNullOrWhiteSpace(value))
            {
                list.Add(new XElement(T + name, EwsXml.Sanitize(value.Trim())));
            }
        }
        void FactoryComplete(string name, string? value)
        {
            if (!String.IsNullOrWhiteSpace(value))
            {
                complete.Add(new XElement(T + name, EwsXml.Sanitize(value.Trim())));
            }
        }
    }

    /// <summary><c>FileAs</c> per the common convention: "Last, First" when both known.</summary>
    public static string FileAs(VCardContact c)
    {
        if (c.FamilyName.Length > 0 && c.GivenName.Length > 0)
        {
            return c.FamilyName + ", " + c.GivenName;
        }
        return c.DisplayName.Length > 0 ? c.DisplayName : c.Organization;
    }

    /// <summary>
    /// Applies an EWS <c>Contact</c> item onto an existing record. Structured
    /// name parts populate the first/middle/last/title/suffix fields directly,
    /// so an EWS-to-EWS round-trip is lossless.
    /// </summary>
    public static void ApplyFromEws(XElement item, VCardContact c)
    {
        // Only elements present in the item change the record. A present but empty element sets
        // the field to an empty string, while an absent one leaves it as it was.
        void Set(string name, Action<string> set)
        {
            XElement? e = EwsXml.Child(item, name);
            if (e is not null)
            {
                set(e.Value.Trim());
            }
        }
        Set("GivenName", v => c.GivenName = v);
        Set("MiddleName", v => c.MiddleName = v);
        Set("Surname", v => c.FamilyName = v);
        Set("Nickname", v => c.Nickname = v);
        Set("CompanyName", v => c.Organization = v);
        Set("Department", v => c.Department = v);
        Set("JobTitle", v => c.Title = v);
        Set("AssistantName", v => c.AssistantName = v);
        Set("Manager", v => c.ManagerName = v);
        Set("SpouseName", v => c.Spouse = v);
        // Generation is read into Suffix first, so a CompleteName/Suffix element below overrides
        // it.
        Set("Generation", v => c.Suffix = v);
        // Only Title and Suffix are taken from CompleteName; the first, middle and last names come
        // from the top-level GivenName, MiddleName and Surname elements.
        XElement? complete = EwsXml.Child(item, "CompleteName");
        if (complete is not null)
        {
            XElement? title = EwsXml.Child(complete, "Title");
            if (title is not null)
            {
                c.Prefix = title.Value.Trim();
            }
            XElement? suffix = EwsXml.Child(complete, "Suffix");
            if (suffix is not null)
            {
                c.Suffix = suffix.Value.Trim();
            }
        }
        XElement? body = EwsXml.Child(item, "Body");
        if (body is not null)
        {
            // Body text extraction is shared with the calendar mapper.
            c.Note = EwsCalendarMapper.BodyText(body);
        }
        XElement? cats = EwsXml.Child(item, "Categories");
        if (cats is not null)
        {
            // Categories replaces the whole list, with entries trimmed and blank ones discarded.
            c.Categories = EwsXml.Children(cats, "String").Select(s => s.Value.Trim()).Where(s => s.Length > 0).ToList();
        }
        XElement? kids = EwsXml.Child(item, "Children");
        if (kids is not null)
        {
            c.Children = EwsXml.Children(kids, "String").Select(s => s.Value.Trim()).Where(s => s.Length > 0).ToList();
        }
        XElement? bday = EwsXml.Child(item, "Birthday");
        if (bday is not null)
        {
            c.Birthday = EwsDateToVCard(bday.Value);
        }
        XElement? ann = EwsXml.Child(item, "WeddingAnniversary");
        if (ann is not null)
        {
            c.Anniversary = EwsDateToVCard(ann.Value);
        }
        XElement? web = EwsXml.Child(item, "BusinessHomePage");
        if (web is not null)
        {
            string url = web.Value.Trim();
            List<VCardTypedValue> rest = c.Urls.Skip(1).ToList();
            // A non-empty page replaces the first URL, keeping that URL's type or defaulting to
            // work. An empty page removes the first URL. With [home a, work b], the value c gives
            // [home c, work b], and an empty value gives [work b].
            c.Urls = url.Length > 0 ? [new VCardTypedValue(c.Urls.FirstOrDefault()?.Type ?? "work", url), .. rest] : rest;
        }
        foreach (XElement entry in EwsXml.Children(EwsXml.Child(item, "EmailAddresses"), "Entry"))
        {
            // Keys map to 0-based slots. Entries are applied in document order against the list as
            // it stands, so a removal shifts the slots that later keys refer to.
            if (TryIndex(EwsXml.Attr(entry, "Key"), "EmailAddress", out var index))
            {
                string v = BareAddress(entry.Value);
                // An existing slot keeps its type; a new one is typed work for slot 0 and other
                // otherwise. An empty address removes the slot through SetSlot.
                SetSlot(c.Emails, index, v.Length == 0 ? null : new VCardTypedValue(index < c.Emails.Count ? c.Emails[index].Type : index == 0 ? "work" : "other", v));
            }
        }
        foreach (XElement entry in EwsXml.Children(EwsXml.Child(item, "ImAddresses"), "Entry"))
        {
            if (TryIndex(EwsXml.Attr(entry, "Key"), "ImAddress", out var index))
            {
                string v = entry.Value.Trim();

                // The list is padded with empty strings only when there is a value to store, so
                // that the target index exists.
                while (c.ImAddresses.Count <= index && v.Length > 0)
                {
                    c.ImAddresses.Add(string.Empty);
                }
                if (index < c.ImAddresses.Count)
                {
                    // Empties are removed after every entry. With no IM addresses, ImAddress2 set
                    // to bob pads to two slots, stores xmpp:bob at index 1, and ends as the single
                    // first entry.
                    c.ImAddresses[index] = v.Length == 0 ? string.Empty : ToImpp(v);
                }
                c.ImAddresses = c.ImAddresses.Where(s => s.Length > 0).ToList();
            }
        }
        foreach (XElement entry in EwsXml.Children(EwsXml.Child(item, "PhoneNumbers"), "Entry"))
        {
            // Each phone key is resolved by SetPhone; an empty value removes the number that key
            // maps to.
            SetPhone(c, EwsXml.Attr(entry, "Key"), entry.Value.Trim());
        }

        foreach (XElement entry in EwsXml.Children(EwsXml.Child(item, "PhysicalAddresses"), "Entry"))
        {
            (string Ews, string Type) key = AddressKeys.FirstOrDefault(k => k.Ews == EwsXml.Attr(entry, "Key"));
            // Keys other than Business, Home and Other yield the default tuple with a null Ews and
            // are ignored.
            if (key.Ews is null)
            {
                continue;
            }
            // The lookup mirrors ToEws, including the Other slot's fallback to the first address
            // of a non-standard type, so the entry updates the address it came from.
            int i = c.Addresses.FindIndex(a => a.Type.Equals(key.Type, StringComparison.OrdinalIgnoreCase));
            if (i < 0 && key.Ews == "Other")
            {
                i = c.Addresses.FindIndex(a => !AddressKeys.Any(k => k.Type.Equals(a.Type, StringComparison.OrdinalIgnoreCase)));
            }
            // When no address matches, a new one of the slot's type is started with every part
            // empty.
            VCardAddress address = i >= 0 ? c.Addresses[i] : new VCardAddress(key.Type, "", "", "", "", "", "", "");

            // A part whose element is absent keeps its current value; a present element replaces
            // it, even with an empty string.
            string? Part(string name, string current)
            {
                XElement? child = EwsXml.Child(entry, name);
                return child is null ? current : child.Value.Trim();
            }
            // The with-expression builds a new address record; only the five EWS-mapped parts are
            // replaced.
            var updated = address with
            {
                Street = Part("Street", address.Street),
                City = Part("City", address.City),
                Region = Part("State", address.Region),
                Country = Part("CountryOrRegion", address.Country),
                PostalCode = Part("PostalCode", address.PostalCode),
            };
            if (i >= 0)
            {
                c.Addresses[i] = updated;
            } else {
                c.Addresses.Add(updated);
            }
            // Addresses that IsEmpty reports as empty are dropped after each entry, so clearing
            // every part of a slot removes that address.
            c.Addresses = c.Addresses.Where(a => !a.IsEmpty).ToList();
        }
        // - DisplayName reflects into FullName only when no structured name
        //   was supplied (structured parts take precedence; they feed recomputed FullName).
        XElement? display = EwsXml.Child(item, "DisplayName");
        // FullName is recomputed from the merged record, which can include name parts this item
        // did not carry. Prefix Dr, given name Ann and family name Lee, with no middle name or
        // suffix, give Dr Ann Lee. With neither names nor a display name, FullName is left
        // unchanged.
        if (display is not null && display.Value.Trim().Length > 0 && c.GivenName.Length == 0 && c.FamilyName.Length == 0)
        {
            c.FullName = display.Value.Trim();
        }
        else if (c.GivenName.Length > 0 || c.FamilyName.Length > 0)
        {
            c.FullName = String.Join(' ', new[] { c.Prefix, c.GivenName, c.MiddleName, c.FamilyName, c.Suffix }.Where(s => s.Length > 0));
        }
    }

    /// <summary>Clears a named field (for <c>DeleteItemField</c>).</summary>
    public static void ClearField(VCardContact c, string fieldUri, string? fieldIndex)
    {
        // Any namespace prefix before the first colon is dropped, so contacts:GivenName and
        // GivenName are handled alike.
        string name = fieldUri.Contains(':') ? fieldUri.Substring(fieldUri.IndexOf(':') + 1) : fieldUri;

        // Names not listed here, and not starting with PhysicalAddress, are ignored.
        switch (name)
        {
            case "GivenName":
                c.GivenName = string.Empty;
                break;
            case "MiddleName":
                c.MiddleName = string.Empty;
                break;
            case "Surname":
                c.FamilyName = string.Empty;
                break;
            case "Nickname":
                c.Nickname = string.Empty;
                break;
            case "CompanyName":
                c.Organization = string.Empty;
                break;
            case "Department":
                c.Department = string.Empty;
                break;
            case "JobTitle":
                c.Title = string.Empty;
                break;
            case "Birthday":
                c.Birthday = string.Empty;
                break;
            case "WeddingAnniversary":
                c.Anniversary = string.Empty;
                break;
            case "Body":
                c.Note = string.Empty;
                break;
            case "Categories":
                c.Categories = new List<string>();
                break;
            // Only the first URL is removed, because ToEws writes only that one as
            // BusinessHomePage.
            case "BusinessHomePage":
                c.Urls = c.Urls.Skip(1).ToList();
                break;
            case "AssistantName":
                c.AssistantName = string.Empty;
                break;
            case "Manager":
                c.ManagerName = string.Empty;
                break;
            case "SpouseName":
                c.Spouse = string.Empty;
                break;
            // fieldIndex carries the full key, such as EmailAddress2. Removing it shifts later
            // emails down one slot.
            case "EmailAddress":
                if (TryIndex(fieldIndex, "EmailAddress", out var e1))
                {
                    SetSlot(c.Emails, e1, null);
                }
                break;
            // fieldIndex is an EWS phone key such as HomePhone2; SetPhone with an empty value
            // removes the number mapped to it.
            case "PhoneNumber":
                if (fieldIndex is not null)
                {
                    SetPhone(c, fieldIndex, string.Empty);
                }
                break;
            // Removing an entry shifts the IM addresses after it down one slot.
            case "ImAddress":
                if (TryIndex(fieldIndex, "ImAddress", out var e2) && e2 < c.ImAddresses.Count)
                {
                    c.ImAddresses.RemoveAt(e2);
                }
                break;
            default:
                if (name.StartsWith("PhysicalAddress", StringComparison.Ordinal))
                {
                    // An unmatched fieldIndex gives the default tuple, whose Type is null, so
                    // nothing is removed. Every address of the matched type is removed, not only
                    // the first.
                    string? type = AddressKeys.FirstOrDefault(k => k.Ews == fieldIndex).Type;

                    if (type is not null)
                    {
                        c.Addresses.RemoveAll(a => a.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
                    }
                }
                break;
        }
    }

    /// <summary>Sets one phone number from its EWS key, preserving slot order.</summary>
    private static void SetPhone(VCardContact c, string? key, string value)
    {
        (string Ews, string Type) slot = PhoneKeys.FirstOrDefault(k => k.Ews == key);
        // Keys not in PhoneKeys are ignored.
        if (slot.Ews is null)
        {
            return;
        }
        // occurrence is the key's position among the keys of its type. HomePhone2 sits second in
        // the home group [HomePhone, HomePhone2], so its occurrence is 1.
        int occurrence = PhoneKeys.Where(k => k.Type == slot.Type).Select(k => k.Ews).ToList().IndexOf(key!);
        List<(VCardTypedValue V, int Index)> sameType = c.Phones.Select((p, i) => (p, i))
            .Where(x => x.p.Type.Equals(slot.Type, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // An occurrence past the existing numbers of that type first updates the phone that ToEws
        // wrote to that generic key, if any; otherwise it appends rather than padding, so
        // setting HomePhone2 on a record with no home number adds it as the first home number.
        if (occurrence < sameType.Count)
        {
            if (value.Length == 0)
            {
                c.Phones.RemoveAt(sameType[occurrence].Index);
            } else {
                // The replaced phone takes the slot's lowercase type, so a phone typed HOME
                // becomes home.
                c.Phones[sameType[occurrence].Index] = new VCardTypedValue(slot.Type, value);
            }
        }
        else if (CatchAllPhoneIndex(c.Phones, slot.Ews) is var other && other >= 0)
        {
            if (value.Length == 0)
            {
                c.Phones.RemoveAt(other);
            } else {
                // A number reached through its fallback key keeps its original type, because that
                // type had no typed slot of its own.
                c.Phones[other] = new VCardTypedValue(c.Phones[other].Type, value);
            }
        }
        else if (value.Length > 0)
        {
            c.Phones.Add(new VCardTypedValue(slot.Type, value));
        }
    }

    /// <summary>Index of the phone that ToEws writes to a generic key as a fallback, or -1.</summary>
    private static int CatchAllPhoneIndex(List<VCardTypedValue> phones, string key)
        => AssignPhoneKeys(phones).Find(a => a.Key == key) is { Key: not null } found ? found.Index : -1;

    /// <summary>
    /// The EWS key each phone is written under, typed phones first in list order: a phone takes the
    /// first free key of its type. Phones that found no typed slot fall back to the four generic
    /// keys, taken in table order: BusinessPhone2, HomePhone2, OtherTelephone, PrimaryPhone. Once
    /// all four are used the remaining numbers are dropped.
    /// </summary>
    private static List<(int Index, string Key)> AssignPhoneKeys(List<VCardTypedValue> phones)
    {
        // Phones are keyed in two passes: typed phones claim keys first, and catch-all phones then
        // take what is left.
        List<(int Index, string Key)> assigned = new List<(int Index, string Key)>();
        HashSet<string> usedKeys = new HashSet<string>(StringComparer.Ordinal);
        List<int> catchAll = new List<int>();
        for (int i = 0; i < phones.Count; i++)
        {
            (string Ews, string Type) slot = PhoneKeys.FirstOrDefault(k => k.Type.Equals(phones[i].Type, StringComparison.OrdinalIgnoreCase) && !usedKeys.Contains(k.Ews));
            // A phone whose type has no free key goes to the second pass. That covers unknown
            // types and, for example, a third work number once BusinessPhone and BusinessPhone2
            // are taken.
            if (slot.Ews is null)
            {
                catchAll.Add(i);
                continue;
            }
            usedKeys.Add(slot.Ews);
            assigned.Add((i, slot.Ews));
        }
        // Take work phones a, b and c plus a phone d of unknown type. a and b get BusinessPhone
        // and BusinessPhone2. In the second pass c gets HomePhone2 and d gets OtherTelephone.
        foreach (int i in catchAll)
        {
            (string Ews, string Type) slot = PhoneKeys.FirstOrDefault(k => !usedKeys.Contains(k.Ews) && (k.Ews == "OtherTelephone" || k.Ews == "BusinessPhone2" || k.Ews == "HomePhone2" || k.Ews == "PrimaryPhone"));
            if (slot.Ews is null)
            {
                // With every generic key used, the remaining catch-all phones get no key.
                break;
            }
            usedKeys.Add(slot.Ews);
            assigned.Add((i, slot.Ews));
        }
        return assigned;
    }

    /// <summary>Sets or clears element <paramref name="index"/> of a list (null value clears).</summary>
    private static void SetSlot(List<VCardTypedValue> list, int index, VCardTypedValue? value)
    {
        // Removal shifts later elements down. An index past the end appends the value at the end
        // rather than placing it at that index.
        if (index < list.Count)
        {
            if (value is null)
            {
                list.RemoveAt(index);
            } else {
                list[index] = value;
            }
        }
        else if (value is not null)
        {
            list.Add(value);
        }
    }

    /// <summary>Parses "EmailAddress1"-style keys into a 0-based index.</summary>
    private static bool TryIndex(string? key, string prefix, out int index)
    {
        // index stays -1 on failure. NumberStyles.None rejects signs and whitespace, and only 1 to
        // 3 are accepted, so ImAddress2 gives 1 while EmailAddress4 fails.
        index = -1;

        return key is not null && key.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(key.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 3 && (index = n - 1) >= 0;
    }

    /// <summary>Strips a "SMTP:" prefix and display name around an email address.</summary>
    private static string BareAddress(string raw)
    {
        string v = raw.Trim();

        // The smtp: prefix check ignores case, so SMTP: is stripped too.
        if (v.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase))
        {
            v = v.Substring(5);
        }
        int open = v.IndexOf('<'), close = v.IndexOf('>');

        // Only the text between the first < and the first > after it is kept, so Name <addr>
        // yields addr.
        if (open >= 0 && close > open)
        {
            v = v.Substring(open + 1, close - open - 1);
        }
        return v.Trim();
    }

    /// <summary>Wraps a plain IM handle as an xmpp:-style URI if it has no scheme.</summary>
    private static string ToImpp(string v) => v.Contains(':') ? v : "xmpp:" + v;

    /// <summary>Strips the xmpp scheme back to the bare handle.</summary>
    private static string FromImpp(string uri)
    {
        int colon = uri.IndexOf(':');
        // colon > 0 leaves a value that begins with a colon unchanged.
        if (colon > 0)
        {
            string scheme = uri.Substring(0, colon);
            // The match is case-sensitive; XMPP: values and other schemes are returned whole.
            if (scheme == "xmpp")
            {
                return uri.Substring(colon + 1);
            }
        }
        return uri;
    }

    /// <summary>vCard date ("YYYY-MM-DD") ⇒ EWS date-time, null when unset.</summary>
    private static string? VCardDateToEws(string vcard)
    {
        // The ActiveSync conversion is reused, and a trailing .000Z is shortened to Z. An empty
        // result means unset and becomes null.
        string eas = EasContactMapper.VCardDateToEas(vcard);
        return String.IsNullOrEmpty(eas) ? null : eas.Replace(".000Z", "Z");
    }

    /// <summary>EWS date-time ⇒ vCard "YYYY-MM-DD"; empty when unset.</summary>
    private static string EwsDateToVCard(string raw)
        => EasContactMapper.EasDateToVCard(raw.Trim());
}
