/*
 * Builds one live indicator per distinct non-spot, non-constant operand found in the entry
 * conditions, then reports its readiness and values. The constructor collects operands into slots.
 * Each slot wraps a QuanTAlib indicator behind delegates for warm-up, reading and enabling.
 * Register hooks every slot to the underlying's last-price source. Value and the logging methods
 * read hot state through those delegates, so they return null or log nothing useful until Register
 * has been called and enough bars have arrived.
 */
using QuanTAlib;

using ElsaLor.Core.Indicators;
using ElsaLor.Core.Instruments;

using ElsaLor.Core.Strategies;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// Builds the indicators referenced anywhere in the shape's entry conditions, registers
/// them with an <see cref="IIndicatorRegistry"/> in shape order, and exposes their live
/// values by operand identity. <see cref="Value"/> returns null until an indicator is
/// <c>IsHot</c>.
/// </summary>
public sealed class IndicatorBank
{
    /// <summary>
    /// Keyed by Operand equality, so equal operands in different conditions share one indicator
    /// instance and one registration.
    /// </summary>
    private readonly Dictionary<Operand, Slot> _slots = new();

    public IndicatorBank(IEnumerable<ConditionBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks, nameof(blocks));

        foreach (var block in blocks)
        {
            // Null blocks and blocks with no condition list are skipped rather than rejected.
            if (block?.All is null) continue;
            foreach (var condition in block.All)
            {
                // Both sides go through Add; a comparison such as SMA vs constant yields one slot,
                // and SMA vs EMA yields two.
                Add(condition.Left);
                Add(condition.Right);
            }
        }
    }

    public int Count => _slots.Count;

    private void Add(Operand operand)
    {
        // Spot and constants need no indicator because Value answers them directly from its
        // arguments.
        if (operand is SpotOperand or ConstOperand)
            return;

        // A repeated operand keeps its first slot, so its indicator is created and later
        // registered only once.
        if (_slots.ContainsKey(operand))
            return;

        // CreateSlot throws for unknown operand kinds, so an unsupported shape fails here in the
        // constructor, before Register is reached.
        _slots[operand] = CreateSlot(operand);
    }

    public void Register(IIndicatorRegistry registry, IInstrument underlying)
    {
        ArgumentNullException.ThrowIfNull(registry, nameof(registry));

        // One price source is built and shared by every slot, so all indicators are fed the same
        // series.
        var source = PriceSource.Last(underlying);
        foreach (var slot in _slots.Values)
            slot.Enable(registry, source);
    }

    /// <summary>Live value of an operand, or null if its indicator is still warming up.</summary>
    public double? Value(Operand operand, decimal spot)
        => operand switch
        {
            SpotOperand => (double)spot,
            ConstOperand c => c.Value,
            _ when _slots.TryGetValue(operand, out var slot) && slot.IsHot() => slot.Read(),
            _ => null
        };

    /// <summary>Logs every indicator that has just become hot since the last call.</summary>
    public void LogNewlyHot(IStrategyLogger log)
    {
        ArgumentNullException.ThrowIfNull(log, nameof(log));

        foreach (var slot in _slots.Values)
        {
            // Logged is checked first so IsHot is not called again for slots already reported.
            if (!slot.Logged && slot.IsHot())
            {
                // The flag is set before logging, so each slot produces at most one warm message
                // over the bank's life.
                slot.Logged = true;
                log.Info("Indicator warm: " + slot.Description);
            }
        }
    }

    /// <summary>Startup log: every indicator the shape registered, in shape order.</summary>
    public void LogRegistrations(IStrategyLogger log)
    {
        ArgumentNullException.ThrowIfNull(log, nameof(log));

        foreach (var slot in _slots.Values)
            log.Info($"Indicator registered: {slot.Description} (warms up after {slot.WarmupPeriod} bars)");
    }

    private sealed class Slot
    {
        public required string Description { get; init; }
        public required int WarmupPeriod { get; init; }
        public required Func<bool> IsHot { get; init; }
        public required Func<double> Read { get; init; }
        public required Action<IIndicatorRegistry, PriceSource> Enable { get; init; }
        public bool Logged { get; set; }
    }

    private static Slot CreateSlot(Operand operand)
    {
        // The operand's own string form doubles as the log description.
        var description = operand.ToString()!;

        if (operand is SmaOperand sma)
            return Abstract(new Sma(sma.Period), description);
        if (operand is EmaOperand ema)
            return Abstract(new Ema(ema.Period), description);
        if (operand is WmaOperand wma)
            return Abstract(new Wma(wma.Period), description);
        if (operand is HmaOperand hma)
            return Abstract(new Hma(hma.Period), description);
        if (operand is RsiOperand rsi)
            return Abstract(new Rsi(rsi.Period), description);
        if (operand is RocOperand roc)
            return Abstract(new Roc(roc.Period), description);
        if (operand is MomOperand mom)
            return Abstract(new Mom(mom.Period), description);
        if (operand is StdDevOperand std)
            return Abstract(new StdDev(std.Period), description);
        if (operand is ZscoreOperand z)
            return Abstract(new Zscore(z.Period), description);
        // Bollinger Bands are enabled as an indicator object, like the simple cases, but read one
        // of several outputs.
        if (operand is BbandsOperand bbOp)
        {
            var bb = new Bbands(bbOp.Period, bbOp.Multiplier);
            // Output is trimmed and lower-cased, so " Upper" selects the upper band. Any
            // unrecognised value, including a typo, falls back to percent-B.
            Func<double> bbRead = bbOp.Output.Trim().ToLowerInvariant() switch
            {
                "upper" => () => bb.Upper.Value,
                "middle" => () => bb.Middle.Value,
                "lower" => () => bb.Lower.Value,
                _ => () => bb.PercentB.Value,
            };

            return new Slot
            {
                Description = description,
                WarmupPeriod = bb.WarmupPeriod,
                IsHot = () => bb.IsHot,
                Read = bbRead,
                Enable = (registry, source) => registry.Enable(source, bb),
            };
        }
        if (operand is MacdOperand macdOp)
        {
            // Line/signal/hist are all derived quantities: feed through the
            // callback enable form.
            var macd = new Macd(macdOp.FastPeriod, macdOp.SlowPeriod, macdOp.SignalPeriod);

            // Only "line" and "signal" are recognised here; every other output string, such as
            // "hist" or "histogram", reads the histogram.
            Func<double> macdRead = macdOp.Output.Trim().ToLowerInvariant() switch
            {
                "line" => () => macd.Last.Value,
                "signal" => () => macd.Signal.Value,
                _ => () => macd.Histogram.Value,
            };

            return new Slot
            {
                Description = description,
                WarmupPeriod = macd.WarmupPeriod,
                IsHot = () => macd.IsHot,
                Read = macdRead,
                Enable = (registry, source) => registry.Enable(source, t => macd.Update(t)),
            };
        }

        // Reached for any operand type without a branch above.
        throw new ArgumentOutOfRangeException(nameof(operand), operand, "Unsupported indicator operand.");
    }

    // One concrete type instead of a generic slot per indicator: the typed surface is
    // the same base-class trio for every one.
    private static Slot Abstract(QuanTAlib.AbstractBase indicator, string description)
        => new()
        {
            Description = description,
            WarmupPeriod = indicator.WarmupPeriod,
            IsHot = () => indicator.IsHot,
            Read = () => indicator.Last.Value,
            Enable = (registry, source) => registry.Enable(source, indicator)
        };
}
