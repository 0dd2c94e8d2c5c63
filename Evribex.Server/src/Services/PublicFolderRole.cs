/*
 * Role grants valued 0 (None) through 8 (Owner) in declaration order.
 */
namespace Evribex.Server.Services;

/// <summary>Per-folder role grant.</summary>
public enum PublicFolderRole
{
    None,
    Contributor,
    Reviewer,
    NonEditingAuthor,
    Author,
    PublishingAuthor,
    Editor,
    PublishingEditor,
    Owner
}
