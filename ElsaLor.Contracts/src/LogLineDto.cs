namespace ElsaLor.Contracts;

/// <summary>
/// One row in the recent-logs strip carried on the `state.updated` push. The console tails a
/// rolling buffer of these (capped instance-wide) so the dashboard shows what the instance
/// is doing without having to open a log file. Mirrors <c>Tcp.LogLineDto</c> in the web app —
/// keep the wire shape in step (the `LiveSetup` "why is nothing pushed?" panel walks the
/// same record).
/// </summary>
/// <param name="Seq"> Monotonic per-instance sequence number; the console uses it to dedupe
/// rows across `state.updated` pushes.</param>
/// <param name="At"> Wall-clock timestamp the row was recorded at.</param>
/// <param name="Level"> Severity label ("Info" / "Warning" / "Error"). Rendered as-is; the
/// console's tint is driven off the text, not a closed enum, so a future "Debug" or "Trace"
/// level is a non-breaking add.</param>
/// <param name="Message"> Human-readable text. Includes the `[CAT]` prefix the
/// `SetupLogger.Log` call site chose, so the console can tint or filter by category without a
/// side-channel field.</param>
public sealed record LogLineDto(int Seq, DateTimeOffset At, string Level, string Message);
