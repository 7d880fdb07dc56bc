/*
 * Test doubles for the live tests: Broker accepts and records every order, Sink records what the
 * approval flow reports, and Clock is a settable TimeProvider. Of Broker's events, only
 * PositionSnapshotReceived is ever raised, and only through ProcessPending after a request.
 */
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Live.Approval;

namespace ElsaLor.Tests.Live;

/// <summary>A broker that accepts every order and keeps it working.</summary>
sealed class Broker : ILiveExecutionProvider
{
    /// <summary>
    /// Every submitted order, in submission order, for assertions.
    /// </summary>
    public readonly List<Order> Submitted = [];
    readonly List<OrderTicket> _open = [];

    public OrderTicket Submit(Order order)
    {
        Submitted.Add(order);
        // Each ticket goes straight to Submitted and stays open until Cancel removes it.
        var ticket = new OrderTicket(order.Id);
        ticket.SetStatus(OrderStatus.Submitted);
        _open.Add(ticket);
        return ticket;
    }

    public void Cancel(OrderTicket ticket) => _open.Remove(ticket);
    /// <summary>
    /// Modify always declines by returning null.
    /// </summary>
    public Order? Modify(OrderTicket ticket, decimal newNetLimit) => null;
    public IReadOnlyList<OrderTicket> GetOpenOrders() => _open;
    public IReadOnlyCollection<IInstrument> RestingOrderInstruments => [];
    /// <summary>What the broker reports when the run asks for its positions.</summary>
    public BrokerPositionSnapshot? Positions;
    /// <summary>
    /// Set by RequestPositionSnapshot and cleared once a snapshot is raised, so each request yields
    /// at most one snapshot.
    /// </summary>
    bool _asked;

    public void RequestPositionSnapshot() => _asked = true;

    public void ProcessPending()
    {
        // With no Positions set, a request stays pending and nothing is raised.
        if (!_asked || Positions is null) return;
        _asked = false;
        PositionSnapshotReceived?.Invoke(Positions);
    }

    public void BookWithoutWaiting() { }
    public void CancelWorkingOrders() { }
    public void Dispose() { }
    /// <summary>
    /// These events drop their subscribers and are never raised.
    /// </summary>
    public event Action<Fill> OrderFilled { add { } remove { } }
    public event Action<OrderStatusUpdate> OrderStatusChanged { add { } remove { } }
    public event Action<Exception> Faulted { add { } remove { } }
    public event Action<BrokerExecution> ExecutionReported { add { } remove { } }
    public event Action<BrokerPositionSnapshot>? PositionSnapshotReceived;
}

sealed class Sink : IApprovalSink
{
    public readonly List<ApprovalPrompt> Prompts = [];
    public readonly List<ApprovalResolution> Resolutions = [];
    public readonly List<ApprovalSendResult> Sent = [];

    public void Requested(ApprovalPrompt prompt) => Prompts.Add(prompt);
    public void Resolved(ApprovalResolution resolution) => Resolutions.Add(resolution);
    public void Quotes(Guid approvalId, DateTimeOffset at, IReadOnlyList<ApprovalQuote> quotes) { }
    /// <summary>
    /// Implemented explicitly because the public Sent list already uses the member name. It appends
    /// each send result to that list.
    /// </summary>
    void IApprovalSink.Sent(Guid approvalId, DateTimeOffset at, IReadOnlyList<ApprovalSendResult> results) => Sent.AddRange(results);
}

sealed class Clock : TimeProvider
{
    /// <summary>
    /// Starts at a fixed instant; tests move time forward by adding to Now.
    /// </summary>
    public DateTimeOffset Now = new(2024, 6, 7, 14, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
}
