// Stand-in device: the PC/SC NFC readers and NTAG tags, in process. A caller connects readers by
// name and lays tags on them; the readers answer the APDUs a PC/SC NFC reader takes for an NTAG
// from the tag's memory.
using PCSC.Exceptions;

namespace PCSC;

public static class VirtualReaders
{
    internal readonly record struct ReaderState(bool Connected, bool Present, int TagChanges);

    private sealed class Slot(string name)
    {
        public string Name { get; } = name;

        public byte[]? Memory;

        public bool Authenticated;

        public int TagChanges;
    }

    private static readonly object Sync = new();

    private static readonly List<Slot> Slots = [];

    public static void Connect(string readerName)
    {
        lock (Sync)
        {
            Slots.Add(new Slot(readerName));
            Monitor.PulseAll(Sync);
        }
    }

    public static void Disconnect(string readerName)
    {
        lock (Sync)
        {
            Slots.RemoveAll(slot => slot.Name == readerName);
            Monitor.PulseAll(Sync);
        }
    }

    /// <summary>
    /// Lays a tag on the reader: its whole memory image in 4-byte pages, the 16 configuration
    /// bytes last. The reader works on this array, so writes land in it.
    /// </summary>
    public static void LayTag(string readerName, byte[] memory)
    {
        ChangeTag(readerName, memory);
    }

    public static void TakeTag(string readerName)
    {
        ChangeTag(readerName, null);
    }

    private static void ChangeTag(string readerName, byte[]? memory)
    {
        lock (Sync)
        {
            Slot slot = Slots.Single(slot => slot.Name == readerName);
            slot.Memory = memory;
            slot.Authenticated = false;
            slot.TagChanges++;
            Monitor.PulseAll(Sync);
        }
    }

    internal static string[] Names()
    {
        lock (Sync)
        {
            return Slots.Select(slot => slot.Name).ToArray();
        }
    }

    internal static void Wake()
    {
        lock (Sync)
        {
            Monitor.PulseAll(Sync);
        }
    }

    /// <summary>
    /// Waits until the reader's state differs from the one seen, or until cancelled.
    /// </summary>
    internal static ReaderState WaitForChange(string readerName, ReaderState? seen, Func<bool> cancelled)
    {
        lock (Sync)
        {
            while (true)
            {
                Slot? slot = Slots.Find(slot => slot.Name == readerName);
                ReaderState now = new(slot is not null, slot?.Memory is not null, slot?.TagChanges ?? 0);
                if (now != seen || cancelled())
                {
                    return now;
                }
                Monitor.Wait(Sync);
            }
        }
    }

    internal static byte[] Transmit(string readerName, byte[] apdu)
    {
        lock (Sync)
        {
            Slot slot = Slots.Find(slot => slot.Name == readerName) ?? throw new PCSCException(SCardError.UnknownReader);
            byte[] memory = slot.Memory ?? throw new PCSCException(SCardError.RemovedCard);
            int config = memory.Length - 16;

            // From page AUTH0 on, writes, and with PROT reads too, need the password first.
            bool Open(int page, int length, bool read) =>
                slot.Authenticated || (read && (memory[config + 4] & 0x80) == 0) ||
                Enumerable.Range(page, (length + 3) / 4).All(p => p % (memory.Length / 4) < memory[config + 3]);

            switch (apdu)
            {
                case [0xFF, 0xCA, 0x00, 0x00, 0x00]:
                    return [memory[0], memory[1], memory[2], memory[4], memory[5], memory[6], memory[7], 0x90, 0x00];
                case [0xFF, 0xB0, 0x00, var page, var length]:
                    if (!Open(page, length, true))
                    {
                        return [0x63, 0x00];
                    }
                    byte[] answer = new byte[length + 2];
                    for (var i = 0; i < length; i++)
                    {
                        // Past the last page the read rolls over to page 0; PWD and PACK read as 00.
                        int at = (page * 4 + i) % memory.Length;
                        answer[i] = at >= config + 8 && at < config + 14 ? (byte)0 : memory[at];
                    }
                    answer[length] = 0x90;
                    return answer;
                case [0xFF, 0xD6, 0x00, var page, var length, ..] when apdu.Length == 5 + length && page * 4 + length <= memory.Length:
                    if (!Open(page, length, false))
                    {
                        return [0x63, 0x00];
                    }
                    Array.Copy(apdu, 5, memory, page * 4, length);
                    return [0x90, 0x00];
                case [0xFF, 0x00, 0x00, 0x00, 0x07, 0xD4, 0x42, 0x1B, _, _, _, _]:
                    slot.Authenticated = apdu.AsSpan(8).SequenceEqual(memory.AsSpan(config + 8, 4));
                    return slot.Authenticated
                        ? [0xD5, 0x43, 0x00, memory[config + 12], memory[config + 13], 0x90, 0x00]
                        : [0xD5, 0x43, 0x01, 0x90, 0x00];
                default:
                    return [0x6D, 0x00];
            }
        }
    }
}
