using NLog;
using TALNOLIO_SDK_Common.Types;

namespace TALNOLIO_SDK_Common.Model;

/// <summary>
/// A tag as the NFC APIs hand it on: its UID, chip type and memory payload.
/// </summary>
public class Tag
{
    /// <summary>
    /// Logger instance.
    /// </summary>
    protected static readonly Logger Log = LogManager.GetCurrentClassLogger();

    protected TagType? tagType;

    protected byte[]? payload;

    public virtual TagType TagType
    {
        get => tagType!;
        set => tagType = value;
    }

    public byte[] Payload => payload!;

    /// <summary>
    /// The UID as a hex string.
    /// </summary>
    public string Uid { get; set; } = "";

    public UidType UidType { get; set; }

    public bool IsLocked { get; set; }
}
