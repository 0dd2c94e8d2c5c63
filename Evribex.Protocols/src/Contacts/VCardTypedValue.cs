namespace Evribex.Protocols.Contacts;

/// <summary>
/// One typed vCard value (such as TEL, ADR or EMAIL): <paramref name="Type"/> is its TYPE,
/// <paramref name="Value"/> its value.
/// </summary>
public sealed record VCardTypedValue(string Type, string Value);
