using System.Security.Cryptography;

namespace Evribex.Server.Endpoints;

/// <summary>Random identifiers and secrets from the system CSPRNG.</summary>
internal static class SecureIds
{
    /// <summary>The given number of random bytes as lower-case hex (two characters per byte).</summary>
    public static string TokenHex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
}
