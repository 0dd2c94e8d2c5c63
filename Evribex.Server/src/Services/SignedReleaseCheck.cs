/*
 * Holds one signed-release check result: status, optional key id, error, manifest and file.
 */
using Evribex.Core.Updates;

namespace Evribex.Server.Services;

public sealed record SignedReleaseCheck(
    string Status, string? KeyId, string? Error,
    SignedReleaseManifest? Manifest, SignedReleaseFile? File);
