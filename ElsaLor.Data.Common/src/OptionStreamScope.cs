using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>
/// Which quote rows one run's reads keep: an <see cref="Envelope"/> selector bounding the whole
/// resolved fan from above, plus the <see cref="Band"/> selector it cuts each day's chain down to
/// (null for an envelope-only scope), the run's date range, the underlying, and the per-rule
/// on/off switches every read applies.
/// </summary>
public sealed record OptionStreamScope
{
    /// <summary>
    /// Builds a scope; the envelope is validated as an envelope.
    /// </summary>
    public OptionStreamScope(OptionSelector envelope, OptionSelector? band, DateOnly runStart, DateOnly runEnd,
        OptionUnderlying underlying)
    {
        // The null check comes first, because the next line calls into the envelope.
        ArgumentNullException.ThrowIfNull(envelope);
        // Only the envelope is validated. The band, the underlying and the run dates are stored as
        // given, and RunStart is not checked against RunEnd.
        envelope.ValidateAsEnvelope(nameof(envelope));
        Envelope = envelope;
        // Null here means an envelope-only scope: no per-run cut below the envelope.
        Band = band;
        RunStart = runStart;
        RunEnd = runEnd;
        Underlying = underlying;
    }

    /// <summary>The selector bounding the whole resolved fan from above.</summary>
    public OptionSelector Envelope { get; }

    /// <summary>The run's own band selector, or null where there is no per-run cut.</summary>
    public OptionSelector? Band { get; }

    /// <summary>Inclusive first day of the run.</summary>
    public DateOnly RunStart { get; }

    /// <summary>Inclusive last day of the run.</summary>
    public DateOnly RunEnd { get; }

    /// <summary>The series the scope's quote stream sits under.</summary>
    public OptionUnderlying Underlying { get; }

    /// <summary>The per-rule switches: which post-envelope rejects this scope's readers apply. Default <see cref="QuoteCleaning.AllOn"/>.</summary>
    public QuoteCleaning Cleaning { get; init; } = QuoteCleaning.AllOn;
}
