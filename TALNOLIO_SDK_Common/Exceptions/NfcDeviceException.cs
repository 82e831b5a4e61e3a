namespace TALNOLIO_SDK_Common.Exceptions;

/// <summary>
/// The readers could not be listed or used.
/// </summary>
public class NfcDeviceException : NfcException
{
    public NfcDeviceException(string message) : base(message)
    {
    }
}
