namespace TALNOLIO_SDK_Common.Exceptions;

/// <summary>
/// Data on a tag could not be parsed.
/// </summary>
public class MalformedDataException : NfcException
{
    public MalformedDataException(string message) : base(message)
    {
    }
}
