/*
 * Immutable record pairing an ExchangeConnectionDto, imported from Services, with a Mailbox
 * string.
 */
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public sealed record ExchangePreviewRequestDto(ExchangeConnectionDto Connection, string Mailbox);
