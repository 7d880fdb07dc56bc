/*
 * One underlying price observation paired with its offset-aware timestamp.
 */
using System;

namespace ElsaLor.Contracts;

public sealed record UnderlyingSampleDto(
    DateTimeOffset At,
    decimal Price
);
