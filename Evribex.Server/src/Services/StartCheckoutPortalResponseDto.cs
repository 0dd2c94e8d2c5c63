/*
 * Response data returning a checkout URL, session identifier and order quote.
 */
using Evribex.Core.Licensing;

namespace Evribex.Server.Services;

public sealed record StartCheckoutPortalResponseDto(
    string CheckoutUrl,
    string SessionId,
    LicenseOrderQuote Quote);
