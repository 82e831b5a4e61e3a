/*
 * Exercises reader discovery and shutdown of NfcApiPcsc against the virtual PC/SC readers.
 * VirtualReaders is shared between tests, so every reader a test connects it also disconnects.
 */
using PCSC;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

namespace ALTANIX.Tests;

public class ReaderTests : StandIn
{
    [Fact]
    public void GetReaders_ListsNfcReadersOnly()
    {
        string[] others = ["ACS ACR1252 1S CL Reader SAM 0", "Generic USB ICC 00", "Identiv SC 00", "Some Keyboard 0", "ACS ACR1252 1S CL Reader PICC 0"];
        foreach (string name in others)
        {
            VirtualReaders.Connect(name);
        }
        using var api = new NfcApiPcsc();

        var devices = api.GetReaders();

        // Disconnected before the assertions, so a failing assertion cannot leave them attached
        // for later tests.
        foreach (string name in others)
        {
            VirtualReaders.Disconnect(name);
        }
        // Only the base reader and the PICC interface of the second device count as NFC readers,
        // with serial numbers in that order.
        Assert.Equal([Reader, "ACS ACR1252 1S CL Reader PICC 0"], devices.Select(d => d.ReaderName));
        Assert.Equal(["SN: 1", "SN: 2"], devices.Select(d => d.SerialNb));
    }

    [Fact]
    public void GetReaders_NoReader_ReturnsEmptyList()
    {
        VirtualReaders.Disconnect(Reader);
        using var api = new NfcApiPcsc();

        Assert.Empty(api.GetReaders());
    }

    [Fact]
    public void Dispose_ReleasesContextAndStopsMonitoring()
    {
        var api = new NfcApiPcsc(new ReaderConfig { ReadMode = ReadMode.UidOnly });
        var reads = new SemaphoreSlim(0);
        api.OnTagRead += (_, _) => reads.Release();
        api.StartMonitoring(api.GetReaders());

        Assert.Null(Record.Exception(api.Dispose));
        VirtualReaders.LayTag(Reader, BlankTag(TagType.NTag213));
        // No read event within one second shows that Dispose stopped monitoring.
        Assert.False(reads.Wait(TimeSpan.FromSeconds(1)));
    }
}
