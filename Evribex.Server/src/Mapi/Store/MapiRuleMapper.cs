/*
 * Converts mail rules in both directions between the binary MS-OXORULE condition and action blocks
 * and the visual rule model. ToVisualAsync parses a stored rule's restriction tree and action
 * blocks. ConditionsAsync flattens the tree into leaves with one All or Any mode, and LeafAsync
 * maps each leaf to a visual condition. Anything the model cannot hold stops the conversion and
 * yields a reason instead of a rule. FromVisualAsync goes the other way: LeafOf builds
 * restrictions, the actions are turned into blocks, and WriteCondition and WriteActions serialize
 * both. Folder and directory lookups go through MapiRuleContext.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Evribex.Core.Domain;
using Evribex.Protocols.Mapi;
using Evribex.Protocols.Mapi.Wire;
using Evribex.Sieve.Models;

namespace Evribex.Server.Mapi.Store;

/// <summary>
/// MS-OXORULE rule condition and action blocks ⇄ the sieve visual model that every rule editor is built on.
/// Conditions and actions the visual model cannot express are reported back to the list with a reason
/// rather than guessed at.
/// </summary>
public static class MapiRuleMapper
{
	/// <summary>
	/// Rule state bits. ToVisualAsync reads StOnlyWhenOof, StEnabled and StExitLevel from an entry,
	/// and StateOf sets only StEnabled and StExitLevel.
	/// </summary>
	public const int StEnabled = 0x00000001;
	public const int StError = 0x00000002;
	public const int StOnlyWhenOof = 0x00000004;
	public const int StKeepOofHist = 0x00000008;
	public const int StExitLevel = 0x00000010;
	public const int StRuleParseError = 0x00000040;
	public const int RuleErrParsing = 0x00000004;

	/// <summary>
	/// Action type codes, carried as the first byte of each action block; ToVisualAsync maps Move,
	/// Copy, Delete, MarkAsRead, Tag, Forward and Bounce, and refuses any other code with a reason.
	/// </summary>
	public const byte OpMove = 0x01;
	public const byte OpCopy = 0x02;
	public const byte OpReply = 0x03;
	public const byte OpOofReply = 0x04;
	public const byte OpDeferAction = 0x05;
	public const byte OpBounce = 0x06;
	public const byte OpForward = 0x07;
	public const byte OpDelegate = 0x08;
	public const byte OpTag = 0x09;
	public const byte OpDelete = 0x0A;
	public const byte OpMarkAsRead = 0x0B;
	public const uint BounceRejected = 0x00000026;

	// FL_* fuzzy-level flags: the low word holds the match kind, the high word the case flag.
	private const ushort FlFullString = 0x0000;
	private const ushort FlSubstring = 0x0001;
	private const ushort FlPrefix = 0x0002;
	/// <summary>
	/// Shares the value 0x0001 with FlSubstring but is only ever passed as the high word, so the
	/// two never mix.
	/// </summary>
	private const ushort FlIgnoreCase = 0x0001;

	/// <summary>
	/// LeafOf searches these for From and Recipient conditions with uppercase ASCII bytes.
	/// </summary>
	private const uint SenderSearchKey = 0x0C1D0102;    // PR_SENDER_SEARCH_KEY
	private const uint SearchKey = 0x300B0102;          // PR_SEARCH_KEY

	/// <summary>
	/// Empty bytes mean the rule has no condition and give null; otherwise the buffer is parsed as
	/// one restriction tree.
	/// </summary>
	public static Restriction? ParseCondition(byte[] raw)
	{
		if (raw.Length == 0) return null;
		var r = new MapiReader(raw);
		return Restriction.Parse(ref r);
	}

	public static byte[] WriteCondition(Restriction r)
	{
		var w = new MapiWriter(64);
		WriteNode(w, r);
		return w.ToArray();
	}

	/// <summary>
	/// Emits a type byte (0 for And up to 11 for Count) followed by that node's fields, and
	/// recurses depth-first so children follow their parent in tree order. A node of any other type
	/// writes nothing.
	/// </summary>
	private static void WriteNode(MapiWriter w, Restriction r)
	{
		switch (r)
		{
			case Restriction.And(var items):
				w.WriteByte(0); w.WriteUInt16((ushort)items.Count);
				foreach (var x in items) WriteNode(w, x);
				break;

			case Restriction.Or(var items):
				w.WriteByte(1); w.WriteUInt16((ushort)items.Count);
				foreach (var x in items) WriteNode(w, x);
				break;

			case Restriction.Not(var inner):
				w.WriteByte(2); WriteNode(w, inner);
				break;

			case Restriction.Content(var fl, var fh, var tag, var v):
				w.WriteByte(3); w.WriteUInt16(fl); w.WriteUInt16(fh); w.WriteUInt32(tag);
				PropertyValueCodec.WriteTagged(w, v);
				break;

			case Restriction.Property(var rel, var tag, var v):
				w.WriteByte(4); w.WriteByte(rel); w.WriteUInt32(tag);
				PropertyValueCodec.WriteTagged(w, v);
				break;

			case Restriction.CompareProps(var rel, var t1, var t2):
				w.WriteByte(5); w.WriteByte(rel); w.WriteUInt32(t1); w.WriteUInt32(t2);
				break;

			case Restriction.Bitmask(var bmr, var tag, var mask):
				w.WriteByte(6); w.WriteByte(bmr); w.WriteUInt32(tag); w.WriteUInt32(mask);
				break;

			case Restriction.Size(var rel, var tag, var bytes):
				w.WriteByte(7); w.WriteByte(rel); w.WriteUInt32(tag); w.WriteUInt32(bytes);
				break;

			case Restriction.Exist(var tag):
				w.WriteByte(8); w.WriteUInt32(tag);
				break;

			case Restriction.SubObject(var sub, var inner):
				w.WriteByte(9); w.WriteUInt32(sub); WriteNode(w, inner);
				break;

			// A one-byte value count and the tagged values, then a presence byte (0 or 1); the
			// inner restriction follows only when the byte is 1.
			case Restriction.Comment(var vals, var inner):
				w.WriteByte(10); w.WriteByte((byte)vals.Count);
				foreach (var v in vals) PropertyValueCodec.WriteTagged(w, v);
				w.WriteByte(inner == null ? (byte)0 : (byte)1);
				if (inner != null) WriteNode(w, inner);
				break;

			case Restriction.Count(var limit, var inner):
				w.WriteByte(11); w.WriteUInt32(limit); WriteNode(w, inner);
				break;
		}
	}

	/// <summary>
	/// On the wire, each block is a 16-bit size followed by these fields, so size = 1 + 4 + 4 +
	/// Data length.
	/// </summary>
	public sealed record ActionBlock(byte Type, uint Flavor, uint Flags, byte[] Data);

	/// <summary>
	/// Each block is read through its own reader limited to its declared size, so Data is whatever
	/// follows the 9 header bytes; for example, size 12 gives 3 data bytes. Empty input gives an
	/// empty list, not an error.
	/// </summary>
	public static List<ActionBlock> ParseActions(byte[] raw)
	{
		var res = new List<ActionBlock>();
		if (raw.Length == 0) return res;
		var r = new MapiReader(raw);
		var count = r.ReadCount16(3);
		for (var i = 0; i < count; i++)
		{
			var size = r.ReadCount16(1);
			// Nine bytes is the smallest block that can hold the type byte plus Flavor and Flags.
			if (size < 9) throw new MapiFormatException("ActionBlock too short");
			var ar = new MapiReader(r.ReadBytes(size));
			res.Add(new ActionBlock(ar.ReadByte(), ar.ReadUInt32(), ar.ReadUInt32(), ar.ReadByteArray(ar.Remaining)));
		}
		return res;
	}

	public static byte[] WriteActions(IReadOnlyList<ActionBlock> actions)
	{
		var w = new MapiWriter(64);
		w.WriteUInt16((ushort)actions.Count);
		foreach (var a in actions)
		{
			// The size word covers the 9-byte header plus the payload, matching what ParseActions
			// expects.
			w.WriteUInt16((ushort)(9 + a.Data.Length));
			w.WriteByte(a.Type); w.WriteUInt32(a.Flavor); w.WriteUInt32(a.Flags);
			w.WriteBytes(a.Data);
		}
		return w.ToArray();
	}

	/// <summary>
	/// Writes the in-this-store flag 1 and a zero-length store EntryID, then a 21-byte folder
	/// EntryID: a leading 1, the 64-bit fid, 8 zero bytes and 4 zero bytes (1+8+8+4 = 21).
	/// MoveCopyTarget recognises exactly this shape.
	/// </summary>
	public static byte[] MoveCopyData(ulong fid)
	{
		var w = new MapiWriter(32);
		w.WriteByte(1); w.WriteUInt16(0); w.WriteUInt16(21);
		w.WriteByte(1); w.WriteUInt64(fid); w.WriteUInt64(0); w.WriteUInt32(0);
		return w.ToArray();
	}

	/// <summary>
	/// Reads the store flag, skips the store EntryID and reads the folder EntryID. The compact
	/// 21-byte form returns the fid stored at offset 1. Any other EntryID must decode as a folder
	/// entry whose GUID equals mailboxGuid, or arrive with the store flag set; its global counter
	/// then goes through MakeId with 1. Malformed data gives null.
	/// </summary>
	public static ulong? MoveCopyTarget(byte[] data, Guid mailboxGuid)
	{
		try
		{
			var r = new MapiReader(data);
			var inThisStore = r.ReadByte() != 0;
			r.Skip(r.ReadCount16(1));
			var eid = r.ReadByteArray(r.ReadCount16(1));
			if (eid.Length == 21 && eid[0] == 1)
				return BitConverter.ToUInt64(eid, 1);
			var decoded = MapiIds.ParseEntryId(eid);
			return decoded.Kind == MapiIds.EntryIdKind.Folder && (decoded.Guid == mailboxGuid || inThisStore)
				? MapiIds.MakeId(decoded.GlobCnt, 1) : null;
		}
		catch (MapiFormatException) { return null; }
	}

	// Each FORWARDDELEGATE record is a present flag, a property count and the recipient row:
	// PidTagEntryId (one-off), PidTagDisplayName, PidTagAddressType, PidTagEmailAddress,
	// PidTagSmtpAddress and PidTagRecipientType.
	public static byte[] ForwardData(IEnumerable<string> addresses)
	{
		// The list is built first because the row count has to be written before the rows.
		var list = addresses.ToList();
		var w = new MapiWriter(64);
		w.WriteUInt16((ushort)list.Count);
		foreach (var addr in list)
		{
			w.WriteByte(1);   // present
			var props = new[]
			{
				new PropValue(0x0FFF0102, MapiIds.OneOffEntryId(addr, addr)),   // PidTagEntryId
				new PropValue(0x3001001F, addr),                                // PidTagDisplayName
				new PropValue(0x3002001F, "SMTP"),                              // PidTagAddressType
				new PropValue(0x3003001F, addr),                                // PidTagEmailAddress
				new PropValue(0x39FE001F, addr),                                // PidTagSmtpAddress
				new PropValue(0x0C150003, 1),                                   // PidTagRecipientType: MAPI_TO
			};
			// Each row carries the same six properties, so every record has a property count of 6.
			w.WriteUInt16((ushort)props.Length);
			foreach (var p in props) PropertyValueCodec.WriteTagged(w, p);
		}
		return w.ToArray();
	}

	// A recipient row resolves through its SMTP address first, then its e-mail address (an "EX" one
	// through the directory), and last through its EntryID (address-book or one-off).
	private static async Task<List<string>> ForwardAddressesAsync(byte[] data, MapiRuleContext ctx)
	{
		var res = new List<string>();
		// All rows are read into lists first and resolved afterwards, so the reader is finished
		// before any await runs.
		var r = new MapiReader(data);
		var n = r.ReadCount16(1);
		var rows = new List<List<PropValue>>();
		for (var i = 0; i < n; i++)
		{
			// The per-row present byte is consumed and ignored; every row is parsed whatever its
			// value.
			r.ReadByte();
			var cnt = r.ReadCount16(1);
			var props = new List<PropValue>(cnt);
			for (var j = 0; j < cnt; j++) props.Add(PropertyValueCodec.ReadTagged(ref r));
			rows.Add(props);
		}
		foreach (var props in rows)
		{
			// Compares property ids only, not types, so 0x39FE001E would also match a lookup for
			// 0x39FE001F.
			string? StringOf(uint tag) => props.FirstOrDefault(p => PropType.IdOf(p.Tag) == PropType.IdOf(tag)).Value as string;

			var addr = StringOf(0x39FE001F);    // PidTagSmtpAddress
			var email = StringOf(0x3003001F);   // PidTagEmailAddress
			var type = StringOf(0x3002001F);    // PidTagAddressType
			// The e-mail address is used directly when its type is missing or SMTP. For an EX type
			// it is resolved as a DN through SmtpOfDn. Any other type leaves addr null, so the
			// EntryID fallback is tried next.
			if (addr == null && email != null)
			{
				if (type == null || type.Equals("SMTP", StringComparison.OrdinalIgnoreCase))
					addr = email;
				else if (type.Equals("EX", StringComparison.OrdinalIgnoreCase))
					addr = await ctx.SmtpOfDn(email).ConfigureAwait(false);
			}
			if (addr == null && props.FirstOrDefault(p => p.Tag == 0x0FFF0102).Value is byte[] eid)
			{
				// An address-book EntryID yields a DN to resolve; otherwise the bytes are read as
				// a one-off EntryID.
				var dn = MapiIds.ParseAddressBookEntryId(eid);
				addr = dn != null
					? await ctx.SmtpOfDn(dn).ConfigureAwait(false)
					: OneOffAddress(eid);
			}
			if (addr != null && addr.Contains('@')) res.Add(addr.Trim().ToLowerInvariant());
		}
		return res;
	}

	// OneOffEntryId's own layout (MapiIds.OneOffEntryId): flags, provider UID, version, then flags
	// (0x8000 = Unicode strings), then three strings — display name (unused here), address type, address.
	private static string? OneOffAddress(byte[] eid)
	{
		// Needs at least 24 bytes: 4 flag bytes, the 16-byte provider UID at offset 4, and the two
		// 16-bit words read from offset 20. Entries from any other provider give null.
		if (eid.Length < 24 || new Guid(eid.AsSpan(4, 16)) != MapiIds.OneOffProviderUid) return null;
		try
		{
			var r = new MapiReader(eid.AsSpan(20));
			// Version word, skipped.
			r.ReadUInt16();
			var flags = r.ReadUInt16();
			var unicode = (flags & 0x8000) != 0;
			string ReadString(ref MapiReader rr) => unicode ? rr.ReadUnicodeString() : rr.ReadString8();
			ReadString(ref r);   // display name
			var type = ReadString(ref r);
			var addr = ReadString(ref r);
			// Only SMTP one-off addresses are returned; a truncated string ends in the catch below
			// and gives null.
			return type.Equals("SMTP", StringComparison.OrdinalIgnoreCase) ? addr : null;
		}
		catch (MapiFormatException) { return null; }
	}

	/// <summary>
	/// Returns either a rule or a reason, never both. The checks run in order: out-of-office rules,
	/// unreadable bytes, conditions, then each action. The first action that cannot be mapped
	/// refuses the whole rule rather than being dropped.
	/// </summary>
	public static async Task<(VisualRule? Rule, string? Reason)> ToVisualAsync(MapiRuleEntry e, MapiRuleContext ctx)
	{
		if ((e.State & StOnlyWhenOof) != 0)
			return (null, "only when out of office");

		List<ActionBlock> blocks;
		Restriction? cond;
		try
		{
			cond = ParseCondition(e.Condition);
			blocks = ParseActions(e.Actions);
		}
		catch (MapiFormatException ex) { return (null, "unreadable: " + ex.Message); }

		var (conds, mode, why) = await ConditionsAsync(cond, ctx).ConfigureAwait(false);
		// A null list means ConditionsAsync refused the condition; why then holds its reason.
		if (conds == null) return (null, why!);

		var actions = new List<VisualRuleAction>();
		foreach (var b in blocks)
		{
			switch (b.Type)
			{
				// A missing fid, an unknown folder or a folder without a Mailbox all refuse the
				// rule. The visual action keeps the mailbox name, which FromVisualAsync looks up
				// again.
				case OpMove or OpCopy:
				{
					var fid = MoveCopyTarget(b.Data, Guid.Empty);
					var folder = fid == null ? null : await ctx.FolderByFid(fid.Value).ConfigureAwait(false);
					if (folder?.Mailbox == null) return (null, "target folder is not a mail folder of this mailbox");
					actions.Add(new() { Type = b.Type == OpMove ? VisualActionType.MoveToFolder : VisualActionType.CopyToFolder, Value = folder.Mailbox.Name });
					break;
				}
				case OpDelete:
					actions.Add(new() { Type = VisualActionType.DiscardSilently });
					break;
				case OpMarkAsRead:
					actions.Add(new() { Type = VisualActionType.MarkAsRead });
					break;
				case OpTag:
				{
					var r = new MapiReader(b.Data);
					PropValue pv;
					try { pv = PropertyValueCodec.ReadTagged(ref r); }
					catch (MapiFormatException) { return (null, "unreadable tag action"); }
					// Only a PidTagFlagStatus value of 2 becomes MarkFlagged. A keywords
					// multi-string becomes one AddTag per non-empty entry, so ["Red","","Blue"]
					// gives two actions. Anything else is refused with its tag in hex.
					if (pv.Id == PropType.IdOf(0x10900003) && pv.Value is 2)   // PidTagFlagStatus: flagged
						actions.Add(new() { Type = VisualActionType.MarkFlagged });
					else if (ctx.KeywordsTag != 0 && pv.Id == PropType.IdOf(ctx.KeywordsTag) && pv.Value is string[] cats)
						actions.AddRange(cats.Where(c => c.Length > 0).Select(c => new VisualRuleAction { Type = VisualActionType.AddTag, Value = c }));
					else return (null, $"tag action 0x{pv.Tag:X8}");
					break;
				}
				case OpForward:
				{
					// Each resolved address becomes its own ForwardTo action. A forward that
					// resolves to no address refuses the rule.
					var addrs = await ForwardAddressesAsync(b.Data, ctx).ConfigureAwait(false);
					if (addrs.Count == 0) return (null, "forward without SMTP recipients");
					actions.AddRange(addrs.Select(x => new VisualRuleAction { Type = VisualActionType.ForwardTo, Value = x }));
					break;
				}
				case OpBounce:
					// The bounce payload is not read; a fixed message text is used instead.
					actions.Add(new() { Type = VisualActionType.RejectWithMessage, Value = "Message rejected by recipient rule." });
					break;
				default:
					return (null, $"action {b.Type}");
			}
		}
		// A rule that has conditions but no actions has nothing the visual model can run.
		if (actions.Count == 0) return (null, "no action");

		return (new VisualRule
		{
			Id = e.VisualId ?? Guid.CreateVersion7().ToString("N"),
			Name = e.Name.Length > 0 ? e.Name : "Outlook",
			Enabled = (e.State & StEnabled) != 0,
			MatchMode = mode,
			Conditions = conds,
			Actions = actions,
			StopProcessingMoreRules = (e.State & StExitLevel) != 0,
		}, null);
	}

	/// <summary>
	/// Recursively strips Comment wrappers that have an inner node, and And or Or nodes with
	/// exactly one item; for example, Comment(And([Or([X])])) becomes X. Anything else is returned
	/// unchanged.
	/// </summary>
	private static Restriction Unwrap(Restriction r) => r switch
	{
		Restriction.Comment(_, var inner) when inner != null => Unwrap(inner),
		Restriction.And(var items) when items?.Count == 1 => Unwrap(items[0]),
		Restriction.Or(var items) when items?.Count == 1 => Unwrap(items[0]),
		_ => r,
	};

	/// <summary>
	/// A missing condition, or a bare Exist or an empty Comment after unwrapping, means no
	/// conditions in All mode. A top-level Or gives Any mode over its unwrapped items. A top-level
	/// And is flattened through nested Ands. Any other node is a single leaf.
	/// </summary>
	private static async Task<(List<VisualRuleCondition>? Conds, VisualMatchMode Mode, string? Why)> ConditionsAsync(Restriction? cond, MapiRuleContext ctx)
	{
		if (cond == null) return ([], VisualMatchMode.All, null);
		cond = Unwrap(cond);
		if (cond is Restriction.Exist or Restriction.Comment { Inner: null }) return ([], VisualMatchMode.All, null);

		var mode = VisualMatchMode.All;
		List<Restriction> leaves;
		if (cond is Restriction.Or o)
		{
			mode = VisualMatchMode.Any;
			leaves = o.Items.Select(Unwrap).ToList();
		}
		else if (cond is Restriction.And a)
		{
			leaves = [];
			// Items are pushed in reverse so that popping restores source order; for example,
			// And(A, And(B, C), D) yields leaves A, B, C, D.
			var stack = new Stack<Restriction>(a.Items.Select(Unwrap).Reverse());
			while (stack.Count > 0)
			{
				var x = stack.Pop();
				if (x is Restriction.And nested)
					foreach (var y in nested.Items.Select(Unwrap).Reverse()) stack.Push(y);
				else leaves.Add(x);
			}
		}
		else leaves = [cond];

		var conds = new List<VisualRuleCondition>();
		foreach (var leaf in leaves)
		{
			// An Or is expanded into Any-mode alternatives only when it is the sole leaf.
			// Alongside other leaves it is refused, because the visual rule has a single match
			// mode.
			if (leaf is Restriction.Or oo)
			{
				if (leaves.Count != 1) return (null, mode, "OR inside AND");
				foreach (var alt in oo.Items.Select(Unwrap))
				{
					var c = await LeafAsync(alt, ctx).ConfigureAwait(false);
					if (c == null) return (null, mode, "condition " + Restriction.Describe(alt));
					conds.Add(c);
				}
				mode = VisualMatchMode.Any;
			}
			else
			{
				var c = await LeafAsync(leaf, ctx).ConfigureAwait(false);
				if (c == null) return (null, mode, "condition " + Restriction.Describe(leaf));
				conds.Add(c);
			}
		}
		return (conds, mode, null);
	}

	/// <summary>
	/// Masks the low word with 0x0003: 0 gives Equals, 2 gives StartsWith, and 1 or 3 gives
	/// Contains.
	/// </summary>
	private static VisualOperator OperatorOf(Restriction.Content c) => (c.FuzzyLow & (FlSubstring | FlPrefix)) switch
	{
		FlFullString => VisualOperator.Equals,
		FlPrefix => VisualOperator.StartsWith,
		_ => VisualOperator.Contains,
	};

	private static async Task<string?> AddressOfSearchKeyAsync(byte[] key, MapiRuleContext ctx)
	{
		var s = Encoding.ASCII.GetString(key).TrimEnd('\0');
		var i = s.IndexOf(':');
		if (i < 0) return s.Length > 0 ? s.ToLowerInvariant() : null;
		var prefix = s[..i];
		var rest = s[(i + 1)..];
		return prefix.Equals("EX", StringComparison.OrdinalIgnoreCase)
			? await ctx.SmtpOfDn(rest).ConfigureAwait(false)
			: rest.ToLowerInvariant();
	}

	/// <summary>
	/// A value of any type other than string or bytes gives null, which LeafAsync treats as a
	/// condition it cannot express.
	/// </summary>
	private static async Task<string?> TextOfAsync(PropValue v, bool searchKey, MapiRuleContext ctx)
	{
		switch (v.Value)
		{
			case string s: return s;
			case byte[] b when searchKey: return await AddressOfSearchKeyAsync(b, ctx).ConfigureAwait(false);
			case byte[] b: return Encoding.ASCII.GetString(b).TrimEnd('\0');
			default: return null;
		}
	}

	private static async Task<VisualRuleCondition?> LeafAsync(Restriction leaf, MapiRuleContext ctx)
	{
		// Negates the inner leaf: Contains becomes NotContains, Equals becomes NotEquals, and
		// HasAttachment flips "true" and "false". Any other negated leaf gives null.
		if (leaf is Restriction.Not n)
		{
			var inner = await LeafAsync(Unwrap(n.Inner), ctx).ConfigureAwait(false);
			if (inner == null) return null;
			return inner.Operator switch
			{
				VisualOperator.Contains => inner with { Operator = VisualOperator.NotContains },
				VisualOperator.Equals => inner with { Operator = VisualOperator.NotEquals },
				_ when inner.Field == VisualField.HasAttachment => inner with { Value = inner.Value == "true" ? "false" : "true" },
				_ => null,
			};
		}

		switch (leaf)
		{
			case Restriction.Content c:
			{
				var id = PropType.IdOf(c.Tag);
				// These ids are read as search keys: their bytes are decoded by
				// AddressOfSearchKeyAsync and matched with Contains, whatever fuzzy level is
				// stored.
				var sk = id is 0x003B or 0x0C1D or 0x300B;
				var text = await TextOfAsync(c.Value, sk, ctx).ConfigureAwait(false);
				if (string.IsNullOrEmpty(text)) return null;
				var op = sk ? VisualOperator.Contains : OperatorOf(c);
				// An id that FieldOf does not know makes the leaf inexpressible.
				return FieldOf(id) is { } f ? new VisualRuleCondition { Field = f, Operator = op, Value = text } : null;
			}

			case Restriction.Property p:
			{
				// Importance 1 (normal) is not mapped; 2 becomes "high" and every other value
				// "low". LeafOf writes "high" back as 2 and anything else as 0.
				var id = PropType.IdOf(p.Tag);
				// PR_IMPORTANCE, RELOP_EQ
				if (id == 0x0017 && p.RelOp == 4 && p.Value.Value is int pri && pri != 1)
					return new() { Field = VisualField.Header, CustomHeaderName = "Importance", Operator = VisualOperator.Contains, Value = pri == 2 ? "high" : "low" };
				// RELOP_GT n gives over n, GE n gives over n-1 (never below 0), LT n gives under
				// n, and LE n gives under n+1; for example, LE 1000 becomes SizeUnderBytes "1001".
				// LeafOf writes only GT and LT back, so GE 500 returns as GT 499.
				if (id == 0x0E08 && p.Value.Value is int or long) // PR_MESSAGE_SIZE
				{
					var size = Convert.ToInt64(p.Value.Value);
					return p.RelOp switch
					{
						2 => new() { Field = VisualField.SizeOverBytes, Value = size.ToString(System.Globalization.CultureInfo.InvariantCulture) },                    // RELOP_GT
						3 => new() { Field = VisualField.SizeOverBytes, Value = Math.Max(0, size - 1).ToString(System.Globalization.CultureInfo.InvariantCulture) },   // RELOP_GE
						0 => new() { Field = VisualField.SizeUnderBytes, Value = size.ToString(System.Globalization.CultureInfo.InvariantCulture) },                       // RELOP_LT
						1 => new() { Field = VisualField.SizeUnderBytes, Value = (size + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) },                 // RELOP_LE
						_ => null,
					};
				}
				// PR_MESSAGE_TO_ME / PR_MESSAGE_CC_ME / PR_MESSAGE_RECIP_ME
				if ((id is 0x0057 or 0x0058 or 0x0059) && p.Value.Value is true && p.RelOp == 4)
				{
					// The "sent to me" flags become a Contains match on the owner's own address in
					// the matching field.
					var f = id == 0x0057 ? VisualField.To :
						id == 0x0058 ? VisualField.Cc : VisualField.Recipient;
					return new() { Field = f, Operator = VisualOperator.Contains, Value = ctx.OwnerAddress };
				}
				// All other property restrictions are accepted only as equality tests, RELOP_EQ
				// being 4.
				if (p.RelOp != 4) return null;
				var searchKey = id is 0x003B or 0x0C1D or 0x300B;
				var text = await TextOfAsync(p.Value, searchKey, ctx).ConfigureAwait(false);
				if (string.IsNullOrEmpty(text)) return null;
				var op = searchKey ? VisualOperator.Contains : VisualOperator.Equals;
				return FieldOf(id) is { } f2 ? new VisualRuleCondition { Field = f2, Operator = op, Value = text } : null;
			}

			// PR_MESSAGE_FLAGS, MSGFLAG_HASATTACH
			case Restriction.Bitmask(var bmr, var tag, var mask) when PropType.IdOf(tag) == 0x0E07 && mask == 0x10:
				// A bmr of 0 means the bit is clear, so "false"; any other value reads as "true".
				// LeafOf writes 0 for "false" and 1 otherwise.
				return new() { Field = VisualField.HasAttachment, Value = bmr == 0 ? "false" : "true" };

			// PR_MESSAGE_RECIPIENTS
			case Restriction.SubObject(var sub, var inner) when sub == 0x0E12000D:
			{
				// The inner leaf must map to From or To; it is recast as Recipient, and Equals is
				// relaxed to Contains. The SearchKey content that LeafOf writes maps through
				// FieldOf to To, so it returns as Recipient Contains.
				var l = Unwrap(inner);
				return await LeafAsync(l, ctx).ConfigureAwait(false) is { Field: VisualField.From or VisualField.To } f
					? f with { Field = VisualField.Recipient, Operator = f.Operator == VisualOperator.Equals ? VisualOperator.Contains : f.Operator }
					: null;
			}

			default:
				return null;
		}
	}

	/// <summary>
	/// Search-key ids 0x003B and 0x0C1D map to From and 0x300B to To, which keeps LeafOf's From and
	/// Recipient output readable here.
	/// </summary>
	private static VisualField? FieldOf(ushort id) => id switch
	{
		0x0037 or 0x0E1D => VisualField.Subject,
		0x1000 => VisualField.Body,
		0x003B or 0x0042 or 0x0065 or 0x0C1A or 0x0C1D or 0x0C1F or 0x5D01 or 0x5D02 => VisualField.From,
		0x0E04 => VisualField.To,
		0x0E03 => VisualField.Cc,
		0x3001 or 0x3003 or 0x300B or 0x39FE => VisualField.To,
		_ => null,
	};

	/// <summary>
	/// Blanks Id before serializing, so two rules that differ only in Id hash the same. The result
	/// is the first 32 uppercase hex digits (16 bytes) of the SHA-256 digest.
	/// </summary>
	public static string HashOf(VisualRule v)
	{
		var json = JsonSerializer.Serialize(v with { Id = string.Empty });
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..32];
	}

	private static PropValue Text(uint tag, string s) => new(tag, s);

	private static Restriction LeafOf(VisualRuleCondition c)
	{
		// A negated operator builds the positive restriction and wraps it in Not at the end.
		var negate = c.Operator is VisualOperator.NotContains or VisualOperator.NotEquals;
		var fuzzyLow = c.Operator switch
		{
			VisualOperator.Equals or VisualOperator.NotEquals => FlFullString,
			VisualOperator.StartsWith => FlPrefix,
			_ => FlSubstring,
		};

		Restriction.Content Content(uint tag) => new(fuzzyLow, FlIgnoreCase, tag, Text(tag, c.Value));
		Restriction.Content SearchKeyContent(uint tag) => new(FlSubstring, FlIgnoreCase, tag,
			new(tag, Encoding.ASCII.GetBytes(c.Value.ToUpperInvariant())));

		// Only the Importance header becomes a property test; other headers are matched as
		// substrings of the transport headers, without the header name. A size that does not parse
		// becomes 0, and values are clamped to 0..int.MaxValue, so "5000000000" becomes
		// 2147483647. An unknown field matches the subject.
		Restriction r = c.Field switch
		{
			VisualField.From => SearchKeyContent(SenderSearchKey),
			VisualField.To => Content(0x0E04001F), // PR_DISPLAY_TO_W
			VisualField.Cc => Content(0x0E03001F), // PR_DISPLAY_CC_W
			VisualField.Recipient => new Restriction.SubObject(0x0E12000D, SearchKeyContent(SearchKey)), // PR_MESSAGE_RECIPIENTS
			VisualField.Subject => Content(0x0037001F),
			VisualField.Body => Content(0x1000001F),
			VisualField.Header when string.Equals(c.CustomHeaderName, "Importance", StringComparison.OrdinalIgnoreCase)
				=> new Restriction.Property(4, 0x00170003, new(0x00170003, c.Value.Contains("high", StringComparison.OrdinalIgnoreCase) ? 2 : 0)),
			VisualField.Header => new Restriction.Content(FlSubstring, FlIgnoreCase, 0x007D001F, Text(0x007D001F, c.Value)), // PR_TRANSPORT_MESSAGE_HEADERS_W
			VisualField.SizeOverBytes
				=> new Restriction.Property(2, 0x0E080003, new(0x0E080003, (int)Math.Clamp(long.TryParse(c.Value, out var n1) ? n1 : 0, 0, int.MaxValue))),
			VisualField.SizeUnderBytes
				=> new Restriction.Property(0, 0x0E080003, new(0x0E080003, (int)Math.Clamp(long.TryParse(c.Value, out var n2) ? n2 : 0, 0, int.MaxValue))),
			VisualField.HasAttachment => new Restriction.Bitmask(c.Value.Equals("false", StringComparison.OrdinalIgnoreCase) ? (byte)0 : (byte)1, 0x0E070003, 0x10),
			_ => Content(0x0037001F),
		};
		return negate ? new Restriction.Not(r) : r;
	}

	/// <summary>
	/// No conditions give empty condition bytes, which ParseCondition reads back as null; one
	/// condition is used as is; more are joined by Or or And according to the match mode. Actions
	/// with no mapping are left out silently.
	/// </summary>
	public static async Task<(byte[] Condition, byte[] Actions)> FromVisualAsync(VisualRule v, MapiRuleContext ctx)
	{
		Restriction? cond = v.Conditions.Count switch
		{
			0 => null,
			1 => LeafOf(v.Conditions[0]),
			_ => v.MatchMode == VisualMatchMode.Any
				? new Restriction.Or([.. v.Conditions.Select(LeafOf)])
				: new Restriction.And([.. v.Conditions.Select(LeafOf)]),
		};

		var actions = new List<ActionBlock>();
		foreach (var a in v.Actions)
		{
			switch (a.Type)
			{
				case VisualActionType.MoveToFolder or VisualActionType.CopyToFolder:
				{
					// When no folder has that mailbox name, the move or copy is left out without
					// error.
					var folder = await ctx.FolderByMailboxName(a.Value).ConfigureAwait(false);
					if (folder != null)
						actions.Add(new(a.Type == VisualActionType.MoveToFolder ? OpMove : OpCopy, 0, 0, MoveCopyData(ctx.Fid(folder))));
					break;
				}
				case VisualActionType.DiscardSilently:
					actions.Add(new(OpDelete, 0, 0, []));
					break;
				case VisualActionType.MarkAsRead:
					actions.Add(new(OpMarkAsRead, 0, 0, []));
					break;
				case VisualActionType.MarkFlagged:
				{
					var w = new MapiWriter(16);
					PropertyValueCodec.WriteTagged(w, new(0x10900003, 2));   // PidTagFlagStatus: flagged
					actions.Add(new(OpTag, 0, 0, w.ToArray()));
					break;
				}
				// Without a keywords tag, categories fall through and are dropped. A tag action sets the
				// whole keywords value, so the first category's action carries them all.
				case VisualActionType.AddTag when ctx.KeywordsTag != 0:
				{
					// Only the first AddTag emits a block. For example, AddTag "Red", MarkAsRead,
					// AddTag "Blue" gives one tag block ["Red","Blue"] in Red's position, before
					// the MarkAsRead block.
					var tags = v.Actions.Where(x => x.Type == VisualActionType.AddTag).ToList();
					if (!ReferenceEquals(a, tags[0])) break;
					var w = new MapiWriter(32);
					PropertyValueCodec.WriteTagged(w, new(ctx.KeywordsTag, tags.Select(x => x.Value).ToArray()));
					actions.Add(new(OpTag, 0, 0, w.ToArray()));
					break;
				}
				case VisualActionType.ForwardTo or VisualActionType.ForwardCopyTo:
					// Each address gets its own forward block holding a one-row recipient list;
					// ForwardCopyTo is written the same way as ForwardTo.
					actions.Add(new(OpForward, 0, 0, ForwardData(new[] { a.Value })));
					break;
				case VisualActionType.RejectWithMessage:
					// The bounce payload is the four bytes of BounceRejected.
					actions.Add(new(OpBounce, 0, 0, BitConverter.GetBytes(BounceRejected)));
					break;
			}
		}

		return (cond == null ? [] : WriteCondition(cond), WriteActions(actions));
	}

	/// <summary>
	/// Only two bits are set; an enabled rule that stops processing gives 0x11.
	/// </summary>
	public static int StateOf(VisualRule v) =>
		(v.Enabled ? StEnabled : 0) |
		(v.StopProcessingMoreRules ? StExitLevel : 0);
}
