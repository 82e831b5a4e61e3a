// The library's short start: writes a tag on a stand-in reader of stubs/PCSC and reads it back
// through monitoring.
using System.Text;
using ALTANIX;
using ALTANIX.Model;
using NdefLibrary.Ndef;
using PCSC;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;

// 1. A stand-in ACR122U with a SAM module beside it, and a blank NTAG213 on the reader.
const string readerName = "ACS ACR122U PICC Interface 0";
VirtualReaders.Connect(readerName);
VirtualReaders.Connect("ACS ACR122U SAM Interface 0");
var memory = new byte[TagType.NTag213.Size];
byte[] uidAndCapabilityContainer = [0x04, 0x11, 0x22, 0x88, 0x33, 0x44, 0x55, 0x66, 0x00, 0x00, 0x00, 0x00, 0xE1, 0x10, 0x12, 0x00];
uidAndCapabilityContainer.CopyTo(memory, 0);
new NtagConfig().AsByte().CopyTo(memory, TagType.NTag213.ConfigDataStartIndex);
VirtualReaders.LayTag(readerName, memory);

// 2. The API and its readers.
var api = new NfcApiPcsc(new ReaderConfig { ApiMode = ApiMode.Callback, ReadMode = ReadMode.Full, ReadUid = true });
List<NfcDevice> devices = api.GetReaders();
foreach (NfcDevice device in devices)
{
    Console.WriteLine($"Reader {device.SerialNb}: {device.ReaderName}");
}

// 3. Write a URI and a text record.
var tag = new TagPcsc
{
    NdefMessage =
    [
        new NdefRecord { TypeNameFormat = NdefRecord.TypeNameFormatType.NfcRtd, Type = "U"u8.ToArray(), Payload = [0x00, .. "https://example.com"u8] },
        new NdefRecord { TypeNameFormat = NdefRecord.TypeNameFormatType.NfcRtd, Type = "T"u8.ToArray(), Payload = [0x02, .. "en"u8, .. "Hello, tag"u8] }
    ]
};
Console.WriteLine(api.WriteTag(devices[0], tag) ? "written" : "not written");

// 4. Monitor: the tag on the reader is read, taken off and laid on again.
var events = new SemaphoreSlim(0);
api.OnTagRead += (_, e) =>
{
    var read = (TagPcsc)e.Tag!;
    Console.WriteLine($"Tag read on {e.Device.ReaderName}: UID {read.Uid} ({read.UidType}), {read.TagType.ChipName}, AUTH0 {read.NfcConfiguration.auth0Byte.AsByte():X2}");
    foreach (NdefRecord record in read.NdefMessage)
    {
        // The URI record's first byte is its prefix code, the text record's its status and language code.
        int skip = record.Type is [(byte)'T'] ? 1 + (record.Payload[0] & 0x3F) : 1;
        Console.WriteLine($"  {Encoding.ASCII.GetString(record.Type)}: {Encoding.UTF8.GetString(record.Payload[skip..])}");
    }
    events.Release();
};
api.OnTagRemoved += (_, e) =>
{
    Console.WriteLine($"Tag removed from {e.Device.ReaderName}");
    events.Release();
};
api.StartMonitoring(devices);
events.Wait();
VirtualReaders.TakeTag(readerName);
events.Wait();
VirtualReaders.LayTag(readerName, memory);
events.Wait();

// 5. Stop and release.
api.StopMonitoring();
api.Dispose();
