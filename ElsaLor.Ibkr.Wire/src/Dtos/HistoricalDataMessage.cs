/*
 * Immutable record grouping a read-only list of WireBar values under one request id.
 */
using System.Collections.Generic;

namespace ElsaLor.Ibkr.Wire.Dtos;

public sealed record HistoricalDataMessage(
    int ReqId,
    IReadOnlyList<WireBar> Bars);
