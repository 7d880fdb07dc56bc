/*
 * Turns the option parameter sets reported for an underlying into a catalog of concrete option
 * contracts, each mapped to its contract id and trading class. ExpiriesInEnvelope filters (root,
 * expiry) pairs by the envelope's root filter and days-to-expiry range. BuildAsync then requests
 * contract details for each pair and keeps only the definitions that parse cleanly back to that
 * pair's root.
 */
using System.Globalization;
using ElsaLor.Live.InteractiveBrokers.Client;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers;

public sealed class IbkrSymbolCatalog
{
    public IbkrSymbolCatalog(
        int indexConId,
        IReadOnlyList<OptionContract> contracts,
        IReadOnlyDictionary<OptionContract, IbkrContractRef> refs)
    {
        IndexConId = indexConId;
        Contracts = contracts;
        Refs = refs;
    }

    public int IndexConId { get; }
    public IReadOnlyList<OptionContract> Contracts { get; }
    public IReadOnlyDictionary<OptionContract, IbkrContractRef> Refs { get; }
}

public static class IbkrSymbolCatalogBuilder
{
    public static IReadOnlyList<(Root Root, DateOnly Expiry)> ExpiriesInEnvelope(
        OptionSelector envelope,
        IReadOnlyList<OptionParamSet> paramSets,
        DateOnly today)
    {
        // A set, so a pair listed by more than one parameter set is kept once.
        var pairs = new HashSet<(Root Root, DateOnly Expiry)>();
        foreach (var paramSet in paramSets)
        {
            // Trading classes that the Root constructor rejects with ArgumentException are skipped
            // instead of failing the whole scan.
            if (!TryRoot(paramSet.TradingClass, out var root)) continue;
            if (!IsRootInEnvelope(envelope, root)) continue;
            foreach (var expRaw in paramSet.Expirations)
            {
                if (!TryExpiry(expRaw, out var expiry)) continue;
                if (!IsDteInEnvelope(envelope, expiry, today)) continue;
                pairs.Add((root, expiry));
            }
        }
        return pairs.OrderBy(x => x.Expiry).ThenBy(x => x.Root).ToList();
    }

    static bool IsRootInEnvelope(OptionSelector envelope, Root root) =>
        envelope.RootFilter.Count == 0 || envelope.RootFilter.Contains(root);

    static bool IsDteInEnvelope(OptionSelector envelope, DateOnly expiry, DateOnly today)
    {
        // Plain day difference: an expiry three days after today gives dte 3. Negative values are
        // always excluded, and DteMin and DteMax are inclusive bounds applied only when set.
        var dte = expiry.DayNumber - today.DayNumber;
        if (dte < 0) return false;
        if (envelope.DteMin is { } min && dte < min) return false;
        if (envelope.DteMax is { } max && dte > max) return false;
        return true;
    }

    public static async Task<IbkrSymbolCatalog> BuildAsync(
        ITwsClient client,
        OptionSelector envelope,
        int indexConId,
        IReadOnlyList<OptionParamSet> paramSets,
        DateOnly today,
        OptionUnderlying underlying,
        CancellationToken ct)
    {
        var contractRefs = new Dictionary<OptionContract, IbkrContractRef>();

        foreach (var (root, expiry) in ExpiriesInEnvelope(envelope, paramSets, today))
        {
            IReadOnlyList<ContractDefinition> defs;
            // A cancellation requested through ct propagates. Any other failure skips just this
            // pair, so one bad expiry does not abort the catalog.
            try
            {
                defs = await client.ReqContractDetailsListAsync(
                    IbkrContractMapper.OptionEnumeration(underlying, root, expiry), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { continue; }

            foreach (var def in defs)
            {
                // Drops definitions whose trading class does not parse to the requested root, as
                // well as those with an unparsable last trade date or a right other than C or P.
                if (!TryRoot(def.TradingClass, out var defRoot) || defRoot != root) continue;
                if (!TryExpiry(def.LastTradeDate, out var defExpiry)) continue;
                var rightRaw = def.Right switch
                {
                    "C" => Right.Call,
                    "P" => Right.Put,
                    _ => (Right?)null,
                };
                if (rightRaw is not { } right) continue;

                var contract = new OptionContract(
                    defRoot, defExpiry, (decimal)def.Strike, right, underlying.OptionMultiplier);
                // Keying by contract means a later definition with the same root, expiry, strike,
                // right and multiplier replaces an earlier one.
                contractRefs[contract] = new IbkrContractRef(def.ConId, def.TradingClass);
            }
        }

        var contracts = contractRefs.Keys
            .OrderBy(c => c.Expiry).ThenBy(c => c.Strike).ThenBy(c => c.Right)
            .ToList();
        return new IbkrSymbolCatalog(indexConId, contracts, contractRefs);
    }

    static bool TryRoot(string tradingClass, out Root root)
    {
        try
        {
            root = new Root(tradingClass);
            return true;
        }
        catch (ArgumentException)
        {
            root = default;
            return false;
        }
    }

    static bool TryExpiry(string yyyymmdd, out DateOnly expiry) =>
        DateOnly.TryParseExact(yyyymmdd, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out expiry);
}
