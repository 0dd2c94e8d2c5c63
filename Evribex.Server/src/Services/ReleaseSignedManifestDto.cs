/*
 * Pairs a manifest string with its signature string as immutable data.
 */
namespace Evribex.Server.Services;

/// <summary>
/// Record equality compares both strings by value.
/// </summary>
public sealed record ReleaseSignedManifestDto(string Manifest, string Signature);
