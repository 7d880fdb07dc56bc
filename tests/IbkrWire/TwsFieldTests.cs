/*
 * Checks that TwsFieldWriter and TwsFieldReader agree on the field format, including the
 * length-prefixed frame and how empty or unset values read back.
 */
using System.Buffers.Binary;
using ElsaLor.Ibkr.Wire;

namespace ElsaLor.Tests.IbkrWire;

public class TwsFieldTests
{
    [Fact]
    public void Fields_round_trip_through_a_frame_with_the_unset_conventions()
    {
        var w = new TwsFieldWriter();
        w.WriteInt(-7);
        w.WriteString(null);
        w.WriteDoubleMax(double.MaxValue);
        w.WriteIntMax(int.MaxValue);
        w.WriteDouble(double.PositiveInfinity);
        w.WriteDecimal(1.5m);
        w.WriteBool(true);
        w.WriteString("SPXW");
        var frame = w.ToFrame();

        // ToFrame writes a big-endian length into the first four bytes that counts only the
        // payload after it, which is why the reader starts at offset 4.
        Assert.Equal(frame.Length - 4, BinaryPrimitives.ReadInt32BigEndian(frame));
        var r = new TwsFieldReader(frame.AsMemory(4));
        Assert.Equal(-7, r.ReadInt());
        Assert.Equal(0, r.ReadInt());                  // an empty field is 0...
        Assert.Equal(double.MaxValue, r.ReadDoubleMax()); // ...or the unset marker
        Assert.Equal(int.MaxValue, r.ReadIntMax());
        Assert.Equal(double.PositiveInfinity, r.ReadDouble());
        Assert.Equal(1.5m, r.ReadDecimal());
        Assert.True(r.ReadBool());
        Assert.Equal("SPXW", r.ReadString());
        // Reading past the last field throws FormatException instead of returning an empty string.
        Assert.Throws<FormatException>(() => r.ReadString());
    }

    [Fact]
    public void A_double_that_is_no_number_reads_as_NaN_and_words_read_as_bools()
    {
        // Text that does not parse as a double gives NaN rather than throwing, while an empty
        // field gives 0.
        var r = new TwsFieldReader(Wire.Payload("n/a", "", "true", "0"));
        Assert.True(double.IsNaN(r.ReadDouble()));
        Assert.Equal(0d, r.ReadDouble());
        Assert.True(r.ReadBool());
        Assert.False(r.ReadBool());
    }
}
