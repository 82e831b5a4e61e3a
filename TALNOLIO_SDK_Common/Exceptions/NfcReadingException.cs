namespace TALNOLIO_SDK_Common.Exceptions;

/// <summary>
/// A tag could not be read.
/// </summary>
public class NfcReadingException : NfcException
{
    public NfcReadingException(string message) : base(message)
    {
    }
}
