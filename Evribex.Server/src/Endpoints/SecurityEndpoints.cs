/*
 * Request records for DKIM key rotation, DKIM mode selection and BIMI SVG generation; omitted
 * fields take the defaults shown.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// Activate is a nullable bool, so leaving it out can be told apart from an explicit false.
/// </summary>
public sealed record RotateDkimRequestDto(
  string Algorithm = "ed25519-sha256",
  string Selector = "s2",
  bool? Activate = null);

public sealed record SetDkimModeRequestDto(
  string Mode = "dual",
  string? RsaSelector = null,
  string? Ed25519Selector = null);

public sealed record GenerateBimiSvgRequestDto(
  string? BrandTitle = null,
  string AccentHex = "#DC2626",
  string Selector = "default");
