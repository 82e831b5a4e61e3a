namespace ALTANIX.Types;

/// <summary>
/// Positions of the mirror byte within the mirror page
/// </summary>
public enum MirrorBytePagePos : short
{
    /// <summary>
    /// Values 0 to 3 fill the two bits that SetMirrorByte writes.
    /// </summary>
    POS0 = 0,
    POS1 = 1,
    POS2 = 2,
    POS3 = 3
}
