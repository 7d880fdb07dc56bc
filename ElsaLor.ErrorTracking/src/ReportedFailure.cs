namespace ElsaLor.ErrorTracking
{
    /// <summary>
    /// A failure reported from source rather than from the process: its type, message,
    /// the parts it is fingerprinted by and, optionally, the chain of exceptions behind it.
    /// <paramref name="Chain"/> is reported one link per entry, in the order given.
    /// </summary>
    public sealed record ReportedFailure(
        string Type,
        string Message,
        IReadOnlyList<string> Fingerprint,
        IReadOnlyList<ReportedException>? Chain = null);

    /// <summary>
    /// One link of a chain, in what PostHog reads as an entry of <c>$exception_list</c>:
    /// its type, its message, and the frames of its stack trace.
    /// </summary>
    public sealed record ReportedException(string Type, string Message, IReadOnlyList<ReportedFrame> Frames);

    /// <summary>
    /// One stack frame: the function, its module, its source file and the position in it.
    /// </summary>
    public sealed record ReportedFrame(string Function, string Module, string File, int Line, int Column);
}
