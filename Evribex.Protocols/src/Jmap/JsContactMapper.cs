/*
 * Converts stored vCard text into JSContact JSON objects on read, and applies a posted JSContact
 * object back onto the stored vCard on write. Reading parses the card twice. VCardContact.Parse
 * supplies the modelled fields, and Lines supplies raw unfolded lines for properties the parser
 * does not expose (KIND, MEMBER, REV, PRODID, JSPROP). Writing resets every modelled field on the
 * parsed contact and refills it from the JSON. It then renders the contact with ToVCard, passing
 * the other raw lines through, and inserts regenerated kind, member and JSPROP lines before
 * END:VCARD. JSPROP lines hold top-level Card properties that have no vCard slot as escaped JSON,
 * and ToJsContact merges them back, so those properties survive a round trip.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evribex.Protocols.Contacts;

namespace Evribex.Protocols.Jmap;

/// <summary>
/// Maps between a vCard and its JSContact (RFC 9553) object form, for JMAP for Contacts (RFC 9610).
/// The vCard stays the source of truth at rest; the JSON form is produced on read and applied over the stored card on write.
/// </summary>
public static class JsContactMapper
{
  /// <summary>
  /// Largest decoded photo, in bytes, that FromJsContact accepts. The check runs after both the
  /// blob path and the data-URI path, and only on a photo taken from the posted media, because the
  /// stored photo is cleared first.
  /// </summary>
  private const int MaxPhotoOctets = 524288;

  /// <summary>
  /// One unfolded content line. Name is upper-cased. Params and Value stay raw, so Value is still
  /// escaped. Raw keeps the whole line so that properties the mapper does not model can be written
  /// back unchanged.
  /// </summary>
  private sealed record VLine(string Group, string Name, string Params, string Value, string Raw);

  /// <summary>
  /// Splits unfolded vCard text into VLine records. For example, item1.TEL;TYPE="a:b":+1 gives
  /// group item1, name TEL, params TYPE="a:b" and value +1, because the quoted colon is skipped.
  /// </summary>
  private static List<VLine> Lines(string raw)
  {
    List<string> lines = RfcLineUnfolder.Unfold(raw);
    List<VLine> out_ = new List<VLine>();
    foreach (string line in lines)
    {
      // The value starts at the first colon that is not inside a parameter value.
      int colon = -1;
      bool inQuote = false;
      for (int i = 0; i < line.Length; i++)
      {
        // A double quote toggles quoted mode, so a colon inside a quoted parameter value does not
        // end the property name and parameters.
        if (line[i] == '"') inQuote = !inQuote;
        else if (line[i] == ':' && !inQuote) { colon = i; break; }
      }
      // Lines with no unquoted colon, or with a colon in the first position (no name), are
      // dropped.
      if (colon <= 0) continue;
      string head = line.Substring(0, colon);
      // Only the name needs isolating here, so the head is split at its first semicolon and
      // everything after it is kept as raw parameter text.
      int split = head.IndexOf(';');
      string namePart = split < 0 ? head : head.Substring(0, split);
      string? group = null;
      // A group prefix is recognised only when the dot appears after at least one character of the
      // name part.
      int dot = namePart.IndexOf('.');
      if (dot > 0)
      {
        group = namePart.Substring(0, dot);
        namePart = namePart.Substring(dot + 1);
      }
      // Upper-casing the name lets callers compare against "KIND", "MEMBER" and so on regardless
      // of the case used in the card.
      out_.Add(new VLine(group!, namePart.Trim().ToUpperInvariant(),
        split < 0 ? string.Empty : head.Substring(split + 1), line.Substring(colon + 1), line));
    }
    return out_;
  }

  /// <summary>
  /// Returns the trimmed, unquoted value of the first parameter whose key matches
  /// case-insensitively, or an empty string when none does; callers treat empty as absent.
  /// </summary>
  private static string ParamValue(string pars, string key)
  {
    foreach (string p in pars.Split(';'))
    {
      int eq = p.IndexOf('=');
      if (eq > 0 && p.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
        return p.Substring(eq + 1).Trim().Trim('"');
    }
    return string.Empty;
  }

  /// <summary>
  /// Reverses vCard text escaping. \n and \N become a newline; \, \; \: and \\ lose the backslash;
  /// any other backslash sequence is left as it is. For example, a\,b\nc becomes "a,b", a newline,
  /// then "c".
  /// </summary>
  private static string UnescapeText(string s) => System.Text.RegularExpressions.Regex.Replace(s, @"\\([nN,;:\\])",
      m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

  /// <summary>
  /// Backslashes are doubled first so that the escapes added afterwards are not doubled again. CRLF
  /// is replaced before LF so a Windows line ending becomes a single \n.
  /// </summary>
  private static string EscapeText(string s) => s.Replace("\\", "\\\\").Replace(",", "\\,")
      .Replace(";", "\\;").Replace("\r\n", "\\n").Replace("\n", "\\n");

  /// <summary>TYPE=HOME/WORK/other to a JSContact contexts object (empty for other).</summary>
  private static JsonObject Contexts(string type) => type switch
  {
    "home" => new JsonObject { ["private"] = true },
    "work" => new JsonObject { ["work"] = true },
    _ => new JsonObject()
  };

  /// <summary>
  /// Builds the JSContact (RFC 9553) form of a vCard. Properties JSContact has no slot for are carried
  /// as <c>JSPROP;JSPTR=...</c> extensions on the vCard side (see FromJsContact).
  /// </summary>
  public static JsonObject ToJsContact(string rawVcard, DateTimeOffset created, DateTimeOffset updated,
      Func<byte[], string>? photoBlobId = null)
  {
    // The parsed contact gives the modelled fields; the raw lines are scanned afterwards for
    // properties the parser does not expose.
    VCardContact c = VCardContact.Parse(rawVcard);
    List<VLine> lines = Lines(rawVcard);
    JsonObject card = new JsonObject { ["@type"] = "Card", ["version"] = "1.0" };
    // A card without a UID gets a new random urn:uuid on every read, so its uid is not stable
    // between reads.
    card["uid"] = c.Uid.Length > 0 ? c.Uid : "urn:uuid:" + Guid.NewGuid().ToString("D");
    // The first KIND or X-ADDRESSBOOKSERVER-KIND line wins. Its value is lower-cased; "individual"
    // is omitted, and "organization" becomes "org", so KIND:Organization yields "org".
    string cardKind = lines.FirstOrDefault(l => l.Name == "KIND" || l.Name == "X-ADDRESSBOOKSERVER-KIND")?.Value.Trim().ToLowerInvariant() ?? string.Empty;
    if (cardKind.Length > 0 && cardKind != "individual")
      card["kind"] = cardKind == "organization" ? "org" : cardKind;
    card["created"] = JmapJson.Utc(created);
    // A parseable REV stamp takes precedence over the updated argument; an unparseable one falls
    // back to it.
    card["updated"] = JmapJson.Utc(lines.FirstOrDefault(l => l.Name == "REV") is { } rev ? TryParseVCardStamp(rev.Value) ?? updated : updated);

    // Name components.
    List<JsonObject> parts = new List<JsonObject>();
    // Blank values produce no component, so an empty vCard N field adds nothing.
    void Part(string kind, string v) { if (!string.IsNullOrWhiteSpace(v)) parts.Add(new JsonObject { ["kind"] = kind, ["value"] = v.Trim() }); }
    Part("title", c.Prefix); Part("given", c.GivenName); Part("given2", c.MiddleName);
    Part("surname", c.FamilyName); Part("credential", c.Suffix);
    JsonObject name = new JsonObject { ["@type"] = "Name" };
    if (parts.Count > 0) name["components"] = new JsonArray(parts.ToArray<JsonNode?>());
    if (c.FullName.Length > 0) name["full"] = c.FullName;
    // Phonetic names attach only to an existing given or surname component, so a phonetic given
    // name is lost when the card has no given name.
    if (c.PhoneticGivenName.Length > 0 || c.PhoneticFamilyName.Length > 0)
      foreach (JsonObject p in parts.OfType<JsonObject>())
      {
        string kind = p["kind"]!.GetValue<string>();
        if (kind == "given" && c.PhoneticGivenName.Length > 0) p["phonetic"] = c.PhoneticGivenName;
        if (kind == "surname" && c.PhoneticFamilyName.Length > 0) p["phonetic"] = c.PhoneticFamilyName;
      }
    // The name object is emitted only when it has components or a full name, never as a bare
    // @type.
    if (parts.Count > 0 || c.FullName.Length > 0) card["name"] = name;

    // Only one nickname is modelled, so the map key is always n1; organizations and titles follow
    // the same single-entry pattern.
    if (c.Nickname.Length > 0) 
      card["nicknames"] = new JsonObject { ["n1"] = new JsonObject { ["@type"] = "Nickname", ["name"] = c.Nickname } };
    if (c.Organization.Length > 0 || c.Department.Length > 0)
    {
      JsonObject org = new JsonObject { ["@type"] = "Organization" };
      if (c.Organization.Length > 0) org["name"] = c.Organization;
      if (c.Department.Length > 0) org["units"] = new JsonArray(new JsonObject { ["@type"] = "OrgUnit", ["name"] = c.Department });
      card["organizations"] = new JsonObject { ["o1"] = org };
    }
    if (c.Title.Length > 0)
      card["titles"] = new JsonObject { ["t1"] = new JsonObject
      { ["@type"] = "Title", ["name"] = c.Title, ["kind"] = "title" } };

    // Emails are keyed e1, e2 and so on in card order. FromJsContact sorts them by pref, so
    // marking the first one keeps it first after a write.
    if (c.Emails.Count > 0)
    {
      JsonObject map = new JsonObject();
      int i = 0;
      foreach (VCardTypedValue e in c.Emails)
      {
        JsonObject o = new JsonObject { ["@type"] = "EmailAddress", ["address"] = e.Value };
        if (Contexts(e.Type) is { Count: > 0 } ctx) o["contexts"] = ctx;
        // This is checked before the key increments i, so only the first of two or more emails
        // gets pref 1; a lone email carries no pref.
        if (i == 0 && c.Emails.Count > 1) o["pref"] = 1;
        map[$"e{++i}"] = o;
      }
      card["emails"] = map;
    }
    if (c.Phones.Count > 0)
    {
      JsonObject map = new JsonObject();
      int i = 0;
      foreach (VCardTypedValue p in c.Phones)
      {
        JsonObject o = new JsonObject { ["@type"] = "Phone", ["number"] = p.Value };
        JsonObject feats = new JsonObject();
        string place = string.Empty;
        // Each vCard phone type maps to one feature and at most one place. Types not listed here
        // get neither, so they come back as "other" on write.
        switch (p.Type)
        {
          case "cell": feats["mobile"] = true; break;
          case "work": place = "work"; feats["voice"] = true; break;
          case "home": place = "home"; feats["voice"] = true; break;
          case "fax-work": place = "work"; feats["fax"] = true; break;
          case "fax-home": place = "home"; feats["fax"] = true; break;
          case "pager": feats["pager"] = true; break;
          case "main": feats["main-number"] = true; break;
          // Types with no feature/context slot: label keeps them round-trippable.
          case "car": o["label"] = "car"; feats["voice"] = true; break;
          // As with "car", the label is what PhoneTypeOf checks to restore this type; the voice
          // feature alone would map back to the plain place.
          case "assistant": o["label"] = "assistant"; feats["voice"] = true; break;
        }
        if (feats.Count > 0) o["features"] = feats;
        if (Contexts(place) is { Count: > 0 } ctx) o["contexts"] = ctx;
        // Same rule as emails: pref 1 marks the first phone only when there are several.
        if (i == 0 && c.Phones.Count > 1) o["pref"] = 1;
        map[$"p{++i}"] = o;
      }
      card["phones"] = map;
    }
    if (c.Addresses.Count > 0)
    {
      JsonObject map = new JsonObject();
      int i = 0;
      foreach (VCardAddress a in c.Addresses)
      {
        JsonArray comps = new JsonArray();
        // Blank address fields are skipped, and the street goes into a "name" component, which
        // FromJsContact reads back as the street.
        void Comp(string kind, string v) { if (!string.IsNullOrWhiteSpace(v)) comps.Add(new JsonObject { ["kind"] = kind, ["value"] = v.Trim() }); }
        Comp("postOfficeBox", a.PoBox); Comp("apartment", a.Extended); Comp("name", a.Street);
        Comp("locality", a.City); Comp("region", a.Region); Comp("postcode", a.PostalCode); Comp("country", a.Country);
        JsonObject o = new JsonObject { ["@type"] = "Address", ["components"] = comps };
        if (Contexts(a.Type) is { Count: > 0 } ctx) o["contexts"] = ctx;
        map[$"a{++i}"] = o;
      }
      card["addresses"] = map;
    }
    if (c.Urls.Count > 0)
    {
      JsonObject map = new JsonObject();
      int i = 0;
      foreach (VCardTypedValue u in c.Urls)
      {
        JsonObject o = new JsonObject { ["@type"] = "Link", ["uri"] = u.Value };
        if (Contexts(u.Type) is { Count: > 0 } ctx) o["contexts"] = ctx;
        map[$"l{++i}"] = o;
      }
      card["links"] = map;
    }
    // PartialDate returns null for dates it cannot read, so such birthdays and anniversaries are
    // simply omitted.
    JsonObject anniversaries = new JsonObject();
    if (PartialDate(c.Birthday) is { } bd) anniversaries["birth"] = new JsonObject { ["@type"] = "Anniversary", ["kind"] = "birth", ["date"] = bd };
    if (PartialDate(c.Anniversary) is { } wd) anniversaries["wedding"] = new JsonObject { ["@type"] = "Anniversary", ["kind"] = "wedding", ["date"] = wd };
    if (anniversaries.Count > 0) card["anniversaries"] = anniversaries;
    if (c.Note.Length > 0)
      card["notes"] = new JsonObject { ["n1"] = new JsonObject { ["@type"] = "Note", ["note"] = c.Note } };
    if (c.Categories.Count > 0)
    {
      JsonObject kw = new JsonObject();
      // Each category becomes a keyword set to true; a repeated category overwrites the same key,
      // so duplicates collapse.
      foreach (string cat in c.Categories) kw[cat] = true;
      card["keywords"] = kw;
    }
    // The photo is stored inline in the vCard. Served directly it is a data: URI; with a blob id
    // provider it is offered as a blob instead.
    if (c.Photo is { Length: > 0 } photo)
    {
      JsonObject ph = new JsonObject { ["@type"] = "Media", ["kind"] = "photo", ["mediaType"] = c.PhotoMimeType };
      // With a provider, the raw photo bytes are handed to it and only the returned id is exposed;
      // otherwise the bytes are inlined as base64.
      if (photoBlobId is not null) ph["blobId"] = photoBlobId(photo);
      else ph["uri"] = $"data:{c.PhotoMimeType};base64,{Convert.ToBase64String(photo)}";
      card["media"] = new JsonObject { ["photo"] = ph };
    }
    else if (c.PhotoUri.Length > 0)
      card["media"] = new JsonObject { ["photo"] = new JsonObject { ["@type"] = "Media", ["kind"] = "photo", ["uri"] = c.PhotoUri } };
    // IMPP values become onlineServices s1, s2 and so on, tagged with vCardName impp.
    if (c.ImAddresses.Count > 0)
    {
      JsonObject map = new JsonObject();
      int i = 0;
      foreach (string im in c.ImAddresses)
        map[$"s{++i}"] = new JsonObject { ["@type"] = "OnlineService", ["uri"] = im, ["vCardName"] = "impp" };
      card["onlineServices"] = map;
    }
    // Relations are keyed by the spouse or child value itself, so a child identical to the spouse
    // replaces the spouse entry.
    JsonObject related = new JsonObject();
    if (c.Spouse.Length > 0)
      related[c.Spouse] = new JsonObject { ["@type"] = "Relation", ["relation"] = new JsonObject { ["spouse"] = true } };
    foreach (string ch in c.Children)
      related[ch] = new JsonObject { ["@type"] = "Relation", ["relation"] = new JsonObject { ["child"] = true } };
    if (related.Count > 0) card["relatedTo"] = related;
    // MEMBER values lose a leading urn:uuid: (nine characters). FromJsContact adds it back for
    // keys without a colon, so urn:uuid:abc becomes "abc" and is written again as urn:uuid:abc.
    List<string> members = lines.Where(l => l.Name == "MEMBER" || l.Name == "X-ADDRESSBOOKSERVER-MEMBER")
        .Select(l => l.Value.Trim()).ToList();
    if (members.Count > 0)
    {
      JsonObject map = new JsonObject();
      foreach (string m in members) map[m.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase) ? m.Substring(9) : m] = true;
      card["members"] = map;
    }
    // PRODID is exposed with vCard escapes removed; FromJsContact never reads prodId back.
    if (lines.FirstOrDefault(l => l.Name == "PRODID") is { } prod)
      card["prodId"] = UnescapeText(prod.Value);

    // Properties JMAP Contacts has no slot for, carried as JSON pointers: JSPROP;JSPTR="anniversaries/0/date".
    JsonObject extra = new JsonObject();
    foreach (VLine l in lines.Where(l => l.Name == "JSPROP"))
    {
      // The JSPTR value is used as a patch key after its leading slash is removed.
      string pointer = ParamValue(l.Params, "JSPTR").TrimStart('/');
      if (pointer.Length == 0) continue;
      // A JSPROP value that does not parse as JSON is skipped, and the rest of the card is still
      // returned.
      try { extra[pointer] = JsonNode.Parse(UnescapeText(l.Value)); } catch (JsonException) { }
    }
    // The extra properties are applied last, so they can override anything built above; if
    // ApplyPatch yields no object, the card is returned without them.
    if (extra.Count > 0 && JmapJson.ApplyPatch(card, extra, out _) is { } merged) card = merged;
    return card;
  }

  /// <summary>A full ("yyyy-MM-dd") or year-less ("--MM-DD") vCard date as a JSContact PartialDate.</summary>
  private static JsonObject? PartialDate(string v)
  {
    // Empty input gives null, which the caller treats as "no date".
    if (string.IsNullOrEmpty(v)) return null;
    // The year-less form must be exactly seven characters, for example "--03-15", which gives
    // month 3 and day 15.
    if (v.StartsWith("--", StringComparison.Ordinal) && v.Length == 7 &&
        int.TryParse(v.Substring(2, 2), System.Globalization.CultureInfo.InvariantCulture, out int m) &&
        int.TryParse(v.Substring(5), System.Globalization.CultureInfo.InvariantCulture, out int d))
      return new JsonObject { ["@type"] = "PartialDate", ["month"] = m, ["day"] = d };
    // Full dates are validated by DateOnly. Other shapes, such as "19850315", return null and are
    // dropped.
    if (DateOnly.TryParseExact(v, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateOnly date))
      return new JsonObject { ["@type"] = "PartialDate", ["year"] = date.Year, ["month"] = date.Month, ["day"] = date.Day };
    return null;
  }

  private static DateTimeOffset? TryParseVCardStamp(string? v)
  {
    if (string.IsNullOrWhiteSpace(v)) return null;
    // Accepts basic and extended ISO forms, each with either a literal Z or an offset. For
    // example, "20240102T030405Z" parses, and any offset is normalised to UTC.
    string[] fmts = { "yyyyMMdd'T'HHmmss'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyyMMdd'T'HHmmssK", "yyyy-MM-dd'T'HH:mm:ssK" };
    return DateTimeOffset.TryParseExact(v.Trim(), fmts, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
        out DateTimeOffset dto) ? dto : null;
  }

  /// <summary>
  /// Applies a JSContact object over an existing vCard (or builds one from scratch when there is none),
  /// returning the raw vCard text to persist. Properties JMAP has no slot for are preserved untouched.
  /// </summary>
  public static string? FromJsContact(JsonObject card, string? existingRaw, Func<string, (byte[] Bytes, string? Type)?> resolveBlob, out string? error, out string[]? invalidProperties)
  {
    // Both outputs are cleared first, so a successful return leaves them null; every failure sets
    // both and returns null.
    error = null; invalidProperties = null;
    // A missing @type is accepted; only a present value other than "Card" is rejected.
    if (card["@type"] is JsonValue t && t.GetValue<string>() != "Card") { error = "@type must be \"Card\"."; invalidProperties = new[] { "@type" }; return null; }
    string uid = JmapJson.Str(card, "uid") ?? "";
    if (string.IsNullOrWhiteSpace(uid)) { error = "uid is required."; invalidProperties = new[] { "uid" }; return null; }

    // Starting from the stored card keeps the fields JMAP does not touch, such as the photo MIME
    // type when it is not replaced.
    VCardContact c = existingRaw is null ? new VCardContact() : VCardContact.Parse(existingRaw);
    c.Uid = uid;
    // Every name field is cleared before filling, so a Card without a name removes the stored one
    // instead of keeping it.
    c.FullName = c.Prefix = c.GivenName = c.MiddleName = c.FamilyName = c.Suffix = string.Empty;
    c.PhoneticGivenName = c.PhoneticFamilyName = string.Empty;
    if (card["name"] is JsonObject name)
    {
      c.FullName = JmapJson.Str(name, "full") ?? string.Empty;
      JsonArray comps = name["components"] as JsonArray ?? new JsonArray();
      foreach (JsonObject comp in comps.OfType<JsonObject>())
      {
        string v = JmapJson.Str(comp, "value") ?? string.Empty;
        string phonetic = JmapJson.Str(comp, "phonetic") ?? string.Empty;
        switch (JmapJson.Str(comp, "kind"))
        {
          // Repeated components of one kind are joined with a space, so two given components
          // "Anna" and "Maria" become "Anna Maria".
          case "title": c.Prefix = Join(c.Prefix, v); break;
          case "given": c.GivenName = Join(c.GivenName, v); if (phonetic.Length > 0) c.PhoneticGivenName = phonetic; break;
          case "given2": c.MiddleName = Join(c.MiddleName, v); break;
          case "surname":
          // surname2 merges into the family name and generation into the suffix; if several
          // components carry a phonetic value, the last one wins.
          case "surname2": c.FamilyName = Join(c.FamilyName, v); if (phonetic.Length > 0) c.PhoneticFamilyName = phonetic; break;
          case "credential":
          case "generation": c.Suffix = Join(c.Suffix, v); break;
        }
      }
    }
    // Only the first non-blank nickname and title are kept, matching the single value ToJsContact
    // emits.
    c.Nickname = Values(card["nicknames"]).Select(n => JmapJson.Str(n, "name"))
        .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty;
    // Only the first organization is read; its unit names are joined with ", ", so units A and B
    // give the department "A, B".
    JsonObject? org = Values(card["organizations"]).FirstOrDefault();
    c.Organization = org is not null ? (JmapJson.Str(org, "name") ?? string.Empty) : string.Empty;
    c.Department = (org?["units"] as JsonArray) is { } units
        ? string.Join(", ", units.OfType<JsonObject>().Select(u => JmapJson.Str(u, "name")).Where(s => !string.IsNullOrWhiteSpace(s))) : string.Empty;
    c.Title = Values(card["titles"]).Select(x => JmapJson.Str(x, "name"))
        .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? string.Empty;
    // Emails and phones are ordered by pref before they are stored, so the preferred entry becomes
    // the first vCard line; entries with an empty address or number are dropped.
    c.Emails = Ordered(card["emails"]).Select(e => new VCardTypedValue(PlaceOf(e), JmapJson.Str(e, "address") ?? string.Empty))
        .Where(e => e.Value.Length > 0).ToList();
    c.Phones = Ordered(card["phones"]).Select(p => new VCardTypedValue(PhoneTypeOf(p), JmapJson.Str(p, "number") ?? string.Empty))
        .Where(p => p.Value.Length > 0).ToList();
    // Each address keeps only its place as a type; addresses with no usable field are removed
    // afterwards.
    c.Addresses = Values(card["addresses"]).Select(a =>
    {
      JsonArray parts = a["components"] as JsonArray ?? new JsonArray();
      var cs = parts.OfType<JsonObject>().ToList();
      // Components with no slot of their own (building, room, floor, name, number…) are joined into the
      // street or extended line.
      string Rest(params string[] kinds) => string.Join(" ",
          cs.Where(p => kinds.Contains(JmapJson.Str(p, "kind"))).Select(p => JmapJson.Str(p, "value"))
            .Where(s => !string.IsNullOrWhiteSpace(s)));
      string Part(params string[] kinds) => Rest(kinds);
      string street = Part("name", "number", "block", "direction", "landmark", "subdistrict", "district");
      // The free-form "full" text is used as the street only when the address has no components at
      // all.
      if (street.Length == 0 && cs.Count == 0) street = JmapJson.Str(a, "full") ?? string.Empty;
      return new VCardAddress(PlaceOf(a), street, Part("locality"), Part("region"), Part("postcode"),
          Part("country"), Part("postOfficeBox"), Part("apartment", "room", "floor", "building"));
    }).Where(a => !a.IsEmpty).ToList();
    // Link places other than home and work become "other", and links without a uri are dropped.
    c.Urls = Values(card["links"]).Select(l => { string place = PlaceOf(l); return new VCardTypedValue(place is "home" or "work" ? PlaceOf(l) : "other", JmapJson.Str(l, "uri") ?? string.Empty); })
        .Where(u => u.Value.Length > 0).ToList();
    // Only the first dated birth and the first dated wedding are kept; other anniversary kinds are
    // ignored.
    c.Anniversary = c.Birthday = string.Empty;
    foreach (JsonObject a in Values(card["anniversaries"]))
    {
      string d = DateOf(a["date"]);
      if (d.Length == 0) continue;
      if (JmapJson.Str(a, "kind") == "birth" && c.Birthday.Length == 0) c.Birthday = d;
      else if (JmapJson.Str(a, "kind") == "wedding" && c.Anniversary.Length == 0) c.Anniversary = d;
    }
    // Several notes are joined by a blank line into the single vCard NOTE.
    c.Note = string.Join("\n\n", Values(card["notes"]).Select(n => JmapJson.Str(n, "note")).Where(s => !string.IsNullOrWhiteSpace(s)));
    // Only keywords set to true become categories.
    c.Categories = card["keywords"] is JsonObject kw ? kw.Where(kv => kv.Value is JsonValue v && v.GetValue<bool>()).Select(kv => kv.Key).ToList() : new List<string>();
    // The photo is cleared before reading media, so a Card without a photo removes the stored one.
    c.Photo = null; c.PhotoUri = string.Empty;
    // A media entry without a kind counts as a photo; only the first photo entry is used.
    JsonObject? media = Values(card["media"]).FirstOrDefault(m => (JmapJson.Str(m, "kind") ?? "photo") == "photo");
    if (media is not null)
    {
      if (JmapJson.Str(media, "blobId") is { } blobId)
      {
        (byte[] Bytes, string? Type)? resolved = resolveBlob(blobId);
        // An unresolvable blob id fails the whole write, reporting media as the invalid property.
        if (resolved is not { } hit) { error = $"Blob '{blobId}' not found."; invalidProperties = new[] { "media" }; return null; }
        // The client's mediaType takes precedence over the type reported for the blob. Either way,
        // the bytes must also pass LooksLikeImage.
        string mime = JmapJson.Str(media, "mediaType") ?? hit.Type ?? string.Empty;
        if (!mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase) || !LooksLikeImage(hit.Bytes))
        { error = "Photos must be images."; invalidProperties = new[] { "media" }; return null; }
        c.Photo = hit.Bytes;
        c.PhotoMimeType = mime.ToLowerInvariant();
      }
      else if (JmapJson.Str(media, "uri") is { } uri)
      {
        int comma = uri.IndexOf(',');
        // comma > 5 requires a non-empty header after "data:", so "data:," is treated as a plain
        // URI.
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 5)
        {
          try
          {
            c.Photo = Convert.FromBase64String(uri.Substring(comma + 1));
            // The MIME type is the header before its first semicolon: "data:image/png;base64,..."
            // gives image/png.
            c.PhotoMimeType = uri.Substring(5, comma - 5).Split(';')[0].ToLowerInvariant();
          }
          catch (FormatException) { error = "Invalid data URI."; invalidProperties = new[] { "media" }; return null; }
          if (!c.PhotoMimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) || !LooksLikeImage(c.Photo))
          { error = "Photos must be images."; invalidProperties = new[] { "media" }; return null; }
        }
        else c.PhotoUri = uri;
      }
    }
    // A decoded photo over the cap rejects the write; a photo reference is not limited.
    if (c.Photo is { Length: > MaxPhotoOctets })
    { error = $"Photos may have at most {MaxPhotoOctets} octets."; invalidProperties = new[] { "media" }; return null; }
    // The service uri is preferred; the user name is used only when uri is absent, and entries
    // with neither are dropped.
    c.ImAddresses = Values(card["onlineServices"]).Select(s => JmapJson.Str(s, "uri") ?? JmapJson.Str(s, "user") ?? string.Empty).Where(s => s.Length > 0).ToList();
    c.Spouse = string.Empty;
    c.Children = new List<string>();
    // The first spouse relation wins and later ones are ignored; other relation types are not
    // stored.
    if (card["relatedTo"] is JsonObject related)
      foreach (var kv in related)
      {
        string who = kv.Key;
        if (kv.Value?["relation"] is JsonObject rel)
        {
          if (rel.ContainsKey("spouse") && c.Spouse.Length == 0) c.Spouse = who;
          else if (rel.ContainsKey("child")) c.Children.Add(who);
        }
      }

    // Carry over every vCard property JMAP does not model so the rewrite is lossless.
    string? keep = existingRaw is null ? null :
        string.Join("\r\n", Lines(existingRaw).Where(l => l.Name != "KIND" && l.Name != "X-ADDRESSBOOKSERVER-KIND" &&
            l.Name != "MEMBER" && l.Name != "X-ADDRESSBOOKSERVER-MEMBER" && l.Name != "JSPROP").Select(l => l.Raw));
    // The kept lines exclude KIND, MEMBER and JSPROP because those are regenerated below; for a
    // new card there is nothing to keep.
    string result = c.ToVCard(keep, "-//Evribex//CardDAV Groupware 1.3//DE");

    // Extra properties on the Card object that map to no dedicated vCard property ride along as JSPROP;JSPTR.
    List<string> extra = new List<string>();
    // Kind is always written as X-ADDRESSBOOKSERVER-KIND, even if the stored card used KIND, and
    // nothing is written for "individual".
    string kind = JmapJson.Str(card, "kind") ?? "individual";
    if (kind != "individual") extra.Add("X-ADDRESSBOOKSERVER-KIND:" + kind);
    // Only members set to true are written; a key without a colon gets the urn:uuid: prefix back.
    if (card["members"] is JsonObject members)
      foreach (var kv in members)
        if (kv.Value is JsonValue v && v.GetValue<bool>())
          extra.Add("X-ADDRESSBOOKSERVER-MEMBER:" + (kv.Key.Contains(':') ? kv.Key : "urn:uuid:" + kv.Key));
    // Each unmapped non-null property becomes one line, with quotes removed from the key so the
    // parameter stays well formed. For example, "x":{"a":1,"b":2} becomes
    // JSPROP;JSPTR="x";VALUE=TEXT:{"a":1\,"b":2}.
    foreach (var (k, v) in card) if (!Mapped.Contains(k) && v is not null)
      extra.Add("JSPROP;JSPTR=\"" + k.Replace("\"", "") + "\";VALUE=TEXT:" + EscapeText(v.ToJsonString()));
    if (extra.Count > 0)
    {
      // The extra lines go before the last END:VCARD in the rendered text, so they stay inside the
      // card.
      int at = result.LastIndexOf("END:VCARD", StringComparison.OrdinalIgnoreCase);
      // Each inserted line is folded separately and ends with CRLF, as the rest of the card does.
      result = result.Substring(0, at) + string.Concat(extra.Select(l => Fold(l) + "\r\n")) + result.Substring(at);
    }
    return result;
  }

  /// <summary>The JSContact properties this mapper consumes; everything else becomes JSPROP;JSPTR.</summary>
  private static readonly HashSet<string> Mapped = new HashSet<string>
  { "@type","version","uid","kind","created","updated","name","nicknames","organizations","titles",
    "emails","phones","addresses","links","anniversaries","notes","keywords","media","onlineServices",
    "relatedTo","members","prodId","id","addressBookIds" }; // id/addressBookIds are server-owned, not card data

  /// <summary>
  /// Joins two values with a single space, skipping whichever one is empty.
  /// </summary>
  private static string Join(string a, string b) => a.Length == 0 ? b : (b.Length == 0 ? a : a + " " + b);

  /// <summary>
  /// Yields the object-valued members of a JSON map in their stored order; a missing or non-object
  /// map, or non-object members, yield nothing.
  /// </summary>
  private static IEnumerable<JsonObject> Values(JsonNode? map) =>
      map is JsonObject o ? o.Select(kv => kv.Value).OfType<JsonObject>() : Array.Empty<JsonObject>();

  /// <summary>
  /// Entries without pref get 101, so they sort after any pref from 1 to 100; OrderBy is stable, so
  /// ties keep map order.
  /// </summary>
  private static IEnumerable<JsonObject> Ordered(JsonNode? map) =>
      Values(map).OrderBy(o => JmapJson.Long(o, "pref") ?? 101);

  /// <summary>
  /// The place named by the object's contexts: work wins over private; anything else is "other".
  /// </summary>
  private static string PlaceOf(JsonObject o) =>
      o["contexts"] is not JsonObject ctx ? "other"
      : ctx.ContainsKey("work") ? "work"
      : ctx.ContainsKey("private") ? "home" : "other";

  /// <summary>
  /// Features, place and label to a vCard phone type — the inverse of ToJsContact's mapping.
  /// Fax wins over mobile, pager and main number; a label carries the types that have no feature
  /// of their own; otherwise the place is used.
  /// </summary>
  private static string PhoneTypeOf(JsonObject p)
  {
    // The order of these checks is the priority: fax over mobile, pager and main, then the labels,
    // then the place.
    JsonObject? feats = p["features"] as JsonObject;
    string place = PlaceOf(p);
    string label = JmapJson.Str(p, "label") ?? string.Empty;
    // A fax whose place is not home becomes fax-work, including a fax with no contexts.
    if (feats?.ContainsKey("fax") == true) return place == "home" ? "fax-home" : "fax-work";
    if (feats?.ContainsKey("mobile") == true) return "cell";
    if (feats?.ContainsKey("pager") == true) return "pager";
    if (feats?.ContainsKey("main-number") == true) return "main";
    if (label.Equals("car", StringComparison.OrdinalIgnoreCase)) return "car";
    if (label.Equals("assistant", StringComparison.OrdinalIgnoreCase)) return "assistant";
    return place;
  }

  /// <summary>
  /// Converts a JSContact date back to vCard text. A utc timestamp wins; otherwise month and day
  /// are required. For example, month 3 and day 5 give "--03-05", and with year 1990 they give
  /// "1990-03-05".
  /// </summary>
  private static string DateOf(JsonNode? date)
  {
    if (date is not JsonObject o) return string.Empty;
    if (JmapJson.Str(o, "utc") is { } utc && JmapJson.TryParseUtc(utc, out DateTimeOffset dt))
      return dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    long? y = JmapJson.Long(o, "year"), m = JmapJson.Long(o, "month"), d = JmapJson.Long(o, "day");
    if (m is null || d is null) return string.Empty;
    return y is null ? $"--{m:00}-{d:00}" : $"{y:0000}-{m:00}-{d:00}";
  }

  /// <summary>Magic-byte check for a photo: PhotoMimeType is client-supplied and must not be trusted.</summary>
  private static bool LooksLikeImage(byte[] b)
  {
    // Only leading signature bytes are compared; each length guard keeps the indexed bytes in
    // range.
    if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8) return true;                              // JPEG
    if (b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return true; // PNG
    if (b.Length > 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return true;                 // GIF
    return b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P'; // WebP
  }

  /// <summary>Folds a long generated line at 75 octets without splitting a character.</summary>
  private static string Fold(string line)
  {
    // Lines of up to 75 UTF-8 bytes are returned unchanged.
    if (System.Text.Encoding.UTF8.GetByteCount(line) <= 75) return line;
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    int col = 0;
    foreach (Rune r in line.EnumerateRunes())
    {
      int w = r.Utf8SequenceLength;
      // Wrapping runs before a rune that would pass 75 bytes, so multi-byte characters are never
      // split. The column restarts at 1 for the leading space, so 100 ASCII bytes fold into 75
      // bytes, then a space plus 25.
      if (col + w > 75) { sb.Append("\r\n "); col = 1; }
      sb.Append(r.ToString());
      col += w;
    }
    return sb.ToString();
  }

  /// <summary>The rendered card text that a filter text condition is matched against.</summary>
  public static string SearchText(JsonObject card) => card.ToJsonString();
}
