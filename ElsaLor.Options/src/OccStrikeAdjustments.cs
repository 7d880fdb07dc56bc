using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;

namespace ElsaLor.Options;

/// <summary>
/// The contract adjustments OCC has published for cash dividends. On the ex-date a covered
/// contract's strike is replaced by its adjusted one, which need not lie on the strike grid, and
/// it keeps that strike from then on.
/// </summary>
public sealed class OccStrikeAdjustments : IContractAdjustments
{
    /// <summary>
    /// The adjustments of record, each with its root, its ex-date, its amount and the OCC memo it
    /// comes from.
    /// </summary>
    public static OccStrikeAdjustments Known { get; } = new([
        new OccStrikeAdjustment(Root.QQQ, new DateOnly(2023, 12, 27), 0.21584M,
            "OCC Information Memo #53847: a $0.21584 special dividend, ex-date 2023-12-27. Every QQQ strike outstanding that day was lowered by that amount, rounded to the cent; the multiplier and the 100-share deliverable stayed as they were"),
    ]);

    /// <summary>
    /// The list is kept as given, not copied; an empty list makes Due return nothing and both
    /// strike checks false.
    /// </summary>
    public OccStrikeAdjustments(IReadOnlyList<OccStrikeAdjustment> adjustments) => Adjustments = adjustments;

    public IReadOnlyList<OccStrikeAdjustment> Adjustments { get; }

    /// <summary>
    /// The contract adjustments that take effect in the advance from the previous session to this
    /// one: for every held option contract an adjustment with its ex-date after the previous
    /// session and no later than this one covers, the contract and its successor with the
    /// adjusted strike.
    /// </summary>
    public IReadOnlyList<ContractAdjustment> Due(DateOnly previousSession, DateOnly session,
        IEnumerable<IInstrument> held)
    {
        // One entry per held contract and adjustment that applies, so two adjustments with
        // ex-dates in the same advance each yield their own entry from the same unadjusted
        // contract.
        var adjustments = new List<ContractAdjustment>();

        // Instruments other than option contracts never produce an adjustment.
        foreach (var contract in held)
            if (contract is OptionContract option)
                foreach (var a in Adjustments)
                    if (a.ExDate > previousSession && a.ExDate <= session && a.Covers(option))
                            adjustments.Add(new ContractAdjustment(option,
                                option with { Strike = a.AdjustedStrike(option.Strike) }, a.Source));

        // Empty when no ex-date falls after the previous session and on or before this one; a
        // session equal to the previous one can never qualify.
        return adjustments;
    }

    /// <summary>
    /// Whether this strike is one an OCC adjustment has made: one off the <paramref name="strikeTick"/>
    /// grid that a known adjustment for the root, in force for the expiry, produces.
    /// </summary>
    public bool IsAdjustedStrike(Root root, DateOnly expiry, decimal strike, decimal strikeTick) =>
        strike % strikeTick != 0 && Producer(root, expiry, strike, strikeTick) is not null;

    /// <summary>
    /// Whether a strike is off the grid, is produced by a known adjustment, and the day is before
    /// that adjustment's ex-date.
    /// </summary>
    public bool NotListedYet(OptionContract contract, DateOnly day, decimal strikeTick) =>
        contract.Strike % strikeTick != 0 &&
        Producer(contract.Root, contract.Expiry, contract.Strike, strikeTick) is { } producer &&
        day < producer.ExDate;

    /// <summary>
    /// The expiry must be on or after the ex-date, since only contracts still outstanding that day
    /// were adjusted. The first matching adjustment in list order wins when several could produce
    /// the strike.
    /// </summary>
    private OccStrikeAdjustment? Producer(Root root, DateOnly expiry, decimal strike, decimal strikeTick) =>
        Adjustments.FirstOrDefault(a =>
            a.Root == root && expiry >= a.ExDate && a.Produced(strike, strikeTick));
}
