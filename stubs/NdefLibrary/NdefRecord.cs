// Replacement for the NDEF library: one NDEF record as the NFC Forum NDEF specification lays it out.
namespace NdefLibrary.Ndef;

public class NdefRecord
{
    /// <summary>
    /// The TNF field, values 0 to 7.
    /// </summary>
    public enum TypeNameFormatType : byte
    {
        Empty,
        NfcRtd,
        Mime,
        Uri,
        ExternalRtd,
        Unknown,
        Unchanged,
        Reserved
    }

    public TypeNameFormatType TypeNameFormat { get; set; }

    public byte[] Type { get; set; } = [];

    public byte[] Id { get; set; } = [];

    public byte[] Payload { get; set; } = [];
}
