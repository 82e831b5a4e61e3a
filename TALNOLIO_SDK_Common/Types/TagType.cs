namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// Memory layout of a tag chip, in bytes, after the NXP data sheets.
/// </summary>
public class TagType
{
    public static readonly TagType NTag213 = new("NTAG213", 180, 16, 144, 144, 164);
    public static readonly TagType NTag215 = new("NTAG215", 540, 16, 504, 496, 524);
    public static readonly TagType NTag216 = new("NTAG216", 924, 16, 888, 872, 908);
    public static readonly TagType Ultralight = new("MIFARE Ultralight EV1", 80, 16, 48, 48, 64);

    public string ChipName { get; }
    /// <summary>
    /// Whole memory.
    /// </summary>
    public int Size { get; }
    public int UserDataStartIndex { get; }
    public int UserDataSize { get; }
    /// <summary>
    /// NDEF size that the capability container announces.
    /// </summary>
    public int NdefDataSize { get; }
    /// <summary>
    /// Start of the 16 configuration bytes.
    /// </summary>
    public int ConfigDataStartIndex { get; }

    private TagType(string chipName, int size, int userDataStartIndex, int userDataSize, int ndefDataSize, int configDataStartIndex)
    {
        ChipName = chipName;
        Size = size;
        UserDataStartIndex = userDataStartIndex;
        UserDataSize = userDataSize;
        NdefDataSize = ndefDataSize;
        ConfigDataStartIndex = configDataStartIndex;
    }
}
