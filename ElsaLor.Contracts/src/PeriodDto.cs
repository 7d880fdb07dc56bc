/*
 * Carries a period as two unvalidated strings, Start and End.
 */
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

public sealed record PeriodDto(string Start, string End);
