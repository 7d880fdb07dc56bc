/*
 * Bit flags naming history series; values combine with bitwise OR, and None is zero.
 */
using System;

namespace ElsaLor.Core.Strategies;

[Flags]
public enum HistorySeries
{
    None = 0,
    UnderlyingBars = 1 << 0,
    AtmIv = 1 << 1,
    Vix = 1 << 2,
    Vix9D = 1 << 3,
    Vix3M = 1 << 4,
}
