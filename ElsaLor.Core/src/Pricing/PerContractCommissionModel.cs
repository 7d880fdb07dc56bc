using ElsaLor.Core.Orders;

namespace ElsaLor.Core.Pricing;

/// <summary>A flat commission per contract, on every leg.</summary>
public sealed class PerContractCommissionModel(decimal perContract) : ICommissionModel
{
    public decimal Commission(Order order) => perContract * order.Legs.Sum(l => l.Quantity);
}
