using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Npgsql;

namespace Evribex.Server.Services.Protect;

/// <summary>One entry of a user's backup catalog.</summary>
public sealed record DataBackupSnapshot(
    string Id,
    DateTimeOffset CreatedUtc,
    string Kind,
    string Label);
