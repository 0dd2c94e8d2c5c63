/*
 * Carries an EWS ResponseCode with its message, so code that catches it can report both; each
 * factory gives a fixed code.
 */
namespace Evribex.Server.Ews;

/// <summary>Store-level things that went wrong with a request, as EWS ResponseCodes.</summary>
public sealed class EwsError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;

    public static EwsError ItemNotFound() => new("ErrorItemNotFound", "The specified object was not found in the store.");
    public static EwsError FolderNotFound() => new("ErrorFolderNotFound", "The specified folder could not be found in the store.");
    public static EwsError AccessDenied() => new("ErrorAccessDenied", "Access is denied. Check credentials and try again.");
    public static EwsError MalformedId() => new("ErrorInvalidIdMalformed", "Id is malformed.");
    public static EwsError Invalid(string message) => new("ErrorInvalidRequest", message);
    /// <summary>
    /// The name passed in is put into the message: NotSupported("X") gives "X is not supported by
    /// this server."
    /// </summary>
    public static EwsError NotSupported(string what) => new("ErrorInvalidOperation", $"{what} is not supported by this server.");
}
