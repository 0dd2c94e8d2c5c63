/*
 * Bundles an attachment's properties, raw bytes, optional MIME type and contact-photo flag.
 */
using Evribex.Protocols.Mapi;

namespace Evribex.Server.Mapi.Store;

public sealed record AttachmentObjectView(
    PropertyBag Props,
    byte[] Data,
    string? MimeType,
    bool IsContactPhoto);
