using System.Collections.Concurrent;
using ALTANIX.Model;
using PCSC;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

namespace ALTANIX.Tests;

public class MonitoringTests : StandIn
{
    [Fact]
    public void StartMonitoring_ReadsTagOnReaderAtStartAndTagLaidOn()
    {
        VirtualReaders.LayTag(Reader, TagWith(Message("first"u8.ToArray()), TagType.NTag213));
        using var api = new NfcApiPcsc(new ReaderConfig { ReadUid = true, ReadMode = ReadMode.PayloadOnly });
        var reads = new BlockingCollection<NfcApiEventArgs>();
        api.OnTagRead += (_, e) => reads.Add(e);

        Assert.True(api.StartMonitoring(api.GetReaders()));
        Assert.True(reads.TryTake(out NfcApiEventArgs? first, Timeout));
        VirtualReaders.TakeTag(Reader);
        VirtualReaders.LayTag(Reader, TagWith(Message("second"u8.ToArray()), TagType.NTag215));
        Assert.True(reads.TryTake(out NfcApiEventArgs? second, Timeout));
        api.StopMonitoring();

        var tag = (TagPcsc)first.Tag!;
        Assert.Equal(Reader, first.Device.ReaderName);
        Assert.Equal("04112233445566", tag.Uid);
        Assert.Equal(UidType.Double, tag.UidType);
        Assert.Same(TagType.NTag213, tag.TagType);
        Assert.Equal("first"u8.ToArray(), tag.NdefMessage.Single().Payload);
        Assert.Same(TagType.NTag215, second.Tag!.TagType);
        Assert.Equal("second"u8.ToArray(), ((TagPcsc)second.Tag).NdefMessage.Single().Payload);
    }

    [Fact]
    public void UnknownTag_RaisesReadErrorOnce()
    {
        byte[] memory = BlankTag(TagType.NTag213);
        // Byte 14 is the third capability-container byte on page 3; 0x99 announces 153 × 8 = 1224
        // bytes, which matches no NdefDataSize in TagType (144, 496, 872, 48).
        memory[14] = 0x99;
        VirtualReaders.LayTag(Reader, memory);
        using var api = new NfcApiPcsc(new ReaderConfig { ReadMode = ReadMode.PayloadOnly });
        var errors = new SemaphoreSlim(0);
        var reads = 0;
        api.OnErrorWhileTagReading += (_, _) => errors.Release();
        api.OnTagRead += (_, _) => reads++;

        api.StartMonitoring(api.GetReaders());
        Assert.True(errors.Wait(Timeout));
        api.StopMonitoring();

        // Wait took the one release, so 0 here means no second read error was raised before
        // StopMonitoring.
        Assert.Equal(0, errors.CurrentCount);
        Assert.Equal(0, reads);
    }

    [Fact]
    public void TagRemoved_RaisesEventAndClearsPresentTag()
    {
        VirtualReaders.LayTag(Reader, BlankTag(TagType.NTag213));
        using var api = new NfcApiPcsc(new ReaderConfig { ReadUid = true, ReadMode = ReadMode.UidOnly });
        var removed = new ManualResetEventSlim();
        api.OnTagRemoved += (_, _) => removed.Set();

        api.StartMonitoring(api.GetReaders());
        // IsTagPresent means a tag has been read and not removed since, so waiting for it keeps
        // TakeTag from overtaking the first read.
        Assert.True(SpinWait.SpinUntil(api.IsTagPresent, Timeout));
        VirtualReaders.TakeTag(Reader);
        Assert.True(removed.Wait(Timeout));
        api.StopMonitoring();

        Assert.False(api.IsTagPresent());
        Assert.Null(api.GetPresentTag());
    }

    [Fact]
    public void PollingMode_KeepsPresentTagWithoutEvents()
    {
        VirtualReaders.LayTag(Reader, BlankTag(TagType.NTag213));
        using var api = new NfcApiPcsc(new ReaderConfig { ReadUid = true, ReadMode = ReadMode.UidOnly, ApiMode = ApiMode.Polling });
        var events = 0;
        api.OnTagRead += (_, _) => events++;
        api.OnTagRemoved += (_, _) => events++;

        api.StartMonitoring(api.GetReaders());
        Assert.True(SpinWait.SpinUntil(api.IsTagPresent, Timeout));
        Assert.Equal("04112233445566", api.GetPresentTag()!.Uid);
        VirtualReaders.TakeTag(Reader);
        Assert.True(SpinWait.SpinUntil(() => !api.IsTagPresent(), Timeout));
        api.StopMonitoring();

        Assert.Equal(0, events);
    }

    [Fact]
    public void StopMonitoring_EndsEventsAndAllowsRestart()
    {
        VirtualReaders.LayTag(Reader, BlankTag(TagType.NTag213));
        using var api = new NfcApiPcsc(new ReaderConfig { ReadMode = ReadMode.UidOnly });
        var reads = new SemaphoreSlim(0);
        api.OnTagRead += (_, _) => reads.Release();
        var devices = api.GetReaders();

        Assert.True(api.StartMonitoring(devices));
        Assert.True(reads.Wait(Timeout));
        // Starting again on readers that are already monitored returns false.
        Assert.False(api.StartMonitoring(devices));
        Assert.True(api.StopMonitoring(devices));
        VirtualReaders.TakeTag(Reader);
        // The tag changes while nothing watches; the restart reads the tag it finds on the reader,
        // and a CurrentCount of 0 at the end shows there were just two reads.
        VirtualReaders.LayTag(Reader, BlankTag(TagType.NTag213));
        Assert.True(api.StartMonitoring(devices));
        Assert.True(reads.Wait(Timeout));
        api.StopMonitoring();

        Assert.Equal(0, reads.CurrentCount);
    }
}
