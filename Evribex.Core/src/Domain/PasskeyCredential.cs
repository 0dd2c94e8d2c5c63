namespace Evribex.Core.Domain;

#region Usings

using System;

#endregion

/// <summary>
/// Represents a single FIDO2 passwordless authentication passkey credential
/// linked to a verified database security principal (user account).
/// </summary>
public sealed record PasskeyCredential
{
    #region Properties

    /// <summary>
    /// Gets the unique UUIDv7 identifier of this credential database record.
    /// </summary>
    public Guid Id
    {
        get;
        init;
    } = Guid.CreateVersion7();

    /// <summary>
    /// Gets the parent security principal's unique identifier.
    /// </summary>
    public required Guid PrincipalId
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the globally unique credential identifier drawn from the FIDO2 
    /// authenticator, base64url-encoded.
    /// </summary>
    public required string CredentialIdBase64Url
    {
        // Base64url uses '-' and '_', while PublicKeyCoseBase64 uses standard base64, so the two
        // need different decoders.
        get;
        init;
    }

    /// <summary>
    /// Gets the public key of the registered credential, COSE-encoded and base64 string encoded.
    /// </summary>
    public required string PublicKeyCoseBase64
    {
        get;
        init;
    }

    /// <summary>
    /// Gets the authenticator signature counter to mitigate credential cloning.
    /// </summary>
    public uint SignCount
    {
        // Under WebAuthn, a stored and presented counter that are both zero means the
        // authenticator keeps no counter. Otherwise a presented value not above the stored one
        // points to a cloned key.
        get;
        init;
    }

    /// <summary>
    /// Gets the administrative friendly alias of the passkey (e.g. "Pixel 8 Handset", "YubiKey 5C").
    /// </summary>
    public string Label
    {
        get;
        init;
    } = "Passkey";

    /// <summary>
    /// Gets the transport methods supported by the authenticator 
    /// (e.g., internal, hybrid, usb, nfc, ble).
    /// </summary>
    public string[] Transports
    {
        // Empty by default, not null. A `with` copy shares this same array instance.
        get;
        init;
    } = [];

    /// <summary>
    /// Gets the UTC timestamp when this passkey credential was last successfully used for login.
    /// </summary>
    public DateTimeOffset? LastUsedAtUtc
    {
        // Null means the passkey has never been used to log in.
        get;
        init;
    }

    /// <summary>
    /// Gets the UTC timestamp of credential registration.
    /// </summary>
    public DateTimeOffset CreatedAtUtc
    {
        get;
        init;
    } = DateTimeOffset.UtcNow;
    #endregion
}
