/*
 * One timestamped plot sample; a null Value gives a point without a number.
 */
using System;

namespace ElsaLor.Contracts;

public sealed record PlotPointDto(
    DateTimeOffset At,
    decimal? Value
);
