namespace Evribex.Security.EmailAuth;

/// <summary>DKIM key pair.</summary>
public sealed record GeneratedDkimKeyPair(
    string Algorithm,
    string Selector,
    string PrivateKeyPem,
    string DnsTxtName,
    string DnsTxtValue);
