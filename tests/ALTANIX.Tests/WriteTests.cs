/*
 * Writes tags through NfcApiPcsc onto the virtual reader and checks the result by reading the same
 * memory image back. The first test turns on every optional part of a write and checks each one
 * landed. The second protects the tag with a password first. It then shows that a plain write
 * fails with one error event, while authenticated writes and reads succeed. The third checks the
 * password length rule.
 */
using ALTANIX.Model;
using ALTANIX.Types;
using PCSC;
using TALNOLIO_SDK_Common.Exceptions;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

namespace ALTANIX.Tests;

public class WriteTests : StandIn
{
    /// <summary>
    /// Used both as the password stored in the tag configuration and as the reader's AuthPw.
    /// </summary>
    private static readonly byte[] Password = [0x01, 0x02, 0x03, 0x04];

    [Fact]
    public void WriteTag_WritesMessageCapabilityContainerConfigurationAndLock()
    {
        byte[] memory = BlankTag(TagType.NTag215);
        // The capability container is cleared so the one read back can only come from writeCC.
        Array.Clear(memory, 12, 4);
        VirtualReaders.LayTag(Reader, memory);
        using var api = new NfcApiPcsc();
        var configuration = new NtagConfig { accessConfigurationByte = new NtagConfig.AccessConfigurationByte() };
        configuration.accessConfigurationByte.SetAuthLim(3);
        // Only AuthLim is set, so it is the value checked after the configuration write.
        var tag = new TagPcsc { TagType = TagType.NTag215, NdefMessage = Message("written"u8.ToArray()), NfcConfiguration = configuration };

        Assert.True(api.WriteTag(api.GetReaders().Single(), tag, writeLockTag: true, writeCC: true, writeConfiguration: true));

        // Read lays the same array again, so it sees what WriteTag stored in it.
        var back = Read(new ReaderConfig { ReadMode = ReadMode.Full }, memory)!;
        // The passed tag object is marked locked as well.
        Assert.True(tag.IsLocked);
        Assert.Equal("written"u8.ToArray(), back.NdefMessage.Single().Payload);
        // back.Payload spans all user memory, so only its leading part is compared.
        Assert.Equal(tag.Payload, back.Payload[..tag.Payload.Length]);
        Assert.Equal([0xE1, 0x10, 0x3E, 0x00], back.RawTagData[12..16]);
        // writeLockTag is expected to set bytes 10 and 11 to 0xFF.
        Assert.Equal([0xFF, 0xFF], back.RawTagData[10..12]);
        Assert.Equal(3, back.NfcConfiguration.accessConfigurationByte.GetAuthLim());
    }

    [Fact]
    public void ProtectedTag_NeedsPasswordToWriteAndRead()
    {
        byte[] memory = BlankTag(TagType.NTag213);
        VirtualReaders.LayTag(Reader, memory);
        using var api = new NfcApiPcsc(new ReaderConfig { AuthPw = Password });
        var device = api.GetReaders().Single();
        var writeErrors = 0;
        api.OnErrorWhileTagWriting += (_, _) => writeErrors++;
        // Protection starts at page 4, the first user page, and covers reads as well as writes.
        var configuration = new NtagConfig { auth0Byte = new NtagConfig.Auth0Byte(4), accessConfigurationByte = new NtagConfig.AccessConfigurationByte() };
        configuration.accessConfigurationByte.SetProtectionType(ProtectionConfigurationType.READ_WRITE_PROTECTION);
        configuration.SetPassword(Password);
        var tag = new TagPcsc { NdefMessage = Message("secret"u8.ToArray()) };

        // This write carries only the configuration, so the tag is protected before any payload
        // goes on it.
        Assert.True(api.WriteTag(device, new TagPcsc { NfcConfiguration = configuration }, writePayload: false, writeConfiguration: true));
        // Without authWrite the protected tag refuses the write: false is returned and exactly one
        // write error is raised.
        Assert.False(api.WriteTag(device, tag));
        Assert.Equal(1, writeErrors);
        // authWrite authenticates with the reader configuration's AuthPw.
        Assert.True(api.WriteTag(device, tag, authWrite: true));

        // A read without AuthAccess must fail on the protected memory, which Read reports as null.
        Assert.Null(Read(new ReaderConfig { ReadMode = ReadMode.PayloadOnly }, memory));
        var back = Read(new ReaderConfig { ReadMode = ReadMode.PayloadOnly, AuthAccess = true, AuthPw = Password }, memory)!;
        Assert.Equal("secret"u8.ToArray(), back.NdefMessage.Single().Payload);
    }

    [Fact]
    public void AuthWrite_PasswordNotFourBytes_Throws()
    {
        VirtualReaders.LayTag(Reader, BlankTag(TagType.NTag213));
        using var api = new NfcApiPcsc(new ReaderConfig { AuthPw = [0x01, 0x02, 0x03] });

        // A three-byte AuthPw must fail with NfcException.
        Assert.Throws<NfcException>(() => api.WriteTag(api.GetReaders().Single(), new TagPcsc(), authWrite: true));
    }
}
