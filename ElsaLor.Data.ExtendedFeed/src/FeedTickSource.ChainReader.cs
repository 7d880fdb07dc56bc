/*
 * Turns one day's greeks bodies into tick rows. Read maps the wanted contracts of one family by
 * strike and right, then passes the body to GreeksWire, which calls back into Wants and Row. Wants
 * adds an index row at each new timestamp and chooses the contract id that the next Row call uses,
 * so state carries from one callback to the next.
 */
using ElsaLor.Data.Common;
using ElsaLor.Data.Common.Rows;
using ElsaLor.Options;
using ElsaLor.Options.Volatility;


namespace ElsaLor.Data.ExtendedFeed;


public sealed partial class FeedTickSource
{
    //----- The day's fetched greeks bodies, decoded into tick rows -----


    private sealed class ChainReader(SymbolCatalog catalog, HashSet<int> wanted) : IFeedGreekSink
    {
        private readonly SymbolCatalog _catalog = catalog;
        private readonly HashSet<int> _wanted = wanted;

        /// <summary>
        /// Holds the id matched by the latest Wants call so the Row that follows can use it.
        /// </summary>
        private int _id;
        private readonly List<TickRow> _rows = [];
        /// <summary>
        /// Kept across every Read of the day, so each timestamp gets one index row, priced by the
        /// first body read that has a positive underlying price there.
        /// </summary>
        private readonly HashSet<DateTimeOffset> _indexSeen = [];
        private readonly Dictionary<(decimal Strike, Right Right), int> _byStrikeRight = [];


        public bool SawIndex => _indexSeen.Count > 0;


        public void Read(Root root, DateOnly expiry, ReadOnlySpan<byte> body)
        {
            if (body.IsEmpty)
                return;

            // Cleared for each body, because the same strike and right recur in other families
            // under different ids.
            _byStrikeRight.Clear();
            foreach (int id in _wanted)
            {
                OptionContract? c = _catalog.IdToContractOrNull(id);
                if (c is not null && c.Root == root && c.Expiry == expiry)
                    _byStrikeRight[(c.Strike, c.Right)] = id;
            }
            GreeksWire.Read(body, this);
        }

        /// <summary>
        /// OrderBy is stable, so at one timestamp the index row stays ahead of the contract rows
        /// added after it.
        /// </summary>
        public IReadOnlyList<TickRow> Sorted() => [.. _rows.OrderBy(r => r.Timestamp)];


        public bool Wants(DateTimeOffset timestamp, double? underlyingPrice, decimal strike, Right right)
        {
            //  A bar without a positive underlying price is skipped; the first one at each timestamp also yields the index row.
            if (underlyingPrice is null or <= 0)
                return false;

            if (_indexSeen.Add(timestamp))
                _rows.Add(IndexTick(timestamp, underlyingPrice.Value));

            return _byStrikeRight.TryGetValue((strike, right), out _id);
        }

        public void Row(in FeedGreekRow row)
        {
            // Gamma is derived from delta, vega and implied volatility rather than taken from the
            // row.
            _rows.Add(new TickRow(
                row.Timestamp, _id,
                null, row.Bid, null, row.Ask, null,
                row.Delta,
                BlackScholes.GammaFromDeltaVega(row.Right, row.Delta, row.Vega, row.Iv),
                row.Vega, row.Theta, row.Rho, row.Iv));
        }


        //----- The contract-free parts of a tick -----


        private static TickRow IndexTick(DateTimeOffset ts, double spot)
        {
            return new TickRow(ts, FeedSymbolCatalogSource.IndexSymbolId, spot, null, null, null, null, null, null, null, null, null, null);
        }


        void IFeedGreekSink.Row(in FeedGreekRow row) => Row(in row);
    }
}
