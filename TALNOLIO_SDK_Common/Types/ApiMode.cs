namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// How the API hands on the tags it reads.
/// </summary>
public enum ApiMode
{
    /// <summary>
    /// Tags are handed on by events.
    /// </summary>
    Callback,
    /// <summary>
    /// No events; the caller asks for the present tag.
    /// </summary>
    Polling
}
