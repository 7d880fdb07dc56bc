using System.Collections.Generic;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// What a check decided.
/// </summary>
public enum CheckOutcome
{
    /// <summary>
    /// For the unlistable strike, a throw and a Rejected status both pass, so only the message says
    /// which happened.
    /// </summary>
    Pass,
    /// <summary>
    /// The zero-price buy fails on a throw, a non-Rejected status, or no status before the timeout.
    /// </summary>
    Fail,

    /// <summary>
    /// The check could not be run here, and saying so costs nothing - unlike a
    /// failure, it does not suggest the venue is broken or the configuration
    /// wrong, only that there was nothing to measure against.
    /// </summary>
    Skip
}

/// <summary>What a phase concluded, or that it is still working.</summary>
public enum PhaseState { Running, Done }

/// <summary>
/// Where the single option position being tested has got to.
/// </summary>
public enum CloseState
{
    /// <summary>Nothing of ours is resting on the order sheet.</summary>
    Flat,

    /// <summary>The close (or the flatten) order is live.</summary>
    Working,

    /// <summary>The close was rejected or vanished.</summary>
    Failed
}
