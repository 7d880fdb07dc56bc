using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace ElsaLor.Ibkr.Wire;

/// <summary>
/// Builds one outbound message: each field is written as invariant-culture UTF-8 text followed by
/// a NUL. The *Max variants write the MaxValue "unset" marker as an empty field.
/// </summary>
public sealed class TwsFieldWriter
{
    private readonly MemoryStream _payload = new();

    public void WriteString(string? value)
    {
        if (!string.IsNullOrEmpty(value))
            _payload.Write(Encoding.UTF8.GetBytes(value));
        _payload.WriteByte(0);
    }

    public void WriteInt(int value) => WriteString(value.ToString(CultureInfo.InvariantCulture));

    public void WriteIntMax(int value) => WriteString(value == int.MaxValue ? "" : value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Infinity goes out as "Infinity".</summary>
    public void WriteDouble(double value) => WriteString(value.ToString(CultureInfo.InvariantCulture));

    public void WriteDoubleMax(double value) => WriteString(value == double.MaxValue ? "" : value.ToString(CultureInfo.InvariantCulture));

    public void WriteDecimal(decimal value) => WriteString(value.ToString(CultureInfo.InvariantCulture));

    public void WriteBool(bool value) => WriteString(value ? "1" : "0");

    /// <summary>The payload behind its 4-byte big-endian length, ready for the socket.</summary>
    public byte[] ToFrame()
    {
        var frame = new byte[4 + _payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, (int)_payload.Length);
        _payload.GetBuffer().AsSpan(0, (int)_payload.Length).CopyTo(frame.AsSpan(4));
        return frame;
    }
}
