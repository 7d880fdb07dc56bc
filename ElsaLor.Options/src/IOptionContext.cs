using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Options;

/// <summary>
/// The options analogue of <see cref="IStrategyContext"/>: the underlying with its option chain,
/// the declared universe, option closes and the trading schedule.
///
/// <para>The position members fall back to refusing with <see cref="NotSupportedException"/>,
/// so a context that does not keep positions never pretends to.</para>
/// </summary>
public interface IOptionContext : IStrategyContext
{
    // --- the underlying, with its option chain attached ----------------------
    decimal Underlying { get; }

    /// <summary>The underlying this chain is built on, as a tradable instrument.</summary>
    IInstrument UnderlyingInstrument { get; }

    /// <summary>
    /// Default members below supply the refusing behaviour for position members an implementation
    /// does not override.
    /// </summary>
    OptionChain Chain { get; }

    // --- the declared universes ----------------------------------------------

    /// <summary>What this strategy asked to be streamed.</summary>
    OptionSelector Universe { get; }

    /// <summary>
    /// Adds a band to this strategy's own requirements - a second underlying, say - without
    /// replacing the caller's universe.
    /// </summary>
    void Subscribe(OptionSelector selector);

    // --- orders ---------------------------------------------------------------

    /// <summary>
    /// Closes every option position this strategy holds. No-op for a strategy with no positions.
    /// </summary>
    void CloseAll();

    /// <summary>Closes these held options; no-op when none are held.</summary>
    void Close(params OptionContract[] contracts);

    /// <summary>Fires when an order is refused, so the caller stops waiting for a fill that will
    /// never come.</summary>
    event Action<OrderActionRefused>? ActionRefused;

    // --- statistics ----------------------------------------------------------
    decimal Equity { get; }

    /// <summary>
    /// The trading schedule, so measurements that count trading days count sessions rather than
    /// calendar dates.
    /// </summary>
    IOptionSchedule Schedule { get; }

    /// <summary>
    /// Default interface implementations: a context overrides these only when it keeps positions.
    /// </summary>
    public OptionPosition Open(Order order, string? tag = null) => throw new NotSupportedException(
        "This context does not keep positions.");

    public IReadOnlyList<OptionPosition> Positions => throw new NotSupportedException(
        "This context does not keep positions.");

    public OptionPosition? PositionOf(Guid orderId) => throw new NotSupportedException(
        "This context does not keep positions.");
}
