/*
 * Wraps an attachment's property context and turns tagged properties into typed values, with
 * fallbacks when a tag is absent. An embedded message is opened through the owning store with a
 * nesting depth one higher than this attachment's. That depth is checked against the store's limit
 * before the object node is read, so recursive attachments stop at a fixed depth.
 */
using System.Text;

namespace Evribex.Protocols.Migration.Pst;

/// <summary>Anlagen-Objekt (Unterknoten des Kind 5, eigener PC).</summary>
public sealed class PstAttachment
{
    private readonly PstPropertyContext _pc;
    private readonly PstStore _store;
    private readonly int _depth;

    internal PstAttachment(PstStore store, PstPropertyContext pc, int depth)
    {
        _store = store;
        _pc = pc;
        _depth = depth;
    }

    public PstPropertyBag Properties => _pc;

    /// <summary>PR_ATTACH_METHOD: 1 = By Value, 5 = Embedded Message, 6 = OLE.</summary>
    public int Method => _pc.GetInt32(0x3705) ?? 1;

    /// <summary>
    /// The first tag with non-whitespace text wins, tried in the order 0x3707, 0x3704, 0x3001; if
    /// all are null or blank, the name is "attachment".
    /// </summary>
    public string FileName => FirstNonEmpty(_pc.GetString(0x3707), _pc.GetString(0x3704), _pc.GetString(0x3001))
                              ?? "attachment";

    public string? MimeType => _pc.GetString(0x370E);
    public string? ContentId => _pc.GetString(0x3712);

    /// <summary>PR_ATTACHMENT_HIDDEN: ausgeblendete Anlage.</summary>
    public bool Hidden => _pc.GetBool(0x7FFE) == true;

    /// <summary>True, wenn die Anlage eine weitere Outlook-Nachricht ist.</summary>
    public bool IsEmbeddedMessage => Method == 5;

    /// <summary>Die eingebettete Nachricht (für Methode 5).</summary>
    public PstMessage? GetEmbeddedMessage()
    {
        if (!IsEmbeddedMessage) return null;
        // Example: with MaxEmbeddedDepth 2, an attachment at depth 2 throws here, because 3
        // exceeds the limit, before any object node is read.
        if (_depth + 1 > _store.Limits.MaxEmbeddedDepth)
            throw new PstFormatException("Eingebettete Nachrichten sind zu tief verschachtelt.");
        var obj = _pc.GetObjectNode(0x3701);
        return obj is null ? null : _store.ReadMessage(obj, _depth + 1);
    }

    /// <summary>
    /// Bytes come back only when tag 0x3701 has type 0x0102 (binary); an embedded object stored
    /// under the same tag yields null here.
    /// </summary>
    public byte[]? Data => _pc.TypeOf(0x3701) is (ushort)0x0102 ? _pc.GetBinary(0x3701) : null;

    private static string? FirstNonEmpty(params string?[] v) =>
        v.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
}
