namespace ElsaLor.Data.ExtendedFeed;

using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using ElsaLor.Options;
using ElsaLor.Data.Common;

/// <summary>Parsers for the feed's csv responses.</summary>
public static class FeedCsv
{
	/// <summary>Every strike in a response. The csv names its column "strike".</summary>
	public static IEnumerable<decimal> ParseStrikes(TextReader reader) => Column(reader, "strike", s => decimal.Parse(s, System.Globalization.CultureInfo.InvariantCulture));

	/// <summary>Every date in a list-expirations response — the column is called "expiration", yyyy-MM-dd.</summary>
	public static IEnumerable<DateOnly> ParseExpirations(TextReader reader) => Column(reader, "expiration", s => 
		DateOnly.ParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));



	/// <summary>Every date in a list-dates response — the column is called "date", yyyy-MM-dd.</summary>
	public static IEnumerable<DateOnly> ParseDates(TextReader reader) => Column(reader, "date", s => 
		DateOnly.ParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

	/// <summary>Open interest rows: expiration, strike, right, figure and the timestamp it was reported at.</summary>
	public static IEnumerable<FeedOpenInterestRow> ParseOpenInterest(TextReader reader) => Rows(reader, new[] { "expiration", "strike", "right", "open_interest", "timestamp" }, f => new FeedOpenInterestRow
		(DateTime.ParseExact(f[4], "yyyy-MM-dd'T'HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
			new(DateOnly.ParseExact(f[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
			  decimal.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture),
			  f[2].Length == 0 ? throw new FormatException("Option right is empty.") : char.ToLowerInvariant(f[2][0]) switch
			  {
				  'c' => Right.Call, 'p' => Right.Put,
				  _ => throw new FormatException($"Unknown option right '{f[2]}'."),
			  },
			  long.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture))));

	/// <summary>
	/// One named column out of a thetadata csv. The header is matched by name rather than
	/// position, and quote characters are stripped.
	/// </summary>
	private static IEnumerable<T> Column<T>(TextReader reader, string name, Func<string, T> parse)
	{
		// Because this method yields, nothing is read and no header error is thrown until the
		// result is first enumerated. A reader that is already at its end gives a FormatException
		// rather than an empty sequence.
		string head = reader.ReadLine() ?? throw new FormatException($"Empty response: no header line (wanted '{name}').");
		string[] columns = head.Split(',');
		// Whitespace is trimmed, then quotes, then whitespace again, so a header cell like "
		// "Strike" " still matches "strike". Case is ignored.
		int want = Array.FindIndex(columns, c => c.Trim().Trim('"').Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
		if (want < 0)
			throw new FormatException($"Response has no '{name}' column. Header: {head}");

		for (string? line; (line = reader.ReadLine()) is not null; )
		{
			// Only truly empty lines are skipped here. A line of spaces is still handed to the
			// parser.
			if (line.Length == 0) continue;
			string[] c = line.Split(',');
			yield return parse(c[want].Trim().Trim('"'));
		}
	}

	/// <summary>
	/// Rows out of a thetadata option csv. The columns are picked out by the names on their
	/// header rather than by position, with quote characters stripped, and every row must have
	/// as many fields as the header.
	/// </summary>
	private static IEnumerable<T> Rows<T>(TextReader reader, string[] names, Func<string[], T> parse)
	{
		// This check is also deferred until the first enumeration, as in Column.
		string head = reader.ReadLine() ?? throw new FormatException($"Empty response: no header line (wanted '{string.Join("', '", names)}').");
		string[] cols = head.Split(',');
		int[] at = new int[names.Length];
		for (int i = 0; i < names.Length; i++)
		{
			// Trim the quote characters too, or a quoted header name never matches.
			string name = names[i];
			at[i] = Array.FindIndex(cols, c => c.Trim().Trim('"').Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
			if (at[i] < 0)
				throw new FormatException($"Response has no '{name}' column. Header: {head}");
		}

		for (string? line; (line = reader.ReadLine()) is not null; )
		{
			// Unlike Column, lines of only whitespace are skipped as well.
			if (string.IsNullOrWhiteSpace(line)) continue;
			string[] c = line.Split(',');
			// Each row must split into exactly as many fields as the header. A short or long row
			// stops the whole read instead of being skipped.
			if (c.Length != cols.Length)

				throw new FormatException($"Row has {c.Length} fields where the header has {cols.Length}: '{line}'.");
			string[] picked = new string[names.Length];
			// The picked fields follow the order of names, not the header's order. For open
			// interest, f[4] is "timestamp" wherever that column sits in the file.
			for (int i = 0; i < names.Length; i++) picked[i] = c[at[i]].Trim().Trim('"');
			yield return parse(picked); 
		}
	}

	/// <summary>Whether a greeks body holds at least one row after its header.</summary>
	internal static bool HasGreekRows(ReadOnlySpan<byte> body) => NextRow(ref body, out _) && NextRow(ref body, out _);

	/// <summary>
	/// Every row of a greeks csv, handed to the sink as it is decoded: the stamp (ET clock time),
	/// the underlying price, the strike and the right first, and the quote and greeks only for a row
	/// the sink wants. Columns are found by their header names; an empty field is a null.
	/// </summary>
	internal static void ReadGreeks(ReadOnlySpan<byte> body, IFeedGreekSink sink)
	{
		if (!NextRow(ref body, out var head))
			throw new FormatException("Empty response: no header line (wanted the greeks columns).");
		var header = HeaderIndex(head);
		int[] at = [.. new[] { "timestamp", "underlying_price", "strike", "right", "bid", "ask", "delta", "theta", "vega", "rho", "iv" }
			.Select(name => ColumnIndex(header, name))];
		int need = at.Max() + 1;
		Span<Range> f = stackalloc Range[need];
		while (NextRow(ref body, out var line))
		{
			if (Split(line, f, need) < need)
				throw new FormatException($"Greeks row has fewer fields than its header needs: '{Text(line)}'.");
			var stamp = ParseStamp(Field(line, f[at[0]]));
			var timestamp = new DateTimeOffset(stamp, Eastern.GetUtcOffset(stamp));
			var underlying = Num(Field(line, f[at[1]]));
			var strike = ParseStrike(Field(line, f[at[2]]));
			var right = ParseRight(Field(line, f[at[3]]));
			if (!sink.Wants(timestamp, underlying, strike, right))
				continue;
			sink.Row(new FeedGreekRow(timestamp, strike, right, Num(Field(line, f[at[4]])), Num(Field(line, f[at[5]])),
				Num(Field(line, f[at[6]])), Num(Field(line, f[at[7]])), Num(Field(line, f[at[8]])), Num(Field(line, f[at[9]])),
				Num(Field(line, f[at[10]])), underlying));
		}
	}

	/// <summary>The US exchanges clock in New York, whatever DST phase they are in.</summary>
	private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

	/// <summary>
	/// One more line of a greeks csv, blank ones passed over. <c>rest</c> comes back one line
	/// shorter; a final line with no newline on it is still a line. <c>line</c> loses its
	/// carriage return, and a date column in quotes keeps those quotes — <see cref="Field"/> sees
	/// to it.
	/// </summary>
	private static bool NextRow(ref ReadOnlySpan<byte> rest, out ReadOnlySpan<byte> line)
	{
		while (!rest.IsEmpty)
		{
			int nl = rest.IndexOf((byte)'\n');
			line = nl < 0 ? rest : rest[..nl];
			// With no newline left, this is the final line and rest becomes empty, so the loop
			// ends on the next call.
			rest = nl < 0 ? [] : rest[(nl + 1)..];
			// Stripping the CR lets CRLF input work. A line holding only "\r" becomes empty and is
			// passed over.
			if (line.Length > 0 && line[^1] == '\r') line = line[..^1];
			if (line.Length > 0) return true;
		}
		// An out parameter must be assigned even when no line is left.
		line = default;
		return false;
	}

	/// <summary>The column headers of one greeks row, and where each sits in the comma split.</summary>
	private static Dictionary<string, int> HeaderIndex(ReadOnlySpan<byte> header)
	{
		Dictionary<string, int> at = new(StringComparer.OrdinalIgnoreCase);
		int start = 0, n = 0;
		// Running to i == header.Length picks up the last field, which has no comma after it.
		for (int i = 0; i <= header.Length; i++)
		{
			if (i != header.Length && header[i] != ',') continue;
			var field = header[start..i];
			if (field.Length > 0 && field[^1] == '\r') field = field[..^1];
			// Assigning through the indexer means a repeated header name keeps the position of its
			// last occurrence.
			at[Text(Field(field, ..))] = n++;
			start = i + 1;
		}
		return at;
	}

	/// <summary>Where a named column sits, for a greeks response that has to supply it.</summary>
	private static int ColumnIndex(Dictionary<string, int> header, string name) =>
		header.TryGetValue(name, out int i) ? i
			: throw new FormatException($"Greeks response has no '{name}' column. Header: {string.Join(',', header.Keys)}");

	/// <summary>
	/// The first <paramref name="need"/> fields of a line, walking the commas once and handing
	/// back their ranges — an <c>IndexOf</c> per column would walk the whole
	/// line that many times over.
	/// </summary>
	private static int Split(ReadOnlySpan<byte> line, Span<Range> into, int need)
	{
		int n = 0, start = 0;
		// Stops after need fields. The return value is lower than need when the line has fewer
		// fields, so callers must compare it. into must hold at least need ranges.
		for (int i = 0; i <= line.Length && n < need; i++)
			if (i == line.Length || line[i] == ',') { into[n++] = start..i; start = i + 1; }
		return n;
	}

	/// <summary>A field with the spaces and tabs, and then the quotes either side of it, taken off.</summary>
	private static ReadOnlySpan<byte> Field(ReadOnlySpan<byte> line, Range range)
	{
		var s = line[range];
		while (s.Length > 0 && s[0] is (byte)' ' or (byte)'\t') s = s[1..];
		while (s.Length > 0 && s[^1] is (byte)' ' or (byte)'\t') s = s[..^1];
		// Only one quote is removed from each end, and spaces inside the quotes are kept.
		if (s.Length > 0 && s[0] == '"') s = s[1..];
		if (s.Length > 0 && s[^1] == '"') s = s[..^1];
		return s;
	}

	/// <summary>The UTF-8 text of a span, for header names and messages to the user.</summary>
	private static string Text(ReadOnlySpan<byte> s) => System.Text.Encoding.UTF8.GetString(s);

	/// <summary>
	/// <c>2026-07-17T09:30:00.000</c>, read digit by digit. Bounds-checked so a shortened
	/// timestamp is a message to the user rather than an index error.
	/// </summary>
	private static DateTime ParseStamp(ReadOnlySpan<byte> s)
	{
		// Exactly 23 bytes with separators at fixed places, as in 2026-07-17T09:30:00.000. Digits
		// are checked afterwards by Digit.
		if (s.Length != 23 || s[4] != (byte)'-' || s[7] != (byte)'-' || s[10] != (byte)'T' ||
		    s[13] != (byte)':' || s[16] != (byte)':' || s[19] != (byte)'.')
			throw new FormatException($"Timestamp '{Text(s)}' is not yyyy-MM-ddTHH:mm:ss.fff.");
		// Digit only checks that each character is a digit. Out-of-range values such as month 13
		// are left to the DateTime constructor. Kind is Unspecified, so no time-zone conversion is
		// applied here.
		return new DateTime(D4(s), D2(s[5..]), D2(s[8..]),
		                    D2(s[11..]), D2(s[14..]), D2(s[17..]), D3(s[20..]), DateTimeKind.Unspecified);
	}

	/// <summary>One digit where a timestamp must have one — a letter or a space is the feed's mistake, not ours.</summary>
	private static int Digit(byte b) => b is >= (byte)'0' and <= (byte)'9' ? b - '0'
		: throw new FormatException($"Timestamp contains '{(char)b}' where a digit was expected.");
	private static int D2(ReadOnlySpan<byte> s) => Digit(s[0]) * 10 + Digit(s[1]);
	private static int D3(ReadOnlySpan<byte> s) => D2(s) * 10 + Digit(s[2]);
	/// <summary>
	/// For "2026", 20 * 100 + 26 gives 2026.
	/// </summary>
	private static int D4(ReadOnlySpan<byte> s) => D2(s) * 100 + D2(s[2..]);

	/// <summary>A strike, through <c>decimal.TryParse</c> which reads off the span — the message to the user is built only when it fails.</summary>
	private static decimal ParseStrike(ReadOnlySpan<byte> s) =>
		decimal.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal r) ? r
			: throw new FormatException($"Strike '{Text(s)}' is not a number.");


	/// <summary>A figure that may be absent — an empty or unreadable field comes back as <c>null</c>.</summary>
	private static double? Num(ReadOnlySpan<byte> s) =>
		s.Length > 0 && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null;

	/// <summary>
	/// OR-ing with 0x20 lowercases an ASCII letter: 'C' (0x43) becomes 'c' (0x63), so either case
	/// is accepted.
	/// </summary>
	private static Right ParseRight(ReadOnlySpan<byte> s) => s.Length == 0 ? throw new FormatException("Option right is empty.") :
		(char)(s[0] | 0x20) switch
		{
			'c' => Right.Call, 'p' => Right.Put,
			_ => throw new FormatException($"Unknown option right '{Text(s)}'."),
		};
}

/// <summary>One row of list-open-interest — when it was reported, which contract, and the figure that came back.</summary>
public readonly record struct FeedOpenInterestRow(DateTime Timestamp, OpenInterestRow Figure);
