/*
 * Holds six fixed property-set GUIDs as static readonly fields. Each is parsed from its string
 * form once, when the class is first initialized, so callers compare against shared values instead
 * of building new Guid instances.
 */
namespace Evribex.Protocols.Migration.Pst;

/// <summary>
/// Bekannte Property-Sets (GUIDs), in denen <c>PidLid</c>-Eigenschaften liegen.
/// </summary>
public static class PstPropSet
{
    public static readonly Guid Appointment = new("00062002-0000-0000-C000-000000000046");
    public static readonly Guid Task = new("00062003-0000-0000-C000-000000000046");
    public static readonly Guid Address = new("00062004-0000-0000-C000-000000000046");
    public static readonly Guid Common = new("00062008-0000-0000-C000-000000000046");
    public static readonly Guid Note = new("0006200E-0000-0000-C000-000000000046");
    public static readonly Guid Meeting = new("6ED8DA90-450B-101B-98DA-00AA003F1305");
}
