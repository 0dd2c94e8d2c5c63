using System;

namespace Evribex.Core.Domain
{
    /// <summary>
    /// A calendar or address-book collection owned by a principal.
    /// <see cref="CTag"/> is derived from <see cref="SyncSeq"/>;
    /// <see cref="SyncToken"/> is derived from <see cref="Id"/> and
    /// <see cref="SyncSeq"/>.
    /// </summary>
    public sealed record DavCollection
    {
        public Guid Id { get; init; } = Guid.CreateVersion7();

        public required Guid PrincipalId { get; init; }

        public required DavCollectionKind Kind { get; init; }

        public required string Slug { get; init; }

        public required string DisplayName { get; init; }

        public string Description { get; init; } = string.Empty;

        public string Color { get; init; } = "#2563B0";

        public long SyncSeq { get; init; } = 1;

        public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

        /// <summary>
        /// SyncSeq 42 gives "ctag-42". Neither tag is stored, so a copy with a new SyncSeq gets new
        /// tags.
        /// </summary>
        public string CTag => $"ctag-{SyncSeq}";

        /// <summary>
        /// Changes whenever SyncSeq does. The Id is written as 32 hex digits without hyphens, so
        /// SyncSeq 7 ends the token in "/&lt;32 hex&gt;/7".
        /// </summary>
        public string SyncToken => $"https://dav.example/ns/sync/{Id:N}/{SyncSeq}";
    }
}
