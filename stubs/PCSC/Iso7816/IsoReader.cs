// Replacement for the pcsc-sharp PC/SC wrapper: a connection to one reader, whose APDUs the
// stand-in readers of VirtualReaders answer.
namespace PCSC.Iso7816;

public class IsoReader
{
    private readonly string _readerName;

    public IsoReader(SCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
    {
        _readerName = readerName;
    }

    public Response Transmit(CommandApdu apdu)
    {
        return new Response(VirtualReaders.Transmit(_readerName, apdu.ToArray()));
    }
}
