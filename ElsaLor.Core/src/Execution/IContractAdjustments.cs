namespace ElsaLor.Core.Execution;

using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;

/// <summary>
/// The single source of what a contract pays on its own, off any trader's order, over a step from one session to the next.
/// </summary>
public interface IContractAdjustments
{
    /// <summary>
    /// The adjustments due to the <paramref name="held"/> instruments over the step from <paramref name="previousSession"/> to <paramref name="session"/>.
    /// </summary>
    /// <param name="previousSession">The session being closed out, the step's from-day.</param>
    /// <param name="session">The session the step is being taken to.</param>
    /// <param name="held">The instruments held going into the step.</param>
    IReadOnlyList<ContractAdjustment> Due(DateOnly previousSession, DateOnly session, IEnumerable<IInstrument> held);
}
