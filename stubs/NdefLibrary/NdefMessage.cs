// Replacement for the NDEF library: an NDEF message, the list of its records, and its encoding
// after the NFC Forum NDEF specification.
namespace NdefLibrary.Ndef;

public class NdefMessage : List<NdefRecord>
{
    private const byte MessageBegin = 0x80;
    private const byte MessageEnd = 0x40;
    private const byte Chunked = 0x20;
    private const byte ShortRecord = 0x10;
    private const byte IdLengthPresent = 0x08;

    /// <summary>
    /// Reads records up to the one with ME set; the bytes after it are ignored.
    /// </summary>
    public static NdefMessage FromByteArray(byte[] data)
    {
        NdefMessage message = [];
        var at = 0;
        byte Next() => at < data.Length ? data[at++] : throw new NdefException("NDEF data is truncated.");
        byte[] Take(long length)
        {
            if (length > data.Length - at)
            {
                throw new NdefException("NDEF data is truncated.");
            }
            byte[] bytes = data[at..(at + (int)length)];
            at += (int)length;
            return bytes;
        }

        while (true)
        {
            byte header = Next();
            if (message.Count == 0 && (header & MessageBegin) == 0)
            {
                throw new NdefException("NDEF data holds no record.");
            }
            if ((header & Chunked) != 0)
            {
                throw new NdefException("Chunked NDEF records are not supported.");
            }
            int typeLength = Next();
            long payloadLength = (header & ShortRecord) != 0
                ? Next()
                : (long)Next() << 24 | (long)Next() << 16 | (long)Next() << 8 | Next();
            int idLength = (header & IdLengthPresent) != 0 ? Next() : 0;
            message.Add(new NdefRecord
            {
                TypeNameFormat = (NdefRecord.TypeNameFormatType)(header & 0x07),
                Type = Take(typeLength),
                Id = Take(idLength),
                Payload = Take(payloadLength)
            });
            if ((header & MessageEnd) != 0)
            {
                return message;
            }
        }
    }

    public byte[] ToByteArray()
    {
        List<byte> bytes = [];
        for (var i = 0; i < Count; i++)
        {
            NdefRecord record = this[i];
            var header = (byte)record.TypeNameFormat;
            header |= i == 0 ? MessageBegin : (byte)0;
            header |= i == Count - 1 ? MessageEnd : (byte)0;
            header |= record.Payload.Length < 256 ? ShortRecord : (byte)0;
            header |= record.Id.Length > 0 ? IdLengthPresent : (byte)0;
            bytes.Add(header);
            bytes.Add((byte)record.Type.Length);
            if (record.Payload.Length < 256)
            {
                bytes.Add((byte)record.Payload.Length);
            }
            else
            {
                int length = record.Payload.Length;
                bytes.AddRange([(byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length]);
            }
            if (record.Id.Length > 0)
            {
                bytes.Add((byte)record.Id.Length);
            }
            bytes.AddRange(record.Type);
            bytes.AddRange(record.Id);
            bytes.AddRange(record.Payload);
        }
        return bytes.ToArray();
    }
}
