using System.Buffers;
using System.Text;

namespace Evribex.Protocols.Smtp.Filters;

/// <summary>
/// One header field as it appears on the wire — name as typed by the submitter
/// (<c>From</c>) and its raw value, folding CRLF
/// plus indentation preserved exactly so physical position survives editing.
/// </summary>
public sealed record RawHeader(string Name, string RawValue)
{
	/// <summary>The value with any single leading space or tab (the delimiter after the colon) removed.</summary>
	public string Value =>
		RawValue.Length > 0 && (RawValue[0] == ' ' || RawValue[0] == '\t')
			? RawValue[1..]
			: RawValue;
}

/// <summary>
/// Parses and reassembles the header block of an RFC 5322 message so filters can
/// addheader/insheader/chgheader/delheader without touching the body. The body is
/// everything after the first blank line and is never interpreted; it is only replaced whole.
/// </summary>
public static class SmtpMessageEditor
{
	public static (List<RawHeader> Headers, byte[] Body) Split(byte[] message)
	{
		var sepAt = FindHeaderEnd(message, out var sepLen);
		// With no blank line, the whole message is treated as headers and the body is empty.
		var headerEnd = sepAt < 0 ? message.Length : sepAt;
		var text = DecodeHeaderText(message.AsSpan(0, headerEnd));
		var headers = new List<RawHeader>();
		string? name = null;
		var raw = new StringBuilder();
		foreach (var line in text.Split('\n'))
		{
			var l = line.EndsWith('\r') ? line[..^1] : line;
			// Blank lines are skipped, since the header end was found on the raw bytes.
			if (l.Length == 0) continue;
			if (l[0] == ' ' || l[0] == '\t')
			{
				// A continuation line with no header before it falls through and, lacking a usable
				// colon, is dropped.
				if (name is not null)
				{
					raw.Append("\r\n").Append(l);
					continue;
				}
			}
			if (name is not null) headers.Add(new RawHeader(name, raw.ToString()));
			var colon = l.IndexOf(':');
			// A line with no colon, or one starting with a colon, is dropped and ends the header
			// being collected.
			if (colon <= 0) { name = null; raw.Clear(); continue; }
			name = l[..colon];
			raw.Clear().Append(l[(colon + 1)..]);
		}
		if (name is not null) headers.Add(new RawHeader(name, raw.ToString()));
		// The body starts right after the separator; for "A: b\n\nx", sepAt is 4, sepLen is 2 and
		// the body is "x".
		var body = sepAt < 0 ? [] : message.AsSpan(sepAt + sepLen).ToArray();
		return (headers, body);
	}

	// UTF-8 decode; each byte of an invalid sequence is kept as a lone U+DC80..U+DCFF char.
	private static string DecodeHeaderText(ReadOnlySpan<byte> b)
	{
		var sb = new StringBuilder(b.Length);
		while (!b.IsEmpty)
		{
			var status = Rune.DecodeFromUtf8(b, out var rune, out var used);
			if (status == OperationStatus.Done) sb.Append(rune.ToString());
			else for (var k = 0; k < used; k++) sb.Append((char)(0xDC00 + b[k]));
			b = b[used..];
		}
		return sb.ToString();
	}

	// UTF-8 encode; lone U+DC80..U+DCFF chars are written back as the single byte they stand for.
	private static byte[] EncodeHeaderText(string s)
	{
		var bytes = new List<byte>(s.Length);
		var buf = new byte[4];
		for (var i = 0; i < s.Length;)
		{
			var status = Rune.DecodeFromUtf16(s.AsSpan(i), out var rune, out var used);
			if (status != OperationStatus.Done && s[i] >= '\uDC80' && s[i] <= '\uDCFF')
			{
				bytes.Add((byte)(s[i] - 0xDC00));
				i++;
				continue;
			}
			var n = rune.EncodeToUtf8(buf);
			for (var k = 0; k < n; k++) bytes.Add(buf[k]);
			i += used;
		}
		return bytes.ToArray();
	}

