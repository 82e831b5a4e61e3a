using PCSC;
using PCSC.Exceptions;
using PCSC.Monitoring;
using PCSC.Utils;
using TALNOLIO_SDK_Common;
using TALNOLIO_SDK_Common.Exceptions;
using TALNOLIO_SDK_Common.Model;
using ALTANIX.Model;
using ALTANIX.Util;
using NLog;
using TALNOLIO_SDK_Common.Types;
using static TALNOLIO_SDK_Common.INfcApi;

namespace ALTANIX
{
    /// <summary>
    /// Implementation of the NFC API interface for PC/SC readers.
    /// </summary>
    public sealed class NfcApiPcsc : INfcApi
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Object instance for communication with PSC.
        /// </summary>
        private readonly PcscUtil _pcscUtil;

        /// <summary>
        /// Flag set if NFC monitor is currently active.
        /// </summary>
        private bool _monitorActive;

        /// <summary>
        /// List of devices being monitored currently.
        /// </summary>
        private List<NfcDevice> _activeDevices = new();

        /// <summary>
        /// List of monitors being monitored currently.
        /// </summary>
        private List<SCardMonitor> _activeMonitors = [];

        /// <summary>
        /// Last received tag instance.
        /// </summary>
        private Tag? _presentTag;

        /// <summary>
        /// The mode in which the Api should operate. 
        /// </summary>
        readonly ApiMode _apiMode;

        /// <summary>
        /// Event being fired once there is a problem with reading the tag.
        /// </summary>
        public event OnErrorWhileTagReadingHandler? OnErrorWhileTagReading;

        /// <summary>
        /// Event being fired once there is a problem with writing the tag.
        /// </summary>
        public event OnErrorWhileTagWritingHandler? OnErrorWhileTagWriting;

        /// <summary>
        /// Event being fired once there is a new tag read.
        /// </summary>
        public event OnTagReadHandler? OnTagRead;

        /// <summary>
        /// Event being fired once a tag is removed.
        /// </summary>
        public event OnTagRemovedHandler? OnTagRemoved;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public NfcApiPcsc()
        {
            // The parameterless constructor leaves _apiMode at its default value, so the ApiMode
            // set in this config is not copied into the field here.
            ReaderConfig config = new ReaderConfig { ReadConfig = false, ReadUid = true, ReadMode = ReadMode.PayloadOnly, AuthAccess = false, ApiMode = ApiMode.Callback };
            _pcscUtil = new PcscUtil(config);
            _pcscUtil.CreateCardContext();
        }

        /// <summary>
        /// Constructor with specific reader configuration.
        /// 
        /// </summary>
        /// <param name="config"></param>
        public NfcApiPcsc(ReaderConfig config)
        {
            // The card context is established here once and shared by every later read and write;
            // a failure is only logged, so the instance is still built.
            _pcscUtil = new PcscUtil(config);
            _pcscUtil.CreateCardContext();
            _apiMode = config.ApiMode;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Monitors started by StartMonitoring are stopped before the context is released.
            StopMonitoring();
            _pcscUtil.Dispose();
        }

        /// <inheritdoc />
        public List<NfcDevice> GetReaders(bool nanoOnline = false)
        {
            Log.Debug("Loading available PCSC-Readers");
            List<NfcDevice> devices = [];
            // Only NfcDeviceException is caught, so when no reader is found the caller gets an
            // empty list instead of an exception.
            try
            {
                devices = _pcscUtil.GetConnectedNfcDevices();
            }
            catch (NfcDeviceException e)
            {
                Log.Error("Load PSC-Readers exception {0}", e);
            }
            return devices;
        }

        /// <inheritdoc />
        public bool StartMonitoring(List<NfcDevice>? devices)
        {
            // A second call while monitors are running is refused rather than adding more monitors
            // on top of the existing ones.
            if (_monitorActive)
            {
                Log.Error("Monitor already active");
                return false;
            }

            if (devices is null)
            {
                return false;
            }

            Log.Info("Starting monitoring on {0} devices.", devices.Count);
            foreach (NfcDevice device in devices)
            {
                // Each device gets its own monitor, and every handler captures that device, so
                // callbacks know which reader raised them.
                SCardMonitor monitor = new(ContextFactory.Instance, SCardScope.System);
                monitor.CardInserted += (object sender, CardStatusEventArgs args) =>
                    PcscCardInserted(args, device);
                monitor.CardRemoved += (object sender, CardStatusEventArgs args) =>
                    PcscCardRemoved(args, device);
                monitor.StatusChanged += StatusChanged;
                monitor.MonitorException += MonitorException;
                monitor.Initialized += (object sender, CardStatusEventArgs args) =>
                    ReaderInitialized(args, device);
                monitor.Start(device.ReaderName);
                _activeDevices.Add(device);
                _activeMonitors.Add(monitor);
                // This is set inside the loop, so an empty device list returns true while leaving
                // monitoring inactive.
                _monitorActive = true;
                Log.Info("Successful started monitoring on device: {0}", device.ReaderName);
            }
            return true;
        }

