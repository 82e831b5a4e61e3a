// Replacement for the pcsc-sharp PC/SC wrapper: a response APDU, data and status word.
namespace PCSC.Iso7816;

public class Response
{
    private readonly byte[] _data;

    public byte SW1 { get; }

    public byte SW2 { get; }

    public bool HasData => _data.Length > 0;

    public Response(byte[] bytes)
    {
        _data = bytes[..^2];
        SW1 = bytes[^2];
        SW2 = bytes[^1];
    }

    public byte[] GetData()
    {
        return _data;
    }

    public override string ToString()
    {
        return $"{Convert.ToHexString(_data)} {SW1:X2}{SW2:X2}";
    }
}
