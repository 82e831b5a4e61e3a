namespace TALNOLIO_SDK_Common.Exceptions;

/// <summary>
/// A tag could not be written.
/// </summary>
public class NfcWritingException : NfcException
{
    public NfcWritingException(string message) : base(message)
    {
    }
}
