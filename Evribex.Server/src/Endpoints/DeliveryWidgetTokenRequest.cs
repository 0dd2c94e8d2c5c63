using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Evribex.Core;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Server.Endpoints;

/// <summary>Request body for <c>POST /delivery-widget/token</c>.</summary>
public sealed record DeliveryWidgetTokenRequest(
    Guid? SendId = null,
    string? BatchId = null,
    int? TtlSeconds = null,
    List<string>? Origins = null,
    bool IncludeRecipients = false);
