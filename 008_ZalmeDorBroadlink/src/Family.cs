namespace ZalmeDor.Broadlink;

/// <summary>The protocol family a device type speaks; Models maps each type id to one.</summary>
public enum Family
{
    Unknown,
    Other,
    Sp1,
    Sp2,
    Sp2s,
    Sp3,
    Sp3s,
    Sp4,
    Sp4b,
    Mp1,
    Rm,
    Rm4,
    A1,
}
