using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;

namespace ElsaLor.Core.Execution;

/// <summary>
/// A broker connection: an execution provider that also reports executions and positions, and
/// whose callbacks are drained on the engine's thread.
/// </summary>
public interface ILiveExecutionProvider : IExecutionProvider, IDisposable
{
    /// <summary>The instruments some working order rests on.</summary>
    IReadOnlyCollection<IInstrument> RestingOrderInstruments { get; }

    /// <summary>Raises the broker callbacks received since the last call, on the caller's thread.</summary>
    void ProcessPending();

    /// <summary>Asks the broker for the account's positions; the answer arrives as PositionSnapshotReceived.</summary>
    void RequestPositionSnapshot();

    /// <summary>Books what has arrived without waiting for anything still outstanding.</summary>
    void BookWithoutWaiting();

    /// <summary>Cancels every working order.</summary>
    void CancelWorkingOrders();

    event Action<Exception> Faulted;
    event Action<BrokerExecution> ExecutionReported;
    event Action<BrokerPositionSnapshot> PositionSnapshotReceived;
}

/// <summary>One execution as the broker reported it.</summary>
public sealed record BrokerExecution(
    string BrokerExecutionId,
    string BrokerOrderId,
    Guid OrderId,
    string Symbol,
    ExecutionSide Side,
    decimal Quantity,
    decimal Price,
    decimal? Commission,
    string BrokerTime,
    DateTimeOffset RecordedAt);

/// <summary>One position the broker holds for the account.</summary>
public sealed record BrokerPosition(IInstrument Instrument, int SignedQuantity);

/// <summary>The account's positions, with recent prices of instruments the run does not follow.</summary>
public sealed record BrokerPositionSnapshot(
    IReadOnlyList<BrokerPosition> Positions,
    IReadOnlyDictionary<IInstrument, decimal> RecentForeignPrices);

/// <summary>What a fill model would fill an order at: each leg, and the whole order's net.</summary>
public sealed record FillQuote(IReadOnlyList<LegFill> Legs, decimal NetPrice);

/// <summary>
/// The maintenance margin of a book, group by group. <see cref="Complete"/> is false when a
/// position could not be assessed and the total leaves it out.
/// </summary>
public sealed record MarginAssessment(decimal Total, bool Complete, IReadOnlyList<MarginGroup> Groups)
{
    public static MarginAssessment None { get; } = new(0m, true, []);

    /// <summary>The group with the largest requirement, or null when there is none.</summary>
    public MarginGroup? Largest => Groups.MaxBy(g => g.Requirement);
}

/// <summary>One group of legs margined together.</summary>
public sealed record MarginGroup(string Label, decimal Requirement, IReadOnlyList<IInstrument> Legs);
