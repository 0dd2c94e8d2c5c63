using System;

namespace Evribex.Core.Domain
{
    /// <summary>
    /// A stored calendar or contact item within a collection. Keeps a few
    /// denormalised fields (summary, secondary text, start/end) next to the
    /// full payload in <see cref="RawData"/>.
    /// </summary>
    public sealed record DavResourceItem
    {
        /// <summary>
        /// Each construction draws a new time-ordered Id, while a `with` copy keeps the same Id.
        /// </summary>
        public Guid Id { get; init; } = Guid.CreateVersion7();

        public required Guid CollectionId { get; init; }

        public required Guid PrincipalId { get; init; }

        public required string HrefName { get; init; }

        public required string Uid { get; init; }

        public required string ETag { get; init; }

        public required string ContentType { get; init; }

        public required string RawData { get; init; }

        /// <summary>
        /// Summary, SecondaryText, StartUtc and EndUtc repeat parts of RawData. A copy that
        /// replaces RawData must set them again, or they go stale.
        /// </summary>
        public string Summary { get; init; } = string.Empty;

        public string SecondaryText { get; init; } = string.Empty;

        public DateTimeOffset? StartUtc { get; init; }

        public DateTimeOffset? EndUtc { get; init; }

        public DateTimeOffset? DeletedAtUtc { get; init; }

        public long SyncSeq { get; init; } = 1;

        public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    }
}
