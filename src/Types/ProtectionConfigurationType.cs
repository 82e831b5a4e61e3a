namespace ALTANIX.Types;

/// <summary>
/// Types of Protections
/// </summary>
public enum ProtectionConfigurationType
{
    /// <summary>
    /// Only bit 0 is used; it is written to bit 7 of the access byte.
    /// </summary>
    WRITE_ACCESS_PROTECTION = 0b0,
    READ_WRITE_PROTECTION = 0b1
}
