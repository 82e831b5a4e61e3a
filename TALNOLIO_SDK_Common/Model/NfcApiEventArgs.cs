namespace TALNOLIO_SDK_Common.Model;

/// <summary>
/// The reader and tag that an NFC API event tells of.
/// </summary>
public class NfcApiEventArgs : EventArgs
{
    public NfcDevice Device { get; }

    public Tag? Tag { get; }

    public NfcApiEventArgs(NfcDevice device, Tag? tag)
    {
        Device = device;
        Tag = tag;
    }
}
