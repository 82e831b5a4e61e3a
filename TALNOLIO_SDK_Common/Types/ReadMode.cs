namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// How much of a tag is read.
/// </summary>
public enum ReadMode
{
    /// <summary>
    /// The UID alone, no memory.
    /// </summary>
    UidOnly,
    /// <summary>
    /// The user memory with its NDEF message.
    /// </summary>
    PayloadOnly,
    /// <summary>
    /// The first ReadLength bytes of the memory.
    /// </summary>
    LimitedLength,
    /// <summary>
    /// The whole memory, configuration included.
    /// </summary>
    Full
}
