/*
 * Feeds hand-built payloads to TwsMessageDecoder.Decode and checks that each message id yields the
 * expected DTO, with its fields taken in the order the gateway sends them. The first field of
 * every payload is the message id.
 */
using ElsaLor.Ibkr.Wire.Decoders;
using ElsaLor.Ibkr.Wire.Dtos;

namespace ElsaLor.Tests.IbkrWire;

public class TwsMessageDecoderTests
{
    /// <summary>
    /// Joins the fields into a null-separated payload with Wire.Payload, then decodes it.
    /// </summary>
    static object? Decode(params string[] fields) => TwsMessageDecoder.Decode(Wire.Payload(fields));

    [Fact]
    public void A_delayed_bid_carries_its_size_tick()
    {
        // The fields are message id 1, version 6, request id, tick type 66, price, size 40 and
        // attribute mask 3. SizeField comes out as 69, the size tick paired with 66. Mask 3 sets
        // the first two bits, read as CanAutoExecute and PastLimit.
        var m = Assert.IsType<TickPriceMessage>(Decode("1", "6", "1000001", "66", "12.35", "40", "3"));
        Assert.Equal((1000001, 66, 12.35, 40m, 69), (m.ReqId, m.Field, m.Price, m.Size, m.SizeField));
        Assert.True(m.CanAutoExecute && m.PastLimit && !m.PreOpen);

        var close = Assert.IsType<TickPriceMessage>(Decode("1", "6", "1000001", "9", "5900", "0", "0"));
        // Tick type 9 has no paired size tick, so SizeField is -1.
        Assert.Equal(-1, close.SizeField);
    }

    [Fact]
    public void Order_status_reads_its_eleven_fields()
    {
        // The order id follows message id 3 directly, with no version field between. PermId
        // 9876543210 is above int.MaxValue (2147483647), so it has to be read as a long.
        var m = Assert.IsType<OrderStatusMessage>(
            Decode("3", "12", "Filled", "2", "0", "1.25", "9876543210", "0", "1.25", "7", "", "0"));
        Assert.Equal((12, "Filled", 2m, 0m, 1.25, 9876543210L, 7),
            (m.OrderId, m.Status, m.Filled, m.Remaining, m.AvgFillPrice, m.PermId, m.ClientId));
    }

    [Fact]
    public void Open_order_keeps_id_contract_quantity_type_account_and_status()
    {
        // 85 fields after the message id when the order has no legs, delta-neutral or algo block.
        var f = Enumerable.Repeat("", 86).ToArray();
        // Field 0 holds message id 5, and head fills fields 1 to 20 in the decoder's read order;
        // every other field stays empty.
        f[0] = "5";
        string[] head = ["12", "0", "SPX", "BAG", "", "0", "", "100", "SMART", "USD", "", "SPXW",
            "BUY", "1", "LMT", "-1.5", "", "DAY", "", "DU0000001"];
        head.CopyTo(f, 1);
        f[70] = "0"; f[71] = "0"; f[72] = "0";
        // The last of the 86 fields lands in State.Status.
        f[85] = "Submitted";

        var m = Assert.IsType<OpenOrderMessage>(TwsMessageDecoder.Decode(Wire.Payload(f)));
        Assert.Equal((12, "BAG", "SPXW", 1m, "LMT", "DU0000001", "Submitted"),
            (m.OrderId, m.Contract.SecType, m.Contract.TradingClass, m.TotalQuantity, m.OrderType, m.Account, m.State.Status));
    }

    [Fact]
    public void Execution_details_read_the_contract_and_the_fill()
    {
        // After message id 11 come request id -1 and order id 12, then the contract, then the
        // execution. Strike 5900 is read as a double.
        var m = Assert.IsType<ExecutionDataMessage>(Decode("11", "-1", "12",
            "501", "SPX", "OPT", "20250117", "5900", "C", "100", "SMART", "USD", "SPXW  250117C05900000", "SPXW",
            "0000e0d5.6774a1b2.01.01", "20250117 10:00:00", "DU0000001", "CBOE", "BOT", "2", "1.25",
            "9876543210", "7", "0", "2", "1.25"));
        Assert.Equal((-1, 501, "SPXW", 5900d, "C"),
            (m.ReqId, m.Contract.ConId, m.Contract.TradingClass, m.Contract.Strike, m.Contract.Right));
        var e = m.Execution;
        Assert.Equal((12, "0000e0d5.6774a1b2.01.01", "BOT", 2m, 1.25, 7, "DU0000001", 2m),
            (e.OrderId, e.ExecId, e.Side, e.Shares, e.Price, e.ClientId, e.Account, e.CumQty));
    }

    [Fact]
    public void Contract_details_pair_the_exchanges_with_their_market_rules()
    {
        // The payload lists two valid exchanges and two market rule ids.
        var m = Assert.IsType<ContractDataMessage>(Decode("10", "1000002",
            "SPX", "OPT", "20250117 15:00 US/Central", "20250117", "5900", "C", "SMART", "USD",
            "SPXW  250117C05900000", "SPXW", "SPXW", "501", "0.05",
            "100", "LMT,MKT", "SMART,CBOE", "1", "416904",
            "S&P 500", "", "202501", "", "", "", "US/Central", "", "", "", "0",
            "1", "ISIN", "X", "1", "SPX", "IND", "110,239"));
        var d = m.Details;
        Assert.Equal((1000002, 501, "20250117", 5900d, "C", "SMART", "SPXW", 0.05),
            (m.ReqId, d.Contract.ConId, d.Contract.LastTradeDateOrContractMonth, d.Contract.Strike,
             d.Contract.Right, d.Contract.Exchange, d.Contract.TradingClass, d.MinTick));
        // Both lists stay as raw comma-separated strings, each with two entries.
        Assert.Equal(("SMART,CBOE", "110,239"), (d.ValidExchanges, d.MarketRuleIds));
    }

    [Fact]
    public void An_error_unescapes_its_text_and_reads_the_time_last()
    {
        // The text arrives with a literal backslash followed by n, which the decoder turns into a
        // newline. The empty reject JSON stays empty, and the final field is read as a long time.
        var m = Assert.IsType<ErrorMessage>(Decode("4", "12", "201", "Order rejected\\n- price", "", "1736935200000"));
        Assert.Equal((12, 201, "Order rejected\n- price", "", 1736935200000L),
            (m.Id, m.Code, m.Message, m.AdvancedOrderRejectJson, m.Time));
    }
}