        /// <summary>
        /// Reader initialisation callback.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="device"></param>
        private void ReaderInitialized(CardStatusEventArgs args, NfcDevice device)
        {
            Log.Debug("Reader initialized, state: {0}", args.State);
            // The state is matched by its text, so any state whose name contains "Present" counts
            // as a tag already lying on the reader at start.
            if (args.State.ToString().Contains("Present"))
            {
                Log.Debug("Card present at reader start.");
                ProcessTag(device);
            }
        }

        /// <inheritdoc />
        public bool StopMonitoring()
        {
            Log.Trace("Stopping monitoring for all PC/SC readers");
            foreach (NfcDevice device in _activeDevices)
            {
                Log.Info("Stopping monitoring on device {0}", device.ReaderName);
            }
            foreach (SCardMonitor monitor in _activeMonitors)
            {
                // All monitors are cancelled before both lists are replaced, so no monitor is left
                // running without a reference to it.
                monitor.Cancel();
                monitor.Dispose();
            }
            _activeMonitors = [];
            _activeDevices = [];
            _monitorActive = false;
            return true;
        }

        /// <inheritdoc />
        public bool StopMonitoring(List<NfcDevice> devices)
        {
            // The devices argument is ignored and every monitor is stopped.
            Log.Trace("PC/SC readers cannot be stopped individually, so all available ones are stopped");
            return StopMonitoring();
        }

        /// <summary>
        /// Monitor callback if an NFC CardInsertion-Event is registered.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="device"></param>
        private void PcscCardInserted(CardStatusEventArgs args, NfcDevice device)
        {
            Log.Info("NFC Tag inserted for device {0}", device.ReaderName);
            ProcessTag(device);
        }

        /// <summary>
        /// Reads the tag on the device and fires the matching events.
        /// </summary>
        /// <param name="device"></param>
        private void ProcessTag(NfcDevice device)
        {
            // The tag stays null after either caught exception, whose handler has raised the read
            // error once.
            Tag? tag = null;
            try
            {
                tag = _pcscUtil.ReadTag(device);
            }
            catch (NfcReadingException e)
            {
                Log.Error("Tag reading exception: {0}", e);
                if (ApiMode.Callback.Equals(_apiMode))
                {
                    OnErrorWhileTagReading?.Invoke(this, new NfcApiEventArgs(device, null));
                }
            }
            catch (TagUnknownException e)
            {
                Log.Error("Tag not known exception: {0}", e);
                if (ApiMode.Callback.Equals(_apiMode))
                {
                    OnErrorWhileTagReading?.Invoke(this, new NfcApiEventArgs(device, null));
                }
            }

            if (tag is not null)
            {
                if (ApiMode.Callback.Equals(_apiMode))
                {
                    OnTagRead?.Invoke(this, new NfcApiEventArgs(device, tag));
                }

                // Outside callback mode no event is raised; the tag is only kept here for
                // IsTagPresent and GetPresentTag.
                _presentTag = tag;
            }
        }

        /// <summary>
        /// Monitor callback if an NFC CardRemoval-Event is registered.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="device"></param>
        private void PcscCardRemoved(CardStatusEventArgs args, NfcDevice device)
        {
            Log.Info("NFC Tag removed from device {0}", device.ReaderName);

            try
            {
                if (ApiMode.Callback.Equals(_apiMode))
                {
                    OnTagRemoved?.Invoke(this, new NfcApiEventArgs(device, null));
                }

                _presentTag = null;
            }
            catch (NullReferenceException e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Monitor callback if a PcscException is registered.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ex"></param>
        private void MonitorException(object? sender, PCSCException ex)
        {
            Log.Error("NFC Monitor exit due to error: \n {0}", SCardHelper.StringifyError(ex.SCardError));
        }

        /// <summary>
        /// Status changed callback.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void StatusChanged(object? sender, StatusChangeEventArgs args)
        {
            Log.Info("PCSC status changed");
        }

        /// <inheritdoc />
        public bool IsTagPresent()
        {
            return _presentTag is not null;
        }

        /// <inheritdoc />
        public Tag? GetPresentTag()
        {
            return _presentTag;
        }

        /// <inheritdoc />
        public bool WriteTag(NfcDevice device, Tag tag, bool writeLockTag = false, bool overrideTag = true, bool writePayload = true, bool writeCC = false, bool writeConfiguration = false, bool authWrite = false)
        {
            Log.Info("Writing tag with device {0}", device.ReaderName);
            try
            {
                // The cast fails with InvalidCastException for any Tag that is not a TagPcsc, and
                // only NfcWritingException is turned into the error event.
                _pcscUtil.WriteTag(device, (TagPcsc)tag, writeLockTag, overrideTag, writePayload, writeCC, writeConfiguration, authWrite);
            }
            catch (NfcWritingException e)
            {
                Log.Error("Tag writing exception: {0}", e);
                OnErrorWhileTagWriting?.Invoke(this, new NfcApiEventArgs(device, tag));
                return false;
            }
            return true;
        }
    }
}
