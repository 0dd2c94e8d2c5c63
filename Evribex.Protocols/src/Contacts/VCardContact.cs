/*
 * Converts contacts between vCard text and a flat object model, and writes them back as vCard 3.0
 * while keeping properties the model does not hold. Parse runs the raw text through ParseLines,
 * which unfolds lines, rejoins quoted-printable soft breaks and splits each line into group, name,
 * parameters and value. It then maps known property names onto the model and uses X-ABLABEL lines
 * in the same item group as extra type hints. ToVCard emits the modelled fields in a fixed order
 * and, given the previous raw card, copies back the old lines it does not regenerate. FormatDate
 * turns the normalized dates for display.
 */
namespace Evribex.Protocols.Contacts;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// vCard 3.0 (RFC 2426) read/write as used by Apple Contacts: photos as
/// base64 PHOTO properties, the X-ABLABEL/Apple namespace-1604 birthday
/// encoding and related-names extensions are understood.
/// </summary>
public sealed class VCardContact
{
	public const int MaxPhotoBytes = 512 * 1024;

	public string Uid { get; set; } = string.Empty;
	public string FullName { get; set; } = string.Empty;
	public string Prefix { get; set; } = string.Empty;
	public string GivenName { get; set; } = string.Empty;
	public string MiddleName { get; set; } = string.Empty;
	public string FamilyName { get; set; } = string.Empty;
	public string Suffix { get; set; } = string.Empty;
	public string Nickname { get; set; } = string.Empty;
	public string Organization { get; set; } = string.Empty;
	public string Department { get; set; } = string.Empty;
	public string Title { get; set; } = string.Empty;

	public List<VCardTypedValue> Emails { get; set; } = new();
	public List<VCardTypedValue> Phones { get; set; } = new();
	public List<VCardAddress> Addresses { get; set; } = new();
	public List<VCardTypedValue> Urls { get; set; } = new();

	public string Birthday { get; set; } = string.Empty;
	public string Anniversary { get; set; } = string.Empty;
	public string Note { get; set; } = string.Empty;
	public List<string> Categories { get; set; } = new();
	public byte[]? Photo { get; set; }
	public string PhotoMimeType { get; set; } = "image/jpeg";
	public string PhotoUri { get; set; } = string.Empty;

	public string AssistantName { get; set; } = string.Empty;
	public string ManagerName { get; set; } = string.Empty;
	public string Spouse { get; set; } = string.Empty;
	public List<string> Children { get; set; } = new();

	public string PhoneticGivenName { get; set; } = string.Empty;
	public string PhoneticFamilyName { get; set; } = string.Empty;
	public string PhoneticOrganization { get; set; } = string.Empty;
	public List<string> ImAddresses { get; set; } = new();

