/*
 * Byte-sized PST encryption methods with explicit values 0, 1 and 2.
 */
namespace Evribex.Protocols.Migration.Pst
{
    public enum PstCryptMethod : byte
    {
        None = 0,
        Permute = 1,
        Cyclic = 2,
    }
}
