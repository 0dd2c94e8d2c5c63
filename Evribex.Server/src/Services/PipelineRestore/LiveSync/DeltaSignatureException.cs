namespace Evribex.Server.Services.PipelineRestore.LiveSync;

/// <summary>A delta could not be authenticated -- bad or missing signature and <c>AllowUnsigned</c> not set.
/// Carried to the CLI as a 403-class error; machine code <c>DELTA_SIGNATURE_INVALID</c>.</summary>
public sealed class DeltaSignatureException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Machine-readable code carried alongside the message so the CLI can classify the failure
    /// without parsing text.
    /// </summary>
    public string Code { get; } = code;
}
