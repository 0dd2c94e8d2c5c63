using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using System;

namespace Evribex.Server.Endpoints;

/// <summary>A bulk action on a folder, with an optional target mailbox, filter and view.</summary>
public sealed record BulkFolderActionDto(
    string Action, Guid? TargetMailboxId = null, string? Filter = null, string? View = null);

/// <summary>Message counts split into focused and other, with their unread counts.</summary>
public sealed record FocusedCounts(int Focused, int Other, int FocusedUnread, int OtherUnread);
