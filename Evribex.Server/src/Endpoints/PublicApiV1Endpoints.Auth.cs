using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Evribex.Core.Abstractions;
using Evribex.Core.Domain;
using Evribex.Core.Events;
using Evribex.Protocols.Auth;
using Evribex.Protocols.Ews;
using Evribex.Protocols.Booking;
using Evribex.Protocols.Calendar;
using Evribex.Protocols.Contacts;
using Evribex.Server.Localization;
using Evribex.Server.Services;

namespace Evribex.Server.Endpoints;

public static partial class PublicApiV1Endpoints
{
    /// <summary>
    /// The JSON shape of a response object, materialized as a dictionary --
    /// for adding members before it is rendered.
    /// </summary>
    internal static IDictionary<string, object?> ToDict(object o)
        => JsonSerializer.Deserialize<Dictionary<string, object?>>(
            JsonSerializer.Serialize(o, PublicApiV1Auth.Json), PublicApiV1Auth.Json)!;

    // ---- OAuth 2.0 error shape (RFC 6749 §5.2) -------------------------

    /// <summary>
    /// OAuth 2.0 error shape (RFC 6749 §5.2) -- the grant endpoint speaks it,
    /// not the API's own error envelope.
    /// </summary>
    internal static IResult OAuthError(string error, string description, int status = 400)
        => Results.Json(new { error, error_description = description }, statusCode: status);
}
