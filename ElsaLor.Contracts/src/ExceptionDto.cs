namespace ElsaLor.Contracts;

/// <summary>
/// Wire form of an exception: its type, message and stack frames only.
/// </summary>
public sealed record ExceptionDto(
    string Type,
    string? Message,
    IReadOnlyList<StackFrameDto> Frames);
