/*
 * Checks the extended feed's wire readers. GreeksWire parses a CSV body into FeedGreekRow values:
 * it asks the sink through Wants before each row and hands only accepted rows to Row.
 * FeedOpenInterestSource turns a 404 from the feed server into a refused run.
 */
using System.Text;
using ElsaLor.Contracts;
using ElsaLor.Data.ExtendedFeed;
using ElsaLor.Options;

namespace ElsaLor.Tests.ExtendedFeed;

public class FeedWireTests
{
    /// <summary>
    /// Records every row offered to Wants and answers with the fixed wants flag, so a test can tell
    /// what was offered from what was delivered.
    /// </summary>
    sealed class Recorder(bool wants) : IFeedGreekSink
    {
        public List<(DateTimeOffset At, double? Spot, decimal Strike, Right Right)> Offered { get; } = [];
        public List<FeedGreekRow> Rows { get; } = [];
        public bool Wants(DateTimeOffset timestamp, double? underlyingPrice, decimal strike, Right right)
        {
            Offered.Add((timestamp, underlyingPrice, strike, right));
            return wants;
        }
        public void Row(in FeedGreekRow row) => Rows.Add(row);
    }

    [Fact]
    public void Greeks_rows_read_by_header_name_with_empty_fields_as_nulls_and_CRLF_line_ends()
    {
        // The header puts columns out of order, pads and quotes Timestamp, and adds an unknown
        // extra column, so fields are matched by header name rather than position. The blank
        // middle row yields no row, leaving two.
        var body = Encoding.UTF8.GetBytes(
            "underlying_price, \"Timestamp\",strike,right,bid,ask,delta,theta,vega,rho,iv,extra\r\n" +
            "5001.25,2025-12-15T09:30:00.000,5000,C,,12.5,0.5,,,,0.15,x\r\n" +
            "\r\n" +
            ",2025-07-15T15:30:00.000,4990.5,PUT,1.1,1.2,-0.2,-0.5,3,-1,,y\r\n");
        var sink = new Recorder(wants: true);

        GreeksWire.Read(body, sink);

        Assert.True(GreeksWire.HasRows(body));
        Assert.False(GreeksWire.HasRows("timestamp,strike\r\n\r\n"u8));
        Assert.Equal(2, sink.Rows.Count);
        var (winter, summer) = (sink.Rows[0], sink.Rows[1]);
        // The timestamps carry no offset, yet the winter row reads at -5 hours and the summer row
        // at -4, so wall times are placed in a zone with daylight saving.
        Assert.Equal(new DateTimeOffset(2025, 12, 15, 9, 30, 0, TimeSpan.FromHours(-5)), winter.Timestamp);
        // Empty bid, theta, vega and rho fields become null, and the right is read from both C and
        // PUT.
        Assert.Equal((5000m, Right.Call, (double?)null, 12.5, 0.5, (double?)null, (double?)null, (double?)null, 0.15, 5001.25),
            (winter.Strike, winter.Right, winter.Bid, winter.Ask, winter.Delta, winter.Theta, winter.Vega, winter.Rho, winter.Iv, winter.UnderlyingPrice));
        Assert.Equal(new DateTimeOffset(2025, 7, 15, 15, 30, 0, TimeSpan.FromHours(-4)), summer.Timestamp);
        Assert.Equal((4990.5m, Right.Put, 1.1, 1.2, -0.2, -0.5, 3.0, -1.0, (double?)null, (double?)null),
            (summer.Strike, summer.Right, summer.Bid, summer.Ask, summer.Delta, summer.Theta, summer.Vega, summer.Rho, summer.Iv, summer.UnderlyingPrice));

        var declining = new Recorder(wants: false);
        GreeksWire.Read(body, declining);
        // A declining sink is still offered each row's timestamp, underlying price, strike and
        // right, with the empty price as null, but it receives no rows.
        Assert.Equal([(winter.Timestamp, 5001.25, 5000m, Right.Call), (summer.Timestamp, null, 4990.5m, Right.Put)], declining.Offered);
        Assert.Empty(declining.Rows);
        // A timestamp given as a date with no time of day is refused with FormatException.
        Assert.Throws<FormatException>(() => GreeksWire.Read("timestamp,strike,right\n2025-12-15,5000,C\n"u8, sink));
    }

    [Fact]
    public async Task Open_interest_is_refused_when_the_server_answers_404()
    {
        // The host is built to answer with status 404. The loader reports that as
        // RunRefusedException with cause OpenInterestUnavailable, not as an HTTP error.
        using var host = new CaptureHost(status: 404);
        using var http = new HttpClient();
        using var client = new FeedHttpClient(http, new FeedOptions { BaseUrl = new Uri(host.Url) });

        var refused = await Assert.ThrowsAsync<RunRefusedException>(
            () => new FeedOpenInterestSource(client).LoadAsync(Root.SPXW, new DateOnly(2025, 12, 15), CancellationToken.None));

        Assert.Equal("OpenInterestUnavailable", refused.Cause);
    }
}
