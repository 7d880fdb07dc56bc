using System.Collections.Generic;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// Fires on the first bar inside <c>window</c> where <c>when</c> holds, at most
/// <c>maxPerDay</c> times.
/// </summary>
public sealed record SignalEntry : EntryConfig
{
    public required EntryWindow Window { get; init; }
    public required int MaxPerDay { get; init; }
    public int? CooldownMinutes { get; init; }

    public override void Validate(List<string> errors)
    {
        // A null Window adds no error here.
        Window?.Validate(errors);
        if (MaxPerDay < 1) errors.Add("entry.maxPerDay: must be >= 1.");
        // A missing cooldown makes this false, and zero is allowed.
        if (CooldownMinutes is < 0) errors.Add("entry.cooldownMinutes: must be >= 0.");
        // Unlike schedule mode, signal mode needs conditions.
        if (When is null) errors.Add("entry.when: is required in 'signal' mode.");
        ValidateWhen(errors);
        ValidateEventDays(errors);
    }
}
