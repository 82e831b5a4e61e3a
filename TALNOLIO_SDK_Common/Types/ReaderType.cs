namespace TALNOLIO_SDK_Common.Types;

/// <summary>
/// Kinds of PC/SC readers, known by their reader names.
/// </summary>
public class ReaderType
{
    public static readonly ReaderType Unknown = new("Unknown");
    public static readonly ReaderType SamModul = new("SAM");
    public static readonly ReaderType IccModul = new("ICC");
    public static readonly ReaderType SCModul = new("SC");
    public static readonly ReaderType ACR122U = new("ACR122U");
    public static readonly ReaderType ACR1252U = new("ACR1252U");

    public string Shortname { get; }

    private ReaderType(string shortname)
    {
        Shortname = shortname;
    }

    /// <summary>
    /// Knows a reader by its PC/SC name; the interface words of modules are checked first, so
    /// "ACS ACR1252 1S CL Reader SAM 0" is a SAM module.
    /// </summary>
    public static ReaderType IdentifyReader(string readerName)
    {
        string[] words = readerName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (ReaderType module in new[] { SamModul, IccModul, SCModul })
        {
            if (words.Contains(module.Shortname))
            {
                return module;
            }
        }

        if (readerName.Contains("ACR122"))
        {
            return ACR122U;
        }

        return readerName.Contains("ACR1252") ? ACR1252U : Unknown;
    }
}
