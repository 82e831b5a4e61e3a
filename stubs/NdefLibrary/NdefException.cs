// Replacement for the NDEF library: the error of malformed NDEF data.
namespace NdefLibrary.Ndef;

public class NdefException : Exception
{
    public NdefException(string message) : base(message)
    {
    }
}
