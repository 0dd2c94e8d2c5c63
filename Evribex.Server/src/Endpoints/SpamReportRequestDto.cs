using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Evribex.Server.Endpoints;

/// <summary>
/// Wire-safe spam-report envelope carrying only the report kind and brand.
/// </summary>
public sealed record SpamReportRequestDto(string Kind, string Brand);
