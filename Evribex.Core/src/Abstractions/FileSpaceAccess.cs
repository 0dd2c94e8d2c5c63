/*
 * Immutable record pairing a FileSpace with FileRights, three strings and a shared-with-me flag.
 */
using Evribex.Core.Domain;

namespace Evribex.Core.Abstractions;

public sealed record FileSpaceAccess(
    FileSpace Space,
    FileRights Rights,
    string RootPath,
    string DisplayName,
    string OwnerAddress,
    bool IsSharedWithMe);
