using System.Text;
using ElsaLor.Ibkr.Wire.Dtos;
using ElsaLor.Ibkr.Wire.Encoders;

namespace ElsaLor.Tests.IbkrWire;

public class TwsOrderEncoderTests
{
    /// <summary>The frame's fields after its length prefix; the last is empty, past the closing separator.</summary>
    static string[] Fields(byte[] frame) => Encoding.UTF8.GetString(frame, 4, frame.Length - 4).Split('\0');

    [Fact]
    public void Place_order_and_cancel_end_with_the_fields_a_version_200_gateway_reads()
    {
        var order = new WireOrder { Action = "BUY", TotalQuantity = 1, OrderType = "LMT", LmtPrice = 1.25, Tif = "DAY",
            CustomerAccount = "C1", IncludeOvernight = true, ManualOrderIndicator = 0, ImbalanceOnly = true };
        var place = Fields(TwsPlaceOrderEncoder.PlaceOrder(7, new WireContract { Symbol = "SPX", SecType = "IND" }, order));
        // customerAccount, professionalCustomer, includeOvernight, manualOrderIndicator, imbalanceOnly, end
        Assert.Equal(["C1", "0", "1", "0", "1", ""], place[^6..]);

        // message id, orderId, manualOrderCancelTime, extOperator, manualOrderIndicator, end
        Assert.Equal(["4", "42", "", "", "", ""], Fields(TwsRequestEncoder.CancelOrder(42)));
    }
}
