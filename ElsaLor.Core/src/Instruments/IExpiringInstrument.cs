/*
 * Extends the instrument contract with an expiry held as a calendar date, without a time.
 */
using System;

namespace ElsaLor.Core.Instruments;

public interface IExpiringInstrument : IInstrument
{
    DateOnly Expiry { get; }
}
