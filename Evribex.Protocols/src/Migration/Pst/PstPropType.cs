/*
 * Holds MAPI property type codes and gives the byte size of each fixed-width type, for sizing
 * property values.
 */
namespace Evribex.Protocols.Migration.Pst;

/// <summary>MAPI-Eigenschaftstypen und ihre feste Größe in Bytes. 0 = variable Länge.</summary>
public static class PstPropType
{
    public const ushort Int16=0x0002,Int32=0x0003,Float=0x0004,Double=0x0005,Currency=0x0006,AppTime=0x0007,Error=0x000A,Boolean=0x000B,Object=0x000D,Int64=0x0014,
                        String8=0x001E,Unicode=0x001F,SysTime=0x0040,Guid=0x0048,Binary=0x0102,
                        MultiFlag=0x1000;
    /// <summary>
    /// Unlisted codes, including strings, binary data and any multi-value type, return 0.
    /// </summary>
    public static int FixedSize(ushort type)=>type switch
    {
        Int16=>2,Int32 or Float or Error=>4,Boolean=>1,Double or Currency or AppTime or Int64 or SysTime=>8,Guid=>16,_=>0
    };
}
