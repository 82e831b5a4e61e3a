using TALNOLIO_SDK_Common.Types;

namespace TALNOLIO_SDK_Common.Util;

/// <summary>
/// Helpers for tag data.
/// </summary>
public static class NdefUtil
{
    /// <summary>
    /// The UID type for the byte count of a hex UID.
    /// </summary>
    public static UidType GetUidType(string uid)
    {
        return (uid.Length / 2) switch
        {
            4 => UidType.Single,
            7 => UidType.Double,
            10 => UidType.Triple,
            _ => UidType.Unknown
        };
    }
}
