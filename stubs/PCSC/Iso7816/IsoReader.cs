// Replacement for the pcsc-sharp PC/SC wrapper: a connection to one reader, whose APDUs the
// stand-in readers of VirtualReaders answer.
using PCSC.Exceptions;

namespace PCSC.Iso7816;

public class IsoReader : IDisposable
{
    private readonly string _readerName;

    private bool _disconnected;

    public IsoReader(SCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
    {
        _readerName = readerName;
    }

    public Response Transmit(CommandApdu apdu)
    {
        if (_disconnected)
        {
            throw new PCSCException(SCardError.InvalidHandle);
        }
        return new Response(VirtualReaders.Transmit(_readerName, apdu.ToArray()));
    }

    /// <summary>
    /// Disconnects from the reader; the connection takes no more APDUs.
    /// </summary>
    public void Dispose()
    {
        _disconnected = true;
    }
}
