// Replacement for the pcsc-sharp PC/SC wrapper: the enumerations its callers use.
namespace PCSC;

public enum SCardScope
{
    User,
    System
}

public enum SCardShareMode
{
    Exclusive,
    Shared
}

public enum SCardProtocol
{
    T0,
    T1,
    Any
}

public enum SCardError
{
    Success,
    InvalidHandle,
    UnknownReader,
    ReaderUnavailable,
    RemovedCard
}
