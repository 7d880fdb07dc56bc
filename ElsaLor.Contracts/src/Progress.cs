using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

/// <summary>
/// Live per-day progress. <c>Date</c> is the day just settled (UTC, ISO
/// <c>yyyy-MM-dd</c>); <c>Percent</c> is over TRADING days only. <c>Seq</c>
/// is the 1-based emission order and <c>AsOf</c> the ISO instant. Both
/// default so existing construction sites keep compiling. <c>ElapsedMs</c>
/// is the per-bar wall-clock reading.
/// </summary>
public sealed record ProgressEvent(
    string Date,
    int TradingDaysDone,
    int TradingDaysTotal,
    double Percent,
    decimal Equity,
    int Seq = 0,
    string? AsOf = null,
    long? ElapsedMs = null)
{
    /// <summary>
    /// A negative order places this computed tag before all properties at the default order 0, so
    /// each progress object serializes its type first.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "progress";
}

/// <summary>
/// History/context prefetch announcement, emitted before the normal
/// progress stream. <c>DaysServed</c> of <c>DaysTotal</c> days are real in
/// the merged cache; <c>DaysServed &lt; DaysWalked</c> marks the pre-warmup
/// hole the engine neither fetched nor synthesized.
/// </summary>
public sealed record HistoryEvent(int DaysWalked, int DaysServed, int DaysTotal)
{
    /// <summary>
    /// Same ordering rule as the progress tag: the type serializes ahead of the day counts.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "history";
}

/// <summary>
/// The decisive ↔ lifecycle-row link for a sliced run: one
/// <see cref="FillLegDto.TradeSeq"/>'s position in the driver-side
/// filtered lifecycle.
/// </summary>
public sealed record FillTradeLinkDto(int FillSeq, int LegIndex, int TradeSeq);

/// <summary>
/// Terminal success signal. Carries the typed outcome — the run mode and
/// the artifact directory live HERE so the reporting loops can report
/// without reaching back into the CLI's artifact-mode state.
/// <c>TradeLinks</c> is the decisive sliced run's fill↔trade linkage
/// (null otherwise).
/// </summary>
public sealed record ResultEvent(
    string Mode,
    ResultSummaryDto Summary,
    string ArtifactsDir,
    IReadOnlyList<FillTradeLinkDto>? TradeLinks = null)
{
    /// <summary>
    /// Order -2 puts the type tag first and -1 puts Status second, ahead of every positional
    /// property at the default order 0, so the serialized object always opens with type, then
    /// status.
    /// </summary>
    [JsonPropertyOrder(-2)]
    public string Type => "result";

    /// <summary>
    /// This is always "ok" here. The error record writes "error" in the same second slot.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Status => "ok";
}

/// <summary>
/// Terminal failure signal.
/// </summary>
public sealed record ErrorEvent(
    int Code,
    string Error,
    string Cause,
    IReadOnlyList<ExceptionDto>? Exceptions = null)
{
    /// <summary>
    /// This mirrors the result record's -2/-1 ordering, so both terminal events open with type,
    /// then status.
    /// </summary>
    [JsonPropertyOrder(-2)]
    public string Type => "error";

    [JsonPropertyOrder(-1)]
    public string Status => "error";

    /// <summary>Builds the terminal error event from any exception.</summary>
    public static ErrorEvent For(int code, Exception ex) => new(code, ex.Message, CauseOf(ex), ExceptionChain.Of(ex));

    /// <summary>The closed cause set: a kind tag for value carriers, the
    /// CLR type name otherwise.</summary>
    public static string CauseOf(Exception ex) => ex is RunRefusedException rr
        ? rr.Cause : (ex.GetType().FullName ?? ex.GetType().Name);
}
