using System;

namespace Evribex.Core.Domain;

/// <summary>
/// Snapshot of the stored column values of a principal, used to tell which columns a later write
/// actually changed.
///
/// IsCaptured is false for the <see cref="None"/> sentinel, meaning no snapshot is available.
///
/// All instances compare equal, so the snapshot never affects the equality of the principal that carries it.
/// </summary>
public sealed class PrincipalStoredState
{
    /// <summary>
    /// True when the column values of a principal have been captured. False for the default
    /// <see cref="None"/> sentinel.
    /// </summary>
    public bool IsCaptured { get; private init; }

    // ========== Auth group ==========
    /// <summary>Captured role (1 column).</summary>
    public AdminRole Role { get; private init; }
    /// <summary>Captured PasswordPhc (1 column).</summary>
    public string? PasswordPhc { get; private init; }
    /// <summary>Captured TotpSecret (1 column).</summary>
    public string? TotpSecret { get; private init; }

    // ========== Accounts group ==========
    /// <summary>Captured IsActive (1 column).</summary>
    public bool IsActive { get; private init; }
    /// <summary>Captured QuotaBytes (1 column).</summary>
    public long QuotaBytes { get; private init; }
    /// <summary>Captured UsedBytes (1 column).</summary>
    public long UsedBytes { get; private init; }
    /// <summary>Captured OutboundDailyLimit (1 column).</summary>
    public int OutboundDailyLimit { get; private init; }
    /// <summary>Captured IsBulkExempt (1 column).</summary>
    public bool IsBulkExempt { get; private init; }
    /// <summary>Captured ForwardAddress (1 column).</summary>
    public string? ForwardAddress { get; private init; }
    /// <summary>Captured DeletedAtUtc (1 column, soft-delete marker).</summary>
    public DateTimeOffset? DeletedAtUtc { get; private init; }

    /// <summary>No-capture sentinel: <see cref="IsCaptured"/> = false.</summary>
    public static readonly PrincipalStoredState None = new();

    /// <summary>
    /// Builds a captured snapshot from the current column values of <paramref name="p"/>.
    /// </summary>
    public static PrincipalStoredState Capture(Principal p) => new()
    {
        IsCaptured = true,
        Role = p.Role,
        PasswordPhc = p.PasswordPhc,
        TotpSecret = p.TotpSecret,
        IsActive = p.IsActive,
        QuotaBytes = p.QuotaBytes,
        UsedBytes = p.UsedBytes,
        OutboundDailyLimit = p.OutboundDailyLimit,
        IsBulkExempt = p.IsBulkExempt,
        ForwardAddress = p.ForwardAddress,
        DeletedAtUtc = p.DeletedAtUtc,
    };

    /// <summary>Convenience: returns a copy of <paramref name="p"/> with <see cref="Principal.StoredState"/> attached.</summary>
    public static Principal Attach(Principal p) => p with { StoredState = Capture(p) };

    /// <summary>
    /// Compares <paramref name="p"/> column by column against this captured snapshot. Returns the default
    /// value when <see cref="IsCaptured"/> is false; otherwise each flag is true when the column is unchanged.
    /// </summary>
    public PrincipalKeepColumns KeepColumnsFor(Principal p)
    {
        if (!IsCaptured)
        {
            // With no snapshot, every flag stays false, so each column counts as changed and
            // nothing is skipped.
            return default;
        }

        bool roleSame = p.Role == Role;
        // Ordinal comparison treats any change in case or bytes of the stored hash as a change. A
        // null on one side and a value on the other counts as changed, and null on both sides
        // counts as unchanged.
        bool passwordSame = string.Equals(p.PasswordPhc, PasswordPhc, StringComparison.Ordinal);
        bool totpSame = string.Equals(p.TotpSecret, TotpSecret, StringComparison.Ordinal);
        bool isActiveSame = p.IsActive == IsActive;
        bool quotaSame = p.QuotaBytes == QuotaBytes;
        bool usedSame = p.UsedBytes == UsedBytes;
        bool dailyLimitSame = p.OutboundDailyLimit == OutboundDailyLimit;
        bool bulkExemptSame = p.IsBulkExempt == IsBulkExempt;
        bool forwardAddressSame = string.Equals(p.ForwardAddress, ForwardAddress, StringComparison.Ordinal);
        // Lifted nullable equality: two nulls are the same, and null against a value is a change.
        // DateTimeOffset compares instants, so the same moment with a different offset counts as
        // unchanged.
        bool deletedAtSame = p.DeletedAtUtc == DeletedAtUtc;

        // The arguments are positional. Their order must match the PrincipalKeepColumns
        // constructor, or the flags land on the wrong columns.
        return new PrincipalKeepColumns(
            roleSame,
            passwordSame,
            totpSame,
            isActiveSame,
            quotaSame,
            usedSame,
            dailyLimitSame,
            bulkExemptSame,
            forwardAddressSame,
            deletedAtSame);
    }

    /// <summary>
    /// Every instance equals every other, so a record that carries this snapshot compares and
    /// hashes the same whether it was captured or not. A with-copy after an edit still equals its
    /// source if the other fields match.
    /// </summary>
    public override bool Equals(object? obj) => obj is PrincipalStoredState;

    /// <summary>
    /// A constant hash keeps GetHashCode consistent with Equals, since all instances must land in
    /// the same bucket.
    /// </summary>
    public override int GetHashCode() => 0;
}
