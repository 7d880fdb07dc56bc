/*
 * Turns the reader's current row into a SymbolRow or a TickRow by fixed column position, mapping
 * NULLs in optional columns to null instead of throwing. Each method reads only the current row,
 * so the caller must already have advanced the reader with Read.
 */
using ElsaLor.Data.Common;
using ElsaLor.Data.Common.Rows;
using ElsaLor.Options;

namespace ElsaLor.Data.TimescaleDb.Npgsql;

internal static class TickRowMapper
{
    public static SymbolRow ReadSymbol(System.Data.Common.DbDataReader r)
    {
        // Column 2 holds the symbol type as text, parsed by OccRoot, while columns 3 to 5 (expiry,
        // right, strike) may be NULL.
        var type = OccRoot.ParseSymbolType(r.GetString(2));
        DateOnly? exp = r.IsDBNull(3) ? null : r.GetFieldValue<DateOnly>(3);
        Right? right = r.IsDBNull(4) ? null : OccRoot.ParseRight(r.GetString(4));
        double? strike = r.IsDBNull(5) ? null : r.GetDouble(5);
        return new SymbolRow(r.GetInt32(0), r.GetString(1), type, exp, right, strike);
    }

    public static TickRow ReadTick(System.Data.Common.DbDataReader r)
    {
        // The stored timestamp is marked UTC without shifting its clock value, so the resulting
        // DateTimeOffset always has a zero offset.
        var ts = new DateTimeOffset(DateTime.SpecifyKind(r.GetFieldValue<DateTime>(0), DateTimeKind.Utc));
        int symbolId = r.GetInt32(1);
        double? last = r.IsDBNull(2) ? null : r.GetDouble(2);
        double? bid = r.IsDBNull(3) ? null : r.GetDouble(3);
        int? bidSize = r.IsDBNull(4) ? null : r.GetInt32(4);
        double? ask = r.IsDBNull(5) ? null : r.GetDouble(5);
        int? askSize = r.IsDBNull(6) ? null : r.GetInt32(6);
        // Greeks and IV come back as float and widen to double; a non-real column type here would
        // fail the typed read.
        double? delta = r.IsDBNull(7) ? null : r.GetFieldValue<float>(7);
        double? gamma = r.IsDBNull(8) ? null : r.GetFieldValue<float>(8);
        double? vega = r.IsDBNull(9) ? null : r.GetFieldValue<float>(9);
        double? theta = r.IsDBNull(10) ? null : r.GetFieldValue<float>(10);
        double? rho = r.IsDBNull(11) ? null : r.GetFieldValue<float>(11);
        double? iv = r.IsDBNull(12) ? null : r.GetFieldValue<float>(12);

        return new TickRow(ts, symbolId, last, bid, bidSize, ask, askSize,
            delta, gamma, vega, theta, rho, iv);
    }
}
