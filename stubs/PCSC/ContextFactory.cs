// Replacement for the pcsc-sharp PC/SC wrapper: the factory a monitor takes its context from.
namespace PCSC;

public sealed class ContextFactory
{
    public static ContextFactory Instance { get; } = new();
}
