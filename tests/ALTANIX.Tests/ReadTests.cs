/*
 * Reads tags through the monitoring path of the base class. Each test builds a memory image, lays
 * it on the connected reader, waits for one read event and checks the resulting tag. Together they
 * cover what each ReadMode fills in and that fuzzing mode yields an empty tag. They also check
 * that a full NTAG215 read reaches its configuration and that the chip type comes from the
 * capability container.
 */
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

namespace ALTANIX.Tests;

public class ReadTests : StandIn
{
    [Theory]
    [InlineData(ReadMode.UidOnly)]
    [InlineData(ReadMode.PayloadOnly)]
    [InlineData(ReadMode.LimitedLength)]
    [InlineData(ReadMode.Full)]
    public void Read_TakesWhatTheReadModeAsks(ReadMode mode)
    {
        byte[] memory = TagWith(Message(new byte[40]), TagType.NTag213);
        // Byte 3 of the configuration is changed from its default so the test can tell whether the
        // configuration was actually read.
        memory[TagType.NTag213.ConfigDataStartIndex + 3] = 0x10;

        var tag = Read(new ReaderConfig { ReadUid = true, ReadMode = mode, ReadLength = 32 }, memory)!;

        // NTAG213 user memory runs from byte 16 for 144 bytes; modes that skip the payload still
        // return a zero-filled buffer of that size.
        byte[] userMemory = memory[16..160];
        // LimitedLength with ReadLength 32 is expected to keep only the first 16 user bytes and
        // zeros after them.
        byte[] expected = mode switch
        {
            ReadMode.UidOnly => new byte[144],
            ReadMode.LimitedLength => [.. userMemory[..16], .. new byte[128]],
            _ => userMemory
        };
        // The UID string leaves out byte 3 of the image, 0x88.
        Assert.Equal("04112233445566", tag.Uid);
        Assert.Equal(expected, tag.Payload);
        // Only a full read keeps the raw image; its last eight bytes are left out of the
        // comparison.
        Assert.Equal(mode == ReadMode.Full ? memory[..^8] : null, tag.RawTagData?[..^8]);
        // Other modes keep the default configuration, whose byte 3 is 0xFF.
        Assert.Equal(mode == ReadMode.Full ? 0x10 : 0xFF, tag.NfcConfiguration.AsByte()[3]);
    }

    [Fact]
    public void FuzzingMode_ReturnsEmptyTag()
    {
        var tag = Read(new ReaderConfig { ReadUid = true, ReadMode = ReadMode.Full, FuzzingMode = true }, TagWith(Message([1]), TagType.NTag213))!;

        Assert.Equal("", tag.Uid);
        Assert.Null(tag.NdefMessage);
        Assert.Null(tag.RawTagData);
    }

    [Fact]
    public void ReadFull_Ntag215_ReadsItsLastBytes()
    {
        byte[] memory = BlankTag(TagType.NTag215);
        memory[TagType.NTag215.ConfigDataStartIndex + 4] = 0x05;

        var tag = Read(new ReaderConfig { ReadMode = ReadMode.Full }, memory)!;

        Assert.Equal(5, tag.NfcConfiguration.accessConfigurationByte.GetAuthLim());
        Assert.Equal(memory[..^8], tag.RawTagData[..^8]);
    }

    [Theory]
    [InlineData("NTAG215", 0x3F)]
    [InlineData("NTAG216", 0x6F)]
    [InlineData("MIFARE Ultralight EV1", 0x06)]
    [InlineData("NTAG213", 0x00)]
    public void Read_KnowsChipByCapabilityContainer(string chipName, byte sizeByte)
    {
        TagType type = new[] { TagType.NTag213, TagType.NTag215, TagType.NTag216, TagType.Ultralight }.Single(t => t.ChipName == chipName);
        byte[] memory = BlankTag(type);
        // Index 14 is the size byte of the capability container that BlankTag writes at index 12;
        // the read is expected to pick the type from it.
        memory[14] = sizeByte;
        if (sizeByte == 0)
        {
            // For NTAG213 the first capability container byte is cleared too, and the read must
            // still report NTAG213.
            memory[12] = 0x00;
        }

        Assert.Same(type, Read(new ReaderConfig { ReadMode = ReadMode.PayloadOnly }, memory)!.TagType);
    }
}
