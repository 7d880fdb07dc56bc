/*
 * Runs IbkrExecutionProvider over a real TwsClient connected to a GatewayServer started for each
 * test. Orders go in through Submit. Results come back only when Pump calls ProcessPending, which
 * raises OrderFilled and OrderStatusChanged into lists the tests check. Contracts come from the
 * gateway's own listing, so no strike is hard-coded.
 */
using ElsaLor.Core.Orders;
using ElsaLor.Live.InteractiveBrokers;
using ElsaLor.Live.InteractiveBrokers.Client;
using ElsaLor.Live.InteractiveBrokers.Execution;
using ElsaLor.Options;
using TwsGateway;

namespace ElsaLor.Tests.LiveInteractiveBrokers;

/// <summary>The execution provider over a real TwsClient, against the gateway stand-in started here.</summary>
public sealed class IbkrExecutionProviderTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the server take a free port, which is read back through Port when the client is
    /// built.
    /// </summary>
    readonly GatewayServer _gateway = new(0);
    TwsClient _client = null!;
    IbkrExecutionProvider _provider = null!;
    readonly List<Fill> _fills = [];
    readonly List<OrderStatusUpdate> _statuses = [];

    /// <summary>
    /// xUnit calls this before each test on a fresh instance. The gateway must be started before
    /// the client connects.
    /// </summary>
    public async Task InitializeAsync()
    {
        _gateway.Start();
        _client = new TwsClient(new IbkrConnectionOptions("127.0.0.1", _gateway.Port, 7, null));
        await _client.ConnectAsync(CancellationToken.None);
        _provider = new IbkrExecutionProvider(_client, OptionUnderlying.Spx, TimeProvider.System);
        _provider.OrderFilled += _fills.Add;
        _provider.OrderStatusChanged += _statuses.Add;
    }

    /// <summary>
    /// Tears down in reverse order of creation: provider, then client, then gateway.
    /// </summary>
    public async Task DisposeAsync()
    {
        _provider.Dispose();
        await _client.DisposeAsync();
        _gateway.Dispose();
    }

    /// <summary>The SPXW calls of the next weekday's expiry, as the gateway lists them, by strike.</summary>
    async Task<OptionContract[]> ListedCalls()
    {
        // Starts from tomorrow in UTC and steps past Saturday and Sunday to reach a weekday
        // expiry.
        var expiry = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(1);
        while (expiry.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) expiry = expiry.AddDays(1);
        var listed = await _client.ReqContractDetailsListAsync(
            IbkrContractMapper.OptionEnumeration(OptionUnderlying.Spx, Root.SPXW, expiry), CancellationToken.None);
        return [.. listed.Where(d => d.Right == "C").OrderBy(d => d.Strike)
            .Select(d => new OptionContract(Root.SPXW, expiry, (decimal)d.Strike, Right.Call))];
    }

    /// <summary>Drains the provider, as the engine thread does, until <paramref name="done"/> holds.</summary>
    async Task Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "the gateway did not answer within 10 s");
            // Events reach the lists only through ProcessPending, so the loop polls every 20 ms
            // until done holds or 10 seconds pass.
            _provider.ProcessPending();
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task A_combo_order_books_a_fill_for_each_leg()
    {
        var calls = await ListedCalls();
        // Takes the middle listed strike and the one two places above it, so the listing must
        // reach at least two entries past its middle.
        var (lower, upper) = (calls[calls.Length / 2], calls[calls.Length / 2 + 2]);
        _provider.Submit(Order.Create([new OrderLeg(lower, Side.Buy, 1), new OrderLeg(upper, Side.Sell, 1)], 1000m));

        await Pump(() => _fills.Count > 0);
        var fill = Assert.Single(_fills);
        // The single fill carries the bought leg at +1 and the sold leg at -1, once sorted by
        // strike.
        Assert.Equal([(lower, 1), (upper, -1)],
            fill.Legs.OrderBy(l => ((OptionContract)l.Instrument).Strike).Select(l => ((OptionContract)l.Instrument, l.SignedQuantity)));
        // NetPrice equals the sum of signed quantity times price across the legs.
        Assert.Equal(fill.Legs.Sum(l => l.SignedQuantity * l.Price), fill.NetPrice);
        Assert.Equal(1.30m, fill.Commission);
    }

    [Fact]
    public async Task A_buy_limited_at_zero_is_rejected_and_books_nothing()
    {
        var call = (await ListedCalls())[0];
        // The loop waits for a Rejected status carrying this ticket's order id.
        var ticket = _provider.Submit(Order.Create([new OrderLeg(call, Side.Buy, 1)], 0m));

        await Pump(() => _statuses.Any(s => s.OrderId == ticket.OrderId && s.Status == OrderStatus.Rejected));
        Assert.Equal(OrderStatus.Rejected, ticket.Status);
        // A rejected order leaves no open order and no fill.
        Assert.Empty(_provider.GetOpenOrders());
        Assert.Empty(_fills);
    }
}