	/// <summary>
	/// Falls back in order: trimmed FN, then the non-blank name parts joined by single spaces, then
	/// the organization, then the first email address, else an empty string. ToVCard writes this as
	/// FN, so FN is only empty when all of these are.
	/// </summary>
	public string DisplayName
	{
		get
		{
			if (!string.IsNullOrWhiteSpace(FullName)) return FullName.Trim();
			var composed = string.Join(' ', new[] { Prefix, GivenName, MiddleName, FamilyName, Suffix }
				.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
			if (composed.Length > 0) return composed;
			if (!string.IsNullOrWhiteSpace(Organization)) return Organization.Trim();
			return Emails.FirstOrDefault()?.Value ?? string.Empty;
		}
	}

	/// <summary>
	/// Properties are applied in input order, so a repeated single-valued property such as FN or
	/// TITLE ends with the last value, while the anniversary keeps the first one found. Names not
	/// listed in the switch are ignored here and survive only through ToVCard's copy of the old
	/// card.
	/// </summary>
	public static VCardContact Parse(string raw)
	{
		var c = new VCardContact();
		var lines = ParseLines(raw);

		// Maps each item group to the value of its first X-ABLABEL line, so a line such as
		// "item1.TEL" takes its label from "item1.X-ABLABEL"; group keys compare
		// case-insensitively.
		var groupLabels = lines
			.Where(l => l.Group != null && l.Name == "X-ABLABEL")
			.GroupBy(l => l.Group!, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
		string Label(VCardContact.Line l) => l.Group is { } g && groupLabels.TryGetValue(g, out var v) ? v : string.Empty;

		foreach (var l in lines)
		{
			var v = l.Value;
			switch (l.Name)
			{
				case "UID": c.Uid = Unescape(v); break;
				case "FN": c.FullName = Unescape(v); break;
				case "N":
					{
						// N components are family;given;middle;prefix;suffix, and missing trailing
						// components become empty strings through Part.
						var parts = SplitStructured(v);
						c.FamilyName = Part(parts, 0); c.GivenName = Part(parts, 1);
						c.MiddleName = Part(parts, 2); c.Prefix = Part(parts, 3); c.Suffix = Part(parts, 4);
						break;
					}
				case "NICKNAME": c.Nickname = Unescape(v); break;
				case "ORG":
					{
						var parts = SplitStructured(v);
						c.Organization = Part(parts, 0);
						// All ORG components after the first are joined with ", " into Department.
						// ToVCard escapes that comma, so "Sales, East" is written back as one
						// component and reads back unchanged.
						c.Department = string.Join(", ", parts.Skip(1).Where(s => s.Length > 0));
						break;
					}
				case "TITLE": c.Title = Unescape(v); break;
				case "NOTE": c.Note = Unescape(v); break;
				// Adds only non-empty categories not already present, compared case-insensitively.
				case "CATEGORIES": c.Categories.AddRange(SplitList(v).Where(s => s.Length > 0 && !c.Categories.Contains(s, StringComparer.OrdinalIgnoreCase))); break;
				case "EMAIL":
					{
						var addr = Unescape(v).Trim();
						if (addr.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) addr = addr[7..];
						if (addr.Length > 0) c.Emails.Add(new(EmailType(TypesOf(l), Label(l)), addr));
						break;
					}
				case "TEL":
					{
						var num = Unescape(v).Trim();
						if (num.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) num = num[4..];
						if (num.Length > 0) c.Phones.Add(new(PhoneType(TypesOf(l), Label(l)), num));
						break;
					}
				case "ADR":
					{
						var p = SplitStructured(v);
						// The vCard components are
						// pobox;extended;street;city;region;postal;country, and the arguments pass
						// components 2 to 6 first and then 0 and 1. Addresses whose IsEmpty is
						// true are dropped.
						var a = new VCardAddress(PlaceType(TypesOf(l), Label(l)), Part(p, 2), Part(p, 3), Part(p, 4),
							Part(p, 5), Part(p, 6), Part(p, 0), Part(p, 1));
						if (!a.IsEmpty) c.Addresses.Add(a);
						break;
					}
				case "URL":
					{
						var url = Unescape(v).Trim();
						if (url.Length > 0) c.Urls.Add(new(PlaceType(TypesOf(l), Label(l)) is "home" or "work" ? PlaceType(TypesOf(l), Label(l)) : "other", url));
						break;
					}
				case "BDAY": c.Birthday = NormalizeDate(v, l.Params); break;
				case "ANNIVERSARY": case "X-ANNIVERSARY": case "X-MS-ANNIVERSARY":
					// Only the first anniversary found is kept, whichever of the three names
					// carries it.
					if (c.Anniversary.Length == 0) c.Anniversary = NormalizeDate(v, l.Params); break;
				case "X-ABDATE":
					// An X-ABDATE counts only when its group label contains "Anniversary"; other
					// dated entries are not read.
					if (c.Anniversary.Length == 0 && Label(l).Contains("Anniversary", StringComparison.OrdinalIgnoreCase))
						c.Anniversary = NormalizeDate(v, l.Params);
					break;
				case "PHOTO": ReadPhoto(c, l); break;
				case "X-ASSISTANT": c.AssistantName = Unescape(v).Trim(); break;
				case "X-MANAGER": c.ManagerName = Unescape(v).Trim(); break;
				case "X-SPOUSE": c.Spouse = Unescape(v).Trim(); break;
				case "X-CHILDREN": c.Children.AddRange(SplitList(v).Select(s => s.Trim()).Where(s => s.Length > 0 && !c.Children.Contains(s))); break;
				case "X-PHONETIC-FIRST-NAME": c.PhoneticGivenName = Unescape(v).Trim(); break;
				case "X-PHONETIC-LAST-NAME": c.PhoneticFamilyName = Unescape(v).Trim(); break;
				case "X-PHONETIC-ORG": c.PhoneticOrganization = Unescape(v).Trim(); break;
				case "IMPP":
					{
						var im = Unescape(v).Trim();
						if (im.Length > 0 && !c.ImAddresses.Contains(im, StringComparer.OrdinalIgnoreCase))
							c.ImAddresses.Add(im);
						break;
					}
				case "X-ABRELATEDNAMES":
					{
						// The related name is routed by its group label after AppleLabel strips
						// the wrapper. It only fills fields still empty, so a later X-ASSISTANT,
						// X-MANAGER or X-SPOUSE line still overwrites it, and labels other than
						// the four listed are ignored.
						var name = Unescape(v).Trim();
						switch (AppleLabel(Label(l)))
						{
							case "assistant":
								if (c.AssistantName.Length == 0) c.AssistantName = name;
								break;
							case "manager":
								if (c.ManagerName.Length == 0) c.ManagerName = name;
								break;
							case "spouse" or "partner":
								if (c.Spouse.Length == 0) c.Spouse = name;
								break;
							case "child":
								if (name.Length > 0 && !c.Children.Contains(name)) c.Children.Add(name);
								break;
						}
						break;
					}
			}
		}
		return c;
	}

	/// <summary>
	/// Accepts three forms: a data URI, which yields bytes plus MIME type; a URI value (VALUE=uri,
	/// or text starting with "http"), which is stored in PhotoUri; and bare base64. Invalid base64
	/// raises FormatException, which clears Photo instead of failing the whole parse.
	/// </summary>
	private static void ReadPhoto(VCardContact c, Line l)
	{
		var v = l.Value.Trim();
		try
		{
			if (v.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
			{
				// data:image/jpeg;base64,....
				var comma = v.IndexOf(',');
				var header = v[5..comma];
				// The MIME type is the header text before any ";", so "data:image/png;base64,..."
				// gives "image/png". An empty header falls back to image/jpeg.
				c.PhotoMimeType = header.Split(';')[0] is { Length: > 0 } m ? m.ToLowerInvariant() : "image/jpeg";
				c.Photo = Convert.FromBase64String(v[(comma + 1)..]);
				return;
			}
			if (Param(l, "VALUE").Equals("uri", StringComparison.OrdinalIgnoreCase)
				|| v.StartsWith("http", StringComparison.OrdinalIgnoreCase))
			{
				c.PhotoUri = v;
				return;
			}
			c.Photo = Convert.FromBase64String(v);
			// The image type comes from an explicit TYPE parameter or the first jpeg/jpg/png/gif
			// type token. Anything other than png or gif is stored as image/jpeg.
			var type = Param(l, "TYPE").ToLowerInvariant();
			if (type.Length == 0)
				type = TypesOf(l).FirstOrDefault(t => t is "jpeg" or "jpg" or "png" or "gif") ?? "jpeg";
			c.PhotoMimeType = type switch
			{
				"png" or "image/png" => "image/png",
				"gif" or "image/gif" => "image/gif",
				_ => "image/jpeg",
			};
		}
		catch (FormatException) { c.Photo = null; }
	}

	/// <summary>
	/// Has two passes: first it builds logical lines, then it splits each into group, upper-cased
	/// name, parameters and value. Lines without a colon after at least one character are skipped.
	/// </summary>
	private static List<Line> ParseLines(string raw)
	{
		var unfolded = RfcLineUnfolder.Unfold(raw);
		var logical = new List<string>(unfolded.Count);
		for (var i = 0; i < unfolded.Count; i++)
		{
			var cur = unfolded[i];
			// A line is treated as a quoted-printable soft break only if it ends with "=", is not
			// the last line and mentions QUOTED-PRINTABLE. Following lines are appended without
			// their trailing "=" until one does not end with "=" or is the last line.
			if (!cur.EndsWith('=') || i + 1 >= unfolded.Count
				|| !cur.Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase))
			{
				logical.Add(cur);
				continue;
			}
			var sb = new StringBuilder(cur, 0, cur.Length - 1, cur.Length * 2);
			while (++i < unfolded.Count)
			{
				var n = unfolded[i];
				var more = n.EndsWith('=') && i + 1 < unfolded.Count;
				sb.Append(n, 0, more ? n.Length - 1 : n.Length);
				if (!more)
					break;
			}
			logical.Add(sb.ToString());
		}

		var lines = new List<Line>();
		foreach (var logLine in logical)
		{
			var colon = IndexOfUnquoted(logLine, ':');
			if (colon <= 0)
				continue;
			var left = logLine[..colon];
			var value = logLine[(colon + 1)..];
			// Parameter values are quoted when they contain ':' (RFC 6350 3.3);
			// split parameters on quote-aware semicolons and commas, not the colon.
			var tokens = SplitUnquoted(left, ';');
			var namePart = tokens[0].Trim();
			string? group = null;
			var dot = namePart.IndexOf('.');
			// A dot in the name splits off the item group, so "item2.EMAIL" gives group "item2"
			// and name "EMAIL".
			if (dot > 0)
			{
				group = namePart[..dot];
				namePart = namePart[(dot + 1)..];
			}
			var ps = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			foreach (var token in tokens.Skip(1))
			{
				var eq = token.IndexOf('=');
				string pname, pval;
				// A parameter without "=" is filed under TYPE, so the 2.1-style "TEL;WORK;FAX"
				// yields TYPE values "WORK" and "FAX". Values are split on unquoted commas,
				// stripped of quotes and split again, so TYPE="home,pref" gives two entries.
				if (eq > 0) { pname = token[..eq].Trim(); pval = token[(eq + 1)..]; }
				else { pname = "TYPE"; pval = token; }
				if (!ps.TryGetValue(pname, out var list))
					ps[pname] = list = new();
				list.AddRange(SplitUnquoted(pval, ',')
					.SelectMany(x => x.Trim().Trim('"').Split(','))
					.Select(x => x.Trim())
					.Where(x => x.Length > 0));
			}
			if (ps.TryGetValue("ENCODING", out var encs)
				&& encs.Any(e => e.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase)))
			{
				// Only the first CHARSET value is used, and UTF-8 is the default.
				var charset = ps.TryGetValue("CHARSET", out var cs) ? cs.FirstOrDefault() ?? "utf-8" : "utf-8";
				value = DecodeQuotedPrintable(value, charset);
			}
			// RawLine keeps the logical line before parameter parsing and quoted-printable
			// decoding. ToVCard copies it verbatim for properties it does not regenerate.
			lines.Add(new(group, namePart.ToUpperInvariant(), ps, value, logLine));
		}
		return lines;
	}

	/// <summary>
	/// Each "=XX" hex pair becomes one byte and any other character its UTF-8 bytes; the whole
	/// buffer is then decoded in the named charset. For example "=C3=A4" in utf-8 gives "ä". An "="
	/// not followed by two hex digits is kept literally, and an unknown charset falls back to
	/// UTF-8.
	/// </summary>
	private static string DecodeQuotedPrintable(string s, string charset)
	{
		var bytes = new List<byte>();
		for (var i = 0; i < s.Length; i++)
		{
			if (s[i] == '=' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
			{
				bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
				i += 2;
			}
			else
				bytes.AddRange(Encoding.UTF8.GetBytes(s[i].ToString()));
		}
		Encoding enc;
		try { enc = Encoding.GetEncoding(charset); }
		catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
		{ enc = Encoding.UTF8; }
		return enc.GetString(bytes.ToArray());
	}

	/// <summary>
	/// TYPE values are lower-cased here, so the type mappers below compare against lower-case names
	/// only.
	/// </summary>
	private static IEnumerable<string> TypesOf(Line l) =>
		l.Params.TryGetValue("TYPE", out var t)
			? t.Select(x => x.ToLowerInvariant())
			: Array.Empty<string>();

	private static string Param(Line l, string name) =>
		l.Params.TryGetValue(name, out var p) ? p.FirstOrDefault() ?? string.Empty : string.Empty;

	/// <summary>
	/// Removes the "_$!&lt;" and "&gt;!$_" wrapper around a label and lower-cases it, so
	/// "_$!&lt;Work&gt;!$_" becomes "work". Custom labels without the wrapper pass through
	/// lower-cased.
	/// </summary>
	private static string AppleLabel(string label) =>
		label.Replace("_$!<", "").Replace(">!$_", "").Trim().ToLowerInvariant();

	/// <summary>
	/// Work is checked before home, so a line typed both HOME and WORK maps to "work". Everything
	/// else maps to "other".
	/// </summary>
	private static string PlaceType(IEnumerable<string> types, string label)
	{
		var ts = types.ToList();
		var lab = AppleLabel(label);
		if (ts.Contains("work") || lab == "work") return "work";
		if (ts.Contains("home") || lab == "home") return "home";
		return "other";
	}

	private static string EmailType(IEnumerable<string> types, string label) =>
		PlaceType(types, label);

	/// <summary>
	/// Order decides ties. Fax is checked first and maps to fax-home only when home is present, so
	/// TYPE=FAX alone gives "fax-work". Cell comes before work, so TYPE=WORK,CELL gives "cell".
	/// </summary>
	private static string PhoneType(IEnumerable<string> types, string label)
	{
		var ts = types.ToList();
		var lab = AppleLabel(label);
		if (ts.Contains("fax") || lab.Contains("fax"))
			return ts.Contains("home") || lab.StartsWith("home") ? "fax-home" : "fax-work";
		if (ts.Contains("cell") || ts.Contains("mobile") || ts.Contains("iphone") || lab == "mobile" || lab == "iphone")
			return "cell";
		if (ts.Contains("pager") || lab == "pager") return "pager";
		if (ts.Contains("main") || lab == "main") return "main";
		if (ts.Contains("car")) return "car";
		if (ts.Contains("x-assistant") || lab == "assistant") return "assistant";
		if (ts.Contains("work") || lab == "work") return "work";
		if (ts.Contains("home") || lab == "home") return "home";
		return "other";
	}

	/// <summary>
	/// Drops any time part after "T", then returns "yyyy-MM-dd", "--MM-dd" for dates without a
	/// year, or an empty string for anything else. For example "19850315T000000" gives
	/// "1985-03-15", and "1604-03-15" or any date carrying X-APPLE-OMIT-YEAR gives "--03-15".
	/// </summary>
	private static string NormalizeDate(string value, Dictionary<string, List<string>> ps)
	{
		var v = value.Trim();
		var t = v.IndexOf('T');
		if (t > 0) v = v[..t];
		var omitted = ps.ContainsKey("X-APPLE-OMIT-YEAR");
		if (v.StartsWith("--", StringComparison.Ordinal))
		{
			var mmdd = v[2..].Replace("-", "");
			// Month-day forms "--0315" and "--03-15" both normalize to "--03-15"; any other length
			// gives an empty string.
			return mmdd.Length == 4 ? "--" + mmdd[..2] + "-" + mmdd[2..] : string.Empty;
		}
		var d = v.Replace("-", "");
		if (d.Length != 8 || !d.All(char.IsAsciiDigit))
			return string.Empty;
		if (omitted || d.StartsWith("1604", StringComparison.Ordinal))
			return "--" + d[4..6] + "-" + d[6..];
		return $"{d[..4]}-{d[4..6]}-{d[6..]}";
	}

	private static List<string> SplitStructured(string v) =>
		SplitEscaped(v, ';').Select(Unescape).ToList();

	private static List<string> SplitList(string v) =>
		SplitEscaped(v, ',').Select(s => Unescape(s).Trim()).ToList();

	private static string Part(List<string> p, int i) => i < p.Count ? p[i].Trim() : string.Empty;

	/// <summary>
	/// Escape pairs are copied through whole, so an escaped separator does not split and unescaping
	/// happens after the split. For example "a\;b;c" splits into "a\;b" and "c". The result always
	/// has at least one element, even for empty input.
	/// </summary>
	private static List<string> SplitEscaped(string s, char sep)
	{
		var parts = new List<string>();
		var sb = new StringBuilder();
		for (var i = 0; i < s.Length; i++)
		{
			if (s[i] == '\\' && i + 1 < s.Length)
			{
				sb.Append(s[i]).Append(s[i + 1]);
				i++;
				continue;
			}
			if (s[i] == sep) { parts.Add(sb.ToString()); sb.Clear(); }
			else sb.Append(s[i]);
		}
		parts.Add(sb.ToString());
		return parts;
	}

	/// <summary>
	/// Double quotes toggle a quoted state, so a colon inside a quoted parameter value does not end
	/// the property name.
	/// </summary>
	private static int IndexOfUnquoted(string s, char ch)
	{
		var inQuote = false;
		for (var i = 0; i < s.Length; i++)
		{
			if (s[i] == '"') inQuote = !inQuote;
			else if (s[i] == ch && !inQuote) return i;
		}
		return -1;
	}

	/// <summary>
	/// Quote characters stay in the pieces; callers trim them afterwards.
	/// </summary>
	private static List<string> SplitUnquoted(string s, char sep)
	{
		var parts = new List<string>();
		var sb = new StringBuilder();
		var inQuote = false;
		foreach (var ch in s)
		{
			if (ch == '"') inQuote = !inQuote;
			if (ch == sep && !inQuote) { parts.Add(sb.ToString()); sb.Clear(); }
			else sb.Append(ch);
		}
		parts.Add(sb.ToString());
		return parts;
	}

	/// <summary>
	/// "\n" and "\N" become a newline, and escaped comma, semicolon, colon and backslash become the
	/// bare character. Any other backslash sequence is left as is.
	/// </summary>
	private static string Unescape(string s) =>
		Regex.Replace(s, @"\\([nN,;:\\])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

	/// <summary>
	/// The backslash is escaped first so that the backslashes added for ";" and "," are not
	/// doubled. Colons are not escaped, and both CRLF and LF become "\n".
	/// </summary>
	private static string Escape(string s) =>
		(s ?? string.Empty).Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
			.Replace("\r\n", "\\n").Replace("\n", "\\n");

	/// <summary>
	/// Always writes VERSION 3.0, PRODID, UID, FN and N, then only non-empty optional fields, and
	/// REV and END last. Every line passes through Fold. With existingRaw, unmanaged lines of the
	/// previous card are appended before REV.
	/// </summary>
	public string ToVCard(string? existingRaw = null, string prodId = "-//Evribex//CardDAV Groupware 1.3//DE")
	{
		var sb = new StringBuilder();
		void Line(string line) => sb.Append(Fold(line)).Append("\r\n");

		Line("BEGIN:VCARD");
		Line("VERSION:3.0");
		Line("PRODID:" + prodId);
		Line("UID:" + Escape(Uid));
		Line("FN:" + Escape(DisplayName));
		Line($"N:{Escape(FamilyName)};{Escape(GivenName)};{Escape(MiddleName)};{Escape(Prefix)};{Escape(Suffix)}");
		if (Nickname.Length > 0) Line("NICKNAME:" + Escape(Nickname));
		if (Organization.Length > 0 || Department.Length > 0)
			Line("ORG:" + Escape(Organization) + (Department.Length > 0 ? ";" + Escape(Department) : ""));
		if (Title.Length > 0) Line("TITLE:" + Escape(Title));

		// Only the first non-blank email gets PREF, and the same holds for phones through the
		// reset below.
		var pref = true;
		foreach (var e in Emails.Where(e => !string.IsNullOrWhiteSpace(e.Value)))
		{
			var type = "INTERNET" + (e.Type == "home" ? ",HOME" : e.Type == "work" ? ",WORK" : "")
				+ (pref ? ",PREF" : "");
			Line("EMAIL;TYPE=" + type + ":" + Escape(e.Value.Trim()));
			pref = false;
		}
		pref = true;
		foreach (var p in Phones.Where(p => !string.IsNullOrWhiteSpace(p.Value)))
		{
			var type = p.Type switch
			{
				"cell" => "CELL,VOICE",
				"work" => "WORK,VOICE",
				"home" => "HOME,VOICE",
				"fax-work" => "WORK,FAX",
				"fax-home" => "HOME,FAX",
				"pager" => "PAGER",
				"main" => "MAIN,VOICE",
				"car" => "CAR,VOICE",
				"assistant" => "X-ASSISTANT,VOICE",
				_ => "VOICE",
			};
			Line($"TEL;TYPE={type}{(pref ? ",PREF" : "")}:{Escape(p.Value.Trim())}");
			pref = false;
		}
		foreach (var a in Addresses.Where(a => !a.IsEmpty))
		{
			var type = a.Type == "home" ? "HOME" : a.Type == "work" ? "WORK" : "OTHER";
			Line($"ADR;TYPE={type}:{Escape(a.PoBox)};{Escape(a.Extended)};{Escape(a.Street)};{Escape(a.City)};{Escape(a.Region)};{Escape(a.PostalCode)};{Escape(a.Country)}");
		}
		foreach (var u in Urls.Where(u => !string.IsNullOrWhiteSpace(u.Value)))
			Line(u.Type is "home" or "work" ? "URL;TYPE=" + u.Type.ToUpperInvariant() + ":" + u.Value.Trim() : "URL:" + u.Value.Trim());
		if (AssistantName.Length > 0) Line("X-ASSISTANT:" + Escape(AssistantName));
		if (ManagerName.Length > 0) Line("X-MANAGER:" + Escape(ManagerName));
		if (Spouse.Length > 0) Line("X-SPOUSE:" + Escape(Spouse));
		if (Children.Count > 0)
			Line("X-CHILDREN:" + string.Join(",", Children.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => Escape(s.Trim()))));
		if (PhoneticGivenName.Length > 0) Line("X-PHONETIC-FIRST-NAME:" + Escape(PhoneticGivenName));
		if (PhoneticFamilyName.Length > 0) Line("X-PHONETIC-LAST-NAME:" + Escape(PhoneticFamilyName));
		if (PhoneticOrganization.Length > 0) Line("X-PHONETIC-ORG:" + Escape(PhoneticOrganization));
		foreach (var im in ImAddresses.Where(s => !string.IsNullOrWhiteSpace(s)))
			Line("IMPP:" + im.Trim());
		// Year-less dates go out with the 1604 year and X-APPLE-OMIT-YEAR, which NormalizeDate
		// reads back as "--MM-dd".
		if (Birthday.Length > 0) Line(WriteDate("BDAY", Birthday));
		if (Anniversary.Length > 0) Line(WriteDate("X-ANNIVERSARY", Anniversary));
		if (Note.Length > 0) Line("NOTE:" + Escape(Note));
		if (Categories.Count > 0)
			Line("CATEGORIES:" + string.Join(",", Categories.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => Escape(s.Trim()))));
		if (Photo is { Length: > 0 })
		{
			var t = PhotoMimeType switch { "image/png" => "PNG", "image/gif" => "GIF", _ => "JPEG" };
			Line("PHOTO;ENCODING=b;TYPE=" + t + ":" + Convert.ToBase64String(Photo));
		}
		else if (PhotoUri.Length > 0)
			Line("PHOTO;VALUE=URI:" + PhotoUri);

		// Keep unmodeled properties and Apple's cross-referenced extension
		// properties (X-ABDATE, X-ABRELATEDNAMES, X-ABLABEL, ...) that
		// reference our managed ones through item groups.
		if (!string.IsNullOrWhiteSpace(existingRaw))
		{
			var oldLines = ParseLines(existingRaw);
			var oldLabels = oldLines
				.Where(l => l.Group != null && l.Name == "X-ABLABEL")
				.GroupBy(l => l.Group!, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => AppleLabel(g.First().Value), StringComparer.OrdinalIgnoreCase);
			// Detects an old X-ABRELATEDNAMES line whose labelled field now holds a different
			// value; unlabelled lines and unknown labels are never treated as changed.
			bool RelatedNamePointerChanged(Line l)
			{
				if (l.Name != "X-ABRELATEDNAMES" || l.Group == null
					|| !oldLabels.TryGetValue(l.Group, out var label))
					return false;
				var value = Unescape(l.Value).Trim();
				return label switch
				{
					"assistant" => AssistantName != value,
					"manager" => ManagerName != value,
					"spouse" or "partner" => Spouse != value,
					"child" => !Children.Contains(value),
					_ => false,
				};
			}
			bool Rewrites(Line l) => IsManaged(l) || RelatedNamePointerChanged(l);
			// A group containing any regenerated or changed line is dropped as a whole, so its
			// X-ABLABEL and sibling lines do not linger attached to nothing.
			var replacedGroups = oldLines.Where(l => l.Group != null && Rewrites(l))
				.Select(l => l.Group!).ToHashSet(StringComparer.OrdinalIgnoreCase);
			foreach (var l in oldLines)
			{
				// Old lines that are managed, or in a dropped group, are skipped, since the fields
				// above already replace them. The rest are refolded from RawLine.
				if (l.Name is "BEGIN" or "END" || Rewrites(l))
					continue;
				if (l.Group != null && replacedGroups.Contains(l.Group))
					continue;
				Line(l.RawLine);
			}
		}

		// REV is stamped with the current UTC time on every call, so two calls on the same contact
		// give different output.
		Line($"REV:{DateTimeOffset.UtcNow:yyyyMMdd'T'HHmmss'Z'}");
		Line("END:VCARD");
		return sb.ToString();
	}

	/// <summary>
	/// X-ABDATE counts as managed, so every old X-ABDATE line and its group is dropped, and only
	/// the anniversary comes back as X-ANNIVERSARY.
	/// </summary>
	private static bool IsManaged(Line l) => ManagedNames.Contains(l.Name) || l.Name == "X-ABDATE";

	private static readonly string[] ManagedNames =
	[
		"VERSION", "PRODID", "UID", "FN", "N", "NICKNAME", "ORG", "TITLE", "EMAIL", "TEL", "ADR", "LABEL", "URL",
		"BDAY", "ANNIVERSARY", "X-ANNIVERSARY", "X-MS-ANNIVERSARY", "NOTE", "CATEGORIES", "PHOTO", "REV",
		"X-ASSISTANT", "X-MANAGER", "X-SPOUSE", "X-CHILDREN",
		"X-PHONETIC-FIRST-NAME", "X-PHONETIC-LAST-NAME", "X-PHONETIC-ORG", "IMPP",
	];

	private static string WriteDate(string name, string value) =>
		value.StartsWith("--", StringComparison.Ordinal)
			? name + ";X-APPLE-OMIT-YEAR=1604:1604-" + value[2..]
			: name + ":" + value;

	/// <summary>
	/// Keeps each physical line within 75 UTF-8 bytes. A break is inserted before any rune that
	/// would overflow, and continuation lines start with a space that counts as one byte. Whole
	/// runes are moved, so a multi-byte character is never split.
	/// </summary>
	private static string Fold(string line)
	{
		if (Encoding.UTF8.GetByteCount(line) <= 75) return line;
		var sb = new StringBuilder();
		var bytes = 0;
		var limit = 75;
		foreach (var rune in line.EnumerateRunes())
		{
			var len = rune.Utf8SequenceLength;
			if (bytes + len > limit)
			{
				sb.Append("\r\n ");
				bytes = 1;
				limit = 75;
			}
			sb.Append(rune);
			bytes += len;
		}
		return sb.ToString();
	}

	/// <summary>
	/// For German cultures "--03-15" becomes "15.03." and "1985-03-15" becomes "15.03.1985".
	/// Otherwise month-days become "03/15" and full dates stay ISO. Strings that do not match
	/// either form are returned unchanged.
	/// </summary>
	public static string FormatDate(string value, CultureInfo culture)
	{
		if (value.StartsWith("--", StringComparison.Ordinal) && value.Length == 7)
			return culture.TwoLetterISOLanguageName == "de"
				? value[5..] + "." + value[2..4] + "."
				: value[2..4] + "/" + value[5..];
		if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
			return value;
		return d.ToString(culture.TwoLetterISOLanguageName == "de" ? "dd.MM.yyyy" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
	}

	private sealed record Line(string? Group, string Name, Dictionary<string, List<string>> Params, string Value, string RawLine);
}
