using NdefLibrary.Ndef;

using TALNOLIO_SDK_Common.Exceptions;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

namespace ALTANIX.Model;

/// <summary>
/// Keeps the raw byte payload and the parsed NDEF message in step: setting either one rebuilds or
/// clears the other.
/// </summary>
public class TagPcsc : Tag
{
    private NdefMessage _ndefMessage;
    
    private const int TlvShortBoundary = 0xFE;
    private const int TlvShortLength = 2;
    private const int TlvLongLength = 4;
    private const byte TlvLongMarker = 0xFF;
    private const byte TlvHeaderByte = 0x03;
    private const byte TlvTerminatorByte = 0xFE;

    public NtagConfig NfcConfiguration { get; set; }
    
    public byte[] CapabilityContainer { get; set; }

    /// <summary>
    /// Raw tag data read from the tag. Need further methods to extract any payload.
    /// </summary>
    public byte[] RawTagData { get; set; }

    public override TagType TagType
    {
        get => tagType;
        set
        {
            tagType = value;
            // Init only fills in the payload while it is still null, so changing the type on a
            // loaded tag keeps its old payload; the capability container follows the new type.
            Init();
            if (tagType != null)
                CreateCapabilityContainer();
        }
    }

    public byte[] NdefDataPayload
    {
        get => base.Payload;
        set
        {
            // A new payload replaces any held message with the one parsed from it; NdefMessage
            // stores the payload it builds directly, so that is not parsed back.
            payload = value;
            _ndefMessage = null;
            ParseBytePayloadToNdefMessage();
        }
    }

    public byte[] NonNdefDataPayload
    {
        get => base.Payload;
        set
        {
            payload = value;
            // When the gets data of itself it invalidates any stored NdefMessage object
            _ndefMessage = null;
        }
    }

    public NdefMessage NdefMessage
    {
        get => _ndefMessage;
        set
        {
            if (tagType == null)
                throw new DataMisalignedException(
                    "This tag has no type defined. Therefore message size cannot be validated");
            
            // The size check counts the TLV header and terminator added afterwards: 3 or 5 more
            // bytes.
            var ndefBytes = value.ToByteArray();
            if (tagType.UserDataSize < ndefBytes.Length + CreateTlvHeader(ndefBytes).Length + 1)
                throw new ArgumentOutOfRangeException(ndefBytes.Length + " is too big for Tagtype " +
                                                      TagType.ChipName + " with " + TagType.UserDataSize + " Bytes userspace!");

            _ndefMessage = value;
            CreateBytePayloadFromNdefMessage();
        }
    }

    public TagPcsc()
    {
        // Default value:
        tagType = TagType.NTag213;
        // Init needs tagType already set to size the zeroed payload and the capability container.
        Init();
    }

    private void Init()
    {
        NfcConfiguration ??= new NtagConfig();
        
        if (payload == null && tagType != null)
        {
            if (tagType.UserDataSize > 0)
            {
                var reset = new byte[tagType.UserDataSize];
                for (var i = 0; i < reset.Length; i++) reset[i] = 0;
                // Goes through NonNdefDataPayload, which clears any held message, so no parse is
                // attempted on the empty memory.
                NonNdefDataPayload = reset;
            }

            CreateCapabilityContainer();
        }
        

        if(payload == null && tagType == null)
            NonNdefDataPayload = Array.Empty<byte>();
    }

    private void CreateBytePayloadFromNdefMessage()
    {
        Init();

        if (NdefMessage == null)
            return;
        
        var ndefByte = NdefMessage.ToByteArray();

        if (ndefByte == null)
            return;

        byte[] header = CreateTlvHeader(ndefByte);

        // For a 20-byte message: 2 header bytes plus 1 terminator gives a 23-byte payload.
        var tlvLen = header.Length + 1; // + 1 due to 0xFE terminator byte at end of ndef message
        byte[] tlvBlock = new byte[ndefByte.Length + tlvLen];

        Buffer.BlockCopy(header, 0, tlvBlock, 0, header.Length);
        Buffer.BlockCopy(ndefByte, 0, tlvBlock, header.Length, ndefByte.Length);
        tlvBlock[tlvBlock.Length - 1] = TlvTerminatorByte;

        payload = tlvBlock;
    }

