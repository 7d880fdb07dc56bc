using System.Collections.Generic;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Core.Execution;

/// <summary>
/// Maintenance-margin assessment over open positions.
/// </summary>
public interface IMarginModel<in TMarket> where TMarket : IMarketPrices
{
    /// <summary>Assesses maintenance margin for the given positions.</summary>
    MarginAssessment Assess(IReadOnlyDictionary<IInstrument, int> positions, TMarket market);
}
