using ALTANIX.Model;
using NdefLibrary.Ndef;
using PCSC;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALTANIX.Tests;

/// <summary>
/// Base of the tests: connects one stand-in ACR122U reader of stubs/PCSC and disconnects it after
/// the test.
/// </summary>
public abstract class StandIn : IDisposable
{
    protected const string Reader = "ACS ACR122U PICC Interface 0";

    protected static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    protected StandIn()
    {
        VirtualReaders.Connect(Reader);
    }

    public void Dispose()
    {
        VirtualReaders.Disconnect(Reader);
    }

    /// <summary>
    /// Memory image of a blank tag: UID 04 11 22 / 33 44 55 66, the capability container of its
    /// chip, zeroed user memory and the default configuration.
    /// </summary>
    protected static byte[] BlankTag(TagType type)
    {
        var memory = new byte[type.Size];
        byte[] uid = [0x04, 0x11, 0x22, 0x88, 0x33, 0x44, 0x55, 0x66];
        uid.CopyTo(memory, 0);
        byte[] capabilityContainer = [0xE1, 0x10, (byte)(type.NdefDataSize / 8), 0x00];
        capabilityContainer.CopyTo(memory, 12);
        new NtagConfig().AsByte().CopyTo(memory, type.ConfigDataStartIndex);
        return memory;
    }

    /// <summary>
    /// A blank tag whose user memory holds the message as its TLV.
    /// </summary>
    protected static byte[] TagWith(NdefMessage message, TagType type)
    {
        byte[] memory = BlankTag(type);
        new TagPcsc { TagType = type, NdefMessage = message }.Payload.CopyTo(memory, type.UserDataStartIndex);
        return memory;
    }

    /// <summary>
    /// A message of one text-like record with the given payload.
    /// </summary>
    protected static NdefMessage Message(byte[] payload)
    {
        return [new NdefRecord { TypeNameFormat = NdefRecord.TypeNameFormatType.NfcRtd, Type = "T"u8.ToArray(), Payload = payload }];
    }

    /// <summary>
    /// Lays the tag on the reader and reads it once through monitoring; null when reading fails.
    /// </summary>
    protected static TagPcsc? Read(ReaderConfig config, byte[] memory)
    {
        VirtualReaders.LayTag(Reader, memory);
        using var api = new NfcApiPcsc(config);
        var read = new TaskCompletionSource<Tag?>(TaskCreationOptions.RunContinuationsAsynchronously);
        api.OnTagRead += (_, e) => read.TrySetResult(e.Tag);
        api.OnErrorWhileTagReading += (_, _) => read.TrySetResult(null);
        Assert.True(api.StartMonitoring(api.GetReaders()));
        Assert.True(read.Task.Wait(Timeout));
        api.StopMonitoring();
        return (TagPcsc?)read.Task.Result;
    }
}
