using TALNOLIO_SDK_Common.Types;

namespace TALNOLIO_SDK_Common.Model;

/// <summary>
/// How an NFC API reads tags.
/// </summary>
public class ReaderConfig
{
    public bool ReadConfig { get; set; }

    public bool ReadUid { get; set; }

    public ReadMode ReadMode { get; set; }

    /// <summary>
    /// Authenticate with AuthPw before reading.
    /// </summary>
    public bool AuthAccess { get; set; }

    public ApiMode ApiMode { get; set; }

    /// <summary>
    /// The 4-byte password of the tags.
    /// </summary>
    public byte[]? AuthPw { get; set; }

    /// <summary>
    /// Returns empty tags without reading them.
    /// </summary>
    public bool FuzzingMode { get; set; }

    /// <summary>
    /// Bytes read in ReadMode.LimitedLength.
    /// </summary>
    public int ReadLength { get; set; }
}
