/*
 * Request body for manifest-mode verification: the manifest text and its signature.
 */
namespace Evribex.Server.Endpoints;

public sealed record EvidenceManifestVerifyDto(string Manifest, string Signature);
