using TALNOLIO_SDK_Common.Model;

namespace TALNOLIO_SDK_Common
{
    /// <summary>
    /// Common interface of the NFC APIs: lists readers, monitors them for tags and writes tags.
    /// </summary>
    public interface INfcApi : IDisposable
    {
        /// <summary>
        /// Handler for a tag that could not be read.
        /// </summary>
        delegate void OnErrorWhileTagReadingHandler(object sender, NfcApiEventArgs e);

        /// <summary>
        /// Handler for a tag that could not be written.
        /// </summary>
        delegate void OnErrorWhileTagWritingHandler(object sender, NfcApiEventArgs e);

        /// <summary>
        /// Handler for a tag that has been read.
        /// </summary>
        delegate void OnTagReadHandler(object sender, NfcApiEventArgs e);

        /// <summary>
        /// Handler for a tag that has been removed from a reader.
        /// </summary>
        delegate void OnTagRemovedHandler(object sender, NfcApiEventArgs e);

        /// <summary>
        /// Event being fired once there is a problem with reading the tag.
        /// </summary>
        event OnErrorWhileTagReadingHandler? OnErrorWhileTagReading;

        /// <summary>
        /// Event being fired once there is a problem with writing the tag.
        /// </summary>
        event OnErrorWhileTagWritingHandler? OnErrorWhileTagWriting;

        /// <summary>
        /// Event being fired once there is a new tag read.
        /// </summary>
        event OnTagReadHandler? OnTagRead;

        /// <summary>
        /// Event being fired once a tag is removed.
        /// </summary>
        event OnTagRemovedHandler? OnTagRemoved;

        /// <summary>
        /// Lists the NFC readers that are connected.
        /// </summary>
        List<NfcDevice> GetReaders(bool nanoOnline = false);

        /// <summary>
        /// Starts monitoring the given readers for tags.
        /// </summary>
        bool StartMonitoring(List<NfcDevice>? devices);

        /// <summary>
        /// Stops monitoring all readers.
        /// </summary>
        bool StopMonitoring();

        /// <summary>
        /// Stops monitoring the given readers.
        /// </summary>
        bool StopMonitoring(List<NfcDevice> devices);

        /// <summary>
        /// Tells whether a tag has been read and not removed since.
        /// </summary>
        bool IsTagPresent();

        /// <summary>
        /// The tag last read, or null.
        /// </summary>
        Tag? GetPresentTag();

        /// <summary>
        /// Writes the tag with the given device.
        /// </summary>
        bool WriteTag(NfcDevice device, Tag tag, bool writeLockTag = false, bool overrideTag = true, bool writePayload = true, bool writeCC = false, bool writeConfiguration = false, bool authWrite = false);
    }
}
