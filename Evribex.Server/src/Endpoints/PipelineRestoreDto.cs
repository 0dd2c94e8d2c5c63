/*
 * Request body for a pipeline restore, with every field defaulted so any may be omitted.
 */
namespace Evribex.Server.Endpoints;

/// <summary>
/// DryRun and HashSample are nullable, so leaving one out is distinct from sending false or zero.
/// </summary>
public sealed record PipelineRestoreDto(
    string? Source = null,
    string? Scope = null,
    string? Mapping = null,
    bool? DryRun = null,
    string? Passphrase = null,
    bool Prune = false,
    bool WithCredentials = false,
    bool Force = false,
    bool Restart = false,
    string? DataVersion = null,
    int? HashSample = null,
    string? TestMail = null,
    bool DnsInstructions = false,
    string? StepUpToken = null,
    string? DataFrom = null,
    bool AllowUnsigned = false);
