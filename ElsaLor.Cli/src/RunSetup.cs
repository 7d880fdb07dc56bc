/*
 * Groups the inputs for one run into a single immutable record.
 */
using ElsaLor.Backtesting;
using ElsaLor.Core.Calendars;
using ElsaLor.Options;

namespace ElsaLor.Cli;

/// <summary>
/// Only EconomicEvents is declared nullable.
/// </summary>
internal sealed record RunSetup(
    RunSpec Spec,
    StrategyBinding Binding,
    UsCboeOptionsCalendar Calendar,
    EconomicEventSet? EconomicEvents);
