using System;
using System.Linq;
using ElsaLor.Core.Indicators;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Backtesting.Indicators;

// The indicator stack.
//
// Every enabled indicator is fed each resolution bar's selected quote, so it is current whenever a
// strategy callback runs. The indicators are QuanTAlib's; only the feeding cadence here is ours.
internal sealed class IndicatorRegistry : IIndicatorRegistry
{
    readonly System.Collections.Generic.List<Registration> _registrations = new();

    // An indicator that is already enabled shares its existing registration.
    public IIndicatorHandle Enable(PriceSource source, QuanTAlib.AbstractBase indicator)
    {
        // Sharing is by instance, not equality: the same indicator object enabled twice keeps its
        // first price source, and the second source is ignored.
        var existing = _registrations.FirstOrDefault(
            r => ReferenceEquals(r.Indicator, indicator));
        if (existing is not null)
            return new Handle(_registrations, existing);

        // Each bar is passed as a new value, never as an update of the previous one.
        var registration = new Registration
        {
            Source = source,
            Indicator = indicator,
            Feed = t => indicator.Update(t, isNew: true),
        };
        _registrations.Add(registration);
        return new Handle(_registrations, registration);
    }

    public IIndicatorHandle Enable(PriceSource source, Action<QuanTAlib.TValue> feed)
    {
        // A delegate has no indicator to compare, so every call adds its own registration, even
        // for the same delegate.
        var registration = new Registration { Source = source, Indicator = null, Feed = feed };
        _registrations.Add(registration);
        return new Handle(_registrations, registration);
    }

    // Feed every indicator whose source has a quote for its instrument.
    public void Feed(IMarketPrices market, DateTimeOffset timestamp)
    {
        // A missing quote, or a field the quote lacks, skips that registration for this bar only;
        // it is fed nothing rather than a stale value.
        foreach (var r in _registrations)
            if (market.GetQuote(r.Source.Instrument) is { } quote
                && r.Source.Select(quote) is { } price)
                r.Feed(new QuanTAlib.TValue(timestamp.UtcDateTime, (double)price));
    }

    /// <summary>
    /// Warm-up stamps start at the earliest UTC DateTime, so they sort before any real bar.
    /// </summary>
    static readonly System.DateTime WarmupEpoch =
        new System.DateTime(1, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

    // Pre-run seeding. Feeds the samples, one minute apart from a fixed epoch, to the close-valued
    // registrations of the instrument. Returns how many registrations watch another instrument and
    // how many watch another field; neither kind is seeded.
    internal (int Unfollowed, int NotSeeded) WarmUp(
        global::System.Collections.Generic.IReadOnlyList<decimal> samples,
        global::ElsaLor.Core.Instruments.IInstrument? instrument)
    {
        // With no samples nothing is counted either, so (0, 0) here does not mean every
        // registration follows the instrument.
        if (samples.Count == 0) return (0, 0);

        var registrations = new System.Collections.Generic.List<Registration>();
        int unfollowed = 0, notSeeded = 0;
        foreach (var r in _registrations)
        {
            // A null instrument counts every registration as unfollowed.
            if (instrument is null || !r.Source.Instrument.Equals(instrument))
                unfollowed++;
            else if (r.Source.Field != PriceField.Last)
                notSeeded++;
            else
                registrations.Add(r);
        }

        // Every registration gets sample i before any gets i + 1, one minute apart; the third
        // sample is stamped 00:02.
        for (var i = 0; i < samples.Count; i++)
        {
            var t = new QuanTAlib.TValue(
                WarmupEpoch.AddMinutes(i), (double)samples[i]);
            foreach (var r in registrations)
                r.Feed(t);
        }
        return (unfollowed, notSeeded);
    }

    // A registration is the instrument it watches, the way to derive one number from its quote, and
    // the indicator to feed. The indicator is kept so a duplicate registration can share it.
    sealed class Registration
    {
        public required PriceSource Source { get; init; }
        public QuanTAlib.AbstractBase? Indicator { get; init; }
        public required Action<QuanTAlib.TValue> Feed { get; init; }
    }

    sealed class Handle : IIndicatorHandle
    {
        readonly System.Collections.Generic.List<Registration> _registrations;
        readonly Registration _registration;
        public Handle(System.Collections.Generic.List<Registration> registrations, Registration registration)
        { _registrations = registrations; _registration = registration; }
        /// <summary>
        /// Removes the registration itself, so for a shared one, disabling through any handle stops
        /// it for every holder; a second call finds nothing to remove.
        /// </summary>
        public void Disable() => _registrations.Remove(_registration);
    }
}
