// Replacement for the pcsc-sharp PC/SC wrapper: the error of a PC/SC call.
using PCSC.Utils;

namespace PCSC.Exceptions;

public class PCSCException : Exception
{
    public SCardError SCardError { get; }

    public PCSCException(SCardError error) : base(SCardHelper.StringifyError(error))
    {
        SCardError = error;
    }
}
