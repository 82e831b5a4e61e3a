// Replacement for the pcsc-sharp PC/SC wrapper: watches one stand-in reader of VirtualReaders on a
// background thread and raises its events there.
using PCSC.Exceptions;

namespace PCSC.Monitoring;

public enum SCRState
{
    Empty,
    Present
}

public class CardStatusEventArgs : EventArgs
{
    public SCRState State { get; }

    public CardStatusEventArgs(SCRState state)
    {
        State = state;
    }
}

public class StatusChangeEventArgs : EventArgs
{
}

public delegate void CardStatusEvent(object sender, CardStatusEventArgs e);

public delegate void StatusChangeEvent(object sender, StatusChangeEventArgs e);

public delegate void MonitorExceptionEvent(object sender, PCSCException exception);

public class SCardMonitor : IDisposable
{
    private Thread? _thread;

    private volatile bool _cancelled;

    public event CardStatusEvent? Initialized;

    public event CardStatusEvent? CardInserted;

    public event CardStatusEvent? CardRemoved;

    public event StatusChangeEvent? StatusChanged;

    public event MonitorExceptionEvent? MonitorException;

    public SCardMonitor(ContextFactory factory, SCardScope scope)
    {
    }

    public void Start(string readerName)
    {
        _thread = new Thread(() => Watch(readerName)) { IsBackground = true };
        _thread.Start();
    }

    /// <summary>
    /// Ends the watch; no event is raised after it returns.
    /// </summary>
    public void Cancel()
    {
        _cancelled = true;
        VirtualReaders.Wake();
        if (_thread is not null && _thread != Thread.CurrentThread)
        {
            _thread.Join();
        }
    }

    public void Dispose()
    {
        Cancel();
    }

    private void Watch(string readerName)
    {
        VirtualReaders.ReaderState? seen = null;
        while (true)
        {
            VirtualReaders.ReaderState now = VirtualReaders.WaitForChange(readerName, seen, () => _cancelled);
            if (_cancelled)
            {
                return;
            }
            if (!now.Connected)
            {
                MonitorException?.Invoke(this, new PCSCException(seen is null ? SCardError.UnknownReader : SCardError.ReaderUnavailable));
                return;
            }
            if (seen is null)
            {
                Initialized?.Invoke(this, new CardStatusEventArgs(now.Present ? SCRState.Present : SCRState.Empty));
            }
            else
            {
                // Every change of the tag counts, so a tag taken off and laid on again between two
                // looks is removed and inserted.
                StatusChanged?.Invoke(this, new StatusChangeEventArgs());
                if (seen.Value.Present)
                {
                    CardRemoved?.Invoke(this, new CardStatusEventArgs(SCRState.Empty));
                }
                if (now.Present)
                {
                    CardInserted?.Invoke(this, new CardStatusEventArgs(SCRState.Present));
                }
            }
            seen = now;
        }
    }
}
