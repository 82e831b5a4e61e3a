namespace TALNOLIO_SDK_Common.Exceptions;

/// <summary>
/// The type of a tag is not known.
/// </summary>
public class TagUnknownException : NfcException
{
    public TagUnknownException(string message) : base(message)
    {
    }
}