    /// <summary>
    /// Parses the tag payload in search of a NDEF message encapsulated with TLV header
    /// </summary>
    private void ParseBytePayloadToNdefMessage()
    {
        Init();
        var ndefOffset = 0;

        if (payload != null)
        {
            var tlvs = new List<int>();

            // Every 0x03 byte counts as a candidate, including bytes inside data; candidates are
            // tried in order and the first one that parses wins.
            for(var i = 0; i < payload.Length; i++)
            {
                if (payload[i] == TlvHeaderByte)
                {
                    tlvs.Add(i); 
                }
            }

            if (tlvs.Count > 0)
            {
                var anyError = false;
                for (var i = 0; i < tlvs.Count; i++)
                {
                    // calc ndef offset
                    // Verify that 0x03 is not marking end of tag:
                    var lengthIndex = tlvs[i] + 1; // add 1 because 0x03 must be followed by either 01 or FF to comply NDEF
                
                    // When the candidate is the last byte, ndefOffset keeps the value from the
                    // previous candidate, or 0 if there is none.
                    if (payload[tlvs[i]] == TlvHeaderByte && payload.Length > lengthIndex)
                    {
                        if (payload[lengthIndex] == TlvLongMarker)
                            ndefOffset = tlvs[i] + TlvLongLength; // skip 4 bytes
                        else
                            ndefOffset = tlvs[i] + TlvShortLength; // skip 2 bytes
                    }

                    // Create NDEF message only from ndef payload data
                    var toBeParsed = new byte[payload.Length - ndefOffset];
                    Array.Copy(payload, ndefOffset, toBeParsed, 0,toBeParsed.Length);
                    
                    var anyBytesSet = toBeParsed.Any(t => t != 0);

                    // Memory that is all zeros past the header is skipped rather than parsed.
                    if (anyBytesSet)
                    {
                        try
                        {
                            _ndefMessage = NdefMessage.FromByteArray(toBeParsed);
                        }
                        catch (NdefException)
                        {
                            Log.Warn("Error parsing ndef message for TLV-candidate {0}", i);
                            anyError = true;
                            continue;
                        }
                        anyError = false;
                        break;
                    }
                }
                
                // Throws only when no candidate parsed after a failed one.
                if(anyError)
                    throw new MalformedDataException("One or more NDEF datasets indicated by TLV header could not be parsed. Please check the payload.");
                
            }
            else
                Log.Error("Could not determine TLV header and NDEF message begin in payload");
        }
    }

    private void CreateCapabilityContainer()
    {
        // For NdefDataSize 144, for example, the size byte is 0x12. The value is cast to a byte,
        // so sizes of 2048 and above wrap around.
        var maxNdef = (byte)(TagType.NdefDataSize / 8);

        CapabilityContainer =
        [
            0xE1, // Magic Number fix
            0x10, // Version of mapping
            maxNdef, // Tag size size / 8
            0x00 // Read/Write state: normal(0x00)
        ];
    }

    private byte[] CreateTlvHeader(byte[] ndefMessage)
    {
        byte[] tlvHeader;
        // Messages up to 254 bytes use a 2-byte header (0x03, length); longer ones use 4 bytes
        // (0x03, 0xFF, 16-bit length high byte first).
        if (ndefMessage.Length > TlvShortBoundary) // Ndef fits in one TLV block only if <= 0xFE
        {
            tlvHeader = new byte[TlvLongLength];
            tlvHeader[1] = TlvLongMarker;

            // get bytes from length of Ndef
            var len = BitConverter.GetBytes((short)ndefMessage.Length);
            if (BitConverter.IsLittleEndian) // Switch Endianness if needed
                Array.Reverse(len);

            tlvHeader[2] = len[0];
            tlvHeader[3] = len[1];
        }
        else
        {
            tlvHeader = new byte[TlvShortLength];
            tlvHeader[1] = (byte)ndefMessage.Length;
        }

        tlvHeader[0] = TlvHeaderByte;

        return tlvHeader;
    }
}
