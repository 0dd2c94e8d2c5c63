namespace Evribex.Server.Endpoints;

/// <summary>Marks a request member that carries a secret (a one-time or step-up token).</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
public sealed class SecretAttribute : Attribute
{
}
