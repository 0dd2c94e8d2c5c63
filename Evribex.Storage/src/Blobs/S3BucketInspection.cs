/*
 * Holds an immutable snapshot of one bucket check: reachability, existence, versioning,
 * object-lock retention defaults and any error text.
 */
using System.Security.Cryptography;

namespace Evribex.Storage.Blobs;

public sealed record S3BucketInspection(
    string Endpoint,
    string Bucket,
    bool Reachable,
    bool Exists,
    string Versioning,
    bool ObjectLockEnabled,
    string DefaultRetentionMode,
    int? DefaultRetentionDays,
    int? DefaultRetentionYears,
    string Error);
