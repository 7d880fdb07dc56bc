namespace ElsaLor.Contracts;

/// <summary>
/// The run log's per-line timestamp convention: a line opens with a <c>@</c>-prefixed
/// <b>market-time wall clock</b> in ET, no offset, seconds precision, then a space, then
/// the message — <c>@2024-05-17T14:30:00 RUN_END ...</c>. It is the axis a market-data
/// capture is joined on.
///
/// These live on the wire so a marker-stripping tool reaches for the constants instead
/// of keeping its own copy.
/// </summary>
public static class LogLineMarketTime
{
    /// <summary>The character that opens a log line's timestamp.</summary>
    public const char Marker = '@';

    /// <summary>
    /// The shape of the token after <see cref="Marker"/>. No offset: the token is ET wall
    /// clock by declaration, not a moment in time.
    /// </summary>
    public const string Format = "yyyy-MM-dd'T'HH:mm:ss";

    /// <summary>
    /// The exact length of the line prefix — the <see cref="Marker"/>, the fixed-width
    /// token and the separating space.
    /// </summary>
    public const int Length = 21;
}
