namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// Resource caps for an untrusted .pst file. The defaults suit a normal archive; a decompression-bomb
/// style file with huge declared sizes or deep structures is rejected rather than exhausting memory or
/// stack.
/// </summary>
public sealed record PstReadLimits
{
    /// <summary>
    /// One shared instance serves every reader with the default caps; callers wanting other caps
    /// derive a copy with a with-expression, since every property is init-only.
    /// </summary>
    public static PstReadLimits Default { get; } = new();

    /// <summary>Largest decoded size of a single node's data (a few hundred MiB).</summary>
    public long MaxNodeBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>Deepest a B-tree (or a lone data block bridging) may nest.</summary>
    public int MaxBTreeDepth { get; init; } = 12;

    /// <summary>Deepest a subnode block-tree may nest.</summary>
    public int MaxSubnodeDepth { get; init; } = 10;

    /// <summary>Deepest embedded-message / embedded-object nesting (an embedded message inside one).</summary>
    public int MaxEmbeddedDepth { get; init; } = 6;

    /// <summary>Deepest a folder (subfolder) hierarchy may nest.</summary>
    public int MaxFolderDepth { get; init; } = 64;

    /// <summary>Most folders the walk will descend into, across the whole tree.</summary>
    public int MaxFolders { get; init; } = 100_000;

    /// <summary>Most rows read from a single property context / table context.</summary>
    public int MaxTableRows { get; init; } = 4_000_000;

    /// <summary>Most entries in a single subnode block-tree index.</summary>
    public int MaxSubnodeEntries { get; init; } = 1_000_000;

    /// <summary>Most attachments read from one message.</summary>
    public int MaxAttachments { get; init; } = 2_000;

    /// <summary>Most recipients read from one message.</summary>
    public int MaxRecipients { get; init; } = 20_000;

    /// <summary>Most properties kept on a single message.</summary>
    public int MaxProperties { get; init; } = 20_000;
}
