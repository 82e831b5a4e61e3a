using TALNOLIO_SDK_Common.Exceptions;
using TALNOLIO_SDK_Common.Model;
using TALNOLIO_SDK_Common.Types;
using TALNOLIO_SDK_Common.Util;
using ALTANIX.Model;
using NLog;
using PCSC;
using PCSC.Exceptions;
using PCSC.Iso7816;

namespace ALTANIX.Util
{
    /// <summary>
    /// PCSC utility class to call methods to the card reader.
    /// </summary>
    internal class PcscUtil : IDisposable
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Context object for communication with card reader.
        /// </summary>
        private SCardContext? _context;
        
        /// <summary>
        /// The configuration handled by the library.
        /// </summary>
        private readonly ReaderConfig? _config;
        
        /// <summary>
        /// APDU status word.
        /// </summary>
        const int ApduSw1Ok90 = 0x90;

        /// <summary>
        /// If this is set, write responses without data are accepted based on their status word.
        /// </summary>
        public bool StrictMode = true;

        /// <summary>
        /// PCSC-Util constructor
        /// </summary>
        /// <param name="config"></param>
        internal PcscUtil(ReaderConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Create card context for communication.
        /// </summary>
        internal void CreateCardContext()
        {
            try
            {
                _context = new SCardContext();
                _context.Establish(SCardScope.System);
            }
            catch (PCSCException e)
            {
                Log.Error("Could not create card context: {0}", e);
            }
        }

        /// <summary>
        /// Get a list of all connected devices.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="NfcDeviceException"></exception>
        internal List<NfcDevice> GetConnectedNfcDevices()
        {
            List<NfcDevice> devices = [];
            if (_context is null)
            {
                CreateCardContext();
            }

            // The context can still be null or invalid if creating it failed, and that case is
            // reported as no readers installed.
            if (_context!.IsValid())
            {
                try
                {
                    var readerNames = _context.GetReaders();
                    // Serial numbers only count the readers kept, so filtered readers leave no
                    // gaps, e.g. "SN: 1", "SN: 2".
                    var serialCounter = 1;
                    foreach (string readerName in readerNames)
                    {
                        ReaderType readerType = ReaderType.IdentifyReader(readerName);
                        if (readerType.Shortname == ReaderType.Unknown.Shortname)
                        {
                            Log.Debug("Unknown device {0}", readerName);
                        }
                        else if(readerType.Shortname == ReaderType.SamModul.Shortname)
                        {  
                            Log.Debug("SAM Modul is filtered");
                        }
                        else if (readerType.Shortname == ReaderType.SCModul.Shortname)
                        {
                            Log.Debug("SC Modul is filtered");
                        }
                        else if (readerType.Shortname == ReaderType.IccModul.Shortname)
                        {
                            Log.Debug("ICC Modul is filtered");
                        }
                        else
                        {
                            Log.Debug("Adding device {0}", readerName);
                            NfcDevice device = new(readerName, readerType) { SerialNb = "SN: "+ serialCounter.ToString() };
                            devices.Add(device);
                            serialCounter++;
                        }
                    }
                } catch (Exception e)
                {
                    Log.Error(e);

                    // Any failure, including an unexpected reader name, is wrapped so callers only
                    // have to handle NfcDeviceException.
                    throw new NfcDeviceException("Error while retrieving devices");
                }
                // Capacity is checked here, not Count; on a list built with [] it is still 0 when
                // nothing was added.
                if (devices.Capacity == 0)
                {
                    Log.Error("There are currently no readers installed.");
                    throw new NfcDeviceException("There are currently no readers installed.");
                }
            }
            else
            {
                Log.Error("There are currently no readers installed.");
                throw new NfcDeviceException("There are currently no readers installed.");
            }
            return devices;
        }

        /// <summary>
        /// Get the ISO-Tag reader referenced by the readerName.
        /// </summary>
        /// <param name="readerName"></param>
        /// <returns>The Iso-Tag Reader.</returns>
        internal IsoReader GetIsoReader(string readerName)
        {
            // Each call opens a new shared connection that accepts any protocol, so other
            // applications can use the reader at the same time; the caller disposes it.
            return new IsoReader(_context!, readerName, SCardShareMode.Shared, SCardProtocol.Any, false);
        }

        /// <summary>
        /// Determines the current tag during runtime.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="nfcDevice"></param>
        /// <returns></returns>
        internal TagType? GetTagType(IsoReader reader, NfcDevice nfcDevice)
        {
            // Four bytes from page 3 hold the capability container; byte 2 is the size value used
            // to pick the chip type.
            var capabilityContainerBytes = new byte[4];
            _ = ReadCardData(reader, nfcDevice, capabilityContainerBytes, 3, capabilityContainerBytes.Length);
            return capabilityContainerBytes[2] switch
            {
                0x12 => TagType.NTag213,
                0x3E or 0x3F => TagType.NTag215,
                0x6D or 0x6F => TagType.NTag216,
                0x06 => TagType.Ultralight,
                _ => capabilityContainerBytes[0] == 0 ? TagType.NTag213 : null,
            };
        }

        /// <summary>
        /// Release the card context for communication.
        /// </summary>
        internal void ReleaseCardContext()
        {
            if (_context is not null && _context.IsValid())
            {
                _context.Release();
            }
        }

        /// <summary>
        /// Reads block data from the card as a byte[].
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="device"></param>
        /// <param name="data"></param>
        /// <param name="startOffsetPage"></param>
        /// <param name="readLengthBytes"></param>
        /// <returns></returns>
        internal bool ReadCardData(IsoReader reader, NfcDevice device, byte[] data, ushort startOffsetPage, int readLengthBytes)
        {
            // The buffer has to be exactly as long as the requested length; otherwise nothing is
            // read.
            if (data.Length != readLengthBytes)
            {
                return false;
            }

            if (reader is null)
            {
                return false;
            }
            var currentPage = startOffsetPage;
            // A remainder takes one more block, e.g. 20 bytes with a read size of 16 give two
            // blocks, and only the first 4 bytes of the last one are copied.
            var blocks = (readLengthBytes + device.MaxReadSize() - 1) / device.MaxReadSize();
            // One page is 4 bytes, so a 16-byte read covers 4 pages, and the start page moves by 4
            // for each block.
            var pagesPerBlock = device.MaxReadSize() / 4;
            byte[] dataBlock = new byte[device.MaxReadSize()];
            var lastReadLength = device.MaxReadSize();
            if (device.MaxReadSize() >= readLengthBytes)
            {
                dataBlock = new byte[readLengthBytes];
                blocks = 1;
                lastReadLength = readLengthBytes;
            }
            try
            {
                for (var i = 0; i < blocks; i++)
                {
                    if (i > 0)
                    {
                        // The page is cast to a byte for the APDU, so page numbers above 255 wrap
                        // around.
                        currentPage = (ushort)(currentPage + pagesPerBlock);
                    }

                    CommandApdu apdu = NfcDevice.ReadByteBlockApdu(reader, dataBlock, (byte)currentPage, dataBlock.Length);
                    Response response = reader.Transmit(apdu);

                    if (response is not null && response.HasData)
                    {
                        if (response.SW1 == ApduSw1Ok90 || response.SW2 == 0x11)
                        {
                            for (var j = 0; j < lastReadLength; j++)
                            {
                                dataBlock[j] = response.GetData()[j];
                            }
                        }
                        else
                        {
                            return false;
                        }

                        // Only data under an accepted status word reaches the buffer; an error
                        // status word or an empty response fails the whole read.
                        for (var j = 0; j < lastReadLength && i * lastReadLength + j < readLengthBytes; j++)
                        {
                            data[i * lastReadLength + j] = response.GetData()[j];
                        }
                    }
                    else
                    {
                        Log.Trace("Response was empty.");
                        return false;
                    }
                }
                return true;
            }
            catch (PCSCException e)
            {
                Log.Error("Error reading card data: {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Reads a card UID of 7 bytes.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="nfcDevice"></param>
        /// <returns>A hex string representing the card UID.</returns>
        internal string ReadCardUid(IsoReader reader, NfcDevice nfcDevice)
        {
            // Eight bytes from page 0 are read; byte 3 is skipped when the 7-byte UID is put
            // together from bytes 0-2 and 4-7.
            var uidBytes = new byte[8];
            var uid = new byte[7];
            if (ReadCardData(reader, nfcDevice, uidBytes, 0, uidBytes.Length))
            {
                uid[0] = uidBytes[0];
                uid[1] = uidBytes[1];
                uid[2] = uidBytes[2];
                uid[3] = uidBytes[4];
                uid[4] = uidBytes[5];
                uid[5] = uidBytes[6];
                uid[6] = uidBytes[7];
                return BitConverter.ToString(uid).Replace("-", "");
            }

            // Fourteen zeros, the hex form of seven zero bytes, are returned when the read fails.
            return "00000000000000";
        }

        /// <summary>
        /// Read the full UID of a card.
        /// </summary>
        /// <param name="reader">The tag reader.</param>
        /// <returns>A hex-string representing the UID.</returns>
        internal string ReadFullUid(IsoReader reader)
        {
            CommandApdu apdu = NfcDevice.ReadUidApdu(reader);
            try
            {
                Response response = reader.Transmit(apdu);
                Log.Trace(response);
                // Only status 90 00 is accepted; any other status word or a PCSC error gives the
                // zero UID string below.
                if (response.SW1.Equals((byte)ApduSw1Ok90))
                {
                    if (response.SW2.Equals((byte)0x00))
                    {
                        return BitConverter.ToString(response.GetData()).Replace("-", "");
                    }
                }
            }
            catch (PCSCException)
            {
                Log.Trace("PCSC Exception");
            }

            return "00000000000000";
        }

        internal string ReadDesfireInfo(IsoReader reader, NfcDevice nfcDevice)
        {
            return "";
        }


        /// <summary>
        /// Authenticate to write configurations and lock bits, if desired.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="nfcDevice"></param>
        /// <exception cref="NfcException"></exception>
        internal void AuthenticateWithPassword(IsoReader reader, NfcDevice nfcDevice)
        {
            byte[] apduBytes =
            [
                0xD4, 0x42, 0x1B, 0x00, 0x00, 0x00, 0x00
            ];

            // The password must be exactly 4 bytes; it fills bytes 3 to 6 of the command.
            if (_config!.AuthPw is null || _config.AuthPw.Length != 4)
            {
                throw new NfcException("Please provide a valid 4 byte password if auth is enabled");
            }

            apduBytes[3] = _config.AuthPw[0];
            apduBytes[4] = _config.AuthPw[1];
            apduBytes[5] = _config.AuthPw[2];
            apduBytes[6] = _config.AuthPw[3];

            CommandApdu apdu = NfcDevice.AuthenticateApdu(reader, apduBytes);
            // The response is only logged, so a rejected password does not stop the next step.
            Response response = reader.Transmit(apdu);
            Log.Trace(response);
        }

        /// <summary>
        /// Writes the specified data to the NFC tag.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="device"></param>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="authWrite"></param>
        /// <returns></returns>
        internal bool WriteCardData(IsoReader reader, NfcDevice device, byte[] data, ushort offset, bool authWrite)
        {
            if (reader is null)
            {
                return false;
            }
            if (authWrite)
            {
                // Authentication is sent again before every block write, so a payload written in
                // 4-byte pages authenticates once per page.
                AuthenticateWithPassword(reader, device);
            }
            CommandApdu apdu = NfcDevice.UpdateByteBlockApdu(reader, data, offset);

            try
            {
                // retry a few times
                var retries = 3;

                for (var i = 0; i < retries; i++)
                {
                    Response response = reader.Transmit(apdu);

                    if (response is not null)
                    {
                        if (!response.HasData)
                        {
                            // In strict mode a response without data counts as success only when
                            // SW1 is 0x90 or SW2 is 0x0B, anything else is tried again; without
                            // strict mode it always counts as success.
                            if (StrictMode && (response.SW1 != ApduSw1Ok90 && response.SW2 != 0x0B))
                            {
                                continue;
                            }

                            return true;
                        }

                        // Data in a 90 00 response is copied back into the caller's buffer and
                        // counts as success.
                        if (response.SW1 == ApduSw1Ok90 && response.SW2 == 0x00)
                        {
                            for (var j = 0; j < response.GetData().Length; j++)
                            {
                                data[j] = response.GetData()[j];
                            }
                            return true;
                        }
                    }
                }
            }
            catch (PCSCException e)
            {
                Log.Error("Error writing card data: {0}", e);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reads the tag on the chosen reader device.
        /// </summary>
        /// <param name="device">The card reader.</param>
        /// <returns>A tag instance representing the tag.</returns>
        /// <exception cref="NfcReadingException"></exception>
        /// <exception cref="TagUnknownException"></exception>
        internal TagPcsc ReadTag(NfcDevice device)
        {
            Log.Debug("Reading new tag");

            TagPcsc result = new();
            using IsoReader reader = GetIsoReader(device.ReaderName);

            // In fuzzing mode an empty TagPcsc is returned before any authentication or reading
            // takes place.
            if (_config!.FuzzingMode)
            {
                return result;
            }

            if (_config.AuthAccess)
            {
                AuthenticateWithPassword(reader, device);
            }

            if (_config.ReadUid)
            {
                result.Uid = ReadFullUid(reader);
                result.UidType = NdefUtil.GetUidType(result.Uid);
            }

            if (_config.ReadMode != ReadMode.UidOnly)
            {
                TagType? tagType = GetTagType(reader, device);
                if (tagType is not null)
                {
                    Log.Debug("Detected IC: {0}", tagType.ChipName);
                    result.TagType = tagType;
                    var tagBytes = new byte[result.TagType.Size];
                    var readLength = result.TagType.Size;
                    var payloadLength = result.TagType.UserDataSize;
                    if (_config.ReadMode == ReadMode.LimitedLength)
                    {
                        tagBytes = new byte[_config.ReadLength];
                        readLength = _config.ReadLength;
                        // The first 0x10 bytes are not counted as payload, e.g. a ReadLength of 64
                        // gives 48 payload bytes.
                        payloadLength = readLength - 0x10;
                    }

                    if (ReadCardData(reader, device, tagBytes, 0, readLength))
                    {
                        var userDataBytes = new byte[result.TagType.UserDataSize];
                        // This throws if the payload length is larger than the buffer, e.g. when
                        // ReadLength goes past the real user data size.
                        Array.Copy(tagBytes, result.TagType.UserDataStartIndex, userDataBytes, 0, payloadLength);
                        try
                        {
                            // Setting the payload can throw MalformedDataException while parsing;
                            // that is only logged, so the tag is still returned.
                            result.NdefDataPayload = userDataBytes;
                        }
                        catch (MalformedDataException e)
                        {
                            Log.Warn("There were errors parsing the NDEF-Tag: {0}", e);
                        }

                        if (_config.ReadMode == ReadMode.Full)
                        {
                            var configBytes = new byte[0x10];
                            // The config area is only taken in Full mode, where the whole tag has
                            // been read and ConfigDataStartIndex falls inside the buffer.
                            Array.Copy(tagBytes, result.TagType.ConfigDataStartIndex, configBytes, 0, 0x10);
                            NtagConfig tagConfig = new();
                            tagConfig.FromByte(configBytes);
                            result.NfcConfiguration = tagConfig;
                            result.RawTagData = tagBytes;
                        }
                    }
                    else
                    {
                        throw new NfcReadingException("Error while reading");
                    }
                }
                else
                {
                    Log.Error("Tag type not known, aborting.");
                    throw new TagUnknownException("TagType unknown");
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the specified tag to the given card reader.
        /// </summary>
        /// <param name="device">The card reader.</param>
        /// <param name="tag">The tag that should be written.</param>
        /// <param name="writeLockTag">Flag set if lock tag should be written.</param>
        /// <param name="overrideTag">Flag set if tag should be overridden.</param>
        /// <param name="writePayload">Flag set if payload should be written.</param>
        /// <param name="writeCC">Flag set if CC should be written.</param>
        /// <param name="writeConfiguration">Flag set if configuration should be written.</param>
        /// <param name="authWrite">Flag set to require authentication.</param>
        internal void WriteTag(NfcDevice device, TagPcsc tag, bool writeLockTag = false, bool overrideTag = true, bool writePayload = true, bool writeCC = false, bool writeConfiguration = false, bool authWrite = false)
        {
            using IsoReader reader = GetIsoReader(device.ReaderName);
            if (writeCC)
            {
                // Indexes are in bytes and offsets are in 4-byte pages; the capability container
                // is the page just before the user data, e.g. byte 16 gives page 3.
                ushort ccOffset = (ushort)((tag.TagType.UserDataStartIndex / 4) - 1);
                byte[] ccBytes = tag.CapabilityContainer;
                if (!WriteCardData(reader, device, ccBytes, ccOffset, authWrite))
                {
                    throw new NfcWritingException("Error while writing capability container");
                }
            }

            if (writePayload)
            {
                ushort offset = (ushort)(tag.TagType.UserDataStartIndex / 4);
                // The payload is written one page at a time and the last page is padded with
                // zeros, e.g. 10 bytes are written as 3 pages.
                for (var i = 0L; i < tag.Payload.Length; i += 4)
                {
                    var payloadBytes = new byte[4];
                    for (long j = 0; j < 4; j++)
                    {
                        if (i + j < tag.Payload.Length)
                        {
                            payloadBytes[j] = tag.Payload[i + j];
                        }
                    }

                    // A failed page throws straight away, so the pages before it stay written and
                    // the tag can be left half-updated.
                    if (!WriteCardData(reader, device, payloadBytes, offset, authWrite))
                    {
                        throw new NfcWritingException("Error while writing tag payload.");
                    }
                    offset++;
                }
            }

            if (writeConfiguration)
            {
                if (tag.NfcConfiguration is not null)
                {
                    var configBytes = tag.NfcConfiguration.AsByte();
                    var configOffset = (ushort)(tag.TagType.ConfigDataStartIndex / 4);
                    if (!WriteCardData(reader, device, configBytes, configOffset, authWrite))
                    {
                        throw new NfcWritingException("Error while writing tag configuration.");
                    }
                }
            }

            if (writeLockTag)
            {
                byte[] lockBytes = new byte[0x04];
                // Page 2 holds the static lock bytes; 0xFF in bytes 2 and 3 sets all of those lock
                // bits, which normally cannot be cleared again.
                lockBytes[2] = 0xFF;
                lockBytes[3] = 0xFF;
                if (!WriteCardData(reader, device, lockBytes, 2, authWrite))
                {
                    throw new NfcWritingException("Error while writing data");
                }
                tag.IsLocked = true;
            }
        }

        /// <summary>
        /// Dispose the connection.
        /// </summary>
        public void Dispose()
        {
            ReleaseCardContext();
            // This runs after the release and throws NullReferenceException if no context object
            // was ever created.
            _context!.Dispose();
        }
    }
}
