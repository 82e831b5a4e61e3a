using PCSC.Iso7816;
using TALNOLIO_SDK_Common.Types;

namespace TALNOLIO_SDK_Common.Model;

/// <summary>
/// An NFC reader, with the pseudo-APDUs that PC/SC NFC readers take for memory tags.
/// </summary>
public class NfcDevice
{
    public string ReaderName { get; }

    public ReaderType ReaderType { get; }

    public string SerialNb { get; set; } = "";

    public NfcDevice(string readerName, ReaderType readerType)
    {
        ReaderName = readerName;
        ReaderType = readerType;
    }

    /// <summary>
    /// Bytes one read returns: four pages.
    /// </summary>
    public int MaxReadSize()
    {
        return 16;
    }

    /// <summary>
    /// FF B0 00 page Le: reads length bytes from the page on.
    /// </summary>
    public static CommandApdu ReadByteBlockApdu(IsoReader reader, byte[] dataBlock, byte page, int length)
    {
        return new CommandApdu([0xFF, 0xB0, 0x00, page, (byte)length]);
    }

    /// <summary>
    /// FF CA 00 00 00: reads the UID.
    /// </summary>
    public static CommandApdu ReadUidApdu(IsoReader reader)
    {
        return new CommandApdu([0xFF, 0xCA, 0x00, 0x00, 0x00]);
    }

    /// <summary>
    /// FF 00 00 00 Lc: hands the command bytes (D4 42 1B and the password) to the reader's chip.
    /// </summary>
    public static CommandApdu AuthenticateApdu(IsoReader reader, byte[] command)
    {
        return new CommandApdu([0xFF, 0x00, 0x00, 0x00, (byte)command.Length, .. command]);
    }

    /// <summary>
    /// FF D6 00 page Lc data: writes the data from the page on.
    /// </summary>
    public static CommandApdu UpdateByteBlockApdu(IsoReader reader, byte[] data, ushort page)
    {
        return new CommandApdu([0xFF, 0xD6, 0x00, (byte)page, (byte)data.Length, .. data]);
    }
}
