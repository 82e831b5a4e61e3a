// Replacement for the pcsc-sharp PC/SC wrapper: a command APDU, held as its bytes.
namespace PCSC.Iso7816;

public class CommandApdu
{
    private readonly byte[] _bytes;

    public CommandApdu(byte[] bytes)
    {
        _bytes = bytes;
    }

    public byte[] ToArray()
    {
        return _bytes;
    }
}
