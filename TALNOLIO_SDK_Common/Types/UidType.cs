namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// UID sizes of ISO/IEC 14443-3.
/// </summary>
public enum UidType
{
    Unknown,
    /// <summary>
    /// 4 bytes.
    /// </summary>
    Single,
    /// <summary>
    /// 7 bytes.
    /// </summary>
    Double,
    /// <summary>
    /// 10 bytes.
    /// </summary>
    Triple
}