	// index of the LF ending the last header line; sepLen covers LF LF or LF CR LF.
	private static int FindHeaderEnd(byte[] m, out int sepLen)
	{
		for (var i = 0; i < m.Length - 1; i++)
		{
			if (m[i] != '\n') continue;
			// The returned index is the LF ending the last header, so the header text excludes the
			// separator.
			if (m[i + 1] == '\n') { sepLen = 2; return i; }
			if (i + 2 < m.Length && m[i + 1] == '\r' && m[i + 2] == '\n') { sepLen = 3; return i; }
		}
		sepLen = 0;
		return -1;
	}

	public static byte[] Join(IReadOnlyList<RawHeader> headers, byte[] body)
	{
		var sb = new StringBuilder();
		foreach (var h in headers)
		{
			sb.Append(h.Name).Append(':');
			// A space is added after the colon only when the value does not already start with
			// whitespace, so values that were parsed keep their exact spacing.
			if (h.RawValue.Length == 0 || (h.RawValue[0] != ' ' && h.RawValue[0] != '\t')) sb.Append(' ');
			sb.Append(h.RawValue).Append("\r\n");
		}
		// Headers are always re-emitted with CRLF and a CRLF blank line, whatever line endings the
		// input had.
		sb.Append("\r\n");
		var head = EncodeHeaderText(sb.ToString());
		var result = new byte[head.Length + body.Length];
		head.CopyTo(result, 0);
		body.CopyTo(result, head.Length);
		return result;
	}

	/// <summary>Apply every edit; an empty edit set returns the message unchanged.</summary>
	public static byte[] Apply(byte[] message, SmtpMessageEdits edits)
	{
		// A full replacement message is the starting point for any header or body edits that
		// follow.
		if (edits.ReplacementMessage is not null) message = edits.ReplacementMessage;
		if (edits.Headers.Count == 0 && edits.ReplacementBody is null) return message;
		var (headers, body) = Split(message);
		foreach (var e in edits.Headers) ApplyHeader(headers, e);
		return Join(headers, edits.ReplacementBody ?? body);
	}

	/// <summary>One header-list mutation.</summary>
	public static void ApplyHeader(List<RawHeader> headers, HeaderEdit e)
	{
		var name = SanitizeName(e.Name);
		if (name.Length == 0) return;
		var value = SanitizeValue(e.Value);
		switch (e.Kind)
		{
			case HeaderEditKind.Add:
				headers.Add(new RawHeader(name, " " + value));
				break;
			case HeaderEditKind.Insert:
				// The insert index is clamped, so -3 puts the header first and 99 puts it last.
				headers.Insert(Math.Clamp(e.Index, 0, headers.Count), new RawHeader(name, " " + value));
				break;
			case HeaderEditKind.Change or HeaderEditKind.Delete:
				// Occurrence numbers count from 1 and are matched without regard to case; an index
				// of 0 or below means the first one.
				var target = Math.Max(1, e.Index);
				for (int i = 0, seen = 0; i < headers.Count; i++)
				{
					if (!headers[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
					if (++seen != target) continue;
					// Changing a header to an empty value deletes that occurrence.
					if (e.Kind == HeaderEditKind.Delete || value.Length == 0) headers.RemoveAt(i);
					else headers[i] = new RawHeader(headers[i].Name, " " + value);
					return;
				}
				if (e.Kind == HeaderEditKind.Change && value.Length > 0)
					headers.Add(new RawHeader(name, " " + value)); // absent: add at end per filter semantics
				break;
		}
	}

	private static string SanitizeName(string name) => new(
		(name ?? string.Empty).Trim().Where(ch => ch > ' ' && ch < 127 && ch != ':').ToArray());

	// field body: CR/LF normalised to CRLF; continuation lines re-indented
	private static string SanitizeValue(string value)
	{
		var lines = (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
		// Empty continuation lines are dropped, and unindented ones get a tab so they cannot start
		// a new header.
		var sb = new StringBuilder(lines[0].TrimStart());
		for (var i = 1; i < lines.Length; i++)
		{
			var l = lines[i];
			if (l.Length == 0) continue;
			sb.Append("\r\n");
			if (l[0] != ' ' && l[0] != '\t') sb.Append('\t');
			sb.Append(l);
		}
		return sb.ToString();
	}
}
