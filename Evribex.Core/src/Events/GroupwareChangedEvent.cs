/*
 * Announces a change to one principal's DAV collection, identified by kind and slug.
 */
namespace Evribex.Core.Events;

using Evribex.Core.Domain;

public sealed record GroupwareChangedEvent(Guid PrincipalId, DavCollectionKind Kind, string Slug) : ServerEvent;
