// Replacement for the pcsc-sharp PC/SC wrapper: the resource manager context, over the stand-in
// readers of VirtualReaders.
using PCSC.Exceptions;

namespace PCSC;

public class SCardContext : IDisposable
{
    private bool _established;

    public void Establish(SCardScope scope)
    {
        _established = true;
    }

    public bool IsValid()
    {
        return _established;
    }

    /// <summary>
    /// Names of the readers that are connected.
    /// </summary>
    public string[] GetReaders()
    {
        if (!_established)
        {
            throw new PCSCException(SCardError.InvalidHandle);
        }
        return VirtualReaders.Names();
    }

    public void Release()
    {
        if (!_established)
        {
            throw new PCSCException(SCardError.InvalidHandle);
        }
        _established = false;
    }

    public void Dispose()
    {
        _established = false;
    }
}
