namespace Evribex.Core.Licensing;

/// <summary>Commercial tier a licence resolves to.</summary>
public enum LicenseTier
{
    Free = 0,
    Business = 1,
    Enterprise = 2,
    Trial = 3,

    Standard = Business,
}
