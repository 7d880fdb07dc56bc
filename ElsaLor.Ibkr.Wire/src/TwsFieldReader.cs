using System.Globalization;
using System.Text;

namespace ElsaLor.Ibkr.Wire;

/// <summary>
/// Walks the NUL-terminated fields of one message payload (no length prefix; the first field is
/// the message id). An empty field reads as 0, or as the MaxValue "unset" marker through the *Max
/// variants. Numbers are invariant-culture. Reading past the last field throws
/// <see cref="FormatException"/>, so a decoder that drifts from the wire layout fails loudly.
/// </summary>
public sealed class TwsFieldReader
{
    private readonly ReadOnlyMemory<byte> _frame;
    private int _position;

    public TwsFieldReader(ReadOnlyMemory<byte> frame) => _frame = frame;

    public string ReadString()
    {
        var rest = _frame.Span[_position..];
        var end = rest.IndexOf((byte)0);
        if (end < 0)
            throw new FormatException($"Read past the last field at byte {_position} of a {_frame.Length}-byte message.");
        _position += end + 1;
        return Encoding.UTF8.GetString(rest[..end]);
    }

    public int ReadInt()
    {
        var s = ReadString();
        return s.Length == 0 ? 0 : int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    public int ReadIntMax()
    {
        var s = ReadString();
        return s.Length == 0 ? int.MaxValue : int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    public long ReadLong()
    {
        var s = ReadString();
        return s.Length == 0 ? 0 : long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "Infinity" reads as positive infinity; a field that is not a number reads as NaN, which the
    /// client treats as "no value".
    /// </summary>
    public double ReadDouble() => ParseDouble(ReadString(), 0d);

    public double ReadDoubleMax() => ParseDouble(ReadString(), double.MaxValue);

    public decimal ReadDecimal()
    {
        var s = ReadString();
        return s.Length == 0 ? 0m : decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>A non-zero int is true; "true"/"false" are accepted as well.</summary>
    public bool ReadBool()
    {
        var s = ReadString();
        return bool.TryParse(s, out var b) ? b : s.Length != 0 && int.Parse(s, CultureInfo.InvariantCulture) != 0;
    }

    private static double ParseDouble(string s, double empty) =>
        s.Length == 0 ? empty
        : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
        : double.NaN;
}
