namespace ALTANIX.Types;

/// <summary>
/// Types of Mirrors
/// </summary>
public enum MirrorConfigurationType
{
    /// <summary>
    /// Two-bit values; bit 1 goes to config bit 7 and bit 0 goes to config bit 6.
    /// </summary>
    NO_MIRROR = 0B00,
    UID_MIRROR = 0b01,
    COUNTER_MIRROR = 0b10,
    UID_COUNTER_MIRROR = 0b11
}
