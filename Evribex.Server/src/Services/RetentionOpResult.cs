/*
 * Generic record that carries either a successful value with status 200, or a failure with a
 * caller-chosen status, error and message.
 */
namespace Evribex.Server.Services;

/// <summary>Result envelope for retention operations.</summary>
public sealed record RetentionOpResult<T>(
    bool Ok,
    T? Value = default,
    int Status = 200,
    string? Error = null,
    string? Message = null)
{
    /// <summary>
    /// Error and Message stay null here.
    /// </summary>
    public static RetentionOpResult<T> Success(T value) => new(Ok: true, Value: value, Status: 200);

    /// <summary>
    /// Value stays default on failure.
    /// </summary>
    public static RetentionOpResult<T> Fail(int status, string error, string message) =>
        new(Ok: false, Status: status, Error: error, Message: message);
}
