using System.Globalization;
using ElsaLor.Core.Instruments;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>
/// Turns a contract's reported shape into an <see cref="IInstrument"/>.
///
/// IBKR reports the underlying as <c>STK</c> and options as <c>OPT</c>. Any other security type
/// is not mapped, with a warning when it sits on the traded underlying.
/// </summary>
public static class IbkrInstrumentMapper
{
    /// <summary>
    /// An option whose expiry or right could not be read is not mapped: it is reported through
    /// <paramref name="warn"/> and <c>null</c> is returned.
    /// </summary>
    public static IInstrument? Map(
        string subject,
        ContractFields contract,
        OptionUnderlying underlying,
        Action<string> warn)
    {
        // The order of the cases matters: the guarded "OPT" case must come before the bare one, so
        // that only options whose expiry fails to parse reach the unparseable-expiry warning.
        switch (contract.SecType)
        {
            case "STK":
                // A missing symbol becomes an empty symbol here, not a null return.
                return new EquityInstrument(contract.Symbol ?? "");

            // The expiry must be exactly eight digits in yyyyMMdd form under the invariant
            // culture; any other form, including a null date, falls to the next case.
            case "OPT" when DateOnly.TryParseExact(contract.LastTradeDate, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry):
            {
                // Only "C" and "P" are read, with case mattering; anything else, null included,
                // yields no right.
                var right = contract.Right switch
                {
                    "C" => (Right?)Right.Call,
                    "P" => Right.Put,
                    _ => null,
                };

                if (right is null)
                {
                    warn($"{subject} with unrecognised right '{contract.Right}'; ignoring.");
                    return null;
                }

                // The multiplier comes from the traded underlying, not from the contract. An empty
                // trading class becomes an empty root.
                return new OptionContract(
                    new Root(contract.TradingClass ?? ""),
                    expiry,
                    (decimal)contract.Strike,
                    right.Value,
                    underlying.OptionMultiplier);
            }

            case "OPT":
                warn($"{subject} with unparseable expiry '{contract.LastTradeDate}'; ignoring.");
                return null;

            default:
                // Other security types are not mapped. Only those on the traded underlying are
                // worth a warning; unrelated contracts stay silent.
                if (string.Equals(contract.Symbol, underlying.Symbol, StringComparison.Ordinal))
                    warn($"{subject} of unsupported type '{contract.SecType}' on {contract.Symbol}; ignoring.");

                return null;
        }
    }

    /// <summary>The contract fields the mapping needs, free of IBKR's own types.</summary>
    public readonly record struct ContractFields(
        string SecType,
        string Symbol,
        string TradingClass,
        string LastTradeDate,
        double Strike,
        string Right);
}
