// Replacement for the pcsc-sharp PC/SC wrapper: error texts.
namespace PCSC.Utils;

public static class SCardHelper
{
    public static string StringifyError(SCardError error)
    {
        return error switch
        {
            SCardError.InvalidHandle => "The context is not established.",
            SCardError.UnknownReader => "The reader is not known.",
            SCardError.ReaderUnavailable => "The reader is no longer available.",
            SCardError.RemovedCard => "The card has been removed.",
            _ => error.ToString()
        };
    }
}
