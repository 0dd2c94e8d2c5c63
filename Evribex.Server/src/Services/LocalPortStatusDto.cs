/*
 * Immutable record reporting one port's local status, with DualStack defaulting to false and
 * BindDisplay to null.
 */
using System.Collections.Frozen;
using System.Net.Sockets;
using Microsoft.Extensions.Options;
using Evribex.Protocols;

namespace Evribex.Server.Services;

/// <summary>
/// As a record, two instances are equal when all nine positional values match.
/// </summary>
public sealed record LocalPortStatusDto(
    int Port,
    string Name,
    string Protocol,
    bool Required,
    bool LocalEnabled,
    bool LocalBound,
    int? LocalBoundPort,
    bool DualStack = false,
    string? BindDisplay = null);
