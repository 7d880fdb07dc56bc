using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>
/// Reference-data root conventions: reference data pads every root to OCC's six characters.
/// </summary>
public static class OccRoot
{
    /// <returns>The series's six-character OCC root</returns>
    public static string Padded(Root root) => root.ToString().PadRight(6);

    /// <returns>The series's stored root, without padding</returns>
    public static string StoredRoot(Root root) => root.ToString();

    /// <returns>The series root a universe subquery read</returns>
    /// <exception cref="FormatException">The root could not be parsed</exception>
    public static Root ParseRoot(string paddedRoot)
    {
        try
        {
            // Trim strips the padding Padded adds. A null input throws NullReferenceException
            // here, outside the catch.
            return new Root(paddedRoot.Trim());
        }
        catch (ArgumentException e)
        {
            // The Root constructor's rejection is rewrapped, so callers catch one parse error
            // type. The original is kept as the inner exception.
            throw new FormatException($"Malformed OCC root '{paddedRoot}': {e.Message}", e);
        }
    }

    /// <returns>The series kind the universe subquery stored</returns>
    /// <exception cref="FormatException">The kind column held anything but index or option</exception>
    public static SymbolType ParseSymbolType(string text) => text switch
    {
        "index" => SymbolType.Index,
        "option" => SymbolType.Option,
        _ => throw new FormatException($"Unknown symbol_type '{text}'."),
    };

    /// <returns>The option right the universe subquery stored</returns>
    /// <exception cref="FormatException">The right column held anything but call or put</exception>
    public static Right ParseRight(string text) => text switch
    {
        "call" => Right.Call,
        "put" => Right.Put,
        _ => throw new FormatException($"Unknown option_right '{text}'."),
    };
}
