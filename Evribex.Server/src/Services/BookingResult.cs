/*
 * An immutable record bundling an operation's outcome: success flag, optional error, message,
 * booking, manage URL and status code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evribex.Protocols;
using Evribex.Security;
using Evribex.Storage;

namespace Evribex.Server.Services;

/// <summary>
/// Only Ok is required; a result built without Status still reports 200, even when Ok is false.
/// </summary>
public sealed record BookingResult(bool Ok, string? Error = null, string? Message = null, BookingRecord? Booking = null, string? ManageUrl = null, int Status = 200);
