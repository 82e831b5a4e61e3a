// Replacement for the pcsc-sharp PC/SC wrapper: the enumerations its callers use.
namespace PCSC;

public enum SCardScope
{
    System
}

public enum SCardShareMode
{
    Shared
}

public enum SCardProtocol
{
    Any
}

public enum SCardError
{
    InvalidHandle,
    UnknownReader,
    ReaderUnavailable,
    RemovedCard
}
