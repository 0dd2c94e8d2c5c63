namespace Evribex.Protocols.Migration.Pst
{
    // Resolves a heap id to the bytes of its allocation.
    public delegate ReadOnlySpan<byte> PstHeapAllocationReader(uint hid);
}
