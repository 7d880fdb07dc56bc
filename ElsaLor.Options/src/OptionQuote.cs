namespace ElsaLor.Options;

using System;
using ElsaLor.Contracts;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;

/// <summary>A near-term chain entry: contract plus its most recent quote.</summary>
public sealed record OptionQuote
{
    /// <summary>
    /// The stored quote always has its width floor applied, because every assignment goes through
    /// WithFloorOf and replaces any WidthFloor the caller supplied.
    /// </summary>
    Quote _quote;

    public OptionQuote(OptionContract Contract, Quote Quote, Greeks Greeks)
    {
        // New instances start with the check on, matching the flag's default of false.
        _quote = WithFloorOf(Contract, Quote, checkOff: false);
        this.Contract = Contract;
        this.Greeks = Greeks;
    }

    static Quote WithFloorOf(OptionContract contract, Quote quote, bool checkOff) => quote with
    {
        WidthFloor = checkOff
            ? -1m // -1 = explicitly unvalidated
            : OptionUnderlying.BlownOutWidthFloorFor(contract.Root),
    };

    public OptionContract Contract
    {
        get => _contract;
        init
        {
            _contract = value;
            _quote = WithFloorOf(value, _quote, _blownOutCheckOff);
        }
    }
    OptionContract _contract;

    /// <summary>Greeks supplied with the quote.</summary>
    public Greeks Greeks { get; init; }

    /// <summary>
    /// Switches the width floor check off (floor -1) or back on (the default floor from
    /// <see cref="OptionUnderlying.BlownOutWidthFloorFor"/>). Changing the value recomputes
    /// the floor on the current <see cref="Quote"/>.
    /// </summary>
    public bool BlownOutCheckOff
    {
        get => _blownOutCheckOff;
        init
        {
            // An unchanged value keeps the current floor without recomputing it.
            if (value == _blownOutCheckOff) return;
            _blownOutCheckOff = value;
            _quote = WithFloorOf(Contract, _quote, value);
        }
    }
    bool _blownOutCheckOff;

    public Quote Quote
    {
        get => _quote;
        // Reading the flag here, together with the recompute in BlownOutCheckOff, gives the same
        // floor whichever of the two an initializer sets first.
        init => _quote = WithFloorOf(Contract, value, _blownOutCheckOff);
    }

    public Right Right => Contract.Right;
    public decimal Strike => Contract.Strike;
    public DateOnly Expiry => Contract.Expiry;
    public decimal? Bid => Quote.Bid;
    public decimal? Ask => Quote.Ask;
    public decimal? Mid => Quote.Mid;
    public double Delta => Greeks.Delta;
    public double? Gamma => Greeks.Gamma;
    public double Iv => Greeks.Iv;

    /// <summary>
    /// Optional open interest: <c>null</c> means "not supplied".
    /// </summary>
    public long? OpenInterest { get; init; }

    /// <summary>
    /// True when the provider declared the open interest field for this row, which
    /// distinguishes "declared but currently null" from never populated.
    /// </summary>
    public bool OpenInterestDeclared { get; init; }

    /// <summary>
    /// Yields the stored quote, which carries the applied floor rather than the one passed in.
    /// </summary>
    public void Deconstruct(out OptionContract Contract, out Quote Quote, out Greeks Greeks)
    {
        Contract = this.Contract;
        Quote = this.Quote;
        Greeks = this.Greeks;
    }
}
