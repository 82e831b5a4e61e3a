/*
 * Checks how TagPcsc wraps an NDEF message in its TLV payload and parses it back, and how large
 * that payload may grow for the tag type.
 */
using ALTANIX.Model;
using NdefLibrary.Ndef;
using TALNOLIO_SDK_Common.Types;

namespace ALTANIX.Tests;

public class TagPcscTests
{
    /// <summary>
    /// Sizes the record so the serialized message is ndefLength: a short record adds four bytes and
    /// a long one seven, so 20 gives a 16-byte payload and 300 gives 293.
    /// </summary>
    private static NdefMessage MessageOfLength(int ndefLength)
    {
        int payloadLength = ndefLength - (ndefLength > 259 ? 7 : 4);
        return [new NdefRecord { TypeNameFormat = NdefRecord.TypeNameFormatType.NfcRtd, Type = "T"u8.ToArray(), Payload = new byte[payloadLength] }];
    }

    [Theory]
    [InlineData(20, new byte[] { 0x03, 20 })]
    [InlineData(300, new byte[] { 0x03, 0xFF, 0x01, 0x2C })]
    public void NdefMessage_BecomesTlvPayloadAndParsesBack(int ndefLength, byte[] header)
    {
        NdefMessage message = MessageOfLength(ndefLength);

        var tag = new TagPcsc { TagType = TagType.NTag215, NdefMessage = message };
        // A lock control TLV holding a stray 03 comes first, and the payload replaces an older message.
        var parsed = new TagPcsc { TagType = TagType.NTag215, NdefMessage = MessageOfLength(10) };
        parsed.NdefDataPayload = [0x01, 0x03, 0xA0, 0x0C, 0x34, .. tag.Payload, 0x00, 0x00];

        byte[] ndef = message.ToByteArray();
        Assert.Equal(ndefLength, ndef.Length);
        // The TLV ends with the 0xFE terminator byte.
        Assert.Equal([.. header, .. ndef, 0xFE], tag.Payload);
        Assert.Equal(ndef, parsed.NdefMessage.ToByteArray());
    }

    [Fact]
    public void NdefMessage_MustFitUserMemoryWithItsTlv()
    {
        // A new TagPcsc is expected to use NTAG213 sizes.
        var tag = new TagPcsc();

        // A message three bytes shorter than user memory, plus its two-byte header and terminator,
        // fills it exactly; one byte more must throw.
        tag.NdefMessage = MessageOfLength(TagType.NTag213.UserDataSize - 3);
        Assert.Equal(TagType.NTag213.UserDataSize, tag.Payload.Length);
        Assert.Throws<ArgumentOutOfRangeException>(() => tag.NdefMessage = MessageOfLength(TagType.NTag213.UserDataSize - 2));
        // Setting a message on a tag without a type throws DataMisalignedException.
        Assert.Throws<DataMisalignedException>(() => new TagPcsc { TagType = null! }.NdefMessage = MessageOfLength(10));
    }
}
