/*
 * Carries a task's fields as an immutable record; only Uid and Title must be supplied.
 */
using System;

namespace Evribex.Server.Endpoints;

public sealed record WebmailTaskUpsertDto(
	string Uid,
	string Title,
	string? Description = null,
	DateTimeOffset? DueUtc = null,
	bool Completed = false,
	int Priority = 0,
	string? HrefName = null,
	string? IfMatch = null);
