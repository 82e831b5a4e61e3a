namespace TALNOLIO_SDK_Common.Exceptions;

/// <summary>
/// Base of the NFC API's exceptions.
/// </summary>
public class NfcException : Exception
{
    public NfcException(string message) : base(message)
    {
    }
}
