/*
 * Bundles a parsed MimeKit message and a raw byte array into one record.
 */
using MimeKit;

namespace Evribex.Protocols.Delivery;

public sealed record AtRestStoredMessage(MimeMessage Mime, byte[] Raw);
