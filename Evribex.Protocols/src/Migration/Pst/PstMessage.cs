/*
 * Wraps one message node's property context and reads its recipient and attachment tables on
 * demand from fixed subnodes of that node. The constructor sets the ANSI encoding first, and every
 * recipient row and attachment context created later copies it, so 8-bit strings decode with the
 * same code page. Store limits bound how many recipients and attachments are read.
 */
namespace Evribex.Protocols.Migration.Pst;

/// <summary>Message object handle: property context plus optional recipient or attachment tables.</summary>
public sealed class PstMessage
{
    private const uint NidRecipientTable = 0x692;
    private const uint NidAttachmentTable = 0x671;

    private readonly PstStore _store;
    private readonly PstPropertyContext _pc;
    private readonly int _depth;
    private List<PstRecipient>? _recipients;
    private List<PstAttachment>? _attachments;

    internal PstMessage(PstStore store, PstPropertyContext pc, int depth)
    {
        _store = store;
        _pc = pc;
        _depth = depth;
        // Honor the message's Internet code page (0x3FDE), with 0x3FFD as a fallback.
        int cpid = pc.GetInt32(0x3FDE) ?? pc.GetInt32(0x3FFD) ?? 0;
        // When neither code page property is present, cpid stays 0 and the context keeps its
        // existing encoding.
        if (cpid > 0) pc.AnsiEncoding = PstEncodings.Get(cpid);
    }

    public uint Nid => _pc.Node.Nid;
    public PstPropertyBag Properties => _pc;
    public int Depth => _depth;
    public string MessageClass => _pc.GetString(0x001A) ?? "IPM.Note";
    public string Subject
    {
        get
        {
            var s = _pc.GetString(0x0037) ?? string.Empty;
            // First character marks the prefix length.
            if (s.Length >= 2 && s[0] == 1) s = s[2..];
            return s;
        }
    }

    /// <summary>
    /// Each list is built once on first access and cached; a missing table subnode yields a cached
    /// empty list.
    /// </summary>
    public IReadOnlyList<PstRecipient> Recipients => _recipients ?? (_recipients = LoadRecipients());
    public IReadOnlyList<PstAttachment> Attachments => _attachments ?? (_attachments = LoadAttachments());

    private List<PstRecipient> LoadRecipients()
    {
        var list = new List<PstRecipient>();
        var table = _pc.Node.GetSubnode(NidRecipientTable);
        if (table is null) return list;
        var rows = new PstTableContext(table);
        foreach (var row in rows.Rows())
        {
            // Recipients past the limit are dropped without error, unlike attachments, which
            // throw.
            if (list.Count >= _store.Limits.MaxRecipients) break;
            row.AnsiEncoding = _pc.AnsiEncoding;
            list.Add(new PstRecipient
            {
                Type = row.GetInt32(0x0C15) ?? 1,
                DisplayName = row.GetString(0x3001) ?? string.Empty,
                EmailAddress = row.GetString(0x3003),
                AddressType = row.GetString(0x3002),
                SmtpAddress = row.GetString(0x39FE),
                Flags = row.GetInt32(0x5FFD) ?? 0,
                TrackStatus = row.GetInt32(0x5FFF) ?? 0,
            });
        }
        return list;
    }

    private List<PstAttachment> LoadAttachments()
    {
        var list = new List<PstAttachment>();
        var table = _pc.Node.GetSubnode(NidAttachmentTable);
        if (table is null) return list;
        var rows = new PstTableContext(table);
        var seen = new HashSet<uint>();
        foreach (uint attachNid in rows.RowIds)
        {
            // Row ids repeated in the table are read only once.
            if (!seen.Add(attachNid)) continue;
            if (list.Count >= _store.Limits.MaxAttachments)
                throw new PstFormatException("Zu viele Anhänge.");
            var node = _pc.Node.GetSubnode(attachNid);
            // A row whose subnode is absent is skipped, so the list can be shorter than the table.
            if (node is null) continue;
            var pc = new PstPropertyContext(node) { NameMap = _store.NameMap };
            pc.AnsiEncoding = _pc.AnsiEncoding;
            // The message depth is handed on unchanged to the attachment.
            list.Add(new PstAttachment(_store, pc, _depth));
        }
        return list;
    }
}
