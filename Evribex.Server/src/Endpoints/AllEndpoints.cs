/*
 * Defines five sealed request records, each with a constructor that sets same-named init-only
 * properties and a Deconstruct method that returns them in the same order. As records, instances
 * with equal member values compare equal, and a `with` expression can copy one while replacing
 * chosen properties. Defaults exist only for trailing parameters, so skipping one argument means
 * skipping all later ones unless named arguments are used.
 */
using System;

namespace Evribex.Server.Endpoints;

public sealed record CreateFolderRequestDto
{
    /// <summary>
    /// If ParentId or OwnerId is omitted, it is null; Name has no default.
    /// </summary>
    public CreateFolderRequestDto(string Name, Guid? ParentId = null, Guid? OwnerId = null)
    {
        this.Name = Name;
        this.ParentId = ParentId;
        this.OwnerId = OwnerId;
    }

    public string Name { get; init; }

    public Guid? ParentId { get; init; }

    public Guid? OwnerId { get; init; }

    /// <summary>
    /// Deconstruct follows the constructor's order, so `var (name, parent, owner) = dto;` yields
    /// Name, ParentId and OwnerId in turn.
    /// </summary>
    public void Deconstruct(out string Name, out Guid? ParentId, out Guid? OwnerId)
    {
        Name = this.Name;
        ParentId = this.ParentId;
        OwnerId = this.OwnerId;
    }
}

public sealed record UpdateFolderRequestDto
{
    /// <summary>
    /// If only Name is given, ParentId, IfName and IfParentId are null and CheckState is false.
    /// </summary>
    public UpdateFolderRequestDto(string Name, Guid? ParentId = null, bool CheckState = false, string? IfName = null, Guid? IfParentId = null)
    {
        this.Name = Name;
        this.ParentId = ParentId;
        this.CheckState = CheckState;
        this.IfName = IfName;
        this.IfParentId = IfParentId;
    }

    public string Name { get; init; }

    public Guid? ParentId { get; init; }

    public bool CheckState { get; init; }

    public string? IfName { get; init; }

    public Guid? IfParentId { get; init; }

    public void Deconstruct(out string Name, out Guid? ParentId, out bool CheckState, out string? IfName, out Guid? IfParentId)
    {
        Name = this.Name;
        ParentId = this.ParentId;
        CheckState = this.CheckState;
        IfName = this.IfName;
        IfParentId = this.IfParentId;
    }
}

public sealed record UpdateFlagsRequestDto
{
    /// <summary>
    /// Every member defaults to null, so passing only Seen: true leaves Flagged, Answered and
    /// Keywords null.
    /// </summary>
    public UpdateFlagsRequestDto(bool? Seen = null, bool? Flagged = null, bool? Answered = null, string[]? Keywords = null)
    {
        this.Seen = Seen;
        this.Flagged = Flagged;
        this.Answered = Answered;
        this.Keywords = Keywords;
    }

    public bool? Seen { get; init; }

    public bool? Flagged { get; init; }

    public bool? Answered { get; init; }

    /// <summary>
    /// Record equality compares this array by reference, so two instances with separate arrays
    /// holding the same keywords are not equal.
    /// </summary>
    public string[]? Keywords { get; init; }

    public void Deconstruct(out bool? Seen, out bool? Flagged, out bool? Answered, out string[]? Keywords)
    {
        Seen = this.Seen;
        Flagged = this.Flagged;
        Answered = this.Answered;
        Keywords = this.Keywords;
    }
}

public sealed record MoveMessageRequestDto
{
    public MoveMessageRequestDto(Guid TargetMailboxId)
    {
        this.TargetMailboxId = TargetMailboxId;
    }

    public Guid TargetMailboxId { get; init; }

    public void Deconstruct(out Guid TargetMailboxId)
    {
        TargetMailboxId = this.TargetMailboxId;
    }
}

public sealed record UpdateProfileSettingsDto
{
    /// <summary>
    /// IfMatch is the only parameter with a default, so both signature values must be passed, even
    /// if they are null.
    /// </summary>
    public UpdateProfileSettingsDto(string DisplayName, string? SignatureHtml, string? SignatureText, string? IfMatch = null)
    {
        this.DisplayName = DisplayName;
        this.SignatureHtml = SignatureHtml;
        this.SignatureText = SignatureText;
        this.IfMatch = IfMatch;
    }

    public string DisplayName { get; init; }

    public string? SignatureHtml { get; init; }

    public string? SignatureText { get; init; }

    public string? IfMatch { get; init; }

    public void Deconstruct(out string DisplayName, out string? SignatureHtml, out string? SignatureText, out string? IfMatch)
    {
        DisplayName = this.DisplayName;
        SignatureHtml = this.SignatureHtml;
        SignatureText = this.SignatureText;
        IfMatch = this.IfMatch;
    }
}
