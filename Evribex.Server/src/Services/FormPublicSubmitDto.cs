namespace Evribex.Server.Services;

/// <summary>
/// Public-form submission body. Mirrors the per-question answers
/// (`Answers` keyed by <c>FormQuestion.Id</c>), an optional signature
/// (data URL or vector strokes per the host's `formsCollectSignature`
/// opt-in), and the ordered upload-ids the browser already streamed
/// to <c>POST /api/forms-uploads</c>.
/// </summary>
/// <remarks>
/// The signature has two equivalent shapes: the PNG path
/// uses <see cref="SignatureDataUrl"/>; the vector path uses
/// <see cref="SignatureStrokes"/> (outer list = strokes, inner list =
/// points).
/// </remarks>
public sealed record FormPublicSubmitDto(
    string? RespondentName = null,
    string? RespondentEmail = null,
    Dictionary<string, string>? Answers = null,
    string? SignatureDataUrl = null,
    string? SignaturePrintedName = null,
    List<List<double[]>>? SignatureStrokes = null,
    List<string>? UploadIds = null);
