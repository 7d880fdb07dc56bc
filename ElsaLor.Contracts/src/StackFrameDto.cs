namespace ElsaLor.Contracts;

/// <summary>
/// One frame of an exception's stack trace. A plain-data value — the subject attached to a
/// finding's payload — with no <c>System.Diagnostics</c> type leaking across the contract.
/// </summary>
/// <param name="Function">The method or function name, or empty when unresolved.</param>
/// <param name="Module">The type or module that declares the frame, or empty when unresolved.</param>
/// <param name="File">The source file, or empty when unavailable.</param>
/// <param name="Line">The line number; <c>0</c> when unavailable.</param>
/// <param name="Column">The column number; <c>0</c> when unavailable.</param>
public sealed record StackFrameDto(string Function, string Module, string File, int Line, int Column);
