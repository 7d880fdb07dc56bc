using ElsaLor.Core.Orders;

namespace ElsaLor.Core.Pricing;

/// <summary>
/// Computes the commission charged for an order.
/// </summary>
public interface ICommissionModel
{
    /// <summary>
    /// Depends on the order alone, not on prices or fills.
    /// </summary>
    decimal Commission(Order order);
}
