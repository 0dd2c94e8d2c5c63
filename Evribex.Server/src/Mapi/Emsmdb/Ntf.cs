/*
 * Immutable positional records that hold search folder counts, notification registrations and
 * hierarchy table watches; being records, they compare by value.
 */
namespace Evribex.Server.Mapi.Emsmdb;

public sealed record SearchFolderCounts(int Count, int Unread, long Sequence, long Generation, long ComputedAtMs, int Scanned);

public sealed record NotificationRegistration(uint Handle, byte LogonId, Guid StoreOwner, byte Types, bool WholeStore, ulong FolderId, ulong MessageId);

public sealed record HierarchyTableWatch(uint Handle, byte LogonId, Guid StoreOwner, bool SuppressOwn = false);
